/*
 * Shows a modal dialog for editing a capture trigger: how recording starts (left panel), how it
 * stops (right panel), and whether samples are exported to CSV. On load it takes the trigger code
 * string stored in the shared GlobalSetting, parses it with TriggerCodeAnalyzer and pushes the
 * result into the controls through setting. The OK and Code buttons first check the enabled inputs
 * with DoValid. They then read every control into a new TriggerSetting with GetSettings and write
 * both that struct and its regenerated code back to the shared settings. The Code button also
 * opens a TriggerCode text editor and keeps reopening it until the entered code parses.
 * CheckedChanged handlers keep each input enabled only while its option is selected, and DoValid
 * checks exactly the enabled inputs, so GetSettings must run only after DoValid has returned true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace PowerTool
{
    /// <summary>
    /// Trigger settings.
    /// </summary>
    public class TriggerSettings : System.Windows.Forms.Form
    {

        /// <summary>
        /// Four weeks in seconds (28 × 86,400 = 2,419,200). DoValid uses it as the upper limit for
        /// time triggers and multiplies it by 1000 (2,419,200,000, beyond Int32) when the scale is
        /// ms, which is why the constant and the parsed times are long.
        /// </summary>
        private const long SecInFourWeeks = 2419200;

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCode;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBStopCapNum;
        private System.Windows.Forms.Label labelStopUnit;
        private System.Windows.Forms.TextBox textBStopValueNum;
        private System.Windows.Forms.ComboBox comboBStopFormula;
        private System.Windows.Forms.ComboBox comboBStopField;
        private System.Windows.Forms.ComboBox comboBStopSecScale;
        private System.Windows.Forms.TextBox textBStopSecNum;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBStopSamNum;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox textBStopMarkerNum;
        private System.Windows.Forms.CheckBox checkBStopCapSam;
        private System.Windows.Forms.RadioButton radioBStopAfterMW;
        private System.Windows.Forms.RadioButton radioBStopAfterSec;
        private System.Windows.Forms.RadioButton radioBStopAfterSam;
        private System.Windows.Forms.RadioButton radioBStopAfterMar;
        private System.Windows.Forms.RadioButton radioBStopManual;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBStartAfterNum;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textBStartBeforeNum;
        private System.Windows.Forms.Label labelStartUnit;
        private System.Windows.Forms.TextBox textBStartValueNum;
        private System.Windows.Forms.ComboBox comboBStartFormula;
        private System.Windows.Forms.ComboBox comboBStartField;
        private System.Windows.Forms.CheckBox checkBStartCaptureDelay;
        private System.Windows.Forms.CheckBox checkBStartCaptureBefore;
        private System.Windows.Forms.RadioButton radioBStartNever;
        private System.Windows.Forms.RadioButton radioBStartAfterMW;
        private System.Windows.Forms.RadioButton radioBStartAfterMarker;
        private System.Windows.Forms.RadioButton radioBStartManual;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.TextBox textBStartMarkerNum;
        private System.Windows.Forms.Label labelMarker;
        private System.ComponentModel.IContainer components = null;
        private string vout;

        /// <summary>
        /// Shared settings object, fetched once per form. TriggerSettings_Load reads its
        /// triggerSettingCode, and the OK and Code buttons overwrite triggerSettingStruct and
        /// triggerSettingCode. OK also passes its trggStart and trggStop by ref to
        /// Controller.CalTriggerClass.
        /// </summary>
        private GlobalSetting g_setting = GlobalSetting.GetSettings();

        private System.Windows.Forms.CheckBox checkBoxExportCsv;
        /// <summary>
        /// Outcome reported to the caller through DlgResult. It stays at the enum default, None,
        /// unless the OK or Cancel handler runs, for example when the window is closed from its
        /// title bar.
        /// </summary>
        private System.Windows.Forms.DialogResult dlgResult;
        private Label textGranularity;
        private ComboBox comboGranularity;
        private ComboBox comboBStartSecScale;
        private TextBox textBStartSecNum;
        private RadioButton radioBStartAfterSec;
        private TriggerSetting triggerSetting = new TriggerSetting();

        public TriggerSettings()
        {
            // Only builds the controls. Defaults and the stored code are applied later by the Load
            // handler, through setting, which calls InitForm.
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose, while the base form is
            // disposed in both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout of the form. The order of the items in the field, formula, scale and granularity
        /// combos is relied on by GetSettings, setting and the unit-label handlers, which map by
        /// index or by item text. The start controls sit in panel3 and the stop controls in panel2,
        /// and this split by parent is what makes the two radio groups independent.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCode = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.textGranularity = new System.Windows.Forms.Label();
            this.comboGranularity = new System.Windows.Forms.ComboBox();
            this.checkBoxExportCsv = new System.Windows.Forms.CheckBox();
            this.label9 = new System.Windows.Forms.Label();
            this.textBStopCapNum = new System.Windows.Forms.TextBox();
            this.labelStopUnit = new System.Windows.Forms.Label();
            this.textBStopValueNum = new System.Windows.Forms.TextBox();
            this.comboBStopFormula = new System.Windows.Forms.ComboBox();
            this.comboBStopField = new System.Windows.Forms.ComboBox();
            this.comboBStopSecScale = new System.Windows.Forms.ComboBox();
            this.textBStopSecNum = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBStopSamNum = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBStopMarkerNum = new System.Windows.Forms.TextBox();
            this.checkBStopCapSam = new System.Windows.Forms.CheckBox();
            this.radioBStopAfterMW = new System.Windows.Forms.RadioButton();
            this.radioBStopAfterSec = new System.Windows.Forms.RadioButton();
            this.radioBStopAfterSam = new System.Windows.Forms.RadioButton();
            this.radioBStopAfterMar = new System.Windows.Forms.RadioButton();
            this.radioBStopManual = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.panel3 = new System.Windows.Forms.Panel();
            this.comboBStartSecScale = new System.Windows.Forms.ComboBox();
            this.textBStartSecNum = new System.Windows.Forms.TextBox();
            this.labelMarker = new System.Windows.Forms.Label();
            this.radioBStartAfterSec = new System.Windows.Forms.RadioButton();
            this.textBStartMarkerNum = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBStartAfterNum = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBStartBeforeNum = new System.Windows.Forms.TextBox();
            this.labelStartUnit = new System.Windows.Forms.Label();
            this.textBStartValueNum = new System.Windows.Forms.TextBox();
            this.comboBStartFormula = new System.Windows.Forms.ComboBox();
            this.comboBStartField = new System.Windows.Forms.ComboBox();
            this.checkBStartCaptureDelay = new System.Windows.Forms.CheckBox();
            this.checkBStartCaptureBefore = new System.Windows.Forms.CheckBox();
            this.radioBStartNever = new System.Windows.Forms.RadioButton();
            this.radioBStartAfterMW = new System.Windows.Forms.RadioButton();
            this.radioBStartAfterMarker = new System.Windows.Forms.RadioButton();
            this.radioBStartManual = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonOk);
            this.panel1.Controls.Add(this.buttonCode);
            this.panel1.Controls.Add(this.buttonCancel);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Controls.Add(this.panel4);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(576, 267);
            this.panel1.TabIndex = 0;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(193, 244);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(80, 23);
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "OK";
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCode
            // 
            this.buttonCode.Location = new System.Drawing.Point(502, 244);
            this.buttonCode.Name = "buttonCode";
            this.buttonCode.Size = new System.Drawing.Size(75, 22);
            this.buttonCode.TabIndex = 3;
            this.buttonCode.Text = "&Code";
            this.buttonCode.Click += new System.EventHandler(this.buttonTrigger_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(327, 244);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.textGranularity);
            this.panel2.Controls.Add(this.comboGranularity);
            this.panel2.Controls.Add(this.checkBoxExportCsv);
            this.panel2.Controls.Add(this.label9);
            this.panel2.Controls.Add(this.textBStopCapNum);
            this.panel2.Controls.Add(this.labelStopUnit);
            this.panel2.Controls.Add(this.textBStopValueNum);
            this.panel2.Controls.Add(this.comboBStopFormula);
            this.panel2.Controls.Add(this.comboBStopField);
            this.panel2.Controls.Add(this.comboBStopSecScale);
            this.panel2.Controls.Add(this.textBStopSecNum);
            this.panel2.Controls.Add(this.label7);
            this.panel2.Controls.Add(this.textBStopSamNum);
            this.panel2.Controls.Add(this.label6);
            this.panel2.Controls.Add(this.textBStopMarkerNum);
            this.panel2.Controls.Add(this.checkBStopCapSam);
            this.panel2.Controls.Add(this.radioBStopAfterMW);
            this.panel2.Controls.Add(this.radioBStopAfterSec);
            this.panel2.Controls.Add(this.radioBStopAfterSam);
            this.panel2.Controls.Add(this.radioBStopAfterMar);
            this.panel2.Controls.Add(this.radioBStopManual);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.splitter1);
            this.panel2.Controls.Add(this.panel3);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 16);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(576, 222);
            this.panel2.TabIndex = 0;
            // 
            // textGranularity
            // 
            this.textGranularity.AutoSize = true;
            this.textGranularity.Enabled = false;
            this.textGranularity.Location = new System.Drawing.Point(343, 200);
            this.textGranularity.Name = "textGranularity";
            this.textGranularity.Size = new System.Drawing.Size(90, 13);
            this.textGranularity.TabIndex = 21;
            this.textGranularity.Text = "Export Granularity";
            // 
            // comboGranularity
            // 
            this.comboGranularity.FormattingEnabled = true;
            this.comboGranularity.Items.AddRange(new object[] {
            "All Samples",
            "Every 10th Sample",
            "Every 100th Sample",
            "Every 1000th Sample",
            "Every 10000th Sample"});
            this.comboGranularity.Location = new System.Drawing.Point(439, 195);
            this.comboGranularity.Name = "comboGranularity";
            this.comboGranularity.Size = new System.Drawing.Size(125, 21);
            this.comboGranularity.TabIndex = 20;
            // 
            // checkBoxExportCsv
            // 
            this.checkBoxExportCsv.AutoSize = true;
            this.checkBoxExportCsv.Location = new System.Drawing.Point(327, 172);
            this.checkBoxExportCsv.Name = "checkBoxExportCsv";
            this.checkBoxExportCsv.Size = new System.Drawing.Size(111, 17);
            this.checkBoxExportCsv.TabIndex = 19;
            this.checkBoxExportCsv.Text = "Export to CSV File";
            this.checkBoxExportCsv.UseVisualStyleBackColor = true;
            this.checkBoxExportCsv.CheckedChanged += new System.EventHandler(this.checkBoxExportCsv_CheckedChanged);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(465, 146);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(103, 20);
            this.label9.TabIndex = 17;
            this.label9.Text = "samples after trigger";
            // 
            // textBStopCapNum
            // 
            this.textBStopCapNum.Location = new System.Drawing.Point(388, 143);
            this.textBStopCapNum.Name = "textBStopCapNum";
            this.textBStopCapNum.Size = new System.Drawing.Size(71, 20);
            this.textBStopCapNum.TabIndex = 16;
            // 
            // labelStopUnit
            // 
            this.labelStopUnit.Location = new System.Drawing.Point(552, 106);
            this.labelStopUnit.Name = "labelStopUnit";
            this.labelStopUnit.Size = new System.Drawing.Size(30, 19);
            this.labelStopUnit.TabIndex = 18;
            this.labelStopUnit.Text = "mW";
            // 
            // textBStopValueNum
            // 
            this.textBStopValueNum.Location = new System.Drawing.Point(510, 103);
            this.textBStopValueNum.Name = "textBStopValueNum";
            this.textBStopValueNum.Size = new System.Drawing.Size(33, 20);
            this.textBStopValueNum.TabIndex = 14;
            // 
            // comboBStopFormula
            // 
            this.comboBStopFormula.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStopFormula.Items.AddRange(new object[] {
            ">=",
            "<=",
            "Rises >",
            "Falls <"});
            this.comboBStopFormula.Location = new System.Drawing.Point(448, 103);
            this.comboBStopFormula.Name = "comboBStopFormula";
            this.comboBStopFormula.Size = new System.Drawing.Size(60, 21);
            this.comboBStopFormula.TabIndex = 13;
            // 
            // comboBStopField
            // 
            this.comboBStopField.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStopField.Items.AddRange(new object[] {
            "Min Pwr",
            "Avg Pwr",
            "Max Pwr",
            "Min Curr",
            "Avg Curr",
            "Max Curr",
            "Min Vout",
            "Avg Vout",
            "Max Vout"});
            this.comboBStopField.Location = new System.Drawing.Point(373, 103);
            this.comboBStopField.Name = "comboBStopField";
            this.comboBStopField.Size = new System.Drawing.Size(74, 21);
            this.comboBStopField.TabIndex = 12;
            this.comboBStopField.SelectedIndexChanged += new System.EventHandler(this.comboBStopField_SelectedIndexChanged);
            // 
            // comboBStopSecScale
            // 
            this.comboBStopSecScale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStopSecScale.Items.AddRange(new object[] {
            "s",
            "ms"});
            this.comboBStopSecScale.Location = new System.Drawing.Point(414, 78);
            this.comboBStopSecScale.Name = "comboBStopSecScale";
            this.comboBStopSecScale.Size = new System.Drawing.Size(80, 21);
            this.comboBStopSecScale.TabIndex = 10;
            // 
            // textBStopSecNum
            // 
            this.textBStopSecNum.Location = new System.Drawing.Point(373, 78);
            this.textBStopSecNum.Name = "textBStopSecNum";
            this.textBStopSecNum.Size = new System.Drawing.Size(40, 20);
            this.textBStopSecNum.TabIndex = 9;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(440, 59);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(64, 16);
            this.label7.TabIndex = 7;
            this.label7.Text = "Samples";
            // 
            // textBStopSamNum
            // 
            this.textBStopSamNum.Location = new System.Drawing.Point(373, 54);
            this.textBStopSamNum.Name = "textBStopSamNum";
            this.textBStopSamNum.Size = new System.Drawing.Size(64, 20);
            this.textBStopSamNum.TabIndex = 6;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(420, 32);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(63, 16);
            this.label6.TabIndex = 4;
            this.label6.Text = "Markers";
            // 
            // textBStopMarkerNum
            // 
            this.textBStopMarkerNum.Location = new System.Drawing.Point(373, 31);
            this.textBStopMarkerNum.Name = "textBStopMarkerNum";
            this.textBStopMarkerNum.Size = new System.Drawing.Size(40, 20);
            this.textBStopMarkerNum.TabIndex = 3;
            // 
            // checkBStopCapSam
            // 
            this.checkBStopCapSam.Location = new System.Drawing.Point(327, 142);
            this.checkBStopCapSam.Name = "checkBStopCapSam";
            this.checkBStopCapSam.Size = new System.Drawing.Size(256, 24);
            this.checkBStopCapSam.TabIndex = 15;
            this.checkBStopCapSam.Text = "Capture";
            this.checkBStopCapSam.CheckedChanged += new System.EventHandler(this.checkBStopCapSam_CheckedChanged);
            // 
            // radioBStopAfterMW
            // 
            this.radioBStopAfterMW.Location = new System.Drawing.Point(327, 102);
            this.radioBStopAfterMW.Name = "radioBStopAfterMW";
            this.radioBStopAfterMW.Size = new System.Drawing.Size(192, 24);
            this.radioBStopAfterMW.TabIndex = 11;
            this.radioBStopAfterMW.Text = "After";
            this.radioBStopAfterMW.CheckedChanged += new System.EventHandler(this.radioBStopAfterMW_CheckedChanged);
            // 
            // radioBStopAfterSec
            // 
            this.radioBStopAfterSec.Location = new System.Drawing.Point(327, 78);
            this.radioBStopAfterSec.Name = "radioBStopAfterSec";
            this.radioBStopAfterSec.Size = new System.Drawing.Size(232, 24);
            this.radioBStopAfterSec.TabIndex = 8;
            this.radioBStopAfterSec.Text = "After";
            this.radioBStopAfterSec.CheckedChanged += new System.EventHandler(this.radioBStopAfterSec_CheckedChanged);
            // 
            // radioBStopAfterSam
            // 
            this.radioBStopAfterSam.Location = new System.Drawing.Point(327, 54);
            this.radioBStopAfterSam.Name = "radioBStopAfterSam";
            this.radioBStopAfterSam.Size = new System.Drawing.Size(200, 24);
            this.radioBStopAfterSam.TabIndex = 5;
            this.radioBStopAfterSam.Text = "After";
            this.radioBStopAfterSam.CheckedChanged += new System.EventHandler(this.radioBStopAfterSam_CheckedChanged);
            // 
            // radioBStopAfterMar
            // 
            this.radioBStopAfterMar.Location = new System.Drawing.Point(327, 30);
            this.radioBStopAfterMar.Name = "radioBStopAfterMar";
            this.radioBStopAfterMar.Size = new System.Drawing.Size(192, 24);
            this.radioBStopAfterMar.TabIndex = 2;
            this.radioBStopAfterMar.Text = "After";
            this.radioBStopAfterMar.CheckedChanged += new System.EventHandler(this.radioBStopAfterMar_CheckedChanged);
            // 
            // radioBStopManual
            // 
            this.radioBStopManual.Location = new System.Drawing.Point(327, 8);
            this.radioBStopManual.Name = "radioBStopManual";
            this.radioBStopManual.Size = new System.Drawing.Size(104, 24);
            this.radioBStopManual.TabIndex = 0;
            this.radioBStopManual.Text = "Manual";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(300, -2);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "Stop";
            // 
            // splitter1
            // 
            this.splitter1.BackColor = System.Drawing.SystemColors.ControlText;
            this.splitter1.Location = new System.Drawing.Point(300, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(1, 222);
            this.splitter1.TabIndex = 1;
            this.splitter1.TabStop = false;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.comboBStartSecScale);
            this.panel3.Controls.Add(this.textBStartSecNum);
            this.panel3.Controls.Add(this.labelMarker);
            this.panel3.Controls.Add(this.radioBStartAfterSec);
            this.panel3.Controls.Add(this.textBStartMarkerNum);
            this.panel3.Controls.Add(this.label5);
            this.panel3.Controls.Add(this.textBStartAfterNum);
            this.panel3.Controls.Add(this.label4);
            this.panel3.Controls.Add(this.textBStartBeforeNum);
            this.panel3.Controls.Add(this.labelStartUnit);
            this.panel3.Controls.Add(this.textBStartValueNum);
            this.panel3.Controls.Add(this.comboBStartFormula);
            this.panel3.Controls.Add(this.comboBStartField);
            this.panel3.Controls.Add(this.checkBStartCaptureDelay);
            this.panel3.Controls.Add(this.checkBStartCaptureBefore);
            this.panel3.Controls.Add(this.radioBStartNever);
            this.panel3.Controls.Add(this.radioBStartAfterMW);
            this.panel3.Controls.Add(this.radioBStartAfterMarker);
            this.panel3.Controls.Add(this.radioBStartManual);
            this.panel3.Controls.Add(this.label1);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(300, 222);
            this.panel3.TabIndex = 0;
            // 
            // comboBStartSecScale
            // 
            this.comboBStartSecScale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStartSecScale.Items.AddRange(new object[] {
            "s",
            "ms"});
            this.comboBStartSecScale.Location = new System.Drawing.Point(120, 54);
            this.comboBStartSecScale.Name = "comboBStartSecScale";
            this.comboBStartSecScale.Size = new System.Drawing.Size(80, 21);
            this.comboBStartSecScale.TabIndex = 24;
            this.comboBStartSecScale.SelectedIndexChanged += new System.EventHandler(this.comboBStartSecScale_SelectedIndexChanged);
            // 
            // textBStartSecNum
            // 
            this.textBStartSecNum.Location = new System.Drawing.Point(79, 54);
            this.textBStartSecNum.Name = "textBStartSecNum";
            this.textBStartSecNum.Size = new System.Drawing.Size(40, 20);
            this.textBStartSecNum.TabIndex = 23;
            // 
            // labelMarker
            // 
            this.labelMarker.AutoSize = true;
            this.labelMarker.Location = new System.Drawing.Point(131, 32);
            this.labelMarker.Name = "labelMarker";
            this.labelMarker.Size = new System.Drawing.Size(45, 13);
            this.labelMarker.TabIndex = 16;
            this.labelMarker.Text = "Markers";
            // 
            // radioBStartAfterSec
            // 
            this.radioBStartAfterSec.Location = new System.Drawing.Point(33, 54);
            this.radioBStartAfterSec.Name = "radioBStartAfterSec";
            this.radioBStartAfterSec.Size = new System.Drawing.Size(232, 24);
            this.radioBStartAfterSec.TabIndex = 22;
            this.radioBStartAfterSec.Text = "After";
            this.radioBStartAfterSec.CheckedChanged += new System.EventHandler(this.radioBStartAfterSec_CheckedChanged);
            // 
            // textBStartMarkerNum
            // 
            this.textBStartMarkerNum.Location = new System.Drawing.Point(80, 30);
            this.textBStartMarkerNum.Name = "textBStartMarkerNum";
            this.textBStartMarkerNum.Size = new System.Drawing.Size(45, 20);
            this.textBStartMarkerNum.TabIndex = 2;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(180, 170);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(112, 20);
            this.label5.TabIndex = 13;
            this.label5.Text = "samples after trigger";
            // 
            // textBStartAfterNum
            // 
            this.textBStartAfterNum.Location = new System.Drawing.Point(123, 167);
            this.textBStartAfterNum.Name = "textBStartAfterNum";
            this.textBStartAfterNum.Size = new System.Drawing.Size(56, 20);
            this.textBStartAfterNum.TabIndex = 12;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(140, 144);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(127, 23);
            this.label4.TabIndex = 10;
            this.label4.Text = "samples before trigger";
            // 
            // textBStartBeforeNum
            // 
            this.textBStartBeforeNum.Location = new System.Drawing.Point(93, 142);
            this.textBStartBeforeNum.Name = "textBStartBeforeNum";
            this.textBStartBeforeNum.Size = new System.Drawing.Size(42, 20);
            this.textBStartBeforeNum.TabIndex = 9;
            // 
            // labelStartUnit
            // 
            this.labelStartUnit.Location = new System.Drawing.Point(273, 81);
            this.labelStartUnit.Name = "labelStartUnit";
            this.labelStartUnit.Size = new System.Drawing.Size(27, 18);
            this.labelStartUnit.TabIndex = 10;
            this.labelStartUnit.Text = "mW";
            // 
            // textBStartValueNum
            // 
            this.textBStartValueNum.Location = new System.Drawing.Point(233, 79);
            this.textBStartValueNum.Name = "textBStartValueNum";
            this.textBStartValueNum.Size = new System.Drawing.Size(40, 20);
            this.textBStartValueNum.TabIndex = 6;
            // 
            // comboBStartFormula
            // 
            this.comboBStartFormula.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStartFormula.Items.AddRange(new object[] {
            ">=",
            "<=",
            "Rises >",
            "Falls <"});
            this.comboBStartFormula.Location = new System.Drawing.Point(160, 79);
            this.comboBStartFormula.Name = "comboBStartFormula";
            this.comboBStartFormula.Size = new System.Drawing.Size(72, 21);
            this.comboBStartFormula.TabIndex = 5;
            // 
            // comboBStartField
            // 
            this.comboBStartField.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBStartField.Items.AddRange(new object[] {
            "Min Pwr",
            "Avg Pwr",
            "Max Pwr",
            "Min Curr",
            "Avg Curr",
            "Max Curr",
            "Min Vout",
            "Avg Vout",
            "Max Vout"});
            this.comboBStartField.Location = new System.Drawing.Point(80, 79);
            this.comboBStartField.Name = "comboBStartField";
            this.comboBStartField.Size = new System.Drawing.Size(80, 21);
            this.comboBStartField.TabIndex = 4;
            this.comboBStartField.SelectedIndexChanged += new System.EventHandler(this.comboBStartField_SelectedIndexChanged);
            // 
            // checkBStartCaptureDelay
            // 
            this.checkBStartCaptureDelay.Location = new System.Drawing.Point(33, 165);
            this.checkBStartCaptureDelay.Name = "checkBStartCaptureDelay";
            this.checkBStartCaptureDelay.Size = new System.Drawing.Size(256, 24);
            this.checkBStartCaptureDelay.TabIndex = 11;
            this.checkBStartCaptureDelay.Text = "Delay capture ";
            this.checkBStartCaptureDelay.CheckedChanged += new System.EventHandler(this.checkBStartCaptureDelay_CheckedChanged);
            // 
            // checkBStartCaptureBefore
            // 
            this.checkBStartCaptureBefore.Location = new System.Drawing.Point(33, 140);
            this.checkBStartCaptureBefore.Name = "checkBStartCaptureBefore";
            this.checkBStartCaptureBefore.Size = new System.Drawing.Size(256, 24);
            this.checkBStartCaptureBefore.TabIndex = 8;
            this.checkBStartCaptureBefore.Text = "Capture";
            this.checkBStartCaptureBefore.CheckedChanged += new System.EventHandler(this.checkBStartCaptureBefore_CheckedChanged);
            // 
            // radioBStartNever
            // 
            this.radioBStartNever.Location = new System.Drawing.Point(33, 104);
            this.radioBStartNever.Name = "radioBStartNever";
            this.radioBStartNever.Size = new System.Drawing.Size(160, 24);
            this.radioBStartNever.TabIndex = 7;
            this.radioBStartNever.Text = "Immediate";
            // 
            // radioBStartAfterMW
            // 
            this.radioBStartAfterMW.Location = new System.Drawing.Point(33, 79);
            this.radioBStartAfterMW.Name = "radioBStartAfterMW";
            this.radioBStartAfterMW.Size = new System.Drawing.Size(104, 24);
            this.radioBStartAfterMW.TabIndex = 3;
            this.radioBStartAfterMW.Text = "After";
            this.radioBStartAfterMW.CheckedChanged += new System.EventHandler(this.radioBStartAfterMW_CheckedChanged);
            // 
            // radioBStartAfterMarker
            // 
            this.radioBStartAfterMarker.Location = new System.Drawing.Point(33, 30);
            this.radioBStartAfterMarker.Name = "radioBStartAfterMarker";
            this.radioBStartAfterMarker.Size = new System.Drawing.Size(104, 24);
            this.radioBStartAfterMarker.TabIndex = 1;
            this.radioBStartAfterMarker.Text = "After";
            this.radioBStartAfterMarker.CheckedChanged += new System.EventHandler(this.radioBStartAfterMarker_CheckedChanged);
            // 
            // radioBStartManual
            // 
            this.radioBStartManual.Location = new System.Drawing.Point(33, 8);
            this.radioBStartManual.Name = "radioBStartManual";
            this.radioBStartManual.Size = new System.Drawing.Size(104, 24);
            this.radioBStartManual.TabIndex = 0;
            this.radioBStartManual.Text = "Manual";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(2, -2);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Start";
            // 
            // panel4
            // 
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(576, 16);
            this.panel4.TabIndex = 5;
            // 
            // TriggerSettings
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(576, 267);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(592, 305);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(592, 305);
            this.Name = "TriggerSettings";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Trigger Settings";
            this.Load += new System.EventHandler(this.TriggerSettings_Load);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.ResumeLayout(false);

        }

        public string Vout
        {
            get
            {
                return vout;
            }
            set
            {
                vout = value;
            }
        }
        public System.Windows.Forms.DialogResult DlgResult
        {
            get
            {
                return dlgResult;
            }
            set
            {
                dlgResult = value;
            }
        }

        public TriggerSetting TriggerSetting
        {
            get
            {
                return triggerSetting;
            }
            set
            {
                triggerSetting = value;
            }
        }

        /// <summary>
        /// Resets the dialog to defaults before a code is applied. The Enabled states are first
        /// recomputed from the current radio and check states, because the assignments further down
        /// raise CheckedChanged or SelectedIndexChanged only when a value actually changes. Radio
        /// selections are not touched here, so they keep the previous choice until setting checks
        /// one from the parsed code.
        /// </summary>
        private void InitForm()
        {
            textBStartMarkerNum.Enabled = (radioBStartAfterMarker.Checked) ? true : false;
            comboBStartField.Enabled = (radioBStartAfterMW.Checked) ? true : false;
            comboBStartFormula.Enabled = (radioBStartAfterMW.Checked) ? true : false;
            textBStartValueNum.Enabled = (radioBStartAfterMW.Checked) ? true : false;
            textBStartBeforeNum.Enabled = (checkBStartCaptureBefore.Checked) ? true : false;
            textBStartAfterNum.Enabled = (checkBStartCaptureDelay.Checked) ? true : false;
            textBStopMarkerNum.Enabled = (radioBStopAfterMar.Checked) ? true : false;
            textBStopSamNum.Enabled = (radioBStopAfterSam.Checked) ? true : false;
            textBStopSecNum.Enabled = (radioBStopAfterSec.Checked) ? true : false;
            textBStartSecNum.Enabled = (radioBStartAfterSec.Checked) ? true : false;
            comboBStopSecScale.Enabled = (radioBStopAfterSec.Checked) ? true : false;
            comboBStartSecScale.Enabled = (radioBStartAfterSec.Checked);
            comboBStopField.Enabled = (radioBStopAfterMW.Checked) ? true : false;
            comboBStopFormula.Enabled = (radioBStopAfterMW.Checked) ? true : false;
            textBStopValueNum.Enabled = (radioBStopAfterMW.Checked) ? true : false;
            textBStopCapNum.Enabled = (checkBStopCapSam.Checked) ? true : false;

            // Every box gets a default, including disabled ones, so turning an option on later
            // shows a usable number. setting overwrites only the boxes tied to options present in
            // the parsed code.
            textBStartMarkerNum.Text = "2";
            textBStartValueNum.Text = "300";
            textBStartBeforeNum.Text = "500";
            textBStartAfterNum.Text = "500";
            textBStopMarkerNum.Text = "2";
            textBStopSamNum.Text = "20000";
            textBStopSecNum.Text = "20";
            textBStartSecNum.Text = "10";
            textBStopValueNum.Text = "300";
            textBStopCapNum.Text = "500";

            // Unchecking a box that was checked raises its handler, which disables the matching
            // count box. A box that was already unchecked raises nothing, which the Enabled lines
            // above cover.
            checkBStartCaptureBefore.Checked = false;
            checkBStartCaptureDelay.Checked = false;
            checkBStopCapSam.Checked = false;
            checkBoxExportCsv.Checked = false;

            // Index 1 selects "Avg Pwr". When this changes the index,
            // comboBStartField_SelectedIndexChanged sets the unit label to mW. Index 0 is ">=" in
            // each formula combo and "s" in each scale combo.
            comboBStartField.SelectedIndex = 1;
            comboBStartFormula.SelectedIndex = 0;
            comboBStopSecScale.SelectedIndex = 0;
            comboBStartSecScale.SelectedIndex = 0;
            comboBStopField.SelectedIndex = 1;
            comboBStopFormula.SelectedIndex = 0;

            // Granularity returns to "All Samples". Its combo and label are enabled here in step
            // with the export box because that box's handler does not run when it was already
            // unchecked.
            comboGranularity.SelectedIndex = 0;
            comboGranularity.Enabled = checkBoxExportCsv.Checked;
            textGranularity.Enabled = checkBoxExportCsv.Checked;
        }

        /// <summary>
        /// Builds a fresh TriggerSetting from the controls without touching shared state. Radio
        /// buttons in one panel are mutually exclusive, so at most one start branch and one stop
        /// branch run; if none is checked, the type keeps its default. The Parse calls throw on bad
        /// text, so callers run DoValid first, whose checks cover exactly the boxes read here.
        /// </summary>
        private TriggerSetting GetSettings()
        {
            TriggerSetting t = new TriggerSetting();

            if (radioBStartManual.Checked)
            {
                t.start.startType = StartType.A;
            }
            if (radioBStartAfterMarker.Checked)
            {
                t.start.startType = StartType.B;
                t.start.markerNum = Int32.Parse(textBStartMarkerNum.Text);
            }
            if (radioBStartAfterSec.Checked)
            {
                t.start.startType = StartType.C;
                t.start.timeNum = Int64.Parse(textBStartSecNum.Text);

                // Index 0 is the "s" item and 1 the "ms" item. setting reverses this mapping by
                // item text.
                switch (comboBStartSecScale.SelectedIndex)
                {
                    case 0:
                        t.start.timeScale = TimeScale.A;
                        break;

                    case 1:
                        t.start.timeScale = TimeScale.B;
                        break;
                }
            }
            if (radioBStartAfterMW.Checked)
            {
                t.start.startType = StartType.D;

                switch (comboBStartField.SelectedIndex)
                {
                    case 0:
                        t.start.field = CaptureField.A;
                        break;
                    case 1:
                        t.start.field = CaptureField.B;
                        break;
                    case 2:
                        t.start.field = CaptureField.C;
                        break;
                    case 3:
                        t.start.field = CaptureField.D;
                        break;
                    case 4:
                        t.start.field = CaptureField.E;
                        break;
                    case 5:
                        t.start.field = CaptureField.F;
                        break;
                    case 6:
                        t.start.field = CaptureField.G;
                        break;
                    case 7:
                        t.start.field = CaptureField.H;
                        break;
                    case 8:
                        t.start.field = CaptureField.I;
                        break;
                    default:
                        break;
                }

                // Index order ">=", "<=", "Rises >", "Falls <" maps to Condition.A to D. The stop
                // side uses the same pairing, and setting reverses it.
                switch (comboBStartFormula.SelectedIndex)
                {
                    case 0:
                        t.start.condition = Condition.A;
                        break;
                    case 1:
                        t.start.condition = Condition.B;
                        break;
                    case 2:
                        t.start.condition = Condition.C;
                        break;
                    case 3:
                        t.start.condition = Condition.D;
                        break;
                    default:
                        break;
                }

                // InvariantCulture makes the dot the decimal separator on every locale, so "2.5"
                // parses to 2.5. setting writes the value back with the same culture, so the text
                // round-trips.
                t.start.value = float.Parse(textBStartValueNum.Text, CultureInfo.InvariantCulture);
            }
            if (radioBStartNever.Checked)
            {
                t.start.startType = StartType.E;
            }

            // The two if blocks are complementary: a checked box yields CaptureBefore.B with a
            // sample count, and an unchecked one yields CaptureBefore.N with beforeNum left at its
            // default.
            if (checkBStartCaptureBefore.Checked)
            {
                t.start.capBefore = CaptureBefore.B;
                t.start.beforeNum = Int32.Parse(textBStartBeforeNum.Text);
            }
            if (checkBStartCaptureBefore.Checked == false)
            {
                t.start.capBefore = CaptureBefore.N;
            }
            // Same pattern for the delay option, giving CaptureAfter.A with afterNum or
            // CaptureAfter.N.
            if (checkBStartCaptureDelay.Checked)
            {
                t.start.capAfter = CaptureAfter.A;
                t.start.afterNum = Int32.Parse(textBStartAfterNum.Text);
            }
            if (checkBStartCaptureDelay.Checked == false)
            {
                t.start.capAfter = CaptureAfter.N;
            }


            // Stop radios live in panel2, a different parent from the start radios in panel3, so
            // one stop option is chosen independently of the start option.
            if (radioBStopManual.Checked)
            {
                t.stop.endType = EndType.A;
            }
            if (radioBStopAfterMar.Checked)
            {
                t.stop.endType = EndType.B;
                t.stop.markerNum = Int32.Parse(textBStopMarkerNum.Text);
            }
            if (radioBStopAfterSam.Checked)
            {
                t.stop.endType = EndType.C;
                // Parsed as Int64, while DoValid limits the value to 999,999,999.
                t.stop.samplesNum = Int64.Parse(textBStopSamNum.Text);
            }
            if (radioBStopAfterSec.Checked)
            {
                t.stop.endType = EndType.D;
                // The count is stored with its scale rather than converted: 20 with "s" stays
                // timeNum 20 with TimeScale.A.
                t.stop.timeNum = Int64.Parse(textBStopSecNum.Text);

                switch (comboBStopSecScale.SelectedIndex)
                {
                    case 0:
                        t.stop.timeScale = TimeScale.A;
                        break;
                    case 1:
                        t.stop.timeScale = TimeScale.B;
                        break;
                    default:
                        break;
                }
            }
            if (radioBStopAfterMW.Checked)
            {
                t.stop.endType = EndType.E;

                switch (comboBStopField.SelectedIndex)
                {
                    case 0:
                        t.stop.field = CaptureField.A;
                        break;
                    case 1:
                        t.stop.field = CaptureField.B;
                        break;
                    case 2:
                        t.stop.field = CaptureField.C;
                        break;
                    case 3:
                        t.stop.field = CaptureField.D;
                        break;
                    case 4:
                        t.stop.field = CaptureField.E;
                        break;
                    case 5:
                        t.stop.field = CaptureField.F;
                        break;
                    case 6:
                        t.stop.field = CaptureField.G;
                        break;
                    case 7:
                        t.stop.field = CaptureField.H;
                        break;
                    case 8:
                        t.stop.field = CaptureField.I;
                        break;
                    default:
                        break;
                }

                switch (comboBStopFormula.SelectedIndex)
                {
                    case 0:
                        t.stop.condition = Condition.A;
                        break;
                    case 1:
                        t.stop.condition = Condition.B;
                        break;
                    case 2:
                        t.stop.condition = Condition.C;
                        break;
                    case 3:
                        t.stop.condition = Condition.D;
                        break;
                    default:
                        break;
                }

                t.stop.value = float.Parse(textBStopValueNum.Text, CultureInfo.InvariantCulture);
            }
            // Count of samples taken after the stop trigger. IsCapture.A carries the count, and
            // IsCapture.N leaves afterNum at its default.
            if (checkBStopCapSam.Checked)
            {
                t.stop.isCaptureAfter = IsCapture.A;
                t.stop.afterNum = Int32.Parse(textBStopCapNum.Text);
            }
            if (checkBStopCapSam.Checked == false)
            {
                t.stop.isCaptureAfter = IsCapture.N;
            }

            // Granularity is 10 raised to the combo index: index 0 gives 1 ("All Samples"), 2
            // gives 100 ("Every 100th Sample"), 4 gives 10000. Without export it is fixed at 1.
            // setting maps these five values back to indexes.
            t.stop.exportCsv = checkBoxExportCsv.Checked;
            if (t.stop.exportCsv)
            {
                t.stop.exportGranularity = (int)Math.Pow(10.0, comboGranularity.SelectedIndex);
            }
            else
            {
                t.stop.exportGranularity = 1;
            }

            return t;
        }

        /// <summary>
        /// Applies a trigger code string to the controls. InitForm first restores defaults, then
        /// CodeToTriggerSetting parses the upper-cased text. The static FlagError is cleared
        /// beforehand, so afterwards it reflects only this parse. On error nothing more changes:
        /// the boxes keep their defaults, the radios keep their previous choice, and FlagError
        /// stays set for buttonTrigger_Click to read.
        /// </summary>
        private void setting(string s)
        {
            InitForm();

            string input = s.ToUpper();
            TriggerCodeAnalyzer.FlagError = false;
            TriggerSetting t = TriggerCodeAnalyzer.CodeToTriggerSetting(input);

            if (TriggerCodeAnalyzer.FlagError == false)
            {
                // Checking a radio raises CheckedChanged on it and on the sibling it unchecks. The
                // related boxes are therefore enabled, and the previous option's boxes disabled,
                // before their text is filled in.
                if (t.start.startType == StartType.A)
                {
                    radioBStartManual.Checked = true;
                }
                if (t.start.startType == StartType.B)
                {
                    radioBStartAfterMarker.Checked = true;
                    textBStartMarkerNum.Text = t.start.markerNum.ToString();
                }
                if (t.start.startType == StartType.C)
                {
                    radioBStartAfterSec.Checked = true;
                    textBStartSecNum.Text = t.start.timeNum.ToString();

                    // Assigning Text on a DropDownList combo selects the item with that text. A
                    // scale outside the two cases leaves "s" from InitForm.
                    switch (t.start.timeScale)
                    {
                        case TimeScale.A:
                            comboBStartSecScale.Text = "s";
                            break;
                        case TimeScale.B:
                            comboBStartSecScale.Text = "ms";
                            break;
                        default:
                            break;
                    }
                }
                if (t.start.startType == StartType.D)
                {
                    radioBStartAfterMW.Checked = true;

                    // Reverse of the index switch in GetSettings. Selecting the item also fires
                    // comboBStartField_SelectedIndexChanged, which updates the unit label.
                    switch (t.start.field)
                    {
                        case CaptureField.A:
                            comboBStartField.Text = "Min Pwr";
                            break;
                        case CaptureField.B:
                            comboBStartField.Text = "Avg Pwr";
                            break;
                        case CaptureField.C:
                            comboBStartField.Text = "Max Pwr";
                            break;
                        case CaptureField.D:
                            comboBStartField.Text = "Min Curr";
                            break;
                        case CaptureField.E:
                            comboBStartField.Text = "Avg Curr";
                            break;
                        case CaptureField.F:
                            comboBStartField.Text = "Max Curr";
                            break;
                        case CaptureField.G:
                            comboBStartField.Text = "Min Vout";
                            break;
                        case CaptureField.H:
                            comboBStartField.Text = "Avg Vout";
                            break;
                        case CaptureField.I:
                            comboBStartField.Text = "Max Vout";
                            break;
                        default:
                            break;
                    }

                    switch (t.start.condition)
                    {
                        case Condition.A:
                            comboBStartFormula.Text = ">=";
                            break;
                        case Condition.B:
                            comboBStartFormula.Text = "<=";
                            break;
                        case Condition.C:
                            comboBStartFormula.Text = "Rises >";
                            break;
                        case Condition.D:
                            comboBStartFormula.Text = "Falls <";
                            break;
                        default:
                            break;
                    }
                    textBStartValueNum.Text = t.start.value.ToString(CultureInfo.InvariantCulture);
                }
                if (t.start.startType == StartType.E)
                {
                    radioBStartNever.Checked = true;
                }

                // The handlers keep the two capture options exclusive. If the code sets both,
                // checking the delay box unchecks the before box, so only the delay option
                // remains, with its count.
                if (t.start.capBefore == CaptureBefore.B)
                {
                    checkBStartCaptureBefore.Checked = true;
                    textBStartBeforeNum.Text = t.start.beforeNum.ToString();
                }
                if (t.start.capAfter == CaptureAfter.A)
                {
                    checkBStartCaptureDelay.Checked = true;
                    textBStartAfterNum.Text = t.start.afterNum.ToString();
                }

                // Granularity values other than 1, 10, 100, 1000 and 10000 match no case and leave
                // index 0 from InitForm, so the next GetSettings writes 1.
                if (t.stop.exportCsv)
                {
                    checkBoxExportCsv.Checked = true;
                    switch (t.stop.exportGranularity)
                    {
                        case 1:
                            comboGranularity.SelectedIndex = 0;
                            break;
                        case 10:
                            comboGranularity.SelectedIndex = 1;
                            break;
                        case 100:
                            comboGranularity.SelectedIndex = 2;
                            break;
                        case 1000:
                            comboGranularity.SelectedIndex = 3;
                            break;
                        case 10000:
                            comboGranularity.SelectedIndex = 4;
                            break;
                        default:
                            break;
                    }
                }

                // Mirrors the stop branches of GetSettings: EndType.A goes with the Manual radio,
                // B with markers, C with samples, D with time and E with the threshold.
                if (t.stop.endType == EndType.A)
                {
                    radioBStopManual.Checked = true;
                }
                if (t.stop.endType == EndType.B)
                {
                    radioBStopAfterMar.Checked = true;
                    textBStopMarkerNum.Text = t.stop.markerNum.ToString();
                }
                if (t.stop.endType == EndType.C)
                {
                    radioBStopAfterSam.Checked = true;
                    textBStopSamNum.Text = t.stop.samplesNum.ToString();
                }
                if (t.stop.endType == EndType.D)
                {
                    radioBStopAfterSec.Checked = true;
                    textBStopSecNum.Text = t.stop.timeNum.ToString();

                    switch (t.stop.timeScale)
                    {
                        case TimeScale.A:
                            comboBStopSecScale.Text = "s"; break;
                        case TimeScale.B:
                            comboBStopSecScale.Text = "ms"; break;
                        default:
                            break;
                    }
                }
                if (t.stop.endType == EndType.E)
                {
                    radioBStopAfterMW.Checked = true;

                    switch (t.stop.field)
                    {
                        case CaptureField.A:
                            comboBStopField.Text = "Min Pwr"; break;
                        case CaptureField.B:
                            comboBStopField.Text = "Avg Pwr"; break;
                        case CaptureField.C:
                            comboBStopField.Text = "Max Pwr"; break;
                        case CaptureField.D:
                            comboBStopField.Text = "Min Curr"; break;
                        case CaptureField.E:
                            comboBStopField.Text = "Avg Curr"; break;
                        case CaptureField.F:
                            comboBStopField.Text = "Max Curr"; break;
                        case CaptureField.G:
                            comboBStopField.Text = "Min Vout"; break;
                        case CaptureField.H:
                            comboBStopField.Text = "Avg Vout"; break;
                        case CaptureField.I:
                            comboBStopField.Text = "Max Vout"; break;
                        default:
                            break;
                    }

                    switch (t.stop.condition)
                    {
                        case Condition.A:
                            comboBStopFormula.Text = ">="; break;
                        case Condition.B:
                            comboBStopFormula.Text = "<="; break;
                        case Condition.C:
                            comboBStopFormula.Text = "Rises >"; break;
                        case Condition.D:
                            comboBStopFormula.Text = "Falls <"; break;
                        default:
                            break;
                    }

                    textBStopValueNum.Text = t.stop.value.ToString(CultureInfo.InvariantCulture);
                }

                if (t.stop.isCaptureAfter == IsCapture.A)
                {
                    checkBStopCapSam.Checked = true;
                    textBStopCapNum.Text = t.stop.afterNum.ToString();
                }
            }
        }

        /// <summary>
        /// Opens the TriggerCode editor for the current form state. After validation the settings
        /// and their code are stored in g_setting, so this button commits them to the shared
        /// settings even if the dialog is later cancelled.
        /// </summary>
        private void buttonTrigger_Click(object sender, System.EventArgs e)
        {
            if (DoValid() == false)
            {
                return;
            }
            TriggerSetting t = GetSettings();
            g_setting.triggerSettingStruct = t;

            g_setting.triggerSettingCode = TriggerCodeAnalyzer.TriggerSettingToCode(t);
            // Reopens the editor while the entered code fails to parse. Each pass seeds the editor
            // with g_setting.triggerSettingCode, which the loop does not change. OK with text
            // applies the code through setting and repeats while FlagError is set; any other
            // result ends the loop.
            bool bContinue = true;
            while (bContinue == true)
            {
                TriggerCode tc = new TriggerCode();
                tc.Code = g_setting.triggerSettingCode;
                tc.ShowDialog();
                if (tc.DlgResult == DialogResult.OK)
                {
                    if (tc.Code.ToUpper() != null && tc.Code.ToUpper() != "")
                    {
                        String s = tc.Code.ToUpper();
                        setting(s);
                    }
                    // When the text was empty, setting is not called and FlagError keeps the
                    // result of the last parse.
                    bContinue = TriggerCodeAnalyzer.FlagError;
                }
                else
                {
                    bContinue = false;
                }
            }

        }

        /// <summary>
        /// Also reached with Enter, since this is the AcceptButton. Invalid input leaves the dialog
        /// open with focus on the bad box. Otherwise the new settings and their regenerated code go
        /// into g_setting. Controller.CalTriggerClass then receives the new TriggerSetting with the
        /// shared trggStart and trggStop by ref, DlgResult becomes OK and the form closes.
        /// </summary>
        private void buttonOk_Click(object sender, System.EventArgs e)
        {
            if (DoValid() == false)
            {
                return;
            }

            TriggerSetting t = GetSettings();
            g_setting.triggerSettingStruct = t;
            g_setting.triggerSettingCode = TriggerCodeAnalyzer.TriggerSettingToCode(t);

            Controller.CalTriggerClass(ref g_setting.trggStart, ref g_setting.trggStop, t);

            this.dlgResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Also reached with Esc through CancelButton. The shared settings keep their values, apart
        /// from anything already stored by the Code button.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            this.dlgResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Restores the last committed trigger. The dialog's starting state comes from parsing
        /// g_setting.triggerSettingCode, not from triggerSettingStruct.
        /// </summary>
        private void TriggerSettings_Load(object sender, System.EventArgs e)
        {
            string s = g_setting.triggerSettingCode.ToUpper();
            setting(s);
        }

        /// <summary>
        /// Checks, in a fixed order, only the boxes that are enabled, which are the ones
        /// GetSettings will parse. The first failure shows a warning, focuses the box, selects its
        /// text and returns false, and later boxes are not checked. Any parse exception, including
        /// overflow, counts as invalid, so "abc", "0", "-3" and "3000000000" all fail the Int32
        /// checks.
        /// </summary>
        private bool DoValid()
        {
            bool re = true;
            bool isValid = false;

            if (textBStartMarkerNum.Enabled == true)
            {
                if (textBStartMarkerNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (Int32.Parse(textBStartMarkerNum.Text.Trim()) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStartMarkerNum.Focus();
                    textBStartMarkerNum.SelectAll();
                    return isValid;
                }
            }

            // isValid is reset before each block because each block signals failure by leaving it
            // false.
            isValid = false;
            if (textBStartValueNum.Enabled == true)
            {
                if (textBStartValueNum.Text != "")
                {
                    try
                    {
                        // Only values above zero pass, so "0" or "0.0" is rejected, as it is for
                        // the stop threshold.
                        isValid = (float.Parse(textBStartValueNum.Text.Trim(), CultureInfo.InvariantCulture) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStartValueNum.Focus();
                    textBStartValueNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStartBeforeNum.Enabled == true)
            {
                if (textBStartBeforeNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (Int32.Parse(textBStartBeforeNum.Text.Trim()) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStartBeforeNum.Focus();
                    textBStartBeforeNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStartAfterNum.Enabled == true)
            {
                if (textBStartAfterNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (Int32.Parse(textBStartAfterNum.Text.Trim()) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStartAfterNum.Focus();
                    textBStartAfterNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStopMarkerNum.Enabled == true)
            {
                if (textBStopMarkerNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (Int32.Parse(textBStopMarkerNum.Text.Trim()) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStopMarkerNum.Focus();
                    textBStopMarkerNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStopSamNum.Enabled == true)
            {
                if (textBStopSamNum.Text.Trim() != "")
                {
                    try
                    {
                        long c = Int64.Parse(textBStopSamNum.Text.Trim());
                        // Must be from 1 to 999,999,999. For example, "1000000000" parses as Int64
                        // but fails the range.
                        isValid = (c > 0) && (c <= 999999999);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!\r\n" +
                                    "Range of samples count is from 1 to 999,999,999.", "Warning",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStopSamNum.Focus();
                    textBStopSamNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStopSecNum.Enabled == true)
            {
                if (textBStopSecNum.Text.Trim() != "")
                {
                    try
                    {
                        // The limit depends on the scale text. With "s" the maximum is 2,419,200
                        // and with "ms" it is 2,419,200,000, so 3,000,000 is rejected as seconds
                        // but accepted as milliseconds. A scale text that is neither keeps only
                        // the c > 0 test.
                        long c = Int64.Parse(textBStopSecNum.Text.Trim());
                        isValid = (c > 0);
                        if (comboBStopSecScale.Text == "s")
                        {
                            isValid = (c > 0) && (c <= SecInFourWeeks);
                        }
                        else if (comboBStopSecScale.Text == "ms")
                        {
                            isValid = (c > 0) && (c <= SecInFourWeeks * 1000);
                        }
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!\r\n" +
                                    "Support time ranging from 1 ms to 4 weeks.", "Warning",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStopSecNum.Focus();
                    textBStopSecNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStartSecNum.Enabled == true)
            {
                if (textBStartSecNum.Text.Trim() != "")
                {
                    try
                    {
                        // Same four-week limit as the stop time, judged against the start scale
                        // combo.
                        long c = Int64.Parse(textBStartSecNum.Text.Trim());
                        isValid = (c > 0);
                        if (comboBStartSecScale.Text == "s")
                        {
                            isValid = (c > 0) && (c <= SecInFourWeeks);
                        }
                        else if (comboBStartSecScale.Text == "ms")
                        {
                            isValid = (c > 0) && (c <= SecInFourWeeks * 1000);
                        }
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!\r\n" +
                                    "Support time ranging from 1 ms to 4 weeks.", "Warning",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStartSecNum.Focus();
                    textBStartSecNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStopValueNum.Enabled == true)
            {
                if (textBStopValueNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (float.Parse(textBStopValueNum.Text.Trim(), CultureInfo.InvariantCulture) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStopValueNum.Focus();
                    textBStopValueNum.SelectAll();
                    return isValid;
                }
            }

            isValid = false;
            if (textBStopCapNum.Enabled == true)
            {
                if (textBStopCapNum.Text.Trim() != "")
                {
                    try
                    {
                        isValid = (Int32.Parse(textBStopCapNum.Text.Trim()) > 0);
                    }
                    catch
                    {
                    }
                }
                if (isValid == false)
                {
                    MessageBox.Show("Input invalid!", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBStopCapNum.Focus();
                    textBStopCapNum.SelectAll();
                    return isValid;
                }
            }

            // Reached only when every enabled box has passed.
            return re;
        }

        /// <summary>
        /// The radio being unchecked also raises this event, which disables the box when another
        /// start option is chosen.
        /// </summary>
        private void radioBStartAfterMarker_CheckedChanged(object sender, System.EventArgs e)
        {
            textBStartMarkerNum.Enabled = (((RadioButton)sender).Checked) ? true : false;
        }

        private void radioBStartAfterMW_CheckedChanged(object sender, System.EventArgs e)
        {
            RadioButton r = (RadioButton)(sender);
            comboBStartField.Enabled = (r.Checked) ? true : false;
            comboBStartFormula.Enabled = (r.Checked) ? true : false;
            textBStartValueNum.Enabled = (r.Checked) ? true : false;
        }

        /// <summary>
        /// Capture-before and delay are exclusive. Checking this box unchecks the delay box, whose
        /// own handler then disables its count, and the count is also disabled directly here.
        /// Unchecking only disables this option's count.
        /// </summary>
        private void checkBStartCaptureBefore_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox r = (CheckBox)(sender);
            bool checkFlag = r.Checked;
            textBStartBeforeNum.Enabled = (checkFlag) ? true : false;
            if (checkFlag)
            {
                if (checkBStartCaptureDelay.Checked)
                {
                    checkBStartCaptureDelay.Checked = !checkFlag;
                }
                textBStartAfterNum.Enabled = !r.Checked;
            }
        }

        /// <summary>
        /// Mirror of the capture-before handler with the two roles swapped.
        /// </summary>
        private void checkBStartCaptureDelay_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox r = (CheckBox)(sender);
            bool checkFlag = r.Checked;
            textBStartAfterNum.Enabled = (checkFlag) ? true : false;
            if (checkFlag)
            {
                if (checkBStartCaptureBefore.Checked)
                {
                    checkBStartCaptureBefore.Checked = !checkFlag;
                }
                textBStartBeforeNum.Enabled = !r.Checked;
            }
        }

        /// <summary>
        /// Raised for both checking and unchecking, so the marker count follows this radio.
        /// </summary>
        private void radioBStopAfterMar_CheckedChanged(object sender, System.EventArgs e)
        {
            textBStopMarkerNum.Enabled = (((RadioButton)sender).Checked) ? true : false;
        }

        /// <summary>
        /// Raised for both checking and unchecking, so the sample count follows this radio.
        /// </summary>
        private void radioBStopAfterSam_CheckedChanged(object sender, System.EventArgs e)
        {
            textBStopSamNum.Enabled = (((RadioButton)sender).Checked) ? true : false;
        }

        /// <summary>
        /// The scale combo is enabled with the count, so both are active only for the time option.
        /// </summary>
        private void radioBStopAfterSec_CheckedChanged(object sender, System.EventArgs e)
        {
            RadioButton r = (RadioButton)(sender);
            textBStopSecNum.Enabled = (r.Checked) ? true : false;
            comboBStopSecScale.Enabled = (r.Checked) ? true : false;
        }

        /// <summary>
        /// Same pairing of count and scale for the start time option.
        /// </summary>
        private void radioBStartAfterSec_CheckedChanged(object sender, System.EventArgs e)
        {
            RadioButton r = (RadioButton)sender;
            textBStartSecNum.Enabled = r.Checked;
            comboBStartSecScale.Enabled = r.Checked;
        }

        /// <summary>
        /// Field, formula and value are enabled together only for the threshold option.
        /// </summary>
        private void radioBStopAfterMW_CheckedChanged(object sender, System.EventArgs e)
        {
            RadioButton r = (RadioButton)(sender);
            comboBStopField.Enabled = (r.Checked) ? true : false;
            comboBStopFormula.Enabled = (r.Checked) ? true : false;
            textBStopValueNum.Enabled = (r.Checked) ? true : false;
        }

        /// <summary>
        /// Enables the after-stop sample count only while the capture box is checked.
        /// </summary>
        private void checkBStopCapSam_CheckedChanged(object sender, System.EventArgs e)
        {
            textBStopCapNum.Enabled = (((CheckBox)sender).Checked) ? true : false;
        }

        /// <summary>
        /// Units follow the field groups in the item list: indexes 0–2 (the Pwr items) show mW, 3–5
        /// (Curr) show mA, and 6–8 (Vout) show V. Only the label changes; the typed value is stored
        /// without any conversion.
        /// </summary>
        private void comboBStartField_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            switch (comboBStartField.SelectedIndex)
            {
                case 0:
                    labelStartUnit.Text = "mW"; break;
                case 1:
                    labelStartUnit.Text = "mW"; break;
                case 2:
                    labelStartUnit.Text = "mW"; break;
                case 3:
                    labelStartUnit.Text = "mA"; break;
                case 4:
                    labelStartUnit.Text = "mA"; break;
                case 5:
                    labelStartUnit.Text = "mA"; break;
                case 6:
                    labelStartUnit.Text = "V"; break;
                case 7:
                    labelStartUnit.Text = "V"; break;
                case 8:
                    labelStartUnit.Text = "V"; break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same unit mapping, applied to the stop field combo and its label.
        /// </summary>
        private void comboBStopField_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            switch (comboBStopField.SelectedIndex)
            {
                case 0:
                    labelStopUnit.Text = "mW"; break;
                case 1:
                    labelStopUnit.Text = "mW"; break;
                case 2:
                    labelStopUnit.Text = "mW"; break;
                case 3:
                    labelStopUnit.Text = "mA"; break;
                case 4:
                    labelStopUnit.Text = "mA"; break;
                case 5:
                    labelStopUnit.Text = "mA"; break;
                case 6:
                    labelStopUnit.Text = "V"; break;
                case 7:
                    labelStopUnit.Text = "V"; break;
                case 8:
                    labelStopUnit.Text = "V"; break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Granularity applies only to CSV export, so its combo and label follow this box.
        /// GetSettings ignores the combo when the box is unchecked.
        /// </summary>
        private void checkBoxExportCsv_CheckedChanged(object sender, EventArgs e)
        {
            comboGranularity.Enabled = checkBoxExportCsv.Checked;
            textGranularity.Enabled = checkBoxExportCsv.Checked;
        }

        private void comboBStartSecScale_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
    }
}
