/*
 * Runs a power-measurement capture from the console, or replays a saved capture file when no
 * hardware is used. On the hardware path it opens the device, applies output voltage and current
 * limits, builds start and stop trigger objects, writes the file header, and runs capture on two
 * worker threads. ReadDataProc feeds queued packets through HandleData into the current buffer,
 * while SaveThread repeatedly flushes packets to the file. The foreground blocks on the static
 * EventWaitHandle until a stop trigger, a power-limit failure, an exit file or a fatal device
 * status sets it. It then finalises the file header and can export a CSV. All state is kept in the
 * GlobalSetting and Device singletons, so StartWithTrigger must run before WaitForCompleted.
 */
using System; // Console.WriteLine(), EventArgs
using System.Collections; // Arraylist
using System.IO; // BinaryWriter, FileStream, File
using System.Threading;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;

namespace PowerTool
{
    /// <summary>
    /// Reached through Instance(); the constructor is protected, so other code cannot create
    /// further instances directly, though a derived class still could.
    /// </summary>
    class Controller
    {
        #region SINGLETON CLASS
        /// <summary>
        /// Volatile so that a reference written inside the lock is seen fully by any thread that
        /// reads it afterwards.
        /// </summary>
        private static volatile Controller _instance = null;

        protected Controller() { }
        public static Controller Instance()
        {
            // Every call takes the lock, so only the first caller creates the instance and every
            // later caller gets that same object back.
            lock (typeof(Controller))
            {
                if (_instance == null)
                {
                    _instance = new Controller();
                }
            }
            return _instance;
        }
        #endregion

        /// <summary>
        /// Holds the trigger settings last passed to StartWithTrigger.
        /// </summary>
        private TriggerSetting _settings;

        /// <summary>
        /// Divisor applied to the device's hardware sample rate when capture starts; for example, a
        /// hardware rate of 5000 gives StartCapture(500).
        /// </summary>
        public const int g_rate = 10;
        GlobalSetting _setting = GlobalSetting.GetSettings();
        /// <summary>
        /// g_device is fixed at construction from Device.Instance(), while _device stays null until
        /// RunAtConsole, inDefStartSampling or StartWithTrigger assigns it.
        /// </summary>
        Device g_device = Device.Instance();
        /// <summary>
        /// Save thread started by inDefStartSampling and stopped by StopSampling; WaitForCompleted
        /// uses its own local thread instead.
        /// </summary>
        Thread _saveThread;
        /// <summary>
        /// Polled by SaveThread on every pass; clearing it ends that loop after the current
        /// WritePackets call returns.
        /// </summary>
        public volatile bool runSaveThread = true;
        public Device _device = null;
        /// <summary>
        /// Manual-reset signal that WaitForCompleted blocks on. It is set by ReadDataProc when the
        /// exit file appears, by HandleData on a power-limit failure or a fired stop trigger, and
        /// by HandleStatus on fatal statuses. It must be created by StartWithTrigger or
        /// AutomationDataFile before any of these run.
        /// </summary>
        private static System.Threading.EventWaitHandle ewh;
        /// <summary>
        /// Last status from HandleStatus that did not end the capture.
        /// </summary>
        private NotificationStatus _errorStatus;

