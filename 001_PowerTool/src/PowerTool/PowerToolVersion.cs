using System;

namespace PowerTool
{
    /// <summary>
    /// A four-part program version, as written into the data file header (swVersion) and shown
    /// in the window. Versions compare part by part, Major first.
    /// </summary>
    public class PowerToolVersion
    {
        /// <summary>
        /// The version of this program, the one its data files carry.
        /// </summary>
        public static readonly PowerToolVersion Current = new PowerToolVersion("5.0.0.25");

        /// <summary>
        /// The last version whose files store the Main voltage in the old scaling; files of this
        /// version or older get convertVoltage.
        /// </summary>
        public static readonly PowerToolVersion V_4_0_3_d = new PowerToolVersion("4.0.3.d");

        public uint Major { get; private set; }
        public uint Minor { get; private set; }
        public uint Build { get; private set; }
        public uint Revision { get; private set; }

        /// <summary>
        /// Parses "Major.Minor.Build.Revision". Missing parts are 0. A part that is a single
        /// letter (old revisions such as "4.0.3.d") counts as a base-36 digit, so 'a' is 10 and
        /// letters sort after the digits; any other unreadable part is 0.
        /// </summary>
        public PowerToolVersion(string version)
        {
            uint[] parts = new uint[4];
            string[] texts = (version ?? "").Trim().Split('.');
            for (int i = 0; i < parts.Length && i < texts.Length; i++)
            {
                parts[i] = ParsePart(texts[i].Trim());
            }
            Major = parts[0];
            Minor = parts[1];
            Build = parts[2];
            Revision = parts[3];
        }

        private static uint ParsePart(string text)
        {
            uint value;
            if (uint.TryParse(text, out value))
            {
                return value;
            }
            char letter = text.Length == 1 ? char.ToLowerInvariant(text[0]) : '\0';
            if (letter >= 'a' && letter <= 'z')
            {
                return (uint)(letter - 'a' + 10);
            }
            return 0;
        }

        private static int Compare(PowerToolVersion a, PowerToolVersion b)
        {
            if (a.Major != b.Major) return a.Major.CompareTo(b.Major);
            if (a.Minor != b.Minor) return a.Minor.CompareTo(b.Minor);
            if (a.Build != b.Build) return a.Build.CompareTo(b.Build);
            return a.Revision.CompareTo(b.Revision);
        }

        public static bool operator <=(PowerToolVersion a, PowerToolVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >=(PowerToolVersion a, PowerToolVersion b)
        {
            return Compare(a, b) >= 0;
        }

        /// <summary>
        /// Major.Minor.Build.Revision, for example 5.0.0.25.
        /// </summary>
        public override string ToString()
        {
            return Major.ToString() + "." + Minor.ToString() + "." + Build.ToString() + "." + Revision.ToString();
        }
    }
}
