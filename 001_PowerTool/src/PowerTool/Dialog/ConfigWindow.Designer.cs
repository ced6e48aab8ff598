using System.Drawing.Imaging;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Management;
using System.DirectoryServices.ActiveDirectory;
using MathNet.Numerics;

namespace PowerTool.Dialog
{
    public partial class ConfigWindow : Form
    {

		/// <summary>
		/// Designer-built layout; the panel named resetToBootloaderButton is the docked container
		/// holding every group box.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
			System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
			System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
			System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea4 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
			this.resetToBootloaderButton = new System.Windows.Forms.Panel();
			this.groupBox14 = new System.Windows.Forms.GroupBox();
			this.btnSetLow = new System.Windows.Forms.Button();
			this.btnSetHigh = new System.Windows.Forms.Button();
			this.tBoxDacLow = new System.Windows.Forms.TextBox();
			this.tBoxDacHigh = new System.Windows.Forms.TextBox();
			this.label61 = new System.Windows.Forms.Label();
			this.label88 = new System.Windows.Forms.Label();
			this.FactoryOnly2 = new System.Windows.Forms.GroupBox();
			this.chartLowCurrentCal = new System.Windows.Forms.DataVisualization.Charting.Chart();
			this.label87 = new System.Windows.Forms.Label();
			this.chartMedCurrentCal = new System.Windows.Forms.DataVisualization.Charting.Chart();
			this.label64 = new System.Windows.Forms.Label();
			this.chartHighCurrentCal = new System.Windows.Forms.DataVisualization.Charting.Chart();
			this.label63 = new System.Windows.Forms.Label();
			this.saveCertGbox = new System.Windows.Forms.GroupBox();
			this.btnSaveCertCopy = new System.Windows.Forms.Button();
			this.resetButton = new System.Windows.Forms.Button();
			this.SaveSettingsButton = new System.Windows.Forms.Button();
			this.groupBox13 = new System.Windows.Forms.GroupBox();
			this.btnReflash = new System.Windows.Forms.Button();
			this.lBoxDevices = new System.Windows.Forms.ListBox();
			this.btnConnectNewDevice = new System.Windows.Forms.Button();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.groupBox11 = new System.Windows.Forms.GroupBox();
			this.buttonDebugCalibrate = new System.Windows.Forms.Button();
			this.label55 = new System.Windows.Forms.Label();
			this.DacCalLowTbox = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.DacCalHighTbox = new System.Windows.Forms.TextBox();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.DebugSetVoltageText = new System.Windows.Forms.TextBox();
			this.buttonDebugSetVoltage = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.DebugPowerOff = new System.Windows.Forms.Button();
			this.MeasurementsLbox = new System.Windows.Forms.ListBox();
			this.DebugControlsGbox = new System.Windows.Forms.GroupBox();
			this.PacketDetailsTbox = new System.Windows.Forms.RichTextBox();
			this.label67 = new System.Windows.Forms.Label();
			this.CUSBLbox = new System.Windows.Forms.ListBox();
			this.label36 = new System.Windows.Forms.Label();
			this.VUSBLbox = new System.Windows.Forms.ListBox();
			this.label37 = new System.Windows.Forms.Label();
			this.USBCoarseAutocalButton = new System.Windows.Forms.Button();
			this.AuxCurrentLbox = new System.Windows.Forms.ListBox();
			this.mainFineApplyButton = new System.Windows.Forms.Button();
			this.label44 = new System.Windows.Forms.Label();
			this.MainCoarseApplyButton = new System.Windows.Forms.Button();
			this.AuxVoltageLbox = new System.Windows.Forms.ListBox();
			this.USBFineApplyButton = new System.Windows.Forms.Button();
			this.label43 = new System.Windows.Forms.Label();
			this.AuxADCLbox = new System.Windows.Forms.ListBox();
			this.USBCoarseApplyButton = new System.Windows.Forms.Button();
			this.label45 = new System.Windows.Forms.Label();
			this.AuxFineApplyButton = new System.Windows.Forms.Button();
			this.AuxADCMedianTbox = new System.Windows.Forms.TextBox();
			this.AuxCoarseApplyButton = new System.Windows.Forms.Button();
			this.label47 = new System.Windows.Forms.Label();
			this.FineResistorAutoCalButton = new System.Windows.Forms.Button();
			this.CoarseMainAutocalButton = new System.Windows.Forms.Button();
			this.USBFineAutocalButton = new System.Windows.Forms.Button();
			this.PMFlashProgressBar = new System.Windows.Forms.ProgressBar();
			this.AuxFineAutocalButton = new System.Windows.Forms.Button();
			this.MainCoarseRefCalLbox = new System.Windows.Forms.ListBox();
			this.AuxCoarseAutocalButton = new System.Windows.Forms.Button();
			this.label66 = new System.Windows.Forms.Label();
			this.InputPinsUpdateButton = new System.Windows.Forms.Button();
			this.MainFineRefCalLbox = new System.Windows.Forms.ListBox();
			this.label9 = new System.Windows.Forms.Label();
			this.AuxCoarseOffsetTbox = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.label28 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.AuxFineOffsetTbox = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.InputPinsListBox = new System.Windows.Forms.ListBox();
			this.label18 = new System.Windows.Forms.Label();
			this.label24 = new System.Windows.Forms.Label();
			this.MainResOffset = new System.Windows.Forms.TextBox();
			this.USBCoarseOffsetTbox = new System.Windows.Forms.TextBox();
			this.label12 = new System.Windows.Forms.Label();
			this.label78 = new System.Windows.Forms.Label();
			this.label22 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
			this.MainCoarseOffsetTbox = new System.Windows.Forms.TextBox();
			this.USBFineOffsetTbox = new System.Windows.Forms.TextBox();
			this.label16 = new System.Windows.Forms.Label();
			this.label26 = new System.Windows.Forms.Label();
			this.FactoryOnlyGbox = new System.Windows.Forms.GroupBox();
			this.lblSerialStatus = new System.Windows.Forms.Label();
			this.label62 = new System.Windows.Forms.Label();
			this.PacketRawHexValuesTbox = new System.Windows.Forms.RichTextBox();
			this.groupBox9 = new System.Windows.Forms.GroupBox();
			this.MeasurementsBtn = new System.Windows.Forms.RadioButton();
			this.ValuesBtn = new System.Windows.Forms.RadioButton();
			this.NonVolatileBtn = new System.Windows.Forms.RadioButton();
			this.FirmwareInfoBtn = new System.Windows.Forms.RadioButton();
			this.LVStatusBtn = new System.Windows.Forms.RadioButton();
			this.SendPacketButton = new System.Windows.Forms.Button();
			this.label33 = new System.Windows.Forms.Label();
			this.groupBox10 = new System.Windows.Forms.GroupBox();
			this.OverCurrentBtn = new System.Windows.Forms.Button();
			this.OvercurrentStepUpCbox = new System.Windows.Forms.CheckBox();
			this.OvercurrentStepsizeTbox = new System.Windows.Forms.TextBox();
			this.OverCurrentDACTbox = new System.Windows.Forms.TextBox();
			this.label35 = new System.Windows.Forms.Label();
			this.label52 = new System.Windows.Forms.Label();
			this.SerialNumberTbox = new System.Windows.Forms.TextBox();
			this.SetSerialButton = new System.Windows.Forms.Button();
			this.resetToBootloaderMode = new System.Windows.Forms.Button();
			this.exitBootloaderButton = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox12 = new System.Windows.Forms.GroupBox();
			this.label60 = new System.Windows.Forms.Label();
			this.sampleBufferTbox = new System.Windows.Forms.TextBox();
			this.SampleBufferBtn = new System.Windows.Forms.Button();
			this.ManualDACTbox = new System.Windows.Forms.TextBox();
			this.label79 = new System.Windows.Forms.Label();
			this.ManualDACButton = new System.Windows.Forms.Button();
			this.groupBox6 = new System.Windows.Forms.GroupBox();
			this.externalReferenceCheckBox = new System.Windows.Forms.CheckBox();
			this.ExternalVoltageTbox = new System.Windows.Forms.TextBox();
			this.label39 = new System.Windows.Forms.Label();
			this.label38 = new System.Windows.Forms.Label();
			this.FlashLoadButton = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.CORefCalButton = new System.Windows.Forms.RadioButton();
			this.COZeroCalButton = new System.Windows.Forms.RadioButton();
			this.CODisabledButton = new System.Windows.Forms.RadioButton();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.USBCoarseZeroCalTbox = new System.Windows.Forms.TextBox();
			this.label74 = new System.Windows.Forms.Label();
			this.label75 = new System.Windows.Forms.Label();
			this.USBCoarseRefCalTbox = new System.Windows.Forms.TextBox();
			this.label76 = new System.Windows.Forms.Label();
			this.label77 = new System.Windows.Forms.Label();
			this.USBFineZeroCalTbox = new System.Windows.Forms.TextBox();
			this.USBfineRefCalTbox = new System.Windows.Forms.TextBox();
			this.FineZeroCalTbox = new System.Windows.Forms.TextBox();
			this.label73 = new System.Windows.Forms.Label();
			this.label68 = new System.Windows.Forms.Label();
			this.label70 = new System.Windows.Forms.Label();
			this.label69 = new System.Windows.Forms.Label();
			this.CoarseZeroCalTbox = new System.Windows.Forms.TextBox();
			this.FineRefCalTbox = new System.Windows.Forms.TextBox();
			this.manualVrefOnBtn = new System.Windows.Forms.RadioButton();
			this.CoarseRefCalTbox = new System.Windows.Forms.TextBox();
			this.ManualVrefOffBtn = new System.Windows.Forms.RadioButton();
			this.label42 = new System.Windows.Forms.Label();
			this.MainRawRangeTbox = new System.Windows.Forms.TextBox();
			this.MainZeroCalTbox = new System.Windows.Forms.TextBox();
			this.label53 = new System.Windows.Forms.Label();
			this.MainRefCalTbox = new System.Windows.Forms.TextBox();
			this.label54 = new System.Windows.Forms.Label();
			this.groupBox8 = new System.Windows.Forms.GroupBox();
			this.label50 = new System.Windows.Forms.Label();
			this.SampleTimeTbox = new System.Windows.Forms.TextBox();
			this.label48 = new System.Windows.Forms.Label();
			this.label51 = new System.Windows.Forms.Label();
			this.CalTimeTbox = new System.Windows.Forms.TextBox();
			this.label49 = new System.Windows.Forms.Label();
			this.groupBox7 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label32 = new System.Windows.Forms.Label();
			this.VoltageTbox = new System.Windows.Forms.TextBox();
			this.CurrentTbox = new System.Windows.Forms.TextBox();
			this.ExpectedCurrentTbox = new System.Windows.Forms.TextBox();
			this.label30 = new System.Windows.Forms.Label();
			this.label31 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.CharacterizeCB = new System.Windows.Forms.CheckBox();
			this.collectRawCB = new System.Windows.Forms.CheckBox();
			this.RawStepsTbox = new System.Windows.Forms.TextBox();
			this.RawStartTbox = new System.Windows.Forms.TextBox();
			this.label71 = new System.Windows.Forms.Label();
			this.label72 = new System.Windows.Forms.Label();
			this.MainCoarseGbox = new System.Windows.Forms.GroupBox();
			this.label65 = new System.Windows.Forms.Label();
			this.label80 = new System.Windows.Forms.Label();
			this.SetCoarseGain = new System.Windows.Forms.Button();
			this.btnMainCoarseGain128 = new System.Windows.Forms.RadioButton();
			this.btnMainCoarseGain16 = new System.Windows.Forms.RadioButton();
			this.MainCoarseScalingButton = new System.Windows.Forms.Button();
			this.MainCoarseZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.MainCoarseManual = new System.Windows.Forms.Button();
			this.label11 = new System.Windows.Forms.Label();
			this.MainCoarseLoadTbox = new System.Windows.Forms.TextBox();
			this.label13 = new System.Windows.Forms.Label();
			this.MainCoarseScaleTbox = new System.Windows.Forms.TextBox();
			this.USBCoarseGbox = new System.Windows.Forms.GroupBox();
			this.label83 = new System.Windows.Forms.Label();
			this.label84 = new System.Windows.Forms.Label();
			this.btnUSBCoarseGain128 = new System.Windows.Forms.RadioButton();
			this.btnUSBCoarseGain64 = new System.Windows.Forms.RadioButton();
			this.USBCoarseZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.USBCoarseSetGainButton = new System.Windows.Forms.Button();
			this.USBCoarseScalingButton = new System.Windows.Forms.Button();
			this.USBCoarseManualButton = new System.Windows.Forms.Button();
			this.label19 = new System.Windows.Forms.Label();
			this.USBCoarseLoadTbox = new System.Windows.Forms.TextBox();
			this.label21 = new System.Windows.Forms.Label();
			this.USBCoarseScaleTbox = new System.Windows.Forms.TextBox();
			this.histogramChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
			this.label58 = new System.Windows.Forms.Label();
			this.AuxRefCalTbox = new System.Windows.Forms.TextBox();
			this.label59 = new System.Windows.Forms.Label();
			this.AuxZeroCalTbox = new System.Windows.Forms.TextBox();
			this.label56 = new System.Windows.Forms.Label();
			this.USBRefCalTbox = new System.Windows.Forms.TextBox();
			this.label57 = new System.Windows.Forms.Label();
			this.USBZeroCalTbox = new System.Windows.Forms.TextBox();
			this.label46 = new System.Windows.Forms.Label();
			this.AuxADCRangeTbox = new System.Windows.Forms.TextBox();
			this.label41 = new System.Windows.Forms.Label();
			this.USBRawRangeTbox = new System.Windows.Forms.TextBox();
			this.label40 = new System.Windows.Forms.Label();
			this.AuxCoarseGbox = new System.Windows.Forms.GroupBox();
			this.label90 = new System.Windows.Forms.Label();
			this.auxCoarseZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.label86 = new System.Windows.Forms.Label();
			this.AuxCoarseScalingButton = new System.Windows.Forms.Button();
			this.AuxCoarseManualButton = new System.Windows.Forms.Button();
			this.label27 = new System.Windows.Forms.Label();
			this.AuxCoarseLoadTbox = new System.Windows.Forms.TextBox();
			this.label29 = new System.Windows.Forms.Label();
			this.AuxCoarseScaleTbox = new System.Windows.Forms.TextBox();
			this.AuxFineGbox = new System.Windows.Forms.GroupBox();
			this.label89 = new System.Windows.Forms.Label();
			this.auxFineZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.label85 = new System.Windows.Forms.Label();
			this.label25 = new System.Windows.Forms.Label();
			this.AuxFineScalingButton = new System.Windows.Forms.Button();
			this.AuxFineManual = new System.Windows.Forms.Button();
			this.label23 = new System.Windows.Forms.Label();
			this.AuxFineLoadTbox = new System.Windows.Forms.TextBox();
			this.AuxFineScaleTbox = new System.Windows.Forms.TextBox();
			this.USBFineGbox = new System.Windows.Forms.GroupBox();
			this.label81 = new System.Windows.Forms.Label();
			this.label82 = new System.Windows.Forms.Label();
			this.USBFineScalingButton = new System.Windows.Forms.Button();
			this.USBFineManualButton = new System.Windows.Forms.Button();
			this.label15 = new System.Windows.Forms.Label();
			this.USBFineZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.USBfineLoadTbox = new System.Windows.Forms.TextBox();
			this.label17 = new System.Windows.Forms.Label();
			this.USBFineScaleTbox = new System.Windows.Forms.TextBox();
			this.MainFineGbox = new System.Windows.Forms.GroupBox();
			this.label34 = new System.Windows.Forms.Label();
			this.Scale = new System.Windows.Forms.Label();
			this.SetMainFineGain = new System.Windows.Forms.Button();
			this.btnMainFineGain128 = new System.Windows.Forms.RadioButton();
			this.btnMainFineGain64 = new System.Windows.Forms.RadioButton();
			this.MainFineScalingButton = new System.Windows.Forms.Button();
			this.MainFineManualButton = new System.Windows.Forms.Button();
			this.MainFineZeroOffsetTbox = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.MainLoadResistorValue = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.MainFineScaleTbox = new System.Windows.Forms.TextBox();
			this.AutoCalWorker = new System.ComponentModel.BackgroundWorker();
			this.SampleCollectorWorker = new System.ComponentModel.BackgroundWorker();
			this.SampleCollector2 = new System.ComponentModel.BackgroundWorker();
			this.resetToBootloaderButton.SuspendLayout();
			this.groupBox14.SuspendLayout();
			this.FactoryOnly2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.chartLowCurrentCal)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.chartMedCurrentCal)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.chartHighCurrentCal)).BeginInit();
			this.saveCertGbox.SuspendLayout();
			this.groupBox13.SuspendLayout();
			this.groupBox11.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.DebugControlsGbox.SuspendLayout();
			this.FactoryOnlyGbox.SuspendLayout();
			this.groupBox9.SuspendLayout();
			this.groupBox10.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox12.SuspendLayout();
			this.groupBox6.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox8.SuspendLayout();
			this.groupBox7.SuspendLayout();
			this.groupBox5.SuspendLayout();
			this.MainCoarseGbox.SuspendLayout();
			this.USBCoarseGbox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.histogramChart)).BeginInit();
			this.AuxCoarseGbox.SuspendLayout();
			this.AuxFineGbox.SuspendLayout();
			this.USBFineGbox.SuspendLayout();
			this.MainFineGbox.SuspendLayout();
			this.SuspendLayout();
			// 
			// resetToBootloaderButton
			// 
			this.resetToBootloaderButton.Controls.Add(this.groupBox14);
			this.resetToBootloaderButton.Controls.Add(this.FactoryOnly2);
			this.resetToBootloaderButton.Controls.Add(this.saveCertGbox);
			this.resetToBootloaderButton.Controls.Add(this.groupBox13);
			this.resetToBootloaderButton.Controls.Add(this.groupBox11);
			this.resetToBootloaderButton.Controls.Add(this.groupBox4);
			this.resetToBootloaderButton.Controls.Add(this.MeasurementsLbox);
			this.resetToBootloaderButton.Controls.Add(this.DebugControlsGbox);
			this.resetToBootloaderButton.Controls.Add(this.FactoryOnlyGbox);
			this.resetToBootloaderButton.Controls.Add(this.groupBox8);
			this.resetToBootloaderButton.Controls.Add(this.groupBox7);
			this.resetToBootloaderButton.Controls.Add(this.groupBox5);
			this.resetToBootloaderButton.Controls.Add(this.MainCoarseGbox);
			this.resetToBootloaderButton.Controls.Add(this.USBCoarseGbox);
			this.resetToBootloaderButton.Controls.Add(this.histogramChart);
			this.resetToBootloaderButton.Controls.Add(this.label58);
			this.resetToBootloaderButton.Controls.Add(this.AuxRefCalTbox);
			this.resetToBootloaderButton.Controls.Add(this.label59);
			this.resetToBootloaderButton.Controls.Add(this.AuxZeroCalTbox);
			this.resetToBootloaderButton.Controls.Add(this.label56);
			this.resetToBootloaderButton.Controls.Add(this.USBRefCalTbox);
			this.resetToBootloaderButton.Controls.Add(this.label57);
			this.resetToBootloaderButton.Controls.Add(this.USBZeroCalTbox);
			this.resetToBootloaderButton.Controls.Add(this.label46);
			this.resetToBootloaderButton.Controls.Add(this.AuxADCRangeTbox);
			this.resetToBootloaderButton.Controls.Add(this.label41);
			this.resetToBootloaderButton.Controls.Add(this.USBRawRangeTbox);
			this.resetToBootloaderButton.Controls.Add(this.label40);
			this.resetToBootloaderButton.Controls.Add(this.AuxCoarseGbox);
			this.resetToBootloaderButton.Controls.Add(this.AuxFineGbox);
			this.resetToBootloaderButton.Controls.Add(this.USBFineGbox);
			this.resetToBootloaderButton.Controls.Add(this.MainFineGbox);
			this.resetToBootloaderButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.resetToBootloaderButton.Location = new System.Drawing.Point(0, 0);
			this.resetToBootloaderButton.Name = "resetToBootloaderButton";
			this.resetToBootloaderButton.Size = new System.Drawing.Size(1414, 730);
			this.resetToBootloaderButton.TabIndex = 1;
			this.resetToBootloaderButton.Paint += new System.Windows.Forms.PaintEventHandler(this.resetToBootloaderButton_Paint);
			// 
			// groupBox14
			// 
			this.groupBox14.Controls.Add(this.btnSetLow);
			this.groupBox14.Controls.Add(this.btnSetHigh);
			this.groupBox14.Controls.Add(this.tBoxDacLow);
			this.groupBox14.Controls.Add(this.tBoxDacHigh);
			this.groupBox14.Controls.Add(this.label61);
			this.groupBox14.Controls.Add(this.label88);
			this.groupBox14.Location = new System.Drawing.Point(921, 387);
			this.groupBox14.Name = "groupBox14";
			this.groupBox14.Size = new System.Drawing.Size(268, 72);
			this.groupBox14.TabIndex = 171;
			this.groupBox14.TabStop = false;
			this.groupBox14.Text = "DAC Debug";
			this.groupBox14.Visible = false;
			// 
			// btnSetLow
			// 
			this.btnSetLow.Location = new System.Drawing.Point(45, 38);
			this.btnSetLow.Name = "btnSetLow";
			this.btnSetLow.Size = new System.Drawing.Size(75, 23);
			this.btnSetLow.TabIndex = 129;
			this.btnSetLow.Text = "setLow";
			this.btnSetLow.Visible = false;
			this.btnSetLow.Click += new System.EventHandler(this.btnSetLow_Click);
			// 
			// btnSetHigh
			// 
			this.btnSetHigh.Location = new System.Drawing.Point(45, 13);
			this.btnSetHigh.Name = "btnSetHigh";
			this.btnSetHigh.Size = new System.Drawing.Size(75, 23);
			this.btnSetHigh.TabIndex = 128;
			this.btnSetHigh.Text = "setHigh";
			this.btnSetHigh.Visible = false;
			this.btnSetHigh.Click += new System.EventHandler(this.btnSetHigh_Click);
			// 
			// tBoxDacLow
			// 
			this.tBoxDacLow.Location = new System.Drawing.Point(127, 38);
			this.tBoxDacLow.Name = "tBoxDacLow";
			this.tBoxDacLow.Size = new System.Drawing.Size(61, 20);
			this.tBoxDacLow.TabIndex = 125;
			this.tBoxDacLow.Text = "30";
			this.tBoxDacLow.Visible = false;
			// 
			// tBoxDacHigh
			// 
			this.tBoxDacHigh.Location = new System.Drawing.Point(127, 16);
			this.tBoxDacHigh.Name = "tBoxDacHigh";
			this.tBoxDacHigh.Size = new System.Drawing.Size(61, 20);
			this.tBoxDacHigh.TabIndex = 124;
			this.tBoxDacHigh.Text = "2";
			this.tBoxDacHigh.Visible = false;
			// 
			// label61
			// 
			this.label61.Location = new System.Drawing.Point(194, 19);
			this.label61.Name = "label61";
			this.label61.Size = new System.Drawing.Size(68, 17);
			this.label61.TabIndex = 126;
			this.label61.Text = "high";
			this.label61.Visible = false;
			// 
			// label88
			// 
			this.label88.Location = new System.Drawing.Point(194, 41);
			this.label88.Name = "label88";
			this.label88.Size = new System.Drawing.Size(69, 17);
			this.label88.TabIndex = 127;
			this.label88.Text = "low";
			this.label88.Visible = false;
			// 
			// FactoryOnly2
			// 
			this.FactoryOnly2.Controls.Add(this.chartLowCurrentCal);
			this.FactoryOnly2.Controls.Add(this.label87);
			this.FactoryOnly2.Controls.Add(this.chartMedCurrentCal);
			this.FactoryOnly2.Controls.Add(this.label64);
			this.FactoryOnly2.Controls.Add(this.chartHighCurrentCal);
			this.FactoryOnly2.Controls.Add(this.label63);
			this.FactoryOnly2.Location = new System.Drawing.Point(627, 473);
			this.FactoryOnly2.Name = "FactoryOnly2";
			this.FactoryOnly2.Size = new System.Drawing.Size(710, 255);
			this.FactoryOnly2.TabIndex = 170;
			this.FactoryOnly2.TabStop = false;
			this.FactoryOnly2.Text = "Calibration Certificate tests";
			// 
			// chartLowCurrentCal
			// 
			chartArea1.Name = "ChartArea1";
			this.chartLowCurrentCal.ChartAreas.Add(chartArea1);
			this.chartLowCurrentCal.Location = new System.Drawing.Point(8, 46);
			this.chartLowCurrentCal.Name = "chartLowCurrentCal";
			this.chartLowCurrentCal.Size = new System.Drawing.Size(221, 182);
			this.chartLowCurrentCal.TabIndex = 162;
			this.chartLowCurrentCal.Text = "chart1";
			// 
			// label87
			// 
			this.label87.Location = new System.Drawing.Point(479, 24);
			this.label87.Name = "label87";
			this.label87.Size = new System.Drawing.Size(178, 17);
			this.label87.TabIndex = 169;
			this.label87.Text = "High current calibration results";
			// 
			// chartMedCurrentCal
			// 
			chartArea2.Name = "ChartArea1";
			this.chartMedCurrentCal.ChartAreas.Add(chartArea2);
			this.chartMedCurrentCal.Location = new System.Drawing.Point(235, 46);
			this.chartMedCurrentCal.Name = "chartMedCurrentCal";
			this.chartMedCurrentCal.Size = new System.Drawing.Size(221, 182);
			this.chartMedCurrentCal.TabIndex = 163;
			this.chartMedCurrentCal.Text = "chart1";
			// 
			// label64
			// 
			this.label64.Location = new System.Drawing.Point(261, 27);
			this.label64.Name = "label64";
			this.label64.Size = new System.Drawing.Size(178, 17);
			this.label64.TabIndex = 168;
			this.label64.Text = "Medium current calibration results";
			// 
			// chartHighCurrentCal
			// 
			chartArea3.Name = "ChartArea1";
			this.chartHighCurrentCal.ChartAreas.Add(chartArea3);
			this.chartHighCurrentCal.Location = new System.Drawing.Point(462, 46);
			this.chartHighCurrentCal.Name = "chartHighCurrentCal";
			this.chartHighCurrentCal.Size = new System.Drawing.Size(221, 182);
			this.chartHighCurrentCal.TabIndex = 164;
			this.chartHighCurrentCal.Text = "chart1";
			// 
			// label63
			// 
			this.label63.Location = new System.Drawing.Point(36, 26);
			this.label63.Name = "label63";
			this.label63.Size = new System.Drawing.Size(178, 17);
			this.label63.TabIndex = 165;
			this.label63.Text = "Low current calibration results";
			// 
			// saveCertGbox
			// 
			this.saveCertGbox.Controls.Add(this.btnSaveCertCopy);
			this.saveCertGbox.Controls.Add(this.resetButton);
			this.saveCertGbox.Controls.Add(this.SaveSettingsButton);
			this.saveCertGbox.Location = new System.Drawing.Point(13, 326);
			this.saveCertGbox.Name = "saveCertGbox";
			this.saveCertGbox.Size = new System.Drawing.Size(278, 126);
			this.saveCertGbox.TabIndex = 161;
			this.saveCertGbox.TabStop = false;
			this.saveCertGbox.Text = "Save Controls";
			// 
			// btnSaveCertCopy
			// 
			this.btnSaveCertCopy.Location = new System.Drawing.Point(93, 24);
			this.btnSaveCertCopy.Name = "btnSaveCertCopy";
			this.btnSaveCertCopy.Size = new System.Drawing.Size(75, 56);
			this.btnSaveCertCopy.TabIndex = 153;
			this.btnSaveCertCopy.Text = "Save Certificate Copy";
			this.btnSaveCertCopy.Visible = false;
			this.btnSaveCertCopy.Click += new System.EventHandler(this.button1_Click);
			// 
			// resetButton
			// 
			this.resetButton.Location = new System.Drawing.Point(203, 23);
			this.resetButton.Name = "resetButton";
			this.resetButton.Size = new System.Drawing.Size(65, 48);
			this.resetButton.TabIndex = 152;
			this.resetButton.Text = "Reset all";
			this.resetButton.Click += new System.EventHandler(this.resetButton_Click);
			// 
			// SaveSettingsButton
			// 
			this.SaveSettingsButton.Location = new System.Drawing.Point(5, 23);
			this.SaveSettingsButton.Name = "SaveSettingsButton";
			this.SaveSettingsButton.Size = new System.Drawing.Size(82, 57);
			this.SaveSettingsButton.TabIndex = 29;
			this.SaveSettingsButton.Text = "Save Settings to Disk";
			this.SaveSettingsButton.Click += new System.EventHandler(this.SaveSettingsButton_Click);
			// 
			// groupBox13
			// 
			this.groupBox13.Controls.Add(this.btnReflash);
			this.groupBox13.Controls.Add(this.lBoxDevices);
			this.groupBox13.Controls.Add(this.btnConnectNewDevice);
			this.groupBox13.Controls.Add(this.btnRefresh);
			this.groupBox13.Location = new System.Drawing.Point(13, 490);
			this.groupBox13.Name = "groupBox13";
			this.groupBox13.Size = new System.Drawing.Size(278, 212);
			this.groupBox13.TabIndex = 158;
			this.groupBox13.TabStop = false;
			this.groupBox13.Text = "Switch Devices";
			// 
			// btnReflash
			// 
			this.btnReflash.Location = new System.Drawing.Point(127, 130);
			this.btnReflash.Name = "btnReflash";
			this.btnReflash.Size = new System.Drawing.Size(65, 48);
			this.btnReflash.TabIndex = 158;
			this.btnReflash.Text = "Reflash";
			this.btnReflash.Click += new System.EventHandler(this.btnReflash_Click);
			// 
			// lBoxDevices
			// 
			this.lBoxDevices.FormattingEnabled = true;
			this.lBoxDevices.Location = new System.Drawing.Point(6, 23);
			this.lBoxDevices.Name = "lBoxDevices";
			this.lBoxDevices.Size = new System.Drawing.Size(115, 186);
			this.lBoxDevices.TabIndex = 155;
			this.lBoxDevices.SelectedIndexChanged += new System.EventHandler(this.lBoxDevices_SelectedIndexChanged);
			// 
			// btnConnectNewDevice
			// 
			this.btnConnectNewDevice.Location = new System.Drawing.Point(127, 76);
			this.btnConnectNewDevice.Name = "btnConnectNewDevice";
			this.btnConnectNewDevice.Size = new System.Drawing.Size(65, 48);
			this.btnConnectNewDevice.TabIndex = 157;
			this.btnConnectNewDevice.Text = "Connect";
			this.btnConnectNewDevice.Click += new System.EventHandler(this.btnConnectNewDevice_Click);
			// 
			// btnRefresh
			// 
			this.btnRefresh.Location = new System.Drawing.Point(127, 21);
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.Size = new System.Drawing.Size(65, 48);
			this.btnRefresh.TabIndex = 156;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
			// 
			// groupBox11
			// 
			this.groupBox11.Controls.Add(this.buttonDebugCalibrate);
			this.groupBox11.Controls.Add(this.label55);
			this.groupBox11.Controls.Add(this.DacCalLowTbox);
			this.groupBox11.Controls.Add(this.label2);
			this.groupBox11.Controls.Add(this.DacCalHighTbox);
			this.groupBox11.Location = new System.Drawing.Point(13, 86);
			this.groupBox11.Name = "groupBox11";
			this.groupBox11.Size = new System.Drawing.Size(278, 86);
			this.groupBox11.TabIndex = 151;
			this.groupBox11.TabStop = false;
			this.groupBox11.Text = "Voltage Calibration";
			// 
			// buttonDebugCalibrate
			// 
			this.buttonDebugCalibrate.Location = new System.Drawing.Point(5, 19);
			this.buttonDebugCalibrate.Name = "buttonDebugCalibrate";
			this.buttonDebugCalibrate.Size = new System.Drawing.Size(92, 51);
			this.buttonDebugCalibrate.TabIndex = 23;
			this.buttonDebugCalibrate.Text = "Calibrate Voltage";
			this.buttonDebugCalibrate.Click += new System.EventHandler(this.buttonDebugCalibrate_Click);
			// 
			// label55
			// 
			this.label55.Location = new System.Drawing.Point(170, 48);
			this.label55.Name = "label55";
			this.label55.Size = new System.Drawing.Size(68, 17);
			this.label55.TabIndex = 150;
			this.label55.Text = "DacCalHigh";
			// 
			// DacCalLowTbox
			// 
			this.DacCalLowTbox.Enabled = false;
			this.DacCalLowTbox.Location = new System.Drawing.Point(103, 24);
			this.DacCalLowTbox.Name = "DacCalLowTbox";
			this.DacCalLowTbox.Size = new System.Drawing.Size(61, 20);
			this.DacCalLowTbox.TabIndex = 147;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(170, 24);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(67, 20);
			this.label2.TabIndex = 149;
			this.label2.Text = "DacCalLow";
			// 
			// DacCalHighTbox
			// 
			this.DacCalHighTbox.Enabled = false;
			this.DacCalHighTbox.Location = new System.Drawing.Point(103, 48);
			this.DacCalHighTbox.Name = "DacCalHighTbox";
			this.DacCalHighTbox.Size = new System.Drawing.Size(61, 20);
			this.DacCalHighTbox.TabIndex = 148;
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.DebugSetVoltageText);
			this.groupBox4.Controls.Add(this.buttonDebugSetVoltage);
			this.groupBox4.Controls.Add(this.label3);
			this.groupBox4.Controls.Add(this.DebugPowerOff);
			this.groupBox4.Location = new System.Drawing.Point(13, 174);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(278, 66);
			this.groupBox4.TabIndex = 146;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Set Voltage";
			this.groupBox4.Enter += new System.EventHandler(this.groupBox4_Enter_1);
			// 
			// DebugSetVoltageText
			// 
			this.DebugSetVoltageText.Location = new System.Drawing.Point(17, 19);
			this.DebugSetVoltageText.Name = "DebugSetVoltageText";
			this.DebugSetVoltageText.Size = new System.Drawing.Size(43, 20);
			this.DebugSetVoltageText.TabIndex = 17;
			this.DebugSetVoltageText.Text = "3.6";
			// 
			// buttonDebugSetVoltage
			// 
			this.buttonDebugSetVoltage.Location = new System.Drawing.Point(80, 12);
			this.buttonDebugSetVoltage.Name = "buttonDebugSetVoltage";
			this.buttonDebugSetVoltage.Size = new System.Drawing.Size(76, 46);
			this.buttonDebugSetVoltage.TabIndex = 16;
			this.buttonDebugSetVoltage.Text = "Power On";
			this.buttonDebugSetVoltage.Click += new System.EventHandler(this.buttonDebugSetVoltage_Click);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(63, 19);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(21, 20);
			this.label3.TabIndex = 19;
			this.label3.Text = "V";
			this.label3.Click += new System.EventHandler(this.label3_Click);
			// 
			// DebugPowerOff
			// 
			this.DebugPowerOff.Location = new System.Drawing.Point(161, 12);
			this.DebugPowerOff.Name = "DebugPowerOff";
			this.DebugPowerOff.Size = new System.Drawing.Size(77, 45);
			this.DebugPowerOff.TabIndex = 32;
			this.DebugPowerOff.Text = "Power Off";
			this.DebugPowerOff.Click += new System.EventHandler(this.DebugPowerOff_Click);
			// 
			// MeasurementsLbox
			// 
			this.MeasurementsLbox.FormattingEnabled = true;
			this.MeasurementsLbox.Location = new System.Drawing.Point(627, 60);
			this.MeasurementsLbox.Name = "MeasurementsLbox";
			this.MeasurementsLbox.Size = new System.Drawing.Size(286, 316);
			this.MeasurementsLbox.TabIndex = 145;
			// 
			// DebugControlsGbox
			// 
			this.DebugControlsGbox.Controls.Add(this.PacketDetailsTbox);
			this.DebugControlsGbox.Controls.Add(this.label67);
			this.DebugControlsGbox.Controls.Add(this.CUSBLbox);
			this.DebugControlsGbox.Controls.Add(this.label36);
			this.DebugControlsGbox.Controls.Add(this.VUSBLbox);
			this.DebugControlsGbox.Controls.Add(this.label37);
			this.DebugControlsGbox.Controls.Add(this.USBCoarseAutocalButton);
			this.DebugControlsGbox.Controls.Add(this.AuxCurrentLbox);
			this.DebugControlsGbox.Controls.Add(this.mainFineApplyButton);
			this.DebugControlsGbox.Controls.Add(this.label44);
			this.DebugControlsGbox.Controls.Add(this.MainCoarseApplyButton);
			this.DebugControlsGbox.Controls.Add(this.AuxVoltageLbox);
			this.DebugControlsGbox.Controls.Add(this.USBFineApplyButton);
			this.DebugControlsGbox.Controls.Add(this.label43);
			this.DebugControlsGbox.Controls.Add(this.AuxADCLbox);
			this.DebugControlsGbox.Controls.Add(this.USBCoarseApplyButton);
			this.DebugControlsGbox.Controls.Add(this.label45);
			this.DebugControlsGbox.Controls.Add(this.AuxFineApplyButton);
			this.DebugControlsGbox.Controls.Add(this.AuxADCMedianTbox);
			this.DebugControlsGbox.Controls.Add(this.AuxCoarseApplyButton);
			this.DebugControlsGbox.Controls.Add(this.label47);
			this.DebugControlsGbox.Controls.Add(this.FineResistorAutoCalButton);
			this.DebugControlsGbox.Controls.Add(this.CoarseMainAutocalButton);
			this.DebugControlsGbox.Controls.Add(this.USBFineAutocalButton);
			this.DebugControlsGbox.Controls.Add(this.PMFlashProgressBar);
			this.DebugControlsGbox.Controls.Add(this.AuxFineAutocalButton);
			this.DebugControlsGbox.Controls.Add(this.MainCoarseRefCalLbox);
			this.DebugControlsGbox.Controls.Add(this.AuxCoarseAutocalButton);
			this.DebugControlsGbox.Controls.Add(this.label66);
			this.DebugControlsGbox.Controls.Add(this.InputPinsUpdateButton);
			this.DebugControlsGbox.Controls.Add(this.MainFineRefCalLbox);
			this.DebugControlsGbox.Controls.Add(this.label9);
			this.DebugControlsGbox.Controls.Add(this.AuxCoarseOffsetTbox);
			this.DebugControlsGbox.Controls.Add(this.label10);
			this.DebugControlsGbox.Controls.Add(this.label28);
			this.DebugControlsGbox.Controls.Add(this.label14);
			this.DebugControlsGbox.Controls.Add(this.AuxFineOffsetTbox);
			this.DebugControlsGbox.Controls.Add(this.label7);
			this.DebugControlsGbox.Controls.Add(this.InputPinsListBox);
			this.DebugControlsGbox.Controls.Add(this.label18);
			this.DebugControlsGbox.Controls.Add(this.label24);
			this.DebugControlsGbox.Controls.Add(this.MainResOffset);
			this.DebugControlsGbox.Controls.Add(this.USBCoarseOffsetTbox);
			this.DebugControlsGbox.Controls.Add(this.label12);
			this.DebugControlsGbox.Controls.Add(this.label78);
			this.DebugControlsGbox.Controls.Add(this.label22);
			this.DebugControlsGbox.Controls.Add(this.label20);
			this.DebugControlsGbox.Controls.Add(this.MainCoarseOffsetTbox);
			this.DebugControlsGbox.Controls.Add(this.USBFineOffsetTbox);
			this.DebugControlsGbox.Controls.Add(this.label16);
			this.DebugControlsGbox.Controls.Add(this.label26);
			this.DebugControlsGbox.Location = new System.Drawing.Point(1550, 18);
			this.DebugControlsGbox.Name = "DebugControlsGbox";
			this.DebugControlsGbox.Size = new System.Drawing.Size(107, 18);
			this.DebugControlsGbox.TabIndex = 144;
			this.DebugControlsGbox.TabStop = false;
			this.DebugControlsGbox.Text = "DebugControls";
			// 
			// PacketDetailsTbox
			// 
			this.PacketDetailsTbox.Location = new System.Drawing.Point(27, 459);
			this.PacketDetailsTbox.Name = "PacketDetailsTbox";
			this.PacketDetailsTbox.Size = new System.Drawing.Size(291, 294);
			this.PacketDetailsTbox.TabIndex = 144;
			this.PacketDetailsTbox.Text = "";
			// 
			// label67
			// 
			this.label67.Location = new System.Drawing.Point(6, 45);
			this.label67.Name = "label67";
			this.label67.Size = new System.Drawing.Size(97, 20);
			this.label67.TabIndex = 119;
			this.label67.Text = "Main Fine RefCal";
			// 
			// CUSBLbox
			// 
			this.CUSBLbox.FormattingEnabled = true;
			this.CUSBLbox.Location = new System.Drawing.Point(153, 409);
			this.CUSBLbox.Name = "CUSBLbox";
			this.CUSBLbox.Size = new System.Drawing.Size(94, 394);
			this.CUSBLbox.TabIndex = 46;
			// 
			// label36
			// 
			this.label36.Location = new System.Drawing.Point(153, 378);
			this.label36.Name = "label36";
			this.label36.Size = new System.Drawing.Size(97, 20);
			this.label36.TabIndex = 48;
			this.label36.Text = "Current(USB)";
			// 
			// VUSBLbox
			// 
			this.VUSBLbox.FormattingEnabled = true;
			this.VUSBLbox.Location = new System.Drawing.Point(53, 409);
			this.VUSBLbox.Name = "VUSBLbox";
			this.VUSBLbox.Size = new System.Drawing.Size(94, 394);
			this.VUSBLbox.TabIndex = 49;
			// 
			// label37
			// 
			this.label37.Location = new System.Drawing.Point(53, 378);
			this.label37.Name = "label37";
			this.label37.Size = new System.Drawing.Size(97, 20);
			this.label37.TabIndex = 50;
			this.label37.Text = "Voltage(USB)";
			// 
			// USBCoarseAutocalButton
			// 
			this.USBCoarseAutocalButton.Location = new System.Drawing.Point(355, 243);
			this.USBCoarseAutocalButton.Name = "USBCoarseAutocalButton";
			this.USBCoarseAutocalButton.Size = new System.Drawing.Size(75, 23);
			this.USBCoarseAutocalButton.TabIndex = 27;
			this.USBCoarseAutocalButton.Text = "Calibrate";
			this.USBCoarseAutocalButton.Click += new System.EventHandler(this.USBCoarseAutocalButton_Click);
			// 
			// AuxCurrentLbox
			// 
			this.AuxCurrentLbox.FormattingEnabled = true;
			this.AuxCurrentLbox.Location = new System.Drawing.Point(358, 409);
			this.AuxCurrentLbox.Name = "AuxCurrentLbox";
			this.AuxCurrentLbox.Size = new System.Drawing.Size(94, 394);
			this.AuxCurrentLbox.TabIndex = 61;
			// 
			// mainFineApplyButton
			// 
			this.mainFineApplyButton.Location = new System.Drawing.Point(271, 169);
			this.mainFineApplyButton.Name = "mainFineApplyButton";
			this.mainFineApplyButton.Size = new System.Drawing.Size(75, 23);
			this.mainFineApplyButton.TabIndex = 28;
			this.mainFineApplyButton.Text = "Apply";
			this.mainFineApplyButton.Click += new System.EventHandler(this.mainFineApplyButton_Click);
			// 
			// label44
			// 
			this.label44.Location = new System.Drawing.Point(358, 378);
			this.label44.Name = "label44";
			this.label44.Size = new System.Drawing.Size(97, 20);
			this.label44.TabIndex = 62;
			this.label44.Text = "Current(Aux)";
			// 
			// MainCoarseApplyButton
			// 
			this.MainCoarseApplyButton.Location = new System.Drawing.Point(271, 197);
			this.MainCoarseApplyButton.Name = "MainCoarseApplyButton";
			this.MainCoarseApplyButton.Size = new System.Drawing.Size(75, 23);
			this.MainCoarseApplyButton.TabIndex = 29;
			this.MainCoarseApplyButton.Text = "Apply";
			this.MainCoarseApplyButton.Click += new System.EventHandler(this.MainCoarseApplyButton_Click);
			// 
			// AuxVoltageLbox
			// 
			this.AuxVoltageLbox.FormattingEnabled = true;
			this.AuxVoltageLbox.Location = new System.Drawing.Point(258, 409);
			this.AuxVoltageLbox.Name = "AuxVoltageLbox";
			this.AuxVoltageLbox.Size = new System.Drawing.Size(94, 394);
			this.AuxVoltageLbox.TabIndex = 63;
			// 
			// USBFineApplyButton
			// 
			this.USBFineApplyButton.Location = new System.Drawing.Point(271, 217);
			this.USBFineApplyButton.Name = "USBFineApplyButton";
			this.USBFineApplyButton.Size = new System.Drawing.Size(75, 23);
			this.USBFineApplyButton.TabIndex = 30;
			this.USBFineApplyButton.Text = "Apply";
			this.USBFineApplyButton.Click += new System.EventHandler(this.USBFineApplyButton_Click);
			// 
			// label43
			// 
			this.label43.Location = new System.Drawing.Point(258, 378);
			this.label43.Name = "label43";
			this.label43.Size = new System.Drawing.Size(97, 20);
			this.label43.TabIndex = 64;
			this.label43.Text = "Voltage(Aux)";
			// 
			// AuxADCLbox
			// 
			this.AuxADCLbox.FormattingEnabled = true;
			this.AuxADCLbox.Location = new System.Drawing.Point(464, 412);
			this.AuxADCLbox.Name = "AuxADCLbox";
			this.AuxADCLbox.Size = new System.Drawing.Size(94, 394);
			this.AuxADCLbox.TabIndex = 65;
			// 
			// USBCoarseApplyButton
			// 
			this.USBCoarseApplyButton.Location = new System.Drawing.Point(271, 243);
			this.USBCoarseApplyButton.Name = "USBCoarseApplyButton";
			this.USBCoarseApplyButton.Size = new System.Drawing.Size(75, 23);
			this.USBCoarseApplyButton.TabIndex = 31;
			this.USBCoarseApplyButton.Text = "Apply";
			this.USBCoarseApplyButton.Click += new System.EventHandler(this.USBCoarseApplyButton_Click);
			// 
			// label45
			// 
			this.label45.Location = new System.Drawing.Point(461, 383);
			this.label45.Name = "label45";
			this.label45.Size = new System.Drawing.Size(97, 20);
			this.label45.TabIndex = 66;
			this.label45.Text = "Aux ADC Value";
			// 
			// AuxFineApplyButton
			// 
			this.AuxFineApplyButton.Location = new System.Drawing.Point(271, 269);
			this.AuxFineApplyButton.Name = "AuxFineApplyButton";
			this.AuxFineApplyButton.Size = new System.Drawing.Size(75, 23);
			this.AuxFineApplyButton.TabIndex = 32;
			this.AuxFineApplyButton.Text = "Apply";
			this.AuxFineApplyButton.Click += new System.EventHandler(this.AuxFineApplyButton_Click);
			// 
			// AuxADCMedianTbox
			// 
			this.AuxADCMedianTbox.Location = new System.Drawing.Point(464, 350);
			this.AuxADCMedianTbox.Name = "AuxADCMedianTbox";
			this.AuxADCMedianTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxADCMedianTbox.TabIndex = 69;
			// 
			// AuxCoarseApplyButton
			// 
			this.AuxCoarseApplyButton.Location = new System.Drawing.Point(271, 296);
			this.AuxCoarseApplyButton.Name = "AuxCoarseApplyButton";
			this.AuxCoarseApplyButton.Size = new System.Drawing.Size(75, 23);
			this.AuxCoarseApplyButton.TabIndex = 33;
			this.AuxCoarseApplyButton.Text = "Apply";
			this.AuxCoarseApplyButton.Click += new System.EventHandler(this.AuxCoarseApplyButton_Click);
			// 
			// label47
			// 
			this.label47.Location = new System.Drawing.Point(461, 327);
			this.label47.Name = "label47";
			this.label47.Size = new System.Drawing.Size(146, 20);
			this.label47.TabIndex = 70;
			this.label47.Text = "Aux ADC Raw Median";
			// 
			// FineResistorAutoCalButton
			// 
			this.FineResistorAutoCalButton.Location = new System.Drawing.Point(355, 169);
			this.FineResistorAutoCalButton.Name = "FineResistorAutoCalButton";
			this.FineResistorAutoCalButton.Size = new System.Drawing.Size(75, 23);
			this.FineResistorAutoCalButton.TabIndex = 27;
			this.FineResistorAutoCalButton.Text = "Calibrate";
			this.FineResistorAutoCalButton.Click += new System.EventHandler(this.FineResistorAutoCal_Click);
			// 
			// CoarseMainAutocalButton
			// 
			this.CoarseMainAutocalButton.Location = new System.Drawing.Point(355, 195);
			this.CoarseMainAutocalButton.Name = "CoarseMainAutocalButton";
			this.CoarseMainAutocalButton.Size = new System.Drawing.Size(75, 23);
			this.CoarseMainAutocalButton.TabIndex = 27;
			this.CoarseMainAutocalButton.Text = "Calibrate";
			this.CoarseMainAutocalButton.Click += new System.EventHandler(this.CoarseMainAutocalButton_Click);
			// 
			// USBFineAutocalButton
			// 
			this.USBFineAutocalButton.Location = new System.Drawing.Point(355, 217);
			this.USBFineAutocalButton.Name = "USBFineAutocalButton";
			this.USBFineAutocalButton.Size = new System.Drawing.Size(75, 23);
			this.USBFineAutocalButton.TabIndex = 27;
			this.USBFineAutocalButton.Text = "Calibrate";
			this.USBFineAutocalButton.Click += new System.EventHandler(this.USBFineAutocalButton_Click);
			// 
			// PMFlashProgressBar
			// 
			this.PMFlashProgressBar.Location = new System.Drawing.Point(307, 116);
			this.PMFlashProgressBar.Name = "PMFlashProgressBar";
			this.PMFlashProgressBar.Size = new System.Drawing.Size(100, 23);
			this.PMFlashProgressBar.TabIndex = IDM_HELP;
			// 
			// AuxFineAutocalButton
			// 
			this.AuxFineAutocalButton.Location = new System.Drawing.Point(355, 267);
			this.AuxFineAutocalButton.Name = "AuxFineAutocalButton";
			this.AuxFineAutocalButton.Size = new System.Drawing.Size(75, 23);
			this.AuxFineAutocalButton.TabIndex = 27;
			this.AuxFineAutocalButton.Text = "Calibrate";
			this.AuxFineAutocalButton.Click += new System.EventHandler(this.AuxFineAutocalButton_Click);
			// 
			// MainCoarseRefCalLbox
			// 
			this.MainCoarseRefCalLbox.FormattingEnabled = true;
			this.MainCoarseRefCalLbox.Location = new System.Drawing.Point(9, 225);
			this.MainCoarseRefCalLbox.Name = "MainCoarseRefCalLbox";
			this.MainCoarseRefCalLbox.Size = new System.Drawing.Size(94, 121);
			this.MainCoarseRefCalLbox.TabIndex = 116;
			// 
			// AuxCoarseAutocalButton
			// 
			this.AuxCoarseAutocalButton.Location = new System.Drawing.Point(355, 296);
			this.AuxCoarseAutocalButton.Name = "AuxCoarseAutocalButton";
			this.AuxCoarseAutocalButton.Size = new System.Drawing.Size(75, 23);
			this.AuxCoarseAutocalButton.TabIndex = 27;
			this.AuxCoarseAutocalButton.Text = "Calibrate";
			this.AuxCoarseAutocalButton.Click += new System.EventHandler(this.AuxCoarseAutocalButton_Click);
			// 
			// label66
			// 
			this.label66.Location = new System.Drawing.Point(9, 194);
			this.label66.Name = "label66";
			this.label66.Size = new System.Drawing.Size(97, 20);
			this.label66.TabIndex = 117;
			this.label66.Text = "Main Coarse RefCal";
			// 
			// InputPinsUpdateButton
			// 
			this.InputPinsUpdateButton.Location = new System.Drawing.Point(112, 323);
			this.InputPinsUpdateButton.Name = "InputPinsUpdateButton";
			this.InputPinsUpdateButton.Size = new System.Drawing.Size(75, 23);
			this.InputPinsUpdateButton.TabIndex = 134;
			this.InputPinsUpdateButton.Text = "Update";
			this.InputPinsUpdateButton.Click += new System.EventHandler(this.InputPinsUpdateButton_Click);
			// 
			// MainFineRefCalLbox
			// 
			this.MainFineRefCalLbox.FormattingEnabled = true;
			this.MainFineRefCalLbox.Location = new System.Drawing.Point(9, 68);
			this.MainFineRefCalLbox.Name = "MainFineRefCalLbox";
			this.MainFineRefCalLbox.Size = new System.Drawing.Size(94, 121);
			this.MainFineRefCalLbox.TabIndex = 118;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(434, 13);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(146, 20);
			this.label9.TabIndex = 25;
			this.label9.Text = "Resistor Offset:";
			// 
			// AuxCoarseOffsetTbox
			// 
			this.AuxCoarseOffsetTbox.Location = new System.Drawing.Point(437, 298);
			this.AuxCoarseOffsetTbox.MaxLength = 10;
			this.AuxCoarseOffsetTbox.Name = "AuxCoarseOffsetTbox";
			this.AuxCoarseOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxCoarseOffsetTbox.TabIndex = 22;
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(434, 64);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(146, 20);
			this.label10.TabIndex = 25;
			this.label10.Text = "Resistor Offset:";
			// 
			// label28
			// 
			this.label28.Location = new System.Drawing.Point(504, 301);
			this.label28.Name = "label28";
			this.label28.Size = new System.Drawing.Size(39, 20);
			this.label28.TabIndex = 23;
			this.label28.Text = "Ohms";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(434, 111);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(146, 20);
			this.label14.TabIndex = 25;
			this.label14.Text = "Resistor Offset:";
			// 
			// AuxFineOffsetTbox
			// 
			this.AuxFineOffsetTbox.Location = new System.Drawing.Point(437, 245);
			this.AuxFineOffsetTbox.MaxLength = 10;
			this.AuxFineOffsetTbox.Name = "AuxFineOffsetTbox";
			this.AuxFineOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxFineOffsetTbox.TabIndex = 22;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(504, 40);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(39, 20);
			this.label7.TabIndex = 23;
			this.label7.Text = "Ohms";
			// 
			// InputPinsListBox
			// 
			this.InputPinsListBox.FormattingEnabled = true;
			this.InputPinsListBox.Location = new System.Drawing.Point(109, 68);
			this.InputPinsListBox.Name = "InputPinsListBox";
			this.InputPinsListBox.Size = new System.Drawing.Size(156, 251);
			this.InputPinsListBox.TabIndex = 132;
			this.InputPinsListBox.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(441, 158);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(146, 20);
			this.label18.TabIndex = 25;
			this.label18.Text = "Resistor Offset:";
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(504, 248);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(39, 20);
			this.label24.TabIndex = 23;
			this.label24.Text = "Ohms";
			// 
			// MainResOffset
			// 
			this.MainResOffset.Location = new System.Drawing.Point(437, 37);
			this.MainResOffset.MaxLength = 10;
			this.MainResOffset.Name = "MainResOffset";
			this.MainResOffset.Size = new System.Drawing.Size(61, 20);
			this.MainResOffset.TabIndex = 22;
			// 
			// USBCoarseOffsetTbox
			// 
			this.USBCoarseOffsetTbox.Location = new System.Drawing.Point(437, 186);
			this.USBCoarseOffsetTbox.MaxLength = 10;
			this.USBCoarseOffsetTbox.Name = "USBCoarseOffsetTbox";
			this.USBCoarseOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseOffsetTbox.TabIndex = 22;
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(504, 91);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(39, 20);
			this.label12.TabIndex = 23;
			this.label12.Text = "Ohms";
			// 
			// label78
			// 
			this.label78.Location = new System.Drawing.Point(140, 45);
			this.label78.Name = "label78";
			this.label78.Size = new System.Drawing.Size(97, 20);
			this.label78.TabIndex = 133;
			this.label78.Text = "Input Pins";
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(434, 217);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(146, 20);
			this.label22.TabIndex = 25;
			this.label22.Text = "Resistor Offset:";
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(504, 189);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(39, 20);
			this.label20.TabIndex = 23;
			this.label20.Text = "Ohms";
			// 
			// MainCoarseOffsetTbox
			// 
			this.MainCoarseOffsetTbox.Location = new System.Drawing.Point(437, 88);
			this.MainCoarseOffsetTbox.MaxLength = 10;
			this.MainCoarseOffsetTbox.Name = "MainCoarseOffsetTbox";
			this.MainCoarseOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.MainCoarseOffsetTbox.TabIndex = 22;
			// 
			// USBFineOffsetTbox
			// 
			this.USBFineOffsetTbox.Location = new System.Drawing.Point(437, 135);
			this.USBFineOffsetTbox.MaxLength = 10;
			this.USBFineOffsetTbox.Name = "USBFineOffsetTbox";
			this.USBFineOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.USBFineOffsetTbox.TabIndex = 22;
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(504, 138);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(39, 20);
			this.label16.TabIndex = 23;
			this.label16.Text = "Ohms";
			// 
			// label26
			// 
			this.label26.Location = new System.Drawing.Point(434, 274);
			this.label26.Name = "label26";
			this.label26.Size = new System.Drawing.Size(146, 20);
			this.label26.TabIndex = 25;
			this.label26.Text = "Resistor Offset:";
			// 
			// FactoryOnlyGbox
			// 
			this.FactoryOnlyGbox.Controls.Add(this.lblSerialStatus);
			this.FactoryOnlyGbox.Controls.Add(this.label62);
			this.FactoryOnlyGbox.Controls.Add(this.PacketRawHexValuesTbox);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox9);
			this.FactoryOnlyGbox.Controls.Add(this.label33);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox10);
			this.FactoryOnlyGbox.Controls.Add(this.SerialNumberTbox);
			this.FactoryOnlyGbox.Controls.Add(this.SetSerialButton);
			this.FactoryOnlyGbox.Controls.Add(this.resetToBootloaderMode);
			this.FactoryOnlyGbox.Controls.Add(this.exitBootloaderButton);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox1);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox6);
			this.FactoryOnlyGbox.Controls.Add(this.FlashLoadButton);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox2);
			this.FactoryOnlyGbox.Controls.Add(this.groupBox3);
			this.FactoryOnlyGbox.Controls.Add(this.label42);
			this.FactoryOnlyGbox.Controls.Add(this.MainRawRangeTbox);
			this.FactoryOnlyGbox.Controls.Add(this.MainZeroCalTbox);
			this.FactoryOnlyGbox.Controls.Add(this.label53);
			this.FactoryOnlyGbox.Controls.Add(this.MainRefCalTbox);
			this.FactoryOnlyGbox.Controls.Add(this.label54);
			this.FactoryOnlyGbox.Location = new System.Drawing.Point(13, 14);
			this.FactoryOnlyGbox.Name = "FactoryOnlyGbox";
			this.FactoryOnlyGbox.Size = new System.Drawing.Size(278, 69);
			this.FactoryOnlyGbox.TabIndex = 143;
			this.FactoryOnlyGbox.TabStop = false;
			this.FactoryOnlyGbox.Text = "Factory Only";
			// 
			// lblSerialStatus
			// 
			this.lblSerialStatus.Location = new System.Drawing.Point(179, 21);
			this.lblSerialStatus.Name = "lblSerialStatus";
			this.lblSerialStatus.Size = new System.Drawing.Size(79, 17);
			this.lblSerialStatus.TabIndex = 146;
			this.lblSerialStatus.Text = "Invalid";
			// 
			// label62
			// 
			this.label62.Location = new System.Drawing.Point(140, 21);
			this.label62.Name = "label62";
			this.label62.Size = new System.Drawing.Size(49, 17);
			this.label62.TabIndex = 145;
			this.label62.Text = "Status:";
			// 
			// PacketRawHexValuesTbox
			// 
			this.PacketRawHexValuesTbox.Location = new System.Drawing.Point(896, 21);
			this.PacketRawHexValuesTbox.Name = "PacketRawHexValuesTbox";
			this.PacketRawHexValuesTbox.Size = new System.Drawing.Size(518, 294);
			this.PacketRawHexValuesTbox.TabIndex = 143;
			this.PacketRawHexValuesTbox.Text = "";
			// 
			// groupBox9
			// 
			this.groupBox9.Controls.Add(this.MeasurementsBtn);
			this.groupBox9.Controls.Add(this.ValuesBtn);
			this.groupBox9.Controls.Add(this.NonVolatileBtn);
			this.groupBox9.Controls.Add(this.FirmwareInfoBtn);
			this.groupBox9.Controls.Add(this.LVStatusBtn);
			this.groupBox9.Controls.Add(this.SendPacketButton);
			this.groupBox9.Location = new System.Drawing.Point(763, 19);
			this.groupBox9.Name = "groupBox9";
			this.groupBox9.Size = new System.Drawing.Size(127, 305);
			this.groupBox9.TabIndex = 142;
			this.groupBox9.TabStop = false;
			this.groupBox9.Text = "Send Packet";
			// 
			// MeasurementsBtn
			// 
			this.MeasurementsBtn.AutoSize = true;
			this.MeasurementsBtn.Location = new System.Drawing.Point(6, 113);
			this.MeasurementsBtn.Name = "MeasurementsBtn";
			this.MeasurementsBtn.Size = new System.Drawing.Size(94, 17);
			this.MeasurementsBtn.TabIndex = 29;
			this.MeasurementsBtn.Text = "Measurements";
			this.MeasurementsBtn.UseVisualStyleBackColor = true;
			// 
			// ValuesBtn
			// 
			this.ValuesBtn.AutoSize = true;
			this.ValuesBtn.Location = new System.Drawing.Point(6, 90);
			this.ValuesBtn.Name = "ValuesBtn";
			this.ValuesBtn.Size = new System.Drawing.Size(57, 17);
			this.ValuesBtn.TabIndex = 28;
			this.ValuesBtn.Text = "Values";
			this.ValuesBtn.UseVisualStyleBackColor = true;
			// 
			// NonVolatileBtn
			// 
			this.NonVolatileBtn.AutoSize = true;
			this.NonVolatileBtn.Location = new System.Drawing.Point(6, 69);
			this.NonVolatileBtn.Name = "NonVolatileBtn";
			this.NonVolatileBtn.Size = new System.Drawing.Size(84, 17);
			this.NonVolatileBtn.TabIndex = 27;
			this.NonVolatileBtn.Text = "Non-voltatile";
			this.NonVolatileBtn.UseVisualStyleBackColor = true;
			// 
			// FirmwareInfoBtn
			// 
			this.FirmwareInfoBtn.AutoSize = true;
			this.FirmwareInfoBtn.Location = new System.Drawing.Point(6, 46);
			this.FirmwareInfoBtn.Name = "FirmwareInfoBtn";
			this.FirmwareInfoBtn.Size = new System.Drawing.Size(88, 17);
			this.FirmwareInfoBtn.TabIndex = 26;
			this.FirmwareInfoBtn.Text = "Firmware Info";
			this.FirmwareInfoBtn.UseVisualStyleBackColor = true;
			// 
			// LVStatusBtn
			// 
			this.LVStatusBtn.AutoSize = true;
			this.LVStatusBtn.Checked = true;
			this.LVStatusBtn.Location = new System.Drawing.Point(6, 23);
			this.LVStatusBtn.Name = "LVStatusBtn";
			this.LVStatusBtn.Size = new System.Drawing.Size(68, 17);
			this.LVStatusBtn.TabIndex = 25;
			this.LVStatusBtn.TabStop = true;
			this.LVStatusBtn.Text = "LVStatus";
			this.LVStatusBtn.UseVisualStyleBackColor = true;
			// 
			// SendPacketButton
			// 
			this.SendPacketButton.Location = new System.Drawing.Point(15, 248);
			this.SendPacketButton.Name = "SendPacketButton";
			this.SendPacketButton.Size = new System.Drawing.Size(92, 51);
			this.SendPacketButton.TabIndex = 24;
			this.SendPacketButton.Text = "Send";
			this.SendPacketButton.Click += new System.EventHandler(this.SendPacketButton_Click);
			// 
			// label33
			// 
			this.label33.Location = new System.Drawing.Point(6, 21);
			this.label33.Name = "label33";
			this.label33.Size = new System.Drawing.Size(78, 17);
			this.label33.TabIndex = 43;
			this.label33.Text = "Serial Number";
			this.label33.Click += new System.EventHandler(this.label33_Click);
			// 
			// groupBox10
			// 
			this.groupBox10.Controls.Add(this.OverCurrentBtn);
			this.groupBox10.Controls.Add(this.OvercurrentStepUpCbox);
			this.groupBox10.Controls.Add(this.OvercurrentStepsizeTbox);
			this.groupBox10.Controls.Add(this.OverCurrentDACTbox);
			this.groupBox10.Controls.Add(this.label35);
			this.groupBox10.Controls.Add(this.label52);
			this.groupBox10.Location = new System.Drawing.Point(16, 182);
			this.groupBox10.Name = "groupBox10";
			this.groupBox10.Size = new System.Drawing.Size(268, 72);
			this.groupBox10.TabIndex = 144;
			this.groupBox10.TabStop = false;
			this.groupBox10.Text = "Overcurrent";
			// 
			// OverCurrentBtn
			// 
			this.OverCurrentBtn.Location = new System.Drawing.Point(6, 15);
			this.OverCurrentBtn.Name = "OverCurrentBtn";
			this.OverCurrentBtn.Size = new System.Drawing.Size(59, 23);
			this.OverCurrentBtn.TabIndex = 128;
			this.OverCurrentBtn.Text = "Send";
			this.OverCurrentBtn.Click += new System.EventHandler(this.OverCurrentBtn_Click);
			// 
			// OvercurrentStepUpCbox
			// 
			this.OvercurrentStepUpCbox.AutoSize = true;
			this.OvercurrentStepUpCbox.Location = new System.Drawing.Point(6, 41);
			this.OvercurrentStepUpCbox.Name = "OvercurrentStepUpCbox";
			this.OvercurrentStepUpCbox.Size = new System.Drawing.Size(70, 17);
			this.OvercurrentStepUpCbox.TabIndex = 123;
			this.OvercurrentStepUpCbox.Text = "AutoStep";
			this.OvercurrentStepUpCbox.UseVisualStyleBackColor = true;
			// 
			// OvercurrentStepsizeTbox
			// 
			this.OvercurrentStepsizeTbox.Location = new System.Drawing.Point(127, 38);
			this.OvercurrentStepsizeTbox.Name = "OvercurrentStepsizeTbox";
			this.OvercurrentStepsizeTbox.Size = new System.Drawing.Size(61, 20);
			this.OvercurrentStepsizeTbox.TabIndex = 125;
			this.OvercurrentStepsizeTbox.Text = "1";
			// 
			// OverCurrentDACTbox
			// 
			this.OverCurrentDACTbox.Location = new System.Drawing.Point(127, 16);
			this.OverCurrentDACTbox.Name = "OverCurrentDACTbox";
			this.OverCurrentDACTbox.Size = new System.Drawing.Size(61, 20);
			this.OverCurrentDACTbox.TabIndex = 124;
			this.OverCurrentDACTbox.Text = "1";
			// 
			// label35
			// 
			this.label35.Location = new System.Drawing.Point(194, 19);
			this.label35.Name = "label35";
			this.label35.Size = new System.Drawing.Size(68, 17);
			this.label35.TabIndex = 126;
			this.label35.Text = "DAC Code";
			// 
			// label52
			// 
			this.label52.Location = new System.Drawing.Point(194, 41);
			this.label52.Name = "label52";
			this.label52.Size = new System.Drawing.Size(69, 17);
			this.label52.TabIndex = 127;
			this.label52.Text = "Step Size";
			// 
			// SerialNumberTbox
			// 
			this.SerialNumberTbox.Location = new System.Drawing.Point(5, 41);
			this.SerialNumberTbox.Name = "SerialNumberTbox";
			this.SerialNumberTbox.Size = new System.Drawing.Size(104, 20);
			this.SerialNumberTbox.TabIndex = 41;
			// 
			// SetSerialButton
			// 
			this.SetSerialButton.Location = new System.Drawing.Point(118, 40);
			this.SetSerialButton.Name = "SetSerialButton";
			this.SetSerialButton.Size = new System.Drawing.Size(110, 23);
			this.SetSerialButton.TabIndex = 42;
			this.SetSerialButton.Text = "Set Serial Number";
			this.SetSerialButton.Click += new System.EventHandler(this.SetSerialButton_Click);
			// 
			// resetToBootloaderMode
			// 
			this.resetToBootloaderMode.Location = new System.Drawing.Point(153, 85);
			this.resetToBootloaderMode.Name = "resetToBootloaderMode";
			this.resetToBootloaderMode.Size = new System.Drawing.Size(115, 23);
			this.resetToBootloaderMode.TabIndex = 98;
			this.resetToBootloaderMode.Text = "To Bootloader";
			this.resetToBootloaderMode.Click += new System.EventHandler(this.resetToBootloaderMode_Click);
			// 
			// exitBootloaderButton
			// 
			this.exitBootloaderButton.Location = new System.Drawing.Point(153, 114);
			this.exitBootloaderButton.Name = "exitBootloaderButton";
			this.exitBootloaderButton.Size = new System.Drawing.Size(115, 23);
			this.exitBootloaderButton.TabIndex = 99;
			this.exitBootloaderButton.Text = "Exit Bootloader";
			this.exitBootloaderButton.Click += new System.EventHandler(this.exitBootloaderButton_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.groupBox12);
			this.groupBox1.Controls.Add(this.ManualDACTbox);
			this.groupBox1.Controls.Add(this.label79);
			this.groupBox1.Controls.Add(this.ManualDACButton);
			this.groupBox1.Location = new System.Drawing.Point(11, 76);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(136, 103);
			this.groupBox1.TabIndex = 139;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Manual DAC Control";
			// 
			// groupBox12
			// 
			this.groupBox12.Controls.Add(this.label60);
			this.groupBox12.Controls.Add(this.sampleBufferTbox);
			this.groupBox12.Controls.Add(this.SampleBufferBtn);
			this.groupBox12.Location = new System.Drawing.Point(20, 142);
			this.groupBox12.Name = "groupBox12";
			this.groupBox12.Size = new System.Drawing.Size(268, 72);
			this.groupBox12.TabIndex = 153;
			this.groupBox12.TabStop = false;
			this.groupBox12.Text = "Sample Buffer";
			// 
			// label60
			// 
			this.label60.Location = new System.Drawing.Point(143, 23);
			this.label60.Name = "label60";
			this.label60.Size = new System.Drawing.Size(68, 17);
			this.label60.TabIndex = 131;
			this.label60.Text = "Samples";
			// 
			// sampleBufferTbox
			// 
			this.sampleBufferTbox.Location = new System.Drawing.Point(76, 19);
			this.sampleBufferTbox.Name = "sampleBufferTbox";
			this.sampleBufferTbox.Size = new System.Drawing.Size(61, 20);
			this.sampleBufferTbox.TabIndex = 130;
			this.sampleBufferTbox.Text = "1";
			// 
			// SampleBufferBtn
			// 
			this.SampleBufferBtn.Location = new System.Drawing.Point(11, 19);
			this.SampleBufferBtn.Name = "SampleBufferBtn";
			this.SampleBufferBtn.Size = new System.Drawing.Size(59, 23);
			this.SampleBufferBtn.TabIndex = 129;
			this.SampleBufferBtn.Text = "Set";
			this.SampleBufferBtn.Click += new System.EventHandler(this.SampleBufferBtn_Click);
			// 
			// ManualDACTbox
			// 
			this.ManualDACTbox.Location = new System.Drawing.Point(6, 36);
			this.ManualDACTbox.Name = "ManualDACTbox";
			this.ManualDACTbox.Size = new System.Drawing.Size(103, 20);
			this.ManualDACTbox.TabIndex = 136;
			this.ManualDACTbox.Text = "32726";
			// 
			// label79
			// 
			this.label79.Location = new System.Drawing.Point(17, 15);
			this.label79.Name = "label79";
			this.label79.Size = new System.Drawing.Size(97, 20);
			this.label79.TabIndex = 137;
			this.label79.Text = "DAC Value";
			// 
			// ManualDACButton
			// 
			this.ManualDACButton.Location = new System.Drawing.Point(20, 60);
			this.ManualDACButton.Name = "ManualDACButton";
			this.ManualDACButton.Size = new System.Drawing.Size(75, 23);
			this.ManualDACButton.TabIndex = 135;
			this.ManualDACButton.Text = "Power On";
			this.ManualDACButton.Click += new System.EventHandler(this.ManualDACButton_Click);
			// 
			// groupBox6
			// 
			this.groupBox6.Controls.Add(this.externalReferenceCheckBox);
			this.groupBox6.Controls.Add(this.ExternalVoltageTbox);
			this.groupBox6.Controls.Add(this.label39);
			this.groupBox6.Controls.Add(this.label38);
			this.groupBox6.Location = new System.Drawing.Point(333, 361);
			this.groupBox6.Name = "groupBox6";
			this.groupBox6.Size = new System.Drawing.Size(219, 93);
			this.groupBox6.TabIndex = 140;
			this.groupBox6.TabStop = false;
			this.groupBox6.Text = "Manual Voltage Control";
			// 
			// externalReferenceCheckBox
			// 
			this.externalReferenceCheckBox.AutoSize = true;
			this.externalReferenceCheckBox.Location = new System.Drawing.Point(6, 14);
			this.externalReferenceCheckBox.Name = "externalReferenceCheckBox";
			this.externalReferenceCheckBox.Size = new System.Drawing.Size(192, 17);
			this.externalReferenceCheckBox.TabIndex = IDM_ABOUT;
			this.externalReferenceCheckBox.Text = "Use External Voltage Measurement";
			this.externalReferenceCheckBox.UseVisualStyleBackColor = true;
			// 
			// ExternalVoltageTbox
			// 
			this.ExternalVoltageTbox.Location = new System.Drawing.Point(6, 62);
			this.ExternalVoltageTbox.Name = "ExternalVoltageTbox";
			this.ExternalVoltageTbox.Size = new System.Drawing.Size(61, 20);
			this.ExternalVoltageTbox.TabIndex = 52;
			// 
			// label39
			// 
			this.label39.Location = new System.Drawing.Point(6, 40);
			this.label39.Name = "label39";
			this.label39.Size = new System.Drawing.Size(88, 19);
			this.label39.TabIndex = 51;
			this.label39.Text = "External Voltage";
			// 
			// label38
			// 
			this.label38.Location = new System.Drawing.Point(73, 65);
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size(22, 19);
			this.label38.TabIndex = 53;
			this.label38.Text = "V";
			// 
			// FlashLoadButton
			// 
			this.FlashLoadButton.Location = new System.Drawing.Point(17, 81);
			this.FlashLoadButton.Name = "FlashLoadButton";
			this.FlashLoadButton.Size = new System.Drawing.Size(127, 73);
			this.FlashLoadButton.TabIndex = 97;
			this.FlashLoadButton.Text = "Load PMFlash";
			this.FlashLoadButton.Click += new System.EventHandler(this.FlashLoadButton_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.CORefCalButton);
			this.groupBox2.Controls.Add(this.COZeroCalButton);
			this.groupBox2.Controls.Add(this.CODisabledButton);
			this.groupBox2.Location = new System.Drawing.Point(422, 76);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(127, IDM_HELP);
			this.groupBox2.TabIndex = 120;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Calibration Only Mode";
			// 
			// CORefCalButton
			// 
			this.CORefCalButton.AutoSize = true;
			this.CORefCalButton.Location = new System.Drawing.Point(9, 65);
			this.CORefCalButton.Name = "CORefCalButton";
			this.CORefCalButton.Size = new System.Drawing.Size(57, 17);
			this.CORefCalButton.TabIndex = 2;
			this.CORefCalButton.Text = "RefCal";
			this.CORefCalButton.UseVisualStyleBackColor = true;
			this.CORefCalButton.CheckedChanged += new System.EventHandler(this.CORefCalButton_CheckedChanged);
			// 
			// COZeroCalButton
			// 
			this.COZeroCalButton.AutoSize = true;
			this.COZeroCalButton.Location = new System.Drawing.Point(9, 42);
			this.COZeroCalButton.Name = "COZeroCalButton";
			this.COZeroCalButton.Size = new System.Drawing.Size(62, 17);
			this.COZeroCalButton.TabIndex = 1;
			this.COZeroCalButton.Text = "ZeroCal";
			this.COZeroCalButton.UseVisualStyleBackColor = true;
			this.COZeroCalButton.CheckedChanged += new System.EventHandler(this.COZeroCalButton_CheckedChanged);
			// 
			// CODisabledButton
			// 
			this.CODisabledButton.AutoSize = true;
			this.CODisabledButton.Checked = true;
			this.CODisabledButton.Location = new System.Drawing.Point(9, 19);
			this.CODisabledButton.Name = "CODisabledButton";
			this.CODisabledButton.Size = new System.Drawing.Size(66, 17);
			this.CODisabledButton.TabIndex = 0;
			this.CODisabledButton.TabStop = true;
			this.CODisabledButton.Text = "Disabled";
			this.CODisabledButton.UseVisualStyleBackColor = true;
			this.CODisabledButton.CheckedChanged += new System.EventHandler(this.CODisabledButton_CheckedChanged);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.USBCoarseZeroCalTbox);
			this.groupBox3.Controls.Add(this.label74);
			this.groupBox3.Controls.Add(this.label75);
			this.groupBox3.Controls.Add(this.USBCoarseRefCalTbox);
			this.groupBox3.Controls.Add(this.label76);
			this.groupBox3.Controls.Add(this.label77);
			this.groupBox3.Controls.Add(this.USBFineZeroCalTbox);
			this.groupBox3.Controls.Add(this.USBfineRefCalTbox);
			this.groupBox3.Controls.Add(this.FineZeroCalTbox);
			this.groupBox3.Controls.Add(this.label73);
			this.groupBox3.Controls.Add(this.label68);
			this.groupBox3.Controls.Add(this.label70);
			this.groupBox3.Controls.Add(this.label69);
			this.groupBox3.Controls.Add(this.CoarseZeroCalTbox);
			this.groupBox3.Controls.Add(this.FineRefCalTbox);
			this.groupBox3.Controls.Add(this.manualVrefOnBtn);
			this.groupBox3.Controls.Add(this.CoarseRefCalTbox);
			this.groupBox3.Controls.Add(this.ManualVrefOffBtn);
			this.groupBox3.Location = new System.Drawing.Point(557, 67);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(200, 257);
			this.groupBox3.TabIndex = 122;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Manual Vref";
			// 
			// USBCoarseZeroCalTbox
			// 
			this.USBCoarseZeroCalTbox.Location = new System.Drawing.Point(IDM_ABOUT, 229);
			this.USBCoarseZeroCalTbox.Name = "USBCoarseZeroCalTbox";
			this.USBCoarseZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseZeroCalTbox.TabIndex = 75;
			this.USBCoarseZeroCalTbox.Text = "100";
			// 
			// label74
			// 
			this.label74.Location = new System.Drawing.Point(88, 206);
			this.label74.Name = "label74";
			this.label74.Size = new System.Drawing.Size(100, 20);
			this.label74.TabIndex = 74;
			this.label74.Text = "USB Coarse Zero";
			// 
			// label75
			// 
			this.label75.Location = new System.Drawing.Point(88, 153);
			this.label75.Name = "label75";
			this.label75.Size = new System.Drawing.Size(100, 20);
			this.label75.TabIndex = 73;
			this.label75.Text = "USB Coarse Ref";
			// 
			// USBCoarseRefCalTbox
			// 
			this.USBCoarseRefCalTbox.Location = new System.Drawing.Point(IDM_ABOUT, 174);
			this.USBCoarseRefCalTbox.Name = "USBCoarseRefCalTbox";
			this.USBCoarseRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseRefCalTbox.TabIndex = 72;
			this.USBCoarseRefCalTbox.Text = "100";
			// 
			// label76
			// 
			this.label76.Location = new System.Drawing.Point(91, 109);
			this.label76.Name = "label76";
			this.label76.Size = new System.Drawing.Size(97, 20);
			this.label76.TabIndex = 71;
			this.label76.Text = "USB Fine Zero";
			// 
			// label77
			// 
			this.label77.Location = new System.Drawing.Point(97, 63);
			this.label77.Name = "label77";
			this.label77.Size = new System.Drawing.Size(75, 20);
			this.label77.TabIndex = 70;
			this.label77.Text = "USB Fine Ref";
			// 
			// USBFineZeroCalTbox
			// 
			this.USBFineZeroCalTbox.Location = new System.Drawing.Point(105, 130);
			this.USBFineZeroCalTbox.Name = "USBFineZeroCalTbox";
			this.USBFineZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBFineZeroCalTbox.TabIndex = 69;
			this.USBFineZeroCalTbox.Text = "2181";
			// 
			// USBfineRefCalTbox
			// 
			this.USBfineRefCalTbox.Location = new System.Drawing.Point(105, 86);
			this.USBfineRefCalTbox.Name = "USBfineRefCalTbox";
			this.USBfineRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBfineRefCalTbox.TabIndex = 68;
			this.USBfineRefCalTbox.Text = "52000";
			// 
			// FineZeroCalTbox
			// 
			this.FineZeroCalTbox.Location = new System.Drawing.Point(20, 130);
			this.FineZeroCalTbox.Name = "FineZeroCalTbox";
			this.FineZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.FineZeroCalTbox.TabIndex = 67;
			this.FineZeroCalTbox.Text = "724";
			// 
			// label73
			// 
			this.label73.Location = new System.Drawing.Point(17, 107);
			this.label73.Name = "label73";
			this.label73.Size = new System.Drawing.Size(87, 20);
			this.label73.TabIndex = 66;
			this.label73.Text = "Fine ZeroCal";
			// 
			// label68
			// 
			this.label68.Location = new System.Drawing.Point(17, 62);
			this.label68.Name = "label68";
			this.label68.Size = new System.Drawing.Size(75, 20);
			this.label68.TabIndex = 62;
			this.label68.Text = "Fine RefCal";
			// 
			// label70
			// 
			this.label70.Location = new System.Drawing.Point(6, 209);
			this.label70.Name = "label70";
			this.label70.Size = new System.Drawing.Size(87, 20);
			this.label70.TabIndex = 65;
			this.label70.Text = "Coarse ZeroCal";
			this.label70.Click += new System.EventHandler(this.label70_Click);
			// 
			// label69
			// 
			this.label69.Location = new System.Drawing.Point(6, 153);
			this.label69.Name = "label69";
			this.label69.Size = new System.Drawing.Size(87, 20);
			this.label69.TabIndex = 63;
			this.label69.Text = "Coarse RefCal";
			// 
			// CoarseZeroCalTbox
			// 
			this.CoarseZeroCalTbox.Location = new System.Drawing.Point(18, 229);
			this.CoarseZeroCalTbox.Name = "CoarseZeroCalTbox";
			this.CoarseZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.CoarseZeroCalTbox.TabIndex = 64;
			this.CoarseZeroCalTbox.Text = "400";
			this.CoarseZeroCalTbox.TextChanged += new System.EventHandler(this.CoarseZeroCalTbox_TextChanged);
			// 
			// FineRefCalTbox
			// 
			this.FineRefCalTbox.Location = new System.Drawing.Point(23, 85);
			this.FineRefCalTbox.Name = "FineRefCalTbox";
			this.FineRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.FineRefCalTbox.TabIndex = 60;
			this.FineRefCalTbox.Text = "39000";
			// 
			// manualVrefOnBtn
			// 
			this.manualVrefOnBtn.AutoSize = true;
			this.manualVrefOnBtn.Location = new System.Drawing.Point(9, 42);
			this.manualVrefOnBtn.Name = "manualVrefOnBtn";
			this.manualVrefOnBtn.Size = new System.Drawing.Size(39, 17);
			this.manualVrefOnBtn.TabIndex = 1;
			this.manualVrefOnBtn.Text = "On";
			this.manualVrefOnBtn.UseVisualStyleBackColor = true;
			// 
			// CoarseRefCalTbox
			// 
			this.CoarseRefCalTbox.Location = new System.Drawing.Point(20, 174);
			this.CoarseRefCalTbox.Name = "CoarseRefCalTbox";
			this.CoarseRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.CoarseRefCalTbox.TabIndex = 61;
			this.CoarseRefCalTbox.Text = "33000";
			// 
			// ManualVrefOffBtn
			// 
			this.ManualVrefOffBtn.AutoSize = true;
			this.ManualVrefOffBtn.Checked = true;
			this.ManualVrefOffBtn.Location = new System.Drawing.Point(9, 19);
			this.ManualVrefOffBtn.Name = "ManualVrefOffBtn";
			this.ManualVrefOffBtn.Size = new System.Drawing.Size(39, 17);
			this.ManualVrefOffBtn.TabIndex = 0;
			this.ManualVrefOffBtn.TabStop = true;
			this.ManualVrefOffBtn.Text = "Off";
			this.ManualVrefOffBtn.UseVisualStyleBackColor = true;
			// 
			// label42
			// 
			this.label42.Location = new System.Drawing.Point(449, 183);
			this.label42.Name = "label42";
			this.label42.Size = new System.Drawing.Size(97, 20);
			this.label42.TabIndex = 60;
			this.label42.Text = "Main Raw Range";
			// 
			// MainRawRangeTbox
			// 
			this.MainRawRangeTbox.Location = new System.Drawing.Point(452, 206);
			this.MainRawRangeTbox.Name = "MainRawRangeTbox";
			this.MainRawRangeTbox.Size = new System.Drawing.Size(61, 20);
			this.MainRawRangeTbox.TabIndex = 59;
			// 
			// MainZeroCalTbox
			// 
			this.MainZeroCalTbox.Location = new System.Drawing.Point(452, 267);
			this.MainZeroCalTbox.Name = "MainZeroCalTbox";
			this.MainZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.MainZeroCalTbox.TabIndex = 79;
			// 
			// label53
			// 
			this.label53.Location = new System.Drawing.Point(449, 244);
			this.label53.Name = "label53";
			this.label53.Size = new System.Drawing.Size(97, 20);
			this.label53.TabIndex = 80;
			this.label53.Text = "Main ZeroCal";
			// 
			// MainRefCalTbox
			// 
			this.MainRefCalTbox.Location = new System.Drawing.Point(452, 313);
			this.MainRefCalTbox.Name = "MainRefCalTbox";
			this.MainRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.MainRefCalTbox.TabIndex = 81;
			// 
			// label54
			// 
			this.label54.Location = new System.Drawing.Point(449, 290);
			this.label54.Name = "label54";
			this.label54.Size = new System.Drawing.Size(97, 20);
			this.label54.TabIndex = 82;
			this.label54.Text = "Main RefCal";
			// 
			// groupBox8
			// 
			this.groupBox8.Controls.Add(this.label50);
			this.groupBox8.Controls.Add(this.SampleTimeTbox);
			this.groupBox8.Controls.Add(this.label48);
			this.groupBox8.Controls.Add(this.label51);
			this.groupBox8.Controls.Add(this.CalTimeTbox);
			this.groupBox8.Controls.Add(this.label49);
			this.groupBox8.Location = new System.Drawing.Point(13, 246);
			this.groupBox8.Name = "groupBox8";
			this.groupBox8.Size = new System.Drawing.Size(278, 78);
			this.groupBox8.TabIndex = 142;
			this.groupBox8.TabStop = false;
			this.groupBox8.Text = "Sampling Controls";
			// 
			// label50
			// 
			this.label50.Location = new System.Drawing.Point(7, 16);
			this.label50.Name = "label50";
			this.label50.Size = new System.Drawing.Size(88, 19);
			this.label50.TabIndex = 75;
			this.label50.Text = "Sample Time";
			// 
			// SampleTimeTbox
			// 
			this.SampleTimeTbox.Location = new System.Drawing.Point(9, 38);
			this.SampleTimeTbox.Name = "SampleTimeTbox";
			this.SampleTimeTbox.Size = new System.Drawing.Size(61, 20);
			this.SampleTimeTbox.TabIndex = 71;
			this.SampleTimeTbox.Text = "1000";
			// 
			// label48
			// 
			this.label48.Location = new System.Drawing.Point(76, 40);
			this.label48.Name = "label48";
			this.label48.Size = new System.Drawing.Size(22, 19);
			this.label48.TabIndex = 72;
			this.label48.Text = "ms";
			// 
			// label51
			// 
			this.label51.Location = new System.Drawing.Point(IDM_HELP, 16);
			this.label51.Name = "label51";
			this.label51.Size = new System.Drawing.Size(88, 19);
			this.label51.TabIndex = 76;
			this.label51.Text = "Cal time";
			// 
			// CalTimeTbox
			// 
			this.CalTimeTbox.Location = new System.Drawing.Point(IDM_HELP, 38);
			this.CalTimeTbox.Name = "CalTimeTbox";
			this.CalTimeTbox.Size = new System.Drawing.Size(61, 20);
			this.CalTimeTbox.TabIndex = 73;
			this.CalTimeTbox.Text = "50";
			// 
			// label49
			// 
			this.label49.Location = new System.Drawing.Point(167, 40);
			this.label49.Name = "label49";
			this.label49.Size = new System.Drawing.Size(22, 19);
			this.label49.TabIndex = 74;
			this.label49.Text = "ms";
			// 
			// groupBox7
			// 
			this.groupBox7.Controls.Add(this.label1);
			this.groupBox7.Controls.Add(this.label5);
			this.groupBox7.Controls.Add(this.label32);
			this.groupBox7.Controls.Add(this.VoltageTbox);
			this.groupBox7.Controls.Add(this.CurrentTbox);
			this.groupBox7.Controls.Add(this.ExpectedCurrentTbox);
			this.groupBox7.Controls.Add(this.label30);
			this.groupBox7.Controls.Add(this.label31);
			this.groupBox7.Controls.Add(this.label6);
			this.groupBox7.Location = new System.Drawing.Point(627, 382);
			this.groupBox7.Name = "groupBox7";
			this.groupBox7.Size = new System.Drawing.Size(288, 85);
			this.groupBox7.TabIndex = 141;
			this.groupBox7.TabStop = false;
			this.groupBox7.Text = "Statistics";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 17);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(78, 30);
			this.label1.TabIndex = 30;
			this.label1.Text = "Measured Voltage";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(99, 8);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(78, 37);
			this.label5.TabIndex = 35;
			this.label5.Text = "Measured Current";
			// 
			// label32
			// 
			this.label32.Location = new System.Drawing.Point(183, 8);
			this.label32.Name = "label32";
			this.label32.Size = new System.Drawing.Size(78, 32);
			this.label32.TabIndex = 39;
			this.label32.Text = "Expected Current";
			this.label32.Click += new System.EventHandler(this.label32_Click);
			// 
			// VoltageTbox
			// 
			this.VoltageTbox.Location = new System.Drawing.Point(6, 50);
			this.VoltageTbox.Name = "VoltageTbox";
			this.VoltageTbox.Size = new System.Drawing.Size(61, 20);
			this.VoltageTbox.TabIndex = 33;
			// 
			// CurrentTbox
			// 
			this.CurrentTbox.Location = new System.Drawing.Point(95, 50);
			this.CurrentTbox.Name = "CurrentTbox";
			this.CurrentTbox.Size = new System.Drawing.Size(61, 20);
			this.CurrentTbox.TabIndex = 34;
			// 
			// ExpectedCurrentTbox
			// 
			this.ExpectedCurrentTbox.Location = new System.Drawing.Point(186, 50);
			this.ExpectedCurrentTbox.Name = "ExpectedCurrentTbox";
			this.ExpectedCurrentTbox.Size = new System.Drawing.Size(61, 20);
			this.ExpectedCurrentTbox.TabIndex = 38;
			// 
			// label30
			// 
			this.label30.Location = new System.Drawing.Point(158, 51);
			this.label30.Name = "label30";
			this.label30.Size = new System.Drawing.Size(22, 19);
			this.label30.TabIndex = 37;
			this.label30.Text = "mA";
			// 
			// label31
			// 
			this.label31.Location = new System.Drawing.Point(253, 51);
			this.label31.Name = "label31";
			this.label31.Size = new System.Drawing.Size(25, 19);
			this.label31.TabIndex = 40;
			this.label31.Text = "mA";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(73, 53);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(22, 19);
			this.label6.TabIndex = 36;
			this.label6.Text = "V";
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.CharacterizeCB);
			this.groupBox5.Controls.Add(this.collectRawCB);
			this.groupBox5.Controls.Add(this.RawStepsTbox);
			this.groupBox5.Controls.Add(this.RawStartTbox);
			this.groupBox5.Controls.Add(this.label71);
			this.groupBox5.Controls.Add(this.label72);
			this.groupBox5.Location = new System.Drawing.Point(320, 646);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(268, 72);
			this.groupBox5.TabIndex = 138;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Characterization";
			// 
			// CharacterizeCB
			// 
			this.CharacterizeCB.AutoSize = true;
			this.CharacterizeCB.Location = new System.Drawing.Point(6, 19);
			this.CharacterizeCB.Name = "CharacterizeCB";
			this.CharacterizeCB.Size = new System.Drawing.Size(85, 17);
			this.CharacterizeCB.TabIndex = 121;
			this.CharacterizeCB.Text = "Characterize";
			this.CharacterizeCB.UseVisualStyleBackColor = true;
			// 
			// collectRawCB
			// 
			this.collectRawCB.AutoSize = true;
			this.collectRawCB.Location = new System.Drawing.Point(6, 41);
			this.collectRawCB.Name = "collectRawCB";
			this.collectRawCB.Size = new System.Drawing.Size(117, 17);
			this.collectRawCB.TabIndex = 123;
			this.collectRawCB.Text = "Collect Raw values";
			this.collectRawCB.UseVisualStyleBackColor = true;
			// 
			// RawStepsTbox
			// 
			this.RawStepsTbox.Location = new System.Drawing.Point(127, 38);
			this.RawStepsTbox.Name = "RawStepsTbox";
			this.RawStepsTbox.Size = new System.Drawing.Size(61, 20);
			this.RawStepsTbox.TabIndex = 125;
			this.RawStepsTbox.Text = "30";
			// 
			// RawStartTbox
			// 
			this.RawStartTbox.Location = new System.Drawing.Point(127, 16);
			this.RawStartTbox.Name = "RawStartTbox";
			this.RawStartTbox.Size = new System.Drawing.Size(61, 20);
			this.RawStartTbox.TabIndex = 124;
			this.RawStartTbox.Text = "2";
			// 
			// label71
			// 
			this.label71.Location = new System.Drawing.Point(194, 19);
			this.label71.Name = "label71";
			this.label71.Size = new System.Drawing.Size(68, 17);
			this.label71.TabIndex = 126;
			this.label71.Text = "Start";
			this.label71.Click += new System.EventHandler(this.label71_Click);
			// 
			// label72
			// 
			this.label72.Location = new System.Drawing.Point(194, 41);
			this.label72.Name = "label72";
			this.label72.Size = new System.Drawing.Size(69, 17);
			this.label72.TabIndex = 127;
			this.label72.Text = "Steps";
			// 
			// MainCoarseGbox
			// 
			this.MainCoarseGbox.Controls.Add(this.label65);
			this.MainCoarseGbox.Controls.Add(this.label80);
			this.MainCoarseGbox.Controls.Add(this.SetCoarseGain);
			this.MainCoarseGbox.Controls.Add(this.btnMainCoarseGain128);
			this.MainCoarseGbox.Controls.Add(this.btnMainCoarseGain16);
			this.MainCoarseGbox.Controls.Add(this.MainCoarseScalingButton);
			this.MainCoarseGbox.Controls.Add(this.MainCoarseZeroOffsetTbox);
			this.MainCoarseGbox.Controls.Add(this.MainCoarseManual);
			this.MainCoarseGbox.Controls.Add(this.label11);
			this.MainCoarseGbox.Controls.Add(this.MainCoarseLoadTbox);
			this.MainCoarseGbox.Controls.Add(this.label13);
			this.MainCoarseGbox.Controls.Add(this.MainCoarseScaleTbox);
			this.MainCoarseGbox.Location = new System.Drawing.Point(320, 123);
			this.MainCoarseGbox.Name = "MainCoarseGbox";
			this.MainCoarseGbox.Size = new System.Drawing.Size(288, 96);
			this.MainCoarseGbox.TabIndex = 28;
			this.MainCoarseGbox.TabStop = false;
			this.MainCoarseGbox.Text = "Main(coarse)";
			// 
			// label65
			// 
			this.label65.Location = new System.Drawing.Point(116, 54);
			this.label65.Name = "label65";
			this.label65.Size = new System.Drawing.Size(45, 16);
			this.label65.TabIndex = 114;
			this.label65.Text = "Offset";
			// 
			// label80
			// 
			this.label80.Location = new System.Drawing.Point(116, 12);
			this.label80.Name = "label80";
			this.label80.Size = new System.Drawing.Size(45, 16);
			this.label80.TabIndex = 113;
			this.label80.Text = "Scale";
			// 
			// SetCoarseGain
			// 
			this.SetCoarseGain.Location = new System.Drawing.Point(193, 54);
			this.SetCoarseGain.Name = "SetCoarseGain";
			this.SetCoarseGain.Size = new System.Drawing.Size(75, 23);
			this.SetCoarseGain.TabIndex = 108;
			this.SetCoarseGain.Text = "Set Gain";
			this.SetCoarseGain.Visible = false;
			this.SetCoarseGain.Click += new System.EventHandler(this.SetCoarseGain_Click);
			// 
			// btnMainCoarseGain128
			// 
			this.btnMainCoarseGain128.AutoSize = true;
			this.btnMainCoarseGain128.Checked = true;
			this.btnMainCoarseGain128.Location = new System.Drawing.Point(225, 75);
			this.btnMainCoarseGain128.Name = "btnMainCoarseGain128";
			this.btnMainCoarseGain128.Size = new System.Drawing.Size(43, 17);
			this.btnMainCoarseGain128.TabIndex = 107;
			this.btnMainCoarseGain128.TabStop = true;
			this.btnMainCoarseGain128.Text = "128";
			this.btnMainCoarseGain128.UseVisualStyleBackColor = true;
			this.btnMainCoarseGain128.Visible = false;
			// 
			// btnMainCoarseGain16
			// 
			this.btnMainCoarseGain16.AutoSize = true;
			this.btnMainCoarseGain16.Location = new System.Drawing.Point(182, 74);
			this.btnMainCoarseGain16.Name = "btnMainCoarseGain16";
			this.btnMainCoarseGain16.Size = new System.Drawing.Size(37, 17);
			this.btnMainCoarseGain16.TabIndex = 106;
			this.btnMainCoarseGain16.Text = "16";
			this.btnMainCoarseGain16.UseVisualStyleBackColor = true;
			this.btnMainCoarseGain16.Visible = false;
			// 
			// MainCoarseScalingButton
			// 
			this.MainCoarseScalingButton.Location = new System.Drawing.Point(193, 9);
			this.MainCoarseScalingButton.Name = "MainCoarseScalingButton";
			this.MainCoarseScalingButton.Size = new System.Drawing.Size(75, 23);
			this.MainCoarseScalingButton.TabIndex = 31;
			this.MainCoarseScalingButton.Text = "AutoCal";
			this.MainCoarseScalingButton.Click += new System.EventHandler(this.MainCoarseScalingButton_Click);
			// 
			// MainCoarseZeroOffsetTbox
			// 
			this.MainCoarseZeroOffsetTbox.Location = new System.Drawing.Point(108, 70);
			this.MainCoarseZeroOffsetTbox.Name = "MainCoarseZeroOffsetTbox";
			this.MainCoarseZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.MainCoarseZeroOffsetTbox.TabIndex = 125;
			this.MainCoarseZeroOffsetTbox.Text = "0";
			// 
			// MainCoarseManual
			// 
			this.MainCoarseManual.Location = new System.Drawing.Point(193, 31);
			this.MainCoarseManual.Name = "MainCoarseManual";
			this.MainCoarseManual.Size = new System.Drawing.Size(75, 23);
			this.MainCoarseManual.TabIndex = 30;
			this.MainCoarseManual.Text = "Manual";
			this.MainCoarseManual.Click += new System.EventHandler(this.MainCoarseManual_Click);
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(3, 16);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(78, 16);
			this.label11.TabIndex = 24;
			this.label11.Text = "Load Resistor:";
			// 
			// MainCoarseLoadTbox
			// 
			this.MainCoarseLoadTbox.Location = new System.Drawing.Point(6, 33);
			this.MainCoarseLoadTbox.Name = "MainCoarseLoadTbox";
			this.MainCoarseLoadTbox.Size = new System.Drawing.Size(61, 20);
			this.MainCoarseLoadTbox.TabIndex = 21;
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(68, 32);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(34, 20);
			this.label13.TabIndex = 21;
			this.label13.Text = "Ohms";
			// 
			// MainCoarseScaleTbox
			// 
			this.MainCoarseScaleTbox.Location = new System.Drawing.Point(108, 31);
			this.MainCoarseScaleTbox.Name = "MainCoarseScaleTbox";
			this.MainCoarseScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.MainCoarseScaleTbox.TabIndex = 105;
			this.MainCoarseScaleTbox.TextChanged += new System.EventHandler(this.MainCoarseScaleTbox_TextChanged);
			// 
			// USBCoarseGbox
			// 
			this.USBCoarseGbox.Controls.Add(this.label83);
			this.USBCoarseGbox.Controls.Add(this.label84);
			this.USBCoarseGbox.Controls.Add(this.btnUSBCoarseGain128);
			this.USBCoarseGbox.Controls.Add(this.btnUSBCoarseGain64);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseZeroOffsetTbox);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseSetGainButton);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseScalingButton);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseManualButton);
			this.USBCoarseGbox.Controls.Add(this.label19);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseLoadTbox);
			this.USBCoarseGbox.Controls.Add(this.label21);
			this.USBCoarseGbox.Controls.Add(this.USBCoarseScaleTbox);
			this.USBCoarseGbox.Location = new System.Drawing.Point(320, 326);
			this.USBCoarseGbox.Name = "USBCoarseGbox";
			this.USBCoarseGbox.Size = new System.Drawing.Size(288, 96);
			this.USBCoarseGbox.TabIndex = 30;
			this.USBCoarseGbox.TabStop = false;
			this.USBCoarseGbox.Text = "USB(coarse)";
			// 
			// label83
			// 
			this.label83.Location = new System.Drawing.Point(116, 46);
			this.label83.Name = "label83";
			this.label83.Size = new System.Drawing.Size(45, 16);
			this.label83.TabIndex = 118;
			this.label83.Text = "Offset";
			// 
			// label84
			// 
			this.label84.Location = new System.Drawing.Point(116, 7);
			this.label84.Name = "label84";
			this.label84.Size = new System.Drawing.Size(45, 16);
			this.label84.TabIndex = 117;
			this.label84.Text = "Scale";
			// 
			// btnUSBCoarseGain128
			// 
			this.btnUSBCoarseGain128.AutoSize = true;
			this.btnUSBCoarseGain128.Checked = true;
			this.btnUSBCoarseGain128.Location = new System.Drawing.Point(225, 73);
			this.btnUSBCoarseGain128.Name = "btnUSBCoarseGain128";
			this.btnUSBCoarseGain128.Size = new System.Drawing.Size(43, 17);
			this.btnUSBCoarseGain128.TabIndex = 111;
			this.btnUSBCoarseGain128.TabStop = true;
			this.btnUSBCoarseGain128.Text = "128";
			this.btnUSBCoarseGain128.UseVisualStyleBackColor = true;
			this.btnUSBCoarseGain128.Visible = false;
			// 
			// btnUSBCoarseGain64
			// 
			this.btnUSBCoarseGain64.AutoSize = true;
			this.btnUSBCoarseGain64.Location = new System.Drawing.Point(182, 73);
			this.btnUSBCoarseGain64.Name = "btnUSBCoarseGain64";
			this.btnUSBCoarseGain64.Size = new System.Drawing.Size(37, 17);
			this.btnUSBCoarseGain64.TabIndex = 110;
			this.btnUSBCoarseGain64.Text = "64";
			this.btnUSBCoarseGain64.UseVisualStyleBackColor = true;
			this.btnUSBCoarseGain64.Visible = false;
			// 
			// USBCoarseZeroOffsetTbox
			// 
			this.USBCoarseZeroOffsetTbox.Location = new System.Drawing.Point(108, 65);
			this.USBCoarseZeroOffsetTbox.Name = "USBCoarseZeroOffsetTbox";
			this.USBCoarseZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseZeroOffsetTbox.TabIndex = 127;
			this.USBCoarseZeroOffsetTbox.Text = "0";
			// 
			// USBCoarseSetGainButton
			// 
			this.USBCoarseSetGainButton.Location = new System.Drawing.Point(193, 49);
			this.USBCoarseSetGainButton.Name = "USBCoarseSetGainButton";
			this.USBCoarseSetGainButton.Size = new System.Drawing.Size(75, 23);
			this.USBCoarseSetGainButton.TabIndex = 109;
			this.USBCoarseSetGainButton.Text = "Set Gain";
			this.USBCoarseSetGainButton.Visible = false;
			this.USBCoarseSetGainButton.Click += new System.EventHandler(this.USBCoarseSetGainButton_Click);
			// 
			// USBCoarseScalingButton
			// 
			this.USBCoarseScalingButton.Location = new System.Drawing.Point(193, 7);
			this.USBCoarseScalingButton.Name = "USBCoarseScalingButton";
			this.USBCoarseScalingButton.Size = new System.Drawing.Size(75, 23);
			this.USBCoarseScalingButton.TabIndex = 33;
			this.USBCoarseScalingButton.Text = "AutoCal";
			this.USBCoarseScalingButton.Click += new System.EventHandler(this.USBCoarseScalingButton_Click);
			// 
			// USBCoarseManualButton
			// 
			this.USBCoarseManualButton.Location = new System.Drawing.Point(193, 29);
			this.USBCoarseManualButton.Name = "USBCoarseManualButton";
			this.USBCoarseManualButton.Size = new System.Drawing.Size(75, 23);
			this.USBCoarseManualButton.TabIndex = 32;
			this.USBCoarseManualButton.Text = "Manual";
			this.USBCoarseManualButton.Click += new System.EventHandler(this.USBCoarseManualButton_Click);
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(8, 13);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(81, 19);
			this.label19.TabIndex = 24;
			this.label19.Text = "Load Resistor:";
			// 
			// USBCoarseLoadTbox
			// 
			this.USBCoarseLoadTbox.Location = new System.Drawing.Point(6, 32);
			this.USBCoarseLoadTbox.Name = "USBCoarseLoadTbox";
			this.USBCoarseLoadTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseLoadTbox.TabIndex = 21;
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(73, 32);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(29, 20);
			this.label21.TabIndex = 21;
			this.label21.Text = "Ohms";
			// 
			// USBCoarseScaleTbox
			// 
			this.USBCoarseScaleTbox.Location = new System.Drawing.Point(108, 26);
			this.USBCoarseScaleTbox.Name = "USBCoarseScaleTbox";
			this.USBCoarseScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.USBCoarseScaleTbox.TabIndex = 109;
			this.USBCoarseScaleTbox.TextChanged += new System.EventHandler(this.USBCoarseScaleTbox_TextChanged);
			// 
			// histogramChart
			// 
			chartArea4.Name = "ChartArea1";
			this.histogramChart.ChartAreas.Add(chartArea4);
			this.histogramChart.Location = new System.Drawing.Point(919, 60);
			this.histogramChart.Name = "histogramChart";
			this.histogramChart.Size = new System.Drawing.Size(321, 316);
			this.histogramChart.TabIndex = 129;
			this.histogramChart.Text = "chart1";
			// 
			// label58
			// 
			this.label58.Location = new System.Drawing.Point(1410, 1114);
			this.label58.Name = "label58";
			this.label58.Size = new System.Drawing.Size(146, 20);
			this.label58.TabIndex = 94;
			this.label58.Text = "Aux RefCal";
			// 
			// AuxRefCalTbox
			// 
			this.AuxRefCalTbox.Location = new System.Drawing.Point(1413, 1137);
			this.AuxRefCalTbox.Name = "AuxRefCalTbox";
			this.AuxRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxRefCalTbox.TabIndex = 93;
			// 
			// label59
			// 
			this.label59.Location = new System.Drawing.Point(1410, 1063);
			this.label59.Name = "label59";
			this.label59.Size = new System.Drawing.Size(146, 20);
			this.label59.TabIndex = 92;
			this.label59.Text = "Aux ZeroCal";
			// 
			// AuxZeroCalTbox
			// 
			this.AuxZeroCalTbox.Location = new System.Drawing.Point(1413, 1086);
			this.AuxZeroCalTbox.Name = "AuxZeroCalTbox";
			this.AuxZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxZeroCalTbox.TabIndex = 91;
			// 
			// label56
			// 
			this.label56.Location = new System.Drawing.Point(1260, 1114);
			this.label56.Name = "label56";
			this.label56.Size = new System.Drawing.Size(146, 20);
			this.label56.TabIndex = 90;
			this.label56.Text = "USB RefCal";
			// 
			// USBRefCalTbox
			// 
			this.USBRefCalTbox.Location = new System.Drawing.Point(1263, 1137);
			this.USBRefCalTbox.Name = "USBRefCalTbox";
			this.USBRefCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBRefCalTbox.TabIndex = 89;
			// 
			// label57
			// 
			this.label57.Location = new System.Drawing.Point(1260, 1063);
			this.label57.Name = "label57";
			this.label57.Size = new System.Drawing.Size(146, 20);
			this.label57.TabIndex = 88;
			this.label57.Text = "USB ZeroCal";
			// 
			// USBZeroCalTbox
			// 
			this.USBZeroCalTbox.Location = new System.Drawing.Point(1263, 1086);
			this.USBZeroCalTbox.Name = "USBZeroCalTbox";
			this.USBZeroCalTbox.Size = new System.Drawing.Size(61, 20);
			this.USBZeroCalTbox.TabIndex = 87;
			// 
			// label46
			// 
			this.label46.Location = new System.Drawing.Point(1729, 1027);
			this.label46.Name = "label46";
			this.label46.Size = new System.Drawing.Size(146, 20);
			this.label46.TabIndex = 68;
			this.label46.Text = "Aux ADC Range";
			// 
			// AuxADCRangeTbox
			// 
			this.AuxADCRangeTbox.Location = new System.Drawing.Point(1732, 1050);
			this.AuxADCRangeTbox.Name = "AuxADCRangeTbox";
			this.AuxADCRangeTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxADCRangeTbox.TabIndex = 67;
			// 
			// label41
			// 
			this.label41.Location = new System.Drawing.Point(1157, 1061);
			this.label41.Name = "label41";
			this.label41.Size = new System.Drawing.Size(146, 20);
			this.label41.TabIndex = 58;
			this.label41.Text = "USB Raw Range";
			// 
			// USBRawRangeTbox
			// 
			this.USBRawRangeTbox.Location = new System.Drawing.Point(1160, 1084);
			this.USBRawRangeTbox.Name = "USBRawRangeTbox";
			this.USBRawRangeTbox.Size = new System.Drawing.Size(61, 20);
			this.USBRawRangeTbox.TabIndex = 57;
			// 
			// label40
			// 
			this.label40.Location = new System.Drawing.Point(1157, 1114);
			this.label40.Name = "label40";
			this.label40.Size = new System.Drawing.Size(97, 28);
			this.label40.TabIndex = 55;
			this.label40.Text = "USB Histogram";
			// 
			// AuxCoarseGbox
			// 
			this.AuxCoarseGbox.Controls.Add(this.label90);
			this.AuxCoarseGbox.Controls.Add(this.auxCoarseZeroOffsetTbox);
			this.AuxCoarseGbox.Controls.Add(this.label86);
			this.AuxCoarseGbox.Controls.Add(this.AuxCoarseScalingButton);
			this.AuxCoarseGbox.Controls.Add(this.AuxCoarseManualButton);
			this.AuxCoarseGbox.Controls.Add(this.label27);
			this.AuxCoarseGbox.Controls.Add(this.AuxCoarseLoadTbox);
			this.AuxCoarseGbox.Controls.Add(this.label29);
			this.AuxCoarseGbox.Controls.Add(this.AuxCoarseScaleTbox);
			this.AuxCoarseGbox.Location = new System.Drawing.Point(320, 545);
			this.AuxCoarseGbox.Name = "AuxCoarseGbox";
			this.AuxCoarseGbox.Size = new System.Drawing.Size(288, IDM_ABOUT);
			this.AuxCoarseGbox.TabIndex = 28;
			this.AuxCoarseGbox.TabStop = false;
			this.AuxCoarseGbox.Text = "Aux(coarse)";
			// 
			// label90
			// 
			this.label90.Location = new System.Drawing.Point(116, 57);
			this.label90.Name = "label90";
			this.label90.Size = new System.Drawing.Size(45, 16);
			this.label90.TabIndex = 128;
			this.label90.Text = "Offset";
			// 
			// auxCoarseZeroOffsetTbox
			// 
			this.auxCoarseZeroOffsetTbox.Location = new System.Drawing.Point(108, 76);
			this.auxCoarseZeroOffsetTbox.Name = "auxCoarseZeroOffsetTbox";
			this.auxCoarseZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.auxCoarseZeroOffsetTbox.TabIndex = 129;
			this.auxCoarseZeroOffsetTbox.Text = "0";
			// 
			// label86
			// 
			this.label86.Location = new System.Drawing.Point(116, 16);
			this.label86.Name = "label86";
			this.label86.Size = new System.Drawing.Size(45, 16);
			this.label86.TabIndex = 119;
			this.label86.Text = "Scale";
			// 
			// AuxCoarseScalingButton
			// 
			this.AuxCoarseScalingButton.Location = new System.Drawing.Point(193, 11);
			this.AuxCoarseScalingButton.Name = "AuxCoarseScalingButton";
			this.AuxCoarseScalingButton.Size = new System.Drawing.Size(75, 23);
			this.AuxCoarseScalingButton.TabIndex = 35;
			this.AuxCoarseScalingButton.Text = "AutoCal";
			this.AuxCoarseScalingButton.Click += new System.EventHandler(this.AuxCoarseScalingButton_Click);
			// 
			// AuxCoarseManualButton
			// 
			this.AuxCoarseManualButton.Location = new System.Drawing.Point(193, 37);
			this.AuxCoarseManualButton.Name = "AuxCoarseManualButton";
			this.AuxCoarseManualButton.Size = new System.Drawing.Size(75, 23);
			this.AuxCoarseManualButton.TabIndex = 34;
			this.AuxCoarseManualButton.Text = "Manual";
			this.AuxCoarseManualButton.Click += new System.EventHandler(this.AuxCoarseManualButton_Click);
			// 
			// label27
			// 
			this.label27.Location = new System.Drawing.Point(3, 16);
			this.label27.Name = "label27";
			this.label27.Size = new System.Drawing.Size(78, 19);
			this.label27.TabIndex = 24;
			this.label27.Text = "Load Resistor:";
			// 
			// AuxCoarseLoadTbox
			// 
			this.AuxCoarseLoadTbox.Location = new System.Drawing.Point(6, 37);
			this.AuxCoarseLoadTbox.Name = "AuxCoarseLoadTbox";
			this.AuxCoarseLoadTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxCoarseLoadTbox.TabIndex = 21;
			// 
			// label29
			// 
			this.label29.Location = new System.Drawing.Point(73, 42);
			this.label29.Name = "label29";
			this.label29.Size = new System.Drawing.Size(34, 20);
			this.label29.TabIndex = 21;
			this.label29.Text = "Ohms";
			// 
			// AuxCoarseScaleTbox
			// 
			this.AuxCoarseScaleTbox.Location = new System.Drawing.Point(108, 37);
			this.AuxCoarseScaleTbox.Name = "AuxCoarseScaleTbox";
			this.AuxCoarseScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxCoarseScaleTbox.TabIndex = 113;
			this.AuxCoarseScaleTbox.TextChanged += new System.EventHandler(this.AuxCoarseScaleTbox_TextChanged);
			// 
			// AuxFineGbox
			// 
			this.AuxFineGbox.Controls.Add(this.label89);
			this.AuxFineGbox.Controls.Add(this.auxFineZeroOffsetTbox);
			this.AuxFineGbox.Controls.Add(this.label85);
			this.AuxFineGbox.Controls.Add(this.label25);
			this.AuxFineGbox.Controls.Add(this.AuxFineScalingButton);
			this.AuxFineGbox.Controls.Add(this.AuxFineManual);
			this.AuxFineGbox.Controls.Add(this.label23);
			this.AuxFineGbox.Controls.Add(this.AuxFineLoadTbox);
			this.AuxFineGbox.Controls.Add(this.AuxFineScaleTbox);
			this.AuxFineGbox.Location = new System.Drawing.Point(320, 429);
			this.AuxFineGbox.Name = "AuxFineGbox";
			this.AuxFineGbox.Size = new System.Drawing.Size(288, 110);
			this.AuxFineGbox.TabIndex = 31;
			this.AuxFineGbox.TabStop = false;
			this.AuxFineGbox.Text = "Aux(fine)";
			// 
			// label89
			// 
			this.label89.Location = new System.Drawing.Point(122, 65);
			this.label89.Name = "label89";
			this.label89.Size = new System.Drawing.Size(45, 16);
			this.label89.TabIndex = 128;
			this.label89.Text = "Offset";
			// 
			// auxFineZeroOffsetTbox
			// 
			this.auxFineZeroOffsetTbox.Location = new System.Drawing.Point(114, 84);
			this.auxFineZeroOffsetTbox.Name = "auxFineZeroOffsetTbox";
			this.auxFineZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.auxFineZeroOffsetTbox.TabIndex = 129;
			this.auxFineZeroOffsetTbox.Text = "0";
			// 
			// label85
			// 
			this.label85.Location = new System.Drawing.Point(116, 22);
			this.label85.Name = "label85";
			this.label85.Size = new System.Drawing.Size(45, 16);
			this.label85.TabIndex = 118;
			this.label85.Text = "Scale";
			// 
			// label25
			// 
			this.label25.Location = new System.Drawing.Point(73, 39);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(34, 20);
			this.label25.TabIndex = 112;
			this.label25.Text = "Ohms";
			// 
			// AuxFineScalingButton
			// 
			this.AuxFineScalingButton.Location = new System.Drawing.Point(193, 13);
			this.AuxFineScalingButton.Name = "AuxFineScalingButton";
			this.AuxFineScalingButton.Size = new System.Drawing.Size(75, 23);
			this.AuxFineScalingButton.TabIndex = 34;
			this.AuxFineScalingButton.Text = "AutoCal";
			this.AuxFineScalingButton.Click += new System.EventHandler(this.AuxFineScalingButton_Click);
			// 
			// AuxFineManual
			// 
			this.AuxFineManual.Location = new System.Drawing.Point(193, 40);
			this.AuxFineManual.Name = "AuxFineManual";
			this.AuxFineManual.Size = new System.Drawing.Size(75, 23);
			this.AuxFineManual.TabIndex = 33;
			this.AuxFineManual.Text = "Manual";
			this.AuxFineManual.Click += new System.EventHandler(this.AuxFineManual_Click);
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(3, 16);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(78, 19);
			this.label23.TabIndex = 24;
			this.label23.Text = "Load Resistor:";
			// 
			// AuxFineLoadTbox
			// 
			this.AuxFineLoadTbox.Location = new System.Drawing.Point(6, 39);
			this.AuxFineLoadTbox.Name = "AuxFineLoadTbox";
			this.AuxFineLoadTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxFineLoadTbox.TabIndex = 21;
			// 
			// AuxFineScaleTbox
			// 
			this.AuxFineScaleTbox.Location = new System.Drawing.Point(114, 40);
			this.AuxFineScaleTbox.Name = "AuxFineScaleTbox";
			this.AuxFineScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.AuxFineScaleTbox.TabIndex = 111;
			this.AuxFineScaleTbox.TextChanged += new System.EventHandler(this.AuxFineScaleTbox_TextChanged);
			// 
			// USBFineGbox
			// 
			this.USBFineGbox.Controls.Add(this.label81);
			this.USBFineGbox.Controls.Add(this.label82);
			this.USBFineGbox.Controls.Add(this.USBFineScalingButton);
			this.USBFineGbox.Controls.Add(this.USBFineManualButton);
			this.USBFineGbox.Controls.Add(this.label15);
			this.USBFineGbox.Controls.Add(this.USBFineZeroOffsetTbox);
			this.USBFineGbox.Controls.Add(this.USBfineLoadTbox);
			this.USBFineGbox.Controls.Add(this.label17);
			this.USBFineGbox.Controls.Add(this.USBFineScaleTbox);
			this.USBFineGbox.Location = new System.Drawing.Point(320, 225);
			this.USBFineGbox.Name = "USBFineGbox";
			this.USBFineGbox.Size = new System.Drawing.Size(288, 96);
			this.USBFineGbox.TabIndex = 29;
			this.USBFineGbox.TabStop = false;
			this.USBFineGbox.Text = "USB(fine)";
			// 
			// label81
			// 
			this.label81.Location = new System.Drawing.Point(116, 55);
			this.label81.Name = "label81";
			this.label81.Size = new System.Drawing.Size(45, 16);
			this.label81.TabIndex = 116;
			this.label81.Text = "Offset";
			// 
			// label82
			// 
			this.label82.Location = new System.Drawing.Point(116, 16);
			this.label82.Name = "label82";
			this.label82.Size = new System.Drawing.Size(45, 16);
			this.label82.TabIndex = 115;
			this.label82.Text = "Scale";
			// 
			// USBFineScalingButton
			// 
			this.USBFineScalingButton.Location = new System.Drawing.Point(193, 12);
			this.USBFineScalingButton.Name = "USBFineScalingButton";
			this.USBFineScalingButton.Size = new System.Drawing.Size(75, 23);
			this.USBFineScalingButton.TabIndex = 32;
			this.USBFineScalingButton.Text = "AutoCal";
			this.USBFineScalingButton.Click += new System.EventHandler(this.USBFineScalingButton_Click);
			// 
			// USBFineManualButton
			// 
			this.USBFineManualButton.Location = new System.Drawing.Point(193, 40);
			this.USBFineManualButton.Name = "USBFineManualButton";
			this.USBFineManualButton.Size = new System.Drawing.Size(75, 23);
			this.USBFineManualButton.TabIndex = 31;
			this.USBFineManualButton.Text = "Manual";
			this.USBFineManualButton.Click += new System.EventHandler(this.USBFineManualButton_click);
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(3, 16);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(78, 19);
			this.label15.TabIndex = 24;
			this.label15.Text = "Load Resistor:";
			// 
			// USBFineZeroOffsetTbox
			// 
			this.USBFineZeroOffsetTbox.Location = new System.Drawing.Point(108, 72);
			this.USBFineZeroOffsetTbox.Name = "USBFineZeroOffsetTbox";
			this.USBFineZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.USBFineZeroOffsetTbox.TabIndex = 126;
			this.USBFineZeroOffsetTbox.Text = "0";
			// 
			// USBfineLoadTbox
			// 
			this.USBfineLoadTbox.Location = new System.Drawing.Point(6, 39);
			this.USBfineLoadTbox.Name = "USBfineLoadTbox";
			this.USBfineLoadTbox.Size = new System.Drawing.Size(61, 20);
			this.USBfineLoadTbox.TabIndex = 21;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(73, 42);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(34, 20);
			this.label17.TabIndex = 21;
			this.label17.Text = "Ohms";
			// 
			// USBFineScaleTbox
			// 
			this.USBFineScaleTbox.Location = new System.Drawing.Point(108, 35);
			this.USBFineScaleTbox.Name = "USBFineScaleTbox";
			this.USBFineScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.USBFineScaleTbox.TabIndex = 107;
			this.USBFineScaleTbox.TextChanged += new System.EventHandler(this.USBFineScaleTbox_TextChanged);
			// 
			// MainFineGbox
			// 
			this.MainFineGbox.Controls.Add(this.label34);
			this.MainFineGbox.Controls.Add(this.Scale);
			this.MainFineGbox.Controls.Add(this.SetMainFineGain);
			this.MainFineGbox.Controls.Add(this.btnMainFineGain128);
			this.MainFineGbox.Controls.Add(this.btnMainFineGain64);
			this.MainFineGbox.Controls.Add(this.MainFineScalingButton);
			this.MainFineGbox.Controls.Add(this.MainFineManualButton);
			this.MainFineGbox.Controls.Add(this.MainFineZeroOffsetTbox);
			this.MainFineGbox.Controls.Add(this.label8);
			this.MainFineGbox.Controls.Add(this.MainLoadResistorValue);
			this.MainFineGbox.Controls.Add(this.label4);
			this.MainFineGbox.Controls.Add(this.MainFineScaleTbox);
			this.MainFineGbox.Location = new System.Drawing.Point(320, 21);
			this.MainFineGbox.Name = "MainFineGbox";
			this.MainFineGbox.Size = new System.Drawing.Size(288, 96);
			this.MainFineGbox.TabIndex = 27;
			this.MainFineGbox.TabStop = false;
			this.MainFineGbox.Text = "Main(fine)";
			// 
			// label34
			// 
			this.label34.Location = new System.Drawing.Point(116, 55);
			this.label34.Name = "label34";
			this.label34.Size = new System.Drawing.Size(45, 16);
			this.label34.TabIndex = 112;
			this.label34.Text = "Offset";
			// 
			// Scale
			// 
			this.Scale.Location = new System.Drawing.Point(116, 11);
			this.Scale.Name = "Scale";
			this.Scale.Size = new System.Drawing.Size(45, 16);
			this.Scale.TabIndex = 111;
			this.Scale.Text = "Scale";
			// 
			// SetMainFineGain
			// 
			this.SetMainFineGain.Location = new System.Drawing.Point(193, 55);
			this.SetMainFineGain.Name = "SetMainFineGain";
			this.SetMainFineGain.Size = new System.Drawing.Size(75, 23);
			this.SetMainFineGain.TabIndex = 110;
			this.SetMainFineGain.Text = "Set Gain";
			this.SetMainFineGain.Visible = false;
			this.SetMainFineGain.Click += new System.EventHandler(this.SetMainFineGain_Click);
			// 
			// btnMainFineGain128
			// 
			this.btnMainFineGain128.AutoSize = true;
			this.btnMainFineGain128.Checked = true;
			this.btnMainFineGain128.Location = new System.Drawing.Point(225, 78);
			this.btnMainFineGain128.Name = "btnMainFineGain128";
			this.btnMainFineGain128.Size = new System.Drawing.Size(43, 17);
			this.btnMainFineGain128.TabIndex = 109;
			this.btnMainFineGain128.TabStop = true;
			this.btnMainFineGain128.Text = "128";
			this.btnMainFineGain128.UseVisualStyleBackColor = true;
			this.btnMainFineGain128.Visible = false;
			// 
			// btnMainFineGain64
			// 
			this.btnMainFineGain64.AutoSize = true;
			this.btnMainFineGain64.Location = new System.Drawing.Point(182, 78);
			this.btnMainFineGain64.Name = "btnMainFineGain64";
			this.btnMainFineGain64.Size = new System.Drawing.Size(37, 17);
			this.btnMainFineGain64.TabIndex = 108;
			this.btnMainFineGain64.Text = "64";
			this.btnMainFineGain64.UseVisualStyleBackColor = true;
			this.btnMainFineGain64.Visible = false;
			// 
			// MainFineScalingButton
			// 
			this.MainFineScalingButton.Location = new System.Drawing.Point(193, 9);
			this.MainFineScalingButton.Name = "MainFineScalingButton";
			this.MainFineScalingButton.Size = new System.Drawing.Size(75, 23);
			this.MainFineScalingButton.TabIndex = 30;
			this.MainFineScalingButton.Text = "AutoCal";
			this.MainFineScalingButton.Click += new System.EventHandler(this.MainFineScalingButton_Click);
			// 
			// MainFineManualButton
			// 
			this.MainFineManualButton.Location = new System.Drawing.Point(193, 32);
			this.MainFineManualButton.Name = "MainFineManualButton";
			this.MainFineManualButton.Size = new System.Drawing.Size(75, 23);
			this.MainFineManualButton.TabIndex = 29;
			this.MainFineManualButton.Text = "Manual";
			this.MainFineManualButton.Click += new System.EventHandler(this.MainFineManualButton_Click);
			// 
			// MainFineZeroOffsetTbox
			// 
			this.MainFineZeroOffsetTbox.Location = new System.Drawing.Point(108, 75);
			this.MainFineZeroOffsetTbox.Name = "MainFineZeroOffsetTbox";
			this.MainFineZeroOffsetTbox.Size = new System.Drawing.Size(61, 20);
			this.MainFineZeroOffsetTbox.TabIndex = 68;
			this.MainFineZeroOffsetTbox.Text = "0";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(3, 16);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(78, 19);
			this.label8.TabIndex = 24;
			this.label8.Text = "Load Resistor:";
			// 
			// MainLoadResistorValue
			// 
			this.MainLoadResistorValue.Location = new System.Drawing.Point(6, 39);
			this.MainLoadResistorValue.Name = "MainLoadResistorValue";
			this.MainLoadResistorValue.Size = new System.Drawing.Size(61, 20);
			this.MainLoadResistorValue.TabIndex = 21;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(73, 42);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(34, 20);
			this.label4.TabIndex = 21;
			this.label4.Text = "Ohms";
			// 
			// MainFineScaleTbox
			// 
			this.MainFineScaleTbox.Location = new System.Drawing.Point(108, 32);
			this.MainFineScaleTbox.Name = "MainFineScaleTbox";
			this.MainFineScaleTbox.Size = new System.Drawing.Size(61, 20);
			this.MainFineScaleTbox.TabIndex = 103;
			this.MainFineScaleTbox.TextChanged += new System.EventHandler(this.MainFineScaleTbox_TextChanged);
			// 
			// AutoCalWorker
			// 
			this.AutoCalWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.AutoCalWorker_DoWork);
			this.AutoCalWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.AutoCalWorker_ProgressChanged);
			this.AutoCalWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.AutoCalWorker_RunWorkerCompleted);
			// 
			// SampleCollectorWorker
			// 
			this.SampleCollectorWorker.WorkerReportsProgress = true;
			this.SampleCollectorWorker.WorkerSupportsCancellation = true;
			this.SampleCollectorWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.SampleCollectorWorker_DoWork);
			this.SampleCollectorWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.SampleCollectorWorker_RunWorkerCompleted);
			// 
			// SampleCollector2
			// 
			this.SampleCollector2.WorkerReportsProgress = true;
			this.SampleCollector2.WorkerSupportsCancellation = true;
			this.SampleCollector2.DoWork += new System.ComponentModel.DoWorkEventHandler(this.SampleCollector2_DoWork);
			// 
			// ConfigWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1414, 730);
			this.Controls.Add(this.resetToBootloaderButton);
			this.MaximumSize = new System.Drawing.Size(1430, 769);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(1430, 39);
			this.Name = "ConfigWindow";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "ConfigWindow";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfigWindow_FormClosing);
			this.Shown += new System.EventHandler(this.ConfigWindow_Shown);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.ConfigWindow_Paint);
			this.resetToBootloaderButton.ResumeLayout(false);
			this.resetToBootloaderButton.PerformLayout();
			this.groupBox14.ResumeLayout(false);
			this.groupBox14.PerformLayout();
			this.FactoryOnly2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.chartLowCurrentCal)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.chartMedCurrentCal)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.chartHighCurrentCal)).EndInit();
			this.saveCertGbox.ResumeLayout(false);
			this.groupBox13.ResumeLayout(false);
			this.groupBox11.ResumeLayout(false);
			this.groupBox11.PerformLayout();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.DebugControlsGbox.ResumeLayout(false);
			this.DebugControlsGbox.PerformLayout();
			this.FactoryOnlyGbox.ResumeLayout(false);
			this.FactoryOnlyGbox.PerformLayout();
			this.groupBox9.ResumeLayout(false);
			this.groupBox9.PerformLayout();
			this.groupBox10.ResumeLayout(false);
			this.groupBox10.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox12.ResumeLayout(false);
			this.groupBox12.PerformLayout();
			this.groupBox6.ResumeLayout(false);
			this.groupBox6.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.groupBox8.ResumeLayout(false);
			this.groupBox8.PerformLayout();
			this.groupBox7.ResumeLayout(false);
			this.groupBox7.PerformLayout();
			this.groupBox5.ResumeLayout(false);
			this.groupBox5.PerformLayout();
			this.MainCoarseGbox.ResumeLayout(false);
			this.MainCoarseGbox.PerformLayout();
			this.USBCoarseGbox.ResumeLayout(false);
			this.USBCoarseGbox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.histogramChart)).EndInit();
			this.AuxCoarseGbox.ResumeLayout(false);
			this.AuxCoarseGbox.PerformLayout();
			this.AuxFineGbox.ResumeLayout(false);
			this.AuxFineGbox.PerformLayout();
			this.USBFineGbox.ResumeLayout(false);
			this.USBFineGbox.PerformLayout();
			this.MainFineGbox.ResumeLayout(false);
			this.MainFineGbox.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
