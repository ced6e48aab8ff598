namespace PowerTool
{
    /// <summary>
    /// The statistic a condition trigger watches, in the order of the trigger form's field list
    /// (Min Pwr, Avg Pwr, Max Pwr, Min Curr, Avg Curr, Max Curr, Min Vout, Avg Vout, Max Vout).
    /// The value is the index into GlobalSetting.fieldMask.
    /// </summary>
    public enum CaptureField
    {
        A, B, C, D, E, F, G, H, I
    }

    /// <summary>
    /// Trigger flags that switch on the extra captures. "True" is the first member of each
    /// flag enum (CaptureBefore.B, CaptureAfter.A, IsCapture.A), i.e. the constant 0, which
    /// converts to any of those enums; DoCaptureAfterStart.True is compared with both
    /// CaptureAfter and IsCapture.
    /// </summary>
    public static class CaptureData
    {
        public static class DoCaptureBeforeStart
        {
            public const int True = 0;
        }

        public static class DoCaptureAfterStart
        {
            public const int True = 0;
        }
    }

    /// <summary>
    /// Sampling of the running capture.
    /// </summary>
    public class CaptureSample
    {
        /// <summary>
        /// Decimation factor: hardware samples per stored sample.
        /// </summary>
        public float sampleRate;
    }
}
