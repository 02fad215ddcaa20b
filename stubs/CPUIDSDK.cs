// Stand-in for the CPUID system-information SDK's C# wrapper (the native cpuidsdk DLL is not
// available here). It answers the wrapper's calls from the sensors Linux exposes: each
// /sys/class/hwmon device (temperatures, fans, voltages, power) and the CPU's cpufreq clocks.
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
        private const int CLASS_DEVICE_PROCESSOR = 0x4, CLASS_DEVICE_MAINBOARD = 0x1;

        private class Sensor { public string Name; public string Path; public float Scale; public float Max = -MAX_FLOAT; }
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
                    var device = new Device { Name = name, Class = name.Contains("coretemp") || name.Contains("k10temp") ? CLASS_DEVICE_PROCESSOR : CLASS_DEVICE_MAINBOARD };
                    AddSensors(device, dir, "temp", SENSOR_CLASS_TEMPERATURE, 1000f);
                    AddSensors(device, dir, "fan", SENSOR_CLASS_FAN, 1f);
                    AddSensors(device, dir, "in", SENSOR_CLASS_VOLTAGE, 1000f);
                    AddSensors(device, dir, "power", SENSOR_CLASS_POWER, 1000000f);
                    if (device.Sensors.Count > 0)
                        found.Add(device);
                }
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
            if (cpu.Sensors.Count > 0)
                found.Add(cpu);
            // Keep the highest reading seen for sensors that were already known.
            foreach (var device in found)
                foreach (var sensor in device.Sensors.Values.SelectMany(s => s))
                    sensor.Max = devices.SelectMany(d => d.Sensors.Values.SelectMany(s => s)).FirstOrDefault(s => s.Path == sensor.Path)?.Max ?? -MAX_FLOAT;
            devices = found;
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
            if (!float.TryParse(ReadText(s.Path), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float reading))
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
