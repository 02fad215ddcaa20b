// Stand-in for the CPUID system-information SDK's C# wrapper (the native cpuidsdk DLL is not
// available here). It answers the wrapper's calls from the sensors Linux exposes: each
// /sys/class/hwmon device (temperatures, fans, voltages, power), the /sys/class/thermal zones no
// hwmon device already reports, and the CPU's core clocks (cpufreq, else /proc/cpuinfo).
// Device classes are those CPUIDRTInfo groups by: 4 CPU, 16 HDD, 32 GPU, 1024 Mainboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belnenex
{
    public class CPUIDSDK
    {
        public const float MAX_FLOAT = 3.402823466e+38F;

        private const int SENSOR_CLASS_VOLTAGE = 0x1000, SENSOR_CLASS_TEMPERATURE = 0x2000, SENSOR_CLASS_FAN = 0x3000,
            SENSOR_CLASS_POWER = 0x5000, SENSOR_CLASS_CLOCK_SPEED = 0xF000;
        private const int CLASS_DEVICE_PROCESSOR = 4, CLASS_DEVICE_DRIVE = 16, CLASS_DEVICE_DISPLAY_ADAPTER = 32, CLASS_DEVICE_MAINBOARD = 1024;

        private class Sensor { public string Name; public string Path; public int Line = -1; public float Scale; public float Max = -MAX_FLOAT; }
        private class Device { public string Name; public int Class; public Dictionary<int, List<Sensor>> Sensors = new(); }

        private List<Device> devices = new();

        public void CreateInstance() { }

        /// <summary>
        /// Finds the devices; errorCode stays 0 as the real SDK leaves it on success.
        /// </summary>
        public bool Init2(int flags, ref int errorCode, ref int extendedErrorCode)
        {
            errorCode = 0;
            extendedErrorCode = 0;
            RefreshInformation();
            return devices.Count > 0;
        }

        public void RefreshInformation()
        {
            var found = new List<Device>();
            if (Directory.Exists("/sys/class/hwmon"))
            {
                foreach (string dir in Directory.GetDirectories("/sys/class/hwmon").OrderBy(d => d))
                {
                    string name = ReadText(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
                    var device = new Device { Name = name, Class = DeviceClass(name) };
                    AddSensors(device, dir, "temp", SENSOR_CLASS_TEMPERATURE, 1000f);
                    AddSensors(device, dir, "fan", SENSOR_CLASS_FAN, 1f);
                    AddSensors(device, dir, "in", SENSOR_CLASS_VOLTAGE, 1000f);
                    AddSensors(device, dir, "power", SENSOR_CLASS_POWER, 1000000f);
                    if (device.Sensors.Count > 0)
                        found.Add(device);
                }
            }
            const string thermal = "/sys/class/thermal";
            if (Directory.Exists(thermal))
            {
                var zones = new Device { Name = "Thermal zones", Class = CLASS_DEVICE_MAINBOARD };
                foreach (string zone in Directory.GetDirectories(thermal, "thermal_zone*").OrderBy(d => d))
                {
                    string type = ReadText(Path.Combine(zone, "type")) ?? Path.GetFileName(zone);
                    if (found.All(d => d.Name != type))
                        Add(zones, SENSOR_CLASS_TEMPERATURE, new Sensor { Name = type, Path = Path.Combine(zone, "temp"), Scale = 1000f });
                }
                if (zones.Sensors.Count > 0)
                    found.Add(zones);
            }
            var cpu = new Device { Name = "CPU", Class = CLASS_DEVICE_PROCESSOR };
            const string cpus = "/sys/devices/system/cpu";
            if (Directory.Exists(cpus))
            {
                foreach (string dir in Directory.GetDirectories(cpus, "cpu*").Where(d => int.TryParse(Path.GetFileName(d).Substring(3), out _)).OrderBy(d => int.Parse(Path.GetFileName(d).Substring(3))))
                {
                    string freq = Path.Combine(dir, "cpufreq", "scaling_cur_freq");
                    if (File.Exists(freq))
                        Add(cpu, SENSOR_CLASS_CLOCK_SPEED, new Sensor { Name = "Core #" + Path.GetFileName(dir).Substring(3), Path = freq, Scale = 1000f });
                }
            }
            // Without cpufreq, the kernel's "cpu MHz" of each processor in /proc/cpuinfo.
            if (cpu.Sensors.Count == 0 && File.Exists("/proc/cpuinfo"))
            {
                int core = 0;
                foreach (string line in File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz")))
                    Add(cpu, SENSOR_CLASS_CLOCK_SPEED, new Sensor { Name = "Core #" + core, Path = "/proc/cpuinfo", Line = core++, Scale = 1f });
            }
            if (cpu.Sensors.Count > 0)
                found.Add(cpu);
            // Keep the highest reading seen for sensors that were already known.
            foreach (var device in found)
                foreach (var sensor in device.Sensors.Values.SelectMany(s => s))
                    sensor.Max = devices.SelectMany(d => d.Sensors.Values.SelectMany(s => s)).FirstOrDefault(s => s.Path == sensor.Path && s.Line == sensor.Line)?.Max ?? -MAX_FLOAT;
            devices = found;
        }

        private static int DeviceClass(string hwmonName)
        {
            if (hwmonName.Contains("coretemp") || hwmonName.Contains("k10temp") || hwmonName.Contains("zenpower"))
                return CLASS_DEVICE_PROCESSOR;
            if (hwmonName.Contains("amdgpu") || hwmonName.Contains("nouveau") || hwmonName.Contains("radeon") || hwmonName.Contains("i915"))
                return CLASS_DEVICE_DISPLAY_ADAPTER;
            if (hwmonName.Contains("nvme") || hwmonName.Contains("drivetemp"))
                return CLASS_DEVICE_DRIVE;
            return CLASS_DEVICE_MAINBOARD;
        }

        private static void AddSensors(Device device, string dir, string prefix, int sensorClass, float scale)
        {
            foreach (string input in Directory.GetFiles(dir, prefix + "*_input").OrderBy(f => f))
            {
                string id = Path.GetFileName(input).Replace("_input", "");
                if (!int.TryParse(id.Substring(prefix.Length), out _))
                    continue;
                string label = ReadText(Path.Combine(dir, id + "_label")) ?? id;
                Add(device, sensorClass, new Sensor { Name = label, Path = input, Scale = scale });
            }
        }

        private static void Add(Device device, int sensorClass, Sensor sensor)
        {
            if (!device.Sensors.TryGetValue(sensorClass, out var list))
                device.Sensors[sensorClass] = list = new List<Sensor>();
            list.Add(sensor);
        }

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch { return null; }
        }

        public int GetNumberOfDevices() => devices.Count;

        public string GetDeviceName(int device) => device >= 0 && device < devices.Count ? devices[device].Name : null;

        public int GetDeviceClass(int device) => device >= 0 && device < devices.Count ? devices[device].Class : 0;

        public int GetNumberOfSensors(int device, int sensorClass)
        {
            return device >= 0 && device < devices.Count && devices[device].Sensors.TryGetValue(sensorClass, out var list) ? list.Count : 0;
        }

        /// <summary>
        /// Reads one sensor now; false when it cannot be read.
        /// </summary>
        public bool GetSensorInfos(int device, int sensor, int sensorClass, ref int id, ref string name, ref int raw, ref float value, ref float min, ref float max)
        {
            if (device < 0 || device >= devices.Count || !devices[device].Sensors.TryGetValue(sensorClass, out var list) || sensor < 0 || sensor >= list.Count)
                return false;
            Sensor s = list[sensor];
            string text = s.Line < 0 ? ReadText(s.Path) : File.ReadLines(s.Path).Where(l => l.StartsWith("cpu MHz")).ElementAtOrDefault(s.Line)?.Split(':')[1].Trim();
            if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float reading))
                return false;
            id = sensorClass + sensor;
            name = s.Name;
            raw = (int)reading;
            value = reading / s.Scale;
            s.Max = Math.Max(s.Max, value);
            min = value;
            max = s.Max;
            return true;
        }
    }
}
