/*
 * Sets up a device configuration and calibration form. Per-channel calibration state for the main,
 * USB and aux channels, each with a fine and a coarse range, is held in fields. The constructor
 * calls InitializeComponent, CommonInit, voltageInit and enableControls in that order. CommonInit
 * reads the shared Device instance's status, measurement and handshake packets, derives resistor
 * values, voltages and scale factors from them, and fills the form's text boxes. The scale fields
 * are then parsed back from those text boxes, so they match what the form displays. Factory
 * settings decide which control groups are visible and whether serial-number and
 * voltage-calibration checks apply.
 */
using MathNet.Numerics.Statistics;
using PowerTool.Properties;
using static PowerTool.pmapi;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Set by CommonInit from the device's stored serial number on factory setups; forced to
        /// true otherwise.
        /// </summary>
        private bool _serialNumberEntered = false;
        /// <summary>
        /// Set by CommonInit from the stored DAC calibration words on factory setups; forced to
        /// true otherwise.
        /// </summary>
        private bool _voltageCalibrated = false;
        private bool _running = false;
        private NotificationStatus _errorStatus;
        /// <summary>
        /// Static, so one handle is shared by every ConfigWindow instance rather than held per
        /// form.
        /// </summary>
        private static EventWaitHandle ewh;
        /// <summary>
        /// Declared volatile so that a read on one thread sees the latest write made on another
        /// thread without a lock.
        /// </summary>
        public volatile byte _PMStatus;
        public bool _AutoCal;
        private bool _ZeroCal;
        private int _ignore;
        private int _ignoreCal;
        /// <summary>
        /// Sample mode and voltage channel currently selected; CommonInit sets _voltChannel from
        /// the handshake packet's LED bits.
        /// </summary>
        private SampleMode _CurrentSampleMode;
        private Channel _voltChannel;
        /// <summary>
        /// Supply voltages in volts captured at start-up by CommonInit, scaled from the measurement
        /// status packet.
        /// </summary>
        private float _initMainVoltage;
        private float _initUsbVoltage;
        private float _initAuxVoltage;
        private int _certIndex;
        private float _mainTest;
        /// <summary>
        /// Per-channel, per-range scale factors parsed from the scale text boxes in CommonInit, so
        /// they carry either the device's stored value or the text box default.
        /// </summary>
        private float _mainFineScale;
        private float _mainCoarseScale;
        private float _usbFineScale;
        private float _usbCoarseScale;
        private float _auxFineScale;
        private float _auxCoarseScale;
        /// <summary>
        /// Zero offsets for each channel and range start at zero until calibration sets them.
        /// </summary>
        private float _mainFineZeroOffset = 0f;
        private float _mainCoarseZeroOffset = 0f;
        private float _usbFineZeroOffset = 0f;
        private float _usbCoarseZeroOffset = 0f;
        private float _auxFineZeroOffset = 0f;
        private float _auxCoarseZeroOffset = 0f;
        /// <summary>
        /// Override values for zero and reference calibration, all starting at zero.
        /// </summary>
        private float _mainFineOverrideCalZero = 0;
        private float _mainFineOverrideRefCal = 0;
        private float _mainCoarseOverrideCalZero = 0;
        private float _mainCoarseOverrideRefCal = 0;
        private float _USBFineOverrideRefCal = 0;
        private float _USBFineOverrideCalZero = 0;
        private float _USBCoarseOverrideCalZero = 0;
        private float _USBCoarseOverrideRefCal = 0;
        private bool _CertComplete;
        /// <summary>
        /// Shunt resistor values in ohms, derived in CommonInit as a base value plus the device's
        /// stored offset in steps of 0.0001.
        /// </summary>
        private float _mainResistorFine;
        private float _mainResistorCoarse;
        private float _usbResistorFine;
        private float _usbResistorCoarse;
        private float _auxResistorFine;
        private float _auxResistorCoarse;
        public float _setVoltage;
        public bool _calMeasured;
        /// <summary>
        /// Public so that code outside the form can read or set the calibration and voltage state
        /// directly.
        /// </summary>
        public CalibrationOnlyMode _CalOnlyMode;
        private string _histogramChartImage;
        /// <summary>
        /// Created at field initialisation, so the stopwatch exists before any handler can start
        /// it.
        /// </summary>
        private Stopwatch _samplingTimer = new Stopwatch();
        /// <summary>
        /// ArrayList stores untyped objects, so every reader must cast elements back to the type
        /// that was added.
        /// </summary>
        public ArrayList _DataQueue = new ArrayList();
        ArrayList _shortmainZeroCalFine = new ArrayList();
        ArrayList _shortmainRefCalFine = new ArrayList();
        ArrayList _shortmainZeroCalCoarse = new ArrayList();
        ArrayList _shortmainRefCalCoarse = new ArrayList();
        ArrayList _shortusbZeroCalFine = new ArrayList();
        ArrayList _shortusbRefCalFine = new ArrayList();
        ArrayList _shortusbZeroCalCoarse = new ArrayList();
        ArrayList _shortusbRefCalCoarse = new ArrayList();
        ArrayList _auxZeroCalFine = new ArrayList();
        ArrayList _auxRefCalFine = new ArrayList();
        ArrayList _auxZeroCalCoarse = new ArrayList();
        ArrayList _auxRefCalCoarse = new ArrayList();
        ArrayList _mainCurrent = new ArrayList();
        ArrayList _mainRaw = new ArrayList();
        ArrayList _mainVoltage = new ArrayList();
        ArrayList _USBCurrent = new ArrayList();
        ArrayList _USBVoltage = new ArrayList();
        ArrayList _AuxCurrent = new ArrayList();
        ArrayList _AuxVoltage = new ArrayList();
        ArrayList _AuxADC = new ArrayList();
        ArrayList _MainADC = new ArrayList();
        ArrayList _usbADC = new ArrayList();
        ArrayList _MainCalVolts = new ArrayList();
        ArrayList _USBCalVolts = new ArrayList();
        ArrayList _AuxCalVolts = new ArrayList();
        private uint _voltCalstoKeep = 10;
        ArrayList _outStrings = new ArrayList();
        ArrayList _outCalStrings = new ArrayList();
        ArrayList _outRawStrings = new ArrayList();
        private ArrayList _USBCurrentRaw = new ArrayList();
        private ArrayList _MainCurrentRaw = new ArrayList();
        /// <summary>
        /// Filled entirely with float.PositiveInfinity values.
        /// </summary>
        private float[] _missingDataArray = new float[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity };
        private uint _calsToKeep = 10;

        /// <summary>
        /// Three native handles, all IntPtr.Zero until assigned.
        /// </summary>
        private IntPtr[] readEventHandle = new IntPtr[3];
        /// <summary>
        /// Both singletons are fetched during field initialisation, before the constructor body
        /// runs, so CommonInit can read them immediately.
        /// </summary>
        private GlobalSetting g_setting = GlobalSetting.GetSettings();
        public Device g_device = Device.Instance();
        /// <summary>
        /// A fixed 128-byte buffer allocated once per form.
        /// </summary>
        public byte[] statusBuffer = new byte[128];
        /// <summary>
        /// Starts at revision D; CommonInit compares it against B2 and C to decide whether the USB
        /// and aux voltage readings are doubled.
        /// </summary>
        private HardwareRevision _hardwareRevision = HardwareRevision.D;
        private certificate _cert = new certificate();
        private ArrayList _mainZeroCalFine = new ArrayList();
        private ArrayList _mainRefCalFine = new ArrayList();
        private ArrayList _mainZeroCalCoarse = new ArrayList();
        private ArrayList _mainRefCalCoarse = new ArrayList();
        private ArrayList _usbZeroCalFine = new ArrayList();
        private ArrayList _usbRefCalFine = new ArrayList();
        private ArrayList _usbZeroCalCoarse = new ArrayList();
        private ArrayList _usbRefCalCoarse = new ArrayList();
        public ArrayList _Packets = new ArrayList();
        /// <summary>
        /// Volatile flags that can be polled by worker threads; _done starts true and runSaveThread
        /// starts true.
        /// </summary>
        private volatile bool _done = true;
        public ArrayList _PacketQueue = new ArrayList();
        public volatile bool runSaveThread = true;
        private int _auxWorkaroundCalRef = 30000;
        private Font _certfont = new Font("Arial", 8f, FontStyle.Regular);

        /// <summary>
        /// Designer component container.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Controls created by the designer; each is null until InitializeComponent runs.
        /// </summary>
        private Panel resetToBootloaderButton;
        private Button buttonDebugSetVoltage;
        private TextBox DebugSetVoltageText;
        private Label label4;
        private Label label3;
        private Button buttonDebugCalibrate;
        private GroupBox MainFineGbox;
        private TextBox MainResOffset;
        private TextBox MainLoadResistorValue;
        private Button FineResistorAutoCalButton;
        private Label label8;
        private Label label7;
        private Label label9;
        private GroupBox AuxCoarseGbox;
        private Button AuxCoarseAutocalButton;
        private Label label26;
        private Label label27;
        private Label label28;
        private TextBox AuxCoarseOffsetTbox;
        private TextBox AuxCoarseLoadTbox;
        private Label label29;
        private GroupBox AuxFineGbox;
        private Button AuxFineAutocalButton;
        private Label label22;
        private Label label23;
        private Label label24;
        private TextBox AuxFineOffsetTbox;
        private TextBox AuxFineLoadTbox;
        private GroupBox USBCoarseGbox;
        private Button USBCoarseAutocalButton;
        private Label label18;
        private Label label19;
        private Label label20;
        private TextBox USBCoarseOffsetTbox;
        private TextBox USBCoarseLoadTbox;
        private Label label21;
        private GroupBox USBFineGbox;
        private Button USBFineAutocalButton;
        private Label label14;
        private Label label15;
        private Label label16;
        private TextBox USBFineOffsetTbox;
        private TextBox USBfineLoadTbox;
        private Label label17;
        private GroupBox MainCoarseGbox;
        private Button CoarseMainAutocalButton;
        private Label label10;
        private Label label11;
        private Label label12;
        private TextBox MainCoarseOffsetTbox;
        private TextBox MainCoarseLoadTbox;
        private Label label13;
        private Button AuxCoarseApplyButton;
        private Button AuxFineApplyButton;
        private Button USBCoarseApplyButton;
        private Button USBFineApplyButton;
        private Button MainCoarseApplyButton;
        private Button mainFineApplyButton;
        private Button DebugPowerOff;
        private Label label30;
        private Label label6;
        private Label label1;
        private TextBox CurrentTbox;
        private TextBox VoltageTbox;
        private Label label31;
        private Label label32;
        private TextBox ExpectedCurrentTbox;
        private Label label33;
        private Button SetSerialButton;
        private TextBox SerialNumberTbox;
        private Button SaveSettingsButton;
        private Label label36;
        private ListBox CUSBLbox;
        private Label label37;
        private ListBox VUSBLbox;
        private Label label38;
        private Label label39;
        private TextBox ExternalVoltageTbox;
        private Label label40;
        private Label label41;
        private TextBox USBRawRangeTbox;
        private Label label42;
        private TextBox MainRawRangeTbox;
        private Button AuxCoarseManualButton;
        private Button USBCoarseManualButton;
        private Button USBFineManualButton;
        private Button MainCoarseManual;
        private Button MainFineManualButton;
        private Button AuxFineManual;
        private Label label43;
        private ListBox AuxVoltageLbox;
        private Label label44;
        private ListBox AuxCurrentLbox;
        private Label label45;
        private ListBox AuxADCLbox;
        private Label label46;
        private TextBox AuxADCRangeTbox;
        private Label label47;
        private TextBox AuxADCMedianTbox;
        private Label label51;
        private Label label50;
        private Label label49;
        private TextBox CalTimeTbox;
        private Label label48;
        private TextBox SampleTimeTbox;
        private Label label54;
        private TextBox MainRefCalTbox;
        private Label label53;
        private TextBox MainZeroCalTbox;
        private Label label5;
        private BackgroundWorker AutoCalWorker;
        private Label label58;
        private TextBox AuxRefCalTbox;
        private Label label59;
        private TextBox AuxZeroCalTbox;
        private Label label56;
        private TextBox USBRefCalTbox;
        private Label label57;
        private TextBox USBZeroCalTbox;
        private Button FlashLoadButton;
        private Button resetToBootloaderMode;
        private Button exitBootloaderButton;
        private ProgressBar PMFlashProgressBar;
        private CheckBox externalReferenceCheckBox;
        private TextBox AuxCoarseScaleTbox;
        private TextBox AuxFineScaleTbox;
        private TextBox USBCoarseScaleTbox;
        private TextBox USBFineScaleTbox;
        private TextBox MainCoarseScaleTbox;
        private TextBox MainFineScaleTbox;
        private Button AuxCoarseScalingButton;
        private Button AuxFineScalingButton;
        private Button USBCoarseScalingButton;
        private Button USBFineScalingButton;
        private Button MainCoarseScalingButton;
        private Button MainFineScalingButton;
        private Label label66;
        private ListBox MainCoarseRefCalLbox;
        private Label label67;
        private ListBox MainFineRefCalLbox;
        private GroupBox groupBox2;
        private RadioButton CORefCalButton;
        private RadioButton COZeroCalButton;
        private RadioButton CODisabledButton;
        private CheckBox CharacterizeCB;
        private GroupBox groupBox3;
        private RadioButton manualVrefOnBtn;
        private RadioButton ManualVrefOffBtn;
        private Label label69;
        private Label label68;
        private TextBox CoarseRefCalTbox;
        private TextBox FineRefCalTbox;
        private Label label70;
        private TextBox CoarseZeroCalTbox;
        private CheckBox collectRawCB;
        private Label label71;
        private TextBox RawStepsTbox;
        private TextBox RawStartTbox;
        private Label label72;
        private TextBox FineZeroCalTbox;
        private Label label73;
        private TextBox USBCoarseZeroCalTbox;
        private Label label74;
        private Label label75;
        private TextBox USBCoarseRefCalTbox;
        private Label label76;
        private Label label77;
        private TextBox USBFineZeroCalTbox;
        private TextBox USBfineRefCalTbox;
        private Chart histogramChart;
        private TextBox MainFineZeroOffsetTbox;
        private Label label78;
        private ListBox InputPinsListBox;
        private Button InputPinsUpdateButton;
        private Label label79;
        private Button ManualDACButton;
        private TextBox ManualDACTbox;
        private GroupBox groupBox5;
        private GroupBox groupBox7;
        private GroupBox groupBox6;
        private GroupBox groupBox1;
        private GroupBox groupBox8;
        private GroupBox FactoryOnlyGbox;
        private GroupBox DebugControlsGbox;
        private GroupBox groupBox9;
        private Button SendPacketButton;
        private RadioButton MeasurementsBtn;
        private RadioButton ValuesBtn;
        private RadioButton NonVolatileBtn;
        private RadioButton FirmwareInfoBtn;
        private RadioButton LVStatusBtn;
        private RichTextBox PacketRawHexValuesTbox;
        private RichTextBox PacketDetailsTbox;
        private ListBox MeasurementsLbox;
        private BackgroundWorker SampleCollectorWorker;
        private BackgroundWorker SampleCollector2;
        private Button SetCoarseGain;
        private RadioButton btnMainCoarseGain128;
        private RadioButton btnMainCoarseGain16;
        private Button SetMainFineGain;
        private RadioButton btnMainFineGain128;
        private RadioButton btnMainFineGain64;
        private GroupBox groupBox10;
        private Button OverCurrentBtn;
        private CheckBox OvercurrentStepUpCbox;
        private TextBox OvercurrentStepsizeTbox;
        private TextBox OverCurrentDACTbox;
        private Label label35;
        private Label label52;
        private TextBox USBCoarseZeroOffsetTbox;
        private TextBox USBFineZeroOffsetTbox;
        private TextBox MainCoarseZeroOffsetTbox;
        private RadioButton btnUSBCoarseGain128;
        private RadioButton btnUSBCoarseGain64;
        private Button USBCoarseSetGainButton;
        private Label label25;
        private Label label65;
        private Label label80;
        private Label label83;
        private Label label84;
        private Label label86;
        private Label label85;
        private Label label81;
        private Label label82;
        private Label label34;
        private Label Scale;
        private GroupBox groupBox4;
        private Label label2;
        private TextBox DacCalHighTbox;
        private TextBox DacCalLowTbox;
        private GroupBox groupBox11;
        private Label label55;
        private Button resetButton;
        private GroupBox groupBox12;
        private Label label60;
        private TextBox sampleBufferTbox;
        private Button SampleBufferBtn;
        private Button btnConnectNewDevice;
        private Button btnRefresh;
        private ListBox lBoxDevices;
        private GroupBox groupBox13;
        private GroupBox saveCertGbox;
        private Label label62;
        private Label lblSerialStatus;
        private Label label87;
        private Label label64;
        private Label label63;
        private Chart chartHighCurrentCal;
        private Chart chartMedCurrentCal;
        private Chart chartLowCurrentCal;
        private Button btnSaveCertCopy;
        private GroupBox FactoryOnly2;
        private GroupBox groupBox14;
        private Button btnSetLow;
        private Button btnSetHigh;
        private TextBox tBoxDacLow;
        private TextBox tBoxDacHigh;
        private Label label61;
        private Label label88;
        private Button btnReflash;
        private Label label90;
        private TextBox auxCoarseZeroOffsetTbox;
        private Label label89;
        private TextBox auxFineZeroOffsetTbox;

        /// <summary>
        /// Returns the previous value so a caller can save and restore the flag. For example, old =
        /// SetTrackCalStatus(true); work; SetTrackCalStatus(old).
        /// </summary>
        public bool SetTrackCalStatus(bool val)
        {
            bool oldVal = _trackCalStatus;
            _trackCalStatus = val;
            return oldVal;
        }
        public bool GetTrackCalStatus()
        {
            return _trackCalStatus;
        }
        /// <summary>
        /// Backing field for the two accessors above, false by default.
        /// </summary>
        private bool _trackCalStatus = false;
        public ConfigWindow()
        {
            // Must run first, because CommonInit writes to text boxes and group boxes that
            // InitializeComponent creates; reversing the order would dereference null controls.
            InitializeComponent();
            CommonInit();
            voltageInit();
            enableControls();
        }

        /// <summary>
        /// Win32 menu functions imported with int handles rather than IntPtr.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMenu(int hWnd, int bRevert);
        [DllImport("user32.dll")]
        private static extern int AppendMenu(int hMenu, int Flagsw, int IDNewItem, string lpNewItem);
        private const int MF_SEPARATOR = 2560;
        private const int IDM_HELP = 101;
        private const int IDM_ABOUT = 102;
        private bool _CalSampleTriggered = false;

        private void CommonInit()
        {
            // These two boxes are filled from the status packet held before the UpdateStatus
            // request further down, whereas DacCalLowTbox and DacCalHighTbox are filled after it.
            // Values are shown as uppercase hexadecimal.
            tBoxDacLow.Text = g_device._statusPacket.dacCalLow.ToString("X");
            tBoxDacHigh.Text = g_device._statusPacket.dacCalHigh.ToString("X");
            // Debug controls start hidden in every case; the factory branch below only adds
            // factory groups.
            DebugControlsGbox.Visible = false;
            if (g_setting.isFactory)
            {
                FactoryOnlyGbox.Visible = true;
                saveCertGbox.Visible = true;
                // A stored serial of 65535 makes this false and any other value makes it true; for
                // example 1234 gives true. This reads the packet as it stood before the
                // UpdateStatus call.
                _serialNumberEntered = !(g_device._statusPacket.serialNumber == 65535);
                // If either DAC calibration word reads 65535, the voltage counts as uncalibrated.
                _voltageCalibrated = !(g_device._statusPacket.dacCalLow == 65535U || g_device._statusPacket.dacCalHigh == 65535U);
            }
            else
            {
                // Non-factory users lose both factory groups and the certificate copy button. The
                // flags are forced true so later checks that depend on them do not block these
                // users.
                FactoryOnlyGbox.Visible = false;
                FactoryOnly2.Visible = false;
                btnSaveCertCopy.Visible = false;
                _serialNumberEntered = true;
                _running = false;
                _voltageCalibrated = true; //don't restrict none factory users
            }
            // Must be true before the DoWork handler calls ReportProgress, which BackgroundWorker
            // otherwise rejects with an InvalidOperationException.
            AutoCalWorker.WorkerReportsProgress = true;
            // Handlers are attached each time CommonInit runs, so a second call would make each
            // event fire its handler twice.
            AutoCalWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(AutoCalWorker_DoWork);
            AutoCalWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(AutoCalWorker_ProgressChanged);
            // Requests fresh status from the device; everything below reads the updated packets.
            g_device.UpdateStatus(pmapi.PacketType.oldStatus);
            DacCalLowTbox.Text = g_device._statusPacket.dacCalLow.ToString("X");
            DacCalHighTbox.Text = g_device._statusPacket.dacCalHigh.ToString("X");
            // Resistance is 0.05 ohm plus the offset times 0.0001. For example, an offset of 25
            // gives 0.05 + 0.0025 = 0.0525 ohm.
            _mainResistorFine = 0.05f + ((float)g_device._statusPacket.mainFineResistorOffset * 0.0001f);
            _mainResistorCoarse = 0.05f + ((float)g_device._statusPacket.mainCoarseResistorOffset * 0.0001f);
            _usbResistorFine = 0.05f + ((float)g_device._statusPacket.usbFineResistorOffset * 0.0001f);
            _usbResistorCoarse = 0.05f + ((float)g_device._statusPacket.usbCoarseResistorOffset * 0.0001f);
            float mainSetVoltage = g_device._measurementStatusPacket.MainHvVoltageSetting / (float)65536 / 16f;
            // The aux resistors use a 0.1 ohm base instead; an offset of 10 gives 0.1 + 0.001 =
            // 0.101 ohm.
            _auxResistorFine = 0.1f + ((float)g_device._statusPacket.auxFineResistorOffset * 0.0001f);
            _auxResistorCoarse = 0.1f + ((float)g_device._statusPacket.auxCoarseResistorOffset * 0.0001f);
            // The raw reading is scaled by 62.5 microvolts per count. For example, 80000 counts
            // gives 80000 × 62.5 / 1,000,000 = 5.0 V.
            _initMainVoltage = (float)g_device._measurementStatusPacket.MainVoltage * 62.5f / 1000000f;
            _initUsbVoltage = (float)g_device._measurementStatusPacket.usbVoltage * 62.5f / 1000000f;
            if (_hardwareRevision >= HardwareRevision.B2)
            {
                // On revision B2 and later the USB reading is doubled, so 80000 counts gives 10.0
                // V.
                _initUsbVoltage *= 2f;
            }
            _initAuxVoltage = (float)g_device._measurementStatusPacket.auxVoltage * 62.5f / 1000000f;
            if (_hardwareRevision >= HardwareRevision.C)
            {
                // The aux reading is doubled only from revision C onward, which is a different
                // threshold from the USB channel.
                _initAuxVoltage *= 2f;
            }
            // Bit 3 (mask 8) of the handshake LED byte selects the channel. For example, leds 0x0C
            // has that bit set and gives Aux, while 0x04 gives Main.
            _voltChannel = (((g_device._handshakePacket.leds & 8) != 0) ? Channel.Aux : Channel.Main);
            // Default load resistor strings come from application settings. The USB boxes read the
            // AUX1 settings and the aux boxes read AUX2.
            try
            {
                MainLoadResistorValue.Text = Settings.Default.DEFAULT_MAIN_FINE_LOAD_RESISTOR;
                MainCoarseLoadTbox.Text = Settings.Default.DEFAULT_MAIN_COARSE_LOAD_RESISTOR;
                USBfineLoadTbox.Text = Settings.Default.DEFAULT_AUX1_FINE_LOAD_RESISTOR;
                USBCoarseLoadTbox.Text = Settings.Default.DEFAULT_AUX1_COARSE_LOAD_RESISTOR;
                AuxFineLoadTbox.Text = Settings.Default.DEFAULT_AUX2_FINE_LOAD_RESISTOR;
                AuxCoarseLoadTbox.Text = Settings.Default.DEFAULT_AUX2_COARSE_LOAD_RESISTOR;
            }
            catch (Exception value)
            {
                // A settings failure is only reported. Initialisation carries on, and any box not
                // yet assigned keeps its designer text.
                MessageBox.Show(value.Message);
            }
            // These boxes show the derived resistances rather than the raw offsets, formatted with
            // the current culture's default float format.
            MainResOffset.Text = _mainResistorFine.ToString();
            MainCoarseOffsetTbox.Text = _mainResistorCoarse.ToString();
            USBFineOffsetTbox.Text = _usbResistorFine.ToString();
            USBCoarseOffsetTbox.Text = _usbResistorCoarse.ToString();
            AuxFineOffsetTbox.Text = _auxResistorFine.ToString();
            AuxCoarseOffsetTbox.Text = _auxResistorCoarse.ToString();
            SerialNumberTbox.Text = g_device._statusPacket.serialNumber.ToString();
            MainFineScaleTbox.Text = g_device._statusPacket.mainFineScale.ToString();
            MainCoarseScaleTbox.Text = g_device._statusPacket.mainCoarseScale.ToString();
            USBFineScaleTbox.Text = g_device._statusPacket.usbFineScale.ToString();
            USBCoarseScaleTbox.Text = g_device._statusPacket.usbCoarseScale.ToString();
            AuxFineScaleTbox.Text = g_device._statusPacket.auxFineScale.ToString();
            AuxCoarseScaleTbox.Text = g_device._statusPacket.auxCoarseScale.ToString();
            // A stored scale of 0, uint.MaxValue or 1 is replaced by a fixed default for that
            // channel and range. For example, a main fine scale of 1 shows 36500, and any other
            // stored value is shown unchanged.
            if ((g_device._statusPacket.mainFineScale == 0) || (g_device._statusPacket.mainFineScale == uint.MaxValue) || (g_device._statusPacket.mainFineScale == 1))
                MainFineScaleTbox.Text = "36500";
            if ((g_device._statusPacket.mainCoarseScale == 0) || (g_device._statusPacket.mainCoarseScale == uint.MaxValue) || (g_device._statusPacket.mainCoarseScale == 1))
                MainCoarseScaleTbox.Text = "6400";
            if ((g_device._statusPacket.usbFineScale == 0) || (g_device._statusPacket.usbFineScale == uint.MaxValue) || (g_device._statusPacket.usbFineScale == 1))
                USBFineScaleTbox.Text = "14000";
            if ((g_device._statusPacket.usbCoarseScale == 0) || (g_device._statusPacket.usbCoarseScale == uint.MaxValue) || (g_device._statusPacket.usbCoarseScale == 1))
                USBCoarseScaleTbox.Text = "600";
            if ((g_device._statusPacket.auxFineScale == 0) || (g_device._statusPacket.auxFineScale == uint.MaxValue) || (g_device._statusPacket.auxFineScale == 1))
                AuxFineScaleTbox.Text = "3100";
            if ((g_device._statusPacket.auxCoarseScale == 0) || (g_device._statusPacket.auxCoarseScale == uint.MaxValue) || (g_device._statusPacket.auxCoarseScale == 1))
                AuxCoarseScaleTbox.Text = "250";
            // Zero offsets are shown as stored in the status packet, with no default substitution.
            MainFineZeroOffsetTbox.Text = g_device._statusPacket.mainFineZeroOffset.ToString();
            MainCoarseZeroOffsetTbox.Text = g_device._statusPacket.mainCoarseZeroOffset.ToString();
            USBFineZeroOffsetTbox.Text = g_device._statusPacket.USBFineZeroOffset.ToString();
            USBCoarseZeroOffsetTbox.Text = g_device._statusPacket.USBCoarseZeroOffset.ToString();
            auxFineZeroOffsetTbox.Text = g_device._statusPacket.AuxFineZeroOffset.ToString();
            auxCoarseZeroOffsetTbox.Text = g_device._statusPacket.auxCoarseZeroOffset.ToString();
            // The fields are parsed back from the text boxes, so they hold the default whenever
            // one was substituted. The text always comes from an integer ToString or a numeric
            // literal, so parsing succeeds; a failed parse would leave the field at 0.
            float.TryParse(MainFineScaleTbox.Text, out _mainFineScale);
            float.TryParse(MainCoarseScaleTbox.Text, out _mainCoarseScale);
            float.TryParse(USBFineScaleTbox.Text, out _usbFineScale);
            float.TryParse(USBCoarseScaleTbox.Text, out _usbCoarseScale);
            float.TryParse(AuxFineScaleTbox.Text, out _auxFineScale);
            float.TryParse(AuxCoarseScaleTbox.Text, out _auxCoarseScale);
            // Shows the device's current notification buffer size.
            sampleBufferTbox.Text = g_device._sizeNotify.ToString();
            SaveSettingsButton.Text = "Save Settings to Disk";
            // Both the power-up and run-time current limits are set to 8.0 every time the form
            // initialises.
            g_device.SetPowerUpCurrentLimit(8.0f);
            g_device.SetRunTimeCurrentLimit(8.0f);
            // The certificate starts incomplete for each new form.
            _CertComplete = false;
            // Called last, after every text box and scale field above has been filled.
            getDevices();
            Reset();
        }
    }
}
