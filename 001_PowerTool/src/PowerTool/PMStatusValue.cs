namespace PowerTool
{
    /// <summary>
    /// Bits of the status packet's pmStatus byte. Bit 0 is set while the main output is off and
    /// bit 1 on a parameter fault; bit 2 says mainVoltageSetting holds the output setting.
    /// </summary>
    [System.Flags]
    public enum PMStatusValue : byte
    {
        PM_STATUS_MAIN_VOLTAGE_SETTING_VALID = 0x04
    }
}
