using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PowerTool
{
    /// <summary>
    /// Settings kept as "key=value" lines under "[section]" headers in a text file. Every read
    /// goes to the file, and every write rewrites it, keeping its other lines (comments, other
    /// sections) as they are. Section and key names match without regard to case. A missing
    /// file, section, key or unreadable value gives the caller's default.
    /// </summary>
    public class IniFile
    {
        private string _fileName;

        public IniFile(string fileName)
        {
            FileName = fileName;
            Section = "General";
        }

        /// <summary>
        /// Path of the file. Backslashes are taken as directory separators on every platform,
        /// as the callers build paths with them.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = (value == null) ? null : value.Replace('\\', Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// The section that reads and writes use.
        /// </summary>
        public string Section { get; set; }

        public string ReadStringD(string key, string defaultValue)
        {
            string value = Find(key);
            return (value != null) ? value : defaultValue;
        }

        /// <summary>
        /// Reads a decimal number, or a hexadecimal one written with a "0x" prefix (as the masks
        /// are stored).
        /// </summary>
        public int ReadInteger(string key, int defaultValue)
        {
            string value = Find(key);
            if (value == null)
            {
                return defaultValue;
            }
            int result;
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                return defaultValue;
            }
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public double ReadDouble(string key)
        {
            return ReadDouble(key, 0.0);
        }

        public double ReadDouble(string key, double defaultValue)
        {
            string value = Find(key);
            double result;
            if (value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads "True"/"False" in any case, or a number where anything but 0 is true.
        /// </summary>
        public bool ReadBoolean(string key, bool defaultValue)
        {
            string value = Find(key);
            if (value == null)
            {
                return defaultValue;
            }
            bool result;
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            int number;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number != 0;
            }
            return defaultValue;
        }

        public void Write(string key, string value)
        {
            List<string> lines = File.Exists(_fileName) ? new List<string>(File.ReadAllLines(_fileName)) : new List<string>();
            string entry = key + "=" + (value ?? "");

            int sectionLine = -1;
            int insertAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string header = SectionName(lines[i]);
                if (header != null)
                {
                    if (sectionLine >= 0)
                    {
                        break;
                    }
                    if (string.Equals(header, Section, StringComparison.OrdinalIgnoreCase))
                    {
                        sectionLine = i;
                        insertAt = i + 1;
                    }
                    continue;
                }
                if (sectionLine < 0)
                {
                    continue;
                }
                if (string.Equals(KeyName(lines[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = entry;
                    Save(lines);
                    return;
                }
                // New keys go after the section's last non-blank line.
                if (lines[i].Trim().Length > 0)
                {
                    insertAt = i + 1;
                }
            }

            if (sectionLine >= 0)
            {
                lines.Insert(insertAt, entry);
            }
            else
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                {
                    lines.Add("");
                }
                lines.Add("[" + Section + "]");
                lines.Add(entry);
            }
            Save(lines);
        }

        public void Write(string key, int value)
        {
            Write(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(string key, bool value)
        {
            Write(key, value.ToString());
        }

        public void Write(string key, double value)
        {
            Write(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public void Write(string key, double value, string format)
        {
            Write(key, value.ToString(format, CultureInfo.InvariantCulture));
        }

        private void Save(List<string> lines)
        {
            string directory = Path.GetDirectoryName(_fileName);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllLines(_fileName, lines.ToArray());
        }

        /// <summary>
        /// The value of key in the current section, or null.
        /// </summary>
        private string Find(string key)
        {
            if (string.IsNullOrEmpty(_fileName) || !File.Exists(_fileName))
            {
                return null;
            }
            bool inSection = false;
            foreach (string line in File.ReadAllLines(_fileName))
            {
                string header = SectionName(line);
                if (header != null)
                {
                    inSection = string.Equals(header, Section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (inSection && string.Equals(KeyName(line), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return null;
        }

        private static string SectionName(string line)
        {
            string text = line.Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                return text.Substring(1, text.Length - 2).Trim();
            }
            return null;
        }

        /// <summary>
        /// The key of a "key=value" line, or null for comments and other lines.
        /// </summary>
        private static string KeyName(string line)
        {
            string text = line.TrimStart();
            if (text.StartsWith(";") || text.StartsWith("#"))
            {
                return null;
            }
            int equals = text.IndexOf('=');
            return (equals > 0) ? text.Substring(0, equals).Trim() : null;
        }
    }
}
