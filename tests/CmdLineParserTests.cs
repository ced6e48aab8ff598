/*
 * Checks CmdLineParser.ParseCmd through the settings it writes: true plus the flag or exit code it
 * sets for good input, and false plus a specific ExitCode for each bad argument. Reset puts back
 * exitCode and immediateStart first, because the assertions read them from the object GetSettings
 * returns.
 */
using PowerTool;
using Xunit;

namespace PowerTool.Tests
{
    public class CmdLineParserTests
    {
        private static GlobalSetting Reset()
        {
            GlobalSetting set = GlobalSetting.GetSettings();
            set.exitCode = ExitCode.Success;
            set.immediateStart = false;
            return set;
        }

        [Fact]
        public void HelpAsksToExit()
        {
            GlobalSetting set = Reset();

            Assert.True(CmdLineParser.ParseCmd(new[] { "/?" }));
            Assert.Equal(ExitCode.ExitRequested, set.exitCode);
        }

        [Fact]
        public void ImmediateTriggerCodeStartsAtOnce()
        {
            GlobalSetting set = Reset();

            Assert.True(CmdLineParser.ParseCmd(new[] { "/NOGUI", "/TRIGGER=ETA", "/SAVEFILE=@x.pt5" }));
            Assert.True(set.immediateStart);
            Assert.Equal(ExitCode.Success, set.exitCode);
        }

        /// <summary>
        /// The last two cases show the parser checks across switches: min and max test power given
        /// together fail as a switch error, and /NOGUI with no trigger code fails trigger analysis.
        /// </summary>
        [Theory]
        [InlineData(ExitCode.VoutParameterError, "/VOUT=99")]
        [InlineData(ExitCode.CommandLineSwitchError, "/USB=MAYBE")]
        [InlineData(ExitCode.TriggerCodeAnalysisError, "/TRIGGER=QTA")]
        [InlineData(ExitCode.CaptureDataMaskParameterError, "/CAPTUREDATAMASK=0x0")]
        [InlineData(ExitCode.LoadFileNotFound, "no-such-file.pt5")]
        [InlineData(ExitCode.TempDirectoryDoesNotExist, "/TEMPDIR=no-such-dir")]
        [InlineData(ExitCode.CommandLineSwitchError, "/BOGUS")]
        [InlineData(ExitCode.CommandLineSwitchError, "/TESTMINPOWER=1", "/TESTMAXPOWER=2")]
        [InlineData(ExitCode.TriggerCodeAnalysisError, "/NOGUI")]
        public void BadArgumentFails(ExitCode expected, params string[] args)
        {
            GlobalSetting set = Reset();

            Assert.False(CmdLineParser.ParseCmd(args));
            Assert.Equal(expected, set.exitCode);
        }
    }
}
