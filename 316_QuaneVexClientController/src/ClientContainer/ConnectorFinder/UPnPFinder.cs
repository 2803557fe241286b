/*
 * Looks for master connectors on the local network. On a timer it runs the external
 * UPnPDiscover.exe helper and reads a JSON array of servers from its standard output, falling back
 * to discoveryResult.json in the data folder when that output does not parse. Before any timer is
 * set, find retries the connector persisted by LastConnectorFileWriter. Each server's url,
 * parentId, name and sslThumbprint go to the callback, and the first accepted server is saved as
 * the new last connector. currentlyInDiscovery makes a tick that fires during a running discovery
 * return at once.
 */
using System;
using System.IO;
using log4net;
using QuaneVex.Client.Controller.Command;
using QuaneVex.Client.Controller.MasterContainerNS;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces;
using QuaneVex.Utilities;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities.FileWriter;
using System.Diagnostics;

namespace QuaneVex.Client.Controller.ClientContainer.ConnectorFinder {
    
    public class UPnPFinder : IFinder {
        
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPnPFinder));
        /// <summary>
        /// Helper run time in ms when DiscoveryTime is 0.
        /// </summary>
        private const int DEFAULT_DISCOVERY_TIME = 10000;
        /// <summary>
        /// Upper limit in ms for the helper run time.
        /// </summary>
        private const int MAX_DISCOVERY_TIME = 60000;

        private object resolveLock = new object();

        private Timer discoverTimer;
        /// <summary>
        /// Loaded once in the constructor and cleared after a failed try, so only the first find
        /// after start uses it.
        /// </summary>
        private JObject lastConnector;

        private ClientContainerProperties props;
        private Func<MasterContainerRestUrls, MasterContainerRestServerData, bool> foundConnector;

        private bool currentlyInDiscovery = false;

        public UPnPFinder(ClientContainerProperties props, Func<MasterContainerRestUrls, MasterContainerRestServerData, bool> foundConnector) {
            this.props = props;
            this.foundConnector = foundConnector;
            lastConnector = LastConnectorFileWriter.Instance.get();
        }
        
        public void find (int due, int period) {
            // Disabling also cancels a timer already running, so no UPnP search continues.
            if (props.DisableDiscovery) {
                log4.Info("UPnP discovery is disabled");
                cancel();
                return;
            }
            
            if (lastConnector != null) {
                log4.Info("will try to connect to the last known connector");
                // On success no timer is started at all; the search stays off.
                if (tryConnector(lastConnector)) {
                    log4.Info("connection to the last connector was successfull");
                    return;
                }
                log4.Info("connection to the last connector was not successfull, last connector is dismissed");
                lastConnector = null;
            }

            log4.InfoFormat("restart UPnP discovery timer, elapse in {0}ms every {1}ms", due, period);
            // Any existing timer is disposed first, so the new due and period replace it rather
            // than adding a second one.
            cancel();
            
            if (discoverTimer == null) {
                discoverTimer = new System.Threading.Timer(discoverMaster,
                    null,
                    due,
                    period);
            }            
        }
        
        public void cancel() {
            if (discoverTimer != null) {
                try {
                    discoverTimer.Dispose();
                } catch(Exception e) { }
                discoverTimer = null;
            }
        }

        private void discoverMaster(object state) {
            
            if (currentlyInDiscovery) {
                log4.Info("UPnP discovery timer elapsed, but still in discovery");
                return;
            }
            
            log4.Debug("Try to discover master server");
            ReviveFileWriter.Instance.setShort(false);

            currentlyInDiscovery = true;

            // Example: 0 becomes 10000, 90000 is cut to 60000, and 25000 passes unchanged; other
            // values, negative ones included, pass unchanged too.
            int discoverytime = props.DiscoveryTime;
            if (discoverytime == 0) {
                discoverytime = DEFAULT_DISCOVERY_TIME;
            }
            if (discoverytime > MAX_DISCOVERY_TIME) {
                discoverytime = MAX_DISCOVERY_TIME;
                log4.ErrorFormat("discoveryTime is greater than max_discovery_time {0} and changed to {1}", MAX_DISCOVERY_TIME, MAX_DISCOVERY_TIME);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("UPnPDiscover.exe");
            // The helper gets the run time in ms as its only argument.
            startInfo.Arguments = discoverytime.ToString();
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            Process p;
            string stdOut;
            try { 
                p = Process.Start(startInfo);
                // Output is read to the end before waiting; waiting first could block forever once
                // the helper fills the pipe buffer.
                stdOut = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            } catch(Exception ex) {
                log4.Error("can not start discover", ex);
                // Every early return clears the flag; otherwise each later tick would think
                // discovery is still running.
                currentlyInDiscovery = false;
                return;
            }

            log4.Debug("finished discovery");

            JArray result;

            try {
                result = parseDiscoveryResult(stdOut);
                if (result == null) {
                    throw new Exception("parse result is null");
                };
            } catch(Exception ex) {
                log4.Error("can not parse discovery result", ex);
                currentlyInDiscovery = false;
                return;
            }

            // Servers are tried in the helper's order; the search stops at the first one accepted.
            for (int i = 0; i < result.Count; ++i) {
                JObject server = (JObject) result[i]; 
                if (tryConnector(server)) {
                    // Persisted so the next start tries this server before running the helper.
                    LastConnectorFileWriter.Instance.set(server);
                    break;
                }
            }
            currentlyInDiscovery = false;
        }
        
        /// <summary>
        /// Returns null only when both the helper output and the fallback file fail to parse.
        /// </summary>
        private JArray parseDiscoveryResult(string result) {
            log4.Debug(result);

            try {
                return JArray.Parse(result);
            } catch(Exception e) {
                log4.Warn("have not been able to parse discovery result", e);
            }

            log4.InfoFormat("will try to read discovery result from file {0}", "discoveryResult.json");

            try {
                return JArray.Parse(File.ReadAllText(PathTools.getDataFolder("discoveryResult.json")));
            } catch(Exception e) {
                log4.Error("loading discovery result from file failed", e);
            }
            
            return null;
        }
        
        /// <summary>
        /// A missing key gives a null string; any exception, such as a non-object entry, is logged
        /// and treated as rejection. UPnP servers are always marked as OCC connectors.
        /// </summary>
        private bool tryConnector(JObject o) {
            try {
                
                string url = (string) o["url"];
                string parentId = (string) o["parentId"];
                string name = (string) o["name"];
                string sslThumbprint = (string) o["sslThumbprint"];

                log4.DebugFormat("found UPnP device with url {0}; parentId {1}; name {2}", url, parentId, name);

                return foundConnector(new MasterContainerRestUrls(url),
                    new MasterContainerRestServerData(
                        parentId,
                        name,
                        sslThumbprint,
                        true
                ));
            } catch(Exception e) {
                log4.Info("connector discovery error, maybe missing properties", e);
                return false;
            }

        }
    }
}
