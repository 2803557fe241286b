/*
 * Runs a health check of a network appliance over SNMP and answers on-demand lookups of its
 * services, IPsec, OpenVPN and WireGuard entries. execute reads the agent parameters, falls back
 * to defaults for optional ones, and hands them all to SecurePointSNMPFuncs, which produces the
 * Result. getRemoteData checks the same connection parameters, writes them into the process-wide
 * SecurePointSettings instance under a static lock, and then asks SecurePointSNMPFuncs for the
 * list named by its argument. Each entry's numeric state becomes a text status in the RemoteData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

using QuaneVex.Agents.Helpers.Windows;

using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SecurepointHealthSNMPAgent
{
    /// <summary>
    /// This class implements the generic Agent class from QuaneVex.
    /// </summary>
    [DataTypes.Agents.Agent("SecurepointHealthSNMPAgent", "745B38E1-CC8A-4B2D-8619-6AD0EFFD551B", false,
        Author = "Alex Example", Version = "6.0.0.0", CreateDate = "01.11.2022", Category = "Network")]
    public class SecurepointHealthSNMPAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SecurepointHealthSNMPAgent));

        /// <summary>
        /// A single helper instance per agent; both execute and getRemoteData route every SNMP
        /// query through it.
        /// </summary>
        private SecurePointSNMPFuncs funcs = new SecurePointSNMPFuncs();

        /// <summary>
        /// Static, so remote-data calls from every agent instance in the process run one at a time
        /// while they use the shared settings.
        /// </summary>
        private static readonly object remoteDataLock = new object();

        /// <summary>
        /// This function overrides base function and is executed on a regular basis on the client. When the service
        /// runs, the agent will be triggered.
        /// </summary>
        /// <returns>Result, containing all results fetched by your agent</returns>
        public override Result execute()
        {
            // Passed to the health helper at the end, which returns the Result that replaces it;
            // the early returns below send this object back with only its state set.
            Result result = new Result("main", 101, Guid);

            try
            {
                // Defaults used when a parameter is absent; community, user and password are
                // overwritten from parameters before use, so their defaults never reach the
                // helper.
                string snmpCommunity = "public";
                string ipAddress = string.Empty;
                int snmpVersion = 2;
                string serviceList = string.Empty;
                string ipsecList = string.Empty;
                string openVPNServer = string.Empty;
                string avEngines = string.Empty;

                string snmpUser = string.Empty;
                string snmpAuthPassword = string.Empty;

                bool alertMailQueue = false;

                double maxDaysWithoutABackup = 8;
                int cpuLoadThreshold = 90;
                int minDaysBeforeLicenseExpires = 30;

                bool alertUpdates = true;
                bool ignorePingCheck = false;

                string wireguardList = string.Empty;

                bool checkCluster = true;

                // A missing or non-numeric version keeps 2; for example "abc" selects the
                // community-based path and then needs a "community" parameter.
                try
                {
                    if (!isParameterEmpty("snmpVersion"))
                    {
                        snmpVersion = int.Parse(Parameter["snmpVersion"]);
                    }
                }
                catch (Exception) { }

                // Only version 3 uses user and auth phrase; any other number, such as 1 or 2, goes
                // the community route.
                if (snmpVersion == 3)
                {
                    if (no_argumentsV3())
                    {
                        result.State = ResultState.Unknown;
                        return result;
                    }
                    else
                    {
                        snmpUser = Parameter["snmpUser"];
                        snmpAuthPassword = Parameter["authPhrase"];
                    }
                }
                else
                {
                    if (no_arguments())
                    {
                        result.State = ResultState.Unknown;
                        return result;
                    }
                    else
                    {
                        snmpCommunity = Parameter["community"];
                    }
                }

                // Both argument checks above require "ip", so it is set whenever this line runs.
                ipAddress = Parameter["ip"];
                if (!isParameterEmpty("selectedAVEngines"))
                    avEngines = Parameter["selectedAVEngines"];

                if (!isParameterEmpty("serviceList"))
                    serviceList = Parameter["serviceList"];

                if (!isParameterEmpty("ipsecList"))
                    ipsecList = Parameter["ipsecList"];

                if (!isParameterEmpty("openVPNServer"))
                    openVPNServer = Parameter["openVPNServer"];

                // Unlike the optional settings below, this parse has no inner catch, so a value
                // such as "yes" throws into the outer handler and the check ends with the
                // initialisation error.
                if (!isParameterEmpty("checkMailQueue"))
                    alertMailQueue = bool.Parse(Parameter["checkMailQueue"]);

                // Zero unless a valid integer is configured; a non-numeric value is ignored and
                // zero remains.
                int mailQueueItems = 0;
                try
                {
                    if (!isParameterEmpty("maxMailQueueItems"))
                        mailQueueItems = int.Parse(Parameter["maxMailQueueItems"]);
                }
                catch (Exception) { }

                // Also outside an inner try, so a value the parser rejects aborts the whole check
                // through the outer catch rather than keeping the default of 8.
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                    maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);

                try
                {
                    if (!isParameterEmpty("cpuLoadThreshold"))
                        cpuLoadThreshold = int.Parse(Parameter["cpuLoadThreshold"]);
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("minDaysBeforeLicenseExpires"))
                        minDaysBeforeLicenseExpires = int.Parse(Parameter["minDaysBeforeLicenseExpires"]);
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("alertUpdates"))
                        alertUpdates = bool.Parse(Parameter["alertUpdates"]);
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("wireguardList"))
                        wireguardList = Parameter["wireguardList"];
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("checkClusterState"))
                        checkCluster = bool.Parse(Parameter["checkClusterState"]);
                }
                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("ignorePingCheck"))
                        ignorePingCheck = bool.Parse(Parameter["ignorePingCheck"]);
                }
                catch (Exception) { }

                // All parsed settings go to the helper in one call, and its return value becomes
                // the result that gets the summary below.
                result = funcs.getSecurePointSNMPHealth(ipAddress, snmpVersion, snmpCommunity, snmpUser, snmpAuthPassword, cpuLoadThreshold, minDaysBeforeLicenseExpires, serviceList, ipsecList, openVPNServer, avEngines, alertMailQueue, mailQueueItems, maxDaysWithoutABackup, alertUpdates, checkCluster, wireguardList, ignorePingCheck, result);
            }
            catch (Exception e)
            {
                // Any exception while reading parameters or during the health call ends up here;
                // the result keeps whatever state it had and gains an error value.
                log4.Error("Securepoint SNMP, init", e);
                result.Message = "An unknown error occured during the initialisation of our Securepoint Health (via SNMP)";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Mirrors the overall state as a separate value, added after both the normal path and
            // the error path, but not after the early returns for missing arguments.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Parameter check for the community-based SNMP versions. The version parameter must be
        /// present too: with "snmpVersion" empty, execute keeps version 2, this returns true, and
        /// the check ends as Unknown.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("ip") || isParameterEmpty("snmpVersion") || isParameterEmpty("community"));
        }

        /// <summary>
        /// Version 3 counterpart: needs ip, version, user and auth phrase, but not a community.
        /// </summary>
        public bool no_argumentsV3()
        {
            return (isParameterEmpty("ip") || isParameterEmpty("snmpVersion") || isParameterEmpty("snmpUser") || isParameterEmpty("authPhrase"));
        }

        /// <summary>
        /// This method returns useful data (such as VPN-Tunnels) for specified agents.
        /// </summary>
        /// <param name="information">Which information do you need? (VPN, Service, OVPN)</param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            // Always returned; failures are reported through setError on it rather than by
            // throwing.
            RemoteData data = new RemoteData();

            try
            {
                int snmpVersion = 2;
                string snmpCommunity = "public";
                string snmpUser = string.Empty;
                string snmpAuthPassword = string.Empty;
                string ipAddress = string.Empty;

                try
                {
                    if (!isParameterEmpty("snmpVersion"))
                    {
                        snmpVersion = int.Parse(Parameter["snmpVersion"]);
                    }
                }
                catch (Exception) { }

                // Stays false when arguments are missing, so the error set above is returned
                // without any SNMP traffic.
                bool useSNMP = false;
                if (snmpVersion == 3)
                {
                    if (no_argumentsV3())
                    {
                        data.setError("Not all arguments filled out!");
                    }
                    else
                    {
                        snmpUser = Parameter["snmpUser"];
                        snmpAuthPassword = Parameter["authPhrase"];
                        useSNMP = true;
                    }
                }
                else
                {
                    if (no_arguments())
                    {
                        data.setError("Not all arguments filled out!");
                    }
                    else
                    {
                        snmpCommunity = Parameter["community"];
                        useSNMP = true;
                    }
                }

                if (useSNMP)
                lock (remoteDataLock)
                {
                    ipAddress = Parameter["ip"];

                    // Process-wide singleton: every call overwrites its address and credentials,
                    // so remote-data calls hold remoteDataLock while they set and read it.
                    SecurePointSettings settings = SecurePointSettings.GetInstance();
                    // The "ip" parameter may be a host name; it is resolved to an address before
                    // being stored in the shared settings.
                    IPAddress address = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(ipAddress);
                    settings.SetParameters(address, snmpVersion, snmpCommunity, snmpUser, snmpAuthPassword);

                    // Runs inside the lock after the settings are filled and before any branch
                    // reads settings.SpVersion.
                    funcs.getVersionFromSnmp();

                    // An information value that matches no case returns data with neither values
                    // nor an error.
                    switch (information)
                    {
                        case "ovpnCL":
                            break;
                        case "services":
                            try
                            {
                                Dictionary<string, int> services = funcs.getApps(settings.Address.ToString(), settings.SnmpVersion, settings.Community, settings.SnmpUser, settings.SnmpPassword);

                                // An empty list is reported as an error instead of an empty
                                // result, so callers can tell "nothing found" apart from a list of
                                // entries.
                                if (services.Count == 0)
                                {
                                    data.setError("No applications found");
                                }
                                else
                                {
                                    foreach (var service in services)
                                    {
                                        var name = service.Key;
                                        string result = "DOWN";
                                        // Only the value 1 counts as running; 0, 2 or any other
                                        // value is reported as "DOWN".
                                        if (service.Value == 1)
                                        {
                                            result = "UP";
                                        }
                                        data.addValue(name, result);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("SecurePointHealth remoteData apps, snmp", ex);
                                throw ex;
                            }
                            break;
                        case "ipsec":
                            try
                            {
                                Dictionary<string, int> ipsecs = funcs.getIPSecTunnels(settings.Address.ToString(), settings.SnmpVersion, settings.Community, settings.SnmpUser, settings.SnmpPassword, settings.SpVersion);

                                if (ipsecs.Count == 0)
                                {
                                    data.setError("No IPSec tunnels found");
                                }
                                else
                                {
                                    foreach (var ipsec in ipsecs)
                                    {
                                        var name = ipsec.Key;
                                        string result = "DOWN";
                                        if (ipsec.Value == 1)
                                        {
                                            result = "UP";
                                        }
                                        data.addValue(name, result);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("SecurePointHealth remoteData ipsec, snmp", ex);
                                throw ex;
                            }
                            break;
                        case "ovpn":
                            try
                            {
                                Dictionary<string, int> servers = funcs.getOpenVPNServers(settings.Address.ToString(), settings.SnmpVersion, settings.Community, settings.SnmpUser, settings.SnmpPassword);

                                if (servers.Count == 0)
                                {
                                    data.setError("No OpenVPN servers found");
                                }
                                else
                                {
                                    foreach (var server in servers)
                                    {
                                        var name = server.Key;
                                        string result = "DOWN"; // -> not connected
                                        if (server.Value == 4) // -> connected
                                        {
                                            result = "CONNECTED";
                                        }
                                        data.addValue(name, result);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("SecurePointHealth remoteData ovpn srv, snmp", ex);
                                throw ex;
                            }
                            break;
                        case "wireguard":
                            try
                            {
                                Dictionary<string, int> wirguards = funcs.getWireguardTunnels(settings.Address.ToString(), settings.SnmpVersion, settings.Community, settings.SnmpUser, settings.SnmpPassword, settings.SpVersion);

                                if (wirguards.Count == 0)
                                {
                                    data.setError("No wireguard tunnels found");
                                }
                                else
                                {
                                    foreach (var wirguard in wirguards)
                                    {
                                        var name = wirguard.Key;
                                        string result = "DOWN";
                                        // Same mapping as services and IPsec: 1 gives "UP",
                                        // anything else "DOWN".
                                        if (wirguard.Value == 1)
                                        {
                                            result = "UP";
                                        }
                                        data.addValue(name, result);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("SecurePointHealth remoteData wireguard, snmp", ex);
                                throw ex;
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // Catches the rethrown branch errors as well as setup failures, so the caller
                // always gets a RemoteData whose error text is the exception message.
                log4.Debug("Securepoint snmpt, getRemoteData", ex);
                data.setError(ex.Message);
            }

            return data;

        }
    }

    /// <summary>
    /// Holds the connection data shared by remote-data calls; only one instance exists, reached
    /// through GetInstance.
    /// </summary>
    public class SecurePointSettings
    {
        public IPAddress Address { get; set; }
        public Version SpVersion { get; set; } = new Version(2, 0, 0, 0);
        public int SnmpVersion { get; set; } = 2;
        public string Community { get; set; } = string.Empty;
        public string SnmpUser { get; set; } = string.Empty;
        public string SnmpPassword { get; set; } = string.Empty;

        private SecurePointSettings()
        {

        }

        /// <summary>
        /// Created on first use and kept for the lifetime of the process.
        /// </summary>
        private static SecurePointSettings instanceClass;

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later one.
        /// </summary>
        public static SecurePointSettings GetInstance()
        {
            if (instanceClass == null)
            {
                instanceClass = new SecurePointSettings();
            }

            return instanceClass;
        }

        /// <summary>
        /// Overwrites all connection fields together so a caller does not mix one device's address
        /// with another's credentials; the appliance version is left untouched.
        /// </summary>
        public void SetParameters(IPAddress address, int snmpVersion, string community, string snmpUser, string snmpPassword)
        {
            Address = address;
            SnmpVersion = snmpVersion;
            Community = community;
            SnmpUser = snmpUser;
            SnmpPassword = snmpPassword;
        }
    }
}