        /// <summary>
        /// Console entry point. It either replays a saved file through the power test, or
        /// configures the device and runs one triggered capture to completion. Both paths print the
        /// exit code and, unless noExitWait is set, wait for Enter.
        /// </summary>
        public void RunAtConsole()
        {
            Console.WriteLine("    Controller: Run at Console");
            GlobalSetting _setting = GlobalSetting.GetSettings();

            // The device is fetched only when a power box is in use; in replay mode _device is
            // left as it was.
            if (!_setting.noPowerBox)
            {
                _device = Device.Instance();
            }

            // Replay mode: the saved file is read block by block and each block is run through
            // ValidateReadData, so the power limits are tested without hardware.
            if (_setting.noPowerBox && _setting.loadFileName != null)
            {
                // An already open data file is reused rather than opened a second time.
                if (_setting.dataFile == null)
                {
                    _setting.dataFile = new DataFileOperator(_setting.loadFileName, FileMode.Open, false, false);
                }
                PowerToolBinData infoConfig = new PowerToolBinData();
                _setting.dataFile.ReadConfigSectionPt5(ref infoConfig);
                // ReadConfig rebuilds the mask without its channel bits (for fieldCount), so the
                // file's mask is restored, as StartWithTrigger does.
                ushort stashMask = _setting.captureDataMask;
                DataFileOperator.ReadConfig(ref infoConfig);
                _setting.captureDataMask = stashMask;

                // The loop stops when a block fails the test or when the end of that block reaches
                // totalCount. For totalCount 25000 with reads of 10000, 10000 and 5000 points, the
                // blocks at 0 and 10000 continue, and the block at 20000 ends the loop because
                // 25000 <= 20000 + 5000.
                ulong totalSize = infoConfig.totalCount;
                _setting.lCurBufferPos = 0;
                _setting.newCurBuffer = new newDataFileBuffer();
                while (true)
                {
                    _setting.dataFile.ReadSamplesBuffer(_setting.lCurBufferPos, _setting.newCurBuffer, 1);
                    if (!ValidateReadData(_setting.newCurBuffer) || totalSize <= _setting.lCurBufferPos + _setting.newCurBuffer.PointCount)
                    {
                        break;
                    }
                    _setting.lCurBufferPos += _setting.newCurBuffer.PointCount;
                    // Emptied so that the next read at the advanced position starts from an empty
                    // buffer.
                    _setting.newCurBuffer.Clear();
                }

                // The exit code is printed both as its number and as its enum name.
                Console.WriteLine("Exit Code [{0}] ({1})", (int)_setting.exitCode, _setting.exitCode);

                // noExitWait lets scripted runs finish without a key press.
                if (!_setting.noExitWait)
                {
                    Console.WriteLine("Please press Enter to exit...");
                    Console.ReadLine();
                }
                return;
            }

            // Hardware path: the device is opened by the configured serial number, and commonInit
            // runs only when checkFirmwareRevision is set.
            _device.OpenDevice(_setting.serialNumber);
            if (g_device.checkFirmwareRevision)
            {
                g_device.commonInit();
            }
            // The passthrough mode is sent only when it differs from the device's reported mode
            // and the requested value is not UsbPassthroughMode.Error.
            if (_setting.cmdPassthroughMode != _device._statusPacket.usbPassthroughMode && _setting.cmdPassthroughMode != UsbPassthroughMode.Error) {
                _device.SetUsbPassthroughMode(_setting.cmdPassthroughMode);
            }

            // Setup current limits.

            g_device.SetRunTimeCurrentLimit(_setting.runCurrentLim);
            // Run-time and power-up current limits are applied before any output voltage is
            // switched on.
            g_device.SetPowerUpCurrentLimit(_setting.startCurrentLim);

            // The two firmware kinds take the output voltage in different encodings, chosen by
            // checkFirmwareRevision.
            if (_setting.startWithVout)
            {
                if (g_device.checkFirmwareRevision)
                {
                    if (_setting.vout > 0)
                    {
                        _setting.voutEnable = true;
                        // Volts are scaled by 1048576 (2^20) and truncated by the cast; 3.7 V
                        // becomes 3879731.
                        int voltage = (int)(_setting.vout * 1048576);
                        g_device.SetHvVout(voltage);
                    }
                }
                else
                {
                    if (_setting.vout > 0)
                    {
                        _setting.voutEnable = true;
                        // Older firmware takes a byte of (vout − 2.0) × 100, so 3.7 V becomes 170.
                        // Convert.ToByte rounds, and throws OverflowException when the result
                        // falls outside 0–255, roughly below 2.0 V or above 4.55 V.
                        byte voltage = System.Convert.ToByte((_setting.vout - 2.0f) * 100);
                        _device.SetVout(voltage);
                    }
                    else
                        _device.SetVout(0);
                }

            }

            // Capture runs only when a save file name is given and StartWithTrigger succeeds;
            // WaitForCompleted then blocks until ewh is set.
            if (!string.IsNullOrEmpty(_setting.saveFileName) && StartWithTrigger(_setting.triggerSettingStruct))
            {
                WaitForCompleted();
            }

            Console.WriteLine("Exit Code [{0}] ({1})", (int)_setting.exitCode, _setting.exitCode);

            if (!_setting.noExitWait)
            {
                Console.WriteLine("Please press Enter to exit...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Read Masks-
        /// </summary>
        /// <param name="Mask"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public ushort AddMask(ushort Mask, bool Value)
        {
            // Sets or clears the given bits in the shared capture mask, then returns those bits as
            // they now stand. With Mask 0x0010, true returns 0x0010 and false returns 0.
            if (Value)
            {
                _setting.captureDataMask |= Mask;
            }
            else
            {

                _setting.captureDataMask &= (ushort)~Mask;
            }

            return (ushort)(_setting.captureDataMask & Mask);
        }
        /// <summary>
        /// Query-only overload: returns which of the given bits are set, without changing the mask.
        /// </summary>
        public ushort AddMask(ushort Mask)
        {
            return (ushort)(_setting.captureDataMask & Mask);
        }
        /// <summary>
        /// Returns an empty string when no data file is open or the open file has no name.
        /// </summary>
        public String getFileName()
        {
            String rFileName = "";
            if (_setting.dataFile != null && _setting.dataFile.FileName != null)
            {
                rFileName = _setting.dataFile.FileName;
            }

            return rFileName;
        }

        /// <summary>
        /// Creates a temp data file under tempDirectory\serialNumber only if no data file is open
        /// yet, and returns the file's name. The returned name is empty when the file has no name
        /// or cannot be made.
        /// </summary>
        public String AutomationDataFile()
        {
            String rFileName = "";

            if (_setting.dataFile == null)
            {
                PowerToolBinData datainfoconfig = new PowerToolBinData();

                // ParseCaptureMask is called only for its side effect on fieldCount; the mask it
                // returns is discarded in favour of the stashed one.
                ushort stashAvgMask = _setting.captureDataMask;
                CmdLineParser.ParseCaptureField(_setting.captureDataMask);
                _setting.captureDataMask = CmdLineParser.ParseCaptureMask(_setting, ref _setting.fieldCount);
                _setting.captureDataMask = stashAvgMask;

                DataFileOperator.FillBinStruct(ref datainfoconfig);
                try
                {
                    // The directory path is joined with backslashes and created if it is missing.
                    string stWholePath = _setting.tempDirectory + "\\" + _setting.serialNumber;
                    if (!Directory.Exists(stWholePath))
                    {
                        Directory.CreateDirectory(stWholePath);
                    }
                    // FileMode.Create truncates any existing temp file of the same name.
                    _setting.dataFile = new DataFileOperator(stWholePath + "\\" + _setting.tempFile, System.IO.FileMode.Create, false, false);
                    _setting.dataFile.WriteConfigSectionPt5(ref datainfoconfig);

                    // The signal is created unset and then set at once, so a WaitOne on it returns
                    // immediately until something resets it.
                    ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
                    ewh.Set();
                }
                catch (Exception)
                {
                    // On any failure the partly made file is closed and dataFile is reset to null,
                    // so the name returned below is empty.
                    if (_setting.dataFile != null)
                    {
                        _setting.dataFile.CloseFile();
                        _setting.dataFile = null;
                    }
                }

            }
            if (_setting.dataFile != null && _setting.dataFile.FileName != null)
            {
                rFileName = _setting.dataFile.FileName;
            }

            return rFileName;
        }


        // in default start sampling mode
        public bool inDefStartSampling(Device device)
        {
            _device = device;
            string serial = _setting.serialNumber;

            if (_device != null)
            {
                if (!(_device.OpenDevice(serial)))
                {
                    Console.WriteLine("Cannot open the device: {0}", serial);
                    _setting.exitCode = ExitCode.UnableToFindHardware;

                    Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);
                    return false;
                }
            }

            if (_setting.voutEnable)//start with unit
            {
                if (_device.checkFirmwareRevision)
                {
                    // Convert.ToInt32 rounds to the nearest value here, whereas RunAtConsole
                    // truncates with a cast.
                    int voltage = Convert.ToInt32(_setting.vout * 1048576);
                    _device.SetHvVout(voltage);
                }
                else
                {
                    int voltage = Convert.ToInt32((_setting.vout - 2.0f) * 100);
                    _device.SetVout(Convert.ToByte(voltage));
                }

            }

            System.Threading.Thread.Sleep(1000);
            // set trigger
            TriggerSetting ts = _setting.triggerSettingStruct;
            CalTriggerClass(ref _setting.trggStart, ref _setting.trggStop, ts);

            _device.StartCapture(_device._hwSampleRate / g_rate);

            // The capture time is stored as DateTime.ToBinary, which keeps the DateTimeKind along
            // with the ticks.
            _setting.captureDate = System.DateTime.Now.ToBinary();  // Save recording time

            // Creates an auto-reset event that starts signalled (bManualReset false, bInitialState
            // true), so ReadDataProc's first wait returns at once.
            _setting._event = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);

            _saveThread = new Thread(SaveThread);
            // The flag is set before Start, because SaveThread exits immediately if it finds
            // runSaveThread false.
            runSaveThread = true;
            _saveThread.Start();

            _setting._thread = new Thread(ReadDataProc);
            // ReadDataProc loops while _bThreadExit is true, so the flag must be true before the
            // thread starts.
            _setting._bThreadExit = true;
            _setting._thread.Start();

            return true;
        }

        /// <summary>
        /// Stops capture and signals the read thread to end by clearing its flag, without joining
        /// it. It then closes the native event, stops the save thread, and powers the output off
        /// unless keepPower is set. The result is false in every path.
        /// </summary>
        public bool StopSampling()
        {
            bool rtn = false;
            if (_device != null)
            {
                _device.StopCapture();
                if (_device.checkFirmwareRevision)
                {
                    ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(_device._MonsoonDll.gethandle(), "stopSampling"), typeof(Win32.Stop)))();
                }
                if (_setting._thread != null)
                {
                    _setting._bThreadExit = false;
                    _setting._thread = null;
                }

                // After closing, the handle is reset to INVALID_HANDLE_VALUE, so a second stop
                // does not close it again.
                if (_setting._event != Win32.INVALID_HANDLE_VALUE)
                {
                    Win32.CloseHandle(_setting._event);
                    _setting._event = Win32.INVALID_HANDLE_VALUE;
                }
            }
            runSaveThread = false;
            if (_saveThread != null)
                _saveThread.Join(1000);
            _saveThread = null;
            System.Threading.Thread.Sleep(1000);
            if (!_setting.keepPower && _device != null)
            {
                if (_device.checkFirmwareRevision)
                    _device.SetHvVout(0);
                else
                    _device.SetVout(0);
            }

