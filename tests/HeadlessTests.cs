using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// Captures at the console (/NOGUI) on the simulated monitor 20001 at 4.0 V over 10 ohm, which
    /// draws 400 mA, 1600 mW.
    /// </summary>
    public class HeadlessTests
    {
        private static string captureFile;
        private static int captureExitCode;

        public HeadlessTests()
        {
            if (captureFile == null)
            {
                captureFile = Path.Combine(Path.GetTempPath(), "HeadlessTests.pt5");
                captureExitCode = Run("/TRIGGER=ETC5000", "/SAVEFILE=@" + captureFile, "/VOUT=4.0", "/SERIAL=20001", "/TESTMAXPOWER=2000");
            }
        }

        /// <summary>
        /// Runs the program as PowerToolCmd does, with the settings a fresh start has.
        /// </summary>
        private static int Run(params string[] args)
        {
            // As a new process finds it: the monitor closed and not stopping.
            Device device = Fresh.Monitor(open: false);
            GlobalSetting set = GlobalSetting.GetSettings();
            set.exitCode = ExitCode.Success;
            set.noPowerBox = false;
            set.loadFileName = null;
            set.saveFileName = null;
            set.keepPower = false;
            set.exitFile = null;
            set.tempDirectory = Path.Combine(set.myDocumentsFolder, "PowerTool");
            set.captureDataMask = 0x1777;
            set.testMinMainPower = float.MinValue;
            set.testMaxMainPower = float.MaxValue;
            set.hwSampleRate = 5000;
            set.swSampleRate = 5000f;
            int exitCode = Program.Main(new[] { "/NOGUI", "/NOEXITWAIT" }.Concat(args).ToArray());
            // The monitor's read thread reports its stop a little after the run returns.
            Thread reader = (Thread)typeof(Device).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            if (reader != null)
            {
                reader.Join(10000);
            }
            // The run leaves its data and status handlers on the monitor; a process would end here.
            device.AttachEvent(null, null);
            return exitCode;
        }

        [Fact]
        public void CaptureWritesAFileThatReadsBack()
        {
            Assert.Equal((int)ExitCode.Success, captureExitCode);

            DataFileOperator file = new DataFileOperator(captureFile, FileMode.Open, false, false);
            PowerToolBinData header = new PowerToolBinData();
            file.ReadConfigSectionPt5(ref header);
            newDataFileBuffer buffer = new newDataFileBuffer();
            file.ReadSamplesBuffer(0, buffer, 1);
            file.CloseFile();

            Assert.Equal(0x1777, GlobalSetting.GetSettings().captureDataMask);
            // The samples that come while the run stops are saved as well.
            Assert.InRange(header.totalCount, 5000ul, 10000ul);
            Assert.Equal(header.totalCount, buffer.PointCount);
            // Point order: min, avg, max power, then current, then voltage.
            Assert.InRange(buffer.GetPoint(100).Point[4], 399.5f, 400.5f);
            Assert.InRange(buffer.GetPoint(100).Point[7], 3.99f, 4.01f);
        }

        [Fact]
        public void CaptureSwitchesVoutOffAtTheEnd()
        {
            Assert.Equal((int)ExitCode.Success, captureExitCode);
            Assert.Equal(0, SimulatedMonitor.Get(20001).Register("MainVoltage"));
        }

        [Fact]
        public void SavedFileAboveTheLimitFailsWithoutHardware()
        {
            Assert.Equal((int)ExitCode.LoadFileFailureTestMinMaxPower,
                Run("/NOHARDWARE", "/LOADFILE=" + captureFile, "/TESTMAXPOWER=1000"));
        }

        [Fact]
        public void CaptureBelowTheLimitFails()
        {
            string file = Path.Combine(Path.GetTempPath(), "HeadlessTests-min.pt5");
            Assert.Equal((int)ExitCode.TestMinMaxPowerFailureInCaptureData,
                Run("/TRIGGER=ETC5000", "/SAVEFILE=@" + file, "/VOUT=4.0", "/SERIAL=20001", "/TESTMINPOWER=2000"));
            File.Delete(file);
            File.Delete(DataFileOperator.cd5_from_pt5(file));
        }

        [Fact]
        public void CaptureWithoutSaveFileIsRefused()
        {
            Assert.Equal((int)ExitCode.SaveFileError, Run("/TRIGGER=ETC5000", "/VOUT=4.0"));
        }
    }
}
