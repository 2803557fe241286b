/*
 * Turns JSON replies from an Astaro/Sophos UTM appliance into one health snapshot: dashboard
 * readings (threat counters, system resources, update state, UPS status, per-port and total
 * interface usage, application status), license expiry dates, HA nodes, WLAN clients, and the last
 * day's threat hits grouped by source IP. Each public fill method takes one raw JSON string,
 * parses it with Newtonsoft's JObject and writes into this instance's properties.
 * fillDashboardData hands whole sections to the private get helpers, and each helper builds and
 * returns one result object. The ATP, WLAN, HA and license-module parsers append to collections
 * this instance holds, so calling them again on the same instance adds more entries. Most parsers
 * catch and log their own exceptions and keep partial data, but fillDashboardData can throw to its
 * caller.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    /// <summary>
    /// Properties start out null, zero, -1, empty or as fresh collections, and only the fill
    /// methods below change them, so readers should treat those starting values as "no data
    /// received".
    /// </summary>
    public class AstaroHealthObject
    {
        /// <summary>
        /// Set from the dashboard key "appliance_subtype"; stays empty when that key is absent.
        /// </summary>
        private String subVersion = String.Empty;
        /// <summary>
        /// Taken from the first "status" key of the dashboard "sysups" section; stays 0 when that
        /// section is missing or fails to parse.
        /// </summary>
        private int upsStatus;
        /// <summary>
        /// Null until a dashboard reply with a "sysstatus" section is parsed.
        /// </summary>
        private AstaroApplication appStatus;
        /// <summary>
        /// Stays DateTime.MinValue until fillLicenseData finds a date; fillLicenseData itself
        /// relies on MinValue to decide whether to run its MaintenanceGold fallback.
        /// </summary>
        private DateTime licenseValid;
        /// <summary>
        /// Null until a dashboard reply with a "sysu2d" section is parsed.
        /// </summary>
        private AstaroUpdate updateInfo;
        /// <summary>
        /// Created here because fillWlanData writes into WlanStatus without creating it; if the
        /// setter is given null, each fillWlanData call fails and only logs.
        /// </summary>
        private AstaroWlanStatus wlanStatus = new AstaroWlanStatus();
        /// <summary>
        /// Null until the "ports" section is parsed; getAstaroInterfaces returns an empty or
        /// partial list on failure, never null.
        /// </summary>
        private List<AstaroInterface> interfaces;
        /// <summary>
        /// -1 means no total reading yet; otherwise it holds "inperc" from "ports_all", rounded to
        /// two decimals.
        /// </summary>
        private double completeInterfaceUsageIN = -1;
        /// <summary>
        /// Raw "in" text of "ports_all", kept without conversion.
        /// </summary>
        private String completeInterfaceUsageIN_Current = String.Empty;
        private String completeInterfaceUsageOUT_Current = String.Empty;
        /// <summary>
        /// Same -1 convention as the inbound total, filled from "outperc".
        /// </summary>
        private double completeInterfaceUsageOUT = -1;
        /// <summary>
        /// Null until the dashboard "sysres" section is parsed.
        /// </summary>
        private AstaroSystemRessources sysInfo;
        /// <summary>
        /// Null until the dashboard "threat" section is parsed.
        /// </summary>
        private AstaroThreads threads;
        /// <summary>
        /// One entry per matching license module with a "Stop" date; fillLicenseData appends and
        /// nothing here clears it.
        /// </summary>
        private List<AstaroNewLicenseObject> newLicenses = new List<AstaroNewLicenseObject>();
        /// <summary>
        /// One entry per top-level object in an HA reply; appended on every fillHAData call.
        /// </summary>
        private List<AstaroHACluster> clusters = new List<AstaroHACluster>();
        /// <summary>
        /// Keyed by source IP address; each list holds that address's threat rows from the last 24
        /// hours, appended across calls in row order.
        /// </summary>
        private Dictionary<String, List<AstaroThreat>> atp = new Dictionary<string, List<AstaroThreat>>();

        public String SubVersion
        {
            get { return subVersion; }
            set { subVersion = value; }
        }
        public int UpsStatus
        {
            get { return upsStatus; }
            set { upsStatus = value; }
        }
        public AstaroApplication AppStatus
        {
            get { return appStatus; }
            set { appStatus = value; }
        }
        public DateTime LicenseValid
        {
            get { return licenseValid; }
            set { licenseValid = value; }
        }
        public AstaroUpdate UpdateInfo
        {
            get { return updateInfo; }
            set { updateInfo = value; }
        }
        public AstaroWlanStatus WlanStatus
        {
            get { return wlanStatus; }
            set { wlanStatus = value; }
        }
        public List<AstaroInterface> Interfaces
        {
            get { return interfaces; }
            set { interfaces = value; }
        }
        public double CompleteInterfaceUsageIN
        {
            get { return completeInterfaceUsageIN; }
            set { completeInterfaceUsageIN = value; }
        }
        public double CompleteInterfaceUsageOUT
        {
            get { return completeInterfaceUsageOUT; }
            set { completeInterfaceUsageOUT = value; }
        }
        public AstaroSystemRessources SysInfo
        {
            get { return sysInfo; }
            set { sysInfo = value; }
        }
        public AstaroThreads Threads
        {
            get { return threads; }
            set { threads = value; }
        }
        public List<AstaroNewLicenseObject> NewLicenses
        {
            get { return newLicenses; }
            set { newLicenses = value; }
        }
        public List<AstaroHACluster> Clusters
        {
            get { return clusters; }
            set { clusters = value; }
        }
        public Dictionary<String, List<AstaroThreat>> Atp
        {
            get { return atp; }
            set { atp = value; }
        }
        public String CompleteInterfaceUsageIN_Current
        {
            get { return completeInterfaceUsageIN_Current; }
            set { completeInterfaceUsageIN_Current = value; }
        }
        public String CompleteInterfaceUsageOUT_Current
        {
            get { return completeInterfaceUsageOUT_Current; }
            set { completeInterfaceUsageOUT_Current = value; }
        }
        /// <summary>
        /// The logger is named after the agent type rather than this class, so these parse errors
        /// show up under the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosUTMPerformanceAgent));

        /// <summary>
        /// Expects an object whose "resultset" is an array of row arrays, read by position: 1
        /// source IP, 2 destination IP, 3 name, 4 source, 5 date text, 10 detection count. Rows
        /// dated 24 hours ago or earlier are dropped. Any other failure (no "resultset", a row with
        /// fewer than 11 cells, a JSON null cell, a non-integer count) ends the whole loop in the
        /// outer catch, and rows already grouped stay in Atp.
        /// </summary>
        public void fillATPData(String content)
        {
            try
            {
                JObject jObject = JObject.Parse(content);
                JArray results = (JArray)jObject["resultset"];
                // Each child is cast to JArray, so a resultset element that is an object rather
                // than an array ends parsing at that row.
                foreach (JArray entry in results.Children())
                {
                    AstaroThreat current = new AstaroThreat();
                    // A JSON null cell has a null Value, so ToString throws here and the outer
                    // catch stops the remaining rows.
                    current.SrcIP = ((JValue)entry[1]).Value.ToString();
                    current.DestIP = ((JValue)entry[2]).Value.ToString();
                    current.Name = ((JValue)entry[3]).Value.ToString();
                    current.Source = ((JValue)entry[4]).Value.ToString();
                    current.Date = ((JValue)entry[5]).Value.ToString();
                    // int.Parse accepts only integer text, so a count such as "3.0" throws and
                    // ends the loop at this row.
                    current.Detected = int.Parse(((JValue)entry[10]).Value.ToString());
                    try
                    {
                        // Parsed with the current culture. With now at 12:00, a row at 11:59 the
                        // day before compares earlier than the 12:00 cutoff and is skipped, while
                        // one at 12:01 is kept; a row exactly on the cutoff is also skipped
                        // because the test is <= 0.
                        DateTime parsedDate = DateTime.Parse(current.Date);
                        // A date that cannot be parsed lands in the empty catch below, so such
                        // rows are kept rather than dropped.
                        if (parsedDate.CompareTo(DateTime.Now.AddDays(-1)) <= 0)
                            continue;
                    }
                    catch (Exception ex)
                    {
                    }
                    // Groups rows by source IP and creates the list on first sight of an address;
                    // the same row seen in a later call is added again.
                    if (atp.ContainsKey(current.SrcIP))
                    {
                        atp[current.SrcIP].Add(current);
                    }
                    else
                    {
                        List<AstaroThreat> newList = new List<AstaroThreat>();
                        newList.Add(current);
                        atp.Add(current.SrcIP, newList);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, atp parsing failed", ex);
            }
        }

        /// <summary>
        /// Walks the top-level properties and handles four keys: "connected" and "disconnected"
        /// each hold an object whose properties are clients keyed by some id, each client being an
        /// object of fields; "lastupdate" is a Unix time in seconds and "status" an integer.
        /// Connected clients keep lan_mac, ip, location and id; disconnected ones keep hwaddr, ip,
        /// lastseen_str and ssid. Fields a client lacks keep their defaults, and other keys are
        /// ignored.
        /// </summary>
        public void fillWlanData(String content)
        {
            try
            {
                JObject jObject = JObject.Parse(content);
                foreach (JProperty item in jObject.Children())
                {
                    if (item.Name == "connected")
                    {
                        // A JProperty's only child is its value, so this loop runs once and
                        // requires "connected" to hold an object; an array here throws and the
                        // catch ends all WLAN parsing.
                        foreach (JObject item2 in item.Children())
                        {
                            foreach (JProperty currentWifiClient in item2.Children())
                            {
                                // Each client must itself be an object; a scalar client value
                                // throws and stops the rest of the reply.
                                JObject currentWifiClientValues = (JObject)currentWifiClient.Value;
                                AstaroWlanInfo2 currentInfo = new AstaroWlanInfo2();
                                foreach (JProperty property in currentWifiClientValues.Properties())
                                {
                                    if (property.Name == "lan_mac")
                                    {
                                        currentInfo.Mac = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "ip")
                                    {
                                        currentInfo.Ip = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "location")
                                    {
                                        currentInfo.Location = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "id")
                                    {
                                        currentInfo.ApID = ((JValue)property.Value).Value.ToString();
                                    }
                                }
                                // Each client is added only after all its fields are read; clients
                                // added earlier stay if a later one fails.
                                WlanStatus.Connected.Add(currentInfo);
                            }
                        }
                    }
                    if (item.Name == "disconnected")
                    {
                        // Same single-pass access as for "connected": the value must be an object
                        // whose properties are the clients.
                        foreach (JObject implObj in item.Children())
                        {
                            foreach (JProperty currentWifiClient in implObj.Children())
                            {
                                JObject currentWifiClientValues = (JObject)currentWifiClient.Value;
                                AstaroWlanInfo currentInfo = new AstaroWlanInfo();
                                foreach (JProperty property in currentWifiClientValues.Properties())
                                {
                                    if (property.Name == "hwaddr")
                                    {
                                        currentInfo.Mac = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "ip")
                                    {
                                        currentInfo.Ip = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "lastseen_str")
                                    {
                                        currentInfo.LastSeen = ((JValue)property.Value).Value.ToString();
                                    }
                                    if (property.Name == "ssid")
                                    {
                                        currentInfo.Ssid = ((JValue)property.Value).Value.ToString();
                                    }
                                }
                                // Disconnected clients go into their own list and use a different
                                // info type from connected ones.
                                WlanStatus.Disconnected.Add(currentInfo);
                            }
                        }
                    }
                    if (item.Name == "lastupdate")
                    {
                        // Reads the text as a double and casts it to long, so fractional seconds
                        // are cut off (for example "1234.9" becomes 1234) before conversion.
                        WlanStatus.LastUpdate = DateTools.UnixTimeStampToDateTime((long)double.Parse(((JValue)item.Value).Value.ToString()));
                    }
                    if (item.Name == "status")
                    {
                        // Must be integer text; anything else throws and ends the loop, leaving
                        // keys already handled in place.
                        WlanStatus.Status = int.Parse(((JValue)item.Value).Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing WLAN info", ex);
            }
        }

        /// <summary>
        /// Treats every top-level property's value as one HA node object and copies its
        /// "lastcontact", "name", "node_ip" and "status" as text; missing keys keep their defaults.
        /// A top-level value that is not an object throws, and nodes added before it stay in
        /// Clusters.
        /// </summary>
        public void fillHAData(String content)
        {
            try
            {
                JObject jObject = JObject.Parse(content);
                foreach (JProperty item in jObject.Children())
                {
                    // Runs once per top-level property because a JProperty's only child is its
                    // value.
                    foreach (JObject currentInfo in item.Children())
                    {
                        AstaroHACluster newCluster = new AstaroHACluster();
                        foreach (JProperty property in currentInfo.Properties())
                        {
                            if (property.Name == "lastcontact")
                            {
                                newCluster.LastContact = ((JValue)property.Value).Value.ToString();
                            }
                            if (property.Name == "name")
                            {
                                newCluster.Name = ((JValue)property.Value).Value.ToString();
                            }
                            if (property.Name == "node_ip")
                            {
                                newCluster.NodeIP = ((JValue)property.Value).Value.ToString();
                            }
                            if (property.Name == "status")
                            {
                                newCluster.Status = ((JValue)property.Value).Value.ToString();
                            }
                        }
                        Clusters.Add(newCluster);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing HA info", ex);
            }
        }

        /// <summary>
        /// First pass: "LicenseOptions.ExpirationDate" sets LicenseValid, and the "Stop" date of
        /// each of seven named module sections is added to NewLicenses. Second pass runs only if no
        /// expiry date was set: it takes the "Stop" date of "MaintenanceGold". All dates must match
        /// MM/dd/yyyy with the invariant culture, so a day-first date with a day above 12 throws,
        /// and the catch skips everything after it, including the fallback.
        /// </summary>
        public void fillLicenseData(String content)
        {
            try
            {
                JObject jObject = JObject.Parse(content);
                foreach (JProperty item in jObject.Children())
                {
                    if (item.Name == "LicenseOptions")
                    {
                        // "LicenseOptions" must hold an object; the cast throws otherwise and ends
                        // the parse.
                        foreach (JProperty licenseOption in ((JObject)item.Value).Children())
                        {
                            if (licenseOption.Name == "ExpirationDate")
                            {
                                log4.Debug("Found Expiration Date: " + ((JValue)licenseOption.Value).Value.ToString());
                                // Case-sensitive substring test, so any value containing "Never"
                                // counts as no expiry.
                                if (!((JValue)licenseOption.Value).Value.ToString().Contains("Never"))
                                {
                                    log4.Debug("not never detected");
                                    LicenseValid = DateTime.ParseExact(((JValue)licenseOption.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                                }
                                else
                                {
                                    log4.Debug("never detected");
                                    // A license that never expires is given a date two years from
                                    // the current parse, so it always looks far from expiry and
                                    // moves forward on every call.
                                    LicenseValid = DateTime.Now.AddYears(2);
                                }
                                // Only the first "ExpirationDate" found is used.
                                break;
                            }
                        }
                    }

                    // Runs once for every top-level property, so the debug log repeats the current
                    // value many times per reply.
                    log4.Debug("set license: " + LicenseValid.ToString());

                    // Exact, case-sensitive module names; any other section, including
                    // "MaintenanceGold", is ignored in this pass.
                    if (item.Name == "EndpointAntiVirus" || item.Name == "MailSecurity" || item.Name == "NetworkSecurity" || item.Name == "StandardSupport" || item.Name == "WebApplicationSecurity" || item.Name == "WebSecurity" || item.Name == "WirelessSecurity")
                    {
                        foreach (JProperty licenseInformation in ((JObject)item.Value).Children())
                        {
                            if (licenseInformation.Name == "Stop")
                            {
                                // Each matching module adds one entry on every call; a bad date
                                // here throws and ends the parse after the modules already added.
                                NewLicenses.Add(new AstaroNewLicenseObject(item.Name, DateTime.ParseExact(((JValue)licenseInformation.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)));
                                break;
                            }
                        }
                    }
                }
                // Still MinValue only if "LicenseOptions" held no "ExpirationDate"; a "Never"
                // value sets a date, so the fallback is then skipped.
                if (LicenseValid == DateTime.MinValue)
                {
                    foreach (JProperty item in jObject.Children())
                    {
                        if (item.Name == "MaintenanceGold")
                        {
                            foreach (JProperty licenseInformation in ((JObject)item.Value).Children())
                            {
                                if (licenseInformation.Name == "Stop")
                                {
                                    // Sets the expiry from the first "Stop" found; later
                                    // "MaintenanceGold" properties could overwrite it since the
                                    // outer loop does not stop.
                                    LicenseValid = DateTime.ParseExact(((JValue)licenseInformation.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing license info", ex);
            }

            // Outside the try, so it also logs the surviving value after a failure, including
            // MinValue when nothing was found.
            log4.Debug("final license valid: " + LicenseValid.ToString());
        }

        /// <summary>
        /// Dispatches dashboard sections by top-level key. "threat", "sysres", "sysu2d", "sysups",
        /// "ports" and "sysstatus" each sit in their own empty catch, and "threat", "sysres",
        /// "sysu2d", "ports" and "sysstatus" also go to helpers that log and return partial
        /// results. Invalid JSON and any failure in "appliance_subtype" or "ports_all" are not
        /// caught here and reach the caller. Unknown keys are ignored.
        /// </summary>
        public void fillDashboardData(String content)
        {
            JObject jObject = JObject.Parse(content);
            foreach (JProperty item in jObject.Children())
            {
                String currentValue = item.Name;
                switch (currentValue)
                {
                    case "appliance_subtype":
                        // A JSON null value throws here with no catch, ending the whole dashboard
                        // parse.
                        SubVersion = ((JValue)item.Value).Value.ToString();
                        break;
                    case "threat":
                        try
                        {
                            // The helper catches its own errors, so this assignment gets a partly
                            // filled object rather than keeping the old one.
                            Threads = getAstaroThreads(item);
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "sysres":
                        try
                        {
                            SysInfo = getAstaroSysReserves(item);
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "sysu2d":
                        try
                        {
                            UpdateInfo = getAstaroUpdateState(item);
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "sysups":
                        try
                        {
                            // A property's First child is its value, so this requires "sysups" to
                            // hold an object; the cast failure is swallowed and UpsStatus keeps
                            // its earlier value.
                            JObject tmpUPS = (JObject)((JToken)item).First;
                            foreach (JProperty extracted in tmpUPS.Children())
                            {
                                if (extracted.Name == "status")
                                {
                                    // Only the first "status" key counts; non-integer text is
                                    // swallowed by the catch below.
                                    UpsStatus = int.Parse(((JValue)extracted.Value).Value.ToString());
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "ports":
                        try
                        {
                            // Replaces the whole list on every dashboard call, unlike the
                            // collections the other fill methods append to.
                            Interfaces = getAstaroInterfaces(item);
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "sysstatus":
                        try
                        {
                            // Replaces AppStatus with a new object on each call, even when the
                            // helper fails early and returns an almost empty result.
                            AppStatus = getAstaroApplications(item);
                        }
                        catch (Exception e)
                        {
                            //parser has no usable information or is not used by the Astaro/Sophos UTM Device
                        }
                        break;
                    case "ports_all":
                        // The value must be an object. This branch has no catch, so a bad value
                        // leaves the totals read so far and throws to the caller of
                        // fillDashboardData.
                        foreach (JProperty property in ((JObject)((JToken)item).First).Properties())
                        {
                            if (property.Name == "inperc")
                            {
                                double newInperc = DoubleParser.parseDouble(((JValue)property.Value).Value.ToString());
                                // Math.Round uses round-half-to-even, so 0.125 becomes 0.12 while
                                // 0.375 becomes 0.38.
                                CompleteInterfaceUsageIN = Math.Round(newInperc, 2);
                            }
                            if (property.Name == "outperc")
                            {
                                double newOutPerc = DoubleParser.parseDouble(((JValue)property.Value).Value.ToString());
                                CompleteInterfaceUsageOUT = Math.Round(newOutPerc, 2);
                            }
                            if (property.Name == "in")
                            {
                                // Kept verbatim; unlike the per-port values, a "-" here is not
                                // changed to "0".
                                CompleteInterfaceUsageIN_Current = ((JValue)property.Value).Value.ToString();
                            }
                            if (property.Name == "out")
                            {
                                CompleteInterfaceUsageOUT_Current = ((JValue)property.Value).Value.ToString();
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Receives the "sysstatus" property, whose value object lists applications by name.
        /// "agent" gives the agent state plus the "server1" and "server2" entries; "red_server" and
        /// "red" each build a new RedManagement, so the later of the two in the reply wins; every
        /// other application adds its first "status" to AvailableApplications. Any exception is
        /// logged and the partly filled object is returned, so the result is never null.
        /// </summary>
        private AstaroApplication getAstaroApplications(JToken obj)
        {
            AstaroApplication resultSet = new AstaroApplication();
            try
            {
                resultSet.AvailableApplications = new Dictionary<string, int>();
                // Iterates the property's single child, its value, which must be an object for the
                // cast to succeed.
                foreach (JObject appStatus in obj.Children())
                {
                    foreach (JProperty application in appStatus.Properties())
                    {
                        if (application.Name == "agent")
                        {
                            // Again one pass over the value of "agent", which must be an object.
                            foreach (JObject agent in application.Children())
                            {
                                foreach (JProperty currentAgent in agent.Properties())
                                {
                                    if (currentAgent.Name == "status")
                                    {
                                        // Any non-zero integer counts as running; non-integer text
                                        // throws and ends parsing of all applications.
                                        if (int.Parse(((JValue)currentAgent.Value).Value.ToString()) == 0)
                                        {
                                            resultSet.AgentState = false;

                                        }
                                        else
                                        {
                                            resultSet.AgentState = true;
                                        }
                                        // Skips the server handling below, which would otherwise
                                        // try to cast the status number to an object.
                                        continue;
                                    }

                                    // Every property of "agent" other than "status" must be an
                                    // object; a scalar throws and aborts the whole application
                                    // parse.
                                    JObject currentServer = (JObject)currentAgent.Value;
                                    int connected = 0;
                                    String hostname = String.Empty;
                                    String message = String.Empty;
                                    int status = 0;
                                    // Fields a server entry lacks keep these defaults: 0 for
                                    // numbers and empty text for strings.
                                    double timestamp = 0;
                                    foreach (JProperty serverProperty in currentServer.Properties())
                                    {
                                        if (serverProperty.Name == "connected")
                                        {
                                            connected = int.Parse(((JValue)serverProperty.Value).Value.ToString());
                                        }
                                        if (serverProperty.Name == "hostname")
                                        {
                                            hostname = ((JValue)serverProperty.Value).Value.ToString();
                                        }
                                        if (serverProperty.Name == "message")
                                        {
                                            message = ((JValue)serverProperty.Value).Value.ToString();
                                        }
                                        if (serverProperty.Name == "status")
                                        {
                                            status = int.Parse(((JValue)serverProperty.Value).Value.ToString());
                                        }
                                        if (serverProperty.Name == "timestamp")
                                        {
                                            // Kept as a double so fractional seconds are not lost.
                                            timestamp = double.Parse(((JValue)serverProperty.Value).Value.ToString());
                                        }
                                    }
                                    // Server entries with other names are read but not stored
                                    // anywhere.
                                    if (currentAgent.Name == "server1")
                                    {
                                        AstaroAgentApp server = new AstaroAgentApp(hostname, message, connected, status, timestamp);
                                        resultSet.Server1 = server;
                                    }
                                    if (currentAgent.Name == "server2")
                                    {
                                        AstaroAgentApp server = new AstaroAgentApp(hostname, message, connected, status, timestamp);
                                        resultSet.Server2 = server;
                                    }
                                }
                            }
                        }
                        else if (application.Name == "red_server")
                        {
                            JObject currentRed = (JObject)application.Value;
                            resultSet.RedManagement = new AstaroRedServerInfo();
                            int expectedCount = -1;
                            int activeCount = -1;
                            int allCount = -1;
                            foreach (JProperty redProperty in currentRed.Properties())
                            {
                                if (redProperty.Name == "status")
                                {
                                    String status = ((JValue)redProperty.Value).Value.ToString();
                                    // An empty status is treated as "0", which marks the RED
                                    // service inactive.
                                    if (status == String.Empty)
                                    {
                                        status = "0";
                                    }
                                    if (status == "0")
                                    {
                                        resultSet.RedManagement.IsActive = false;
                                    }
                                    else
                                    {
                                        resultSet.RedManagement.IsActive = true;
                                    }
                                }
                                if (redProperty.Name == "count2")
                                {
                                    expectedCount = int.Parse(((JValue)redProperty.Value).Value.ToString());
                                }
                                if (redProperty.Name == "count3")
                                {
                                    activeCount = int.Parse(((JValue)redProperty.Value).Value.ToString());
                                }
                                if (redProperty.Name == "count4")
                                {
                                    allCount = int.Parse(((JValue)redProperty.Value).Value.ToString());
                                }
                            }
                            // The counts are copied only if count2, count3 and count4 were all
                            // present: with count2=5, count3=3 and count4=4, ExpectedCount is 5
                            // and IsCount is 4; if any one is missing, both keep their defaults.
                            if (expectedCount != -1 && activeCount != -1 && allCount != -1)
                            {
                                resultSet.RedManagement.IsCount = allCount;
                                resultSet.RedManagement.ExpectedCount = expectedCount;
                            }
                        }
                        else if (application.Name == "red")
                        {
                            JObject currentRed = (JObject)application.Value;
                            resultSet.RedManagement = new AstaroRedServerInfo();
                            int expectedCount = -1;
                            int connectedCount = -1;
                            foreach (JProperty redProperty in currentRed.Properties())
                            {
                                if (redProperty.Name == "status")
                                {
                                    String status = ((JValue)redProperty.Value).Value.ToString();
                                    if (status == String.Empty)
                                    {
                                        status = "0";
                                    }
                                    if (status == "0")
                                    {
                                        resultSet.RedManagement.IsActive = false;
                                    }
                                    else
                                    {
                                        resultSet.RedManagement.IsActive = true;
                                    }
                                }
                                if (redProperty.Name == "count1")
                                {
                                    expectedCount = int.Parse(((JValue)redProperty.Value).Value.ToString());
                                }
                                if (redProperty.Name == "count2")
                                {
                                    connectedCount = int.Parse(((JValue)redProperty.Value).Value.ToString());
                                }
                            }
                            // For "red", count1 is the expected count and count2 the connected
                            // count; with count1=3 and count2=2, ExpectedCount is 3 and IsCount is
                            // 2, and both are set only if both keys were present.
                            if (expectedCount != -1 && connectedCount != -1)
                            {
                                resultSet.RedManagement.IsCount = connectedCount;
                                resultSet.RedManagement.ExpectedCount = expectedCount;
                            }
                        }
                        else
                        {
                            // Every other application must hold an object; a scalar value throws
                            // and stops the application loop.
                            foreach (JProperty property in ((JObject)application.Value).Properties())
                            {
                                if (property.Name == "status")
                                {
                                    String status = ((JValue)property.Value).Value.ToString();
                                    if (status == String.Empty)
                                    {
                                        status = "0";
                                    }
                                    // An empty status becomes 0 and other non-integer text throws;
                                    // an application name already in the dictionary makes Add
                                    // throw, and either error ends the parse.
                                    resultSet.AvailableApplications.Add(application.Name, int.Parse(status));
                                    // Only the first "status" of each application is recorded.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing application info", ex);
            }
            return resultSet;
        }

        /// <summary>
        /// Receives the "ports" property, whose value maps each port name to an array of interface
        /// objects; one AstaroInterface is built per array element. A "-" in "in" or "out" becomes
        /// "0" and a "-" in "op_status" or "net_status" becomes -6; percentages are parsed and
        /// rounded to two decimals. On failure the interfaces built so far are returned.
        /// </summary>
        private List<AstaroInterface> getAstaroInterfaces(JToken obj)
        {
            List<AstaroInterface> resultSet = new List<AstaroInterface>();
            try
            {
                foreach (JProperty child in ((JObject)obj.First).Children())
                {
                    // Each port's value must be an array; any other token throws and ends parsing
                    // at that port.
                    JArray values = (JArray)child.Value;
                    // An empty array yields no interface for that port, so the port is simply
                    // absent from the list.
                    if (values.Count > 0)
                    {
                        foreach (JObject value in values.Children())
                        {
                            AstaroInterface currentInterface = new AstaroInterface();
                            foreach (JProperty property in value.Properties())
                            {
                                switch (property.Name)
                                {
                                    case "out":
                                        String out_ = ((JValue)property.Value).Value.ToString();
                                        if (out_ == "-")
                                        {
                                            out_ = "0";
                                        }
                                        currentInterface.CurrentOut = out_;
                                        break;
                                    case "name":
                                        currentInterface.Name = ((JValue)property.Value).Value.ToString();
                                        break;
                                    case "inperc":
                                        log4.Debug("INPerc Raw: " + ((JValue)property.Value).Value.ToString());
                                        double inPerc = DoubleParser.parseDouble(((JValue)property.Value).Value.ToString());
                                        currentInterface.InPec = Math.Round(inPerc, 2);
                                        break;
                                    case "outperc":
                                        log4.Debug("OUTPerc Raw: " + ((JValue)property.Value).Value.ToString());
                                        double outperc = DoubleParser.parseDouble(((JValue)property.Value).Value.ToString());
                                        currentInterface.OutPerc = Math.Round(outperc, 2);
                                        break;
                                    case "op_status":
                                        String op_status = ((JValue)property.Value).Value.ToString();
                                        if (op_status == "-")
                                        {
                                            currentInterface.OpState = -6;
                                        }
                                        else
                                        {
                                            // Any text other than "-" or an integer throws,
                                            // dropping this interface and all later ones.
                                            currentInterface.OpState = int.Parse(op_status);
                                        }
                                        break;
                                    case "net_status":
                                        String netStatus = ((JValue)property.Value).Value.ToString();
                                        if (netStatus == "-")
                                        {
                                            currentInterface.LinkStatus = -6;
                                        }
                                        else
                                        {
                                            currentInterface.LinkStatus = int.Parse(netStatus);
                                        }
                                        break;
                                    case "in":
                                        String in_ = ((JValue)property.Value).Value.ToString();
                                        if (in_ == "-")
                                        {
                                            in_ = "0";
                                        }
                                        currentInterface.CurrentIn = in_;
                                        break;
                                }
                            }
                            // Set after the fields, so every interface in one port's array carries
                            // that port's name.
                            currentInterface.Port = child.Name;
                            resultSet.Add(currentInterface);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing interface info", ex);
            }
            return resultSet;
        }

        /// <summary>
        /// Receives the "sysu2d" property and maps its package counts, update status and installed
        /// versions; unknown keys are ignored. The counts and status must be integer text, and a
        /// failure keeps the fields already set and returns the partly filled object.
        /// </summary>
        private AstaroUpdate getAstaroUpdateState(JToken obj)
        {
            AstaroUpdate resultSet = new AstaroUpdate();
            try
            {
                foreach (JProperty child in ((JObject)obj.First).Children())
                {
                    switch (child.Name)
                    {
                        case "downloaded_sys_pkgs_int":
                            resultSet.PackagesWaitingForInstallation = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "remote_sys_pkgs_int":
                            resultSet.PackagesWaitingForDownload = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "status":
                            resultSet.UpdateStatus = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "installed_sys_version":
                            log4.Debug("Installed sys version found: " + ((JValue)child.Value).Value.ToString());
                            resultSet.InstalledSysVersion = ((JValue)child.Value).Value.ToString();
                            break;
                        case "installed_gpv_version":
                            resultSet.InstalledGpvVersion = ((JValue)child.Value).Value.ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing update info", ex);
            }
            return resultSet;
        }

        /// <summary>
        /// Receives the "threat" property; its single child is the counter object. Each counter
        /// must be integer text, except "fw", of which only the part before the first space is
        /// used; any failure is logged and the counters set so far are returned.
        /// </summary>
        private AstaroThreads getAstaroThreads(JToken obj)
        {
            AstaroThreads resultSet = new AstaroThreads();
            try
            {
                foreach (JObject notificationStatus in ((JProperty)obj).Children())
                {
                    foreach (JProperty notification in notificationStatus.Properties())
                    {
                        switch (notification.Name)
                        {
                            case "fw":
                                String fwValue = ((JValue)notification.Value).Value.ToString();
                                // "12 (3)" yields 12 and plain "12" also yields 12; a value that
                                // starts with a space yields an empty first part and makes
                                // int.Parse throw.
                                resultSet.CurrentFirewall = int.Parse(fwValue.Split(new string[] { " " }, StringSplitOptions.None)[0]);
                                break;
                            case "av":
                                resultSet.CurrentAV = int.Parse(((JValue)notification.Value).Value.ToString());
                                break;
                            case "spam":
                                resultSet.CurrentSpam = int.Parse(((JValue)notification.Value).Value.ToString());
                                break;
                            case "ips":
                                resultSet.CurrentIPS = int.Parse(((JValue)notification.Value).Value.ToString());
                                break;
                            case "spy":
                                resultSet.CurrentSpyware = int.Parse(((JValue)notification.Value).Value.ToString());
                                break;
                            case "url":
                                resultSet.CurrentURL = int.Parse(((JValue)notification.Value).Value.ToString());
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing thread info", ex);
            }
            return resultSet;
        }

        /// <summary>
        /// Receives the "sysres" property. Totals are kept as raw text, while usage and load values
        /// must be integer text: a value such as "12.5" throws, leaving the keys already read and
        /// skipping the rest.
        /// </summary>
        private AstaroSystemRessources getAstaroSysReserves(JToken obj)
        {
            AstaroSystemRessources resultSet = new AstaroSystemRessources();
            try
            {
                foreach (JProperty child in ((JObject)obj.First).Children())
                {
                    switch (child.Name)
                    {
                        case "ram_total":
                            resultSet.RamTotal = ((JValue)child.Value).Value.ToString();
                            break;
                        case "cpu_per":
                            resultSet.CpuUsage = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "swap_total":
                            resultSet.SwapTotal = ((JValue)child.Value).Value.ToString();
                            break;
                        case "part1_total":
                            resultSet.LogDiskTotal = ((JValue)child.Value).Value.ToString();
                            break;
                        case "swap_per":
                            resultSet.SwapUsage = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "ram_per":
                            resultSet.RamUsage = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "part2_total":
                            resultSet.DataDiskTotal = ((JValue)child.Value).Value.ToString();
                            break;
                        case "part1_per":
                            resultSet.LogDiskUsage = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "cpu_load":
                            resultSet.CpuLoad = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                        case "part2_per":
                            resultSet.DataDiskUsage = int.Parse(((JValue)child.Value).Value.ToString());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing system info", ex);
            }
            return resultSet;
        }
    }
}
