/*
 * Registers a remote sensor hub with the master container. It builds the hub's container
 * description from the request JSON and then reaches the hub over UPnP. action caches the
 * ContainerInfo under the container id, then calls attachToContainer for the primary IP and, if
 * that fails, for each comma-separated fallback IP in turn. attachToContainer parks a SyncInvoke
 * in waitingResponses, starts a UPnPDeviceFactory and blocks up to two seconds. The factory's
 * callbacks run successHandler or errorHandler, and successHandler looks up both dictionaries by
 * the device's serial number to attach the container and wake the waiting caller.
 */
using System;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Controller.ClientContainer;
using QuaneVex.Client.UPnP.Connector;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Interfaces.Container;
using OpenSource.UPnP;
using System.Net.Sockets;
using System.Net;

namespace QuaneVex.Client.Controller.Command
{
    class AttachContainerCommand : GenericMasterContainerCommand
    {
        /// <summary>
        /// Pending attach attempts keyed by container id. successHandler signals the entry whose
        /// key equals the device serial number, so the device must report the same id the request
        /// supplied; otherwise the caller only wakes on timeout. Entries stay until the next attach
        /// for that id replaces them.
        /// </summary>
        private readonly ThreadSafeDictionary<string, SyncInvoke> waitingResponses = new ThreadSafeDictionary<string, SyncInvoke>();
        /// <summary>
        /// Container descriptions built in action and read back by successHandler once the UPnP
        /// device exists. A later attach for the same id replaces the entry.
        /// </summary>
        private readonly ThreadSafeDictionary<string, ContainerInfo> containerInfos = new ThreadSafeDictionary<string, ContainerInfo>();

        public override string getMethodName()
        {
            return "attachContainer";
        }

        /// <summary>
        /// Returns null when init has not run; otherwise returns success plus a message on failure.
        /// Fields read by direct cast come back as null strings when missing, while the getX
        /// helpers fill in the given defaults.
        /// </summary>
        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }
            JObject result = new JObject();

            string guid = (string)data["containerId"];
            // Every attached container is typed as a sensor hub, whatever the request says.
            string type = AgentContainerType.SensorHub.ToString();
            string name = (string)data["name"];
            string machineName = (string)data["machineName"];
            string url = (string)data["url"];
            string ip = (string)data["ip"];
            string macs = (string)data["macAddresses"];
            string others = (string)data["ips"];
            bool isServer = getBool(data, "isServer", true);
            bool isVm = getBool(data, "isVm", true);
            string osName = getString(data, "osName", string.Empty);
            string osVersion = getString(data, "osVersion", string.Empty);
            string osSp = getString(data, "osServicePack", string.Empty);
            int numberOfProcessors = getInt(data, "numberOfProcessors", 0);
            long totalRam = getLong(data, "totalRam", 0L);
            int arch = getInt(data, "architecture", 0);
            string dotNetVersions = getString(data, "dotNetVersions", string.Empty);
            long lastBootUpTime = getLong(data, "lastBootUpTime", 0L);
            string pcvisitId = getString(data, "pcvisitId", string.Empty);
            string publicKey = getString(data, "publicKey", string.Empty);

            ExtendedContainerInfo eci = new ExtendedContainerInfo(machineName, ip, macs, false, isServer, isVm, osName, osVersion, osSp, numberOfProcessors, totalRam, arch, dotNetVersions, lastBootUpTime, pcvisitId, publicKey, string.Empty, string.Empty, -1);

            // Customer number and secret key come from the master's own properties, not from the
            // request, and the OS is fixed to Windows.
            ContainerInfo ci = new ContainerInfo(guid, type, url, name, String.Empty, properties.CustomerNr, String.Empty, properties.SecretKey, OS.Windows.ToString(), eci);

            try
            {
                // Removing before adding keeps one entry per id. Any exception from the dictionary
                // is swallowed, so the attach still proceeds.
                if(containerInfos.ContainsKey(guid))
                {
                    containerInfos.Remove(guid);
                }
                containerInfos.Add(guid, ci);
            }
            catch(Exception) { }

            bool status = attachToContainer(guid, ip, url);

