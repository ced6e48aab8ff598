/*
 * Starts, runs and stops a capture from a power monitor device, and turns its status packets into
 * the readings shown on this form. beginSampling drives the start: it checks Vout and disk space,
 * then prepares the device, the field masks and time scale, the save thread and the graph.
 * startDrawGraph launches ReadDataProc on its own thread and starts the device capturing; only
 * after that is the temporary data file created. Most shared state lives in g_setting and
 * g_device. stopDrawGraph ends the read loop, flushes the last graph data, writes the final count
 * and remaining packets under a lock on the data file, and rebuilds the triggers. RefreshUI
 * converts the running sums, instant values and calibration status into labels.
 */
namespace PowerTool
{
    using PowerBox.UIGraph;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics.Eventing.Reader;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Printing;
    using System.Globalization;
    using System.IO;
    using System.IO.Ports;
    using System.Management;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Forms.DataVisualization.Charting;

    public partial class FormPowerTool : Form
    {
        /// <summary>
        /// Resets the buffer cursors and graph point count for a new run, then builds the three
        /// field masks from the legend check boxes and sets the time length of one sample in the
        /// selected unit. initSaveThreadforRunning sizes its arrays from the fieldCount this method
        /// sets, so this method must run first.
        /// </summary>
        private void initUIforRunning()
        {
            g_setting.lCurBufferPos = 0L;
            g_setting.curvePointCount = 0.0;
            g_setting.prePos = 0L;
            g_setting.newCurBuffer = null;
            g_setting.newPreBuffer = null;
            g_setting.newNxtBuffer = null;
            g_setting.newPreBuffer = new newDataFileBuffer();
            // SetCheckAll runs before any check box is read, so the masks below are built from the
            // states it leaves.
            this.SetCheckAll();
            // Each quantity's mask starts at None and gets its own Avg, Min and Max bits from its
            // own check boxes. For example, with power Avg and Max checked and only the Main
            // channel checked, powerField ends up as Avg | Max | Main.
            g_setting.powerField = SelectField.None;
            if (this.checkBLegPowerAvg.Checked)
            {
                g_setting.powerField |= SelectField.Avg;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Avg;
            }
            if (this.checkBLegPowerMin.Checked)
            {
                g_setting.powerField |= SelectField.Min;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Min;
            }
            if (this.checkBLegPowerMax.Checked)
            {
                g_setting.powerField |= SelectField.Max;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Max;
            }
            g_setting.currentField = SelectField.None;
            if (this.checkBLegCurrentAvg.Checked)
            {
                g_setting.currentField |= SelectField.Avg;
            }
            else
            {
                g_setting.currentField &= ~SelectField.Avg;
            }
            if (this.checkBLegCurrentMin.Checked)
            {
                g_setting.currentField |= SelectField.Min;
            }
            else
            {
                g_setting.currentField &= ~SelectField.Min;
            }
            if (this.checkBLegCurrentMax.Checked)
            {
                g_setting.currentField |= SelectField.Max;
            }
            else
            {
                g_setting.currentField &= ~SelectField.Max;
            }
            g_setting.voltageField = SelectField.None;
            if (this.checkBLegVoltageAvg.Checked)
            {
                g_setting.voltageField |= SelectField.Avg;
            }
            else
            {
                g_setting.voltageField &= ~SelectField.Avg;
            }
            if (this.checkBLegVoltageMin.Checked)
            {
                g_setting.voltageField |= SelectField.Min;
            }
            else
            {
                g_setting.voltageField &= ~SelectField.Min;
            }
            if (this.checkBLegVoltageMax.Checked)
            {
                g_setting.voltageField |= SelectField.Max;
            }
            else
            {
                g_setting.voltageField &= ~SelectField.Max;
            }
            // The channel boxes are shared: each one sets or clears the same channel bit in all
            // three masks at once.
            if (this.checkBLegMain.Checked)
            {
                g_setting.powerField |= SelectField.Main;
                g_setting.currentField |= SelectField.Main;
                g_setting.voltageField |= SelectField.Main;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Main;
                g_setting.currentField &= ~SelectField.Main;
                g_setting.voltageField &= ~SelectField.Main;
            }
            if (this.checkBLegUsb.Checked)
            {
                g_setting.powerField |= SelectField.Usb;
                g_setting.currentField |= SelectField.Usb;
                g_setting.voltageField |= SelectField.Usb;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Usb;
                g_setting.currentField &= ~SelectField.Usb;
                g_setting.voltageField &= ~SelectField.Usb;
            }
            if (this.checkBLegAux.Checked)
            {
                g_setting.powerField |= SelectField.Aux;
                g_setting.currentField |= SelectField.Aux;
                g_setting.voltageField |= SelectField.Aux;
            }
            else
            {
                g_setting.powerField &= ~SelectField.Aux;
                g_setting.currentField &= ~SelectField.Aux;
                g_setting.voltageField &= ~SelectField.Aux;
            }
            // Runs only after all three masks are final, and fills captureDataMask and fieldCount
            // through their references.
            this.SetCaptureMask(ref g_setting.captureDataMask, ref g_setting.fieldCount);
            this.captureDate = DateTime.MinValue;
            g_setting.runState = RunState.RunningCapturing;
            // One sample's length in microseconds, taken from the hardware rate held in g_setting
            // at this point, and then scaled to the display unit. At 5000 samples per second this
            // is 200 µs, which becomes 0.2 for "ms", 0.0002 for "s" and 0.0002 / 60 for "min".
            g_setting.RangeOfMinTime = 1000000f / g_setting.hwSampleRate;
            // When no unit is selected, minutes are used. An unrecognized unit string leaves the
            // value in microseconds.
            switch (((this.comboBUnitTime.SelectedItem == null) ? "min" : this.comboBUnitTime.SelectedItem.ToString()).ToLower())
            {
                case "us":
                    g_setting.RangeOfMinTime /=  1f;
                    break;

                case "ms":
                    g_setting.RangeOfMinTime /=  1000f;
                    break;

                case "s":
                    g_setting.RangeOfMinTime /=  1000000f;
                    break;

                case "min":
                    g_setting.RangeOfMinTime = (g_setting.RangeOfMinTime / 1000000f) / 60f;
                    break;

                case "hr":
                    g_setting.RangeOfMinTime = (g_setting.RangeOfMinTime / 1000000f) / 3600f;
                    break;
            }
            // In automation mode the voltage channel is not sent to the device at all.
            if (!automationMode)
            {
                // The USB choice is honoured only when checkFirmwareRevision is set. Otherwise
                // anything other than Main selects Aux.
                if (g_device.checkFirmwareRevision)
                {
                    if (this.radioVoltageMain.Checked)
                    {
                        g_device.SetVoltageChannel(Channel.Main);
                    }
                    else if (this.radioVoltageUSB.Checked)
                    {
                        g_device.SetVoltageChannel(Channel.USB);
                    }
                    else if (this.radioVoltageAux.Checked)
                    {
                        g_device.SetVoltageChannel(Channel.Aux);
                    }
                }
                else if (this.radioVoltageMain.Checked)
                {
                    g_device.SetVoltageChannel(Channel.Main);
                }
                else
                {
                    g_device.SetVoltageChannel(Channel.Aux);
                }
            }
            // Copies the device's sample rate and serial number into the settings, and shows the
            // serial number in the tool strip.
            g_setting.hwSampleRate = g_device._hwSampleRate;
            g_setting.serialNumber = g_device.SerialNumber;
            this.toolStripDropDownButtonSN.Text = "S#: " + g_setting.serialNumber;
        }
        /// <summary>
        /// Disables Run, clears the device's stop and drop counters, and brings the USB passthrough
        /// mode in line with the form. It then picks the packet timeout and, unless a manual start
        /// trigger is still inactive, closes a temporary data file left from an earlier run.
        /// </summary>
        private void initDeviceForRunning()
        {
            this.buttonRun.Enabled = false;
            g_device._allowPolling = false;
            g_device._stopping = false;
            g_device._droppedObs = 0;
            g_device._blockedPackets = 0L;
            g_setting.calStatus = CalibrationStatus.OK;
            // The passthrough mode is sent to the device only when the status packet reports a
            // different value.
            if (g_device._statusPacket.usbPassthroughMode != this.GetUsbMode())
            {
                g_device.SetUsbPassthroughMode(this.GetUsbMode());
            }
            // The timeout is chosen from g_setting.usbPassthroughMode, not from GetUsbMode. The
            // two triggered modes get TRIGGER_TIMEOUT and every other mode gets DEFAULT_TIMEOUT.
            switch (g_setting.usbPassthroughMode)
            {
                case UsbPassthroughMode.Triggered2to0:
                case UsbPassthroughMode.Triggered3to0:
                    g_device._packetTimeout = g_device.TRIGGER_TIMEOUT;
                    break;

                default:
                    g_device._packetTimeout = g_device.DEFAULT_TIMEOUT;
                    break;
            }
            // A manual start trigger that has not fired returns here, so the temp file is not
            // closed. handleDatafileFromRunning closes any open file afterwards regardless.
            if ((g_setting.trggStart is TrggManual) && !g_setting.trggStart.CurState)
            {
                return;
            }
            if (g_setting.saveState == SaveState.TempSaved && g_setting.dataFile != null)
            {
                g_setting.dataFile.CloseFile();
                g_setting.dataFile = null;
            }
        }
        /// <summary>
        /// Adds up the samples the stop conditions could need and warns if the temporary file's
        /// drive might not hold them. Conditions that are zero or negative add nothing, so with no
        /// stop limit the total requested is 0. It returns false when the user declines to go on.
        /// </summary>
        private bool checkDiskSpaceForRunning()
        {
            long requiredSamples = 0L;
            if (g_setting.triggerSettingStruct.stop.timeNum > 0L)
            {
                // A time limit is converted to samples at the hardware rate. For example, 10 s
                // at 5000 per second is 50000 samples, and 10 ms is 50.
                requiredSamples += g_setting.triggerSettingStruct.stop.timeNum * g_setting.hwSampleRate
                    / ((g_setting.triggerSettingStruct.stop.timeScale == TimeScale.B) ? 1000 : 1);
            }
            // Sample and after counts are already in samples, so they are added as they stand, on
            // top of any time limit.
            if (g_setting.triggerSettingStruct.stop.samplesNum > 0L)
            {
                requiredSamples += g_setting.triggerSettingStruct.stop.samplesNum;
            }
            if (g_setting.triggerSettingStruct.stop.afterNum > 0)
            {
                requiredSamples += g_setting.triggerSettingStruct.stop.afterNum;
            }
            // When the user declines, the method returns false and beginSampling starts nothing.
            if (!automationMode && !DataFileOperator.SufficientDiskSpace(g_setting.tempDirectory + @"\" + g_setting.serialNumber + @"\" + g_setting.tempFile, requiredSamples))
            {
                if (MessageBox.Show("Available disk space may not be enough for capture/trigger settings!\n\nContinue anyway?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                {
                    this._isRunning = false;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Starts SaveThread first, then creates fresh capture, selection and disc cache objects
        /// and per-field accumulators, and marks the state as TempSaved.
        /// </summary>
        private void initSaveThreadforRunning()
        {
            this.stopSaveThread = false;
            this.saveThread = new Thread(new ThreadStart(this.SaveThread));
            this.saveThread.Start();
            g_setting.captureSample = new CaptureSample();
            // The ratio of hardware rate to software rate. For example, 5000 and 500 give 10
            // hardware samples for each displayed one.
            g_setting.captureSample.sampleRate = g_setting.hwSampleRate / g_setting.swSampleRate;
            g_setting.selectionData = null;
            g_setting.selectionData = new SelectionData();
            g_setting.discCache = new DiscCache();
            this.lCountOfPoint = 0L;
            // Both arrays hold one slot per captured field, so they depend on the fieldCount set
            // by SetCaptureMask in initUIforRunning.
            this.captureValue = new float[g_setting.fieldCount];
            this.captureCount = new int[g_setting.fieldCount];
            g_setting.saveState = SaveState.TempSaved;
        }
        /// <summary>
        /// Closes any open data file and creates a new temporary one under
        /// tempDirectory\serialNumber, writing the configuration header from FillBinStruct. It then
        /// shows the save state in the title and the status bar.
        /// </summary>
        private void handleDatafileFromRunning()
        {
            PowerToolBinData binData = new PowerToolBinData();
            if (g_setting.dataFile != null)
            {
                g_setting.dataFile.CloseFile();
                g_setting.dataFile = null;
            }

            if (g_setting.dataFile == null)
            {
                // Signals _loadingFile before the temp file takes over, and the field is cleared
                // once the new file is set up.
                if (_loadingFile != null)
                {
                    _loadingFile.Set();
                }
                g_setting.saveState = SaveState.TempSaved;
                DataFileOperator.FillBinStruct(ref binData);
                try
                {
                    string path = g_setting.tempDirectory + @"\" + g_setting.serialNumber;
                    // The per-serial-number folder is created on first use, so each device writes
                    // its temp file into its own directory.
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    g_setting.dataFile = new DataFileOperator(path + @"\" + g_setting.tempFile, FileMode.Create, false, false);
                    g_setting.dataFile.WriteConfigSectionPt5(ref binData);
                }
                catch (Exception exception)
                {
                    if (g_setting.dataFile != null)
                    {
                        g_setting.dataFile.CloseFile();
                        g_setting.dataFile = null;
                    }
                    this.buttonStop_Click(null, null);
                    MessageBox.Show(exception.Message);
                    this._isRunning = false;
                    return;
                }
                this.Text = GlobalString.GS_FormTitle + " --" + g_setting.saveState.ToString() + "--";
                this.toolStripStatusLabelState.Text = g_device.ToString() + g_device.Status.ToString() + " ... (" + g_setting.saveState.ToString() + ")";
                _loadingFile = null;
            }
            else
            {
                string fileName = g_setting.dataFile.FileName.Substring(g_setting.dataFile.FileName.LastIndexOf(@"\") + 1);
                this.Text = GlobalString.GS_FormTitle + " --" + fileName + "--";
                this.toolStripStatusLabelState.Text = g_device.ToString() + g_device.Status.ToString() + " ... (" + fileName + ")";
            }
        }
        /// <summary>
        /// Order matters: the disk check comes first, then the device is set up, the UI masks, the
        /// save thread, the controls and the graph. The capture and read thread start in startDrawGraph,
        /// before the data file is created.
        /// </summary>
        private void beginSampling()
        {
            // Uses the device singleton when none is held yet.
            if (g_device == null)
            {
                g_device = Device.Instance();
            }
            if (g_device != null)
            {
                // A closed device triggers Reconnect(false) instead of starting a capture.
                if (!g_device.IsOpened)
                {
                    this.Reconnect(false);
                }
                else if (this.checkForVout() && this.checkDiskSpaceForRunning())
                {
                    this.initDeviceForRunning();
                    this.initUIforRunning();
                    this.initSaveThreadforRunning();
                    this.EnableControls();
                    this.startDrawGraph();
                    this.handleDatafileFromRunning();
                }
            }
        }

        /// <summary>
        /// Prepares the main pane for live data: it shifts the time axis to start at zero, adds one
        /// curve per field mask with its color, dash style and width, and sets which Y axes each
        /// curve uses. It then creates the read event, starts ReadDataProc and tells the device to
        /// start capturing.
        /// </summary>
        private void startDrawGraph()
        {
            this.uiGraph.MainPane.CurveMuster.Clear();
            this.uiGraph.MainPane.ZoomSelRect = null;
            // Keeps the visible width while moving the window to zero. For example, start 30 and
            // end 90 become start 0 and end 60.
            this.uiGraph.MainPane.XTimeAxis.EndPoint -= this.uiGraph.MainPane.XTimeAxis.StartPoint;
            this.uiGraph.MainPane.XTimeAxis.StartPoint = 0.0;
            // At software rates below one sample per second, a window shorter than one sample is
            // widened to exactly one sample, with the axis step set to the same length.
            if ((g_setting.swSampleRate < 1f) && (this.uiGraph.MainPane.XTimeAxis.EndPoint < ((double)g_setting.RangeOfMinTime)))
            {
                this.uiGraph.MainPane.XTimeAxis.EndPoint = g_setting.RangeOfMinTime;
                this.uiGraph.MainPane.XTimeAxis.StepValue = g_setting.RangeOfMinTime;
            }
            this.uiGraph.MainPane.YCurrentAxis.IsAdjustStep = true;
            this.textBOffsetTime.Text = "00.00";
            this.uiGraph.IsEnableZoom = false;
            this.uiGraph.XMaxScroll = 0.0;
            this.uiGraph.XMinScroll = 0.0;
            ArrayList fieldMaskUint16Array = Controller.GetFieldMaskUint16Array();
            Hashtable fieldMaskColorArray = Controller.GetFieldMaskColorArray();
            Hashtable fieldMaskStyleArray = Controller.GetFieldMaskStyleArray();
            Hashtable fieldMaskWidthArray = Controller.GetFieldMaskWidthArray();
            this.changeAxis();
            // Every key in the mask array must also appear in the color, style and width tables,
            // because each lookup is unboxed without a null check.
            for (int i = 0; i < fieldMaskUint16Array.Count; i++)
            {
                ushort key = (ushort)fieldMaskUint16Array[i];
                Color color = (Color)fieldMaskColorArray[key];
                DashStyle dashStyle = (DashStyle)fieldMaskStyleArray[key];
                float penWidth = (float)fieldMaskWidthArray[key];
                Curve curve = this.uiGraph.MainPane.AddCurve(key.ToString(), null, null, color, dashStyle, penWidth);
                // A curve's axis flags come from testing its mask bits against the current,
                // voltage and marker masks. A key can match more than one of them.
                curve.IsYCAxis = (key & g_setting.fieldCurrMask) > 0;
                curve.IsYVAxis = (key & g_setting.fieldVoltMask) > 0;
                curve.IsYMAxis = (key & g_setting.chanMarker) > 0;
            }
            this.refreshCurve();
            this.uiGraph.ChangeScale();
            this.uiGraph.Invalidate();
            // By the Win32 CreateEvent argument order, this is an auto-reset event that starts
            // signaled.
            g_setting._event = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);
            g_setting._thread = new Thread(new ThreadStart(this.ReadDataProc));
            // The run flag is set before Start, so the thread sees it set from its first pass.
            // stopDrawGraph clears it to end the loop.
            g_setting._bThreadExit = true;
            g_setting._thread.Start();
            // The capture rate passed to the device is the hardware rate divided by g_rate.
            g_device.StartCapture(g_device._hwSampleRate / g_rate);
        }

        /// <summary>
        /// Ends the live run: it clears the read thread's run flag, closes the event, draws the
        /// last buffered points and writes the final sample count into the file header. It reports
        /// a write error when the count write fails, flushes the remaining packets, and rebuilds
        /// the triggers from the stored settings.
        /// </summary>
        private void stopDrawGraph()
        {
            // Both operands of the final && make this expression false in every case, so the stop
            // button is always disabled here.
            this.buttonStop.Enabled = (!automationMode && !automationMode) && false;
            if (g_setting._thread != null)
            {
                // The thread reference is dropped without a join, so ReadDataProc may still be
                // finishing when the code below runs.
                g_setting._bThreadExit = false;
                g_setting._thread = null;
            }
            // The handle is reset to INVALID_HANDLE_VALUE after closing, so a second call does not
            // close it again.
            if (g_setting._event != Win32.INVALID_HANDLE_VALUE)
            {
                Win32.CloseHandle(g_setting._event);
                g_setting._event = Win32.INVALID_HANDLE_VALUE;
            }
            this.uiGraph.IsEnableZoom = true;
            this.textBOffsetTime.Text = this.uiGraph.MainPane.XTimeAxis.StartPoint.ToString(CultureInfo.InvariantCulture);
            // Draws any points still held in the current buffer from prePos, so the graph ends at
            // the last sample received.
            this.GetGraphDataFromBuffer(g_setting.newCurBuffer, (ulong)g_setting.prePos, (ulong)g_setting.curvePointCount);
            int writeResult = 0;
            if (g_setting.newCurBuffer != null)
            {
                g_setting.newCurBuffer.PointCount = g_setting.newCurBuffer.PointCount;
                try
                {
                    // The save thread may still be appending samples: the count is written under
                    // the same lock, so the header write never moves its position.
                    lock (g_setting.dataFile)
                    {
                        writeResult = g_setting.dataFile.ModifyConfigTotalCount(g_setting.lCurBufferPos, g_setting.newCurBuffer.PointCount);
                    }
                }
                catch
                {
                    // An exception from the count write is treated like a success, so no disk
                    // error dialog is shown for it.
                    writeResult = 0;
                }
                // The scroll limit is the index of the last sample times one sample's length. For
                // example, position 1000 with 500 buffered points at 0.2 ms gives 1499 × 0.2 =
                // 299.8.
                this.uiGraph.XMaxScroll = (float)(g_setting.lCurBufferPos + g_setting.newCurBuffer.PointCount - 1UL) * g_setting.RangeOfMinTime;
                this.uiGraph.XMinScroll = 0.0;
            }
            else if (g_setting.dataFile != null)
            {
                lock (g_setting.dataFile)
                {
                    writeResult = g_setting.dataFile.ModifyConfigTotalCount(g_setting.lCurBufferPos, 0UL);
                }
                this.uiGraph.XMaxScroll = (float)(g_setting.lCurBufferPos - 1UL) * g_setting.RangeOfMinTime;
                this.uiGraph.XMinScroll = 0.0;
            }
            if ((writeResult != 0) && !automationMode)
            {
                // -1 is reported as a disk space problem, and any other non-zero result as the 4
                // GB FAT32 limit.
                string message = (writeResult == -1) ? "Please check avaliable disk space." : "Maximum file size on FAT32 disk is 4 Giga bytes.";
                MessageBox.Show("Disk write error!\r\n" + message);
            }
            if (g_setting.dataFile != null)
            {
                // The first argument is true here, unlike in SavePacketsToFileThread, which passes
                // false. A stop trigger calls this while the save thread may still be writing;
                // both lock the file so that their packets are not written into each other.
                lock (g_setting.dataFile)
                {
                    g_setting.dataFile.WritePackets(true, false);
                }
            }
            // Rebuilds trggStart and trggStop from triggerSettingStruct, so the next run uses
            // trigger objects built from the stored settings.
            Controller.CalTriggerClass(ref g_setting.trggStart, ref g_setting.trggStop, g_setting.triggerSettingStruct);
        }

        private void SaveBufferToFileThread(object buffer)
        {
            buffer = null;
        }

        /// <summary>
        /// Writes all pending packets to the data file under the same lock that stopDrawGraph uses.
        /// </summary>
        private void SavePacketsToFileThread()
        {
            if (g_setting.dataFile != null)
            {
                lock (g_setting.dataFile)
                {
                    g_setting.dataFile.WritePackets(false, false);
                }
            }
        }

        /// <summary>
        /// Computes instant voltage, current and power for statsChannel from the last status
        /// packet. All three start at zero, so any path that exits early leaves zeros in place of
        /// values it did not compute.
        /// </summary>
        private void GetInstDataFromStatusPacket(ref double dCurrent, ref double dVoltage, ref double dPower)
        {
            dCurrent = dVoltage = dPower = 0.0;
            ushort rawVoltage = g_device._statusPacket.fineObs.mainVoltage;
            switch (this.statsChannel)
            {
                case Channel.Main:
                    if (this.voltageChannel == Channel.Main)
                    {
                        rawVoltage = g_device._statusPacket.fineObs.mainVoltage;
                        // The raw count is scaled by 62.5 / 1,000,000. For example, raw 32000
                        // gives 2.0, which hardware revision 2 or later doubles to 4.0, and
                        // checkFirmwareRevision doubles again to 8.0.
                        dVoltage = ((double)(rawVoltage * 62.5)) / 1000000.0;
                        // The Main check reads the revision from g_device._hardwareRevision, while
                        // USB and Aux read it from the status packet. Aux only doubles from
                        // revision 3.
                        if (g_device._hardwareRevision >= 2)
                        {
                            dVoltage *= 2.0;
                            if (g_device.checkFirmwareRevision)
                            {
                                dVoltage *= 2.0;
                            }
                        }
                        break;
                    }
                    if (!g_device.checkFirmwareRevision)
                    {
                        // Without checkFirmwareRevision, a Main stats channel with another voltage
                        // channel reports the set output, not a measurement. For example, setting
                        // 150 gives 2.0 + 1.5 = 3.5, and with Vout disabled it stays 0.
                        if (g_setting.voutEnable == true)
                        {
                            dVoltage = 2.0f + (g_device._statusPacket.mainVoltageSetting * 0.01f);
                        }
                        break;
                    }
                    dVoltage = (dVoltage * 1.048576E+06);
                    break;

                case Channel.USB:
                    dVoltage = ((double)(g_device._statusPacket.usbVoltage * 62.5)) / 1000000.0;
                    if (g_device._statusPacket.hardwareRevision >= 2)
                    {
                        dVoltage *= 2.0;
                    }
                    break;

                case Channel.Aux:
                    dVoltage = ((double)(g_device._statusPacket.auxVoltage * 62.5)) / 1000000.0;
                    if (g_device._statusPacket.hardwareRevision >= 3)
                    {
                        dVoltage *= 2.0;
                    }
                    break;
            }
            // With no calibration engine the voltage is kept, but current and power stay zero.
            if (g_device._engine == null)
            {
                return;
            }
            short rawCurrent = 0;
            float resistor = 0f;
            short resistorOffset = 0;
            float scale = 0f;
            int refCal = 0;
            int zeroCal = 0;
            switch (this.statsChannel)
            {
                case Channel.Main:
                    rawCurrent = g_device._statusPacket.coarseObs.mainCurrent;
                    resistorOffset = g_device._statusPacket.mainCoarseResistorOffset;
                    resistor = 0.05f;
                    refCal = g_device._engine.MainRefCalCoarse;
                    zeroCal = g_device._engine.MainZeroCalCoarse;
                    // The coarse scale is 3103.4 divided by the span between reference and zero
                    // calibration, and it becomes 0 when the two are equal, which avoids dividing
                    // by zero. Aux uses fixed scales and does not read its calibration span for
                    // them.
                    scale = (refCal == zeroCal) ? 0f : (3103.4f / (refCal - zeroCal));
                    break;

                case Channel.USB:
                    rawCurrent = g_device._statusPacket.coarseObs.usbCurrent;
                    resistorOffset = g_device._statusPacket.usbCoarseResistorOffset;
                    resistor = 0.05f;
                    refCal = g_device._engine.UsbRefCalCoarse;
                    zeroCal = g_device._engine.UsbZeroCalCoarse;
                    scale = (refCal == zeroCal) ? 0f : (3103.4f / (refCal - zeroCal));
                    break;

                case Channel.Aux:
                    rawCurrent = g_device._statusPacket.coarseObs.auxCurrent;
                    resistorOffset = g_device._statusPacket.auxCoarseResistorOffset;
                    resistor = 0.1f;
                    refCal = g_device._engine.AuxRefCalCoarse;
                    zeroCal = g_device._engine.AuxZeroCalCoarse;
                    scale = 0.05049f;
                    break;
            }
            // The nominal resistor is corrected by 0.0001 per offset step. For example, 0.05 with
            // offset 10 becomes 0.051, which scales the reading by 0.05 / 0.051 ≈ 0.98.
            float effectiveResistor = resistor + (resistorOffset * 0.0001f);
            dCurrent = ((resistor / effectiveResistor) * scale) * (rawCurrent - zeroCal);
            // The coarse reading picks the range: when its magnitude is 40 or less, the fine
            // channel is read and its result is divided by 1000 to match. Larger readings keep the
            // coarse value.
            if (Math.Abs(dCurrent) <= 40.0)
            {
                switch (this.statsChannel)
                {
                    case Channel.Main:
                        rawCurrent = g_device._statusPacket.fineObs.mainCurrent;
                        resistorOffset = g_device._statusPacket.mainFineResistorOffset;
                        resistor = 0.05f;
                        refCal = g_device._engine.MainRefCalFine;
                        zeroCal = g_device._engine.MainZeroCalFine;
                        scale = (refCal == zeroCal) ? 0f : (35946f / (refCal - zeroCal));
                        break;

                    case Channel.USB:
                        rawCurrent = g_device._statusPacket.fineObs.usbCurrent;
                        resistorOffset = g_device._statusPacket.usbFineResistorOffset;
                        resistor = 0.05f;
                        refCal = g_device._engine.UsbRefCalFine;
                        zeroCal = g_device._engine.UsbZeroCalFine;
                        scale = (refCal == zeroCal) ? 0f : (35946f / (refCal - zeroCal));
                        break;

                    case Channel.Aux:
                        rawCurrent = g_device._statusPacket.fineObs.auxCurrent;
                        resistorOffset = g_device._statusPacket.auxFineResistorOffset;
                        resistor = 0.1f;
                        refCal = g_device._engine.AuxRefCalFine;
                        zeroCal = g_device._engine.AuxZeroCalFine;
                        scale = 1.289f;
                        break;
                }
                effectiveResistor = resistor + (resistorOffset * 0.0001f);
                dCurrent = (((resistor / effectiveResistor) * scale) * (rawCurrent - zeroCal)) / 1000f;
            }
            dPower = dCurrent * dVoltage;
        }

        /// <summary>
        /// Rejects NaN, both infinities and any value whose magnitude is 1e20 or more. For example,
        /// 1e21 returns false and -5.0 returns true.
        /// </summary>
        private bool IsValidFloat(double y)
        {
            return ((((!double.IsInfinity(y) && !double.IsNaN(y)) && !double.IsNegativeInfinity(y)) && ((y > double.MinValue) && (y < double.MaxValue))) && (Math.Abs(y) < 1E+20));
        }

        /// <summary>
        /// Refreshes the statistics, instant readings, Vout state and calibration label from
        /// selectionData and the device status. It also rescans the device menu while idle.
        /// </summary>
        private void RefreshUI()
        {
            if (!this._isRunning)
            {
                // While idle, the counter drops by one on each refresh. When it reaches zero the
                // device menu is refilled, if scanning is on, and the counter restarts at 1000, so
                // the rescan runs once every 1000 idle refreshes.
                uint count = this.refreshDeviceMenuCount - 1;
                
                this.refreshDeviceMenuCount = count;
                if (count == 0)
                {
                    if (g_setting.deviceScanningState)
                    {
                        this.FillDeviceMenu(true);
                    }
                    this.refreshDeviceMenuCount = 1000;
                    this.EnableControls();
                }
            }
            // The channel-neutral fields are loaded from the statsChannel set, so everything below
            // works for whichever channel is shown.
            switch (this.statsChannel)
            {
                case Channel.Main:
                    g_setting.selectionData.instPower = g_setting.selectionData.instMainPower;
                    g_setting.selectionData.instCurrent = g_setting.selectionData.instMainCurrent;
                    g_setting.selectionData.instVoltage = g_setting.selectionData.instMainVoltage;
                    // The sums are kept here and divided by the valid count further down.
                    g_setting.selectionData.avgPower = g_setting.selectionData.sumMainPower;
                    g_setting.selectionData.avgCurrent = g_setting.selectionData.sumMainCurrent;
                    g_setting.selectionData.avgVoltage = g_setting.selectionData.sumMainVoltage;
                    break;

                case Channel.USB:
                    g_setting.selectionData.instPower = g_setting.selectionData.instUsbPower;
                    g_setting.selectionData.instCurrent = g_setting.selectionData.instUsbCurrent;
                    g_setting.selectionData.instVoltage = g_setting.selectionData.instUsbVoltage;
                    g_setting.selectionData.avgPower = g_setting.selectionData.sumUsbPower;
                    g_setting.selectionData.avgCurrent = g_setting.selectionData.sumUsbCurrent;
                    g_setting.selectionData.avgVoltage = g_setting.selectionData.sumUsbVoltage;
                    break;

                case Channel.Aux:
                    g_setting.selectionData.instPower = g_setting.selectionData.instAuxPower;
                    g_setting.selectionData.instCurrent = g_setting.selectionData.instAuxCurrent;
                    g_setting.selectionData.instVoltage = g_setting.selectionData.instAuxVoltage;
                    g_setting.selectionData.avgPower = g_setting.selectionData.sumAuxPower;
                    g_setting.selectionData.avgCurrent = g_setting.selectionData.sumAuxCurrent;
                    g_setting.selectionData.avgVoltage = g_setting.selectionData.sumAuxVoltage;
                    break;
            }
            this.labelBatterySize.Text = g_setting.batterySize.ToString();
            // Every run state but RunningZoomWhenRun and Stopped updates the capture statistics,
            // including None.
            if (((g_setting.runState == RunState.Running) || (g_setting.runState == RunState.RunningArmed)) || ((g_setting.runState == RunState.RunningCapturing) || (g_setting.runState == RunState.None)))
            {
                this.labelCapStatsTimeUnit.Text = this.comboBUnitTime.SelectedItem.ToString();
                double totalTime = 0;
                ulong sampleCount = g_setting.selectionData.sampleCount;
                // The multipliers give seconds for index 0, milliseconds for 1, microseconds for
                // 2, minutes for 3 and hours for 4. For example, 1000 samples at a software rate
                // of 500 give 2 s at index 0.
                switch (this.comboBUnitTime.SelectedIndex)
                {
                    case 0:
                        totalTime = 1f / g_setting.swSampleRate * ((float)sampleCount);
                        break;

                    case 1:
                        totalTime = 1000f / g_setting.swSampleRate * ((float)sampleCount);
                        break;

                    case 2:
                        totalTime = 1000000f / g_setting.swSampleRate * ((float)sampleCount);
                        break;

                    case 3:
                        totalTime = 1f / g_setting.swSampleRate / 60f * ((float)sampleCount);
                        break;

                    case 4:
                        totalTime = 1f / g_setting.swSampleRate / 3600f * ((float)sampleCount);
                        break;
                }
                this.labelRealTime.Text = this._samplingTimer.Elapsed.ToString();
                // sampleTime uses the hardware rate, while the displayed time above uses the
                // software rate.
                g_setting.selectionData.sampleTime = (double)g_setting.selectionData.sampleCount / (double)g_setting.hwSampleRate;
                this.labelStatsTime.Text = FormPowerTool.statusFormat(totalTime);
                this.labelStatsSamples.Text = FormPowerTool.statusFormat(g_setting.selectionData.sampleCount, "g", false);
                this.groupBStats.Text = "CAPTURE STATS";
                this.groupBStats.SuspendLayout();
                byte hardwareRevision = g_device._statusPacket.hardwareRevision;
                
                if (g_setting.selectionData.sampleCount == 0)
                {
                    this.labelStatsAvgPower.Text = FormPowerTool.statusFormat(0.0);
                    this.labelStatsAvgCur.Text = FormPowerTool.statusFormat(0.0);
                    this.labelStatsAvgVout.Text = FormPowerTool.statusFormat(0.0);
                    this.labelBattery.Text = FormPowerTool.statusFormat(0.0, false);
                    this.labelStatsConsEnergy.Text = FormPowerTool.statusFormat(0.0);
                    this.statWindow.RefreshStats(this.labelStatsTime.Text, this.labelStatsSamples.Text, this.labelStatsConsEnergy.Text, FormPowerTool.statusFormat(g_setting.selectionData.instCurrent * g_setting.currentMulti), this.labelStatsAvgPower.Text, this.labelStatsAvgCur.Text, this.labelStatsAvgVout.Text, this.labelBattery.Text, this.currentUnits(), this.powerUnits(), this.timingUnits(), this.voltUnits());
                }
                else
                {
                    // Averages are divided by the samples actually received, meaning sampleCount
                    // minus missingCount, and not by sampleCount.
                    ulong validCount = g_setting.selectionData.sampleCount - g_setting.selectionData.missingCount;
                    double avgCurrent = g_setting.selectionData.avgCurrent / validCount;
                    this.labelStatsAvgPower.Text = FormPowerTool.statusFormat((g_setting.selectionData.avgPower * g_setting.powerMulti) / validCount);
                    this.labelStatsAvgCur.Text = FormPowerTool.statusFormat(avgCurrent * g_setting.currentMulti);
                    this.labelStatsAvgVout.Text = FormPowerTool.statusFormat((g_setting.selectionData.avgVoltage * g_setting.voltMulti) / validCount);
                    // Battery life is battery size divided by average current, and 0 is shown when
                    // the average current is zero.
                    this.labelBattery.Text = FormPowerTool.statusFormat((avgCurrent == 0.0) ? 0.0 : (g_setting.batterySize / avgCurrent), false);
                    // Energy is elapsed hours times average current times 1000. For example, 3600
                    // valid seconds at an average of 0.5 give 1 × 0.5 × 1000 = 500.
                    this.labelStatsConsEnergy.Text = FormPowerTool.statusFormat((((1f / g_setting.swSampleRate * ((float)validCount)) / 3600f) * avgCurrent) * 1000.0);
                    g_setting.statWindowValue = this.labelStatsAvgCur.Text;
                    this.statWindow.RefreshStats(this.labelStatsTime.Text, this.labelStatsSamples.Text, this.labelStatsConsEnergy.Text, FormPowerTool.statusFormat(g_setting.selectionData.instCurrent * g_setting.currentMulti), this.labelStatsAvgPower.Text, this.labelStatsAvgCur.Text, this.labelStatsAvgVout.Text, this.labelBattery.Text, this.currentUnits(), this.powerUnits(), this.timingUnits(), this.voltUnits());
                }
                this.labelDroppedObs.Text = g_device._droppedObs.ToString();
                this.labelBlockedPackets.Text = g_device._blockedPackets.ToString();
                // Revision n is shown as the letter n places after 'A', so revision 1 shows 'B'.
                // Revision 0 shows '?'.
                this.labelHWrev.Text = ((hardwareRevision == 0) ? '?' : ((char)(0x41 + hardwareRevision))).ToString();
                this.labelSWver.Text = PowerToolVersion.Current.ToString();
                this.labelProtver.Text = g_device._statusPacket.protocolVersion.ToString();
                this.labelFWver.Text = g_device._statusPacket.firmwareVersion.ToString();
            }
            switch (g_setting.runState)
            {
                case RunState.Running:
                case RunState.RunningArmed:
                case RunState.RunningCapturing:
                case RunState.RunningZoomWhenRun:
                    // An overcurrent check runs on every refresh while running, so a Vout error
                    // stops the run at the next update.
                    this.checkForOvercurrent();
                    this.labelVout.Text = FormPowerTool.statusFormat(g_setting.selectionData.instVoltage);
                    // bIsInstPower chooses between instant power and instant current for the same
                    // label, each followed by its unit.
                    if (this.bIsInstPower)
                    {
                        this.labelInstPower.Text = FormPowerTool.statusFormat(g_setting.selectionData.instPower * g_setting.powerMulti) + " " + this.powerUnits();
                    }
                    else
                    {
                        this.labelInstPower.Text = FormPowerTool.statusFormat(g_setting.selectionData.instCurrent * g_setting.currentMulti) + " " + this.currentUnits();
                    }
                    break;

                case RunState.Stopped:
                    // Under Mono a modal dialog disables this form, so every button reads as
                    // disabled until it closes; EnableControls would then set the rest from that.
                    if (!this.buttonRun.Enabled && this.Enabled)
                    {
                        this.EnableControls();
                    }
                    this.labelInstPower.Text = "-.--";
                    if (g_device.checkFirmwareRevision)
                    {
                        if (g_setting.voutEnable && this._updateStatus && !automationMode)
                        {
                            this.labelVout.Text = (this.statsChannel == Channel.Main) ? FormPowerTool.statusFormat((float)this.getInstantVoltage()) : FormPowerTool.statusFormat(0.0);
                            this.labelInstPower.Text = FormPowerTool.statusFormat(0.0) + (this.bIsInstPower ? (" " + this.currentUnits()) : (" " + this.currentUnits()));
                        }
                        else
                        {
                            this.labelVout.Text = (this.statsChannel == Channel.Main) ? FormPowerTool.statusFormat((float)g_setting.vout) : FormPowerTool.statusFormat(0.0);
                            this.labelInstPower.Text = FormPowerTool.statusFormat(0.0) + (this.bIsInstPower ? (" " + this.currentUnits()) : (" " + this.currentUnits()));
                        }
                    }
                    else
                    {
                        // Without checkFirmwareRevision, vout is recomputed from the device's main
                        // voltage setting on each stopped refresh.
                        g_setting.vout = (float)(2.0 + (g_device._statusPacket.mainVoltageSetting * 0.01));
                        this.labelVout.Text = (this.statsChannel == Channel.Main) ? FormPowerTool.statusFormat((float)g_setting.vout) : FormPowerTool.statusFormat(0.0);
                        this.labelInstPower.Text = FormPowerTool.statusFormat(0.0) + (this.bIsInstPower ? (" " + this.currentUnits()) : (" " + this.currentUnits()));
                    }
                    break;
            }
            this.labelVoutEnabled.Text = g_setting.voutEnable ? "ENABLED" : "DISABLED";
            this.buttonVoutDisable.Text = "Vout " + (g_setting.voutEnable ? "Disable" : "Enable");
            // calStatus is the fallback, and each known channel replaces it with that channel's
            // own status.
            string statusText = g_setting.calStatus.ToString();
            switch (this.statsChannel)
            {
                case Channel.Main:
                    statusText = g_setting.mainStatus.ToString();
                    break;
                case Channel.USB:
                    statusText = g_setting.USBStatus.ToString();
                    break;
                case Channel.Aux:
                    statusText = g_setting.AuxStatus.ToString();
                    break;
            }
            // The label is rebuilt only when its text does not already contain the status, so the
            // icon load and text measuring do not happen on every refresh.
            if (!this.toolStripStatusLabelCal.Text.Contains(statusText))
            {
                System.Windows.Forms.StatusStrip owner = this.toolStripStatusLabelCal.Owner as System.Windows.Forms.StatusStrip;
                owner.SuspendLayout();
                string iconName = this.calibrationStatus();
                // The icon is read from the embedded resource PowerTool.Resources. followed by the
                // name that calibrationStatus returns.
                System.Drawing.Icon icon = new System.Drawing.Icon(
					Assembly.GetExecutingAssembly().GetManifestResourceStream(
						"PowerTool.Resources." + iconName
					)
				);
                int iconWidth = (icon != null) ? icon.Width : 0;
                string s = "Calibration: " + statusText;
                Graphics graphics = this.CreateGraphics();
                System.Drawing.SizeF sizeF = graphics.MeasureString(s, owner.Font);
                graphics.Dispose();
                // The width is the measured text plus the icon width plus g_rate pixels.
                this.toolStripStatusLabelCal.Width = (int)sizeF.Width + iconWidth + g_rate;
                this.toolStripStatusLabelCal.Text = s;
                if (icon != null)
                {
                    this.toolStripStatusLabelCal.Image =
						System.Drawing.Bitmap.FromHicon(icon.Handle);
                }
                owner.ResumeLayout();
            }
        }

        private float getInstantVoltage()
        {
            return 0f;
        }

        private void checkForOvercurrent()
        {
            // After stopping the run and showing the message, the flag is cleared, so each error
            // raised is reported once.
            if (g_setting.voutError)
            {
                this.StopRun();
                MessageBox.Show("Power Monitor cannot successfully power main supply due to excessive current.\nSee the instruction manual for complete information.\n\nAny of the following methods may alleviate this (Use extreme caution and care)\n\n1. Always check your connection first:\n       - Is the polarity correct?\n       - Is the battery disconnected?\n       - Are there inadvertant shorts against a metal case or component?\n\n2. Retry the attempt to power up twice.\n\n3. Modify the startup current limit, startup duration, or run current\n     limit in the parameters menu and retry power up.\n\n4. Try this sequence:\n       - Press and hold down the power button on the mobile device.\n       - Enable main power on the Power Monitor.\n       - Release the mobile device power button.", "Error: SN " + g_setting.serialNumber.ToString());
                g_setting.voutError = false;
            }
        }

        /// <summary>
        /// Keeps the elapsed-time label updated for as long as _isRunning stays set, then resets
        /// the timer, so the next run counts from zero.
        /// </summary>
        private void timerWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (this._isRunning)
            {
                this.labelRealTime.Text = this._samplingTimer.Elapsed.ToString();
            }
            this._samplingTimer.Reset();
        }

        /// <summary>
        /// Maps the status of statsChannel to an icon name: OK gives green, Warning gives yellow
        /// and any other status gives red. A channel outside the three gives green.
        /// </summary>
        private string calibrationStatus()
        {
            string str = "GreenHeart.ico";
            switch (this.statsChannel)
            {
                case Channel.Main:
                    str = (g_setting.mainStatus == CalibrationStatus.OK) ? "GreenHeart.ico" : ((g_setting.mainStatus == CalibrationStatus.Warning) ? "YellowHeart.ico" : "RedHeart.ico");
                    break;
                case Channel.USB:
                    str = (g_setting.USBStatus == CalibrationStatus.OK) ? "GreenHeart.ico" : ((g_setting.USBStatus == CalibrationStatus.Warning) ? "YellowHeart.ico" : "RedHeart.ico");
                    break;
                case Channel.Aux:
                    str = (g_setting.AuxStatus == CalibrationStatus.OK) ? "GreenHeart.ico" : ((g_setting.AuxStatus == CalibrationStatus.Warning) ? "YellowHeart.ico" : "RedHeart.ico");
                    break;
            }
            return str;
        }

    }
}
