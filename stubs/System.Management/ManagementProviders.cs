// Stand-in for the WMI class providers behind the framework's System.Management. Each WMI class
// the program queries has sources here that list its instances as property bags, read from this
// machine: Win32_ComputerSystem (/proc/meminfo, DMI or device tree), Win32_Processor
// (/proc/cpuinfo, cpufreq), Win32_TimeZone (TimeZoneInfo) and Win32_PnPEntity (USB devices in
// sysfs). Other code can add sources for a class with Register; ManagementEventWatcher derives
// Win32_DeviceChangeEvent from changes in the Win32_PnPEntity device IDs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public static class ManagementProviders
    {
        private static readonly Dictionary<string, List<Func<IEnumerable<IDictionary<string, object>>>>> sources =
            new Dictionary<string, List<Func<IEnumerable<IDictionary<string, object>>>>>(StringComparer.OrdinalIgnoreCase);

        static ManagementProviders()
        {
            Register("Win32_ComputerSystem", ComputerSystem);
            Register("Win32_Processor", Processors);
            Register("Win32_TimeZone", TimeZone);
            Register("Win32_PnPEntity", UsbDevices);
        }

        /// <summary>
        /// Adds a source of instances of a WMI class. The source is called on every query of the
        /// class (from any thread, also every 500 ms while a device-change watcher runs) and returns
        /// the instances present at that moment.
        /// </summary>
        public static void Register(string className, Func<IEnumerable<IDictionary<string, object>>> source)
        {
            lock (sources)
            {
                if (!sources.TryGetValue(className, out List<Func<IEnumerable<IDictionary<string, object>>>> list))
                {
                    sources[className] = list = new List<Func<IEnumerable<IDictionary<string, object>>>>();
                }
                list.Add(source);
            }
        }

        internal static List<IDictionary<string, object>> Instances(string className)
        {
            List<Func<IEnumerable<IDictionary<string, object>>>> list;
            lock (sources)
            {
                if (!sources.TryGetValue(className, out list))
                {
                    // An unknown class throws ArgumentException here, whereas WMI reports it as a
                    // ManagementException.
                    throw new ArgumentException("Invalid class " + className);
                }
                list = list.ToList();
            }
            return list.SelectMany(source => source()).ToList();
        }

        private static IEnumerable<IDictionary<string, object>> ComputerSystem()
        {
            // SystemType is built from the runtime architecture name, so an x64 machine gives
            // "X64-based PC" where WMI reports "x64-based PC"; without /proc/meminfo the memory is
            // 0.
            yield return new Dictionary<string, object>
            {
                { "TotalPhysicalMemory", MemTotalBytes() },
                { "Manufacturer", FirstLine("/sys/class/dmi/id/sys_vendor") ?? "" },
                { "Model", FirstLine("/sys/class/dmi/id/product_name") ?? FirstLine("/proc/device-tree/model") ?? "" },
                { "SystemType", RuntimeInformation.OSArchitecture + "-based PC" },
            };
        }

        private static ulong MemTotalBytes()
        {
            // The line reads "MemTotal:       24642952 kB".
            string line = File.Exists("/proc/meminfo")
                ? File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal))
                : null;
            return line == null ? 0 : ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture) * 1024;
        }

        // One instance per physical package, described by its first logical processor.
        private static IEnumerable<IDictionary<string, object>> Processors()
        {
            if (!File.Exists("/proc/cpuinfo"))
            {
                yield break;
            }
            List<Dictionary<string, string>> cpus = new List<Dictionary<string, string>>();
            Dictionary<string, string> cpu = null;
            foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    cpu = null;
                    continue;
                }
                if (cpu == null)
                {
                    cpus.Add(cpu = new Dictionary<string, string>());
                }
                cpu[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            foreach (Dictionary<string, string> first in cpus.Where(c => c.ContainsKey("processor"))
                .GroupBy(c => Value(c, "physical id") ?? "0").Select(g => g.First()))
            {
                // The first word is the runtime architecture name such as X64, whereas WMI's
                // Caption begins with a name such as Intel64 or AMD64.
                string caption = string.Format(CultureInfo.InvariantCulture, "{0} Family {1} Model {2} Stepping {3}",
                    RuntimeInformation.OSArchitecture,
                    Value(first, "cpu family", "CPU architecture"),
                    Value(first, "model", "CPU part"),
                    Value(first, "stepping", "CPU revision"));
                yield return new Dictionary<string, object>
                {
                    { "Caption", caption },
                    { "Manufacturer", Value(first, "vendor_id", "CPU implementer") ?? "" },
                    { "Name", Value(first, "model name", "Processor") ?? caption },
                    { "MaxClockSpeed", MaxClockSpeed(first) },
                };
            }
        }

        private static uint MaxClockSpeed(Dictionary<string, string> cpu)
        {
            string kHz = FirstLine("/sys/devices/system/cpu/cpu" + cpu["processor"] + "/cpufreq/cpuinfo_max_freq");
            if (kHz != null)
            {
                return (uint)(ulong.Parse(kHz, CultureInfo.InvariantCulture) / 1000);
            }
            string mHz = Value(cpu, "cpu MHz");
            return mHz == null ? 0 : (uint)Math.Round(double.Parse(mHz, CultureInfo.InvariantCulture));
        }

        private static IEnumerable<IDictionary<string, object>> TimeZone()
        {
            yield return new Dictionary<string, object> { { "Caption", TimeZoneInfo.Local.DisplayName } };
        }

        // USB devices as "USB\VID_vvvv&PID_pppp\serial"; the service is the driver bound to the
        // first interface (or to the device itself).
        private static IEnumerable<IDictionary<string, object>> UsbDevices()
        {
            const string bus = "/sys/bus/usb";
            if (!Directory.Exists(bus + "/devices"))
            {
                yield break;
            }
            Dictionary<string, string> drivers = new Dictionary<string, string>();
            foreach (string driver in Directory.GetFileSystemEntries(bus + "/drivers"))
            {
                foreach (string bound in Directory.GetFileSystemEntries(driver))
                {
                    drivers[Path.GetFileName(bound)] = Path.GetFileName(driver);
                }
            }
            // Only USB devices are listed, whereas Win32_PnPEntity in WMI covers every Plug and
            // Play device; a device with no serial file gets its sysfs name as the last DeviceID
            // part instead of a Windows instance ID.
            foreach (string device in Directory.GetFileSystemEntries(bus + "/devices"))
            {
                string name = Path.GetFileName(device);
                string vendor = FirstLine(device + "/idVendor");
                string product = FirstLine(device + "/idProduct");
                if (vendor == null || product == null)
                {
                    continue;
                }
                string service;
                if (!drivers.TryGetValue(name + ":1.0", out service) && !drivers.TryGetValue(name, out service))
                {
                    service = "";
                }
                yield return new Dictionary<string, object>
                {
                    { "DeviceID", string.Format(CultureInfo.InvariantCulture, @"USB\VID_{0}&PID_{1}\{2}",
                        vendor.ToUpperInvariant(), product.ToUpperInvariant(), FirstLine(device + "/serial") ?? name) },
                    { "Name", FirstLine(device + "/product") ?? "" },
                    { "Service", service },
                };
            }
        }

        private static string Value(Dictionary<string, string> fields, params string[] keys)
        {
            return keys.Where(fields.ContainsKey).Select(k => fields[k]).FirstOrDefault();
        }

        private static string FirstLine(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim('\0', ' ') : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
