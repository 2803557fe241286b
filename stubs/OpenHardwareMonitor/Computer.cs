// Stand-in for OpenHardwareMonitor.Hardware.Computer (OpenHardwareMonitorLib): the members the
// HardwareMonitor wrapper (310) uses. The library reads sensor chips through its Windows ring-0
// driver; this one reads what Linux offers in /sys/class/hwmon. Chips are sorted by their hwmon
// name: GPU drivers (amdgpu, radeon, nouveau) become GPUs (GPUEnabled), CPU and drive sensors
// (coretemp, k10temp, nvme, ...) are left out as the library leaves them without CPUEnabled and
// HDDEnabled, and every other chip becomes a SuperIO sub-hardware of the Mainboard
// (MainboardEnabled), where the library shows the board's sensor chips. Where there is no hwmon
// folder (a virtual machine, a container) there is no hardware and so no sensor.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenHardwareMonitor.Hardware
{
    public class Computer
    {
        private const string HWMON = "/sys/class/hwmon";

        private IHardware[] hardware = new IHardware[0];

        public bool MainboardEnabled { get; set; }
        public bool GPUEnabled { get; set; }

        public IHardware[] Hardware { get { return hardware; } }

        public void Open()
        {
            List<IHardware> found = new List<IHardware>();
            List<IHardware> superIO = new List<IHardware>();
            string[] folders = Directory.Exists(HWMON) ? Directory.GetDirectories(HWMON) : new string[0];
            Array.Sort(folders, StringComparer.Ordinal);

            foreach (string folder in folders)
            {
                string name = Sysfs.ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
                HardwareType type = typeOf(name);
                if (type == HardwareType.SuperIO)
                {
                    if (MainboardEnabled) superIO.Add(HwmonHardware.FromHwmon(folder, name, type));
                }
                else if (type == HardwareType.GpuAti || type == HardwareType.GpuNvidia)
                {
                    if (GPUEnabled) found.Add(HwmonHardware.FromHwmon(folder, name, type));
                }
            }

            if (superIO.Count > 0)
            {
                string board = Sysfs.ReadText("/sys/class/dmi/id/board_name") ?? "Mainboard";
                found.Insert(0, new HwmonHardware(board, HardwareType.Mainboard, superIO.ToArray()));
            }
            hardware = found.ToArray();
        }

        public void Close()
        {
            hardware = new IHardware[0];
        }

        private static HardwareType typeOf(string name)
        {
            switch (name)
            {
                case "amdgpu":
                case "radeon":
                    return HardwareType.GpuAti;
                case "nouveau":
                    return HardwareType.GpuNvidia;
                case "coretemp":
                case "k10temp":
                case "k8temp":
                case "zenpower":
                    return HardwareType.CPU;
                case "nvme":
                case "drivetemp":
                    return HardwareType.HDD;
                default:
                    return HardwareType.SuperIO;
            }
        }
    }
}
