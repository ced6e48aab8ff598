using System;
using System.Collections;
using System.Windows.Forms;

namespace PowerTool.Dialog
{
    /// <summary>
    /// Lists the attached monitors by serial number. OK stores the chosen serial in
    /// GlobalSetting.serialNumber; "No Device" answers No, so the caller runs without a monitor.
    /// Closing the window any other way leaves dlgResult at Cancel and changes nothing.
    /// </summary>
    public class FormSelectDevice : Form
    {
        private GlobalSetting g_setting = GlobalSetting.GetSettings();

        private Label labelSelect;
        private ListBox listDevices;
        private Button buttonRefresh;
        private Button buttonOk;
        private Button buttonNoDevice;

        public FormSelectDevice()
        {
            InitializeComponent();
            // Closing through the title bar leaves this value in place.
            dlgResult = DialogResult.Cancel;
            // This shows the device's current list without re-enumerating; Refresh enumerates
            // again.
            FillList(false);
        }

        public DialogResult dlgResult { get; private set; }

        /// <summary>
        /// Refills the list from the device's serial list, re-enumerating first when asked. The
        /// first entry is preselected so that OK works without a click when one monitor is there.
        /// </summary>
        private void FillList(bool enumerate)
        {
            Device device = Device.Instance();
            if (enumerate)
            {
                device.Refresh();
            }
            ArrayList serials = new ArrayList();
            // The device fills the list passed by reference.
            device.RetrieveDeviceList(ref serials);
            listDevices.Items.Clear();
            foreach (string sn in serials)
            {
                listDevices.Items.Add(sn);
            }
            if (listDevices.Items.Count > 0)
            {
                listDevices.SelectedIndex = 0;
            }
            labelSelect.Text = (listDevices.Items.Count > 0) ? "Select a device:" : "No device found.";
            buttonOk.Enabled = listDevices.Items.Count > 0;
        }

        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            FillList(true);
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // A double-click on the list can arrive with nothing selected.
            if (listDevices.SelectedItem == null)
            {
                MessageBox.Show("Please select a device!");
                return;
            }
            // The serial number is written only here, so No Device or closing the window keeps the
            // previous one.
            g_setting.serialNumber = (string)listDevices.SelectedItem;
            dlgResult = DialogResult.OK;
            this.Close();
        }

        private void buttonNoDevice_Click(object sender, EventArgs e)
        {
            dlgResult = DialogResult.No;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelSelect = new System.Windows.Forms.Label();
            this.listDevices = new System.Windows.Forms.ListBox();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonNoDevice = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelSelect
            // 
            this.labelSelect.AutoSize = true;
            this.labelSelect.Location = new System.Drawing.Point(12, 9);
            this.labelSelect.Name = "labelSelect";
            this.labelSelect.TabIndex = 0;
            this.labelSelect.Text = "Select a device:";
            // 
            // listDevices
            // 
            this.listDevices.FormattingEnabled = true;
            this.listDevices.Location = new System.Drawing.Point(12, 28);
            this.listDevices.Name = "listDevices";
            this.listDevices.Size = new System.Drawing.Size(150, 108);
            this.listDevices.TabIndex = 1;
            this.listDevices.DoubleClick += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonRefresh
            // 
            this.buttonRefresh.Location = new System.Drawing.Point(172, 28);
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.Size = new System.Drawing.Size(80, 23);
            this.buttonRefresh.TabIndex = 2;
            this.buttonRefresh.Text = "Refresh";
            this.buttonRefresh.UseVisualStyleBackColor = true;
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(172, 84);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(80, 23);
            this.buttonOk.TabIndex = 3;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonNoDevice
            // 
            this.buttonNoDevice.Location = new System.Drawing.Point(172, 113);
            this.buttonNoDevice.Name = "buttonNoDevice";
            this.buttonNoDevice.Size = new System.Drawing.Size(80, 23);
            this.buttonNoDevice.TabIndex = 4;
            this.buttonNoDevice.Text = "No Device";
            this.buttonNoDevice.UseVisualStyleBackColor = true;
            this.buttonNoDevice.Click += new System.EventHandler(this.buttonNoDevice_Click);
            // 
            // FormSelectDevice
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(264, 148);
            this.Controls.Add(this.labelSelect);
            this.Controls.Add(this.listDevices);
            this.Controls.Add(this.buttonRefresh);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonNoDevice);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSelectDevice";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select Device";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
