/*
 * Shows an export options dialog where the user picks CSV, PT4 or PT5 output, a sampling step and
 * a time range, then exposes those choices as read-only properties. The constructor sets CSV
 * defaults. The shared radio handler keeps the file filter, the extension and the granularity
 * combo in step with the chosen format. The OK handler turns the combo indices into Granularity
 * and EntireRange, so callers should read the properties after the dialog closes and check
 * Cancelled first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PowerTool
{
    public class SaveFilter
    {
        public int rangeType;
        public int sampleType;
        public float fromValue;
        public ulong fromValueLong;
        public int rangeUnit;
        public float toValue;
        public ulong toValueLong;
        public int sampleValue;
    }
    public class FormExportOptions : Form
    {
        const string FILTER_PT5 = "PowerTool 5.x file|*.pt5";
        const string FILTER_PT4 = "PowerTool 4.x file|*.pt4";
        const string FILTER_CSV = "Comma-Separated Values (CSV)|*.csv";
        const string EXTENSION_PT5 = ".pt5";
        const string EXTENSION_CSV = ".csv";
        const string EXTENSION_PT4 = ".pt4";
        
        private IContainer components;

        private ComboBox granularityCombo;
        private Label granularityLabel;
        private Button okButton;
        private ComboBox timeRangeCombo;
        private Label label1;
        private Label label2;
        private RadioButton csvButton;
        private RadioButton pt5Button;
        private Panel panel1;
        private RadioButton pt4Button;

        public FormExportOptions()
        {
            InitializeComponent();
            this.granularityCombo.SelectedIndex = 0;
            this.timeRangeCombo.SelectedIndex = 0;
            // Stays true unless OK is clicked, so closing the window any other way reads as a
            // cancel.
            Cancelled = true;
            // The designer checks the CSV button before wiring its CheckedChanged handler, so the
            // CSV filter and extension are set here rather than by that handler.
            FileFilter = FILTER_CSV;
            FileExtension = EXTENSION_CSV;
        }

        public uint Granularity { get; private set; }

        public bool EntireRange { get; private set; }

        public bool Cancelled { get; private set; }

        public String FileFilter { get; private set; }
        public String FileExtension { get; private set; }
        private void okButton_Click(object sender, EventArgs e)
        {
            // Each combo entry samples ten times more sparsely than the one before, so index 2
            // gives 10^2 = 100, one sample in every 100.
            Granularity = (uint)Math.Pow(10, granularityCombo.SelectedIndex);
            EntireRange = (timeRangeCombo.SelectedIndex == 0) ? true : false;
            Cancelled = false;
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void granularityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shared by all three format buttons; it reads which button is now checked, so it also
        /// firing for the button being unchecked does no harm.
        /// </summary>
        private void CheckedChanged(object sender, EventArgs e)
        {
            if (csvButton.Checked)
            {
                FileFilter = FILTER_CSV;
                FileExtension = EXTENSION_CSV;
                granularityCombo.Enabled = true;
            }
            else if (pt4Button.Checked)
            {
                // These formats keep every sample: index 0 makes Granularity 1 on OK, and the
                // combo is locked.
                this.granularityCombo.SelectedIndex = 0;
                FileFilter = FILTER_PT4;
                FileExtension = EXTENSION_PT4;
                granularityCombo.Enabled = false;
            }
            else if (pt5Button.Checked)
            {
                this.granularityCombo.SelectedIndex = 0;
                FileFilter = FILTER_PT5;
                FileExtension = EXTENSION_PT5;
                granularityCombo.Enabled = false;
            }            
         
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.granularityCombo = new System.Windows.Forms.ComboBox();
            this.granularityLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.timeRangeCombo = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.csvButton = new System.Windows.Forms.RadioButton();
            this.pt5Button = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pt4Button = new System.Windows.Forms.RadioButton();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // granularityCombo
            // 
            this.granularityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.granularityCombo.FormattingEnabled = true;
            this.granularityCombo.Items.AddRange(new object[] {
            "All Samples",
            "Every 10th Sample",
            "Every 100th Sample",
            "Every 1000th Sample",
            "Every 10000th Sample"});
            this.granularityCombo.Location = new System.Drawing.Point(77, 45);
            this.granularityCombo.Name = "granularityCombo";
            this.granularityCombo.Size = new System.Drawing.Size(145, 21);
            this.granularityCombo.TabIndex = 0;
            this.granularityCombo.SelectedIndexChanged += new System.EventHandler(this.granularityCombo_SelectedIndexChanged);
            // 
            // granularityLabel
            // 
            this.granularityLabel.AutoSize = true;
            this.granularityLabel.Location = new System.Drawing.Point(12, 48);
            this.granularityLabel.Name = "granularityLabel";
            this.granularityLabel.Size = new System.Drawing.Size(57, 13);
            this.granularityLabel.TabIndex = 1;
            this.granularityLabel.Text = "Granularity";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(147, 115);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // timeRangeCombo
            // 
            this.timeRangeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.timeRangeCombo.FormattingEnabled = true;
            this.timeRangeCombo.Items.AddRange(new object[] {
            "Entire time range",
            "Displayed/selected range"});
            this.timeRangeCombo.Location = new System.Drawing.Point(77, 79);
            this.timeRangeCombo.Name = "timeRangeCombo";
            this.timeRangeCombo.Size = new System.Drawing.Size(145, 21);
            this.timeRangeCombo.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 82);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Time Range";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Format";
            // 
            // csvButton
            // 
            this.csvButton.AutoSize = true;
            this.csvButton.Checked = true;
            this.csvButton.Location = new System.Drawing.Point(3, 3);
            this.csvButton.Name = "csvButton";
            this.csvButton.Size = new System.Drawing.Size(46, 17);
            this.csvButton.TabIndex = 1;
            this.csvButton.TabStop = true;
            this.csvButton.Text = "CSV";
            this.csvButton.UseVisualStyleBackColor = true;
            this.csvButton.CheckedChanged += new System.EventHandler(this.CheckedChanged);
            // 
            // pt5Button
            // 
            this.pt5Button.AutoSize = true;
            this.pt5Button.Location = new System.Drawing.Point(97, 3);
            this.pt5Button.Name = "pt5Button";
            this.pt5Button.Size = new System.Drawing.Size(45, 17);
            this.pt5Button.TabIndex = 0;
            this.pt5Button.Text = "PT5";
            this.pt5Button.UseVisualStyleBackColor = true;
            this.pt5Button.CheckedChanged += new System.EventHandler(this.CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.pt4Button);
            this.panel1.Controls.Add(this.pt5Button);
            this.panel1.Controls.Add(this.csvButton);
            this.panel1.Location = new System.Drawing.Point(75, 13);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(145, 22);
            this.panel1.TabIndex = 6;
            // 
            // pt4Button
            // 
            this.pt4Button.AutoSize = true;
            this.pt4Button.Location = new System.Drawing.Point(50, 3);
            this.pt4Button.Name = "pt4Button";
            this.pt4Button.Size = new System.Drawing.Size(45, 17);
            this.pt4Button.TabIndex = 2;
            this.pt4Button.Text = "PT4";
            this.pt4Button.UseVisualStyleBackColor = true;
            this.pt4Button.CheckedChanged += new System.EventHandler(this.CheckedChanged);
            // 
            // FormExportOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(236, 153);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.timeRangeCombo);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.granularityLabel);
            this.Controls.Add(this.granularityCombo);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormExportOptions";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export Options";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
