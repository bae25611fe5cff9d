// Stand-in for System.Management (WMI) under Mono, whose searcher is not implemented there. Only the
// members that Probes calls, answered from this machine's /proc and /sys: root\cimv2's
// Win32_OperatingSystem, Win32_Processor and Win32_ComputerSystem, and the temperature sensors of
// root\LibreHardwareMonitor. Any other namespace or class throws, as WMI does for one that it lacks.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class EnumerationOptions { public TimeSpan Timeout { get; set; } public bool ReturnImmediately { get; set; } public bool Rewindable { get; set; } }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        /// <summary>
        /// A property the row lacks gives null in this stub, unlike System.Management, whose
        /// indexer throws ManagementException for a name it does not know.
        /// </summary>
        public object this[string name] { get { object value; return properties.TryGetValue(name, out value) ? value : null; } }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        /// <summary>
        /// This stub ignores the options, the timeout included, while WMI applies them.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { this.scope = scope; this.query = query; }
        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            // Only the class after FROM and one WHERE name = 'value' test are read from the query;
            // any other WQL clause is ignored, unlike WMI, which evaluates the whole query.
            string type = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var where = Regex.Match(query, @"\bWHERE\s+(\w+)\s*=\s*'([^']*)'", RegexOptions.IgnoreCase); object value;
            return new ManagementObjectCollection(Rows((scope + ":" + type).ToLowerInvariant()).Where(r => !where.Success || r.TryGetValue(where.Groups[1].Value, out value) && where.Groups[2].Value.Equals(value)).Select(r => new ManagementObject(r)).ToList());
        }

        static IEnumerable<Dictionary<string, object>> Rows(string source)
        {
            if (source == @"root\cimv2:win32_operatingsystem")
            {
                var memory = MemInfo();
                string[] release = SysFs.Read("/proc/sys/kernel/osrelease").Split('-')[0].Split('.');
                var boot = DateTimeOffset.FromUnixTimeSeconds(long.Parse(File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime ")).Substring(6))).ToLocalTime();
                int offset = (int)boot.Offset.TotalMinutes;
                return new[] { new Dictionary<string, object> {
                    { "Version", string.Join(".", release.Take(3)) }, { "BuildNumber", release.Length > 2 ? release[2] : null },
                    { "LastBootUpTime", boot.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".000000" + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000") },
                    { "TotalVisibleMemorySize", memory["MemTotal"] }, { "FreePhysicalMemory", memory["MemAvailable"] } } };
            }
            if (source == @"root\cimv2:win32_computersystem") return new[] { new Dictionary<string, object> { { "TotalPhysicalMemory", MemInfo()["MemTotal"] * 1024 } } };
            if (source == @"root\cimv2:win32_processor")
            {
                var processors = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(block => block.Split('\n').Where(l => l.Contains(':')).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim()).ToDictionary(g => g.Key, g => g.First()))
                    .Where(p => p.ContainsKey("processor")).ToList();
                string field; Func<Dictionary<string, string>, string, string> get = (p, key) => p.TryGetValue(key, out field) ? field : null;
                // One row per physical package; a processor without "core id" counts as a core of its own.
                return processors.GroupBy(p => get(p, "physical id") ?? "0").Select(g => new Dictionary<string, object> {
                    { "NumberOfCores", (uint)g.Select(p => get(p, "core id") ?? "processor " + p["processor"]).Distinct().Count() }, { "NumberOfLogicalProcessors", (uint)g.Count() } }).ToList();
            }
            if (source == @"root\librehardwaremonitor:sensor")
            {
                var rows = new List<Dictionary<string, object>>();
                foreach (string chip in Directory.Exists("/sys/class/hwmon") ? Directory.GetDirectories("/sys/class/hwmon") : new string[0])
                {
                    string name = SysFs.Read(Path.Combine(chip, "name"));
                    string kind = name == "coretemp" ? "intelcpu" : name == "k10temp" ? "amdcpu" : name == "amdgpu" ? "amdgpu" : name == "nouveau" ? "nvidiagpu" : name;
                    foreach (string input in Directory.GetFiles(chip, "temp*_input"))
                    {
                        string n = Path.GetFileName(input); n = n.Substring(4, n.Length - 10);
                        rows.Add(new Dictionary<string, object> { { "Identifier", "/" + kind + "/0/temperature/" + (int.Parse(n) - 1) }, { "Name", SysFs.Read(Path.Combine(chip, "temp" + n + "_label")) ?? "temp" + n },
                            { "Value", (float)(long.Parse(SysFs.Read(input)) / 1000.0) }, { "SensorType", "Temperature" } });
                    }
                }
                if (rows.Count > 0) return rows;
            }
            // A namespace or class that this stub does not answer throws NotSupportedException,
            // while System.Management throws ManagementException.
            throw new NotSupportedException("WMI: namespace ou classe inexistente (" + source + ").");
        }

        /// <summary>/proc/meminfo's values, in KiB.</summary>
        static Dictionary<string, ulong> MemInfo() { return File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim().Split(' ')[0])); }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF text, yyyyMMddHHmmss.ffffff and the UTC offset in minutes, as local time.</summary>
        public static DateTime ToDateTime(string dmtf)
        {
            var time = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(int.Parse(dmtf.Substring(21), CultureInfo.InvariantCulture))).LocalDateTime;
        }
    }

    internal static class SysFs
    {
        internal static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
    }
}
