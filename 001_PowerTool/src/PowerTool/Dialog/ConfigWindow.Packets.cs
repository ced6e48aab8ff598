/*
 * Turns raw sample packets from the measuring device into current and voltage readings for the
 * configuration window, and keeps rolling calibration values that those conversions read back.
 * ProcessPacket checks the packet id and reads the observation count and sample number.
 * Observation packets are passed one observation at a time to HVAddMeasurementToDataPoint or
 * AddMeasurementToDataPoint, and other sample types to HVStoreCalibration or StoreCalibration,
 * chosen by g_device.checkHardwareModel. The callees share one byte cursor passed by ref, the
 * _ignore observation counter and the _CalSampleTriggered flag. processUSBPacket decodes a
 * separate fixed layout in which status bits mark zero and reference calibration samples. The
 * calibration properties push each set value into a bounded ArrayList, and each get returns the
 * truncated mean of that list.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using PowerTool.Dialog;
using System.Windows.Forms.DataVisualization.Charting;
using System.Management;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Decodes one observation starting at offset and leaves offset just past it: 8 bytes when
        /// _voltChannel is Main, Aux or USB, otherwise 6. Main and USB ADC counts become mA through
        /// the ref/zero calibration gain. Results go to the lists and list boxes of the selected
        /// channel once _ignore passes each channel's threshold.
        /// </summary>
        private void HVAddMeasurementToDataPoint(byte[] packet, ref int offset)
        {
            // Status-packet counts are scaled at 62.5 µV per count and doubled, so 16000 counts
            // gives 1.0 V and then 2.0 V. Main voltage starts from _initMainVoltage, which this
            // method does not update.
            _initUsbVoltage = ((float)g_device._statusPacket.usbVoltage) * 62.5f / 1000000.0f;
            _initUsbVoltage *= 2;
            _initAuxVoltage = ((float)g_device._statusPacket.auxVoltage) * 62.5f / 1000000.0f;
            _initAuxVoltage *= 2;
            float voltage = _initMainVoltage;
            float usbVoltage = _initUsbVoltage;
            float auxVoltage = _initAuxVoltage;
            bool fine8x =false;
            Int16 auxFineT = 0;
            float packetUsbVoltage = 0.0f;

            ushort mainData = BitConverter.ToUInt16(packet, offset);
            // Bit 0 of each current word flags the coarse (8x) range. In any sample mode other
            // than All, _CurrentSampleMode decides the range instead of the bit.
            bool main8x = (mainData & 1) != 0;
            if (_CurrentSampleMode != SampleMode.All)
                main8x = _CurrentSampleMode == SampleMode.Coarse;
            offset += 2;
            ushort usbData = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            bool usb8x = (usbData & 1) != 0;
            if (_CurrentSampleMode != SampleMode.All)
                usb8x = _CurrentSampleMode == SampleMode.Coarse;
            // The third word is a signed aux reading for the Aux and Main channels, or a USB
            // voltage count for the USB channel. Any other channel reads no third word.
            if (_voltChannel == Channel.Aux || _voltChannel == Channel.Main)
            {
                auxFineT = BitConverter.ToInt16(packet, offset);
                fine8x = (auxFineT & 1) != 0;
                if (_CurrentSampleMode != SampleMode.All)
                    fine8x = _CurrentSampleMode == SampleMode.Coarse;
                // (SByte)0xfe is -2, which widens to 0xFFFE, so the AND clears only the range-flag
                // bit and keeps the sign. For example 0x0103 becomes 0x0102.
                auxFineT &= unchecked((Int16)((SByte)0xfe));
                offset += 2;
            }
            else if (_voltChannel == Channel.USB)
            {
                packetUsbVoltage = BitConverter.ToUInt16(packet, offset) * 62.5f / 1000000.0f;
                offset += 2;
            }
            ushort vBatData = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            // The low two bits of the battery word are dropped before scaling. For example, 0x4003
            // becomes 0x4000, which is 16384 counts, or 1.024 V. On the Main channel with
            // checkHardwareModel set, that gives 4.096 V.
            float vBat = (((float)(UInt16)(vBatData & 0xfffc)) * 62.5f / 1000000.0f);
            switch (_voltChannel)
            {
                case Channel.Main:
                    vBat *= 2;
                    if (g_device.checkHardwareModel)
                        vBat *= 2;
                    break;
                case Channel.Aux:
                    vBat *= 2;
                    if (g_device.checkHardwareModel)
                        vBat *= 2;
                    break;
                // On the USB channel the packet's USB voltage is always doubled. vBat is doubled
                // when checkHardwareModel is set and quadrupled otherwise, the reverse of the
                // Main/Aux factors.
                case Channel.USB:
                    if (g_device.checkHardwareModel)
                    {
                        packetUsbVoltage *= 2;
                        vBat *= 2;
                    }
                    else
                    {
                        packetUsbVoltage *= 2;
                        vBat *= 4;
                    }
                    break;
            };
            // A typed external reference replaces the measured vBat. If the text does not parse,
            // TryParse leaves vBat at 0.
            if (externalReferenceCheckBox.Checked)
            {

                float.TryParse(ExternalVoltageTbox.Text, out vBat);
            }
            // vBat becomes the main voltage for Main and USB, and the aux voltage for Aux. For any
            // other channel, voltage keeps _initMainVoltage.
            switch (_voltChannel)
            {
                case Channel.Main:
                    voltage = vBat;
                    break;
                case Channel.USB:
                    voltage = vBat;
                    break;
                case Channel.Aux:
                    auxVoltage = vBat;
                    break;
            };
            // Current is (B11Scale / LoadResistor) * curScale / (refCal - zeroCal) * (adc -
            // zeroCal), then divided by 1000 on the fine range. Example: 0.05 / 0.5 * 2000 / (3000
            // - 1000) * (2000 - 1000) = 100, or 0.1 on fine. When refCal equals zeroCal the gain
            // is set to 0, so the result is 0 mA instead of a division by zero.
            float B11Scale = g_device.checkHardwareModel ? 0.054f : 0.05f;
            float LoadResistor = main8x ? _mainResistorCoarse : _mainResistorFine;
            float refCal;
            float zeroCal = 0.0f;
            float curScale;
            float scaleVoltageGainCal;
            float curMainPS;

            // With the manual override on, ref and zero come from the override fields rather than
            // from the averaged calibration lists.
            if (manualVrefOnBtn.Checked)
            {
                if (main8x)
                {
                    refCal = _mainFineOverrideRefCal;
                    zeroCal = _mainFineOverrideCalZero;
                }
                else
                {
                    refCal = _mainCoarseOverrideRefCal;
                    zeroCal = _mainCoarseOverrideCalZero;
                }
                curScale = main8x ? _mainCoarseScale : _mainFineScale;
                scaleVoltageGainCal =  refCal == zeroCal ? 0 : curScale / (refCal - zeroCal);
                curMainPS = (B11Scale / LoadResistor) * scaleVoltageGainCal * (mainData - zeroCal);

                if (!main8x)
                    curMainPS = curMainPS / 1000;
            }
            else
            {
                curScale = main8x ? _mainCoarseScale : _mainFineScale;
                refCal = main8x?MainRefCalCoarse: MainRefCalFine;
                zeroCal = main8x ? MainZeroCalCoarse : MainZeroCalFine;
                // float.Parse throws FormatException on non-numeric text. The parsed offset is
                // truncated to ushort before being added, so an averaged zero of 1000 with "12.7"
                // typed gives 1012.
                zeroCal += (ushort)(main8x ? float.Parse(MainCoarseZeroOffsetTbox.Text) : float.Parse(MainFineZeroOffsetTbox.Text));
                scaleVoltageGainCal =  refCal == zeroCal ? 0 : curScale / (refCal - zeroCal);
                curMainPS = (B11Scale / LoadResistor) * scaleVoltageGainCal * (mainData - zeroCal);

                if (!main8x)
                    curMainPS = curMainPS / 1000;
            }
            // ProcessPacket sets _ignore to the observation index before each call, so the first
            // two observations of a packet are not recorded here.
            if ((_voltChannel == Channel.Main) || (_voltChannel == Channel.USB))
            {
                if (_ignore >= 2)
                {

                    // When the main current changes by 10% or more from the previous recorded
                    // value, it is written to the console. The check is skipped while _mainTest is
                    // still 0.
                    if ((_mainTest != 0) && (Math.Abs(_mainTest - curMainPS) / curMainPS) >= 0.1f)
                        Console.WriteLine(curMainPS);
                    _mainTest = curMainPS;
                    _mainCurrent.Add(curMainPS);
                    _mainVoltage.Add(voltage);
                    if (_voltChannel == Channel.Main)
                    {
                        string outstring = Math.Round(voltage, 2).ToString() + " V   " + Math.Round(curMainPS, 3).ToString() +" mA   ADC Value: " + mainData.ToString();
                        MeasurementsLbox.Items.Add(outstring);
                    }

                    // The text boxes show the calibration pair actually used for this sample,
                    // including any typed zero offset.
                    MainZeroCalTbox.Text = zeroCal.ToString();
                    MainRefCalTbox.Text = refCal.ToString();
                    _MainADC.Add(mainData);
                    // Expected current is 1000 * V / Ω, taken from the load box of the active
                    // range. If that box does not parse, loadval is 0 and expMain becomes infinite
                    // or NaN. Each CSV row holds the ADC count, ref, zero, voltage, measured mA
                    // and expected mA.
                    if (collectRawCB.Checked)
                    {
                        float loadval;
                        if(main8x)
                            float.TryParse(MainCoarseLoadTbox.Text, out loadval);
                        else
                            float.TryParse(MainLoadResistorValue.Text, out loadval);
                        float expMain = 1000*(voltage / loadval);
                        string line = mainData.ToString() + "," + refCal.ToString() + "," + zeroCal.ToString() + "," + voltage.ToString() + "," + curMainPS.ToString() + "," + expMain.ToString();

                        _outRawStrings.Add(line);
                    }
                }


            }

            // USB current is computed for every observation whatever the channel, but it is only
            // stored on the USB channel further down.
            LoadResistor = usb8x ? _usbResistorCoarse : _usbResistorFine;
            curScale = usb8x ? _usbCoarseScale : _usbFineScale; 
            refCal = usb8x ? UsbRefCalCoarse: UsbRefCalFine;
            zeroCal = usb8x ? UsbZeroCalCoarse : UsbZeroCalFine;
            if (manualVrefOnBtn.Checked)
            {
                // The override pair is chosen by _CurrentSampleMode, not by usb8x, so any mode
                // other than Coarse uses the fine override values.
                if (_CurrentSampleMode == SampleMode.Coarse)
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
            if (refCal == zeroCal)
                scaleVoltageGainCal = 0;
            else
                scaleVoltageGainCal = curScale / (refCal - zeroCal);
            float curUsbPs = (B11Scale / LoadResistor) * scaleVoltageGainCal * (usbData - zeroCal);
            
            
            if (!usb8x)
                curUsbPs = curUsbPs / 1000;

            // The USB channel records only from _ignore 100 upward. When _ignore comes from
            // ProcessPacket's observation index, this needs at least 101 observations in the
            // packet.
            if ((_voltChannel == Channel.USB) && (_ignore >= 100))
            {
                _USBCurrent.Add(curUsbPs);
                _USBVoltage.Add(packetUsbVoltage);
                CUSBLbox.Items.Add(curUsbPs.ToString()+"mA");
                VUSBLbox.Items.Add(packetUsbVoltage.ToString()+"V");
                USBZeroCalTbox.Text = zeroCal.ToString();
                USBRefCalTbox.Text = refCal.ToString();
                _usbADC.Add(usbData);
            }
            // Aux current uses a fixed 0.1 scale and curScale directly, with no ref/zero gain.
            // refCal is picked only for display. Example: 0.1 / 0.5 * 1 * (1200 - 200) = 200, or
            // 0.2 on the fine range.
            if (_voltChannel == Channel.Aux)
            {
                LoadResistor = fine8x ? _auxResistorCoarse : _auxResistorFine;
                curScale = fine8x ? _auxCoarseScale : _auxFineScale;
                zeroCal = fine8x ? AuxZeroCalCoarse : AuxZeroCalFine;
                refCal = fine8x ? AuxRefCalCoarse : AuxRefCalFine;
                float curPS = (0.1f / LoadResistor) * curScale * (auxFineT - zeroCal);
                if (!fine8x) curPS = curPS / 1000;
                if (_ignore >= 0)
                {
                    _AuxCurrent.Add(curPS);
                    _AuxVoltage.Add(auxVoltage);
                    _AuxADC.Add(auxFineT);
                    AuxVoltageLbox.Items.Add(auxVoltage);
                    AuxCurrentLbox.Items.Add(curPS);
                    AuxADCLbox.Items.Add(auxFineT);
                    AuxZeroCalTbox.Text = zeroCal.ToString();
                    AuxRefCalTbox.Text = refCal.ToString();
                }

            }
            // Advances the counter that the _ignore thresholds above compare against.
            _ignore++;
        }

        /// <summary>
        /// Returns the integer mean of boxed Int16 entries, truncated toward zero, so {3, 4} gives
        /// 3. An empty list gives 0. An entry of any other boxed type makes the foreach cast throw
        /// InvalidCastException.
        /// </summary>
        static private Int16 ArrayAverage(ref ArrayList array)
        {
            Int32 sum = 0;
            lock (array)
                if (array.Count > 0)
                    foreach (Int16 reading in array)
                        sum += reading;
            return (Int16)(array.Count > 0 ? (sum / array.Count) : 0);
        }
        /// <summary>
        /// Same as ArrayAverage but for boxed UInt16 entries. The Int32 sum holds {65535, 65535} =
        /// 131070, and the mean 65535 still fits the return type.
        /// </summary>
        static private UInt16 ArrayAverageUShort(ref ArrayList array)
        {
            Int32 sum = 0;
            lock (array)
                if (array.Count > 0)
                    foreach (UInt16 reading in array)
                        sum += reading;
            return (UInt16)(array.Count > 0 ? (sum / array.Count) :0 );
        }
        /// <summary>
        /// Averages the absolute differences from mean.
        /// </summary>
        static private Int16 ArrayAbsDeviation(ref ArrayList array, Int16 mean)
        {
            // The deviations are averaged by the non-ref overload. For example, {10, 14, 18} with
            // mean 14 gives {4, 0, 4}, and 8 / 3 truncates to 2.
            ArrayList deviationArray =  new ArrayList();
            foreach (Int16 reading in array)
                deviationArray.Add((Int16)Math.Abs(reading - mean));
            return ArrayAverage(deviationArray);
            
        }


        /// <summary>
        /// Same averaging as the ref overload. This one lets ArrayAbsDeviation pass a local list.
        /// </summary>
        static private Int16 ArrayAverage( ArrayList array)
        {
            Int32 sum = 0;
            lock (array)
                if (array.Count > 0)
                    foreach (Int16 reading in array)
                        sum += reading;
            return (Int16)(array.Count > 0 ? (sum / array.Count) : 0);
        }	
        /// <summary>
        /// The running maximum starts at 0, so an empty list or one with only negative readings
        /// returns 0. Entries must be boxed floats.
        /// </summary>
        static public float ArrayMax(ArrayList array)
        {
            float max = 0;
            lock (array)
                if (array.Count > 0)
                    foreach (float reading in array)
                        if (reading > max)
                            max = reading;

            return max;
        }
        /// <summary>
        /// The running minimum starts at 65536, so an empty list, or one whose readings are all at
        /// or above that value, returns 65536.
        /// </summary>
        static public float ArrayMin(ArrayList array)
        {
            float min = 65536;
            lock (array)
                if (array.Count > 0)
                    foreach (float reading in array)
                        if (reading < min)
                            min = reading;

            return min;
        }

        /// <summary>
        /// Float mean of the entries. An empty list gives 0 instead of dividing by zero.
        /// </summary>
        static public float ArrayAverageFloat(ArrayList array)
        {
            float sum = 0;
            lock (array)
                if (array.Count > 0)
                    foreach (float reading in array)
                        sum += reading;
            return (float)(array.Count > 0 ? (sum / array.Count) : 0);
        }
        /// <summary>
        /// Sorts the caller's list in place and splits its range into 10 equal-width bins. It
        /// returns the mean of every bin that holds more than 40% of the readings, so at most two
        /// values come back. An empty source gives an empty list.
        /// </summary>
        static public ArrayList TrimRawResults(ArrayList source)
        {
            source.Sort();
            float min=65500, max = 0;
            int bins = 10;
            int k;
            ArrayList retArray = new ArrayList();

            int size = source.Count;
            if (size > 0)
            {
                foreach (float reading in source)
                {
                    if (reading > max)
                        max = reading;
                    if (reading < min)
                        min = reading;
                }
                float[,] results = new float[bins, 2];
                // Example: {1, 1, 1, 1, 1, 1, 9, 10} gives binSize 0.9. The six 1s land in bin 0,
                // 9 in bin 8, and 10 in bin 9 after the clamp. Only bin 0 beats 3.2 readings, so
                // the result is [1.0]. When all readings are equal, binSize is 0 and everything
                // goes to bin 0.
                float binSize = (max - min) / bins;

                foreach (float reading in source)
                {
                    int index = 0;
                    if (binSize > 0)
                    {
                        index = (int)((reading - min) / binSize);
                        // The maximum reading computes index 10, one past the last bin, so it is
                        // folded into bin 9.
                        if (index == bins)
                            index--;
                    }

                    results[index, 0] += 1;
                    results[index, 1] += reading;

                }
                for (k = 0; k < bins; k++)
                {
                    if (results[k, 0] > size * .4)
                        retArray.Add(results[k, 1] / results[k, 0]);
                }

            }


            return retArray;
        }
        /// <summary>
        /// A bounded FIFO: the oldest entries are removed until Count is below limit, then newVal
        /// is appended, all under the list's lock. A limit of 0 would call RemoveAt on an empty
        /// list, which throws ArgumentOutOfRangeException.
        /// </summary>
        static private void ArrayAdd(ref ArrayList array,Int16 newVal,UInt32 limit)
        {
            lock (array)
            {
                while (array.Count >= limit)
                    array.RemoveAt(0);
                array.Add(newVal);
            }

        }
        /// <summary>
        /// Values are stored boxed as UInt16 so that ArrayAverageUShort can cast them back. Boxing
        /// them as Int16 would break that cast.
        /// </summary>
        static private void UShortArrayAdd(ref ArrayList array,UInt16 newVal,UInt32 limit)
        {
            lock (array)
            {
                while (array.Count >= limit)
                    array.RemoveAt(0);
                array.Add(newVal);
            }

        }

        /// <summary>
        /// Each property's setter adds to a rolling window of _calsToKeep readings, and its getter
        /// returns that window's truncated mean. Repeated sets therefore smooth the value rather
        /// than replace it.
        /// </summary>
        public Int16 shortMainZeroCalFine
        {
            get { return ArrayAverage( ref _shortmainZeroCalFine); }
            set { ArrayAdd(ref _shortmainZeroCalFine, value, _calsToKeep); }
        }        
        public Int16 shortMainRefCalFine
        {
            get { return ArrayAverage(ref _shortmainRefCalFine); }
            set { ArrayAdd(ref _shortmainRefCalFine, value, _calsToKeep); }
        }
        public Int16 shortMainZeroCalCoarse
        {
            get { return ArrayAverage(ref _shortmainZeroCalCoarse); }
            set { ArrayAdd(ref _shortmainZeroCalCoarse, value, _calsToKeep); }
        }
        public Int16 shortMainRefCalCoarse
        {
            get { return ArrayAverage(ref _shortmainRefCalCoarse); }
            set { ArrayAdd(ref _shortmainRefCalCoarse, value, _calsToKeep); }
        }
        public Int16 shortUsbZeroCalFine
        {
            get { return ArrayAverage(ref _shortusbZeroCalFine); }
            set { ArrayAdd(ref _shortusbZeroCalFine, value, _calsToKeep); }
        }
        public Int16 shortUsbRefCalFine
        {
            get { return ArrayAverage(ref _shortusbRefCalFine); }
            set { ArrayAdd(ref _shortusbRefCalFine, value, _calsToKeep); }
        }
        public Int16 shortUsbZeroCalCoarse
        {
            get { return ArrayAverage(ref _shortusbZeroCalCoarse); }
            set { ArrayAdd(ref _shortusbZeroCalCoarse, value, _calsToKeep); }
        }
        public Int16 shortUsbRefCalCoarse
        {
            get { return ArrayAverage(ref _shortusbRefCalCoarse); }
            set { ArrayAdd(ref _shortusbRefCalCoarse, value, _calsToKeep); }
        }
        /// <summary>
        /// Voltage calibrations use their own window size, _voltCalstoKeep.
        /// </summary>
        public Int16 MainCalVolts
        {
            get { return ArrayAverage(ref _MainCalVolts); }
            set { ArrayAdd(ref _MainCalVolts, value, _voltCalstoKeep); }
        }
        public Int16 USBCalVolts
        {
            get { return ArrayAverage(ref _USBCalVolts); }
            set { ArrayAdd(ref _USBCalVolts, value, _voltCalstoKeep); }
        }

        public Int16 AuxCalVolts
        {
            get { return ArrayAverage(ref _AuxCalVolts); }
            set { ArrayAdd(ref _AuxCalVolts, value, _voltCalstoKeep); }
        }

        /// <summary>
        /// With the manual override on, the getter returns the typed value and ignores the list.
        /// UInt16.Parse throws on non-numeric or out-of-range text. The setter still records into
        /// the list either way.
        /// </summary>
        public UInt16 MainZeroCalFine
        {
            get { 
                if(manualVrefOnBtn.Checked)
                    return UInt16.Parse(FineZeroCalTbox.Text);
                else
                    return ArrayAverageUShort(ref _mainZeroCalFine); 
            }
            set { UShortArrayAdd(ref _mainZeroCalFine, value, _calsToKeep); }
        }
        public UInt16 MainRefCalFine
        {
            get { 
                if(manualVrefOnBtn.Checked)
                    return UInt16.Parse(FineRefCalTbox.Text);
                else
                    return ArrayAverageUShort(ref _mainRefCalFine); 
            }
            set { UShortArrayAdd(ref _mainRefCalFine, value, _calsToKeep); }
        }
        /// <summary>
        /// The coarse main and all USB values have no text-box override here. They always return
        /// the unsigned rolling mean.
        /// </summary>
        public UInt16 MainZeroCalCoarse
        {
            get { return ArrayAverageUShort(ref _mainZeroCalCoarse); }
            set { UShortArrayAdd(ref _mainZeroCalCoarse, value, _calsToKeep); }
        }
        public UInt16 MainRefCalCoarse
        {
            get { return ArrayAverageUShort(ref _mainRefCalCoarse); }
            set { UShortArrayAdd(ref _mainRefCalCoarse, value, _calsToKeep); }
        }
        public UInt16 UsbZeroCalFine
        {
            get { return ArrayAverageUShort(ref _usbZeroCalFine); }
            set { UShortArrayAdd(ref _usbZeroCalFine, value, _calsToKeep); }
        }
        public UInt16 UsbRefCalFine
        {
            get { return ArrayAverageUShort(ref _usbRefCalFine); }
            set { UShortArrayAdd(ref _usbRefCalFine, value, _calsToKeep); }
        }
        public UInt16 UsbZeroCalCoarse
        {
            get { return ArrayAverageUShort(ref _usbZeroCalCoarse); }
            set { UShortArrayAdd(ref _usbZeroCalCoarse, value, _calsToKeep); }
        }
        public UInt16 UsbRefCalCoarse
        {
            get { return ArrayAverageUShort(ref _usbRefCalCoarse); }
            set { UShortArrayAdd(ref _usbRefCalCoarse, value, _calsToKeep); }
        }
        /// <summary>
        /// Aux calibration values are signed, matching the Int16 aux readings, so they use the
        /// Int16 averaging and add helpers.
        /// </summary>
        public Int16 AuxZeroCalFine
        {
            get { return ArrayAverage(ref _auxZeroCalFine); }
            set { ArrayAdd(ref _auxZeroCalFine, value, _calsToKeep); }
        }
        public Int16 AuxRefCalFine
        {
            get { return ArrayAverage(ref _auxRefCalFine); }
            set { ArrayAdd(ref _auxRefCalFine, value, _calsToKeep); }
        }
        public Int16 AuxZeroCalCoarse
        {
            get { return ArrayAverage(ref _auxZeroCalCoarse); }
            set { ArrayAdd(ref _auxZeroCalCoarse, value, _calsToKeep); }
        }
        public Int16 AuxRefCalCoarse
        {
            get { return ArrayAverage(ref _auxRefCalCoarse); }
            set { ArrayAdd(ref _auxRefCalCoarse, value, _calsToKeep); }
        }

        /// <summary>
        /// Returns status, which stays 0 on every path shown.
        /// </summary>
        public UInt32 ProcessPacket(byte[] packet)
        {
            UInt32 status = 0;

            // The packet id is the high nibble of byte 1. Only ids 0x20 and 0x30 are decoded, and
            // any other id returns 0 immediately.
            Byte packetId = (byte)(packet[1] & 0xf0);

            if ((packetId != 0x30) && (packetId != 0x20))
                return 0;

            uint observations = pmapi.NumObs(packet, g_device._statusPacket.protocolVersion);
            pmapi.SampleType st = (pmapi.SampleType)(packet[2] & 0x03);
            // Observations start at byte 5 for id 0x20 and at byte 6 for id 0x30, because 0x30
            // carries a two-byte sample number at bytes 4–5.
            int offset = 5;
            if (packetId == 0x30)
                offset = 6;

            // From protocol version 16, the sample number's high byte follows the observation
            // data, at 5 + 8 * observations. With 10 observations that is byte 85. For id 0x30 the
            // whole number is read from bytes 4–5 instead.
            uint sampleNumber = packet[4];
            if (g_device._statusPacket.protocolVersion >= 16)
            {
                uint h1SampOffset = 5 + ((8 * observations));
                sampleNumber |= (((uint)packet[h1SampOffset]) << 8);
            }

            if (packetId == 0x30)
            {
                sampleNumber = BitConverter.ToUInt16(packet, 4);
            }

            // Observation packets with fewer than 8 observations are ignored. Each observation
            // index is copied into _ignore so that the callee's thresholds count from the start of
            // the packet.
            if (st == pmapi.SampleType.OBSERVATION)
            {
                if (observations >= 8)
                {
                    for (uint j = 0; j < observations; j++)
                    {

                        _ignore = (int)j;

                        if (!_CalSampleTriggered)
                        {
                            if(g_device.checkHardwareModel)
                                HVAddMeasurementToDataPoint(packet, ref offset);
                            else
                                AddMeasurementToDataPoint(packet, ref offset);
                        }

                    }
                }
                // Clearing the flag here means that only the first observation packet after a
                // calibration packet has its measurements skipped.
                _CalSampleTriggered = false;
            }
            else
            {
                // Non-observation packets are calibration data. Each observation is passed a
                // parity flag that is true for even indexes. The flag set below makes the next
                // observation packet skip its measurements.
                for (uint j = 0; j < observations; j++)
                {
                    if (g_device.checkHardwareModel)
                        HVStoreCalibration(packet, st, (j & 1) == 0, ref offset);
                    else
                        StoreCalibration(packet, st, (j & 1) == 0, ref offset);
                   _CalSampleTriggered = true;

                }

            }
          
            return status;
        }
        /// <summary>
        /// Packet layout: bytes 0–1 are a 16-bit data word, byte 2 has an LDO error bit (0x10), and
        /// byte 3 is the observation count. Each observation then takes 18 bytes: six current words
        /// (signed for aux), main and USB voltage words, a gain/status byte and a main gain byte.
        /// </summary>
        private void processUSBPacket(byte[] packet, float setVoltage)
        {
            Byte LDOCheckMask = 16;
            int offset = 0;
            uint sampleData = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            if ((packet[offset++] & LDOCheckMask) > 0)
                this.MeasurementsLbox.Items.Add("LDO Error packet");


            Byte observations = packet[offset++];
            float curMainPS = 0.0f, curUsbPs = 0.0f;
            bool main8x =true, usb8x = true, aux8x = true;
            float actvBat = 0;
            float B11Scale_USB,B11Scale_MAIN,B11Scale_AUX;
            ushort zeroCal=0, refCal=0;
            float resistor = 0.0f, curScale;
            Measurement btemp;
            btemp.mainVoltage = 0;
            btemp.usbVoltage = 0;
            // _ignore advances with every observation, and offset is moved past all 18 bytes
            // before any continue, so skipped observations keep the parse aligned.
            for (int i = 0; i < observations; i++, _ignore++)
            {
                ushort mainCur_25 = 0, usbCur_25 = 0;
                Int16 auxCur_25 = 0;
                float usbVoltage = 0.0f;
                btemp.mainCoarse = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.MainFine = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.usbCoarse = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.usbFine = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.auxCoarse = BitConverter.ToInt16(packet, offset);
                offset += 2;
                btemp.auxFine = BitConverter.ToInt16(packet, offset);
                offset += 2;
                btemp.mainVoltage = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.usbVoltage = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                btemp.usbGain_Status= packet[offset]; //usbgain serves double duty as the status byte, since there is no more room for a status byte.
                offset ++;
                btemp.mainGain = packet[offset];
                offset++;
                    // READ CALS *********************                 
                     Byte status = (Byte)(0x30 & btemp.usbGain_Status);
                    // Bits 4–5 of the gain/status byte give the sample kind. Nothing is checked or
                    // recorded until _ignore passes 120. The mask leaves only four values, each
                    // with its own case.
                    if(_ignore > 120){
                    switch (status)
                    {

                        // A zero-calibration sample pushes the coarse and fine readings of all
                        // three channels into their rolling lists. It also sets _calMeasured so
                        // that the next valid sample is dropped.
                        case 0x10:  // zero cal


                            _calMeasured = true;
                            MeasurementsLbox.Items.Add("main fine ZeroCal "+btemp.MainFine.ToString());
                            MeasurementsLbox.Items.Add("main Coarse ZeroCal " + btemp.mainCoarse.ToString());


                            MainZeroCalCoarse = btemp.mainCoarse;
                            MainZeroCalFine = btemp.MainFine;

                            UsbZeroCalCoarse = btemp.usbCoarse;
                            UsbZeroCalFine = btemp.usbFine;

                            AuxZeroCalCoarse = btemp.auxCoarse;
                            AuxZeroCalFine = btemp.auxFine;




                            continue;
                        case 0x30:  // ref cal
                            _calMeasured = true;

                            MeasurementsLbox.Items.Add("main fine RefCal " + btemp.MainFine.ToString());
                            MeasurementsLbox.Items.Add("main Coarse RefCal " + btemp.mainCoarse.ToString());


                            MainRefCalCoarse = btemp.mainCoarse;
                            MainRefCalFine = btemp.MainFine;

                            UsbRefCalCoarse = btemp.usbCoarse;
                            UsbRefCalFine = btemp.usbFine;

                            AuxRefCalCoarse = btemp.auxCoarse;
                            AuxRefCalFine = btemp.auxFine;




                            continue;
                        // Logs the invalid sample and scrolls the list box to show the new entry.
                        case 0x20:  // invalid sample state
                             MeasurementsLbox.Items.Add("Invalid packet");
                            MeasurementsLbox.SelectedIndex = MeasurementsLbox.Items.Count - 1;
                            continue;
                        case 0x00:  // valid sample
                            break;
                        default:
                            continue;
                    }
                    // Measurements start only after more than 5 coarse main reference calibrations
                    // have been stored. The first valid sample after any calibration sample is
                    // dropped and clears the flag.
                    if (_calMeasured)
                    {
                        _calMeasured = false;
                    }
                    else if (_mainRefCalCoarse.Count > 5)
                    {
                       if(_voltChannel == Channel.Main ){
                        
                        _mainRaw.Add(btemp.mainCoarse);
                        // The range here comes only from _CurrentSampleMode: Coarse uses the
                        // coarse readings, and every other mode uses the fine ones.
                        main8x = (_CurrentSampleMode==SampleMode.Coarse);
                        mainCur_25 = main8x ? btemp.mainCoarse : btemp.MainFine;

                        resistor = main8x ? _mainResistorCoarse : _mainResistorFine;
                        curScale = main8x ? _mainCoarseScale : _mainFineScale;
                        B11Scale_MAIN = 0.056f;
                        refCal = main8x ? MainRefCalCoarse : MainRefCalFine;
                        zeroCal = main8x ? MainZeroCalCoarse : MainZeroCalFine;
                        // The zero offset is added to the averaged zero, or to the typed zero when
                        // the manual override is on.
                        float newOffset = main8x ? _mainCoarseZeroOffset : _mainFineZeroOffset;
                        newOffset += zeroCal;
                        // The manual override always reads the fine text boxes, even in coarse
                        // mode. For example, a typed zero of 1000 with a coarse offset of 3.5
                        // gives 1003.5.
                        if(manualVrefOnBtn.Checked){
                            refCal = UInt16.Parse(FineRefCalTbox.Text);
                            zeroCal = UInt16.Parse(FineZeroCalTbox.Text);           
                            newOffset = (main8x ? _mainCoarseZeroOffset : _mainFineZeroOffset) + zeroCal;
                        } 


                        curMainPS = processCurrent(main8x, curScale, mainCur_25, refCal, newOffset);
                        _mainCurrent.Add(curMainPS);
                        // curUsbPs mirrors the result so that the shared display and CSV code
                        // below can print one variable for every channel.
                        curUsbPs = curMainPS;

                        }

                        if (_voltChannel == Channel.USB) // USB
                        {
                            // As on the Main channel, coarse or fine is chosen only by
                            // _CurrentSampleMode. The override reads the USB fine text boxes.
                            usbCur_25 = _CurrentSampleMode==SampleMode.Coarse? btemp.usbCoarse : btemp.usbFine ;
                            usb8x = _CurrentSampleMode==SampleMode.Coarse;

                            B11Scale_USB = 0.056f;

                            resistor = usb8x ? _usbResistorCoarse : _usbResistorFine;
                            curScale = usb8x ? _usbCoarseScale : _usbFineScale;
                            refCal = usb8x ? UsbRefCalCoarse : UsbRefCalFine;
                           zeroCal = usb8x ? UsbZeroCalCoarse : UsbZeroCalFine;
                            float overrideOffset = usb8x ? _usbCoarseZeroOffset : _usbFineZeroOffset;
                            overrideOffset += zeroCal;

                            if (manualVrefOnBtn.Checked)
                            {
                                refCal = UInt16.Parse(USBfineRefCalTbox.Text);
                                zeroCal = UInt16.Parse(USBFineZeroCalTbox.Text);
                                overrideOffset = (usb8x ? _usbCoarseZeroOffset : _usbFineZeroOffset) + zeroCal;
                            }

                            curMainPS = processCurrent(usb8x, curScale, usbCur_25, refCal, overrideOffset);
                            _USBCurrent.Add(curMainPS);
                            curUsbPs = curMainPS;
                        }

                        if (_voltChannel == Channel.Aux) // AUX
                        {
                            aux8x = _CurrentSampleMode == SampleMode.Coarse;
                            auxCur_25 = _CurrentSampleMode == SampleMode.Coarse ? btemp.auxCoarse : btemp.auxFine ;
                            _AuxADC.Add(auxCur_25);
                            resistor = aux8x ? _auxResistorCoarse : _auxResistorFine;
                            curScale = aux8x ? _auxCoarseScale : _auxFineScale;

                            B11Scale_AUX = 0.1f;
                            // Aux calibration uses int locals because the aux properties and text
                            // boxes are signed.
                            int auxZeroCal = aux8x ? AuxZeroCalCoarse : AuxZeroCalFine;
                            int auxRefCal = aux8x ? AuxRefCalCoarse : AuxRefCalFine;
                            float overrideOffset = aux8x ? _auxCoarseZeroOffset : _auxFineZeroOffset;
                            overrideOffset += auxZeroCal;
                            if (manualVrefOnBtn.Checked)
                            {
                                auxRefCal = Int16.Parse(AuxRefCalTbox.Text);
                                auxZeroCal = Int16.Parse(AuxZeroCalTbox.Text);
                                overrideOffset = (aux8x ? _auxCoarseZeroOffset : _auxFineZeroOffset) + auxZeroCal;
                            }

                            curUsbPs = processCurrent(aux8x, curScale, B11Scale_AUX, resistor, auxCur_25, auxRefCal, overrideOffset);
                            _AuxCurrent.Add(curUsbPs);

                            // The Aux channel derives its voltage from the main voltage count:
                            // 62.5 µV × 2, or × 4 from hardware revision 6. For example, 20000
                            // counts gives 2.5 V or 5.0 V. On the USB channel actvBat is never set
                            // and stays 0.
                            actvBat = (btemp.mainVoltage) *6.25e-5f * 2;
                            if (g_device._statusPacket.hardwareRevision >= 6)
                                actvBat = (btemp.mainVoltage) * 6.25e-5f * 4;
                        }
                        if (_voltChannel == Channel.Main) actvBat = (btemp.mainVoltage) * 62.5e-6f * 4; // MAIN
                        float shownVoltage = actvBat;
                    
                        // USB voltage is always count × 62.5 µV × 2. On the USB channel this value
                        // replaces actvBat as the voltage shown.
                        usbVoltage = (btemp.usbVoltage) * 6.25e-5f * 2;
                        
                        if (_voltChannel == Channel.USB) // USB
                        {
                            curMainPS = curUsbPs;
                            usbCur_25 = usb8x ? btemp.usbCoarse : btemp.usbFine ;

                            shownVoltage = usbVoltage;
                        }
                        // On the USB channel usbCur_25 was reloaded just above with the chosen
                        // range. The Aux line prints auxCur_25 instead of this value.
                        ushort adcValue = _voltChannel == Channel.Main ? mainCur_25 : usbCur_25;

                        
                        string outstring = "";

                        _mainVoltage.Add(actvBat);
                        _USBVoltage.Add(usbVoltage);
                        if (_voltChannel == Channel.Aux)
                            outstring = "V: " + shownVoltage.ToString() + "     I: " + curUsbPs.ToString() + "   ADC:" + auxCur_25.ToString()+ "   D:"+sampleData.ToString();
                        else
                            outstring = "V: " + shownVoltage.ToString() + "     I: " + curUsbPs.ToString() + "   ADC:" + adcValue.ToString()+ "   D:" + sampleData.ToString();
                        MeasurementsLbox.Items.Add(outstring);

                        // float.Parse throws FormatException on bad load text. main8x is set only
                        // in the Main branch, so on the USB and Aux channels it keeps its initial
                        // true and the coarse load box is used.
                        if (CharacterizeCB.Checked || collectRawCB.Checked)
                         {
                             float loadval;
                             if (main8x)
                                 loadval = float.Parse(MainCoarseLoadTbox.Text);
                             else
                                 loadval = float.Parse(MainLoadResistorValue.Text);

                             // Example: 3.3 V across 330 Ω gives 10 mA expected, so a measured
                             // 10.2 mA is a 2% error. The ±0.05 mA band is then ±0.5% of the
                             // expected current.
                             float expMain = shownVoltage / loadval * 1000;
                             float error = ((curUsbPs - expMain) / expMain) * 100;
                             float errorMinus = (expMain - .05f - expMain) / expMain * 100;
                             float errorPlus = (expMain + .05f - expMain) / expMain * 100;

                             _outRawStrings.Add(setVoltage.ToString() + "," + shownVoltage.ToString() + "," + curUsbPs.ToString() + "," + expMain.ToString() + "," + error.ToString() + "," + "1" + "," + "-1" + "," + (errorPlus).ToString() + "," + (errorMinus).ToString() + "," + MainZeroCalCoarse + "," + MainRefCalCoarse + "," + adcValue);
                             // Samples more than 100% above the expected current have their fine
                             // main reading and sample counter written to the console.
                             if (error > 100)
                             {
                                 Console.WriteLine(btemp.MainFine);
                                 Console.WriteLine("Sample number " + _ignore);
                             }
                         }

                    }
            }
            }
        }


    }
}
