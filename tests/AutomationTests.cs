/*
 * Drives the program through its Automation API against simulated monitors. Each test builds a
 * fresh Automation with NewAutomation and undoes the shared static state with Release in a finally
 * block, so a failed assert can't leak state into the next test. Results are checked through call
 * return values, through counters that lambdas on the Automation events update, and through
 * samples read back after each capture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// The program driven through its Automation API, as another program does, on simulated
    /// monitors over 10 ohm.
    /// </summary>
    public class AutomationTests
    {
        /// <summary>
        /// The string goes to Fresh.Monitor with open: false; it is one serial by default, or a
        /// comma-separated list such as "20001,20002" for two monitors. The settings object from
        /// GetSettings is shared, so every field a test may change is put back here before the
        /// Automation is built.
        /// </summary>
        private static Automation NewAutomation(string monitors = "20001")
        {
            Fresh.Monitor(monitors, open: false);
            GlobalSetting set = GlobalSetting.GetSettings();
            set.serialNumber = "";
            set.loadFileName = null;
            set.noPowerBox = false;
            set.tempDirectory = Path.Combine(set.myDocumentsFolder, "PowerTool");
            set.exitCode = ExitCode.Success;
            set.captureDataMask = 0x1777;
            set.keepPower = false;
            set.runMode = RunMode.GUI;
            // Cleared before construction so the new Automation finds no window left over from an
            // earlier test.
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
        public void NoGuiSessionOnTheSecondOfTwoMonitorsRunsTwoCaptures()
        {
            Automation automation = NewAutomation("20001,20002");
            int stops = 0;
            bool disconnected = false;
            bool closed = false;
            // Handlers are attached before OpenApplication, so the counters and flags see every
            // event raised from then on.
            automation.OnSampleStopped += () => stops++;
            automation.OnDeviceDisconnected += () => disconnected = true;
            automation.OnApplicationClosed += exitCode => closed = true;
            try
            {
                Assert.True(automation.OpenApplication(false, 60u, false));
                Assert.True(automation.ConnectDevice(20002));
                automation.TriggerSetting = "ATA";
                ulong start = 0;
                foreach (float volts in new[] { 3.7f, 4.2f })
                {
                    automation.MainOutputVoltageSetting = volts;
                    automation.EnableMainOutputVoltage = true;
                    // The count before this pass lets the wait below look for exactly one new
                    // OnSampleStopped per capture.
                    int stopsBefore = stops;
                    Assert.True(automation.StartSampling(0u));
                    Thread.Sleep(2000);
                    Assert.True(automation.SampleIsRunning);
                    Assert.True(automation.StopSampling(0u));
                    // Polls every 50 ms for up to 5 s and ends as soon as stops changes, because a
                    // true from StopSampling is not taken here as proof that the event has already
                    // fired.
                    for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && stops == stopsBefore; )
                        Thread.Sleep(50);
                    Assert.Equal(stopsBefore + 1, stops);

                    // Each capture adds its samples after the ones before, at volts over 10 ohm.
                    Sample[] samples;
                    // Reads 10 samples from 1000 into this capture; start is the previous
                    // TotalSampleCount, so the second pass reads past the first capture's samples.
                    // At 3.7 V over 10 ohm the current is 370 mA, so samples[5] must read between
                    // 369.5 and 370.5; at 4.2 V it must read 420 ± 0.5.
                    Assert.True(automation.GetSamples(start + 1000, 10, out samples));
                    Assert.InRange(samples[5].mainCurrent, volts * 100 - 0.5f, volts * 100 + 0.5f);
                    Assert.InRange(samples[5].mainVoltage, volts - 0.01f, volts + 0.01f);
                    start = automation.TotalSampleCount;
                }
                // The capture's path carries the serial of the monitor connected above.
                Assert.Contains(@"PowerTool\20002\", automation.FileName);
                Assert.False(disconnected);
                Assert.True(automation.DisconnectDevice());
            }
            finally
            {
                automation.CloseApplication(false, 10u);
                Release();
            }
            // Checked after the finally block because the flag is set by the event that
            // CloseApplication raises.
            Assert.True(closed);
        }

        [Fact]
        public void NoGuiStartWithoutItsTempFolderFails()
        {
            Automation automation = NewAutomation();
            GlobalSetting set = GlobalSetting.GetSettings();
            try
            {
                Assert.True(automation.OpenApplication(false, 60u, false));
                Assert.True(automation.ConnectDevice(20001));
                // A file stands where the temporary capture's folder would be made.
                set.dataFile = null;
                // GetTempFileName creates an empty file and returns its path, so the temp
                // directory setting now names a file; the start must fail and leave nothing
                // running, yet stopping still reports true.
                set.tempDirectory = Path.GetTempFileName();
                Assert.False(automation.StartSampling(0u));
                Assert.False(automation.SampleIsRunning);
                Assert.True(automation.StopSampling(0u));
            }
            finally
            {
                automation.CloseApplication(false, 10u);
                Release();
            }
        }

        [Fact]
        public void GuardedCallWithoutMonitorThrowsOrGivesItsDefault()
        {
            Automation automation = NewAutomation();
            try
            {
                // No monitor is connected, so the guarded getter throws while exceptions are
                // enabled; once they are disabled, the same getter returns the default 0.
                Assert.Throws<DeviceNotConnectedException>(() => automation.PowerUpTime);
                automation.ExceptionsAreEnabled = false;
                Assert.Equal(0, automation.PowerUpTime);
                // Before the window is opened there is none to size.
                automation.Width = 800;
                Assert.Equal(0, automation.Width);
            }
            finally
            {
                Release();
            }
        }
    }
}
