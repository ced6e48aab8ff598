using System;

namespace PowerTool
{
    /// <summary>
    /// One point of a capture or of a file: the values of the captured fields, and how many
    /// consecutive samples the point stands for.
    /// </summary>
    public class newDataFilePoint
    {
        /// <summary>
        /// The values in GlobalSetting.fieldMask order. A packed point holds only the captured
        /// fields, so Point[i] belongs to the i-th entry of Controller.GetFieldMaskUint16Array.
        /// Magnitudes above 1e20 (positive infinity) mark missing samples.
        /// </summary>
        public float[] Point;

        /// <summary>
        /// Number of samples this point stands for; more than 1 for a compressed-file bucket.
        /// </summary>
        public uint RepeatCount = 1;

        /// <summary>
        /// data holds one value per fieldMask entry (29: nine per channel for Main, USB and Aux,
        /// then the two markers). With pack set, only the entries whose channel bit and
        /// statistic bit are both in mask are kept, in the same order; otherwise all are kept.
        /// </summary>
        public newDataFilePoint(float[] data, ushort mask, bool pack)
        {
            if (!pack)
            {
                Point = (float[])data.Clone();
                return;
            }

            GlobalSetting setting = GlobalSetting.GetSettings();
            ushort[] fieldMask = setting.fieldMask;
            ushort channels = (ushort)(mask & setting.chanMask);
            ushort fields = (ushort)(mask & ~setting.chanMask);
            int count = Math.Min(data.Length, fieldMask.Length);

            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                if (IsCaptured(fieldMask[i], channels, fields))
                {
                    kept++;
                }
            }

            Point = new float[kept];
            for (int i = 0, k = 0; i < count; i++)
            {
                if (IsCaptured(fieldMask[i], channels, fields))
                {
                    Point[k++] = data[i];
                }
            }
        }

        private static bool IsCaptured(ushort key, ushort channels, ushort fields)
        {
            return ((key & channels) != 0) && ((key & fields) != 0);
        }
    }
}
