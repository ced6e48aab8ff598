/*
 * Drives the main window's status and device handling: it turns graph cursor positions into
 * labelled readings and deltas, and it watches for USB device changes in the background. When the
 * open monitor stops answering, it stops or restarts sampling and reconnects. It also builds the
 * serial-number drop-down from enumerated devices, and switching device closes the current data,
 * clears the form and reopens the chosen device. Calls that can arrive from other threads are
 * marshalled to the UI thread through Invoke with the delegates declared here. In automation mode
 * every prompt takes a fixed answer instead of showing a message box.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Management;
using System.Diagnostics;
using PowerTool;
using System.Reflection;
using System.Media;
using MathNet.Numerics;
using PowerTool.Dialog;

namespace PowerTool
{
  public partial class FormPowerTool : Form
  {
    public static volatile FormPowerTool instance = null;
    /// <summary>
    /// Set once, when the class's static fields are initialised, from whether an Automation
    /// instance exists then; everything below reads it to skip message boxes and pick a default
    /// answer.
    /// </summary>
    public static volatile bool automationMode = Automation.instance != null;
    public static ManualResetEvent _loadingFile = null;

    /// <summary>
    /// Command ids that WmSysCommand maps to the help, about, parameters and defaults handlers.
    /// </summary>
    public enum MenuItems : int { IDM_HELP = 101, IDM_ABOUT = 102, IDM_PARAMETERS = 103, IDM_DEFAULTS = 104 };

    public void OnCursorMoved(object source, EventArgs e)
    {
      // These flags record whether each cursor produced a usable Y value; only when both are set
      // is a Y delta shown.
      bool blueValuesObtained = false;
      bool redValuesObtained = false;
      double redX = 0, redY = 0, blueX = 0, blueY = 0;
      // Default of three decimals, which the cursor queries may replace with a per-cursor digit
      // count.
      int redXDigits = 3, redYDigits = 3, blueXDigits = 3, blueYDigits = 3;

      if (uiGraph.RedCursorVisible &&
          uiGraph.GetRedCursorValues(ref redX, ref redY, ref redXDigits, ref redYDigits))
      {
        // check to see if the find function returned an error result
        // and update the redY value if not.
        if (IsValidFloat(redY))
        {
          // The format string is built from the digit count, e.g. 2 digits gives "f2", so 1.23456
          // shows as "1.23"; the invariant culture keeps '.' as the decimal point.
          cursorRedY.Text = redY.ToString("f" + redYDigits.ToString(), CultureInfo.InvariantCulture);

          string Y = comboBCursorRed.SelectedItem.ToString();
          // The unit follows the quantity picked for the red cursor: a selection containing
          // "Current", "Power" or "Voltage" takes the matching unit combo, and anything else
          // leaves the unit blank.
          cursorRedYUnit.Text = Y.Contains("Current") ? comboBUnitCurrent.SelectedItem.ToString() :
                                Y.Contains("Power")   ? comboBUnitPower.SelectedItem.ToString() :
                                Y.Contains("Voltage") ? comboBUnitVout.SelectedItem.ToString() : "";

          redValuesObtained = true;
        }
        else
        {
          cursorRedY.Text = "Missing";
          cursorRedYUnit.Text = "";
        }
      }
      else
      {
        cursorRedY.Text = "-.--";
        cursorRedYUnit.Text = "";
      }

      // The X reading is written whenever the cursor is visible, even when its Y value was
      // missing.
      if (uiGraph.RedCursorVisible)
      {
        cursorRedX.Text = redX.ToString("f" + redXDigits.ToString(), CultureInfo.InvariantCulture);
        cursorRedXUnit.Text = comboBUnitTime.SelectedItem.ToString();
      }

      if (uiGraph.BlueCursorVisible &&
          uiGraph.GetBlueCursorValues(ref blueX, ref blueY, ref blueXDigits, ref blueYDigits))
      {
        // check to see if the find function returned an error result
        // and update the blueY value if not.
        if (IsValidFloat(blueY))
        {
          cursorBlueY.Text = blueY.ToString("f" + blueYDigits.ToString(), CultureInfo.InvariantCulture);

          string Y = comboBCursorBlue.SelectedItem.ToString();
          cursorBlueYUnit.Text = Y.Contains("Current") ? comboBUnitCurrent.SelectedItem.ToString() :
                                 Y.Contains("Power")   ? comboBUnitPower.SelectedItem.ToString() :
                                 Y.Contains("Voltage") ? comboBUnitVout.SelectedItem.ToString() : "";

          blueValuesObtained = true;
        }
        else
        {
          cursorBlueY.Text = "Missing";
          cursorBlueYUnit.Text = "";
        }
      }
      else
      {
        cursorBlueY.Text = "-.--";
        cursorBlueYUnit.Text = "";
      }

      if (uiGraph.BlueCursorVisible)
      {
        cursorBlueX.Text = blueX.ToString("f" + blueXDigits.ToString(), CultureInfo.InvariantCulture);
        cursorBlueXUnit.Text = comboBUnitTime.SelectedItem.ToString();
      }

      // if both cursors have valid values calculate the Delta Y value.
      if (blueValuesObtained && redValuesObtained)
      {
        // Raw difference, kept as the result when the two units cannot be converted to a common
        // scale.
        double deltaYvalue = redY - blueY;
        string redYUnits = cursorRedYUnit.Text;
        string blueYUnits = cursorBlueYUnit.Text;
        string prefixString = "";
        
        // Compatible units are both brought to micro scale first, so that e.g. 1.5 mA and 200 uA
        // become 1500 and 200 before subtracting, giving 1300 with prefix "uA"; ScaleY then
        // adjusts value and prefix together.
        if (CompatibleUnits(blueYUnits, redYUnits))
        {
          redY = ScaleToMicros(redY, redYUnits);
          blueY = ScaleToMicros(blueY, blueYUnits);

          // The prefix is "u" plus the last character of the red unit, e.g. "mA" gives "uA".
          prefixString = "u" + redYUnits[redYUnits.Length - 1];
          deltaYvalue = redY - blueY;
          ScaleY(ref deltaYvalue, ref prefixString);
        }

        // FormatValue picks the numeric format from the value itself.
        deltaY.Text = deltaYvalue.ToString(FormatValue(deltaYvalue), CultureInfo.InvariantCulture);
        deltaYUnit.Text = prefixString;
      }
      else
      {
        deltaY.Text = "-.--";
        deltaYUnit.Text = "";
      }
      
      // only calculate X delta if both red and blue cursors are showing
      if (cursorBlueX.Text != "-.--" && cursorRedX.Text != "-.--")
      {
        // The X delta keeps the time unit currently selected, and ScaleX may move the value and
        // its prefix to another scale.
        double deltaXvalue = redX - blueX;
        string prefix = comboBUnitTime.SelectedItem.ToString();

        ScaleX(ref deltaXvalue, ref prefix);

        deltaXUnit.Text = prefix;
        deltaX.Text = deltaXvalue.ToString(FormatValue(deltaXvalue), CultureInfo.InvariantCulture);
      }
      else
      {
        deltaX.Text = "-.--";
        deltaXUnit.Text = "";
      }
    }

    /// <summary>
    /// Runs on a background thread: it hooks handleDisconnect to the WMI watcher, filtered by
    /// EventType values 1 and 2, then polls _closing every 500 ms and unhooks and stops the watcher
    /// once the form is closing.
    /// </summary>
    private void handleDisconnectThread()
    {
      // This is a thread function and is running in background.

      WqlEventQuery EventQuery = new WqlEventQuery(
        "SELECT * FROM Win32_DeviceChangeEvent where EventType = 1 or EventType = 2");
      _watcher.EventArrived += new EventArrivedEventHandler(handleDisconnect);
      _watcher.Query = EventQuery;

      _watcher.Start();

      while (!_closing)
      {
        Thread.Sleep(500);
      }

      // Removing a newly created delegate works because delegates compare equal by target and
      // method.
      _watcher.EventArrived -= new EventArrivedEventHandler(handleDisconnect);
      _watcher.Stop();
    }

    /// <summary>
    /// Called on the WMI watcher's thread for each matching device event. Nothing is done when no
    /// monitor is in use, when firmware revision checking is off, or in automation mode.
    /// </summary>
    private void handleDisconnect(object sender, EventArrivedEventArgs e)
    {
      if (!g_setting.noPowerBox && g_device.checkFirmwareRevision && !automationMode)
      {
        // Marks the device list as stale, so the next FillDeviceMenu enumerates devices again.
        _newDeviceConnected = true;
        Console.WriteLine("Device Change Detected");

        // change threadRefresh thread status according to the different
        // types of disconnection if current device is disconnected
        if (BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(g_device,
          pmapi.Operation.SetSerialNumber, 0, 2, true), 0) == 0 && g_device.IsOpened)
        {
          // stop any current sampling runs
          if (g_device.getState() == Run.Instance())
          {
            // Sampling is stopped first and the state is polled every 500 ms until the device
            // leaves the Run state; the device is closed only after that.
            StopRun();
            while (g_device.getState() == Run.Instance())
              Thread.Sleep(500);
            g_device.getState();

            g_device.CloseDevice();

            // because the PowerBox is physically OFF, save the file now and mark Vout as off
            SaveFile(GlobalSetting.GetSettings().myDocumentsFolder + "\\PowerTool\\disconnect.pt5", null);
            g_setting.noPowerBox = true;
            g_device.disconnect();

            Reconnect(true);
            // Reconnects, arms Vout and starts a new run, then returns so the idle-device path
            // below is skipped.
            voutEnable();  // arm, but don't enable

            // retrigger a graphing sampling run
            StartRun();
            return;
          }

          g_device.CloseDevice();

          // stop the display thread activity
          g_setting.noPowerBox = true;
          g_device.disconnect();

          // try to salvage the working data file
          Reconnect(false);
          // The monitor comes back in its power-on state: the window shows its Vout as it is now.
          UpdateVoutEnable();
          return;
        }

        // When no device is open at all, a reconnect is tried and the controls are re-enabled.
        if (!g_device.IsOpened && !automationMode)
        {
          Reconnect(true);
          EnableControls();
        }
      }
    }

    /// <summary>
    /// Dispatches the system-menu command ids from MenuItems to their button handlers; any other
    /// value is ignored.
    /// </summary>
    private void WmSysCommand(int wParam)
    {
      switch (wParam)
      {
        case (int)MenuItems.IDM_HELP:
          helpMenuItem_Click(this, new EventArgs());
          break;
        case (int)MenuItems.IDM_ABOUT:
          aboutMenuItem_Click(this, new EventArgs());
          break;
        case (int)MenuItems.IDM_PARAMETERS:
          buttonParameters_Click(this, new EventArgs());
          break;
        case (int)MenuItems.IDM_DEFAULTS:
          buttonDefaults_Click(this, new EventArgs());
          break;
      }
    }

    /// <summary>
    /// The parameters and defaults menu handlers both show the About dialog, the same as
    /// aboutMenuItem_Click.
    /// </summary>
    private void parametersMenuItem_Click(object sender, EventArgs e)
    {
      About aboutdlg = new About();
      aboutdlg.ShowDialog();
    }

    private void defaultsMenuItem_Click(object sender, EventArgs e)
    {
      About aboutdlg = new About();
      aboutdlg.ShowDialog();
    }

    private void aboutMenuItem_Click(object sender, EventArgs e)
    {
      About aboutdlg = new About();
      aboutdlg.ShowDialog();
    }

    private void helpMenuItem_Click(object sender, EventArgs e)
    {
      // Select the location and open the help file
      string helpdir = Path.GetDirectoryName(Application.ExecutablePath) + "\\doc\\PowerMonitor_Manual.pdf";

      if (File.Exists(helpdir))
      {
        try
        {
          // Starting the PDF path as a process relies on the shell's file association to open it;
          // if that throws, the catch below assumes no PDF reader is installed.
          Process process = new Process();
          process.EnableRaisingEvents = false;
          process.StartInfo.FileName = helpdir;
          process.Start();
        }
        catch
        {
          if (!automationMode)
          {
            DialogResult res = MessageBox.Show("Adobe Acrobat Reader must be installed\n"
                                              + "on this computer in order to view the\n"
                                              + "PowerTool help file.\n\n"
                                              + "Do you want to download and install the\n"
                                              + "free Adobe Acrobat Reader at this time?",
                                              "Error S/N: " + g_device.SerialNumber,
                                              MessageBoxButtons.YesNo, MessageBoxIcon.Error);

            if (res == DialogResult.Yes)
            {
              // Download and Install Acrobat Reader
              Process process = new Process();
              process.EnableRaisingEvents = false;
              process.StartInfo.FileName = "http://www.adobe.com/products/acrobat/readstep2.html";
              process.Start();
            }
          }
        }
      }
      else
      {
        if (!automationMode)
          MessageBox.Show("Sorry, but file \"" + helpdir +
                          "\" could not be found.\n\nYou may want to uninstall, then reinstall, PowerTool.",
                           "Help file not found S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Resets the per-capture settings to an empty, unsaved state with no serial number;
    /// UpdateStatus must be called afterwards for the window to show them.
    /// </summary>
    private void ClearStatus()
    {
      g_setting.serialNumber = "";
      g_setting.captureDate = 0;
      g_setting.saveState = SaveState.NoData;
      g_setting.calStatus = CalibrationStatus.OK;
      g_setting.selectionData = new SelectionData();
      // Vout is reset to off here; only UpdateVoutEnable reads the real state back from the
      // device.
      g_setting.voutEnable = false; // default to VOUT off (error malfunction protection)
    }

    /// <summary>
    /// Pushes the current settings into the title bar, status strip and Vout labels; it reads only
    /// settings, so whatever ClearStatus or UpdateVoutEnable set is what appears.
    /// </summary>
    private void UpdateStatus()
    {
      Text = GlobalString.GS_FormTitle + " --" + g_setting.saveState.ToString() + "--";
      // A capture date of 0 means none; any other value is a DateTime in its ToBinary form, which
      // FromBinary turns back.
      toolStripStatusLabelDate.Text = GlobalString.GS_CAPTUREDATE + " " + ((g_setting.captureDate != 0) ? 
                                        DateTime.FromBinary(g_setting.captureDate).ToString() : "");
      toolStripStatusLabelState.Text = "Acquisition Connected ..." + " (" + g_setting.saveState.ToString() + ")";
      toolStripDropDownButtonSN.Text = "S#: " + g_setting.serialNumber;
      toolStripStatusLabelCal.Text = GlobalString.GS_CALIBRATION + g_setting.calStatus.ToString();
      labelVoutEnabled.Text = g_setting.voutEnable ? "ENABLED" : "DISABLED";
	  // When Vout is enabled, the value is shown with two decimals, as elsewhere.
	  labelVout.Text = (g_setting.voutEnable) ? g_setting.vout.ToString("N2", CultureInfo.InvariantCulture) : statusFormat(0);
      buttonVoutDisable.Text = "Vout " + ((g_setting.voutEnable) ? "Disable" : "Enable");
    }

    /// <summary>
    /// Reads the actual Vout state from the monitor into g_setting.voutEnable; UpdateStatus must
    /// run afterwards to show it.
    /// </summary>
    private void UpdateVoutEnable()
    {
        if (g_device._HVPMProtcol)
        {
            // update Vout enable status: query the PowerBox to get latest voltage setting status
            g_device._statusPacket.HVmainVoltageSetting = BitConverter.ToInt32(pmapi.PM_SendUSBPacket(g_device,
                pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);
            g_setting.voutEnable = g_device._statusPacket.HVmainVoltageSetting > 0;
        }
        else
        {
            g_device.UpdateStatus(pmapi.PacketType.oldStatus);
            // Older protocol: bit 0 of the status word clear means Vout is enabled, e.g. status
            // 0x06 gives enabled and 0x07 gives disabled.
            g_setting.voutEnable = (g_device._statusPacket.pmStatus & 1) == 0 ? true : false;
        }
    }
    private void DeleteTempFiles()
    {
      // Temporary capture files live in a subfolder named after the serial number.
      string path = g_setting.tempDirectory + "\\" + g_setting.serialNumber;
      if (Directory.Exists(path))
      {
		    DeleteAllFiles(path, "PowerBox-*.pt3.*");
		    DeleteAllFiles(path, "PowerBox-*.pt4.*");
        DeleteAllFiles(path, "PowerBox-*.cd4.*");
		    DeleteAllFiles(path, "PowerBox-*.cd5.*");
		    DeleteAllFiles(path, "PowerBox-*.pt5.*");
        // After the known temp patterns are deleted, the folder itself is removed only if no file
        // and no subfolder is left, so anything else placed there is kept.
        var folderContents = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
        var subfolders = Directory.GetDirectories(path, "*.*", SearchOption.AllDirectories);

        if (folderContents != null && folderContents.Length == 0 && 
            subfolders != null && subfolders.Length == 0)
        {
            Directory.Delete(path, true);
        }
      }
    }

    /// <summary>
    /// Sort comparison by device index: a negative result puts i first. Serials are compared by
    /// difference, and equal serials fall back to index order, e.g. serials 305 and 120 give 185,
    /// so 120 sorts first. Out-of-range indices compare as equal.
    /// </summary>
    private int DeviceCompare(int i, int j)
    {
      if (i >= deviceSerialNumbers.GetLength(0) || j >= deviceSerialNumbers.GetLength(0))
        return 0;
      int t = deviceSerialNumbers[i] - deviceSerialNumbers[j];
      if (t == 0)
        t = i - j;
      return t;
    }

    /// <summary>
    /// Swaps the two entries in both parallel arrays together, so each serial stays paired with its
    /// device instance; out-of-range indices are ignored.
    /// </summary>
    private void DeviceSwap(int i, int j)
    {
      int maxNumDevices = Math.Min(deviceSerialNumbers.GetLength(0), deviceInstances.GetLength(0));
      if (i >= maxNumDevices || j >= maxNumDevices)
        return;
      Utils.Swap<ushort>(ref deviceSerialNumbers[i], ref deviceSerialNumbers[j]);
      Utils.Swap<uint>(ref deviceInstances[i], ref deviceInstances[j]);
    }

    /// <summary>
    /// Refreshes _deviceCount and the two parallel arrays from hardware, LV devices first and HV
    /// devices appended after them. With scanning off, the arrays and count are left as they are.
    /// </summary>
    private void updateDeviceCount(bool LVonly)
    {
      // HV results go into fixed 32-entry buffers first, while the limit passed is the length of
      // the main array.
      UInt16[] HVSerialNumbers = new UInt16[32];
      UInt32[] HVDeviceInstances = new UInt32[32];

      UInt32 HVdeviceCount = 0;

      if (g_setting.deviceScanningState)
      {
        _deviceCount = pmapi.EnumerateDevices(deviceInstances, deviceSerialNumbers,
                                              (uint)deviceInstances.GetLength(0));
        if (!LVonly)
          HVdeviceCount = pmapi.HVEnumerateDevices(HVDeviceInstances, HVSerialNumbers, (uint)deviceInstances.GetLength(0));

        // Copies HV entries in behind the LV ones, e.g. with 2 LV and 1 HV devices the HV device
        // lands at index 2.
        for (uint count = _deviceCount; count < _deviceCount + HVdeviceCount; ++count)
        {
          deviceSerialNumbers[count] = HVSerialNumbers[count - _deviceCount];
          deviceInstances[count] = HVDeviceInstances[count - _deviceCount];
        }
      }

      _deviceCount += HVdeviceCount;
      if (_deviceCount > 0)
        g_setting.noPowerBox = false;
      // More than one device gets a bubble sort by serial number, using DeviceCompare and
      // DeviceSwap on the parallel arrays.
      if (_deviceCount > 1)
        GenKosaraju.Sort.BubbleSort(DeviceCompare, DeviceSwap, (int)_deviceCount);
    }

    /// <summary>
    /// Rebuilds the serial-number drop-down, skipping the rebuild while sampling runs or while the
    /// list is open so its items are not replaced under the user.
    /// </summary>
    private void FillDeviceMenu(bool LVonly)
    {
            if (_isRunning || deviceDropDownOpened)
            {
                return;
            }

            // A new device enumeration runs only after handleDisconnect has flagged a change, and
            // the flag is cleared inside the lock.
            lock (fillDeviceMenuLock)   // no need to have 2 threads do the same job
            {
                if (_newDeviceConnected)
                {
                    updateDeviceCount(LVonly);
                    _newDeviceConnected = false;
                }
                // A fresh menu replaces the old one each time rather than clearing its items.
                var newDropDown = new ToolStripDropDownMenu();
                // There seems to be a bug where making a new Items box for the older connections is 
                // not erasing the button on the form. This Assingnment should fix it
                newDropDown.DefaultDropDownDirection = ToolStripDropDownDirection.BelowRight;
                newDropDown.AutoClose = true;
                newDropDown.ShowImageMargin = false;
                newDropDown.ShowCheckMargin = false;
                toolStripDropDownButtonSN.DropDown = newDropDown;
                toolStripDropDownButtonSN.DisplayStyle = ToolStripItemDisplayStyle.Text;
                if (g_setting.deviceScanningState)
                    toolStripDropDownButtonSN.ToolTipText = (_deviceCount > 0) ? "Click to connect to a different device" :
                        "No additional devices to show";
                else
                    toolStripDropDownButtonSN.ToolTipText = "To change devices, re-enable device scanning";
                // The arrow appears only with at least one device listed and outside automation
                // mode.
                toolStripDropDownButtonSN.ShowDropDownArrow = !automationMode && _deviceCount != 0;
                statusStrip1.ShowItemToolTips = !automationMode;
                for (int i = 0; i < _deviceCount; ++i)
                {
                    ToolStripButton newButton = new ToolStripButton();
                    // The Tag holds the device instance and the Text holds its serial number,
                    // which is what the click handler compares and passes on.
                    newButton.Tag = deviceInstances[i];
                    newButton.Text = deviceSerialNumbers[i].ToString();

                    newButton.TextAlign = ContentAlignment.BottomLeft;
                    newButton.TextDirection = ToolStripTextDirection.Horizontal;
                    newButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    newButton.ToolTipText = "Connect to device #" + newButton.Text;
                    // Mono raises no DropDownItemClicked for these items, only their Click.
                    newButton.Click += (sender, e) => toolStripDropDownButtonSN_DropDownItemClicked(sender, new ToolStripItemClickedEventArgs((ToolStripItem)sender));
                    newDropDown.Items.Add(newButton);
                }
            }
    }

    /// <summary>
    /// Switches to the device with the given serial number, marshalling itself to the UI thread
    /// first. Each prompt (stop the run, keep Vout on, save data) can cancel the switch and return
    /// false. In automation mode the answers are to stop, keep Vout and not save.
    /// </summary>
    public bool Reconnect(string serno)
    {
      if (this.InvokeRequired)
        return (bool) this.Invoke(new ReconnectCallback(Reconnect), serno);

      bool ret = false;

      if (_isRunning)
      {
        if ((automationMode ? DialogResult.Yes :
             MessageBox.Show("This will stop the sampling run...\n\nContinue?", "Voluntary disconnection pending S/N: " +
                             g_device.SerialNumber, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)) == DialogResult.Yes)
          buttonStop_Click(null, null);
        else
          return ret;
      }

      // Choosing No turns Vout off before the switch, through SetHvVout when firmware revision
      // checking is on and SetVout otherwise.
      if (g_setting.voutEnable)
      {
        DialogResult res = automationMode ? DialogResult.Yes :
                           MessageBox.Show("Vout is enabled.\nDo you want to leave it that way?",
                                           "Warning S/N: " + g_device.SerialNumber,
                                           MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (res == DialogResult.No)
        {
          if (g_device.checkFirmwareRevision)
            g_device.SetHvVout(0);
          else
            g_device.SetVout(0);
          g_setting.voutEnable = false;
        }
        else if (res == DialogResult.Cancel)
          return ret;
      }

      if (g_setting.saveState == SaveState.TempSaved || g_setting.saveState == SaveState.UnSaved)
      {
        DialogResult dr = automationMode ? DialogResult.No :
          MessageBox.Show("The data have not been saved, do you want to save now?",
                          "Warning S/N: " + g_device.SerialNumber,
                          MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

        if (dr == DialogResult.Yes)
          SaveToFile();
        else if (dr == DialogResult.Cancel)
            return ret;
        // The data file is closed after the save prompt whatever the answer, unless Cancel
        // returned earlier.
        g_setting.dataFile.CloseFile();
      }

      DeleteTempFiles();

      // Teardown: close the device, reset and show empty status, clear the graph. Then the new
      // serial is set, the device opened and reconnected.
      g_device.CloseDevice();
      GC.Collect();
      ClearStatus();
      UpdateStatus();
      uiGraph.Clear();
      g_setting.noPowerBox = false;
      g_setting.serialNumber = serno;

      OpenDevice();
      UpdateStatus();
      Reconnect(true);

      // Success means a non-blank serial number is left once the reconnect is done.
      ret = g_setting.serialNumber.Trim() != "";

      return ret;
    }

    private void toolStripDropDownButtonSN_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
    {

      // Clicking the serial already in use only closes the list.
      if (e.ClickedItem.Text != g_setting.serialNumber)
      {
             // the next function changes the setting in the local system
             Reconnect(e.ClickedItem.Text);
 
             // Reconnect sets the serial number only once the device has been
             // reopened, so the button text is refreshed here afterwards.
             toolStripDropDownButtonSN.Text = "S#: " + g_setting.serialNumber;
      }

      toolStripDropDownButtonSN.DropDown.Close();
    }

    private void toolStripDropDownButtonSN_DropDownClosed(object sender, EventArgs e)
    {
      // This flag and its twin in DropDownOpened make FillDeviceMenu skip rebuilding while the
      // list is shown.
      deviceDropDownOpened = false;
    }

    private void toolStripDropDownButtonSN_DropDownOpened(object sender, EventArgs e)
    {
      deviceDropDownOpened = true;
    }

    private void toolStripDropDownButtonSN_MouseEnter(object sender, EventArgs e)
    {
      // Hovering over or pressing the button refills the list with LV and HV devices, so it is
      // current before it opens.
      FillDeviceMenu(false);
    }

    private void toolStripDropDownButtonSN_MouseDown(object sender, MouseEventArgs e)
    {
      FillDeviceMenu(false);
    }

    /// <summary>
    /// Marshals to the UI thread when needed, then sets visibility there.
    /// </summary>
    public void SetVisible(bool visible)
    {
      if (this.InvokeRequired)
        this.Invoke(new SetVisibleCallback(SetVisible), visible);
      else
        Visible = visible;
    }

    /// <summary>
    /// Marshals to the UI thread; any value other than Normal, Minimized or Maximized is ignored.
    /// </summary>
    public void SetWindowState(FormWindowState windowState)
    {
      if (this.InvokeRequired)
        this.Invoke(new SetWindowStateCallback(SetWindowState), windowState);
      else if (windowState == FormWindowState.Normal || windowState == FormWindowState.Minimized ||
               windowState == FormWindowState.Maximized)
        WindowState = windowState;
    }

      

    public void RefreshForm()
    {
        if (this.InvokeRequired)
      {
        this.Invoke(new RefreshFormCallback(RefreshForm));
      }
      else
      {
         

        checkBLegAux.Checked = true;
        // Each legend box is ticked when its channel bit is set in the capture mask.
        checkBLegMain.Checked = ((g_setting.captureDataMask & g_setting.chanMain) != 0);
        checkBLegUsb.Checked = ((g_setting.captureDataMask & g_setting.chanUSB) != 0);
        checkBLegAux.Checked = ((g_setting.captureDataMask & g_setting.chanAux) != 0);

        // Only the radio button matching the device's voltage channel ends up checked.
        radioVoltageMain.Checked = (g_device._voltChannel == Channel.Main);
        radioVoltageAux.Checked = (g_device._voltChannel == Channel.Aux);
        radioVoltageUSB.Checked = (g_device._voltChannel == Channel.USB);

        SetCheckAll();
        EnableControls();
        uiGraph.ChangeScale();
        uiGraph.Invalidate();
        Refresh();
      }
    }
 
      // releases any items that were used in the form and then closes it
      public void CloseForm(bool writeIniFile)
    {
      // Tells the refresh thread to stop, then waits, joining up to 10 seconds at a time until
      // threadRefresh becomes null. This wait runs on the calling thread, before any marshalling.
      bRunThreadRefresh = false;
      while (threadRefresh != null)
        threadRefresh.Join(10000);

      if (this.InvokeRequired)
        this.Invoke(new CloseFormCallback(CloseForm), writeIniFile);
      else
      {
        this.writeIniFile = writeIniFile;
        // Close is queued with BeginInvoke rather than called directly, so it runs after the
        // current message has been handled.
        this.BeginInvoke(new MethodInvoker(Close));
      }
    }

    /// <summary>
    /// Clicks a button programmatically from any thread. PerformClick raises nothing on a disabled
    /// button, so a disabled button is enabled for the click and put back afterwards.
    /// </summary>
    public void ButtonClick(System.Windows.Forms.Button button)
    {
      if (button.InvokeRequired)
        this.Invoke(new ButtonClickCallback(ButtonClick), button);
      else
      {
        bool eflag = button.Enabled;

        if (button.Enabled == false) // workaround for when button is disabled
          button.Enabled = true;

        button.PerformClick();

        if (button.Enabled != eflag)
          button.Enabled = eflag;
      }
    }
    /// <summary>
    /// Delegate types used with Invoke to rerun the matching method on the UI thread.
    /// </summary>
    private delegate void ButtonClickCallback(System.Windows.Forms.Button button);

    private delegate void CloseFormCallback(bool writeIniFile);

    private delegate void LoadFileCallback(string fileName);

    private delegate bool ReconnectCallback(string serno);

    private delegate void RefreshFormCallback();

    private delegate void SetVisibleCallback(bool visible);

    private delegate void SetWindowStateCallback(FormWindowState windowState);

    public delegate DialogResult ShowMessage();

    internal delegate bool StartRunCallback();

    private delegate void StopRunCallback();

    private delegate void updateDevicesCallback();

    #region FormPowerTool Events

    private void FormPowerTool_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Automation is told first, then the whole application exits.
      if (automationMode)
        Automation.instance.ApplicationClosed();
      Application.Exit();
    }

    private delegate ProgressDlg NewProgressDlgCallback();
    /// <summary>
    /// Creates and shows a progress dialog on the UI thread. ShowDialog blocks until the dialog
    /// closes, so the dialog returned has already been closed, and a caller on another thread waits
    /// inside Invoke as long.
    /// </summary>
    public ProgressDlg NewProgressDlg()
    {
      ProgressDlg dlg = null;
      if (this.InvokeRequired)
        dlg = (ProgressDlg)this.Invoke(new NewProgressDlgCallback(NewProgressDlg));
      else
      {
        dlg = new ProgressDlg();
        if (dlg != null) dlg.ShowDialog();
      }
      return dlg;
    }


    #endregion

      private void label48_Click(object sender, EventArgs e)
      {

      }

      private void buttonReset_Click(object sender, EventArgs e)
      {
          // Asks first because the reset may drop the connection; only Yes resets.
          var result = MessageBox.Show("Resetting the Power Monitor may cause a disconnection. " +
                            "Are you sure to want to reset the Power Monitor?", " S/N: " + g_device.SerialNumber,
                            MessageBoxButtons.YesNo);

          if (DialogResult.Yes == result)
          {
              Device.Instance().Reset();
          }
      }

      private void labelInstPower_Click(object sender, EventArgs e)
      {

      }

      private void buttonParameters_MouseClick(object sender, MouseEventArgs e)
      {

      }

      /// <summary>
      /// Refused while sampling runs. The run state stays Config while the modal config window is
      /// open.
      /// </summary>
      private void buttonConfig_Click(object sender, EventArgs e)
      {
          if (g_setting.runState == RunState.Running)
          {
              MessageBox.Show("Cannot enter config mode while running");
              return;
          }
          g_setting.runState = RunState.Config;

          PowerTool.Dialog.ConfigWindow dlg = new PowerTool.Dialog.ConfigWindow();
          dlg.ShowDialog();
          // After the config window closes, sampling is put back to its default mode and the Vout
          // state is read again from the device, since the settings may have changed it.
          g_device.SetSampleDataMeasurement(SampleMode.Default);

          UpdateVoutEnable();
          
          g_setting.runState = RunState.Stopped;
      }

      private void buttonParameters_Click_1(object sender, EventArgs e)
      {
          try
          {
              SetParameters sP = new SetParameters();
              // The button stays disabled while the modal dialog is open, then is re-enabled
              // outside automation mode.
              this.buttonParameters.Enabled = false;
              sP.ShowDialog();
              this.buttonParameters.Enabled = !automationMode;
          }
          catch (Exception ehere)
          {
              // Rethrows as a plain Exception carrying only the message; the original type and
              // stack trace are not kept.
              throw new Exception(ehere.Message);
          }

      }

        private void checkBoxForceLV_CheckStateChanged(object sender, EventArgs e)
        {
          // Copies the checkbox state straight into the device.
          g_device._forceLvBehavior = checkBoxForceLV.Checked;
        }

      private void panelMain_Paint(object sender, PaintEventArgs e)
      {

      }

      private void groupBLegend_Enter(object sender, EventArgs e)
      {

      }

      private void label3_Click(object sender, EventArgs e)
      {

      }

      /// <summary>
      /// Reads the radio group in fixed order and returns the first checked mode; with none of the
      /// four checked it returns Sync.
      /// </summary>
      private UsbPassthroughMode GetUsbMode()
      {
        return (rbUsbAuto.Checked) ? UsbPassthroughMode.Auto :
               (rbUsbOn.Checked) ? UsbPassthroughMode.On :
               (rbUsbOff.Checked) ? UsbPassthroughMode.Off :
               (rbUsbTrigger.Checked) ? UsbPassthroughMode.Trigger : UsbPassthroughMode.Sync;
      }

      /// <summary>
      /// Exports part or all of the loaded data: the options dialog gives range and stride, a save
      /// dialog gives the file, and the file extension picks the writer.
      /// </summary>
      private void DebugExportButton_Click(object sender, EventArgs e)
      {
        if (g_setting.dataFile == null)
        {
          if (!automationMode)
            MessageBox.Show("No data to export");
          return;
        }

        // First, ask the user for the export range and granularity
        var dlg = new FormExportOptions();
        dlg.ShowDialog();
        if (dlg.Cancelled)
          return;

        uint stride = dlg.Granularity;

        var currentDir = Directory.GetCurrentDirectory();
        var saveFileDialog1 = new SaveFileDialog();
        saveFileDialog1.RestoreDirectory = true;
        saveFileDialog1.InitialDirectory = (g_setting.lastExportDirectory != "") ? g_setting.lastExportDirectory : ".";
        if (!Directory.Exists(saveFileDialog1.InitialDirectory))
            saveFileDialog1.InitialDirectory = ".";
        saveFileDialog1.Filter = dlg.FileFilter;
        // Everything from the first '.' in the data file path is dropped and the bare name is
        // suggested, e.g. "C:\data\run1.pt5" gives "run1".
        var srcFile = g_setting.dataFile.FileName.Substring(0, g_setting.dataFile.FileName.IndexOf('.'));
        saveFileDialog1.FileName = Path.GetFileNameWithoutExtension(srcFile + ".pt6");
        if (saveFileDialog1.ShowDialog(this) != DialogResult.OK) return;
        string fileName = saveFileDialog1.FileName;

        // The wait cursor is set on both the form and the application; the previous values are
        // kept so they can be put back.
        var waitCursor = this.Cursor;
        Cursor.Current = this.Cursor = Cursors.WaitCursor;
        var waitCursor2 = this.UseWaitCursor;
        Application.UseWaitCursor = this.UseWaitCursor = true;

        bool entireRange = dlg.EntireRange;
        double t1, t2;
        int sr = g_setting.hwSampleRate;
        int di = comboBUnitTime.SelectedIndex;
        // The factor converts graph units of the selected time unit into seconds, as the sample
        // indices below assume.
        var factor = timeFactors[di];
        if (entireRange)
        {
          t1 = 0;
          t2 = GlobalSetting.GetSettings().selectionData.sampleTime;
        }
        else
        {
          // A zoom selection rectangle takes priority; without one, the visible span of the time
          // axis is used.
          if (uiGraph.MainPane.ZoomSelRect != null)
          {
            t1 = uiGraph.MainPane.ZoomSelRect.RectCur.Left * factor;
            t2 = uiGraph.MainPane.ZoomSelRect.RectCur.Right * factor;
          }
          else
          {
            t1 = uiGraph.MainPane.XTimeAxis.StartPoint * factor;
            t2 = uiGraph.MainPane.XTimeAxis.EndPoint * factor;
          }
        }

        // Seconds become sample indices at the hardware rate, e.g. 2.0 s at 5000 samples/s gives
        // index 10000; the cast truncates fractions.
        ulong indexStart = (ulong)(t1 * sr);
        ulong indexEnd   = (ulong)(t2 * sr);

        // ".csv" goes to WriteCSVFile with the stride; ".pt4" goes to the PT5 writer; any other
        // extension is reported unless in automation mode.
        if (fileName.ToLower().EndsWith(".csv"))
          WriteCSVFile(fileName, indexStart, indexEnd, stride);
        else if (fileName.ToLower().EndsWith(".pt4"))
          FileExport.WritePT5File(fileName, indexStart, indexEnd, g_setting);
        else
          if (!automationMode)
            MessageBox.Show("Unknown file format");

        Application.UseWaitCursor = this.UseWaitCursor = waitCursor2;
        Cursor.Current = this.Cursor = waitCursor;
        // The directory is remembered only if the file was actually written; the process's current
        // directory is restored because the file dialogs may change it.
        if (File.Exists(saveFileDialog1.FileName))
          g_setting.lastExportDirectory = Path.GetDirectoryName(saveFileDialog1.FileName);
        Directory.SetCurrentDirectory(currentDir);
      }

      /// <summary>
      /// Loads a PT4 or PT3 file into the window after offering to save unsaved data. Cancel at
      /// that prompt aborts, and automation mode skips saving.
      /// </summary>
      private void ButtonDebugImport_Click(object sender, EventArgs e)
      {
        var currentDir = Directory.GetCurrentDirectory();
        if (g_setting.saveState == SaveState.UnSaved || g_setting.saveState == SaveState.TempSaved)
        {
          DialogResult result = automationMode ? DialogResult.No :
            MessageBox.Show("Current data have not been saved, do you want to save now?",
                            "Warning S/N: " + g_device.SerialNumber,
                            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

          if (result == DialogResult.Cancel)
          {
            Directory.SetCurrentDirectory(currentDir);
            return;
          }
          else if (result == DialogResult.Yes)
            SaveToFile();

        }

        OpenFileDialog openFileDialog1 = new OpenFileDialog();
        openFileDialog1.RestoreDirectory = true;
        openFileDialog1.InitialDirectory = ".";
        // Starts in the last used open directory when it still exists, otherwise in the current
        // directory.
        if (g_setting.lastOpenDirectory != "" && Directory.Exists(g_setting.lastOpenDirectory))
          openFileDialog1.InitialDirectory = g_setting.lastOpenDirectory;
        openFileDialog1.Filter = "PowerTool 4.0 data file (PT4)|*.pt4|PowerTool 3.0 data file (PT3)|*.pt3";

        if (openFileDialog1.ShowDialog() == DialogResult.OK)
        {
          LoadDataFile(openFileDialog1.FileName);
          if (File.Exists(openFileDialog1.FileName))
            g_setting.lastOpenDirectory = Path.GetDirectoryName(openFileDialog1.FileName);
        }
        Directory.SetCurrentDirectory(currentDir);
        // The capture status is refreshed even when no file was picked.
        updateCaptureStatus();
      }

      /// <summary>
      /// Each handler reads the whole radio group through GetUsbMode rather than its own button, so
      /// the device always gets the mode of whichever button ends up checked.
      /// </summary>
      private void rbUsbOn_CheckedChanged(object sender, EventArgs e)
      {
        g_device.SetUsbPassthroughMode(GetUsbMode());
      }

      private void rbUsbAuto_CheckedChanged(object sender, EventArgs e)
      {
        g_device.SetUsbPassthroughMode(GetUsbMode());
      }

      private void groupBox1_Enter(object sender, EventArgs e)
      {

      }

      private void toolStripDropDownButtonSN_Click(object sender, EventArgs e)
      {

      }

      private void rbUsbTrigger_CheckedChanged(object sender, EventArgs e)
      {

      }

      private void labelVout_Click(object sender, EventArgs e)
      {

      }

      private void rbUsbOff_CheckedChanged(object sender, EventArgs e)
      {
        g_device.SetUsbPassthroughMode(GetUsbMode());
      }

      private void toolStripStatusLabelCal_Click(object sender, EventArgs e)
      {

      }

      private void labelStatsAvgCur_Click(object sender, EventArgs e)
      {

      }

      private void labelStatsConsEnergy_Click(object sender, EventArgs e)
      {

      }

      private void labelHWrev_Click(object sender, EventArgs e)
      {

      }

      private void btnStatsWindow_Click(object sender, EventArgs e)
      {
          try
          {
              // Show is modeless and returns at once, so the button is disabled only for the
              // moment it takes to open the window.
              this.btnStatsWindow.Enabled = false;
              this.statWindow.Show();
              this.btnStatsWindow.Enabled = !automationMode;
          }
          catch (Exception ehere)
          {
              throw new Exception(ehere.Message);
          }
      }


  } // end of class FormPowerTool : Form
} // end of namespace PowerTool
