/*
 * Persists the main form's settings and runs its background refresh loop. At load, the device,
 * graph and settings are set up first. An INI file is then read, creating it with a header of
 * machine details if needed, and the worker threads start. The same "General" section is saved
 * back later. Saved values cover both g_setting fields and the form's controls, so reading and
 * writing must use matching keys and matching encodings. Helpers give the status box position from
 * the graph's axis pixels and the number of samples behind each horizontal pixel.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using System.Xml.Serialization;
using PowerBox.UIGraph;
using static PowerTool.pmapi;

namespace PowerTool
{
	public partial class FormPowerTool : System.Windows.Forms.Form
	{
		/// <summary>
		/// Worker loop that redraws the UI about twice a second until the thread is asked to stop
		/// or bRunThreadRefresh is cleared.
		/// </summary>
		private void refreshUiThread()
		{
			// Checks both the abort and stop requests each pass, so either one ends the loop after
			// the current refresh.
			while ((System.Threading.Thread.CurrentThread.ThreadState != System.Threading.ThreadState.AbortRequested) &&
				(System.Threading.Thread.CurrentThread.ThreadState != System.Threading.ThreadState.StopRequested) &&
				bRunThreadRefresh)
			{
				// Skips drawing while the form is closing, but the loop keeps pacing until the
				// flag or thread state ends it.
				if (!this._closing)
				{
					RefreshUI();
				}
				if ((System.Threading.Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Running))
				{
					// Setting and then resetting the event before waiting leaves it unsignalled.
					// The wait therefore lasts the full 500 ms unless another thread sets the
					// event meanwhile, which cuts the delay short.
					Win32.SetEvent(g_setting._refreshUIEvent);
					Win32.ResetEvent(g_setting._refreshUIEvent);
					Win32.WaitForSingleObject(g_setting._refreshUIEvent, 500);				
					// While the device is stopping, adds a wait of up to 5 s on top of the normal
					// delay, which slows redraws during shutdown.
					if (g_device._stopping)
					{
						Win32.WaitForSingleObject(g_setting._refreshUIEvent, 5000); 
					}
				}				
			}

			// Clears the shared reference once the loop ends, so other code sees that no refresh
			// thread is running.
			threadRefresh = null;
		}
		/// <summary>
		/// Left edge of a 200-pixel-wide box centred on the time axis. For example, with MinPixel
		/// 50 and MaxPixel 850, (900 - 200) / 2 = 350, so the box spans 350 to 550 around the
		/// midpoint 450.
		/// </summary>
		public float fXCenterOfPane
		{
			get
			{
				return (uiGraph.MainPane.XTimeAxis.MaxPixel + uiGraph.MainPane.XTimeAxis.MinPixel - 200) / 2;
			}
		}

		/// <summary>
		/// Same idea for a 100-pixel-tall box. With MinPixel 40 and MaxPixel 440, (480 - 100) / 2 =
		/// 190, so the box spans 190 to 290 around 240.
		/// </summary>
		public float fYCenterOfPane
		{
			get
			{
				return (uiGraph.MainPane.YPowerAxis.MaxPixel + uiGraph.MainPane.YPowerAxis.MinPixel - 100) / 2;
			}
		}

		/// <summary>
		/// Outline rectangle one pixel larger than RectStatus in each direction. Convert.ToInt16
		/// rounds the float centre to the nearest integer and throws OverflowException above 32767.
		/// </summary>
		public Rectangle RectStatusBorder
		{
			get
			{
				Int32 x = Convert.ToInt16(fXCenterOfPane);
				Int32 y = Convert.ToInt16(fYCenterOfPane);
				return new Rectangle(x, y, 201, 101);
			}
		}

		/// <summary>
		/// Inner status area, shifted one pixel right and down from the border's corner so it sits
		/// inside the 201x101 outline.
		/// </summary>
		public Rectangle RectStatus
		{
			get
			{
				Int32 x = Convert.ToInt16(fXCenterOfPane) + 1;
				Int32 y = Convert.ToInt16(fYCenterOfPane) + 1;
				return new Rectangle(x, y, 200, 100);
			}
		}

		/// <summary>
		/// Form-level wheel handler that passes wheel events to the graph when the graph lacks
		/// focus. When it has focus, it already receives its own wheel events.
		/// </summary>
		private void FormPowerTool_MouseWheel(object sender, MouseEventArgs e)
		{			
			if (!this.uiGraph.ContainsFocus)
			{
				this.uiGraph.UIGraph_MouseWheel(uiGraph, e);
			}
		}

		/// <summary>
		/// Resets settings and chart controls to built-in defaults without touching the INI file.
		/// The values mostly match the fallbacks in ReadIniFile, but the time unit here is index 3
		/// with tick count index 2, while ReadIniFile falls back to 0 and 3.
		/// </summary>
		private void DefaultSettings()
		{
			// Same capture mask default that ReadIniFile uses when the key is absent.
			ushort codeDefault = 0x1777;
			g_setting.captureDataMask = codeDefault;
			g_setting.batterySize = 1000;
			g_setting.powerField = SelectField.None;
			g_setting.currentField = (SelectField.Avg | SelectField.Main);
			g_setting.voltageField = (SelectField.Avg | SelectField.Main);
			g_setting.markerField = SelectField.Marker;
			g_setting.triggerSettingCode = "ATA";
			g_setting.voutSetting = VoutSetting.Typical;
			g_setting.vout = 3.7f;
			this.labelVout.Text = g_setting.vout.ToString("N2", CultureInfo.InvariantCulture);

			checkBLegPowerMin.Checked = false;
			checkBLegPowerAvg.Checked = false;
			checkBLegPowerMax.Checked = false;
			checkBLegCurrentMin.Checked = false;
			checkBLegCurrentAvg.Checked = true;
			checkBLegCurrentMax.Checked = false;
			checkBLegVoltageMin.Checked = false;
			checkBLegVoltageAvg.Checked = true;
			checkBLegVoltageMax.Checked = false;
			checkBLegMain.Checked = true;
			checkBLegUsb.Checked = false;
			checkBLegAux.Checked = false;

			// Combo boxes are set by index, so these numbers depend on the order of items loaded
			// into each list.
			this.comboBUnitCurrent.SelectedIndex = 1;
			this.comboBTickSizeCurrent.SelectedIndex = 4;
			this.comboBUnitPower.SelectedIndex = 1;
			this.comboBTickSizePower.SelectedIndex = 5;
			this.comboBNumTicksY.SelectedIndex = 3;
			this.comboBUnitVout.SelectedIndex = 0;
			this.comboBTickSizeVout.SelectedIndex = 0;
			this.comboBUnitTime.SelectedIndex = 3;
			this.comboBTickSizeTime.SelectedIndex = 0;
			this.comboBNumTicksTime.SelectedIndex = 2;

			this.checkBoxSubgrid.Checked = true;

			// The statistics and voltage channels both go back to Main.
			this.statsChannel = this.voltageChannel = Channel.Main;

			// Runs after all the legend checkboxes above are set, so it sees their final states.
			SetCheckAll();
		}

		/// <summary>
		/// Creates the INI file from scratch and fills it with comment lines, all starting with
		/// ';', describing the program and the machine. The stream writes to iniFile.FileName, not
		/// to the fileName parameter. ReadIniFile passes the same path anyway.
		/// </summary>
		private void WriteIniFileHeaderComments(string fileName)
		{
			// Opening with this constructor overwrites any existing file. It is only called when
			// the file does not exist.
			StreamWriter sw = new StreamWriter(this.iniFile.FileName);
			sw.WriteLine(";-------------------------------------------------------------------------");
			sw.WriteLine(";");
			sw.WriteLine("; PowerTool.ini");
			sw.WriteLine(";");
			sw.WriteLine("; Copyright (c) 2007-{0}, Example Instruments Corp.", DateTime.Now.Year.ToString());
			sw.WriteLine("; All Rights Reserved");
			sw.WriteLine(";");
			sw.WriteLine("; This file is automatically generated and maintained by the PowerTool");
			sw.WriteLine("; application.  It serves as a repository for various application");
			sw.WriteLine("; options and settings that are persisted between runs.  It is loaded");
			sw.WriteLine("; when the program starts up, and saved when it is shut down.");
			sw.WriteLine(";");
			sw.WriteLine("; Manually editing this file is *STRONGLY* discouraged.  Incorrect");
			sw.WriteLine("; settings may hinder the application's operation, or disable");
			sw.WriteLine("; it entirely.");
			sw.WriteLine(";");
			sw.WriteLine("; Should problems arise with this file, it is recommended that you");
			sw.WriteLine("; delete (or rename) the file and let the PowerTool application");
			sw.WriteLine("; generate a new one with default values the next time it is run.");
			sw.WriteLine(";");
			sw.WriteLine("; This file was first generated on " + DateTime.Now.ToString());
			sw.WriteLine(";");
			sw.WriteLine("; Environment:");
			sw.WriteLine(";");
			sw.WriteLine(";      Computer name:          " + System.Environment.MachineName);
			sw.WriteLine(";      OS version:             " + System.Environment.OSVersion.ToString());
			sw.WriteLine(";      Windows directory:      " + System.Environment.SystemDirectory);
			sw.WriteLine(";      User name:              {0}\\{1}", System.Environment.UserDomainName, System.Environment.UserName);
			sw.WriteLine(";      My Documents directory: " + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
			sw.WriteLine(";      .NET version:           " + System.Environment.Version.ToString());
			sw.WriteLine(";      PowerTool version:      " + PowerToolVersion.Current.ToString());
			sw.WriteLine(";      PowerTool directory:    " + System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));

			// The "???" placeholders stay in the output if a WMI query returns nothing. If several
			// objects come back, the last one's values win.
			UInt64 installedMemory = 0;
			string systemManufacturer = "???";
			string systemModel = "???";
			string systemType = "???";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * from Win32_ComputerSystem");
			foreach (ManagementObject queryObj in searcher.Get())
			{
				installedMemory = (UInt64)queryObj["TotalPhysicalMemory"];
				systemManufacturer = queryObj["Manufacturer"].ToString();
				systemModel = queryObj["Model"].ToString();
				systemType = queryObj["SystemType"].ToString();
			}

			string memoryString = "???";
			// Picks the largest unit that keeps the value at 1 or more. For example, 8589934592
			// bytes is 8.00 GB. Exactly 1024 bytes fails the strict KB test and prints as "1024
			// Bytes".
			if (installedMemory >= 1024 * 1024 * 1024)
			{
				memoryString = ((float)installedMemory / (1024 * 1024 * 1024f)).ToString("f2", CultureInfo.InvariantCulture) + " GB";
			}
			else if (installedMemory >= 1024 * 1024)
			{
				memoryString = ((float)installedMemory / (1024 * 1024f)).ToString("f2", CultureInfo.InvariantCulture) + " MB";
			}
			else if (installedMemory > 1024)
			{
				memoryString = ((float)installedMemory / 1024f).ToString("f2", CultureInfo.InvariantCulture) + " KB";
			}
			else
			{
				memoryString = installedMemory.ToString() + " Bytes";
			}

			sw.WriteLine(";      Total physical memory:  " + memoryString);
			sw.WriteLine(";      Manufacturer:           " + systemManufacturer);
			sw.WriteLine(";      Model:                  " + systemModel);
			sw.WriteLine(";      System type:            " + systemType);
			sw.WriteLine(";      Number of processors:   " + System.Environment.ProcessorCount.ToString());

			// Writes one block per processor object, numbered from 0 in query order.
			searcher = new ManagementObjectSearcher("SELECT * from Win32_Processor");
			ManagementObjectCollection collection = searcher.Get();

			int i = 0;
			foreach (ManagementObject queryObj in collection)
			{
				sw.WriteLine(";              Processor {0}:    Description:     {1}", i++, queryObj["Caption"]);
				sw.WriteLine(";                              Manufacturer:    {0}", queryObj["Manufacturer"]);
				sw.WriteLine(";                              Name:            {0}", queryObj["Name"]);
				sw.WriteLine(";                              Max clock speed: {0} MHz", queryObj["MaxClockSpeed"]);
			}

			sw.WriteLine(";      Number of screens:      {0}", Screen.AllScreens.Length);
			int screenNumber = 0;
			foreach (Screen s in Screen.AllScreens)
			{
				sw.WriteLine(";              Screen {0}:       Bounds:       {1} x {2} pixels", screenNumber++, s.Bounds.Width, s.Bounds.Height);
				sw.WriteLine(";                              Working area: {0} x {1} pixels", s.WorkingArea.Width, s.WorkingArea.Height);
				sw.WriteLine(";                              Primary?:     {0}", s.Primary);
			}

			// If several time zone objects are returned, the last caption is the one written.
			string timeZone = "???";
			searcher = new ManagementObjectSearcher("SELECT * from Win32_TimeZone");
			foreach (ManagementObject queryObj in searcher.Get())
			{
				timeZone = queryObj["Caption"].ToString();
			}

			sw.WriteLine(";      Time zone:              " + timeZone);
			sw.WriteLine(";");
			sw.WriteLine(";-------------------------------------------------------------------------");

			// Closing flushes the header to disk before any INI writes are made to the same file.
			sw.Close();
		}

		/// <summary>
		/// Loads the "General" section into g_setting and the form's controls, using defaults for
		/// missing keys. Bad trigger codes and a zero vout are replaced. It also restores the
		/// window's position, size and state.
		/// </summary>
		private void ReadIniFile()
		{
			// Creates the folder and header file only when INI reading is enabled; automation mode
			// can turn it off in FormPowerTool_Load.
			if (this.readIniFile)
			{
				if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(this.iniFile.FileName)))
				{
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.iniFile.FileName));
				}
				if (!System.IO.File.Exists(iniFile.FileName))
				{
					WriteIniFileHeaderComments(this.iniFile.FileName);
				}
			}
			else
			{
				// With reading disabled, the name is pointed at a path that nothing here creates,
				// and every read below uses its own default.
				this.iniFile.FileName = @"C:\nonesuch.ini";
			}

			// Stores the caller's current section so it can be restored at the end; reads in
			// between use "General".
			string saveIniFileSection = this.iniFile.Section;
			this.iniFile.Section = "General";
			string myDir = g_setting.myDocumentsFolder + @"\PowerTool";
			// Fallback used only for lastCalibrateDirectory when that key is missing.
			string calibrateCert = @"P:\aaa\aaa10f-01\Calibration Certificates\";

			g_setting.captureDataMask = (ushort)this.iniFile.ReadInteger("captureDataMask", 0x1777);
			g_setting.lastSaveDirectory = this.iniFile.ReadStringD("lastSaveDirectory", myDir);
			g_setting.lastOpenDirectory = this.iniFile.ReadStringD("lastOpenDirectory", myDir);
			g_setting.lastExportDirectory = this.iniFile.ReadStringD("lastExportDirectory", myDir);
			g_setting.lastCalibrateDirectory = this.iniFile.ReadStringD("lastCalibrateDirectory", calibrateCert);
			g_setting.tempDirectory = this.iniFile.ReadStringD("tempDirectory", myDir);

			// An UnauthorizedAccessException while creating a configured temp folder falls back to
			// the My Documents PowerTool folder. Other exceptions are not caught here.
			if (!System.IO.Directory.Exists(g_setting.tempDirectory))
			{
				try
				{
					System.IO.Directory.CreateDirectory(g_setting.tempDirectory);
				}
				catch (UnauthorizedAccessException)
				{
					MessageBox.Show("Using default temp file location: " + myDir + ".\nInadequate permission to create directory specified in PowerTool.ini.", "Information S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Information);
					g_setting.tempDirectory = myDir;
				}
			}

			g_setting.deviceScanningState = this.iniFile.ReadBoolean("deviceScanningState", true);
			g_setting.batterySize = (uint)this.iniFile.ReadInteger("batterySize", 1000);
			g_setting.powerField = (SelectField)(byte)this.iniFile.ReadInteger("powerField", 0x00);
			g_setting.currentField = (SelectField)(byte)this.iniFile.ReadInteger("currentField", (int)(SelectField.Avg | SelectField.Main));
			g_setting.voltageField = (SelectField)(byte)this.iniFile.ReadInteger("voltageField", (int)(SelectField.Avg | SelectField.Main));
			g_setting.markerField = (SelectField)(byte)this.iniFile.ReadInteger("markerField", (int)SelectField.Marker);
			g_setting.triggerSettingCode = this.iniFile.ReadStringD("triggerSettingCode", "ATA");
			// A code that cannot be parsed gives null. The user is warned and "ATA" is used and
			// parsed again in its place.
			g_setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(g_setting.triggerSettingCode);
			if (g_setting.triggerSettingStruct == null)
			{
				MessageBox.Show("Using default trigger settings", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				g_setting.triggerSettingCode = "ATA";
				g_setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(g_setting.triggerSettingCode);
			};

			// Fills trggStart and trggStop from the parsed trigger structure, so it has to run
			// after the null check above.
			Controller.CalTriggerClass(
				ref g_setting.trggStart, ref g_setting.trggStop,
				g_setting.triggerSettingStruct);
			g_setting.voutSetting = (VoutSetting)this.iniFile.ReadInteger("voutSetting", 0);
			g_setting.vout = (float)this.iniFile.ReadDouble("vout");
			// A missing or zero vout is treated as unset and gets the 3.7 V default.
			if (g_setting.vout == 0)
			{
				g_setting.vout = 3.7f;
			}
            // Stored negated and then passed through buttonInstPower_Click, the same path a user
            // click takes, so the handler sets the power mode from the saved value.
            this.bIsInstPower = !this.iniFile.ReadBoolean("isInstPower", false);
			this.buttonInstPower_Click(null, null);
			this.comboBUnitCurrent.SelectedIndex = this.iniFile.ReadInteger("unitCurrent", 1);
			this.comboBTickSizeCurrent.SelectedIndex = this.iniFile.ReadInteger("tickSizeCurrent", 4);
			this.textBOffsetCurrent.Text = this.iniFile.ReadStringD("offsetCurrent", "0.00");
			// Calls each offset's validation handler directly, with null event args, so loaded
			// offset text goes through the same handling as a user edit.
			this.textBOffsetCurrent_Validating(textBOffsetCurrent, null);
			this.comboBUnitPower.SelectedIndex = this.iniFile.ReadInteger("unitPower", 1);
			this.comboBTickSizePower.SelectedIndex = this.iniFile.ReadInteger("tickSizePower", 5);
			this.textBOffsetPower.Text = this.iniFile.ReadStringD("offsetPower", "0.00");
			this.textBOffsetPower_Validating(textBOffsetPower, null);
			this.comboBNumTicksY.SelectedIndex = this.iniFile.ReadInteger("numTicksY", 3);
			this.comboBUnitVout.SelectedIndex = this.iniFile.ReadInteger("unitVoltage", 0);
			this.comboBTickSizeVout.SelectedIndex = this.iniFile.ReadInteger("tickSizeVoltage", 0);
			this.textBOffsetVout.Text = this.iniFile.ReadStringD("offsetVoltage", "0.00");
			this.textBOffsetVout_Validating(textBOffsetVout, null);
			this.comboBUnitTime.SelectedIndex = this.iniFile.ReadInteger("unitTime", 0);
			this.comboBTickSizeTime.SelectedIndex = this.iniFile.ReadInteger("tickSizeTime", 0);
			this.comboBNumTicksTime.SelectedIndex = this.iniFile.ReadInteger("numTicksTime", 3);

			this.checkBoxSubgrid.Checked = this.iniFile.ReadBoolean("subGrid", true);

			// Radio buttons are set from the stored channel. A value matching none of the listed
			// channels leaves every button in that group unchecked.
			this.statsChannel = (Channel)(byte)this.iniFile.ReadInteger("statsChannel", (int)Channel.Main);
			this.radioStatsMain.Checked = this.statsChannel == Channel.Main;
			this.radioStatsUsb.Checked = this.statsChannel == Channel.USB;
			this.radioStatsAux.Checked = this.statsChannel == Channel.Aux;
			this.voltageChannel = (Channel)(byte)this.iniFile.ReadInteger("voltageChannel", (int)Channel.Main);
			this.radioVoltageMain.Checked = this.voltageChannel == Channel.Main;
			this.radioVoltageAux.Checked = this.voltageChannel == Channel.Aux;

			// Bounds for the normal window state default to the form's current bounds. They are
			// saved separately from WindowState, so a maximized window still remembers its restore
			// size.
			this.normalLeft= this.iniFile.ReadInteger("normalLeft", this.Left);
			this.normalTop = (int)this.iniFile.ReadInteger("normalTop", this.Top);
			this.normalWidth = (int)this.iniFile.ReadInteger("normalWidth", this.Width);
			this.normalHeight = (int)this.iniFile.ReadInteger("normalHeight", this.Height);

			// Current limits are sent to the device only when checkFirmwareRevision is set.
			// Otherwise the device limits and HVPowerOnWarning are left as they are.
			if(g_device.checkFirmwareRevision)
			{
				g_device.SetRunTimeCurrentLimit((float)this.iniFile.ReadDouble("RunTimeCurrentLimit", 15.00));
				g_device.SetPowerUpCurrentLimit((float)this.iniFile.ReadDouble("PowerUpCurrentLimit", 15.00));
				g_setting.HVPowerOnWarning = this.iniFile.ReadBoolean("HVPowerOnWarning", true);            
			}

			// Location and size are applied before the window state, so they become the restore
			// bounds when the saved state is Maximized.
			this.Location = new Point(normalLeft, normalTop);
			this.Size = new Size(normalWidth, normalHeight);
			this.WindowState = (FormWindowState)iniFile.ReadInteger("windowState", (int)this.WindowState);

			this.iniFile.Section = saveIniFileSection;
		}

		/// <summary>
		/// Saves the current settings and control values back to the "General" section. The file is
		/// always written in the My Documents PowerTool folder.
		/// </summary>
		private void WriteIniFile()
		{
			// A negative combo index means the form's controls are not yet set up, so saving then
			// would store invalid indexes.
			if (!this.writeIniFile || comboBUnitCurrent.SelectedIndex < 0)
			{
				return;
			}

			// Resets the path, replacing the unused path set when reading was disabled, so a save
			// always targets the real file.
			iniFile.FileName = GlobalSetting.GetSettings().myDocumentsFolder + @"\PowerTool\PowerTool.ini";

			string saveIniFileSection = this.iniFile.Section;
			this.iniFile.Section = "General";

			// Masks and field flags are written as hex with a 0x prefix, for example a field value
			// of 10 becomes 0x0a. These are the same keys ReadIniFile parses with ReadInteger.
			this.iniFile.Write("captureDataMask", "0x" + g_setting.captureDataMask.ToString("x4"));
			this.iniFile.Write("lastSaveDirectory", g_setting.lastSaveDirectory);
			this.iniFile.Write("lastOpenDirectory", g_setting.lastOpenDirectory);
			this.iniFile.Write("lastExportDirectory", g_setting.lastExportDirectory);
			this.iniFile.Write("lastCalibrateDirectory", g_setting.lastCalibrateDirectory);
			this.iniFile.Write("tempDirectory", g_setting.tempDirectory);
			this.iniFile.Write("deviceScanningState", g_setting.deviceScanningState);
			this.iniFile.Write("batterySize", (int)g_setting.batterySize);
			this.iniFile.Write("powerField", "0x" + ((byte)g_setting.powerField).ToString("x2"));
			this.iniFile.Write("currentField", "0x" + ((byte)g_setting.currentField).ToString("x2"));
			this.iniFile.Write("voltageField", "0x" + ((byte)g_setting.voltageField).ToString("x2"));
			this.iniFile.Write("markerField", "0x" + ((byte)g_setting.markerField).ToString("x2"));
			this.iniFile.Write("triggerSettingCode", g_setting.triggerSettingCode);
			this.iniFile.Write("voutSetting", (int)g_setting.voutSetting);
			this.iniFile.Write("vout", (double)g_setting.vout, "f2");
			this.iniFile.Write("isInstPower", this.bIsInstPower);
			this.iniFile.Write("unitCurrent", this.comboBUnitCurrent.SelectedIndex);
			this.iniFile.Write("tickSizeCurrent", this.comboBTickSizeCurrent.SelectedIndex);
			this.iniFile.Write("offsetCurrent", this.textBOffsetCurrent.Text);
			this.iniFile.Write("unitPower", this.comboBUnitPower.SelectedIndex);
			this.iniFile.Write("tickSizePower", this.comboBTickSizePower.SelectedIndex);
			this.iniFile.Write("offsetPower", this.textBOffsetPower.Text);
			this.iniFile.Write("numTicksY", this.comboBNumTicksY.SelectedIndex);
			this.iniFile.Write("unitVoltage", this.comboBUnitVout.SelectedIndex);
			this.iniFile.Write("tickSizeVoltage", this.comboBTickSizeVout.SelectedIndex);
			this.iniFile.Write("offsetVoltage", this.textBOffsetVout.Text);
			this.iniFile.Write("unitTime", this.comboBUnitTime.SelectedIndex);
			this.iniFile.Write("tickSizeTime", this.comboBTickSizeTime.SelectedIndex);
			this.iniFile.Write("numTicksTime", this.comboBNumTicksTime.SelectedIndex);

			this.iniFile.Write("subGrid", this.checkBoxSubgrid.Checked);

			this.iniFile.Write("statsChannel", (int)(byte)this.statsChannel);
			this.iniFile.Write("voltageChannel", (int)(byte)this.voltageChannel);

			// A minimized window is saved as Normal, so the next start does not open minimized.
			this.iniFile.Write("windowState", this.WindowState != FormWindowState.Minimized ?
				(int)this.WindowState : (int)FormWindowState.Normal);

			this.iniFile.Write("normalLeft", this.normalLeft);	
			this.iniFile.Write("normalTop", this.normalTop);
			this.iniFile.Write("normalWidth", this.normalWidth);
			this.iniFile.Write("normalHeight", this.normalHeight);

			this.iniFile.Write("HVPowerOnWarning", g_setting.HVPowerOnWarning);

            // Limits come from the latest device status packet, converted from raw units to amps.
            // They are the keys ReadIniFile reads back when checkFirmwareRevision is set.
            double savedUnitAmps;
            savedUnitAmps = g_device.amps_from_raw(g_device._statusPacket.powerupCurrentLimit);
			this.iniFile.Write("PowerUpCurrentLimit", savedUnitAmps);
			savedUnitAmps = g_device.amps_from_raw(g_device._statusPacket.runtimeCurrentLimit);
			this.iniFile.Write("RunTimeCurrentLimit", savedUnitAmps);

			this.iniFile.Write("lastStartup", this.startupTime.ToString());
			this.iniFile.Write("lastShutdown", System.DateTime.Now.ToString());

			this.iniFile.Section = saveIniFileSection;
		}

		/// <summary>
		/// Startup order: the device, graph and settings are set up before ReadIniFile fills them,
		/// and the form is set up after. Worker threads start only once the settings and temp
		/// folder exist.
		/// </summary>
		private void FormPowerTool_Load(object sender, EventArgs e)
		{
			// In automation mode the form stays hidden, and the automation instance decides
			// whether the INI file is read.
			if (automationMode)
			{
				this.Visible = false;
				readIniFile = Automation.instance.ReadIniFile;
			}
			this.InitDevice();
			this.InitGraph();
			this.InitSetting();
			this.ReadIniFile();
			this.InitForm();
			// Called once before subscribing to CursorMove, so the cursor readouts get values
			// before any cursor movement.
			this.OnCursorMoved(this, null);

            g_device.commonInit();
			checkForReflash();
			string tempDir = g_setting.tempDirectory;

			// Runs again after ReadIniFile because the temp folder may still be missing at this
			// point. Any failure here is not caught.
			if (!System.IO.Directory.Exists(tempDir))
			{
				System.IO.Directory.CreateDirectory(tempDir);
			}

			uiGraph.CursorMove += new CursorMoveHandler(OnCursorMoved);

			// Refresh, mapping and disconnect threads start only when a device was selected. The
			// mapping thread's run flag is set before it starts, so its first check sees true.
			if (bSelectDevice)
			{
				threadRefresh = new Thread(new ThreadStart(refreshUiThread));
				threadRefresh.Start();				
				threadMapping = new Thread(new ThreadStart(HandleMappingProc));
				bRunThreadHandleMapping = true;
				threadMapping.Start();

				threadDisconnect = new Thread(new ThreadStart(handleDisconnectThread));
				threadDisconnect.Start();

				hEventStartMapping = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
			}
			// An optional data file given at startup is loaded once the graph and settings are
			// ready.
			if (g_setting.loadFileName != null)
			{
				LoadDataFile(g_setting.loadFileName);
			}

			instance = this;
			checkBoxForceLV.Visible = false;
		}

		/// <summary>
		/// Requests a status update using the old status packet type, then records that the
		/// firmware check has run.
		/// </summary>
		private void checkForReflash()
		{
			g_device.UpdateStatus(pmapi.PacketType.oldStatus);
			if(!_checkedFirmware && !automationMode)
			{
				_checkedFirmware = true;
			}

			_checkedFirmware = true;
		}

		/// <summary>
		/// Number of hardware samples behind each horizontal pixel of the main graph, at least 1.
		/// </summary>
		public uint PointsPerPixel()
        {
            double XPixelWidth = this.uiGraph.MainPane.AxisRect.Width;
            // Visible time span multiplied by the selected time unit's factor and the hardware
            // sample rate, divided by the plot width. For example, 10 units with factor 1 at 5000
            // samples/s over 500 pixels gives 100. The cast to uint drops any fraction.
            uint dataPointsInX = (uint)((this.uiGraph.MainPane.XTimeAxis.EndPoint - this.uiGraph.MainPane.XTimeAxis.StartPoint) * this.timeFactors[this.comboBUnitTime.SelectedIndex] * g_setting.hwSampleRate / XPixelWidth);
            // When zoomed in past one sample per pixel, the value truncates to 0, and this forces
            // it up to 1.
            return Math.Max(1, dataPointsInX);
        }
	}
}
