/*
 * Plain data holders for one device reported by the controller and its connection state;
 * getRemoteData lists a Device by its Mac as key and its Name as label.
 */
namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    public class Device
    {
        private string mac = string.Empty;

        public string Mac { get { return this.mac; } set { this.mac = value; } }

        private string name = string.Empty;

        public string Name { get { return this.name; } set { this.name = value; } }

        private string type = string.Empty;

        public string Type { get { return this.type; } set { this.type = value; } }

        private DeviceConnectionStatus status;

        public DeviceConnectionStatus Status { get { return this.status; } set { this.status = value; } }

        /// <summary>
        /// Starts as an empty firmware record rather than null, so reading FirmwareInfo on a new
        /// Device needs no null check.
        /// </summary>
        private DeviceFirmwareInfo firmwareInfo = new DeviceFirmwareInfo();

        public DeviceFirmwareInfo FirmwareInfo { get { return this.firmwareInfo; } set { this.firmwareInfo = value; } }
    }

    /// <summary>
    /// The explicit values fix each state's number, so reordering or inserting members does not
    /// change how existing numbers map to states.
    /// </summary>
    public enum DeviceConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
        Pending = 2,
        HeartbeatMissed = 3,
        Isolated = 4
    }
}
