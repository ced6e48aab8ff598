using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// The tests share one process: what one leaves behind (a run still stopping, a data file, a
    /// count, automation) is put back as a new start has it, with the simulated monitor attached
    /// over 10 ohm, and opened unless asked otherwise.
    /// </summary>
    internal static class Fresh
    {
        public static Device Monitor(string monitor = "20001", bool open = true)
        {
            Environment.SetEnvironmentVariable("POWERTOOL_SIM_MONITORS", monitor);
            Environment.SetEnvironmentVariable("POWERTOOL_SIM_LOAD_OHMS", "10");
            FormPowerTool.automationMode = false;
            Automation.instance = null;
            GlobalSetting setting = GlobalSetting.GetSettings();
            setting.runMode = RunMode.GUI;
            if (setting.dataFile != null)
            {
                setting.dataFile.CloseFile();
                setting.dataFile = null;
            }
            setting.saveState = SaveState.NoData;
            setting.lCurBufferPos = 0;
            setting.curvePointCount = 0;
            setting.newCurBuffer = null;
            setting.selectionData = new SelectionData();

            Device device = Device.Instance();
            device.AttachEvent(null, null);
            Thread reader = (Thread)typeof(Device).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            if (reader != null && reader.IsAlive)
            {
                device.StopCapture();
                ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(device._MonsoonDll.gethandle(), "stopSampling"), typeof(Win32.Stop)))();
                reader.Join(5000);
            }
            if (device.IsOpened)
            {
                device.CloseDevice();
            }
            device._stopping = false;
            device.Refresh();
            if (open)
            {
                Assert.True(device.OpenDevice(monitor.Split(':')[0]));
            }
            return device;
        }
    }
}
