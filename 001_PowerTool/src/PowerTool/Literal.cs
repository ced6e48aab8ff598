namespace PowerTool
{
    /// <summary>
    /// Sizes of the fixed text fields of PowerToolBinData. Each ByValTStr buffer holds the text
    /// plus its terminating null, so the writers pad the texts to one less: name and serial
    /// number to 19, capture settings to 29 and version to 9 characters.
    /// </summary>
    public static class Literal
    {
        public const int MAXLEN_OF_PATH = 20;
        public const int MAXLEN_SERIAL_NUMBER = 20;
        public const int MAXLEN_OF_CAPTURESETS_INFO = 30;
        public const int MAXLEN_OF_VERSION = 10;
    }
}
