/*
 * Shows eight statistics rows in large type, each a caption, a right-aligned value and a unit
 * label. The rows are built in code from the captions table, so the three label arrays share one
 * index per row. RefreshStats may be called from any thread: it re-posts itself to the UI thread,
 * then writes each value and unit by that same index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// A separate, larger copy of the main window's statistics panel. The main window creates one
    /// instance, pushes every statistics update into it through RefreshStats and shows it on
    /// request; closing it only hides it so that it can be shown again.
    /// </summary>
    public class StatsWindow : Form
    {
        /// <summary>
        /// Row order fixes the index used by all three label arrays and by the values and units
        /// arrays in RefreshStats. A row added or moved here must be added or moved in both of
        /// those arrays as well.
        /// </summary>
        private static readonly string[] captions =
        {
            "Time", "Samples", "Consumed Energy", "Inst Current", "Average Power",
            "Average Current", "Average Voltage", "Expected Battery Life"
        };

        private Label[] captionLabels = new Label[captions.Length];
        private Label[] valueLabels = new Label[captions.Length];
        private Label[] unitLabels = new Label[captions.Length];

        public StatsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the texts the main window shows: time, samples, consumed energy, instant current,
        /// average power, current and voltage and expected battery life, then the current, power,
        /// time and voltage units.
        /// </summary>
        public void RefreshStats(string time, string samples, string consumedEnergy, string instCurrent,
                                 string avgPower, string avgCurrent, string avgVoltage, string batteryLife,
                                 string currentUnit, string powerUnit, string timeUnit, string voltUnit)
        {
            if (InvokeRequired)
            {
                // Off the UI thread the call is queued and returns at once, so the caller never
                // waits for the labels to change.
                BeginInvoke(new Action(() => RefreshStats(time, samples, consumedEnergy, instCurrent, avgPower, avgCurrent,
                                                          avgVoltage, batteryLife, currentUnit, powerUnit, timeUnit, voltUnit)));
                return;
            }
            string[] values = { time, samples, consumedEnergy, instCurrent, avgPower, avgCurrent, avgVoltage, batteryLife };
            // Samples has no unit, consumed energy is always shown in uAh and battery life in hrs;
            // only the other units come from the caller. For example, currentUnit "mA" labels both
            // instant and average current.
            string[] units = { timeUnit, "", "uAh", currentUnit, powerUnit, currentUnit, voltUnit, "hrs" };
            for (int i = 0; i < values.Length; i++)
            {
                valueLabels[i].Text = values[i];
                unitLabels[i].Text = units[i];
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is cancelled and turned into a hide, so this instance and its labels
            // stay alive for the next Show. Other close reasons, such as application exit, close
            // it normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Rows are 32 pixels apart from y = 12, so the last row sits at 236. The client height of
        /// 12 + 8 * 32 = 268 leaves room for its 26-pixel labels. All labels share one Font object.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            Font font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            for (int i = 0; i < captions.Length; i++)
            {
                int y = 12 + i * 32;
                this.captionLabels[i] = new System.Windows.Forms.Label();
                this.captionLabels[i].Font = font;
                this.captionLabels[i].Location = new System.Drawing.Point(12, y);
                this.captionLabels[i].Size = new System.Drawing.Size(210, 26);
                this.captionLabels[i].Text = captions[i];
                this.valueLabels[i] = new System.Windows.Forms.Label();
                this.valueLabels[i].Font = font;
                this.valueLabels[i].Location = new System.Drawing.Point(222, y);
                this.valueLabels[i].Size = new System.Drawing.Size(120, 26);
                this.valueLabels[i].Text = "-.--";
                this.valueLabels[i].TextAlign = System.Drawing.ContentAlignment.TopRight;
                this.unitLabels[i] = new System.Windows.Forms.Label();
                this.unitLabels[i].Font = font;
                this.unitLabels[i].Location = new System.Drawing.Point(348, y);
                this.unitLabels[i].Size = new System.Drawing.Size(60, 26);
                this.Controls.Add(this.captionLabels[i]);
                this.Controls.Add(this.valueLabels[i]);
                this.Controls.Add(this.unitLabels[i]);
            }
            // 
            // StatsWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(420, 12 + captions.Length * 32);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatsWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Stats";
            this.ResumeLayout(false);
        }
    }
}
