/*
 * Lets the user pick which part of a capture to save and at what rate, then writes those choices
 * into the caller's SaveFilter. The constructor reads the capture rate from the global settings,
 * labels the original-rate option with it and lists the lower rates it offers. UpdateControls
 * enables only the inputs that belong to the checked radio buttons. buttonOk_Click validates the
 * range and fills every filter field in one pass before closing with OK.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Fills a SaveFilter for saving part of a capture: the whole file or a range given in samples
    /// or time, and either the original sample rate or a lower one. The filter is only written on
    /// OK, so a cancelled dialog leaves the caller's default filter (a plain copy).
    /// </summary>
    public class DataOptions : Form
    {
        // Item order of comboUnit; each entry is the SaveFilter.rangeUnit value for that item.
        private static readonly int[] rangeUnits =
            { FormPowerTool.TimeUnit.Sample, FormPowerTool.TimeUnit.us, FormPowerTool.TimeUnit.ms, FormPowerTool.TimeUnit.second };

        private GlobalSetting g_setting = GlobalSetting.GetSettings();
        private SaveFilter filter;
        private int sampleRate;

        private GroupBox groupRange;
        private RadioButton radioEntire;
        private RadioButton radioRange;
        private TextBox textFrom;
        private Label labelTo;
        private TextBox textTo;
        private ComboBox comboUnit;
        private GroupBox groupSample;
        private RadioButton radioOriginal;
        private RadioButton radioCompress;
        private ComboBox comboRate;
        private Label labelHz;
        private Button buttonOk;
        private Button buttonCancel;

        public DataOptions(SaveFilter filter)
        {
            InitializeComponent();
            this.filter = filter;
            // The cast drops any fractional part of the configured rate, so the divisor test below
            // works on whole hertz.
            sampleRate = (int)g_setting.swSampleRate;
            radioOriginal.Text = "Original (" + sampleRate + " Hz)";
            // A reduced rate keeps every n-th sample, so only whole divisors of the capture rate
            // give a file whose stated rate is exact.
            for (int rate = sampleRate / 2; rate >= 1; rate--)
            {
                if (sampleRate % rate == 0)
                {
                    comboRate.Items.Add(rate.ToString());
                }
            }
            // A rate of 0 or 1 makes the loop start below 1, so the list stays empty and reduction
            // cannot be chosen; this keeps buttonOk_Click from reading a null SelectedItem.
            radioCompress.Enabled = comboRate.Items.Count > 0;
            if (comboRate.Items.Count > 0)
            {
                comboRate.SelectedIndex = 0;
            }
            // Index 0 is "Samples", which matches the first entry of rangeUnits.
            comboUnit.SelectedIndex = 0;
            radioEntire.Checked = true;
            radioOriginal.Checked = true;
            // Called directly so the enabled states are correct even if the Checked assignments
            // above raised no change event.
            UpdateControls(this, EventArgs.Empty);
        }

        private void UpdateControls(object sender, EventArgs e)
        {
            // The range text boxes and unit list can be edited only while a range is chosen;
            // otherwise their contents are never read.
            textFrom.Enabled = textTo.Enabled = comboUnit.Enabled = radioRange.Checked;
            comboRate.Enabled = radioCompress.Checked;
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Both values stay 0 when the entire file is chosen.
            float from = 0f, to = 0f;
            if (radioRange.Checked)
            {
                // The invariant culture with NumberStyles.Float accepts "1.5" but rejects "1,5";
                // "10" to "10" is rejected because the end must be greater than the start.
                if (!float.TryParse(textFrom.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out from) ||
                    !float.TryParse(textTo.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out to) ||
                    from < 0 || to <= from)
                {
                    MessageBox.Show("Input invalid!\r\n" +
                                    "The range must start at 0 or later and end after its start.", "Warning",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textFrom.Focus();
                    textFrom.SelectAll();
                    return;
                }
            }
            filter.rangeType = radioRange.Checked ? 1 : 0;
            filter.fromValue = from;
            filter.toValue = to;
            // The unit is written even for the entire file, and then it is the "Samples" default
            // unless the list was changed earlier.
            filter.rangeUnit = rangeUnits[comboUnit.SelectedIndex];
            filter.sampleType = radioCompress.Checked ? FormPowerTool.SampleType.Compress : FormPowerTool.SampleType.Original;
            // The saved file's header takes sampleValue as its rate, so the original rate is
            // stored when no reduction is chosen.
            filter.sampleValue = radioCompress.Checked ? int.Parse((string)comboRate.SelectedItem) : sampleRate;
            // Setting DialogResult also ends a modal ShowDialog; invalid input returns above, so
            // the dialog stays open and the filter is untouched.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Cancel closes through its DialogResult without running any handler, and AcceptButton
        /// makes Enter run the same validation as clicking OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupRange = new System.Windows.Forms.GroupBox();
            this.radioEntire = new System.Windows.Forms.RadioButton();
            this.radioRange = new System.Windows.Forms.RadioButton();
            this.textFrom = new System.Windows.Forms.TextBox();
            this.labelTo = new System.Windows.Forms.Label();
            this.textTo = new System.Windows.Forms.TextBox();
            this.comboUnit = new System.Windows.Forms.ComboBox();
            this.groupSample = new System.Windows.Forms.GroupBox();
            this.radioOriginal = new System.Windows.Forms.RadioButton();
            this.radioCompress = new System.Windows.Forms.RadioButton();
            this.comboRate = new System.Windows.Forms.ComboBox();
            this.labelHz = new System.Windows.Forms.Label();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupRange.SuspendLayout();
            this.groupSample.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupRange
            // 
            this.groupRange.Controls.Add(this.radioEntire);
            this.groupRange.Controls.Add(this.radioRange);
            this.groupRange.Controls.Add(this.textFrom);
            this.groupRange.Controls.Add(this.labelTo);
            this.groupRange.Controls.Add(this.textTo);
            this.groupRange.Controls.Add(this.comboUnit);
            this.groupRange.Location = new System.Drawing.Point(12, 12);
            this.groupRange.Name = "groupRange";
            this.groupRange.Size = new System.Drawing.Size(300, 72);
            this.groupRange.TabIndex = 0;
            this.groupRange.TabStop = false;
            this.groupRange.Text = "Range";
            // 
            // radioEntire
            // 
            this.radioEntire.AutoSize = true;
            this.radioEntire.Location = new System.Drawing.Point(10, 19);
            this.radioEntire.Name = "radioEntire";
            this.radioEntire.TabIndex = 0;
            this.radioEntire.Text = "Entire file";
            this.radioEntire.UseVisualStyleBackColor = true;
            this.radioEntire.CheckedChanged += new System.EventHandler(this.UpdateControls);
            // 
            // radioRange
            // 
            this.radioRange.AutoSize = true;
            this.radioRange.Location = new System.Drawing.Point(10, 44);
            this.radioRange.Name = "radioRange";
            this.radioRange.Size = new System.Drawing.Size(50, 17);
            this.radioRange.TabIndex = 1;
            this.radioRange.Text = "From";
            this.radioRange.UseVisualStyleBackColor = true;
            this.radioRange.CheckedChanged += new System.EventHandler(this.UpdateControls);
            // 
            // textFrom
            // 
            this.textFrom.Location = new System.Drawing.Point(66, 43);
            this.textFrom.Name = "textFrom";
            this.textFrom.Size = new System.Drawing.Size(70, 20);
            this.textFrom.TabIndex = 2;
            this.textFrom.Text = "0";
            // 
            // labelTo
            // 
            this.labelTo.AutoSize = true;
            this.labelTo.Location = new System.Drawing.Point(142, 46);
            this.labelTo.Name = "labelTo";
            this.labelTo.TabIndex = 3;
            this.labelTo.Text = "to";
            // 
            // textTo
            // 
            this.textTo.Location = new System.Drawing.Point(162, 43);
            this.textTo.Name = "textTo";
            this.textTo.Size = new System.Drawing.Size(70, 20);
            this.textTo.TabIndex = 4;
            // 
            // comboUnit
            // 
            this.comboUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboUnit.FormattingEnabled = true;
            this.comboUnit.Items.AddRange(new object[] {
            "Samples",
            "us",
            "ms",
            "s"});
            this.comboUnit.Location = new System.Drawing.Point(238, 43);
            this.comboUnit.Name = "comboUnit";
            this.comboUnit.Size = new System.Drawing.Size(56, 21);
            this.comboUnit.TabIndex = 5;
            // 
            // groupSample
            // 
            this.groupSample.Controls.Add(this.radioOriginal);
            this.groupSample.Controls.Add(this.radioCompress);
            this.groupSample.Controls.Add(this.comboRate);
            this.groupSample.Controls.Add(this.labelHz);
            this.groupSample.Location = new System.Drawing.Point(12, 90);
            this.groupSample.Name = "groupSample";
            this.groupSample.Size = new System.Drawing.Size(300, 72);
            this.groupSample.TabIndex = 1;
            this.groupSample.TabStop = false;
            this.groupSample.Text = "Sample rate";
            // 
            // radioOriginal
            // 
            this.radioOriginal.AutoSize = true;
            this.radioOriginal.Location = new System.Drawing.Point(10, 19);
            this.radioOriginal.Name = "radioOriginal";
            this.radioOriginal.TabIndex = 0;
            this.radioOriginal.Text = "Original";
            this.radioOriginal.UseVisualStyleBackColor = true;
            this.radioOriginal.CheckedChanged += new System.EventHandler(this.UpdateControls);
            // 
            // radioCompress
            // 
            this.radioCompress.AutoSize = true;
            this.radioCompress.Location = new System.Drawing.Point(10, 44);
            this.radioCompress.Name = "radioCompress";
            this.radioCompress.Size = new System.Drawing.Size(76, 17);
            this.radioCompress.TabIndex = 1;
            this.radioCompress.Text = "Reduce to";
            this.radioCompress.UseVisualStyleBackColor = true;
            this.radioCompress.CheckedChanged += new System.EventHandler(this.UpdateControls);
            // 
            // comboRate
            // 
            this.comboRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboRate.FormattingEnabled = true;
            this.comboRate.Location = new System.Drawing.Point(90, 43);
            this.comboRate.Name = "comboRate";
            this.comboRate.Size = new System.Drawing.Size(80, 21);
            this.comboRate.TabIndex = 2;
            // 
            // labelHz
            // 
            this.labelHz.AutoSize = true;
            this.labelHz.Location = new System.Drawing.Point(176, 46);
            this.labelHz.Name = "labelHz";
            this.labelHz.TabIndex = 3;
            this.labelHz.Text = "Hz";
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(156, 172);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(237, 172);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // DataOptions
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 207);
            this.Controls.Add(this.groupRange);
            this.Controls.Add(this.groupSample);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DataOptions";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Data Options";
            this.groupRange.ResumeLayout(false);
            this.groupRange.PerformLayout();
            this.groupSample.ResumeLayout(false);
            this.groupSample.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
