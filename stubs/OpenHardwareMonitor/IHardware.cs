// Stand-in for OpenHardwareMonitor.Hardware.IHardware and HardwareType (OpenHardwareMonitorLib):
// the members the HardwareMonitor wrapper (310) uses. A piece of hardware here is one Linux hwmon
// device (/sys/class/hwmon/hwmonN) with its temperature, fan and, for a GPU, load and memory files.
using System.Collections.Generic;
using System.IO;

namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Mainboard,
        SuperIO,
        CPU,
        GpuNvidia,
        GpuAti,
        HDD
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    internal class HwmonHardware : IHardware
    {
        private readonly List<Sensor> sensors = new List<Sensor>();

        public HwmonHardware(string name, HardwareType hardwareType, IHardware[] subHardware)
        {
            Name = name;
            HardwareType = hardwareType;
            SubHardware = subHardware;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IHardware[] SubHardware { get; }
        public ISensor[] Sensors { get { return sensors.ToArray(); } }

        public void Update()
        {
            foreach (Sensor sensor in sensors)
            {
                sensor.Update();
            }
            foreach (IHardware sub in SubHardware)
            {
                sub.Update();
            }
        }

        /// <summary>
        /// The sensors of one hwmon folder: tempN_input (millidegrees Celsius) and fanN_input
        /// (RPM), named by their label file where there is one; for a GPU also the device's busy
        /// percentage and its video memory (MB), as amdgpu offers them.
        /// </summary>
        public static HwmonHardware FromHwmon(string folder, string name, HardwareType type)
        {
            HwmonHardware hardware = new HwmonHardware(name, type, new IHardware[0]);
            for (int i = 1; i <= 32; i++)
            {
                hardware.add(folder, "temp", i, SensorType.Temperature, "Temperature #", 0.001f);
                hardware.add(folder, "fan", i, SensorType.Fan, "Fan #", 1f);
            }
            if (type == HardwareType.GpuAti || type == HardwareType.GpuNvidia)
            {
                string device = Path.Combine(folder, "device");
                hardware.addFile(Path.Combine(device, "gpu_busy_percent"), SensorType.Load, "GPU Core", 1f);
                hardware.addFile(Path.Combine(device, "mem_info_vram_used"), SensorType.SmallData, "GPU Memory Used", 1f / (1024 * 1024));
                hardware.addFile(Path.Combine(device, "mem_info_vram_total"), SensorType.SmallData, "GPU Memory Total", 1f / (1024 * 1024));
            }
            return hardware;
        }

        private void add(string folder, string prefix, int index, SensorType type, string defaultName, float scale)
        {
            string input = Path.Combine(folder, prefix + index + "_input");
            if (!File.Exists(input))
            {
                return;
            }
            string label = Sysfs.ReadText(Path.Combine(folder, prefix + index + "_label"));
            addFile(input, type, string.IsNullOrEmpty(label) ? defaultName + index : label, scale);
        }

        private void addFile(string file, SensorType type, string name, float scale)
        {
            if (File.Exists(file))
            {
                sensors.Add(new Sensor(this, type, name, file, scale));
            }
        }
    }

    internal static class Sysfs
    {
        public static string ReadText(string file)
        {
            try
            {
                return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static bool TryReadLong(string file, out long value)
        {
            return long.TryParse(ReadText(file), out value);
        }
    }
}
