using System;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// A progress bar window for long file conversions. The conversion runs on a worker thread
    /// while the window is shown either modally on the UI thread or by the worker itself, so
    /// NewValue and Close may be called from a thread other than the one that owns the window.
    /// </summary>
    public class ProgressDlg : Form
    {
        public ProgressBar progressBar1;

        // Set once Close has been asked for, so a close that comes before the window is shown
        // still ends the window once it appears.
        private volatile bool closeRequested;

        public ProgressDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves the bar to value, clamped to its range, and repaints it at once, because the
        /// thread that created a window shown with Show may not be pumping messages.
        /// </summary>
        public void NewValue(int value)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action<int>(NewValue), value);
                return;
            }
            progressBar1.Value = Math.Max(progressBar1.Minimum, Math.Min(progressBar1.Maximum, value));
            progressBar1.Refresh();
        }

        public new void Close()
        {
            closeRequested = true;
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(base.Close));
            }
            else
            {
                base.Close();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (closeRequested)
            {
                base.Close();
            }
        }

        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 16);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(336, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // ProgressDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(360, 55);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Progress";
            this.ResumeLayout(false);
        }
    }
}
