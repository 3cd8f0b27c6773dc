// Stand-in for Windows' WMI (System.Management): only the types and members the program calls. It
// answers the program's WQL from this machine's own state (/proc, /sys); any other class fails the
// way WMI fails for an invalid class.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }

        internal string Path { get; }

        /// <summary>
        /// Connect does nothing here, whereas the real ManagementScope.Connect binds to the
        /// namespace and throws if it cannot.
        /// </summary>
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }

        internal string QueryString { get; }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value)) throw new InvalidOperationException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }

        public IEnumerator GetEnumerator() => rows.GetEnumerator();

        /// <summary>
        /// Disposing releases nothing here, whereas the real collection frees its underlying
        /// enumerator.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope;
        readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\CIMV2", queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query ?? string.Empty, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            // The server part of a remote scope such as \\host\root\CIMV2 is stripped and ignored,
            // so every query reads this machine, whereas System.Management queries the named
            // remote host.
            string name = Regex.Replace(scope ?? string.Empty, @"^\\\\[^\\]+\\", string.Empty).ToUpperInvariant() + ":" + match.Groups[1].Value.ToUpperInvariant();
            List<Dictionary<string, object>> rows;
            if (name == @"ROOT\CIMV2:WIN32_OPERATINGSYSTEM") rows = OperatingSystem();
            else if (name == @"ROOT\CIMV2:WIN32_PERFFORMATTEDDATA_PERFDISK_PHYSICALDISK") rows = PhysicalDisks();
            else if (name == @"ROOT\CIMV2:WIN32_PERFFORMATTEDDATA_GPUPERFORMANCECOUNTERS_GPUENGINE") rows = GpuEngines();
            else if (name == @"ROOT\WMI:MSACPI_THERMALZONETEMPERATURE") rows = ThermalZones();
            else throw new InvalidOperationException("Invalid class ");
            return new ManagementObjectCollection(rows.Select(row => new ManagementObject(row)).ToList());
        }

        public void Dispose() { }

        static List<Dictionary<string, object>> OperatingSystem()
        {
            Dictionary<string, ulong> memory = File.ReadAllLines("/proc/meminfo")
                .Select(line => line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length >= 2)
                .ToDictionary(parts => parts[0], parts => ulong.Parse(parts[1], CultureInfo.InvariantCulture));
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "FreePhysicalMemory", memory["MemAvailable"] }, { "TotalVisibleMemorySize", memory["MemTotal"] } }
            };
        }

        /// <summary>Busy share of each physical disk over a tenth of a second: field 13 of /proc/diskstats counts milliseconds spent doing I/O.</summary>
        static List<Dictionary<string, object>> PhysicalDisks()
        {
            Dictionary<string, ulong> before = DiskBusyMilliseconds();
            Diagnostics.Stopwatch clock = Diagnostics.Stopwatch.StartNew();
            Thread.Sleep(100);
            Dictionary<string, ulong> after = DiskBusyMilliseconds();
            double elapsed = clock.Elapsed.TotalMilliseconds;
            var rows = new List<Dictionary<string, object>>();
            int index = 0;
            foreach (KeyValuePair<string, ulong> disk in after)
            {
                ulong start;
                ulong busy = before.TryGetValue(disk.Key, out start) && disk.Value >= start ? disk.Value - start : 0;
                rows.Add(new Dictionary<string, object> { { "Name", index++ + " " + disk.Key }, { "PercentDiskTime", (ulong)Math.Min(100, Math.Round(busy * 100.0 / elapsed)) } });
            }
            ulong total = rows.Count == 0 ? 0 : (ulong)Math.Round(rows.Average(row => (double)(ulong)row["PercentDiskTime"]));
            rows.Add(new Dictionary<string, object> { { "Name", "_Total" }, { "PercentDiskTime", total } });
            return rows;
        }

        static Dictionary<string, ulong> DiskBusyMilliseconds()
        {
            var result = new Dictionary<string, ulong>();
            foreach (string line in File.ReadAllLines("/proc/diskstats"))
            {
                string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Whole physical disks only: partitions, loop and RAM devices have no device link.
                if (fields.Length > 12 && Directory.Exists(Path.Combine("/sys/block", fields[2], "device")))
                    result[fields[2]] = ulong.Parse(fields[12], CultureInfo.InvariantCulture);
            }
            return result;
        }

        static List<Dictionary<string, object>> GpuEngines()
        {
            var rows = new List<Dictionary<string, object>>();
            if (!Directory.Exists("/sys/class/drm")) return rows;
            foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*"))
            {
                string busy = Path.Combine(card, "device", "gpu_busy_percent");
                if (File.Exists(busy))
                    rows.Add(new Dictionary<string, object> { { "Name", Path.GetFileName(card) + "_engtype_3D" }, { "UtilizationPercentage", ulong.Parse(File.ReadAllText(busy).Trim(), CultureInfo.InvariantCulture) } });
            }
            return rows;
        }

        /// <summary>Each /sys/class/thermal zone, from millidegrees Celsius to tenths of a kelvin.</summary>
        static List<Dictionary<string, object>> ThermalZones()
        {
            var rows = new List<Dictionary<string, object>>();
            if (!Directory.Exists("/sys/class/thermal")) return rows;
            foreach (string zone in Directory.GetDirectories("/sys/class/thermal", "thermal_zone*"))
            {
                long milliCelsius;
                string temperature = Path.Combine(zone, "temp");
                if (File.Exists(temperature) && long.TryParse(File.ReadAllText(temperature).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out milliCelsius))
                    rows.Add(new Dictionary<string, object> { { "CurrentTemperature", (uint)Math.Round(milliCelsius / 100.0 + 2731.5) } });
            }
            return rows;
        }
    }
}
