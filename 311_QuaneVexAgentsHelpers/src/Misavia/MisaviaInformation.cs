/*
 * Determines whether the host is a Misavia machine and retrieves its warranty date and
 * booked-service state. getMisaviaSerialNumber reads the BIOS serial through WMI.
 * loadInformationFromWebInterface takes such a serial and serves data from a SensorDB cache if the
 * last verification is under 72 hours old. Otherwise it requests the web service directly or
 * through a container link, parses the reply into data, sets Detected and rewrites the cache.
 * isMisaViaServer runs apart from that path and checks the WMI manufacturer and model, then the
 * registry.
 */
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;

namespace QuaneVex.Agents.Helpers.Misavia {
    public class MisaviaInformation {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MisaviaInformation));

        /// <summary>
        /// {0} receives the serial; the formatted result is the full request URL.
        /// </summary>
        readonly string baseURL = "http://warranty.example/php/proactiveSupport.php?&S={0}&P='YOUR_ACCESS_KEY'";

        private MisaviaData data = new MisaviaData();

        /// <summary>
        /// Set by the cache branch from the stored warranty date, and set to true when a reply line
        /// is parsed.
        /// </summary>
        private bool detected = false;
        
        public bool Detected {
            get { return detected; }
            set { detected = value; }
        }

        public MisaviaData Data {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// Returns the SerialNumber of the last Win32_BIOS instance, or an empty string when the
        /// query fails; an error partway through keeps the value read so far.
        /// </summary>
        public static string getMisaviaSerialNumber() {
            string serial = string.Empty;

            try {
                WMI wMI = new WMI("cimv2");
                ManagementObjectCollection moc = wMI.query("select * from Win32_BIOS");

                foreach (ManagementObject mo in moc) {
                    serial = mo["SerialNumber"].ToString();
                    mo.Dispose();
                }
                moc.Dispose();
            }
            catch (Exception) {
            }

            return serial;
        }



        /// <summary>
        /// Sends a request to the Misavia website and retrieves the 
        /// needed information regaring warranty and booked service
        /// </summary>
        /// <param name="link">(optional) Link to send the request. 
        /// To be used when called from inside a container</param>
        /// <param name="serial">The serial number of the machine</param>
        /// <exception cref="Exception">Will be thrown when the request
        /// was not sent correctly</exception>
        public void loadInformationFromWebInterface(IContainerLink link, string serial) {
            // Starts from a fresh record so no value from an earlier load survives into this
            // result or its cache entry.
            data = new MisaviaData();
            string websiteInfo = String.Empty;

            // Get the Blue Chip information from cache if available and if its not older than 72 hours
            SensorDB sensorDB = new SensorDB("MisaViaAgentHelper", "MisaViaGUID");
            // Holds the DateTime.Now text written after the last web request; empty means there is
            // no cache yet.
            string lastSuccessfullVerification = sensorDB.readFromDB("lastSuccessfullVerification");
            
            try {
                // If the serial contains a space, use the part after the first space
                if (serial.Trim().Contains(" ")) {
                    // Example: "AB 12345" gives "12345". If the part after the first space is
                    // empty (two spaces in a row), the serial is kept unchanged; a null serial
                    // throws here and the exception is swallowed.
                    string[] cutter = serial.Trim().Split(new string[] { " " }, StringSplitOptions.None);
                    if (!String.IsNullOrEmpty(cutter[1])) {
                        serial = cutter[1];
                    }
                }
            }
            catch (Exception) {
            }

            // From here on, serial holds the request URL, not the serial number.
            serial = String.Format(baseURL, serial);
            bool verifyWithSerial = true;

            // The web request is skipped only when the stamp parses, is under 72 hours old and a
            // non-empty cached record deserializes; every other case leaves verifyWithSerial true.
            if (!String.IsNullOrEmpty(lastSuccessfullVerification)) {
                try {
                    // Use cached data if its not older than 72 hours
                    if (DateTime.Parse(lastSuccessfullVerification) > DateTime.Now.AddHours(-72)) {
                        string serializedDataFromDB = sensorDB.readFromDB("cachedMisaviaData");
                        if (!String.IsNullOrEmpty(serializedDataFromDB)) {
                            // A cache hit marks the machine as detected when it holds a warranty
                            // date, as the parse that stored it did.
                            data = (MisaviaData)JsonConvert.DeserializeObject<MisaviaData>(serializedDataFromDB);
                            Detected = data.WarrantyDate != DateTime.MinValue;
                            verifyWithSerial = false;
                        }
                    }
                }
                catch {
                    verifyWithSerial = true;
                }
            }

            if (verifyWithSerial) {
                try {
                    // A null link means direct access with WebClient; otherwise the request goes
                    // through the container link as an HttpRequest.
                    if (link == null) {
                        var webClient = new WebClient();
                        websiteInfo = webClient.DownloadString(serial);
                        // An empty reply gets one retry after 20 seconds; a second empty reply
                        // leaves websiteInfo empty.
                        if (String.IsNullOrEmpty(websiteInfo)) {
                            // Seems like the connection was not establised correctly, as 
                            // well repeat once after more time
                            Thread.Sleep(20000);
                            websiteInfo = webClient.DownloadString(serial);
                        }
                    } else {
                        websiteInfo = link.sendHttpMessage(new HttpRequest(serial));
                        if (String.IsNullOrEmpty(websiteInfo)) {
                            Thread.Sleep(20000);
                            websiteInfo = link.sendHttpMessage(new HttpRequest(serial));
                        }
                    }
                }
                catch (Exception) {
                    // A thrown request is retried once after 20 seconds; if the retry throws too,
                    // the exception leaves the method, and neither the parse nor the cache write
                    // happens.
                    Thread.Sleep(20000);
                    if (link == null) {
                        var webClient = new WebClient();
                        websiteInfo = webClient.DownloadString(serial);
                    } else {
                        websiteInfo = link.sendHttpMessage(new HttpRequest(serial));
                    }
                    log4.Debug("Misavia-WebRequest, Data: " + websiteInfo);
                }
                // The parse runs on whatever text arrived; an empty reply leaves data at its
                // defaults.
                ParseWebsiteInfo(websiteInfo);

                // And save the new values to the sqlite db agent for caching purposes
                string misaViaDataSerialized = "";
                // The cache is written even when parsing found nothing, so for the next 72 hours
                // the cache branch reports Detected as false without sending a request.
                misaViaDataSerialized = JsonConvert.SerializeObject(data);
                sensorDB.saveInDB("cachedMisaviaData", misaViaDataSerialized);
                sensorDB.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Fills data from the first line that contains a pipe and is not a header line containing
        /// "Seriennummer|"; later lines are ignored.
        /// </summary>
        private void ParseWebsiteInfo(String websiteInfo) {
            if (String.IsNullOrEmpty(websiteInfo))
                return;

            // These marker texts end the parse with data and Detected left untouched.
            if (websiteInfo.Contains("Kein Datensatz zur Seriennummer vorhanden.") || websiteInfo.Contains("Seriennummer ungültig") || websiteInfo.Contains("Seriennummer ung")) {
                log4.Debug("skipped misavia detection");
                return;
            }

            // Get data in this format: Serial|Warranty Data|service bool|timestamp
            string[] splitter = new string[] { "|" };
            using (StringReader reader = new StringReader(websiteInfo)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (!line.Contains("Seriennummer|")) {
                        if (line.Contains("|")) {
                            string[] dataStrings = line.Split(splitter, StringSplitOptions.None);
                            // Fields are serial, warranty date, booked flag and timestamp. A line
                            // with fewer than four fields or an unparsable date throws, and that
                            // exception escapes loadInformationFromWebInterface before the cache
                            // write.
                            data.WarrantyDate = DateTime.Parse(dataStrings[1]);
                            // Only the exact text "ja" counts as booked; any other value, a
                            // different case included, means not booked.
                            if (dataStrings[2] == "ja") {
                                data.BookedService = true;
                            }
                            else {
                                data.BookedService = false;
                            }
                            data.TimeStamp = DateTime.Parse(dataStrings[3]);
                            Detected = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True if the WMI manufacturer or model, or the registry SystemManufacturer, contains
        /// "misavia", ignoring case. Any error leaves the result as it already stood.
        /// </summary>
        public static bool isMisaViaServer() {
            // Starts false; the registry check below can only raise it to true, so either source
            // alone is enough.
            bool foundMisavia = false;
            try {
                string[] systemInfo = detectSystemInfo();
                // detectSystemInfo always returns two slots, so this test holds. The slots stay
                // null when WMI failed, which is why the null fallbacks are needed.
                if (systemInfo.Length > 1) {
                    string manufacturer = systemInfo[0] ?? string.Empty;
                    string model = systemInfo[1] ?? string.Empty;

                    if (manufacturer.ToLower().Contains("misavia") || model.ToLower().Contains("misavia")) {
                        foundMisavia = true;
                    }
                    else {
                        foundMisavia = false;
                    }
                }

                // do last checks in registry

                Microsoft.Win32.RegistryKey registryInfo = null;
                try {
                    registryInfo =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            "SYSTEM\\CurrentControlSet\\Control\\SystemInformation");
                    // A missing key yields null and skips this check; a missing value reads as the
                    // empty default.
                    if (registryInfo != null) {
                        if (registryInfo.GetValue("SystemManufacturer", string.Empty).ToString().ToLower().Contains(
                                "misavia")) {
                            foundMisavia = true;
                        }
                    }
                }
                catch (Exception) {
                }
                finally {
                    try {
                        if (registryInfo != null) {
                            registryInfo.Close();
                            registryInfo = null;
                        }
                    }
                    catch (Exception) {
                    }
                }
            }
            catch (Exception) {
            }

            return foundMisavia;
        }


        /// <summary>
        /// Returns the manufacturer and model of the last Win32_ComputerSystem instance; on a WMI
        /// error the slots keep what was read, which may be null.
        /// </summary>
        private static string[] detectSystemInfo() {
            string[] systemInfo = new string[2];
            try {
                WMI wMI = new WMI("cimv2");
                ManagementObjectCollection moc = wMI.query("select * from Win32_ComputerSystem");

                foreach (ManagementObject mo in moc) {
                    systemInfo[0] = mo["Manufacturer"].ToString();
                    systemInfo[1] = mo["Model"].ToString();
                    mo.Dispose();
                }
                moc.Dispose();
            }
            catch (Exception) {
            }
            return systemInfo;
        }
    }
}
