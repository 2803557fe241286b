// Stand-in for OpenHardwareMonitor.Hardware.ISensor and SensorType (OpenHardwareMonitorLib): the
// members the agents (114, 138, 139, 223) and the HardwareMonitor wrapper (310) read. As in the
// library, Min and Max are the lowest and highest values read since the sensor was found.
namespace OpenHardwareMonitor.Hardware
{
    public enum SensorType
    {
        Temperature = 2,
        Load = 3,
        Fan = 4,
        SmallData = 11
    }

    public interface ISensor
    {
        IHardware Hardware { get; }
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    internal class Sensor : ISensor
    {
        private readonly string file;
        private readonly float scale;

        /// <param name="file">sysfs file holding the reading as an integer</param>
        /// <param name="scale">what one unit of the file is in the sensor's unit</param>
        public Sensor(IHardware hardware, SensorType sensorType, string name, string file, float scale)
        {
            Hardware = hardware;
            SensorType = sensorType;
            Name = name;
            this.file = file;
            this.scale = scale;
        }

        public IHardware Hardware { get; }
        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        /// <summary>
        /// Reads the file again; an unreadable file leaves no value, as the library does for a
        /// sensor that gave none.
        /// </summary>
        public void Update()
        {
            long raw;
            if (!Sysfs.TryReadLong(file, out raw))
            {
                Value = null;
                return;
            }
            float value = raw * scale;
            Value = value;
            if (!Min.HasValue || value < Min.Value) Min = value;
            if (!Max.HasValue || value > Max.Value) Max = value;
        }
    }
}
