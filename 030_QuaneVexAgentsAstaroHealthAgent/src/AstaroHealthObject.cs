/*
 * Turns JSON responses from the appliance's web interface into a single health snapshot object.
 * Each public fill method parses one raw JSON string with Newtonsoft's JObject and writes into
 * this instance: it sets scalar properties and appends to the lists and dictionaries.
 * fillDashboardData hands each known section to a private helper, and each helper builds and
 * returns a fresh sub-object. Most methods catch and log their own exceptions, so a failure leaves
 * whatever was filled so far; fillDashboardData rethrows after logging. The shown code never
 * clears the collections, so repeated fills on one instance accumulate entries, and getWLANAPs is
 * static and touches no instance state.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.AstaroHealthAgent
{
    //contains all infos of the astaro which are of interest
    public class AstaroHealthObject
    {
        const int RETRYSLEEP = 5000;
        /// <summary>
        /// Stays empty until fillDashboardData sees an appliance_subtype section.
        /// </summary>
        private string subVersion = string.Empty;
        public string SubVersion
        {
            get { return subVersion; }
            set { subVersion = value; }
        }
        /// <summary>
        /// Remains 0 unless a sysups dashboard section carries a status field.
        /// </summary>
        private int upsStatus;
        public int UpsStatus
        {
            get { return upsStatus; }
            set { upsStatus = value; }
        }
        private AstaroApplication appStatus;
        public AstaroApplication AppStatus
        {
            get { return appStatus; }
            set { appStatus = value; }
        }
        /// <summary>
        /// DateTime.MinValue means no expiration was found; fillLicenseData tests for it to decide
        /// whether to fall back to the MaintenanceGold date.
        /// </summary>
        private DateTime licenseValid;
        public DateTime LicenseValid
        {
            get { return licenseValid; }
            set { licenseValid = value; }
        }
        /// <summary>
        /// Set to true only when the license expiration text contains "Never"; in that case
        /// LicenseValid holds a synthetic date two years ahead.
        /// </summary>
        private bool licenseIsEndless;
        public bool LicenseIsEndless
        {
            get { return licenseIsEndless; }
            set { licenseIsEndless = value; }
        }
        private AstaroUpdate updateInfo;
        public AstaroUpdate UpdateInfo
        {
            get { return updateInfo; }
            set { updateInfo = value; }
        }
        /// <summary>
        /// Created up front so fillWlanData can append to its Connected, Disconnected and IgnoredAP
        /// lists without a null check.
        /// </summary>
        private AstaroWlanStatus wlanStatus = new AstaroWlanStatus();
        public AstaroWlanStatus WlanStatus
        {
            get { return wlanStatus; }
            set { wlanStatus = value; }
        }

        /// <summary>
        /// Null until a ports dashboard section is parsed; after that it holds one entry per
        /// interface object, and a port with an empty array adds nothing.
        /// </summary>
        private List<AstaroInterface> interfaces;
        public List<AstaroInterface> Interfaces
        {
            get { return interfaces; }
            set { interfaces = value; }
        }
        /// <summary>
        /// -1 marks "not reported"; a ports_all inperc value replaces it with a percentage rounded
        /// to two decimals.
        /// </summary>
        private double completeInterfaceUsageIN = -1;
        public double CompleteInterfaceUsageIN
        {
            get { return completeInterfaceUsageIN; }
            set { completeInterfaceUsageIN = value; }
        }
        /// <summary>
        /// Same -1 "not reported" convention as the inbound total, set from ports_all outperc.
        /// </summary>
        private double completeInterfaceUsageOUT = -1;
        public double CompleteInterfaceUsageOUT
        {
            get { return completeInterfaceUsageOUT; }
            set { completeInterfaceUsageOUT = value; }
        }
        private AstaroSystemRessources sysInfo;
        public AstaroSystemRessources SysInfo
        {
            get { return sysInfo; }
            set { sysInfo = value; }
        }
        private AstaroThreads threads;
        public AstaroThreads Threads
        {
            get { return threads; }
            set { threads = value; }
        }

        /// <summary>
        /// fillLicenseData appends one entry for each recognised module block that has a Stop date,
        /// so repeated calls add duplicates.
        /// </summary>
        private List<AstaroNewLicenseObject> newLicenses = new List<AstaroNewLicenseObject>();
        public List<AstaroNewLicenseObject> NewLicenses
        {
            get { return newLicenses; }
            set { newLicenses = value; }
        }

        /// <summary>
        /// fillHAData appends one cluster per top-level property and never replaces existing
        /// entries.
        /// </summary>
        private List<AstaroHACluster> clusters = new List<AstaroHACluster>();
        public List<AstaroHACluster> Clusters
        {
            get { return clusters; }
            set { clusters = value; }
        }

        //astaro atp threat list
        private Dictionary<string, List<AstaroThreat>> atp = new Dictionary<string, List<AstaroThreat>>();
        /// <summary>
        /// Keyed by threat source IP; each list gathers every kept threat from that address in the
        /// order the resultset lists them.
        /// </summary>
        public Dictionary<string, List<AstaroThreat>> Atp
        {
            get { return atp; }
            set { atp = value; }
        }

        //asto ipsec tunnels
        private Dictionary<string, AstaroIPSecTunnel> ipSecs = new Dictionary<string, AstaroIPSecTunnel>();
        /// <summary>
        /// Keyed by the JSON property name of each tunnel; when a name is already present, the
        /// entry stored first is kept.
        /// </summary>
        public Dictionary<string, AstaroIPSecTunnel> IpSecs
        {
            get { return ipSecs; }
            set { ipSecs = value; }
        }
        //astaro openVPN tunnels
        private Dictionary<string, AstaroOpenVPNTunnel> openVPNs = new Dictionary<string, AstaroOpenVPNTunnel>();
        /// <summary>
        /// Keyed by the tunnel's inner "name" field rather than its JSON property key, and the
        /// first entry for a name wins.
        /// </summary>
        public Dictionary<string, AstaroOpenVPNTunnel> OpenVPNs
        {
            get { return openVPNs; }
            set { openVPNs = value; }
        }

        //fill attp object with detailed data
        public void fillATPData(string content, DateTime compareDate)
        {
            // Expects an object with a "resultset" array whose rows are positional arrays; a
            // failure anywhere outside the inner date check ends the whole loop, but threats added
            // before it stay in atp.
            try
            {
                JObject ob = JObject.Parse(content);
                JArray results = (JArray)ob["resultset"];
                // Reads each row by index: 1 source IP, 2 destination IP, 3 name, 4 source, 5 date
                // text, 10 detection count. The remaining slots are not read.
                foreach (JArray res in results.Children())
                {
                    AstaroThreat t = new AstaroThreat();
                    t.SrcIP = ((JValue)res[1]).Value.ToString();
                    t.DestIP = ((JValue)res[2]).Value.ToString();
                    t.Name = ((JValue)res[3]).Value.ToString();
                    t.Source = ((JValue)res[4]).Value.ToString();
                    t.Date = ((JValue)res[5]).Value.ToString();
                    // This int.Parse sits outside the inner try, so a non-numeric value at index
                    // 10 aborts the whole resultset, not just this row.
                    t.Detected = int.Parse(((JValue)res[10]).Value.ToString());
                    // Any failure in this block, such as an unparsable date, is swallowed and the
                    // row is kept, because continue is never reached.
                    try
                    {
                        DateTime threatDate = DateTime.Parse(t.Date);
                        // A MinValue compareDate means "no cutoff given"; it is replaced with now
                        // minus one month. The parameter is a local copy, so the replacement
                        // happens on the first row whose date parses and holds for the remaining
                        // rows.
                        if (compareDate == DateTime.MinValue)
                        {
                            compareDate = DateTime.Now.AddMonths(-1);
                        }
                        log4.Debug("Compare Date: " + compareDate.ToString() + ", Threat Date: " + t.Date);
                        // Keeps only threats strictly newer than the cutoff: a threat stamped
                        // exactly at compareDate gives Compare 0 and is skipped, and one a second
                        // later gives 1 and is kept.
                        if (DateTime.Compare(threatDate, compareDate) <= 0)
                        {
                            log4.Debug("Skipped entry for date: " + threatDate.ToString() + " --> " + t.Name);
                            continue;
                        }
                    }
                    catch (Exception)
                    { }
                    // Groups threats by source IP, starting a new list the first time an address
                    // appears.
                    if (atp.ContainsKey(t.SrcIP))
                    {
                        atp[t.SrcIP].Add(t);
                    }
                    else
                    {
                        atp.Add(t.SrcIP, new List<AstaroThreat>() { t });
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, atp parsing failed", ex);
            }
        }

        //fill ipsec object with detailed data
        public void fillIPSecData(string content)
        {
            // Each top-level property is one tunnel: its name is the key and its value is an
            // object with all_established, expected and established counts.
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    string tunnelName = property.Name;
                    JToken obj = property.First;
                    // The inner catch discards only the current tunnel, so one malformed entry
                    // does not stop the rest from loading.
                    try
                    {
                        AstaroIPSecTunnel tunnel = new AstaroIPSecTunnel();
                        tunnel.Name = tunnelName;
                        // Only the exact value 1 marks every connection as up; any other number
                        // leaves AllEstablished at its default.
                        if (int.Parse(((JValue)obj["all_established"]).Value.ToString()) == 1)
                        {
                            tunnel.AllEstablished = true;
                        }
                        tunnel.Expected = int.Parse(((JValue)obj["expected"]).Value.ToString());
                        tunnel.Established = int.Parse(((JValue)obj["established"]).Value.ToString());
                        // Skips a tunnel whose name is already stored, so a later call cannot
                        // overwrite earlier counts.
                        if (!this.IpSecs.ContainsKey(tunnelName))
                        {
                            this.IpSecs.Add(tunnelName, tunnel);
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, ipsec parsing failed", ex);
            }
        }

        //fill openvpn object with data
        public void fillOpenVPNData(string content)
        {
            // Top-level property names are ignored here; each value must be an object with name,
            // status and msg fields.
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {

                    JToken obj = property.First;
                    // A tunnel missing any of the three fields, or with a non-integer status, is
                    // skipped on its own without affecting the others.
                    try
                    {
                        AstaroOpenVPNTunnel tunnel = new AstaroOpenVPNTunnel();
                        tunnel.Name = ((JValue)obj["name"]).Value.ToString();
                        tunnel.Status = int.Parse(((JValue)obj["status"]).Value.ToString());
                        tunnel.StatusMessage = ((JValue)obj["msg"]).Value.ToString();
                        if (!this.OpenVPNs.ContainsKey(tunnel.Name))
                        {
                            this.OpenVPNs.Add(tunnel.Name, tunnel);
                        }
                    }
                    catch (Exception)
                    { }

                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, openvpn parsing failed", ex);
            }
        }

        /// <summary>
        /// Splits access points into connected and disconnected lists, and moves those found in
        /// ignoreAPs into IgnoredAP; lastupdate and status fill the scalar WLAN fields. ignoreAPs
        /// must not be null.
        /// </summary>
        public void fillWlanData(string content, List<string> ignoreAPs)
        {
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    string name = property.Name;
                    string compString = string.Empty;
                    // The connected section is walked two levels down, and each innermost value is
                    // read as an object of access point fields.
                    if (name == "connected")
                    {
                        foreach (JProperty prop in property.Children())
                        {
                            foreach (JProperty prop2 in prop.Children())
                            {
                                JObject obj = (JObject)prop2.Value;
                                AstaroWlanInfo2 info = new AstaroWlanInfo2();
                                foreach (JProperty p in obj.Properties())
                                {
                                    // Connected APs take their MAC from lan_mac and store location
                                    // in Location; the disconnected branch below uses wifi_mac and
                                    // Name instead.
                                    if (p.Name == "lan_mac")
                                    {
                                        info.Mac = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ip")
                                    {
                                        info.Ip = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "location")
                                    {
                                        info.Location = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "id")
                                    {
                                        info.ApID = ((JValue)p.Value).Value.ToString();
                                    }
                                }
                                compString = string.Format("{0}-{1}-", info.Mac, info.Ip);
                                // An ignored AP goes only to IgnoredAP and is never added to
                                // Connected, so consumers see each AP in just one list.
                                if (ignoreAPs.Contains(compString))
                                {
                                    info.IsIgnored = true;
                                    this.WlanStatus.IgnoredAP.Add(info);
                                }
                                else
                                {
                                    log4.Debug("Not ignoring: " + compString);
                                    info.IsIgnored = false;
                                    WlanStatus.Connected.Add(info);
                                }

                            }
                        }
                    }
                    // Mirrors the connected branch but builds AstaroWlanInfo and also reads the
                    // ssid.
                    if (name == "disconnected")
                    {
                        foreach (JProperty prop in property.Children())
                        {
                            foreach (JProperty prop2 in prop.Children())
                            {
                                JObject obj = (JObject)prop2.Value;
                                AstaroWlanInfo info = new AstaroWlanInfo();
                                foreach (JProperty p in obj.Properties())
                                {
                                    if (p.Name == "wifi_mac")
                                    {
                                        info.Mac = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ip")
                                    {
                                        info.Ip = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "location")
                                    {
                                        info.Name = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ssid")
                                    {
                                        info.Ssid = ((JValue)p.Value).Value.ToString();
                                    }
                                }
                                compString = string.Format("{0}-{1}-", info.Mac, info.Ip);
                                // Ignored APs from both sections share the one IgnoredAP list, so
                                // a consumer cannot tell from the list alone which section they
                                // came from.
                                if (ignoreAPs.Contains(compString))
                                {
                                    log4.Debug("Ignoring: " + compString);
                                    info.IsIgnored = true;
                                    this.WlanStatus.IgnoredAP.Add(info);
                                }
                                else
                                {
                                    log4.Debug("Not ignoring: " + compString);
                                    info.IsIgnored = false;
                                    WlanStatus.Disconnected.Add(info);
                                }
                            }
                        }
                    }
                    if (name == "lastupdate")
                    {
                        // The timestamp is parsed as a double and then cast to long, which drops
                        // the fraction: for example 12.7 becomes 12 seconds before conversion.
                        WlanStatus.LastUpdate = DateTools.UnixTimeStampToDateTime((long)double.Parse(((JValue)property.Value).Value.ToString()));
                    }
                    if (name == "status")
                    {
                        WlanStatus.Status = int.Parse(((JValue)property.Value).Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing WLAN info", ex);
            }
        }

        /// <summary>
        /// Each top-level property's value is read as one cluster object; its lastcontact, name,
        /// node_ip and status are kept as strings, and other fields are ignored.
        /// </summary>
        public void fillHAData(string content)
        {
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    foreach (JObject property2 in property.Children())
                    {
                        AstaroHACluster cluster = new AstaroHACluster();
                        // Fields absent from the object stay at the cluster's defaults, and the
                        // cluster is still added.
                        foreach (JProperty property3 in property2.Properties())
                        {
                            switch (property3.Name)
                            {
                                case "lastcontact":
                                    cluster.LastContact = ((JValue)property3.Value).Value.ToString();
                                    break;
                                case "name":
                                    cluster.Name = ((JValue)property3.Value).Value.ToString();
                                    break;
                                case "node_ip":
                                    cluster.NodeIP = ((JValue)property3.Value).Value.ToString();
                                    break;
                                case "status":
                                    cluster.Status = ((JValue)property3.Value).Value.ToString();
                                    break;
                                default:
                                    break;
                            }
                        }
                        Clusters.Add(cluster);
                    }

                }
            }
            catch (Exception ex)
            {
                // A non-object value raises a cast error here; clusters already added stay in the
                // list.
                log4.Error("Astaro/Sophps, parsing HA info", ex);
            }
        }

        /// <summary>
        /// One shared static logger for every instance, named after the AstaroHealthAgent type.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AstaroHealthAgent));
        public void fillLicenseData(string content)
        {

            // Works in two passes: the first reads LicenseOptions.ExpirationDate and the
            // per-module Stop dates, and the second, run only if no expiration was found, falls
            // back to MaintenanceGold.Stop.
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    if (property.Name == "LicenseOptions")
                    {
                        foreach (JProperty prop in ((JObject)property.Value).Children())
                        {
                            if (prop.Name == "ExpirationDate")
                            {
                                log4.Debug("Found Expiration Date: " + ((JValue)prop.Value).Value.ToString());
                                // Any expiration text containing "Never" counts as an endless
                                // license; anything else must match MM/dd/yyyy exactly, or the
                                // exception ends the whole method.
                                if (!((JValue)prop.Value).Value.ToString().Contains("Never"))
                                {
                                    log4.Debug("not never detected");
                                    // AdjustToUniversal makes the parsed date a UTC value; the
                                    // endless branch below uses local DateTime.Now instead.
                                    this.LicenseValid = DateTime.ParseExact(((JValue)prop.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                                    break;
                                }
                                else
                                {
                                    log4.Debug("never detected");
                                    // The endless case stores a date two years from now so that
                                    // code comparing LicenseValid against today sees it as valid,
                                    // and it sets the flag so callers can tell it apart.
                                    this.LicenseValid = DateTime.Now.AddYears(2);
                                    licenseIsEndless = true;
                                    break;
                                }
                            }
                        }

                    }
                    // Runs once for each top-level property, not once per call, so the log shows
                    // the value as it stands after each property.
                    log4.Debug("set license: " + this.LicenseValid);
                    // Only these seven module names produce NewLicenses entries, each holding the
                    // module name and its Stop date; other sections are ignored.
                    if (property.Name == "EndpointAntiVirus" || property.Name == "MailSecurity" || property.Name == "NetworkSecurity"
                        || property.Name == "StandardSupport" || property.Name == "WebApplicationSecurity" || property.Name == "WebSecurity"
                        || property.Name == "WirelessSecurity")
                    {
                        foreach (JProperty prop2 in ((JObject)property.Value).Children())
                        {
                            if (prop2.Name == "Stop")
                            {
                                this.newLicenses.Add(new AstaroNewLicenseObject(property.Name, DateTime.ParseExact(((JValue)prop2.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)));
                                break;
                            }
                        }
                    }
                }


                // MinValue means the first pass found no ExpirationDate in LicenseOptions, and
                // neither branch set LicenseValid.
                if (this.LicenseValid == DateTime.MinValue)
                {
                    foreach (JProperty property in jsonObj.Children())
                    {

                        if (property.Name == "MaintenanceGold")
                        {

                            foreach (JProperty prop in ((JObject)property.Value).Children())
                            {
                                if (prop.Name == "Stop")
                                {
                                    this.LicenseValid = DateTime.ParseExact(((JValue)prop.Value).Value.ToString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure stops both passes, but values already set, including earlier
                // NewLicenses entries, are kept.
                log4.Error("Astaro/Sophps, parsing license info", ex);
            }
            // Sits outside the try, so the final value is logged even when parsing failed.
            log4.Debug("final license valid: " + this.LicenseValid);
        }

        public void fillDashboardData(string content)
        {
            try
            {
                // Dispatches on top-level section names and ignores sections it does not know.
                // Each helper call has its own try, so a failing section leaves its property
                // unchanged while the others still load.
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    string name = property.Name;
                    switch (name)
                    {
                        case "appliance_subtype":
                            this.SubVersion = ((JValue)property.Value).Value.ToString();
                            break;
                        case "threat":
                            try
                            {
                                // The helpers receive the whole JProperty; most read its value
                                // through First, while getAstaroThreads walks its children.
                                this.Threads = getAstaroThreads(property);
                            }
                            catch (Exception)
                            { }
                            break;
                        case "sysres":
                            try
                            {
                                this.SysInfo = getAstaroSysReserves(property);
                            }
                            catch (Exception)
                            { }
                            break;
                        case "sysu2d":
                            try
                            {
                                this.UpdateInfo = getAstaroUpdateState(property);
                            }
                            catch (Exception)
                            { }
                            break;
                        case "sysups":
                            try
                            {
                                // Takes the first status field of the sysups object and stops; a
                                // non-integer status is swallowed and UpsStatus keeps its old
                                // value.
                                foreach (JProperty prop in ((JObject)property.First).Children())
                                {
                                    if (prop.Name == "status")
                                    {
                                        this.UpsStatus = int.Parse(((JValue)prop.Value).Value.ToString());
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                            break;
                        case "ports":
                            try
                            {
                                this.Interfaces = getAstaroInterfaces(property);
                            }
                            catch (Exception)
                            { }
                            break;
                        case "sysstatus":
                            try
                            {
                                this.AppStatus = getAstaroApplications(property);
                            }
                            catch (Exception)
                            { }
                            break;

                        // Unlike the other sections, ports_all has no inner try, so a bad value
                        // here reaches the outer catch and is rethrown.
                        case "ports_all":
                            foreach (JProperty prop in ((JObject)property.First).Properties())
                            {

                                if (prop.Name == "inperc")
                                {
                                    double percIn = DoubleParser.parseDouble(((JValue)prop.Value).Value.ToString());
                                    // Rounds to two decimals, for example 3.14159 becomes 3.14.
                                    this.CompleteInterfaceUsageIN = Math.Round(percIn, 2);
                                }
                                if (prop.Name == "outperc")
                                {
                                    double percOut = DoubleParser.parseDouble(((JValue)prop.Value).Value.ToString());
                                    this.CompleteInterfaceUsageOUT = Math.Round(percOut, 2);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full raw response before rethrowing, so the caller sees the failure and
                // the log shows the input that caused it.
                log4.Debug("Could not handle response: " + content);
                throw ex;


            }
        }

        /// <summary>
        /// Builds a lookup of every access point in a WLAN response, for example to show which
        /// "Mac-Ip-Third" keys exist. Values are readable "location, mac, ip, third" strings, and
        /// the third part is the AP id for connected APs and the SSID for disconnected ones.
        /// </summary>
        public static Dictionary<string, string> getWLANAPs(string content)
        {
            Dictionary<string, string> apsFound = new Dictionary<string, string>();
            try
            {
                JObject jsonObj = JObject.Parse(content);
                foreach (JProperty property in jsonObj.Children())
                {
                    string name = property.Name;
                    if (name == "connected")
                    {
                        foreach (JProperty prop in property.Children())
                        {
                            foreach (JProperty prop2 in prop.Children())
                            {
                                JObject obj = (JObject)prop2.Value;
                                AstaroWlanInfo2 info = new AstaroWlanInfo2();
                                foreach (JProperty p in obj.Properties())
                                {
                                    if (p.Name == "lan_mac")
                                    {
                                        info.Mac = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ip")
                                    {
                                        info.Ip = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "location")
                                    {
                                        info.Location = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "id")
                                    {
                                        info.ApID = ((JValue)p.Value).Value.ToString();
                                    }
                                }
                                // Dictionary.Add throws on a repeated key; the outer catch then
                                // logs the error and the method returns the APs collected up to
                                // that point.
                                apsFound.Add(string.Format("{0}-{1}-{2}", info.Mac, info.Ip, info.ApID), string.Format("{0}, {1}, {2}, {3}", info.Location, info.Mac, info.Ip, info.ApID));
                            }
                        }
                    }
                    if (name == "disconnected")
                    {
                        foreach (JProperty prop in property.Children())
                        {
                            foreach (JProperty prop2 in prop.Children())
                            {
                                JObject obj = (JObject)prop2.Value;
                                AstaroWlanInfo info = new AstaroWlanInfo();
                                foreach (JProperty p in obj.Properties())
                                {
                                    if (p.Name == "wifi_mac")
                                    {
                                        info.Mac = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ip")
                                    {
                                        info.Ip = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "location")
                                    {
                                        info.Name = ((JValue)p.Value).Value.ToString();
                                    }
                                    if (p.Name == "ssid")
                                    {
                                        info.Ssid = ((JValue)p.Value).Value.ToString();
                                    }
                                }
                                apsFound.Add(string.Format("{0}-{1}-{2}", info.Mac, info.Ip, info.Ssid), string.Format("{0}, {1}, {2}, {3}", info.Name, info.Mac, info.Ip, info.Ssid));
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing WLAN info", ex);
            }
            // Writes each AP on its own debug line with four-digit counters, for example "[0003 of
            // 0012]: ...". A logging failure cannot affect the returned map.
            try
            {
                int count = 1;
                foreach (KeyValuePair<string, string> entry in apsFound)
                {
                    log4.Debug("[" + count.ToString("D4") + " of " + apsFound.Count.ToString("D4") + "]: " + entry.Value);
                    count++;
                }
            }
            catch (Exception)
            {
                log4.Debug("Just logging didn t work, everything is ok");
            }
            return apsFound;
        }

        /// <summary>
        /// Reads the sysstatus object. The agent, red_server and red sections get special handling,
        /// and every other section becomes a name to status entry in AvailableApplications. The
        /// info object is returned even after a failure, holding whatever was parsed by then.
        /// </summary>
        private AstaroApplication getAstaroApplications(JToken obj)
        {
            AstaroApplication info = new AstaroApplication();
            try
            {
                // Created before parsing, so AvailableApplications is an empty dictionary rather
                // than null when the object has no plain sections.
                info.AvailableApplications = new Dictionary<string, int>();
                foreach (JProperty property in ((JObject)obj.First).Properties())
                {
                    if (property.Name == "agent")
                    {
                        foreach (JObject agentProps in property.Children())
                        {
                            foreach (JProperty agentProp in agentProps.Properties())
                            {
                                string name = agentProp.Name;
                                // Inside agent, the status field sets AgentState: 0 means false
                                // and any other integer means true. Every other property is read
                                // as a server object.
                                if (name == "status")
                                {
                                    if (int.Parse(((JValue)agentProp.Value).Value.ToString()) == 0)
                                    {
                                        info.AgentState = false;
                                    }
                                    else
                                    {
                                        info.AgentState = true;
                                    }
                                }
                                else
                                {
                                    JObject content = (JObject)agentProp.Value;
                                    int connected;
                                    string hostname;
                                    string message;
                                    int status;
                                    double timestamp;
                                    hostname = message = string.Empty;
                                    status = connected = 0;
                                    // Fields missing from a server object keep these defaults:
                                    // empty strings and zeros.
                                    timestamp = 0;
                                    foreach (JProperty p in content.Properties())
                                    {
                                        if (p.Name == "connected")
                                        {
                                            connected = int.Parse(((JValue)p.Value).Value.ToString());
                                        }
                                        if (p.Name == "hostname")
                                        {
                                            hostname = ((JValue)p.Value).Value.ToString();
                                        }
                                        if (p.Name == "message")
                                        {
                                            message = ((JValue)p.Value).Value.ToString();
                                        }
                                        if (p.Name == "status")
                                        {
                                            status = int.Parse(((JValue)p.Value).Value.ToString());
                                        }
                                        if (p.Name == "timestamp")
                                        {
                                            timestamp = double.Parse(((JValue)p.Value).Value.ToString());
                                        }
                                    }

                                    // Only server1 and server2 are stored; any other server name
                                    // is parsed and then dropped.
                                    if (name == "server1")
                                    {
                                        AstaroAgentApp app = new AstaroAgentApp(hostname, message, connected, status, timestamp);
                                        info.Server1 = app;
                                    }
                                    if (name == "server2")
                                    {
                                        AstaroAgentApp app = new AstaroAgentApp(hostname, message, connected, status, timestamp);
                                        info.Server2 = app;
                                    }
                                }
                            }
                        }
                    }
                    else if (property.Name == "red_server")
                    {
                        JObject content = (JObject)property.Value;
                        info.RedManagement = new AstaroRedServerInfo();
                        // The counters start at -1 so the code can tell whether each field was
                        // present; counts are set only when count2, count3 and count4 all appear.
                        // count2 becomes ExpectedCount and count4 becomes IsCount.
                        int exp = -1;
                        int count3 = -1;
                        int count4 = -1;
                        foreach (JProperty p in content.Properties())
                        {
                            if (p.Name == "status")
                            {
                                string manState = ((JValue)p.Value).Value.ToString();
                                // An empty status is treated as "0", so the management is
                                // inactive; any other text, even a non-numeric one, marks it
                                // active.
                                if (manState == string.Empty)
                                {
                                    manState = "0";
                                }
                                if (manState == "0")
                                {
                                    info.RedManagement.IsActive = false;
                                }
                                else
                                {
                                    info.RedManagement.IsActive = true;
                                }
                            }
                            if (p.Name == "count2")
                            {
                                exp = int.Parse(((JValue)p.Value).Value.ToString());
                            }
                            if (p.Name == "count3")
                            {
                                count3 = int.Parse(((JValue)p.Value).Value.ToString());
                            }
                            if (p.Name == "count4")
                            {
                                count4 = int.Parse(((JValue)p.Value).Value.ToString());
                            }
                        }
                        if (exp != -1 && count3 != -1 && count4 != -1)
                        {
                            info.RedManagement.IsCount = count4;
                            info.RedManagement.ExpectedCount = exp;
                        }
                    }
                    else if (property.Name == "red")
                    {
                        JObject content = (JObject)property.Value;
                        // Both red and red_server replace RedManagement with a new object, so when
                        // both appear, the one that comes later in the JSON wins.
                        info.RedManagement = new AstaroRedServerInfo();
                        int exp = -1;
                        int count1 = -1;
                        foreach (JProperty p in content.Properties())
                        {
                            if (p.Name == "status")
                            {
                                string manState = ((JValue)p.Value).Value.ToString();
                                if (manState == string.Empty)
                                {
                                    manState = "0";
                                }
                                if (manState == "0")
                                {
                                    info.RedManagement.IsActive = false;
                                }
                                else
                                {
                                    info.RedManagement.IsActive = true;
                                }
                            }
                            // In this section count1 is the expected count and count2 is the
                            // current count, unlike red_server.
                            if (p.Name == "count1")
                            {
                                exp = int.Parse(((JValue)p.Value).Value.ToString());
                            }
                            if (p.Name == "count2")
                            {
                                count1 = int.Parse(((JValue)p.Value).Value.ToString());
                            }
                        }
                        if (exp != -1 && count1 != -1)
                        {
                            info.RedManagement.IsCount = count1;
                            info.RedManagement.ExpectedCount = exp;
                        }
                    }
                    else
                    {
                        foreach (JProperty prop in ((JObject)property.Value).Properties())
                        {
                            if (prop.Name == "status")
                            {
                                string state = ((JValue)prop.Value).Value.ToString();
                                // An empty status counts as 0. A non-integer status, or a section
                                // name seen twice, throws, and the catch stops all remaining
                                // parsing.
                                if (state == string.Empty)
                                {
                                    state = "0";
                                }
                                info.AvailableApplications.Add(property.Name, int.Parse(state));
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing application info", ex);
            }
            return info;

        }

        /// <summary>
        /// The ports value is an object mapping each port name to an array of interface objects.
        /// Each interface becomes one entry, and its Port is set to the owning property's name
        /// after its fields are read.
        /// </summary>
        private List<AstaroInterface> getAstaroInterfaces(JToken obj)
        {
            List<AstaroInterface> list = new List<AstaroInterface>();
            try
            {
                foreach (JProperty property in ((JObject)obj.First).Children())
                {
                    JArray virtualArr = (JArray)property.Value;
                    if (virtualArr.Count > 0)
                    {
                        foreach (JObject obj2 in virtualArr.Children())
                        {
                            AstaroInterface ifaceInfo = new AstaroInterface();
                            foreach (JProperty prop in obj2.Properties())
                            {
                                switch (prop.Name)
                                {
                                    case "out":
                                        string outIf = ((JValue)prop.Value).Value.ToString();
                                        // "-" stands for no traffic reading and becomes "0";
                                        // traffic values are kept as strings.
                                        if (outIf == "-")
                                        {
                                            outIf = "0";
                                        }
                                        ifaceInfo.CurrentOut = outIf;
                                        break;
                                    case "name":
                                        ifaceInfo.Name = ((JValue)prop.Value).Value.ToString();
                                        break;
                                    case "inperc":
                                        log4.Debug("INPerc Raw: " + ((JValue)prop.Value).Value.ToString());
                                        double percIn = DoubleParser.parseDouble(((JValue)prop.Value).Value.ToString());
                                        // The raw text is logged before parsing, so the log shows
                                        // the original input when the conversion gives an
                                        // unexpected number.
                                        ifaceInfo.InPec = Math.Round(percIn, 2);
                                        break;
                                    case "outperc":
                                        log4.Debug("OUTPerc Raw: " + ((JValue)prop.Value).Value.ToString());
                                        double percOut = DoubleParser.parseDouble(((JValue)prop.Value).Value.ToString());
                                        ifaceInfo.OutPerc = Math.Round(percOut, 2);
                                        break;
                                    case "op_status":
                                        string opStatusIn = ((JValue)prop.Value).Value.ToString();
                                        // For the three status fields, "-" is mapped to -6, which
                                        // keeps it apart from values that int.Parse can produce
                                        // from the JSON.
                                        if (opStatusIn == "-")
                                        {
                                            ifaceInfo.OpState = -6;
                                            break;
                                        }
                                        ifaceInfo.OpState = int.Parse(opStatusIn);
                                        break;
                                    case "net_status":
                                        string linkOne = ((JValue)prop.Value).Value.ToString();
                                        if (linkOne == "-")
                                        {
                                            ifaceInfo.LinkStatus = -6;
                                            break;
                                        }
                                        ifaceInfo.LinkStatus = int.Parse(linkOne);
                                        break;
                                    case "link_status":
                                        string linkTwo = ((JValue)prop.Value).Value.ToString();
                                        if (linkTwo == "-")
                                        {
                                            ifaceInfo.LinkStatusOther = -6;
                                            break;
                                        }
                                        ifaceInfo.LinkStatusOther = int.Parse(linkTwo);
                                        break;
                                    case "in":
                                        string inStatus = ((JValue)prop.Value).Value.ToString();
                                        if (inStatus == "-")
                                        {
                                            inStatus = "0";
                                        }
                                        ifaceInfo.CurrentIn = inStatus;
                                        break;
                                    case "vlanid":
                                        // A non-integer vlanid throws and ends the parse of every
                                        // remaining port, and the list returns with only the
                                        // interfaces finished before it.
                                        ifaceInfo.VlanID = int.Parse(((JValue)prop.Value).Value.ToString());
                                        break;
                                    default:
                                        break;
                                }

                            }
                            ifaceInfo.Port = property.Name;
                            list.Add(ifaceInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw JSON is logged at Debug so the failing input can be inspected alongside
                // the error.
                log4.Error("Astaro/Sophps, parsing interface info", ex);
                log4.Debug("Raw Interfaces: " + obj.ToString());
            }
            return list;
        }

        private AstaroUpdate getAstaroUpdateState(JToken obj)
        {
            AstaroUpdate info = new AstaroUpdate();
            try
            {
                // Reads fields of the sysu2d object: two package counts and the status as
                // integers, and the installed versions as strings. Other fields are ignored.
                foreach (JProperty property in ((JObject)obj.First).Children())
                {
                    switch (property.Name)
                    {
                        case "downloaded_sys_pkgs_int":
                            info.PackagesWaitingForInstallation = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "remote_sys_pkgs_int":
                            info.PackagesWaitingForDownload = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "status":
                            info.UpdateStatus = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "installed_sys_version":
                            log4.Debug("Installed sys version found: " + ((JValue)property.Value).Value.ToString());
                            info.InstalledSysVersion = ((JValue)property.Value).Value.ToString();
                            break;
                        case "installed_gpv_version":
                            info.InstalledGpvVersion = ((JValue)property.Value).Value.ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fields set before a failing int.Parse stay on the returned object; later ones
                // keep their defaults.
                log4.Error("Astaro/Sophps, parsing update info", ex);
            }
            return info;
        }

        private AstaroThreads getAstaroThreads(JToken obj)
        {
            AstaroThreads info = new AstaroThreads();
            try
            {
                // Walks the property's children, meaning its value, as objects, and reads the
                // per-category counters from each.
                foreach (JToken vo in ((JProperty)obj).Children())
                {
                    foreach (JProperty property in ((JObject)vo).Properties())
                    {
                        switch (property.Name)
                        {
                            case "fw":
                                string fw = ((JValue)property.Value).Value.ToString();
                                // The fw value may carry text after a space; only the part before
                                // the first space is parsed, so "42 blocked" gives 42.
                                info.CurrentFirewall = int.Parse(fw.Split(new string[] { " " }, StringSplitOptions.None)[0]);
                                break;
                            case "av":
                                info.CurrentAV = int.Parse(((JValue)property.Value).Value.ToString());
                                break;
                            case "spam":
                                info.CurrentSpam = int.Parse(((JValue)property.Value).Value.ToString());
                                break;
                            case "ips":
                                info.CurrentIPS = int.Parse(((JValue)property.Value).Value.ToString());
                                break;
                            case "spy":
                                info.CurrentSpyware = int.Parse(((JValue)property.Value).Value.ToString());
                                break;
                            case "url":
                                info.CurrentURL = int.Parse(((JValue)property.Value).Value.ToString());
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing thread info", ex);
            }
            return info;
        }

        private AstaroSystemRessources getAstaroSysReserves(JToken obj)
        {
            AstaroSystemRessources sysInfo = new AstaroSystemRessources();
            try
            {
                // Totals stay as strings and percentages or load values go through int.Parse, so a
                // fractional value like "12.5" throws and the fields after it are left unset.
                foreach (JProperty property in ((JObject)obj.First).Children())
                {
                    switch (property.Name)
                    {
                        case "ram_total":
                            sysInfo.RamTotal = ((JValue)property.Value).Value.ToString();
                            break;
                        case "cpu_per":
                            sysInfo.CpuUsage = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "swap_total":
                            sysInfo.SwapTotal = ((JValue)property.Value).Value.ToString();
                            break;
                        // part1 fills the log disk fields and part2 fills the data disk fields.
                        case "part1_total":
                            sysInfo.LogDiskTotal = ((JValue)property.Value).Value.ToString();
                            break;
                        case "swap_per":
                            sysInfo.SwapUsage = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "ram_per":
                            sysInfo.RamUsage = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "part2_total":
                            sysInfo.DataDiskTotal = ((JValue)property.Value).Value.ToString();
                            break;
                        case "part1_per":
                            sysInfo.LogDiskUsage = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "cpu_load":
                            sysInfo.CpuLoad = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                        case "part2_per":
                            sysInfo.DataDiskUsage = int.Parse(((JValue)property.Value).Value.ToString());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Astaro/Sophps, parsing system info", ex);
            }
            return sysInfo;
        }
    }
}
