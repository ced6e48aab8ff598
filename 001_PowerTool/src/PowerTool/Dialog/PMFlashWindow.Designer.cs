namespace PowerTool.Dialog
{
	partial class PMFlashWindow
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.groupStatus = new System.Windows.Forms.GroupBox();
			this.labelStatus = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.groupHex = new System.Windows.Forms.GroupBox();
			this.buttonLoad = new System.Windows.Forms.Button();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.HeaderDetailsTbox = new System.Windows.Forms.RichTextBox();
			this.hardwareInfoGbox = new System.Windows.Forms.GroupBox();
			this.lblModel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.groupStatus.SuspendLayout();
			this.groupHex.SuspendLayout();
			this.hardwareInfoGbox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupStatus
			// 
			this.groupStatus.Controls.Add(this.labelStatus);
			this.groupStatus.Controls.Add(this.progressBar1);
			this.groupStatus.Location = new System.Drawing.Point(188, 12);
			this.groupStatus.Name = "groupStatus";
			this.groupStatus.Size = new System.Drawing.Size(142, 91);
			this.groupStatus.TabIndex = 23;
			this.groupStatus.TabStop = false;
			this.groupStatus.Text = "Status";
			// 
			// labelStatus
			// 
			this.labelStatus.AutoSize = true;
			this.labelStatus.Location = new System.Drawing.Point(6, 29);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(93, 13);
			this.labelStatus.TabIndex = 12;
			this.labelStatus.Text = "Waiting for device";
			this.labelStatus.Click += new System.EventHandler(this.labelStatus_Click);
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(6, 63);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(130, 22);
			this.progressBar1.TabIndex = 13;
			// 
			// groupHex
			// 
			this.groupHex.Controls.Add(this.buttonLoad);
			this.groupHex.Location = new System.Drawing.Point(12, 12);
			this.groupHex.Name = "groupHex";
			this.groupHex.Size = new System.Drawing.Size(170, 91);
			this.groupHex.TabIndex = 20;
			this.groupHex.TabStop = false;
			this.groupHex.Text = "Hex file";
			// 
			// buttonLoad
			// 
			this.buttonLoad.Location = new System.Drawing.Point(6, 19);
			this.buttonLoad.Name = "buttonLoad";
			this.buttonLoad.Size = new System.Drawing.Size(158, 66);
			this.buttonLoad.TabIndex = 0;
			this.buttonLoad.Text = "Reflash";
			this.buttonLoad.UseVisualStyleBackColor = true;
			this.buttonLoad.Click += new System.EventHandler(this.buttonReflash_Click);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// HeaderDetailsTbox
			// 
			this.HeaderDetailsTbox.Enabled = false;
			this.HeaderDetailsTbox.Location = new System.Drawing.Point(12, 175);
			this.HeaderDetailsTbox.Name = "HeaderDetailsTbox";
			this.HeaderDetailsTbox.Size = new System.Drawing.Size(318, 61);
			this.HeaderDetailsTbox.TabIndex = 24;
			this.HeaderDetailsTbox.Text = "";
			// 
			// hardwareInfoGbox
			// 
			this.hardwareInfoGbox.Controls.Add(this.lblModel);
			this.hardwareInfoGbox.Controls.Add(this.label1);
			this.hardwareInfoGbox.Location = new System.Drawing.Point(12, 109);
			this.hardwareInfoGbox.Name = "hardwareInfoGbox";
			this.hardwareInfoGbox.Size = new System.Drawing.Size(318, 60);
			this.hardwareInfoGbox.TabIndex = 25;
			this.hardwareInfoGbox.TabStop = false;
			this.hardwareInfoGbox.Text = "Hardware Information:";
			// 
			// lblModel
			// 
			this.lblModel.AutoSize = true;
			this.lblModel.Location = new System.Drawing.Point(48, 16);
			this.lblModel.Name = "lblModel";
			this.lblModel.Size = new System.Drawing.Size(16, 13);
			this.lblModel.TabIndex = 14;
			this.lblModel.Text = "...";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(36, 13);
			this.label1.TabIndex = 12;
			this.label1.Text = "Model";
			// 
			// PMFlashWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(339, 275);
			this.Controls.Add(this.hardwareInfoGbox);
			this.Controls.Add(this.HeaderDetailsTbox);
			this.Controls.Add(this.groupStatus);
			this.Controls.Add(this.groupHex);
			this.Name = "PMFlashWindow";
			this.Text = "PMFlashWindow";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PMFlashWindow_FormClosing);
			this.Load += new System.EventHandler(this.PMFlashWindow_Load);
			this.groupStatus.ResumeLayout(false);
			this.groupStatus.PerformLayout();
			this.groupHex.ResumeLayout(false);
			this.hardwareInfoGbox.ResumeLayout(false);
			this.hardwareInfoGbox.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.GroupBox groupStatus;
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.GroupBox groupHex;
		private System.Windows.Forms.Button buttonLoad;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.RichTextBox HeaderDetailsTbox;
		private System.Windows.Forms.GroupBox hardwareInfoGbox;
		private System.Windows.Forms.Label lblModel;
		private System.Windows.Forms.Label label1;
	}
}
