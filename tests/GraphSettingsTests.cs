using System;
using System.Globalization;
using System.Reflection;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// The statistics panel of the main window. Needs a display (xvfb-run under Mono).
    /// </summary>
    public class GraphSettingsTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// While capturing, the panel shows the Main channel's sums (kept in mW, mA and V)
        /// divided by the count of valid samples, in the units chosen under Graph Scale.
        /// </summary>
        [Fact]
        public void CaptureStatisticsAreAveragesOfTheValidSamplesInTheChosenUnits()
        {
            GlobalSetting setting = GlobalSetting.GetSettings();
            SelectionData oldData = setting.selectionData;
            RunState oldState = setting.runState;
            FormPowerTool form = new FormPowerTool();
            typeof(FormPowerTool).GetMethod("DefaultSettings", Private).Invoke(form, null);
            form.comboBUnitCurrent.SelectedIndex = 2;   // uA
            form.comboBUnitVout.SelectedIndex = 1;      // mV
            form.comboBUnitTime.SelectedIndex = 0;      // s
            try
            {
                // 990 valid samples of 370 mA at 3.7 V; the 10 missing ones add nothing to the sums.
                setting.selectionData = new SelectionData();
                setting.selectionData.sampleCount = 1000;
                setting.selectionData.missingCount = 10;
                setting.selectionData.sumMainCurrent = 990 * 370.0;
                setting.selectionData.sumMainVoltage = 990 * 3.7;
                setting.selectionData.sumMainPower = 990 * 370.0 * 3.7;
                setting.runState = RunState.Running;

                typeof(FormPowerTool).GetMethod("RefreshUI", Private).Invoke(form, null);

                Assert.Equal(370000.0, double.Parse(form.labelStatsAvgCur.Text, CultureInfo.InvariantCulture), 6);
                Assert.Equal(3700.0, double.Parse(form.labelStatsAvgVout.Text, CultureInfo.InvariantCulture), 6);
                // Expected battery life in hours: the 1000 mAh default over 370 mA.
                Assert.Equal("2.70", form.labelBattery.Text);
            }
            finally
            {
                setting.selectionData = oldData;
                setting.runState = oldState;
            }
        }
    }
}
