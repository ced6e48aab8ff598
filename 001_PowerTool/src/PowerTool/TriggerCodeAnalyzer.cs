using System;
using System.Globalization;
using System.Text;

namespace PowerTool
{
    /// <summary>
    /// The start and stop triggers of a capture, as set in the trigger settings form or read from
    /// a trigger code.
    /// </summary>
    public class TriggerSetting
    {
        public Start start;
        public Stop stop;
    }

    /// <summary>
    /// Converts between a TriggerSetting and its trigger code, the short text that the settings
    /// form shows under "Code", that /TRIGGER= takes and that data files and the ini file store.
    /// The letters are the names of the enum members in PowerToolLib.cs, and each number follows
    /// the letter it belongs to:
    ///
    ///   code  = start "T" stop
    ///   start = "A"                        StartType.A, manual
    ///         | "B" count                  StartType.B, after count markers
    ///         | "C" count scale            StartType.C, after a time; scale "A" = s, "B" = ms
    ///         | "D" field condition value  StartType.D, field "A".."I" (Min Pwr .. Max Vout),
    ///                                      condition "A".."D" (>=, <=, Rises >, Falls <)
    ///         | "E"                        StartType.E, immediate
    ///           then optionally "B" count  CaptureBefore.B, capture count samples before
    ///           then optionally "A" count  CaptureAfter.A, delay capture by count samples
    ///   stop  = "A"                        EndType.A, manual
    ///         | "B" count                  EndType.B, after count markers
    ///         | "C" count                  EndType.C, after count samples
    ///         | "D" count scale            EndType.D, after a time
    ///         | "E" field condition value  EndType.E, on a condition
    ///           then optionally "A" count  IsCapture.A, capture count samples after
    ///           then optionally "X" step   export to CSV, every step-th sample
    ///
    /// "ATA" is manual start and manual stop; "B2B500TC20000A500X10" starts after 2 markers with
    /// 500 samples before, stops after 20000 samples with 500 after, and exports every 10th sample.
    /// Counts and values obey the same ranges as the settings form. Letters may be lower case.
    /// </summary>
    public static class TriggerCodeAnalyzer
    {
        /// <summary>
        /// Set to true when a code fails to parse. It is never cleared here, so callers clear it
        /// before a parse whose outcome they read from it.
        /// </summary>
        public static bool FlagError;

        /// <summary>
        /// Four weeks in seconds, the longest time trigger the settings form accepts.
        /// </summary>
        private const long SecInFourWeeks = 2419200;
        private const long MaxSamples = 999999999;

        private static readonly string[] fieldNames =
        {
            "Min Pwr", "Avg Pwr", "Max Pwr", "Min Curr", "Avg Curr", "Max Curr", "Min Vout", "Avg Vout", "Max Vout"
        };
        // Fields come in groups of three: power, current, voltage.
        private static readonly string[] fieldUnits = { "mW", "mA", "V" };
        private static readonly string[] conditionNames = { ">=", "<=", "Rises >", "Falls <" };
        private static readonly string[] scaleNames = { "s", "ms" };

        /// <summary>
        /// Returns the setting a code describes, or null and FlagError set when the code is not
        /// valid.
        /// </summary>
        public static TriggerSetting CodeToTriggerSetting(string code)
        {
            TriggerSetting t = (code == null) ? null : Parse(code.ToUpperInvariant());
            if (t == null)
            {
                FlagError = true;
            }
            return t;
        }

