/*
 * Discovers devices over UPnP and prints a compact JSON array with each device's REST url, serial
 * number as parentId, friendly name and SSL thumbprint. If upnp.conf exists two folders above the
 * base directory, its text is printed instead after a two-second pause. Otherwise a background
 * thread runs discovery, and its device callbacks append to the shared static result array. The
 * main thread waits for the timeout plus two seconds, then end prints the array, saves it to a
 * data-folder file and exits the process.
 */
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenSource.UPnP;
using QuaneVex.Client.UPnP.Connector;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Threading;

namespace QuaneVex.Client.UPnP.Discover {
    class Program {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        private static readonly int DEFAULT_TIMEOUT = 10000;
        private static OcccDiscovery discovery = null;
        private static JArray result = new JArray();
        private static Thread thread = null;
        /// <summary>
        /// Only the file's existence selects the canned output; its content is printed verbatim,
        /// not parsed.
        /// </summary>
        private static string fakeFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../config/upnp.conf");

        private static int timeout = DEFAULT_TIMEOUT;

        static void Main(string[] args) {
            XmlConfigurator.Configure();
            log.Debug("program start");

            if(File.Exists(fakeFile)) {
                log.Info("upnp.conf found - doing fake discover");
                discoverFakeUpnp();
            } else {
                discoverRealUpnp(args);
            }

            log.Info("finished discovery");
            end();
        }

        private static void discoverFakeUpnp() {
            Thread.Sleep(2000);

            Console.WriteLine(File.ReadAllText(fakeFile));

            // Exiting here skips Main's remaining steps, so no result file is written.
            Environment.Exit(0);
        }

        private static void discoverRealUpnp(string[] args) {
            findTimeout(args);

            thread = new Thread(discover);
            thread.Start();

            // The discovery thread is never joined; this fixed wait is the whole discovery window,
            // after which Main calls end, whose process exit also stops discovery.
            Thread.Sleep(timeout + 2000);
        }

        private static void findTimeout(string[] args) {
            if(args.Length > 0) {
                log.DebugFormat("timeout at: {0}", args[0]);
                // TryParse leaves timeout at 0 when it fails, so the default is restored here.
                if(!int.TryParse(args[0], out timeout)) {
                    timeout = DEFAULT_TIMEOUT;
                }
            } else {
                log.Debug("using default timeout");
            }

            // Values under 1000 count as seconds: an argument of 10 gives 10000 ms and a total
            // wait of 12000 ms.
            if(timeout < 1000) {
                log.DebugFormat("timeout {0} is less than 1000", timeout);
                timeout *= 1000;
            }
        }

        private static void discover() {
            log.Info("start discovery");
            try {
                discovery = new OcccDiscovery();
                discovery.OnAddedDevice += new OcccDiscovery.DiscoveryHandler(discovery_OnAddedDevice);
                discovery.Start();
            } catch(Exception e) {
                log.Error("can not start discovery", e);
                // If discovery cannot start, the still-empty array is written out and the process
                // exits at once.
                end();
            }
        }

        private static void discovery_OnAddedDevice(OcccDiscovery sender, UPnPDevice dev) {
            try {
                string url = dev.GetCustomFieldFromDescription("webserverUrl", "se");
                string sslThumbprint = dev.GetCustomFieldFromDescription("sslThumbprint", "se");

                // Devices without webserverUrl are skipped; an empty sslThumbprint does not skip a
                // device.
                if(string.IsNullOrEmpty(url)) {
                    log.WarnFormat("device {0}/{1} does not have an rest url", dev.UniqueDeviceName, dev.FriendlyName);
                    return;
                }

                JObject obj = new JObject();
                obj.Add("url", url);
                obj.Add("parentId", dev.SerialNumber);
                obj.Add("name", dev.FriendlyName);
                obj.Add("sslThumbprint", sslThumbprint);
                log.InfoFormat("found device {0} {1} {2}", url, dev.SerialNumber, dev.FriendlyName);
                result.Add(obj);
            } catch(Exception ex) {
                log.Error("can not add device", ex);
            }
        }

        private static void end() {
            string resultString = result.ToString(Formatting.None);

            Console.WriteLine(resultString);

            try {
                // The console already has the result, so a failed file write is only logged.
                File.WriteAllText(PathTools.getDataFolder("discoveryResult.json"), resultString);
            } catch(Exception e) {
                log.Warn("have not been able to write to file", e);
            }

            Environment.Exit(0);
        }
    }
}
