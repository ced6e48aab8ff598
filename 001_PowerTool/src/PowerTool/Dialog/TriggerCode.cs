/*
 * Edits one trigger code in an upper-casing text box. Enter maps to OK and Esc to Cancel. Code
 * returns the trimmed text, and DlgResult reports which button closed the dialog.
 */
using System;
using System.Windows.Forms;

namespace PowerTool
{
    /// <summary>
    /// Shows a trigger code string for copying or editing. OK refuses a code that does not parse,
    /// with a warning, and leaves it in the box to be corrected. The caller parses the edited Code
    /// when DlgResult is OK and reopens the dialog while the code does not parse.
    /// </summary>
    public class TriggerCode : Form
    {
        private Label labelCode;
        private TextBox textCode;
        private Button buttonOk;
        private Button buttonCancel;
        /// <summary>
        /// Stays Cancel unless OK passes validation, so closing from the title bar also reads as
        /// Cancel.
        /// </summary>
        private DialogResult dlgResult = DialogResult.Cancel;

        public TriggerCode()
        {
            InitializeComponent();
        }

        public string Code
        {
            get
            {
                // Leading and trailing spaces are removed here. The box upper-cases typed text, so
                // typing " ata " yields "ATA".
                return textCode.Text.Trim();
            }
            set
            {
                textCode.Text = value;
            }
        }

        public DialogResult DlgResult
        {
            get
            {
                return dlgResult;
            }
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // An empty code is left to the caller, which keeps its setting.
            if (Code != "" && TriggerCodeAnalyzer.CodeToTriggerSetting(Code) == null)
            {
                MessageBox.Show("Trigger code: [" + Code + "] is invalid.", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textCode.Focus();
                textCode.SelectAll();
                return;
            }
            dlgResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            dlgResult = DialogResult.Cancel;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelCode = new System.Windows.Forms.Label();
            this.textCode = new System.Windows.Forms.TextBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelCode
            // 
            this.labelCode.AutoSize = true;
            this.labelCode.Location = new System.Drawing.Point(12, 17);
            this.labelCode.Name = "labelCode";
            this.labelCode.TabIndex = 0;
            this.labelCode.Text = "Trigger code";
            // 
            // textCode
            // 
            this.textCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.textCode.Location = new System.Drawing.Point(84, 14);
            this.textCode.Name = "textCode";
            this.textCode.Size = new System.Drawing.Size(228, 20);
            this.textCode.TabIndex = 1;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(156, 48);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(237, 48);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // TriggerCode
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 83);
            this.Controls.Add(this.labelCode);
            this.Controls.Add(this.textCode);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TriggerCode";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Trigger Code";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
