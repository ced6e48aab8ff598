using System;
using System.Runtime.InteropServices;

using System.Resources;
using System.Management;

namespace PowerTool
{
	//-------------------------Strat for POT 3.1 Upgrade--------------------
	public delegate void StatusChanged(Device device, NotificationStatus status);
	public delegate void DataArrived(Device device, int size);

	/// <summary>
	/// A snapshot mirroring the IAutomation properties, returned whole through PowerToolStatus.
	/// WaitInterval, SampleRate, LogFileName and ExceptionsAreEnabled have no field here.
	/// </summary>
	[ComVisible(true)]
	public struct PowerToolStatus
	{
		public bool ApplicationIsOpen;
		public bool DeviceIsConnected;
		public bool SampleIsRunning;
		/// <summary>
		/// A ushort, so serials range from 0 to 65535. This is the same type EnumerateDevices and
		/// ConnectDevice use.
		/// </summary>
		public ushort DeviceSerialNumber;
		public bool HasData;
		public SelectionData SelectionData;
		public CalibrationStatus CalibrationStatus;
		public ExitCode ExitCode;
		public string FileName;
		//
		// The visibility state of the PowerTool window.
		//
		public bool Visible;
		//
		// The window state of the PowerTool application.
		//
		public WindowState WindowState;

		//
		// Power Up Time in Seconds.
		//
		public byte PowerUpTime;

		//
		// Power Up Current Limit in Amperes.
		//
		public float PowerUpCurrentLimit;
		//
		// Run Time Current Limit in Amperes.
		//
		public float RunTimeCurrentLimit;

		public UsbPassthroughMode UsbPassthroughMode;

		public string TempDirectory;

		//
		// Main Fine Resistor Offset in Ammeter mode.
		//
		public float MainFineResistorOffset;

		//
		// Main Coarse Resistor Offset in Ammeter mode.
		//
		public float MainCoarseResistorOffset;

		//
		// USB Fine Resistor Offset in Ammeter mode.
		//
		public float UsbFineResistorOffset;

		//
		// USB Coarse Resistor Offset in Ammeter mode.
		//
		public float UsbCoarseResistorOffset;

		//
		// Aux Fine Resistor Offset in Ammeter mode.
		//
		public float AuxFineResistorOffset;

		//
		// Aux Coarse Resistor Offset in Ammeter mode.
		//
		public float AuxCoarseResistorOffset;

		public uint MainFineScale;
		public uint MainCoarseScale;
		public uint UsbFineScale;
		public uint UsbCoarseScale;
		public uint AuxFineScale;
		public uint AuxCoarseScale;
		/// <summary>
		/// Zero offsets exist only for Main and USB. Aux has scale fields but no zero offset field.
		/// </summary>
		public short MainFineZeroOffset;
		public short MainCoarseZeroOffset;
		public short UsbFineZeroOffset;
		public short UsbCoarseZeroOffset;

		//
		// Min Voltage in Ammeter mode.
		//
		public float minVoltage;
		//
		// Max Voltage in Ammeter mode.
		//
		public float maxVoltage;

		//
		// Trigger Settings which stores in Ammeter Script.
		//
		public string TriggerSetting;
		public Channel VoltageChannel;
		public bool CaptureMainCurrent;
		public bool CaptureUsbCurrent;
		public bool CaptureAuxCurrent;
		public float MainOutputVoltageSetting;
		public bool EnableMainOutputVoltage;
		public uint BatterySize;
		public uint DeviceCount;
		public HardwareRevision HardwareRevision;
		//
		// Major byte of the firmware version number.
		//
		public byte FirmwareVersion;
		public byte ProtocolVersion;
		public SoftwareVersion SoftwareVersion;
		public ulong TotalSampleCount;
		public ulong MissingSampleCount;
		public DateTime CaptureDate;

		public int Height;
		public int Width;
		public int Left;
		public int Top;
	}

	/// <summary>
	/// One sample across all channels. The present flags tell which channel fields belong to this
	/// sample.
	/// </summary>
	[ComVisible(true)]
	public struct Sample
	{
		public ulong sampleIndex;
		public double timeStamp;
		public bool missing;
		public bool mainPresent;
		public float mainCurrent;
		public float mainVoltage;
		public bool usbPresent;
		public float usbCurrent;
		public float usbVoltage;
		public bool auxPresent;
		public float auxCurrent;
		public float auxVoltage;
		public bool markerPresent;
		public bool marker0;
		public bool marker1;
	}

	public delegate void OnSampleStoppedEventHandler();
	public delegate void OnDeviceDisconnectedEventHandler();
	public delegate void OnApplicationClosedEventHandler(ExitCode exitCode);
	public delegate void OnUnhandledExceptionEventHandler(Exception e);

