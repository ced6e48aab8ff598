using System;
using System.IO;
using System.Threading;

namespace PowerTool
{
    /// <summary>
    /// The settings and run state shared by the form, the controller, the device and the file
    /// code. There is one instance per process, reached through GetSettings. Members are plain
    /// fields because several are passed by ref (trggStart, trggStop, fieldCount,
    /// captureDataMask).
    /// </summary>
    public class GlobalSetting
    {
        private static GlobalSetting _instance;
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// Returns the shared instance, creating it on first use. The instance is published before
        /// the default trigger code is parsed, so code reached from that parse that asks for the
        /// settings again gets this same instance.
        /// </summary>
        public static GlobalSetting GetSettings()
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        GlobalSetting setting = new GlobalSetting();
                        _instance = setting;
                        setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(setting.triggerSettingCode);
                    }
                }
            }
            return _instance;
        }

        private GlobalSetting()
        {
            fieldMask = new ushort[]
            {
                (ushort)(chanMain | fieldMinPwr), (ushort)(chanMain | fieldAvgPwr), (ushort)(chanMain | fieldMaxPwr),
                (ushort)(chanMain | fieldMinCurr), (ushort)(chanMain | fieldAvgCurr), (ushort)(chanMain | fieldMaxCurr),
                (ushort)(chanMain | fieldMinVolt), (ushort)(chanMain | fieldAvgVolt), (ushort)(chanMain | fieldMaxVolt),
                (ushort)(chanUSB | fieldMinPwr), (ushort)(chanUSB | fieldAvgPwr), (ushort)(chanUSB | fieldMaxPwr),
                (ushort)(chanUSB | fieldMinCurr), (ushort)(chanUSB | fieldAvgCurr), (ushort)(chanUSB | fieldMaxCurr),
                (ushort)(chanUSB | fieldMinVolt), (ushort)(chanUSB | fieldAvgVolt), (ushort)(chanUSB | fieldMaxVolt),
                (ushort)(chanAux | fieldMinPwr), (ushort)(chanAux | fieldAvgPwr), (ushort)(chanAux | fieldMaxPwr),
                (ushort)(chanAux | fieldMinCurr), (ushort)(chanAux | fieldAvgCurr), (ushort)(chanAux | fieldMaxCurr),
                (ushort)(chanAux | fieldMinVolt), (ushort)(chanAux | fieldAvgVolt), (ushort)(chanAux | fieldMaxVolt),
                (ushort)(chanMarker | fieldMarker0), (ushort)(chanMarker | fieldMarker1)
            };
            myDocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            tempDirectory = Path.Combine(myDocumentsFolder, "PowerTool");
            _refreshUIEvent = Win32.CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);
        }

        #region Capture data mask layout
        // A capture data mask is a channel nibble over three statistic nibbles, so the default
        // 0x1777 is the Main channel with all nine statistics. Within a nibble the bits follow
        // SelectField: Avg, Min, Max; the fourth bit of the power and current nibbles carries the
        // two markers. A curve key is one channel bit ORed with one statistic bit.
        public readonly ushort chanMain = 0x1000;
        public readonly ushort chanUSB = 0x2000;
        public readonly ushort chanAux = 0x4000;
        public readonly ushort chanMarker = 0x8000;
        public readonly ushort chanMask = 0xF000;

        public readonly ushort fieldAvgPwr = 0x0001;
        public readonly ushort fieldMinPwr = 0x0002;
        public readonly ushort fieldMaxPwr = 0x0004;
        public readonly ushort fieldAvgCurr = 0x0010;
        public readonly ushort fieldMinCurr = 0x0020;
        public readonly ushort fieldMaxCurr = 0x0040;
        public readonly ushort fieldAvgVolt = 0x0100;
        public readonly ushort fieldMinVolt = 0x0200;
        public readonly ushort fieldMaxVolt = 0x0400;
        public readonly ushort fieldMarker0 = 0x0008;
        public readonly ushort fieldMarker1 = 0x0080;

        public readonly ushort fieldPwrMask = 0x0007;
        public readonly ushort fieldCurrMask = 0x0070;
        public readonly ushort fieldVoltMask = 0x0700;
        public readonly ushort fieldAvgMask = 0x0111;
        public readonly ushort fieldMinMask = 0x0222;
        public readonly ushort fieldMaxMask = 0x0444;
        public readonly ushort fieldMarkerMask = 0x0088;

        /// <summary>
        /// Every curve key in point order: nine statistics per channel (power, current and
        /// voltage, each min, avg, max) for Main, USB and Aux, then the two markers. CaptureField
        /// A to I index the Main block, and a point's 29 raw values follow the same order.
        /// </summary>
        public readonly ushort[] fieldMask;
        #endregion

        #region Capture selection
        public ushort captureDataMask = 0x1777;
        /// <summary>
        /// Number of values a captured point holds; 9 matches the default mask.
        /// </summary>
        public uint fieldCount = 9;
        public SelectField powerField = SelectField.None;
        public SelectField currentField = SelectField.Avg | SelectField.Main;
        public SelectField voltageField = SelectField.Avg | SelectField.Main;
        public SelectField markerField = SelectField.Marker;
        public string triggerSettingCode = "ATA";
        public TriggerSetting triggerSettingStruct;
        public Trgg trggStart;
        public Trgg trggStop;
        public CaptureSample captureSample;
        public SaveFilter saveFilter;
        #endregion

        #region Sampling
        public int hwSampleRate = 5000;
        public float swSampleRate = 5000f;
        public float sampling = 5000f;
        /// <summary>
        /// Raw samples summarised by one record of the compressed (cd4/cd5) file.
        /// </summary>
        public int compressedSampleRate = 100;
        /// <summary>
        /// Time between two samples in the unit of the time axis; seconds until a unit is chosen.
        /// </summary>
        public float RangeOfMinTime = 1.0f / 5000f;
        #endregion

        #region Output voltage and current limits
        public VoutSetting voutSetting = VoutSetting.Typical;
        public float vout = 3.7f;
        public bool voutEnable;
        public bool voutError;
        public bool startWithVout;
        public bool ignoreVoutDiable;
        public bool keepPower;
        public float startCurrentLim = 0.5f;
        public float runCurrentLim = 4.6f;
        public float maxHVVoltage = 13.55f;
        public float maxLVVoltage = 4.55f;
        public UsbPassthroughMode cmdPassthroughMode = UsbPassthroughMode.Auto;
        public UsbPassthroughMode usbPassthroughMode = UsbPassthroughMode.Auto;
        public bool HVPowerOnWarning = true;
        #endregion

        #region Device and calibration
        public string serialNumber = "";
        public bool noPowerBox;
        public bool deviceScanningState = true;
        public CalibrationStatus calStatus = CalibrationStatus.OK;
        public CalibrationStatus mainStatus = CalibrationStatus.OK;
        public CalibrationStatus USBStatus = CalibrationStatus.OK;
        public CalibrationStatus AuxStatus = CalibrationStatus.OK;
        public uint mainFineScale;
        public uint mainCoarseScale;
        public uint usbFineScale;
        public uint usbCoarseScale;
        public uint auxFineScale;
        public uint auxCoarseScale;
        public certificate[] _certList;
        public bool isConfig;
        public bool isFactory;
        #endregion

        #region Command line and run mode
        public bool bCmdLine;
        public RunMode runMode = RunMode.GUI;
        public bool immediateStart;
        public bool noExitWait;
        public string loadFileName;
        public string saveFileName;
        public string exitFile;
        public float testMinMainPower = float.MinValue;
        public float testMaxMainPower = float.MaxValue;
        public ExitCode exitCode = ExitCode.Success;
        #endregion

        #region Files and folders
        public string myDocumentsFolder;
        public string tempDirectory;
        public string tempFile = "PowerToolTemp.pt5";
        public string lastSaveDirectory = "";
        public string lastOpenDirectory = "";
        public string lastExportDirectory = "";
        public string lastCalibrateDirectory = "";
        public DataFileOperator dataFile;
        public DiscCache discCache;
        public uint batterySize = 1000;
        public long captureDate;
        /// <summary>
        /// Set when the loaded file was written by a version whose Main voltage words still need
        /// the old conversion.
        /// </summary>
        public bool convertVoltage;
        public SaveState saveState = SaveState.NoData;
        public bool IsRecovery;
        #endregion

        #region Acquisition state
        public RunState runState = RunState.Stopped;
        public IntPtr _event = Win32.INVALID_HANDLE_VALUE;
        public IntPtr _refreshUIEvent;
        public Thread _thread;
        public volatile bool _bThreadExit;
        public bool bStartMapping;
        public newDataFileBuffer newCurBuffer;
        public newDataFileBuffer newPreBuffer;
        public newDataFileBuffer newNxtBuffer;
        public ulong lCurBufferPos;
        public long prePos;
        public double curvePointCount;
        public SelectionData selectionData = new SelectionData();
        public double[] overallStats;
        public DateTime testStartDateMicro;
        public DateTime testEndDateMicro;
        #endregion

        #region Display
        /// <summary>
        /// Loading progress in percent while a file is drawn; -1 when no drawing is in progress.
        /// </summary>
        public int iCurrentProgress = -1;
        public string statWindowValue;
        // Stat units hold SelectUnit values; the multipliers turn stored values (mW, mA, V) into
        // the displayed unit.
        public int timeStatUnit = SelectUnit.Milli;
        public int currentStatUnit = SelectUnit.Milli;
        public int powerStatUnit = SelectUnit.Milli;
        public int voltStatUnit = SelectUnit.Unit;
        public double currentMulti = 1;
        public double powerMulti = 1;
        public double voltMulti = 1;
        public bool unitSetFlag;
        public UnitOfPower unitOfPowerOld = UnitOfPower.mW;
        public UnitOfCurrent unitOfCurrentOld = UnitOfCurrent.mA;
        public UnitOfVoltage unitOfVoutOld = UnitOfVoltage.V;
        public UnitOfTime unitOfTimeOld = UnitOfTime.S;
        public UnitOfTime unitOfTime_Old = UnitOfTime.S;

        // Axis limits in base units (W, A, V); callers scale them by the axis UnitSort. The
        // limits cover the largest output (13.55 V at 15.625 A) in either direction.
        public int MINSCALE_OF_POWERAXIS = -256;
        public int MAXSCALE_OF_POWERAXIS = 256;
        public int MAXTICK_OF_POWERAXIS = 256;
        public int MINSCALE_OF_CURRENTAXIS = -16;
        public int MAXSCALE_OF_CURRENTAXIS = 16;
        public int MAXTICK_OF_CURRENTAXIS = 16;
        public int MINSCALE_OF_VOLTAGEAXIS = -16;
        public int MAXSCALE_OF_VOLTAGEAXIS = 16;
        public int MAXTICK_OF_VOLTAGEAXIS = 16;
        #endregion
    }
}
