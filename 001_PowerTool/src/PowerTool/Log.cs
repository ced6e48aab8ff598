using System;
using System.Diagnostics;

namespace PowerTool
{
    /// <summary>
    /// Trace log of the device layer. Lines go to the trace listeners with a time stamp; add a
    /// listener (for example in the application configuration) to keep them.
    /// </summary>
    public static class Log
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        /// <summary>
        /// Logs a sample read error code as returned by the device state classes.
        /// </summary>
        public static void WriteError(int errorCode)
        {
            WriteLine("Error " + errorCode.ToString() + " (" + ErrorName(errorCode) + ")");
        }

        private static string ErrorName(int errorCode)
        {
            switch (errorCode)
            {
                case 0: return "ERROR_SAMPLE_READ_DEVICE_NODATA";
                case -1: return "ERROR_SAMPLE_READ_DEVICE_NAK";
                case -4: return "ERROR_SAMPLE_CHECKSUM";
                case -5: return "ERROR_SAMPLE_INVALID_PACKET";
                case -6: return "ERROR_SAMPLE_TIMEOUT";
                case -7: return "ERROR_SAMPLE_READ_SYSTEM_ERROR";
                case -8: return "ERROR_SAMPLE_INVALID_SEQ_NUM";
                case -9: return "ERROR_SAMPLE_INVALID_INFO_MASK1";
                case -10: return "ERROR_SAMPLE_INVALID_INFO_MASK2";
                case -11: return "ERROR_SAMPLE_READ_OVERFLOW";
                case -12: return "ERROR_NOT_AVAILABLE";
                case -13: return "ERROR_INVALID_PACKET_LENGTH";
                default: return "unknown";
            }
        }
    }
}
