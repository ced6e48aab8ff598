/*
 * Shows the serial number and start time of a leftover capture, then acts on that temp file
 * through the three buttons. The start time is decoded from the name's binary DateTime text, and
 * the raw text is shown if that fails. Save As copies the file first and deletes the leftover only
 * after the copy succeeds. It then records the chosen path in the global settings for the startup
 * load.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Offers a capture file left in the temp folder by an earlier session that did not end
    /// normally. "Save As..." copies it to a file the user names, removes the leftover and has the
    /// copy loaded at startup as a recovered file; "Delete" removes the leftover; "Ignore" keeps it
    /// for the next start. Only "Save As..." sets recovered.
    /// </summary>
    public class FormRecoverFile : Form
    {
        private GlobalSetting g_setting = GlobalSetting.GetSettings();
        private string fileFullName;

        private Label labelInfo;
        private Button buttonSaveAs;
        private Button buttonDelete;
        private Button buttonIgnore;

        /// <summary>
        /// Read by the caller after the dialog closes to learn whether a saved copy is waiting to
        /// be loaded.
        /// </summary>
        public bool recovered;

        /// <param name="fileFullName">The leftover temp file.</param>
        /// <param name="serialNumber">Serial number of the monitor that recorded it.</param>
        /// <param name="shortName">The time stamp part of the name, DateTime.ToBinary text.</param>
        public FormRecoverFile(string fileFullName, string serialNumber, string shortName)
        {
            InitializeComponent();
            this.fileFullName = fileFullName;
            // Falls back to the raw name when it is not a number or FromBinary rejects it with an
            // ArgumentException, so the label always shows something.
            string captured = shortName;
            long binary;
            if (long.TryParse(shortName, out binary))
            {
                try
                {
                    captured = DateTime.FromBinary(binary).ToString();
                }
                catch (ArgumentException)
                {
                }
            }
            labelInfo.Text = "Data captured earlier were not saved:\r\n\r\n" +
                             "Device S/N: " + serialNumber + "\r\n" +
                             "Started: " + captured + "\r\n\r\n" +
                             "Do you want to save them to a file?";
        }

        private void buttonSaveAs_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            // A remembered folder that no longer exists is skipped, leaving the dialog's default
            // folder in place.
            if (!String.IsNullOrEmpty(g_setting.lastSaveDirectory) && Directory.Exists(g_setting.lastSaveDirectory))
            {
                dlg.InitialDirectory = g_setting.lastSaveDirectory;
            }
            dlg.Filter = "PowerTool 5.0 data file (PT5)|*.pt5";
            // Cancelling the save dialog leaves both the leftover file and this form open, so
            // another choice can still be made.
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                DataFileOperator.CopyFileTo(fileFullName, dlg.FileName);
            }
            catch (Exception ex)
            {
                // On a failed copy the leftover is kept and the form stays open, so the data are
                // not lost.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            DataFileOperator.DeleteFile(fileFullName);
            // Remembered so the next save dialog opens in the same folder.
            g_setting.lastSaveDirectory = Path.GetDirectoryName(dlg.FileName);
            // The saved copy is what the form loads once it has started.
            g_setting.loadFileName = dlg.FileName;
            g_setting.IsRecovery = true;
            recovered = true;
            this.Close();
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            // The file is removed at once, with no confirmation step.
            DataFileOperator.DeleteFile(fileFullName);
            this.Close();
        }

        private void buttonIgnore_Click(object sender, EventArgs e)
        {
            // The leftover is kept, and recovered stays false.
            this.Close();
        }

        /// <summary>
        /// CancelButton is Ignore, so pressing Escape keeps the file, while Enter starts Save As.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelInfo = new System.Windows.Forms.Label();
            this.buttonSaveAs = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonIgnore = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.Location = new System.Drawing.Point(12, 12);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(290, 96);
            this.labelInfo.TabIndex = 0;
            // 
            // buttonSaveAs
            // 
            this.buttonSaveAs.Location = new System.Drawing.Point(45, 118);
            this.buttonSaveAs.Name = "buttonSaveAs";
            this.buttonSaveAs.Size = new System.Drawing.Size(80, 23);
            this.buttonSaveAs.TabIndex = 1;
            this.buttonSaveAs.Text = "Save As...";
            this.buttonSaveAs.UseVisualStyleBackColor = true;
            this.buttonSaveAs.Click += new System.EventHandler(this.buttonSaveAs_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(131, 118);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(80, 23);
            this.buttonDelete.TabIndex = 2;
            this.buttonDelete.Text = "Delete";
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // buttonIgnore
            // 
            this.buttonIgnore.Location = new System.Drawing.Point(217, 118);
            this.buttonIgnore.Name = "buttonIgnore";
            this.buttonIgnore.Size = new System.Drawing.Size(80, 23);
            this.buttonIgnore.TabIndex = 3;
            this.buttonIgnore.Text = "Ignore";
            this.buttonIgnore.UseVisualStyleBackColor = true;
            this.buttonIgnore.Click += new System.EventHandler(this.buttonIgnore_Click);
            // 
            // FormRecoverFile
            // 
            this.AcceptButton = this.buttonSaveAs;
            this.CancelButton = this.buttonIgnore;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(314, 153);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.buttonSaveAs);
            this.Controls.Add(this.buttonDelete);
            this.Controls.Add(this.buttonIgnore);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormRecoverFile";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Recover Data";
            this.ResumeLayout(false);
        }
    }
}
