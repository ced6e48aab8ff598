using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Device is one instance for the whole process, so no two tests may drive it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerTool.Tests
{
    /// <summary>
    /// The device link on the simulated monitor 20001 (a high-voltage one where named) with a 10
    /// ohm load.
    /// </summary>
    public class DeviceTests
    {
        [Theory]
        [InlineData("20001")]
        [InlineData("30001:HV")]
        public void CaptureGivesTheCurrentOfTheLoad(string monitor)
        {
            Device device = Fresh.Monitor(monitor);
            Assert.Equal(monitor.EndsWith(":HV"), device.checkHardwareModel);
            Assert.True(device.SetHvVout(4 * 0x100000));

            device.StartCapture(0);
            List<CalibratedObs> observations = new List<CalibratedObs>();
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && observations.Count < 2000; Thread.Sleep(50))
            {
                List<byte[]> packets = new List<byte[]>();
                device.GetDataFromQueue(ref packets);
                // As the window reads them: high-voltage packets in their own form.
                foreach (byte[] packet in packets)
                {
                    if (device.checkHardwareModel)
                        device._engine.processUSBPacket(device.SwizzleUSB(packet));
                    else
                        device._engine.processLVUSBPacket(device.SwizzleUSB(packet));
                }
                ArrayList list = device._engine.GetCalObsList();
                if (list != null)
                    observations.AddRange(list.Cast<CalibratedObs>().Where(o => !o.isMissing));
            }
            // Stopped as the program stops: the flag, then the sample library's stopSampling.
            device._stopping = true;
            ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(device._MonsoonDll.gethandle(), "stopSampling"), typeof(Win32.Stop)))();
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && !(device.getState() is Stopped && !device._stopping); )
                Thread.Sleep(50);

            Assert.True(observations.Count >= 2000);
            // 4 V over 10 ohm; the engine gives milliamps.
            Assert.InRange(observations.Average(o => o.avgMainCurrent), 399.5f, 400.5f);
            Assert.InRange(observations.Average(o => o.avgMainVoltage), 3.99f, 4.01f);
        }

        [Fact]
        public void StatusPacketIsFramedAndReadsBackFromTheFileBlock()
        {
            Device device = Fresh.Monitor();
            byte[] buf = new byte[128];
            pmapi.Purge(device._handle);
            Assert.Equal(0, pmapi.GetPacket(device._handle, buf, 50));
            Assert.Equal((uint)Win32.ERROR_IO_PENDING, pmapi.GetLastError());

            // The monitor answers a stop packet with its status.
            Assert.True(pmapi.SendStopPacket(device._handle) > 0);
            int length = pmapi.GetPacket(device._handle, buf, 1000);
            Assert.Equal(pmapi.LVstatusPacketSize, length);
            Assert.True(pmapi.IsValidPacket(buf));
            pmapi.StatusPacket status = pmapi.MakeStatusPacket(buf);
            Assert.Equal(20001, status.serialNumber);
            Assert.Equal(Protocol.PickupHardwareRevision(buf), status.hardwareRevision);

            // A data file's status block holds the same bytes, and reads back to the same status.
            string file = Path.Combine(Path.GetTempPath(), "DeviceTests.pt5");
            DataFileOperator writer = new DataFileOperator(file, FileMode.Create, false, false);
            byte[] block;
            using (MemoryStream stream = new MemoryStream())
            {
                writer.writeField(status, new BinaryWriter(stream));
                block = stream.ToArray();
            }
            writer.CloseFile();
            File.Delete(file);
            File.Delete(DataFileOperator.cd5_from_pt5(file));
            Assert.Equal(buf.Take(length), block.Take(length));
            Assert.Equal(status, pmapi.MakeStatusPacket(block));

            buf[30]++;
            Assert.False(pmapi.IsValidPacket(buf));
        }

        [Fact]
        public void EngineResetTakesTheUsbCoarseZeroOffsetFromItsOwnField()
        {
            Device device = Fresh.Monitor();
            Assert.True(device.SetUSBCoarseZeroOffset(7));
            device._statusPacket.usbCoarseResistorOffset = 3;

            // As a data file sets up its engine.
            SampleEngine engine = new SampleEngine(device.statusBuffer, 1, false, true, false, true);
            engine.Reset();

            Assert.Equal(7f, typeof(SampleEngine).GetField("_usbCoarseZeroOffset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine));
        }

        [Fact]
        public void SetterFailsWhenTheReadBackDiffers()
        {
            Device device = Fresh.Monitor();
            Assert.True(device.setDacCalLow(0xE100));
            // The register holds 16 bits, so the value does not come back.
            Assert.False(device.setDacCalLow(0x1E200));
            Assert.Equal(0xE200, device._statusPacket.dacCalLow);
        }

        [Fact]
        public void TheSerialMenuConnectsTheChosenMonitor()
        {
            Device device = Fresh.Monitor("20001,20002", open: false);
            GlobalSetting setting = GlobalSetting.GetSettings();
            setting.serialNumber = "20001";
            setting.tempDirectory = Path.GetTempPath();
            setting.voutEnable = setting.startWithVout = false;
            Assert.True(device.OpenDevice("20001"));
            FormPowerTool form = new FormPowerTool();

            // The S# drop-down as the mouse opens it, then a click on the other monitor.
            typeof(FormPowerTool).GetMethod("FillDeviceMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
            form.toolStripDropDownButtonSN.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "20002").PerformClick();

            Assert.Equal("20002", setting.serialNumber);
            Assert.True(device.IsOpened);
            Assert.Equal("20002", device.SerialNumber);
        }
    }
}
