/*
 * Publishes a sensorhub as a UPnP root device whose single service forwards incoming sendData
 * calls to the communication controller. The constructor opens the firewall rules, fills the
 * device description and attaches the service; Start and Stop bring the device up on the stored
 * port and take it down. Unlike OccConnectorDevice, it adds no custom description fields.
 */
using QuaneVex.Utilities.Firewall;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Interfaces;
using OpenSource.UPnP;
namespace QuaneVex.Client.UPnP.Connector
{
    public class SensorhubDevice
    {
        private UPnPDevice device;
        private IContainerCommunicationController adaptor;
        private int port;
        public SensorhubDevice(IContainerCommunicationController adaptor, int port, string containerId, string name, int version)
        {
            // Opens the same discovery ports as the connector device before building the
            // description.
            FirewallManager.Instance.addRule("QuaneVex (TCP)", "This is required for automatic OCC Connector discovery via UPnP", 2869, FirewallProtocolType.TCP);
            FirewallManager.Instance.addRule("QuaneVex (UDP)", "This is required for automatic OCC Connector discovery via UPnP", 1900, FirewallProtocolType.UDP);
            this.adaptor = adaptor;
            this.port = port;
            this.device = UPnPDevice.CreateRootDevice(900, 1.0, "\\");
            // The container id doubles as the unique device name, so it stays the same across
            // restarts, unlike the random GUID of OccConnectorDevice.
            this.device.UniqueDeviceName = containerId;
            this.device.SerialNumber = containerId;
            this.device.FriendlyName = name;
            this.device.Manufacturer = "QuaneVex";
            this.device.ManufacturerURL = "http://www.quanevex.example";
            this.device.ModelName = "Sensorhub";
            this.device.ModelDescription = "Executes configured sensors and sends the collected data to the networks' OCC Connector.";
            this.device.ModelNumber = "SENSORHUB-" + version;
            this.device.HasPresentation = false;
            // The sensorhub URN, distinct from the "occc" URN that OcccDiscovery filters on.
            this.device.DeviceURN = "urn:schemas-quanevex-de:device:sensorhub:1";
            this.device.Icon = Resource.shub48;
            this.device.Icon2 = Resource.shub120;
            DvSensorhubService dvSensorhubService = new DvSensorhubService();
            // Routes the service's sendData action to this class.
            dvSensorhubService.External_sendData = new DvSensorhubService.Delegate_sendData(this.SensorhubService_sendData);
            this.device.AddService(dvSensorhubService);
        }
        public void Start()
        {
            this.device.StartDevice(this.port);
        }
        public void Stop()
        {
            this.device.StopDevice();
        }
        public string SensorhubService_sendData(string guid, string json)
        {
            // The controller's reply becomes the action's return value.
            return this.adaptor.handle(guid, json);
        }
    }
}
