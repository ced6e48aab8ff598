namespace PowerTool
{
    /// <summary>
    /// Fixed texts of the window and the command line.
    /// </summary>
    public static class GlobalString
    {
        /// <summary>
        /// The window title, also written as the name in every data file header (padded to 19
        /// characters) and checked when a file is opened.
        /// </summary>
        public const string GS_FormTitle = "PowerTool";
        public const string GS_CAPTUREDATE = "Capture Date:";
        public const string GS_CALIBRATION = "Calibration: ";

        /// <summary>
        /// One description per ExitCode, indexed by its number.
        /// </summary>
        public static readonly string[] ExitCodeStrings =
        {
            "Success.",
            "Unable to find hardware.",
            "Hardware calibration failed.",
            "Disk space check failed.",
            "Capture file could not be written.",
            "Hardware did not capture data properly.",
            "An internal software error occurred when saving data. Data may be lost.",
            "Average power of the captured data is outside the test limit.",
            "Average power of the loaded file data is outside the test limit.",
            "VOUT parameters are incorrect. Please adjust the VOUT setting.",
            "Capture data mask is invalid.",
            "Capture file could not be read.",
            "Command line switch error.",
            "Trigger code is invalid.",
            "Load file not found.",
            "Temporary directory does not exist.",
            "Save file error.",
            "Exit requested."
        };
    }
}
