using System;
using System.Runtime.InteropServices;

namespace PowerTool
{
    /// <summary>
    /// Running statistics of the capture or of the loaded file. Sums are kept in double and
    /// stored in the file header as Single; a sum divided by the valid sample count
    /// (sampleCount - missingCount) is the channel average. Stored units are mW, mA and V.
    /// </summary>
    [ComVisible(true)]
    public class SelectionData
    {
        public ulong sampleCount;
        public ulong missingCount;
        /// <summary>
        /// Sample index at which the start trigger fired.
        /// </summary>
        public ulong triggerStart;
        /// <summary>
        /// Length of the data in seconds.
        /// </summary>
        public double sampleTime;

        public double sumMainVoltage;
        public double sumMainCurrent;
        public double sumMainPower;
        public double sumUsbVoltage;
        public double sumUsbCurrent;
        public double sumUsbPower;
        public double sumAuxVoltage;
        public double sumAuxCurrent;
        public double sumAuxPower;

        // Values of the most recent observation per channel, and of the channel shown in the
        // statistics panel.
        public float instMainVoltage;
        public float instMainCurrent;
        public float instMainPower;
        public float instUsbVoltage;
        public float instUsbCurrent;
        public float instUsbPower;
        public float instAuxVoltage;
        public float instAuxCurrent;
        public float instAuxPower;
        public float instVoltage;
        public float instCurrent;
        public float instPower;

        // Averages (or sums, to be divided by the valid count) of the channel shown in the
        // statistics panel.
        public double avgVoltage;
        public double avgCurrent;
        public double avgPower;
    }
}
