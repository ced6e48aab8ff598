/*
 * Repairs the two DAC calibration words of one device. The constructor fills both boxes in hex
 * from the device's status packet. Apply parses and range-checks both values through ReadDacValue,
 * low first, and writes them to the device. It then refreshes the status and checks the read-back
 * values with the same Device range checks. Skip closes with Cancel through its DialogResult and
 * no handler; only a successful Apply sets OK.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Opened when an HV monitor holds output voltage (DAC) calibration values outside the ranges
    /// that Device.checkDacCalLow and checkDacCalHigh accept. Shows the stored values and lets the
    /// user write valid ones (hex, as in the configuration window); values outside those ranges
    /// are refused. "Skip" leaves the device unchanged.
    /// </summary>
    public class popupCalibrateVoltage : Form
    {
        private Device device;

        private Label labelInfo;
        private Label labelLow;
        private TextBox textLow;
        private Label labelHigh;
        private TextBox textHigh;
        private Button buttonApply;
        private Button buttonSkip;

        public popupCalibrateVoltage(Device device)
        {
            InitializeComponent();
            this.device = device;
            labelInfo.Text = "The output voltage calibration of device S/N " + device._statusPacket.serialNumber +
                             " is out of range, so the output voltage may not match its setting.\r\n" +
                             "Enter valid calibration values (hex) or skip.";
            // "X" gives uppercase hex with no prefix, for example 53248 shows as D000.
            // ReadDacValue parses that same form back.
            textLow.Text = device._statusPacket.dacCalLow.ToString("X");
            textHigh.Text = device._statusPacket.dacCalHigh.ToString("X");
        }

        /// <summary>
        /// Parses a hex DAC value and tests it with the device's own range check, or shows the
        /// accepted range and returns false.
        /// </summary>
        private bool ReadDacValue(TextBox textBox, Func<ushort, bool> check, string name, string range, out ushort value)
        {
            // HexNumber takes bare hex digits with no "0x" prefix, and text above FFFF fails to
            // parse as a ushort; both reach the warning. The range check runs only after a
            // successful parse.
            if (ushort.TryParse(textBox.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) && check(value))
            {
                return true;
            }
            // The range text comes from the caller, not from the check, so it must be kept in step
            // with Device's ranges.
            MessageBox.Show("Input invalid!\r\n" + name + " must lie between " + range + " (hex), both excluded.", "Warning",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        private void buttonApply_Click(object sender, EventArgs e)
        {
            ushort low, high;
            // The || stops at the first failure, so High is not parsed or reported while Low is
            // invalid. The method returns before either out value is used.
            if (!ReadDacValue(textLow, device.checkDacCalLow, "DacCalLow", "D000 and F000", out low) ||
                !ReadDacValue(textHigh, device.checkDacCalHigh, "DacCalHigh", "C000 and D000", out high))
            {
                return;
            }
            device.setDacCalLow(low);
            device.setDacCalHigh(high);
            // The values are read back so the dialog only closes once the device holds them.
            device.UpdateStatus(pmapi.PacketType.oldStatus);
            // The boxes show what the device now holds, so after a refused write the user sees the
            // values actually stored.
            textLow.Text = device._statusPacket.dacCalLow.ToString("X");
            textHigh.Text = device._statusPacket.dacCalHigh.ToString("X");
            if (!device.checkDacCalLow(device._statusPacket.dacCalLow) || !device.checkDacCalHigh(device._statusPacket.dacCalHigh))
            {
                MessageBox.Show("The device did not accept the calibration values.", "Error S/N: " + device._statusPacket.serialNumber,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelInfo = new System.Windows.Forms.Label();
            this.labelLow = new System.Windows.Forms.Label();
            this.textLow = new System.Windows.Forms.TextBox();
            this.labelHigh = new System.Windows.Forms.Label();
            this.textHigh = new System.Windows.Forms.TextBox();
            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonSkip = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.Location = new System.Drawing.Point(12, 12);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(300, 58);
            this.labelInfo.TabIndex = 0;
            // 
            // labelLow
            // 
            this.labelLow.AutoSize = true;
            this.labelLow.Location = new System.Drawing.Point(12, 81);
            this.labelLow.Name = "labelLow";
            this.labelLow.TabIndex = 1;
            this.labelLow.Text = "DacCalLow";
            // 
            // textLow
            // 
            this.textLow.Location = new System.Drawing.Point(90, 78);
            this.textLow.Name = "textLow";
            this.textLow.Size = new System.Drawing.Size(61, 20);
            this.textLow.TabIndex = 2;
            // 
            // labelHigh
            // 
            this.labelHigh.AutoSize = true;
            this.labelHigh.Location = new System.Drawing.Point(12, 107);
            this.labelHigh.Name = "labelHigh";
            this.labelHigh.TabIndex = 3;
            this.labelHigh.Text = "DacCalHigh";
            // 
            // textHigh
            // 
            this.textHigh.Location = new System.Drawing.Point(90, 104);
            this.textHigh.Name = "textHigh";
            this.textHigh.Size = new System.Drawing.Size(61, 20);
            this.textHigh.TabIndex = 4;
            // 
            // buttonApply
            // 
            this.buttonApply.Location = new System.Drawing.Point(156, 140);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(75, 23);
            this.buttonApply.TabIndex = 5;
            this.buttonApply.Text = "Apply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // buttonSkip
            // 
            this.buttonSkip.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonSkip.Location = new System.Drawing.Point(237, 140);
            this.buttonSkip.Name = "buttonSkip";
            this.buttonSkip.Size = new System.Drawing.Size(75, 23);
            this.buttonSkip.TabIndex = 6;
            this.buttonSkip.Text = "Skip";
            this.buttonSkip.UseVisualStyleBackColor = true;
            // 
            // popupCalibrateVoltage
            // 
            this.AcceptButton = this.buttonApply;
            this.CancelButton = this.buttonSkip;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 175);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.labelLow);
            this.Controls.Add(this.textLow);
            this.Controls.Add(this.labelHigh);
            this.Controls.Add(this.textHigh);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonSkip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "popupCalibrateVoltage";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Voltage Calibration";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
