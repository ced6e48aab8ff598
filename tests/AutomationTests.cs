using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// The program driven through its Automation API, as another program does, on the simulated
    /// monitor 20001 at 4.0 V over 10 ohm.
    /// </summary>
    public class AutomationTests
    {
        private static Automation NewAutomation()
        {
            Fresh.Monitor(open: false);
            GlobalSetting set = GlobalSetting.GetSettings();
            set.serialNumber = "";
            set.loadFileName = null;
            set.noPowerBox = false;
            set.tempDirectory = Path.Combine(set.myDocumentsFolder, "PowerTool");
            set.exitCode = ExitCode.Success;
            set.captureDataMask = 0x1777;
            set.keepPower = false;
            set.runMode = RunMode.GUI;
            FormPowerTool.instance = null;
            return new Automation();
        }

        private static void Release()
        {
            FormPowerTool.automationMode = false;
            Automation.instance = null;
            GlobalSetting.GetSettings().runMode = RunMode.GUI;
        }

        [Fact]
        public void NoGuiSessionStartsStopsAndReadsSamples()
        {
            Automation automation = NewAutomation();
            bool stopped = false;
            bool closed = false;
            automation.OnSampleStopped += () => stopped = true;
            automation.OnApplicationClosed += exitCode => closed = true;
            try
            {
                Assert.True(automation.OpenApplication(false, 60u, false));
                Assert.True(automation.ConnectDevice(20001));
                automation.MainOutputVoltageSetting = 4.0f;
                automation.EnableMainOutputVoltage = true;
                automation.TriggerSetting = "ATA";
                Assert.True(automation.StartSampling(0u));
                Thread.Sleep(2000);
                Assert.True(automation.StopSampling(0u));
                for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && !stopped; )
                    Thread.Sleep(50);
                Assert.True(stopped);

                Sample[] samples;
                Assert.True(automation.GetSamples(1000, 10, out samples));
                Assert.InRange(samples[5].mainCurrent, 399.5f, 400.5f);
                Assert.InRange(samples[5].mainVoltage, 3.99f, 4.01f);
            }
            finally
            {
                automation.CloseApplication(false, 10u);
                Release();
            }
            Assert.True(closed);
        }

        [Fact]
        public void GuardedCallWithoutMonitorThrowsOrGivesItsDefault()
        {
            Automation automation = NewAutomation();
            try
            {
                Assert.Throws<DeviceNotConnectedException>(() => automation.PowerUpTime);
                automation.ExceptionsAreEnabled = false;
                Assert.Equal(0, automation.PowerUpTime);
            }
            finally
            {
                Release();
            }
        }
    }
}
