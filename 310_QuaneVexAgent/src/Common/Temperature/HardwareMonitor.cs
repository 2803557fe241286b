using System;
using System.Collections.Generic;
using OpenHardwareMonitor.Hardware;

namespace QuaneVex.Agent.Common.Temperature
{
    /// <summary>
    /// The one OpenHardwareMonitor Computer of the process, shared by the sensor agents (fan speed,
    /// GPU load and temperature, mainboard temperature). Each get* call reads the sensors anew and
    /// returns those of one kind.
    /// </summary>
    public class HardwareMonitor
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HardwareMonitor));
        private static readonly HardwareMonitor instance = new HardwareMonitor();

        private readonly object sync = new object();
        private Computer computer;

        public static HardwareMonitor Instance
        {
            get { return instance; }
        }

        public bool IsInitalized { get; private set; }

        private HardwareMonitor()
        {
        }

        /// <summary>
        /// Opens the computer on the first call and reads all sensors.
        /// </summary>
        /// <returns>whether there is any sensor at all</returns>
        public bool initHardwareSensors()
        {
            lock (sync)
            {
                try
                {
                    if (computer == null)
                    {
                        Computer c = new Computer();
                        c.MainboardEnabled = true;
                        c.GPUEnabled = true;
                        c.Open();
                        computer = c;
                        IsInitalized = true;
                    }
                    return collect(null, null).Count > 0;
                }
                catch (Exception ex)
                {
                    log4.Error("HardwareMonitor init", ex);
                    return false;
                }
            }
        }

        public List<ISensor> getFanInformation()
        {
            return collect(SensorType.Fan, null);
        }

        public List<ISensor> getMainboardTemperatures()
        {
            return collect(SensorType.Temperature, h => h == HardwareType.Mainboard || h == HardwareType.SuperIO);
        }

        public List<ISensor> getGPUTemperatures()
        {
            return collect(SensorType.Temperature, isGPU);
        }

        public List<ISensor> getGPULoad()
        {
            return collect(SensorType.Load, isGPU);
        }

        public List<ISensor> getGPUSmallData()
        {
            return collect(SensorType.SmallData, isGPU);
        }

        private static bool isGPU(HardwareType type)
        {
            return type == HardwareType.GpuAti || type == HardwareType.GpuNvidia;
        }

        /// <summary>
        /// Updates every piece of hardware and returns the sensors of the given kind (all when null)
        /// on hardware of the given types (all when null) that have a value.
        /// </summary>
        private List<ISensor> collect(SensorType? sensorType, Func<HardwareType, bool> hardwareFilter)
        {
            List<ISensor> list = new List<ISensor>();
            lock (sync)
            {
                if (computer == null)
                {
                    return list;
                }
                foreach (IHardware hardware in computer.Hardware)
                {
                    hardware.Update();
                    add(list, hardware, sensorType, hardwareFilter);
                }
            }
            return list;
        }

        private static void add(List<ISensor> list, IHardware hardware, SensorType? sensorType, Func<HardwareType, bool> hardwareFilter)
        {
            if (hardwareFilter == null || hardwareFilter(hardware.HardwareType))
            {
                foreach (ISensor sensor in hardware.Sensors)
                {
                    if ((!sensorType.HasValue || sensor.SensorType == sensorType.Value) && sensor.Value.HasValue)
                    {
                        list.Add(sensor);
                    }
                }
            }
            foreach (IHardware sub in hardware.SubHardware)
            {
                add(list, sub, sensorType, hardwareFilter);
            }
        }
    }
}
