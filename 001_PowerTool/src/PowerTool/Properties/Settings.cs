namespace PowerTool.Properties
{
    /// <summary>
    /// Application defaults. The load resistor values (ohms) prefill the calibration window's
    /// load boxes: a fine range load of 100 ohms draws 55 mA at the 5.5 V fine test point
    /// (0.055 x R), and a coarse load of 10 ohms draws 500 mA at 5 V.
    /// </summary>
    public sealed class Settings
    {
        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        public string DEFAULT_MAIN_FINE_LOAD_RESISTOR
        {
            get { return "100"; }
        }

        public string DEFAULT_MAIN_COARSE_LOAD_RESISTOR
        {
            get { return "10"; }
        }

        public string DEFAULT_AUX1_FINE_LOAD_RESISTOR
        {
            get { return "100"; }
        }

        public string DEFAULT_AUX1_COARSE_LOAD_RESISTOR
        {
            get { return "10"; }
        }

        public string DEFAULT_AUX2_FINE_LOAD_RESISTOR
        {
            get { return "100"; }
        }

        public string DEFAULT_AUX2_COARSE_LOAD_RESISTOR
        {
            get { return "10"; }
        }
    }
}
