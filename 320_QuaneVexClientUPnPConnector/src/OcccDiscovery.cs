/*
 * Finds "occc" connector devices on the network with a UPnP smart control point and re-raises
 * their arrival and departure as weak events. Start creates the control point, so ReScan,
 * UnicastSearch and ForceDisposeDevice need Start to have run first. Firewall rules are opened in
 * the constructor, before any search begins.
 */
using System.Net;
using QuaneVex.Utilities.Firewall;
using QuaneVex.DataTypes.Enums;
using OpenSource.UPnP;
using OpenSource.Utilities;
namespace QuaneVex.Client.UPnP.Connector
{
    public class OcccDiscovery
    {
        public delegate void DiscoveryHandler(OcccDiscovery sender, UPnPDevice dev);
        private UPnPSmartControlPoint scp;
        /// <summary>
        /// Weak events, so handlers registered through OnAddedDevice and OnRemovedDevice are not
        /// kept alive by this object.
        /// </summary>
        private WeakEvent AddEvent = new WeakEvent();
        private WeakEvent RemoveEvent = new WeakEvent();
        public event OcccDiscovery.DiscoveryHandler OnAddedDevice
        {
            add
            {
                this.AddEvent.Register(value);
            }
            remove
            {
                this.AddEvent.UnRegister(value);
            }
        }
        public event OcccDiscovery.DiscoveryHandler OnRemovedDevice
        {
            add
            {
                this.RemoveEvent.Register(value);
            }
            remove
            {
                this.RemoveEvent.UnRegister(value);
            }
        }
        public OcccDiscovery()
        {
            FirewallManager.Instance.addRule("QuaneVex (TCP)", "This is required for automatic OCC Connector discovery via UPnP", 2869, FirewallProtocolType.TCP);
            FirewallManager.Instance.addRule("QuaneVex (UDP)", "This is required for automatic OCC Connector discovery via UPnP", 1900, FirewallProtocolType.UDP);
        }
        public void Start()
        {
            // Filters on the URN that OccConnectorDevice advertises; only the add handler is
            // passed here, and removals are hooked on the next line.
            this.scp = new UPnPSmartControlPoint(new UPnPSmartControlPoint.DeviceHandler(this.OnAddSink), null, "urn:schemas-quanevex-de:device:occc:1");
            this.scp.OnRemovedDevice += new UPnPSmartControlPoint.DeviceHandler(this.OnRemoveSink);
        }
        public void ReScan()
        {
            this.scp.Rescan();
        }
        public void UnicastSearch(IPAddress address)
        {
            this.scp.UnicastSearch(address);
        }
        /// <summary>
        /// Walks up the parent chain so the control point is asked to dispose only the root device;
        /// an embedded device passed in disposes its whole tree.
        /// </summary>
        public void ForceDisposeDevice(UPnPDevice dev)
        {
            if (dev.ParentDevice != null)
            {
                this.ForceDisposeDevice(dev.ParentDevice);
                return;
            }
            this.scp.ForceDisposeDevice(dev);
        }
        private void OnAddSink(UPnPSmartControlPoint sender, UPnPDevice d)
        {
            // Relays with this object as sender rather than the control point.
            this.AddEvent.Fire(this, d);
        }
        private void OnRemoveSink(UPnPSmartControlPoint sender, UPnPDevice d)
        {
            this.RemoveEvent.Fire(this, d);
        }
    }
}
