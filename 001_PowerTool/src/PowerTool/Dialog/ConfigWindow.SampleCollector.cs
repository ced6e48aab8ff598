/*
 * Finishes a sample capture and exports debug data. The completion handler decodes the packets,
 * averages the active channel's lists, draws the histogram and fills the readouts. In AutoCal or
 * ZeroCal mode it also derives a new scale or zero offset. SampleCollector2_DoWork waits for the
 * handler's signal before writing the raw strings to a CSV, then raises a second event.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Runs on the UI thread once the sample collector finishes. It processes the collected
        /// packets, fills the readouts for the selected voltage channel, then re-enables the
        /// controls and signals readEventHandle[0], which SampleLoop and SampleCollector2_DoWork
        /// wait on.
        /// </summary>
        private void SampleCollectorWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result must be the ArrayList of packets that the worker produced.
            _Packets = (ArrayList)e.Result;
            float avgV = 0;
            float setV = 0;
            float expectedI = 0;

            if (CharacterizeCB.Checked)
            {
                try
                {
                    // When characterizing, the raw strings held before this run are written out
                    // first. Write failures go to the console, not to a dialog.
                    FileExport.DebugCSVOut(@"C:\tests\Characterization.csv", _outRawStrings);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            int packetCount = 0;
            if (collectRawCB.Checked)
            {
                // The header row is appended ahead of the rows this run adds.
                _outRawStrings.Add("Set Voltage, Measured Voltage, Measured Current, Expected Current, Percent Difference, +1, -1, Plus 50 uA, Minus 50 uA, ZeroCal, RefCal");
            }

            foreach (byte[] packet in _Packets)
            {
                // The first packet is skipped. Each later packet is byte-swapped in place and
                // decoded by the processor matching the hardware model.
                if (packetCount > 0)
                {
                    byte[] swizzledPacket = SwizzleUSB(packet);
                    if (g_device.checkHardwareModel)
                    {
                        processUSBPacket(swizzledPacket, 0.0f);

                    }
                    else
                    {
                        processLVUSBPacket(swizzledPacket, 0.0f);
                    }
                }
                packetCount++;
            }

            if (collectRawCB.Checked)
            {
                try
                {
                    FileExport.DebugCSVOut(@"C:\tests\Characterization.csv", _outRawStrings);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }

            // Sample mode selects the main calibration set. zOff adds the typed offset to the zero
            // point, and zOffInit keeps the typed value for working out the new offset.
            bool srcIsCoarse = _CurrentSampleMode == SampleMode.Coarse;
            float scale = srcIsCoarse ? _mainCoarseScale : _mainFineScale;
            ushort refCal = srcIsCoarse ? MainRefCalCoarse : MainRefCalFine;
            ushort zeroCal = srcIsCoarse ? MainZeroCalCoarse : MainZeroCalFine;
            // An empty or non-numeric offset box is read as a zero offset, so the run still
            // completes, clears _running and signals the read event.
            float zOff;
            float.TryParse(srcIsCoarse ? MainCoarseZeroOffsetTbox.Text : MainFineZeroOffsetTbox.Text, out zOff);
            float zOffInit = zOff;
            zOff += zeroCal;
            switch (_voltChannel)
            {
                case Channel.Main:
                    avgV = ArrayAverageFloat(_mainVoltage);
                    setV = _CurrentSampleMode == SampleMode.Coarse ? float.Parse(MainCoarseLoadTbox.Text) : float.Parse(MainLoadResistorValue.Text);
                    // Expected current = avgV / load × 1000. Values of 5 and 10 give 500.
                    expectedI = (avgV / setV) * 1000;
                    VoltageTbox.Text = avgV.ToString();
                    createHistogram(_mainCurrent, expectedI, histogramChart);
                    ExpectedCurrentTbox.Text = expectedI.ToString();
                    CurrentTbox.Text = ArrayAverageFloat(_mainCurrent).ToString();


                    MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? MainRefCalCoarse.ToString() : MainRefCalFine.ToString();
                    MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? MainZeroCalCoarse.ToString() : MainZeroCalFine.ToString();
                    MainRawRangeTbox.Text = (Convert.ToInt32(_mainRaw.ToArray().Max()) - Convert.ToInt32(_mainRaw.ToArray().Min())).ToString();

                    // The scale is multiplied by expected / measured. With old scale 50000,
                    // expected 500 and measured 490, the ratio is about 1.0204 and the new scale
                    // truncates to 51020.
                    if (_AutoCal)
                    {

                        TextBox ScaleTbox = _CurrentSampleMode == SampleMode.Coarse ? MainCoarseScaleTbox : MainFineScaleTbox;
                        float ratio = expectedI / ArrayAverageFloat(_mainCurrent);
                        uint oldValue = uint.Parse(ScaleTbox.Text);
                        uint newValue = (uint)((ratio) * (float)oldValue);
                        ScaleTbox.Text = newValue.ToString();
                    }
                    if (_ZeroCal)
                    {

                        TextBox OffsetTbox = _CurrentSampleMode == SampleMode.Coarse ? MainCoarseZeroOffsetTbox : MainFineZeroOffsetTbox;

                        // Both the measured and the expected current are mapped back to ADC
                        // counts, and the typed offset moves by their difference. Counts of 1010
                        // and 1000 with a typed offset of 5 give 15.
                        int actualADC = deProcessCurrent(srcIsCoarse, scale, ArrayAverageFloat(_mainCurrent), refCal, zOff);
                        int expectedADC = deProcessCurrent(srcIsCoarse, scale, expectedI, refCal, zOff);

                        OffsetTbox.Text = ((int)(actualADC - expectedADC + zOffInit)).ToString();
                    }

                    break;

                case Channel.USB:
                    avgV = ArrayAverageFloat(_USBVoltage);
                    setV = _CurrentSampleMode == SampleMode.Coarse ? float.Parse(USBCoarseLoadTbox.Text) : float.Parse(USBfineLoadTbox.Text);
                    expectedI = (avgV / setV) * 1000;
                    VoltageTbox.Text = avgV.ToString();
                    createHistogram(_USBCurrent, expectedI, histogramChart);
                    ExpectedCurrentTbox.Text = expectedI.ToString();
                    CurrentTbox.Text = ArrayAverageFloat(_USBCurrent).ToString();

                    MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? UsbRefCalCoarse.ToString() : UsbRefCalFine.ToString();
                    MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? UsbZeroCalCoarse.ToString() : UsbZeroCalFine.ToString();

                    //Run a Quick Autocal by simply adjusting the scale factor
                    if (_AutoCal)
                    {

                        TextBox ScaleTbox = _CurrentSampleMode == SampleMode.Coarse ? USBCoarseScaleTbox : USBFineScaleTbox;
                        float ratio = expectedI / ArrayAverageFloat(_USBCurrent);
                        uint oldValue = uint.Parse(ScaleTbox.Text);
                        uint newValue = (uint)((ratio) * (float)oldValue);
                        ScaleTbox.Text = newValue.ToString();

                    }

                    break;


                case Channel.Aux:
                    avgV = ArrayAverageFloat(_mainVoltage);
                    setV = _CurrentSampleMode == SampleMode.Coarse ? float.Parse(AuxCoarseLoadTbox.Text) : float.Parse(AuxFineLoadTbox.Text);
                    expectedI = (avgV / setV) * 1000;
                    VoltageTbox.Text = avgV.ToString();
                    createHistogram(_AuxCurrent, expectedI, histogramChart);
                    ExpectedCurrentTbox.Text = expectedI.ToString();
                    CurrentTbox.Text = ArrayAverageFloat(_AuxCurrent).ToString();

                    MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? AuxRefCalCoarse.ToString() : AuxRefCalFine.ToString();
                    MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse ? AuxZeroCalCoarse.ToString() : AuxZeroCalFine.ToString();


                    //Run a Quick Autocal by simply adjusting the scale factor
                    if (_AutoCal)
                    {
                        TextBox ScaleTbox = _CurrentSampleMode == SampleMode.Coarse ? AuxCoarseScaleTbox : AuxFineScaleTbox;
                        float ratio = expectedI / ArrayAverageFloat(_AuxCurrent);
                        uint oldValue = uint.Parse(ScaleTbox.Text);
                        uint newValue = (uint)((ratio) * (float)oldValue);
                        ScaleTbox.Text = newValue.ToString();
                    }

                    break;
            }

            if (_mainRaw.Count > 0)
            {
                // Shows max − min of the raw main values. Values of 1040 and 1000 give 40.
                object[] ar = _mainRaw.ToArray();
                int diff = Convert.ToInt32(ar.Max()) - Convert.ToInt32(ar.Min());
                MainRawRangeTbox.Text = diff.ToString();
            }

            _running = false;
            enableControls();
            // The event is set last, so a waiter wakes only after the readouts and flags are
            // final.
            Win32.SetEvent(readEventHandle[0]);
        }
        /// <summary>
        /// Swaps the bytes of every 16-bit word from offset 4 to the end, in place, and returns the
        /// same array; the first four bytes stay unchanged. The length from offset 4 must be even,
        /// or the last Reverse call throws. NoOptimization keeps the JIT from optimizing this
        /// method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        byte[] SwizzleUSB(byte[] packet)
        {
            int offset = 0;
            offset = 4; //start with current
            while (offset < packet.Length)            //Some areas need to be swapped
            {
                {
                    Array.Reverse(packet, offset, 2);
                    offset += 2;
                }
            }
            return packet;
        }
        private void SampleCollector2_DoWork(object sender, DoWorkEventArgs e)
        {
            // Blocks with no timeout until the completion handler signals readEventHandle[0], so
            // the file holds that run's finished rows.
            Win32.WaitForSingleObject(readEventHandle[0], uint.MaxValue);
            string filename = e.Argument.ToString();
            // The file name is built from e.Argument. readEventHandle[1] is signalled once the
            // write returns.
            FileExport.DebugCSVOut(@"C:\tests\RawValues" + filename + ".csv", _outRawStrings);
            Win32.SetEvent(readEventHandle[1]);
        }
    }
}