            return rtn;
        }

        /// <summary>
        /// Clears the save flag without joining the thread, finalises and closes any open data
        /// file, then closes the device. It returns true in every path.
        /// </summary>
        public bool Close()
        {
            bool bRc = true;

            // thread
            if (runSaveThread)
            {
                runSaveThread = false;
            }

            //file
            if (_setting.dataFile != null)
            {
                ulong lastPointCount = (ulong)0;
                if (_setting.newCurBuffer != null)
                {
                    _setting.newCurBuffer.PointCount = _setting.newCurBuffer.PointCount;
                    lastPointCount = _setting.newCurBuffer.PointCount;
                }

                // Receives the position already flushed and the points still held in the current
                // buffer, for example 20000 and 3500.
                _setting.dataFile.ModifyConfigTotalCount(_setting.lCurBufferPos, lastPointCount);

                PowerToolBinData bininfo = new PowerToolBinData();
                DataFileOperator.FillBinStruct(ref bininfo);
                _setting.dataFile.WriteConfigSectionPt5(ref bininfo);

                _setting.dataFile.CloseFile();
                _setting.dataFile = null;
            }

            //device
            if (_device != null)
            {
                _device.CloseDevice();
            }

            return bRc;
        }

        /// <summary>
        /// These properties read live values from the shared selection data.
        /// </summary>
        public System.UInt64 sampleEnd
        {
            get { return GlobalSetting.GetSettings().selectionData.sampleCount; }
        }

        public SelectionData SelectionData
        {
            get { return _setting.selectionData; }
        }

        public System.UInt64 missingSampleCount
        {
            get { return GlobalSetting.GetSettings().selectionData.missingCount; }
        }

