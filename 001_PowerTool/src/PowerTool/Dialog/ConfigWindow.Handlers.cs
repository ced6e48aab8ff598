using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using usb_api;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        // Slots per range in the certificate list: Main calibrations certify three load points,
        // the other channels one, and every range owns three slots (6 * 3 in OpenDevice).
        private const int CertSlotsPerRange = 3;

        #region Range controls

        /// <summary>
        /// Order of the six ranges in the certificate list: main fine, main coarse, USB fine, USB
        /// coarse, aux fine, aux coarse.
        /// </summary>
        private static int rangeIndex(Channel channel, bool coarse)
        {
            int index = 0;
            switch (channel)
            {
                case Channel.USB:
                    index = 2;
                    break;
                case Channel.Aux:
                    index = 4;
                    break;
            }
            return index + (coarse ? 1 : 0);
        }

        private static string rangeName(Channel channel, bool coarse)
        {
            return channel.ToString() + (coarse ? " Coarse" : " Fine");
        }

        /// <summary>
        /// The controls of one range: the load resistor, scale and zero offset boxes of its group,
        /// and the shunt resistance box beside its Calibrate button in the debug controls.
        /// </summary>
        private void rangeControls(Channel channel, bool coarse, out TextBox loadTbox, out TextBox scaleTbox,
                                   out TextBox zeroOffsetTbox, out TextBox resistorTbox, out GroupBox group)
        {
            switch (channel)
            {
                case Channel.USB:
                    loadTbox = coarse ? USBCoarseLoadTbox : USBfineLoadTbox;
                    scaleTbox = coarse ? USBCoarseScaleTbox : USBFineScaleTbox;
                    zeroOffsetTbox = coarse ? USBCoarseZeroOffsetTbox : USBFineZeroOffsetTbox;
                    resistorTbox = coarse ? USBCoarseOffsetTbox : USBFineOffsetTbox;
                    group = coarse ? USBCoarseGbox : USBFineGbox;
                    break;
                case Channel.Aux:
                    loadTbox = coarse ? AuxCoarseLoadTbox : AuxFineLoadTbox;
                    scaleTbox = coarse ? AuxCoarseScaleTbox : AuxFineScaleTbox;
                    zeroOffsetTbox = coarse ? auxCoarseZeroOffsetTbox : auxFineZeroOffsetTbox;
                    resistorTbox = coarse ? AuxCoarseOffsetTbox : AuxFineOffsetTbox;
                    group = coarse ? AuxCoarseGbox : AuxFineGbox;
                    break;
                default:
                    loadTbox = coarse ? MainCoarseLoadTbox : MainLoadResistorValue;
                    scaleTbox = coarse ? MainCoarseScaleTbox : MainFineScaleTbox;
                    zeroOffsetTbox = coarse ? MainCoarseZeroOffsetTbox : MainFineZeroOffsetTbox;
                    resistorTbox = coarse ? MainCoarseOffsetTbox : MainResOffset;
                    group = coarse ? MainCoarseGbox : MainFineGbox;
                    break;
            }
        }

        /// <summary>
        /// The shunt resistance field of a range. The sample decoders read these fields, so the
        /// resistor auto calibration must move the field itself.
        /// </summary>
        private ref float rangeResistor(Channel channel, bool coarse)
        {
            switch (channel)
            {
                case Channel.USB:
                    if (coarse)
                        return ref _usbResistorCoarse;
                    return ref _usbResistorFine;
                case Channel.Aux:
                    if (coarse)
                        return ref _auxResistorCoarse;
                    return ref _auxResistorFine;
                default:
                    if (coarse)
                        return ref _mainResistorCoarse;
                    return ref _mainResistorFine;
            }
        }

        private void rangeSamples(Channel channel, out ArrayList voltage, out ArrayList current)
        {
            switch (channel)
            {
                case Channel.USB:
                    voltage = _USBVoltage;
                    current = _USBCurrent;
                    break;
                case Channel.Aux:
                    voltage = _AuxVoltage;
                    current = _AuxCurrent;
                    break;
                default:
                    voltage = _mainVoltage;
                    current = _mainCurrent;
                    break;
            }
        }

        /// <summary>
        /// Selects the channel and range on the monitor and in the decoders.
        /// </summary>
        private void selectRange(Channel channel, bool coarse)
        {
            _voltChannel = channel;
            _CurrentSampleMode = coarse ? SampleMode.Coarse : SampleMode.Fine;
            g_device.SetVoltageChannel(channel);
            g_device.SetSampleDataMeasurement(_CurrentSampleMode);
        }

        #endregion

        #region Values typed in the boxes

        /// <summary>
        /// A scale is a positive whole number that fits the device's signed 32-bit setter.
        /// </summary>
        private static bool readScale(TextBox tbox, out int scale)
        {
            if (!int.TryParse(tbox.Text, out scale) || scale <= 0)
            {
                MessageBox.Show("Invalid scale value: " + tbox.Text);
                return false;
            }
            return true;
        }

        private static bool readZeroOffset(TextBox tbox, out short zeroOffset)
        {
            if (!short.TryParse(tbox.Text, out zeroOffset))
            {
                MessageBox.Show("Invalid zero offset value: " + tbox.Text);
                return false;
            }
            return true;
        }

        private static bool readPositive(TextBox tbox, string what, out float value)
        {
            if (!float.TryParse(tbox.Text, out value) || !(value > 0))
            {
                MessageBox.Show("Invalid " + what + ": " + tbox.Text);
                return false;
            }
            return true;
        }

        #endregion

        #region Writing to the monitor

        /// <summary>
        /// Writes the scale and zero offset shown for one range to the monitor. Each setter reads
        /// the value back and reports whether it agrees. Monitors without the newer protocol have
        /// no scale or offset setters; their scales are kept in the global settings, where the
        /// sample engine reads them.
        /// </summary>
        private bool writeRangeCalibration(Channel channel, bool coarse)
        {
            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);

            int scale;
            short zeroOffset;
            if (!readScale(scaleTbox, out scale) || !readZeroOffset(zeroOffsetTbox, out zeroOffset))
            {
                return false;
            }

            bool written = true;
            if (g_device.checkFirmwareRevision)
            {
                switch (rangeIndex(channel, coarse))
                {
                    case 0:
                        written = g_device.setMainFineScale(scale) & g_device.SetMainFineZeroOffset(zeroOffset);
                        break;
                    case 1:
                        written = g_device.setMainCoarseScale(scale) & g_device.SetMainCoarseZeroOffset(zeroOffset);
                        break;
                    case 2:
                        written = g_device.setUsbFineScale(scale) & g_device.SetUSBFineZeroOffset(zeroOffset);
                        break;
                    case 3:
                        written = g_device.setUsbCoarseScale(scale) & g_device.SetUSBCoarseZeroOffset(zeroOffset);
                        break;
                    case 4:
                        written = g_device.setAuxFineScale(scale) & g_device.setAuxFineZeroOffset(zeroOffset);
                        break;
                    case 5:
                        written = g_device.setAuxCoarseScale(scale) & g_device.setAuxCoarseZeroOffset(zeroOffset);
                        break;
                }
            }
            else
            {
                switch (rangeIndex(channel, coarse))
                {
                    case 0:
                        g_setting.mainFineScale = (uint)scale;
                        break;
                    case 1:
                        g_setting.mainCoarseScale = (uint)scale;
                        break;
                    case 2:
                        g_setting.usbFineScale = (uint)scale;
                        break;
                    case 3:
                        g_setting.usbCoarseScale = (uint)scale;
                        break;
                    case 4:
                        g_setting.auxFineScale = (uint)scale;
                        break;
                    case 5:
                        g_setting.auxCoarseScale = (uint)scale;
                        break;
                }
            }

            if (!written)
            {
                MessageBox.Show("Unable to write the " + rangeName(channel, coarse) + " calibration to the device.");
                return false;
            }
            updateScales();
            return true;
        }

        /// <summary>
        /// The shunt resistance box holds ohms; the monitor stores the difference from the nominal
        /// shunt (0.05 ohm, 0.1 ohm for aux) in steps of 0.0001 ohm as a signed byte.
        /// </summary>
        private void applyResistorOffset(Channel channel, bool coarse)
        {
            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);

            float resistance;
            if (!readPositive(resistorTbox, "resistor value", out resistance))
            {
                return;
            }
            float nominal = channel == Channel.Aux ? 0.1f : 0.05f;
            double steps = Math.Round((resistance - nominal) / 0.0001);
            if (steps < sbyte.MinValue || steps > sbyte.MaxValue)
            {
                MessageBox.Show("Invalid resistor value: " + resistorTbox.Text);
                return;
            }
            sbyte offset = (sbyte)steps;

            bool written = false;
            switch (rangeIndex(channel, coarse))
            {
                case 0:
                    written = g_device.SetMainResistorOffsetFine(offset);
                    break;
                case 1:
                    written = g_device.SetMainResistorOffsetCoarse(offset);
                    break;
                case 2:
                    written = g_device.SetUsbResistorOffsetFine(offset);
                    break;
                case 3:
                    written = g_device.SetUsbResistorOffsetCoarse(offset);
                    break;
                case 4:
                    written = g_device.SetAuxResistorOffsetFine(offset);
                    break;
                case 5:
                    written = g_device.SetAuxResistorOffsetCoarse(offset);
                    break;
            }
            if (!written)
            {
                MessageBox.Show("Unable to write the " + rangeName(channel, coarse) + " resistor offset to the device.");
                return;
            }
            rangeResistor(channel, coarse) = nominal + offset * 0.0001f;
            resistorTbox.Text = rangeResistor(channel, coarse).ToString();
        }

        #endregion

        #region Calibration runs

        /// <summary>
        /// Factory users must have set a serial number and calibrated the voltage before a current
        /// calibration; both flags are always set for other users.
        /// </summary>
        private bool readyToCalibrate()
        {
            if (!_serialNumberEntered)
            {
                MessageBox.Show("Please set the serial number first!");
                return false;
            }
            if (!_voltageCalibrated)
            {
                MessageBox.Show("Please calibrate the voltage first!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs AutoCal for one range: it measures at the test voltages, moves the scale and zero
        /// offset until the readings match the load, and certifies the result. The new values are
        /// shown in the range's boxes and used by this window's readings; Manual or Save Settings
        /// writes them to the monitor.
        /// </summary>
        private void autoCalibrateRange(Channel channel, bool coarse)
        {
            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);

            float value;
            if (!readyToCalibrate() || !readPositive(loadTbox, "load resistor value", out value) ||
                !readPositive(DebugSetVoltageText, "voltage", out value))
            {
                return;
            }

            ArrayList voltage, current;
            rangeSamples(channel, out voltage, out current);
            ArrayList zeroCal = coarse ? _mainZeroCalCoarse : _mainZeroCalFine;
            ArrayList refCal = coarse ? _mainRefCalCoarse : _mainRefCalFine;
            if (channel == Channel.USB)
            {
                zeroCal = coarse ? _usbZeroCalCoarse : _usbZeroCalFine;
                refCal = coarse ? _usbRefCalCoarse : _usbRefCalFine;
            }
            else if (channel == Channel.Aux)
            {
                zeroCal = coarse ? _auxZeroCalCoarse : _auxZeroCalFine;
                refCal = coarse ? _auxRefCalCoarse : _auxRefCalFine;
            }

            if (g_setting.isFactory && g_setting._certList == null)
            {
                g_setting._certList = new certificate[6 * CertSlotsPerRange];
            }
            _certIndex = rangeIndex(channel, coarse) * CertSlotsPerRange;
            _running = true;
            enableControls();
            try
            {
                selectRange(channel, coarse);
                AutoCal(loadTbox, resistorTbox, ref rangeResistor(channel, coarse), ref voltage, ref current,
                        resistorLoopGain(channel, coarse), group, zeroCal, refCal, scaleTbox);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                _AutoCal = false;
                _running = false;
                enableControls();
            }
        }

        /// <summary>
        /// Gain of the resistor loop in autoCal. Its error is (expected - measured current) times
        /// volts / 1000, and the measured current moves with the shunt as I / R, so a full step is
        /// shunt * load / volts^2 ohms per unit of error. A high-voltage monitor's main and USB
        /// currents are decoded without the shunt, so there only the expected current, volts /
        /// (load + shunt), moves, and a full step is -(load + shunt)^2 / volts^2.
        /// </summary>
        private float resistorLoopGain(Channel channel, bool coarse)
        {
            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);
            float load, volts;
            float.TryParse(loadTbox.Text, out load);
            float.TryParse(DebugSetVoltageText.Text, out volts);
            float shunt = rangeResistor(channel, coarse);
            if (g_device.checkHardwareModel && channel != Channel.Aux)
                return volts > 0 ? -(load + shunt) * (load + shunt) / (volts * volts) : 0f;
            return volts > 0 ? shunt * load / (volts * volts) : 0f;
        }

        /// <summary>
        /// Runs the shunt resistor calibration of one range on the auto calibration worker, which
        /// reports progress into the progress bar of the debug controls.
        /// </summary>
        private void calibrateResistor(Channel channel, bool coarse)
        {
            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);

            float value;
            if (AutoCalWorker.IsBusy || !readyToCalibrate() ||
                !readPositive(loadTbox, "load resistor value", out value) ||
                !readPositive(DebugSetVoltageText, "voltage", out value))
            {
                return;
            }
            group.BackColor = System.Drawing.Color.Empty;
            _voltChannel = channel;
            _CurrentSampleMode = coarse ? SampleMode.Coarse : SampleMode.Fine;
            _running = true;
            enableControls();
            PMFlashProgressBar.Value = 0;
            AutoCalWorker.RunWorkerAsync(new object[] { channel, coarse, SynchronizationContext.Current });
        }

        /// <summary>
        /// CommonInit attaches this handler a second time, so the worker calls it twice per run;
        /// the second call finds the result of the first and returns. The window's context is set
        /// on this thread, so the sample collector that autoCal starts completes on the window's
        /// thread.
        /// </summary>
        private void AutoCalWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Result != null)
            {
                return;
            }
            object[] range = (object[])e.Argument;
            Channel channel = (Channel)range[0];
            bool coarse = (bool)range[1];
            AsyncOperationManager.SynchronizationContext = (SynchronizationContext)range[2];

            TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
            GroupBox group;
            rangeControls(channel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);
            ArrayList voltage, current;
            rangeSamples(channel, out voltage, out current);

            g_device.SetSampleDataMeasurement(_CurrentSampleMode);
            e.Result = autoCal(loadTbox, resistorTbox, ref rangeResistor(channel, coarse), ref voltage, ref current,
                               resistorLoopGain(channel, coarse), group);
        }

        private void AutoCalWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            PMFlashProgressBar.Value = Math.Max(PMFlashProgressBar.Minimum,
                Math.Min(PMFlashProgressBar.Maximum, e.ProgressPercentage));
        }

        private void AutoCalWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            _running = false;
            enableControls();
        }

        #endregion

        #region Per-range buttons

        private void MainFineScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.Main, false);
        }

        private void MainCoarseScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.Main, true);
        }

        private void USBFineScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.USB, false);
        }

        private void USBCoarseScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.USB, true);
        }

        private void AuxFineScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.Aux, false);
        }

        private void AuxCoarseScalingButton_Click(object sender, EventArgs e)
        {
            autoCalibrateRange(Channel.Aux, true);
        }

        private void MainFineManualButton_Click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.Main, false);
        }

        private void MainCoarseManual_Click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.Main, true);
        }

        private void USBFineManualButton_click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.USB, false);
        }

        private void USBCoarseManualButton_Click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.USB, true);
        }

        private void AuxFineManual_Click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.Aux, false);
        }

        private void AuxCoarseManualButton_Click(object sender, EventArgs e)
        {
            writeRangeCalibration(Channel.Aux, true);
        }

        private void mainFineApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.Main, false);
        }

        private void MainCoarseApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.Main, true);
        }

        private void USBFineApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.USB, false);
        }

        private void USBCoarseApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.USB, true);
        }

        private void AuxFineApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.Aux, false);
        }

        private void AuxCoarseApplyButton_Click(object sender, EventArgs e)
        {
            applyResistorOffset(Channel.Aux, true);
        }

        private void FineResistorAutoCal_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.Main, false);
        }

        private void CoarseMainAutocalButton_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.Main, true);
        }

        private void USBFineAutocalButton_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.USB, false);
        }

        private void USBCoarseAutocalButton_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.USB, true);
        }

        private void AuxFineAutocalButton_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.Aux, false);
        }

        private void AuxCoarseAutocalButton_Click(object sender, EventArgs e)
        {
            calibrateResistor(Channel.Aux, true);
        }

        #endregion

        #region Save, voltage and diagnostics

        /// <summary>
        /// Writes the scales and zero offsets of all six ranges to the monitor. In the factory
        /// setting a finished certificate is then printed to its file, which clears _CertComplete,
        /// and further copies can be printed. enableControls puts the button text back.
        /// </summary>
        private void SaveSettingsButton_Click(object sender, EventArgs e)
        {
            foreach (Channel channel in new[] { Channel.Main, Channel.USB, Channel.Aux })
            {
                if (!writeRangeCalibration(channel, false) || !writeRangeCalibration(channel, true))
                {
                    return;
                }
            }
            if (g_setting.isFactory && _CertComplete)
            {
                printCertificate();
                btnSaveCertCopy.Visible = true;
            }
            SaveSettingsButton.Text = "Settings Saved";
        }

        /// <summary>
        /// Volts go to the monitor in 20-bit fixed point, as in Calibrate.
        /// </summary>
        private bool setVoltage(float volts)
        {
            int value = (int)(volts * 1048576);
            bool set = g_device.SetHvVout(value);
            if (set && g_device._HVPMProtcol)
            {
                set = g_device._statusPacket.HVmainVoltageSetting == value;
            }
            enableControls();
            if (!set)
            {
                MessageBox.Show("Unable to set the voltage.");
            }
            return set;
        }

        private void buttonDebugSetVoltage_Click(object sender, EventArgs e)
        {
            float volts;
            if (!float.TryParse(DebugSetVoltageText.Text, out volts) || volts < 0)
            {
                MessageBox.Show("Invalid Vout setting for this device.");
                return;
            }
            if (setVoltage(volts))
            {
                _setVoltage = volts;
            }
        }

        private void DebugPowerOff_Click(object sender, EventArgs e)
        {
            setVoltage(0);
        }

        /// <summary>
        /// The voltage calibration dialog sets the DAC calibration words; they are read back and
        /// shown, and the factory check of CommonInit is repeated on them.
        /// </summary>
        private void buttonDebugCalibrate_Click(object sender, EventArgs e)
        {
            popupCalibrateVoltage calibrateVoltage = new popupCalibrateVoltage(g_device);
            calibrateVoltage.ShowDialog();
            g_device.UpdateStatus(pmapi.PacketType.oldStatus);
            DacCalLowTbox.Text = g_device._statusPacket.dacCalLow.ToString("X");
            DacCalHighTbox.Text = g_device._statusPacket.dacCalHigh.ToString("X");
            tBoxDacLow.Text = DacCalLowTbox.Text;
            tBoxDacHigh.Text = DacCalHighTbox.Text;
            _voltageCalibrated = !(g_device._statusPacket.dacCalLow == 65535U || g_device._statusPacket.dacCalHigh == 65535U);
            enableControls();
        }

        /// <summary>
        /// 0 and 65535 mean no serial number. The number is written and read back like the other
        /// settings of the monitor.
        /// </summary>
        private void SetSerialButton_Click(object sender, EventArgs e)
        {
            ushort serial;
            if (!ushort.TryParse(SerialNumberTbox.Text, out serial) || serial == 0 || serial == 0xFFFF)
            {
                MessageBox.Show("Invalid serial number: " + SerialNumberTbox.Text);
                return;
            }
            pmapi.PM_SendUSBPacket(g_device, pmapi.Operation.SetSerialNumber, serial, 2, false);
            g_device._statusPacket.serialNumber = BitConverter.ToUInt16(
                pmapi.PM_SendUSBPacket(g_device, pmapi.Operation.SetSerialNumber, 0, 2, true), 0);
            _serialNumberEntered = g_device._statusPacket.serialNumber == serial;
            if (!_serialNumberEntered)
            {
                MessageBox.Show("Unable to write the serial number to the device.");
            }
            enableControls();
        }

        private void resetToBootloaderMode_Click(object sender, EventArgs e)
        {
            if (g_device._HVPMProtcol)
            {
                pmapi.PM_USBResetToBootloader(g_device);
            }
            else
            {
                pmapi.SendResetToBootloader(g_device._handle);
            }
            g_device.CloseDevice();
            getDevices();
        }

        /// <summary>
        /// Finds the bootloader the way the flash window does and sends it the reset that starts
        /// the application again; the device list is then refreshed.
        /// </summary>
        private void exitBootloaderButton_Click(object sender, EventArgs e)
        {
            Bootloader_Interface bootloader = new Bootloader_Interface();
            if (bootloader.GetDeviceCount(bootloader.vid_pid_oldboot) > 0)
                bootloader.vid_pid_boot = bootloader.vid_pid_oldboot;
            if (bootloader.GetDeviceCount(bootloader.vid_pid_newboot) > 0)
                bootloader.vid_pid_boot = bootloader.vid_pid_newboot;
            bootloader.exitBootloader();
            bootloader.ClosePipes();
            Thread.Sleep(1000);
            getDevices();
        }

        private void FlashLoadButton_Click(object sender, EventArgs e)
        {
            usb_interface _interface = new usb_interface();
            PMFlashWindow flashme = new PMFlashWindow(_interface.vid_pid_newboot);
            flashme.ShowDialog();
            getDevices();
        }

        private void label33_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The window stays open while a calibration runs; closing releases the sampling events.
        /// </summary>
        private void ConfigWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_running || AutoCalWorker.IsBusy)
            {
                e.Cancel = true;
                return;
            }
            runSaveThread = false;
            for (int i = 0; i < readEventHandle.Length; i++)
            {
                if (readEventHandle[i] != IntPtr.Zero)
                {
                    Win32.CloseHandle(readEventHandle[i]);
                    readEventHandle[i] = IntPtr.Zero;
                }
            }
        }

        #endregion

        #region Sample decoding

        /// <summary>
        /// Current from an ADC reading: scale per (reference - zero) counts times the counts above
        /// zero. Fine readings are divided by 1000. Equal reference and zero give 0.
        /// </summary>
        private float processCurrent(bool coarse, float scale, int Raw, int calRef, float calZero)
        {
            float A_per_Adc = (calRef == calZero) ? 0 : (scale / (calRef - calZero));
            float Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }

        /// <summary>
        /// The aux form: the shunt ratio B11Scale / resistor multiplies the scale, and the span is
        /// taken from the fixed _auxWorkaroundCalRef instead of calRef, as in the sample engine.
        /// </summary>
        private float processCurrent(bool coarse, float scale, float B11Scale, float resistor, short Raw, int calRef, float calZero)
        {
            float A_per_Adc = (B11Scale / resistor) * (scale / (_auxWorkaroundCalRef - calZero));
            float Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }

        /// <summary>
        /// Inverse of processCurrent: the ADC reading that gives this current. Without a span
        /// (reference equal to zero, or no scale) the zero point is returned.
        /// </summary>
        private int deProcessCurrent(bool coarse, float scale, float current, int calRef, float calZero)
        {
            float A_per_Adc = (calRef == calZero) ? 0 : (scale / (calRef - calZero));
            if (A_per_Adc == 0)
                return (int)Math.Round(calZero);
            if (!coarse)
                current *= 1000;
            return (int)Math.Round(current / A_per_Adc + calZero);
        }

        /// <summary>
        /// Decodes one bulk packet of a low-voltage monitor, laid out as in
        /// SampleEngine.processLVUSBPacket: dropped count, flags (bit 4 LDO error), observation
        /// count, then 18-byte observations of signed current words (main coarse, main fine, USB
        /// coarse, USB fine, aux fine, aux coarse), main and USB voltage words, a status byte whose
        /// bits 4-5 say measurement, zero or reference calibration, and a gain byte. The selected
        /// channel and range are recorded as processUSBPacket does for high-voltage monitors, with
        /// the shunt ratio 0.05 / resistor of the low-voltage sample engine.
        /// </summary>
        private void processLVUSBPacket(byte[] packet, float setVoltage)
        {
            byte LDOCheckMask = 16;
            int offset = 0;
            ushort sampleData = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            if ((packet[offset++] & LDOCheckMask) > 0)
                MeasurementsLbox.Items.Add("LDO Error packet");

            byte observations = packet[offset++];
            bool coarse = _CurrentSampleMode == SampleMode.Coarse;
            float vScale = 62.5f / 1000000;
            SampleEngine.LVUSBMeasurement m;
            for (int i = 0; i < observations; i++, _ignore++)
            {
                m.mainCoarse = BitConverter.ToInt16(packet, offset);
                offset += 2;
                m.MainFine = BitConverter.ToInt16(packet, offset);
                offset += 2;
                m.usbCoarse = BitConverter.ToInt16(packet, offset);
                offset += 2;
                m.usbFine = BitConverter.ToInt16(packet, offset);
                offset += 2;
                m.auxFine = BitConverter.ToInt16(packet, offset);
                offset += 2;
                m.auxCoarse = BitConverter.ToInt16(packet, offset);
                offset += 2;
                ushort mainVoltage = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                ushort usbVoltageWord = BitConverter.ToUInt16(packet, offset);
                offset += 2;
                byte status = (byte)(0x30 & packet[offset]);
                offset += 2;

                // The first observations after a reset are skipped, as for high-voltage monitors.
                if (_ignore <= 120)
                    continue;
                switch (status)
                {
                    case 0x10:
                        _calMeasured = true;
                        shortMainZeroCalCoarse = m.mainCoarse;
                        shortMainZeroCalFine = m.MainFine;
                        shortUsbZeroCalCoarse = m.usbCoarse;
                        shortUsbZeroCalFine = m.usbFine;
                        AuxZeroCalCoarse = m.auxCoarse;
                        AuxZeroCalFine = m.auxFine;
                        continue;
                    case 0x30:
                        _calMeasured = true;
                        shortMainRefCalCoarse = m.mainCoarse;
                        shortMainRefCalFine = m.MainFine;
                        shortUsbRefCalCoarse = m.usbCoarse;
                        shortUsbRefCalFine = m.usbFine;
                        AuxRefCalCoarse = m.auxCoarse;
                        AuxRefCalFine = m.auxFine;
                        continue;
                    case 0x20:
                        MeasurementsLbox.Items.Add("Invalid packet");
                        continue;
                }
                // The sample right after a calibration is dropped, and measurements wait for
                // enough reference calibrations.
                if (_calMeasured)
                {
                    _calMeasured = false;
                    continue;
                }
                if (_shortmainRefCalCoarse.Count <= 5)
                    continue;

                float volts = mainVoltage * vScale * 2;
                float usbVolts = usbVoltageWord * vScale * 2;
                float current = 0;
                short adc = 0;
                switch (_voltChannel)
                {
                    case Channel.Main:
                        adc = coarse ? m.mainCoarse : m.MainFine;
                        _mainRaw.Add(adc);
                        int mainRef = coarse ? shortMainRefCalCoarse : shortMainRefCalFine;
                        float mainZero = (coarse ? shortMainZeroCalCoarse : shortMainZeroCalFine) +
                                         (coarse ? _mainCoarseZeroOffset : _mainFineZeroOffset);
                        if (manualVrefOnBtn.Checked)
                        {
                            mainRef = (int)(coarse ? _mainCoarseOverrideRefCal : _mainFineOverrideRefCal);
                            mainZero = coarse ? _mainCoarseOverrideCalZero : _mainFineOverrideCalZero;
                        }
                        current = processCurrent(coarse, 0.05f / rangeResistor(Channel.Main, coarse) *
                                                 (coarse ? _mainCoarseScale : _mainFineScale), adc, mainRef, mainZero);
                        _mainCurrent.Add(current);
                        _MainADC.Add(adc);
                        MainZeroCalTbox.Text = mainZero.ToString();
                        MainRefCalTbox.Text = mainRef.ToString();
                        break;
                    case Channel.USB:
                        adc = coarse ? m.usbCoarse : m.usbFine;
                        int usbRef = coarse ? shortUsbRefCalCoarse : shortUsbRefCalFine;
                        float usbZero = (coarse ? shortUsbZeroCalCoarse : shortUsbZeroCalFine) +
                                        (coarse ? _usbCoarseZeroOffset : _usbFineZeroOffset);
                        if (manualVrefOnBtn.Checked)
                        {
                            usbRef = (int)(coarse ? _USBCoarseOverrideRefCal : _USBFineOverrideRefCal);
                            usbZero = coarse ? _USBCoarseOverrideCalZero : _USBFineOverrideCalZero;
                        }
                        current = processCurrent(coarse, 0.05f / rangeResistor(Channel.USB, coarse) *
                                                 (coarse ? _usbCoarseScale : _usbFineScale), adc, usbRef, usbZero);
                        _USBCurrent.Add(current);
                        _usbADC.Add(adc);
                        CUSBLbox.Items.Add(current.ToString() + "mA");
                        VUSBLbox.Items.Add(usbVolts.ToString() + "V");
                        USBZeroCalTbox.Text = usbZero.ToString();
                        USBRefCalTbox.Text = usbRef.ToString();
                        volts = usbVolts;
                        break;
                    case Channel.Aux:
                        adc = coarse ? m.auxCoarse : m.auxFine;
                        _AuxADC.Add(adc);
                        float auxZero = (coarse ? AuxZeroCalCoarse : AuxZeroCalFine) +
                                        (coarse ? _auxCoarseZeroOffset : _auxFineZeroOffset);
                        current = processCurrent(coarse, coarse ? _auxCoarseScale : _auxFineScale, 0.1f,
                                                 rangeResistor(Channel.Aux, coarse), adc,
                                                 coarse ? AuxRefCalCoarse : AuxRefCalFine, auxZero);
                        _AuxCurrent.Add(current);
                        _AuxVoltage.Add(volts);
                        AuxADCLbox.Items.Add(adc);
                        AuxZeroCalTbox.Text = auxZero.ToString();
                        AuxRefCalTbox.Text = (coarse ? AuxRefCalCoarse : AuxRefCalFine).ToString();
                        break;
                }
                // The calibration readers take the selected channel's voltage from _mainVoltage,
                // USB's from _USBVoltage.
                _mainVoltage.Add(_voltChannel == Channel.USB ? mainVoltage * vScale * 2 : volts);
                _USBVoltage.Add(usbVolts);
                MeasurementsLbox.Items.Add("V: " + volts.ToString() + "     I: " + current.ToString() +
                                           "   ADC:" + adc.ToString() + "   D:" + sampleData.ToString());

                if (CharacterizeCB.Checked || collectRawCB.Checked)
                {
                    float load;
                    TextBox loadTbox, scaleTbox, zeroOffsetTbox, resistorTbox;
                    GroupBox group;
                    rangeControls(_voltChannel, coarse, out loadTbox, out scaleTbox, out zeroOffsetTbox, out resistorTbox, out group);
                    float.TryParse(loadTbox.Text, out load);
                    float expected = volts / load * 1000;
                    float error = (current - expected) / expected * 100;
                    _outRawStrings.Add(setVoltage.ToString() + "," + volts.ToString() + "," + current.ToString() + "," +
                                       expected.ToString() + "," + error.ToString() + "," + adc.ToString());
                }
            }
        }

        #endregion
    }
}
