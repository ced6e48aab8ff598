using System.Reflection;
using PowerTool;
using Xunit;

namespace PowerTool.Tests
{
    public class TriggerCodeTests
    {
        // One code per start type and per end type, each carrying the options its part allows.
        [Theory]
        [InlineData("ATA", StartType.A, EndType.A)]
        [InlineData("B2B500TA", StartType.B, EndType.A)]
        [InlineData("C10BA500TA", StartType.C, EndType.A)]
        [InlineData("DBA300TA", StartType.D, EndType.A)]
        [InlineData("ETA", StartType.E, EndType.A)]
        [InlineData("ATB3A500", StartType.A, EndType.B)]
        [InlineData("ATC20000X100", StartType.A, EndType.C)]
        [InlineData("ATD20A", StartType.A, EndType.D)]
        [InlineData("ATEID1E-05A7X10000", StartType.A, EndType.E)]
        public void CodeRoundTrips(string code, StartType start, EndType end)
        {
            TriggerSetting t = TriggerCodeAnalyzer.CodeToTriggerSetting(code);

            Assert.Equal(start, t.start.startType);
            Assert.Equal(end, t.stop.endType);
            Assert.Equal(code, TriggerCodeAnalyzer.TriggerSettingToCode(t));
        }

        [Fact]
        public void SettingRoundTripsThroughItsCode()
        {
            // As the settings form fills it: Max Vout rises by 0.5 V, 500 samples of delay;
            // stop after 20 ms, 500 samples after, export every 10th sample.
            TriggerSetting t = new TriggerSetting();
            t.start.startType = StartType.D;
            t.start.field = CaptureField.I;
            t.start.condition = Condition.C;
            t.start.value = 0.5f;
            t.start.capBefore = CaptureBefore.N;
            t.start.capAfter = CaptureAfter.A;
            t.start.afterNum = 500;
            t.stop.endType = EndType.D;
            t.stop.timeNum = 20;
            t.stop.timeScale = TimeScale.B;
            t.stop.isCaptureAfter = IsCapture.A;
            t.stop.afterNum = 500;
            t.stop.exportCsv = true;
            t.stop.exportGranularity = 10;

            string code = TriggerCodeAnalyzer.TriggerSettingToCode(t);
            TriggerSetting back = TriggerCodeAnalyzer.CodeToTriggerSetting(code);

            Assert.Equal("DIC0.5A500TD20BA500X10", code);
            Assert.Equal(t.start, back.start);
            Assert.Equal(t.stop, back.stop);
        }

        [Fact]
        public void TypedCodeWithoutExportClearsTheExportBox()
        {
            // As the Code button fills the form from one code and then another.
            TriggerSettings form = new TriggerSettings();
            MethodInfo fill = typeof(TriggerSettings).GetMethod("setting", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo read = typeof(TriggerSettings).GetMethod("GetSettings", BindingFlags.NonPublic | BindingFlags.Instance);
            fill.Invoke(form, new object[] { "ETC20000X10" });
            fill.Invoke(form, new object[] { "ETC20000" });

            TriggerSetting t = (TriggerSetting)read.Invoke(form, null);

            Assert.Equal("ETC20000", TriggerCodeAnalyzer.TriggerSettingToCode(t));
        }

        [Theory]
        [InlineData("")]
        [InlineData("AT")]                 // no stop part
        [InlineData("FTA")]                // no start type F
        [InlineData("B0TA")]               // counts start at 1
        [InlineData("ATC1000000000")]      // more than 999,999,999 samples
        [InlineData("C2419201ATA")]        // longer than four weeks
        [InlineData("DJA300TA")]           // no field J
        [InlineData("ATA5")]               // left over
        public void BadCodeIsFlagged(string code)
        {
            TriggerCodeAnalyzer.FlagError = false;

            Assert.Null(TriggerCodeAnalyzer.CodeToTriggerSetting(code));
            Assert.True(TriggerCodeAnalyzer.FlagError);
        }
    }
}
