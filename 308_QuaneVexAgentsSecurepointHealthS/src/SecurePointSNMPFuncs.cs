/*
 * Runs a health check of a Securepoint appliance over SNMP and folds every finding into one Result
 * plus a readable text report. getSecurePointSNMPHealth resolves the host, optionally pings it,
 * probes SNMP, stores address, version and credentials in SecurePointSettings, then calls one
 * section helper after another. Each helper reads those settings back, queries scalar OIDs or
 * table columns, appends lines to the shared oldMessage builder and adds ResultValue entries. The
 * version read must come first because several table walks pick their arguments from the firmware
 * version it stores, and the WireGuard status check must precede the peer check because it fills
 * wireguardIndexList. Sections only ever raise the overall state to Critical; nothing here sets it
 * back to Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Globalization;
using log4net;

using Lextm.SharpSnmpLib;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Threading;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.SecurepointHealthSNMPAgent
{
    /// <summary>
    /// Per-run state (the report builder and the WireGuard interface indexes) lives on the
    /// instance, so one instance serves one check at a time. The public getApps, getIPSecTunnels,
    /// getOpenVPNServers and getWireguardTunnels overloads take explicit connection data and can be
    /// called on their own.
    /// </summary>
    public class SecurePointSNMPFuncs
    {
        #region Globals

        /// <summary>
        /// The logger is registered under the agent class type, so these messages appear under that
        /// logger's name rather than under this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurepointHealthSNMPAgent));
        /// <summary>
        /// Scalar OIDs like this one are read with one get call each; the *_TABLE OIDs further down
        /// are read as whole tables, and the int fields next to them are column numbers within
        /// those tables.
        /// </summary>
        private readonly string SP_PROD_NAME = ".1.3.6.1.4.1.28553.1.1"; //string type
        private readonly string SP_VERS_EPOCH = ".1.3.6.1.4.1.28553.1.2.1";
        private readonly string SP_VERS_MAJOR = ".1.3.6.1.4.1.28553.1.2.2";
        private readonly string SP_VERS_MINOR = ".1.3.6.1.4.1.28553.1.2.3";
        private readonly string SP_VERS_PATCH = ".1.3.6.1.4.1.28553.1.2.4";
        private readonly string SP_LICENSE_LEFT = ".1.3.6.1.4.1.28553.1.3.5";
        private readonly string SP_BACKUP_SERVER = ".1.3.6.1.4.1.28553.1.3.8";
        private readonly string SP_BACKUP_TABLE = ".1.3.6.1.4.1.28553.2.1.6.1";
        /// <summary>
        /// Column numbers in this class are 1-based and every lookup subtracts one, so
        /// SP_BACKUP_DATE = 3 reads cell index 2 of each row.
        /// </summary>
        private readonly int SP_BACKUP_DATE = 3;
        private readonly string SP_AV_TABLE = ".1.3.6.1.4.1.28553.2.1.5.1";
        private readonly int SP_AV_NAME = 2;
        private readonly int SP_AV_LASTUPDATE = 3;
        private readonly string SP_APPS_TABLE = ".1.3.6.1.4.1.28553.2.1.1.1";
        private readonly int SP_APPS_NAME = 2;
        private readonly int SP_APPS_STATUS = 3;
        private readonly string SP_IPSEC_TABLE = ".1.3.6.1.4.1.28553.2.1.2.1.1";
        private readonly int SP_IPSEC_NAME = 2;
        private readonly int SP_IPSEC_STATUS = 3;
        private readonly string SP_OVPNSRV_TABLE = ".1.3.6.1.4.1.28553.2.1.3.1";
        private readonly int SP_OVPNSRV__NAME = 2;
        private readonly int SP_OVPNSRV__STATUS = 3;
        private readonly string SP_MAILQUEUE_TABLE = ".1.3.6.1.4.1.28553.2.1.4.1";
        /// <summary>
        /// Mail queue columns 2, 3, 5 and 7 give id, error text, date and recipients, read at
        /// zero-based indexes 1, 2, 4 and 6.
        /// </summary>
        private readonly int SP_MAILQUEUE_ID = 2;
        private readonly int SP_MAILQUEUE_ERROR = 3;
        private readonly int SP_MAILQUEUE_DATE = 5;
        private readonly int SP_MAILQUEUE_RECIPIENTS = 7;
        private readonly string LINUX_CPU_LOAD_5M = ".1.3.6.1.4.1.2021.10.1.3.2"; // string type
        /// <summary>
        /// Used and total RAM are each read as whole numbers and divided to get a percentage.
        /// </summary>
        private readonly string LINUX_RAM_TOTAL = ".1.3.6.1.4.1.2021.4.5.0"; // int type
        private readonly string LINUX_RAM_USAGE = ".1.3.6.1.4.1.2021.4.6.0"; // int type
        private readonly string UPDATES_OLD = ".1.3.6.1.4.1.28553.1.2.6";
        private readonly string UPDATES_CURRENT = ".1.3.6.1.4.1.28553.1.2.7";
        private readonly string UPDATES_AVAILABLE = "1.3.6.1.4.1.28553.1.2.8";
        private readonly string UPDATES_HINT = "1.3.6.1.4.1.28553.2.1.9.1.1.6.1";
        private readonly string SP_WIREGUARD_STATUS_TABLE = ".1.3.6.1.4.1.28553.2.1.11.1";
        private readonly string SP_WIREGUARD_PEER_TABLE = ".1.3.6.1.4.1.28553.2.1.11.2";
        private readonly string SP_CLUSTER_ENABLED = ".1.3.6.1.4.1.28553.2.1.12.1";
        private readonly string SP_CLUSTER_PRIORITY = ".1.3.6.1.4.1.28553.2.1.12.2";
        private readonly string SP_CLUSTER_STATE = ".1.3.6.1.4.1.28553.2.1.12.3";
        private readonly string SP_CLUSTER_SYNCSTATE = ".1.3.6.1.4.1.28553.2.1.12.4";
        private readonly string SP_CLUSTER_MAINTAINANCE = ".1.3.6.1.4.1.28553.2.1.12.5";
        /// <summary>
        /// Read by getUpdateInformation: the new-version value is compared with "none", and the
        /// hint may arrive as a 0x-prefixed hex string.
        /// </summary>
        private readonly string SP_UPDATESTATUS_NEW = "1.3.6.1.4.1.28553.1.2.8";
        private readonly string SP_UPDATESTATUS_CURR = ".1.3.6.1.4.1.28553.1.2.7";
        private readonly string SP_UPDATESTATUS_OLD = ".1.3.6.1.4.1.28553.1.2.6";
        private readonly string SP_UPDATESTATUS_HINT = "1.3.6.1.4.1.28553.2.1.9.1.1.6.1";

        /// <summary>
        /// Read as a raw TimeTicks value and turned into a TimeSpan for the uptime entry.
        /// </summary>
        private const string UPTIME =".1.3.6.1.2.1.25.1.1.0"; // time ticks
        /// <summary>
        /// WireGuard status table columns for index, interface name, name and status, used at
        /// zero-based indexes 0 to 3; the peer table keeps its name in column 2 and its status in
        /// column 3.
        /// </summary>
        private readonly int SP_WIREGUARD_STATUS_INDEX = 1;
        private readonly int SP_WIREGUARD_STATUS_INTERFACENAME = 2;
        private readonly int SP_WIREGUARD_STATUS_NAME = 3;
        private readonly int SP_WIREGUARD_STATUS_STATUS = 4;
        private readonly int SP_WIREGUARD_PEER_NAME = 2;
        private readonly int SP_WIREGUARD_PEER_STATUS = 3;
        /// <summary>
        /// Indexes of the selected WireGuard interfaces; refilled by getWireguardStatusInformation
        /// on each run and read by getWireguardPeerInformation to decide which peers belong to a
        /// selected interface.
        /// </summary>
        private List<int> wireguardIndexList = new List<int>();

        public SecurePointSNMPFuncs()
        {
        }

        /// <summary>
        /// Report text built up by all section helpers; reset at the start of each health run and
        /// copied into result.Message at its end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        #endregion

        #region public Funcs
        /// <summary>
        /// Runs the whole check for one device and returns the Result it was given, filled in. Work
        /// only starts if result.State is Ok on entry and still Ok after the init phase, so a
        /// caller must pass a result in Ok state. maxDaysWithoutABackup of -1 turns the backup age
        /// check into an info line; alertUpdates makes an available update critical instead of
        /// informational. Each raw list parameter is parsed by OCCRemoteListParser, and an empty
        /// parsed list skips that section.
        /// </summary>
        public Result getSecurePointSNMPHealth(string ip, int snmpVersion, string community, string snmpUser, string snmpPassword, int maxCPUUsage, int minLicenseLeft, string svcListRaw, string ipSecListRaw, string openVPNSrvListRaw, string selectedAVEnginesRaw, bool checkMailQueue, int maxMailQueueCnt, double maxDaysWithoutABackup, bool alertUpdates, bool checkClusterState,string wireguardListRaw, bool ignorePingCheck, Result result)
        {
            log4.Debug(("Setting AV Selection RAW: " + selectedAVEnginesRaw));
            // A fresh builder per run keeps text from an earlier run on the same instance out of
            // this report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Securepoint Health Overview (via SNMP)");
            oldMessage.AppendLine("-----------------------------------------------------");

            IPAddress ipAdd = null;
            // This SNMP object serves the ping and availability probes and is passed on to the
            // section helpers; getApps, getIPSecTunnels and getOpenVPNServers create their own
            // objects with the same 25000 timeout.
            SNMP snmp = new SNMP(snmpVersion);
            snmp.Timeout = 25000;
            // Replaces any earlier measurements; CPU load and RAM usage are added to it later in
            // percent.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percentage);

            // Each raw selection becomes a list of names that are matched with List.Contains, an
            // exact case-sensitive comparison, against the names the device reports.
            List<String> selectedAVEngines = OCCRemoteListParser.parseRemoteList(selectedAVEnginesRaw);
            List<String> selectedApps = OCCRemoteListParser.parseRemoteList(svcListRaw);
            List<String> selectedIPSecTunnels = OCCRemoteListParser.parseRemoteList(ipSecListRaw);
            List<String> selectedOpenVPNServer = OCCRemoteListParser.parseRemoteList(openVPNSrvListRaw);
            List<String> selectedWireguardInterfaces = OCCRemoteListParser.parseRemoteList(wireguardListRaw);

            // -------------------------------
            // RESOLVE IP, CHECK PING
            // -------------------------------
            try {
                
                // Resolving the host first means a lookup failure lands in the catch below and
                // marks the run critical before any probe.
                ipAdd = SNMP.getIPFromHostName(ip);
                if (ignorePingCheck == false)
                {
                    // The device only counts as offline after two failed pings with a 10-second
                    // pause between them; Thread.Sleep blocks this thread for that time.
                    if (snmp.isDeviceOnline(ipAdd) == false)
                    {
                        Thread.Sleep(10000);
                        if (snmp.isDeviceOnline(ipAdd) == false)
                        {
                            // Setting Critical here skips the SNMP probe below and every section
                            // after the init phase.
                            oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }
                    }
                }else
                {
                    // With the ping skipped, an Info value records that choice and the run goes on
                    // to the SNMP probe.
                    oldMessage.AppendLine("Ping check ignored");
                    result.addValue("pingIgnore", new ResultValue(ResultState.Info));
                }

                if (result.State == ResultState.Ok)
                {
                    // -------------------------------
                    // CHECK SNMP AVAILABILITY
                    // -------------------------------
                    if(snmpVersion == 3)
                    {
                        // For version 3 the probe passes the user with AUTHNOPRIV and SHA and the
                        // password, the same security settings every version 3 call in this class
                        // uses.
                        if (snmp.isPossible(ip, community, snmpUser, "AUTHNOPRIV", "SHA",snmpPassword) == false)
                        {
                            Thread.Sleep(10000);
                            if (snmp.isPossible(ip, community) == false)
                            {
                                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }else
                    {
                        // Other versions probe with the community alone, twice with a 10-second
                        // pause, before failing the run with snmpFail.
                        if (snmp.isPossible(ip, community) == false)
                        {
                            Thread.Sleep(10000);
                            if (snmp.isPossible(ip, community) == false)
                            {
                                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                   
                }
            }
            catch (Exception ex)
            {
                // Any exception in this phase, such as a failed host lookup, sets Critical and
                // adds unknownInitErr, which skips all sections below.
                log4.Error("SecurePoint SNMP Health, init funcs", ex);
                result.State = ResultState.Critical;
                result.Message = "An unknown error occured during the initialisation of our Securepoint Health (via SNMP)";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            //since initialization was ok
            if (result.State == ResultState.Ok)
            {
                // Each section has its own try/catch so one failing query does not stop the rest.
                // Failures in system info, apps, IPsec and OpenVPN set Critical and add a
                // dedicated value; failures in the version, mail queue, WireGuard, cluster and
                // update sections are only logged at debug level.
                try {
                    // -------------------------------
                    // SET SNMPC SETTING
                    // -------------------------------
                    SecurePointSettings sett = SecurePointSettings.GetInstance();
                    // Every helper below reads address, version and credentials back through
                    // SecurePointSettings.GetInstance, so this call has to come before any
                    // section.
                    sett.SetParameters(ipAdd, snmpVersion, community, snmpUser, snmpPassword);

                    // -------------------------------
                    // GET VERSION INFORMATION
                    // -------------------------------
                    try
                    {
                        // getVersionFromSnmp stores the firmware version in sett.SpVersion, which
                        // later version 3 table walks compare against 12.6 and 12.7, and the IPsec
                        // reader against 12.6 and 14.0.6; if it throws, those comparisons use
                        // whatever SpVersion already held.
                        result = getVersionInfo(result);
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("Version info, failed", exp);
                    }
                    
                    // -------------------------------
                    // CHECK CPU LAOD AVG (5min)
                    // CHECK RAM USAGE (in %)
                    // CHECK LICENSE LEFT
                    // CHECK AV ENGINES (SELECTED) LASTUPDATE (72H)
                    // CHECK LAST BACKUP DATE if configured
                    // -------------------------------
                    try
                    {
                        // Any exception from the system section discards its partial sysInfo
                        // value, because that value is only added at the end of
                        // getSystemInformation.
                        result = getSystemInformation(snmp,maxCPUUsage,minLicenseLeft,selectedAVEngines,maxDaysWithoutABackup,alertUpdates, result);
                    }
                    catch (Exception exp)
                    {
                        log4.Error("SecurePoint snmp showSystemStatus", exp);
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("--No system information available");
                        result.addValue("noSysInfo", new ResultValue(ResultState.Critical));
                    }
                    
                    // -------------------------------
                    // CHECK APPLICATIONS
                    // -------------------------------
                    try
                    {
                        // An empty selection skips the section; a non-empty one that matches
                        // nothing on the device is reported by the helper as critical.
                        if (selectedApps.Count > 0)
                        {
                            result = getApplicationInformation(snmp, selectedApps, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Error("SecurePoint snmp funcs, interface/app Info ", exp);
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("--No interface/application status available");
                        result.addValue("noAppInfo", new ResultValue(ResultState.Critical));
                    }

                    // -------------------------------
                    // CHECK IPSEC TUNNELS
                    // -------------------------------
                    try
                    {
                        // Same rule as for apps; the helper also flags every selected tunnel name
                        // the device does not report.
                        if (selectedIPSecTunnels.Count > 0)
                        {
                            result = getIPsecInformation(snmp, selectedIPSecTunnels, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Error("SecurePoint snmp funcs, ipsec ", exp);
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("--No IPSec tunnel status available");
                        result.addValue("noIpSecInfo", new ResultValue(ResultState.Critical));
                    }

                    // -------------------------------
                    // CHECK OPEN VPN SERVER STATES
                    // -------------------------------
                    try
                    {
                        if (selectedOpenVPNServer.Count > 0)
                        {
                            // Runs only with at least one selected server; no match at all yields
                            // noOVPN and a critical state.
                            result = getOpenVPNInformation(snmp, selectedOpenVPNServer, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Error("SecurePoint snmp funcs, oVPN srv ", exp);
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("--No OpenVPN server status available");
                        result.addValue("noOvpnInfo", new ResultValue(ResultState.Critical));
                    }

                    // -------------------------------
                    // CHECK MAIL QUEUE (if configured)
                    // -------------------------------
                    try
                    {
                        // The mail queue is read only when enabled; its exceptions are logged but
                        // leave the state unchanged.
                        if (checkMailQueue)
                        {
                            result = getMailQueueInformation(snmp, maxMailQueueCnt, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("SecurePoint snmp funcs, mail queue", exp);
                    }

                    // -------------------------------
                    // CHECK WIREGUARD INFORMATION
                    // -------------------------------
                    try
                    {
                        if (selectedWireguardInterfaces.Count > 0)
                        {
                            // The status check rebuilds wireguardIndexList before the peer check
                            // below reads it; if it throws partway, the peer check works with the
                            // indexes collected up to that point.
                            result = getWireguardStatusInformation( snmp, selectedWireguardInterfaces, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("SecurePoint snmp funcs, mail queue", exp);
                    }

                    try
                    {
                        if (selectedWireguardInterfaces.Count > 0)
                        {
                            // Gated on the same selection list as the status check, so both run or
                            // neither does.
                            result = getWireguardPeerInformation(snmp, result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("SecurePoint snmp funcs, mail queue", exp);
                    }
                    try
                    {
                        // Cluster state is read only when requested, and its outcome is never
                        // worse than Info.
                        if (checkClusterState)
                        {
                            result = getClusterStatusInformation(snmp , result);
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("SecurePoint snmp funcs, mail queue", exp);
                    }

                    // -------------------------------
                    // CHECK UPDATE INFORMATION
                    // -------------------------------
                    try
                    {
                        // Update information is always read; alertUpdates decides whether an
                        // available update is critical or informational.
                        result = getUpdateInformation(snmp, alertUpdates,result);
                    }
                    catch (Exception exp)
                    {
                        log4.Debug("SecurePoint snmp funcs, mail queue", exp);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("SecurePoint SNMP Health, exec funcs", ex);
                    result.State = ResultState.Critical;
                    result.Message = "An unknown error occured during the execution of our Securepoint Health (via SNMP)";
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }
            // On every path the accumulated report becomes result.Message before returning.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Reads product name and four version parts, stores them as a System.Version in
        /// sett.SpVersion, and returns them as strings keyed productName, versionEpoch,
        /// versionMajor, versionMinor and versionPatch. It relies on SetParameters having run. A
        /// non-numeric reply makes int.Parse throw before SpVersion is touched.
        /// </summary>
        public Dictionary<string, string> getVersionFromSnmp()
        {
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            SNMP snmp = new SNMP(sett.SnmpVersion);
            snmp.Timeout = 25000;
            string productName = string.Empty;
            int versionEpoch = -1;
            int versionMajor = -1;
            int versionMinor = -1;
            int versionPatch = -1;
            if (sett.SnmpVersion == 3)
            {
                productName = snmp.getSNMPValueVersion3(sett.Address, SP_PROD_NAME, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                versionEpoch = int.Parse(snmp.getSNMPValueVersion3(sett.Address, SP_VERS_EPOCH, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
                versionMajor = int.Parse(snmp.getSNMPValueVersion3(sett.Address, SP_VERS_MAJOR, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
                versionMinor = int.Parse(snmp.getSNMPValueVersion3(sett.Address, SP_VERS_MINOR, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
                versionPatch = int.Parse(snmp.getSNMPValueVersion3(sett.Address, SP_VERS_PATCH, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));

            }
            else
            {
                productName = snmp.getSNMPValue(sett.Address, SP_PROD_NAME, sett.Community);
                versionEpoch = int.Parse(snmp.getSNMPValue(sett.Address, SP_VERS_EPOCH, sett.Community));
                versionMajor = int.Parse(snmp.getSNMPValue(sett.Address, SP_VERS_MAJOR, sett.Community));
                versionMinor = int.Parse(snmp.getSNMPValue(sett.Address, SP_VERS_MINOR, sett.Community));
                versionPatch = int.Parse(snmp.getSNMPValue(sett.Address, SP_VERS_PATCH, sett.Community));                
            }

            Version curVersion = new Version(versionEpoch, versionMajor, versionMinor, versionPatch);
            sett.SpVersion = curVersion;

            return new Dictionary<string, string>()
            {
                { "productName" ,productName},
                { "versionEpoch" ,versionEpoch.ToString()},
                { "versionMajor" ,versionMajor.ToString()},
                { "versionMinor" ,versionMinor.ToString()},
                { "versionPatch" ,versionPatch.ToString()}
            };
        }

        #endregion

        #region private Funcs

        // PUBLIC AND PRIVATE CALLED FUNCS
        private Result getVersionInfo(Result result)
        {
            // Queries the device through getVersionFromSnmp, which also refreshes sett.SpVersion,
            // then reads the returned parts back out of the dictionary by key.
            Dictionary<string, string> versionDict = getVersionFromSnmp();
            string productName;
            versionDict.TryGetValue("productName", out productName);
            string versionEpoch;
            versionDict.TryGetValue("versionEpoch", out versionEpoch);
            string versionMajor;
            versionDict.TryGetValue("versionMajor", out versionMajor);
            string versionMinor;
            versionDict.TryGetValue("versionMinor", out versionMinor);
            string versionPatch;
            versionDict.TryGetValue("versionPatch", out versionPatch);

            // A reported epoch of -1 leaves out the versionInfo entry and its report lines.
            if (int.Parse(versionEpoch) != -1)
            {
                ResultValue rvVersion = new ResultValue(ResultState.Info);
                string versionString = versionEpoch + "." + versionMajor + "." + versionMinor + "." + versionPatch;
                rvVersion.addValue("vers", versionString);
                rvVersion.addValue("prod", productName);
                result.addValue("versionInfo", rvVersion);

                this.oldMessage.AppendLine("---INFO: Product is " + productName);
                this.oldMessage.AppendLine("---INFO: Version is " + versionString);
            }



            return result;
            
        }

        /// <summary>
        /// Checks CPU load, RAM, license days, AV signature age and last backup, and collects them
        /// as keys in one sysInfo ResultValue, adding uptime when it can be read. Each failing
        /// check sets result.State to Critical and also sets isCriticalSys, which decides
        /// summaryState. Parse or SNMP exceptions escape to the caller, which then reports
        /// noSysInfo instead.
        /// </summary>
        private Result getSystemInformation(SNMP snmp,int maxCPUUsage, int minLicenseLeft, List<string> avList, double maxDaysWithoutABackup,bool alertUpdate, Result result)
        {
            this.oldMessage.AppendLine("");
            this.oldMessage.AppendLine("System Overview");
            this.oldMessage.AppendLine("--------------------------------");

            SecurePointSettings sett = SecurePointSettings.GetInstance();

            /// INITIALIZE THE RESULT COLLECTION VALUE
            ResultValue rvSys = new ResultValue();

            // Tracks whether any sub-check in this method failed; it only drives summaryState,
            // since result.State is already raised at each failure.
            bool isCriticalSys = false;

            // (1) CHECK  CPU LOAD
            double currCpuLoad = -1;
            if (sett.SnmpVersion == 3)
            {
                // The v3 calls in this method pass an empty community string, while other sections
                // pass sett.Community. The value is parsed with double.Parse under the invariant
                // culture, so a decimal point in the agent's string is read the same everywhere.
                currCpuLoad = double.Parse(snmp.getSNMPValueVersion3(sett.Address, this.LINUX_CPU_LOAD_5M, String.Empty, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword), CultureInfo.InvariantCulture);
            }
            else
            {
                currCpuLoad = double.Parse(snmp.getSNMPValue(sett.Address, this.LINUX_CPU_LOAD_5M, sett.Community), CultureInfo.InvariantCulture);
            }
            
            // Load strictly above the maxCPUUsage parameter is critical, e.g. 3.2 against a limit
            // of 80 is OK; the number is printed with a % sign as reported.
            if (currCpuLoad > maxCPUUsage)
            {
                result.State = ResultState.Critical;
                isCriticalSys = true;
                rvSys.addValue("cpuState", ResultState.Critical);
                this.oldMessage.AppendLine("---ERROR: CPU load is " + currCpuLoad.ToString() + "%");
            }
            else
            {
                rvSys.addValue("cpuState", ResultState.Ok);
                this.oldMessage.AppendLine("---OK: CPU load is " + currCpuLoad.ToString() + "%");
            }

            // The same number goes into sysInfo as cpuStateStr and into the measurement series as
            // "CPU load".
            rvSys.addValue("cpuStateStr", currCpuLoad);
            result.MeasurementValues.setValue("CPU load", currCpuLoad);

            // (2) CHECK RAM USAGE
            double currRamUsage = -1;
            if (sett.SnmpVersion == 3)
            {
                long actualUsage = long.Parse(snmp.getSNMPValueVersion3(sett.Address, this.LINUX_RAM_USAGE, String.Empty, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
                long fullSize = long.Parse(snmp.getSNMPValueVersion3(sett.Address, this.LINUX_RAM_TOTAL, String.Empty, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
                // Usage is used / total × 100 rounded to one decimal, e.g. 3,000,000 of 4,000,000
                // gives 75.0.
                currRamUsage = Math.Round((((double)actualUsage / (double)fullSize) * 100), 1);
            }
            else
            {
                // This branch parses with int.Parse, so a reply beyond Int32 range throws
                // OverflowException and the caller reports noSysInfo.
                long actualUsage = int.Parse(snmp.getSNMPValue(sett.Address, this.LINUX_RAM_USAGE, sett.Community));
                long fullSize = int.Parse(snmp.getSNMPValue(sett.Address, this.LINUX_RAM_TOTAL, sett.Community));
                currRamUsage = Math.Round((((double)actualUsage / (double)fullSize) * 100), 1);
            }

            // The RAM limit is a fixed 90 percent, not a parameter; exactly 90.0 still counts as
            // OK.
            if (currRamUsage > 90)
            {
                result.State = ResultState.Critical;
                isCriticalSys = true;
                rvSys.addValue("ramState", ResultState.Critical);
                this.oldMessage.AppendLine("---ERROR: RAM usage is " + currRamUsage.ToString() + "%");
            }
            else
            {
                rvSys.addValue("ramState", ResultState.Ok);
                this.oldMessage.AppendLine("---OK: RAM usage is " + currRamUsage.ToString() + "%");
            }

            rvSys.addValue("ramStateStr", currRamUsage);
            result.MeasurementValues.setValue("RAM Usage", currRamUsage);

            // (3) CHECK LICENSE VALIDITY
            double currLicenseLeft = -1;
            if (sett.SnmpVersion == 3)
            {
                currLicenseLeft = int.Parse(snmp.getSNMPValueVersion3(sett.Address, this.SP_LICENSE_LEFT, String.Empty, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword));
            }
            else
            {
                currLicenseLeft = int.Parse(snmp.getSNMPValue(sett.Address, this.SP_LICENSE_LEFT, sett.Community));
            }
            
            // Fewer days than minLicenseLeft is critical, e.g. 14 days against a minimum of 30;
            // exactly the minimum is OK.
            if (currLicenseLeft < minLicenseLeft)
            {
                result.State = ResultState.Critical;
                isCriticalSys = true;
                rvSys.addValue("licState", ResultState.Critical);
                this.oldMessage.AppendLine("---ERROR: License left in days is " + currLicenseLeft.ToString());
            }
            else
            {
                rvSys.addValue("licState", ResultState.Ok);
                this.oldMessage.AppendLine("---OK: License left in days is " + currLicenseLeft.ToString());
            }
            rvSys.addValue("licStateStr", currLicenseLeft);


            //(4) CHECK AV SIGNATURE UPDATE AGE (in days)
            DateTime AVAget0 = DateTime.MinValue;
            DateTime AVAget1 = DateTime.MinValue;
            // 0 IS CLAMAV
            // 1 IS CYREN

            Variable[,] avtable = null;
            if (sett.SnmpVersion == 3)
            {
                if (sett.SpVersion < new Version(12, 6, 0, 0) ||  sett.SpVersion >= new Version(12, 7, 0, 0))
                {
                    avtable = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_AV_TABLE, String.Empty, 1, 5, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
                else
                {
                    avtable = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_AV_TABLE, String.Empty, 3, 5, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
            }
            else
            {
                // Version 2 reads the whole table through getSNMPTable without any firmware check.
                avtable = snmp.getSNMPTable(sett.Address, this.SP_AV_TABLE, sett.Community);
            }
            // Every row is visited and each parseable date overwrites AVAget0, so the last
            // parseable row wins; a row whose date fails to parse is skipped silently. With no
            // rows, or no parseable date, AVAget0 stays DateTime.MinValue.
            for (int i = 0; i < avtable.GetLength(0); i++)
            {
                string _name = avtable[i, SP_AV_NAME - 1].Data.ToString();
                try
                {
                    AVAget0 = DateTime.Parse(avtable[i, SP_AV_LASTUPDATE - 1].Data.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind); //2021-11-29T12:46:48+01:00
                }
                catch (Exception)
                {

                }

            }
            
            // Selecting ClamAV or ikarus runs the engine1 check: a date more than three days
            // before now is critical, so a MinValue date from an empty or unparseable table also
            // fails it.
            if (avList.Contains("ClamAV") || avList.Contains("ikarus"))
            {
                if (AVAget0 < DateTime.Now.AddDays(-3))
                {
                    result.State = ResultState.Critical;
                    this.oldMessage.AppendLine("--ERROR: ClamAV patterns are older than 72 hours, Last update was on " + AVAget0.ToString());
                    rvSys.addValue("engine1State", ResultState.Critical);
                    isCriticalSys = true;
                }
                else
                {
                    this.oldMessage.AppendLine("--OK: ClamAV patterns are OK, Last update was on " + AVAget0.ToString());
                    rvSys.addValue("engine1State", ResultState.Ok);

                }
                rvSys.addValue("engine1StateStr", AVAget0.ToString());
            }
            
            // Selecting CyrenAV adds the engine2 keys under the same three-day cut-off.
            if (avList.Contains("CyrenAV"))
            {
                if (AVAget0 < DateTime.Now.AddDays(-3))
                {
                    result.State = ResultState.Critical;
                    this.oldMessage.AppendLine("--ERROR: Cyren AV patterns are older than 72 hours, Last update was on " + AVAget1.ToString());
                    rvSys.addValue("engine2State", ResultState.Critical);
                    isCriticalSys = true;
                }
                else
                {
                    this.oldMessage.AppendLine("--OK: Cyren AV patterns are OK, Last update was on " + AVAget1.ToString());
                    rvSys.addValue("engine2State", ResultState.Ok);

                }
                rvSys.addValue("engine2StateStr", AVAget1.ToString());
            }

            // (5) CHECK BACKUP INFORMATION
            string backupServer = string.Empty;
            DateTime lastBackup = DateTime.MinValue;
            if (sett.SnmpVersion == 3)
            {
                backupServer = snmp.getSNMPValueVersion3(sett.Address, this.SP_BACKUP_SERVER, String.Empty, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);

                Variable[,] btable = null;
                // Same 12.6 window as the AV walk selects the first numeric argument for the
                // backup table.
                if (sett.SpVersion < new Version(12, 6, 0, 0) || sett.SpVersion >= new Version(12, 7, 0, 0))
                {
                    btable = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_BACKUP_TABLE, sett.Community, 1, 3, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
                else
                {
                    btable = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_BACKUP_TABLE, sett.Community,3, 3, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
                // Only the first row of the backup table is used: the loop breaks right after
                // parsing it, so later rows are ignored and an empty table leaves lastBackup at
                // MinValue.
                for (int i = 0; i < btable.GetLength(0); i++)
                {
                    if (lastBackup == DateTime.MinValue)
                    {
                        lastBackup = DateTime.Parse(btable[i, SP_BACKUP_DATE - 1].Data.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        break;
                    }
                }
            }
            else
            {
                backupServer = snmp.getSNMPValue(sett.Address, this.SP_BACKUP_SERVER, sett.Community);

                Variable[,] btable = snmp.getSNMPTable(sett.Address, this.SP_BACKUP_TABLE, sett.Community);
                for (int i = 0; i < btable.GetLength(0); i++)
                {

                    if (lastBackup == DateTime.MinValue)
                    {
                        lastBackup = DateTime.Parse(btable[i, SP_BACKUP_DATE - 1].Data.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        break;
                    }
                }
            }

            // -1 turns the age check off and reports the date as Info; any other value is handed
            // with the date to BackupDate.backupValidForTimeSpan, and a false answer is critical.
            if (maxDaysWithoutABackup != -1)
            {
                if(BackupDate.backupValidForTimeSpan(lastBackup,maxDaysWithoutABackup) == false) //critical
                {
                    isCriticalSys = true;
                    result.State = ResultState.Critical;
                    rvSys.addValue("bkupDateState", ResultState.Critical);
                    this.oldMessage.AppendLine("---ERROR: Last backup date is  " + lastBackup.ToString() + " (server: " + backupServer + ")");
                }
                else
                {
                    rvSys.addValue("bkupDateState", ResultState.Ok);
                    this.oldMessage.AppendLine("---OK: Last backup date is  " + lastBackup.ToString() + " (server: " + backupServer + ")");
                }
            }else
            {
                rvSys.addValue("bkupDateState", ResultState.Info);
                this.oldMessage.AppendLine("---INFO: Last backup date is  " + lastBackup.ToString() + " (server: " + backupServer + ")");
            }
            
            // When no backup row was found, bkupDateStr holds the text of DateTime.MinValue.
            rvSys.addValue("bkupDateStr", lastBackup.ToString());
            rvSys.addValue("bkupSrv", backupServer);

            try
            {
                // Uptime is optional: getUptimeViaSNMP returns TimeSpan.MinValue on failure, and
                // that value is left out rather than failing the section.
                TimeSpan uptimeTimeSpan = getUptimeViaSNMP(snmp, sett);

                if (uptimeTimeSpan != TimeSpan.MinValue)
                {
                    rvSys.addValue("uptime", this.formatTimeSpan(uptimeTimeSpan));
                }
            }
            catch (Exception)
            {
            }

            // summaryState reflects only the checks in this method; result.State may already be
            // critical from an earlier section.
            if (isCriticalSys == true)
            {
                result.State = ResultState.Critical;
                rvSys.addValue("summaryState", ResultState.Critical);
            }else
            {
                rvSys.addValue("summaryState", ResultState.Ok);
            }
            // sysInfo is added only when every query above completed without an exception.
            result.addValue("sysInfo", rvSys);

            return result;
        }

        /// <summary>
        /// Matches the device's application table against the selected names and builds one apps
        /// ResultValue with succCnt and every matched app as an items entry. A matched app not in
        /// AppStatus.up is critical; if no selected name matches, noApps is added and the run turns
        /// critical. Selected names the device does not list produce no entry here.
        /// </summary>
        private Result getApplicationInformation(SNMP snmp, List<string> selectedApps, Result result)
        {
            this.oldMessage.AppendLine("");
            this.oldMessage.AppendLine("Application Overview");
            this.oldMessage.AppendLine("--------------------------------");

            Dictionary<string, int> serviceDict = this.getApps();

            List<ResultValue> appList = new List<ResultValue>();
            int successServiceCnt = 0;
            foreach(KeyValuePair<string, int> cur in serviceDict)
            {
                if(selectedApps.Contains(cur.Key))
                {
                    // The raw status integer is cast to AppStatus; a number with no enum member
                    // still differs from up and prints as the number itself.
                    AppStatus curStatus = (AppStatus)cur.Value;
                    ResultValue rvApp = null;
                    if(curStatus != AppStatus.up)
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("---ERROR: " + cur.Key + " state is " + curStatus.ToString());
                        rvApp = new ResultValue(ResultState.Critical);
                    }else
                    {
                        successServiceCnt++;
                        this.oldMessage.AppendLine("---OK: " + cur.Key + " state is " + curStatus.ToString());
                        rvApp = new ResultValue(ResultState.Ok);
                    }

                    rvApp.addValue("name", cur.Key);
                    rvApp.addValue("stateStr", curStatus.ToString());
                    appList.Add(rvApp);
                }
            }
            if (appList.Count > 0)
            {
                ResultValue appOVVal = null;
                // The overview is Ok only when every matched app is up, e.g. 3 matched apps with
                // succCnt 2 give Critical.
                if(successServiceCnt == appList.Count)
                {
                    appOVVal = new ResultValue(ResultState.Ok);
                }else
                {
                    appOVVal = new ResultValue(ResultState.Critical);
                }
                appOVVal.addValue("succCnt", successServiceCnt);
                // Each matched app is passed to addValue under the key "items", one call per app.
                appList.ForEach(item => {
                    appOVVal.addValue("items", item);
                });
                result.addValue("apps", appOVVal);
            }else
            {
                result.State = ResultState.Critical;
                this.oldMessage.AppendLine("---ERROR: No apps found!");
                result.addValue("noApps", new ResultValue(ResultState.Critical));
            }

            return result;
        }
        /// <summary>
        /// Reads connection data from the settings and delegates to the public overload, which
        /// turns the stored address back into a string and resolves it again.
        /// </summary>
        private Dictionary<string, int> getApps()
        {
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            return this.getApps(sett.Address.ToString(), sett.SnmpVersion, sett.Community, sett.SnmpUser, sett.SnmpPassword);
        }
        /// <summary>
        /// Returns application name → raw status for every table row. It reads the table up to
        /// twice: if any row of the first read has status 2, it waits 10 seconds and reads again.
        /// On version 3 it also reads sett.SpVersion for the walk arguments, so even this public
        /// overload depends on the settings. Duplicate names keep the first row's status.
        /// </summary>
        public Dictionary<string, int> getApps(string ip, int snmpVersion, string community, string snmpUser, string snmpPassword)
        {
            
            Dictionary<string, int> valDict = new Dictionary<string, int>();
            SNMP snmp = new SNMP(snmpVersion);
            snmp.Timeout = 25000;
            IPAddress ipAdd = SNMP.getIPFromHostName(ip);
            Variable[,] table = null;
            bool continueSNMP = true;
            // Round 0 always runs; round 1 runs only when round 0 saw status 2, and the loop ends
            // after round 1 whatever it saw.
            for (int round = 0; round < 2 && continueSNMP != false;round++)
            {
                if (round > 0)
                {
                    Thread.Sleep(10000);
                }

                if (snmpVersion == 3)
                {
                    SecurePointSettings sett = SecurePointSettings.GetInstance();
                    if (sett.SpVersion < new Version(12, 6, 0, 0) || sett.SpVersion >= new Version(12, 7, 0, 0))
                    {
                        table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_APPS_TABLE, String.Empty, 1, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                    }
                    else
                    {
                        table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_APPS_TABLE, String.Empty, 3, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                    }

                }
                else
                {
                    log4.Debug(" snmpv2");
                    table = snmp.getSNMPTable(ipAdd, this.SP_APPS_TABLE, community);
                }

                int cnt = table.GetLength(0);
                // valDict is recreated per round, so the second read fully replaces the first.
                valDict = new Dictionary<string, int>();
                continueSNMP = false;
                for (int i = 0; i < cnt; i++)
                {

                    // Name and status come from zero-based columns 1 and 2; a non-numeric status
                    // throws out of the method and the apps section becomes critical.
                    string name = table[i, SP_APPS_NAME - 1].Data.ToString();
                    int status = int.Parse(table[i, SP_APPS_STATUS - 1].Data.ToString());
                    if(status == 2)
                    {
                        continueSNMP = true;
                    }
                    if (!valDict.ContainsKey(name))
                    {
                        valDict.Add(name, status);
                    }
                }
            }

            return valDict;
        }

        private Result getIPsecInformation(SNMP snmp, List<String> selectedIPSecTunnels, Result result)
        {
            this.oldMessage.AppendLine("");
            this.oldMessage.AppendLine("IPSec Tunnel Overview");
            this.oldMessage.AppendLine("--------------------------------");
            // Reads all tunnels first and then filters them, so the reader's name → status map
            // also serves the missing-tunnel check below.
            Dictionary<string, int> ipSecDict = this.getIPSecTunnels();

            List<ResultValue> ipsecList = new List<ResultValue>();
            int successIpSecCnt = 0;
            List<String> ipSecItems = new List<string>();
            // ipSecItems records every tunnel name the device reported, selected or not.
            foreach (KeyValuePair<string, int> cur in ipSecDict)
            {
                if (ipSecItems.Contains(cur.Key) == false)
                {
                    ipSecItems.Add(cur.Key);
                }
                if (selectedIPSecTunnels.Contains(cur.Key))
                {
                    IPSecStatus curStatus = (IPSecStatus)cur.Value;
                    ResultValue rvSrv = null;
                    // A matched tunnel is good only in IPSecStatus.up; any other state, including
                    // an unknown number, is critical.
                    if (curStatus != IPSecStatus.up)
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("---ERROR: " + cur.Key + " state is " + curStatus.ToString());
                        rvSrv = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        successIpSecCnt++;
                        this.oldMessage.AppendLine("---OK: " + cur.Key + " state is " + curStatus.ToString());
                        rvSrv = new ResultValue(ResultState.Ok);
                    }

                    rvSrv.addValue("name", cur.Key);
                    rvSrv.addValue("stateStr", curStatus.ToString());
                    ipsecList.Add(rvSrv);
                }
            }

            if (ipsecList.Count > 0)
            {
                ResultValue tunOVVal = null;
                if (successIpSecCnt == ipsecList.Count)
                {
                    tunOVVal = new ResultValue(ResultState.Ok);
                }
                else
                {
                    tunOVVal = new ResultValue(ResultState.Critical);
                }
                tunOVVal.addValue("succCnt", successIpSecCnt);
                ipsecList.ForEach(item => {
                    tunOVVal.addValue("items", item);
                });
                result.addValue("tunnels", tunOVVal);
            }
            else
            {
                result.State = ResultState.Critical;
                this.oldMessage.AppendLine("---ERROR: No IPSec tunnels found!");
                result.addValue("noIpSec", new ResultValue(ResultState.Critical));
            }

            //sanity check
            StringBuilder sbMissing = new StringBuilder();
            bool hasMissingTunnel = false;
            // Each selected name absent from the device list adds its own missTunInfo value and an
            // indented report line, so two missing tunnels add two entries; this can happen even
            // when other selected tunnels matched.
            foreach (string curSel in selectedIPSecTunnels)
            {
                if (ipSecItems.Contains(curSel) == false)
                {
                    hasMissingTunnel = true;
                    sbMissing.AppendLine("-----------: " + curSel);
                    ResultValue rvMiss = new ResultValue(ResultState.Critical);
                    rvMiss.addValue("name", curSel);
                    result.addValue("missTunInfo", rvMiss);
                }
            }
            if (hasMissingTunnel)
            {
                result.State = ResultState.Critical;
                this.oldMessage.AppendLine("");
                this.oldMessage.AppendLine("---Error: We could not find all of your selected tunnels (on V10 this could mean they are offline)");
                this.oldMessage.AppendLine(sbMissing.ToString());
            }

            return result;
        }
        /// <summary>
        /// Delegates with the stored connection data and the firmware version read earlier.
        /// </summary>
        private Dictionary<string, int> getIPSecTunnels()
        {
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            return this.getIPSecTunnels(sett.Address.ToString(), sett.SnmpVersion, sett.Community, sett.SnmpUser, sett.SnmpPassword,sett.SpVersion);
        }
        public Dictionary<string, int> getIPSecTunnels(string ip, int snmpVersion, string community, string snmpUser, string snmpPassword, Version spVersion)
        {
            Dictionary<string, int> valDict = new Dictionary<string, int>();
            SNMP snmp = new SNMP(snmpVersion);
            snmp.Timeout = 25000;
            IPAddress ipAdd = SNMP.getIPFromHostName(ip);
            Variable[,] table = null;
            if (spVersion < new Version(12, 6, 0, 0) || spVersion >= new Version(14, 0, 6, 0))
            {
                if (snmpVersion == 3)
                {
                    table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_IPSEC_TABLE, String.Empty, 1, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                }
                else
                {
                    table = snmp.getSnmpTableViaWalk(ipAdd, this.SP_IPSEC_TABLE, community, 1, 4);
                }
            }
            else
            {
                if (snmpVersion == 3)
                {
                    table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_IPSEC_TABLE, String.Empty, 3, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                }
                else
                {
                    table = snmp.getSnmpTableViaWalk(ipAdd, this.SP_IPSEC_TABLE, community, 3, 4);
                }
            }

            int cnt = table.GetLength(0);
            for (int i = 0; i < cnt; i++)
            {
                string name = string.Empty;
                try
                {
                    name = table[i, SP_IPSEC_NAME - 1].Data.ToString();
                }
                catch
                {
                    name = "N/A";
                }
                
                // Status has no fallback: an unreadable or non-numeric status throws out of the
                // method.
                int status = int.Parse(table[i, SP_IPSEC_STATUS - 1].Data.ToString());
                if (!valDict.ContainsKey(name))
                {
                    valDict.Add(name, status);
                }
            }

            return valDict;
        }

        // OPEN VPN Servers
        private Result getOpenVPNInformation(SNMP snmp, List<String> selectedOpenVPNServer, Result result)
        {
            // Same pattern as the apps check, but a server only counts as good in
            // OVPNStatus.connected; results go under oVPNServers, or noOVPN when no selected
            // server is listed.
            this.oldMessage.AppendLine("");
            this.oldMessage.AppendLine("OpenVPN Server Overview");
            this.oldMessage.AppendLine("--------------------------------");
            Dictionary<string, int> oVPNDict = this.getOpenVPNServers();

            List<ResultValue> oVPNList = new List<ResultValue>();
            int successOpenVPNCnt = 0;
            foreach (KeyValuePair<string, int> cur in oVPNDict)
            {
                if (selectedOpenVPNServer.Contains(cur.Key))
                {
                    OVPNStatus curStatus = (OVPNStatus)cur.Value;
                    ResultValue rvSrv = null;
                    if (curStatus != OVPNStatus.connected)
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("---ERROR: " + cur.Key + " state is " + curStatus.ToString());
                        rvSrv = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        successOpenVPNCnt++;
                        this.oldMessage.AppendLine("---OK: " + cur.Key + " state is " + curStatus.ToString());
                        rvSrv = new ResultValue(ResultState.Ok);
                    }

                    rvSrv.addValue("name", cur.Key);
                    rvSrv.addValue("stateStr", curStatus.ToString());
                    oVPNList.Add(rvSrv);
                }
            }

            if (oVPNList.Count > 0)
            {
                ResultValue oVPNOVVal = null;
                if (successOpenVPNCnt == oVPNList.Count)
                {
                    oVPNOVVal = new ResultValue(ResultState.Ok);
                }
                else
                {
                    oVPNOVVal = new ResultValue(ResultState.Critical);
                }
                oVPNOVVal.addValue("succCnt", successOpenVPNCnt);
                oVPNList.ForEach(item => {
                    oVPNOVVal.addValue("items", item);
                });
                result.addValue("oVPNServers", oVPNOVVal);
            }
            else
            {
                result.State = ResultState.Critical;
                this.oldMessage.AppendLine("---ERROR: No openVPN servers found!");
                result.addValue("noOVPN", new ResultValue(ResultState.Critical));
            }

            return result;
        }
        /// <summary>
        /// Returns interface name → raw status from the WireGuard status table, walking it on
        /// version 3 and reading it with getSNMPTable otherwise. Unreadable interface names become
        /// "N/A", duplicates keep the first row, and a non-numeric status throws.
        /// </summary>
        public Dictionary<string, int> getWireguardTunnels(string ip, int snmpVersion, string community, string snmpUser, string snmpPassword, Version spVersion)
        {
            Dictionary<string, int> valDict = new Dictionary<string, int>();
            SNMP snmp = new SNMP(snmpVersion);
            snmp.Timeout = 25000;
            IPAddress ipAdd = SNMP.getIPFromHostName(ip);
            Variable[,] table = null;
            if (snmpVersion == 3)
            {
                table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_WIREGUARD_STATUS_TABLE, String.Empty, 1, 7, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
            }
            else
            {
                table = snmp.getSNMPTable(ipAdd, this.SP_WIREGUARD_STATUS_TABLE, community);
            }
            int cnt = table.GetLength(0);
            for (int i = 0; i < cnt; i++)
            {
                string name = string.Empty;
                try
                {
                    name = table[i, SP_WIREGUARD_STATUS_INTERFACENAME - 1].Data.ToString();
                }
                catch
                {
                    name = "N/A";
                }

                int status = int.Parse(table[i, SP_WIREGUARD_STATUS_STATUS - 1].Data.ToString());
                if (!valDict.ContainsKey(name))
                {
                    valDict.Add(name, status);
                }
            }

            return valDict;
        }
        /// <summary>
        /// Delegates with the stored connection data to the public overload.
        /// </summary>
        private Dictionary<string, int> getOpenVPNServers()
        {
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            return this.getOpenVPNServers(sett.Address.ToString(), sett.SnmpVersion, sett.Community, sett.SnmpUser, sett.SnmpPassword);
        }
        /// <summary>
        /// Returns server name → raw status; on version 3 the walk argument follows the same 12.6
        /// to 12.7 window as the apps table. There is no fallback for an unreadable name, so a
        /// missing cell throws.
        /// </summary>
        public Dictionary<string, int> getOpenVPNServers(string ip, int snmpVersion, string community, string snmpUser, string snmpPassword)
        {
            Dictionary<string, int> valDict = new Dictionary<string, int>();
            SNMP snmp = new SNMP(snmpVersion);
            snmp.Timeout = 25000;
            IPAddress ipAdd = SNMP.getIPFromHostName(ip);
            Variable[,] table = null;
            if (snmpVersion == 3)
            {
                SecurePointSettings sett = SecurePointSettings.GetInstance();
                if (sett.SpVersion < new Version(12, 6, 0, 0) || sett.SpVersion >= new Version(12, 7, 0, 0))
                {
                    table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_OVPNSRV_TABLE, String.Empty, 1, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                }else
                {
                    table = snmp.getSNMPTableViaWalkVersion3(ipAdd, this.SP_OVPNSRV_TABLE, String.Empty, 3, 4, snmpUser, "AUTHNOPRIV", "SHA", snmpPassword);
                }
            }
            else
            {
                table = snmp.getSNMPTable(ipAdd, this.SP_OVPNSRV_TABLE, community);
            }

            int cnt = table.GetLength(0);
            for (int i = 0; i < cnt; i++)
            {

                string name = table[i, SP_OVPNSRV__NAME - 1].Data.ToString();
                int status = int.Parse(table[i, SP_OVPNSRV__STATUS - 1].Data.ToString());
                if (!valDict.ContainsKey(name))
                {
                    valDict.Add(name, status);
                }
            }

            return valDict;
        }


        /// <summary>
        /// Counts queue entries that carry an error text and are older than 30 minutes, details the
        /// first nine of them, and compares the count with maxMailQueueCnt. Entries without an
        /// error are never counted, whatever their age.
        /// </summary>
        private Result getMailQueueInformation(SNMP snmp, int maxMailQueueCnt, Result result)
        {
            this.oldMessage.AppendLine();
            this.oldMessage.AppendLine("Mail Queue Overview");
            this.oldMessage.AppendLine("-------------------------------------------------");
            Variable[,] mailqueue = null;
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            if (sett.SnmpVersion == 3)
            {
                mailqueue = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_MAILQUEUE_TABLE, sett.Community, 1, 7, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
            }
            else
            {
                mailqueue = snmp.getSNMPTable(sett.Address, this.SP_MAILQUEUE_TABLE, sett.Community);
            }
            int cnt = mailqueue.GetLength(0);
            // An empty table is reported as queueEmpty and OK.
            if (cnt == 0)
            {
                result.addValue("queueEmpty", new ResultValue(ResultState.Ok));
                this.oldMessage.AppendLine("---OK: No entries in queue!");
            }
            else
            {
                bool mailqueueOK = true;
                int oldEntryCount = 0;
                for (int i = 0; i < cnt; i++)
                {
                    string id = mailqueue[i, SP_MAILQUEUE_ID - 1].Data.ToString();
                    string error = mailqueue[i, SP_MAILQUEUE_ERROR - 1].Data.ToString();
                    DateTime dt = DateTime.Parse(mailqueue[i, SP_MAILQUEUE_DATE - 1].Data.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                    // A date equal to DateTime.MinValue marks a row without a real entry and is
                    // skipped; a date string that does not parse throws instead.
                    if (dt == DateTime.MinValue)
                    {
                        //nothing to do, no entry...

                    }
                    else
                    {
                        //process entry
                        if (!String.IsNullOrEmpty(error))
                        {
                            // Only entries whose date lies more than 30 minutes before now are
                            // counted; younger entries with an error are ignored.
                            if (dt.CompareTo(DateTime.Now.AddMinutes(-30)) < 0)
                            {
                                oldEntryCount++;
                                // Every old entry is counted, but only counts 1 to 9 produce
                                // report lines and a badQueue value each, so a queue of 50 old
                                // entries shows nine.
                                if (oldEntryCount < 10)
                                {
                                    string rcps = mailqueue[i, SP_MAILQUEUE_RECIPIENTS - 1].Data.ToString();
                                    this.oldMessage.AppendLine("---ERROR: ID " + id + " from " + dt.ToString());
                                    this.oldMessage.AppendLine("---------Error: " + error);
                                    this.oldMessage.AppendLine();
                                    ResultValue rvMqEntry = new ResultValue(ResultState.Critical);
                                    rvMqEntry.addValue("id", id);
                                    rvMqEntry.addValue("error", error);
                                    rvMqEntry.addValue("date", dt);
                                    rvMqEntry.addValue("rcps", rcps);
                                    result.addValue("badQueue", rvMqEntry);
                                }

                            }
                        }
                    }
                }

                // The limit is exclusive: with maxMailQueueCnt 5, five old entries still end in
                // queueOK, while six make the run critical and add no summary line.
                if (oldEntryCount > maxMailQueueCnt)
                {
                    mailqueueOK = false;
                    result.State = ResultState.Critical;
                }
                if (mailqueueOK)
                {
                    result.addValue("queueOK", new ResultValue(ResultState.Ok));
                    this.oldMessage.AppendLine("---OK: all queue items are OK");
                }
            }

            return result;
        }
                        
        /// <summary>
        /// Walks the WireGuard status table, keeps rows whose interface name is selected, and
        /// records each kept row's index in wireguardIndexList for the peer check. A kept row not
        /// in WireguardStatus.connected is critical; no kept row at all yields noWireguardState.
        /// </summary>
        private Result getWireguardStatusInformation(SNMP snmp, List<string> selectedWireguardTunnels, Result result)
        {
            this.oldMessage.AppendLine();
            this.oldMessage.AppendLine("Wireguard Status Overview");
            this.oldMessage.AppendLine("-------------------------------------------------");
            // Cleared first so that indexes from an earlier run on this instance cannot select
            // peers now.
            this.wireguardIndexList = new List<int>();
            Variable[,] wireGuardStatus = null;
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            if (sett.SnmpVersion == 3)
            {
                wireGuardStatus = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_WIREGUARD_STATUS_TABLE, sett.Community, 1, 7, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
            }
            else
            {
                wireGuardStatus = snmp.getSNMPTable(sett.Address, this.SP_WIREGUARD_STATUS_TABLE, sett.Community);
            }
            int cnt = wireGuardStatus.GetLength(0);
            int successCnt = 0;
            List<ResultValue> wgStateRV = new List<ResultValue>();
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    string interfaceName = wireGuardStatus[i, SP_WIREGUARD_STATUS_INTERFACENAME - 1].Data.ToString();
                    if(selectedWireguardTunnels.Contains(interfaceName))
                    {
                        // The index column is parsed as an integer; getWireguardPeerInformation
                        // compares it with a number taken from each peer's OID.
                        this.wireguardIndexList.Add(int.Parse(wireGuardStatus[i, SP_WIREGUARD_STATUS_INDEX - 1].Data.ToString()));
                        string name = wireGuardStatus[i, SP_WIREGUARD_STATUS_NAME - 1].Data.ToString();
                        WireguardStatus status = (WireguardStatus)int.Parse(wireGuardStatus[i, SP_WIREGUARD_STATUS_STATUS - 1].Data.ToString());
                        ResultValue rvSt = new ResultValue(ResultState.Ok);
                        if (status != WireguardStatus.connected)
                        {
                            rvSt = new ResultValue(ResultState.Critical);
                            this.oldMessage.AppendLine("---ERROR: wireguard interface " + interfaceName + " (" + name + ") has the state " + status.ToString());
                        }else
                        {
                            successCnt++;
                        }
                        rvSt.addValue("interfaceName", interfaceName);
                        rvSt.addValue("name", name);
                        rvSt.addValue("stateStr", status.ToString());
                        wgStateRV.Add(rvSt);
                    } 
                }

            }
            if (wgStateRV.Count > 0)
            {
                ResultValue wiregaurdOVVal = null;
                // With 2 matched interfaces and 1 connected, succCnt 1 differs from 2 and the
                // overview is critical.
                if(successCnt != wgStateRV.Count())
                {
                    result.State = ResultState.Critical;
                    wiregaurdOVVal = new ResultValue(ResultState.Critical);
                }else
                {
                    wiregaurdOVVal = new ResultValue(ResultState.Ok);
                    this.oldMessage.AppendLine("---OK: all wireguard states are OK");
                }
                wiregaurdOVVal.addValue("succCnt", successCnt);
                wgStateRV.ForEach(item => {
                    wiregaurdOVVal.addValue("items", item);
                });
                result.addValue("wireguardState", wiregaurdOVVal);
            }
            else
            {
                this.oldMessage.AppendLine("---ERROR: No wireguard states found!");
                result.State = ResultState.Critical;
                result.addValue("noWireguardState", new ResultValue(ResultState.Critical));
            }

            return result;
        }

        /// <summary>
        /// Walks the WireGuard peer table and reports only peers whose interface index was
        /// collected by the status check; each peer not in WireguardStatus.connected is critical.
        /// </summary>
        private Result getWireguardPeerInformation(SNMP snmp,  Result result)
        {
            this.oldMessage.AppendLine();
            this.oldMessage.AppendLine("Wireguard Peer Overview");
            this.oldMessage.AppendLine("-------------------------------------------------");
            Variable[,] wireGuardStatus = null;
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            if (sett.SnmpVersion == 3)
            {
                wireGuardStatus = snmp.getSNMPTableViaWalkVersion3(sett.Address, this.SP_WIREGUARD_PEER_TABLE, sett.Community, 1, 7, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
            }
            else
            {
                wireGuardStatus = snmp.getSNMPTable(sett.Address, this.SP_WIREGUARD_PEER_TABLE, sett.Community);
            }
            int cnt = wireGuardStatus.GetLength(0);
            int successCnt = 0;
            List<ResultValue> wgStateRV = new List<ResultValue>();
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    int interfaceNameIndex = -1;
                    // A peer's interface is not a column but part of the cell's OID: the OID text
                    // is split on dots, and when it has at least 15 pieces the piece at index 13
                    // is parsed as the interface index; shorter OIDs leave -1.
                    string[] parts = wireGuardStatus[i, SP_WIREGUARD_PEER_NAME - 1].Id.ToString().Split('.');
                    if(parts.Length >= 15)
                    {
                        interfaceNameIndex = int.Parse(parts[13]);
                    }
                    // Peers of interfaces that were not selected, or whose index could not be
                    // read, are skipped without a report line.
                    if (this.wireguardIndexList.Contains(interfaceNameIndex))
                    {
                        string name = wireGuardStatus[i, SP_WIREGUARD_PEER_NAME - 1].Data.ToString();
                        WireguardStatus status = (WireguardStatus)int.Parse(wireGuardStatus[i, SP_WIREGUARD_PEER_STATUS - 1].Data.ToString());
                        ResultValue rvSt = new ResultValue(ResultState.Ok);
                        if (status != WireguardStatus.connected)
                        {
                            rvSt = new ResultValue(ResultState.Critical);
                            this.oldMessage.AppendLine("---ERROR: wireguard peer " + name + " has the state " + status.ToString());
                        }
                        else
                        {
                            successCnt++;
                            //prevent memleak
                            if (i > 10)
                            {
                                continue;
                            }
                        }
                        rvSt.addValue("name", name);
                        rvSt.addValue("stateStr", status.ToString());
                        wgStateRV.Add(rvSt);
                    }
                }

            }
            // No matching peer, including when no selected interface was found, is reported as
            // noWireguardPeerState and critical.
            if (wgStateRV.Count > 0)
            {
                ResultValue wiregaurdOVVal = null;
                if (successCnt != wgStateRV.Count())
                {
                    result.State = ResultState.Critical;
                    wiregaurdOVVal = new ResultValue(ResultState.Critical);
                }
                else
                {
                    wiregaurdOVVal = new ResultValue(ResultState.Ok);
                    this.oldMessage.AppendLine("---OK: all wireguard peer states are OK");
                }
                wiregaurdOVVal.addValue("succCnt", successCnt);
                wgStateRV.ForEach(item => {
                    wiregaurdOVVal.addValue("items", item);
                });
                result.addValue("wireguardPeerState", wiregaurdOVVal);
            }
            else
            {
                this.oldMessage.AppendLine("---ERROR: No wireguard peer states found!");
                result.State = ResultState.Critical;
                result.addValue("noWireguardPeerState", new ResultValue(ResultState.Critical));
            }

            return result;
        }

        // CLUSTER INFORMATION
        private Result getClusterStatusInformation(SNMP snmp, Result result)
        {
            // Reads the cluster enabled flag and four further values. A disabled cluster gives an
            // Info noClusterInformation; otherwise one Info clusterInformation value holds the
            // four strings exactly as reported. This section never raises the state: a failed read
            // or parse is caught and also reported as Info.
            this.oldMessage.AppendLine();
            this.oldMessage.AppendLine("Cluster Status Overview");
            this.oldMessage.AppendLine("-------------------------------------------------");
            SecurePointSettings sett = SecurePointSettings.GetInstance();

            ClusterStatus clusterStatus = ClusterStatus.enabled;
            string ClusterPriority = String.Empty;
            string ClusterState = String.Empty;
            string ClusterSyncState = String.Empty;
            string ClusterMaintainance = String.Empty;
            try 
            {
                if (sett.SnmpVersion == 3)
                {
                    // The flag is parsed to an integer and cast to ClusterStatus; anything other
                    // than disabled, including an unknown number, is treated as an available
                    // cluster.
                    clusterStatus = (ClusterStatus)int.Parse(snmp.getSNMPValueVersion3(sett.Address, this.SP_CLUSTER_ENABLED, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword).ToString());
                    ClusterPriority = snmp.getSNMPValueVersion3(sett.Address, this.SP_CLUSTER_PRIORITY, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    ClusterState = snmp.getSNMPValueVersion3(sett.Address, this.SP_CLUSTER_STATE, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    ClusterSyncState = snmp.getSNMPValueVersion3(sett.Address, this.SP_CLUSTER_SYNCSTATE, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    ClusterMaintainance = snmp.getSNMPValueVersion3(sett.Address, this.SP_CLUSTER_MAINTAINANCE, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
                else
                {
                    clusterStatus = (ClusterStatus)int.Parse(snmp.getSNMPValue(sett.Address, this.SP_CLUSTER_ENABLED, sett.Community).ToString());
                    ClusterPriority = snmp.getSNMPValue(sett.Address, this.SP_CLUSTER_PRIORITY, sett.Community);
                    ClusterState = snmp.getSNMPValue(sett.Address, this.SP_CLUSTER_STATE, sett.Community);
                    ClusterSyncState = snmp.getSNMPValue(sett.Address, this.SP_CLUSTER_SYNCSTATE, sett.Community);
                    ClusterMaintainance = snmp.getSNMPValue(sett.Address, this.SP_CLUSTER_MAINTAINANCE, sett.Community);
                }
                if(clusterStatus == ClusterStatus.disabled)
                {
                    this.oldMessage.AppendLine("---INFO: cluster status is disabled");
                    result.addValue("noClusterInformation", new ResultValue(ResultState.Info));
                }else
                {
                    this.oldMessage.AppendLine("---OK: Cluster information available");
                    ResultValue rvCSVal = new ResultValue(ResultState.Info);
                    rvCSVal.addValue("clusterPriority", ClusterPriority);
                    rvCSVal.addValue("clusterState", ClusterState);
                    rvCSVal.addValue("clusterSyncState", ClusterSyncState);
                    rvCSVal.addValue("clusterMaintainance", ClusterMaintainance);
                    result.addValue("clusterInformation", rvCSVal);
                }
            }
            catch(Exception ex)
            {
                log4.Debug("continue, probably not supported in firmware",ex);
                result.addValue("noClusterInformation", new ResultValue(ResultState.Info));
                this.oldMessage.AppendLine("---INFO: No cluster stste found!");
            }
            

            return result;
        }

        private Result getUpdateInformation(SNMP snmp,bool alertUpdates, Result result)
        {
            this.oldMessage.AppendLine();
            this.oldMessage.AppendLine("Update Overview");
            this.oldMessage.AppendLine("-------------------------------------------------");
            // Reads new, current and old version strings plus a hint, and stores all four in
            // updateInformation; any exception during the reads or the decode ends in an Info
            // noUpdateInformation instead.
            SecurePointSettings sett = SecurePointSettings.GetInstance();
            string updateStatusNew = String.Empty;
            string updateStatusCurr = String.Empty;
            string updateStatusOld = String.Empty;
            string updateStatusHint = String.Empty;
            try
            {
                if (sett.SnmpVersion == 3)
                {
                    updateStatusNew = snmp.getSNMPValueVersion3(sett.Address, this.SP_UPDATESTATUS_NEW, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    updateStatusCurr = snmp.getSNMPValueVersion3(sett.Address, this.SP_UPDATESTATUS_CURR, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    updateStatusOld = snmp.getSNMPValueVersion3(sett.Address, this.SP_UPDATESTATUS_OLD, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                    updateStatusHint = snmp.getSNMPValueVersion3(sett.Address, this.SP_UPDATESTATUS_HINT, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword);
                }
                else
                {
                    updateStatusNew = snmp.getSNMPValue(sett.Address, this.SP_UPDATESTATUS_NEW, sett.Community);
                    updateStatusCurr = snmp.getSNMPValue(sett.Address, this.SP_UPDATESTATUS_CURR, sett.Community);
                    updateStatusOld = snmp.getSNMPValue(sett.Address, this.SP_UPDATESTATUS_OLD, sett.Community);
                    updateStatusHint = snmp.getSNMPValue(sett.Address, this.SP_UPDATESTATUS_HINT, sett.Community);
                }


                // The hint is decoded only when it starts with 0x; otherwise it is kept as read.
                if(String.IsNullOrEmpty(updateStatusHint) == false && updateStatusHint.StartsWith("0x"))
                {
                    updateStatusHint = this.HexToString(updateStatusHint);
                }

                ResultValue rvUpdate = new ResultValue(ResultState.Ok);

                // An update counts as available when the new-version value is non-empty and, after
                // trimming, not exactly "none".
                if (String.IsNullOrEmpty(updateStatusNew) == false && updateStatusNew.Trim() != "none")
                {
                    if(alertUpdates == true)
                    {
                        result.State = ResultState.Critical;
                        rvUpdate = new ResultValue(ResultState.Critical);
                        this.oldMessage.AppendLine("---ERROR: an Update is available");
                    }else
                    {
                        rvUpdate = new ResultValue(ResultState.Info);
                        this.oldMessage.AppendLine("---INFO: an Update is available");
                    }
                    // isUpdAvail is a numeric flag: 1 when an update is available, 0 otherwise.
                    rvUpdate.addValue("isUpdAvail", 1);

                }else
                {
                    this.oldMessage.AppendLine("---OK: No update available");
                    rvUpdate.addValue("isUpdAvail", 0);
                }

                // All four strings are stored whether or not an update is available.
                rvUpdate.addValue("newVersion", updateStatusNew);
                rvUpdate.addValue("currVersion", updateStatusCurr);
                rvUpdate.addValue("oldVersion", updateStatusOld);
                rvUpdate.addValue("hintVersion", updateStatusHint);
                result.addValue("updateInformation", rvUpdate);

            }
            catch (Exception ex)
            {
                log4.Debug("continue, probably not supported in firmware", ex);
                result.addValue("noUpdateInformation", new ResultValue(ResultState.Info));
                this.oldMessage.AppendLine("---INFO: No update information found!");
            }


            return result;

        }


        /// <summary>
        /// Turns a hex string into UTF-8 text. Every "0x" and every space is removed, not only a
        /// leading prefix, and Trim then drops other whitespace at the ends; e.g. "0x41 42" becomes
        /// "4142", two pairs and two bytes. Errors append a line to the report, so this public
        /// method also writes into the current run's text.
        /// </summary>
        public string HexToString(string hexString)
        {
            // Remove any potential "0x" prefix or whitespace
            string cleanedHexString = hexString.Replace("0x", "").Replace(" ", "").Trim();

            // Ensure the hex string has an even number of characters
            if (cleanedHexString.Length == 0 || cleanedHexString.Length % 2 != 0)
            {
                // An empty remainder, or an odd length such as "0x414" leaving three characters,
                // returns "N/A".
                log4.Debug("Invalid hexadecimal string length.");
                this.oldMessage.AppendLine("---ERROR: Invalid hexadecimal string length.");
                return ("N/A");
            }

            // Convert the hexadecimal string to a byte array
            int numberOfBytes = cleanedHexString.Length / 2;
            // One byte per pair, so a 4-character remainder gives 2 bytes, each parsed from the
            // slice starting at i × 2.
            byte[] byteArray = new byte[numberOfBytes];
            for (int i = 0; i < numberOfBytes; i++)
            {
                try
                {
                    // Convert.ToByte with base 16 accepts upper- and lower-case digits; a pair
                    // that is not hex throws FormatException and the method returns "N/A" at once.
                    byteArray[i] = Convert.ToByte(cleanedHexString.Substring(i * 2, 2), 16);
                }
                catch (FormatException ex)
                {
                    log4.Debug("Error parsing hex byte", ex);
                    this.oldMessage.AppendLine("---ERROR: Error parsing hex byte");
                    return ("N/A");
                }
            }

            // Convert the byte array to a string using UTF-8 encoding
            return Encoding.UTF8.GetString(byteArray);
        }

        /// <summary>
        /// Reads the uptime OID raw and casts it to TimeTicks; a reply of another type or any query
        /// failure is logged as an error and returns TimeSpan.MinValue, which the caller treats as
        /// no uptime.
        /// </summary>
        private TimeSpan getUptimeViaSNMP(SNMP snmp,SecurePointSettings sett)
        {
            TimeSpan ts = TimeSpan.MinValue;
            try
            {
                string uptime = string.Empty;
                if (sett.SnmpVersion == 3)
                {
                    ts = ((TimeTicks)snmp.getSNMPValueRAWVersion3(sett.Address, UPTIME, sett.Community, sett.SnmpUser, "AUTHNOPRIV", "SHA", sett.SnmpPassword)).ToTimeSpan();
                }
                else
                {
                    ts = ((TimeTicks)snmp.getSNMPValueRAW(sett.Address, UPTIME, sett.Community)).ToTimeSpan();
                }
            }
            catch (Exception ex)
            {
                log4.Error("SecurePointHealth,checkPerf uptime", ex);
                ts = TimeSpan.MinValue;
            }


            return ts;

        }

        /// <summary>
        /// Uses the Days, Hours and Minutes components and drops seconds, e.g. 26 hours 5 minutes
        /// 30 seconds gives "1 days, 2 hours, 5 minutes"; days are not capped, so 400 days prints
        /// as 400.
        /// </summary>
        private string formatTimeSpan(TimeSpan timeSpan)
        {
            // Extract days, hours, minutes, and seconds from the TimeSpan
            int days = timeSpan.Days;
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;

            // Construct the formatted string
            string formattedString = string.Format("{0} days, {1} hours, {2} minutes", days, hours, minutes);

            return formattedString;
        }

        #endregion


    }
}
