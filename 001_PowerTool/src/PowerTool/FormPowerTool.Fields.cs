/*
 * Holds the main form's state, shared by the other parts of the partial class. This covers the
 * shared settings and device singletons, the worker threads with their Win32 event handles and
 * stop flags, the per-point plot accumulators and the attached-device list. The flags marked
 * volatile are the ones read across threads (closing, mapping, refresh, save, status update). The
 * constructor only builds the controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace PowerTool
{
	public partial class FormPowerTool : System.Windows.Forms.Form
	{
		#region State

		GlobalSetting g_setting = GlobalSetting.GetSettings();
		internal Device g_device = Device.Instance();
		/// <summary>
		/// Copied as a const so it is a compile-time constant here.
		/// </summary>
		const int g_rate = Controller.g_rate;
		/// <summary>
		/// Win32 window class style that disables the Close item and button.
		/// </summary>
		const int CS_NOCLOSE = 0x200;

		/// <summary>
		/// Lives in Documents\PowerTool, the same folder GlobalSetting uses as tempDirectory.
		/// </summary>
		internal IniFile iniFile = new IniFile(GlobalSetting.GetSettings().myDocumentsFolder + @"\PowerTool\PowerTool.ini");
		bool readIniFile = true;
		bool writeIniFile = true;
		DateTime startupTime = DateTime.Now;
		int normalLeft, normalTop, normalWidth, normalHeight;

		// Range and decimation choices of the save options (SaveFilter.rangeUnit and sampleType).
		internal static class TimeUnit { public const int Sample = 0, us = 1, ms = 2, second = 3; }
		internal static class SampleType { public const int Original = 0, Compress = 1; }
		/// <summary>
		/// Shares FileExport's table, so screen and export convert time units alike.
		/// </summary>
		double[] timeFactors = FileExport.timeFactors;

		bool bSelectDevice = true;
		bool _checkedFirmware;
		volatile bool _closing;
		bool loading;
		bool checkControl;
		bool bIsInstPower;
		bool bIsFresh;
		bool bOpenFile;
		internal bool mappingEvent = true;
		volatile bool bMappingBreak;
		volatile bool bRunThreadHandleMapping;
		volatile bool bRunThreadRefresh = true;
		volatile bool stopSaveThread;
		volatile bool _updateStatus;
		DateTime captureDate = DateTime.MinValue;
		Channel statsChannel = Channel.Main;
		Channel voltageChannel = Channel.Main;
		/// <summary>
		/// Created once with the form and reused, since closing it only hides it.
		/// </summary>
		StatsWindow statWindow = new StatsWindow();

		Thread threadRefresh, threadMapping, threadDisconnect, saveThread;
		internal IntPtr hEventStartMapping = Win32.INVALID_HANDLE_VALUE;
		/// <summary>
		/// Auto-reset and initially unsignalled: each Set releases one wait, then the event resets
		/// itself.
		/// </summary>
		IntPtr saveThreadEvent = Win32.CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);
		ArrayList saveThreadQueue = new ArrayList();
		Stopwatch _samplingTimer = new Stopwatch();
		TimeSpan InvokeDelay = TimeSpan.FromMilliseconds(500);
		DateTime LastInvoked = DateTime.MinValue;

		// Per-field accumulation of one plotted point across buffers (FormPowerToolInterface.cs).
		float fPixelCount;
		long lCountOfPoint;
		newDataFilePoint capturePoint;
		/// <summary>
		/// One slot per GlobalSetting.fieldMask entry, so index i accumulates curve fieldMask[i].
		/// </summary>
		float[] captureValue = new float[GlobalSetting.GetSettings().fieldMask.Length];
		int[] captureCount = new int[GlobalSetting.GetSettings().fieldMask.Length];
		List<ushort> fieldMasks = new List<ushort>();
		List<string> fieldNames = new List<string>();

		// Attached monitors, filled by updateDeviceCount.
		ManagementEventWatcher _watcher = new ManagementEventWatcher();
		object fillDeviceMenuLock = new object();
		volatile bool _newDeviceConnected = true;
		bool deviceDropDownOpened;
		uint refreshDeviceMenuCount = 1;
		uint _deviceCount;
		/// <summary>
		/// Room for 32 monitors; a serial number and its instance share one index, and _deviceCount
		/// tells how many slots are filled.
		/// </summary>
		ushort[] deviceSerialNumbers = new ushort[32];
		uint[] deviceInstances = new uint[32];

		#endregion

		public FormPowerTool()
		{
			InitializeComponent();
		}
	}
}
