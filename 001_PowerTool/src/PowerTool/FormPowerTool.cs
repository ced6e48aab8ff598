/*
 * Sets up the PowerBox device connection and fills the main form from the shared settings; it also
 * drives the graph's axes, curves and control enable states. InitDevice picks a serial number,
 * either automatically or through a selection dialog. It then calls OpenDevice, or in automation
 * mode attaches to the device in a disconnected configuration state. OpenDevice clears leftover
 * temp files, offers to recover earlier .pt5 captures, and reads or applies the main output
 * voltage. InitForm and EnableControls read g_device, so g_device must be assigned before they
 * run. The graph helpers look up curves by the decimal text of a field mask, and SetCaptureMask
 * builds the mask of channels and fields for a capture.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.Data.SqlTypes;
using System.IO;   
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.InteropServices;

using PowerBox;
using PowerBox.UIGraph;
using PowerTool.Dialog;

namespace PowerTool
{
	public partial class FormPowerTool : System.Windows.Forms.Form
	{
        #region Do Device

        //Find the devices of the specified ClassGuid connected, and update the list of this component.
        private void InitDevice()
        {
            // Fill DeviceTool with select device sub-menu.
            FillDeviceMenu(LVonly: false);

            // The form is in automation mode whenever the Automation singleton exists; OpenDevice,
            // CreateParams and EnableControls all read this flag later.
            automationMode = Automation.instance != null;

           // Open or select a device.
            if (g_setting.loadFileName == null &&
                !g_setting.noPowerBox &&
                String.IsNullOrEmpty(g_setting.serialNumber))
            {
                // Automatic selection is tried only when no file is being loaded, a box is
                // expected and no serial number was given.
                ArrayList deviceList = new ArrayList();
                // When exactly one device is reported, its serial number is used without asking;
                // any other result opens the selection dialog, but only outside automation mode.
                if (Device.Instance().RetrieveDeviceList(ref deviceList) == 1)
                {
                    g_setting.serialNumber = (string)deviceList[0];
                }
                else
                    //AUTODOM no selector dialog, just run in no_pb case
                    if (!automationMode)
                {
                    // open device selection dialog if multi-device or no device
                       PowerTool.Dialog.FormSelectDevice frmDev = new PowerTool.Dialog.FormSelectDevice();
                       frmDev.ShowDialog();
                       // A "No" answer from the selection dialog clears bSelectDevice.
                       if (frmDev.dlgResult == DialogResult.No)
                       {
                           bSelectDevice = false;
                       }
                }
            }


            // Interactive runs open the device now; automation runs switch to configuration mode
            // (noPowerBox) and never call OpenDevice from here.
            if (!automationMode)
            {
                OpenDevice();
            }
            else
            {
                // in automation mode, no device found, must run in configuration mode
                g_setting.noPowerBox = true;
                // The handlers are attached and the state is set to Disconnect, so later status
                // and data calls still reach this form with no open box.
                g_device = Device.Instance(); // in case system folders missing, but no update here

                g_device.AttachEvent(this.HandleData, this.HandleStatus);
                g_device.ChangeState(Disconnect.Instance());
            }
        }//InitDevice

        /// <summary>
        /// Attaches the form's handlers, opens the device by the current serial number and prepares
        /// its per-serial temp folder. It offers recovery of earlier captures, then syncs the
        /// output voltage settings with the hardware. It updates g_setting.tempFile, noPowerBox,
        /// voutEnable and vout, and it may show the selection and recovery dialogs.
        /// </summary>
        public void OpenDevice() 
        {
            g_device = Device.Instance();
            // The data and status handlers are attached before the open call.
            g_device.AttachEvent(this.HandleData, this.HandleStatus);

            g_device.OpenDevice(g_setting.serialNumber);

            // Temp files are kept in a subfolder named after the serial number, which is created
            // on first use.
            string folder = g_setting.tempDirectory + @"\" + g_setting.serialNumber;
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            // Old .pt3, .cd4 and .cd5 files in the folder are deleted. Any exception during the
            // search or deletion shows the device selection dialog instead of failing.
            try
            {
                //clear previous temp file
                string[] lstFullNames = DataFileOperator.SearchDataFile(folder, "PowerBox*.pt3");
                foreach (string fileFullName in lstFullNames)
                {
                    File.Delete(fileFullName);
                }
                lstFullNames = DataFileOperator.SearchDataFile(folder, "PowerBox*.cd4");
                foreach (string fileFullName in lstFullNames)
                {
                    File.Delete(fileFullName);
                }

                lstFullNames = DataFileOperator.SearchDataFile(folder, "PowerBox*.cd5");
                foreach (string fileFullName in lstFullNames)
                {
                    File.Delete(fileFullName);
                }
            }
            catch (Exception)
            {
                PowerTool.Dialog.FormSelectDevice frmDev = new PowerTool.Dialog.FormSelectDevice();
                frmDev.ShowDialog();
                if (frmDev.dlgResult == DialogResult.No)
                {
                    bSelectDevice = false;
                }
            }


            // Recovery is offered only in interactive mode with a box present. The name built for
            // the new temp file comes from the serial number plus DateTime.Now.ToBinary(), so it
            // changes from one session to the next.
            if (!automationMode && !g_setting.noPowerBox)
            {
                g_setting.tempFile = "PowerBox_" + g_setting.serialNumber + "_" + DateTime.Now.ToBinary().ToString() + ".pt5";
                if (!String.IsNullOrEmpty(g_setting.serialNumber))
                {
                    string[] lstFullNames = DataFileOperator.SearchDataFile(folder,
                                "PowerBox_" + g_setting.serialNumber + "_*.pt5");
                    foreach (string fileFullName in lstFullNames)
                    {
                        string shortName = Path.GetFileName(fileFullName);
                        // This parses names of the form PowerBox_<serial>_<stamp>.pt5, where 9 is
                        // the length of "PowerBox_". For "PowerBox_SN42_123456.pt5" the first '_'
                        // is at 8 and the last at 13, giving a length of 13-8-1=4 and the serial
                        // "SN42". The code then takes the text from index 14, "123456.pt5", and
                        // drops the 4-character extension to get "123456".
                        string serialNumber = shortName.Substring(9, shortName.LastIndexOf('_') - shortName.IndexOf('_') - 1);
                        shortName = shortName.Substring(9 + serialNumber.Length + 1);
                        shortName = shortName.Substring(0, shortName.Length - 4);       //cur format usec
                        // Each leftover file is offered in turn; the first one the user recovers
                        // sets noPowerBox to false and ends the loop.
                        FormRecoverFile formRecoverFile = new FormRecoverFile(fileFullName, serialNumber, shortName);
                        formRecoverFile.ShowDialog();
                        if (formRecoverFile.recovered)
                        {
                            g_setting.noPowerBox = false;
                            break;
                        }
                    }
                }
            }

            // read default voltsetting
            Measurement[] measurements = null;
            byte volts = 0;
            // The values read from the device are used only if the call returns true and a box is
            // present.
            byte flags = 1;
            if (g_device.GetCurrentMainVoltage(ref measurements, ref volts, ref flags) && !g_setting.noPowerBox)
            {
                // A clear bit 0 means the output is enabled. The voltage byte counts 10 mV steps
                // above 2 V, so volts=170 gives 2 + 1.70 = 3.70 V.
                if ((flags & 1) == 0)
                {
                    g_setting.voutEnable = true;
                    g_setting.vout = 2f + volts * 0.01f; // 2.00f - 6.00f
                }
            }

            // With startWithVout, a stored vout of 0 means "off": the device is set to 0 and the
            // UI value goes back to 3.7 V.
            if (g_setting.startWithVout)
            {
                if (g_setting.vout == 0f)
                {
                    g_setting.voutEnable = false;
                    g_setting.vout = 3.7f;
                    g_device.SetVout(0);
                }
                else
                {
                    g_setting.voutEnable = true;
                    // This reverses the 2 V + 10 mV-step encoding: 3.7 V gives (3.7-2)*100 ≈ 170.
                    // Convert.ToByte rounds to the nearest whole number, so 169.99... still
                    // becomes 170. It throws OverflowException for results above 255, which means
                    // a vout above 4.55 V.
                    byte byVout = Convert.ToByte((g_setting.vout - 2f) * 100);
                    g_device.SetVout(byVout);
                }
            }
        }//OpenDevice

        /// <summary>
        /// The software sample rate starts equal to the hardware rate. The start and stop trigger
        /// classes are then worked out from the stored trigger setting struct.
        /// </summary>
        private void InitSetting()
        {
            g_setting.swSampleRate = g_setting.hwSampleRate;
            Controller.CalTriggerClass(ref g_setting.trggStart, ref g_setting.trggStop, g_setting.triggerSettingStruct);
        }//InitSetting

        /// <summary>
        /// Copies g_setting and the device status packet into labels, buttons and checkboxes. It
        /// must run after g_device is assigned, because it reads g_device's check flags and
        /// _statusPacket.
        /// </summary>
        private void InitForm()
        {
            // The configuration button is usable if the device passes either its hardware model
            // check or its firmware revision check.
            buttonConfig.Enabled = g_device.checkHardwareModel || g_device.checkFirmwareRevision;
            if (!g_setting.isConfig)
            {
                // Inside this branch isConfig is false, so these assignments hide the
                // configuration controls.
                buttonConfig.Visible = g_setting.isConfig;
                checkBoxForceLV.Visible = g_setting.isConfig;

                rbUsbSync.Visible = false;
                rbUsbTrigger.Visible = false;
            }
            
            this.Text = GlobalString.GS_FormTitle + " --" + g_setting.saveState.ToString() + "--";

            // A captureDate of 0 means no capture and shows an empty date; any other value is
            // decoded with DateTime.FromBinary.
            toolStripStatusLabelDate.Text = GlobalString.GS_CAPTUREDATE + " " +
                                                (g_setting.captureDate == 0 ? "" : DateTime.FromBinary(g_setting.captureDate).ToString());
            toolStripStatusLabelState.Text = "Acquisition Connected ... (" + g_setting.saveState.ToString() + ")";
            toolStripDropDownButtonSN.Text = "S#: " + g_setting.serialNumber;
            toolStripStatusLabelCal.Text = GlobalString.GS_CALIBRATION + g_setting.calStatus.ToString();

            UpdateVoutEnable();
            labelVoutEnabled.Text = g_setting.voutEnable ? "ENABLED" : "DISABLED";
            labelVout.Text = g_setting.vout.ToString("N2", CultureInfo.InvariantCulture);

            buttonVoutDisable.Text = "Vout " + (g_setting.voutEnable ? "Disable" : "Enable");
            // A disabled output passes 0, which statusFormat shows as "-.--".
            labelInstPower.Text = (g_setting.voutEnable ? statusFormat(g_setting.vout) : statusFormat(0)) + " " + powerUnits();
            buttonSetVout.Enabled = !automationMode;

            // checkControl is false, and loading is set to true, only while the checkboxes are set
            // from the stored masks. SetCheckAll runs after checkControl is true again.
            checkControl = false;

            checkBLegPowerMin.Enabled = true;
            checkBLegPowerMax.Enabled = true;
            checkBLegPowerAvg.Enabled = true;
            checkBLegCurrentMin.Enabled = true;
            checkBLegCurrentMax.Enabled = true;
            checkBLegCurrentAvg.Enabled = true;
            checkBLegVoltageMin.Enabled = true;
            checkBLegVoltageMax.Enabled = true;
            checkBLegVoltageAvg.Enabled = true;

            this.loading = true;
            // A channel box is checked if its channel bit appears in any of the power, voltage or
            // current field masks.
            this.checkBLegMain.Checked = ((g_setting.powerField & SelectField.Main) != 0 ||
                (g_setting.voltageField & SelectField.Main) != 0 || (g_setting.currentField & SelectField.Main) != 0);
            this.checkBLegUsb.Checked = ((g_setting.powerField & SelectField.Usb) != 0 ||
                (g_setting.voltageField & SelectField.Usb) != 0 || (g_setting.currentField & SelectField.Usb) != 0);
            this.checkBLegAux.Checked = ((g_setting.powerField & SelectField.Aux) != 0 ||
                (g_setting.voltageField & SelectField.Aux) != 0 || (g_setting.currentField & SelectField.Aux) != 0);
            this.loading = false;
            
            // Each statistic box (Min, Max, Avg) follows only its own quantity's mask.
            checkBLegPowerMin.Checked = ((g_setting.powerField & SelectField.Min) != 0);
            checkBLegPowerMax.Checked = ((g_setting.powerField & SelectField.Max) != 0);
            checkBLegPowerAvg.Checked = ((g_setting.powerField & SelectField.Avg) != 0);
            checkBLegCurrentMin.Checked = ((g_setting.currentField & SelectField.Min) != 0);
            checkBLegCurrentMax.Checked = ((g_setting.currentField & SelectField.Max) != 0);
            checkBLegCurrentAvg.Checked = ((g_setting.currentField & SelectField.Avg) != 0);
            checkBLegVoltageMin.Checked = ((g_setting.voltageField & SelectField.Min) != 0);
            checkBLegVoltageMax.Checked = ((g_setting.voltageField & SelectField.Max) != 0);
            checkBLegVoltageAvg.Checked = ((g_setting.voltageField & SelectField.Avg) != 0);

            checkControl = true;
            SetCheckAll();

            enableCurrentScale(true);
            enablePowerScale(true);
            enableVoutScale(true);
            
            labelBatterySize.Text = g_setting.batterySize.ToString();
            labelStartType.Text = TriggerCodeAnalyzer.getStartTypeInfo();
            labelStartAdd.Text = TriggerCodeAnalyzer.getStartAddInfo();
            labelEndType.Text = TriggerCodeAnalyzer.getEndTypeInfo();
            labelEndAdd.Text = TriggerCodeAnalyzer.getEndAddInfo();

            // With no serial number there is nothing to capture from, so Run, Stop and Export are
            // disabled.
            if (g_setting.serialNumber.Length < 1)
            {
                buttonRun.Enabled = false;
                buttonStop.Enabled = false;
                buttonExport.Enabled = false;
            }

            // hide the voltage input until Main Vin is supported
            radioVoltageUSB.Visible = g_device.checkFirmwareRevision;
            // Without a box, every control that talks to the hardware is disabled and the USB
            // voltage choice is hidden.
            if (g_setting.noPowerBox)
            {
                buttonRun.Enabled = false;
                buttonStop.Enabled = false;
                buttonVoutDisable.Enabled = false;
                buttonSetVout.Enabled = false;
                buttonParameters.Enabled = false;
                buttonExport.Enabled = false;
                radioVoltageUSB.Visible = false;
            }
            byte byRev = g_device._statusPacket.hardwareRevision;
            // The revision byte maps to a board letter: 1 gives 'A' and 3 gives 'C'. A 0 shows
            // '?', and a passed hardware model check always shows 'E'.
            char pcbRev = (char)('A' + byRev - 1);
            if (byRev == 0) pcbRev = '?';
            if (g_device.checkHardwareModel) 
            {
                pcbRev = 'E'; // PowerBox
            }

            labelHWrev.Text = pcbRev.ToString(); 
            labelSWver.Text = PowerToolVersion.Current.ToString();
            labelProtver.Text = g_device._statusPacket.protocolVersion.ToString();
            labelFWver.Text = g_device._statusPacket.firmwareVersion.ToString();
        }//InitForm

        #endregion Do Device

        #region Private Methods
        /// <summary>
        /// Convert current unit index to current unit string
        /// </summary>
        /// <returns>current unit</returns>
        private string currentUnits()
        {
            string s = "";
            switch(g_setting.currentStatUnit)
            {
				case SelectUnit.Milli: s = "mA"; break;
				case SelectUnit.Micro: s = "µA"; break;
				case SelectUnit.Unit: s = "A"; break;
            }
            return s;
        }//currentUnits

        /// <summary>
        /// Convert power unit index to power unit string
        /// </summary>
        /// <returns>power unit</returns>
        private string powerUnits()
        {
            string s = "";
            switch(g_setting.powerStatUnit)
            {
				case SelectUnit.Milli: s = "mW"; break;
				case SelectUnit.Micro: s = "µW"; break;
				case SelectUnit.Unit: s = "W"; break;
            }
            return s;
        }//powerUnits

        /// <summary>
        /// Convert voltage unit index to voltage unit string
        /// </summary>
        /// <returns>Voltage unit</returns>
        private string voltUnits()
        {
            string s = "";
            switch (g_setting.voltStatUnit)
            {
                case SelectUnit.Milli: s = "mV"; break;
                case SelectUnit.Micro: s = "µV"; break;
                case SelectUnit.Unit: s = "V"; break;
            }
            return s;
        }//voltUnits

        /// <summary>
        /// Maps timeStatUnit to a label and returns an empty string for any value not listed; Min
        /// and Hour give "min" and "hr".
        /// </summary>
        private string timingUnits()
        {
            string s = "";
            switch (g_setting.timeStatUnit)
            {
                case SelectUnit.Milli: s = "S"; break;
                case SelectUnit.Micro: s = "mS"; break;
                case SelectUnit.Unit: s = "µS"; break;
                case SelectUnit.Min: s = "min"; break;
                case SelectUnit.Hour: s = "hr"; break;
            }
            return s;
        }//timingUnits

        #endregion Private Methods

        /// <summary>
        /// Running means the device's current state is the Run singleton, compared by reference.
        /// Setting true switches the device to Run, and setting false switches it to Stopped.
        /// </summary>
        public bool _isRunning
        {
            get
            {
                return g_device.getState() == Run.Instance();
            }

            set
            {
                if (value)
                {
                    g_device.ChangeState(Run.Instance());
                }
                else
                {
                    g_device.ChangeState(Stopped.Instance());
                }
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // In automation mode the window class gets CS_NOCLOSE, which greys out the close
                // command in the window menu. The bit 0x10000000 is also cleared from the window
                // style.
                if (automationMode)
                {
                    cp.ClassStyle = cp.ClassStyle | CS_NOCLOSE;
                    cp.Style &= ~0x10000000;
                }

                return cp;
            }
        }

        /// <summary>
        /// Change each button status
        /// </summary>
        public void EnableControls()
        {
            labelRealTime.Visible = g_setting.isFactory;
           // Run and Reset need interactive mode, a serial number, a box, a device that is not in
           // the Run state and a runState of Stopped.
           buttonRun.Enabled = buttonReset.Enabled = !automationMode && g_setting.serialNumber.Length > 0 && !g_setting.noPowerBox && !_isRunning && g_setting.runState == RunState.Stopped;
           // Stop is offered only while Run is not available, the device is not already stopping
           // and the state is not RunningZoomWhenStop.
           buttonStop.Enabled = !automationMode && g_setting.serialNumber.Length > 0 && !g_setting.noPowerBox && !buttonRun.Enabled && !g_device._stopping && (g_setting.runState != RunState.RunningZoomWhenStop);
           buttonExport.Enabled = !automationMode && !_isRunning;
           buttonOpen.Enabled = !automationMode;
           buttonSaveAs.Enabled = !automationMode;
           buttonVoutDisable.Enabled = !automationMode && !g_setting.noPowerBox && !_isRunning && buttonRun.Enabled;
           buttonSetVout.Enabled = !automationMode && !g_setting.noPowerBox && !_isRunning && buttonRun.Enabled;
           buttonParameters.Enabled = buttonRun.Enabled;
           buttonDefaults.Enabled = buttonRun.Enabled;
           usbPassthroughGbox.Enabled = buttonRun.Enabled;
           buttonSetBatt.Enabled = !automationMode && !_isRunning;
           buttonSetTrigger.Enabled = buttonRun.Enabled;
           groupBData.Enabled = !_isRunning;
           buttonConfig.Enabled = g_device.checkFirmwareRevision || g_device.checkHardwareModel;
           // Each voltage source radio is usable only when a channel that can supply it is
           // checked. USB also needs the firmware check to pass.
           radioVoltageMain.Enabled = !automationMode && !_isRunning && (checkBLegMain.Checked || checkBLegUsb.Checked);
           radioVoltageAux.Enabled = !automationMode && !_isRunning && checkBLegAux.Checked;
           radioVoltageUSB.Enabled = !automationMode && !_isRunning && checkBLegUsb.Checked && g_device.checkFirmwareRevision;
           // While running, a channel box stays usable only if that channel is part of
           // captureDataMask; when stopped it is usable in any interactive session.
           checkBLegMain.Enabled = !automationMode && (_isRunning ? (g_setting.chanMain & g_setting.captureDataMask) != 0 : true);
           checkBLegUsb.Enabled = !automationMode && (_isRunning ? (g_setting.chanUSB & g_setting.captureDataMask) != 0 : true);
           checkBLegAux.Enabled = !automationMode && (_isRunning ? (g_setting.chanAux & g_setting.captureDataMask) != 0 : true);

           toolStripDropDownButtonSN.Enabled = !automationMode && g_setting.deviceScanningState;
           // The suffix is added only once, because the title is checked first.
           if (automationMode && !Text.EndsWith(" (Automation mode)"))
           {
               Text += " (Automation mode)";
           }
        }

        /// <summary>
        /// Negative values are clamped to 0 when they are not allowed, and 0 is shown as "-.--".
        /// Other values use "F" with the invariant culture, which gives two decimals, so 3.7
        /// becomes "3.70".
        /// </summary>
        private static string statusFormat(double dValue, bool bAllowNeg)
        {
            return statusFormat(dValue, "F", bAllowNeg);
        }

        private static string statusFormat(double dValue)
        {
            return statusFormat(dValue, "F", true);
        }

        private static string statusFormat(double dValue, string format, bool bAllowNeg)
        {
            if (!bAllowNeg)
            {
                if (dValue < 0) dValue = 0;
            }

            if (dValue == 0) return "-.--";
            return dValue.ToString(format, CultureInfo.InvariantCulture);
        }

        //config the graph.
        private void InitGraph()
        {
            if (uiGraph.MainPane == null)
                return;

            uiGraph.MainPane.PaneTitle = "Measured Power Data";

            uiGraph.XMaxScroll = 1000;
            uiGraph.XMinScroll = 0;

            uiGraph.Dock = DockStyle.Fill;

            // Power runs 0–400 in steps of 40 (ten divisions); current runs 0–200 in steps of 20;
            // voltage runs 0–10 in steps of 2; time runs 0–5 in steps of 1.
            uiGraph.MainPane.YPowerAxis.StartPoint = 0.0;
            uiGraph.MainPane.YPowerAxis.EndPoint = 400.0;
            uiGraph.MainPane.YPowerAxis.StepValue = 40.0;

            uiGraph.MainPane.YCurrentAxis.StartPoint = 0.0;
            uiGraph.MainPane.YCurrentAxis.EndPoint = 200.0;
            uiGraph.MainPane.YCurrentAxis.StepValue = 20.0;

            uiGraph.MainPane.YVoltageAxis.StartPoint = 0.0;
            uiGraph.MainPane.YVoltageAxis.EndPoint = 10.0;
            uiGraph.MainPane.YVoltageAxis.StepValue = 2.0;

            uiGraph.MainPane.XTimeAxis.StartPoint = 0.0;
            uiGraph.MainPane.XTimeAxis.EndPoint = 5.0;
            uiGraph.MainPane.XTimeAxis.StepValue = 1.0;

            uiGraph.MainPane.YCurrentAxis.IsZeroLineVisible = false;
            uiGraph.MainPane.YVoltageAxis.IsZeroLineVisible = false;

            uiGraph.ForeColor = Color.FromKnownColor(KnownColor.Control);
            
            comboBTickSizeTime.SelectedIndex = 0;
            comboBNumTicksTime.SelectedIndex = 2;
            textBOffsetTime.Text = "0.00";

            comboBTickSizePower.SelectedIndex = 5;
            comboBNumTicksY.SelectedIndex = 3;
            textBOffsetPower.Text = "0.00";

            comboBTickSizeVout.SelectedIndex = 0;
            textBOffsetVout.Text = "0.00";

            comboBTickSizeCurrent.SelectedIndex = 4;
            textBOffsetCurrent.Text = "0.00";

            uiGraph.MainPane.YPowerAxis.AxisTitle = "mW";
            uiGraph.MainPane.XTimeAxis.AxisTitle = "time(" + comboBUnitTime.SelectedText + ")";
            uiGraph.MainPane.YCurrentAxis.AxisTitle = "mA";
            uiGraph.MainPane.YVoltageAxis.AxisTitle = "mV";

            uiGraph.ChangeScale();
            uiGraph.Invalidate();
        }

        /// <summary>
        /// Each Y axis is visible if any of its Min, Avg or Max boxes is checked; the marker axis
        /// is always hidden.
        /// </summary>
        private void changeAxis()
        {
            if (uiGraph.MainPane == null)
                return;

            uiGraph.MainPane.YPowerAxis.IsVisible = 
                checkBLegPowerAvg.Checked || 
                checkBLegPowerMax.Checked || 
                checkBLegPowerMin.Checked;

            uiGraph.MainPane.YCurrentAxis.IsVisible =
                checkBLegCurrentAvg.Checked ||
                checkBLegCurrentMax.Checked ||
                checkBLegCurrentMin.Checked;

            uiGraph.MainPane.YVoltageAxis.IsVisible = 
                checkBLegVoltageAvg.Checked ||
                checkBLegVoltageMax.Checked ||
                checkBLegVoltageMin.Checked;

            uiGraph.MainPane.YMarkerAxis.IsVisible = false;
            
            uiGraph.Invalidate();
        }

        /// <summary>
        /// Curves are keyed by the decimal text of their field mask, for example mask 0x0102 looks
        /// up "258". The axes are updated before the lookup, and an unknown key leaves the curves
        /// unchanged.
        /// </summary>
        private void addCurve(ushort fieldMask)
        {
            string label = fieldMask.ToString();
            changeAxis();
            if (uiGraph.MainPane == null)
                return;
            if (uiGraph.MainPane.CurveMuster[label] == null)
                return;

            uiGraph.MainPane.CurveMuster[label].IsVisible = true;
            // only change layout when stopped
            if (g_setting.runState != RunState.Running &&
                g_setting.runState != RunState.RunningCapturing &&
                g_setting.runState != RunState.RunningArmed)
            {
                uiGraph.ChangeScale();
                uiGraph.Invalidate();
            }
        }

        /// <summary>
        /// Maps a legend name to a fieldMask index: 0–2 are power Min/Avg/Max, 3–5 current, 6–8
        /// Vout. Any unknown name falls back to index 8, the Vout maximum.
        /// </summary>
        private void addCurve(string name)
        {
            ushort fieldMask;
            switch (name)  
            {
                case "Output Max Vout(V)":  fieldMask = g_setting.fieldMask[8]; break;
                case "Power Avg(mW)":       fieldMask = g_setting.fieldMask[1]; break;
                case "Power Min(mW)":       fieldMask = g_setting.fieldMask[0]; break;
                case "Power Max(mW)":       fieldMask = g_setting.fieldMask[2]; break;
                case "Current Avg(mA)":     fieldMask = g_setting.fieldMask[4]; break;
                case "Current Min(mA)":     fieldMask = g_setting.fieldMask[3]; break;
                case "Current Max(mA)":     fieldMask = g_setting.fieldMask[5]; break;
                case "Output Avg Vout(V)":  fieldMask = g_setting.fieldMask[7]; break;
                case "Output Min Vout(V)":  fieldMask = g_setting.fieldMask[6]; break;
                
                default:                                    fieldMask = g_setting.fieldMask[8]; break;
            }
            addCurve(fieldMask);
        }

        /// <summary>
        /// Hides the curve keyed by the mask's decimal text, with the same axis update and
        /// running-state rule as addCurve.
        /// </summary>
        private void removeCurve(ushort fieldMask)
        {
            string label = fieldMask.ToString();
            changeAxis();
            if (uiGraph.MainPane.CurveMuster[label] == null)
                return;

            uiGraph.MainPane.CurveMuster[label].IsVisible = false;
            // only change layout when stopped
            if (g_setting.runState != RunState.Running &&
                g_setting.runState != RunState.RunningCapturing &&
                g_setting.runState != RunState.RunningArmed)
            {
                uiGraph.ChangeScale();
                uiGraph.Invalidate();
            }
        }

        /// <summary>
        /// Uses the same name-to-index table as addCurve(string), including the fallback to index
        /// 8.
        /// </summary>
        private void removeCurve(string name)
        {
            ushort fieldMask;
            switch (name)  
            {
                case "Output Max Vout(V)":  fieldMask = g_setting.fieldMask[8]; break;
                case "Power Avg(mW)":       fieldMask = g_setting.fieldMask[1]; break;
                case "Power Min(mW)":       fieldMask = g_setting.fieldMask[0]; break;
                case "Power Max(mW)":       fieldMask = g_setting.fieldMask[2]; break;
                case "Current Avg(mA)":     fieldMask = g_setting.fieldMask[4]; break;
                case "Current Min(mA)":     fieldMask = g_setting.fieldMask[3]; break;
                case "Current Max(mA)":     fieldMask = g_setting.fieldMask[5]; break;
                case "Output Avg Vout(V)":  fieldMask = g_setting.fieldMask[7]; break;
                case "Output Min Vout(V)":  fieldMask = g_setting.fieldMask[6]; break;

                default:                                    fieldMask = g_setting.fieldMask[8]; break;
            }
            removeCurve(fieldMask);
        }

        private void enableCurrentScale(bool bEnable)
        {
            comboBTickSizeCurrent.Enabled = comboBUnitCurrent.Enabled = textBOffsetCurrent.Enabled = bEnable;
        }

        private void enablePowerScale(bool bEnable)
        {
            comboBTickSizePower.Enabled = comboBUnitPower.Enabled = textBOffsetPower.Enabled = bEnable;
        }

        private void enableVoutScale(bool bEnable)
        {
            comboBTickSizeVout.Enabled = comboBUnitVout.Enabled = textBOffsetVout.Enabled = bEnable;
        }

        /// <summary>
        /// Applies the unit chosen in each unit combo as a Y multiplier on every curve, then sets
        /// each curve's visibility from the channel and statistic checkboxes.
        /// </summary>
        private void refreshCurve()
        {
            GlobalSetting setting = GlobalSetting.GetSettings();

            float unitest_power = 1.0f;
            #region set Power Unit
            // From these lines, Milli gives 0.001, Micro 1 and Unit 1000 for power. Current gets
            // the same three values, and voltage gets 1, 1000 and 1,000,000. Any other selection
            // keeps 1.
            switch (comboBUnitPower.SelectedIndex)
            {
                case (int)SelectUnit.Milli: unitest_power = 1000.0f / 1000000.0f; break;
                case (int)SelectUnit.Micro: unitest_power = 1000.0f / 1000.0f; break;
                case (int)SelectUnit.Unit: unitest_power = 1000.0f / 1.0f; break;
            }
            #endregion set Power Unit

            float unitest_current = 1.0f;
            #region set Current Unit
            switch (comboBUnitCurrent.SelectedIndex)
            {
                case (int)SelectUnit.Milli: unitest_current = 1.0f / 1000.0f; break;
                case (int)SelectUnit.Micro: unitest_current = 1.0f / 1.0f; break;
                case (int)SelectUnit.Unit: unitest_current = 1.0f / 0.001f; break;
            }
            #endregion set Current Unit

            float unitest_voltage = 1.0f;
            #region set Volt Unit
            switch (comboBUnitVout.SelectedIndex)
            {
                case (int)SelectUnit.Milli: unitest_voltage = 1000.0f / 1000.0f; break;
                case (int)SelectUnit.Micro: unitest_voltage = 1000000.0f / 1000.0f; break;
                case (int)SelectUnit.Unit: unitest_voltage = 1000000000.0f / 1000.0f; break;
            }
            #endregion set Volt Unit

            for (int i = 0; i < setting.fieldMask.Length; i++)
            {
                ushort fieldMask = setting.fieldMask[i];
                Curve curve = uiGraph.MainPane.CurveMuster[fieldMask.ToString()];
                if (curve == null)
                    continue;

                // Power bits are tested first, then current, then voltage; a mask that matches
                // none keeps its current UnitValueY.
                if ((fieldMask & setting.fieldPwrMask) != 0)
                {
                    curve.UnitValueY = unitest_power;
                }
                else if ((fieldMask & setting.fieldCurrMask) != 0)
                {
                    curve.UnitValueY = unitest_current;
                }
                else if ((fieldMask & setting.fieldVoltMask) != 0)
                {
                    curve.UnitValueY = unitest_voltage;
                }
            }

            CheckBox[] channelChecks = { checkBLegPowerMin,    		   checkBLegPowerAvg,        checkBLegPowerMax, 

	                                         checkBLegCurrentMin, 	checkBLegCurrentAvg,    checkBLegCurrentMax,       

                                         checkBLegVoltageMin,   checkBLegVoltageAvg,      checkBLegVoltageMax };
            CheckBox[] legChecks = { checkBLegMain, checkBLegUsb, checkBLegAux };
            // Marker masks are skipped, and k counts only data fields. k/9 picks the channel
            // (Main, Usb, Aux) and k%9 the statistic, so k=10 means the Usb channel and Power Avg.
            // The non-marker masks must therefore be ordered channel by channel, nine per channel,
            // with at most 27 in all, or legChecks is indexed past its end.
            for (int i = 0, k = 0; i < setting.fieldMask.Length; i++)
            {
                ushort fieldMask = setting.fieldMask[i];
                if ((fieldMask & g_setting.chanMarker) != 0)
                    continue;

                Curve curve = uiGraph.MainPane.CurveMuster[fieldMask.ToString()];
                if (curve != null)
                {
                    curve.IsVisible = legChecks[k/9].Checked && channelChecks[k % 9].Checked;
                }
                k++;
            }

            ushort markerM = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
            Curve curveM = uiGraph.MainPane.CurveMuster[markerM.ToString()];

            ushort markerN = (ushort)(g_setting.chanMarker | g_setting.fieldMarker1);
            Curve curveN = uiGraph.MainPane.CurveMuster[markerN.ToString()];

        }

        /// <summary>
        /// Draws a bordered status box and a title at the pane centre, then seven text lines
        /// indented 12 pixels and spaced 12 pixels apart.
        /// </summary>
        private void drawSelectedStatus(Graphics g, double timerange)
        {
            Pen penOutLine = new Pen(Color.Black, 1f);
            SolidBrush brushBack = new SolidBrush(Color.PaleGoldenrod);
            g.DrawRectangle(penOutLine, RectStatusBorder);
            g.FillRectangle(brushBack, RectStatus);

            SolidBrush brushText = new SolidBrush(Color.Blue);
            Font font = new Font("Microsoft Sans Serif", 6.5f);
            g.DrawString("SELECTION STATUS", font, brushText, new PointF(fXCenterOfPane, fYCenterOfPane));
            g.DrawString("Time    ............................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " ms", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 1)));
            g.DrawString("samples    .........................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " samples", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 2)));
            g.DrawString("Consumed Power    ..................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " uAh", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 3)));
            g.DrawString("Average Power    ...................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " mW", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 4)));
            g.DrawString("Average Current    .................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " uAh", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 5)));
            g.DrawString("Average Vout     ...................    " + timerange.ToString("F", CultureInfo.InvariantCulture) + " uAh", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 6)));
            g.DrawString("Expected Battery Life with 1000mAh Battery 66hrs", font, brushText,
                new PointF((fXCenterOfPane + 12), (fYCenterOfPane + 12 * 7)));
        }

        private void updateCaptureStatus()
        {
        }

        /// <summary>
        /// Builds the capture mask from the checked channels plus all nine field bits, and sets
        /// count to channels × 9. For example, Main and Aux give count 18. With no channel checked,
        /// count is 0 but the field bits are still set.
        /// </summary>
        private void SetCaptureMask(ref ushort mask, ref uint count)
        {
            mask = 0;
            count = 0;
            uint cntChannel = 0, cntField = 0;

            #region  power data channel
            if (checkBLegMain.Checked)
            {
                mask |= g_setting.chanMain;
                cntChannel++;
            }

            if (checkBLegUsb.Checked)
            {
                mask |= g_setting.chanUSB;
                cntChannel++;
            }

            if (checkBLegAux.Checked)
            {
                mask |= g_setting.chanAux;
                cntChannel++;
            }
            #endregion power data channel

            mask |= g_setting.fieldMinPwr;
            cntField++;
            mask |= g_setting.fieldAvgPwr;
            cntField++;
            mask |= g_setting.fieldMaxPwr;
            cntField++;
            mask |= g_setting.fieldMinCurr;
            cntField++;
            mask |= g_setting.fieldAvgCurr;
            cntField++;
            mask |= g_setting.fieldMaxCurr;
            cntField++;
            mask |= g_setting.fieldMinVolt;
            cntField++;
            mask |= g_setting.fieldAvgVolt;
            cntField++;
            mask |= g_setting.fieldMaxVolt;
            cntField++;

            count = cntChannel * cntField;
        }

        /// <summary>
        /// Asks the user only when the output is disabled, Main is checked and the session is
        /// interactive. "Yes" turns the output on through the Vout button handler, and "No" records
        /// ignoreVoutDiable. The method returns false only for "Cancel", and true in every other
        /// case.
        /// </summary>
        private bool checkForVout()
        {
            if(!g_setting.voutEnable && checkBLegMain.Checked && !automationMode)
            {
                DialogResult result = MessageBox.Show("Main output voltage is disabled.\n\n" + 
                    "Click \"Yes\" to enable the output voltage and run,\n" +
                    "\"No\" to run with it disabled, or\n\"Cancel\" to abort.",
                                    "Warning", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Cancel)
                {
                    return false;
                }
                else if (result == DialogResult.Yes)
                {
                    buttonVoutDisable_Click(buttonVoutDisable, null);
                    return true;
                }
                else if (result == DialogResult.No)
                {
                    g_setting.ignoreVoutDiable = true;
                    return true;
                }
            }
            return true;
        }
    }//end class
}//end namespace
