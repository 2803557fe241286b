/*
 * Publishes this client as a UPnP root device of the "occc" type whose single service forwards
 * incoming sendData calls to the communication controller. The constructor opens the firewall
 * rules, fills the device description and attaches the service; Start and Stop then bring the
 * device up on the stored port and take it down. getLocalConnectString describes the same device
 * for a caller on this machine.
 */
using System;
using QuaneVex.Utilities.Firewall;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Interfaces;
using OpenSource.UPnP;
namespace QuaneVex.Client.UPnP.Connector
{
    public class OccConnectorDevice
    {
        private UPnPDevice device;
        private IContainerCommunicationController adaptor;
        private int port;
        public OccConnectorDevice(IContainerCommunicationController adaptor, int port, string containerId, string name, int version, string webserverUrl, string sslThumbprint)
        {
            // Opens the TCP and UDP ports that the rule descriptions tie to UPnP discovery before
            // the device is created.
            FirewallManager.Instance.addRule("QuaneVex (TCP)", "This is required for automatic OCC Connector discovery via UPnP", 2869, FirewallProtocolType.TCP);
            FirewallManager.Instance.addRule("QuaneVex (UDP)", "This is required for automatic OCC Connector discovery via UPnP", 1900, FirewallProtocolType.UDP);
            this.adaptor = adaptor;
            this.port = port;
            this.device = UPnPDevice.CreateRootDevice(900, 1.0, "\\");
            // A fresh GUID on each construction, so every instance advertises a different unique
            // device name; the container id goes in the serial number instead.
            this.device.UniqueDeviceName = Guid.NewGuid().ToString();
            this.device.SerialNumber = containerId;
            this.device.FriendlyName = name;
            this.device.Manufacturer = "QuaneVex";
            this.device.ManufacturerURL = "http://www.quanevex.example";
            this.device.ModelName = "OCC Connector";
            this.device.ModelDescription = "Connects the local QuaneVex client to the OCC";
            this.device.ModelNumber = "OCCC-" + version;
            this.device.HasPresentation = false;
            // OcccDiscovery searches for this same URN, so the two values must stay equal.
            this.device.DeviceURN = "urn:schemas-quanevex-de:device:occc:1";
            this.device.Icon = Resource.occc48;
            this.device.Icon2 = Resource.occc120;
            DvOccConnectorService dvOccConnectorService = new DvOccConnectorService();
            // Routes the service's sendData action to this class, which hands it on to the
            // controller.
            dvOccConnectorService.External_sendData = new DvOccConnectorService.Delegate_sendData(this.OccConnectorService_sendData);
            this.device.AddService(dvOccConnectorService);
            // Extra description fields let discovering control points read the web server URL and
            // certificate thumbprint without another call.
            this.device.AddCustomFieldInDescription("webserverUrl", webserverUrl, "se");
            this.device.AddCustomFieldInDescription("sslThumbprint", sslThumbprint, "se");
        }
        public string getLocalConnectString()
        {
            // Doubled braces are format escapes for literal braces; the result is a one-element
            // JSON array holding a loopback URL with this port and the device's unique name.
            return string.Format("[{{\"url\":\"http://127.0.0.1:{0}/\",\"localIP\":\"127.0.0.1\",\"usn\":\"{1}\"}}]", this.port, this.device.UniqueDeviceName);
        }
        public void Start()
        {
            // The device listens on the port given to the constructor.
            this.device.StartDevice(this.port);
        }
        public void Stop()
        {
            this.device.StopDevice();
        }
        public string OccConnectorService_sendData(string guid, string json)
        {
            // The controller's reply becomes the action's return value.
            return this.adaptor.handle(guid, json);
        }
    }
}
