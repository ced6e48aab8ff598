namespace PowerTool
{
    /// <summary>
    /// Unit indices of the statistics labels, compared with GlobalSetting.*StatUnit and with
    /// the unit combo indices. For time the same values mean s, ms, us, min and hr.
    /// </summary>
    public static class SelectUnit
    {
        public const int Milli = 0;
        public const int Micro = 1;
        public const int Unit = 2;
        public const int Min = 3;
        public const int Hour = 4;
    }

    /// <summary>
    /// Voltage statistics units, numbered as the matching SelectUnit values.
    /// </summary>
    public enum VoltStatUnit
    {
        mV = SelectUnit.Milli,
        uV = SelectUnit.Micro,
        V = SelectUnit.Unit
    }
}
