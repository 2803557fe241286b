/*
 * Runs a health check of a firewall appliance over SSH and turns its status dumps into a Result
 * with per-area values and a plain-text report. getAstaroHealthInformation pings the device and
 * has initSSH open an elevated shell. It then calls the get…DataPrepared methods, which send a
 * command, cut out the braced payload and rewrite it into JSON text for AstaroHealthObject to
 * fill. Each check compares the filled object with the caller's selections and can only move the
 * result state to ERROR. getRemoteDataFromAstaro opens its own short-lived shell and returns
 * name/state pairs for one chosen area, while the static refIDToName map links IPsec reference IDs
 * to display names.
 */
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.SSHWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.AstaroHealthAgent
{
    /// <summary>
    /// Holds per-run state for one check: the shared shell in ssh, the report builder oldMessage
    /// and the last good prepared text for each data area. The buffered texts survive between calls
    /// when the same instance is reused.
    /// </summary>
    class AstaroHealthFuncsV2
    {
        /// <summary>
        /// Logs under the logger of the AstaroHealthAgent type rather than this class, so every
        /// entry written from here appears under that agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AstaroHealthAgent));

        /// <summary>
        /// Plain-text report for the current run. getAstaroHealthInformation replaces it at the
        /// start of each call and copies it into result.Message at the end, and initSSH appends its
        /// connection error text to it.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Shell opened by initSSH and read by every get…DataPrepared method, and by
        /// getOpenVPNSide2SidePrepared when it gets no local shell. It is null until initSSH runs,
        /// so those methods can only work after a successful init. It is disposed and reset to null
        /// at the end of each check.
        /// </summary>
        private Helpers.SSHWrapper.SSH ssh;
        /// <summary>
        /// Connection settings copied in by getAstaroHealthInformation before initSSH is called.
        /// initSSH builds its shell from these fields, so the assignments must come first.
        /// </summary>
        private string ip = string.Empty;
        private string username = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// Last successfully prepared text for each area (IPsec, ATP, WLAN, HA, license,
        /// dashboard). When a fetch and its retry both fail, the check uses the stored text and
        /// then empties the buffer, so stale text is reused for at most one failed run in a row.
        /// Example: run 1 stores X; run 2 fails twice and reports from X; run 3 fails twice and
        /// reports from an empty string.
        /// </summary>
        private string ipSecBuff = string.Empty;
        private string atpBuff = string.Empty;
        private string wlanBuff = string.Empty;
        private string haBuf = string.Empty;
        private string licenseBuff = string.Empty;
        private string dashboardBuff = string.Empty;
        
        /// <summary>
        /// Command names sent to the device shell after initSSH has switched it to RAW mode. Each
        /// answer is parsed by the matching get…DataPrepared method or, for get_objects, by
        /// parseWebAdminObjects.
        /// </summary>
        private const string ASTARO_DASHBOARD_DATA = "get_dashboard_data";
        private const string ASTARO_LICENSE_DATA = "get_license_info";
        private const string ASTARO_HA_DATA = "get_ha_status";
        private const string ASTARO_WLAN_DATA = "get_wireless_status";
        private const string ASTARO_ATP_DATA = "get_atpreport_recent_infections";
        private const string ASTARO_IPSEC_DATA = "get_ipsec_status";
        private const string ASTARO_WEBADMIN_REF_IDS = "get_objects";
        private const string ASTARO_OPENVPN_DATA = "get_openvpn_s2s_status";
        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// Pause in milliseconds (5 s) between a failed step and its single retry. It is also
        /// handed to Network.pingDevice.
        /// </summary>
        private const int RETRYSLEEP = 5000;
        
        /// <summary>
        /// Maps IPsec reference IDs to their web admin names. It is static, so all instances and
        /// all calls share one map. Both entry points clear it before parseWebAdminObjects fills
        /// it, and getWebAdminNameFromREFID reads it. For any reference ID, the first name stored
        /// is kept.
        /// </summary>
        private static Dictionary<string, string> refIDToName = new Dictionary<string, string>();

        /// <summary>
        /// Convenience overload with no ignored WLAN access points and no sensor database. It
        /// forwards an empty string for the ignore list and null for db, so no ATP compare date is
        /// loaded and resetTime stays DateTime.MinValue.
        /// </summary>
        public DataTypes.Agents.Result getAstaroHealthInformation(string ip, string username, string password,
            string suPW, string keyfile, string usedServicesRAW, string usedInterfacesRAW, string offlineInterfacesRAW,
            int minLicenceDays, string selectedLicensesRaw, string selectedIPSecsRAW, string selectedOpenVPNsRAW,
            string optionalTestsRAW, int port, DataTypes.Agents.Result result)
        {

            // Positional order matters here: the empty string fills ignoredWLANAPsRAW just before
            // port, and null fills db.
            return getAstaroHealthInformation(ip, username, password, suPW, keyfile, usedServicesRAW, usedInterfacesRAW,
                offlineInterfacesRAW, minLicenceDays, selectedLicensesRaw, selectedIPSecsRAW, selectedOpenVPNsRAW,
                optionalTestsRAW, string.Empty, port, null, result);

        }



        /// <summary>
        /// Get information from Astaro/Sophos Firewall
        /// </summary>
        /// <param name="ip">UTM IP</param>
        /// <param name="username">UTM Username</param>
        /// <param name="password">UTM Password</param>
        /// <param name="port">UTM Port (can be set optionally)</param>
        /// <param name="suPW">Root password</param>
        /// <param name="usedServicesRAW">Services which will be checked</param>
        /// <param name="usedInterfacesRAW">Interfaces which will be checked</param>
        /// <returns>Result for Quanevex Platform</returns>
        public DataTypes.Agents.Result getAstaroHealthInformation(string ip, string username, string password,
            string suPW, string keyfile, string usedServicesRAW, string usedInterfacesRAW, string offlineInterfacesRAW,
            int minLicenceDays, string selectedLicensesRaw, string selectedIPSecsRAW, string selectedOpenVPNsRAW,
            string optionalTestsRAW, string ignoredWLANAPsRAW, int port, SensorDB db, DataTypes.Agents.Result result)
        {

            // Work runs in two phases: setup (parse selections, ping, open the shell), then the
            // diagnostic phase, which runs only if result.State is still OK after setup. No step
            // in this method sets the state back to OK, so an ERROR from any section stays in the
            // returned result. The shell is disposed after both phases.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Astaro/Sophos UTM Overview");
            oldMessage.AppendLine("-------------------------------------------------");

            // Each list decides whether an area is checked. An empty list of interfaces, offline
            // interfaces, services, licenses, IPsec or OpenVPN tunnels skips that area.
            List<string> usedInterfaces = new List<string>();
            List<string> offlineInterfaces = new List<string>();
            List<string> usedServices = new List<string>();
            // Optional test names are matched with List.Contains, which compares whole strings
            // case-sensitively, so they must match getAllOptionalTests exactly. This list is read
            // in both the fetch part and the evaluation part, so WLAN and ATP are fetched and
            // checked together.
            List<string> usedOptionalTests = new List<string>();
            List<string> usedLicenses = new List<string>();
            List<string> usedIPSecs = new List<string>();
            List<string> usedOpenVPNs = new List<string>();
            List<string> ignoredAPs = new List<string>();

            try
            {
                // Clears the shared reference ID map so that names from an earlier run, or from
                // another device, are not used to label this run's tunnels.
                refIDToName.Clear();

                this.ip = ip;
                this.username = username;
                this.password = password;

                // OCCRemoteListParser turns each raw selection string into a list of names.
                // Interfaces are later matched against both the interface name and its port.
                usedInterfaces = OCCRemoteListParser.parseRemoteList(usedInterfacesRAW);
                offlineInterfaces = OCCRemoteListParser.parseRemoteList(offlineInterfacesRAW);
                usedServices = OCCRemoteListParser.parseRemoteList(usedServicesRAW);
                usedOptionalTests = OCCRemoteListParser.parseRemoteList(optionalTestsRAW);
                usedLicenses = OCCRemoteListParser.parseRemoteList(selectedLicensesRaw);
                usedIPSecs = OCCRemoteListParser.parseRemoteList(selectedIPSecsRAW);
                usedOpenVPNs = OCCRemoteListParser.parseRemoteList(selectedOpenVPNsRAW);
                ignoredAPs = OCCRemoteListParser.parseRemoteList(ignoredWLANAPsRAW);

                // Interface usage and total bandwidth are later written into MeasurementValues, so
                // a percent-based set is created here when the caller passed none. An existing set
                // is kept unchanged.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues =
                        new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.PERCENT);
                }

                //Check if UTM ist offline
                if (!Network.pingDevice(ip, 3, RETRYSLEEP))
                {
                    // The ping failed: the run is marked ERROR with a pingFail value whose times
                    // entry repeats the attempt count 3 passed to pingDevice. No SSH session is
                    // opened for this run, and the diagnostic phase is skipped.
                    oldMessage.AppendLine("Device seems to be offline ( ping failed " + 3 + " times )");
                    result.State = DataTypes.Agents.ResultState.ERROR;
                    // The ping failure value is its own ResultValue, so the attempt count travels
                    // next to the ERROR state.
                    DataTypes.Agents.ResultValue rv = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                    rv.addValue("times", 3);
                    result.addValue("pingFail", rv);
                }
                else
                {
                    // initSSH returns the same result object, possibly marked ERROR. The
                    // diagnostic phase runs only if the result is still OK afterwards.
                    result = initSSH(ip, username, password, suPW, keyfile, port, result);
                }
            }
            //except error (be aware that error dont throw)
            catch (Exception ex)
            {
                // Any exception during setup, for example from list parsing or the ping helper,
                // lands here. It records unknownInitErr and sets ERROR, which skips all checks. A
                // shell that was already created is still disposed further down.
                log4.Error("Astaro funcs, initialisation process", ex);
                result.State = DataTypes.Agents.ResultState.ERROR;
                result.addValue("unknownInitErr",
                    new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                oldMessage.AppendLine("Initialisation of our Astaro/Sophos UTM check has failed");
            }

            //Init has been successful! Start diagnose now:
            if (result.State == DataTypes.Agents.ResultState.OK)
            {
                // Each area is fetched first (dashboard, license, HA, then WLAN, ATP, IPsec and
                // OpenVPN when selected) and evaluated afterwards. The evaluation sections read
                // the AstaroHealthObject filled here, so every fill must come before the section
                // that reads it.
                try
                {
                    #region DASHBOARD
                    // Get dashboard and license information
                    string dashboardInfoPrepared = string.Empty;

                    try
                    {
                        // First attempt. On success the prepared text is also kept in
                        // dashboardBuff for a later run's fallback.
                        dashboardInfoPrepared = getDashboardDataPrepared();
                        dashboardBuff = dashboardInfoPrepared;
                    }
                    catch (Exception)
                    {
                        // Waits RETRYSLEEP (5 s) and tries once more. If that also fails, the text
                        // from the last successful run on this instance is used and the buffer is
                        // emptied.
                        System.Threading.Thread.Sleep(RETRYSLEEP);
                        try
                        {
                            dashboardInfoPrepared = getDashboardDataPrepared();
                            dashboardBuff = dashboardInfoPrepared;
                        }
                        catch
                        {
                            // dashboardInfoPrepared is still empty here, because both calls threw
                            // before assigning it, so this log line carries no payload.
                            log4.Debug("Can not handle that: " + dashboardInfoPrepared);
                            dashboardInfoPrepared = dashboardBuff;
                            dashboardBuff = string.Empty;
                        }
                    }

                    // health collects every parsed area. fillDashboardData supplies Interfaces and
                    // AppStatus, as getRemoteDataFromAstaro reads both after filling only the
                    // dashboard.
                    AstaroHealthObject health = new AstaroHealthObject();
                    // When both attempts failed and nothing was buffered, fillDashboardData
                    // receives an empty string. An exception from it is not caught locally and
                    // ends the diagnostic phase through the outer catch.
                    health.fillDashboardData(dashboardInfoPrepared);
                    #endregion

                    #region LICENSE

                    // Preparation for license info

                    string licensInfoPrepared = string.Empty;

                    try
                    {
                        // Uses the same pattern as the dashboard: one try, one retry after 5 s,
                        // then the licenseBuff fallback. fillLicenseData gets whichever text
                        // results, possibly empty.
                        licensInfoPrepared = getLicenceDataPrepared();
                        licenseBuff = licensInfoPrepared;
                    }
                    catch
                    {
                        try
                        {
                            log4.Debug("Try again, licenseData not proper");
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            licensInfoPrepared = getLicenceDataPrepared();
                            licenseBuff = licensInfoPrepared;
                        }
                        catch
                        {
                            log4.Debug("Can not handle that: " + licensInfoPrepared);
                            licensInfoPrepared = licenseBuff;
                            licenseBuff = string.Empty;
                        }
                    }

                    // Supplies NewLicenses, which the additional-license check compares with the
                    // selected names.
                    health.fillLicenseData(licensInfoPrepared);
                    #endregion

                    #region HAINFO
                    // Get HA Info

                    string haInfoPrepared = string.Empty;

                    try
                    {
                        // HA status uses the same single retry and haBuf fallback. It is fetched
                        // on every run, not only when an optional test asks for it.
                        haInfoPrepared = getHADataPrepared();
                        haBuf = haInfoPrepared;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(RETRYSLEEP);
                        try
                        {
                            haInfoPrepared = getHADataPrepared();
                            haBuf = haInfoPrepared;
                        }
                        catch
                        {
                            log4.Debug("Can not handle that: " + haInfoPrepared);
                            haInfoPrepared = haBuf;
                            haBuf = string.Empty;
                        }
                    }

                    // As with the other fills, an exception thrown by fillHAData is not caught
                    // here and stops the remaining checks through the outer catch.
                    health.fillHAData(haInfoPrepared);
                    #endregion

                    #region WLANDATA
                    // WLAN
                    if (usedOptionalTests.Contains("WLAN"))
                    {
                        // WLAN data is fetched only when the WLAN optional test is selected. The
                        // same selection gates its evaluation further down.
                        string wlanInfoPrepared = string.Empty;

                        try
                        {
                            wlanInfoPrepared = getWLANDataPrepared();
                            wlanBuff = wlanInfoPrepared;
                        }
                        catch
                        {
                            try
                            {
                                System.Threading.Thread.Sleep(RETRYSLEEP);
                                wlanInfoPrepared = getWLANDataPrepared();
                                wlanBuff = wlanInfoPrepared;
                            }
                            catch
                            {
                                log4.Debug("Can not handle that: " + wlanInfoPrepared);
                                wlanInfoPrepared = wlanBuff;
                                wlanBuff = string.Empty;
                            }
                        }

                        // This block only logs the ignore list. The WLAN check below skips
                        // disconnected entries whose IsIgnored flag is set.
                        if (ignoredAPs.Count > 0)
                        {
                            log4.Debug("Ignoring following APs: ");
                            foreach (string ap in ignoredAPs)
                            {
                                log4.Debug("> " + ap);
                            }
                        }
                        // The ignore list goes into fillWlanData together with the WLAN text. The
                        // check further down sees its effect only through each entry's IsIgnored
                        // flag.
                        health.fillWlanData(wlanInfoPrepared, ignoredAPs);
                    }
                    #endregion

                    #region ATP
                    // Declared outside the ATP block because the ATP evaluation later writes it
                    // into the atpInfo date value. It stays DateTime.MinValue when ATP is not
                    // selected, no database is given, nothing was stored, or parsing fails.
                    DateTime resetTime = DateTime.MinValue;
                    //ATP
                    if (usedOptionalTests.Contains("ATP"))
                    {
                        string atpInfoPrepared = string.Empty;

                        try
                        {
                            atpInfoPrepared = getATPDataPrepared();
                            atpBuff = atpInfoPrepared;
                        }
                        catch
                        {
                            try
                            {
                                System.Threading.Thread.Sleep(RETRYSLEEP);
                                atpInfoPrepared = getATPDataPrepared();
                                atpBuff = atpInfoPrepared;
                            }
                            catch
                            {
                                log4.Debug("Can not handle that: " + atpInfoPrepared);
                                atpInfoPrepared = atpBuff;
                                atpBuff = string.Empty;
                            }
                        }


                        try
                        {
                            resetTime = DateTime.MinValue;
                            if (db != null)
                            {
                                // Reads the date last stored by setATPDate. That method writes
                                // DateTime.Now.ToString() and this code parses with
                                // DateTime.Parse, both in the current culture, so both must run
                                // under the same culture settings. A parse failure is only logged
                                // and leaves DateTime.MinValue.
                                string dateInString = db.readFromDB("atpDate");
                                log4.Debug("This atpDate found: " + dateInString);
                                if (!string.IsNullOrEmpty(dateInString))
                                    resetTime = DateTime.Parse(dateInString);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Error parsing atp reset date???", ex);
                        }

                        log4.Debug("ATP Compare Date: " + resetTime.ToString());
                        log4.Debug("ATP Data: " + atpInfoPrepared);
                        // fillATPData receives the compare date together with the prepared text;
                        // this is the only point where a date stored by setATPDate reaches the ATP
                        // data.
                        health.fillATPData(atpInfoPrepared, resetTime);
                    }
                    #endregion

                    #region IPSECTUNNELS

                    //IPSec
                    if (usedIPSecs.Count > 0)
                    {

                        // IPsec status is fetched only when at least one tunnel is selected.
                        // getIPSecDataPrepared handles its own exceptions and returns an empty
                        // string, so its own failures do not reach the catch blocks here, and
                        // ipSecBuff takes that empty string.
                        string ipsecInfoPrepared = string.Empty;

                        try
                        {
                            ipsecInfoPrepared = getIPSecDataPrepared();
                            ipSecBuff = ipsecInfoPrepared;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            try
                            {
                                ipsecInfoPrepared = getIPSecDataPrepared();
                                ipSecBuff = ipsecInfoPrepared;
                            }
                            catch
                            {
                                log4.Debug("Can not handle that: " + ipsecInfoPrepared);
                                ipsecInfoPrepared = ipSecBuff;
                                ipSecBuff = string.Empty;
                            }
                        }

                        string ipSecObjInfo = string.Empty;
                        // Tunnels are filled before the reference map is built. Display names are
                        // attached afterwards in the loop below, so the fill, the map and that
                        // loop must all come before the IPsec check.
                        health.fillIPSecData(ipsecInfoPrepared);
                        try
                        {
                            // Fetches the configured IPsec connection objects so their reference
                            // IDs can be mapped to the names users select. There is one retry
                            // after 5 s. If both attempts fail the map stays empty, and each
                            // tunnel's WebAdminName falls back to its Name.
                            ipSecObjInfo = ssh.runCommand(ASTARO_WEBADMIN_REF_IDS + " (\"ipsec_connection\")", 8000);
                            parseWebAdminObjects(ipSecObjInfo);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Can not handle ObjectREF,retry: " + ipSecObjInfo, ex);
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            try
                            {
                                parseWebAdminObjects(ssh.runCommand(ASTARO_WEBADMIN_REF_IDS + " (\"ipsec_connection\")", 8000));
                            }
                            catch (Exception ex2)
                            {
                                // ipSecObjInfo still holds the first attempt's output, not the
                                // retry's, because the retry passes its output straight to the
                                // parser.
                                log4.Debug("Can not handle ObjectREF: " + ipSecObjInfo, ex2);
                            }
                        }

                        // Attaches display names. getWebAdminNameFromREFID returns the Name
                        // unchanged when the map has no entry, so an unmapped tunnel is compared
                        // by its Name.
                        foreach (KeyValuePair<string, AstaroIPSecTunnel> item in health.IpSecs)
                        {
                            try
                            {
                                // A lookup exception is swallowed per tunnel, leaving that
                                // tunnel's WebAdminName as fillIPSecData set it.
                                item.Value.WebAdminName = getWebAdminNameFromREFID(item.Value.Name);
                            }
                            catch (Exception) { }
                        }
                    }
                    #endregion

                    #region OPENVPNS
                    // OpenVPN site-to-site status is fetched over the shared shell; null selects
                    // ssh. getOpenVPNSide2SidePrepared handles its own errors and returns an empty
                    // string, and this area keeps no buffer of earlier text.
                    if (usedOpenVPNs.Count > 0)
                    {
                        string ovpnInfoPrepared = string.Empty;

                        try
                        {
                            ovpnInfoPrepared = getOpenVPNSide2SidePrepared(null);
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            try
                            {
                                ovpnInfoPrepared = getOpenVPNSide2SidePrepared(null);
                            }
                            catch
                            {
                                log4.Debug("Can not handle that: " + ovpnInfoPrepared);
                            }
                        }

                        // An empty string from a failed fetch goes straight into fillOpenVPNData.
                        // If the OpenVPNs map ends up empty, every selected tunnel is later
                        // reported as Not Found.
                        health.fillOpenVPNData(ovpnInfoPrepared);
                    }

                    #endregion

                    #region SUBVERSION INFORMATION
                    // Set Subversion
                    if (!string.IsNullOrEmpty(health.SubVersion))
                    {
                        // Reported only when the dashboard produced a subversion. The value joins
                        // SubVersion with InstalledSysVersion; for example, subversion 5 and
                        // system 9.7 give "5 ( 9.7 )".
                        oldMessage.AppendLine("---Subversion: " + health.SubVersion);
                        DataTypes.Agents.ResultValue subversionOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);
                        subversionOVVal.addValue("vers", health.SubVersion + " ( " + health.UpdateInfo.InstalledSysVersion + " )");
                        result.addValue("versionInfo", subversionOVVal);
                        oldMessage.AppendLine();
                    }
                    #endregion


                    #region LICENSE INFORMATION
                    // Check License
                    try
                    {
                        // A value of -1 turns off the whole license section, including additional
                        // licenses. Any other value is the minimum number of days a license must
                        // still have left.
                        if (minLicenceDays != -1)
                        {
                            oldMessage.AppendLine("License Overview");
                            oldMessage.AppendLine("-----------------------------------------");
                            // now is read once for the expired test, while the day count below
                            // reads DateTime.Now again.
                            DateTime now = DateTime.Now;
                            DataTypes.Agents.ResultValue licOVVal = null;

                            // An endless license reports OK with days "/" and expiry "never", and
                            // skips the date checks.
                            if (health.LicenseIsEndless)
                            {
                                licOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                oldMessage.AppendLine("----OK: Licence is valid");
                                licOVVal.addValue("days", "/");
                                licOVVal.addValue("expiryDate", "never");

                            }
                            else
                            {

                                // Past the expiry date: ERROR with no days value, because only the
                                // not-yet-expired branch computes daysToExp.
                                if (now > health.LicenseValid)
                                {
                                    licOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    oldMessage.AppendLine("----ERROR: License is outdated. Date: " + health.LicenseValid.ToShortDateString());
                                }
                                else
                                {
                                    // Days left are rounded to whole days with Math.Round, which
                                    // rounds halves to even. Example with a minimum of 14: 13.4
                                    // days gives 13 and fails; 13.5 gives 14 and passes, since 14
                                    // < 14 is false.
                                    TimeSpan ts = health.LicenseValid - DateTime.Now;

                                    int daysToExp = (int)Math.Round(Math.Abs(ts.TotalDays), 0);
                                    if (daysToExp < minLicenceDays)
                                    {
                                        licOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                        oldMessage.AppendLine("----ERROR: License is only for " + daysToExp + " days valid, Date: " + health.LicenseValid.ToShortDateString());
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                    }
                                    else
                                    {
                                        licOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                        oldMessage.AppendLine("----OK: Licence is valid till " + health.LicenseValid.ToShortDateString());
                                    }
                                    // days is added only in the not-expired branch; an expired
                                    // license carries only expiryDate.
                                    licOVVal.addValue("days", daysToExp);
                                }
                                licOVVal.addValue("expiryDate", health.LicenseValid.ToShortDateString());
                            }

                            // licInfo is added whenever the section is enabled: endless, expired,
                            // too short or OK.
                            result.addValue("licInfo", licOVVal);

                            // Only licenses named in the selection are checked. A selected name
                            // with no match in NewLicenses produces no item of its own. If no name
                            // matches at all, noAddLic is reported as ERROR.
                            if (usedLicenses.Count > 0)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Additional Licenses");
                                oldMessage.AppendLine("-----------------------------------------");
                                //Got licenses, check it...
                                bool completeCheck = false;
                                // The per-license values collected here are attached to addLic
                                // only when at least one license was checked.
                                List<DataTypes.Agents.ResultValue> licenseValueSetList = new List<DataTypes.Agents.ResultValue>();

                                // succCnt counts licenses that pass and is compared with the
                                // number of checked items to choose the addLic state. For example,
                                // 3 checked with 2 passing gives ERROR with succCnt 2.
                                int succCnt = 0;
                                foreach (AstaroNewLicenseObject newLicense in health.NewLicenses)
                                {
                                    // NewLicenses names are matched exactly against the selection,
                                    // so a difference in case or spacing skips the license.
                                    if (!usedLicenses.Contains(newLicense.Name))
                                    {
                                        //Nothing todo
                                        log4.Debug("Continue:  " + newLicense.Name);
                                        continue;
                                    }


                                    DataTypes.Agents.ResultValue singleLicenseOVVal = null;

                                    completeCheck = true;
                                    // Each additional license follows the same expiry and
                                    // minimum-day rules as the main license, using its own
                                    // ExpiryDate.
                                    if (now > newLicense.ExpiryDate)
                                    {
                                        singleLicenseOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                        oldMessage.AppendLine("----ERROR: License " + newLicense.Name + " is outdated, Date: " + newLicense.ExpiryDate.ToShortDateString());
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                    }
                                    else
                                    {
                                        TimeSpan ts = newLicense.ExpiryDate - DateTime.Now;

                                        int daysToExp = (int)Math.Round(Math.Abs(ts.TotalDays), 0);
                                        if (daysToExp < minLicenceDays)
                                        {
                                            singleLicenseOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                            oldMessage.AppendLine("----ERROR: License " + newLicense.Name + " is only for " + daysToExp + " days valid, Date: " + newLicense.ExpiryDate.ToShortDateString());
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                        }
                                        else
                                        {
                                            succCnt++;
                                            singleLicenseOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                            oldMessage.AppendLine("----OK: Licence " + newLicense.Name + " is valid till " + newLicense.ExpiryDate.ToShortDateString());
                                        }
                                        singleLicenseOVVal.addValue("days", daysToExp);
                                    }
                                    singleLicenseOVVal.addValue("name", newLicense.Name);
                                    singleLicenseOVVal.addValue("expiryDate", newLicense.ExpiryDate.ToShortDateString());
                                    licenseValueSetList.Add(singleLicenseOVVal);

                                }

                                if (!completeCheck)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    oldMessage.AppendLine("--ERROR: No additional license check done! Please check your selection");
                                    result.addValue("noAddLic",
                                        new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                                }
                                else
                                {
                                    DataTypes.Agents.ResultValue addLicOVVal = null;

                                    if (succCnt != licenseValueSetList.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        addLicOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    }
                                    else
                                    {
                                        addLicOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                    }

                                    addLicOVVal.addValue("succCnt", succCnt);
                                    // Each per-license value is added under the repeated key items
                                    // of the addLic value.
                                    licenseValueSetList.ForEach(item => addLicOVVal.addValue("items", item));
                                    result.addValue("addLic", addLicOVVal);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in the license section is caught here so the remaining
                        // sections still run. The state becomes ERROR with noLicInfo.
                        log4.Error("Astaro license info, checking results", ex);
                        result.State = DataTypes.Agents.ResultState.ERROR;
                        oldMessage.AppendLine("--No license information available");
                        result.addValue("noLicInfo",
                            new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                    }

                    #endregion

                    #region IFCS

                    // Check Interfaces
                    if (usedInterfaces.Count > 0)
                    {
                        // Interfaces are checked only when some are selected. Each section has its
                        // own try, so a failure here does not stop the offline, tunnel or later
                        // checks.
                        try
                        {
                            // The heading is written before the data is examined, so the report
                            // shows it even when the section ends in an error.
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Interface Overview");
                            oldMessage.AppendLine("-----------------------------------------");


                            // completeCheck only controls the summary OK line. The ifcInfo state
                            // comes from comparing succCnt with the number of matched interfaces.
                            bool completeCheck = true;
                            //Check if interface ifcs are really monitored! (server 0 might not be there all the time)
                            if (health.Interfaces.Count == 0)
                            {
                                oldMessage.AppendLine("--No interface information available");
                                result.addValue("noIfcInfo",
                                    new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                                result.State = DataTypes.Agents.ResultState.ERROR;
                            }
                            else
                            {

                                //Got ifcs, check it...
                                List<DataTypes.Agents.ResultValue> ifcValueSetList = new List<DataTypes.Agents.ResultValue>();

                                int succCnt = 0;
                                // The loop walks the device's interfaces, not the selection, so a
                                // selected name that no interface carries adds nothing. Only a
                                // completely empty match list is flagged.
                                foreach (AstaroInterface ifc in health.Interfaces)
                                {
                                    // A selected entry may name either the interface or its port,
                                    // so "LAN" or a port such as "eth1" selects it. Interfaces
                                    // that are not selected are only logged.
                                    if (usedInterfaces.Contains(ifc.Name) || usedInterfaces.Contains(ifc.Port))
                                    {
                                        DataTypes.Agents.ResultValue singleIfcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);

                                        // fail records whether this interface had any error, so
                                        // succCnt counts only interfaces that are fully good.
                                        bool fail = false;
                                        //OPERATOR STATE
                                        if (ifc.OpState != (int)OperState.UP && ifc.OpState != (int)OperState.LINKUP &&
                                            ifc.OpState != (int)OperState.UNUSED)
                                        {
                                            // The port state is good only when OpState is UP,
                                            // LINKUP or UNUSED. Any other value marks both the
                                            // item and the run as ERROR.
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                            completeCheck = false;
                                            oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" + ifc.Port +
                                                                  ") has a bad port state " +
                                                                  ((OperState) ifc.OpState).ToString());
                                            // portState holds a ResultState rather than text; the
                                            // readable OperState name goes into portStateStr
                                            // further down.
                                            singleIfcOVVal.addValue("portState", DataTypes.Agents.ResultState.ERROR);
                                            fail = true;
                                        }
                                        else
                                        {
                                            singleIfcOVVal.addValue("portState", DataTypes.Agents.ResultState.OK);
                                        }

                                        //LINK STATE
                                        if ((ifc.LinkStatus != (int)OperState.UP && ifc.LinkStatus != (int)OperState.UNUSED
                                             && ifc.OpState != (int)OperState.LINKUP) ||
                                            (ifc.LinkStatusOther != (int)OperState.UP &&
                                             ifc.LinkStatusOther != (int)OperState.UNUSED
                                             && ifc.OpState != (int)OperState.LINKUP))
                                        {
                                            // The link check fails when either link field is
                                            // neither UP nor UNUSED, unless OpState is LINKUP.
                                            // LINKUP makes both halves false, so the check passes
                                            // whatever the link fields hold. Example: OpState UP,
                                            // LinkStatus UP and any other LinkStatusOther fails;
                                            // the same fields with OpState LINKUP pass.
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                            completeCheck = false;
                                            // Names the failing side: LinkStatus if it is neither
                                            // UP nor LINKUP, otherwise LinkStatusOther.
                                            if (ifc.LinkStatus != (int)OperState.UP &&
                                                ifc.LinkStatus != (int)OperState.LINKUP)
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatus).ToString());
                                                oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" +
                                                                      ifc.Port + ") has a bad link state " +
                                                                      ((OperState) ifc.LinkStatus).ToString());
                                            }
                                            else
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatusOther).ToString());
                                                oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" +
                                                                      ifc.Port + ") has a bad link state " +
                                                                      ((OperState) ifc.LinkStatusOther).ToString());
                                            }
                                            fail = true;

                                            singleIfcOVVal.addValue("linkState", DataTypes.Agents.ResultState.ERROR);
                                        }
                                        else
                                        {
                                            singleIfcOVVal.addValue("linkState", DataTypes.Agents.ResultState.OK);
                                            // On success, linkStateStr shows LinkStatus when it is
                                            // UP or LINKUP, otherwise LinkStatusOther. For
                                            // example, LinkStatus UNUSED with LinkStatusOther UP
                                            // shows UP.
                                            if (ifc.LinkStatus == (int)OperState.UP || ifc.LinkStatus == (int)OperState.LINKUP)
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatus).ToString());
                                            }
                                            else
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatusOther).ToString());
                                            }
                                        }

                                        //Naming
                                        singleIfcOVVal.addValue("name", ifc.Name + "(" + ifc.Port + ")");
                                        // Each item also carries the port state and the other link
                                        // side as text, cast from the raw integers to OperState
                                        // names. An integer with no matching enum member prints as
                                        // its number.
                                        singleIfcOVVal.addValue("portStateStr",
                                            ((OperState) ifc.OpState).ToString());
                                        singleIfcOVVal.addValue("linkStateOtherStr",
                                            ((OperState) ifc.LinkStatusOther).ToString());


                                        //USAGE
                                        if (ifc.InPec != -1 && ifc.OutPerc != -1)
                                        {
                                            // Usage is reported only when both directions are
                                            // known; -1 means absent. The measurement key is the
                                            // port, plus .VlanID for tagged interfaces. For
                                            // example, port eth1 with VLAN 20 gives "eth1.20 In
                                            // Usage" and "eth1.20 Out Usage".
                                            singleIfcOVVal.addValue("usage",
                                                ifc.InPec + "% , " + ifc.OutPerc + " %");
                                            if (ifc.VlanID != -1)
                                            {
                                                result.MeasurementValues.setValue(ifc.Port + "." + ifc.VlanID + " In Usage", ifc.InPec);
                                                result.MeasurementValues.setValue(ifc.Port + "." + ifc.VlanID + " Out Usage" , ifc.OutPerc);
                                            }
                                            else
                                                {
                                                result.MeasurementValues.setValue(ifc.Port + " In Usage", ifc.InPec);
                                                result.MeasurementValues.setValue(ifc.Port + " Out Usage" , ifc.OutPerc);
                                            }
                                            
                                        }

                                        if (!fail)
                                        {
                                            succCnt++;
                                        }

                                        ifcValueSetList.Add(singleIfcOVVal);

                                    }
                                    else
                                    {
                                        log4.Debug("interface dont contains port " + ifc.Port + " " + ifc.Name);
                                    }
                                }

                                if (completeCheck)
                                {
                                    oldMessage.AppendLine("----OK: All monitored interfaces are OK");
                                }

                                DataTypes.Agents.ResultValue ifcOVVal = null;

                                // An empty list means no selected name matched any interface the
                                // device reported. That is treated as ERROR with noIfcInfo, the
                                // same as having no interface data.
                                if (ifcValueSetList.Count > 0)
                                {
                                    if (succCnt != ifcValueSetList.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        ifcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    }
                                    else
                                    {
                                        ifcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                    }

                                    ifcOVVal.addValue("succCnt", succCnt);
                                    ifcValueSetList.ForEach(item => ifcOVVal.addValue("items", item));
                                    result.addValue("ifcInfo", ifcOVVal);
                                }
                                else
                                {
                                    result.addValue("noIfcInfo", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro interface info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No interface information available");
                            result.addValue("noIfcInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }
                    }
                    #endregion

                    #region OFFLINE IFCS

                    // Check Offline Interfaces
                    if (offlineInterfaces.Count > 0)
                    {
                        // Offline interfaces are expected to be down, so the tests are inverted
                        // compared with the online check. Each section still catches its own
                        // errors as noOffIfcInfo.
                        try
                        {
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Offline Interface Overview");
                            oldMessage.AppendLine("-----------------------------------------");


                            // completeCheck here only chooses whether the "all offline interfaces
                            // are down" line is written.
                            bool completeCheck = true;
                            //Check if interface ifcs are really monitored! (server 0 might not be there all the time)
                            if (health.Interfaces.Count == 0)
                            {
                                oldMessage.AppendLine("--No interface information available");
                                result.addValue("noOffIfcInfo",
                                    new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                                result.State = DataTypes.Agents.ResultState.ERROR;
                            }
                            else
                            {

                                //Got ifcs, check it...
                                List<DataTypes.Agents.ResultValue> ifcValueSetList = new List<DataTypes.Agents.ResultValue>();

                                int succCnt = 0;
                                foreach (AstaroInterface ifc in health.Interfaces)
                                {
                                    // An interface is selected by name or by port, as in the
                                    // online check.
                                    if (offlineInterfaces.Contains(ifc.Name) || offlineInterfaces.Contains(ifc.Port))
                                    {
                                        DataTypes.Agents.ResultValue singleIfcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);

                                        // The port test is inverted: an OpState of UP or UNUSED is
                                        // an ERROR for an interface that should be offline, and
                                        // any other value passes.
                                        bool fail = false;
                                        //OPERATOR STATE
                                        if (ifc.OpState != (int)OperState.UP && ifc.OpState != (int)OperState.UNUSED)
                                        {
                                            singleIfcOVVal.addValue("portState", DataTypes.Agents.ResultState.OK);
                                        }
                                        else
                                        {
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                            completeCheck = false;
                                            oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" + ifc.Port + ") has a bad port state " + ((OperState)ifc.OpState).ToString());
                                            singleIfcOVVal.addValue("portState", DataTypes.Agents.ResultState.ERROR);
                                            fail = true;
                                        }

                                        //LINK STATE
                                        if ((ifc.LinkStatus != (int) OperState.UP &&
                                             ifc.LinkStatus != (int) OperState.UNUSED) ||
                                            (ifc.LinkStatusOther != (int) OperState.UP &&
                                             ifc.LinkStatusOther != (int) OperState.UNUSED))
                                        {
                                            // At least one link side is neither UP nor UNUSED,
                                            // which counts as down and passes. linkStateStr shows
                                            // LinkStatus only when it is UP, otherwise
                                            // LinkStatusOther.
                                            if (ifc.LinkStatus == (int) OperState.UP)
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatus).ToString());
                                            }
                                            else
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatusOther).ToString());
                                            }

                                            singleIfcOVVal.addValue("linkState", DataTypes.Agents.ResultState.OK);
                                        }
                                        else
                                        {
                                            // Both link sides are UP or UNUSED, so the link is not
                                            // down and the item is an ERROR. Example: LinkStatus
                                            // UP with LinkStatusOther UNUSED ends up here.
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                            completeCheck = false;
                                            singleIfcOVVal.addValue("linkState", DataTypes.Agents.ResultState.ERROR);
                                            if (ifc.LinkStatus != (int) OperState.UP)
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatus).ToString());
                                                oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" +
                                                                      ifc.Port + ") has a bad link state " +
                                                                      ((OperState) ifc.LinkStatus).ToString());
                                            }
                                            else
                                            {
                                                singleIfcOVVal.addValue("linkStateStr",
                                                    ((OperState) ifc.LinkStatusOther).ToString());
                                                oldMessage.AppendLine("----ERROR:Interface " + ifc.Name + "(" +
                                                                      ifc.Port + ") has a bad link state " +
                                                                      ((OperState) ifc.LinkStatusOther).ToString());
                                            }
                                            fail = true;

                                        }

                                        //Naming
                                        singleIfcOVVal.addValue("name", ifc.Name + "(" + ifc.Port + ")");
                                        singleIfcOVVal.addValue("portStateStr",
                                            ((OperState) ifc.OpState).ToString());
                                        singleIfcOVVal.addValue("linkStateOtherStr",
                                            ((OperState) ifc.LinkStatusOther).ToString());
                                        if (!fail)
                                        {
                                            succCnt++;
                                        }

                                        ifcValueSetList.Add(singleIfcOVVal);

                                    }
                                }

                                if (completeCheck)
                                {
                                    oldMessage.AppendLine("----OK: All offline interfaces are down!");
                                }

                                DataTypes.Agents.ResultValue ifcOVVal = null;

                                // Unlike the online check, an empty match list gives succCnt 0
                                // against a count of 0, so ifcOffInfo is OK with no items.
                                if (succCnt != ifcValueSetList.Count)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    ifcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    ifcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }

                                ifcOVVal.addValue("succCnt", succCnt);
                                ifcValueSetList.ForEach(item => ifcOVVal.addValue("items", item));
                                result.addValue("ifcOffInfo", ifcOVVal);

                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro off interface info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No interface information available");
                            result.addValue("noOffIfcInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }
                    }


                    #endregion

                    #region IPSEC TUNNEL

                    // Check IPsec tunnels
                    if (usedIPSecs.Count > 0)
                    {
                        // Selected IPsec tunnels are matched by WebAdminName, which the earlier
                        // loop set from the reference map or left as the tunnel's Name.
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("IPsec Tunnel Overview");
                        oldMessage.AppendLine("-----------------------------------------");

                        //Got tunnels, check it...
                        List<DataTypes.Agents.ResultValue> tunnelValueSetList = new List<DataTypes.Agents.ResultValue>();

                        // succCnt counts only tunnels whose AllEstablished is true; the Not Found
                        // items added later never count.
                        int succCnt = 0;
                        foreach (KeyValuePair<string, AstaroIPSecTunnel> tunnel in health.IpSecs)
                        {
                            if (usedIPSecs.Contains(tunnel.Value.WebAdminName))
                            {
                                DataTypes.Agents.ResultValue singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);

                                // A tunnel passes only when AllEstablished holds. The Expected and
                                // Established values go into the message and the item either way.
                                if (!tunnel.Value.AllEstablished)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    oldMessage.AppendLine("----ERROR: Tunnel " + tunnel.Value.WebAdminName + " ( Expected: " + tunnel.Value.Expected + " , Established: " + tunnel.Value.Established + " )");

                                    singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    succCnt++;
                                    singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                    oldMessage.AppendLine("----OK: Tunnel " + tunnel.Value.WebAdminName + " ( Expected: " + tunnel.Value.Expected + " , Established: " + tunnel.Value.Established + " )");
                                }
                                singleTunnelOVVal.addValue("name", tunnel.Value.WebAdminName);
                                singleTunnelOVVal.addValue("established", tunnel.Value.Established);
                                singleTunnelOVVal.addValue("expected", tunnel.Value.Expected);
                                tunnelValueSetList.Add(singleTunnelOVVal);
                            }
                        }
                        // Adds a Not Found ERROR item for each selected name that is neither a key
                        // of IpSecs nor any tunnel's WebAdminName. Such items push the item count
                        // above succCnt, so any missing tunnel makes ipsecTuns ERROR.
                        foreach (string usedName in usedIPSecs)
                        {
                            if (!health.IpSecs.ContainsKey(usedName) && !ipSecContainsWebAdminName(health.IpSecs, usedName))
                            {
                                DataTypes.Agents.ResultValue singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                singleTunnelOVVal.addValue("name", usedName);
                                singleTunnelOVVal.addValue("established", "");
                                singleTunnelOVVal.addValue("expected", "Not Found");
                                oldMessage.AppendLine("----ERROR: Tunnel " + usedName + " not found");
                                tunnelValueSetList.Add(singleTunnelOVVal);
                            }
                        }

                        // ipsecTuns is added only when at least one item exists. A selected name
                        // that equals a tunnel key but not its WebAdminName adds no item of either
                        // kind.
                        if (tunnelValueSetList.Count > 0)
                        {


                            DataTypes.Agents.ResultValue ipSecOVVal = null;

                            if (succCnt != tunnelValueSetList.Count)
                            {
                                result.State = DataTypes.Agents.ResultState.ERROR;
                                ipSecOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                            }
                            else
                            {
                                ipSecOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                            }

                            ipSecOVVal.addValue("succCnt", succCnt);
                            tunnelValueSetList.ForEach(item => ipSecOVVal.addValue("items", item));
                            result.addValue("ipsecTuns", ipSecOVVal);
                        }
                    }

                    #endregion

                    #region OVPN S2S

                    //Check OpenVPN s2s tunnels

                    if (usedOpenVPNs.Count > 0)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("OpenVPN S2S Tunnel Overview");
                        oldMessage.AppendLine("-----------------------------------------");

                        //Got tunnels, check it...
                        List<DataTypes.Agents.ResultValue> tunnelValueSetList = new List<DataTypes.Agents.ResultValue>();
                        int succCnt = 0;
                        // OpenVPN tunnels are matched by dictionary key. Status 0 is the only
                        // failing value; any other status passes.
                        foreach (KeyValuePair<string, AstaroOpenVPNTunnel> tunnel in health.OpenVPNs)
                        {
                            if (usedOpenVPNs.Contains(tunnel.Key))
                            {
                                DataTypes.Agents.ResultValue singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);

                                if (tunnel.Value.Status == 0)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    oldMessage.AppendLine("----ERROR: Tunnel " + tunnel.Key + " state is " + tunnel.Value.StatusMessage);
                                    singleTunnelOVVal =
                                        new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    succCnt++;
                                    singleTunnelOVVal =
                                        new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                    oldMessage.AppendLine("----OK: Tunnel " + tunnel.Key + " state is " + tunnel.Value.StatusMessage);
                                }
                                singleTunnelOVVal.addValue("name", tunnel.Key);
                                singleTunnelOVVal.addValue("stateStr", tunnel.Value.StatusMessage);
                                tunnelValueSetList.Add(singleTunnelOVVal);
                            }
                        }
                        // Selected names missing from OpenVPNs get a Not Found ERROR item that is
                        // not counted in succCnt, so ovpnTuns becomes ERROR.
                        foreach (string usedName in usedOpenVPNs)
                        {
                            if (!health.OpenVPNs.ContainsKey(usedName))
                            {
                                DataTypes.Agents.ResultValue singleTunnelOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                singleTunnelOVVal.addValue("name", usedName);
                                singleTunnelOVVal.addValue("stateStr", "Not Found");
                                oldMessage.AppendLine("----ERROR: Tunnel " + usedName + " not found");
                                tunnelValueSetList.Add(singleTunnelOVVal);
                            }
                        }

                        // This is always true when tunnels are selected: each selected name adds
                        // either a matched item or a Not Found item.
                        if (tunnelValueSetList.Count > 0)
                        {


                            DataTypes.Agents.ResultValue openVPNOVVal;

                            if (succCnt != tunnelValueSetList.Count)
                            {
                                result.State = DataTypes.Agents.ResultState.ERROR;
                                openVPNOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                            }
                            else
                            {
                                openVPNOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                            }

                            openVPNOVVal.addValue("succCnt", succCnt);
                            tunnelValueSetList.ForEach(item => openVPNOVVal.addValue("items", item));
                            result.addValue("ovpnTuns", openVPNOVVal);
                        }
                    }

                    #endregion

                    #region WLAN
                    //Check WLAN Status
                    if (usedOptionalTests.Contains("WLAN"))
                    {
                        try
                        {
                            // If WlanStatus is null, the section adds nothing: no wlanInfo, no
                            // error value and no state change.
                            if (health.WlanStatus != null)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("WLAN Check");
                                oldMessage.AppendLine("-----------------------------------------");
                                oldMessage.AppendLine("----INFO: Last update on " + health.WlanStatus.LastUpdate);
                                oldMessage.AppendLine("----INFO: " + health.WlanStatus.Connected.Count + " APs online");

                                DataTypes.Agents.ResultValue wlanOVVal = null;
                                bool problemOccured = false;

                                // A Status of 0 is the failing overall WLAN state. The access
                                // point checks below still run and can add their own ERROR.
                                if (health.WlanStatus.Status == 0)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    problemOccured = true;
                                    oldMessage.AppendLine("----ERROR: Status is bad!");
                                    wlanOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    oldMessage.AppendLine("----OK: Status is good!");
                                    wlanOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }

                                wlanOVVal.addValue("lastUpdate", health.WlanStatus.LastUpdate.ToLocalTime().ToString());
                                // disconnStateStr carries the raw disconnected count, which
                                // includes ignored entries.
                                wlanOVVal.addValue("disconnStateStr", health.WlanStatus.Disconnected.Count);
                                wlanOVVal.addValue("apsConn", health.WlanStatus.Connected.Count);

                                // Only disconnected entries not marked IsIgnored are listed and
                                // counted, so the check passes if every disconnected entry is
                                // ignored. The messages use the full Disconnected count: 3
                                // disconnected with 1 ignored lists 2 access points while the text
                                // says 3.
                                if (health.WlanStatus.Disconnected.Count > 0)
                                {
                                    int disconCnt = 0;
                                    //Got offline APs, add it
                                    foreach (AstaroWlanInfo offlineWLAN in health.WlanStatus.Disconnected)
                                    {
                                        if (!offlineWLAN.IsIgnored)
                                        {
                                            oldMessage.AppendLine("----------AP: " + offlineWLAN.Name);
                                            oldMessage.AppendLine("-----------------IP: " + offlineWLAN.Ip);
                                            oldMessage.AppendLine("-----------------MAC: " + offlineWLAN.Mac);
                                            disconCnt++;

                                            DataTypes.Agents.ResultValue offlineAPVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);
                                            offlineAPVal.addValue("name", offlineWLAN.Name);
                                            offlineAPVal.addValue("ip", offlineWLAN.Ip);
                                            offlineAPVal.addValue("mac", offlineWLAN.Mac);
                                            // Each counted access point is added as another
                                            // disconAPs value holding its name, IP and MAC.
                                            wlanOVVal.addValue("disconAPs", offlineAPVal);

                                        }
                                    }

                                    if (disconCnt > 0)
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        oldMessage.AppendLine("----ERROR: " + health.WlanStatus.Disconnected.Count + " disconnected clients");
                                        wlanOVVal.addValue("disconnState", DataTypes.Agents.ResultState.ERROR);
                                        problemOccured = true;
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("----OK: APs are connected (ignoring " + health.WlanStatus.Disconnected.Count + " disconnected clients)");

                                        wlanOVVal.addValue("disconnState", DataTypes.Agents.ResultState.OK);
                                    }
                                }
                                else
                                {
                                    oldMessage.AppendLine("----OK: All APs are connected");
                                    wlanOVVal.addValue("disconnState", DataTypes.Agents.ResultState.OK);
                                }

                                // summaryState is ERROR when either the status check or the access
                                // point check failed.
                                if (problemOccured)
                                {
                                    wlanOVVal.addValue("summaryState", DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    wlanOVVal.addValue("summaryState", DataTypes.Agents.ResultState.OK);
                                }
                                result.addValue("wlanInfo", wlanOVVal);

                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro wlan info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No wlan information available");
                            result.addValue("noWLANInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }

                    }
                    #endregion

                    #region SERVICES

                    // Check Services
                    if (usedServices.Count > 0)
                    {
                        // Application states come from the dashboard's AvailableApplications. An
                        // empty map is reported as ERROR with noAppInfo.
                        try
                        {
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Application Overview");
                            oldMessage.AppendLine("-----------------------------------------");

                            bool completeCheck = true;

                            if (health.AppStatus.AvailableApplications.Count == 0)
                            {
                                result.State = DataTypes.Agents.ResultState.ERROR;
                                oldMessage.AppendLine("--No application information available");
                                result.addValue("noAppInfo", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                            }
                            else
                            {
                                //Got services, check it...
                                List<DataTypes.Agents.ResultValue> appValueSetList = new List<DataTypes.Agents.ResultValue>();

                                int succCnt = 0;
                                foreach (KeyValuePair<string, int> appStatus in health.AppStatus.AvailableApplications)
                                {
                                    // A service passes only when its value equals
                                    // ServiceState.ACTIVATED. Selected names the device does not
                                    // list produce no item and no error.
                                    if (usedServices.Contains(appStatus.Key))
                                    {
                                        DataTypes.Agents.ResultValue singleAppOVVal = null;

                                        if (appStatus.Value != (int)ServiceState.ACTIVATED)
                                        {
                                            result.State = DataTypes.Agents.ResultState.ERROR;
                                            singleAppOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                            completeCheck = false;
                                            oldMessage.AppendLine("----ERROR: Service " + appStatus.Key + " is deactivated");
                                        }
                                        else
                                        {
                                            singleAppOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                            succCnt++;
                                        }
                                        singleAppOVVal.addValue("name", appStatus.Key);
                                        appValueSetList.Add(singleAppOVVal);
                                    }
                                }
                                if (completeCheck)
                                {
                                    oldMessage.AppendLine("----OK: All monitored applications are OK");
                                }

                                DataTypes.Agents.ResultValue appOVVal = null;

                                // If none of the selected services is present on the device, both
                                // counts are 0 and appInfo is OK with no items.
                                if (succCnt != appValueSetList.Count)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    appOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    appOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }

                                // Here the count is stored as startCnt, not succCnt as in the
                                // other sections.
                                appOVVal.addValue("startCnt", succCnt);
                                appValueSetList.ForEach(item => appOVVal.addValue("items", item));
                                result.addValue("appInfo", appOVVal);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro service info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No application information available");
                            result.addValue("noAppInfo", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }

                    }

                    #endregion

                    #region RED
                    //RED Management States
                    if (usedOptionalTests.Contains("RED"))
                    {
                        try
                        {
                            // If RedManagement is null, the RED section adds nothing.
                            if (health.AppStatus.RedManagement != null)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("RED Overview");
                                oldMessage.AppendLine("-----------------------------------------");

                                DataTypes.Agents.ResultValue redOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);
                                bool redCriticalError = false;

                                // IsActive false is reported as ERROR even when the server counts
                                // below agree.
                                if (!health.AppStatus.RedManagement.IsActive)
                                {
                                    oldMessage.AppendLine("----ERROR: RED management status is BAD");
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    redOVVal.addValue("managState", DataTypes.Agents.ResultState.ERROR);
                                    redCriticalError = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("----OK: RED management is OK");
                                    redOVVal.addValue("managState", DataTypes.Agents.ResultState.OK);
                                }

                                // A value of -1 in either count means it was not reported, and the
                                // comparison is skipped. Otherwise the counts must be equal; for
                                // example, 2 of 3 expected is an ERROR.
                                if (health.AppStatus.RedManagement.ExpectedCount != -1 && health.AppStatus.RedManagement.IsCount != -1)
                                {
                                    if (health.AppStatus.RedManagement.ExpectedCount == health.AppStatus.RedManagement.IsCount)
                                    {
                                        oldMessage.AppendLine("----OK: All RED servers available");
                                        redOVVal.addValue("serverState", DataTypes.Agents.ResultState.OK);
                                    }
                                    else
                                    {
                                        redOVVal.addValue("serverState", DataTypes.Agents.ResultState.ERROR);
                                        redCriticalError = true;
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        oldMessage.AppendLine("----ERROR: Only " + health.AppStatus.RedManagement.IsCount + " of expected " + health.AppStatus.RedManagement.ExpectedCount + " RED servers available!");
                                    }
                                    // isCnt and expectCnt are reported only when both counts are
                                    // known.
                                    redOVVal.addValue("isCnt", health.AppStatus.RedManagement.IsCount);
                                    redOVVal.addValue("expectCnt", health.AppStatus.RedManagement.ExpectedCount);
                                }

                                if (redCriticalError)
                                {
                                    redOVVal.addValue("summaryState", DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    redOVVal.addValue("summaryState", DataTypes.Agents.ResultState.OK);
                                }

                                result.addValue("redInfo", redOVVal);
                            }

                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro RED info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No RED information available");
                            result.addValue("noRedInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }

                    }

                    #endregion

                    #region AGENT

                    //Check agent status
                    if (usedOptionalTests.Contains("AGENT"))
                    {
                        try
                        {
                            // Runs only when at least one of the two servers exists. Each existing
                            // server adds one item whose state follows AgentState.
                            if (health.AppStatus.Server1 != null || health.AppStatus.Server2 != null)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("AGENT Overview");
                                oldMessage.AppendLine("-----------------------------------------");

                                DataTypes.Agents.ResultValue agentOVVal = null;

                                List<DataTypes.Agents.ResultValue> serverValueSetList = new List<DataTypes.Agents.ResultValue>();

                                int succCnt = 0;
                                // succCnt and serverValueSetList are compared at the end. Each
                                // server branch below counts the agent state and adds a list
                                // entry.
                                if (health.AppStatus.AgentState)
                                {
                                    oldMessage.AppendLine("----OK: Agent status is OK");
                                    agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }
                                else
                                {
                                    oldMessage.AppendLine("----ERROR: Agent status is BAD");
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }

                                if (health.AppStatus.Server1 != null)
                                {
                                    // The value built above is replaced here, so each server item
                                    // starts from a fresh value carrying the agent-wide state.
                                    if (health.AppStatus.AgentState)
                                    {
                                        agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                        succCnt++;
                                    }
                                    else
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    }


                                    // A server is reported as failed only when it is in use and
                                    // not connected. This sets srvState, reas and the message
                                    // text; result.State and succCnt depend only on AgentState.
                                    if (health.AppStatus.Server1.InUse && !health.AppStatus.Server1.Connected)
                                    {
                                        oldMessage.AppendLine("----ERROR: Server 1 has failed");
                                        oldMessage.AppendLine("----------Reason: " + health.AppStatus.Server1.ErrorMsg);
                                        agentOVVal.addValue("srvState", DataTypes.Agents.ResultState.ERROR);
                                        agentOVVal.addValue("reas", health.AppStatus.Server1.ErrorMsg);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("----OK: Server 1  is connected");

                                        agentOVVal.addValue("srvState", DataTypes.Agents.ResultState.OK);
                                        agentOVVal.addValue("reas", "");
                                    }

                                    // Host and last connect time are reported for an existing
                                    // server whatever its connection state, with LastConnect
                                    // converted to local time first.
                                    oldMessage.AppendLine("----------Host: " + health.AppStatus.Server1.Hostname);
                                    oldMessage.AppendLine("----------Last-Connect: " + health.AppStatus.Server1.LastConnect.ToLocalTime());

                                    agentOVVal.addValue("host", health.AppStatus.Server1.Hostname);
                                    agentOVVal.addValue("lastConn", health.AppStatus.Server1.LastConnect.ToLocalTime().ToString());

                                    serverValueSetList.Add(agentOVVal);
                                }
                                if (health.AppStatus.Server2 != null)
                                {
                                    if (health.AppStatus.AgentState)
                                    {
                                        agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                        succCnt++;
                                    }
                                    else
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        agentOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    }

                                    if (health.AppStatus.Server2.InUse && !health.AppStatus.Server2.Connected)
                                    {
                                        oldMessage.AppendLine("----ERROR: Server 2 has failed");
                                        oldMessage.AppendLine("----------Reason: " + health.AppStatus.Server2.ErrorMsg);
                                        agentOVVal.addValue("srvState", DataTypes.Agents.ResultState.ERROR);
                                        agentOVVal.addValue("reas", health.AppStatus.Server2.ErrorMsg);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("----OK: Server 2  is connected");

                                        agentOVVal.addValue("srvState", DataTypes.Agents.ResultState.OK);
                                        agentOVVal.addValue("reas", "");
                                    }
                                    oldMessage.AppendLine("----------Host: " + health.AppStatus.Server2.Hostname);
                                    oldMessage.AppendLine("----------Last-Connect: " + health.AppStatus.Server2.LastConnect.ToLocalTime());

                                    agentOVVal.addValue("host", health.AppStatus.Server2.Hostname);
                                    agentOVVal.addValue("lastConn", health.AppStatus.Server2.LastConnect.ToLocalTime().ToString());

                                    serverValueSetList.Add(agentOVVal);
                                }

                                DataTypes.Agents.ResultValue agentOVVal2 = null;

                                // With AgentState true every item counts, so agentInfo is OK. With
                                // AgentState false, succCnt is 0 and agentInfo is ERROR.
                                if (succCnt != serverValueSetList.Count)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;
                                    agentOVVal2 = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    agentOVVal2 = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }

                                agentOVVal2.addValue("succCnt", succCnt);
                                serverValueSetList.ForEach(item => agentOVVal2.addValue("items", item));
                                result.addValue("agentInfo", agentOVVal2);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro agent info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No agent information available");
                            result.addValue("noAgentInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }
                    }

                    #endregion

                    #region HA
                    // Check Clusters
                    if (health.Clusters.Count > 0)
                    {
                        // The HA section runs only when the parsed data contains clusters, so a
                        // device without clusters reports nothing for HA.
                        try
                        {
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("High-Availability Overview");
                            oldMessage.AppendLine("-----------------------------------------");


                            if (health.Clusters.Count == 0)
                            {
                                result.State = DataTypes.Agents.ResultState.ERROR;
                                oldMessage.AppendLine("--No HA information available");
                                result.addValue("noHAInfo", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                            }
                            else
                            {
                                List<DataTypes.Agents.ResultValue> clValueSetList = new List<DataTypes.Agents.ResultValue>();
                                int succCnt = 0;
                                foreach (AstaroHACluster cluster in health.Clusters)
                                {
                                    // Every cluster is checked and reported; HA has no selection
                                    // list.
                                    oldMessage.AppendLine("----" + cluster.Name);

                                    DataTypes.Agents.ResultValue clOVVal = null;

                                    // The states ACTIVE, SYNCING and RESERVED pass, compared
                                    // exactly and case-sensitively. Every other status, including
                                    // an empty one, is ERROR.
                                    if (cluster.Status != "ACTIVE" && cluster.Status != "SYNCING" && cluster.Status != "RESERVED")
                                    {
                                        result.State = DataTypes.Agents.ResultState.ERROR;
                                        oldMessage.AppendLine("-------ERROR: Status is " + cluster.Status);

                                        clOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("-------OK: Status is " + cluster.Status);
                                        clOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                        succCnt++;
                                    }

                                    clOVVal.addValue("name", cluster.Name);
                                    clOVVal.addValue("clStateStr", cluster.Status);
                                    // LastContact and NodeIP are passed on exactly as the cluster
                                    // object holds them.
                                    clOVVal.addValue("lastConn", cluster.LastContact);

                                    clOVVal.addValue("ip", cluster.NodeIP);
                                    clValueSetList.Add(clOVVal);

                                    oldMessage.AppendLine("-------INFO: Last contact was " + cluster.LastContact);
                                    oldMessage.AppendLine("-------INFO: IP is " + cluster.NodeIP);
                                }

                                DataTypes.Agents.ResultValue clOVVal2 = null;
                                if (succCnt != clValueSetList.Count)
                                {
                                    result.State = DataTypes.Agents.ResultState.ERROR;

                                    clOVVal2 = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    clOVVal2 = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                }

                                clOVVal2.addValue("succCnt", succCnt);
                                clValueSetList.ForEach(item => clOVVal2.addValue("items", item));
                                result.addValue("clInfo", clOVVal2);


                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro HA info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No HA information available");
                            result.addValue("noHAInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }
                    }

                    #endregion

                    #region ATP

                    //Check ATP Status
                    if (usedOptionalTests.Contains("ATP"))
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Advanced Threat Protection Overview");
                        oldMessage.AppendLine("-----------------------------------------");
                        oldMessage.AppendLine("---Only threats from the last 24 hours are displayed!");
                        try
                        {
                            DataTypes.Agents.ResultValue atpOVVal = null;

                            // Any infected host makes atpInfo and the run ERROR. An empty map
                            // gives OK with cnt 0.
                            if (health.Atp.Count > 0)
                            {
                                atpOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                result.State = DataTypes.Agents.ResultState.ERROR;
                                int threadsDetectedTotal = 0;
                                StringBuilder threatDetails = new StringBuilder();

                                foreach (KeyValuePair<string, List<AstaroThreat>> infectedHost in health.Atp)
                                {

                                    threatDetails.AppendLine("----Threats found for source ip " + infectedHost.Key);
                                    foreach (AstaroThreat threat in infectedHost.Value)
                                    {
                                        // Only the first 10 threats across all hosts are detailed,
                                        // while threadsDetectedTotal keeps counting. Example:
                                        // hosts with 7 and 5 threats detail all 7 of the first and
                                        // 3 of the second, and the second host's header is still
                                        // written.
                                        if (threadsDetectedTotal < 10)
                                        {
                                            DataTypes.Agents.ResultValue atpDetailOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                            atpDetailOVVal.addValue("srcip", threat.SrcIP);
                                            atpDetailOVVal.addValue("destip", threat.DestIP);
                                            atpDetailOVVal.addValue("source", threat.Source);
                                            atpDetailOVVal.addValue("name", threat.Name);
                                            atpDetailOVVal.addValue("date", threat.Date);
                                            atpDetailOVVal.addValue("detected", threat.Detected);
                                            atpOVVal.addValue("threats", atpDetailOVVal);

                                            threatDetails.AppendLine("-------Threat '" + threat.Name + "' from " + threat.DestIP + ", Source: " + threat.Source + ", Date: " + threat.Date + ", Count: " + threat.Detected);
                                        }
                                        threadsDetectedTotal++;
                                    }

                                    // A blank separator follows a host only while fewer than 10
                                    // threats have been counted: after the first host above (7)
                                    // but not after the second (12).
                                    if (threadsDetectedTotal < 10)
                                    {
                                        threatDetails.AppendLine("");
                                    }
                                }

                                // The message counts hosts, then adds the up to 10 threat lines
                                // built above.
                                oldMessage.AppendLine("--ERROR: " + health.Atp.Count + " infected hosts found!");
                                oldMessage.AppendLine(threatDetails.ToString());

                            }
                            else
                            {
                                atpOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                oldMessage.AppendLine("--OK: " + health.Atp.Count + " infected hosts found!");
                            }
                            // cnt is the number of infected hosts (the keys of Atp), not the
                            // number of threats. It is reported with the compare date, or
                            // DateTime.MinValue.
                            atpOVVal.addValue("cnt", health.Atp.Count);
                            atpOVVal.addValue("date", resetTime.ToString());
                            result.addValue("atpInfo", atpOVVal);

                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro atp info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No ATP information available");
                            result.addValue("noATPInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }
                    }

                    #endregion

                    #region UPDATE INFORMATION
                    //Check update status
                    if (usedOptionalTests.Contains("FIRMWARE-UPDATES"))
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Update Overview");
                        oldMessage.AppendLine("-----------------------------------------");

                        try
                        {
                            DataTypes.Agents.ResultValue updOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.INFORMATIONAL);

                            // Any package waiting for download or installation makes the run
                            // ERROR.
                            if (health.UpdateInfo.PackagesWaitingForInstallation > 0 || health.UpdateInfo.PackagesWaitingForDownload > 0)
                            {
                                updOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                                result.State = DataTypes.Agents.ResultState.ERROR;

                                // Download and installation are judged separately. One pending
                                // download with nothing to install gives updateState ERROR and
                                // installState OK, while the whole value is ERROR.
                                if (health.UpdateInfo.PackagesWaitingForDownload > 0)
                                {
                                    oldMessage.AppendLine("----ERROR: " + health.UpdateInfo.PackagesWaitingForDownload + " Updates are waiting for your download. Please update!");
                                    updOVVal.addValue("updateState", DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    updOVVal.addValue("updateState", DataTypes.Agents.ResultState.OK);
                                }

                                if (health.UpdateInfo.PackagesWaitingForInstallation > 0)
                                {
                                    oldMessage.AppendLine("----ERROR: " + health.UpdateInfo.PackagesWaitingForInstallation + " Updates are waiting for installation. Please update!");
                                    updOVVal.addValue("installState", DataTypes.Agents.ResultState.ERROR);
                                }
                                else
                                {
                                    updOVVal.addValue("installState", DataTypes.Agents.ResultState.OK);
                                }


                            }
                            else
                            {
                                updOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                                oldMessage.AppendLine("----OK: No updates are waiting for installation or download");
                                updOVVal.addValue("installState", DataTypes.Agents.ResultState.OK);
                                updOVVal.addValue("updateState", DataTypes.Agents.ResultState.OK);
                            }

                            // The raw package counts are added in every case, including 0 when
                            // nothing is pending.
                            updOVVal.addValue("updateStateStr", health.UpdateInfo.PackagesWaitingForDownload);
                            updOVVal.addValue("installStateStr", health.UpdateInfo.PackagesWaitingForInstallation);
                            result.addValue("updInfo", updOVVal);

                        }
                        catch (Exception ex)
                        {
                            log4.Error("Astaro update info, checking results", ex);
                            result.State = DataTypes.Agents.ResultState.ERROR;
                            oldMessage.AppendLine("--No update information available");
                            result.addValue("noUpdateInfo",
                                new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        }

                    }

                    // Total bandwidth measurements are set only for system versions starting with
                    // "9.". A null UpdateInfo or InstalledSysVersion throws here and lands in the
                    // outer catch as unknownErr.
                    if (health.UpdateInfo.InstalledSysVersion.StartsWith("9."))
                    {
                        result.MeasurementValues.setValue("Complete Bandwidth Usage IN", health.CompleteInterfaceUsageIN);
                        result.MeasurementValues.setValue("Complete Bandwidth Usage OUT", health.CompleteInterfaceUsageOUT);
                    }
                    #endregion

                    //Exit all Shells and free resources
                    try
                    {
                        // Sends exit three times, each with a short wait, to leave the shell
                        // levels entered in initSSH before the connection is disposed. The output
                        // is discarded and any failure is only logged.
                        string exitInfo = ssh.runCommand("exit", 1000) + ssh.runCommand("exit", 1000) + ssh.runCommand("exit", 1000);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro exit Exception", ex);
                    }

                }
                catch (Exception ex)
                {
                    // An exception not handled inside a section, for example while fetching or
                    // filling data, records unknownErr and ERROR. The sections after the failing
                    // point are skipped, but the shell is still disposed below.
                    log4.Error("Astaro funcs, execution process", ex);
                    result.State = DataTypes.Agents.ResultState.ERROR;
                    result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                    oldMessage.AppendLine("Processing of Astaro/Sophos UTM information has failed");
                }
            }

            try
            {
                // Disposes the session on every path, including ping failure and setup errors, and
                // clears the field so the next call starts without a shell. Errors while
                // disconnecting are ignored.
                if (ssh != null)
                {
                    ssh.DisconnectAndDispose();
                    ssh = null;
                }
            }
            catch (Exception) { }

            // The report built by every section and by initSSH becomes the result message, whether
            // or not the checks ran.
            result.Message = oldMessage.ToString();


            return result;
        }


        /// <summary>
        /// Opens the shell, switches to root with su, enters cc and RAW mode, then checks the
        /// replies. A first failure is not reported: the shell is disposed and the whole sequence
        /// is repeated once after 10 s. Only a second failure sets sshConErr and ERROR. The shell
        /// is built from this.ip, this.username and this.password, and on success it stays in ssh
        /// for the get…DataPrepared methods.
        /// </summary>
        private DataTypes.Agents.Result initSSH(string ip, string username, string password, string suPW,
            string keyFile, int port, DataTypes.Agents.Result result)
        {
            bool sshHasFailed = false;
            try
            {
                //We use our own shell because we have to finish some stuff in the asto shell (no preview for
                ssh = new Helpers.SSHWrapper.SSH(this.ip, this.username, this.password, keyFile, port, true, true);


                //Init shell for SU and store the shell, just for closeing it, no other reason

                try
                {
                    // connect is retried once after 10 s. A second exception reaches the outer
                    // catch, which triggers the full retry.
                    ssh.connect();
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(10000);
                    ssh.connect();
                }

                // Waits 5 s after connecting before sending su, then sends the root password as
                // the next command. Its reply is later checked for "incorrect password".
                System.Threading.Thread.Sleep(RETRYSLEEP);
                ssh.runCommand("su", 7000);
                string suInformation = ssh.runCommand(suPW, 9000);

                //SU SHELL INIT
                //CC
                string checkUtmCCInformation = ssh.runCommand("cc", 7000);
                //We need a second try
                if (string.IsNullOrEmpty(checkUtmCCInformation.Trim()) || !checkUtmCCInformation.Contains("MAIN"))
                {
                    checkUtmCCInformation = ssh.runCommand("cc", 7000);
                }

                // RAW must answer "Switched to RAW mode". The final check relies on that text, so
                // one more attempt is made before judging.
                string checkUtmRawInformation = ssh.runCommand("RAW", 7000);
                //We need a second try
                if (string.IsNullOrEmpty(checkUtmRawInformation.Trim()) ||
                    !checkUtmRawInformation.Contains("Switched to RAW mode"))
                {

                    checkUtmRawInformation = ssh.runCommand("RAW", 7000);
                }

                    // The first attempt fails on any of these: cc denied, RAW command missing,
                    // wrong root password, or RAW mode not confirmed. An exception anywhere above
                    // also counts as a failure.
                    if ((checkUtmCCInformation.Contains("Permission denied") ||
                         checkUtmRawInformation.Contains("command not found") ||
                         suInformation.Contains("incorrect password")) ||
                        !checkUtmRawInformation.Contains("Switched to RAW mode"))
                    {
                        sshHasFailed = true;
                    }
                //we need a different approach, there seems to be a problem with our shell
            }
            catch (Exception)
            {
                sshHasFailed = true;
            }

            if (sshHasFailed)
            {
                try
                {
                    // The broken session is disposed before the retry. If ssh is null, the
                    // resulting exception is absorbed by the empty catch.
                    ssh.DisconnectAndDispose();
                    ssh = null;
                }
                catch (Exception)
                {
                }

                try
                {
                    // Second and last attempt, identical to the first, after a 10 s pause. A
                    // failure here is reported to the caller.
                    System.Threading.Thread.Sleep(10000);
                    //We use our own shell because we have to finish some stuff in the asto shell (no preview for
                    ssh = new Helpers.SSHWrapper.SSH(this.ip, this.username, this.password, keyFile, port, true, true);


                    //Init shell for SU and store the shell, just for closeing it, no other reason

                    try
                    {
                        ssh.connect();
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(10000);
                        ssh.connect();
                    }

                    System.Threading.Thread.Sleep(RETRYSLEEP);
                    ssh.runCommand("su", 7000);
                    string suInformation = ssh.runCommand(suPW, 9000);

                    //CC
                    string checkUtmCCInformation = ssh.runCommand("cc", 7000);
                    //We need a second try
                    if (string.IsNullOrEmpty(checkUtmCCInformation.Trim()) || !checkUtmCCInformation.Contains("MAIN"))
                    {
                        checkUtmCCInformation = ssh.runCommand("cc", 7000);
                    }

                    string checkUtmRawInformation = ssh.runCommand("RAW", 7000);
                    //We need a second try
                    if (string.IsNullOrEmpty(checkUtmRawInformation.Trim()) ||
                        !checkUtmRawInformation.Contains("Switched to RAW mode"))
                    {

                        checkUtmRawInformation = ssh.runCommand("RAW", 7000);
                    }

                    // Uses the same failure markers as the first attempt. On failure the shell
                    // stays in ssh and is disposed by the caller's final cleanup.
                    if (checkUtmCCInformation.Contains("Permission denied") ||
                        checkUtmRawInformation.Contains("command not found") ||
                        suInformation.Contains("incorrect password") ||
                        !checkUtmRawInformation.Contains("Switched to RAW mode"))
                    {
                        result.State = DataTypes.Agents.ResultState.ERROR;
                        log4.Debug("Error while initialization: " + checkUtmCCInformation);

                        result.addValue("sshConErr",
                            new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                        oldMessage.AppendLine(
                            "Connection via SSH was not possible! Please make sure all your entered data are correct (username, password)");
                    }
                }
                catch (Exception ex)
                {
                    // An exception during the second attempt also sets sshConErr and ERROR, with
                    // the same message as a failed check.
                    log4.Error("Astaro funcs, initialisation process", ex);
                    result.State = DataTypes.Agents.ResultState.ERROR;
                    result.addValue("sshConErr",
                        new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR));
                    oldMessage.AppendLine(
                        "Connection via SSH was not possible! Please make sure all your entered data are correct (username, password)");
                }
            }

            return result;
        }

        /// <summary>
        /// Get remote informations (for smart OCC) from Astaro
        /// </summary>
        /// <param name="ip">UTM IP</param>
        /// <param name="username">UTM Username</param>
        /// <param name="password">UTM Password</param>
        /// <param name="suPW">UTM root password</param>
        /// <param name="chosenInfo">depends on smart OCC page (health)</param>
        /// <param name="port">UTM optional port</param>
        /// <returns>KeyValue Set of defined items</returns>
        public Dictionary<string, string> getRemoteDataFromAstaro(string ip, string username, string password,
            string suPW, string keyFile, string chosenInfo, int port)
        {
            // Holds the name/state pairs for the area named by chosenInfo. The outer catch only
            // logs, so on failure the method returns whatever was added so far, possibly nothing.
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            // This method uses its own shell rather than the ssh field, so it does not depend on
            // or disturb a running check. The shell is disposed in finally.
            Helpers.SSHWrapper.SSH localShell = null;



            try
            {
                localShell = new Helpers.SSHWrapper.SSH(ip, username, password, keyFile, port, true, true);
                log4.Debug("Connect to UTM (remote)");

                localShell.connect();
                log4.Debug("Connected to UTM (remote)");
                // Enters root, cc and RAW mode with short waits. Unlike initSSH, the replies are
                // not inspected, so a failed step shows only through the later output.
                localShell.runCommand("su", 1000);
                localShell.runCommand(suPW, 1000);
                localShell.runCommand("cc", 1000);
                localShell.runCommand("RAW", 1000);
                log4.Debug("Shell init finished UTM (remote)");

                AstaroHealthObject health = new AstaroHealthObject();
                // The dashboard is read for every chosenInfo, because the apps and interface
                // branches take their data from it. The text is cut and rewritten as in
                // getDashboardDataPrepared, but without that method's retry.
                string dashboardContent = localShell.runCommand(ASTARO_DASHBOARD_DATA, 15000);
                int startPos = dashboardContent.IndexOf("{");
                int endPos = dashboardContent.LastIndexOf("}");
                // A length of endPos - startPos + 1 keeps both braces: for "ab{x}c", start 2 and
                // end 4 give "{x}". With no "{", IndexOf returns -1 and Substring throws, which
                // ends the call with an empty result.
                dashboardContent = dashboardContent.Substring(startPos, endPos - (startPos - 1));

                string dashboardInfoPrepared = dashboardContent;
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("=>", ":");
                // Removes each "#" followed by one digit. A longer number loses only the hash and
                // its first digit; for example, "#12" becomes "2".
                for (int i = 0; i < 10; i++)
                {
                    if (dashboardInfoPrepared.Contains("#" + i))
                    {
                        dashboardInfoPrepared = dashboardInfoPrepared.Replace("#" + i, "");
                    }
                }
                // Wraps every occurrence of undef in double quotes so the JSON parser reads it as
                // a string.
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("undef", "\"undef\"");

                health.fillDashboardData(dashboardInfoPrepared);

                #region Read Services

                // Application states map to "activated" for value 1 and to "deactivated" for
                // anything else. For a duplicate name, the first value is kept.
                if (chosenInfo == "apps")
                {
                    //Build up internal key value list for smart OCC
                    foreach (KeyValuePair<string, int> s in health.AppStatus.AvailableApplications)
                    {
                        string newVal = "deactivated";
                        if (s.Value == 1)
                        {
                            newVal = "activated";
                        }
                        if (!returnValue.ContainsKey(s.Key))
                        {
                            returnValue.Add(s.Key, newVal);
                        }
                    }
                }

                #endregion

                #region Read License

                else if (chosenInfo == "license")
                {

                    //2nd step, license info
                    string licensInfoResult = localShell.runCommand(ASTARO_LICENSE_DATA, 10000);
                    // Drops any text before the marker, so a brace earlier in the output cannot be
                    // taken as the start of the payload.
                    if (licensInfoResult.Contains("Calling Confd function get_license_info"))
                    {
                        licensInfoResult = licensInfoResult.Remove(0,
                            licensInfoResult.IndexOf("Calling Confd function get_license_info"));
                    }

                    startPos = licensInfoResult.IndexOf("{");
                    endPos = licensInfoResult.LastIndexOf("}");
                    licensInfoResult = licensInfoResult.Substring(startPos, endPos - (startPos - 1));
                    string licensInfoPrepared = licensInfoResult;
                    licensInfoPrepared = licensInfoPrepared.Replace("=>", ":");

                    for (int i = 0; i < 10; i++)
                    {
                        if (licensInfoPrepared.Contains("#" + i))
                        {
                            licensInfoPrepared = licensInfoPrepared.Replace("#" + i, "");
                        }
                    }

                    // Each line containing "$VAR1->" is blanked by replacing that exact line text
                    // with an empty string. This also removes identical text elsewhere, and the
                    // line break stays in place.
                    using (StringReader reader = new StringReader(licensInfoPrepared))
                    {
                        string line = string.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Contains("$VAR1->"))
                            {
                                licensInfoPrepared = licensInfoPrepared.Replace(line, string.Empty);
                            }
                        }
                    }

                    health.fillLicenseData(licensInfoPrepared);

                    foreach (AstaroNewLicenseObject licObj in health.NewLicenses)
                    {
                        if (!returnValue.ContainsKey(licObj.Name))
                        {
                            // License values are each ExpiryDate formatted by ToString in the
                            // current culture.
                            returnValue.Add(licObj.Name, licObj.ExpiryDate.ToString());
                        }
                    }

                }
                #endregion

                #region Read IPSec

                else if (chosenInfo == "ipsec")
                {

                    // Prepares the IPsec text like getIPSecDataPrepared, but inline and without
                    // that method's exception handling, so a malformed reply ends the call with an
                    // empty result.
                    string ipsecInfoResult = localShell.runCommand(ASTARO_IPSEC_DATA, 12000);

                    int pos1 = -1;
                    int pos2 = -1;

                    dashboardInfoPrepared = string.Empty;

                    if (ipsecInfoResult.Contains("Calling Confd function get_ipsec_status()"))
                    {
                        ipsecInfoResult = ipsecInfoResult.Remove(0,
                            ipsecInfoResult.IndexOf("Calling Confd function get_ipsec_status()"));
                    }

                    pos1 = ipsecInfoResult.IndexOf("{");
                    pos2 = ipsecInfoResult.LastIndexOf("}");
                    ipsecInfoResult = ipsecInfoResult.Substring(pos1, pos2 - (pos1 - 1));
                    dashboardInfoPrepared = ipsecInfoResult;
                    dashboardInfoPrepared = dashboardInfoPrepared.Replace("=>", ":");

                    for (int i = 0; i < 10; i++)
                    {
                        if (dashboardInfoPrepared.Contains("#" + i))
                        {
                            dashboardInfoPrepared = dashboardInfoPrepared.Replace("#" + i, "");
                        }
                    }

                    dashboardInfoPrepared = dashboardInfoPrepared.Replace("'", "\"");
                    dashboardInfoPrepared = dashboardInfoPrepared.Replace("undef", "\"undef\"");

                    string ipsecObjInfo = string.Empty;
                    health.fillIPSecData(dashboardInfoPrepared);

                    ipsecObjInfo = string.Empty;

                    // Clears the static map that getAstaroHealthInformation also uses, then
                    // refills it from this device's objects.
                    refIDToName.Clear();
                    try
                    {
                        ipsecObjInfo = localShell.runCommand(ASTARO_WEBADMIN_REF_IDS + " (\"ipsec_connection\")", 8000);
                        parseWebAdminObjects(ipsecObjInfo);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Can not handle ObjectREF,retry: " + ipsecObjInfo, ex);
                        System.Threading.Thread.Sleep(RETRYSLEEP);
                        try
                        {
                            parseWebAdminObjects(localShell.runCommand(ASTARO_WEBADMIN_REF_IDS + " (\"ipsec_connection\")", 8000));
                        }
                        catch (Exception ex2)
                        {
                            log4.Debug("Can not handle ObjectREF: " + ipsecObjInfo, ex2);
                        }
                    }

                    // Each tunnel maps its display name (or its Name when unmapped) to "OK" when
                    // AllEstablished holds, otherwise to "Error". If two tunnels share a display
                    // name, the first one wins.
                    foreach (KeyValuePair<string, AstaroIPSecTunnel> item in health.IpSecs)
                    {
                        string statusVal = "OK";
                        if (!item.Value.AllEstablished)
                        {
                            statusVal = "Error";
                        }
                        try
                        {
                            item.Value.WebAdminName = getWebAdminNameFromREFID(item.Value.Name);
                        }
                        catch (Exception) { }
                        if (!returnValue.ContainsKey(item.Value.WebAdminName))
                            returnValue.Add(item.Value.WebAdminName, statusVal);
                    }
                }

                #endregion

                #region Read openvpn

                else if (chosenInfo == "ovpn")
                {

                    // Passes localShell so the OpenVPN command runs on this method's shell. Any
                    // error there returns an empty string.
                    dashboardInfoPrepared = getOpenVPNSide2SidePrepared(localShell);

                    health.fillOpenVPNData(dashboardInfoPrepared);

                    foreach (KeyValuePair<string, AstaroOpenVPNTunnel> item in health.OpenVPNs)
                    {
                        if (!returnValue.ContainsKey(item.Key))
                            returnValue.Add(item.Key, item.Value.StatusMessage);
                    }

                }

                #endregion

                #region Read WLAN APS for smart OCC

                else if (chosenInfo == "wlanaps")
                {
                    // Access point names come from AstaroHealthObject.getWLANAPs applied to the
                    // prepared text, without filling a health object.
                    string wlanInfoResult = String.Empty;
                    wlanInfoResult = localShell.runCommand(ASTARO_WLAN_DATA, 12000);
                    if (wlanInfoResult.Contains("Calling Confd function get_wireless_status"))
                    {
                        wlanInfoResult = wlanInfoResult.Remove(0,
                            wlanInfoResult.IndexOf("Calling Confd function get_wireless_status"));
                    }

                    int pos1 = wlanInfoResult.IndexOf("{");
                    int pos2 = wlanInfoResult.LastIndexOf("}");
                    wlanInfoResult = wlanInfoResult.Substring(pos1, pos2 - (pos1 - 1));
                    string wirelessStatePrepared = wlanInfoResult;
                    wirelessStatePrepared = wirelessStatePrepared.Replace("=>", ":");

                    for (int i = 0; i < 10; i++)
                    {
                        if (wirelessStatePrepared.Contains("#" + i))
                        {
                            wirelessStatePrepared = wirelessStatePrepared.Replace("#" + i, "");
                        }
                    }

                    using (StringReader reader = new StringReader(wirelessStatePrepared))
                    {
                        string line = string.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Contains("$VAR1->"))
                            {
                                wirelessStatePrepared = wirelessStatePrepared.Replace(line, string.Empty);
                            }
                        }
                    }

                    wirelessStatePrepared = wirelessStatePrepared.Replace("undef", "\"undef\"");

                    // For duplicate access point names, the first value is kept.
                    foreach (KeyValuePair<string, string> i in AstaroHealthObject.getWLANAPs(wirelessStatePrepared))
                    {
                        if (!returnValue.ContainsKey(i.Key))
                            returnValue.Add(i.Key, i.Value);
                    }

                }

                #endregion

                #region Read Interfaces for smart OCC

                else
                {
                    // Fallback for any other chosenInfo: each interface name maps to
                    // "opState|linkState". Each side is "up" only for OperState.UP, so LINKUP or
                    // UNUSED shows as "down"; for example, OpState UP with LinkStatus UNUSED gives
                    // "up|down".
                    foreach (AstaroInterface ifc in health.Interfaces)
                    {
                        string stateOne = "down";
                        string stateTwo = "down";
                        if (ifc.OpState == (int)OperState.UP)
                        {
                            stateOne = "up";
                        }

                        if (ifc.LinkStatus == (int)OperState.UP)
                        {
                            stateTwo = "up";
                        }

                        // If two interfaces share a name, the first entry is kept.
                        if (!returnValue.ContainsKey(ifc.Name))
                            returnValue.Add(ifc.Name, stateOne + "|" + stateTwo);
                    }
                }
                #endregion


            }
            catch (Exception exc)
            {
                // Errors are logged with the chosen area, and the method still returns the
                // dictionary.
                log4.Error("Astaro getData for Remote, chosen info: " + chosenInfo, exc);
            }
            finally
            {
                try
                {
                    // Disposes the local shell even after an error; disconnect failures are
                    // ignored.
                    if (localShell != null)
                    {
                        localShell.DisconnectAndDispose();
                    }
                }
                catch (Exception) { }
            }

            return returnValue;
        }

        /// <summary>
        /// Prepares dashboard data and analyzes byte variables
        /// </summary>
        /// <returns>String which can directly consumed by Newtonsoft json lib</returns>
        private string getDashboardDataPrepared()
        {
            // A reply without a closing brace is taken as incomplete and fetched once more after 5
            // s, with a wait value of 25000 instead of 15000.
            string dashboardContent = ssh.runCommand(ASTARO_DASHBOARD_DATA, 15000);
            if (!dashboardContent.Contains("}"))
            {
                System.Threading.Thread.Sleep(RETRYSLEEP);
                dashboardContent = ssh.runCommand(ASTARO_DASHBOARD_DATA, 25000);
            }

            // Cuts from the first "{" to the last "}", both included. With no "{", Substring
            // throws, and the caller treats that as a failed attempt, retrying or falling back to
            // dashboardBuff.
            int startPos = dashboardContent.IndexOf("{");
            int endPos = dashboardContent.LastIndexOf("}");
            dashboardContent = dashboardContent.Substring(startPos, endPos - (startPos - 1));

            string dashboardInfoPrepared = dashboardContent;
            // Rewrites the key separator "=>" to the colon that JSON needs.
            dashboardInfoPrepared = dashboardInfoPrepared.Replace("=>", ":");
            for (int i = 0; i < 10; i++)
            {
                if (dashboardInfoPrepared.Contains("#" + i))
                {
                    dashboardInfoPrepared = dashboardInfoPrepared.Replace("#" + i, "");
                }
            }
            dashboardInfoPrepared = dashboardInfoPrepared.Replace("undef", "\"undef\"");

            AstaroHealthObject health = new AstaroHealthObject();

            return dashboardInfoPrepared;
        }

        /// <summary>
        /// Prepares license data
        /// </summary>
        /// <returns>String which can directly consumed by Newtonsoft json lib</returns>
        public string getLicenceDataPrepared()
        {

            // A blank or whitespace-only reply is fetched once more after 5 s.
            string licensInfoResult = ssh.runCommand(ASTARO_LICENSE_DATA, 10000);
            if (string.IsNullOrEmpty(licensInfoResult.Trim()))
            {
                System.Threading.Thread.Sleep(RETRYSLEEP);
                licensInfoResult = ssh.runCommand(ASTARO_LICENSE_DATA, 10000);
            }

            // Skips any text before the marker, so a brace earlier in the output is not used.
            if (licensInfoResult.Contains("Calling Confd function get_license_info"))
            {
                licensInfoResult = licensInfoResult.Remove(0, licensInfoResult.IndexOf("Calling Confd function get_license_info"));
            }

            int startPos = licensInfoResult.IndexOf("{");
            int endPos = licensInfoResult.LastIndexOf("}");
            // Unlike the other preparers, a failed cut is only logged. The reply continues through
            // the rewriting, so the caller receives uncut text instead of an exception.
            try
            {
                licensInfoResult = licensInfoResult.Substring(startPos, endPos - (startPos - 1));
            }
            catch (Exception ex)
            {
                log4.Debug("Error analyzing license: " + Environment.NewLine + licensInfoResult + Environment.NewLine + "Detailed Exception", ex);
            }
            string licensInfoPrepared = licensInfoResult;
            licensInfoPrepared = licensInfoPrepared.Replace("=>", ":");

            for (int i = 0; i < 10; i++)
            {
                if (licensInfoPrepared.Contains("#" + i))
                {
                    licensInfoPrepared = licensInfoPrepared.Replace("#" + i, "");
                }
            }

            // Blanks the lines containing "$VAR1->". The StringReader reads the text as it was
            // before any edits, while each replacement acts on licensInfoPrepared, so the content
            // of each matching line is removed wherever it occurs.
            using (StringReader reader = new StringReader(licensInfoPrepared))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("$VAR1->"))
                    {
                        licensInfoPrepared = licensInfoPrepared.Replace(line, string.Empty);
                    }
                }
            }

            return licensInfoPrepared;

        }

        /// <summary>
        /// Requests and returns prepared HA Info of Astaro UTM
        /// </summary>
        /// <returns>JS Object String</returns>
        public string getHADataPrepared()
        {
            int pos1 = 0;
            int pos2 = 0;

            //4th step get ha info

            string haInfoPrepared = string.Empty;
            // Uses the same cut, "=>" rewrite, "#digit" removal and $VAR1 line removal as the
            // license text, but leaves undef unquoted. A reply without braces makes Substring
            // throw, which getAstaroHealthInformation handles by retrying and then using haBuf.
            string haInfoContent = ssh.runCommand(ASTARO_HA_DATA, 8000);
            if (haInfoContent.Contains("Calling Confd function get_ha_status"))
            {
                haInfoContent = haInfoContent.Remove(0,
                    haInfoContent.IndexOf("Calling Confd function get_ha_status"));
            }

            pos1 = haInfoContent.IndexOf("{");
            pos2 = haInfoContent.LastIndexOf("}");
            haInfoContent = haInfoContent.Substring(pos1, pos2 - (pos1 - 1));
            haInfoPrepared = haInfoContent;
            haInfoPrepared = haInfoPrepared.Replace("=>", ":");

            for (int i = 0; i < 10; i++)
            {
                if (haInfoPrepared.Contains("#" + i))
                {
                    haInfoPrepared = haInfoPrepared.Replace("#" + i, "");
                }
            }

            using (StringReader reader = new StringReader(haInfoPrepared))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("$VAR1->"))
                    {
                        haInfoPrepared = haInfoPrepared.Replace(line, string.Empty);
                    }
                }
            }

            return haInfoPrepared;
        }

        /// <summary>
        /// Requests and returns prepared WLAN Info of Astaro UTM
        /// </summary>
        /// <returns>JS Object String</returns>
        public string getWLANDataPrepared()
        {
            // Builds the WLAN text in the same steps as the license text and also quotes undef.
            // Exceptions go to the caller's retry and wlanBuff fallback.
            string result = ssh.runCommand(ASTARO_WLAN_DATA, 12000);
            if (result.Contains("Calling Confd function get_wireless_status"))
            {
                result = result.Remove(0, result.IndexOf("Calling Confd function get_wireless_status"));
            }

            int pos1 = result.IndexOf("{");
            int pos2 = result.LastIndexOf("}");
            result = result.Substring(pos1, pos2 - (pos1 - 1));
            string wlanPrepared = result;
            wlanPrepared = wlanPrepared.Replace("=>", ":");

            for (int i = 0; i < 10; i++)
            {
                if (wlanPrepared.Contains("#" + i))
                {
                    wlanPrepared = wlanPrepared.Replace("#" + i, "");
                }
            }

            using (StringReader reader = new StringReader(wlanPrepared))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("$VAR1->"))
                    {
                        wlanPrepared = wlanPrepared.Replace(line, string.Empty);
                    }
                }
            }

            wlanPrepared = wlanPrepared.Replace("undef", "\"undef\"");

            return wlanPrepared;
        }

        /// <summary>
        /// Requests and returns prepared ATP Info of Astaro UTM
        /// </summary>
        /// <returns>JS Object String</returns>
        public string getATPDataPrepared()
        {
            // Same steps as the WLAN preparer. Text before the marker is dropped only when that
            // exact marker appears; otherwise the cut starts at the first "{" of the whole reply.
            string result = ssh.runCommand(ASTARO_ATP_DATA, 12000);
            if (result.Contains("Calling Confd function get_atpreport_recent_infected()"))
            {
                result = result.Remove(0, result.IndexOf("Calling Confd function get_atpreport_recent_infected()"));
            }

            int pos1 = result.IndexOf("{");
            int pos2 = result.LastIndexOf("}");
            result = result.Substring(pos1, pos2 - (pos1 - 1));
            string atpPrepared = result;
            atpPrepared = atpPrepared.Replace("=>", ":");


            for (int i = 0; i < 10; i++)
            {
                if (atpPrepared.Contains("#" + i))
                {
                    atpPrepared = atpPrepared.Replace("#" + i, "");
                }
            }

            using (StringReader reader = new StringReader(atpPrepared))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("$VAR1->"))
                    {
                        atpPrepared = atpPrepared.Replace(line, string.Empty);
                    }
                }
            }

            atpPrepared = atpPrepared.Replace("undef", "\"undef\"");

            return atpPrepared;
        }

        /// <summary>
        /// Requests and returns prepared IPSec Info of Astaro UTM
        /// </summary>
        /// <returns>JS Object String</returns>
        public string getIPSecDataPrepared()
        {
            // Starts empty and is returned empty when any step throws, since the exception is
            // logged here and not rethrown.
            string dashboardInfoPrepared = string.Empty;


            try
            {
                string ipsecInfoResult = ssh.runCommand(ASTARO_IPSEC_DATA, 12000);

                int pos1 = -1;
                int pos2 = -1;

                if (ipsecInfoResult.Contains("Calling Confd function get_ipsec_status()"))
                {
                    ipsecInfoResult = ipsecInfoResult.Remove(0,
                        ipsecInfoResult.IndexOf("Calling Confd function get_ipsec_status()"));
                }


                pos1 = ipsecInfoResult.IndexOf("{");
                pos2 = ipsecInfoResult.LastIndexOf("}");
                ipsecInfoResult = ipsecInfoResult.Substring(pos1, pos2 - (pos1 - 1));
                dashboardInfoPrepared = ipsecInfoResult;
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("=>", ":");

                for (int i = 0; i < 10; i++)
                {
                    if (dashboardInfoPrepared.Contains("#" + i))
                    {
                        dashboardInfoPrepared = dashboardInfoPrepared.Replace("#" + i, "");
                    }
                }

                // IPsec text also has its single quotes turned into double quotes, as JSON strings
                // require. This also changes apostrophes inside values.
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("'", "\"");
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("undef", "\"undef\"");
            }
            catch (Exception ex)
            {
                log4.Debug("Astaro/Sophos ipsec", ex);
            }

            return dashboardInfoPrepared;
        }

        /// <summary>
        /// Fills refIDToName from a get_objects reply. It cuts from the first "[" to the last "]",
        /// applies the IPsec rewrites, then parses a JSON array whose items carry "ref" and
        /// data.name. Malformed text or a missing field throws to the caller, which retries once;
        /// entries added before the throw stay in the map.
        /// </summary>
        public static void parseWebAdminObjects(string objCont)
        {
            int pos1 = -1;
            int pos2 = -1;

            if (objCont.Contains("Calling Confd function get_objects(\"ipsec_connection\")"))
            {
                objCont = objCont.Remove(0,
                    objCont.IndexOf("Calling Confd function get_objects(\"ipsec_connection\")"));
            }

            pos1 = objCont.IndexOf("[");
            pos2 = objCont.LastIndexOf("]");
            objCont = objCont.Substring(pos1, pos2 - (pos1 - 1));
            objCont =  objCont.Replace("=>", ":");
            for (int i = 0; i < 10; i++)
            {
                if (objCont.Contains("#" + i))
                {
                    objCont = objCont.Replace("#" + i, "");
                }
            }

            objCont = objCont.Replace("'", "\"");
            objCont = objCont.Replace("undef", "\"undef\"");

            // Known reference IDs are not overwritten, so after a retry the first name stored
            // stays.
            foreach (JObject j in JArray.Parse(objCont))
            {
                string webadminName = ((JValue)j["data"]["name"]).Value.ToString();
                string refID = ((JValue)j["ref"]).Value.ToString();

                //save ref ids fro webadmin names
                if (!refIDToName.ContainsKey(refID))
                {
                    refIDToName.Add(refID, webadminName);
                }
            }

        }

        /// <summary>
        /// Translates a reference ID through refIDToName and returns the input unchanged when it is
        /// unknown. A null ID makes ContainsKey throw ArgumentNullException, which is logged, and
        /// null is returned.
        /// </summary>
        public static string getWebAdminNameFromREFID(string refID)
        {
            string returnValue = refID;

            try
            {
                if (refIDToName.ContainsKey(refID))
                {
                    returnValue = refIDToName[refID];
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Astaro/Sophos translateREFID", ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Searches the tunnels one by one for an exact WebAdminName match, skipping null or empty
        /// names. An empty dictionary gives false, and so does a null one, whose exception is
        /// swallowed.
        /// </summary>
        public bool ipSecContainsWebAdminName(Dictionary<string, AstaroIPSecTunnel> tunnels, string webAdminName)
        {
            bool returnValue = false;

            try
            {
                foreach (KeyValuePair<string, AstaroIPSecTunnel> item in tunnels)
                {
                    if (!string.IsNullOrEmpty(item.Value.WebAdminName) && item.Value.WebAdminName == webAdminName)
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
            catch (Exception)
            { }
            return returnValue;
        }

        /// <summary>
        /// Uses localShell when given, otherwise the ssh field from initSSH. The reply is cut and
        /// rewritten like the IPsec text. Any exception is logged and yields an empty string, so
        /// callers get "" instead of an error.
        /// </summary>
        public string getOpenVPNSide2SidePrepared(Helpers.SSHWrapper.SSH localShell)
        {
            string dashboardInfoPrepared = string.Empty;
            try
            {
                string ovpnInfoResult = string.Empty;
                if (localShell == null)
                {
                    ovpnInfoResult = ssh.runCommand(ASTARO_OPENVPN_DATA, 12000);
                }
                else
                {
                    ovpnInfoResult = localShell.runCommand(ASTARO_OPENVPN_DATA, 12000);

                }

                int pos1 = -1;
                int pos2 = -1;

                if (ovpnInfoResult.Contains("Calling Confd function get_openvpn_s2s_status()"))
                {
                    ovpnInfoResult = ovpnInfoResult.Remove(0,
                        ovpnInfoResult.IndexOf("Calling Confd function get_openvpn_s2s_status()"));
                }

                pos1 = ovpnInfoResult.IndexOf("{");
                pos2 = ovpnInfoResult.LastIndexOf("}");
                ovpnInfoResult = ovpnInfoResult.Substring(pos1, pos2 - (pos1 - 1));
                dashboardInfoPrepared = ovpnInfoResult;
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("=>", ":");

                for (int i = 0; i < 10; i++)
                {
                    if (dashboardInfoPrepared.Contains("#" + i))
                    {
                        dashboardInfoPrepared = dashboardInfoPrepared.Replace("#" + i, "");
                    }
                }

                dashboardInfoPrepared = dashboardInfoPrepared.Replace("'", "\"");
                dashboardInfoPrepared = dashboardInfoPrepared.Replace("undef", "\"undef\"");
            }
            catch (Exception ex)
            {
                log4.Debug("Astaro/Sophos openvpn", ex);
            }

            return dashboardInfoPrepared;
        }

        /// <summary>
        /// Stores the current time under atpDate in the sensor database, which the next check reads
        /// back as the ATP compare date. Failures, including a null db, are only logged.
        /// </summary>
        public void setATPDate(SensorDB db)
        {
            try
            {
                db.saveInDB("atpDate", DateTime.Now.ToString());
                log4.Debug("Saved ATP Date: " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                log4.Debug("Setting ATP date failed", ex);
            }
        }

        /// <summary>
        /// Lists the optional test names. They must match the strings tested with
        /// usedOptionalTests.Contains exactly, because that comparison is case-sensitive.
        /// </summary>
        public List<string> getAllOptionalTests()
        {
            return new List<string>() {"WLAN", "RED", "AGENT", "ATP", "FIRMWARE-UPDATES"};
        }
    }
}
