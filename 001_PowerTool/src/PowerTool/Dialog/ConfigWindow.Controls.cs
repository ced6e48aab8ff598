/*
 * Event handlers and helpers behind the device configuration form: they turn radio, button and
 * text-box input into commands on the shared g_device connection and show packets, input pins and
 * histograms read back from it. Most handlers either send a setting and return, or send a request,
 * call UpdateStatus to refresh a cached packet such as _statusPacket, and then read that cache
 * into controls. enableControls rebuilds every control's Enabled state from _running and the
 * cached status packet, and is rerun after a device is opened or the device selection changes.
 * Certificate printing runs printCertificate, then printPage, which draws a header, column labels,
 * one row per entry in g_setting._certList and a footer. Device switching and reflashing go
 * through OpenDevice, which resets the certificate list and reinitialises the form with
 * CommonInit.
 */
using System;
using System.Windows.Forms;
using usb_api;
using System.Collections;
using MathNet.Numerics.Statistics;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing.Printing;
using System.Drawing;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Threading;
using System.Reflection;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// The three calibration-only radio handlers share one body that rebuilds _CalOnlyMode from
        /// the whole group rather than from the sender. Disabled wins over the others, then RefCal,
        /// then ZeroCal; if none is checked, the previous mode is kept.
        /// </summary>
        private void CODisabledButton_CheckedChanged(object sender, EventArgs e)
        {
            if (CODisabledButton.Checked)
            {
                this._CalOnlyMode = CalibrationOnlyMode.Disabled;
            }
            else
            {
                if (CORefCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.RefCal;
                }
                else if (COZeroCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.ZeroCal;
                }
            }
        }

        private void COZeroCalButton_CheckedChanged(object sender, EventArgs e)
        {
            if (CODisabledButton.Checked)
            {
                this._CalOnlyMode = CalibrationOnlyMode.Disabled;
            }
            else
            {
                if (CORefCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.RefCal;
                }
                else if (COZeroCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.ZeroCal;
                }
            }
        }

        private void CORefCalButton_CheckedChanged(object sender, EventArgs e)
        {
            if (CODisabledButton.Checked)
            {
                this._CalOnlyMode = CalibrationOnlyMode.Disabled;
            }
            else
            {
                if (CORefCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.RefCal;
                }
                else if (COZeroCalButton.Checked)
                {
                    this._CalOnlyMode = CalibrationOnlyMode.ZeroCal;
                }
            }
        }

        private void label71_Click(object sender, EventArgs e)
        {
        }
        private void resetToBootloaderButton_Paint(object sender, PaintEventArgs e)
        {
        }

        private void label70_Click(object sender, EventArgs e)
        {
        }

        private void CoarseZeroCalTbox_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stores the mode before sending it, so later readers such as currentChannel see the same
        /// mode the device was given.
        /// </summary>
        private void CoarseModeBtn_Click(object sender, EventArgs e)
        {
            _CurrentSampleMode = SampleMode.Coarse;
            g_device.SetSampleDataMeasurement(_CurrentSampleMode);
        }

        /// <summary>
        /// Builds an 11-point histogram of the samples in array on outChart, coloured green inside
        /// a tolerance band around expectedCenter and red outside it. The tolerance is 1% of the
        /// centre, with a floor of 0.05 below 45 and of 1 from 45 up: centre 20 gives 0.2, centre
        /// 50 gives 1 and centre 200 gives 2.
        /// </summary>
        private void createHistogram(ArrayList array, float expectedCenter, Chart outChart)
        {
            // Everything on the chart is cleared first, so each call replaces the previous
            // histogram rather than adding to it.
            outChart.Series.Clear();
            outChart.Titles.Clear();
            outChart.ChartAreas.Clear();
            // set limits
            double throughput = 0;
            if (expectedCenter < 45)
            {
                throughput = Math.Max(0.05, expectedCenter * .01);
            }
            else
            {
                throughput = Math.Max(1, expectedCenter * .01);
            }

            // Declare innerArrays      
            float range = ArrayMax(array);
            // The variable named range holds the largest sample, so increment is the spread
            // divided by 10.
            float min = ArrayMin(array);
            int bins = 10;
            float increment = (range - min) / bins;
            // Eleven bin labels run from min to max inclusive, rounded to two decimals; with min
            // 10 and max 20 the labels are 10, 11, ..., 20.
            double[] values = new double[bins + 1];
            for (int i = 0; i < bins + 1; i++)
            {
                values[i] = Math.Round(min+ increment * i,2);                
            }
        
            float[] newYarray = new float[bins + 1];
            System.Array.Clear(newYarray, 0, bins);
            int idx = 0;
            try
            {
                // The list is locked while it is counted, so other code that locks the same
                // ArrayList cannot change it during the foreach.
                lock(array)
                { 
                if (array.Count > 0)
                {
                    foreach (var item in array)
                    {
                        // Each sample goes to the nearest label rather than the one below it: with
                        // min 10 and increment 1, a sample of 14.6 gives round(4.6) = 5 and is
                        // counted at label 15.
                        idx = (int)Math.Round((((float)item - min) / increment));
                        if (idx >=0 && idx <= 11)  //if points are being logged past the 10 bin distribution, do not add them
                        {
                            newYarray[idx]++;
                        }

                    }
                }
                }
            }
            catch
            {
                // Any failure while counting is only logged, and the chart is still drawn with the
                // counts gathered so far.
                Console.WriteLine("Error making Histogram");
            }
            
            Series series = new Series();
            series.Points.DataBindXY(values, newYarray);

            // chart settings
            outChart.ChartAreas.Add("ChartArea1");

            outChart.ChartAreas["ChartArea1"].AxisX.Title = "mA";
            outChart.ChartAreas["ChartArea1"].AxisY.Title = "# of Samples";
            // The chart title names the active channel and sample mode, taken from currentChannel.
            outChart.Titles.Add(currentChannel());

            outChart.Series.Add("milliAmps");
            outChart.Series.Add(series);

            foreach (DataPoint pointtoCheck in outChart.Series["Series1"].Points)
            {
                // The band is open below and closed above: with centre 20 and tolerance 0.2, a
                // label of 20.2 is green and 19.8 is red.
                if (pointtoCheck.XValue > (expectedCenter - throughput) &&
                    pointtoCheck.XValue <= (expectedCenter + throughput))
                {
                    pointtoCheck.Color = Color.Green;
                }
                else
                {
                    pointtoCheck.Color = Color.Red;
                }
            }
        }
        /// <summary>
        /// Picks the histogram title from _voltChannel and _CurrentSampleMode; for example USB in
        /// any mode other than Coarse gives "USB Fine", and a channel outside the three named ones
        /// gives the generic title.
        /// </summary>
        private string currentChannel()
        {
            switch (this._voltChannel)
            {
                case Channel.Main:
                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        return "Main Coarse";
                    }
                    return "Main Fine";
                case Channel.USB:
                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        return "USB Coarse";
                    }
                    return "USB Fine";
                case Channel.Aux:
                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        return "Aux Coarse";
                    }
                    return "Aux Fine";
                default:
                    return "Sample Distribution";
            }
        }
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Requests a fresh measurement status packet before reading it, so the list shows the pins
        /// as they are now and not a stale cache. Each line tests one bit of InputPins; the masks
        /// are not in bit order, with 0x20 before 0x10 and 0x80 before 0x40.
        /// </summary>
        private void InputPinsUpdateButton_Click(object sender, EventArgs e)
        {
            g_device.UpdateStatus(pmapi.PacketType.measurementStatus);
            InputPinsListBox.Items.Clear();
           
            bool bitVals;
            bitVals = (0x1 & g_device._measurementStatusPacket.InputPins) !=0 ;
            InputPinsListBox.Items.Add("2.5V Comp " + bitVals.ToString());
            bitVals = (0x2 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("4.096V Comp " + bitVals.ToString());
            bitVals = (0x4 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("Main LDO error " + bitVals.ToString());
            bitVals = (0x20 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("Disable " + bitVals.ToString());
            bitVals = (0x10 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("USB Insert " + bitVals.ToString());
            bitVals = (0x80 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("USBSense- " + bitVals.ToString());
            bitVals = (0x40 & g_device._measurementStatusPacket.InputPins) != 0;
            InputPinsListBox.Items.Add("USBSense+ " + bitVals.ToString());
        }

        private void ManualDACButton_Click(object sender, EventArgs e)
        {
            // ushort.Parse throws on empty, non-numeric or out-of-range text such as 70000, and in
            // that case nothing is sent.
            ushort man_DAC_val = ushort.Parse(ManualDACTbox.Text);
            g_device.SetManualDAC(man_DAC_val);
        }

        private void label32_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes every public field of the cached packet of the given type as "name: value" lines,
        /// using reflection, so fields added to a packet class show up without changes here. A null
        /// field value prints as an empty string, and a packet type not in the switch leaves the
        /// box empty.
        /// </summary>
        private void showpacket(pmapi.PacketType packet)
        {
            string fieldkey = null;
            object fielvalue = null;
            PacketDetailsTbox.Clear();
            switch (packet) {
                //status packet, write each field into the details box
                case pmapi.PacketType.oldStatus:
                    foreach (var information in g_device._statusPacket.GetType().GetFields())
                    {
                        fieldkey = information.Name;
                        fielvalue = information.GetValue(g_device._statusPacket);
                        PacketDetailsTbox.AppendText(fieldkey + ": " + fielvalue?.ToString() + "\n");
                    }
                    break;
                //calinfo packet, write each field into the details box
                case pmapi.PacketType.firmwareInfo:
                    foreach (var information in g_device._firmwareInfoPacket.GetType().GetFields())
                    {
                        fieldkey = information.Name;
                        fielvalue = information.GetValue(g_device._firmwareInfoPacket);
                        PacketDetailsTbox.AppendText(fieldkey + ": " + fielvalue?.ToString() + "\n");
                    }
                    break;
                //nvinfo packet, write each field into the details box
                case pmapi.PacketType.nonVolatileSettings:
                    foreach (var information in g_device._statusPacket.GetType().GetFields())
                    {
                        fieldkey = information.Name;
                        fielvalue = information.GetValue(g_device._statusPacket);
                        PacketDetailsTbox.AppendText(fieldkey + ": " + fielvalue?.ToString() + "\n");
                    }
                    break;
                //values packet, write each field into the details box
                case pmapi.PacketType.values:
                    foreach (var information in g_device._valuesPacket.GetType().GetFields())
                    {
                        fieldkey = information.Name;
                        fielvalue = information.GetValue(g_device._valuesPacket);
                        PacketDetailsTbox.AppendText(fieldkey + ": " + fielvalue?.ToString() + "\n");
                    }
                    break;
                //measurement packet, write each field into the details box
                case pmapi.PacketType.measurementStatus:
                    foreach (var information in g_device._measurementStatusPacket.GetType().GetFields())
                    {
                        fieldkey = information.Name;
                        fielvalue = information.GetValue(g_device._measurementStatusPacket);
                        PacketDetailsTbox.AppendText(fieldkey + ": " + fielvalue?.ToString() + "\n");
                    }
                    break;
            }
        }
        /// <summary>
        /// Sends a debug request for the packet type chosen by the radio buttons, with oldStatus as
        /// the default when none is checked. It dumps each raw packet as hex bytes, then refreshes
        /// the parsed cache and shows it field by field through showpacket.
        /// </summary>
        private void SendPacketButton_Click(object sender, EventArgs e)
        {
           
            byte[] bytes = null;
            var packettype = pmapi.PacketType.oldStatus;
            if (LVStatusBtn.Checked)
            {
                packettype = pmapi.PacketType.oldStatus;
            }
            else if (FirmwareInfoBtn.Checked)
            {
                packettype = pmapi.PacketType.firmwareInfo;
            }
            else if (NonVolatileBtn.Checked)
            {
                packettype = pmapi.PacketType.nonVolatileSettings;
            }
            else if (ValuesBtn.Checked)
            {
                packettype = pmapi.PacketType.values;
            }
            else if (MeasurementsBtn.Checked)
            {
                packettype = pmapi.PacketType.measurementStatus;
            }
            // The API lock brackets the request and all of its reads, and the finally block
            // releases it even if a read throws, so other users of pmapi are not left blocked.
            pmapi.Lock();
            try
            {
                PacketRawHexValuesTbox.Clear();
                g_device.debugStatus(packettype);
                // Packets are read until debugReadPacket returns false; each packet goes on its
                // own block of space-separated two-digit hex bytes, and bytes is reset so the next
                // read fills a fresh buffer.
                while (g_device.debugReadPacket(ref bytes))//read the new packet
                {
                    foreach (byte newbytes in bytes)
                    {
                        string OTP_hex = newbytes.ToString("X2");  //assign buffer value in hex form to the string for printing 
                        PacketRawHexValuesTbox.AppendText(OTP_hex + "  ");

                    }
                    PacketRawHexValuesTbox.AppendText("\n \n");
                    bytes = null;
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            // UpdateStatus runs after the lock is released, then showpacket displays the refreshed
            // cache.
            g_device.UpdateStatus(packettype);
            showpacket(packettype);
         }

        /// <summary>
        /// Converts a current in amps to a raw DAC value on a scale that falls as current rises,
        /// clamped at 0. With checkFirmwareRevision set, 3.56 A gives 65536 * 0.5 = 32768;
        /// otherwise 4 A gives 1023 * 0.5 = 511.5, which the cast truncates to 511. Currents above
        /// the full-scale value give a negative product, which the Max clamps to 0.
        /// </summary>
        private ushort raw_from_amps(float amps)
        {
            if (g_device.checkFirmwareRevision) {
                return (ushort)Math.Max(0f, (65536 * (1 - amps / 7.12f)));
            }
            return (ushort)Math.Max(0f, (1023 * (1 - amps / 8f)));
        }
        private void SetCoarseGain_Click(object sender, EventArgs e)
        {
            // The two checks are independent: if neither box is checked no gain is sent, and the
            // same holds for the fine and USB gain handlers below.
            if (btnMainCoarseGain16.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.MainCoarse, DynamicGainSetting.Sixteen);
            }
            if (btnMainCoarseGain128.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.MainCoarse, DynamicGainSetting.OneTwentyEight);
            }
        }

        private void SetMainFineGain_Click(object sender, EventArgs e)
        {
            if (btnMainFineGain64.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.MainFine, DynamicGainSetting.SixtyFour);
            }
            if (btnMainFineGain128.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.MainFine, DynamicGainSetting.OneTwentyEight);
            }
        }

        /// <summary>
        /// Sends the run-time current limit with the text-box value as the high byte and 0 as the
        /// low byte. With the step-up box checked, it then walks momentary limits upward from that
        /// value once a second.
        /// </summary>
        private void OverCurrentBtn_Click(object sender, EventArgs e)
        {
            byte[] bytes = new byte[2];
            bytes[1] = byte.Parse(OverCurrentDACTbox.Text); //Overcurrent setting
            bytes[0] = 0;                                   //LSbyte must always be 0
            //convert byte to ushort, the DAC needs ushort to get a read/write access
            ushort DAC_value = System.BitConverter.ToUInt16(bytes, 0);
            g_device.SetRunTimeCurrentLimit(DAC_value);
            if (OvercurrentStepUpCbox.Checked) {
                byte startValue = byte.Parse(OverCurrentDACTbox.Text);
                byte hexIncrementTemp = byte.Parse(OvercurrentStepsizeTbox.Text);
                byte counter = 0; //use to print number loop through
                counter = startValue;
                // Starting at 200 with step 20 sends 200, 220 and 240, then stops because 260
                // would pass 0xFF; a step of 0 sends the start value once and stops. The text box
                // and Refresh show each step, and the whole loop runs on the UI thread, blocking
                // the form for about one second per step.
                while (counter < 0xFF) {
                    bytes[1] = counter;  //Overcurrent setting
                    OverCurrentDACTbox.Text = bytes[1].ToString();
                    Refresh();
                    DAC_value = System.BitConverter.ToUInt16(bytes, 0);
                    pmapi.SendSetPacket(g_device, pmapi.Operation.SetMomentaryCurrentLimit, DAC_value, 2);

                    // wait 1 s
                    Thread.Sleep(1000);
                    if (hexIncrementTemp == 0 || counter + hexIncrementTemp > 0xFF)
                    {
                        break;
                    }
                    counter += hexIncrementTemp;
                }
            }
        }
        private void groupBox4_Enter(object sender, EventArgs e)
        {

        }

        private void USBCoarseSetGainButton_Click(object sender, EventArgs e)
        {
            if (btnUSBCoarseGain64.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.USB, DynamicGainSetting.SixtyFour);
            }
            if (btnUSBCoarseGain128.Checked)
            {
                g_device.SetDynamicGain(DynamicGainChannel.USB, DynamicGainSetting.OneTwentyEight);
            }
        }

        /// <summary>
        /// The six scale text boxes share one rule: text that does not parse to a non-zero int,
        /// such as empty text, letters or "0", is replaced with "1". TryParse leaves 0 on failure,
        /// which is what catches non-numeric input. Setting Text raises this handler again, which
        /// then parses 1 and stops.
        /// </summary>
        private void MainFineScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(MainFineScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                MainFineScaleTbox.Text = "1";
            }
        }

        private void MainCoarseScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(MainCoarseScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                MainCoarseScaleTbox.Text = "1";
            }
        }

        private void USBFineScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(USBFineScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                USBFineScaleTbox.Text = "1";
            }
        }

        private void USBCoarseScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(USBCoarseScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                USBCoarseScaleTbox.Text = "1";
            }
        }

        private void AuxFineScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(AuxFineScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                AuxFineScaleTbox.Text = "1";
            }
        }

        private void AuxCoarseScaleTbox_TextChanged(object sender, EventArgs e)
        {
            int testScale = 0;
            int.TryParse(AuxCoarseScaleTbox.Text, out testScale);
            if (testScale == 0)
            {
                AuxCoarseScaleTbox.Text = "1";
            }
        }

        /// <summary>
        /// Recomputes Enabled for the form from scratch. Top-level controls and their direct
        /// children are on only when nothing is running and neither serialNumber nor dacCalHigh in
        /// the cached status packet is 65535. A few controls are then switched back on together
        /// with their containers, the channel gain boxes follow HVmainVoltageSetting, and the
        /// serial status label and reflash button are updated.
        /// </summary>
        private void enableControls()
        {
            foreach (Control con in Controls)
            {
                if (!_running && g_device._statusPacket.serialNumber != 65535 && g_device._statusPacket.dacCalHigh != 65535)
                {
                    con.Enabled = true;
                }
                else
                {
                    con.Enabled = false;
                }
                // Applies the same condition to the children of each top-level control; deeper
                // descendants are not visited here.
                disableControls(con);
            }
            // When idle, the serial-number controls and groupBox13 are enabled even if the device
            // check above switched everything off. enableControls(Control) walks up and enables
            // each parent too, so they are not left inside a disabled container.
            if (!_running)
            {
                enableControls(SetSerialButton);
                enableControls(SerialNumberTbox);
                enableControls(groupBox13);
            }
            if (g_device._statusPacket.serialNumber != 65535)
            {
                enableControls(buttonDebugCalibrate);
            }
            // These loops run after the general pass and override it, so the gain controls follow
            // only HVmainVoltageSetting > 0, whatever _running or the serial number says.
            foreach (Control con in MainFineGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            foreach (Control con in MainCoarseGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            foreach (Control con in USBFineGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            foreach (Control con in USBCoarseGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            foreach (Control con in AuxFineGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            foreach (Control con in AuxCoarseGbox.Controls)
            {
                con.Enabled = (g_device._statusPacket.HVmainVoltageSetting > 0);
            }
            SaveSettingsButton.Text = "Save Settings to Disk";
            // The label compares the text box with the device: "65535" or "0" gives "Invalid.",
            // text equal to the cached serialNumber gives "Valid", and anything else, such as an
            // unsaved edit, gives "Error".
            if (this.SerialNumberTbox.Text == ((ushort)0xFFFF).ToString() ||
                this.SerialNumberTbox.Text == ((ushort)0).ToString())
            {
                this.lblSerialStatus.Text = "Invalid.";
            }
            else
            {
                if (g_device._statusPacket.serialNumber.ToString() == this.SerialNumberTbox.Text)
                {
                    this.lblSerialStatus.Text = "Valid";
                }
                else
                {
                    this.lblSerialStatus.Text = "Error";
                }
            }
            // Reflashing needs a selected device, because btnReflash_Click opens the selected
            // entry first.
            btnReflash.Enabled = (lBoxDevices.SelectedItem != null);
        }
        /// <summary>
        /// Sets Enabled on the direct children of con using the same condition as enableControls,
        /// so it can switch children on as well as off.
        /// </summary>
        private void disableControls(Control con)
        {
            foreach (Control child in con.Controls)
            {
                if (!_running && g_device._statusPacket.serialNumber != 65535 && g_device._statusPacket.dacCalHigh != 65535)
                {
                    child.Enabled = true;
                }
                else
                {
                    child.Enabled = false;
                }
            }
        }
        /// <summary>
        /// Enables con and then each of its ancestors, stopping when Parent is null above the form.
        /// </summary>
        private void enableControls(Control con)
        {
            if (con != null)
            {
                con.Enabled = true;
                enableControls(con.Parent);
            }
        }

        private void ConfigWindow_Shown(object sender, EventArgs e)
        {
        }
        private void ConfigWindow_Paint(object sender, PaintEventArgs e)
        {
        }
                
        private void groupBox4_Enter_1(object sender, EventArgs e)
        {

        }

        private void label3_Click(object sender, EventArgs e)
        {
        }

        private void resetButton_Click(object sender, EventArgs e)
        {
            CommonInit();            
        }

        private void SampleBufferBtn_Click(object sender, EventArgs e)
        {
            g_device._sizeNotify = int.Parse(sampleBufferTbox.Text);
        }

        public void printCertificate()
        {
            if (g_setting.isFactory)
            {

                try
                {
                    // Path.Combine with a single argument returns it unchanged, so the file name
                    // is the serial number plus ".pdf", relative to the current directory.
                    string pdfFilePath = Path.Combine(SerialNumberTbox.Text + ".pdf");
                    PrintDocument printDocument = new PrintDocument();
                    printDocument.DocumentName = SerialNumberTbox.Text;
                    printDocument.PrinterSettings.PrintFileName = pdfFilePath;
                    // Only one page is drawn, because printPage never sets HasMorePages.
                    printDocument.PrintPage += new PrintPageEventHandler(printPage);
                    printDocument.Print();
                    // Clearing _CertComplete after printing means btnConnectNewDevice_Click will
                    // not save settings again for this certificate.
                    _CertComplete = false;
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Lays out the page top to bottom from (50, 50): the header returns its last line at y =
        /// 265, the labels go at 300, and certificate rows start at 360 and step 30 apart. The 18
        /// entries that OpenDevice allocates end at 870, above the footer drawn at x = 100, y =
        /// 1000.
        /// </summary>
        private void printPage(object o, PrintPageEventArgs e)
        {
            try
            {
                int offsetX = 50;
                int offsetY = 50;
                offsetY = addHeader(offsetX, offsetY, e);
                offsetY += 35;
                addLabels(offsetX, offsetY, e);
                //print each of the items in the
                offsetY += 30;
                foreach (certificate mCert in g_setting._certList)
                {
                    offsetY += 30;
                    addChannel(offsetX, offsetY, mCert, 0, e);
                }
                addFooter(offsetX * 2, 1000, e);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Draws a blank signature line and, 70 px right and 15 px below it, the display name of
        /// the current Windows user from UserPrincipal.Current.
        /// </summary>
        private void addFooter(int x, int y, PrintPageEventArgs e)
        {
            Point firstpoint = new Point();
            Point secondpoint = new Point();
            firstpoint.X = x;
            firstpoint.Y = y;
            secondpoint.X = x + 70;
            secondpoint.Y = y + 15;
            using (SolidBrush mr = new SolidBrush(System.Drawing.Color.Black))
            {
                e.Graphics.DrawString("Calibrated by __________________________________", _certfont, mr, firstpoint);
                e.Graphics.DrawString(UserPrincipal.Current.DisplayName, _certfont, mr, secondpoint);
            }
        }

        /// <summary>
        /// Draws the certificate's chart image at (x, y); a missing or unreadable file is ignored
        /// and nothing is drawn.
        /// </summary>
        private void addGraph(int x, int y, certificate cert, PrintPageEventArgs e)
        {
            try
            {
                Image img = Image.FromFile(cert.ChartFile);
                Point graphPoint = new Point();
                graphPoint.X = x;
                graphPoint.Y = y;
                e.Graphics.DrawImage(img, graphPoint);
            }
            catch { }
        }
        private int addHeader(int x, int y, PrintPageEventArgs e)
        {
            byte hardwareRevision = g_device._statusPacket.hardwareRevision;

            char c;
            // Revision 0 prints '?' (char 63); otherwise the revision maps to a letter from 'A'
            // (char 65) plus the value, so revision 1 prints 'B'.
            if (hardwareRevision == 0)
                c = (char)63;
            else
                c = (char)(65 + hardwareRevision);

            Font myFont3 = new Font("Arial", 12, FontStyle.Regular);

            Image img = Image.FromFile("C:\\Program Files (x86)\\Example Devices Corp\\Power Monitor\\Doc\\logo.jpg");
            Point titleLabel = new Point();
            titleLabel.X = x;
            titleLabel.Y = y;
            e.Graphics.DrawImage(img, titleLabel);
            y += 155;

            Point point1 = new Point();
            point1.X = x;
            point1.Y = y;
            //   print the date of the test,
            string stringserial = this.SerialNumberTbox.Text;
            String date = DateTime.Now.Date.ToShortDateString();
            y += 20;
            Point point2 = new Point();
            point2.X = x;
            point2.Y = y;
            y += 20;
            Point point3 = new Point();
            point3.X = x;
            point3.Y = y;
            y += 20;
            Point point4 = new Point();
            point4.X = x;
            point4.Y = y;
            using (SolidBrush mr = new SolidBrush(System.Drawing.Color.Black))
            {
                e.Graphics.DrawString("Calibration report for Power Monitor serial number: " + stringserial, myFont3, mr, point1);
                e.Graphics.DrawString("Calibration date: " + date, myFont3, mr, point2);
                e.Graphics.DrawString("Firmware Rev: " + g_device._statusPacket.firmwareVersion.ToString(), myFont3, mr, point3);
                e.Graphics.DrawString("Hardware Rev: " + c.ToString(), myFont3, mr, point4);
            }
            return y;
        }
        /// <summary>
        /// Draws nine column headings 80 px apart, so the table spans 720 px from offsetX; the
        /// embedded \n splits most headings over two lines.
        /// </summary>
        private void addLabels(int offsetX, int offsetY, PrintPageEventArgs e)
        {
            string[] Labels = { "Channel", "Load\nResistor", "Voltage", "Expected\nCurrent", "Pass\\Fail \nThreshold", "Low\nMeasurement", "Average\nMeasurement", "High\nMeasurement", "Status" };
            int x = offsetX;
            int y = offsetY;
            using (SolidBrush new1 = new SolidBrush(System.Drawing.Color.Black))
            {
                foreach (String item in Labels)
                {
                    Point point1 = new Point();
                    point1.X = x;
                    point1.Y = y;
                    e.Graphics.DrawString(item, _certfont, new1, point1);
                    x = x + 80;
                }
            }
        }

        /// <summary>
        /// Prints one row by walking the public fields of cert with reflection, skipping ChartFile.
        /// Single fields print with two decimals, and each printed field takes its unit from title
        /// by how many fields have been printed so far. If cert is null or a field cannot be read,
        /// the empty catch ends the row silently.
        /// </summary>
        private void addChannel(int offsetX, int offsetY, certificate cert, int index, PrintPageEventArgs e)
        {
            /*
             Need to parse the entire structure individually:
             certfile, then print the following:
             channel
             resistance
             nvoltage (fixed), V
             expected current (average of high and low), mA
             pass fail threshold (just hte distance from high to low and low to high)
             low
             average
             high
             status
             */
            using (SolidBrush new2 = new SolidBrush(System.Drawing.Color.Black))
            {
                int x = offsetX;
                int y = offsetY;
                string[] title = { "", "Ohms", "V", "mA", "mA", "mA", "mA", "mA", "" };
                int count = 0;
                try
                {
                    foreach (var value in cert.GetType().GetFields())
                    {
                        if (value.ToString() != "System.String ChartFile")
                        {
                            Point point1 = new Point();
                            point1.X = x;
                            point1.Y = y;
                            if (value.FieldType.Name == "Single")
                            {
                                Single tempFloat = (Single)(value.GetValue(cert));
                                e.Graphics.DrawString(tempFloat.ToString("0.00") + " " + title[count], _certfont, new2, point1);
                            }
                            else
                            {
                                e.Graphics.DrawString(value.GetValue(cert).ToString() + " " + title[count], _certfont, new2, point1);
                            }
                            count++;
                        }
                        // x advances for every field, including the skipped ChartFile, so that
                        // field leaves an empty 80-px column in its position.
                        x = x + 80;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a new width-by-height bitmap that keeps the source's DPI and is scaled with
        /// high-quality bicubic settings; the caller owns and must dispose the result.
        /// </summary>
        static Bitmap resizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Flip-tiling makes samples taken just outside the source edge mirror the
                    // border pixels, which keeps a faint border from appearing around the resized
                    // image.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }
        /// <summary>
        /// Switches USB passthrough to Auto, starts a USB sample stream, lets it run about two
        /// seconds and stops it. The sleeps give the device time between commands and block the UI
        /// thread for about 2.2 s in total.
        /// </summary>
        private void usbTestBtn_Click(object sender, EventArgs e)
        {
            g_device.SetUsbPassthroughMode(UsbPassthroughMode.Auto);
            Thread.Sleep(100);
            pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, 100, 0xFFFF);
            Thread.Sleep(2000);
            pmapi.SendUSBStopPacket(g_device);
            Win32.GetLastError();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Lists the connected devices in lBoxDevices, sorted by numeric serial. The exchange sort
        /// parses each entry as a ushort, so "3" sorts before "12", where a string sort would put
        /// "12" first; an entry that is not a ushort makes Parse throw.
        /// </summary>
        private void getDevices()
        {
   
            ArrayList mList = new ArrayList();
            g_device.Refresh(true);
            int retVal = g_device.RetrieveDeviceList(ref mList); //returns the number of devices currently active

            for (int i = 0; i < retVal - 1; i++)
            {
                for (int j = i + 1; j < retVal; j++)
                {
                    if (ushort.Parse((string)mList[i]) > ushort.Parse((string)mList[j]))
                    {
                        var holder = mList[i];
                        mList[i] = mList[j];
                        mList[j] = holder;
                    }
                }

            }
            lBoxDevices.Items.Clear();
            foreach (string num in mList)
            {

                lBoxDevices.Items.Add(num);
            }
        }

        /// <summary>
        /// Opens the device with the given serial, or with the selected list entry when serialno is
        /// null, and reports failure with a message and false. On success it resets the 18-entry
        /// certificate list, closes any current device, opens the new one and reinitialises the
        /// form, and only then recomputes control states.
        /// </summary>
        private bool OpenDevice(string serialno = null)
        {
            if (lBoxDevices.SelectedItem == null && serialno == null)
            {
                MessageBox.Show("Please select a device!");
                return false;
            }
            try
            {
                GlobalSetting _settings = GlobalSetting.GetSettings();
                if (serialno == null)
                {
                    _settings.serialNumber = lBoxDevices.SelectedItem.ToString();
                }
                else
                {
                    _settings.serialNumber = serialno;
                }
                _settings._certList = new certificate[6 * 3];
                g_device.CloseDevice();
                g_device.OpenDevice(_settings.serialNumber);
                CommonInit();
            }
            catch
            {
                MessageBox.Show("Open Device Error.");
                return false;
            }
            enableControls();
            return true;
        }

        /// <summary>
        /// A completed but unsaved certificate is saved before switching devices; this runs before
        /// OpenDevice replaces _certList.
        /// </summary>
        private void btnConnectNewDevice_Click(object sender, EventArgs e)
        {
            if (_CertComplete)
            {
                SaveSettingsButton_Click(this, null);
            }
            OpenDevice();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            getDevices();
        }

        private void btnSetSavePath_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Prints the certificate; printCertificate does nothing unless g_setting.isFactory is set.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                printCertificate();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        private void btnSetHigh_Click(object sender, EventArgs e)
        {
            // The text is parsed as hex, so "1F4" sends 500. After the set, the status is read
            // back, and both the display boxes and both edit boxes are refilled in hex from the
            // device, not from what was typed.
            int txtHigh = Int32.Parse(tBoxDacHigh.Text, System.Globalization.NumberStyles.HexNumber); g_device.setDacCalHigh(txtHigh);
            g_device.UpdateStatus(pmapi.PacketType.oldStatus);
            DacCalLowTbox.Text = g_device._statusPacket.dacCalLow.ToString("X");
            DacCalHighTbox.Text = g_device._statusPacket.dacCalHigh.ToString("X");
            tBoxDacLow.Text = g_device._statusPacket.dacCalLow.ToString("X");
            tBoxDacHigh.Text = g_device._statusPacket.dacCalHigh.ToString("X");

        }

        /// <summary>
        /// Same as btnSetHigh_Click for the low value; the edit box then shows the value the device
        /// reports, not the text that was typed.
        /// </summary>
        private void btnSetLow_Click(object sender, EventArgs e)
        {
            int txtDacLow = Int32.Parse(tBoxDacLow.Text, System.Globalization.NumberStyles.HexNumber);
            g_device.setDacCalLow(txtDacLow);
            g_device.UpdateStatus(pmapi.PacketType.oldStatus);
            DacCalLowTbox.Text = g_device._statusPacket.dacCalLow.ToString("X");
            DacCalHighTbox.Text = g_device._statusPacket.dacCalHigh.ToString("X");
            tBoxDacLow.Text = g_device._statusPacket.dacCalLow.ToString("X");
            tBoxDacHigh.Text = g_device._statusPacket.dacCalHigh.ToString("X");
        }

        /// <summary>
        /// Opens the selected device, which also saves a completed certificate, then resets it to
        /// its bootloader and runs the flash dialog modally against the bootloader's USB IDs. The
        /// serial is saved before CloseDevice, and after the dialog closes and a one-second pause
        /// the same device is reopened by serial.
        /// </summary>
        private void btnReflash_Click(object sender, EventArgs e)
        {
            btnConnectNewDevice_Click(this, e);
            
            //put into reflash mode
            pmapi.PM_USBResetToBootloader(g_device);
            String serial = g_device.SerialNumber;
            g_device.CloseDevice();

            //flash using win32 calls, run flash dialog box
            usb_interface _interface = new usb_interface();
            PMFlashWindow flashme = new PMFlashWindow(_interface.vid_pid_newboot);
            flashme.ShowDialog();


            // Connect back to the device
            Thread.Sleep(1000);
            OpenDevice(serial);
        }
        /// <summary>
        /// Rechecks control states, which mainly updates btnReflash for the new selection.
        /// </summary>
        private void lBoxDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            enableControls();
        }

        /// <summary>
        /// Standard designer dispose: the container holding the form's components is disposed only
        /// on an explicit Dispose call, not from a finalizer, and the base Form always runs its own
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
