/*
 * Calibrates and certifies a power measurement device from the configuration window. It drives
 * sampling runs, turns raw packet words into current and voltage readings, and checks those
 * readings against the current a load resistor should draw. AutoCal repeats calibration up to
 * three times. Each attempt ends with a pass/fail check: collectCerts tests three output set
 * points on the main channel, and AddToCertList runs a single check on other channels. autoCal
 * tunes the main offset resistor with a proportional-plus-integral loop over repeated SampleLoop
 * runs. AddMeasurementToDataPoint decodes one sample record and appends to the current and voltage
 * lists that the certificate code reads, with the counter _ignore gating what gets kept.
 */
using MathNet.Numerics.LinearAlgebra;
using PowerTool.Dialog;
using System;
using System.Collections;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;




namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Shows the average of numberList in Tbox as text with default float formatting.
        /// </summary>
        private void calculateAverages(ArrayList numberList, TextBox Tbox)
        {
            Tbox.Text = ArrayAverage(ref numberList).ToString();
        }

        /// <summary>
        /// Purges the device handle before sending the start packet. Returns true when
        /// SendStartPacket returns any nonzero value.
        /// </summary>
        public virtual bool Start(Device d, uint maxTime, ushort calTime)
        {
            pmapi.Purge(d._handle);
            return pmapi.SendStartPacket(d._handle, maxTime, calTime) != 0;
        }
        
        /// <summary>
        /// In factory mode on a non-Aux channel, builds a certificate from the collected samples,
        /// stores it at _certIndex and returns whether every sample fell inside the pass window.
        /// Outside factory mode, or on Aux, it returns true without checking. Any exception, such
        /// as unparsable resistor text or an empty sample list, shows a message and leaves result
        /// false.
        /// </summary>
        private bool AddToCertList(TextBox resTbox, Chart outChart)
        {
            bool result = false;

            if (g_setting.isFactory && _voltChannel != Channel.Aux)
            {
                try
                {
                    certificate c = new certificate();
                    // Channel value 0 selects the main lists. Any other value selects the USB
                    // lists, and since Aux is excluded above that means USB here.
                    ArrayList curr = (byte)_voltChannel == 0 ? _mainCurrent : _USBCurrent;
                    c.Voltage = ArrayAverageFloat((byte)_voltChannel == 0 ? _mainVoltage : _USBVoltage);
                    c.Channelname = currentChannel();
                    c.loadResistor = float.Parse(resTbox.Text);
                    // Expected current is 1000 × volts / ohms, in the same units as the mA
                    // readings. For example, 5 V across a 10 Ω resistor gives 500.
                    c.expectedCurrent = 1000 * (c.Voltage / c.loadResistor);
                    float passingMin = 0;
                    float passingMax = 0;
                    // The window takes whichever is wider: ±1% or a fixed margin. In Coarse mode
                    // the margin is ±1, so an expected 50 gives 49–51 while an expected 500 gives
                    // 495–505. In Fine mode the margin is ±0.05, so an expected 2 gives 1.95–2.05.
                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        passingMin = Math.Min((c.expectedCurrent * 0.99f), c.expectedCurrent - 1);
                        passingMax = Math.Max((c.expectedCurrent * 1.01f), c.expectedCurrent + 1);
                    }
                    else
                    {
                        passingMin = Math.Min((c.expectedCurrent * 0.99f), c.expectedCurrent - 0.05f);
                        passingMax = Math.Max((c.expectedCurrent * 1.01f), c.expectedCurrent + 0.05f);
                    }
                    // Draws the histogram on the caller's chart and on histogramChart. When
                    // AutoCal passes histogramChart itself, both calls draw the same chart.
                    createHistogram(curr, c.expectedCurrent, outChart);
                    createHistogram(curr, c.expectedCurrent, histogramChart);
                    c.passingRange = passingMin.ToString("0.00") + "-\n" + passingMax.ToString("0.00");
                    // Sorts the shared current list in place so the first and last entries are the
                    // extremes. currentAverage takes the element at index floor(Count/2): for 5
                    // samples that is index 2, and for 4 samples it is also index 2, the upper of
                    // the two middle values.
                    curr.Sort();
                    c.currentLow = (float)curr[0];
                    c.currentHigh = (float)curr[curr.Count - 1];
                    c.currentAverage = (float)curr[(int)Math.Floor((float)curr.Count / 2)];
                    c.ChartFile = _histogramChartImage;

                    // Passes only if both the lowest and highest samples lie within the window, so
                    // a single outlier fails the certificate.
                    if (c.currentLow >= passingMin && c.currentHigh <= passingMax)
                    {
                        c.pass = "PASS";
                        result = true;
                    }
                    else
                    {
                        c.pass = "FAIL";
                        result = false;
                    }
                    // Overwrites the slot at _certIndex. collectCerts advances that index so each
                    // set point fills its own slot.
                    g_setting._certList[_certIndex] = c;
                }

                catch
                {
                    MessageBox.Show("Certificate creation failure");
                }


            }
            else
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Runs calibrate-then-certify attempts until a certificate check passes or three attempts
        /// are used. It then flags completion or reports failure, and re-enables the controls
        /// either way.
        /// </summary>
        private void AutoCal(TextBox resTbox, TextBox offsetTbox, ref float mainOffsetResistor, ref ArrayList rawvoltage,
                                ref ArrayList rawcurrent, float proportionalGain, GroupBox Group, ArrayList ZeroCal, ArrayList RefCal, TextBox ScaleTbox)
        {
            // Clears the raw lists and sets the _AutoCal flag before the first attempt, so the
            // attempts do not start from earlier samples.
            Reset();
            _AutoCal = true;
            rawvoltage.Clear();
            rawcurrent.Clear();

            bool ComplyTest = false;
            int digitalPotCounter = 0;
            
            while(!ComplyTest && (digitalPotCounter < 3))
            {
                if (_voltChannel == Channel.Aux)
                {

                    // Aux calibrates by linear regression. When that returns false, the aux scale
                    // and zero-offset boxes are refilled from the device status packet.
                    if (!linearRegCalibrate())
                    {
                        AuxFineScaleTbox.Text =    g_device._statusPacket.auxFineScale.ToString();
                        AuxCoarseScaleTbox.Text =  g_device._statusPacket.auxCoarseScale.ToString();
                        auxFineZeroOffsetTbox.Text = g_device._statusPacket.AuxFineZeroOffset.ToString();
                        auxCoarseZeroOffsetTbox.Text = g_device._statusPacket.auxCoarseZeroOffset.ToString();
                    }
                }
                else
                {
                    Calibrate();
                }

                // Channel value 0 uses the three-point collectCerts run. Other channels certify
                // once from the samples left by the calibration step.
                if((byte)_voltChannel == 0) //Main Channel
                {
                    ComplyTest = collectCerts(resTbox);
                } else
                {
                    ComplyTest = AddToCertList(resTbox, histogramChart);
                }

                // The counter advances whether or not the attempt passed, which bounds the loop at
                // three passes.
                digitalPotCounter++;

            }
            if (ComplyTest)
            {
                _CertComplete = true;
            }

            else
            {
                MessageBox.Show("Auto calibration failed, not all measurement points within spec.");
            }
            // These two steps run on both success and failure, so the window never stays in the
            // running state after AutoCal returns.
            _running = false;
            enableControls();
        }

        /// <summary>
        /// Steps the device through three output set points (low, the debug set voltage, high),
        /// sampling and certifying at each one. It returns false at the first failing point. In
        /// that case the later certificate slots stay unfilled and the output is not restored.
        /// </summary>
        private bool collectCerts(TextBox resTbox)
        {
            uint sampleTime = 10;
            ushort calTime = 10;
            bool ComplyCert = false;
            // TryParse writes 0 on failure, so unparsable text replaces the default of 10 with 0
            // rather than keeping it.
            uint.TryParse(SampleTimeTbox.Text, out sampleTime);
            ushort.TryParse(CalTimeTbox.Text, out calTime);
            // float.Parse throws on bad text, and nothing in this method catches it.
            float SetVoltage = float.Parse(DebugSetVoltageText.Text);
            float factoryHighCurrent = 13;
            float factoryLowCurrent = 1.5F;
            if (_CurrentSampleMode == SampleMode.Fine)
            {
                // Fine mode caps the high point at 0.055 × the load resistor value, never above
                // 13. A 100 Ω resistor gives 5.5, and 300 Ω gives 16.5, which is capped to 13.
                factoryHighCurrent = Math.Min((float)(float.Parse(MainLoadResistorValue.Text) * 0.055), 13);
            }
            if (_voltChannel == Channel.Aux || _voltChannel == Channel.USB)
            {
                // USB and Aux override the high point to 5 after the Fine cap has been applied.
                factoryHighCurrent = 5;
            }
            // The order here matches outCharts, so point i is drawn on the low, medium or high
            // chart.
            float[] setVolt = { factoryLowCurrent, SetVoltage, factoryHighCurrent };
            Chart[] outCharts = { chartLowCurrentCal, chartMedCurrentCal, chartHighCurrentCal };

            Reset();

            for (int i = 0; i < setVolt.Count<float>(); i++)
            {
                float SetVolt = setVolt[i];
                // The set point is scaled by 1048576 and truncated to int. For example, 1.5
                // becomes 1572864.
                g_device.SetHvVout((int)(SetVolt * (float)1048576));
                // Start, collect, process, stop: the packets are processed before stopping, so
                // AddToCertList reads lists filled from this point only.
                pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
                _Packets = GetSamples(sampleTime);
                ProcessPackets(_Packets);
                pmapi.SendUSBStopPacket(g_device);

                ComplyCert = AddToCertList(resTbox, outCharts[i]);

                if (!ComplyCert)
                {
                    return ComplyCert;
                }
                // Reset clears state before the next point, and _certIndex moves on so the next
                // certificate does not overwrite this one.
                Reset();
                _certIndex++;
            }
            // Reached only when all three points passed. It returns the output to the debug set
            // voltage.
            g_device.SetHvVout((int)(SetVoltage * (float)1048576));
            return ComplyCert;

        }
        /// <summary>
        /// Clears the raw lists and sets the _ZeroCal flag, then runs one SampleLoop with that flag
        /// set.
        /// </summary>
        private void ZeroCalibrate(ref ArrayList rawvoltage, ref ArrayList rawcurrent)
        {
            Reset();
            _ZeroCal = true;
            rawvoltage.Clear();
            rawcurrent.Clear();



            SampleLoop();

            
        }

        /// <summary>
        /// Adjusts mainOffsetResistor until the current error is within 0.0001, giving up after 11
        /// passes. It returns the final offset, which is also written back through the ref
        /// parameter, and reports progress to AutoCalWorker on each pass.
        /// </summary>
        private float autoCal(TextBox resTbox, TextBox offsetTbox, ref float mainOffsetResistor, ref ArrayList rawvoltage,
                              ref ArrayList rawcurrent, float proportionalGain, GroupBox Group)
        {
            bool done = false;
            updateScales();
            Reset();

            // Selects the channel and turns USB passthrough on before any sampling.
            g_device.SetVoltageChannel(_voltChannel);
            g_device.SetUsbPassthroughMode(UsbPassthroughMode.On);
            double target = 0.0001;
            float loadResistance;
            float.TryParse(resTbox.Text, out loadResistance);
            int adjustmentCounter = 0;
            int MaxIterations = 10;
            float ratio = 0;
            float measResistance = loadResistance + mainOffsetResistor;
            // Holds one error per pass. The array has 11 slots because the counter check below
            // allows passes 0 through 10.
            float[] BufferArray = new float[MaxIterations + 1];
            float LastMoveFactor = 0.1f;
            float previousBufferAverage = 0;

            Debug.WriteLine("Starting AutoCal");
            SampleLoop();

            ArrayList noise = new ArrayList();

            // The voltage average is taken once, after the first SampleLoop, and reused for every
            // pass. Only current is re-averaged inside the loop.
            float avg_volts = ArrayAverageFloat(rawvoltage);

            while (!done)
            {
                // The check runs at the top of the loop, so with MaxIterations 10 the body runs
                // for counters 0 to 10 before this message appears.
                if (adjustmentCounter > MaxIterations)
                {
                    MessageBox.Show("Unable to Perform AutoCal.  Set a Value manually");
                    done = true;
                    break;
                }
                rawvoltage.Clear();
                rawcurrent.Clear();

                SampleLoop();

                // The current samples are trimmed before averaging.
                TrimRawResults(rawcurrent);

                float avg_current = ArrayAverageFloat(rawcurrent);
                float error = 0.0f;

                measResistance = loadResistance + mainOffsetResistor;
                float expectedCurrent;
                expectedCurrent = 1000 * (avg_volts / measResistance);

                Debug.WriteLine("Expected current -> " + expectedCurrent);
                Debug.WriteLine("Measured current -> " + avg_current);


                // The measResistance terms cancel, leaving (expected − measured) × avg_volts /
                // 1000. For example, expected 100, measured 99.5 and 5 V give 0.5 × 5 / 1000 =
                // 0.0025.
                error = (((expectedCurrent * avg_volts) -  measResistance) - ((avg_current * avg_volts) - measResistance));
                error /= 1000;
                Debug.WriteLine("Error is -> " + error);

                BufferArray[adjustmentCounter] = error;

                CurrentTbox.Text = avg_current.ToString();
                ExpectedCurrentTbox.Text = expectedCurrent.ToString();

                float integration_value;
                float proportional_value;

                if (Math.Abs(error) <= target)
                {
                    done = true;
                    // measResistance minus loadResistance equals the current offset. It is rounded
                    // to four decimals before display, and the group turns green.
                    mainOffsetResistor = measResistance - loadResistance;
                    mainOffsetResistor = (float)Math.Round(mainOffsetResistor, 4);
                    Debug.WriteLine("Calculated Resistance is-> " + mainOffsetResistor);
                    offsetTbox.Text = mainOffsetResistor.ToString();
                    Group.BackColor = Color.Green;
                }
                else if (avg_current > 0)
                {
                    proportional_value = proportionalGain * error;             
                    // The integral term is the mean of the errors so far times 0.1. Unfilled slots
                    // are zero, so the sum covers only past passes. For example, errors 0.002 and
                    // 0.001 at counter 1 give 0.003 / 2 × 0.1 = 0.00015.
                    integration_value = (float)( ( ( (float)BufferArray.Sum())) / (adjustmentCounter + 1) * (LastMoveFactor) );
                    mainOffsetResistor -= (proportional_value);
                    mainOffsetResistor -= integration_value;

                    Debug.WriteLine("Proportional -> " + proportional_value);
                    Debug.WriteLine("Integral     -> " + integration_value);
                    Debug.WriteLine("Measured Current  --> " + avg_current);
                    Debug.WriteLine("Expected Current --> " + expectedCurrent);
                    Debug.WriteLine("LastMoveFactor is -->" + (LastMoveFactor));

                }

                adjustmentCounter++;
                // Progress is counter × 10 percent, clamped at 100. A counter of 3 reports 30, and
                // 11 would report 110, which is clamped to 100.
                int val = (int)(adjustmentCounter * ((float)1 / MaxIterations) * 100);
                if (val >= 100)
                    val = 100;
                AutoCalWorker.ReportProgress(val);
            }

            VoltageTbox.Text = avg_volts.ToString();


            return mainOffsetResistor;
        }
        /// <summary>
        /// Returns the maximum minus the minimum of a list of boxed shorts; any other element type
        /// makes the cast throw. The sentinels start at ±32000, so an empty list gives -64000,
        /// which the short cast wraps to 1536.
        /// </summary>
        private short Range(ArrayList source)
        {
            short minVal = 32000;
            short maxVal = -32000;

            foreach (short i in source)
            {
                if (i > maxVal)
                {
                    maxVal = i;
                }
                if (i < minVal)
                {
                    minVal = i;
                }
            }
            return (short)(maxVal - minVal);
        }
        /// <summary>
        /// Reads four consecutive 16-bit signed values starting at offset and advances it by 8 so
        /// the caller can keep reading. The first three go to the main, USB and aux calibration
        /// fields; the fine flag and sample type pick which fields. The fourth value becomes the
        /// calibration voltage of the active channel.
        /// </summary>
        private void StoreCalibration(byte[] packet, pmapi.SampleType sampleType, bool fine, ref int offset)
        {

            short calX1 = BitConverter.ToInt16(packet, offset); 
            offset += 2;
            short calX2 = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short calX3 = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short calV = BitConverter.ToInt16(packet, offset);
            offset += 2;
            switch (_voltChannel)
            {
                case Channel.Main:
                    MainCalVolts = calV;
                    break;
                case Channel.USB:
                    USBCalVolts = calV;
                    break;
                case Channel.Aux:
                    AuxCalVolts = calV;
                    break;
            }

            if (fine)
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    shortMainZeroCalFine = calX1;
                    _mainZeroCalFine.Add(calX1);
                    // Each calibration row has four comma-separated columns: fine zero, fine
                    // reference, coarse zero, coarse reference. Only the column for this kind
                    // holds the main value, and the others are 0.
                    _outCalStrings.Add(calX1.ToString()+",0,0,0");

                    shortUsbZeroCalFine = calX2;
                    AuxZeroCalFine = calX3;
                }
                else
                {
                    // Only the fine main values are kept in _mainZeroCalFine and _mainRefCalFine.
                    // Reference values of either mode are also listed in their list boxes.
                    shortMainRefCalFine = calX1;
                    _mainRefCalFine.Add(calX1);
                    MainFineRefCalLbox.Items.Add(calX1);
                    _outCalStrings.Add("0," + calX1.ToString()+ ",0,0");

                    shortUsbRefCalFine = calX2;
                    AuxRefCalFine = calX3;
                }
            }
            else
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    shortMainZeroCalCoarse = calX1;
                    _outCalStrings.Add("0,0," + calX1.ToString() + ",0");
                    shortUsbZeroCalCoarse = calX2;
                    AuxZeroCalCoarse = calX3;
                }
                else
                {
                    shortMainRefCalCoarse = calX1;
                    MainCoarseRefCalLbox.Items.Add(calX1);
                    _outCalStrings.Add("0,0,0," + calX1.ToString());
                    shortUsbRefCalCoarse = calX2;
                    AuxRefCalCoarse = calX3;
                }
            }
        }
        /// <summary>
        /// Uses the same 8-byte layout and field routing as StoreCalibration, but reads the first
        /// two values unsigned into the non-short fields. A raw 0x8000 is therefore stored as 32768
        /// here rather than -32768.
        /// </summary>
        private void HVStoreCalibration(byte[] packet, pmapi.SampleType sampleType, bool fine, ref int offset)
        {

            ushort calX1 = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            ushort calX2 = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            short calX3 = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short calV = BitConverter.ToInt16(packet, offset);
            offset += 2;
            switch (_voltChannel)
            {
                case Channel.Main:
                    MainCalVolts = calV;
                    break;
                case Channel.USB:
                    USBCalVolts = calV;
                    break;
                case Channel.Aux:
                    AuxCalVolts = calV;
                    break;
            }

            if (fine)
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    MainZeroCalFine = calX1;
                    _mainZeroCalFine.Add(calX1);
                    _outCalStrings.Add(calX1.ToString() + ",0,0,0");

                    UsbZeroCalFine = calX2;
                    AuxZeroCalFine = calX3;
                }
                else
                {
                    MainRefCalFine = calX1;
                    _mainRefCalFine.Add(calX1);
                    MainFineRefCalLbox.Items.Add(calX1);
                    _outCalStrings.Add("0," + calX1.ToString() + ",0,0");

                    UsbRefCalFine = calX2;
                    AuxRefCalFine = calX3;
                }
            }
            else
            {
                if (sampleType == pmapi.SampleType.zeroCal)
                {
                    MainZeroCalCoarse = calX1;
                    _outCalStrings.Add("0,0," + calX1.ToString() + ",0");
                    UsbZeroCalCoarse = calX2;
                    AuxZeroCalCoarse = calX3;
                }
                else
                {
                    MainRefCalCoarse = calX1;
                    MainCoarseRefCalLbox.Items.Add(calX1);
                    _outCalStrings.Add("0,0,0," + calX1.ToString());
                    UsbRefCalCoarse = calX2;
                    AuxRefCalCoarse = calX3;
                }
            }
        }
        /// <summary>
        /// Decodes one 8-byte sample record: main current, USB current, a third word whose meaning
        /// depends on the channel, and main voltage. Currents are converted as (sample − zeroCal) ×
        /// scale / (refCal − zeroCal) × loadResistance / resistance and appended to the active
        /// channel's lists once _ignore passes that channel's threshold.
        /// </summary>
        private void AddMeasurementToDataPoint(byte[] packet, ref int offset)
        {

            // The status packet's USB and aux voltages are multiplied by 62.5 / 1000000 and then
            // doubled. For example, a raw 40000 gives 2.5 and then 5.0.
            _initUsbVoltage = (float)(g_device._statusPacket.usbVoltage * 62.5 / 1000000);

            _initUsbVoltage *= 2;

            _initAuxVoltage = (float)(g_device._statusPacket.auxVoltage * 62.5 / 1000000);
            _initAuxVoltage *= 2;



            float mainVolts = _initMainVoltage;
            float usbVolts = _initUsbVoltage;
            float auxVolts = _initAuxVoltage;
            bool newAuxSample = false;

            short curr = 0;
            ushort mainVoltsADC = 0;

            short mainCurrentSample = BitConverter.ToInt16(packet, offset);
            // In sample mode 0 the word's low bit is read as the coarse flag and then cleared from
            // the value, so 0x0123 flags coarse and converts as 0x0122. In any other mode the flag
            // is true only for Coarse, and the low bit stays in the value.
            bool newMainSample = (mainCurrentSample & 1) != 0;
            if ((byte)_CurrentSampleMode != 0)
            {
                newMainSample = _CurrentSampleMode == SampleMode.Coarse ? true : false;
            }
            else if ((byte)_CurrentSampleMode == 0)
            {
                mainCurrentSample = (short)(mainCurrentSample & ~1);
            }
            offset += 2;

            short usbCurrentSample = BitConverter.ToInt16(packet, offset);
            offset += 2;
            bool newUsbCurrentSample = (usbCurrentSample & 1) != 0;
            if ((byte)_CurrentSampleMode != 0)
            {
                newUsbCurrentSample = _CurrentSampleMode == SampleMode.Coarse ? true : false;
            }
            else if ((byte)_CurrentSampleMode == 0)
            {
                usbCurrentSample = (short)(usbCurrentSample & ~1);
            }

            // Channel values 2 and 0 read the third word as aux current and always clear its low
            // bit. USB reads it as USB voltage only when checkFirmwareRevision is set. Every
            // branch advances the offset by 2, which keeps the record at 8 bytes.
            if ((byte)_voltChannel == 2 || (byte)_voltChannel == 0) // Aux
            {
                curr = BitConverter.ToInt16(packet, offset);
                newAuxSample = (curr & 1) != 0;
                if ((byte)_CurrentSampleMode != 0)
                {
                    newAuxSample = _CurrentSampleMode == SampleMode.Coarse ? true : false;
                }
                curr = (short)(curr & ~1);
                offset += 2;
            }
            else if (_voltChannel == Channel.USB)
            {
                if (g_device.checkFirmwareRevision)
                {
                    usbVolts = (float)(BitConverter.ToUInt16(packet, offset) * 62.5 / 1000000);
                }
                offset += 2;
            }
            else
            {
                offset += 2;
            }

            ushort mainVoltageSample = BitConverter.ToUInt16(packet, offset);
            offset += 2;

            // The two low bits are masked off before scaling. For example, 0x8003 becomes 32768,
            // which scales to 2.048 V.
            mainVoltsADC = (ushort)(mainVoltageSample & 0xfffc);
            mainVolts = (float)(mainVoltsADC * 62.5 / 1000000);

            // Main and Aux double the voltage, and double it again when checkHardwareModel is set.
            // USB multiplies by 4 without that flag; with it, both the USB and main voltages are
            // doubled.
            switch (_voltChannel)
            {
                case Channel.Main:
                    mainVolts *= 2;
                    if (g_device.checkHardwareModel)
                    {
                        mainVolts *= 2.0f;
                    }
                    break;
                case Channel.USB:
                    if (g_device.checkHardwareModel)
                    {
                        usbVolts *= 2;
                        mainVolts *= 2;
                    }
                    else
                    {
                        mainVolts *= 4;
                    }

                    break;
                case Channel.Aux:
                    mainVolts *= 2;
                    if (g_device.checkHardwareModel)
                    {
                        mainVolts *= 2;
                    }
                    break;
            }
            //See if we force an external or internal Voltage Adjustment
            if (externalReferenceCheckBox.Checked)
            {
                // The external reference replaces the measured voltage with the typed value.
                // Unparsable text sets it to 0.
                float.TryParse(ExternalVoltageTbox.Text, out mainVolts);
            }

            if (_voltChannel == Channel.Aux)
            {
                auxVolts = mainVolts;
            }

            // The load value is 0.054 or 0.05, depending on the hardware model flag. Coarse
            // samples use the coarse resistor.
            float loadResistance = g_device.checkHardwareModel ? 0.054f : 0.05f;
            float resistance = newMainSample ? _mainResistorCoarse : _mainResistorFine;
            float refCal;
            float zeroCal = 0;
            float result;
            float scale;
            float zeroOffset = 0;

            // The manual override uses the override reference and zero values. Otherwise the
            // device calibration values are used, with the status packet's zero offset added to
            // zeroCal.
            if (manualVrefOnBtn.Checked)
            {
                if (newMainSample)
                {
                    refCal = (float)_mainCoarseOverrideRefCal;
                    zeroCal = (float)_mainCoarseOverrideCalZero;
                }
                else
                {
                    refCal = (float)_mainFineOverrideRefCal;
                    zeroCal = (float)_mainFineOverrideCalZero;
                }

                scale = (newMainSample ? _mainCoarseScale : _mainFineScale);
                // When refCal equals zeroCal the scale is 0, which avoids dividing by zero and
                // makes the result 0.
                float floatScale = refCal == zeroCal ? 0.0f : (scale / (refCal - zeroCal));

                // Worked example: load 0.05, resistance 0.05, scale 1000, refCal 2000, zeroCal 0
                // and sample 1000 give 0.5 × 1000 = 500. When the coarse flag is false, that
                // becomes 0.5.
                result = loadResistance / resistance * floatScale * (mainCurrentSample - zeroCal);
                if (!newMainSample) // Coarse
                {
                    result /= 1000;
                }
            }
            else
            {
                scale = (newMainSample ? _mainCoarseScale : _mainFineScale);
                refCal = (newMainSample ? shortMainRefCalCoarse : shortMainRefCalFine);
                zeroCal = (newMainSample ? shortMainZeroCalCoarse : shortMainZeroCalFine);
                zeroOffset = (newMainSample ? g_device._statusPacket.mainCoarseZeroOffset : g_device._statusPacket.mainFineZeroOffset);
                zeroCal += zeroOffset;

                float floatScale = refCal == zeroCal ? 0.0f : (scale / (refCal - zeroCal));

                result = loadResistance / resistance * floatScale * (mainCurrentSample - zeroCal);
                if (!newMainSample) // Coarse
                {
                    result /= 1000;
                }
            }

            // Main readings are recorded for channel value 0 and for USB, but only once _ignore
            // reaches 3000. Since _ignore rises by one per call, the first 3000 records are
            // dropped.
            if ((byte)_voltChannel == 0 || _voltChannel == Channel.USB)
            {
                if (_ignore >= 3000)
                {
                    _mainTest = result;
                    _mainCurrent.Add(result);
                    _mainVoltage.Add(mainVolts);
                    if ((byte)_voltChannel == 0)
                    {
                        string mainPowerSummary = Math.Round(mainVolts, 2) + " V    " + Math.Round(result, 2) + " mA  ADC Value: " + mainCurrentSample;
                        MeasurementsLbox.Items.Add(mainPowerSummary);
                    }

                    MainZeroCalTbox.Text = zeroCal.ToString();
                    MainRefCalTbox.Text = refCal.ToString();
                    _MainADC.Add(mainCurrentSample);

                    // The raw export row holds the ADC value, refCal, zeroCal, volts, current and
                    // expected current. An unparsable resistor text gives 0, and float division
                    // then yields infinity rather than throwing.
                    if (collectRawCB.Checked)
                    {
                        float Resistance;
                        if (newMainSample)
                        {
                            float.TryParse(MainCoarseLoadTbox.Text, out Resistance);
                        }
                        else
                        {
                            float.TryParse(MainLoadResistorValue.Text, out Resistance);
                        }
                        float ExpectedCurrent = 1000 * (mainVolts / Resistance);

                        String exportString = mainCurrentSample.ToString() + "," + refCal.ToString() +
                            "," + zeroCal.ToString() + "," + mainVolts.ToString() + "," + result.ToString() + "," + ExpectedCurrent.ToString();


                        _outRawStrings.Add(exportString);


                    }

                }


            }



            // The USB path chooses its resistor, scale and calibration values by the USB coarse
            // flag. Unlike the main path, it adds no status-packet zero offset; the override, when
            // on, replaces both calibration values.
            if (newUsbCurrentSample)
            {
                resistance = _usbResistorCoarse;
            }
            else
            {
                resistance = _usbResistorFine;
            }

            scale = (newUsbCurrentSample ? _usbCoarseScale : _usbFineScale);


            if (newUsbCurrentSample)
            {
                refCal = shortUsbRefCalCoarse;
            }
            else
            {
                refCal = shortUsbRefCalFine;
            }

            if (newUsbCurrentSample)
            {
                zeroCal = shortUsbZeroCalCoarse;
            }
            else
            {
                zeroCal = shortUsbZeroCalFine;
            }


            if (manualVrefOnBtn.Checked)
            {
                if (newUsbCurrentSample)
                {
                    refCal = _USBCoarseOverrideRefCal;
                    zeroCal = _USBCoarseOverrideCalZero;
                }
                else
                {
                    refCal = _USBFineOverrideRefCal;
                    zeroCal = _USBFineOverrideCalZero;
                }
            }

            // The same divide guard applies here: equal refCal and zeroCal give a scale of 0, so
            // the result is 0.
            if (refCal == zeroCal)
            {
                scale = 0.0f;
            }
            else
            {
                scale = scale / (refCal - zeroCal);
            }

            float result2 = loadResistance / resistance * scale * (usbCurrentSample - zeroCal);

            if (!newUsbCurrentSample)
            {
                result2 /= 1000;
            }

            if (_voltChannel == Channel.USB)
            {
                // USB readings are kept once _ignore reaches 100.
                if (_ignore >= 100)
                {
                    _USBCurrent.Add(result2);
                    _USBVoltage.Add(usbVolts);
                    string mainPowerSummary = Math.Round(usbVolts, 2) + " V   " + Math.Round(result2, 2) + " mA     ADC Value: " + usbCurrentSample;
                    MeasurementsLbox.Items.Add(mainPowerSummary);

                    USBZeroCalTbox.Text = zeroCal.ToString();
                    USBRefCalTbox.Text = refCal.ToString();
                    _usbADC.Add(usbCurrentSample);
                }
            }


            if (_voltChannel == Channel.Aux)
            {
                _AuxADC.Add(curr);

                resistance = newAuxSample ? _auxResistorCoarse : _auxResistorFine;
                scale = newAuxSample ? _auxCoarseScale : _auxFineScale;
                zeroCal = newAuxSample ? AuxZeroCalCoarse : AuxZeroCalFine;
                refCal = newAuxSample ? AuxRefCalCoarse : AuxRefCalFine;
                // Aux current is 0.1 / resistance × scale × (curr − zeroCal). refCal is only
                // displayed on this path.
                float result3 = 0.1f / resistance * scale * (curr - zeroCal);

                if (!newAuxSample)
                {
                    result3 /= 1000;
                }
                // Aux samples are kept from the first call, as long as _ignore is not negative.
                if (_ignore >= 0)
                {
                    _AuxCurrent.Add(result3);
                    _AuxVoltage.Add(auxVolts);
                    _AuxADC.Add(curr);
                    string mainPowerSummary = Math.Round(auxVolts, 2) + " V   " + Math.Round(result3, 2) + " mA     ADC Value: " + curr;
                    MeasurementsLbox.Items.Add(mainPowerSummary);

                    //Update Last Point View
                    AuxADCLbox.Items.Add(curr);
                    AuxZeroCalTbox.Text = zeroCal.ToString();
                    AuxRefCalTbox.Text = refCal.ToString();
                }
            }
            // Counts every decoded record on every channel, which drives the 3000 and 100
            // thresholds above.
            _ignore++;
        }

    }
}
