/*
 * Turns the text that SSH commands print on a SecurePoint device into typed values: version
 * numbers, uptime, load and memory use, license state, virus pattern dates, backup data, services
 * and firewall rules. Most parsers read the reply line by line with a StringReader, pick lines by
 * substring, split them on "|" (or ";" and "=" for older formats), and take one column. The
 * SecurePointVersion argument picks the format: V11, V11_7 and V12 use pipe tables or JSON,
 * MaintenTankV2 has its own branches, and other codes fall to the ";" or "=" formats. Many parsers
 * catch every exception and return a sentinel such as DateTime.MinValue, -1 or an empty string,
 * while others let parse errors reach the caller.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.SecurePointHealthAgent
{
    /// <summary>
    /// SSH connection info object
    /// </summary>
    public class SshConnectionInfo
    {
        public string Host;
        public string User;
        public string Pass;
        public string IdentityFile;
        public int port;
    }

    /// <summary>
    /// Detailed version number object
    /// </summary>
    public class SecurePointVersionInfo
    {
        /// <summary>
        /// Parses the versionnumber from SP OS 
        /// </summary>
        /// <param name="version">version number, e. g. 8.6.011_Final</param>
        public void parseVersionNumber(string version)
        {
            try
            {
                // Up to two optional "digits." groups followed by a required "digits.digits"; for
                // "8.6.011_Final" the match is "8.6.011", which splits into "8", "6", "011" and
                // gives major 8, minor 6, build 11. A fourth dotted part is matched but ignored.
                Regex myRegex = new Regex(@"(?:(\d+)\.)?(?:(\d+)\.)?(?:(\d+)\.\d+)", RegexOptions.Compiled);
                // With no match the value is an empty string, the split yields one empty element,
                // int.Parse throws and the catch below leaves all three numbers at -1.
                string[] numbers = ((myRegex.Match(version)).Value).Split(new string[] { "." }, StringSplitOptions.None);
                major = int.Parse(numbers[0]);
                if (numbers.Length > 1)
                {
                    minor = int.Parse(numbers[1]);
                }
                if (numbers.Length > 2)
                {
                    build = int.Parse(numbers[2]);
                }

            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// -1 in major, minor and build means that part was not parsed.
        /// </summary>
        private int major = -1;
        public int Major
        {
            get { return major; }
            set { major = value; }
        }

        private int minor = -1;
        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }

        private int build = -1;
        public int Build
        {
            get { return build; }
            set { build = value; }
        }
    }

    public class SecurePointSystemInfo
    {
        /// <summary>
        /// The logger is keyed to SecurePointHealthAgent, so messages from these parsers appear
        /// under that logger's name.
        /// </summary>
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(SecurePointHealthAgent));

        public string Version { get; set; } = string.Empty;
        public string Uptime { get; set; } = string.Empty;
        public double sysAverage { get; set; }
        public double RamUsage { get; set; }
        public string LicenseStatus { get; set; } = string.Empty;
        public DateTime LicenseExpiration { get; set; } = DateTime.MinValue;
        public string ClamavState { get; set; } = string.Empty;
        public DateTime PatternDate1 { get; set; } = DateTime.MinValue;
        public DateTime PatternDate2 { get; set; } = DateTime.MinValue;
        public string BackupServer { get; set; } = string.Empty;
        public DateTime LastBackup { get; set; } = DateTime.MinValue;
        public SecurePointVersionInfo VersionDetailed { get; set; } = new SecurePointVersionInfo();
        public Version[] UpdateVersions { get; set; }
        public string UpdateFlags { get; set; } = string.Empty;
        public bool PasswordChanged { get; set; } = true;

        /// <summary>
        /// determines if a Rule for SNMP over SecurePoint internal Interface for reading the Status is defined
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="versionCode"></param>
        /// <returns></returns>
        public static Boolean isSNMPRuleDefined(string rsp, SecurePointVersion versionCode)
        {
            // Only MaintenTankV2 replies are searched; every other version code yields false
            // without reading rsp.
            if (versionCode == SecurePointVersion.MaintenTankV2)
            {
                try
                {
                    // Both spellings of the rule line, with and without spaces, are accepted. A
                    // null rsp makes Contains throw, which the catch turns into false.
                    return rsp.Contains("InternalNetwork;InternalInterface;snmp;1;") || rsp.Contains("Internal Network;Internal Interface;snmp;1;");
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Parses update status from ssh result
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="versionCode"></param>
        /// <returns></returns>
        public static Version[] getUpdateInfo(string rsp, SecurePointVersion versionCode)
        {
            // Slot 0 holds the current version and slot 1 the new version; a slot stays null when
            // its line is missing.
            Version[] ret = new Version[2];
            if (versionCode == SecurePointVersion.MaintenTankV2)
            {
                // MaintenTankV2 yields null rather than an array, so callers must check for null
                // before indexing.
                return null;
            }
            try
            {
                Version currentVersion = null;
                Version newVersion = null;
                using (StringReader reader = new StringReader(rsp))
                {

                    string line = string.Empty;
                    // Column offset from the end of a row: 1 picks the last column, 2 the one
                    // before it. A header line whose last column mentions "variant" moves the
                    // version one column left, and it only affects rows read after that header.
                    int index = 1;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("name|"))
                        {
                            string[] tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            if (tmp[tmp.Length - 1].Trim().Contains("variant"))
                            {
                                index = 2;
                            }
                        }
                        if (line.Contains("new |"))
                        {
                            string[] tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            // Indexing from the end keeps this working whatever number of leading
                            // columns the row has.
                            string version = tmp[tmp.Length - index].Trim();
                            try
                            {
                                if (version.Contains("_Final"))
                                {

                                    // The "_Final" suffix is dropped because System.Version only
                                    // accepts dotted numbers; "11.8.5_Final" becomes "11.8.5",
                                    // i.e. major 11, minor 8, build 5.
                                    version = version.Remove(version.IndexOf("_Final"));
                                }
                            }
                            catch
                            { }
                            // A malformed version string throws here; the outer catch then skips
                            // the assignments below, so both slots of the result stay null.
                            newVersion = new Version(version);
                        }
                        if (line.Contains("cur |"))
                        {
                            string[] tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            string version = tmp[tmp.Length - index].Trim();

                            try
                            {
                                if (version.Contains("_Final"))
                                {

                                    version = version.Remove(version.IndexOf("_Final"));
                                }
                            }
                            catch
                            { }
                            currentVersion = new Version(version);
                        }
                    }
                }
                // Results are written only after the whole reply is read, so the last "cur |" and
                // "new |" rows win.
                ret[0] = currentVersion;
                ret[1] = newVersion;
            }
            catch (Exception)
            { }
            return ret;
        }

        /// <summary>
        /// Extracts first non update information from update response
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public static string getUpdateHint(string rsp)
        {
            // Returns the first line that contains neither "message" nor "---"; a blank line
            // qualifies, so a reply that starts with an empty line yields an empty string. No such
            // line, or a null rsp, also yields an empty string.
            string ret = string.Empty;
            try
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!line.Contains("message") && !line.Contains("---"))
                        {
                            ret = line;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            { }

            return ret;
        }

        /// <summary>
        /// creates a list of unsupported attempted features
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static List<string> getUnsupportedFeaturesFromSSHResponse(string rsp, SecurePointVersion version)
        {
            List<string> ret = new List<string>();
            // Other version codes return an empty list without looking at rsp.
            if (version == SecurePointVersion.V11 || version == SecurePointVersion.V11_7 || version == SecurePointVersion.V12)
            {
                // Text before the first "{" and after the last "}" is cut away so only the JSON
                // object is parsed. With no "{" the index is -1 and Remove throws; there is no
                // catch here, so that and any JSON error reach the caller.
                int jsonIndex = rsp.IndexOf("{");
                rsp = rsp.Remove(0, jsonIndex);
                rsp = rsp.Trim();
                rsp = rsp.Remove(rsp.LastIndexOf("}") + 1);

                JObject j = JObject.Parse(rsp);
                // Each element of "commands" is expected to be an object with a "method" string
                // and, for disable_application, an "arguments" array of plain values.
                foreach (var item in j["commands"])
                {
                    JObject x = (JObject)item;
                    if ((((JValue)x["method"]).Value).ToString() == "disable_application")
                    {

                        foreach (JToken app in (JArray)x["arguments"])
                        {
                            string st = (((JValue)app).Value).ToString();
                            // Duplicates are dropped and first-seen order is kept: arguments
                            // ["a","b"] then ["b","c"] give [a, b, c].
                            if (!ret.Contains(st))
                                ret.Add(st);

                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets the uptime of the device
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public static TimeSpan getUptimeFromSSHResponse(string rsp)
        {
            // TimeSpan.MinValue is returned when no Uptime line is found or parsing fails.
            TimeSpan ret = TimeSpan.MinValue;
            try
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("Uptime"))
                        {
                            // The second pipe column gets ":00" appended as a last time field
                            // before parsing; "3.04:12" becomes "3.04:12:00", i.e. 3 days, 4 hours
                            // and 12 minutes. The loop does not stop, so the last Uptime line
                            // wins.
                            string fixedDate = line.Split(new string[] { "|" }, StringSplitOptions.None)[1].Trim() + ":00";
                            log4.Debug("Found Uptime: " + line);
                            ret = TimeSpan.Parse(fixedDate);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Uptime parsing failed", e);
                ret = TimeSpan.MinValue;
            }
            return ret;
        }

        /// <summary>
        /// Gets performanceinfos from the device
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public static double[] getPerformanceInfosFromSSHResponse(string rsp)
        {
            // Slot 0 is the load average times 100, slot 1 the memory use in percent. A slot stays
            // 0 when its lines are missing, and both become -1 if any parse throws.
            double[] ret = new double[2];
            try
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;
                    double memTotal = -1;
                    double memAvail = -1;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("loadavg"))
                        {
                            string load = line.Split(new string[] { "|" }, StringSplitOptions.None)[1].Trim();
                            try
                            {
                                // Takes the third comma-separated load value: "0.10, 0.25, 0.40"
                                // gives " 0.40", which NumberStyles.Float accepts with its leading
                                // space, and 0.40 * 100 = 40.
                                ret[0] = (double.Parse(load.Split(new string[] { "," }, StringSplitOptions.None)[2], NumberStyles.Float, CultureInfo.InvariantCulture)) * 100;
                            }
                            catch (Exception)
                            {
                                ret[0] = (double.Parse(load.Split(new string[] { "," }, StringSplitOptions.None)[2].Replace(".", ","), CultureInfo.InvariantCulture)) * 100;
                            }
                        }
                        if (line.Contains("Mem Total"))
                        {
                            memTotal = double.Parse(line.Split(new string[] { "|" }, StringSplitOptions.None)[1].Trim());
                        }
                        if (line.Contains("Mem Avail"))
                        {
                            memAvail = double.Parse(line.Split(new string[] { "|" }, StringSplitOptions.None)[1].Trim());
                        }
                    }

                    // -1 marks a value not seen, so memory use is computed only when both the
                    // total and the available lines were found.
                    if (memTotal != -1 && memAvail != -1)
                    {
                        // Used share is 100 minus the free share: total 8000 and available 2000
                        // give 100 - 25 = 75.0. A total of 0 makes the double division infinite or
                        // NaN rather than throwing.
                        double memoryUsage = 100 - (memAvail / memTotal) * 100;
                        memoryUsage = Math.Round(memoryUsage, 1);
                        ret[1] = memoryUsage;
                    }
                }
            }
            catch (Exception)
            {
                ret[0] = -1;
                ret[1] = -1;
            }

            return ret;
        }


        /// <summary>
        /// Parses the last backup date from device.
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public static DateTime getLastBackupDateFromSSHResponse(string rsp)
        {
            // DateTime.MinValue stays as the result when no data row is found or the timestamp
            // fails to parse.
            DateTime lastBackup = DateTime.MinValue;
            try
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // The first pipe row that is not the "ctime" header is taken; its last
                        // column is read as a Unix timestamp and the loop stops, so later rows are
                        // ignored.
                        if (line.Contains("|") && !line.Contains("ctime"))
                        {
                            string[] tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            lastBackup = DateTools.UnixTimeStampToDateTime(long.Parse(tmp[tmp.Length - 1].Trim()));
                            break;
                        }

                    }
                }
            }
            catch (Exception)
            { }
            return lastBackup;
        }


        /// <summary>
        /// Returns the last pipe column of the first line containing "backupserver", trimmed; an
        /// empty string when there is no such line or rsp is null.
        /// </summary>
        public static string getBackupServerFromSSHResponse(string rsp)
        {
            string backupServer = string.Empty;
            try
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("backupserver"))
                        {
                            string[] tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            backupServer = tmp[tmp.Length - 1].Trim();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            { }
            return backupServer;
        }



        /// <summary>
        /// Gets the SP version from status responses
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string getVersionFromStatusFromSSHResponse(string rsp, SecurePointVersion version)
        {
            // No catch: a null rsp makes the StringReader constructor throw to the caller.
            string ret = string.Empty;
            using (StringReader reader = new StringReader(rsp))
            {

                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    if (version == SecurePointVersion.V11 || version == SecurePointVersion.V11_7 || version == SecurePointVersion.V12)
                    {
                        // Lines mentioning "license" or "cluster" are skipped so that their
                        // version fields are not taken; the loop keeps going, so the last matching
                        // line's final column wins.
                        if (line.Contains("version") && line.Contains("|") && !line.Contains("license") && !line.Contains("cluster"))
                        {
                            string[] version_tmp = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            ret = version_tmp[version_tmp.Length - 1].Trim();
                        }
                    }
                    else
                    {
                        // For the other formats the last ";"-separated field of the last line that
                        // contains ";" is returned, untrimmed.
                        if (line.Contains(";"))
                        {
                            string[] tmpStatusSplit = line.Split(new string[] { ";" }, StringSplitOptions.None);
                            ret = tmpStatusSplit[tmpStatusSplit.Length - 1];
                        }
                    }



                }
            }
            return ret;
        }

        /// <summary>
        /// parses the license status from status responses
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string[] getLicenseStatusFromSSHResponse(string rsp, SecurePointVersion version)
        {

            // Slot 0 is the license status and slot 1 the expiry as a string made by
            // DateTime.ToString in the current culture; a slot stays null when its line is
            // missing. There is no catch, so a parse failure reaches the caller.
            string[] ret = new string[2];
            using (StringReader reader = new StringReader(rsp))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    if (version == SecurePointVersion.V11 || version == SecurePointVersion.V11_7 || version == SecurePointVersion.V12)
                    {
                        // "failed to load license" sets both slots; a value containing "yes" sets
                        // only the status; any other value leaves slot 0 as it was.
                        if (line.Contains("licensed"))
                        {
                            string[] licenseItems = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            if (licenseItems[1].Trim().Contains("failed to load license"))
                            {
                                ret[0] = "Unlicensed";
                                ret[1] = "NoInformation";
                            }
                            else if (licenseItems[1].Trim().Contains("yes"))
                            {

                                ret[0] = "OK";
                            }
                        }
                        // Unlike the other tests this one lowercases the line, so "daysLeft" and
                        // "DaysLeft" both match.
                        if (line.ToLower().Contains("daysleft"))
                        {
                            string[] licenseItems = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            // An empty column is treated as 730 days; the expiry is then now plus
                            // that count, e.g. "daysleft|30" gives the current time plus 30 days.
                            if (licenseItems[1] == string.Empty)
                            {
                                licenseItems[1] = "730";
                            }
                            ret[1] = DateTime.Now.AddDays(double.Parse(licenseItems[1].Trim())).ToString();
                        }
                    }
                    else
                    {
                        if (line.Contains("STATUS"))
                        {
                            string[] tmpLicenseSplit = line.Split(new string[] { "=" }, StringSplitOptions.None);

                            // EVALUATION maps to "Unlicensed", OK to "OK", and any other STATUS
                            // value is copied as it stands.
                            if (tmpLicenseSplit[1].Trim() != "EVALUATION" && tmpLicenseSplit[1].Trim() != "OK")
                            {
                                ret[0] = tmpLicenseSplit[1].Trim();
                            }
                            else
                            {
                                if (tmpLicenseSplit[1].Trim() == "EVALUATION")
                                {
                                    ret[0] = "Unlicensed";
                                }
                                else
                                {
                                    ret[0] = "OK";
                                }
                            }

                        }
                        if (line.Contains("EXPIREDATE"))
                        {
                            string[] tmpLicenseSplit = line.Split(new string[] { "=" }, StringSplitOptions.None);
                            // The "d" pattern of the invariant culture is its short date,
                            // MM/dd/yyyy; any other layout makes ParseExact throw. The date is
                            // then re-rendered in the current culture's format.
                            DateTime lic = DateTime.ParseExact(tmpLicenseSplit[1].Trim(), "d", CultureInfo.InvariantCulture);
                            ret[1] = lic.ToString();

                        }
                    }
                }
            }
            return ret;

        }

        /// <summary>
        /// Unlike the other parsers this is an instance method, though it reads no instance state.
        /// </summary>
        public string getClamAVStateFromSSHResponse(string rsp)
        {
            string ret = string.Empty;
            using (StringReader reader = new StringReader(rsp))
            {
                string line = string.Empty;
                // The loop stops as soon as a value has been found, so the first clamav_state line
                // whose second column is non-empty wins; an empty column lets the search go on.
                while (((line = reader.ReadLine()) != null) && ret == string.Empty)
                {
                    if (line != string.Empty)
                    {
                        if (line.Contains("clamav_state"))
                        {
                            string[] tmpClamav = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            ret = tmpClamav[1].Trim();

                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// parses the pattern update dates of the virus scanners
        /// </summary>
        /// <param name="rsp"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static DateTime[] getVirusStateFromSSHResponse(string rsp, SecurePointVersion version)
        {
            // Both slots default to DateTime.MinValue and keep it when no date is found.
            DateTime[] versionStatus = new DateTime[2];
            // MaintenTankV2 replies are bare date lines with no labels, parsed as "dd MMM yyyy
            // HH:mm zzz"; there is no catch, so a line in another layout throws.
            if (version == SecurePointVersion.MaintenTankV2)
            {

                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;
                    DateTime app1 = DateTime.MinValue;
                    DateTime app2 = DateTime.MinValue;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line != string.Empty)
                        {
                            // The first non-empty line fills app1 and every later one overwrites
                            // app2.
                            if (app1 == DateTime.MinValue)
                            {
                                app1 = DateTime.ParseExact(line.Trim(), "dd MMM yyyy HH:mm zzz", CultureInfo.InvariantCulture, DateTimeStyles.None);

                            }
                            else
                            {
                                app2 = DateTime.ParseExact(line.Trim(), "dd MMM yyyy HH:mm zzz", CultureInfo.InvariantCulture, DateTimeStyles.None);
                            }
                        }
                    }
                    // The slots are stored reversed: lines A then B give [B, A], and a single line
                    // A gives [MinValue, A].
                    versionStatus[0] = app2;
                    versionStatus[1] = app1;
                }
            }
            else
            {
                using (StringReader reader = new StringReader(rsp))
                {
                    string line = string.Empty;

                    DateTime app1 = DateTime.MinValue;
                    DateTime app2 = DateTime.MinValue;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line != string.Empty)
                        {
                            if (line.Contains("clamav_lastupdate"))
                            {
                                string[] tmpVersion = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                // "not yet" means no update has happened, so the slot stays at
                                // MinValue instead of being parsed.
                                if (tmpVersion[1].Trim() != "not yet")
                                {
                                    app1 = DateTime.Parse(tmpVersion[1].Trim());
                                }
                            }
                            // ctav and ikarus dates share slot 1; when both appear, the line read
                            // later wins.
                            if (line.Contains("ctav_lastupdate"))
                            {
                                string[] tmpVersion = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                if (tmpVersion[1].Trim() != "not yet")
                                {
                                    app2 = DateTime.Parse(tmpVersion[1].Trim());
                                }
                            }
                            if (line.Contains("ikarus_lastupdate"))
                            {
                                string[] tmpVersion = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                if (tmpVersion[1].Trim() != "not yet")
                                {
                                    app2 = DateTime.Parse(tmpVersion[1].Trim());
                                }
                            }
                        }
                    }

                    versionStatus[0] = app1;
                    versionStatus[1] = app2;
                }

            }

            return versionStatus;
        }

        /// <summary>
        /// Removes a subnet size after "-" in the last "_" part of a name, keeping the earlier
        /// parts as they are.
        /// </summary>
        public static string filterNameWithSubnet(string ipsecName)
        {
            // here is the magic to filter out svpn_users on sub nets
            // ex: svpn_users_172.16.128.0-19:
            string[] appArrayStatusName = ipsecName.Split(new char[] { '_' });
            String appString = string.Empty;
            // Re-joins every part but the last, each followed by "_"; a name without "_" adds
            // nothing here.
            for (int click = 0; click < appArrayStatusName.Length - 1; click++)
            {
                appString += appArrayStatusName[click] + "_";
            }

            if (appArrayStatusName.Length > 0)
            {
                string lastPart = appArrayStatusName[appArrayStatusName.Length - 1];
                if (lastPart.Contains("-"))
                {
                    // Everything from the first "-" is cut: "site-a" becomes "site".
                    lastPart = lastPart.Substring(0, lastPart.IndexOf("-"));
                }
                appString += lastPart;

            }
            // The result is empty only when the input is empty or starts with "-" in its last
            // part, e.g. "-x"; then the input is returned as given.
            if (appString == string.Empty)
            {
                appString = ipsecName;
            }

            return appString;
        }

        /// <summary>
        /// Drops a trailing numeric suffix: "tunnel_1-2" becomes "tunnel" and "a_b_3" becomes
        /// "a_b", while "tunnel_a" is returned as it is.
        /// </summary>
        public static string filterConnectionName(string ipsecName)
        {
            //Match a trailing numeric suffix like _1 or _1-2
            Regex ipNameFilterRegex = new Regex(@"_\d+(-\d+)*$");

            //Filter the connection name if it contains undscore and matches the pattern mentioned previously
            if (ipsecName.Contains("_"))
            {
                if (ipNameFilterRegex.IsMatch(ipsecName))
                {
                    // The regex suffix holds no "_", so the last "_" in the name is the one the
                    // regex matched.
                    return ipsecName.Substring(0, ipsecName.LastIndexOf("_"));
                }
                else
                {
                    return ipsecName;
                }

            }

            return ipsecName;
        }
    }

    public class SecurePointService
    {
        public string Name { get; set; }
        public Boolean Running { get; set; }
        public int Other { get; set; }

        public SecurePointService(string name, string status, string other)
        {
            Name = name;
            // Only "1" and "UP" count as running; any other status, including lowercase "up", is
            // not running.
            if (status == "1" || status == "UP")
            {
                Running = true;
            }
            else
            {
                Running = false;
            }
            // int.Parse throws on a non-numeric value; the V11 parser passes "-1" because its rows
            // have no third column.
            Other = int.Parse(other);
        }

        public static List<SecurePointService> getServicesFromSSHResponse(string rsp, SecurePointVersion version)
        {
            List<SecurePointService> ret = new List<SecurePointService>();
            using (StringReader reader = new StringReader(rsp))
            {

                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    // Only V11 uses the pipe table; V11_7, V12 and all other codes take the ";"
                    // branch.
                    if (version == SecurePointVersion.V11)
                    {
                        // Only the header line, which contains both "application" and "state", is
                        // skipped; every other line with a "|" becomes a service built from its
                        // first two columns.
                        if (!line.Contains("application") || !line.Contains("state"))
                        {
                            if (line.Contains("|"))
                            {
                                string[] tmpStatusSplit = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                SecurePointService app = new SecurePointService(tmpStatusSplit[0].Trim(), tmpStatusSplit[1].Trim(), "-1");
                                ret.Add(app);
                            }
                        }
                    }
                    else
                    {
                        if (line.Contains(";"))
                        {
                            string[] tmpStatusSplit = line.Split(new string[] { ";" }, StringSplitOptions.None);
                            // A ";" line needs at least three fields and a numeric third one,
                            // otherwise indexing or int.Parse throws to the caller, as there is no
                            // catch.
                            SecurePointService app = new SecurePointService(tmpStatusSplit[0], tmpStatusSplit[1], tmpStatusSplit[2]);
                            ret.Add(app);
                        }
                    }
                }
            }
            return ret;
        }

    }

    public class QueueItem
    {
        public string Id { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public DateTime Date { get; set; } = DateTime.MinValue;
        public long Size { get; set; }
        public string Rcpts { get; set; } = string.Empty;
    }

    public class RuleItem
    {
        public string Id { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Destination { get; set; } = string.Empty;
        public string Service { get; set; } = string.Empty;
        public string flags { get; set; } = string.Empty;

        /// <summary>
        /// Returns only rules whose service is "any" and whose flags contain "ACCEPT". Group is
        /// never set here and stays empty.
        /// </summary>
        public static List<RuleItem> getRulesFromSSHResponse(string rsp)
        {
            List<RuleItem> ret = new List<RuleItem>();


            using (StringReader reader = new StringReader(rsp))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    // The header is recognised only when it contains all three of "pos",
                    // "nat_node" and "flags"; "-----" separator rows are skipped next.
                    if (!(line.Contains("pos") && line.Contains("nat_node") && line.Contains("flags")))
                    {
                        if (!line.Contains("-----"))
                        {
                            if (line.Contains("|"))
                            {
                                RuleItem app = new RuleItem();
                                // Fixed column positions: 2 is the id, 3 the source, 4 the
                                // destination, 5 the service and 8 the flags. A row with fewer
                                // than nine columns throws and, with no catch, reaches the caller.
                                string[] tmpLineSplit = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                app.Id = tmpLineSplit[2].Trim();
                                app.Source = tmpLineSplit[3].Trim();
                                app.Destination = tmpLineSplit[4].Trim();
                                app.Service = tmpLineSplit[5].Trim();
                                app.flags = tmpLineSplit[8].Trim();
                                if (app.Service == "any" && app.flags.Contains("ACCEPT"))
                                {
                                    ret.Add(app);
                                }

                            }
                        }
                    }
                }
            }
            return ret;
        }

    }
}
