using System;
using System.Globalization;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Edits the main output voltage GlobalSetting.vout. The caller sends it to the device when
    /// dlgResult is OK. The bounds follow the attached hardware as in
    /// Automation.MainOutputVoltageSetting, and 0 is accepted as "output off" as on the command
    /// line.
    /// </summary>
    public class SetVout : Form
    {
        private GlobalSetting g_setting = GlobalSetting.GetSettings();
        private Device g_device = Device.Instance();
        private float minVoltage;
        private float maxVoltage;

        private Label labelVout;
        private TextBox textVout;
        private Label labelRange;
        private Button buttonOk;
        private Button buttonCancel;

        public SetVout()
        {
            InitializeComponent();
            dlgResult = DialogResult.Cancel;
            minVoltage = g_device.checkHardwareModel ? 0.8f : 2.01f;
            maxVoltage = g_device.checkHardwareModel ? g_setting.maxHVVoltage : g_setting.maxLVVoltage;
            textVout.Text = g_setting.vout.ToString("N2", CultureInfo.InvariantCulture);
            labelRange.Text = "(" + minVoltage.ToString("N2", CultureInfo.InvariantCulture) + " - " +
                              maxVoltage.ToString("N2", CultureInfo.InvariantCulture) + " V)";
        }

        public DialogResult dlgResult { get; private set; }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            float value;
            if (!float.TryParse(textVout.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                !((value >= minVoltage && value <= maxVoltage) || value == 0f))
            {
                MessageBox.Show("Please input a voltage value between " + minVoltage.ToString("N2", CultureInfo.InvariantCulture) +
                                " and " + maxVoltage.ToString("N2", CultureInfo.InvariantCulture) + "!",
                                "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textVout.Focus();
                textVout.SelectAll();
                return;
            }
            g_setting.vout = value;
            g_setting.voutSetting = VoutSetting.Custom;
            dlgResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelVout = new System.Windows.Forms.Label();
            this.textVout = new System.Windows.Forms.TextBox();
            this.labelRange = new System.Windows.Forms.Label();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelVout
            // 
            this.labelVout.AutoSize = true;
            this.labelVout.Location = new System.Drawing.Point(12, 17);
            this.labelVout.Name = "labelVout";
            this.labelVout.TabIndex = 0;
            this.labelVout.Text = "Vout (V)";
            // 
            // textVout
            // 
            this.textVout.Location = new System.Drawing.Point(70, 14);
            this.textVout.Name = "textVout";
            this.textVout.Size = new System.Drawing.Size(60, 20);
            this.textVout.TabIndex = 1;
            // 
            // labelRange
            // 
            this.labelRange.AutoSize = true;
            this.labelRange.Location = new System.Drawing.Point(136, 17);
            this.labelRange.Name = "labelRange";
            this.labelRange.TabIndex = 2;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(41, 48);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 3;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(128, 48);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // SetVout
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(244, 83);
            this.Controls.Add(this.labelVout);
            this.Controls.Add(this.textVout);
            this.Controls.Add(this.labelRange);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetVout";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Set Vout";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