	/// <summary>
	/// The COM source interface of Automation's events: one method per event, named as the event.
	/// </summary>
	[Guid("3B0E6A52-8C1D-4F27-9A64-2D5E7C910B48")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComVisible(true)]
	public interface IAutomationEvents
	{
		void OnSampleStopped();
		void OnDeviceDisconnected();
		void OnUnhandledException(Exception e);
		void OnApplicationClosed(ExitCode exitCode);
	}

	/// <summary>
	/// A dual interface, reachable both by IDispatch late binding and by vtable. The Guid and the
	/// member order define its binary contract, so reordering, inserting or retyping members
	/// changes what compiled COM clients call.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsDual),
	Guid("B134840E-1BE3-4789-B04E-DBAD3BEE8E79"),
	ComVisible(true)]
	public interface IAutomation
	{
		#region Ordinary Properties
		//
		// Status of the PowerTool Application.
		//
		bool ApplicationIsOpen { get; }

		//
		// Status of the connected device.
		//
		bool DeviceIsConnected { get; }

		//
		// Status of the sample process.
		//
		bool SampleIsRunning { get; }

		//
		// Serial number of the PowerTool device.
		//
		ushort DeviceSerialNumber { get; }

		//
		// Status of sample process.
		//
		bool HasData { get; }

		SelectionData SelectionData { get; }

		CalibrationStatus CalibrationStatus { get; }

		ExitCode ExitCode { get; }

		string FileName { get; }

		/// <summary>
		/// Returns all status fields in one call instead of one call per property.
		/// </summary>
		PowerToolStatus PowerToolStatus { get; }

		bool ExceptionsAreEnabled { get; set; }

		//
		// The visibility state of the PowerTool window.
		//
		bool Visible { get; set; }
		//
		// The window state of the PowerTool application.
		//
		WindowState WindowState { get; set; }

		//
		// Power Up Time in Seconds.
		//
		byte PowerUpTime { get; set; }

		//
		// Power Up Current Limit in Amperes.
		//
		float PowerUpCurrentLimit { get; set; }
		//
		// Run Time Current Limit in Amperes.
		//
		float RunTimeCurrentLimit { get; set; }

		UsbPassthroughMode UsbPassthroughMode { get; set; }

		string TempDirectory { get; set; }

		//
		// Main Fine Resistor Offset in Ammeter mode.
		//
		float MainFineResistorOffset { get; set; }

		//
		// Main Coarse Resistor Offset in Ammeter mode.
		//
		float MainCoarseResistorOffset { get; set; }

		//
		// USB Fine Resistor Offset in Ammeter mode.
		//
		float UsbFineResistorOffset { get; set; }

		//
		// USB Coarse Resistor Offset in Ammeter mode.
		//
		float UsbCoarseResistorOffset { get; set; }

		//
		// Aux Fine Resistor Offset in Ammeter mode.
		//
		float AuxFineResistorOffset { get; set; }

		//
		// Aux Coarse Resistor Offset in Ammeter mode.
		//
		float AuxCoarseResistorOffset { get; set; }

		uint MainFineScale { get; set; }
		uint MainCoarseScale { get; set; }
		uint UsbFineScale { get; set; }
		uint UsbCoarseScale { get; set; }
		uint AuxFineScale { get; set; }
		uint AuxCoarseScale { get; set; }
		short MainFineZeroOffset { get; set; }
		short MainCoarseZeroOffset { get; set; }
		short UsbFineZeroOffset { get; set; }
		short UsbCoarseZeroOffset { get; set; }

		//
		// Trigger Settings which stores in Ammeter Script.
		//
		string TriggerSetting { get; set; }
		Channel VoltageChannel { get; set; }
		bool CaptureMainCurrent { get; set; }
		bool CaptureUsbCurrent { get; set; }
		bool CaptureAuxCurrent { get; set; }
		float MainOutputVoltageSetting { get; set; }
		bool EnableMainOutputVoltage { get; set; }
		uint BatterySize { get; set; }
		/// <summary>
		/// Read-only, unlike BatterySize above it.
		/// </summary>
		uint DeviceCount { get; }
		uint WaitInterval { get; set; }
		HardwareRevision HardwareRevision { get; }
		//
		// Major byte of the firmware version number.
		//
		byte FirmwareVersion { get; }
		byte ProtocolVersion { get; }
		SoftwareVersion SoftwareVersion { get; }

		ulong TotalSampleCount { get; }
		ulong MissingSampleCount { get; }
		DateTime CaptureDate { get; }

		uint SampleRate { get; }
		int Height { get; set; }
		int Width { get; set; }
		int Left { get; set; }
		int Top { get; set; }
		string LogFileName { get; set; }
		#endregion

		#region Function Member
		uint EnumerateDevices(out ushort[] serialNumbers);
		/// <summary>
		/// Maps a device index to the ushort serial that ConnectDevice takes.
		/// </summary>
		ushort GetSerialNumber(uint deviceNumber);

		/// <summary>
		/// These overloads differ only by bool versus uint. COM has no overloading, so the exported
		/// type library gives the later ones suffixed names, e.g. OpenApplication_2.
		/// </summary>
		bool OpenApplication(bool readIniFile, bool waitFlag);
		bool OpenApplication(bool readIniFile, uint waitLimit);

		bool OpenApplication(bool readIniFile, bool waitFlag, bool GUI);
		bool OpenApplication(bool readIniFile, uint waitLimit, bool GUI);
		bool CloseApplication(bool writeIniFile, bool waitFlag);
		bool CloseApplication(bool writeIniFile, uint waitLimit);
		bool ConnectDevice(ushort serialNumber);
		bool DisconnectDevice();

		bool RefreshDisplay();
		bool StartSampling(bool waitFlag);
		bool StartSampling(uint waitLimit);
		bool StopSampling(bool waitFlag);
		bool StopSampling(uint waitLimit);
		bool LoadFile(string fileName);
		bool SaveFile(string fileName, bool overwriteFile, bool createDirectory);
		/// <summary>
		/// Exports the samples from lowIndex to highIndex. The granularity is a uint, like the
		/// exportGranularity that Stop carries as an int.
		/// </summary>
		bool ExportCSV(ulong lowIndex, ulong highIndex, uint granularity, string fileName,
			bool overwriteFile, bool createDirectory);
		bool GetSample(ulong sampleIndex, out Sample sample);
		/// <summary>
		/// The start index is a ulong, but one call returns at most uint.MaxValue samples.
		/// </summary>
		bool GetSamples(ulong startIndex, uint sampleCount, out Sample[] samples);

		bool ResetPowerMonitor();
		#endregion
	}

	/// <summary>
	/// Every value is set explicitly because the numbers leave the process: through IAutomation,
	/// PowerToolStatus and the int exitCode of the file header. Renumbering would misread codes
	/// already stored.
	/// </summary>
	[ComVisible(true)]
	public enum ExitCode
	{
		Success = 0,
		///
		/// Unable to find hardware.
		///
		UnableToFindHardware = 1,
		HardwareCalibrationFailed = 2,
		DiskSpaceCheckFailed = 3,
		///
		/// Capture file could not be written.
		///
		CaptureFileWriteError = 4,
		///
		/// Hardware did not capture data properly.
		///
		CaptureHardwareError = 5,
		///
		/// An internal software error occured when saving data. Data may be lost.
		///
		CaptureBufferOverrun = 6,
		///
		/// Min/max power is above the pass limit.
		///
		TestMinMaxPowerFailureInCaptureData = 7,
		///
		/// Min/max power is above the pass limit.
		///
		TestMinMaxPowerFailuerInFileData = 8,
		///
		/// VOUT parameters are incorrect. Please adjust VOUT setting.
		///
		VoutParameterError = 9,
		/// <summary>
		/// Channels filter error.
		/// </summary>
		CaptureDataMaskParameterError = 10,
		CaptureFileReadError = 11,
		CommandLineSwitchError = 12,
		TriggerCodeAnalysisError = 13,
		LoadFileNotFound = 14,
		/// <summary>
		/// Directory proided to -o was not valid.
		/// </summary>
		TempDirectoryDoesNotExist = 15,
		SaveFileError = 16,
		ExitRequested = 17,
		LoadFileFailureTestMinMaxPower = TestMinMaxPowerFailuerInFileData
	}

	[ComVisible(true)]
	public enum CalibrationStatus
	{
		OK,
		Warning,
		Failed
	}

	/// <summary>
	/// The explicit numbers are what COM clients see, so they have to stay fixed.
	/// </summary>
	[ComVisible(true)]
	public enum WindowState
	{
		Normal = 0,
		Minimized = 1,
		Maximized = 2
	}

	[ComVisible(true)]
	public enum UsbPassthroughMode : byte
	{
		Off,
		On,
		Auto,
		Trigger,
		Sync,
		Triggered2to0,
		Triggered3to0,
		Error = 0xFF
	}

	/// <summary>
	/// All = Avg | Min | Max = 0x07 and does not include the channel bits Main, Usb, Aux or Marker.
	/// The byte type leaves only 0x80 free for one more flag.
	/// </summary>
	[Flags]
	public enum SelectField : byte
	{
		None = 0x00, Avg = 0x01, Min = 0x02, Max = 0x04, Main = 0x08, Usb = 0x10, Aux = 0x20, Marker = 0x40, All = Avg | Min | Max
	}

	/// <summary>
	/// One struct holds the fields for every startType. The count fields sit next to the enums that
	/// say whether the before or after part is captured.
	/// </summary>
	public struct Start
	{
		public StartType startType;
		public int markerNum;
		public long timeNum;
		public TimeScale timeScale;
		public CaptureField field;
		public Condition condition;
		public float value;
		public CaptureBefore capBefore;
		public CaptureAfter capAfter;
		public int beforeNum;
		public int afterNum;
	}
	/// <summary>
	/// samplesNum is a long here, while the count fields are ints.
	/// </summary>
	public struct Stop
	{
		public EndType endType;
		public int markerNum;
		public long samplesNum;
		public long timeNum;
		public TimeScale timeScale;
		public CaptureField field;
		public Condition condition;
		public float value;
		public IsCapture isCaptureAfter;
		public int afterNum;
		public bool exportCsv;
		public int exportGranularity;
	}

	public enum CaptureBefore
	{
		B, N
	}
	public enum CaptureAfter
	{
		A, N
	}
	public enum IsCapture
	{
		A, N
	}
	[ComVisible(true)]
	public enum Channel : byte
	{
		Main,
		USB,
		Aux
	}
	public enum DynamicGainChannel : byte
	{
		MainFine,
		MainCoarse,
		USB
	}
	/// <summary>
	/// The values count up from 3: One = 3, Two = 4, and so on to OneTwentyEight = 10. Each step
	/// doubles the gain.
	/// </summary>
	public enum DynamicGainSetting : byte
	{
		One = 3,
		Two,
		Four,
		Eight,
		Sixteen,
		ThirtyTwo,
		SixtyFour,
		OneTwentyEight
	}
	public enum TimeScale
	{
		A, B
	}
	public enum RunMode
	{
		NoGUI, GUI, normal = GUI
	}
	public enum VoutSetting
	{
		Typical, Low, High, Digital, threeCell, Custom
	}

	//----------------------------Below is POT 3.1 attributes-------------------------------------
	public enum StartType
	{
		A, B, C, D, E
	}
	public enum Condition
	{
		A, B, C, D
	}
	public enum EndType
	{
		A, B, C, D, E
	}
	/// <summary>
	/// These are multipliers from watts, e.g. 0.25 W × mW = 250. Current and voltage units are
	/// plain indexes 0 to 2 instead, so they cannot be used as multipliers.
	/// </summary>
	public enum UnitOfPower
	{
		uW = 1000000, mW = 1000, W = 1
	}
	public enum UnitOfCurrent
	{
		uA, mA, A
	}
	public enum UnitOfVoltage
	{
		uV, mV, V
	}
	public enum UnitOfTime
	{
		uS, mS, S, M, H
	}

	//----------------------- End --------------------------------------

	public enum ExitState
	{
		NormalExit = 0, /* Set by applications on exit if data is unsaved and preserveUnsavedData is false. */
		UnSaveExit = 1  /* Set by applications when exit with unsaved data */
	}

	public enum RunState
	{
		Stopped = 0,
		Running = 1,
		RunningArmed = 2,
		RunningCapturing = 3,
		RunningZoomWhenRun = 4,
		RunningZoomWhenStop = 5,
		Config = 6,
		RunningCaptureFile = 7,
		Finished = 8,
		Initial = 9,
		None = 10,
		NotRunning = Stopped,
		Stop = Stopped,
		Stoping = Stopped
	}

	public enum YAxisType
	{
		Y, Y2, Y3, None
	}

	public enum SaveState
	{
		NoChange = 0, /* Set by Open and interanally. No more potentially unsaved changes. */
		UnSaved = 1, /* Set internally when new unsaved data in memory. */
		Saved = 2, /* Set by Save and SaveStart. */
		NoData = 3, /* Set by internal New. No potential change to save. */
		TempSaved = 4, /* Set by internal PerformTempSave. */
		New = 5,
		Recovery = 6
	}

	/// <summary>
	/// Null is 0, the value an unset status holds. StatusChanged handlers receive these values.
	/// </summary>
	public enum NotificationStatus
	{
		Null,
		Stopped,
		Acquiring,
		DeviceListChanged,
		TemperatureChanged,
		NotAtVoltage,
		ChecksumError,
		SentPacketError,
		MeasurementCountError,
		SequenceNumberError,
		Disconnected,
		InvalidPacketLength,
		test1,
		test2,
		test3,
		Idle = Null,
		OK = Null
	}
}