            if(!status)
            {
                log4.WarnFormat("have not been able to attach to {0}, will try those other ips {1}", ip, others);
                try
                {
                    var attempts = others.Split(',');
                    foreach (string cur in attempts)
                    {
                        try
                        {
                            status = attachToContainer(guid, cur, url);
                            if (status)
                            {
                                break;
                            }
                        } catch (Exception e)
                        {
                            log4.ErrorFormat("attach container on ip {0} resulted in error", ip);
                            log4.Error(e);
                        }
                    }
                } catch (Exception e)
                {
                    log4.Error("splitting up the other ips failed", e);
                }
                
            }

            result.Add("success", status);
            
            if(!status)
            {
                // The message shows the url template formatted with the primary IP only.
                result.Add("message", "have not been able to attach sensorhub to occ connector. occ connector could not connect to sensorhub using " + string.Format(url, ip) + " or any of those ips " + others); ;
            }

            return result;
        }

        /// <summary>
        /// Returns true only if successHandler signals this attempt within the wait. An IPv6
        /// address, an unparsable string or another address family returns false at once without
        /// contacting anything.
        /// </summary>
        private bool attachToContainer(string guid, string ip, string url)
        {
            IPAddress parsedIp;
            Uri uri;
            if (IPAddress.TryParse(ip, out parsedIp))
            {
                switch (parsedIp.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        uri = new Uri(string.Format(url, ip));
                        break;
                    case AddressFamily.InterNetworkV6:
                        return false;
                    default:
                        log4.DebugFormat("{0} is not a supported address", ip);
                        return false;
                }
            }
            else
            {
                log4.DebugFormat("parsing of {0} as ip address failed", ip);
                return false;
            }
            SyncInvoke syn = new SyncInvoke();
            // A still-pending attempt for the same id is released with Success false so its caller
            // returns immediately, then replaced by this one.
            if (waitingResponses.ContainsKey(guid))
            {
                waitingResponses[guid].Success = false;
                waitingResponses[guid].Result.Set();
                waitingResponses.Remove(guid);
            }
            waitingResponses.Add(guid, syn);

            new UPnPDeviceFactory(uri, 300, new UPnPDeviceFactory.UPnPDeviceHandler(this.successHandler), new UPnPDeviceFactory.UPnPDeviceFailedHandler(this.errorHandler), parsedIp, guid);

            // errorHandler never sets the event, so a failure and a timeout both end after the
            // full 2000 ms with Success still at its default false.
            syn.Result.WaitOne(2000, false);
            log4.InfoFormat("attach container {0} ({1}) finished with result {2}", guid, string.Format(url, ip), syn.Success);
            return syn.Success;
           
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(AttachContainerCommand));

        private void successHandler(UPnPDeviceFactory factory, UPnPDevice device, Uri uri)
        {
            log4.Info("created UPnP device");
            log4.Debug($"Friendly name: {device.FriendlyName}");
            log4.Debug($"Manufacturer: {device.Manufacturer}");
            log4.Debug($"Unique device name: {device.SerialNumber}");
            // This id, the serial number or else the unique device name, must match the id used in
            // action for both dictionary lookups below.
            string guid = device.SerialNumber ?? device.UniqueDeviceName;
            try
            {
                // Any exception here, including a missing service or a refused attach, goes to
                // errorHandler, which only logs. The waiting caller therefore times out.
                CpSensorhubService sensorhub = new CpSensorhubService(device.GetServices(CpSensorhubService.SERVICE_NAME)[0]);
                ClientContainerCommunicator contHandler = new ClientContainerCommunicator(properties, sensorhub, guid);
                if (!container.attachClientContainer(guid, contHandler, containerInfos[guid]))
                {
                    throw new Exception("can not attach container " + guid);
                }
                if (waitingResponses.ContainsKey(guid))
                {
                    waitingResponses[guid].Success = true;
                    waitingResponses[guid].Result.Set();
                }
            }
            catch (Exception e)
            {
                this.errorHandler(factory, uri, e, e.Message);
            }
        }

        /// <summary>
        /// Logs only, substituting a generic message that names the URI when the given one is
        /// empty.
        /// </summary>
        private void errorHandler(UPnPDeviceFactory factory, Uri uri, Exception exc, String msg)
        {
            if (msg == string.Empty)
            {
                msg = "can not create UPnP device for " + uri.ToString();
            }
            log4.Error(msg, exc);
        }

    }
    /// <summary>
    /// Handshake between attachToContainer and successHandler: Success is written before Result is
    /// set, so the waiter reads the final value after waking.
    /// </summary>
    internal class SyncInvoke
    {
        internal bool Success;
        internal ManualResetEvent Result = new ManualResetEvent(false);
    }
}