        public static string TriggerSettingToCode(TriggerSetting t)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(Letter((int)t.start.startType));
            switch (t.start.startType)
            {
                case StartType.B:
                    sb.Append(Number(t.start.markerNum));
                    break;
                case StartType.C:
                    sb.Append(Number(t.start.timeNum)).Append(Letter((int)t.start.timeScale));
                    break;
                case StartType.D:
                    sb.Append(Letter((int)t.start.field)).Append(Letter((int)t.start.condition));
                    sb.Append(t.start.value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                default:
                    break;
            }
            if (t.start.capBefore == CaptureBefore.B)
            {
                sb.Append('B').Append(Number(t.start.beforeNum));
            }
            if (t.start.capAfter == CaptureAfter.A)
            {
                sb.Append('A').Append(Number(t.start.afterNum));
            }

            sb.Append('T');

            sb.Append(Letter((int)t.stop.endType));
            switch (t.stop.endType)
            {
                case EndType.B:
                    sb.Append(Number(t.stop.markerNum));
                    break;
                case EndType.C:
                    sb.Append(Number(t.stop.samplesNum));
                    break;
                case EndType.D:
                    sb.Append(Number(t.stop.timeNum)).Append(Letter((int)t.stop.timeScale));
                    break;
                case EndType.E:
                    sb.Append(Letter((int)t.stop.field)).Append(Letter((int)t.stop.condition));
                    sb.Append(t.stop.value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                default:
                    break;
            }
            if (t.stop.isCaptureAfter == IsCapture.A)
            {
                sb.Append('A').Append(Number(t.stop.afterNum));
            }
            if (t.stop.exportCsv)
            {
                sb.Append('X').Append(Number(t.stop.exportGranularity));
            }

            return sb.ToString();
        }

        /// <summary>
        /// The start trigger of the current setting, for the main window's START label.
        /// </summary>
        public static string getStartTypeInfo()
        {
            TriggerSetting t = GlobalSetting.GetSettings().triggerSettingStruct;
            if (t == null)
            {
                return "";
            }
            switch (t.start.startType)
            {
                case StartType.A:
                    return "Manual";
                case StartType.B:
                    return "After " + t.start.markerNum + " Markers";
                case StartType.C:
                    return "After " + t.start.timeNum + " " + scaleNames[(int)t.start.timeScale];
                case StartType.D:
                    return ConditionInfo(t.start.field, t.start.condition, t.start.value);
                case StartType.E:
                    return "Immediate";
                default:
                    return "";
            }
        }

        public static string getStartAddInfo()
        {
            TriggerSetting t = GlobalSetting.GetSettings().triggerSettingStruct;
            if (t == null)
            {
                return "";
            }
            string s = "";
            if (t.start.capBefore == CaptureBefore.B)
            {
                s = "Capture " + t.start.beforeNum + " samples before";
            }
            if (t.start.capAfter == CaptureAfter.A)
            {
                s += ((s.Length > 0) ? ", " : "") + "Delay capture " + t.start.afterNum + " samples";
            }
            return s;
        }

        public static string getEndTypeInfo()
        {
            TriggerSetting t = GlobalSetting.GetSettings().triggerSettingStruct;
            if (t == null)
            {
                return "";
            }
            switch (t.stop.endType)
            {
                case EndType.A:
                    return "Manual";
                case EndType.B:
                    return "After " + t.stop.markerNum + " Markers";
                case EndType.C:
                    return "After " + t.stop.samplesNum + " Samples";
                case EndType.D:
                    return "After " + t.stop.timeNum + " " + scaleNames[(int)t.stop.timeScale];
                case EndType.E:
                    return ConditionInfo(t.stop.field, t.stop.condition, t.stop.value);
                default:
                    return "";
            }
        }

        public static string getEndAddInfo()
        {
            TriggerSetting t = GlobalSetting.GetSettings().triggerSettingStruct;
            if (t == null)
            {
                return "";
            }
            string s = "";
            if (t.stop.isCaptureAfter == IsCapture.A)
            {
                s = "Capture " + t.stop.afterNum + " samples after";
            }
            if (t.stop.exportCsv)
            {
                s += ((s.Length > 0) ? ", " : "") + "Export CSV";
                if (t.stop.exportGranularity > 1)
                {
                    s += " (1/" + t.stop.exportGranularity + ")";
                }
            }
            return s;
        }

        private static string ConditionInfo(CaptureField field, Condition condition, float value)
        {
            return fieldNames[(int)field] + " " + conditionNames[(int)condition] + " " + value + " "
                + fieldUnits[(int)field / 3];
        }

        private static char Letter(int index)
        {
            return (char)('A' + index);
        }

        private static string Number(long n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses an upper-case code; null when any part is missing, out of range or left over.
        /// </summary>
        private static TriggerSetting Parse(string s)
        {
            TriggerSetting t = new TriggerSetting();
            int pos = 0;
            int index;
            long n;

            if (!ReadLetter(s, ref pos, 'E', out index))
            {
                return null;
            }
            t.start.startType = (StartType)index;
            switch (t.start.startType)
            {
                case StartType.B:
                    if (!ReadCount(s, ref pos, int.MaxValue, out n))
                    {
                        return null;
                    }
                    t.start.markerNum = (int)n;
                    break;
                case StartType.C:
                    if (!ReadTime(s, ref pos, out t.start.timeNum, out t.start.timeScale))
                    {
                        return null;
                    }
                    break;
                case StartType.D:
                    if (!ReadCondition(s, ref pos, out t.start.field, out t.start.condition, out t.start.value))
                    {
                        return null;
                    }
                    break;
                default:
                    break;
            }

            t.start.capBefore = CaptureBefore.N;
            if (ReadOption(s, ref pos, 'B'))
            {
                if (!ReadCount(s, ref pos, int.MaxValue, out n))
                {
                    return null;
                }
                t.start.capBefore = CaptureBefore.B;
                t.start.beforeNum = (int)n;
            }
            t.start.capAfter = CaptureAfter.N;
            if (ReadOption(s, ref pos, 'A'))
            {
                if (!ReadCount(s, ref pos, int.MaxValue, out n))
                {
                    return null;
                }
                t.start.capAfter = CaptureAfter.A;
                t.start.afterNum = (int)n;
            }

            if (!ReadOption(s, ref pos, 'T') || !ReadLetter(s, ref pos, 'E', out index))
            {
                return null;
            }
            t.stop.endType = (EndType)index;
            switch (t.stop.endType)
            {
                case EndType.B:
                    if (!ReadCount(s, ref pos, int.MaxValue, out n))
                    {
                        return null;
                    }
                    t.stop.markerNum = (int)n;
                    break;
                case EndType.C:
                    if (!ReadCount(s, ref pos, MaxSamples, out t.stop.samplesNum))
                    {
                        return null;
                    }
                    break;
                case EndType.D:
                    if (!ReadTime(s, ref pos, out t.stop.timeNum, out t.stop.timeScale))
                    {
                        return null;
                    }
                    break;
                case EndType.E:
                    if (!ReadCondition(s, ref pos, out t.stop.field, out t.stop.condition, out t.stop.value))
                    {
                        return null;
                    }
                    break;
                default:
                    break;
            }

            t.stop.isCaptureAfter = IsCapture.N;
            if (ReadOption(s, ref pos, 'A'))
            {
                if (!ReadCount(s, ref pos, int.MaxValue, out n))
                {
                    return null;
                }
                t.stop.isCaptureAfter = IsCapture.A;
                t.stop.afterNum = (int)n;
            }
            // Without export the step stays 1, as the settings form stores it.
            t.stop.exportGranularity = 1;
            if (ReadOption(s, ref pos, 'X'))
            {
                if (!ReadCount(s, ref pos, int.MaxValue, out n))
                {
                    return null;
                }
                t.stop.exportCsv = true;
                t.stop.exportGranularity = (int)n;
            }

            return (pos == s.Length) ? t : null;
        }

        private static bool ReadOption(string s, ref int pos, char letter)
        {
            if (pos < s.Length && s[pos] == letter)
            {
                pos++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads one letter from 'A' to last and gives its place in the alphabet.
        /// </summary>
        private static bool ReadLetter(string s, ref int pos, char last, out int index)
        {
            index = 0;
            if (pos >= s.Length || s[pos] < 'A' || s[pos] > last)
            {
                return false;
            }
            index = s[pos++] - 'A';
            return true;
        }

        /// <summary>
        /// Reads a count of decimal digits, which must be from 1 to max.
        /// </summary>
        private static bool ReadCount(string s, ref int pos, long max, out long value)
        {
            value = 0;
            int start = pos;
            while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9')
            {
                pos++;
            }
            // 18 digits always fit in a long.
            if (pos == start || pos - start > 18)
            {
                return false;
            }
            value = long.Parse(s.Substring(start, pos - start), CultureInfo.InvariantCulture);
            return (value > 0) && (value <= max);
        }

        /// <summary>
        /// Reads a time count and its scale letter; the limit is four weeks in either scale.
        /// </summary>
        private static bool ReadTime(string s, ref int pos, out long time, out TimeScale scale)
        {
            int index;
            scale = TimeScale.A;
            if (!ReadCount(s, ref pos, SecInFourWeeks * 1000, out time) || !ReadLetter(s, ref pos, 'B', out index))
            {
                return false;
            }
            scale = (TimeScale)index;
            return (scale == TimeScale.B) || (time <= SecInFourWeeks);
        }

        /// <summary>
        /// Reads a field letter, a condition letter and a value above zero. The value is digits
        /// with an optional fraction and exponent, as float.ToString("R") writes it.
        /// </summary>
        private static bool ReadCondition(string s, ref int pos, out CaptureField field, out Condition condition, out float value)
        {
            int f;
            int c;
            field = (CaptureField)0;
            condition = Condition.A;
            value = 0;
            if (!ReadLetter(s, ref pos, 'I', out f) || !ReadLetter(s, ref pos, 'D', out c))
            {
                return false;
            }
            field = (CaptureField)f;
            condition = (Condition)c;

            int start = pos;
            SkipDigits(s, ref pos);
            if (pos < s.Length && s[pos] == '.')
            {
                pos++;
                SkipDigits(s, ref pos);
            }
            if (pos < s.Length && s[pos] == 'E')
            {
                pos++;
                if (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
                {
                    pos++;
                }
                SkipDigits(s, ref pos);
            }
            return float.TryParse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && (value > 0) && !float.IsInfinity(value);
        }

        private static void SkipDigits(string s, ref int pos)
        {
            while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9')
            {
                pos++;
            }
        }
    }
}
