namespace PowerTool
{
    /// <summary>
    /// Sample counts passed to CalibratedObs.SetMissing when an observation is discarded.
    /// </summary>
    public static class ObsInvalidReason
    {
        /// <summary>
        /// An observation dropped because of an error stands for one missing sample.
        /// </summary>
        public const ushort Error = 1;
    }
}
