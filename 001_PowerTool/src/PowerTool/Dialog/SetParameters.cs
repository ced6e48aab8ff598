using System;
using System.Globalization;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Edits the monitor's power-up parameters: the power-up (startup) current limit, the power-up
    /// time and the run-time current limit. The values are read from the device when the dialog
    /// opens and the changed ones are written on OK. Current limits go up to the device's HV limit
    /// on HV hardware and to 8 A otherwise, as the device setters enforce; the power-up time is one
    /// byte. Without an open device the fields are read-only.
    /// </summary>
    public class SetParameters : Form
    {
        private Device g_device = Device.Instance();
        // The values as shown when the dialog opened; only fields whose text changed are written.
        private string shownPowerUpCurrent, shownPowerUpTime, shownRunTimeCurrent;

        private Label labelPowerUpCurrent;
        private TextBox textPowerUpCurrent;
        private Label labelPowerUpTime;
        private TextBox textPowerUpTime;
        private Label labelRunTimeCurrent;
        private TextBox textRunTimeCurrent;
        private Button buttonOk;
        private Button buttonCancel;

        public SetParameters()
        {
            InitializeComponent();
        }

        private float MaxCurrentLimit
        {
            get
            {
                return g_device.checkHardwareModel ? g_device._HVCurrentLimitMax : 8.0f;
            }
        }

        private void SetParameters_Load(object sender, EventArgs e)
        {
            bool opened = g_device.IsOpened;
            if (opened)
            {
                // The status is only re-read while no sampling run owns the device.
                if (g_device.getState() != Run.Instance())
                {
                    g_device.UpdateStatus(pmapi.PacketType.oldStatus);
                }
                textPowerUpCurrent.Text = shownPowerUpCurrent = g_device.amps_from_raw(g_device._statusPacket.powerupCurrentLimit).ToString("0.###", CultureInfo.InvariantCulture);
                textRunTimeCurrent.Text = shownRunTimeCurrent = g_device.amps_from_raw(g_device._statusPacket.runtimeCurrentLimit).ToString("0.###", CultureInfo.InvariantCulture);
                textPowerUpTime.Text = shownPowerUpTime = g_device._statusPacket.powerupTime.ToString();
            }
            textPowerUpCurrent.ReadOnly = textRunTimeCurrent.ReadOnly = textPowerUpTime.ReadOnly = !opened;
        }

        /// <summary>
        /// Parses a current limit in amps, or shows the range and returns false.
        /// </summary>
        private bool ReadCurrentLimit(TextBox textBox, string name, out float value)
        {
            if (float.TryParse(textBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                value >= 0 && value <= MaxCurrentLimit)
            {
                return true;
            }
            MessageBox.Show("Input invalid!\r\n" +
                            "Range of " + name + " is from 0 to " + MaxCurrentLimit.ToString("0.###", CultureInfo.InvariantCulture) + " A.",
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            if (textPowerUpCurrent.ReadOnly)
            {
                this.Close();
                return;
            }
            float powerUpCurrent, runTimeCurrent;
            byte time;
            if (!ReadCurrentLimit(textPowerUpCurrent, "power-up current limit", out powerUpCurrent))
            {
                return;
            }
            if (!byte.TryParse(textPowerUpTime.Text.Trim(), out time))
            {
                MessageBox.Show("Input invalid!\r\n" +
                                "Range of power-up time is from 0 to 255.", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textPowerUpTime.Focus();
                textPowerUpTime.SelectAll();
                return;
            }
            if (!ReadCurrentLimit(textRunTimeCurrent, "run-time current limit", out runTimeCurrent))
            {
                return;
            }

            if (textPowerUpCurrent.Text != shownPowerUpCurrent)
            {
                g_device.SetPowerUpCurrentLimit(powerUpCurrent);
            }
            if (textPowerUpTime.Text != shownPowerUpTime)
            {
                g_device.SetPowerUpTime(time);
            }
            if (textRunTimeCurrent.Text != shownRunTimeCurrent)
            {
                g_device.SetRunTimeCurrentLimit(runTimeCurrent);
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelPowerUpCurrent = new System.Windows.Forms.Label();
            this.textPowerUpCurrent = new System.Windows.Forms.TextBox();
            this.labelPowerUpTime = new System.Windows.Forms.Label();
            this.textPowerUpTime = new System.Windows.Forms.TextBox();
            this.labelRunTimeCurrent = new System.Windows.Forms.Label();
            this.textRunTimeCurrent = new System.Windows.Forms.TextBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPowerUpCurrent
            // 
            this.labelPowerUpCurrent.AutoSize = true;
            this.labelPowerUpCurrent.Location = new System.Drawing.Point(12, 17);
            this.labelPowerUpCurrent.Name = "labelPowerUpCurrent";
            this.labelPowerUpCurrent.TabIndex = 0;
            this.labelPowerUpCurrent.Text = "Power-up current limit (A)";
            // 
            // textPowerUpCurrent
            // 
            this.textPowerUpCurrent.Location = new System.Drawing.Point(160, 14);
            this.textPowerUpCurrent.Name = "textPowerUpCurrent";
            this.textPowerUpCurrent.Size = new System.Drawing.Size(60, 20);
            this.textPowerUpCurrent.TabIndex = 1;
            // 
            // labelPowerUpTime
            // 
            this.labelPowerUpTime.AutoSize = true;
            this.labelPowerUpTime.Location = new System.Drawing.Point(12, 43);
            this.labelPowerUpTime.Name = "labelPowerUpTime";
            this.labelPowerUpTime.TabIndex = 2;
            this.labelPowerUpTime.Text = "Power-up time (0 - 255)";
            // 
            // textPowerUpTime
            // 
            this.textPowerUpTime.Location = new System.Drawing.Point(160, 40);
            this.textPowerUpTime.Name = "textPowerUpTime";
            this.textPowerUpTime.Size = new System.Drawing.Size(60, 20);
            this.textPowerUpTime.TabIndex = 3;
            // 
            // labelRunTimeCurrent
            // 
            this.labelRunTimeCurrent.AutoSize = true;
            this.labelRunTimeCurrent.Location = new System.Drawing.Point(12, 69);
            this.labelRunTimeCurrent.Name = "labelRunTimeCurrent";
            this.labelRunTimeCurrent.TabIndex = 4;
            this.labelRunTimeCurrent.Text = "Run-time current limit (A)";
            // 
            // textRunTimeCurrent
            // 
            this.textRunTimeCurrent.Location = new System.Drawing.Point(160, 66);
            this.textRunTimeCurrent.Name = "textRunTimeCurrent";
            this.textRunTimeCurrent.Size = new System.Drawing.Size(60, 20);
            this.textRunTimeCurrent.TabIndex = 5;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(39, 100);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 6;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(126, 100);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // SetParameters
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(240, 135);
            this.Controls.Add(this.labelPowerUpCurrent);
            this.Controls.Add(this.textPowerUpCurrent);
            this.Controls.Add(this.labelPowerUpTime);
            this.Controls.Add(this.textPowerUpTime);
            this.Controls.Add(this.labelRunTimeCurrent);
            this.Controls.Add(this.textRunTimeCurrent);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetParameters";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Parameters";
            this.Load += new System.EventHandler(this.SetParameters_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