        /// <summary>
        /// Picks the voltage channel in the fixed order Main, USB, Aux, taking the first channel
        /// whose bit is in the mask. A mask with both USB and Aux bits selects USB. With no channel
        /// bit set, it returns false without calling the device.
        /// </summary>
        public bool parseVoltageChannel(GlobalSetting Setting)
        {
            bool result = false;
            if ((Setting.captureDataMask & Setting.chanMain) != 0)
            {
                result = g_device.SetVoltageChannel(Channel.Main);
            }
            else if ((Setting.captureDataMask & Setting.chanUSB) != 0)
            {
                result = g_device.SetVoltageChannel(Channel.USB);
            }
            else if ((Setting.captureDataMask & Setting.chanAux) != 0)
            {
                result = g_device.SetVoltageChannel(Channel.Aux);
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Prepares a capture without starting it: handlers are attached, the device is opened,
        /// fieldCount and the voltage channel are set, and the save file and its header are
        /// written. The triggers are then built and ewh is created unset. It returns false, with an
        /// exit code, when the device cannot be opened or the file cannot be created.
        /// </summary>
        public bool StartWithTrigger(TriggerSetting settings)
        {
            _device = Device.Instance();
            if (_device != null)
            {
                _device.AttachEvent(new DataArrived(HandleData), new StatusChanged(HandleStatus));
            }

            _settings = settings;
            // voutEnable is saved before OpenDevice and restored after it, so any change
            // OpenDevice makes to it does not persist.
            bool voutEnable = _setting.voutEnable;
            string serial = _setting.serialNumber;

            if (_device != null && !_device.OpenDevice(serial))
            {
                Console.WriteLine("Cannot open the device: {0}", serial);
                _setting.exitCode = ExitCode.UnableToFindHardware;

                Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);
                return false;
            }
            _setting.voutEnable = voutEnable;

            // A trailing backslash is added when missing, so C:\tmp becomes C:\tmp\.
            if (!_setting.tempDirectory.Substring(_setting.tempDirectory.Length - 1).Equals("\\"))
            {
                _setting.tempDirectory += "\\";
            }

            ushort stashMask = _setting.captureDataMask;
            CmdLineParser.ParseCaptureField(_setting.captureDataMask);
            _setting.captureDataMask = CmdLineParser.ParseCaptureMask(_setting, ref _setting.fieldCount);
            _setting.captureDataMask = stashMask;

            parseVoltageChannel(_setting);

            PowerToolBinData bininfo = new PowerToolBinData();
            DataFileOperator.FillBinStruct(ref bininfo);

            if (_setting.saveFileName != null)
            {
                try
                {
                    _setting.dataFile = new DataFileOperator(_setting.saveFileName, FileMode.Create, false, false);
                    _setting.dataFile.WriteConfigSectionPt5(ref bininfo);
                    // The first buffer starts at sample position 0 with the computed field count;
                    // lCurBufferPos is reset to match.
                    _setting.newCurBuffer = new newDataFileBuffer(0, _setting.fieldCount);
                    _setting.lCurBufferPos = 0;
                }
                catch
                {
                    Console.WriteLine("Write Data File Error.");
                    _setting.exitCode = ExitCode.CaptureFileWriteError;
                    Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);
                    return false;
                }
            }

            _setting.captureSample = new CaptureSample();
            // The software sample rate divides the hardware rate; for example, 5000 and 500 give
            // 10.
            _setting.captureSample.sampleRate = _setting.hwSampleRate / _setting.swSampleRate;

            // set trigger
            TriggerSetting ts = _setting.triggerSettingStruct;
            CalTriggerClass(ref _setting.trggStart, ref _setting.trggStop, ts);
            // /ISTART (or start type E) arms a manual start at once, as RUN does in the window.
            if (_setting.immediateStart && _setting.trggStart is TrggManual)
            {
                _setting.trggStart.CurState = true;
            }

            // Created unset, so WaitForCompleted blocks until a stop condition sets it.
            ewh = new EventWaitHandle(false, EventResetMode.ManualReset);

            return true;
        }

        /// <summary>
        /// Maps start types A–E to Manual (with runMode), Marker, Time, Condition and Manual
        /// triggers. Maps end types A–E to Manual, Marker, Samples, Time and Condition triggers. An
        /// unknown type leaves the matching ref unchanged. Pre-trigger, delay and after-stop sample
        /// counts are copied only when their capture flags are True.
        /// </summary>
        public static void CalTriggerClass(ref Trgg trggStart, ref Trgg trggStop, TriggerSetting ts)
        {
            // START Trgg
            switch (ts.start.startType)
            {
                case StartType.A:
                    trggStart = new TrggManual(true, GlobalSetting.GetSettings().runMode);
                    break;
                case StartType.B:
                    trggStart = new TrggMarker(ts.start.markerNum);

                    break;
                case StartType.C:
                    trggStart = new TrggTime(ts.start.timeNum, ts.start.timeScale);

                    break;
                case StartType.D:
                    trggStart = new TrggCondition(ts.start.field, ts.start.condition, ts.start.value);

                    break;
                case StartType.E:
                    trggStart = new TrggManual(true);

                    break;
                default:
                    break;
            }

            // Samples before the start are requested only for start triggers that are not
            // TrggManual.
            if (ts.start.capBefore == CaptureData.DoCaptureBeforeStart.True && !(trggStart is TrggManual))
            {
                trggStart.SamplesBefore = ts.start.beforeNum;
            }
            if (ts.start.capAfter == CaptureData.DoCaptureAfterStart.True)
            {
                trggStart.SamplesDelay = ts.start.afterNum;
            }

            // STOP trgg
            switch (ts.stop.endType)
            {
                case EndType.A:
                    trggStop = new TrggManual(false);

                    break;
                case EndType.B:
                    trggStop = new TrggMarker(ts.stop.markerNum);

                    break;
                case EndType.C:
                    trggStop = new TrggSamples(ts.stop.samplesNum);
                    break;
                case EndType.D:
                    trggStop = new TrggTime(ts.stop.timeNum, ts.stop.timeScale);

                    break;
                case EndType.E:
                    trggStop = new TrggCondition(ts.stop.field, ts.stop.condition, ts.stop.value);
                    break;
                default:
                    break;
            }

            if (ts.stop.isCaptureAfter == CaptureData.DoCaptureAfterStart.True)
            {
                trggStop.SamplesAfter = ts.stop.afterNum;
            }

        }

