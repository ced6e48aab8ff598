/*
 * Lets the user pick a firmware file and flash it to a power monitor in bootloader mode. The
 * bootloader VID/PID picks the hardware model, which sets the file filter and the recommended-file
 * hint. When a file is chosen, showHeader parses an optional header and returns where the image
 * starts. LoadHex then reads the image into vpic, and verifyHeader checks that the header's
 * VID/PID or model matches the hardware. One BackgroundWorker then erases and writes the flash. A
 * one-second timer, woken by WndProc on device-change messages, rechecks for bootloader devices
 * and updates the model and the Reflash button.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;
using System.Management;
using HexFileReader;
using usb_api;

namespace PowerTool.Dialog
{
	public partial class PMFlashWindow : Form
	{
		/// <summary>
		/// Shared device object used for the normal-mode power monitor, as opposed to bli and
		/// detectpic, which handle bootloader-mode access and detection.
		/// </summary>
		public Device g_device = Device.Instance();
		Bootloader_Interface bli = new Bootloader_Interface();
		bool firstTime = true;
		/// <summary>
		/// Starts invalid and is replaced in the constructor by an event that WndProc signals and
		/// timer1_Tick waits on.
		/// </summary>
		IntPtr _deviceChanged = Win32.INVALID_HANDLE_VALUE;
		usb_api.usb_interface detectpic = new usb_api.usb_interface();

		/// <summary>
		/// Image parsed by LoadHex; null after a failed load, which stops buttonReflash_Click from
		/// starting the flash.
		/// </summary>
		private HexFileReader.PIC vpic;
		private HexInterpreter hexint;
		private bool isConnected;
		private bool wasConnected;
		/// <summary>
		/// True while the erase/write worker runs; timer1_Tick skips device detection and
		/// EnableControls disables Reflash while it is set.
		/// </summary>
		private bool isRunning;
		private bool isLoaded;

		private const int WM_SYSCOMMAND = 0x0112;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		private const int WM_DEVICECHANGE = 0x0219;

		#region System Menu Options
		private const int MF_SEPARATOR = 0xA00;
		private const int IDM_HELP = 101;
		private const int IDM_ABOUT = 102;
		[DllImport("user32.dll")]
		static extern int GetSystemMenu(int hWnd, int bRevert);
		[DllImport("user32.dll")]
		static extern int AppendMenu(int hMenu, int Flagsw, int IDNewItem, string lpNewItem);
		#endregion

		// Structure to identify available firmware files
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 9)]
		public struct Header
		{     
			public string Company;
			public byte nCount;    // No. of Header Entries in the file
			public ushort VID;      // Vendor ID
			public ushort PID;      // Product ID
			public ushort Rev;      // Firmware Revision
			public ushort Model;		// Corresponding PM Model value
		};

		private enum hardwareModel { LVPM, HVPM, unknown};
		
		/// <summary>
		/// _Model and _VID_PID keep their previous values when updateHardwareModel meets an unknown
		/// ID, because only its known cases assign them.
		/// </summary>
		private hardwareModel _Model = hardwareModel.unknown;
		private string _VID_PID = "";
		private bool _firstCheck = true;
		
		public PMFlashWindow(string VID_PID)
		{
			// Must run first, because updateHardwareModel writes to lblModel and
			// HeaderDetailsTbox.
			InitializeComponent();

			_deviceChanged = Win32.CreateEvent(IntPtr.Zero, false, false, "Device Change detected");

			updateHardwareModel(VID_PID);

			EnableControls();
			
		}

		private void updateHardwareModel(string VID_PID)
		{
			HeaderDetailsTbox.Clear();
			// The match is on upper case, but the LVPM case stores a lower-case _VID_PID;
			// verifyHeader compares ignoring case, so both forms match.
			VID_PID = VID_PID.ToUpper();
			
			switch(VID_PID)
			{
				case "VID_2AB9&PID_FFFF":
					lblModel.Text = "High Voltage Power Monitor";
					HeaderDetailsTbox.Text = "Recommended: HVPM_RevE_Prot1_Ver32.fwm";
					_VID_PID = "VID_2AB9&PID_FFFF";
					_Model = hardwareModel.HVPM;
					break;
					
				case "VID_04D8&PID_000B":
					lblModel.Text = "Low-Voltage Power Monitor";
					HeaderDetailsTbox.Text = "Recommended: PM_RevD_Prot17_Ver20.hex\n"
						+ " Beta Users, use: LVPM_RevE_Prot_1_Ver25_beta.fwm";
					
					_VID_PID = "vid_04d8&pid_000b";
					_Model = hardwareModel.LVPM;
					break;
					
				default:
					lblModel.Text = "Unable to determine hardware model";
					break;
			}
			
		}

		private void ViewHeaderButton_Click(object sender, EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				Header[] headers = null;
				
				this.Cursor = Cursors.WaitCursor;
				showHeader(openFileDialog1.FileName, ref headers);
				this.Cursor = Cursors.Default;
			}
			
		}

		// Determines if the Currently connected hardware is in the header list
		// and if not verifies that there is another device in application mode
		// that matches the header.
		// If another device is returned, it refreshes the bootloader connection.
		private bool verifyHeader(Header[] headers)
		{
			// Null when the file had no header (a plain hex image) or reading failed;
			// buttonReflash_Click then accepts only files ending in ".hex".
			if (headers == null)
				return false;
			
			
			for (int i = 0; i < headers.Count(); i++)
			{
				string temp_VID_PID;
				// Builds the same "VID_xxxx&PID_xxxx" form that updateHardwareModel stores, e.g.
				// VID 0x4D8 and PID 0xB give "VID_04D8&PID_000B".
				temp_VID_PID = "VID_" + prependZeros(headers[i].VID) + "&PID_"
					+ prependZeros(headers[i].PID);
				if (String.Equals(_VID_PID, temp_VID_PID, StringComparison.OrdinalIgnoreCase))
					return true;
			}
	   
			// The current device is not in the header list, so check to see 
			// if there are other devices in normal mode (application mode)
			return enterNormalModeAndVerifyHeaders(headers);
		}
		
		// If the bootloader does not support the hardware, 
		// we want to enter normal mode to see if another connected PM can be
		// booted with the update
		private bool enterNormalModeAndVerifyHeaders(Header[] headers)
		{
			// The bootloader connection is dropped before the device list is refreshed, so that
			// the normal-mode enumeration can open the device.
			bli.exitBootloader();
			
			bli.ClosePipes();
			
			g_device.Refresh(false);
			ArrayList devices = new ArrayList();
			// More than one device in application mode cannot be told apart, and with none there
			// is nothing to match, so in both cases the check gives up.
			if (g_device.RetrieveDeviceList(ref devices) != 1)
				return false; // unknown device is plugged in
			
			g_device.OpenDevice((string)devices[0]);
			g_device.UpdateStatus(pmapi.PacketType.oldStatus);
			for (int i = 0; i < headers.Count(); i++)
			{
				// Compares the model reported in the device's status packet with each header
				// entry's Model, not its VID/PID.
				if (g_device._statusPacket.hardwareModel == headers[i].Model)
				{
					// Put PM back into bootloader mode
					pmapi.PM_USBResetToBootloader(g_device);
					g_device.CloseDevice();
					
					// Refresh the Bootloader connections;
					isConnected = detectpic.GetDeviceCount(detectpic.vid_pid_oldboot) > 0 || detectpic.GetDeviceCount(detectpic.vid_pid_newboot) != 0;
					if (detectpic.GetDeviceCount(detectpic.vid_pid_oldboot) > 0) detectpic.vid_pid_boot = detectpic.vid_pid_oldboot;
					if (detectpic.GetDeviceCount(detectpic.vid_pid_newboot) > 0) detectpic.vid_pid_boot = detectpic.vid_pid_newboot;
					
					return true;
				}
			}
			return false;
		}
		
		private int showHeader(string filename, ref Header[] headers)
		{
			try {
				BinaryReader b = new BinaryReader(
					File.Open(filename,
							  FileMode.Open,
							  FileAccess.Read,
							  FileShare.ReadWrite));
							  
				StringBuilder s = new StringBuilder();
				
				Byte[] headerBytes = new Byte[1000];
				int startAddress = 0;
				
				Int32 temp;
				Int32 totalCount = 0;
				Int32 byteIndex = 0;
				
				// PeekChar does not advance the stream, so temp holds the file's first character,
				// and a first byte of 0x4D marks a header.
				b.PeekChar();
				temp = b.PeekChar();
				
				if (temp.Equals(0x4D))
				{
					char c1 = (char)b.PeekChar();
					// Copies bytes up to and including the first ':', so the returned offset
					// assumes the header ends right after its records; headerBytes holds 1000
					// bytes, so a longer run would throw.
					while (c1.ToString() != ":")
					{
						headerBytes[byteIndex] = b.ReadByte();
						// The first seven bytes are kept as the company text shown in each entry's
						// line.
						if (byteIndex <= 6)
						{
							s.Append((char)headerBytes[byteIndex]);
						}
						c1 = (char)(headerBytes[byteIndex]);
						byteIndex++;
					}
					int ind = 0;
					
					string CompanyNumber = s.ToString();
					
					ind += 7;
					// Byte 7 is the entry count, and each entry then takes 8 bytes: VID, PID, Rev
					// and Model as 16-bit values read with BitConverter.
					totalCount = headerBytes[ind++];
					Header[] headerEntries;
					headerEntries = new Header[totalCount];
					string[] headerInfo;
					headerInfo = new string[totalCount];
					byteIndex = 0;
					
					for (; byteIndex <= (totalCount - 1); byteIndex++)
					{
						headerEntries[byteIndex].VID = BitConverter.ToUInt16(headerBytes, ind);
						ind += 2;
						headerEntries[byteIndex].PID = BitConverter.ToUInt16(headerBytes, ind);
						ind += 2;
						headerEntries[byteIndex].Rev = BitConverter.ToUInt16(headerBytes, ind);
						ind += 2;
						headerEntries[byteIndex].Model = BitConverter.ToUInt16(headerBytes, ind);
						ind += 2;
						
						headerInfo[byteIndex] = string.Format("Company: " + CompanyNumber + " Device Number {2:g} VID:" + prependZeros(headerEntries[byteIndex].VID) + ", PID:" + prependZeros(headerEntries[byteIndex].PID) + " + , " +
											"Rev: {0:X4} " +
											"Model: {1:X4}\n",
										headerEntries[byteIndex].Rev, headerEntries[byteIndex].Model,
										byteIndex);
					}
					headers = headerEntries;
					HeaderDetailsTbox.Text = string.Join("", headerInfo);
					b.Close();
					// Offset of the image after the header: count byte position 8 plus 8 bytes per
					// entry, e.g. 2 entries give 8 + 16 = 24.
					startAddress = 8 + (totalCount * 4 * 2);
				}
				else
				{
					b.Close();
					startAddress = 0;
				}
				
				return startAddress;
			} catch (System.UnauthorizedAccessException) {
				// Only access-denied errors are caught here; other I/O errors propagate to the
				// caller.
				HeaderDetailsTbox.AppendText("Header Read Error\nTry running again in administrator mode.");
				return 0;
			}
		}
		
		private string prependZeros(UInt16 ID)
		{
			// Upper-case hex padded to four digits, e.g. 0xB gives "000B".
			string str = ID.ToString("X");
			
			while (str.Length < 4)
				str = "0" + str;
			return str;
		}
		
		/// <summary>
		/// Scans the ACL of the file, or of its folder if the file does not exist, and considers
		/// only rules with a Write right that apply to the current user. A matching Deny returns
		/// false at once, a matching Allow makes the result true, and any exception returns false.
		/// </summary>
		private static bool HasWritePermission(string FilePath)
		{
			try
			{
				FileSystemSecurity security;
				
				if (File.Exists(FilePath))
				{
					security = File.GetAccessControl(FilePath);
				}
				else
				{
					security = Directory.GetAccessControl(Path.GetDirectoryName(FilePath));
				}
				
				var rules = security.GetAccessRules(true, true, typeof(NTAccount));
				
				var currentuser = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				bool result = false;
				foreach (FileSystemAccessRule rule in rules)
				{
					if (0 == (rule.FileSystemRights & FileSystemRights.Write))
					{
						continue;
					}
					
					// SID strings cannot be passed to IsInRole by name, so they are wrapped in a
					// SecurityIdentifier first.
					if (rule.IdentityReference.Value.StartsWith("S-1-"))
					{
						var sid = new SecurityIdentifier(rule.IdentityReference.Value);
						   
						if (!currentuser
								.IsInRole(sid))
						{
							continue;
						}
					}
					else
					{
						if (!currentuser
								.IsInRole(rule.IdentityReference.Value))
						{
							continue;
						}
					}
					
					
					if (rule.AccessControlType == AccessControlType.Deny)
					{
						return false;
					}
					if (rule.AccessControlType == AccessControlType.Allow)
					{
						result = true;
					}
				}
				return result;
			}
				catch
			{ 
				return false; 
			}
		}
		
		
		private void buttonReflash_Click(object sender, EventArgs e)
		{
			// Sends the device a reset into the bootloader before the file dialog opens.
			pmapi.SendResetToBootloader(g_device._handle);
			
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			
			// Filter Based on Hardware
			switch (_Model)
			{
				case hardwareModel.HVPM:
					openFileDialog1.Filter = "FWM files (*.fwm)|*.fwm|All files (*.*)|*.*";
					break;
					
				case hardwareModel.LVPM:
					openFileDialog1.Filter = "FWM files (*.fwm)|*.fwm|HEX files (*.hex)|*.hex|All files (*.*)|*.*";
					break;
					
				// Unknown hardware gets the same wide filter as LVPM.
				case hardwareModel.unknown:
					openFileDialog1.Filter = "FWM files (*.fwm)|*.fwm|HEX files (*.hex)|*.hex|All files (*.*)|*.*";
					break;
			}
			Header[] headers = null;
			int offset = 0;
			
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				this.Cursor = Cursors.WaitCursor;
				// The offset from showHeader makes LoadHex skip the header bytes; a plain file
				// yields 0.
				offset = showHeader(openFileDialog1.FileName, ref headers);
				LoadHex(openFileDialog1.FileName, offset);
				this.Cursor = Cursors.Default;

				
				if (verifyHeader(headers) || openFileDialog1.FileName.EndsWith(".hex"))
				{
					// Attempt connection to open bootloader mode
					// 04D8 000B is the VID/PID out of bootloader mode for LVPM
					// 2AB9 FFFF is the VID/PID out of bootloader mode for HVPM
					
					bool connected = false;
					int count = 0;
					// Retries while vpic is null, sleeping 200 ms each pass. count reaches 3 after
					// the third pass, which shows the error, and one more pass runs before the
					// loop ends at 4.
					while (!connected && count <= 3)
					{
						if (vpic != null)
						{
							BackgroundWorker bw = new BackgroundWorker();
							// Both DoWork handlers run in order on the same worker and share one
							// DoWorkEventArgs, so bw_Write sees the Result set by bw_Erase and
							// stops after a failed erase.
							bw.DoWork += new DoWorkEventHandler(bw_Erase);
							bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_EraseCompleted);
							bw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bw_ProgressChanged);
							bw.WorkerReportsProgress = true;
							labelStatus.Text = "Erasing...";
					
							bw.DoWork += new DoWorkEventHandler(bw_Write);
							// Both completion handlers also fire in order, so the label ends with
							// the write result and bw_WriteCompleted re-enables controls.
							bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_WriteCompleted);
							bw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bw_ProgressChanged);
							bw.WorkerReportsProgress = true;
							// The clone is taken before the worker starts, because bw_Erase
							// replaces vpic with a blank PIC and the write must use the loaded
							// image.
							HexFileReader.PIC p = vpic.Clone();
							bw.RunWorkerAsync(p);
							labelStatus.Text = "Writing...";
							
							// Prevent PM FW Update while writing flash
							isRunning = true;
							EnableControls();
							connected = true;
						}
						System.Threading.Thread.Sleep(200);
						count++;
						if (count == 3)
							labelStatus.Text = "Reflash Error.  Try again.";
					}
				}
				else 
				{
					labelStatus.Text = "Invalid file for this hardware.";
				}
			}
			EnableControls();
		}

		private void LoadHex(string filename, int offset)
		{
			hexint = new HexInterpreter(filename);
			vpic = new HexFileReader.PIC(HexFileReader.PIC.ChipType.PIC18F4550);
			labelStatus.Text = "Loading...";
			// offset is where the image starts in the file; the reader fills vpic from there.
			hexint.ReadHex(vpic, offset);

			if (hexint.isValid)
			{
				labelStatus.Text = "File loaded";
				isLoaded = true;
			}
			else
			{
				labelStatus.Text = "Errors loading file";
				hexint = null;
				vpic = null;
				isLoaded = false;
			}

			if (hexint != null && hexint.isValid)
				isLoaded = true;
			else
				isLoaded = false;
		}

		void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			progressBar1.Visible = true;
			progressBar1.Minimum = 0;
			progressBar1.Maximum = 100;
			progressBar1.Step = 1;
			progressBar1.Style = ProgressBarStyle.Continuous;

			// Runs on the UI thread; a string UserState also replaces the status text.
			progressBar1.Value = e.ProgressPercentage;

			if (e.UserState != null && e.UserState is String)
			{
				labelStatus.Text = (string)e.UserState;
			}
		}

		void bw_ReadCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			isLoaded = false;
			if (e.Result != null)
			{
				// Result must be a PIC; null is reported as a failed read.
				vpic = (PIC)e.Result;
				labelStatus.Text = "Read Complete";
				isLoaded = true;
			}
			else
			{
				labelStatus.Text = "Read Failed";
			}
			isRunning = false;
		}

		void bw_Erase(object sender, DoWorkEventArgs e)
		{
			vpic = new PIC(PIC.ChipType.PIC18F4550);

			// bli.Erase returns 1 on success; the result string is later tested by bw_Write.
			if (1 == bli.Erase((BackgroundWorker)sender, vpic))
			{
				e.Result = "Erased";
			}
			else
			{
				e.Result = "Erase Failed";
			}
		}

		void bw_EraseCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			labelStatus.Text = e.Result.ToString();
			isRunning = false;
		}

		void bw_Write(object sender, DoWorkEventArgs e)
		{
			// e.Result here is still the value bw_Erase left when both handlers are attached to
			// the same worker.
			if ("Erase Failed".Equals(e.Result))
				return;
			PIC pic = (PIC)e.Argument;
			UInt32 rc = bli.Write((BackgroundWorker)sender, ref pic);
			if (1 == rc)
			{
				e.Result = "Write Complete";
			}
			else
			{
				e.Result = "Write Failed";
			}
		}

		void bw_WriteCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			labelStatus.Text = e.Result.ToString();
			isRunning = false;
			EnableControls();
			
			HeaderDetailsTbox.Text = "Flash Complete.  Restart PM Hardware.";
		}

		void timer1_Tick(object sender, EventArgs e)
		{
			// WaitForSingleObject returning 0 means WndProc signalled a device change, waiting up
			// to 100 ms; _firstCheck forces one detection after the form loads.
			timer1.Interval = 1000;
			//We should be getting notifications from windows when a device is inserted/removed;

			if (Win32.WaitForSingleObject(_deviceChanged, 100) == 0 || _firstCheck)
			{
				_firstCheck = false;

				// we don't want to refresh connection during programming
				// this error can be seen by checking hardware manager whenever
				// there is a connection error to the PM
				// ERROR Open Pipe Error: Incrementing counter
				if (!isRunning)
				{
					isConnected = detectpic.GetDeviceCount(detectpic.vid_pid_oldboot) > 0 || detectpic.GetDeviceCount(detectpic.vid_pid_newboot) != 0;
					if (detectpic.GetDeviceCount(detectpic.vid_pid_oldboot) > 0) detectpic.vid_pid_boot = detectpic.vid_pid_oldboot;
					if (detectpic.GetDeviceCount(detectpic.vid_pid_newboot) > 0) detectpic.vid_pid_boot = detectpic.vid_pid_newboot;
			
					if (isConnected)
					{
						labelStatus.Text = "Idle";
						groupStatus.Text = "Status";
					}

					updateHardwareModel(detectpic.vid_pid_boot);
					wasConnected = isConnected;
					firstTime = false;
				}
				// Clears the event even while a flash runs, so device changes during programming
				// are not rechecked until the next signal.
				Win32.ResetEvent(_deviceChanged);
				EnableControls();
			}
		}

		void EnableControls()
		{
			this.Cursor = isRunning ? Cursors.WaitCursor : Cursors.Default;

			// Reflash is usable only when no worker runs and a bootloader device was detected.
			buttonLoad.Enabled = !isRunning && isConnected;

		}

		void bw_Verify(object sender, DoWorkEventArgs e)
		{
			PIC pic = (PIC)e.Argument;
			UInt32 rc = bli.Verify((BackgroundWorker)sender, ref pic);
			if (1 == rc)
			{
				e.Result = "Verify Succeeded";
			}
			else
			{
				e.Result = "Verify Failed";
			}
		}

		void bw_VerifyCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			labelStatus.Text = e.Result.ToString();
			isRunning = false;
			EnableControls();
		}

		private void ExitBootloaderButton_Click(object sender, EventArgs e)
		{
			bli.exitBootloader();
		}

		private void EnterBootloader_Click(object sender, EventArgs e)
		{
			pmapi.SendResetToBootloader(g_device._handle);
		}

		private void labelStatus_Click(object sender, EventArgs e)
		{

		}

		// this event automatically communicates with the device refreshing the bootloader connection
		protected override void WndProc(ref Message m)
		{
			// Base processing runs first so the form still handles every message normally;
			// WM_DEVICECHANGE only signals the event, and the detection work waits for the next
			// timer tick on the UI thread.
			base.WndProc(ref m);

			if (m.Msg == WM_DEVICECHANGE)

			{
				Win32.SetEvent(_deviceChanged);
			}
		}
		
		private void PMFlashWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Attempt to clean up the bootloader connection before closing
			bli.exitBootloader();
		}

		private void PMFlashWindow_Load(object sender, EventArgs e)
		{
			// Makes the first timer tick after loading run detection even if no device change was
			// signalled.
			_firstCheck = true;
		}

	}
}
