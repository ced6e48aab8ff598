/*
 * Exposes a COM automation object that drives the power-monitor application in one of two modes:
 * through its main window (GUI mode), or through the Controller and Device singletons (no-GUI
 * mode). OpenApplication starts Program.ThreadMain on its own thread and polls until the window or
 * controller is up, then leaves the device disconnected. Callers then connect, configure, start
 * and stop sampling, read or export data, and finish with CloseApplication. Most members first
 * pass the E/C/R/NR/F guards, which throw or return false depending on ExceptionsAreEnabled.
 * Settings are shared through the GlobalSetting singleton, device values come from the Device
 * singleton's last status packet, and activity can be logged to LogFileName.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;
using System.Security.Permissions;

namespace PowerTool
{
	#region state    
    
    /// <summary>
    /// Registered for COM with a fixed class id and ProgId; the four events below reach COM clients
    /// through the IAutomationEvents source interface.
    /// </summary>
    [Guid("7DC013FC-D46C-4AD2-B01C-383176CBDDB8")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IAutomationEvents))]
    [ProgId("PowerTool.Automation")]
    [ComVisible(true)]
    public class Automation : PowerTool.IAutomation
    {
        #region automation members and readonly properties
        
        #region fields

        /// <summary>
        /// Wait-limit sentinel meaning no bound on polling; the bool overloads pass (uint)-1, which
        /// is this same value.
        /// </summary>
        private const uint Forever = 0xFFFFFFFF;
        /// <summary>
        /// Thread running Program.ThreadMain; OpenApplication starts a new one only while this is
        /// null.
        /// </summary>
        private volatile System.Threading.Thread _appThread = null;
		/// <summary>
		/// Log writer opened by the LogFileName setter with AutoFlush on; LogMessage writes to it
		/// only while _logFileName is non-empty.
		/// </summary>
		StreamWriter _sw = null;
        /// <summary>
        /// Set once in the constructor: automation is allowed only if no main window existed when
        /// this object was built.
        /// </summary>
        private bool _isEnabled = false;
        [ComVisible(false)]
        public static volatile Automation instance = null;
        /// <summary>
        /// Shared settings singleton holding run state, capture mask, output voltage, trigger and
        /// selection data for both modes.
        /// </summary>
        private GlobalSetting _setting = GlobalSetting.GetSettings();
        /// <summary>
        /// Device singleton; many getters read its _statusPacket, which UpdateStatus refreshes from
        /// the hardware.
        /// </summary>
        private Device _device = Device.Instance();
        /// <summary>
        /// In no-GUI mode, file name, capture mask, sampling and CSV export go through this
        /// singleton.
        /// </summary>
        private Controller _controller = Controller.Instance();
        /// <summary>
        /// When false, guards and range checks return false or drop the change instead of throwing,
        /// so callers can probe state without handling exceptions.
        /// </summary>
        private volatile bool _isExceptionEnabled = true;
        /// <summary>
        /// Sleep in milliseconds between polls in every wait loop; exposed as WaitInterval.
        /// </summary>
        private uint _waitTime = 1000;
        /// <summary>
        /// Stored by OpenApplication before the app thread starts, so that thread can read it
        /// through ReadIniFile.
        /// </summary>
        private bool _readIniFile = true;
		private string _logFileName = "";
        private SetParameters _Parameters = new SetParameters();

        #endregion
        #region events

        public event OnSampleStoppedEventHandler OnSampleStopped;
        public event OnDeviceDisconnectedEventHandler OnDeviceDisconnected;
        public event OnUnhandledExceptionEventHandler OnUnhandledException;
        public event OnApplicationClosedEventHandler OnApplicationClosed;

        #endregion
        #region guards

        /// <summary>
        /// Cleared by OpenApplication when GUI is false; then E passes without checking
        /// AutomationIsEnabled, and window members are skipped or return defaults.
        /// </summary>
        private bool _isGUI = true;
        /// <summary>
        /// Each guard returns true when its condition holds; otherwise it throws its own exception
        /// if exceptions are enabled, or returns false. E always passes in no-GUI mode.
        /// </summary>
        private bool E { get { bool r = false; if (!_isGUI) return true; if (!AutomationIsEnabled) { if (_isExceptionEnabled) { throw new AutomationNotEnabledException(); } } else { r = true; } return r; } }
        private bool C { get { bool r = false; if (!DeviceIsConnected) { if (_isExceptionEnabled) { throw new DeviceNotConnectedException(); } } else { r = true; } return r; } }
        private bool R { get { bool r = false; if (!SampleIsRunning) { if (_isExceptionEnabled) { throw new SampleIsNotRunningException(); } } else { r = true; } return r; } }
        private bool NR { get { bool r = false; if (SampleIsRunning) { if (_isExceptionEnabled) { throw new SampleIsRunningException(); } } else { r = true; } return r; } }
        private bool F { get { bool r = false; if (ApplicationIsOpen) { r = true; } else if (_isExceptionEnabled) { throw new NoFormAvailableException(); } return r; } }
		/// <summary>
		/// The combined guards use &amp;&amp;, so they stop at the first failing check, and with
		/// exceptions enabled that check's exception is thrown; e.g. ECNR on a disconnected device
		/// throws DeviceNotConnectedException before NR is tested.
		/// </summary>
		private bool EC { get { return E && C; } }
        private bool ENR { get { return E && NR; } }
        private bool ECR { get { return E && C && R; } }
        private bool ECNR { get { return E && C && NR; } }
        private bool EF { get { return E && F; } }

        #endregion
        #region readonly properties

        /// <summary>
        /// Holds the readIniFile flag from the latest OpenApplication call that started the app
        /// thread.
        /// </summary>
        [ComVisible(false)]
        public bool ReadIniFile { get { return _readIniFile; } }
        
        #endregion
        #region on stopped event

        /// <summary>
        /// Event raisers called from elsewhere in the application; each checks for subscribers
        /// first, because invoking an event with no handlers would throw a NullReferenceException.
        /// </summary>
        [ComVisible(false)]
        public void SampleStopped()
        {
            if (OnSampleStopped != null) { OnSampleStopped(); }
        }
        
        #endregion
        #region on device disconnected event
        
        [ComVisible(false)]
        public void DeviceDisconnected()
        {
			// Logs before raising, so the disconnect is recorded even with no subscribers.
			LogMessage("Device disconnected");
            if (OnDeviceDisconnected != null) { OnDeviceDisconnected(); }
        }
        
        #endregion
        #region on unhandled exception event        
       
        [ComVisible(false)]
        public void UnhandledException(System.Exception e)
        {
			LogMessage("Unhandled exception: " + e.Message);
            if (OnUnhandledException != null) { OnUnhandledException(e); }
        }

        #endregion
        #region on application closed event  
        		
        [ComVisible(false)]
        public void ApplicationClosed()
        {
			LogMessage("Application closed");
            // Hands subscribers the exit code currently held in settings.
            if (OnApplicationClosed != null) { OnApplicationClosed(_setting.exitCode); }
        }
        
        #endregion
        #region helper methodss 
        
        /// <summary>
        /// Clicks a button even while it is disabled. PerformClick raises Click only on an enabled
        /// control, so the button is enabled for the click and then restored to its prior state.
        /// </summary>
        private void ButtonClick(Button button)
        {
            bool wasEnabled = button.Enabled;
            button.Enabled = true;
            button.PerformClick();
            button.Enabled = wasEnabled;
        }
        
        /// <summary>
        /// Resynchronises communication with a connected device. While holding the pmapi lock, it
        /// purges the handle, sends a stop packet, and reads packets until GetPacket returns zero
        /// or less, so queued data is discarded. The lock is released in finally even if a call
        /// throws.
        /// </summary>
        private void ResetComm()
        {
            if (DeviceIsConnected)
            {
                byte[] additionalDataBuf = new byte[128];
                uint result;
                pmapi.Lock();
                try
                {
                	pmapi.Purge  (_device._handle);
					result = pmapi.SendStopPacket(_device._handle);
                    while (pmapi.GetPacket(_device._handle, additionalDataBuf, 10) > 0) { } // flush USB
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
        }
		
        #endregion
        #endregion

        #region constructor

        public Automation()
        {
            // Records itself as the static instance, turns off device scanning and skips the
            // wait-for-Enter prompt on exit. _isGUI is still true here, so ApplicationIsOpen tests
            // FormPowerTool.instance: automation is enabled only when no window exists yet.
            instance = this;
            _setting.deviceScanningState = false;
            _isEnabled = !ApplicationIsOpen;
            _setting.noExitWait = true;
        }
        
        #endregion
        #region readonly properties

        public bool AutomationIsEnabled { get { return _isEnabled; } }
        
        #endregion
        #region get/set properties

        /// <summary>
        /// In no-GUI mode, reads return false and writes are ignored. The setter acts only when the
        /// value differs from the current one, and it logs the value read back afterwards.
        /// </summary>
        public bool Visible
        {
            get { if (!_isGUI) return false; return EF && FormPowerTool.instance.Visible; }
            set
            {
                if (!_isGUI) { LogMessage("Running in no GUI mode.  Visible parameter is always false."); return; }
                if (value != Visible) { LogMessage("Setting Visible=" + value.ToString()); if (EF) { FormPowerTool.instance.SetVisible(value); } LogMessage("Visible is now " + Visible.ToString()); }
            }
        }
		
        public WindowState WindowState
        {
            get {
            	// In no-GUI mode this throws whatever ExceptionsAreEnabled says. When the form
            	// guard fails without throwing, -1 is cast to the enum, a value outside its
            	// defined states.
            	if (!_isGUI) { throw new Exception(); }
            	System.Windows.Forms.FormWindowState val = (System.Windows.Forms.FormWindowState)(-1);
            	if (EF) { val = FormPowerTool.instance.WindowState; }
            	return (PowerTool.WindowState)val; }
            set
            {
                if (!_isGUI) { throw new Exception(); }
                if (value != WindowState) { LogMessage("Setting WindowState=" + value.ToString()); if (EF) { FormPowerTool.instance.SetWindowState((System.Windows.Forms.FormWindowState)value); } LogMessage("WindowState is now " + value.ToString()); }
            }
        }

		/// <summary>
		/// In GUI mode the device counts as connected only while the main window also exists.
		/// </summary>
		public bool DeviceIsConnected { get { if (_isGUI) return ApplicationIsOpen && _device != null && _device.IsOpened; else return _device != null && _device.IsOpened; } }
		
        /// <summary>
        /// GUI mode needs both the form's running flag and a non-zero run state. No-GUI mode
        /// compares the device's current state object with the Run singleton.
        /// </summary>
        public bool SampleIsRunning { get { if (_isGUI) return ApplicationIsOpen && FormPowerTool.instance._isRunning && (int)_setting.runState != 0; else return _device.getState() == Run.Instance(); } }
        public ushort DeviceSerialNumber
        {
            get
            {
                // The serial comes from a fresh status refresh, unless a sample is running, when
                // the last status packet is used. GUI mode also stores the string in settings, and
                // a parse failure yields 0; in no-GUI mode ushort.Parse can throw.
                ushort deviceSerialNumber=0; LogMessage("Getting DeviceSerialNumber");
            	if (!_isGUI) { _device.UpdateStatus(pmapi.PacketType.oldStatus); return ushort.Parse(_device.SerialNumber); }
                if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } try { deviceSerialNumber=ushort.Parse(_setting.serialNumber=_device.SerialNumber); } catch { deviceSerialNumber=0; } }
                LogMessage("DeviceSerialNumber == " + deviceSerialNumber.ToString()); return deviceSerialNumber;
            }
        }
        public ExitCode ExitCode { get { return _setting.exitCode; } }
        
        public string FileName
        {
            // No-GUI mode asks the controller; GUI mode uses the loaded data file, or an empty
            // string when none is loaded.
            get { string fileName = ""; if (!_isGUI) { fileName = _controller.getFileName(); } else if (_setting.dataFile != null) { fileName = _setting.dataFile.FileName; } return fileName; }
        }

        public PowerToolStatus PowerToolStatus
        {
            get {
				// Turns exceptions off while reading, so guarded getters return their defaults
				// instead of throwing; this gives a snapshot even with no device or window. The
				// caller's setting is restored before returning.
				bool exceptionsEnabled = ExceptionsAreEnabled;
                ExceptionsAreEnabled = false;
                PowerToolStatus s = default(PowerToolStatus);
                s.ApplicationIsOpen = ApplicationIsOpen;
                s.DeviceIsConnected = DeviceIsConnected;
                s.SampleIsRunning = SampleIsRunning;
                s.DeviceSerialNumber = DeviceSerialNumber;
                s.HasData = HasData;
                s.SelectionData = SelectionData;
                s.CalibrationStatus = CalibrationStatus;
                s.ExitCode = ExitCode;
                s.FileName = FileName;
                s.Visible = Visible;
                s.WindowState = WindowState;
                s.PowerUpTime = PowerUpTime;
                s.PowerUpCurrentLimit = PowerUpCurrentLimit;
                s.RunTimeCurrentLimit = RunTimeCurrentLimit;
                s.UsbPassthroughMode = UsbPassthroughMode;
                s.TempDirectory = TempDirectory;
                s.MainFineResistorOffset = MainFineResistorOffset;
                s.MainCoarseResistorOffset = MainCoarseResistorOffset;
                s.UsbFineResistorOffset = UsbFineResistorOffset;
                s.UsbCoarseResistorOffset = UsbCoarseResistorOffset;
                s.AuxFineResistorOffset = AuxFineResistorOffset;
                s.AuxCoarseResistorOffset = AuxCoarseResistorOffset;
                s.MainFineScale = MainFineScale;
                s.MainCoarseScale = MainCoarseScale;
                s.UsbFineScale = UsbFineScale;
                s.UsbCoarseScale = UsbCoarseScale;
                s.AuxFineScale = AuxFineScale;
                s.AuxCoarseScale = AuxCoarseScale;
                s.MainFineZeroOffset = MainFineZeroOffset;
                s.MainCoarseZeroOffset = MainCoarseZeroOffset;
                s.UsbFineZeroOffset = UsbFineZeroOffset;
                s.UsbCoarseZeroOffset = UsbCoarseZeroOffset;
                // The voltage bounds depend only on the hardware model: 0.8 to 13.5 V on the HV
                // model (checkHardwareModel), 2.0 to 4.55 V on the other, as the setter checks.
                s.minVoltage = _device.checkHardwareModel ? 0.8f : 2.0f;
                s.maxVoltage = _device.checkHardwareModel ? 13.5f : 4.55f;
                // Every remaining field is filled from the matching property, with the same device
                // refreshes and guards as a direct read.
                s.TriggerSetting = TriggerSetting;
                s.VoltageChannel = VoltageChannel;
                s.CaptureMainCurrent = CaptureMainCurrent;
                s.CaptureUsbCurrent = CaptureUsbCurrent;
                s.CaptureAuxCurrent = CaptureAuxCurrent;
                s.MainOutputVoltageSetting = MainOutputVoltageSetting;
                s.EnableMainOutputVoltage = EnableMainOutputVoltage;
                s.BatterySize = BatterySize;
                s.DeviceCount = DeviceCount;
                s.HardwareRevision = HardwareRevision;
                s.FirmwareVersion = FirmwareVersion;
                s.ProtocolVersion = ProtocolVersion;
                s.SoftwareVersion = SoftwareVersion;
                s.TotalSampleCount = TotalSampleCount;
                s.MissingSampleCount = MissingSampleCount;
                s.CaptureDate = CaptureDate;
                s.Height = Height;
                s.Width = Width;
                s.Left = Left;
                s.Top = Top;
                ExceptionsAreEnabled = exceptionsEnabled;
                return s;
            }
        }
		
        // software interface properties
        public bool ApplicationIsOpen { get { if (_isGUI) return FormPowerTool.instance != null; else return _controller != null; } }
        /// <summary>
        /// True once the device handle equals INVALID_HANDLE_VALUE; CloseApplication waits for
        /// this.
        /// </summary>
        public bool CommunicationsClose { get { return (IntPtr)_device._handle == Win32.INVALID_HANDLE_VALUE; } }
        public bool ExceptionsAreEnabled { get { return _isExceptionEnabled; } set { _isExceptionEnabled = value; } }
		// hardware properties
        public byte PowerUpTime { get { byte powerUpTime=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } powerUpTime=_device._statusPacket.powerupTime; } return powerUpTime; } set { if (value != PowerUpTime) { LogMessage("Setting PowerUpTime=" + value.ToString()); if (ECNR) { _device.SetPowerUpTime(value); } LogMessage("PowerUpTime is now " + PowerUpTime.ToString()); } } }
        public float PowerUpCurrentLimit
        {
            // Returns 0 while a sample runs, because the value is read only after a fresh status
            // refresh; amps_from_raw converts the raw packet field to amps.
            get { float powerUpCntLimit=0; if (EC && !SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); powerUpCntLimit = _device.amps_from_raw(_device._statusPacket.powerupCurrentLimit); } return powerUpCntLimit; }
            set { if (value != PowerUpCurrentLimit) { LogMessage("Setting PowerUpCurrentLimit=" + value.ToString()); if (ECNR) {  
			// Devices passing checkFirmwareRevision accept 0 to 15.625 A, others 0 to 8 A. An
			// out-of-range value throws when exceptions are enabled; otherwise it is dropped
			// silently.
			if (_device.checkFirmwareRevision) { if (value < 0 || value > 15.625) {if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetPowerUpCurrentLimit(value); } }  
			else { if (value < 0 || value > 8) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetPowerUpCurrentLimit(value); } } 
			}  LogMessage("PowerUpCurrentLimit is now " + PowerUpCurrentLimit.ToString()); } }
        }
        // new offsets
        public uint MainFineScale { get { return _device._statusPacket.mainFineScale; } set { _device.setMainFineScale((int)value); } }
        public uint MainCoarseScale { get { return _device._statusPacket.mainCoarseScale; } set { _device.setMainCoarseScale((int)value); } }
        public uint UsbFineScale { get { return _device._statusPacket.usbFineScale; } set { _device.setUsbFineScale((int)value); } }
        public uint UsbCoarseScale { get { return _device._statusPacket.usbCoarseScale; } set { _device.setUsbCoarseScale((int)value); } }
        public uint AuxFineScale { get { return _device._statusPacket.auxFineScale; } set { _device.setAuxFineScale((int)value); } }
        public uint AuxCoarseScale { get { return _device._statusPacket.auxCoarseScale; } set { _device.setAuxCoarseScale((int)value); } }
		// zero
        public short MainFineZeroOffset { get { return _device._statusPacket.mainFineZeroOffset; } set { _device.SetMainFineZeroOffset(value); } }
        public short MainCoarseZeroOffset { get { return _device._statusPacket.mainCoarseZeroOffset; } set { _device.SetMainCoarseZeroOffset(value); } }
        public short UsbFineZeroOffset { get { return _device._statusPacket.USBFineZeroOffset; } set { _device.SetUSBFineZeroOffset(value); } }
        public short UsbCoarseZeroOffset { get { return _device._statusPacket.USBCoarseZeroOffset; } set { _device.SetUSBCoarseZeroOffset(value); } }

        public float RunTimeCurrentLimit
        {
            // Unlike PowerUpCurrentLimit, during a run this converts the last cached status packet
            // instead of returning 0.
            get { float runTimeLimit=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } runTimeLimit=_device.amps_from_raw(_device._statusPacket.runtimeCurrentLimit); } return runTimeLimit; }
            set { if (value != RunTimeCurrentLimit) { LogMessage("Setting RunTimeCurrentLimit=" + value.ToString()); if (ECNR) { 
			if (_device.checkFirmwareRevision) { if (value < 0 || value > 15.625) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetRunTimeCurrentLimit(value); } }  
			else { if (value < 0 || value > 8) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetRunTimeCurrentLimit(value); } } 
			} LogMessage("RunTimeCurrentLimit is now " + RunTimeCurrentLimit.ToString()); } }
        }
        
        public UsbPassthroughMode UsbPassthroughMode
        {
            // Defaults to Auto when the guards fail without throwing; the status refresh is
            // skipped while sampling.
            get { LogMessage("Getting UsbPassthroughMode"); UsbPassthroughMode mode = UsbPassthroughMode.Auto; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } mode = _device._statusPacket.usbPassthroughMode; } LogMessage("UsbPassthroughMode returning " + mode.ToString()); return mode; }
            // Any mode whose byte value is 4 or less is accepted. The display is refreshed whether
            // or not the change was applied.
            set { if (value != UsbPassthroughMode) { LogMessage("Setting UsbPassthroughMode=" + value.ToString()); bool passthrough = false; if ((byte)value <= 4) { passthrough = true; } if (ECNR) { if (!passthrough) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetUsbPassthroughMode(value); } } RefreshDisplay(); LogMessage("UsbPassthroughMode is now " + UsbPassthroughMode.ToString()); } }
        }
        
        public string TempDirectory
        {
            // Although it is a stored setting, reading it needs a connected device; otherwise it
            // returns an empty string.
            get { string tempDirectory=""; if (EC) { tempDirectory=_setting.tempDirectory; } return tempDirectory; }
            // The directory must already exist; nothing is created. The setting changes only when
            // connected and idle.
            set { if (value != TempDirectory) { LogMessage("Setting TempDirectory=" + value.ToString()); string directory = value; if (ECNR) { if (!Directory.Exists(directory)) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _setting.tempDirectory = directory; } } LogMessage("TempDirectory is now " + TempDirectory.ToString()); } }
        }
        
        public float MainFineResistorOffset
        {
            // The result is 0.05 plus the signed raw offset times 0.0001; e.g. a raw 12 gives
            // 0.0512.
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.0500f + _device._statusPacket.mainFineResistorOffset * 0.0001f; } return val; }
            // Inverts the getter: (0.0512 - 0.05) * 10000 = 12, stored as sbyte. The accepted
            // range 0.0372 to 0.0627 corresponds to raw offsets of about -128 to 127, the sbyte
            // range.
            set { if (value != MainFineResistorOffset) { LogMessage("Setting MainFineResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0372f || value > 0.0627f) {if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetMainResistorOffsetFine((sbyte)((value - 0.05f) * 10000.0f)); } } LogMessage("MainFineResistorOffset is now " + MainFineResistorOffset.ToString()); } }
        }
        
        public float MainCoarseResistorOffset
        {
            // Uses the same 0.05 base, 0.0001 step and range as the fine offset; only the device
            // field and setter differ.
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.0500f + _device._statusPacket.mainCoarseResistorOffset * 0.0001f; } return val; }
            set { if (value != MainCoarseResistorOffset) { LogMessage("Setting MainCoarseResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0372f || value > 0.0627f) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetMainResistorOffsetCoarse((sbyte)((value - 0.05f) * 10000.0f)); } } LogMessage("MainCoarseResistorOffset is now " + MainCoarseResistorOffset.ToString()); } }
        }
        
        public float UsbFineResistorOffset
        {
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.0500f + _device._statusPacket.usbFineResistorOffset * 0.0001f; } return val; }
            // The log line after the change prints the requested value, not a value read back from
            // the device.
            set { if (value != UsbFineResistorOffset) { LogMessage("Setting UsbFineResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0372f || value > 0.0627f) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetUsbResistorOffsetFine((sbyte)((value - 0.05f) * 10000.0f)); } } LogMessage("UsbFineResistorOffset is now " + value.ToString()); } }
        }
        
        public float UsbCoarseResistorOffset
        {
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.0500f + _device._statusPacket.usbCoarseResistorOffset * 0.0001f; } return val; }
            set { if (value != UsbCoarseResistorOffset) { LogMessage("Setting UsbCoarseResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0372f || value > 0.0627f) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetUsbResistorOffsetCoarse((sbyte)((value - 0.05f) * 10000.0f)); } } LogMessage("UsbCoarseResistorOffset is now " + value.ToString()); } }
        }
        
        public float AuxFineResistorOffset
        {
            // Aux offsets use a 0.1 base instead of 0.05; e.g. a raw -5 gives 0.0995.
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.1000f + _device._statusPacket.auxFineResistorOffset * 0.0001f; } return val; }
            // The range 0.0872 to 0.1127 maps to raw offsets of about -128 to 127; e.g. 0.1050 is
            // stored as 50.
            set { if (value != AuxFineResistorOffset) { LogMessage("Setting AuxFineResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0872f || value > 0.1127f) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetAuxResistorOffsetFine((sbyte)((value - 0.1f) * 10000.0f)); } } LogMessage("AuxFineResistorOffset is now " + AuxFineResistorOffset.ToString()); } }
        }
        
        public float AuxCoarseResistorOffset
        {
            get { float val=0; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } val=0.1000f + _device._statusPacket.auxCoarseResistorOffset * 0.0001f; } return val; }
            set { if (value != AuxCoarseResistorOffset) { LogMessage("Setting AuxCoarseResistorOffset=" + value.ToString()); if (ECNR) { if (value < 0.0872f || value > 0.1127f) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _device.SetAuxResistorOffsetCoarse((sbyte)((value - 0.1f) * 10000.0f)); } } LogMessage("AuxCoarseResistorOffset is now " + AuxCoarseResistorOffset.ToString()); } }
        }
        
        public string TriggerSetting
        {
            // Only the automation guard applies, so the trigger code can be read with no device
            // connected.
            get { string triggerSetting=""; if (E) { triggerSetting=_setting.triggerSettingCode; } return triggerSetting; }
            set { if (value != TriggerSetting) { LogMessage("Setting TriggerSetting=" + value.ToString()); if (ENR) { 
            	// A code that CodeToTriggerSetting cannot parse (it returns null) is rejected.
            	// Otherwise the code and parsed struct are stored together, and trggStart/trggStop
            	// are recomputed from the struct before the display refresh, so all three stay
            	// consistent.
            	TriggerSetting trigger = TriggerCodeAnalyzer.CodeToTriggerSetting(value); if (trigger == null) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _setting.triggerSettingCode = value; _setting.triggerSettingStruct = trigger; Controller.CalTriggerClass(ref _setting.trggStart, ref _setting.trggStop, _setting.triggerSettingStruct); RefreshDisplay(); } } LogMessage("TriggerSetting is now " + TriggerSetting.ToString()); } }
        }
        
        
        public Channel VoltageChannel
        {
            // Devices passing checkFirmwareRevision report the channel as measurementDataset: 0 is
            // Main, 1 or 2 is Aux, and any other value keeps the Main default. Other devices
            // report it in bit 3 (0x08) of the leds byte, where a set bit means Aux. This getter
            // never returns USB.
            get { Channel channel=Channel.Main; if (EC) { if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); } if (_device.checkFirmwareRevision) { byte muxState = _device._statusPacket.measurementDataset; switch (muxState) { case 0: channel = Channel.Main; break; case 1: case 2: channel = Channel.Aux; break; } } else { channel = (_device._statusPacket.leds & 0x08) != 0 ? Channel.Aux : Channel.Main; } } return channel; }
            // An enum value outside the three channels throws whatever ExceptionsAreEnabled says.
            // The closing log line reports the requested value.
            set { if (value != VoltageChannel) { LogMessage("Setting VoltageChannel=" + value.ToString()); if (ECNR) { switch (value) { case Channel.Main: _device.SetVoltageChannel(Channel.Main); break; case Channel.Aux: _device.SetVoltageChannel(Channel.Aux); break; case Channel.USB: _device.SetVoltageChannel(Channel.USB); break; default: throw new InvalidValueException(); } RefreshDisplay(); } LogMessage("VoltageChannel is now " + value.ToString()); } }
        }
        
        public bool CaptureMainCurrent
        {
            // No-GUI mode asks the controller, comparing single-argument AddMask against the
            // channel bit. GUI mode tests that bit in captureDataMask.
            get { bool captureCurrent=false; if (!_isGUI) { return _controller.AddMask(_setting.chanMain) == _setting.chanMain; } if (E) { captureCurrent = (_setting.captureDataMask & _setting.chanMain) != 0; } return captureCurrent; }
            // Clearing uses the complement cast to ushort; e.g. a mask of 0x0007 with channel bit
            // 0x0002 cleared becomes 0x0005.
            set { if (value != CaptureMainCurrent) { LogMessage("Setting CaptureMainCurrent=" + value.ToString()); if (!_isGUI) { _controller.AddMask(_setting.chanMain, value); } else if (ENR) { if (value) _setting.captureDataMask |= _setting.chanMain; else _setting.captureDataMask &= (ushort)~_setting.chanMain; RefreshDisplay(); } LogMessage("CaptureCurrent is now " + CaptureMainCurrent.ToString()); } }
        }
        
        public bool CaptureUsbCurrent
        {
            get { bool captureCurrent=false; if (!_isGUI) { return _controller.AddMask(_setting.chanUSB) == _setting.chanUSB; } if (E) { captureCurrent = (_setting.captureDataMask & _setting.chanUSB) != 0; } return captureCurrent; }
            set { if (value != CaptureUsbCurrent) { LogMessage("Setting CaptureUsbCurrent=" + value.ToString()); if (!_isGUI) { _controller.AddMask(_setting.chanUSB, value); } else if (ENR) { if (value) _setting.captureDataMask |= _setting.chanUSB; else _setting.captureDataMask &= (ushort)~_setting.chanUSB; RefreshDisplay(); } LogMessage("CaptureUsbCurrent is now " + value.ToString()); } }
        }
        
        public bool CaptureAuxCurrent
        {
            get { bool captureCurrent = false; if (!_isGUI) { return _controller.AddMask(_setting.chanAux) == _setting.chanAux; } if (E) { captureCurrent = (_setting.captureDataMask & _setting.chanAux) != 0; } return captureCurrent; }
            // Here the no-GUI branch also sits behind ENR, so in either mode the change is refused
            // while sampling.
            set { if (value != CaptureAuxCurrent) { LogMessage("Setting CaptureAuxCurrent=" + value.ToString()); if (ENR) { if (!_isGUI) { _controller.AddMask(_setting.chanAux, value); } else if (value) { _setting.captureDataMask |= _setting.chanAux; } else { _setting.captureDataMask &= (ushort)~_setting.chanAux; } RefreshDisplay(); } LogMessage("CaptureAuxCurrent is now " + value.ToString()); } }
        }

        public float MainOutputVoltageSetting
        {
            // Every branch returns the stored vout setting; the device is not queried.
            get { float mainOutputVoltageSetting=0; if (E) { if (!DeviceIsConnected) { mainOutputVoltageSetting=_setting.vout; } else { if (_device.checkFirmwareRevision) { mainOutputVoltageSetting=_setting.vout; } else { mainOutputVoltageSetting=_setting.vout; } } } return mainOutputVoltageSetting; }
            // Accepts values above the minimum (0.8 V on the HV model, 2.01 V otherwise) up to the
            // model's configured maximum. HV firmware takes volts times 1048576, e.g. 3.7 V
            // becomes 3879731; older firmware takes hundredths above 2 V, e.g. 3.7 V becomes 170.
            // In no-GUI mode an out-of-range value throws regardless of ExceptionsAreEnabled. In
            // GUI mode it is ignored, and while the output is disabled the value is only stored
            // for EnableMainOutputVoltage to apply later.
            set { float maxVoltage=_device.checkHardwareModel ? _setting.maxHVVoltage : _setting.maxLVVoltage; float minVoltage=_device.checkHardwareModel ? 0.8f : 2.01f; LogMessage("Setting MainOutputVoltageSetting=" + value.ToString()); if (!_isGUI) { if (value > minVoltage && value <= maxVoltage) { if (DeviceIsConnected && _device.checkFirmwareRevision) { _device.SetHvVout((int)(value * 1048576.0f)); } else if (DeviceIsConnected) { _device.SetVout((byte)(100 * (value - 2.0f))); } } else { throw new InvalidValueException(); } _setting.vout = value; } else if (ECNR && value > minVoltage && value <= maxVoltage) { if (EnableMainOutputVoltage) { _setting.vout = value; if (DeviceIsConnected && _device.checkFirmwareRevision) { _device.SetHvVout((int)(value * 1048576.0f)); } else if (DeviceIsConnected) { _device.SetVout((byte)(100 * (value - 2.0f))); } } else { _setting.vout = value; } } LogMessage("MainOutputVoltageSetting is now " + MainOutputVoltageSetting.ToString()); }
        }
        
        public bool EnableMainOutputVoltage
        {
            // When connected and idle, reads the real state. HV firmware is queried for its
            // voltage setting, a 4-byte reply read as Int32, and counts as enabled above 0; older
            // firmware counts as enabled when bit 0 of pmStatus is clear. The result is cached in
            // settings. While sampling this returns false; when disconnected it returns the cached
            // flag.
            get { bool enableMainOutputVoltage=false; if (E) { if (!DeviceIsConnected) { enableMainOutputVoltage = _setting.voutEnable; } else { if (SampleIsRunning) { return enableMainOutputVoltage; } else if (_device.checkFirmwareRevision) { _device._statusPacket.HVmainVoltageSetting = System.BitConverter.ToInt32(pmapi.PM_SendUSBPacket(_device, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0); enableMainOutputVoltage = _setting.voutEnable = _device._statusPacket.HVmainVoltageSetting > 0; } else { _device.UpdateStatus(pmapi.PacketType.oldStatus); enableMainOutputVoltage = _setting.voutEnable = (_device._statusPacket.pmStatus & 0x01) == 0; } } } return enableMainOutputVoltage; }
            // Disabling writes 0 to the device at once, with no guard and no log line before it.
            // Enabling stores the flag and, if connected, re-sends the stored vout in the same
            // encoding that MainOutputVoltageSetting uses.
            set { if (value==false) { if (_device.checkFirmwareRevision) { _device.SetHvVout(0); } else { _device.SetVout(0); } }  else { LogMessage("Setting EnableMainOutputVoltage=" + value.ToString()); if (ENR) { _setting.voutEnable = value; if (DeviceIsConnected) { if (_device.checkFirmwareRevision) { int hv = (int)(_setting.vout * 1048576.0f); _device.SetHvVout(hv); } else { int v = 0; v = (int)(100 * (_setting.vout - 2.0f)); _device.SetVout(v); } } RefreshDisplay(); } } LogMessage("EnableMainOutputVoltage is now " + EnableMainOutputVoltage.ToString()); }
        }

        public bool HasData
        {
            get {
                // No-GUI mode has data once the controller's sampleEnd is non-zero; GUI mode has
                // data when the selection holds any samples.
                bool hasData=false; if (!_isGUI) { return _controller.sampleEnd != 0; }
                if (EF) { hasData=_setting.selectionData.sampleCount != 0; }
                return hasData; }
        }
        public CalibrationStatus CalibrationStatus { get { return _setting.calStatus; } }
        
        public uint BatterySize
        {
            get { uint size=0; if (E) { size = _setting.batterySize; } return size; }
            // Accepts 1 to 9000 inclusive; 0 and anything larger are rejected.
            set { if (value != BatterySize) { LogMessage("Setting BatterySize=" + value.ToString()); if (ENR) { if (value < 1 || value > 9000) { if (_isExceptionEnabled) { throw new InvalidValueException(); } } else { _setting.batterySize = value; RefreshDisplay(); } } LogMessage("BatterySize is now " + BatterySize.ToString()); } }
        }
        
        public SelectionData SelectionData
        {
            // No-GUI mode takes the controller's selection; GUI mode takes the one in settings.
            // Either can be null when nothing is available.
            get { SelectionData selectionData=null; if (!_isGUI) { selectionData = _controller.SelectionData; } else if (E) { selectionData = _setting.selectionData; } return selectionData; }
        }
        /// <summary>
        /// Passes 32 to pmapi, the same table size EnumerateDevices uses.
        /// </summary>
        public uint DeviceCount { get { uint deviceCount=0; if (E) { deviceCount=pmapi.GetDeviceCount(32); } return deviceCount; } }
		public uint WaitInterval { get { return _waitTime; } set { _waitTime=value; } }
		//
		public HardwareRevision HardwareRevision
		{
			get {
				HardwareRevision hardwareRevision=(HardwareRevision)0;
				// The status refresh runs before any guard, unless a sample is running, in which
				// case the cached packet is used.
				if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); }
				if (!_isGUI) { hardwareRevision=(HardwareRevision)_device._statusPacket.hardwareRevision; }
				else if (EC) {
					if (_device.checkFirmwareRevision) { 
						hardwareRevision=(HardwareRevision)_device._statusPacket.hardwareRevision; }
					else { 
						hardwareRevision=(HardwareRevision)_device._statusPacket.hardwareRevision; } }
				return hardwareRevision; } }
		/// <summary>
		/// Unguarded firmware read: refreshes status when idle, then returns the packet's firmware
		/// byte.
		/// </summary>
		public byte firmwareRetrieve () 
		{ 
			if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); }
			return _device._statusPacket.firmwareVersion; }
		
		// Hardware, firmware version
		public byte FirmwareVersion { get { byte firmwareVersion=0; if (!_isGUI) { firmwareVersion=_device._statusPacket.firmwareVersion; } else if (EC) {firmwareVersion = _device._statusPacket.firmwareVersion; } return firmwareVersion; } }
		public byte ProtocolVersion
		{
			get {
				byte protocolVersion=0;
				// Like HardwareRevision, refreshes status before the guards unless a sample is
				// running.
				if (!SampleIsRunning) { _device.UpdateStatus(pmapi.PacketType.oldStatus); }
				if (!_isGUI) { protocolVersion=_device._statusPacket.protocolVersion; }
				else if (EC) {
					if (_device.checkFirmwareRevision) { 
					protocolVersion=_device._statusPacket.protocolVersion; }
					else { 
					protocolVersion=_device._statusPacket.protocolVersion; }}
				return protocolVersion; }
		}
        /// <summary>
        /// Copies the four components of PowerToolVersion.Current and needs no guard or device.
        /// </summary>
        public SoftwareVersion SoftwareVersion { get { SoftwareVersion softwareVersion = new SoftwareVersion(); softwareVersion.Major = PowerToolVersion.Current.Major; softwareVersion.Minor = PowerToolVersion.Current.Minor; softwareVersion.Build = PowerToolVersion.Current.Build; softwareVersion.Revision = PowerToolVersion.Current.Revision; return softwareVersion; } }
        
        
        
        /// <summary>
        /// Both modes read the selection's sample count from settings; GUI mode also requires the
        /// form guard.
        /// </summary>
        public ulong TotalSampleCount { get { ulong s=0; if (!_isGUI) { s = _setting.selectionData.sampleCount; } else if (EF) { s = _setting.selectionData.sampleCount; } return s; } }
		public ulong MissingSampleCount { get { ulong s=0; if (!_isGUI) { s=_controller.missingSampleCount; } if (EF) { s=_setting.selectionData.missingCount; } return s; } }
        /// <summary>
        /// Returns the hardware sample rate stored in settings once the connection guard passes.
        /// </summary>
        public uint SampleRate { get { uint s=0; if (EC) { s=(uint)_setting.hwSampleRate; } return s; } }
		
        
        
        public DateTime CaptureDate        
        {
            // Prefers the binary capture date stored in settings. Otherwise it parses the
            // status-bar text after removing every character before the first digit, so a text
            // label prefix is dropped. Returns DateTime.FromBinary(0) when the window or label is
            // missing, or when neither source has a value; DateTime.Parse can throw on text it
            // cannot read.
            get { DateTime date=DateTime.FromBinary(0);
            	if (FormPowerTool.instance != null && FormPowerTool.instance.toolStripStatusLabelDate != null) {
            		string date_str=FormPowerTool.instance.toolStripStatusLabelDate.Text.Trim();
            		for (; !string.IsNullOrEmpty(date_str) && !Char.IsDigit(date_str[0]); date_str=date_str.Remove(0,1)) { }
            		date=_setting.captureDate != 0 ? DateTime.FromBinary(_setting.captureDate) : !string.IsNullOrEmpty(date_str) ? DateTime.Parse(date_str) : DateTime.FromBinary(0); }
            	return date; }
        }
        // automation window control
        public int Height { get { int height=0; if (E && FormPowerTool.instance != null) { height=FormPowerTool.instance.Height; } return height; } set { if (value != Height) { LogMessage("Setting Height=" + value.ToString()); if (E && FormPowerTool.instance != null) { FormPowerTool.instance.Height=value; } LogMessage("Height is now " + Height.ToString()); } } }
        public int Width { get { int width=0; if (E && FormPowerTool.instance != null) { width=FormPowerTool.instance.Width; } return width; } set { if (value != Width) { LogMessage("Setting Width=" + value.ToString()); if (E && FormPowerTool.instance != null) { FormPowerTool.instance.Width = value; } LogMessage("Width is now " + value.ToString()); } } }
        public int Left { get { int left=0; if (E && FormPowerTool.instance != null) { left=FormPowerTool.instance.Left; } return left; } set { if (value != Left) { LogMessage("Setting Left=" + value.ToString()); if (E && FormPowerTool.instance != null) { FormPowerTool.instance.Left = value; } LogMessage("Left is now " + value.ToString()); } } }
        /// <summary>
        /// Unlike Height, Width and Left, Top is set without comparing against the current value or
        /// logging.
        /// </summary>
        public int Top { get { int top=0; if (E && FormPowerTool.instance != null) { top=FormPowerTool.instance.Top; } return top; } set { if (E && FormPowerTool.instance != null) { FormPowerTool.instance.Top = value; } } } 

        // debug logging
        public string LogFileName
        {
            get { return _logFileName; }
            // Runs under the pmapi lock, released in finally. A non-empty name is resolved to a
            // full path; any existing file there is deleted, the directory is created, the
            // previous writer is closed, and a fresh file is opened for appending with AutoFlush.
            // If opening fails, the name becomes empty, which turns logging off; an empty value
            // also turns it off. The "Setting" line goes to the old log and the "now" line to the
            // new one.
            set { pmapi.Lock(); try { if (value != LogFileName) { LogMessage("Setting LogFileName=" + value.ToString()); if (!string.IsNullOrEmpty(value)) { try 
                { string logFileName = Path.GetFullPath(value); string logDirectory=Path.GetDirectoryName(logFileName); 
                			if (!string.IsNullOrEmpty(logFileName)) { if (logFileName != _logFileName) { if (File.Exists(logFileName)) { File.Delete(logFileName); } if (!Directory.Exists(logDirectory)) { Directory.CreateDirectory(logDirectory); } try { if (_sw != null) { _sw.Close(); } } catch { } try 
                			{ if (!File.Exists(logFileName)) { _sw = File.CreateText(logFileName); _sw.Close(); } _sw=File.AppendText(logFileName); _sw.AutoFlush = true; } catch { logFileName = ""; } } } 
                			else { try { _sw.Close(); } catch { } } _logFileName = logFileName; } catch (Exception e) { string msg=e.Message; }
                } 
              else { _logFileName = ""; } LogMessage("LogFileName is now: " + LogFileName); } } finally { pmapi.Unlock(); } }
        }
        [ComVisible(false)]
        public void LogMessage(string message)
        {
        	// Writes one line per call: local time as month/day/year
        	// hour:minute:second.millisecond, then the managed thread id, then the message, with
        	// null written as empty. Write errors are swallowed so logging does not break the
        	// caller.
        	DateTime now = DateTime.Now;
            if (!string.IsNullOrEmpty(_logFileName))
            {
                if (string.IsNullOrEmpty(message)) { message = ""; }
                try
                {
                	string s = now.Month.ToString("00") + "/" + now.Day.ToString("00") + "/" + now.Year.ToString("0000") + " " + now.Hour.ToString("00") + ":" + now.Minute.ToString("00") + ":" + now.Second.ToString("00") + "." + now.Millisecond.ToString("000"); _sw.Write(s); _sw.Write(", Thread: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()); _sw.Write(", " + message); _sw.WriteLine(); }
                catch { }
            }
        }
        #endregion
        #region general methods
	/// <summary>
	/// Reading Console.Title throws when the process has no console, so a successful read means a
	/// console is attached.
	/// </summary>
	static bool HasConsole()
	{
		bool hasConsole=false;
		try {
			var title = Console.Title;
			hasConsole=true; } 
		catch { }
		return hasConsole; }
        public bool OpenApplication(bool readIniFile, uint waitLimit, bool GUI)
        {
            // Both paths start the app thread only when automation is enabled and no thread is
            // running; otherwise r stays false.
            LogMessage("OpenApplication(readIniFile=" + readIniFile.ToString() + ", waitLimit=" + waitLimit.ToString() + ") called");
            bool r = false;
            if (!GUI)
            {
                // The no-GUI path needs a known device before starting. With no serial configured
                // and exactly one device present, that device is chosen. A configured serial
                // missing from the list prints the exit code and returns false.
                _isGUI = false;
                _setting.runMode = RunMode.NoGUI;
                if (HasConsole())
                {
                	Console.Title="PowerTool Automation Interface v" + PowerToolVersion.Current.ToString();
                }
                ArrayList deviceList = new ArrayList();
                Device.Instance().RetrieveDeviceList(ref deviceList);
                if (string.IsNullOrEmpty(_setting.serialNumber) && deviceList.Count == 1) { _setting.serialNumber = (string)deviceList[0]; }
                if (!string.IsNullOrEmpty(_setting.serialNumber) && !deviceList.Contains(_setting.serialNumber))
                {
                	Console.WriteLine("Cannot open device {0}.", _setting.serialNumber);
                	Console.WriteLine("Exit Code [{0}]", (int)_setting.exitCode);
                    // The constructor sets noExitWait, so the Enter prompt is skipped unless
                    // something clears that flag.
                    if (!_setting.noExitWait)
                    {
                    	Console.WriteLine("Please press Enter to exit...");
                        Console.ReadLine();
                    }
                    return false;
                }
                if (AutomationIsEnabled && _appThread == null)
                {
                    string[] args = new string[0];
                    _readIniFile = readIniFile;
                    _appThread = new System.Threading.Thread(new ParameterizedThreadStart(Program.ThreadMain));
                    if (_appThread != null)
                    {
                        _appThread.Start(args);
                        uint count = 0;
                        // Both wait phases share one counter, so waitLimit bounds the total number
                        // of polls across them, each poll sleeping WaitInterval ms. Forever
                        // (0xFFFFFFFF) removes the bound. A waitLimit of 0 skips waiting, and the
                        // open is then reported as successful. The hidden main window still loads
                        // here and sets the device state, so the first phase waits for it.
                        for (; waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (_appThread.ThreadState == System.Threading.ThreadState.Running && FormPowerTool.instance != null) break; System.Threading.Thread.Sleep((int)_waitTime); }
                        for (; waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (_setting.runState == RunState.NotRunning && ApplicationIsOpen) break; System.Threading.Thread.Sleep((int)_waitTime); }
                        r = waitLimit > 0 ? ApplicationIsOpen: true;
                    }
                }
                // Leaves the device disconnected, stopping any running sample first, so the caller
                // starts from a known state.
                if (r && DeviceIsConnected)
                {
                    if (SampleIsRunning) { StopSampling(waitLimit); }
                    DisconnectDevice();
                }
                if (!r && _appThread != null) { _appThread=null; }
                // No-GUI mode reports success here even when the thread did not start or the wait
                // ran out; in that case the thread field was cleared just before.
                r = true;
            }
            else
            {
                // The GUI path clears the stored serial, starts the thread, then waits in two
                // phases sharing one counter: first for a running thread and open window, then for
                // the run state to read NotRunning.
                _isGUI = true;
                if (AutomationIsEnabled && _appThread == null)
                {
                    string[] args = new string[0];
                    _setting.serialNumber = "";
                    _readIniFile = readIniFile;
                    // spin up a new thread
                    _appThread = new System.Threading.Thread(new ParameterizedThreadStart(Program.ThreadMain));
                    // start it
                    if (_appThread != null)
                    {
                        _appThread.Start(args);
                        uint count = 0;
                        for (; waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (_appThread.ThreadState == System.Threading.ThreadState.Running && ApplicationIsOpen) break; System.Threading.Thread.Sleep((int)_waitTime); }
                        for (; waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (_setting.runState == RunState.NotRunning && ApplicationIsOpen) break; System.Threading.Thread.Sleep((int)_waitTime); }
                        r = waitLimit > 0 ? ApplicationIsOpen : true;
                    }
                }
                if (r && DeviceIsConnected)
                {
                    if (SampleIsRunning) { StopSampling(waitLimit); }
                    DisconnectDevice();
                }
                if (!r && _appThread != null) { _appThread=null; }
            }
            LogMessage("OpenApplication() returning " + r.ToString());
            return r;
        }
        
        /// <summary>
        /// (uint)(-1) equals 0xFFFFFFFF, the Forever value, so true waits without bound and false
        /// skips waiting.
        /// </summary>
        public bool OpenApplication(bool readIniFile, bool waitFlag, bool GUI) { return OpenApplication(readIniFile, (uint)(waitFlag ? -1 : 0), GUI); } // WaitForEver vs 0
        public bool OpenApplication(bool readIniFile, bool waitFlag) { return OpenApplication(readIniFile, (uint)(waitFlag ? -1 : 0), true); } // WaitForEver vs 0
        public bool OpenApplication(bool readIniFile, uint waitLimit) { return OpenApplication(readIniFile, waitLimit, true); }
        public bool CloseApplication(bool writeIniFile, uint waitLimit)
        {
            // Closes the form (showing any error in a message box), joins the app thread for up to
            // 10 s, then polls every WaitInterval until the window is gone (or in no-GUI mode) and
            // the device handle is invalid. With waitLimit 0 it checks once and sleeps once; with
            // waitLimit n it stops after n+1 sleeps, e.g. n=2 gives three checks.
            LogMessage("CloseApplication(writeIniFile=" + writeIniFile.ToString() + ") called");
            bool status = false;
            // No-GUI mode closes the controller first; the window and wait steps below then run
            // only if automation is enabled.
            if (!_isGUI) { _controller.Close(); }
            if (AutomationIsEnabled && ApplicationIsOpen)
            { if (FormPowerTool.instance != null) { try { FormPowerTool.instance.CloseForm(writeIniFile); } catch (Exception e) { MessageBox.Show(e.Message); } }
              while (_appThread != null && FormPowerTool.instance != null) { _appThread.Join(10000); _appThread = null; }
              for (uint count = 0; ; ) { status = (!ApplicationIsOpen || !_isGUI) && CommunicationsClose; if (status) break; System.Threading.Thread.Sleep((int)_waitTime); if (waitLimit == 0 || (waitLimit != Forever && count++ >= waitLimit)) break; } }
            LogMessage("CloseApplication() returning " + status.ToString());
            // Runs whatever the wait result was, so the device is closed even when the wait timed
            // out.
            if (_device.IsOpened)
            	_device.CloseDevice();
            // After closing, the event handle is reset to INVALID_HANDLE_VALUE, so a later call
            // does not close it again.
            if ((IntPtr)_setting._event != Win32.INVALID_HANDLE_VALUE) { Win32.CloseHandle(_setting._event); _setting._event=Win32.INVALID_HANDLE_VALUE; }
            return status;
        }
        
        /// <summary>
        /// Delegates with Forever as the wait limit.
        /// </summary>
        public bool CloseApplication(bool writeIniFile, bool waitFlag) { return CloseApplication(writeIniFile, Forever); }
		
        public bool ConnectDevice(ushort serialNumber)
        {
            LogMessage("ConnectDevice(serialNumber=" + serialNumber.ToString() + ") called");
            bool connected = false;
            // Any open device is disconnected first, so each call reopens from scratch.
            if (DeviceIsConnected) {  DisconnectDevice(); }
            if (AutomationIsEnabled && !DeviceIsConnected) {
				// The serial is stored in settings, and opening is retried every 100 ms until it
				// succeeds.
				connected= _device.OpenDevice (_setting.serialNumber = serialNumber.ToString ());
				while (!connected)
				{
					System.Threading.Thread.Sleep(100);
					connected= _device.OpenDevice (serialNumber.ToString ());
				}
				if (connected)
				{ 
					// Loads the output state from the status packet. HV firmware gives volts as
					// the setting divided by 1048576, enabled above 0. Older firmware gives 2.0 +
					// setting * 0.01 V (170 gives 3.7 V), enabled when bit 0 of pmStatus is clear.
					if (_device.checkFirmwareRevision) { _setting.voutEnable = _device._statusPacket.HVmainVoltageSetting > 0; _setting.vout = ((float)_device._statusPacket.HVmainVoltageSetting / 1048576.0f);} 
					else { _setting.voutEnable = (_device._statusPacket.pmStatus & 0x01) == 0; _setting.vout = 2.0f + (float)_device._statusPacket.mainVoltageSetting * 0.01f; } 
					// A sample already running on the device is stopped, polling at most 3 times.
					if (SampleIsRunning){StopSampling(3);}					
				}
			}
            LogMessage("ConnectDevice() returning " + connected.ToString());
            return connected;
        }

        public bool DisconnectDevice()
        {
            LogMessage("DisconnectDevice() called");
            bool status=false;
            // Acts when automation is enabled or in no-GUI mode; any capture is stopped before the
            // device is closed. Returns false when nothing was open.
            if (AutomationIsEnabled || !_isGUI) { if (SampleIsRunning) { _device.StopCapture(); }
            if (DeviceIsConnected) { status=_device.CloseDevice();  } }
            LogMessage("DisconnectDevice() returning " + status.ToString());
            return status;
        }
		//
        public uint EnumerateDevices(out ushort[] serialNumbers)
        {
            LogMessage("EnumerateDevices(out ushort[] serialNumbers) called");
            uint deviceCount = 0;
            serialNumbers = null;

            // Both tables hold up to 32 entries. The standard enumeration runs first and the HV
            // one only when it finds none, so with both kinds attached only the standard devices
            // are reported. Only the first deviceCount serials are copied out, and serialNumbers
            // stays null when none are found.
            if (AutomationIsEnabled || !_isGUI)
            {
                uint[] deviceTable = new uint[32];
                ushort[] serialNumberTable = new ushort[32];
                deviceCount = pmapi.EnumerateDevices(deviceTable, serialNumberTable, (uint)deviceTable.Length);
                if (deviceCount == 0) { deviceCount = pmapi.HVEnumerateDevices(deviceTable, serialNumberTable, (uint)deviceTable.Length); }
                if (deviceCount > 0)
                {
                    serialNumbers = new ushort[deviceCount];
                    Array.Copy((Array)serialNumberTable, (Array)serialNumbers, deviceCount);
                }
            }
            if (deviceCount > 0 && serialNumbers != null) { for (int index = 0; index < deviceCount; index++) { LogMessage("    serialNumbers[" + index.ToString() + "] == " + serialNumbers[index].ToString()); } }
            LogMessage("EnumerateDevices() returning " + deviceCount.ToString());
            return deviceCount;
        }
		
		// gui or no gui status
        public bool StartSampling(uint waitLimit)
        {
            bool status=false;
            // In no-GUI mode, polling is stopped before the capture begins, and success is
            // reported without waiting once the data file is made.
            if (!_isGUI) {  _device._allowPolling=false; string sn=_setting.serialNumber;
            	// Capture starts only when the controller returns a non-empty data file name;
            	// otherwise the result is false.
            	if (_controller.AutomationDataFile() != "") {
            	_controller.inDefStartSampling(_device); status=true; } }
            else
            {
            	LogMessage("StartSampling(waitLimit=" + waitLimit.ToString() + ") called");
            	if (AutomationIsEnabled && DeviceIsConnected && !SampleIsRunning) { 
		        	// Polling is turned off before StartRun. With waitLimit 0 the result is
		        	// StartRun's return value; otherwise the sample must also be seen running
		        	// within the limit.
		        	_device._allowPolling=false;
                status=FormPowerTool.instance.StartRun();
                for (uint count = 0; status && waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (SampleIsRunning) break; System.Threading.Thread.Sleep((int)_waitTime); }
                if (waitLimit > 0) { status = status && SampleIsRunning;}
                }
                LogMessage("StartSampling() returning " + status.ToString());
            }            
            return status;
        }
        public bool StartSampling(bool waitFlag) { return StartSampling((uint)(waitFlag ? -1 : 0)); }
		//
        public bool StopSampling(uint waitLimit)
        {
            bool status=false;
            // No-GUI mode stops through the controller and reports success without waiting.
            if (!_isGUI) { _controller.StopSampling(); status=true; }
            else
            {
                LogMessage("StopSampling(waitLimit=" + waitLimit.ToString() + ") called");
                // Acts only on a running sample, so a call while idle returns false. With
                // waitLimit 0, success is reported right after StopRun.
                if (AutomationIsEnabled && DeviceIsConnected && SampleIsRunning) {
                FormPowerTool.instance.StopRun();
                for (uint count = 0; waitLimit > 0 && (waitLimit == Forever || count < waitLimit); count++) { if (!SampleIsRunning) break; System.Threading.Thread.Sleep((int)_waitTime); }
                status = true;
                if (waitLimit > 0) { status = status && !SampleIsRunning; }
                }
                LogMessage("StopSampling() returning " + status.ToString());
            }
            return status;
        }
        
        public bool StopSampling(bool waitFlag) { return StopSampling((uint)(waitFlag ? -1 : 0)); }
		//
        public bool LoadFile(string fileName)
        {
            LogMessage("LoadFile(fileName=" + fileName + ") called");
            bool status=false;
            // Needs an existing file and no running sample; status is true once the form's
            // LoadFile call returns.
            if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && File.Exists(fileName))
            {
                FormPowerTool.instance.LoadFile(fileName);
                status=true;
            }
            LogMessage("LoadFile() returning " + status.ToString());
            return status;
        }
        
        public bool SaveFile(string fileName, bool overwriteFile, bool createDirectory)
        {
            LogMessage("SaveFile(fileName=" + fileName + ", overwriteFile=" + overwriteFile.ToString() + ", createDirectory=" + createDirectory.ToString() + ") called");
            bool status=false;
            // Exports samples 0 to the selection's sample count through the form, then judges
            // success by whether the file exists. An existing file is left alone unless
            // overwriteFile is set. The single & evaluates both operands, which have no side
            // effects.
            if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && HasData)
            {
                string fileDirectory = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(fileDirectory) & createDirectory)
                {
                    try
                    {
                        Directory.CreateDirectory(fileDirectory);
                        status = true;
                    }
                    catch { status = false; }
                }
                else status = true;
                if (status && File.Exists(fileName) && !overwriteFile)  status=false;
                else
                {
					FormPowerTool.instance.ExportPTFile(fileName, 0, SelectionData.sampleCount, _setting);
                    status=File.Exists(fileName);
                }
            }
            LogMessage("SaveFile() returning " + status.ToString());
            return status;
        }
				//
        public bool ExportCSV(ulong lowIndex, ulong highIndex, uint granularity, string fileName, bool overwriteFile, bool createDirectory)
        {
            LogMessage("ExportCSV(lowIndex=" + lowIndex.ToString() + ", highIndex=" + highIndex.ToString() + ", fileName=" + fileName + ", overwriteFile=" + overwriteFile.ToString() + ", createDirectory=" + createDirectory.ToString() + ") called");
            bool status=false;
            // No-GUI mode passes the arguments straight to the controller with no range checks.
            if (!_isGUI)
            {
                _controller.WriteCSVFile(fileName, lowIndex, highIndex, granularity);
                // The controller writes fileName with ".csv" appended.
                status=File.Exists(fileName + ".csv");
            }
            else if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && HasData && lowIndex < TotalSampleCount && highIndex <= TotalSampleCount && lowIndex <= highIndex)
            {
                // GUI mode needs lowIndex below the sample count, highIndex at most the count, and
                // lowIndex <= highIndex; e.g. with 100 samples, 0 to 100 passes and 100 to 100
                // fails. A missing .csv extension is appended, so "out" becomes "out.csv".
                string fileDirectory = Path.GetDirectoryName(fileName);
                if (!fileName.EndsWith(".csv")) { fileName += ".csv"; }
                if (!Directory.Exists(fileDirectory) & createDirectory)
                {
                    try
                    {
                        Directory.CreateDirectory(fileDirectory);
                        status = true;
                    }
                    catch { status = false; }
                }
                else status = true;
                if (status && File.Exists(fileName) && !overwriteFile) status=false;
                else
                {
                	FormPowerTool.instance.WriteCSVFile(fileName, lowIndex, highIndex, granularity);
                    status = File.Exists(fileName);
                }
            }
            LogMessage("ExportCSV() returning " + status.ToString());
            return status;
        }
        
        public ushort GetSerialNumber(uint deviceInstance)
        {
            LogMessage("GetSerialNumber(deviceInstance=" + deviceInstance.ToString() + ")called");
            // Enumerates again on each call, in the same standard-then-HV order as
            // EnumerateDevices. An index at or beyond the device count returns 0.
            ushort value=0; if (AutomationIsEnabled || !_isGUI) { uint[] deviceTable=new uint[32]; ushort[] serialNumberTable=new ushort[32]; uint deviceCount = pmapi.EnumerateDevices(deviceTable, serialNumberTable, (uint)deviceTable.Length);
            if (deviceCount == 0)
            {
            	deviceCount = pmapi.HVEnumerateDevices(deviceTable, serialNumberTable, (uint)deviceTable.Length);
            }
            if (deviceInstance < deviceCount) { value=serialNumberTable[deviceInstance]; } }
            LogMessage("GetSerialNumber() returning " + value.ToString());
            return value;
        }
        
        public bool GetSample(ulong sampleIndex, out Sample sample)
        {
            LogMessage("GetSample(sampleIndex=" + sampleIndex.ToString() + ", out Sample sample) called");
            bool status=false;
            // The sample starts marked missing, so a failed read still hands back a defined value.
            sample = new Sample();
            sample.missing=true;
            if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && HasData && sampleIndex < TotalSampleCount)
            {
            	ArrayList list=_setting.dataFile.GetPt5Points ((long)sampleIndex, 1);
                if (list.Count > 0)
                {
                    CalibratedObs calibratedObs = (CalibratedObs)list[0];
                    sample.sampleIndex=sampleIndex;
                    // Time is index / 5000 seconds; e.g. index 12500 is 2.5 s. The present flags
                    // below come from the current capture mask, not from the file.
                    sample.timeStamp=(double)sampleIndex / 5000.0;
                    sample.missing=calibratedObs.isMissing;
                    sample.mainCurrent=calibratedObs.avgMainCurrent;
                    sample.mainVoltage=calibratedObs.avgMainVoltage;
                    sample.mainPresent=(_setting.captureDataMask & _setting.chanMain) != 0;
                    sample.usbCurrent=calibratedObs.avgUsbCurrent;
                    sample.usbVoltage=calibratedObs.avgUsbVoltage;
                    sample.usbPresent=(_setting.captureDataMask & _setting.chanUSB) != 0;
                    sample.auxCurrent=calibratedObs.avgAuxCurrent;
                    sample.auxVoltage=calibratedObs.avgAuxVoltage;
                    sample.auxPresent=(_setting.captureDataMask & _setting.chanAux) != 0;
                    sample.marker0=calibratedObs.orMarker0;
                    sample.marker1=calibratedObs.orMarker1;
                    sample.markerPresent=true;
                    status=true;
                }
            }
            LogMessage("GetSample() returning " + status.ToString());
            return status;
        }
        
        public bool GetSamples(ulong startIndex, uint sampleCount, out Sample[] samples)
        {
            LogMessage("GetSamples(startIndex=" + startIndex.ToString() + ", sampleCount=" + sampleCount.ToString() + ", out Sample[] samples) called");
            bool status=false;
            samples=null;
            // The whole range must lie inside the data: startIndex + sampleCount - 1 must be below
            // the total. E.g. with 15 samples, 10 + 5 - 1 = 14 passes but 11 + 5 - 1 = 15 fails.
            // Each entry is filled by GetSample, which repeats the checks and logs once per
            // sample.
            if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && HasData && sampleCount > 0 && startIndex < TotalSampleCount && startIndex + sampleCount - 1 < TotalSampleCount)
            {
            	samples=new Sample[sampleCount];
                if (samples != null)
                {
                    for (uint index = 0; index < sampleCount; index++)
                    {
                        Sample sample; status &= GetSample(startIndex + index, out sample);
                        samples[index] = sample;
                    }
                    status = true;
                }
            }
            LogMessage("GetSamples() returning " + status.ToString());
            return status;
        }
		//
        public bool RefreshDisplay()
        {
            bool status=false;
            // Works only in GUI mode with an idle open window; the property setters call this
            // after applying a change.
            if (AutomationIsEnabled && ApplicationIsOpen && !SampleIsRunning && _isGUI) { FormPowerTool.instance.RefreshForm(); status=true; }
            return status;
        }
        // device callbacks
        public bool ResetPowerMonitor() { return _device.Reset(); }
        #endregion        
    }
    #endregion
}
