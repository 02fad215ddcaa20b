// Stand-in for WMI (System.Management), compiled into 002 off Windows, where the package throws
// PlatformNotSupportedException. It answers the WQL queries the program makes
// ("SELECT ... FROM <class> [WHERE <property> like '%x%' / = value, joined by and / or]") for the
// classes and properties the program reads, from /proc, /sys and /etc/os-release. A property the
// machine does not tell is null, as in WMI; any other class is refused as WMI refuses an invalid one.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] =>
            Properties.TryGetValue(propertyName, out object value) ? value : throw new ManagementException("Not found");

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString)
        {
        }

        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            List<Dictionary<string, object>> objects = m.Groups[1].Value.ToLowerInvariant() switch
            {
                "win32_operatingsystem" => OperatingSystem(),
                "win32_processor" => Processors(),
                "win32_computersystem" => ComputerSystem(),
                "win32_physicalmemory" => PhysicalMemory(),
                "win32_pnpentity" => PnPEntities(),
                "win32_networkadapter" => NetworkAdapters(),
                "win32_videocontroller" => VideoControllers(),
                "win32_process" => Processes(),
                _ => throw new ManagementException("Invalid class"),
            };
            var result = new List<ManagementBaseObject>();
            foreach (var properties in objects.Where(o => !m.Groups[2].Success || Matches(o, m.Groups[2].Value)))
            {
                var item = new ManagementObject();
                foreach (var p in properties)
                    item.Properties[p.Key] = p.Value;
                result.Add(item);
            }
            return new ManagementObjectCollection(result);
        }

        /// <summary>
        /// WHERE: conditions joined by "or", each a run of conditions joined by "and"; a condition
        /// is "Property like 'pattern'" (% any text, _ one character) or "Property = value".
        /// </summary>
        private static bool Matches(Dictionary<string, object> o, string where)
        {
            return Regex.Split(where, @"\s+or\s+", RegexOptions.IgnoreCase).Any(any =>
                Regex.Split(any, @"\s+and\s+", RegexOptions.IgnoreCase).All(condition =>
                {
                    Match c = Regex.Match(condition.Trim(), @"^(\w+)\s*(like|=)\s*'?(.*?)'?$", RegexOptions.IgnoreCase);
                    if (!c.Success || !o.TryGetValue(c.Groups[1].Value, out object value))
                        throw new ManagementException("Invalid query");
                    string text = value?.ToString() ?? "";
                    if (c.Groups[2].Value == "=")
                        return text.Equals(c.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
                    string pattern = "^" + Regex.Escape(c.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$";
                    return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
                }));
        }

        private static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// "key: value" (or key=value) lines of a file, first occurrence of each key.
        /// </summary>
        private static Dictionary<string, string> Fields(IEnumerable<string> lines, char separator)
        {
            var fields = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int at = line.IndexOf(separator);
                if (at > 0)
                    fields.TryAdd(line.Substring(0, at).Trim(), line.Substring(at + 1).Trim().Trim('"'));
            }
            return fields;
        }

        private static List<Dictionary<string, object>> OperatingSystem()
        {
            var release = File.Exists("/etc/os-release") ? Fields(File.ReadLines("/etc/os-release"), '=') : new();
            return new() { new() { ["Caption"] = release.GetValueOrDefault("PRETTY_NAME"), ["Version"] = Read("/proc/sys/kernel/osrelease") } };
        }

        /// <summary>
        /// One processor per physical package of /proc/cpuinfo; cache sizes in KB: the sum of the
        /// package's distinct caches of each level (a cache its processors share counts once).
        /// </summary>
        private static List<Dictionary<string, object>> Processors()
        {
            string text = File.ReadAllText("/proc/cpuinfo");
            var blocks = text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(b => Fields(b.Split('\n'), ':')).ToList();
            return blocks.GroupBy(b => b.GetValueOrDefault("physical id")).Select(package =>
            {
                var caches = new Dictionary<string, object>();
                var indexes = package.Select(p => $"/sys/devices/system/cpu/cpu{p.GetValueOrDefault("processor")}/cache").Where(Directory.Exists)
                    .SelectMany(dir => Directory.GetDirectories(dir, "index*")).Where(index => Read(Path.Combine(index, "type")) != "Instruction");
                foreach (var level in indexes.GroupBy(index => Read(Path.Combine(index, "level"))))
                    caches["L" + level.Key + "CacheSize"] = (uint)level.DistinctBy(index => Read(Path.Combine(index, "shared_cpu_list")))
                        .Sum(index => uint.TryParse(Read(Path.Combine(index, "size"))?.TrimEnd('K'), out uint kb) ? kb : 0L);
                var cpu = package.First();
                return new Dictionary<string, object>
                {
                    ["Name"] = cpu.GetValueOrDefault("model name"),
                    ["Caption"] = $"{RuntimeInformation.OSArchitecture} Family {cpu.GetValueOrDefault("cpu family")} Model {cpu.GetValueOrDefault("model")} Stepping {cpu.GetValueOrDefault("stepping")}",
                    ["NumberOfCores"] = uint.TryParse(cpu.GetValueOrDefault("cpu cores"), out uint cores) ? cores : (uint)package.Count(),
                    ["NumberOfLogicalProcessors"] = (uint)package.Count(),
                    ["L2CacheSize"] = caches.GetValueOrDefault("L2CacheSize"),
                    ["L3CacheSize"] = caches.GetValueOrDefault("L3CacheSize"),
                };
            }).ToList();
        }

        private static List<Dictionary<string, object>> ComputerSystem()
        {
            var memory = Fields(File.ReadLines("/proc/meminfo"), ':');
            ulong totalKb = ulong.Parse(memory["MemTotal"].Split(' ')[0]);
            string domain = Read("/proc/sys/kernel/domainname");
            return new()
            {
                new()
                {
                    ["Manufacturer"] = Read("/sys/class/dmi/id/sys_vendor"),
                    ["Model"] = Read("/sys/class/dmi/id/product_name"),
                    ["TotalPhysicalMemory"] = totalKb * 1024,
                    ["Domain"] = domain == "(none)" ? null : domain,
                },
            };
        }

        /// <summary>
        /// The memory devices of the firmware's SMBIOS table (type 17 entries) that hold a module:
        /// speed in MT/s and the SMBIOS memory type.
        /// </summary>
        private static List<Dictionary<string, object>> PhysicalMemory()
        {
            var modules = new List<Dictionary<string, object>>();
            const string entries = "/sys/firmware/dmi/entries";
            if (Directory.Exists(entries))
                foreach (string entry in Directory.GetDirectories(entries, "17-*"))
                {
                    byte[] raw = File.ReadAllBytes(Path.Combine(entry, "raw"));
                    if (raw.Length > 0x16 && BitConverter.ToUInt16(raw, 0x0C) != 0)
                        modules.Add(new() { ["Speed"] = (uint)BitConverter.ToUInt16(raw, 0x15), ["MemoryType"] = (ushort)raw[0x12] });
                }
            return modules;
        }

        /// <summary>
        /// Connected displays (DRM connectors, named from their EDID) and sound devices (ALSA PCMs).
        /// </summary>
        private static List<Dictionary<string, object>> PnPEntities()
        {
            var entities = new List<Dictionary<string, object>>();
            if (Directory.Exists("/sys/class/drm"))
                foreach (string connector in Directory.GetDirectories("/sys/class/drm", "card*-*").Where(c => Read(Path.Combine(c, "status")) == "connected"))
                    entities.Add(new() { ["PNPClass"] = "Monitor", ["Present"] = true, ["Caption"] = EdidName(Path.Combine(connector, "edid")) ?? Path.GetFileName(connector), ["Manufacturer"] = null });
            if (File.Exists("/proc/asound/pcm"))
                foreach (string line in File.ReadLines("/proc/asound/pcm"))
                {
                    string[] parts = line.Split(" : ");
                    if (parts.Length > 1)
                        entities.Add(new() { ["PNPClass"] = "AudioEndpoint", ["Present"] = true, ["Caption"] = parts[1].Trim(), ["Manufacturer"] = null });
                }
            return entities;
        }

        /// <summary>
        /// The monitor name descriptor (tag 0xFC) of an EDID block.
        /// </summary>
        private static string EdidName(string path)
        {
            byte[] edid = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
            for (int at = 54; at + 18 <= Math.Min(edid.Length, 126); at += 18)
                if (edid[at] == 0 && edid[at + 1] == 0 && edid[at + 3] == 0xFC)
                    return Encoding.ASCII.GetString(edid, at + 5, 13).Split('\n')[0].Trim();
            return null;
        }

        /// <summary>
        /// Network interfaces other than loopback; NetConnectionID is the name Windows gives such a
        /// connection: "Wi-Fi" for a wireless one, "Ethernet" for a wired one. Name is the adapter's
        /// description, which for a wired one tells its driver, link speed and kind.
        /// </summary>
        private static List<Dictionary<string, object>> NetworkAdapters()
        {
            var adapters = new List<Dictionary<string, object>>();
            if (Directory.Exists("/sys/class/net"))
                foreach (string nic in Directory.GetDirectories("/sys/class/net").Where(n => Path.GetFileName(n) != "lo"))
                {
                    string name = Path.GetFileName(nic);
                    string id = Directory.Exists(Path.Combine(nic, "wireless")) ? "Wi-Fi" : Read(Path.Combine(nic, "type")) == "1" ? "Ethernet" : name;
                    string driver = Path.GetFileName(new FileInfo(Path.Combine(nic, "device", "driver")).LinkTarget) ?? "Virtual";
                    string speed = int.TryParse(Read(Path.Combine(nic, "speed")), out int mbps) ? mbps switch
                    {
                        >= 10000 => "10 Gigabit ", >= 5000 => "5 Gigabit ", >= 2500 => "2.5 Gigabit ", >= 1000 => "Gigabit ", >= 100 => "Fast ", _ => "",
                    } : "";
                    adapters.Add(new() { ["Name"] = id == "Ethernet" ? $"{driver} {speed}Ethernet Adapter" : name, ["Caption"] = name, ["NetConnectionID"] = id });
                }
            return adapters;
        }

        /// <summary>
        /// DRM graphics cards: vendor and device id, video memory where the driver reports it, and
        /// the preferred mode of the first connected display.
        /// </summary>
        private static List<Dictionary<string, object>> VideoControllers()
        {
            var controllers = new List<Dictionary<string, object>>();
            if (!Directory.Exists("/sys/class/drm"))
                return controllers;
            foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*").Where(d => !Path.GetFileName(d).Contains('-')))
            {
                string vendor = Read(Path.Combine(card, "device", "vendor"));
                if (vendor == null)
                    continue;
                vendor = vendor switch { "0x10de" => "NVIDIA", "0x1002" => "AMD", "0x8086" => "Intel", _ => vendor };
                string mode = Directory.GetDirectories("/sys/class/drm", Path.GetFileName(card) + "-*")
                    .Where(c => Read(Path.Combine(c, "status")) == "connected").Select(c => Read(Path.Combine(c, "modes"))?.Split('\n')[0]).FirstOrDefault();
                string[] size = mode?.Split('x') ?? new string[2];
                controllers.Add(new()
                {
                    ["Name"] = (vendor + " " + Read(Path.Combine(card, "device", "device"))).Trim(),
                    ["AdapterCompatibility"] = vendor,
                    ["AdapterRAM"] = ulong.TryParse(Read(Path.Combine(card, "device", "mem_info_vram_total")), out ulong vram) ? (object)(uint)Math.Min(vram, uint.MaxValue) : null,
                    ["CurrentHorizontalResolution"] = size[0],
                    ["CurrentVerticalResolution"] = size.Length > 1 ? size[1]?.TrimEnd('i') : null,
                    ["CurrentRefreshRate"] = null,
                });
            }
            return controllers;
        }

        private static List<Dictionary<string, object>> Processes()
        {
            var processes = new List<Dictionary<string, object>>();
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => uint.TryParse(Path.GetFileName(d), out _)))
            {
                try
                {
                    string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                    processes.Add(new()
                    {
                        ["ProcessId"] = uint.Parse(Path.GetFileName(dir)),
                        ["Name"] = Read(Path.Combine(dir, "comm")),
                        ["CommandLine"] = args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
                    });
                }
                catch (IOException)
                {
                    // The process ended while it was read.
                }
            }
            return processes;
        }
    }
}