        /// <summary>
        /// Returns the input when it divides the hardware rate exactly. Otherwise it returns the
        /// nearest divisor, with a tie going to the larger one. For a rate of 5000 and input 300,
        /// the nearest divisors are 500 and 250, so 250 wins (50 away versus 200). For input 375,
        /// the divisors 250 and 500 are both 125 away, so 500 is returned.
        /// </summary>
        public static int calClosestValueOfSampleRate(int iHWRate, int iInput)
        {
            int rateOfScaling = 0;
            int maxPossibleScale = 0;
            int minPossibleScale = 0;

            if (iHWRate % iInput > 0)
            {
                for (int i = iInput; i <= iHWRate; i++)
                {
                    if (iHWRate % i == 0)
                    {
                        maxPossibleScale = i;
                        break;
                    }
                }

                for (int j = iInput; j > 0; j--)
                {
                    if (iHWRate % j == 0)
                    {
                        minPossibleScale = j;
                        break;
                    }
                }

                if (maxPossibleScale - iInput > iInput - minPossibleScale)
                {
                    rateOfScaling = minPossibleScale;
                }
                else
                {
                    rateOfScaling = maxPossibleScale;
                }

            }
            else
            {
                rateOfScaling = iInput;
            }

            return rateOfScaling;
        }

        /// <summary>
        /// Calls WritePackets repeatedly while runSaveThread is set, so dataFile must stay open for
        /// the whole run. WaitForCompleted clears the flag and joins this thread before closing the
        /// file.
        /// </summary>
        public void SaveThread()
        {
            while (runSaveThread)
            {
                _setting.dataFile.WritePackets(true, true);
            }
        }

        /// <summary>
        /// Starts capture and both worker threads when a device is present, then blocks on ewh.
        /// Afterwards it stops capture, ends the read thread, closes the event, and powers the
        /// output off unless keepPower is set. It then stops the save thread, finalises the file
        /// header, exports a CSV when requested, and closes the device. It returns 0.
        /// </summary>
        public int WaitForCompleted()
        {
            Thread savePtThread = null;

            Console.WriteLine("    Controller: Waiting For Completion...");

            if (_device != null)
            {
                _setting.captureDate = System.DateTime.Now.ToBinary();  // Save recording time
                _device.OpenDevice(_setting.serialNumber);
                _device.StartCapture(_device._hwSampleRate / g_rate);

                // captureDate is written again after StartCapture, so this later time is the one
                // stored.
                _setting.captureDate = System.DateTime.Now.ToBinary();

                _setting._event = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);

                savePtThread = new Thread(SaveThread);
                runSaveThread = true;
                savePtThread.Start();

                _setting._thread = new Thread(ReadDataProc);
                _setting._bThreadExit = true;
                _setting._thread.Start();
            }

            ewh.WaitOne();

