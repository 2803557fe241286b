/*
 * Checks a firewall appliance's health over SSH, with SNMP for the oldest command set, and folds
 * every finding into one Result plus a plain-text report. getSecurePointHealth parses the caller's
 * selection lists, pings the device, opens the shared SSH session, detects the command set, runs
 * each enabled section in turn, and finally sends exit and disposes the session. Each helper sends
 * one CLI command, cuts off the echoed command and everything from the first "**", then reads the
 * pipe- or semicolon-separated table that remains. The ssh, snmp, ip and versionDetected fields
 * are shared, so helpers called without credentials must follow a connect and a version detection.
 */
using log4net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.SSHWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.SecurePointHealthAgent
{
    /// <summary>
    /// One instance holds a single SSH session, SNMP client and detected version in fields that
    /// every method reads and several overwrite. Calls on the same instance therefore run against
    /// whatever session and version the last connecting call left behind, and a second
    /// getSecurePointHealth on the same instance starts with the versionDetected value of the first
    /// run rather than Undefined.
    /// </summary>
    public class SecurePointFuncsV2
    {
        /// <summary>
        /// The logger is static and named after SecurePointHealthAgent rather than this class, so
        /// every line logged here appears under the agent's logger name and is shared by all
        /// instances.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(SecurePointHealthAgent));

        /// <summary>
        /// Report text for the current getSecurePointHealth run. It is replaced at the start of
        /// each run, isSNMPWorkingOnSecurePoint appends its hints to it as well, and at the very
        /// end its whole text becomes result.Message.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Shared session, null until getSecurePointHealth or a getter that receives full
        /// credentials creates it. Getters called with empty credentials go straight to
        /// ssh.isConnected(); while ssh is null that raises a NullReferenceException, which the
        /// getters with their own catch turn into an empty result, while getSystemInfo has no catch
        /// of its own and lets it reach the caller.
        /// </summary>
        SSH ssh = null;
        /// <summary>
        /// Created only in getSecurePointHealth once the ping step has passed, so the SNMP helpers
        /// used for the V10 command set must run after that point in the same run.
        /// </summary>
        SNMP snmp;

        /// <summary>
        /// Copy of the device address taken at the start of getSecurePointHealth. getUptimeViaSNMP
        /// and getPerformanceInfosViaSNMP take no parameters and resolve this field; every method
        /// with an ip parameter sees its parameter instead of this field.
        /// </summary>
        string ip = string.Empty;
        string username = string.Empty;
        string password = string.Empty;

        /// <summary>
        /// Commands of the V10 command set. Each helper removes the echo of its own command only
        /// when the response contains this exact text, so the strings here are both what is sent
        /// and what is searched for in the answer.
        /// </summary>
        const string CMD_APP_V10 = "show application";
        const string CMD_RULE_V10 = "show rule";
        const string CMD_STATUS_V10 = "show status";
        const string CMD_VIRUS_INFO_V10 = "show virusscan";
        const string CMD_CLUSTER_V10 = "show cluster";
        const string CMD_INTERFACES_V10 = "show interface";
        const string CMD_IPSEC_V10 = "show ipsec_status";

        /// <summary>
        /// Commands shared by V11, V11_7 and V12, which use one syntax. detectSecurePointVersion
        /// also sends CMD_STATUS_V11 to read the version number that decides between V11, V11_7 and
        /// V12.
        /// </summary>
        const string CMD_STATUS_V11 = "system info";
        const string CMD_CLUSTER_V11 = "cluster info";
        const string CMD_INTERFACES_V11 = "interface get";
        const string CMD_APP_V11 = "appmgmt status";
        const string CMD_IPSEC_V11 = "ipsec status";
        const string CMD_OVPN_V11 = "openvpn status";
        const string CMD_OVPN_CLIENTS_V11 = "openvpn get";
        /// <summary>
        /// Sent only while versionDetected is V12; getWireguardConnections does nothing for any
        /// other version and returns an empty dictionary.
        /// </summary>
        const string CMD_WG_CLIENTS_V12 = "wireguard peer get";

        /// <summary>
        /// Mail queue and upgrade commands; getQueueItems and getSystemInfo send them only for V11
        /// and later, so V10 runs never read a queue, upgrade info or upgrade hints.
        /// </summary>
        const string CMD_QUEUE_V11 = "mail queue get";
        const string CMD_UPDATE_V11 = "system upgrade info";
        const string CMD_UPDATE_HINT_V11 = "system upgrade hint";

        /// <summary>
        /// Firewall rule listing read by getAnyRules, whose cleaned text
        /// RuleItem.getRulesFromSSHResponse turns into rule objects for the rule section.
        /// </summary>
        const string CMD_RULE_GET_V11 = "rule get";
        /// <summary>
        /// Sent once at the end of getSecurePointHealth before the session is disposed; a failure
        /// to send it is only logged.
        /// </summary>
        const string EXIT = "exit";
        /// <summary>
        /// Used in three roles: as the timeout passed to most runCommand calls, as the Thread.Sleep
        /// pause before the second ipsec attempt in getIPSecStatus, and as the timeout argument of
        /// the SNMP walk in the alternative RAM check.
        /// </summary>
        const int RETRY = 10000;

        /// <summary>
        /// Polled with a single SNMP get in getPerformanceInfosViaSNMP and parsed as an
        /// invariant-culture number to give the V10 CPU load.
        /// </summary>
        const string CPU_LOAD_5MINUTE = ".1.3.6.1.4.1.2021.10.1.3.2";

        /// <summary>
        /// Storage table walked for the RAM percentage. STOR_DESC, STOR_SIZE and STOR_USED are
        /// column prefixes inside it: the alternative RAM check matches descriptions by prefix and
        /// finds size and used values by appending "." and the row index.
        /// </summary>
        const string STORAGE_TABLE = ".1.3.6.1.2.1.25.2.3";
        const string STOR_DESC = ".1.3.6.1.2.1.25.2.3.1.3";
        const string STOR_SIZE = ".1.3.6.1.2.1.25.2.3.1.5";
        const string STOR_USED = ".1.3.6.1.2.1.25.2.3.1.6";

        /// <summary>
        /// Read as TimeTicks by getUptimeViaSNMP with the "public" community and turned into a
        /// TimeSpan.
        /// </summary>
        const string UPTIME = ".1.3.6.1.2.1.25.1.1.0";


        /// <summary>
        /// Status text that getInterfaces substitutes when the state column holds a plain number.
        /// The interface section compares against this exact text and reports such interfaces as
        /// Info, not as failures.
        /// </summary>
        const string NOSTATUS = "no status available";

        /// <summary>
        /// Value of the type column that marks a row whose state getInterfaces reads from the end
        /// of the row instead of from the state column.
        /// </summary>
        const string WIREGUARD = "WIREGUARD";
        /// <summary>
        /// Starts Undefined, which makes getSecurePointHealth run detection. Getters given full
        /// credentials overwrite it and, in their finally blocks, put it back to Undefined;
        /// getSystemInfo can raise V11 to V11_7 in the middle of a run, which changes how every
        /// later section of that run parses output and matches tunnel names.
        /// </summary>
        SecurePointVersion versionDetected = SecurePointVersion.Undefined;

        /// <summary>
        /// Runs the whole check and returns the same Result it was given after adding keyed values.
        /// Any failing check sets result.State to Error, and every section after initialisation
        /// runs only if the state was still Ok after the ping and SSH steps. A value of -1 for
        /// cpuLoadThreshold, minDaysBeforeLicenseExpires or maxDaysWithoutABackup turns that check
        /// into information only, and an empty selection list skips its section entirely.
        /// </summary>
        public Result getSecurePointHealth(string ip, string username, string password, string usedInterfacesRaw, string usedAppsRaw, string usedTunnelsRaw, string usedOpenVPNServersRaw, string openVPNClientsRaw, string wireguardConnectionsString, int cpuLoadThreshold, bool checkPatterns, bool checkMailQueue, int maxMailQueue, bool alertUpgrade, double maxDaysWithoutABackup, int minDaysBeforeLicenseExpires, string alertAnyRules, string ignoredRulesRaw, bool ignorePingCheck, int intervalTime, Result result)
        {
            // Reset so a reused instance never carries the text of a previous run into this
            // report; the heading lines are the first two lines of every report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Securepoint Overview");
            oldMessage.AppendLine("-------------------------------------------------");

            // The lists start empty so they stay definitely assigned and empty when parsing
            // throws; in that case the outer catch marks the run as failed and every later section
            // is skipped anyway.
            List<string> usedInterfaces = new List<string>();
            List<string> usedApps = new List<string>();
            List<string> usedTunnels = new List<string>();
            List<string> usedOpenVPNServersNames = new List<string>();
            List<string> usedOpenVPNClientsNames = new List<string>();
            List<string> usedWireguardsNames = new List<string>();
            List<string> ignoredRuleDescriptions = new List<string>();

            try
            {
                // Each raw selection becomes a list of names that later sections match exactly.
                // ignoredRuleDescriptions entries must have the form id|-|source|-|destination to
                // match the keys built in the rule section.
                usedInterfaces = OCCRemoteListParser.parseRemoteList(usedInterfacesRaw);
                usedApps = OCCRemoteListParser.parseRemoteList(usedAppsRaw);
                usedTunnels = OCCRemoteListParser.parseRemoteList(usedTunnelsRaw);
                usedOpenVPNServersNames = OCCRemoteListParser.parseRemoteList(usedOpenVPNServersRaw);
                usedOpenVPNClientsNames = OCCRemoteListParser.parseRemoteList(openVPNClientsRaw);
                usedWireguardsNames = OCCRemoteListParser.parseRemoteList(wireguardConnectionsString);
                ignoredRuleDescriptions = OCCRemoteListParser.parseRemoteList(ignoredRulesRaw);

            
                // The address is copied because the SNMP helpers take no parameters and read the
                // field; the parameters shadow the fields inside this method, hence the this.
                // prefix.
                this.ip = ip;
                this.username = username;
                this.password = password;

                // A container is created only when the caller passed none, with 100 and percent as
                // its settings; a caller-supplied container is kept, and the CPU and RAM readings
                // are written into whichever one is present.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(100, MeasurementUnit.Percent);
                }


                // Logging in as root only adds an Info value and never changes the state. ToLower
                // runs on the username directly, so a null username throws here and ends in the
                // outer catch as unknownInitErr.
                if(username.ToLower().Equals("root"))
                {
                    ResultValue userRootInfo = new ResultValue(ResultState.Info);
                    result.addValue("rootAsUser", userRootInfo);
                }

                // Intervals of 1 to 4 add an Info hint and a report line; 0 and negative values
                // are not flagged, and 5 or more pass silently.
                if (intervalTime > 0 && intervalTime < 5)
                {
                    oldMessage.AppendLine("INFORMATION: Please use an interval from at least 5 minutes");
                    result.addValue("intervalShort", new ResultValue(ResultState.Info));
                }

                // With the ping check on, three failed attempts set Error. Because the SSH block
                // below needs an Ok state, no session is opened and the run goes straight to
                // cleanup with the ping message as the report.
                if (!ignorePingCheck)
                {
                    // pingDevice gets 3 attempts and 5000 as its last argument; the count in the
                    // message below is written out separately and must be kept in step with the
                    // first argument by hand.
                    if (!Network.pingDevice(ip, 3, 5000))
                    {
                        oldMessage.AppendLine("Device seems to be offline ( ping failed " + 3 + " times )");
                        result.State = ResultState.Error;
                        ResultValue ovPing = new ResultValue(ResultState.Error);
                        ovPing.addValue("times", 3);
                        result.addValue("pingFail", ovPing);
                    }
                }

                // This state test also skips the connection when the caller passes in a Result
                // whose state is already not Ok, so such a Result comes back with only the
                // heading, the optional hints and the final report.
                if (result.State == ResultState.Ok)
                {
                    // A fresh SNMP client is created for every run that passes the ping step,
                    // before the SSH session exists.
                    snmp = new SNMP(2);

                    // Opens the session that every getter called without credentials reuses for
                    // the rest of the run; it stays open until the cleanup block at the end.
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true);

                    try
                    {
                        log4.Debug("Connecting via normal sensor call");
                        ssh.connect();
                        log4.Debug("Connected via normal sensor call");

                        // Detection happens only while the version is Undefined, so later runs on
                        // the same instance keep the version found first and also skip the SNMP
                        // reachability check below.
                        if (versionDetected == SecurePointVersion.Undefined)
                        {
                            versionDetected = detectSecurePointVersion();
                            log4.Debug("Detected version: " + versionDetected.ToString());

                            // Without a known command set no parser applies, so the run is marked
                            // Error with versionErr and every later section is skipped by the
                            // state check.
                            if(versionDetected == SecurePointVersion.Undefined)
                            {
                                oldMessage.AppendLine("---No Securepoint version detected. We are currently support V10 and V11 of the SecurePoint appliance");
                                result.State = ResultState.Error;
                                result.addValue("versionErr", new ResultValue(ResultState.Error));
                            } else
                            {
                                // Only the V10 command set reads CPU, RAM and uptime over SNMP.
                                // When SNMP cannot reach the device, isSNMPWorkingOnSecurePoint
                                // only adds Info hints and report lines, leaving the state Ok, and
                                // the run continues with SSH readings.
                                if (versionDetected == SecurePointVersion.V10)
                                {
                                    if (!snmp.isPossible(ip))
                                    {
                                        // isSNMPWorkingOnSecurePoint returns the same Result it
                                        // was given, so the assignment keeps result pointing at
                                        // the object the caller will receive.
                                        result = isSNMPWorkingOnSecurePoint(result);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failed connect or detection marks the run as failed with sshConErr;
                        // the message set here is replaced by the report text when the method
                        // returns, so it never reaches the caller as such.
                        log4.Error("Securepoint funcs, initialisation process", ex);

                        result.State = ResultState.Error;
                        result.addValue("sshConErr", new ResultValue(ResultState.Error));
                        result.Message = "Connection via SSH was not possible! Please make sure all your entered data are correct (username, password)";
                    }

                }

            }
            catch (Exception ex)
            {

                // Reached when list parsing, the ping, or anything else before the SSH block
                // throws; the SSH block has its own catch. This message too is replaced by the
                // report at the end.
                log4.Error("Securepoint funcs, initialisation process", ex);

                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "Initialisation of our SecurePoint check has failed";
            }

            // Every following section runs only when initialisation left the state Ok; otherwise
            // the method goes directly to the cleanup block.
            if (result.State == ResultState.Ok) {

                try
                {

                    // Set when the appliance reports an unchanged password; it stops the cluster
                    // section and every section after it, which log a single debug line instead.
                    bool uniloginUsed = false;

                    try
                    {
                        // getSystemInfo is the first call that reads data over the shared session.
                        // If it throws, the catch below marks Error and adds noSysInfo, but
                        // uniloginUsed stays false, so the remaining sections still run.
                        SecurePointSystemInfo sspsystemInfo = getSystemInfo();

                        // Only the V11-and-later branch of getSystemInfo sets PasswordChanged to
                        // false, when the status text contains "password unchanged"; on that
                        // branch no other field is filled, so only passNotChanged is reported.
                        if (!sspsystemInfo.PasswordChanged)
                        {
                            uniloginUsed = true;
                            result.State = ResultState.Error;
                            result.addValue("passNotChanged", new ResultValue(ResultState.Error));
                        }

                        // At this point the state is Ok unless the unchanged-password case just
                        // set Error, so the system block is skipped exactly in that case.
                        if(result.State == ResultState.Ok)
                        {
                            try
                            {
                                // The version gets its own Info value separate from sysInfo; any
                                // failure while adding it is ignored so the rest of the system
                                // block still runs.
                                ResultValue v = new ResultValue(ResultState.Info);
                                v.addValue("vers", sspsystemInfo.Version);
                                result.addValue("versionInfo", v);
                            } catch(Exception)
                            {

                            }

                            // Collects every system-level reading as keyed values. haveToAlert
                            // tracks whether any of them failed and decides the summaryState of
                            // this value at the end, while result.State is set at each failure
                            // directly.
                            ResultValue systemInfo = new ResultValue(ResultState.Info);
                            bool haveToAlert = false;
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("System Information:");
                            oldMessage.AppendLine("------------------------------------");

                            // The version line and value are only added when the version text is
                            // not empty.
                            if (sspsystemInfo.Version != string.Empty)
                            {
                                oldMessage.AppendLine("--Version: " + sspsystemInfo.Version);
                                systemInfo.addValue("version", sspsystemInfo.Version);
                            }

                            // UpdateVersions is read as [current release, available release]. A
                            // null or too-short array throws inside this try, which only logs at
                            // debug level, so no updates value is added and the state is
                            // unchanged.
                            if (alertUpgrade)
                            {
                                try
                                {
                                    Version currentRelease = sspsystemInfo.UpdateVersions[0];
                                    Version availableUpdateInfo = sspsystemInfo.UpdateVersions[1];
                                    ResultValue updInfo = new ResultValue(ResultState.Info);
                                    bool updateAlert = false;

                                    // The comparison needs both versions; when either is null no
                                    // availUpd value is written, but the hint flags below are
                                    // still checked.
                                    if (currentRelease != null && availableUpdateInfo != null)
                                    {
                                        // System.Version compares Major, Minor, Build and Revision
                                        // in turn: with 12.5.1 installed and 12.6.0 offered, the
                                        // minor part 6 beats 5, the run becomes Error and
                                        // isUpdAvail is set to 1. Equal versions, or an installed
                                        // version above the offered one, count as no update.
                                        if (availableUpdateInfo > currentRelease)
                                        {
                                            result.State = ResultState.Error;
                                            oldMessage.AppendLine("--ERROR: Update available to version " + availableUpdateInfo.ToString());
                                            updateAlert = true;
                                            updInfo.addValue("availUpdState", ResultState.Error);
                                            updInfo.addValue("isUpdAvail", 1);
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--OK: No update available");
                                            updInfo.addValue("availUpdState", ResultState.Ok);
                                        }
                                        updInfo.addValue("availUpd", availableUpdateInfo.ToString());
                                    }

                                    // The hint text is searched for three substrings independently
                                    // and case-sensitively, so one hint can raise several flags at
                                    // once, each with its own key, and every match sets the state
                                    // to Error.
                                    if (!string.IsNullOrEmpty(sspsystemInfo.UpdateFlags))
                                    {
                                        bool updateHintFound = false;
                                        if (sspsystemInfo.UpdateFlags.Contains("finalize"))
                                        {
                                            result.State = ResultState.Error;
                                            updateHintFound = true;
                                            updInfo.addValue("updNeedFinal", 1);
                                            oldMessage.AppendLine("--ERROR: Update need finalize");
                                        }
                                        if (sspsystemInfo.UpdateFlags.Contains("eula"))
                                        {
                                            result.State = ResultState.Error;
                                            updateHintFound = true;
                                            updInfo.addValue("updNeedEula", 1);
                                            oldMessage.AppendLine("--ERROR: Update need eula");
                                        }
                                        if (sspsystemInfo.UpdateFlags.Contains("privacy"))
                                        {
                                            result.State = ResultState.Error;
                                            updateHintFound = true;
                                            updInfo.addValue("updNeedPrivacy", 1);
                                            oldMessage.AppendLine("--ERROR: Update need privacy");
                                        }

                                        // Any hint found counts as an update alert, which gives
                                        // the updates value an Error summary alongside the
                                        // individual flags.
                                        if (updateHintFound)
                                        {
                                            updateAlert = true;
                                            updInfo.addValue("updHintState", ResultState.Error);
                                            oldMessage.AppendLine("--ERROR: Update hint found");
                                        }
                                    }

                                    // The updates summary is Error when either a newer release or
                                    // a hint was found, and Ok otherwise; the value is added in
                                    // both cases.
                                    if (updateAlert)
                                    {
                                        result.State = ResultState.Error;
                                        updInfo.addValue("summaryState", ResultState.Error);
                                    }
                                    else
                                    {
                                        updInfo.addValue("summaryState", ResultState.Ok);
                                    }

                                    result.addValue("updates", updInfo);
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("SecurePoint Health, updateState", ex);
                                }
                            }

                            // A threshold of -1 records the load as Info without any comparison
                            // and without rounding, both in the measurement values and in sysInfo.
                            if (cpuLoadThreshold == -1)
                            {
                                oldMessage.AppendLine("--INFO: System Load Average is " + sspsystemInfo.sysAverage + " %");
                                systemInfo.addValue("cpuState", ResultState.Info);
                                result.MeasurementValues.setValue("CPU usage", sspsystemInfo.sysAverage);
                                systemInfo.addValue("cpuStateStr", sspsystemInfo.sysAverage);
                            }
                            else
                            {
                                // -1 is the initial value in getSystemInfo's array, so it stands
                                // for a load that was never read; with a threshold set, such a
                                // value is neither compared nor recorded.
                                if (sspsystemInfo.sysAverage != -1)
                                {
                                    // The load is rounded to one decimal before comparing: 85.26
                                    // becomes 85.3, and with a threshold of 80 the run becomes
                                    // Error with "( over 80 )" in the report. A load exactly equal
                                    // to the threshold passes, because the test is strictly
                                    // greater.
                                    sspsystemInfo.sysAverage = Math.Round(sspsystemInfo.sysAverage, 1);

                                    if (sspsystemInfo.sysAverage > cpuLoadThreshold)
                                    {
                                        result.State = ResultState.Error;
                                        systemInfo.addValue("cpuState", ResultState.Error);
                                        haveToAlert = true;
                                        oldMessage.AppendLine("--ERROR: System Load Average is " + sspsystemInfo.sysAverage + " % ( over "+cpuLoadThreshold+" )");
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("--OK: System Load Average is " + sspsystemInfo.sysAverage + " %");
                                        systemInfo.addValue("cpuState", ResultState.Ok);
                                    }
                                    result.MeasurementValues.setValue("CPU usage", sspsystemInfo.sysAverage);
                                    systemInfo.addValue("cpuStateStr", sspsystemInfo.sysAverage);
                                }
                            }

                            // RAM uses a fixed limit of 90 percent and the same -1 marker for a
                            // missing reading: 90.0 passes, 90.1 fails. The value is always
                            // recorded once it is not -1.
                            if (sspsystemInfo.RamUsage != -1)
                            {
                                if (sspsystemInfo.RamUsage > 90)
                                {
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--ERROR: RAM usage is " + sspsystemInfo.RamUsage + " % ( over 90 )");
                                    systemInfo.addValue("ramState", ResultState.Error);
                                    haveToAlert = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: RAM usage is " + sspsystemInfo.RamUsage + " %");
                                    systemInfo.addValue("ramState", ResultState.Ok);
                                }
                                result.MeasurementValues.setValue("RAM usage", sspsystemInfo.RamUsage);
                                systemInfo.addValue("ramStateStr", sspsystemInfo.RamUsage);
                            }

                            // Set when the license reports a VPN-gateway-only device; it turns off
                            // the pattern and backup checks further down.
                            bool vpnGatewayX = false;

                            List<string> unsupportedFeatures = new List<string>();

                            try
                            {
                                // A failure to read restrictions is only logged at debug level,
                                // leaving the list empty, so every feature is then treated as
                                // available.
                                unsupportedFeatures = getUnsupportedFeatures();

                                log4.Debug("Unsupported count: " + unsupportedFeatures.Count);
                                foreach(var f in unsupportedFeatures)
                                {
                                    log4.Debug("Feature:"+f+"||");
                                }
                            }
                            catch (Exception ex)
                            {

                                log4.Debug("SecurePoint Health, unssp", ex);
                            }

                            // The expiration and uptime reports sit inside this block, so an empty
                            // license status also hides the license expiration and the uptime.
                            if (sspsystemInfo.LicenseStatus != string.Empty)
                            {
                                // A VPN-gateway license is reported as Info and is not judged; the
                                // exact upper-case text is required.
                                if (sspsystemInfo.LicenseStatus == "VPN GATEWAY")
                                {
                                    oldMessage.AppendLine("--This Securepoint is us as a vpn gateway only!");
                                    systemInfo.addValue("licState", ResultState.Info);
                                    vpnGatewayX = true;

                                }
                                else if (sspsystemInfo.LicenseStatus != "OK" && sspsystemInfo.LicenseStatus != "yes")
                                {                                    
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--ERROR: License status is " + sspsystemInfo.LicenseStatus);
                                    systemInfo.addValue("licState", ResultState.Error);
                                    haveToAlert = true;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: License status is " + sspsystemInfo.LicenseStatus);
                                    systemInfo.addValue("licState", ResultState.Ok);
                                }

                                systemInfo.addValue("licStateStr", sspsystemInfo.LicenseStatus);

                                // DateTime.MinValue stands for an expiration that was not parsed.
                                // Math.Round without a mode rounds halves to even, so 10.6
                                // remaining days become 11 and 2.5 become 2; the count uses local
                                // time via DateTime.Now.
                                if (sspsystemInfo.LicenseExpiration != DateTime.MinValue)
                                {
                                    double daysLeft = Math.Round((sspsystemInfo.LicenseExpiration - DateTime.Now).TotalDays, 0);
                                    if (minDaysBeforeLicenseExpires == -1)
                                    {
                                        oldMessage.AppendLine("--Information: License is still " + daysLeft + " days valid");
                                        systemInfo.addValue("licDateState", ResultState.Info);
                                    }
                                    else
                                    {
                                        // With a limit of 14, 11 days left give "only 11 days
                                        // valid" and Error; -3 days give the expired message. For
                                        // any limit of 0 or more, a negative count is always below
                                        // it and therefore always an error.
                                        if (daysLeft < minDaysBeforeLicenseExpires)
                                        {
                                            result.State = ResultState.Error;

                                            if (daysLeft < 0)
                                            {
                                                oldMessage.AppendLine("--ERROR: License is expired ( since " + daysLeft + " days!! )");
                                            }
                                            else
                                            {
                                                oldMessage.AppendLine("--ERROR: License is only " + daysLeft + " days valid");
                                            }

                                            systemInfo.addValue("licDateState", ResultState.Error);
                                            haveToAlert = true;
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--OK: License is still " + daysLeft + " days valid");
                                            systemInfo.addValue("licDateState", ResultState.Ok);
                                        }
                                    }


                                    // The raw expiration and the rounded day count are recorded
                                    // whatever the outcome of the check above.
                                    systemInfo.addValue("licDateStateStr", sspsystemInfo.LicenseExpiration.ToString());
                                    systemInfo.addValue("licInDays", daysLeft);
                                }

                                // Uptime is the text built by formatTimeSpan in getSystemInfo; an
                                // empty value adds nothing.
                                if (sspsystemInfo.Uptime != string.Empty)
                                {
                                    oldMessage.AppendLine("--OK: Uptime is " + sspsystemInfo.Uptime);
                                    systemInfo.addValue("uptime", sspsystemInfo.Uptime.ToString());
                                }

                            }

                            // Pattern and backup checks are skipped for VPN gateways and whenever
                            // "clamd" or "csamd" is listed as unsupported; the second engine's
                            // check additionally looks for "ctasd" below.
                            if (!vpnGatewayX && !unsupportedFeatures.Contains("clamd") && !unsupportedFeatures.Contains("csamd"))
                            {
                                // DateTime.MinValue means no first pattern date was parsed; the
                                // else branch then only reports a deactivated engine and otherwise
                                // adds nothing.
                                if (sspsystemInfo.PatternDate1 != DateTime.MinValue)
                                {
                                    switch (versionDetected)
                                    {
                                        case SecurePointVersion.V10:
                                            // AddDays(-3) is the 72 hours named in the messages.
                                            // checkPatterns decides whether stale patterns are an
                                            // Error or only Info, and whether current patterns are
                                            // reported as Ok or Info.
                                            if (sspsystemInfo.PatternDate1 < DateTime.Now.AddDays(-3))
                                            {
                                                if (checkPatterns)
                                                {
                                                    result.State = ResultState.Error;
                                                    oldMessage.AppendLine("--ERROR: Patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate1);
                                                    systemInfo.addValue("engine1State", ResultState.Error);
                                                    haveToAlert = true;
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("--INFO: Patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate1);
                                                    systemInfo.addValue("engine1State", ResultState.Info);
                                                }
                                            }
                                            else
                                            {
                                                if (checkPatterns)
                                                {
                                                    oldMessage.AppendLine("--OK: Patterns are current, Last update was on " + sspsystemInfo.PatternDate1);
                                                    systemInfo.addValue("engine1State", ResultState.Ok);
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("--INFO: Patterns are current, Last update was on " + sspsystemInfo.PatternDate1);
                                                    systemInfo.addValue("engine1State", ResultState.Info);
                                                }

                                            }
                                            systemInfo.addValue("engine1StateStr", sspsystemInfo.PatternDate1.ToString());
                                            break;
                                        case SecurePointVersion.V11:
                                        case SecurePointVersion.V11_7:
                                        case SecurePointVersion.V12:

                                            // On V11 and later the first engine is evaluated only
                                            // from release 11.4 onward, or any major above 11;
                                            // older releases get no engine1 values at all, even
                                            // with a date present.
                                            if ((sspsystemInfo.VersionDetailed.Major == 11 && sspsystemInfo.VersionDetailed.Minor >= 4) || sspsystemInfo.VersionDetailed.Major > 11)
                                            {
                                                // "as shipped" in ClamavState is reported as a
                                                // deactivated engine regardless of the date, and the
                                                // date check below is not applied.
                                                if (sspsystemInfo.ClamavState.Contains("as shipped"))
                                                {
                                                    oldMessage.AppendLine("--INFO: ClamAV patterns is deactivated, Last update was on " + sspsystemInfo.PatternDate1);
                                                    systemInfo.addValue("engine1State", ResultState.Info);
                                                    systemInfo.addValue("engine1StateStr", "deactivated");
                                                }
                                                else
                                                {
                                                    if (sspsystemInfo.PatternDate1 < DateTime.Now.AddDays(-3))
                                                    {
                                                        if (checkPatterns)
                                                        {
                                                            result.State = ResultState.Error;
                                                            oldMessage.AppendLine("--ERROR: ClamAV patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate1);
                                                            systemInfo.addValue("engine1State", ResultState.Error);
                                                            haveToAlert = true;
                                                        }
                                                        else
                                                        {
                                                            oldMessage.AppendLine("--INFO: ClamAV patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate1);
                                                            systemInfo.addValue("engine1State", ResultState.Info);
                                                        }
                                                    }
                                                    else if (checkPatterns)
                                                    {
                                                        oldMessage.AppendLine("--OK: ClamAV patterns are current, Last update was on " + sspsystemInfo.PatternDate1);
                                                        systemInfo.addValue("engine1State", ResultState.Ok);

                                                    }
                                                    else
                                                    {
                                                        oldMessage.AppendLine("--INFO: ClamAV patterns are current, Last update was on " + sspsystemInfo.PatternDate1);
                                                        systemInfo.addValue("engine1State", ResultState.Info);
                                                    }
                                                    systemInfo.addValue("engine1StateStr", sspsystemInfo.PatternDate1.ToString());
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    // Without a date the only possible report is the deactivated
                                    // state, matched here after lower-casing; in every other case
                                    // nothing is added for the first engine.
                                    if(sspsystemInfo.ClamavState.ToLower().Contains("as shipped"))
                                    {
                                        oldMessage.AppendLine("--INFO: ClamAV patterns is deactivated, Last update was on " + sspsystemInfo.PatternDate1);
                                        systemInfo.addValue("engine1State", ResultState.Info);
                                        systemInfo.addValue("engine1StateStr", "deactivated");
                                    }
                                }

                                // The second engine date is Info only on V10. On later versions it
                                // can become an Error only with checkPatterns set and "ctasd" not
                                // listed as unsupported; otherwise stale or current dates are both
                                // reported as Info.
                                if (sspsystemInfo.PatternDate2 != DateTime.MinValue)
                                {
                                    switch (versionDetected)
                                    {
                                        case SecurePointVersion.V10:
                                            oldMessage.AppendLine("--INFO: Engine last update was on " + sspsystemInfo.PatternDate2);
                                            systemInfo.addValue("engine2State", ResultState.Info);
                                            break;
                                        case SecurePointVersion.V11:
                                        case SecurePointVersion.V11_7:
                                        case SecurePointVersion.V12:
                                            if (sspsystemInfo.PatternDate2 < DateTime.Now.AddDays(-3))
                                            {
                                                if (checkPatterns && !unsupportedFeatures.Contains("ctasd"))
                                                {
                                                    oldMessage.AppendLine("--ERROR: Cyren AV patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate2);
                                                    result.State = ResultState.Error;
                                                    systemInfo.addValue("engine2State", ResultState.Error);
                                                    haveToAlert = true;
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("--INFO: Cyren AV patterns are older than 72 hours, Last update was on " + sspsystemInfo.PatternDate2);
                                                    systemInfo.addValue("engine2State", ResultState.Info);
                                                }
                                            }
                                            else if (checkPatterns && !unsupportedFeatures.Contains("ctasd"))
                                            {
                                                oldMessage.AppendLine("--OK: Cyren AV patterns are current, Last update was on " + sspsystemInfo.PatternDate2);
                                                systemInfo.addValue("engine2State", ResultState.Ok);

                                            }
                                            else
                                            {
                                                oldMessage.AppendLine("--INFO: Cyren AV patterns are current, Last update was on " + sspsystemInfo.PatternDate2);
                                                systemInfo.addValue("engine2State", ResultState.Info);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    // The raw date is recorded for every version, including
                                    // versions the switch above does not handle.
                                    systemInfo.addValue("engine2StateStr", sspsystemInfo.PatternDate2.ToString());
                                }

                                // Both a backup server and a parsed backup date are needed. With a
                                // limit set, BackupDate.backupValidForTimeSpan decides whether the
                                // last backup lies within maxDaysWithoutABackup days; -1 reports
                                // the date as Info only.
                                if (sspsystemInfo.BackupServer != string.Empty && sspsystemInfo.LastBackup != DateTime.MinValue)
                                {
                                    if (maxDaysWithoutABackup == -1)
                                    {
                                        systemInfo.addValue("bkupDateState", ResultState.Info);
                                        oldMessage.AppendLine("--INFO: Last backup date is  " + sspsystemInfo.LastBackup + " (server: " + sspsystemInfo.BackupServer + ")");
                                    }
                                    else
                                    {
                                        if (!BackupDate.backupValidForTimeSpan(sspsystemInfo.LastBackup, maxDaysWithoutABackup))
                                        {
                                            haveToAlert = true;
                                            result.State = ResultState.Error;
                                            systemInfo.addValue("bkupDateState", ResultState.Error);
                                            oldMessage.AppendLine("--ERROR: Last backup date is  " + sspsystemInfo.LastBackup + " (server: " + sspsystemInfo.BackupServer + ")");
                                        }
                                        else
                                        {
                                            systemInfo.addValue("bkupDateState", ResultState.Ok);
                                            oldMessage.AppendLine("--OK: Last backup date is  " + sspsystemInfo.LastBackup + " (server: " + sspsystemInfo.BackupServer + ")");
                                        }
                                    }

                                    // Date and server are recorded for every outcome of the check
                                    // above.
                                    systemInfo.addValue("bkupDate", sspsystemInfo.LastBackup.ToString());
                                    systemInfo.addValue("bkupSrv", sspsystemInfo.BackupServer);
                                }
                                else
                                {
                                    // With a limit set, missing backup information is itself an
                                    // Error, reported with N/A placeholders; with -1 nothing at
                                    // all is added for backups.
                                    if (maxDaysWithoutABackup != -1)
                                    {

                                        result.State = ResultState.Error;
                                        systemInfo.addValue("bkupDateState", ResultState.Error);
                                        oldMessage.AppendLine("--Error: No backup information found!");

                                        systemInfo.addValue("bkupDate", "N/A");
                                        systemInfo.addValue("bkupSrv", "N/A");
                                    }

                                }
                            }

                            // Summary of the system block: Error when any check above set
                            // haveToAlert, otherwise Ok.
                            if(haveToAlert)
                            {
                                systemInfo.addValue("summaryState", ResultState.Error);
                            } else
                            {
                                systemInfo.addValue("summaryState", ResultState.Ok);
                            }

                            result.addValue("sysInfo", systemInfo);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception while reading or evaluating system info adds noSysInfo and
                        // Error to the result, but the sections below still run because
                        // uniloginUsed is still false.
                        log4.Error("SecurePoint showSystemStatus", ex);

                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--No system information available");
                        result.addValue("noSysInfo", new ResultValue(ResultState.Error));
                    }

                    // Every remaining section needs a changed password; with the default password
                    // still in place none of them runs.
                    if (!uniloginUsed)
                    {
                        // Stays empty when cluster info cannot be read, which lets all later
                        // sections run as if the device were not a slave.
                        string connectionState = string.Empty;

                        //show cluster

                        try
                        {
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Cluster Information");
                            oldMessage.AppendLine("-------------------------------------------------");

                            // getClusterInfo returns a three-element array [status, sync state,
                            // maintenance mode] and fills "", "noInfo" and "noInfo" where nothing
                            // was found.
                            string[] clusterInfo = getClusterInfo();

                            if (clusterInfo != null)
                            {
                                ResultValue resClusterInfo = new ResultValue(ResultState.Info);
                                if (clusterInfo[0] != string.Empty)
                                {
                                    // Upper-cased so the fixed comparisons below match: "slave"
                                    // becomes "SLAVE", "offline" becomes "OFFLINE".
                                    connectionState = clusterInfo[0].ToUpper();
                                    oldMessage.AppendLine("--Cluster status: " + connectionState);     
                                    if (connectionState == "SLAVE")
                                    {
                                        oldMessage.AppendLine("   --No further check is done because of slave state");
                                    }
                                    resClusterInfo.addValue("clStatusStr", connectionState); 
                                }

                                // Sync state is judged for every status except OFFLINE and NONE,
                                // an empty status included; an empty or "noInfo" sync value adds
                                // nothing, while OFFLINE and NONE record the sync as Info.
                                if (connectionState != "OFFLINE" && connectionState != "NONE")
                                {
                                    if (clusterInfo[1] != string.Empty && clusterInfo[1] != "noInfo")
                                    {
                                        string sync_status = clusterInfo[1].Trim();
                                        // "error" and "versions differ" are failures that set
                                        // Error; any other sync text counts as Ok and is recorded
                                        // as it stands.
                                        if (sync_status == "error")
                                        {
                                            result.State = ResultState.Error;
                                            oldMessage.AppendLine("--ERROR: Syncronisation has failed");

                                            oldMessage.AppendLine("-----Possible reasons are:");
                                            oldMessage.AppendLine("---------No hotwire interface configured");
                                            oldMessage.AppendLine("---------Faulty cable configuration");
                                            oldMessage.AppendLine("---------Exchange of ssh keys have failed or ssh keys are faulty");

                                            resClusterInfo.addValue("syncState", ResultState.Error);
                                            resClusterInfo.addValue("syncExpl", "infotext");
                                        }
                                        else if(sync_status == "versions differ")
                                        {
                                            result.State = ResultState.Error;
                                            oldMessage.AppendLine("--ERROR: different versions detected");
                                            resClusterInfo.addValue("syncState", ResultState.Error);
                                        }
                                        else
                                        {
                                            oldMessage.AppendLine("--OK: Syncronisation state is " + sync_status);
                                            resClusterInfo.addValue("syncState", ResultState.Ok);
                                        }

                                        resClusterInfo.addValue("syncStateStr", sync_status);
                                    }
                                }
                                else
                                {
                                    resClusterInfo.addValue("syncState", ResultState.Info);
                                }

                                // "true" and "false" become ON and OFF; anything else, including
                                // the default "noInfo", is reported lower-cased as it stands, so
                                // maintenance is always Info and never changes the state.
                                string maintenanceX = "noInfo";
                                resClusterInfo.addValue("maintenanceState", ResultState.Info);

                                switch (clusterInfo[2].ToLower())
                                {
                                    case "true":
                                        resClusterInfo.addValue("maintenanceStateStr", "ON");
                                        maintenanceX = "active";
                                        break;
                                    case "false":
                                        resClusterInfo.addValue("maintenanceStateStr", "OFF");
                                        maintenanceX = "not active";
                                        break;
                                    default:
                                        resClusterInfo.addValue("maintenanceStateStr", clusterInfo[2].ToLower());
                                        maintenanceX = clusterInfo[2].ToLower();
                                        break;
                                }

                                oldMessage.AppendLine("--   INFORMATION: Maintenance Mode: " + maintenanceX);

                                // The cluster value is added whenever the array is present, even
                                // if only defaults were filled.
                                result.addValue("clusterInfo", resClusterInfo);
                            }
                        }
                        catch (Exception ex)
                        {

                            log4.Error("SecurePoint cluster status not available", ex);

                        }


                        // A slave node stops here: interface, application, tunnel, VPN, peer,
                        // queue and rule checks are all skipped.
                        if (connectionState != "SLAVE")
                        {

                            try
                            {
                                // Interfaces are fetched only when some were selected; an empty
                                // selection adds no ifcInfo value at all.
                                if (usedInterfaces.Count > 0)
                                {

                                    Dictionary<string, string> interfaces = getInterfaces();
                                    ResultValue overallIfcValue = null;
                                    bool ifcOk = true;
                                    List<ResultValue> resValues = new List<ResultValue>();
                                    int countSucc = 0;

                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("Interface/Application Information");
                                    oldMessage.AppendLine("-------------------------------------------------");

                                    // Only interfaces that were selected are judged, in the order
                                    // getInterfaces returned them. "UP" and "UP (ping check)"
                                    // count as successes, NOSTATUS is Info, and any other state is
                                    // an Error that also sets the run's state.
                                    foreach (KeyValuePair<string, string> anInterfaceInfo in interfaces)
                                    {
                                        if (usedInterfaces.Contains(anInterfaceInfo.Key))
                                        {
                                            ResultValue sVal = null;

                                            switch (anInterfaceInfo.Value)
                                            {
                                                case "UP":
                                                case "UP (ping check)":
                                                    countSucc++;
                                                    sVal = new ResultValue(ResultState.Ok);
                                                    break;
                                                default:
                                                    if (anInterfaceInfo.Value.Equals(NOSTATUS))
                                                    {
                                                        oldMessage.AppendLine("--INFORMATION: Interface " + anInterfaceInfo.Key + " state is " + anInterfaceInfo.Value);
                                                        sVal = new ResultValue(ResultState.Info);
                                                    }
                                                    else
                                                    {
                                                        result.State = ResultState.Error;
                                                        ifcOk = false;
                                                        oldMessage.AppendLine("--ERROR: Interface " + anInterfaceInfo.Key + " state is " + anInterfaceInfo.Value);
                                                        sVal = new ResultValue(ResultState.Error);
                                                    }
                                                    break;
                                            }

                                            sVal.addValue("name", anInterfaceInfo.Key);
                                            sVal.addValue("ifStatus", anInterfaceInfo.Value);
                                            resValues.Add(sVal);
                                        }
                                    }
                                    overallIfcValue = null;

                                    // Selected names absent from the device list are added as
                                    // "missing" items and make the overall interface value Error;
                                    // the comparison is exact, so a name differing only in case
                                    // counts as missing.
                                    foreach (string ifaceName in usedInterfaces.Where(u => !interfaces.ContainsKey(u)).ToList())
                                    {
                                        oldMessage.AppendLine("--Error: Interface " + ifaceName + " not found");
                                        ResultValue disappeared = new ResultValue(ResultState.Error);
                                        disappeared.addValue("name", ifaceName);
                                        disappeared.addValue("ifStatus", "missing");
                                        ifcOk = false;
                                        resValues.Add(disappeared);
                                    }

                                    // The overall value is Ok only when no selected interface
                                    // failed and none is missing; Info interfaces do not spoil it.
                                    // succCnt counts only UP states.
                                    if (ifcOk)
                                    {
                                        overallIfcValue = new ResultValue(ResultState.Ok);
                                        oldMessage.AppendLine("--OK: All selected interfaces are UP");
                                    }
                                    else
                                    {
                                        overallIfcValue = new ResultValue(ResultState.Error);
                                    }

                                    overallIfcValue.addValue("succCnt", countSucc);
                                    // Each per-interface value is added under the same key
                                    // "items", device entries first and missing ones after them.
                                    resValues.ForEach(item => overallIfcValue.addValue("items", item));
                                    result.addValue("ifcInfo", overallIfcValue);
                                }

                                // Only the exact text "UP" counts as running. Selected apps are
                                // matched by exact name against the keys getApplications returns,
                                // and only apps present on the device produce an entry.
                                if (usedApps.Count > 0)
                                {

                                    Dictionary<string, string> applications = getApplications();
                                    ResultValue overallAppValue = null;
                                    bool appOk = true;
                                    List<ResultValue> resValues = new List<ResultValue>();
                                    int succAppCount = 0;

                                    foreach (KeyValuePair<string, string> anAppInfo in applications)
                                    {
                                        if (usedApps.Contains(anAppInfo.Key))
                                        {
                                            ResultValue sVal = null;
                                            if (anAppInfo.Value != "UP")
                                            {
                                                result.State = ResultState.Error;
                                                appOk = false;
                                                oldMessage.AppendLine("--ERROR: App " + (anAppInfo.Key) + " state is " + anAppInfo.Value);
                                                sVal = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                succAppCount++;
                                                sVal = new ResultValue(ResultState.Ok);
                                            }
                                            sVal.addValue("name", (anAppInfo.Key));
                                            sVal.addValue("appState", anAppInfo.Value);
                                            resValues.Add(sVal);
                                        }



                                    }
                                    overallAppValue = null;
                                    // The overall application value is Ok only when every selected
                                    // app that was found is UP.
                                    if (appOk)
                                    {
                                        overallAppValue = new ResultValue(ResultState.Ok);
                                        oldMessage.AppendLine("--OK: All selected applications are running");
                                    }
                                    else
                                    {
                                        overallAppValue = new ResultValue(ResultState.Error);
                                    }
                                    overallAppValue.addValue("succCnt", succAppCount);
                                    resValues.ForEach(item => overallAppValue.addValue("items", item));
                                    result.addValue("apps", overallAppValue);

                                }
                            }
                            catch (Exception ex)
                            {

                                // A failure in either the interface or the application part ends
                                // both, adds noAppInfo and marks Error; the tunnel section still
                                // runs.
                                log4.Error("SecurePoint Health funcs, interface/app Info ", ex);
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--No interface/application status available");
                                result.addValue("noAppInfo", new ResultValue(ResultState.Error));
                            }

                            try
                            {

                                // Tunnel names are read with their subnet part, then
                                // filteredIPSecTunnels collapses them for V11, so tunnels holds
                                // one entry per name to judge.
                                if (usedTunnels.Count > 0)
                                {
                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("IPsec Information");
                                    oldMessage.AppendLine("-------------------------------------------------");

                                    Dictionary<string, string> tunnels = getIPSecStatus(true);

                                    tunnels = filteredIPSecTunnels(tunnels);
                                    List<string> foundTunnels = new List<string>(); //used Tunnels with name, that can be found on the appliance
                                    foreach (var sTunnel in usedTunnels)
                                    {
                                        log4.Debug("selected tunnel with name " + sTunnel);
                                    }
                                    // An empty tunnel list is an Error, and the missing-tunnel
                                    // pass below still runs, so each selected tunnel is then also
                                    // reported as missing.
                                    if (tunnels.Count == 0)
                                    {
                                        result.State = ResultState.Error;
                                        oldMessage.AppendLine("--ERROR: No active tunnels have been found");
                                        result.addValue("noIpSec", new ResultValue(ResultState.Error));
                                    }
                                    else
                                    {
                                        bool tunnelNOK = false;

                                        ResultValue overallIpSecValue = null;

                                        List<ResultValue> resValues = new List<ResultValue>();

                                        int countSucc = 0;

                                        foreach (KeyValuePair<string, string> aTunnelInfo in tunnels)
                                        {
                                            // V10, V11_7 and V12 keep the device name as it is;
                                            // V11 stores the name reduced by filterConnectionName
                                            // so the missing-tunnel pass can compare reduced
                                            // names.
                                            if (versionDetected == SecurePointVersion.V10 || versionDetected == SecurePointVersion.V11_7 || versionDetected == SecurePointVersion.V12)
                                            {
                                                if (!foundTunnels.Contains(aTunnelInfo.Key))
                                                {
                                                    foundTunnels.Add(aTunnelInfo.Key);
                                                }
                                            }
                                            else
                                            {
                                                if (!foundTunnels.Contains(SecurePointSystemInfo.filterConnectionName(aTunnelInfo.Key)))
                                                {
                                                    foundTunnels.Add(SecurePointSystemInfo.filterConnectionName(aTunnelInfo.Key));
                                                }
                                            }

                                            ResultValue sVal = null;
                                            // Only selected tunnels get a per-tunnel value;
                                            // containsTunnel decides the match according to the
                                            // version, and unselected tunnels are only recorded in
                                            // foundTunnels.
                                            if (containsTunnel(usedTunnels, aTunnelInfo.Key))
                                            {
                                                sVal = new ResultValue(ResultState.Ok);
                                                string state = string.Empty;
                                                switch (versionDetected)
                                                {

                                                    case SecurePointVersion.V10:
                                                        state = aTunnelInfo.Value;
                                                        // On V10 the value is the connection count taken
                                                        // before "/" in getIPSecStatus: "0" is an Error, "2"
                                                        // is Ok, and text that is not a number throws into
                                                        // the ipsec catch, which abandons the whole tunnel
                                                        // section.
                                                        if (Int32.Parse(state) < 1)
                                                        {
                                                            tunnelNOK = true;
                                                            oldMessage.AppendLine("--Error: IPsec Tunnel " + aTunnelInfo.Key + " is not active (no connections)");
                                                            sVal = new ResultValue(ResultState.Error);
                                                            sVal.addValue("noConn", ":(");
                                                            result.State = ResultState.Error;
                                                        }
                                                        else
                                                        {
                                                            countSucc++;
                                                            sVal = new ResultValue(ResultState.Ok);
                                                        }

                                                        break;
                                                    case SecurePointVersion.V11:
                                                    case SecurePointVersion.V11_7:
                                                    case SecurePointVersion.V12:
                                                        state = aTunnelInfo.Value;
                                                        log4.Debug("value: " + state);
                                                        // On later versions only the state "up", in any
                                                        // case, counts as active; values joined with "|"
                                                        // never equal "up".
                                                        if (state.ToLower() != "up")
                                                        {
                                                            tunnelNOK = true;
                                                            sVal = new ResultValue(ResultState.Error);
                                                            oldMessage.AppendLine("--Error: IPsec Tunnel " + aTunnelInfo.Key + " is not active (no connections)");
                                                            sVal.addValue("noConn", ":(");
                                                            result.State = ResultState.Error;
                                                        }
                                                        else
                                                        {
                                                            countSucc++;
                                                            sVal = new ResultValue(ResultState.Ok);
                                                        }
                                                        break;
                                                }
                                                sVal.addValue("name", aTunnelInfo.Key);
                                                resValues.Add(sVal);
                                            }
                                        }

                                        overallIpSecValue = null;
                                        // The overall tunnel value is Ok only when every selected
                                        // tunnel that was found is active; succCnt counts the
                                        // active ones.
                                        if (!tunnelNOK)
                                        {
                                            overallIpSecValue = new ResultValue(ResultState.Ok);
                                            oldMessage.AppendLine("--OK: All selected IPsec Tunnels are available and active");
                                        }
                                        else
                                        {
                                            overallIpSecValue = new ResultValue(ResultState.Error);
                                        }
                                        overallIpSecValue.addValue("succCnt", countSucc);
                                        resValues.ForEach(item => overallIpSecValue.addValue("items", item));
                                        result.addValue("tunnels", overallIpSecValue);
                                    }

                                    {
                                        // This pass runs whether or not tunnels were found. Each
                                        // selected name is looked up in foundTunnels both as typed
                                        // and, on V11 and later, after filterConnectionName, so
                                        // either form of the name is enough.
                                        StringBuilder missTunnelMess = new StringBuilder();
                                        bool TunnelMiss = false;

                                        foreach (string aUsedTunnel in usedTunnels)
                                        {
                                            string tunnelName = aUsedTunnel;
                                            switch (versionDetected)
                                            {
                                                case SecurePointVersion.V11:
                                                case SecurePointVersion.V11_7:
                                                case SecurePointVersion.V12:
                                                    tunnelName = SecurePointSystemInfo.filterConnectionName(aUsedTunnel);
                                                    break;
                                            }


                                            if (!foundTunnels.Contains(tunnelName) && !foundTunnels.Contains(aUsedTunnel))
                                            {
                                                log4.Debug("tunnelName:" + tunnelName + "||||");
                                                foreach (var foundT in foundTunnels)
                                                {
                                                    log4.Debug("existent tunnel:" + foundT + "||||");
                                                }

                                                // Each missing tunnel adds its own missTunInfo value
                                                // and a line to a separate text buffer, and the run
                                                // becomes Error after the loop.
                                                TunnelMiss = true;
                                                missTunnelMess.AppendLine("-----------I: " + aUsedTunnel);
                                                ResultValue missedTunnel = new ResultValue(ResultState.Error);
                                                missedTunnel.addValue("name", aUsedTunnel);
                                                result.addValue("missTunInfo", missedTunnel);
                                            }
                                        }
                                        if (TunnelMiss)
                                        {
                                            result.State = ResultState.Error;
                                            oldMessage.AppendLine("");
                                            oldMessage.AppendLine("---Error: We could not find all of your selected tunnels (on V10 this could mean they are offline)");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                                // Any exception in the tunnel section, a non-numeric V10 count
                                // included, adds noIpSecInfo and Error; the sections below still
                                // run.
                                log4.Error("SecurePoint Health funcs, ipsec ", ex);
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--No ipsec status available");
                                result.addValue("noIpSecInfo", new ResultValue(ResultState.Error));
                            }

                            if (usedOpenVPNServersNames.Count > 0)
                            {
                                try
                                {

                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("OpenVPN Server Information");
                                    oldMessage.AppendLine("-------------------------------------------------");

                                    // Maps server name to state; only table rows whose address
                                    // column is empty count as servers.
                                    Dictionary<string, string> ovpnServers = getOpenVPNServers();
                                    ResultValue overallOpenVpnvalue = null;
                                    // No servers at all is an Error reported through noOVPN, and
                                    // no per-server values are added.
                                    if (ovpnServers.Count == 0)
                                    {

                                        overallOpenVpnvalue = new ResultValue(ResultState.Error);

                                        result.State = ResultState.Error;

                                        oldMessage.AppendLine("--ERROR: No openvpn servers have been found");
                                        overallOpenVpnvalue.addValue("stateStr", "not found");

                                        result.addValue("noOVPN", new ResultValue(ResultState.Error));
                                    }
                                    else
                                    {
                                        bool ovpnNotUp = false;

                                        List<ResultValue> resValues = new List<ResultValue>();

                                        int succOvpns = 0;

                                        // Each selected name gets its own value: only the exact
                                        // state CONNECTED counts as a success, any other state is
                                        // an Error, and a name not on the device gets N/A.
                                        foreach (string usedServerName in usedOpenVPNServersNames)
                                        {
                                            if (ovpnServers.Keys.Contains(usedServerName))
                                            {
                                                overallOpenVpnvalue = new ResultValue(ResultState.Ok);

                                                string state = ovpnServers[usedServerName];

                                                switch (state)
                                                {
                                                    case "CONNECTED":
                                                        overallOpenVpnvalue = new ResultValue(ResultState.Ok);
                                                        succOvpns++;
                                                        break;
                                                    default:
                                                        ovpnNotUp = true;
                                                        overallOpenVpnvalue = new ResultValue(ResultState.Error);
                                                        oldMessage.AppendLine("--Error: oVPN server " + usedServerName + " state is " + state);
                                                        result.State = ResultState.Error;
                                                        break;
                                                }

                                                overallOpenVpnvalue.addValue("stateStr", state);
                                            }
                                            else
                                            {
                                                ovpnNotUp = true;

                                                oldMessage.AppendLine("--ERROR: oVPN server " + usedServerName + " not found");
                                                overallOpenVpnvalue = new ResultValue(ResultState.Error);
                                                result.State = ResultState.Error;
                                                overallOpenVpnvalue.addValue("stateStr", "N/A");
                                            }
                                            overallOpenVpnvalue.addValue("name", usedServerName);
                                            resValues.Add(overallOpenVpnvalue);


                                        }

                                        if (!ovpnNotUp)
                                        {
                                            oldMessage.AppendLine("--OK: All selected openVPN servers are connected");

                                        }

                                        if (resValues.Count > 0)
                                        {
                                            ResultValue overallOvpnValue = null;

                                            overallOvpnValue = null;
                                            // The overall value is Error unless every selected
                                            // server succeeded; with 2 of 3 connected it is Error
                                            // with succCnt 2 and three items.
                                            if (succOvpns != resValues.Count)
                                            {
                                                result.State = ResultState.Error;

                                                overallOvpnValue = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                overallOvpnValue = new ResultValue(ResultState.Ok);
                                            }
                                            overallOvpnValue.addValue("succCnt", succOvpns);
                                            resValues.ForEach(item => overallOvpnValue.addValue("items", item));
                                            result.addValue("oVPNServers", overallOvpnValue);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                    log4.Error("SecurePoint Health funcs, ovpn ", ex);
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--No openvpn server status available");
                                    result.addValue("noOvpnInfo", new ResultValue(ResultState.Error));
                                }
                            }

                            if (usedOpenVPNClientsNames.Count > 0)
                            {
                                try
                                {
                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("OpenVPN Clients(S2S) Information");
                                    oldMessage.AppendLine("-------------------------------------------------");

                                    // getOpenVPNClients returns only names, so presence in this
                                    // list alone makes a selected client Online; there is no state
                                    // to judge.
                                    List<string> ovpnClients = getOpenVPNClients();
                                    ResultValue overallOpenVpnvalue = null;
                                    if (ovpnClients.Count == 0)
                                    {

                                        overallOpenVpnvalue = new ResultValue(ResultState.Error);

                                        result.State = ResultState.Error;

                                        oldMessage.AppendLine("--ERROR: No openvpn clients have been found");
                                        overallOpenVpnvalue.addValue("stateStr", "not found");

                                        result.addValue("noOVPNCL", new ResultValue(ResultState.Error));
                                    }
                                    else
                                    {
                                        bool ovpnNotUp = false;

                                        List<ResultValue> resValues = new List<ResultValue>();

                                        int succOvpns = 0;

                                        foreach (string usedServerName in usedOpenVPNClientsNames)
                                        {
                                            if (ovpnClients.Contains(usedServerName))
                                            {
                                                overallOpenVpnvalue = new ResultValue(ResultState.Ok);
                                                succOvpns++;
                                                overallOpenVpnvalue.addValue("stateStr", "Online");

                                            }
                                            else
                                            {
                                                ovpnNotUp = true;

                                                oldMessage.AppendLine("--ERROR: oVPN client " + usedServerName + " not found");
                                                overallOpenVpnvalue = new ResultValue(ResultState.Error);
                                                result.State = ResultState.Error;
                                                overallOpenVpnvalue.addValue("stateStr", "N/A");
                                            }
                                            overallOpenVpnvalue.addValue("name", usedServerName);
                                            resValues.Add(overallOpenVpnvalue);


                                        }

                                        if (!ovpnNotUp)
                                        {
                                            oldMessage.AppendLine("--OK: All selected openVPN clients are connected");

                                        }

                                        if (resValues.Count > 0)
                                        {
                                            ResultValue overallOvpnValue = null;

                                            overallOvpnValue = null;
                                            // Same rule as for servers: every selected client must
                                            // be present for the overall value to be Ok.
                                            if (succOvpns != resValues.Count)
                                            {
                                                result.State = ResultState.Error;

                                                overallOvpnValue = new ResultValue(ResultState.Error);
                                          
                                            }
                                            else
                                            {
                                                overallOvpnValue = new ResultValue(ResultState.Ok);
                                            }
                                            overallOvpnValue.addValue("succCnt", succOvpns);
                                            resValues.ForEach(item => overallOvpnValue.addValue("items", item));
                                            result.addValue("oVPNClients", overallOvpnValue);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                    log4.Error("SecurePoint Health funcs, ovpn s2s", ex);
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--No openvpn client status available");
                                    result.addValue("noOvpnClInfo", new ResultValue(ResultState.Error));
                                }
                            }

                            // Only V12 lists these peers; on other versions the section is skipped
                            // without a header or any result value, even when peers were selected.
                            if (usedWireguardsNames.Count > 0 && versionDetected == SecurePointVersion.V12)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Wireguard (S2S) Information");
                                oldMessage.AppendLine("-------------------------------------------------");
                                try
                                {
                                    

                                    // The dictionary's keys and values are both the description
                                    // column of the peer table, so matching is by description
                                    // text.
                                    Dictionary<string, string> wgConns = getWireguardConnections();
                                    ResultValue overallWgvalue = null;
                                    if (wgConns.Count == 0)
                                    {

                                        overallWgvalue = new ResultValue(ResultState.Error);

                                        result.State = ResultState.Error;

                                        oldMessage.AppendLine("--ERROR: No wireguard connections have been found");
                                        overallWgvalue.addValue("stateStr", "not found");

                                        result.addValue("noWgCls", new ResultValue(ResultState.Error));
                                    }
                                    else
                                    {
                                        bool wgNotUp = false;

                                        List<ResultValue> resValues = new List<ResultValue>();

                                        int succWgConns = 0;

                                        // A selected name is Online when its description exists on
                                        // the device, otherwise Error with N/A; presence is the
                                        // only criterion.
                                        foreach (string usedServerName in usedWireguardsNames)
                                        {
                                            if (wgConns.ContainsKey(usedServerName))
                                            {
                                                overallWgvalue = new ResultValue(ResultState.Ok);
                                                succWgConns++;
                                                overallWgvalue.addValue("stateStr", "Online");
                                                overallWgvalue.addValue("desc", wgConns[usedServerName]);
                                            }
                                            else
                                            {
                                                wgNotUp = true;

                                                oldMessage.AppendLine("--ERROR: WG client " + usedServerName + " not found");
                                                overallWgvalue = new ResultValue(ResultState.Error);
                                                result.State = ResultState.Error;
                                                overallWgvalue.addValue("stateStr", "N/A");
                                            }
                                            overallWgvalue.addValue("name", usedServerName);
                                            resValues.Add(overallWgvalue);
                                        }

                                        if (!wgNotUp)
                                        {
                                            oldMessage.AppendLine("--OK: All selected wireguard connections are connected");

                                        }

                                        if (resValues.Count > 0)
                                        {
                                            ResultValue overallWgConnsVal = null;

                                            overallWgConnsVal = null;
                                            // The overall peer value is Error unless every
                                            // selected peer was found.
                                            if (succWgConns != resValues.Count)
                                            {
                                                result.State = ResultState.Error;

                                                overallWgConnsVal = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                overallWgConnsVal = new ResultValue(ResultState.Ok);
                                            }
                                            overallWgConnsVal.addValue("succCnt", succWgConns);
                                            resValues.ForEach(item => overallWgConnsVal.addValue("items", item));
                                            result.addValue("wgClients", overallWgConnsVal);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                    log4.Error("SecurePoint Health funcs, wg s2s", ex);
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--No wireguard connection status available");
                                    result.addValue("noWgClInfo", new ResultValue(ResultState.Error));
                                }


                            }

                            if (checkMailQueue)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Mail Queue Overview");
                                oldMessage.AppendLine("-------------------------------------------------");


                                // The V10 command set has no mail queue command, so only an Info
                                // note is added and the queue is never read.
                                if (versionDetected == SecurePointVersion.V10)
                                {
                                    oldMessage.AppendLine("---INFO: This feature is not supported on V10 devices");
                                    result.addValue("noQueueV10", new ResultValue(ResultState.Info));
                                }
                                else
                                {

                                    // Reads the queue over the session opened at the start of the
                                    // run.
                                    List<QueueItem> qItems = getQueueItems(ip, username, password);

                                    if (qItems.Count == 0)
                                    {
                                        result.addValue("queueEmpty", new ResultValue(ResultState.Ok));
                                        oldMessage.AppendLine("--OK: No entries in queue!");
                                    }
                                    else
                                    {
                                        bool overallQueueOk = true;
                                        int badQueueItemCount = 0;

                                        foreach (QueueItem qItem in qItems)
                                        {
                                            // Only items with a parsed date and a non-empty error
                                            // are considered, and they count as stale only when
                                            // older than 30 minutes by local time.
                                            if (qItem.Date != DateTime.MinValue && qItem.Error != string.Empty)
                                            {

                                                if (qItem.Date.CompareTo(DateTime.Now.AddMinutes(-30)) < 0)
                                                {
                                                    badQueueItemCount++;
                                                    // Every stale item counts, but only the first nine
                                                    // are written to the report and added as badQueue
                                                    // values.
                                                    if (badQueueItemCount < 10)
                                                    {
                                                        oldMessage.AppendLine("---ERROR: ID " + qItem.Id + " from " + qItem.Date);
                                                        oldMessage.AppendLine("---------Error: " + qItem.Error);
                                                        oldMessage.AppendLine();

                                                        ResultValue dates = new ResultValue(ResultState.Error);
                                                        dates.addValue("id", qItem.Id);
                                                        dates.addValue("error", qItem.Error);
                                                        dates.addValue("date", qItem.Date);
                                                        dates.addValue("rcps", qItem.Rcpts);
                                                        result.addValue("badQueue", dates);
                                                    }
                                                }
                                            }
                                        }

                                        // The state becomes Error only when stale items exceed
                                        // maxMailQueue: with a limit of 5, six stale items fail,
                                        // while five pass and still get the OK summary after their
                                        // error lines.
                                        if (badQueueItemCount > maxMailQueue)
                                        {
                                            overallQueueOk = false;
                                            result.State = ResultState.Error;
                                        }


                                        if (overallQueueOk)
                                        {
                                            result.addValue("queueOK", new ResultValue(ResultState.Ok));
                                            oldMessage.AppendLine("---OK: all queue items are OK");
                                        }

                                    }
                                }
                            }

                            // "All" checks every rule and "defaultInternet" only rules whose
                            // destination is exactly "internet"; any other setting skips the
                            // section.
                            if (alertAnyRules == "All" || alertAnyRules == "defaultInternet")
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Port Rule Overview");
                                oldMessage.AppendLine("-------------------------------------------------");
                                // getAnyRules handles only V11 and later, so on V10 it returns an
                                // empty list and the section reports no bad rules.
                                List<RuleItem> allRules = getAnyRules();

                                int alertCounter = 0;

                                foreach (RuleItem aRule in allRules)
                                {
                                    if (!alertAnyRules.Equals("defaultInternet") || aRule.Destination == "internet")
                                    {
                                        // Rules flagged DISABLED are never reported.
                                        if(!aRule.flags.Contains("DISABLED"))
                                        {
                                            // The ignore key joins id, source and destination with
                                            // "|-|": rule 12 from lan to internet becomes
                                            // 12|-|lan|-|internet, which must appear exactly like
                                            // that in the ignored list to suppress the alert.
                                            string descToSearch = aRule.Id + "|-|" + aRule.Source + "|-|" + aRule.Destination;

                                            if (!ignoredRuleDescriptions.Contains(descToSearch))
                                            {
                                                alertCounter++;
                                                ResultValue badRule = new ResultValue(ResultState.Error);
                                                result.State = ResultState.Error;
                                                badRule.addValue("id", aRule.Id);
                                                badRule.addValue("dst", aRule.Destination);
                                                badRule.addValue("src", aRule.Source);

                                                result.addValue("badRules", badRule);

                                                oldMessage.AppendLine("---ERROR: Rule " + aRule.Id + " from " + aRule.Source + " to " + aRule.Destination);
                                            }
                                        }
                                    }
                                }

                                // The OK entry is added only when no rule produced an alert,
                                // ignored ones not counting.
                                if(alertCounter == 0)
                                {
                                    result.addValue("noBadRule", new ResultValue(ResultState.Ok));
                                    oldMessage.AppendLine("---OK: No bad rules found (based on your criteria)");
                                }
                            }

                        }
                    }
                    else
                    {
                        // Reached only after an unchanged password was found; nothing beyond the
                        // system block has been added.
                        log4.Debug("Previous access was declined - stepped over every other check");
                    }
                }
                catch (Exception ex)
                {

                    // A failure outside the per-section catches stops the remaining sections, adds
                    // unknownError and marks Error; cleanup still follows.
                    log4.Error("Securepoint funcs, execution process", ex);

                    result.State = ResultState.Error;

                    result.addValue("unknownError", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("Processing of Securepoint information has failed");
                }
            }

            try
            {
                // Cleanup runs for every outcome, including runs where the ping failed and no
                // session was opened in this run.
                log4.Debug("Disconnecting via normal sensor call");

                try
                {
                    // The exit command is sent first with a 5000 timeout; its failure, including a
                    // missing session, is only logged, so disposal below is still attempted.
                    string rsp = ssh.runCommand(EXIT, 5000);
                    log4.Debug("Final Exit success: " + rsp);
                }
                catch (Exception ex)
                {
                    log4.Debug("Final Exit NO success", ex);
                }

                // Disposal is skipped when no session object exists.
                if (ssh != null)
                {
                    ssh.DisconnectAndDispose();
                    log4.Debug("Final DisconnectAndDispose success.");
                }
                log4.Debug("Disconnected via normal sensor call");

            } catch(Exception ex)
            {
                log4.Debug("Final DisconnectAndDispose NO success.", ex);
            }

            // The report replaces any message set in the catches above, so the caller always gets
            // the full report text as the message.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Decides whether a device tunnel name is among the selected names. V10 and V11_7 need an
        /// exact match; V11 and V12 match when filterConnectionName gives the same text for both
        /// names, or when the raw device name equals the reduced selected name. Any other version
        /// yields false.
        /// </summary>
        private bool containsTunnel(List<string> tunnels, string selectedTunnel)
        {
            bool containsTunnelX = false;
            switch (versionDetected)
            {
                case SecurePointVersion.V10:
                case SecurePointVersion.V11_7:
                    containsTunnelX = tunnels.Contains(selectedTunnel);
                    break;
                case SecurePointVersion.V11:
                case SecurePointVersion.V12:
                    foreach (var aTunnel in tunnels)
                    {
                        log4.Debug("actual tunnel " + aTunnel);
                        log4.Debug(" get tunnel name " + SecurePointSystemInfo.filterConnectionName(aTunnel) + " == " + SecurePointSystemInfo.filterConnectionName(selectedTunnel) +" || "+ aTunnel +" == " +  SecurePointSystemInfo.filterConnectionName(selectedTunnel) );

                        if (SecurePointSystemInfo.filterConnectionName(aTunnel) == SecurePointSystemInfo.filterConnectionName(selectedTunnel) ||
                            aTunnel == SecurePointSystemInfo.filterConnectionName(selectedTunnel))
                        {
                            log4.Debug("found it: " + aTunnel);
                            containsTunnelX = true;
                            break;
                        }
                    }
                    break;
            }
            return containsTunnelX;
        }

        /// <summary>
        /// On V11 merges entries whose names filterNameWithSubnet maps to the same key, keeping
        /// "up" if any of them is up: down then up gives up, up then down stays up. Other versions
        /// return the same dictionary object unchanged.
        /// </summary>
        private Dictionary<string, string> filteredIPSecTunnels(Dictionary<string, string> tunnels)
        {
            Dictionary<string, string> tunnelsNew = new Dictionary<string, string>();

            switch (versionDetected)
            {
                case SecurePointVersion.V10:
                case SecurePointVersion.V11_7:
                case SecurePointVersion.V12:
                    tunnelsNew = tunnels;
                    break;
                case SecurePointVersion.V11:

                    foreach (var entry in tunnels)
                    {
                        String filteredTunnelName = SecurePointSystemInfo.filterNameWithSubnet(entry.Key);

                        if (tunnelsNew.ContainsKey(filteredTunnelName))
                        {
                            // The match is case-sensitive, so only a lower-case "up" replaces an
                            // earlier state.
                            if (entry.Value == "up")
                            {
                                tunnelsNew[filteredTunnelName] = entry.Value;
                            }
                        }
                        else
                        {
                            tunnelsNew.Add(filteredTunnelName, entry.Value);
                        }
                    }

                    break;
                default:
                    tunnelsNew = tunnels;
                    break;
            }


            return tunnelsNew;
        }

        /// <summary>
        /// Returns the content of ipsec status for the currently connected Securepoint - e.g. firewall
        /// </summary>
        /// <param name="includeSubnet">whether tunnel names keep their subnet part</param>
        /// <returns>the content of ipsec status for given Securepoint - e.g. firewall</returns>
        public Dictionary<string,string> getIPSecStatus(bool includeSubnet)
        {
            // Empty credentials make the full overload reuse the shared session and the version
            // already detected, and leave both in place afterwards.
            return getIPSecStatus(string.Empty, string.Empty, string.Empty, includeSubnet);
        }

        /// <summary>
        /// Returns the content of ipsec status for given Securepoint - e.g. firewall
        /// </summary>
        /// <param name="ip">the IP-address of the securepoint to analyse (if empty global vars are taken)</param>
        /// <param name="username">the username to access the securepoint (if empty global vars are taken)</param>
        /// <param name="password">the password to access the securepoint (if empty global vars are taken)</param>
        /// <param name="includeSubnet">whether tunnel names keep their subnet part</param>
        /// <returns>the content of ipsec status for given Securepoint - e.g. firewall</returns>
        public Dictionary<string,string> getIPSecStatus(string ip, string username, string password, bool includeSubnet)
        {
            // Maps tunnel name to state text; on V10 the state is a connection count. Entries read
            // before an error are kept and returned.
            Dictionary<string,string> ipsecs = new Dictionary<string, string>();

            try
            {
                // Only with all three credentials does the method open its own session and detect
                // the version; the finally block then disposes it and resets ssh and
                // versionDetected, so a caller's shared session would be replaced.
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getIPSec");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                log4.Debug("SecurePoint Version: " + versionDetected.ToString());

                // With empty credentials and no shared session, ssh is null here and the resulting
                // exception is logged by the catch below, returning an empty dictionary.
                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V10:
                            rsp = ssh.runCommand(CMD_IPSEC_V10, RETRY);
                            log4.Debug("IPSEC Response (RAW v10): " + rsp);

                            // Cuts off everything up to and including the echoed command, then
                            // everything from the first "**", so only the table body is parsed.
                            if (rsp.Contains(CMD_IPSEC_V10))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_IPSEC_V10) + CMD_IPSEC_V10.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // A V10 row reads name, one separating character, then a
                                        // parenthesised pair split on "/": "tun1 (2/3)" gives the
                                        // key tun1 and the value 2. Lines without "(" are ignored.
                                        if (line.Contains("("))
                                        {
                                            string name = line.Substring(0, line.IndexOf("(") - 1);

                                            string[] splitConnString = line.Substring(line.IndexOf("(") + 1, (line.IndexOf(")") - (line.IndexOf("(") + 1))).Split(new string[] { "/" }, StringSplitOptions.None);

                                            log4.Debug("SecurePoint V10 ipsec info: " + line);
                                            log4.Debug("Connection Data: " + splitConnString[0].Trim());

                                            // A prompt prefix glued to a name is stripped from it.
                                            if(name.Contains("firewall.foo.local>"))
                                            {
                                                name = name.Replace("firewall.foo.local>", "");
                                            }

                                            // A name seen twice makes Add throw, ending the parse
                                            // in the catch with the entries read so far.
                                            ipsecs.Add(name, splitConnString[0].Trim());
                                        }
                                    }
                                }
                            }

                            break;
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:

                            // Later versions get a 12000 timeout. An empty answer is retried once
                            // after a RETRY pause, and a second empty answer throws, which the
                            // catch below turns into an empty dictionary and the main method into
                            // a no-tunnels error.
                            rsp = ssh.runCommand(CMD_IPSEC_V11, 12000);
                            log4.Debug("IPSEC Response (RAW v11): " + rsp);

                            if (String.IsNullOrEmpty(rsp))
                            {
                                // retry
                                Thread.Sleep(RETRY);
                                rsp = ssh.runCommand(CMD_IPSEC_V11, 12000);
                                log4.Debug("IPSEC Response in retry (RAW v11): " + rsp);

                                if (String.IsNullOrEmpty(rsp))
                                {
                                    log4.Debug("IPSEC Response in retry is empty, throwing exception");
                                    throw new NoInformationReceivedException("ipsec status did not contain any information");
                                }
                            }

                            // Removes every echo of the command, not only the first.
                            while (rsp.Contains(CMD_IPSEC_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_IPSEC_V11) + CMD_IPSEC_V11.Length);
                            }
                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }

                            log4.Debug("SecurePoint IPSec log after clearing: " + rsp);

                            rsp = rsp.Trim();

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Skips the header row, which holds both "name" and
                                        // "state"; rows without "|" are ignored.
                                        if (!line.Contains("name") || !line.Contains("state"))
                                        {
                                            if (line.Contains("|"))
                                            {
                                                string[] splitted = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                                string name = string.Empty;
                                                string status = string.Empty;

                                                // V11 rows hold name and state in the first two
                                                // columns; later versions hold the name in column 1
                                                // and the state in column 6, or in column 4 on rows
                                                // with six or fewer fields.
                                                if (versionDetected == SecurePointVersion.V11) {
                                                    name = splitted[0].Trim();
                                                    status = splitted[1].Trim();
                                                }
                                                else
                                                {
                                                    name = splitted[1].Trim();
                                                    if (splitted.Length > 6)
                                                    {
                                                        status = splitted[6].Trim();
                                                    }
                                                    else
                                                    {
                                                        status = splitted[4].Trim();
                                                    }
                                                }

                                                // Only V11 names are normalised: includeSubnet
                                                // selects filterNameWithSubnet, otherwise
                                                // filterConnectionName is applied.
                                                if (versionDetected == SecurePointVersion.V11)
                                                {
                                                    if (includeSubnet)
                                                    {
                                                        name = SecurePointSystemInfo.filterNameWithSubnet(name);
                                                    }
                                                    else
                                                    {
                                                        name = SecurePointSystemInfo.filterConnectionName(name);
                                                    }
                                                }

                                                log4.Debug("The state is " + status);

                                                // For repeated names, includeSubnet lets an "up"
                                                // state in any case overwrite the earlier one;
                                                // without it the states are joined with "|", so down
                                                // then up gives "down|up".
                                                if (!ipsecs.ContainsKey(name))
                                                {
                                                    ipsecs.Add(name, status);
                                                }
                                                else
                                                {
                                                    if (includeSubnet)
                                                    {
                                                        if (status.ToLower() == "up")
                                                        {
                                                            ipsecs[name] = status;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ipsecs[name] = ipsecs[name] + "|" + status;

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }


                            break;

                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("SecurePointHealth ipsecStatus", ex);
            }
            finally
            {
                // Teardown only happens for a session this call opened. It is attempted twice,
                // once in the try and again in the nested finally, and a failure in either attempt
                // is only logged at debug level.
                try
                {
                    log4.Debug("Disconnecting to SSH via getIPSec");
                    //if called with own credentials
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {                        
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                    }
                }
                catch (Exception)
                {
                    log4.Debug("Disconnecting to SSH via getIPSec failed first try");
                }
                finally
                {
                    try
                    {
                        log4.Debug("Disconnecting to SSH via getIPSec 2nd");
                        //if called with own credentials
                        if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            ssh.DisconnectAndDispose();
                            ssh = null;
                            versionDetected = SecurePointVersion.Undefined;
                        }
                        
                        log4.Debug("Disconnected to SSH via getIPSec");
                    }
                    catch (Exception exx)
                    {
                        log4.Debug("Disconnecting to SSH via getIPSec failed first try", exx);
                    }

                }
            }

            return ipsecs;
        }

        public Dictionary<string, string> getOpenVPNServers()
        {
            // Empty credentials make the full overload reuse the shared session and detected
            // version without closing them.
            return getOpenVPNServers(string.Empty, string.Empty, string.Empty);
        }

        public Dictionary<string, string> getOpenVPNServers(string ip, string username, string password)
        {
            // Maps server name to its state text. V10 sessions produce an empty dictionary, since
            // only later versions are handled in the switch.
            Dictionary<string, string> ovpns = new Dictionary<string, string>();

            try
            {
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getOpenVPNServers");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:

                            // The first try uses RETRY as timeout; if nothing is left after
                            // cleanup, one retry follows after a five-second pause with a 5000
                            // timeout, and a second empty answer simply yields an empty
                            // dictionary.
                            rsp = ssh.runCommand(CMD_OVPN_V11, RETRY);

                            if (rsp.Contains(CMD_OVPN_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();
                            log4.Debug("openvpn rsp: " + rsp);

                            if (string.IsNullOrEmpty(rsp))
                            {
                                //retry
                                Thread.Sleep(5000);

                                rsp = ssh.runCommand(CMD_OVPN_V11, 5000);

                                if (rsp.Contains(CMD_OVPN_V11))
                                {
                                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                                }

                                if (rsp.Contains("**"))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                                }
                                rsp = rsp.Trim();
                            }

                            // A response can echo the command more than once, so every occurrence
                            // is cut off before parsing.
                            while (rsp.Contains(CMD_OVPN_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                            }

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;
                                    bool headerParsed = false;

                                    // Default column positions, used until a header line holding
                                    // "tun_addr" and "name" is seen; only the first such header
                                    // overrides them, using its own labels state, name and addr.
                                    int colName = 1;
                                    int colAddr = 5;
                                    int colState = 2;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        string[] splitted = line.Split(new string[] { "|" }, StringSplitOptions.None);

                                        if (line.Contains("tun_addr") && line.Contains("name") && !headerParsed)
                                        {
                                            headerParsed = true;

                                            int counter = 0;
                                            foreach (string headerPart in splitted)
                                            {
                                                if (headerPart.Trim().Equals("state"))
                                                {
                                                    colState = counter;
                                                }
                                                else if (headerPart.Trim().Equals("name"))
                                                {
                                                    colName = counter;
                                                }
                                                else if (headerPart.Trim().Equals("addr"))
                                                {
                                                    colAddr = counter;
                                                }
                                                counter++;
                                            }
                                        }

                                        // Data rows are lines with "|" but without "name", so the
                                        // header and any line mentioning names are skipped.
                                        if (line.Contains("|") && !line.Contains("name") && !line.Contains("c_name") && !line.Contains("c_tun_adr"))
                                        {
                                            string state = splitted[colState].Trim();
                                            string name = splitted[colName].TrimEnd();
                                            string addr = string.Empty;
                                            try
                                            {
                                                // Rows too short to have an address column leave
                                                // addr empty instead of failing, which makes them
                                                // count as server rows.
                                                addr = splitted[colAddr].TrimEnd();
                                            }
                                            catch (Exception)
                                            {

                                            }

                                            // A row counts as a server only when its address
                                            // column is empty, so rows with an address are left
                                            // out. Only trailing spaces are trimmed from the name,
                                            // so leading spaces stay part of the key, and the
                                            // first row for a name wins.
                                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(state) && string.IsNullOrEmpty(addr) && !ovpns.ContainsKey(name))
                                            {
                                                ovpns.Add(name, state);
                                            }

                                        }
                                    }
                                }


                            }

                            break;

                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getOpenVPNs ", ex);
            }
            finally
            {
                try
                {
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        log4.Debug("Disconnecting SSH via getOpenVPNServers");
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                        log4.Debug("Disconnected SSH via getOpenVPNServers");
                    }
                }
                catch (Exception ex)
                {

                    log4.Debug("Disconnecting SSH via getOpenVPNServers failed", ex);
                }

            }

            return ovpns;
        }

        public List<string> getOpenVPNClients()
        {
            return getOpenVPNClients(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns client names from the same status table used for servers, without states. Each
        /// row contributes its c_name column if it has one, otherwise its tunnel name when the
        /// tunnel address is filled; duplicates are dropped and order follows the table.
        /// </summary>
        public List<string> getOpenVPNClients(string ip, string username, string password)
        {
            List<string> ovpns = new List<string>();

            try
            {
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getOpenVPNClients");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:

                            rsp = ssh.runCommand(CMD_OVPN_V11, RETRY);

                            if (rsp.Contains(CMD_OVPN_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();
                            log4.Debug("openvpn s2s rsp: " + rsp);

                            // An empty answer is retried once after five seconds with a 5000
                            // timeout, as for the servers.
                            if (string.IsNullOrEmpty(rsp))
                            {
                                //retry
                                Thread.Sleep(5000);

                                rsp = ssh.runCommand(CMD_OVPN_V11, 5000);

                                if (rsp.Contains(CMD_OVPN_V11))
                                {
                                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                                }

                                if (rsp.Contains("**"))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                                }
                                rsp = rsp.Trim();
                            }

                            while (rsp.Contains(CMD_OVPN_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_OVPN_V11) + CMD_OVPN_V11.Length);
                            }

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;
                                    bool headerParsed = false;

                                    // Defaults for the client name, tunnel name, state and tunnel
                                    // address columns, replaced by the first header line that
                                    // holds "tun_addr" and "name".
                                    int colName = 6;
                                    int colTunName = 1;
                                    int colState = 2;
                                    int colTunIP = 5;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        string[] splitted = line.Split(new string[] { "|" }, StringSplitOptions.None);

                                        if (line.Contains("tun_addr") && line.Contains("name") && !headerParsed)
                                        {
                                            headerParsed = true;

                                            int counter = 0;
                                            foreach (string headerPart in splitted)
                                            {
                                                if (headerPart.Trim().Equals("c_name"))
                                                {
                                                    colName = counter;
                                                }
                                                else if (headerPart.Trim().Equals("name"))
                                                {
                                                    colTunName = counter;
                                                }
                                                else if (headerPart.Trim().Equals("state"))
                                                {
                                                    colState = counter;
                                                }
                                                else if (headerPart.Trim().Equals("addr"))
                                                {
                                                    colTunIP = counter;
                                                }
                                                counter++;
                                            }
                                        }

                                        if (line.Contains("|") && !line.Contains("name") && !line.Contains("c_name") && !line.Contains("c_tun_adr"))
                                        {
                                            string tunName = splitted[colTunName].TrimEnd();
                                            string state = splitted[colState].TrimEnd();
                                            string clName = string.Empty;
                                            string clIp = string.Empty;
                                            // The client name column is read only on rows with
                                            // more than six fields, so shorter rows fall back to
                                            // the tunnel name.
                                            if (splitted.Length > 6)
                                            {
                                                clName = splitted[colName].TrimEnd();
                                            }

                                            // A row too short for the address column throws here,
                                            // ending the parse in the catch below with the names
                                            // read so far.
                                            clIp = splitted[colTunIP].TrimEnd();

                                            string nametoAdd = string.Empty;

                                            // A row with c_name branch1 adds branch1; a row
                                            // without c_name but with tunnel name tun0 and an
                                            // address adds tun0; a row with neither adds nothing.
                                            if (!string.IsNullOrEmpty(clName))
                                            {
                                                nametoAdd = clName;
                                            }
                                            else if (!string.IsNullOrEmpty(tunName) && !string.IsNullOrEmpty(clIp))
                                            {
                                                nametoAdd = tunName;
                                            }

                                            if (!string.IsNullOrEmpty(nametoAdd)  && !ovpns.Contains(nametoAdd))
                                            {
                                                ovpns.Add(nametoAdd);
                                            }
                                        }
                                    }
                                }


                            }

                            break;

                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getOpenVPNs ", ex);
            }
            finally
            {
                try
                {
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        log4.Debug("Disconnecting SSH via getOpenVPNs");
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                        log4.Debug("Disconnected SSH via getOpenVPNs");
                    }
                }
                catch (Exception ex)
                {

                    log4.Debug("Disconnecting SSH via getOpenVPNs failed", ex);
                }

            }

            return ovpns;
        }

        private Dictionary<string, string> getWireguardConnections()
        {
            // Empty credentials make the full overload reuse the shared session and detected
            // version.
            return getWireguardConnections(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Lists peers by their description column for V12 only; every other version returns an
        /// empty dictionary. Errors are logged at debug level and the entries read so far are
        /// returned.
        /// </summary>
        public Dictionary<string,string> getWireguardConnections(string ip, string username, string password)
        {
            Dictionary<string, string> wireguards = new Dictionary<string, string>();

            try
            {
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getOpenVPNClients");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V12:

                            rsp = ssh.runCommand(CMD_WG_CLIENTS_V12, RETRY);

                            if (rsp.Contains(CMD_WG_CLIENTS_V12))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_WG_CLIENTS_V12) + CMD_WG_CLIENTS_V12.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();
                            log4.Debug("wireguard s2s rsp: " + rsp);

                            // An empty answer is retried once after five seconds with a 5000
                            // timeout.
                            if (string.IsNullOrEmpty(rsp))
                            {
                                //retry
                                Thread.Sleep(5000);

                                rsp = ssh.runCommand(CMD_WG_CLIENTS_V12, 5000);

                                if (rsp.Contains(CMD_WG_CLIENTS_V12))
                                {
                                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_WG_CLIENTS_V12) + CMD_WG_CLIENTS_V12.Length);
                                }

                                if (rsp.Contains("**"))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                                }
                                rsp = rsp.Trim();
                            }

                            while (rsp.Contains(CMD_WG_CLIENTS_V12))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_WG_CLIENTS_V12) + CMD_WG_CLIENTS_V12.Length);
                            }

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // A line is treated as header only when it holds both key
                                        // labels; lines mentioning "face_id_list" are skipped as
                                        // well, and lines without "|" are ignored.
                                        if (!line.Contains("peer_public_keyobj_id") || !line.Contains("peer_key"))
                                        {
                                            if (!line.Contains("face_id_list"))
                                            {
                                                if (line.Contains("|"))
                                                {
                                                    // The second column is the description, used both as
                                                    // key and value; repeated descriptions keep a single
                                                    // entry, and a row with only one column throws into
                                                    // the catch.
                                                    string desc = line.Split('|')[1].Trim();

                                                    if (wireguards.ContainsKey(desc))
                                                    {
                                                        wireguards[desc] = desc;
                                                    }
                                                    else
                                                    {
                                                        wireguards.Add(desc, desc);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SSH logic getting wireguard conns ", ex);
            }

            return wireguards;
        }

        /// <summary>
        /// Returns all queue items
        /// </summary>
        /// <param name="ip">the ip-address to the securepoint</param>
        private List<QueueItem> getQueueItems(string ip, string username, string password)
        {
            // Reads the mail queue over the shared session; V10 returns an empty list, as does a
            // session that reports itself as not connected.
            List<QueueItem> qItems = new List<QueueItem>();

            try
            {
                if (ssh.isConnected())
                {
                    string rsp;

                    switch (versionDetected)
                    {
                        case SecurePointVersion.V10:
                            break;
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:

                            // The cleaning steps match the other helpers: echo removal, then
                            // truncation at the first "**".
                            rsp = ssh.runCommand(CMD_QUEUE_V11, RETRY);

                            if (rsp.Contains(CMD_QUEUE_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_QUEUE_V11) + CMD_QUEUE_V11.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();

                            if (rsp.Trim() != string.Empty)
                            {
                                // Default column order: id, error, size, date, with recipients at
                                // index 5.
                                int colId = 0;
                                int colError = 1;
                                int colSize = 2;
                                int colDate = 3;
                                int colRecpts = 5;

                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Header and separator rows only adjust the column order;
                                        // they are never parsed as queue items.
                                        if ((line.Contains("id") && line.Contains("error") && line.Contains("rcpts")) || line.Contains("---+---"))
                                        {
                                            try
                                            {
                                                // A header with "date" found before its fifth
                                                // character selects the date-first layout: date 0,
                                                // id 1, error 2, size 3, recipients still 5.
                                                if (line.Contains("id") && line.Contains("error") && line.Contains("rcpts") && line.IndexOf("date") < 5)
                                                {
                                                    colId = 1;
                                                    colError = 2;
                                                    colSize = 3;
                                                    colDate = 0;
                                                }
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }
                                        else
                                        {
                                            if (line.Contains("|"))
                                            {
                                                string[] splitted = line.Split(new string[] { "|" }, StringSplitOptions.None);

                                                QueueItem qItem = new QueueItem();
                                                qItem.Id = splitted[colId].Trim();
                                                qItem.Error = splitted[colError].Trim();
                                                try
                                                {
                                                    // A size that does not parse leaves Size at its
                                                    // default and the item is still kept.
                                                    qItem.Size = Int64.Parse(splitted[colSize].Trim());
                                                }
                                                catch (Exception)
                                                {

                                                }
                                                string dateRaw = string.Empty;
                                                try
                                                {
                                                    dateRaw = splitted[colDate].Trim();
                                                    // "empty" means no date, leaving Date unset so the
                                                    // main method ignores the item when judging
                                                    // staleness.
                                                    if (dateRaw != "empty")
                                                    {
                                                        // The listing carries no year, so the current year
                                                        // is appended before parsing with the invariant
                                                        // culture in the single-digit-day layout; the catch
                                                        // then tries the two-digit-day layout, and if both
                                                        // fail, Date becomes one year ago, which makes an
                                                        // item with an error count as stale.
                                                        dateRaw = dateRaw + " " + DateTime.Now.Year;
                                                        qItem.Date = DateTime.ParseExact(dateRaw, "ddd MMM d HH:mm yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    try
                                                    {
                                                        log4.Debug("dateRaw: " + dateRaw);
                                                        qItem.Date = DateTime.ParseExact(dateRaw, "ddd MMM dd HH:mm yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        qItem.Date = DateTime.Now.AddYears(-1);
                                                    }
                                                }

                                                // A date later than now is taken to belong to the
                                                // previous year and moved back one year.
                                                if (qItem.Date.CompareTo(DateTime.Now) > 0)
                                                {
                                                    qItem.Date = qItem.Date.AddYears(-1);
                                                }

                                                // A row too short for the recipients column throws,
                                                // ending the parse in the outer catch with the items
                                                // read so far.
                                                qItem.Rcpts = splitted[colRecpts].Trim();

                                                qItems.Add(qItem);
                                            }
                                        }

                                    }
                                }
                            }

                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getQueueItems", ex);
            }

            return qItems;
        }

        /// <summary>
        /// Returns all applictions with their running state
        /// </summary>
        /// <returns>a list of all existing applications on the device</returns>
        public Dictionary<string,string> getApplications()
        {
            // Empty credentials make the full overload reuse the shared session and detected
            // version.
            return getApplications(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns all applictions with their running state
        /// </summary>
        /// <param name="ip">the ip-address of the device</param>
        /// <param name="username">the username to access the device</param>
        /// <param name="password">the password to access the device</param>
        public Dictionary<string,string> getApplications(string ip, string username, string password)
        {
            // Maps application name to "UP" or "DOWN" on V10, and to the state text as printed on
            // later versions.
            Dictionary<string, string> services = new Dictionary<string, string>();

            try
            {
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getApplications");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V10:
                            rsp = ssh.runCommand(CMD_APP_V10, RETRY);

                            if (rsp.Contains(CMD_APP_V10))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_APP_V10) + CMD_APP_V10.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();

                            if (rsp.Trim() != string.Empty)
                            {
                                log4.Debug("Application Raw (v10): " + rsp);

                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // V10 rows are semicolon-separated name;state, where "1"
                                        // means up and any other value down; the first row for a
                                        // name wins.
                                        if (line.Contains(";"))
                                        {
                                            string[] info = line.Split(new string[] { ";" }, StringSplitOptions.None);
                                            //state 0==down, 1==up
                                            string serviceStatus = "DOWN";
                                            if (info[1] == "1")
                                            {
                                                serviceStatus = "UP";
                                            }

                                            if (!services.ContainsKey(info[0]))
                                            {
                                                services.Add(info[0], serviceStatus);
                                            }
                                        }
                                    }
                                }
                            }

                            break;
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:
                            string rsp2 = ssh.runCommand(CMD_APP_V11, RETRY);

                            if (rsp2.Contains(CMD_APP_V11))
                            {
                                rsp2 = rsp2.Remove(0, rsp2.IndexOf(CMD_APP_V11) + CMD_APP_V11.Length);
                            }

                            if (rsp2.Contains("**"))
                            {
                                rsp2 = rsp2.Remove(rsp2.IndexOf("**"), rsp2.Length - rsp2.IndexOf("**"));
                            }
                            rsp2 = rsp2.Trim();

                            if (rsp2.Trim() != string.Empty)
                            {

                                log4.Debug("Application Raw (v11+): " + rsp2);
                                using (StringReader sr = new StringReader(rsp2))
                                {
                                    string line = string.Empty;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Header rows are recognised by the words flags, state or
                                        // application; any row containing one of them is skipped,
                                        // whatever its position.
                                        if (line.Contains("|") && !line.Contains("flags") && !line.Contains("state") && !line.Contains("application"))
                                        {
                                            string[] info = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                            // Column 0 is the name and column 1 the state, both
                                            // trimmed before being stored.
                                            string serviceName = info[0].Trim();
                                            string serviceStatus = info[1].Trim();

                                            if (!services.ContainsKey(info[0]))
                                            {
                                                services.Add(serviceName, serviceStatus);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getApplications ", ex);
            }
            finally
            {
                try
                {
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        log4.Debug("Disconnecting SSH via getApplications");
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                        log4.Debug("Disconnected SSH via getApplications");
                    }
                }
                catch (Exception ex)
                {

                    log4.Debug("Disconnecting SSH via getApplications failed", ex);
                }

            }

            return services;
        }

        /// <summary>
        /// Returns all interfaces with their running state
        /// </summary>
        /// <returns>a list of all existing interfaces on the device</returns>
        private Dictionary<string, string> getInterfaces()
        {
            // Empty credentials make the full overload reuse the shared session and detected
            // version.
            return getInterfaces(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns all interfaces with their running state
        /// </summary>
        /// <param name="ip">the ip-address of the device</param>
        /// <param name="username">the username to access the device</param>
        /// <param name="password">the password to access the device</param>
        public Dictionary<string, string> getInterfaces(string ip, string username, string password)
        {
            // Maps interface name to UP or DOWN on V10, or to the state text from the table on
            // later versions, with NOSTATUS replacing numeric states.
            Dictionary<string, string> services = new Dictionary<string, string>();

            try
            {

                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug(string.Format("Connecting to SSH via getInterfaces (Version {0})", versionDetected));

                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V10:

                            rsp = ssh.runCommand(CMD_INTERFACES_V10, RETRY);

                            if (rsp.Contains(CMD_INTERFACES_V10))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_INTERFACES_V10) + CMD_INTERFACES_V10.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();

                            if (rsp.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rsp))
                                {
                                    string line = string.Empty;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Every V10 line is read as a record: field 6 is the name
                                        // and field 9 the link flag, with LINK_OK meaning UP. A
                                        // short line or a repeated name throws and ends the parse
                                        // with what was read.
                                        line = line.Trim();
                                        string[] nameAndStatus = line.Split(new string[] { ";" }, StringSplitOptions.None);
                                        string nameX = nameAndStatus[6];
                                        if (nameAndStatus[9] == "LINK_OK")
                                        {
                                            services.Add(nameX, "UP");
                                        }
                                        else
                                        {
                                            services.Add(nameX, "DOWN");
                                        }

                                    }
                                }
                            }

                            break;
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:
                            string rsp2 = ssh.runCommand(CMD_INTERFACES_V11, RETRY);
                            log4.Debug("Interfaces RAW (before cleanup): " + Environment.NewLine + rsp2);
                            if (rsp2.Contains(CMD_INTERFACES_V11))
                            {
                                rsp2 = rsp2.Remove(0, rsp2.IndexOf(CMD_INTERFACES_V11) + CMD_INTERFACES_V11.Length);
                            }

                            // Unlike the other helpers, "**" is removed line by line below rather
                            // than on the whole response, and lines holding "dyndns_password="
                            // keep their content.
                            rsp2 = rsp2.Trim();

                            // Default column positions, replaced when a header row with flags,
                            // options, type and state is met; data rows before the header use
                            // these defaults.
                            int stateCol = 7;
                            int typeCol = 2;
                            if (rsp2.Trim() != string.Empty)
                            {
                                log4.Debug("Interfaces RAW: " + Environment.NewLine + rsp2);
                                using (StringReader sr = new StringReader(rsp2))
                                {
                                    string line = string.Empty;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        if (line.Contains("**") && !line.Contains("dyndns_password="))
                                        {
                                            line = line.Remove(line.IndexOf("**"), line.Length - line.IndexOf("**"));
                                        }

                                        // Data rows contain "|" and none of the four header words;
                                        // the else branch handles only rows holding all four, so
                                        // other lines are ignored.
                                        if (line.Contains("|") && !line.Contains("flags") && !line.Contains("options") && !line.Contains("type") && !line.Contains("state"))
                                        {
                                            string[] nameAndStatus = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                            string serviceName = string.Empty;
                                            string serviceStatus = string.Empty;

                                            long value = 0;
                                            // V11 and V11_7 hold the name in column 0; V12 holds
                                            // it in column 1.
                                            if (versionDetected == SecurePointVersion.V11 || versionDetected == SecurePointVersion.V11_7)
                                            {
                                                serviceName = nameAndStatus[0].Trim();
                                                try
                                                {
                                                    serviceStatus = nameAndStatus[stateCol].Trim();

                                                    if (long.TryParse(serviceStatus, out value))
                                                    {
                                                        serviceStatus = NOSTATUS;
                                                    }

                                                }
                                                catch (Exception)
                                                {
                                                    // A row too short for the state column is skipped
                                                    // rather than ending the parse.
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                serviceName = nameAndStatus[1].Trim();
                                                try
                                                {

                                                    // Rows of type WIREGUARD take the state from the
                                                    // last column, or from the fourth column from the
                                                    // end when the last one is a number.
                                                    if (nameAndStatus[typeCol].Trim().Equals(WIREGUARD))
                                                    {
                                                        serviceStatus = nameAndStatus[nameAndStatus.Length-1].Trim();

                                                        if(isANumber(serviceStatus))
                                                        {
                                                            serviceStatus = nameAndStatus[nameAndStatus.Length - 4].Trim();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        serviceStatus = nameAndStatus[stateCol].Trim();
                                                    }


                                                    // A state that is a plain number carries no status,
                                                    // so it becomes NOSTATUS, which the main method
                                                    // reports as Info.
                                                    if (long.TryParse(serviceStatus, out value))
                                                    {
                                                        serviceStatus = NOSTATUS;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    continue;
                                                }
                                            }

                                            // The first row for a name wins; later rows with the
                                            // same name are dropped.
                                            if (!services.ContainsKey(serviceName))
                                            {
                                                services.Add(serviceName, serviceStatus);
                                            }
                                        }
                                        else if (line.Contains("|") && line.Contains("flags") && line.Contains("options") && line.Contains("type") && line.Contains("state"))
                                        {
                                            string[] nameAndStatus = line.Split(new string[] { "|" }, StringSplitOptions.None);

                                            int counter = 0;

                                            foreach (string headerPart in nameAndStatus)
                                            {
                                                // Column positions come from the header labels,
                                                // compared in lower case after trimming, so each
                                                // header found resets them.
                                                if (headerPart.ToLower().Trim().Equals("state"))
                                                {

                                                    stateCol = counter;
                                                    log4.Debug(string.Format("Gotcha, state row {0}!", stateCol));
                                                }
                                                else if(headerPart.ToLower().Trim().Equals("type"))
                                                {
                                                    typeCol = counter;
                                                    log4.Debug(string.Format("Gotcha, type row {0}!", typeCol));
                                                }

                                                counter++;
                                            }

                                            log4.Debug(string.Format("State header on position {0}, type header on position {1}", stateCol, typeCol));
                                        }

                                    }
                                }

                            }

                            break;

                    }

                    



                }

            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getInterfaces ", ex);
            }
            finally
            {
                try
                {
                    // Teardown only happens for a session this call opened, and it resets
                    // versionDetected as well.
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        log4.Debug("Disconnecting SSH via getApplications");
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                        log4.Debug("Disconnected SSH via getApplications");
                    }
                }
                catch (Exception ex)
                {

                    log4.Debug("Disconnecting SSH via getApplications failed", ex);
                }

            }
            return services;
        }

        /// <summary>
        /// Returns all rules with allow any from internal to external
        /// </summary>
        /// <returns>a list of all existing rule severity WARN</returns>
        private List<RuleItem> getAnyRules()
        {
            // Empty credentials make the full overload reuse the shared session and detected
            // version.
            return getAnyRules(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns all rules with allow any from internal to external
        /// </summary>
        /// <param name="ip">the ip-address of the device</param>
        /// <param name="username">the username to access the device</param>
        /// <param name="password">the password to access the device</param>
        public List<RuleItem> getAnyRules(string ip, string username, string password)
        {
            // V10 sessions give an empty list, since only later versions are handled in the
            // switch.
            List<RuleItem> rules2 = new List<RuleItem>();

            try
            {
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    log4.Debug("Connecting to SSH via getAnyRules");
                    ssh = new SSH(ip, username, password, string.Empty, SSH.SSH_DEFAULT_PORT, true, true);
                    ssh.connect();

                    versionDetected = detectSecurePointVersion();
                }

                if (ssh.isConnected())
                {
                    string rsp;
                    switch (versionDetected)
                    {
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:
                            rsp = ssh.runCommand(CMD_RULE_GET_V11, RETRY);

                            if (rsp.Contains(CMD_RULE_GET_V11))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_RULE_GET_V11) + CMD_RULE_GET_V11.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }
                            rsp = rsp.Trim();

                            // Parsing of the cleaned rule table is left to
                            // RuleItem.getRulesFromSSHResponse; an exception there is logged and
                            // leaves the list empty.
                            rules2 = RuleItem.getRulesFromSSHResponse(rsp);




                            break;

                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Securepoint getAnyRules ", ex);
            }
            finally
            {
                try
                {
                    if(!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        log4.Debug("Disconnecting SSH via getAnyRules");
                        ssh.DisconnectAndDispose();
                        ssh = null;
                        versionDetected = SecurePointVersion.Undefined;
                        log4.Debug("Disconnected SSH via getAnyRules");
                    }
                }
                catch (Exception ex)
                {

                    log4.Debug("Disconnecting SSH via getAnyRules failed", ex);
                }

            }
            return rules2;
        }

        /// <summary>
        /// Returns the cluster info of the securepoint
        /// </summary>
        /// <returns>
        /// [0]: the status
        /// [1]: the syncState
        /// [2]: the maintenance mode
        /// </returns>
        private string[] getClusterInfo()
        {
            // Defaults stand for no status, no sync info and no maintenance info. Every exception
            // is swallowed, so callers get whatever was filled before it, and a null session gives
            // the defaults.
            string[] info = new string[3] { string.Empty, "noInfo", "noInfo" };

            try
            {
                if (ssh.isConnected())
                {
                    string rsp;

                    switch (versionDetected)
                    {
                        case SecurePointVersion.V10:
                            rsp = ssh.runCommand(CMD_CLUSTER_V10, RETRY);

                            log4.Debug("getClusterInfo: " + rsp);

                            if (rsp.Contains(CMD_CLUSTER_V10))
                            {
                                rsp = rsp.Remove(0, rsp.IndexOf(CMD_CLUSTER_V10) + CMD_CLUSTER_V10.Length);
                            }

                            if (rsp.Contains("**"))
                            {
                                rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                            }

                            if (rsp.Trim() != string.Empty)
                            {

                                // On V10 the whole response, with line breaks removed, becomes the
                                // status text; sync and maintenance stay "noInfo".
                                while (rsp.Contains(Environment.NewLine))
                                {
                                    rsp = rsp.Replace(Environment.NewLine, "");
                                }

                                while (rsp.Contains("\r"))
                                {
                                    rsp = rsp.Replace("\r", "");
                                }


                                info[0] = rsp;
                                info[1] = "noInfo";
                                info[2] = "noInfo";
                            }
                            break;
                        case SecurePointVersion.V11:
                        case SecurePointVersion.V11_7:
                        case SecurePointVersion.V12:

                            string rspCluster = ssh.runCommand(CMD_CLUSTER_V11, RETRY);

                            log4.Debug("cl info: " + rspCluster);


                            // Every echo of the command is removed before the rows are scanned.
                            while (rspCluster.Contains(CMD_CLUSTER_V11))
                            {
                                rspCluster = rspCluster.Remove(0, rspCluster.IndexOf(CMD_CLUSTER_V11) + CMD_CLUSTER_V11.Length);
                            }

                            if (rspCluster.Contains("**"))
                            {
                                rspCluster = rspCluster.Remove(rspCluster.IndexOf("**"), rspCluster.Length - rspCluster.IndexOf("**"));
                            }
                            log4.Debug("cl info after clearing: " + rspCluster);

                            if (rspCluster.Trim() != string.Empty)
                            {
                                using (StringReader sr = new StringReader(rspCluster))
                                {
                                    string line = string.Empty;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Each key row is split on "|" and its column 1 trimmed; a
                                        // later row with the same key overwrites the earlier
                                        // value. Both spellings of maintenance are accepted.
                                        if (line.Contains("cluster_state"))
                                        {
                                            string[] clusterType = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                            info[0] = clusterType[1].Trim();
                                        }
                                        if (line.Contains("sync_state"))
                                        {
                                            string[] clusterType = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                            info[1] = clusterType[1].Trim();
                                        }
                                        if (line.Contains("maintainance") || line.Contains("maintenance"))
                                        {
                                            string[] clusterType = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                            info[2] = clusterType[1].Trim();
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception) { }   //nothing to do

            return info;
        }

        private List<string> getUnsupportedFeatures()
        {
            // Only V11 and later report restrictions; other versions and a session that is not
            // connected give an empty list.
            List<string> unsupportedFeatures = new List<string>();

            try
            {
                if(versionDetected == SecurePointVersion.V11 || versionDetected == SecurePointVersion.V11_7 || versionDetected == SecurePointVersion.V12)
                {
                    if (ssh.isConnected())
                    {
                        string rsp = ssh.runCommand("system restrictions get", RETRY);

                        log4.Debug("Unsupported Features RAW-Output: " + rsp);

                        if (rsp.Contains("system restrictions get"))
                        {
                            rsp = rsp.Remove(0, rsp.IndexOf("system restrictions get") + "system restrictions get".Length);
                        }

                        if (rsp.Contains("**"))
                        {
                            rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                        }

                        log4.Debug("unspp result: " + rsp);

                        // The main method compares the entries with "clamd", "csamd" and "ctasd",
                        // so their spelling here decides which pattern checks run.
                        unsupportedFeatures = SecurePointSystemInfo.getUnsupportedFeaturesFromSSHResponse(rsp, versionDetected);
                    }
                }
            }
            catch(ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException during parsing is taken to mean no restrictions
                // are listed, and the empty list is returned.
                log4.Error("SecurePoint, Unsupported Features, no unsupported features found!");
            }
            catch(Exception ex)
            {
                log4.Error("SecurePoint, Unsupported Features", ex);
            }
            
            return unsupportedFeatures;
        }

        /// <summary>
        /// Returns the infos to given securepoint
        /// </summary>
        /// <returns>the infos to given securepoint</returns>
        private SecurePointSystemInfo getSystemInfo()
        {
            // Fields that no branch below fills keep whatever SecurePointSystemInfo starts with;
            // versions other than V10, V11, V11_7 and V12 leave the object untouched.
            SecurePointSystemInfo sspsystemInfo = new SecurePointSystemInfo();

            // -1 stands for a reading that failed; the main method skips CPU and RAM values that
            // are still -1.
            double[] cpuPerf = new double[] { -1, -1 };

            switch (versionDetected)
            {
                case SecurePointVersion.V10:

                    // V10 reads CPU, RAM and uptime over SNMP and only version, license and
                    // pattern dates over SSH; SNMP failures leave -1 or a MinValue uptime.
                    cpuPerf = getPerformanceInfosViaSNMP();
                    sspsystemInfo.sysAverage = Math.Round(cpuPerf[0], 1);
                    sspsystemInfo.RamUsage = Math.Round(cpuPerf[1], 1);
                    sspsystemInfo.Uptime = formatTimeSpan(getUptimeViaSNMP());

                    if (ssh.isConnected())
                    {
                        string rsp = ssh.runCommand(CMD_STATUS_V10, RETRY);


                        if (rsp.Contains(CMD_STATUS_V10))
                        {
                            rsp = rsp.Remove(0, rsp.IndexOf(CMD_STATUS_V10) + CMD_STATUS_V10.Length);
                        }

                        if (rsp.Contains("**"))
                        {
                            rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                        }

                        // The version and the license status come from the same status response.
                        sspsystemInfo.Version = SecurePointSystemInfo.getVersionFromStatusFromSSHResponse(rsp, versionDetected);


                        log4.Debug("sysRes:" + rsp);

                        string[] licInfo = SecurePointSystemInfo.getLicenseStatusFromSSHResponse(rsp, versionDetected);

                        if (licInfo[0] != null)
                        {
                            if (licInfo[0] != string.Empty)
                            {
                                sspsystemInfo.LicenseStatus = licInfo[0];
                            }
                        }

                        if (licInfo[1] != null)
                        {
                            if (licInfo[1] != string.Empty)
                            {
                                sspsystemInfo.LicenseStatus = licInfo[0];
                            }
                        }

                        rsp = string.Empty;

                        // Pattern dates come from a separate virus scan listing; a parse failure
                        // leaves both dates unset and logs the raw response.
                        rsp = ssh.runCommand(CMD_VIRUS_INFO_V10, RETRY);

                        if (rsp.Contains(CMD_VIRUS_INFO_V10))
                        {
                            rsp = rsp.Remove(0, rsp.IndexOf(CMD_VIRUS_INFO_V10) + CMD_VIRUS_INFO_V10.Length);
                        }

                        if (rsp.Contains("**"))
                        {
                            rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                        }

                        try
                        {
                            DateTime[] patternDates = SecurePointSystemInfo.getVirusStateFromSSHResponse(rsp, versionDetected);

                            // Only parsed dates replace the current values, so MinValue entries
                            // change nothing.
                            if (patternDates[0] != DateTime.MinValue)
                            {
                                sspsystemInfo.PatternDate1 = patternDates[0];
                            }

                            if (patternDates[1] != DateTime.MinValue)
                            {
                                sspsystemInfo.PatternDate2 = patternDates[1];
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Error parsing DateTime (Version " + versionDetected.ToString() + ") ", ex);
                            log4.Debug("Response via SSH: " + rsp);
                        }
                    }

                    break;
                case SecurePointVersion.V11:
                case SecurePointVersion.V11_7:
                case SecurePointVersion.V12:

                    if (ssh.isConnected())
                    {
                        // On later versions one system info response supplies load, RAM, uptime,
                        // version, license, pattern dates, engine state and backup server.
                        string rsp = ssh.runCommand(CMD_STATUS_V11, RETRY);

                        if (rsp.Contains(CMD_STATUS_V11))
                        {
                            rsp = rsp.Remove(0, rsp.IndexOf(CMD_STATUS_V11) + CMD_STATUS_V11.Length);
                        }

                        if (rsp.Contains("**"))
                        {
                            rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                        }

                        log4.Debug("sysRes:" + rsp);

                        // An unchanged password skips every other reading, leaving the object with
                        // PasswordChanged false for the main method.
                        if (rsp.ToLower().Contains("password unchanged"))
                        {
                            sspsystemInfo.PasswordChanged = false;
                        }

                        if (sspsystemInfo.PasswordChanged)
                        {
                            cpuPerf = SecurePointSystemInfo.getPerformanceInfosFromSSHResponse(rsp);
                            sspsystemInfo.sysAverage = cpuPerf[0];
                            sspsystemInfo.RamUsage = cpuPerf[1];

                            try
                            {
                                // An uptime parse failure is only logged and leaves Uptime unset.
                                sspsystemInfo.Uptime = formatTimeSpan(SecurePointSystemInfo.getUptimeFromSSHResponse(rsp));
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("uptime parsing failed", ex);
                            }

                            string version = SecurePointSystemInfo.getVersionFromStatusFromSSHResponse(rsp, versionDetected);
                            sspsystemInfo.Version = version;

                            try
                            {

                                // Parsing the version also upgrades V11 to V11_7 from 11.7 onward,
                                // which changes the parsers chosen by every later call in this
                                // run; a parse failure leaves VersionDetailed unset.
                                SecurePointVersionInfo parsedVersion = new SecurePointVersionInfo();
                                parsedVersion.parseVersionNumber(version);

                                sspsystemInfo.VersionDetailed = parsedVersion;

                                if (sspsystemInfo.VersionDetailed.Major == 11 && sspsystemInfo.VersionDetailed.Minor >= 7)
                                {
                                    versionDetected = SecurePointVersion.V11_7;
                                }
                            }
                            catch(Exception)
                            {

                            }

                            // The license parser receives the possibly upgraded version from the
                            // step above.
                            string[] licInfo = SecurePointSystemInfo.getLicenseStatusFromSSHResponse(rsp, versionDetected);

                            if (licInfo[0] != null)
                            {
                                if (licInfo[0] != string.Empty)
                                {
                                    sspsystemInfo.LicenseStatus = licInfo[0];
                                }
                            }

                            try
                            {
                                if (licInfo[1] != null)
                                {
                                    if (licInfo[1] != string.Empty)
                                    {
                                        // The expiration is parsed with the current culture; a
                                        // failure leaves it unset.
                                        sspsystemInfo.LicenseExpiration = DateTime.Parse(licInfo[1]);
                                    }
                                }
                            }
                            catch(Exception)
                            {

                            }

                            // Unlike the V10 branch, a failure here is not caught locally and ends
                            // the whole reading in the main method's catch.
                            DateTime[] patternDates = SecurePointSystemInfo.getVirusStateFromSSHResponse(rsp, versionDetected);

                            if (patternDates[0] != DateTime.MinValue)
                            {
                                sspsystemInfo.PatternDate1 = patternDates[0];
                            }

                            if (patternDates[1] != DateTime.MinValue)
                            {
                                sspsystemInfo.PatternDate2 = patternDates[1];
                            }

                            //analyse clamed status

                            log4.Debug("start looking for clamavState");
                            // Only a non-empty engine state replaces the current value.
                            string clamAVState = sspsystemInfo.getClamAVStateFromSSHResponse(rsp);
                            log4.Debug("clamavStat is " + clamAVState);
                            if (clamAVState != string.Empty)
                            {
                                sspsystemInfo.ClamavState = clamAVState;
                            }


                            //backup

                            sspsystemInfo.BackupServer = SecurePointSystemInfo.getBackupServerFromSSHResponse(rsp);

                            try
                            {
                                if (sspsystemInfo.BackupServer != string.Empty)
                                {
                                    // The backup date is queried only when a backup server was
                                    // found, with a 15000 timeout; an empty answer is retried once
                                    // after five seconds, and any failure leaves LastBackup unset.
                                    string rspBkupDate = ssh.runCommand("system cloudbackup get", 15000);
                                    if (rspBkupDate.Contains("system cloudbackup get"))
                                    {
                                        rspBkupDate = rspBkupDate.Remove(0, rspBkupDate.IndexOf("system cloudbackup get") + "system cloudbackup get".Length);
                                    }

                                    if (rspBkupDate.Contains("**"))
                                    {
                                        rspBkupDate = rspBkupDate.Remove(rspBkupDate.IndexOf("**"), rspBkupDate.Length - rspBkupDate.IndexOf("**"));
                                    }

                                    log4.Debug("backup dates:" + rspBkupDate);

                                    if (string.IsNullOrEmpty(rspBkupDate.Trim()))
                                    {
                                        //retry
                                        log4.Debug("Retry, sleeping 5 secs");
                                        Thread.Sleep(5000);
                                        rspBkupDate = ssh.runCommand("system cloudbackup get", 15000);

                                        if (rspBkupDate.Contains("system cloudbackup get"))
                                        {
                                            rspBkupDate = rspBkupDate.Remove(0, rspBkupDate.IndexOf("system cloudbackup get") + "system cloudbackup get".Length);
                                        }

                                        if (rspBkupDate.Contains("**"))
                                        {
                                            rspBkupDate = rspBkupDate.Remove(rspBkupDate.IndexOf("**"), rspBkupDate.Length - rspBkupDate.IndexOf("**"));
                                        }

                                        log4.Debug("backup dates retried:" + rspBkupDate);
                                    }

                                    sspsystemInfo.LastBackup = SecurePointSystemInfo.getLastBackupDateFromSSHResponse(rspBkupDate);
                                }
                            }
                            catch (Exception)
                            {

                            }

                            try
                            {
                                // Upgrade info and hint are read in separate try blocks with 5000
                                // timeouts, so either can fail alone and leave its own field
                                // unset.
                                rsp = ssh.runCommand(CMD_UPDATE_V11, 5000);

                                if (rsp.Contains(CMD_UPDATE_V11))
                                {
                                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_UPDATE_V11) + CMD_UPDATE_V11.Length);
                                }

                                if (rsp.Contains("**"))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                                }

                                log4.Debug("update rsp:" + rsp);

                                sspsystemInfo.UpdateVersions = SecurePointSystemInfo.getUpdateInfo(rsp, versionDetected);
                            }
                            catch (Exception)
                            {

                            }

                            try
                            {
                                rsp = ssh.runCommand(CMD_UPDATE_HINT_V11, 5000);

                                if (rsp.Contains(CMD_UPDATE_HINT_V11))
                                {
                                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_UPDATE_HINT_V11) + CMD_UPDATE_HINT_V11.Length);
                                }

                                if (rsp.Contains("**"))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                                }

                                // A leading line break left after removing the echo is dropped
                                // before getUpdateHint reads the text.
                                if (rsp.StartsWith(Environment.NewLine))
                                {
                                    rsp = rsp.Remove(rsp.IndexOf(Environment.NewLine), Environment.NewLine.Length);
                                }

                                log4.Debug("update hint rsp:" + rsp);

                                sspsystemInfo.UpdateFlags = SecurePointSystemInfo.getUpdateHint(rsp);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        
                    }



                    break;

            }

            return sspsystemInfo;
        }

        /// <summary>
        /// gets uptime via snmp
        /// </summary>
        /// <returns>the TimeSpan of uptime</returns>
        private TimeSpan getUptimeViaSNMP()
        {
            // Resolves the stored address via SNMP.getIPFromHostName, then reads the uptime as
            // TimeTicks; any failure, including a value of another type, gives TimeSpan.MinValue.
            var IP = SNMP.getIPFromHostName(ip);

            TimeSpan ts;
            //Uptime
            try
            {

                ts = ((TimeTicks)snmp.getSNMPValueRAW(IP, UPTIME, "public")).ToTimeSpan();

                log4.Debug(String.Format("Runtime in ticks: {0}", ts.Ticks));
            }
            catch (Exception ex)
            {
                log4.Error("SecurePointHealth,checkPerf v10 uptime", ex);
                ts = TimeSpan.MinValue;
            }

            return ts;
        }

        private string formatTimeSpan(TimeSpan timeSpan)
        {
            // Uses the components, not totals: one day and 2:03:04 gives "1 days, 2 hours, 3
            // minutes, 4 seconds", and 49 hours gives 2 days, 1 hours. TimeSpan.MinValue gives
            // negative numbers.
            int days = timeSpan.Days;
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;
            int seconds = timeSpan.Seconds;

            string timeString = string.Format("{0} days, {1} hours, {2} minutes, {3} seconds", days, hours, minutes, seconds);

            return timeString;
        }

        /// <summary>
        /// Returns the CPU load and RAM usage of the current device (must be SecurePoint) via SNMP
        /// </summary>
        /// <returns>
        ///  [0] CPU load 5 minute load
        ///  [1] RAM used
        /// </returns>
        private double[] getPerformanceInfosViaSNMP()
        {
            // Returns [CPU load, RAM percent], each left at -1 when its reading fails.
            double[] perf = new double[] { -1, -1 };

            System.Net.IPAddress ip = SNMP.getIPFromHostName(this.ip);

            //CPU
            try
            {
                // The CPU value is parsed with the invariant culture, so a decimal point is
                // expected whatever the local settings.
                double cpuVal = double.Parse(snmp.getSNMPValue(ip, CPU_LOAD_5MINUTE), CultureInfo.InvariantCulture);
                perf[0] = cpuVal;
            }
            catch (Exception ex)
            {
                log4.Error("SecurePointHealth,checkPerf v10 CPU", ex);
                perf[0] = -1;
            }

            //RAM physical use percent
            bool useAlternRamCheck = false;
            try
            {

                // The primary RAM check scans the walked table for a row whose description, at
                // column 2, holds "Physical memory", and divides column 5 by column 4 times 100,
                // rounded to one decimal: 3000000 of 4000000 gives 75.0. The last matching row
                // wins, and finding none leaves -1 without trying the fallback.
                Variable[,] rs = snmp.getSnmpTableViaWalk(ip, STORAGE_TABLE);

                int rows = rs.GetLength(0);

                for (int row = 0; row < rows; row++)
                {
                    if (rs[row, 2].Data.ToString().Contains("Physical memory"))
                    {
                        int inc = int.Parse(rs[row, 4].Data.ToString());
                        double per = (double)((double)int.Parse(rs[row, 5].Data.ToString()) / (double)inc * 100);
                        per = Math.Round(per, 1);
                        perf[1] = per;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SecurePointHealth ,checkPerf v10 RAM", ex);
                // Only an exception, such as a parse failure or a missing column, switches to the
                // fallback walk.
                useAlternRamCheck = true;
            }

            //ALT RAM CHECK
            if (useAlternRamCheck)
            {
                //physical
                try
                {
                    string phIndex = "0";
                    string community = "public";
                    VersionCode aVerCode = VersionCode.V1;
                    int aRetryN = RETRY;
                    WalkMode walkMode = WalkMode.WithinSubtree;

                    IList<Variable> varResults = new List<Variable>();
                    ObjectIdentifier firstOID = new ObjectIdentifier(STORAGE_TABLE);
                    var peer = new IPEndPoint(ip, 161);

                    // The fallback walks the storage table directly with SNMP version 1, the
                    // public community, the standard SNMP port 161, RETRY as timeout and a walk
                    // kept within the subtree.
                    Messenger.Walk(aVerCode,
                                        peer,
                                        new OctetString(community),
                                        firstOID,
                                        varResults,
                                        aRetryN,
                                        walkMode);



                    int storageSize = 0;
                    int storageUsed = 0;
                    bool isPhysM = false;

                    foreach (Variable aVar in varResults)
                    {
                        // Description entries other than physical memory are skipped, and once one
                        // matches, later entries are searched for its size and used values.
                        if (aVar.Id.ToString().StartsWith(STOR_DESC))
                        {
                            if (!aVar.Data.ToString().Contains("Physical memory"))
                            {
                                continue;
                            }

                            isPhysM = true;

                            // The row index is the last character of the description OID; appended
                            // to the size and used prefixes it selects that row's values.
                            phIndex = (aVar.Id.ToString())[aVar.Id.ToString().Length - 1].ToString();

                        }

                        if (isPhysM)
                        {

                            if (aVar.Id.ToString().Equals(STOR_SIZE + "." + phIndex))
                            {
                                storageSize = int.Parse(aVar.Data.ToString());
                            }


                            if (aVar.Id.ToString().Equals(STOR_USED + "." + phIndex))
                            {
                                storageUsed = int.Parse(aVar.Data.ToString());
                                // The loop stops at the used value, so a size that appears later
                                // in the walk is not read.
                                break;
                            }

                        }
                    }

                    if (isPhysM)
                    {
                        // Same formula as the primary check: used over size times 100, rounded to
                        // one decimal.
                        double per = (double)((double)storageUsed / (double)storageSize * 100);
                        per = Math.Round(per, 1);
                        perf[1] = per;
                    }


                }
                catch (Exception ex)
                {
                    log4.Error("SecurePointHealth ,checkPerf RAM alt", ex);
                    perf[1] = -1;
                }

            }

            return perf;
        }

        /// <summary>
        /// check if SNMP is running and a SNMP rule is defined
        /// </summary>
        /// <param name="result">the result of the current securepointhealth run</param>
        private Result isSNMPWorkingOnSecurePoint(Result result)
        {
            // Only adds Info values and report lines; the state is never changed, and a session
            // that is not connected adds nothing.
            if (ssh.isConnected())
            {
                string rspApp = ssh.runCommand(CMD_APP_V10, 5000);

                if (rspApp.Contains(CMD_APP_V10))
                {
                    rspApp = rspApp.Remove(0, rspApp.IndexOf(CMD_APP_V10) + CMD_APP_V10.Length);
                }

                // Services and rules are checked only when the application listing holds a "**"
                // marker; without it the method returns without any hint.
                if (rspApp.Contains("**"))
                {
                    rspApp = rspApp.Remove(rspApp.IndexOf("**"), rspApp.Length - rspApp.IndexOf("**"));

                    List<SecurePointService> spServs = SecurePointService.getServicesFromSSHResponse(rspApp, versionDetected);

                    bool snmpOK = false;
                    foreach (SecurePointService aServ in spServs)
                    {
                        // Any running service whose name contains "SNMP" is enough to skip the
                        // not-running hint.
                        if (aServ.Name.Contains("SNMP") && aServ.Running)
                        {
                            snmpOK = true;
                            break;
                        }
                    }

                    if (!snmpOK)
                    {
                        oldMessage.AppendLine("--SNMP service is not running on the SecurePoint appliance!");
                        result.addValue("infoSNMP", new ResultValue(ResultState.Info));
                    }

                    rspApp = string.Empty;

                    rspApp = ssh.runCommand(CMD_RULE_V10, 3000);

                    // A defined rule leads to a hint about SNMP versions and the local firewall
                    // blocking port 161; no rule leads to a hint to add one.
                    if (SecurePointSystemInfo.isSNMPRuleDefined(rspApp, versionDetected))
                    {
                        oldMessage.AppendLine("Please make sure SNMPv1 and v2 is activated and your Windows Firewall does not block port 161(upd)");
                        result.addValue("snmpPortInfo", new ResultValue(ResultState.Info));
                    }
                    else
                    {
                        oldMessage.AppendLine("No SNMP rule has been defined in your SecurePoint configuration. Please add an rule for internal network to internal interface");
                        result.addValue("snmpRuleInfo", new ResultValue(ResultState.Info));
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// tries to detect the securepoint appliance version
        /// tries to contact the v10 status command and to detect 'no command' string. If a new command is not known the v10 appliance
        /// must be reached. If the command is known we can distinguish between v11 and v10
        /// </summary>
        /// <returns>the detected version of the SecurePoint appliance</returns>
        private SecurePointVersion detectSecurePointVersion()
        {
            // Undefined is returned when the session is not connected.
            SecurePointVersion detected = SecurePointVersion.Undefined;

            if (ssh.isConnected())
            {
                // The V10 status command with a 3000 timeout is the probe: an empty answer or "--
                // unknown command" means a later command set, anything else means V10.
                string rsp = ssh.runCommand(CMD_STATUS_V10, 3000);

                if (rsp.Contains(CMD_STATUS_V10))
                {
                    rsp = rsp.Remove(0, rsp.IndexOf(CMD_STATUS_V10) + CMD_STATUS_V10.Length);
                }

                if (rsp.Contains("**"))
                {
                    rsp = rsp.Remove(rsp.IndexOf("**"), rsp.Length - rsp.IndexOf("**"));
                }

                if (rsp.Trim() == string.Empty || rsp.Contains("-- unknown command"))
                {
                    // V11 is assumed first, then refined from the version in system info: 11.8
                    // gives V11_7, 12.0 gives V12, 14.1 also gives V12, and 11.6 stays V11. A
                    // failed read or parse keeps V11.
                    detected = SecurePointVersion.V11;
                    try
                    {
                        string rslt = ssh.runCommand(CMD_STATUS_V11, 5000);

                        if (rslt.Contains(CMD_STATUS_V11))
                        {
                            rslt = rslt.Remove(0, rslt.IndexOf(CMD_STATUS_V11) + CMD_STATUS_V11.Length);
                        }

                        if (rslt.Contains("**"))
                        {
                            rslt = rslt.Remove(rslt.IndexOf("**"), rslt.Length - rslt.IndexOf("**"));
                        }

                        string outP = SecurePointSystemInfo.getVersionFromStatusFromSSHResponse(rslt, detected);

                        try
                        {
                            SecurePointVersionInfo pv = new SecurePointVersionInfo();
                            pv.parseVersionNumber(outP);

                            if (pv.Major == 11 && pv.Minor >= 7)
                            {
                                detected = SecurePointVersion.V11_7;
                            }

                            if (pv.Major == 12 && pv.Minor >= 0)
                            {
                                detected = SecurePointVersion.V12;
                            }

                            if (pv.Major > 12)
                            {
                                log4.Debug("Version newer than 12 detected, but asuming version 12 works");
                                detected = SecurePointVersion.V12;
                            }
                        }
                        catch(Exception)
                        {

                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Check for V11.7 failed", ex);
                    }


                }
                else
                {
                    detected = SecurePointVersion.V10;
                }
            }

            return detected;
        }

        private List<string> getListFromOCCString(string occString)
        {
            // Null or empty input gives an empty list; without "|,|" the whole string is one
            // entry; otherwise it is split with empty parts dropped, so "a|,|b|,||,|c" gives a, b
            // and c.
            string[] splitted = new string[0];

            if (!string.IsNullOrEmpty(occString))
            {
                if (occString.Contains("|,|"))
                {
                    splitted = occString.Split(new string[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    splitted = new string[] { occString };
                }
            }

            return new List<string>(splitted);
        }

        public static bool isANumber(string input)
        {
            // True only for one or more digits with nothing else: "42" passes, while "4 2", "-4"
            // and the empty string do not. getInterfaces uses it to decide whether a WIREGUARD
            // row's last column holds a number.
            return Regex.IsMatch(input, @"^\d+$");
        }
    }
}
