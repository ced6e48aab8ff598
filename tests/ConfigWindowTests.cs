/*
 * Exercises ConfigWindow on a simulated monitor by reaching its private methods and fields through
 * the reflection helpers Call, Set and Get. Some tests feed hand-built USB packets into the
 * window's packet handlers and compare the currents and scales it computes with values worked out
 * from the inputs. Others invoke button and closing handlers directly, then read the simulated
 * monitor's registers to see whether anything was written. A Windows Forms timer closes the modal
 * message boxes those handlers open, since the handler call doesn't return until the box is gone.
 * The resistor test installs a WindowsFormsSynchronizationContext and pumps messages so that the
 * window's BackgroundWorker callbacks can run on the test thread.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using PowerTool.Dialog;
using Xunit;
using SynchronizationContext = System.Threading.SynchronizationContext;

namespace PowerTool.Tests
{
    /// <summary>
    /// The configuration window on the simulated monitor (serial 20001). Needs a display
    /// (xvfb-run under Mono).
    /// </summary>
    public class ConfigWindowTests
    {
        /// <summary>
        /// Instance members that aren't public; Get adds Public so it can also read fields such as
        /// controls that may be declared public.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private static ConfigWindow OpenWindow(string monitor = "20001")
        {
            Fresh.Monitor(monitor);
            return new ConfigWindow();
        }

        /// <summary>
        /// A misspelt method name makes GetMethod return null and the call fail with
        /// NullReferenceException; an exception thrown inside the method arrives wrapped in
        /// TargetInvocationException by Invoke.
        /// </summary>
        private static object Call(ConfigWindow window, string method, params object[] args)
        {
            return typeof(ConfigWindow).GetMethod(method, Private).Invoke(window, args);
        }

        private static void Set(ConfigWindow window, string field, object value)
        {
            typeof(ConfigWindow).GetField(field, Private).SetValue(window, value);
        }

        private static T Get<T>(ConfigWindow window, string field)
        {
            return (T)typeof(ConfigWindow).GetField(field, Private | BindingFlags.Public).GetValue(window);
        }

        /// <summary>
        /// One low-voltage bulk packet of three observations: main fine reading, main voltage
        /// word and status byte each; the other current words hold the zero reading.
        /// </summary>
        private static byte[] LVPacket(params int[] fineVoltsStatus)
        {
            // Bytes 0 to 2 stay zero and byte 3 holds the observation count of 3.
            byte[] packet = new byte[64];
            packet[3] = 3;
            for (int i = 0; i < 3; i++)
            {
                // Each observation takes 18 bytes from byte 4 on: observation 2 starts at 40, its
                // voltage word is at 52 and its status byte at 56, all inside the 64-byte packet.
                int offset = 4 + 18 * i;
                for (int word = 0; word < 6; word++)
                {
                    // All six 16-bit words of an observation get the first value of its triple.
                    BitConverter.GetBytes((short)fineVoltsStatus[3 * i]).CopyTo(packet, offset + 2 * word);
                }
                BitConverter.GetBytes((ushort)fineVoltsStatus[3 * i + 1]).CopyTo(packet, offset + 12);
                packet[offset + 16] = (byte)fineVoltsStatus[3 * i + 2];
            }
            return packet;
        }

        [Fact]
        public void MainFineScaleFollowsExpectedCurrent()
        {
            using (ConfigWindow window = OpenWindow())
            {
                Call(window, "selectRange", Channel.Main, false);
                Call(window, "updateScales");
                // Both numbers are built from inputs the test controls. 15100 is halfway between
                // the zero reading of 100 and the reference of 30100, that is (100 + 30100) / 2.
                // 29200 counts of 125 uV is 3.65 V, and 3.65 V over 100 ohms is 36.5 mA.
                Set(window, "_ignore", 121);
                float scale = Get<float>(window, "_mainFineScale");

                // Zero reading 100, reference 30100; the measurement reads half the span at
                // 3.65 V (29200 counts of 125 uV) across 100 ohms, so it shows half of the
                // expected 36.5 mA.
                for (int i = 0; i < 6; i++)
                {
                    // Each of these six packets carries the zero (status 0x10) and reference
                    // (status 0x30) observations followed by one half-span measurement.
                    Call(window, "processLVUSBPacket", LVPacket(100, 0, 0x10, 30100, 0, 0x30, 15100, 29200, 0), 0f);
                }
                // A packet of three status-0 half-span observations; after the seven packets the
                // assert below expects exactly three entries in _mainCurrent.
                Call(window, "processLVUSBPacket", LVPacket(15100, 29200, 0, 15100, 29200, 0, 15100, 29200, 0), 0f);
                Assert.Equal(3, Get<ArrayList>(window, "_mainCurrent").Count);

                Get<TextBox>(window, "MainLoadResistorValue").Text = "100";
                // The call returns true and writes the new scale into MainFineScaleTbox as text,
                // which is parsed back as a uint.
                Assert.True((bool)Call(window, "adjustScalingValue", new ArrayList(), true, false));

                uint newScale = uint.Parse(Get<TextBox>(window, "MainFineScaleTbox").Text);
                // Because the measurement shows half the expected current, the new scale should
                // double; the range allows one count below 2 * scale for rounding down.
                Assert.InRange(newScale, (uint)(2 * scale) - 1, (uint)(2 * scale));
            }
        }

        [Fact]
        public void ManualCalibrationOverrideFollowsTheRangeOfEachSample()
        {
            using (ConfigWindow window = OpenWindow())
            {
                // With the manual reference on, each range gets its own override reference, and
                // every zero is set to 100, so the expected current depends only on which range a
                // sample falls in.
                Get<RadioButton>(window, "manualVrefOnBtn").Checked = true;
                Set(window, "_mainFineOverrideRefCal", 30100f);
                Set(window, "_mainFineOverrideCalZero", 100f);
                Set(window, "_mainCoarseOverrideRefCal", 60100f);
                Set(window, "_mainCoarseOverrideCalZero", 100f);
                Set(window, "_USBFineOverrideRefCal", 40100f);
                Set(window, "_USBFineOverrideCalZero", 100f);
                Set(window, "_USBCoarseOverrideRefCal", 20100f);
                Set(window, "_USBCoarseOverrideCalZero", 100f);
                Set(window, "_voltChannel", Channel.USB);
                Set(window, "_ignore", 3000);

                // In the automatic sample mode a fine main reading and a coarse-flagged USB
                // reading, each at its own range's override reference.
                byte[] packet = new byte[8];
                BitConverter.GetBytes((short)30100).CopyTo(packet, 0);
                // 20100 | 1 is 20101: the USB word keeps the low bit set on top of the USB coarse
                // reference.
                BitConverter.GetBytes((short)(20100 | 1)).CopyTo(packet, 2);
                int offset = 0;
                object[] args = { packet, offset };
                typeof(ConfigWindow).GetMethod("AddMeasurementToDataPoint", Private).Invoke(window, args);

                float main = (float)Get<ArrayList>(window, "_mainCurrent")[0];
                float usb = (float)Get<ArrayList>(window, "_USBCurrent")[0];
                // Each expectation is built from the window's own resistor and scale fields, so
                // the test holds whatever values those fields start with. The main expectation is
                // further divided by 1000, as this assert requires.
                Assert.Equal(0.05f / Get<float>(window, "_mainResistorFine") * Get<float>(window, "_mainFineScale") / 1000, main, 4);
                Assert.Equal(0.05f / Get<float>(window, "_usbResistorCoarse") * Get<float>(window, "_usbCoarseScale"), usb, 4);
            }
        }

        [Fact]
        public void ManualRefusesBadZeroOffset()
        {
            using (ConfigWindow window = OpenWindow())
            {
                SimulatedMonitor monitor = SimulatedMonitor.Get(20001);
                int scale = monitor.Register("MainFineScale");
                int zeroOffset = monitor.Register("MainFineZeroOffset");
                // The scale text is a valid number, 100 above the register value, while the zero
                // offset text is not a number. The register asserts at the end therefore show that
                // neither value is written when one of them fails.
                Get<TextBox>(window, "MainFineScaleTbox").Text = (scale + 100).ToString();
                Get<TextBox>(window, "MainFineZeroOffsetTbox").Text = "12x";

                string message = null;
                // The click handler below blocks in a modal box, so the timer has to be started
                // first; its ticks run on the box's message loop. It picks the open form that has
                // a private msgbox_text field, keeps the text, closes the form and stops itself.
                Timer closer = new Timer { Interval = 100 };
                closer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", Private);
                        if (text != null)
                        {
                            message = (string)text.GetValue(form);
                            form.Close();
                            closer.Stop();
                            return;
                        }
                    }
                };
                closer.Start();
                Call(window, "MainFineManualButton_Click", window, EventArgs.Empty);
                closer.Dispose();

                Assert.Equal("Invalid zero offset value: 12x", message);
                Assert.Equal(scale, monitor.Register("MainFineScale"));
                Assert.Equal(zeroOffset, monitor.Register("MainFineZeroOffset"));
            }
        }

        [Fact]
        public void ResistorCalibrateFindsTheShuntFromTheMeasuredCurrent()
        {
            // The previous context is restored in finally so that later tests on this thread are
            // not left with the Windows Forms one.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (ConfigWindow window = OpenWindow("30001:HV"))
                {
                    Call(window, "buttonDebugSetVoltage_Click", window, EventArgs.Empty);
                    Call(window, "CoarseMainAutocalButton_Click", window, EventArgs.Empty);
                    BackgroundWorker worker = Get<BackgroundWorker>(window, "AutoCalWorker");
                    // DoEvents lets the worker's callbacks, posted through the installed context
                    // to this thread, run until the worker is no longer busy.
                    while (worker.IsBusy)
                    {
                        Application.DoEvents();
                    }

                    // 3.6 V over the 10 ohm load: the loop stops once the expected current through
                    // load and shunt is within 0.1 / 3.6 mA of the measured one.
                    float volts = float.Parse(Get<TextBox>(window, "VoltageTbox").Text);
                    float milliamps = float.Parse(Get<TextBox>(window, "CurrentTbox").Text);
                    // Total resistance in ohms is volts / (mA / 1000); the 10 ohm load is taken
                    // off to leave the shunt. For example, 3.6 V at 342.857 mA gives 10.5 ohm in
                    // total, so the shunt is 0.5 ohm.
                    float shunt = 1000 * volts / milliamps - 10;
                    Assert.InRange(float.Parse(Get<TextBox>(window, "MainCoarseOffsetTbox").Text), shunt - 0.001f, shunt + 0.001f);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void ClosingLeavesTheScalesOnTheMonitor()
        {
            GlobalSetting setting = GlobalSetting.GetSettings();
            // isFactory is changed on the shared settings object, so its old value is put back in
            // finally.
            bool factory = setting.isFactory;
            try
            {
                using (ConfigWindow window = OpenWindow())
                {
                    SimulatedMonitor monitor = SimulatedMonitor.Get(20001);
                    int scale = monitor.Register("MainFineScale");
                    setting.isFactory = true;
                    Set(window, "_CertComplete", true);
                    Get<TextBox>(window, "MainFineScaleTbox").Text = (scale + 100).ToString();

                    // A save would also print the certificate, which has no list here and reports
                    // that in a message box; the timer closes it so the assert can tell of the save.
                    using (Timer closer = new Timer { Interval = 100, Enabled = true })
                    {
                        // Closes any MessageBoxForm the closing handler opens; the timer is
                        // created enabled and keeps ticking until the using block disposes it.
                        closer.Tick += (s, e) =>
                        {
                            foreach (Form form in Application.OpenForms)
                            {
                                if (form.GetType().Name == "MessageBoxForm")
                                {
                                    form.Close();
                                    return;
                                }
                            }
                        };
                        Call(window, "ConfigWindow_FormClosing", window, new FormClosingEventArgs(CloseReason.UserClosing, false));
                    }

                    // The changed scale text must not reach the monitor: the register still holds
                    // the value read before closing.
                    Assert.Equal(scale, monitor.Register("MainFineScale"));
                }
            }
            finally
            {
                setting.isFactory = factory;
            }
        }
    }
}