            if (_device != null)
            {
                _device.StopCapture();
                if (_device.checkFirmwareRevision)
                {
                    ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(g_device._MonsoonDll.gethandle(), "stopSampling"), typeof(Win32.Stop)))();
                    // Waits up to 1000 ms for the bulk handle to be signalled after the native
                    // stop.
                    Win32.WaitForSingleObject(g_device._BulkHandle, 1000);
                }

                if (_setting._thread != null)
                {
                    _setting._bThreadExit = false;
                    _setting._thread = null;
                }

                if (_setting._event != Win32.INVALID_HANDLE_VALUE)
                {
                    Win32.CloseHandle(_setting._event);
                    _setting._event = Win32.INVALID_HANDLE_VALUE;
                }

                if (!_setting.keepPower)
                {
                   
                    // The device is reopened before the output is set to zero.
                    _device.OpenDevice(_setting.serialNumber);
                    
                    if (_device.checkFirmwareRevision)
                    {
                        _device.SetHvVout(0);
                    }
                    else
                    {
                        _device.SetVout(0);
                    }
                }
            }

            runSaveThread = false;
            savePtThread.Join(1000);
            savePtThread = null;

            if (_setting.dataFile != null)
            {
                ulong lastPointCount = (ulong)0;
                if (_setting.newCurBuffer != null)
                {
                    _setting.newCurBuffer.PointCount = _setting.newCurBuffer.PointCount;
                    lastPointCount = _setting.newCurBuffer.PointCount;
                }

                _setting.dataFile.ModifyConfigTotalCount(_setting.lCurBufferPos, lastPointCount);

                PowerToolBinData bininfo = new PowerToolBinData();
                DataFileOperator.FillBinStruct(ref bininfo);
                _setting.dataFile.WriteConfigSectionPt5(ref bininfo);

                // The CSV is exported before the file is closed, because WriteCSVFile reads
                // dataFile.FileName.
                if (_setting.triggerSettingStruct.stop.exportCsv)
                {
                    WriteCSVFile(null);
                }

                _setting.dataFile.CloseFile();
                _setting.dataFile = null;
            }
            _device.CloseDevice();

            return 0;
        }

        /// <summary>
        /// Builds the CSV name from the data file's base name with the directory dropped, or from
        /// fileName when one is given. It exports from selectionData.triggerStart to sampleCount,
        /// at the granularity taken from the stop settings.
        /// </summary>
        private void WriteCSVFile(string fileName)
        {
            string defaultFileName = Path.GetFileNameWithoutExtension(_setting.dataFile.FileName) + ".csv";
            if (fileName != null)
            {
                defaultFileName = fileName + ".csv";
            }
            ulong sampleStart = _setting.selectionData.triggerStart;
            ulong sampleEnd = _setting.selectionData.sampleCount;
            // Indexed directly by a channel|field mask key, with one slot for each 16-bit key
            // value below 0xFFFF.
            bool[] visible = new bool[0xFFFF];
            getVisible(ref visible);
            string[] fieldUnits = {"mA","mW","V",
                                   "mA","mW","V",
                                   "mA","mW","V"};

            FileExport.WriteCSVFileParams parameters = new FileExport.WriteCSVFileParams();
            parameters.fileName = defaultFileName;
            Console.WriteLine(parameters.fileName);
            parameters.sampleStart = sampleStart;
            parameters.sampleEnd = sampleEnd;
            parameters.granularity = (uint)_setting.triggerSettingStruct.stop.exportGranularity;
            parameters.visible = visible;
            parameters.timeUnit = "seconds";
            parameters.timeIndex = 0;
            parameters.currentIndex = 1;
            parameters.voltIndex = 0;
            parameters.powerIndex = 1;
            parameters.fieldUnits = fieldUnits;
            FileExport.WriteCSVFile(_setting, g_device, parameters);
        }
        /// <summary>
        /// Public overload: the caller chooses the sample range and granularity. A null fileName
        /// falls back to the data file's base name.
        /// </summary>
        public void WriteCSVFile(string fileName, ulong lowIndex, ulong highIndex, uint granularity)
        {
            string defaultFileName = Path.GetFileNameWithoutExtension(_setting.dataFile.FileName) + ".csv";
            if (fileName != null)
            {
                defaultFileName = fileName + ".csv";
            }
            ulong sampleEnd = _setting.selectionData.sampleCount;
            bool[] visible = new bool[0xFFFF];
            getVisible(ref visible);
            string[] fieldUnits = {"mA","mW","V",
                                   "mA","mW","V",
                                   "mA","mW","V"};

            FileExport.WriteCSVFileParams parameters = new FileExport.WriteCSVFileParams();
            parameters.fileName = defaultFileName;
            Console.WriteLine(parameters.fileName);
            parameters.sampleStart = lowIndex;
            parameters.sampleEnd = highIndex;
            parameters.granularity = granularity;
            parameters.visible = visible;
            parameters.timeUnit = "seconds";
            parameters.timeIndex = 0;
            parameters.currentIndex = 1;
            parameters.voltIndex = 0;
            parameters.powerIndex = 1;
            parameters.fieldUnits = fieldUnits;
            FileExport.WriteCSVFile(_setting, g_device, parameters);
        }

        /// <summary>
        /// Marks visible[channel|field] for every channel bit and every field bit present in the
        /// capture mask. A mask holding Main and AvgPwr sets visible[chanMain|fieldAvgPwr]. Entries
        /// are never cleared, so callers pass a fresh array.
        /// </summary>
        private void getVisible(ref bool[] visible)
        {
            ushort[] subheaders = { _setting.chanMain, _setting.chanUSB, _setting.chanAux };
            string[] headers = { "Main", "USB", "Aux" };
            ushort[] fields = { _setting.fieldAvgCurr, _setting.fieldAvgPwr, _setting.fieldAvgVolt, _setting.fieldMinCurr, _setting.fieldMinPwr, _setting.fieldMinVolt, _setting.fieldMaxCurr, _setting.fieldMaxPwr, _setting.fieldMaxVolt };

            for (int i = 0; i < subheaders.GetLength(0); i++)
            {
                for (int j = 0; j < fields.GetLength(0); j++)
                {
                    if ((_setting.captureDataMask & subheaders[i]) != 0)
                    {
                        ushort mask = (ushort)(subheaders[i] | fields[j]);
                        if ((_setting.captureDataMask & fields[j]) != 0)
                        {
                            visible[mask] = true;
                        }
                    }
                }
            }
        }

        #region HELPERS

        /// <summary>
        /// Writes a length byte, then at most maxLen characters, each cut to its low 8 bits, then
        /// zeros up to maxLen. The output is always 1 + maxLen bytes; "abc" with maxLen 5 writes 03
        /// 61 62 63 00 00.
        /// </summary>
        private void WritePaddedString(BinaryWriter wr, string str, byte maxLen)
        {
            byte stringLen = (byte)Math.Min(maxLen, str.Length);
            wr.Write((byte)stringLen);

            int i = 0;
            for (; i < stringLen; i++)
            {
                byte charToWrite = (byte)str[i];
                wr.Write((byte)charToWrite);
            }

            for (; i < maxLen; i++)
            {
                wr.Write((byte)0);
            }
        }


        void MissingCalObs(ref CalibratedObs obs)
        {
            obs.SetMissing(1);
        }
        void ZeroCalObs(ref CalibratedObs obs)
        {
            obs.SetZero();
        }
        #endregion

        #region THREAD

        /// <summary>
        /// Loops while _bThreadExit is true. Each time the event is signalled it processes the
        /// queued data and checks for the exit file. When the file exists, the loop ends and ewh is
        /// set; otherwise the event is reset for the next batch.
        /// </summary>
        public void ReadDataProc()
        {
            while (_setting._bThreadExit)
            {
                // A result of 0 means the event was signalled. A timeout loops back to re-test
                // _bThreadExit, so a stop is noticed within one timeout.
                if (Win32.WaitForSingleObject(_setting._event, _device.DEFAULT_TIMEOUT) == 0)
                {
                    if (_device != null)
                    {
                        HandleData(_device, _device._DataQueue.Count);

                        if (File.Exists(_setting.exitFile))
                        {
                            Console.WriteLine("Exit file detected, breaking loop");
                            _setting._bThreadExit = false;
                            ewh.Set();
                        }
                        else
                        {
                            Win32.ResetEvent(_setting._event);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Splits the capture mask into channel bits and field bits, and keeps each fieldMask entry
        /// that shares at least one bit of each. Entries keep setting.fieldMask order, and
        /// ValidateReadData relies on that order to find a point's column.
        /// </summary>
        public static ArrayList GetFieldMaskUint16Array()
        {
            ArrayList fields = new ArrayList();
            GlobalSetting setting = GlobalSetting.GetSettings();
            ushort subheader = (ushort)(setting.captureDataMask & setting.chanMask);
            ushort mask = (ushort)(setting.captureDataMask & ~setting.chanMask);
            for (int i = 0; i < setting.fieldMask.Length; i++)
            {
                ushort fieldSubheader = (ushort)(setting.fieldMask[i] & setting.chanMask);
                ushort fieldMask = (ushort)(setting.fieldMask[i] & ~setting.chanMask);
                if (((subheader & fieldSubheader) != 0) && ((mask & fieldMask) != 0))
                {
                    fields.Add(setting.fieldMask[i]);
                }
            }

            return fields;
        }

        /// <summary>
        /// Gives every field the dash style of its channel: Main solid, USB dashed, Aux dotted.
        /// Both marker keys are solid. Hashtable.Add throws on a duplicate key, so each
        /// channel|field combination must be distinct.
        /// </summary>
        public static Hashtable GetFieldMaskStyleArray()
        {
            Hashtable table = new Hashtable();

            GlobalSetting setting = GlobalSetting.GetSettings();
            DashStyle[] styles = { DashStyle.Solid, DashStyle.Dash, DashStyle.Dot };
            ushort[] headers = { setting.chanMain, setting.chanUSB, setting.chanAux };
            ushort[] fields = { setting.fieldMinPwr, setting.fieldAvgPwr, setting.fieldMaxPwr, setting.fieldMinCurr, setting.fieldAvgCurr, setting.fieldMaxCurr, setting.fieldMinVolt, setting.fieldAvgVolt, setting.fieldMaxVolt };

            for (int i = 0; i < headers.Length; i++)
            {
                for (int j = 0; j < fields.Length; j++)
                {
                    table.Add((ushort)(headers[i] | fields[j]), styles[i]);
                }
            }

            table.Add((ushort)(setting.chanMarker | setting.fieldMarker0), DashStyle.Solid);
            table.Add((ushort)(setting.chanMarker | setting.fieldMarker1), DashStyle.Solid);

            return table;
        }

        /// <summary>
        /// The colour follows the field position and not the channel, so every channel's minimum
        /// power is red and its average power blue. The markers use red and blue.
        /// </summary>
        public static Hashtable GetFieldMaskColorArray()
        {
            Hashtable table = new Hashtable();
            GlobalSetting setting = GlobalSetting.GetSettings();
            Color[] colors = { Color.Red, Color.Blue, Color.Green, Color.MediumTurquoise, Color.DarkOrange, Color.Olive, Color.Gold, Color.DarkViolet, Color.Black };
            ushort[] headers = { setting.chanMain, setting.chanUSB, setting.chanAux };
            ushort[] fields = { setting.fieldMinPwr, setting.fieldAvgPwr, setting.fieldMaxPwr, setting.fieldMinCurr, setting.fieldAvgCurr, setting.fieldMaxCurr, setting.fieldMinVolt, setting.fieldAvgVolt, setting.fieldMaxVolt };

            for (int i = 0; i < headers.Length; i++)
            {
                for (int j = 0; j < fields.Length; j++)
                {
                    table.Add((ushort)(headers[i] | fields[j]), colors[j]);
                }
            }

            table.Add((ushort)(setting.chanMarker | setting.fieldMarker0), Color.Red);
            table.Add((ushort)(setting.chanMarker | setting.fieldMarker1), Color.Blue);

            return table;
        }

        /// <summary>
        /// Every data line gets width 1.0 and both markers get width 4.0, under the same
        /// channel|field keys as the style and colour tables.
        /// </summary>
        public static Hashtable GetFieldMaskWidthArray()
        {
            Hashtable table = new Hashtable();

            GlobalSetting setting = GlobalSetting.GetSettings();
            ushort[] headers = { setting.chanMain, setting.chanUSB, setting.chanAux };
            ushort[] fields = { setting.fieldMinPwr, setting.fieldAvgPwr, setting.fieldMaxPwr, setting.fieldMinCurr, setting.fieldAvgCurr, setting.fieldMaxCurr, setting.fieldMinVolt, setting.fieldAvgVolt, setting.fieldMaxVolt };
            for (int i = 0; i < headers.Length; i++)
            {
                for (int j = 0; j < fields.Length; j++)
                {
                    ushort key = (ushort)(headers[i] | fields[j]);
                    table.Add(key, 1.0f);	// key--(fields+headers)
                }
            }

            table.Add((ushort)(setting.chanMarker | setting.fieldMarker0), 4.0f);
            table.Add((ushort)(setting.chanMarker | setting.fieldMarker1), 4.0f);

            return table;
        }

        /// <summary>
        /// Note: This function is called within a time critical event loop and must return as
        /// quickly as possible.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="size"></param>
        public void HandleData(Device device, int size)
        {
            // Packets are drained from the device queue into recvData. Newer firmware swizzles
            // each packet and processes it by hardware model; older firmware processes packets
            // directly.
            if (_device == null) { return; }
 
            List<byte[]> recvData = new List<byte[]>();
            _device.GetDataFromQueue(ref recvData);

            if (_device.checkFirmwareRevision)
            {
                foreach (byte[] packet in recvData)
                {

                    byte[] correctedPacket = _device.SwizzleUSB(packet);
                    if (_device.checkHardwareModel)
                    {
                        _device._engine.processUSBPacket(correctedPacket);
                    }
                    else
                    {
                        _device._engine.processLVUSBPacket(correctedPacket);
                    }
                }
            }
            else
            {
                foreach (byte[] packet in recvData)
                {
                    _device._engine.ProcessPacket(packet);
                }
            }

            ArrayList pPointArray = _device._engine.GetPointList();
            if (pPointArray == null || pPointArray.Count == 0)
            {
                return;
            }

            ArrayList pObsArray = _device._engine.GetCalObsList();
            if (pObsArray == null || pObsArray.Count == 0)
            {
                return;
            }

            bool is_fake_pt = false;
            // Points and calibrated observations are paired by index up to the shorter list, and
            // missing observations are skipped.
            for (int i = 0; i < Math.Min(pPointArray.Count, pObsArray.Count); i++)
            {
                newDataFilePoint pPoint = (newDataFilePoint)pPointArray[i];
                CalibratedObs pObs = (CalibratedObs)pObsArray[i];

                if (pObs != null && !pObs.isMissing)
                {
                    // Any point whose main average power is outside [min, max) ends the capture.
                    // With limits 0 and 5000, a value of 5000 fails while 4999.9 passes.
                    if (pObs.avgMainPower >= _setting.testMaxMainPower || pObs.avgMainPower < _setting.testMinMainPower)
                    {
                        _setting.exitCode = ExitCode.TestMinMaxPowerFailureInCaptureData;
                        Console.WriteLine("Exit On " + _setting.exitCode.ToString());

                        ewh.Set();

                        return;
                    }


                    //just need to fill the Field according to the trigger condition

                    bool fistTrigger = false;

                    // The start trigger is tested only until both CurState and CaptureState are
                    // true; fistTrigger is true only on the point where it fires.
                    if (!_setting.trggStart.CurState || !_setting.trggStart.CaptureState)
                    {
                        fistTrigger = _setting.trggStart.IsOK(pPoint, is_fake_pt);
                    }

                    //setup the point for capture
                    if (_setting.trggStart.CurState)
                    {
                        if (_setting.newCurBuffer == null)
                        {
                            _setting.newCurBuffer = new newDataFileBuffer(_setting.lCurBufferPos, _setting.fieldCount);
                        }

                        // On the first capturing point, the samples held before the trigger are
                        // copied into the buffer, and curvePointCount takes the count returned.
                        // Later points are appended one at a time.
                        if (!_setting.trggStart.CaptureState)
                        {
                            _setting.curvePointCount = _setting.trggStart.AddBufferBeforeTrigger(_setting.newCurBuffer, _setting.lCurBufferPos, _setting.fieldCount);
                        }
                        else
                        {
                            _setting.newCurBuffer.AddPoint(pPoint);
                            _setting.curvePointCount++;

                            // Every 10000 points the position advances (0 to 10000, say) and the
                            // buffer is dropped. A new buffer is created at the new position on
                            // the next point.
                            if (_setting.newCurBuffer.PointCount >= 10000)
                            {
                                _setting.prePos = (long)_setting.curvePointCount;

                                _setting.lCurBufferPos += 10000;

                                _setting.newCurBuffer.Clear();
                                _setting.newCurBuffer = null;
                            }
                        }
                    }

                    // The stop trigger is not tested on the point that fired the start. Once it
                    // reports both states, ewh is set and the rest of the batch is left
                    // unprocessed.
                    if (_setting.trggStart.CurState && _setting.trggStart.CaptureState && !fistTrigger)
                    {
                        _setting.trggStop.IsOK(pPoint, is_fake_pt);
                        if (_setting.trggStop.CurState && _setting.trggStop.CaptureState)
                        {
                            ewh.Set();
                            recvData.Clear();
                            Console.WriteLine("Exit On Trigger Stopped:{0}", _setting.curvePointCount);
                            return;
                        }

                    }
                }
            }

            _setting.prePos = (long)_setting.curvePointCount;

            recvData.Clear();
        }

        /// <summary>
        /// Stopped, packet-send, checksum and disconnect statuses stop and close the device and
        /// release the waiting thread. Any other status is only recorded.
        /// </summary>
        private void HandleStatus(Device device, NotificationStatus status)
        {
            switch (status)
            {
                case NotificationStatus.Stopped:
                case NotificationStatus.SentPacketError:
                case NotificationStatus.ChecksumError:
                case NotificationStatus.Disconnected:
                    Console.WriteLine("Exit On HandleStatus Stopped");
                    _device.StopCapture();
                    _device.CloseDevice();
                    ewh.Set();
                    return;
            }
            _errorStatus = status;
        }

        /// <summary>
        /// Returns false when no average-power field is captured, or at the first point whose main
        /// average power is outside [min, max). The exit code depends on whether a load file is in
        /// use. An empty buffer passes when average power is captured.
        /// </summary>
        public bool ValidateReadData(newDataFileBuffer buffer)
        {
            bool result = true;
            // Test pValue against max average power here:
            if ((_setting.captureDataMask & _setting.fieldAvgPwr) != 0)
            {
                ArrayList fieldMasks = GetFieldMaskUint16Array();
                for (int index = 0; index < (long)buffer.PointCount; index++)
                {
                    newDataFilePoint point = buffer.GetPoint(index);
                    float powerAvg = 0;
                    // The column is found by matching the main channel's average power against the
                    // ordered field list. If it is not captured, powerAvg stays 0.
                    for (int j = 0; j < fieldMasks.Count; j++)
                    {
                        // If the field list is [Main|AvgCurr, Main|AvgPwr], the value is read from
                        // column 1 of each point.
                        if ((ushort)fieldMasks[j] == (ushort)(_setting.chanMain | _setting.fieldAvgPwr))
                        {
                            powerAvg = point.Point[j];
                        }
                    }

                    if (powerAvg >= _setting.testMaxMainPower || powerAvg < _setting.testMinMainPower)
                    {
                        result = false;
                        _setting.exitCode = (_setting.loadFileName == null) ? ExitCode.TestMinMaxPowerFailureInCaptureData : ExitCode.LoadFileFailureTestMinMaxPower;
                        Console.WriteLine("Exit On " + _setting.exitCode.ToString());
                        break;
                    }
                }
            }
            else
            {
                result = false;
                Console.WriteLine("Exit On no Power Avg field(s) selected when test power.");
                _setting.exitCode = (_setting.loadFileName == null) ? ExitCode.TestMinMaxPowerFailureInCaptureData : ExitCode.LoadFileFailureTestMinMaxPower;
            }

            return result;
        }
    }
}
