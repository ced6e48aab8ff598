using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// Runs started as the RUN button starts them, on the simulated monitor 20001 at 3.7 V over
    /// 10 ohm (370 mA, 5000 samples a second), each ended by its stop trigger.
    /// </summary>
    public class TriggerRunTests
    {
        private readonly GlobalSetting setting = GlobalSetting.GetSettings();
        private readonly FormPowerTool form = new FormPowerTool();
        private readonly Device device = Fresh.Monitor();

        public TriggerRunTests()
        {
            // The window's controls as Restore Defaults sets them; the form is never shown.
            typeof(FormPowerTool).GetMethod("DefaultSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            Assert.True(device.SetHvVout((int)(3.7 * 0x100000)));
            setting.tempDirectory = Path.GetTempPath();
            setting.tempFile = "TriggerRunTests_" + Guid.NewGuid().ToString("N") + ".pt5";
        }

        private void SetTrigger(string code)
        {
            setting.triggerSettingCode = code;
            setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(code);
            Controller.CalTriggerClass(ref setting.trggStart, ref setting.trggStop, setting.triggerSettingStruct);
        }

        /// <summary>
        /// Runs with the trigger code until the run stops itself; automation mode keeps the start
        /// from asking about Vout. Returns the points captured.
        /// </summary>
        private int Run(string code)
        {
            SetTrigger(code);
            FormPowerTool.automationMode = true;
            try
            {
                Assert.True(form.StartRun());
            }
            finally
            {
                FormPowerTool.automationMode = false;
            }
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 10000 && !device._stopping; )
                Thread.Sleep(20);
            Assert.True(device._stopping, "the stop trigger did not end the run");
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && !(device.getState() is Stopped && !device._stopping); )
                Thread.Sleep(50);
            return (int)setting.curvePointCount;
        }

        private int AvgCurrent
        {
            get { return Controller.GetFieldMaskUint16Array().IndexOf((ushort)(setting.chanMain | setting.fieldAvgCurr)); }
        }

        [Fact]
        public void SamplesStopKeepsTheSamplesBeforeAndAfter()
        {
            // Start 200 ms in with the 500 samples before it, stop 3000 samples later and 500 after.
            Assert.Equal(500 + 3000 + 500, Run("C200BB500TC3000A500"));
            Assert.Equal(4000U, setting.newCurBuffer.PointCount);
        }

        [Fact]
        public void TimeStopEndsTheRunAfterItsTime()
        {
            // 500 ms is 2500 samples; the run loop takes them in batches of about 300. The time is
            // the clock's, so a loop held up by a busy machine counts fewer of them, never more.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.InRange(Run("ETD500BA500"), 1 + 500, 2500 + 500 + 800);
            Assert.True(watch.ElapsedMilliseconds >= 500);
        }

        [Fact]
        public void ConditionStopCapturesTheSamplesAfter()
        {
            // The first point meets Avg Curr <= 390 mA, then 500 more.
            Assert.Equal(1 + 500, Run("ETEEB390A500"));
            Assert.InRange(setting.newCurBuffer.GetPoint(0).Point[AvgCurrent], 365f, 375f);
        }

        [Fact]
        public void RunWhoseTemporaryFileCannotBeMadeStopsAndTheNextStarts()
        {
            // A file stands where the temporary capture's folder would be made.
            setting.tempDirectory = Path.GetTempFileName();
            SetTrigger("ATA");
            FormPowerTool.automationMode = true;
            // The timer closes the message box that tells of the failure.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
            {
                closer.Tick += (s, e) =>
                {
                    foreach (System.Windows.Forms.Form open in System.Windows.Forms.Application.OpenForms)
                    {
                        if (open.GetType().Name == "MessageBoxForm")
                        {
                            open.Close();
                            return;
                        }
                    }
                };
                try
                {
                    Assert.True(form.StartRun());
                }
                finally
                {
                    FormPowerTool.automationMode = false;
                }
            }
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && !(device.getState() is Stopped && !device._stopping); )
                Thread.Sleep(50);
            // As STOP ends a run: the reader thread is let go.
            Assert.Null(setting._thread);

            // With the folder free again, RUN starts the next run.
            setting.tempDirectory = Path.GetTempPath();
            Assert.Equal(1 + 500, Run("ETEEB390A500"));
        }

        [Fact]
        public void ConditionStartWaitsAndKeepsTheSamplesBefore()
        {
            // Only Main Avg Pwr and Avg Curr are captured, so points hold those two values.
            ushort mask = setting.captureDataMask;
            setting.captureDataMask = (ushort)(setting.chanMain | setting.fieldAvgPwr | setting.fieldAvgCurr);
            try
            {
                SetTrigger("DEA390B3TA");
                Trgg start = setting.trggStart;
                float[] currents = { 370f, 371f, 372f, 373f, 395f };
                for (int i = 0; i < currents.Length; i++)
                {
                    float[] data = new float[setting.fieldMask.Length];
                    data[4] = currents[i];
                    data[1] = currents[i] * 3.7f;
                    Assert.Equal(i == currents.Length - 1, start.IsOK(new newDataFilePoint(data, setting.captureDataMask, true), false));
                }
                newDataFileBuffer buffer = new newDataFileBuffer(0, 2);
                Assert.Equal(3UL, start.AddBufferBeforeTrigger(buffer, 0, 2));
                Assert.Equal(372f, buffer.GetPoint(0).Point[1]);
                Assert.Equal(395f, buffer.GetPoint(2).Point[1]);
                Assert.True(start.CaptureState);
            }
            finally
            {
                setting.captureDataMask = mask;
            }
        }
    }
}
