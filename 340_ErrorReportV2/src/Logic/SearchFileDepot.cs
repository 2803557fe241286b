/*
 * Finds the file depot download URL in three hops. The parentGuid property of se3_cc.conf gives a
 * container id. A UPnP search then finds the device whose serial number equals that id. Two HTTP
 * requests against that device yield the web server URL and then the depot URL. Results stay in
 * public fields: fileDepotURL is empty unless every hop succeeds. errorMessage and logMessage are
 * overwritten only when the id or a matching device is missing.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OpenSource.UPnP;
using System.Windows;
using System.Xml;

namespace ErrorReportV2.Logic
{
    class SearchFileDepot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private UPnPDeviceFinder _DeviceFinder;

        /// <summary>
        /// Set before requestFileDepotURL runs, because that method reads the id from this field
        /// instead of taking it as a parameter.
        /// </summary>
        private string _FiledepotOccContainerId = string.Empty;

        public ObservableCollection<UPnPDevice> SyncDevices { get; } = new ObservableCollection<UPnPDevice>();
        public string fileDepotURL = string.Empty;
        /// <summary>
        /// These defaults are left unchanged once a matching device is found. They still hold these
        /// values if the URL lookup fails afterwards.
        /// </summary>
        public string errorMessage = ErrorReportV2.Properties.Resources.fdTesterNoFileDepot;
        public string logMessage = "Could not find File Depot. Please try again.";

        /// <summary>
        /// Declared async but contains no await, so it runs synchronously on the caller's thread,
        /// including the UPnP search and the Wait below. Exceptions from the config read or the
        /// request chain are not caught here and end up in the returned Task.
        /// </summary>
        public async Task searchFiledepot()
        {
            // Get Filedepot based on ocId from configuration
            HttpClient client;
            string baseURL = string.Empty;

            // Read OCC container with property parameter parentGuid
            string filedepotOccContainerId = string.Empty;
            PropertyReader resourcesReader;
            resourcesReader = new PropertyReader("se3_cc.conf");
            Dictionary<string, object> dicResources = resourcesReader.readProperties();

            foreach (KeyValuePair<string, object> item in dicResources)
            {
                if (item.Key.Equals("parentGuid"))
                {
                    filedepotOccContainerId = item.Value.ToString();
                    break;
                }
            }

            if (!string.IsNullOrEmpty(filedepotOccContainerId))
            {
                log.Info("Found OCC container ID: " + filedepotOccContainerId);

                log.Info("Starting UPnPDeviceFinder. Searching for UPnP devices with urn:schemas-quanevex-de:device:occc:1");
                _DeviceFinder = new UPnPDeviceFinder("urn:schemas-quanevex-de:device:occc:1");

                List<UPnPDevice> devices = _DeviceFinder.FindDevices();
                log.Info($"Found {devices.Count} UPnPdevices");
                
                // The loop does not stop at a match, so if several devices share the serial
                // number, the last one's BaseURL is used.
                foreach (UPnPDevice device in devices)
                {
                    if (device.SerialNumber == filedepotOccContainerId)
                    {
                        log.Info("FileDepot UPnP Device found! Details:");
                        logUPnPDevice(device);

                        baseURL = device.BaseURL.ToString();
                        log.Info($"Extracted Base URL: {baseURL} from friendly name: {device.FriendlyName}");
                    }
                }

                if(!string.IsNullOrEmpty(baseURL))
                {
                    log.Info("Webserver URL from Base URL");
                    client = new HttpClient();
                    _FiledepotOccContainerId = filedepotOccContainerId;
                    // Task.Run moves requestFileDepotURL onto the thread pool, so its awaits do
                    // not need the caller's synchronization context and the blocking Wait does not
                    // deadlock on them. Failures inside come out of Wait as an AggregateException.
                    Task.Run(() => requestFileDepotURL(client, baseURL)).Wait();
                }
                else if (devices.Count != 0)
                {
                    log.Error("Could not find FileDepot UPnP Device. The following devices have been found:");
                    foreach (UPnPDevice device in devices)
                    {
                        logUPnPDevice(device);
                    }

                    errorMessage = ErrorReportV2.Properties.Resources.occConnectorNotFound; 
                    logMessage = "Could not find Occ Connector. Please try again.";

                }
                else
                {
                    log.Error("No UPnP Devices have been found!");
                    errorMessage = ErrorReportV2.Properties.Resources.occConnectorNotFound;
                    logMessage = "Could not find Occ Connector. Please try again.";
                }
            }
            else
            {
                log.Error("OCC Container ID could not be found!"); 
                errorMessage = ErrorReportV2.Properties.Resources.containerIdNotFound;
                logMessage = "Could not find container Id. Please try again.";
            }
        }


        /// <summary>
        /// Fetches the device description XML from baseURL and reads its webserverUrl element. It
        /// then GETs the container's filedepot resource and stores the JSON url property plus
        /// "/download" in fileDepotURL. Example: a url value of X gives X/download. Empty responses
        /// are only logged, while HTTP errors and a missing webserverUrl element throw to the
        /// caller.
        /// </summary>
        private async Task requestFileDepotURL(HttpClient client, string baseURL)
        {
            // Fetch file depot url via base url information
            log.Info($"Fetching Base URL information from {baseURL}");
            string response = await client.GetStringAsync(baseURL);
            if (!string.IsNullOrEmpty(response))
            {
                log.Info($"Fetched information: {response}");
                XmlDocument doc = new XmlDocument();
                // With XmlResolver null, LoadXml does not resolve external DTDs or entities named
                // in the fetched document.
                doc.XmlResolver = null;
                doc.LoadXml(response);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("upnp", "urn:schemas-upnp-org:device-1-0");
                // The "se" prefix maps to a namespace URI that is literally "se". The webserverUrl
                // element must be in that namespace in the device XML to be found.
                nsmgr.AddNamespace("se", "se");
                log.Info("Reading WebServerURL from Base URL information");
                var webServerUrlInUpnpDevice = doc.SelectSingleNode("/upnp:root/upnp:device/se:webserverUrl", nsmgr).InnerText;
                if (!string.IsNullOrEmpty(webServerUrlInUpnpDevice))
                {
                    log.Info($"Found webServerURL: {webServerUrlInUpnpDevice}");
                    // The container id in this path is the id read from the config.
                    string fileDepotContainerUrl = webServerUrlInUpnpDevice + "/2/container/" + _FiledepotOccContainerId + "/filedepot";

                    log.Info("Reading FiledepotURL from Filedepot Container");
                    response = await client.GetStringAsync(fileDepotContainerUrl);
                    if (!string.IsNullOrEmpty(response))
                    {
                        try
                        {
                            dynamic filedepotUrlResponse = JsonConvert.DeserializeObject(response);
                            // A response that does not parse falls to the catch below and leaves
                            // fileDepotURL empty.
                            fileDepotURL = string.Format("{0}/download", filedepotUrlResponse.url);
                            log.Info($"Found FileDepotURL:{response}");
                        }
                        catch
                        {
                            log.Info("Could not read FiledepotURL from Filedepot Container.");
                        }
                    }
                    else
                    {
                        log.Info("Could not receive FiledepotURL from Filedepot Container.");
                    }
                }
                else
                {
                    log.Info("Could not read WebServerURL from Base URL information.");
                }
            }
            else
            {
                log.Info("Could not fetch Base URL information.");
            }
        }

        private void logUPnPDevice(UPnPDevice device)
        {
            log.Info($"Friendly name: {device.FriendlyName}" +
                $"| BaseURL: {device.BaseURL}| DeviceURN: {device.DeviceURN}" +
                $"| Expiration timeout: {device.ExpirationTimeout}| Interface to host: {device.InterfaceToHost}" +
                $"| Manufacturer: {device.Manufacturer}| Manufacturer URL: {device.ManufacturerURL}" +
                $"| Model name: {device.ModelName}| Model description: {device.ModelDescription}" +
                $"| Model number: {device.ModelNumber}| Remote endpoint: {device.RemoteEndPoint}" +
                $"| Serial number: {device.SerialNumber}| Unique device name: {device.UniqueDeviceName}");
        }

        /// <summary>
        /// Returns the text after the last whitespace-hyphen-space separator in a friendly name, or
        /// the whole name when there is none. Example: "Server - Room - PC01" gives "PC01". A match
        /// after the first separator is rejected by the lookahead, because another separator
        /// follows.
        /// </summary>
        private static string ExtractMachineName(string friendlyName)
        {
            Regex pattern = new Regex("(?<=\\s- )(?!.*\\s- ).+$");
            Match match = pattern.Match(friendlyName);

            if (match.Success)
            {
                return match.Value;
            }

            return friendlyName;
        }
    }
}
