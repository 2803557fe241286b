/*
 * Runs health checks against a Securepoint appliance and answers configuration lookups for it.
 * execute reads connection details and check options from the Parameter map, hands them with the
 * agent interval and a prepared Result to SecurePointFuncsV2.getSecurePointHealth, and returns the
 * Result it gets back with a summary value mirroring its state. getRemoteData picks a listing from
 * its information string, such as services, tunnels, VPN servers or clients, WireGuard
 * connections, rules or interfaces, and copies each returned entry into a RemoteData. Both methods
 * need ip, username and password: execute returns Error without them, and getRemoteData sets an
 * error message. Exceptions inside their main try blocks become result states or error messages
 * instead of propagating.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using SecurePointHealthAgent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SecurePointHealthAgent
{
    [AgentAttribute("SecurePointHealthAgent",
                    "726DE60E-654D-4e10-8E4C-7E98F4E3DDA5",
                    true,
                    Author = "Alex Sample",
                    Version = "1.0.511.0",
                    CreateDate = "29.02.2012",
                    Category = "Operating System")]
    public class SecurePointHealthAgent : GenericAgent
    {
        /// <summary>
        /// Helper used by execute; getRemoteData creates its own instance instead of using this
        /// field.
        /// </summary>
        private SecurePointFuncsV2 funcs = new SecurePointFuncsV2();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurePointHealthAgent));

        /// <summary>
        /// Produces the check result by collecting options with defaults, delegating the actual
        /// checks to the helper, and then adding a summary value that copies the final state.
        /// </summary>
        public override Result execute()
        {
            // This Result is handed into getSecurePointHealth, and the Result that call returns
            // replaces it.
            Result returnResult = new Result("main", 103, base.Guid);

            // This return comes before the summary value is added, so a missing ip, username or
            // password gives an Error result with no values.
            if (no_arguments())
            {
                returnResult.State = ResultState.Error;
                return returnResult;
            }

            try
            {
                // Read directly without guards because no_arguments has already confirmed these
                // three are non-empty.
                string ip = Parameter["ip"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                string serviceList = string.Empty;
                string tunnelList = string.Empty;
                string interfaceList = string.Empty;
                string openVPNList = string.Empty;
                string openVPNClients = string.Empty;
                string wireguardConnections = string.Empty;
                // Defaults apply when a parameter is empty or fails to parse: CPU threshold 90,
                // pattern check on, mail queue check and update alert off, license warning at 30
                // days, any-rule check set to noCheck, ping check not ignored.
                int cpuLoadThreshold = 90;
                bool checkPatterns = true;
                bool checkMailQueue = false;
                bool updateAlert = false;
                double maxDaysWithoutAbackup = -1;
                int minDaysBeforeLicenseExpires = 30;
                string alertAnyRules = "noCheck";
                string ignoredRules = string.Empty;
                bool ignorePingCheck = false;

                // These three list parameters have no try block of their own, so an exception
                // while reading them falls through to the outer catch and marks the whole run
                // Critical.
                if (!isParameterEmpty("interfaceList"))
                {
                    interfaceList = Parameter["interfaceList"];
                }
                if (!isParameterEmpty("tunnelList"))
                {
                    tunnelList = Parameter["tunnelList"];
                }
                if (!isParameterEmpty("serviceList"))
                {
                    serviceList = Parameter["serviceList"];
                }
                // From here on each optional parameter sits in its own try with an empty catch, so
                // a bad value only leaves that one variable at its default and the remaining
                // parameters are still read.
                try
                {
                    if (!isParameterEmpty("openVPNList"))
                    {
                        openVPNList = Parameter["openVPNList"];
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("openVPNClients"))
                    {
                        openVPNClients = Parameter["openVPNClients"];
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    if (!isParameterEmpty("wireguardConnections"))
                    {
                        wireguardConnections = Parameter["wireguardConnections"];
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("cpuLoadThreshold"))
                    {
                        // For example, "85" sets the threshold to 85, while "85%" makes int.Parse
                        // throw and the threshold stays 90.
                        cpuLoadThreshold = int.Parse(Parameter["cpuLoadThreshold"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("checkPatterns"))
                    {
                        // bool.Parse accepts "true" or "false" in any letter case; a value such as
                        // "yes" throws and the flag keeps its default.
                        checkPatterns = bool.Parse(Parameter["checkPatterns"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("checkMailQueue"))
                    {
                        checkMailQueue = bool.Parse(Parameter["checkMailQueue"]);
                    }
                }
                catch (Exception ex)
                {

                }
                // Declared here with a default of 0, which is kept when the parameter is empty or
                // is not an integer.
                int maxMailQueueItems = 0;
                try
                {
                    if (!isParameterEmpty("maxMailQueueItems"))
                    {
                        maxMailQueueItems = int.Parse(Parameter["maxMailQueueItems"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    // The parameter key alertUpdates feeds the updateAlert variable, so the two
                    // names differ.
                    if (!isParameterEmpty("alertUpdates"))
                    {
                        updateAlert = bool.Parse(Parameter["alertUpdates"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    // The key is spelled maxDaysWithoutABackup with a capital B, and the value
                    // goes through DoubleParser.parseDouble rather than double.Parse; it stays -1
                    // if empty or if parsing throws.
                    if (!isParameterEmpty("maxDaysWithoutABackup"))
                    {
                        maxDaysWithoutAbackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("minDaysBeforeLicenseExpires"))
                    {
                        minDaysBeforeLicenseExpires = int.Parse(Parameter["minDaysBeforeLicenseExpires"]);
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("alertAnyRules"))
                    {
                        alertAnyRules = Parameter["alertAnyRules"];
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("ignoredRules"))
                    {
                        // Passed on as a raw string; any splitting or matching of rule entries
                        // happens inside the helper.
                        ignoredRules = Parameter["ignoredRules"];
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    if (!isParameterEmpty("ignorePingCheck"))
                    {
                        ignorePingCheck = bool.Parse(Parameter["ignorePingCheck"]);
                    }
                }
                catch (Exception ex)
                {

                }

            // The helper receives every option plus this.Interval and the prepared Result, and its
            // return value becomes returnResult, so the state it sets is what the summary below
            // copies.
            returnResult = funcs.getSecurePointHealth(ip, username, password, interfaceList, serviceList, tunnelList,
                                                      openVPNList, openVPNClients, wireguardConnections,
                                                      cpuLoadThreshold, checkPatterns,
                                                      checkMailQueue, maxMailQueueItems,
                                                      updateAlert, maxDaysWithoutAbackup, minDaysBeforeLicenseExpires,
                                                      alertAnyRules, ignoredRules, ignorePingCheck, this.Interval,
                                                      returnResult);
            }
            catch (Exception ex)
            {
                // Reached when reading a non-guarded parameter or the health call throws; the run
                // is marked Critical, and an unknownInitErr value and a fixed message show that
                // the check itself did not complete.
                log4.Error("Securepoint init, execute", ex);

                returnResult.State = ResultState.Critical;
                ResultValue errorResult = new ResultValue(ResultState.Critical);
                returnResult.addValue("unknownInitErr", errorResult);
                returnResult.Message = "Initialisation of our SecurePoint check has failed";
            }

            //Add a default value result to the result
            ResultValue summaryResult = new ResultValue(returnResult.State);
            // Added on both the normal and the Critical path, carrying whichever state the result
            // holds at this point.
            returnResult.addValue("summary", summaryResult);
            // The concatenation writes the Result's ToString output into the debug log.
            log4.Debug("result json " + returnResult);

            return returnResult;
        }

        /// <summary>
        /// Returns true when any one of ip, username or password is empty, which execute treats as
        /// a configuration error.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("ip")) ||
                (isParameterEmpty("username")) ||
                (isParameterEmpty("password"));
        }

        /// <summary>
        /// Answers a lookup by using the information key to pick one SecurePointFuncsV2 listing and
        /// copying its entries into the RemoteData as name and value pairs; an empty listing or any
        /// exception becomes an error message instead.
        /// </summary>
        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData rd = new RemoteData(60000);
            IPAddress ipaddress = null;
            // A fresh local helper shadows the field, so this method shares no helper instance
            // with execute.
            SecurePointFuncsV2 funcs = new SecurePointFuncsV2();
            string username = string.Empty;
            string password = string.Empty;
            string ip = string.Empty;
            try
            {
                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out ipaddress))
                {
                    ipaddress = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
                if (!isParameterEmpty("ip"))
                {
                    ip = Parameter["ip"];
                }

                // All three values must be non-empty before any listing is fetched from the
                // appliance.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(ip))
                {
                    rd.setError("Please fill out ip,username and password first!");
                }
                else
                {
                    // A key that matches no case, including null, falls to the default branch and
                    // lists interfaces.
                    switch (information)
                    {
                        case "services":
                            {
                                // Only this branch has its own try; it logs the exception and
                                // rethrows it, so the outer catch still turns it into the error
                                // message.
                                try
                                {
                                    Dictionary<string, string> processorInfos = funcs.getApplications(ipaddress.ToString(), username, password);
                                    // An empty dictionary is reported as an error rather than
                                    // returned as empty data; the other branches follow the same
                                    // pattern with their own messages.
                                    if (processorInfos.Count == 0)
                                    {
                                        rd.setError("No applications found");
                                    }
                                    else
                                    {
                                        foreach (KeyValuePair<string, string> item in processorInfos)
                                        {
                                            rd.addValue(item.Key, item.Value);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("SecurePointHealth params getList SSH", ex);
                                    throw ex;
                                }
                            }

                            break;
                        case "ipsec":
                            {
                                Dictionary<string, string> processorInfos = funcs.getIPSecStatus(ipaddress.ToString(), username, password, false);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No tunnels found");
                                }
                                else
                                {
                                    foreach (KeyValuePair<string, string> item in processorInfos)
                                    {
                                        rd.addValue(item.Key, item.Value);
                                    }
                                }
                            }
                            break;
                        case "ovpn":
                            {
                                Dictionary<string, string> processorInfos = funcs.getOpenVPNServers(ipaddress.ToString(), username, password);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No oVPN servers found");
                                }
                                else
                                {
                                    foreach (KeyValuePair<string, string> item in processorInfos)
                                    {
                                        rd.addValue(item.Key, item.Value);
                                    }
                                }
                            }
                            break;
                        case "ovpnCL":
                            {
                                // Clients come back as bare names, so each one is stored with the
                                // fixed value Online.
                                List<string> processorInfos = funcs.getOpenVPNClients(ipaddress.ToString(), username, password);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No oVPN clients found");
                                }
                                else
                                {
                                    foreach (string item in processorInfos)
                                    {
                                        rd.addValue(item, "Online");
                                    }
                                }
                            }
                            break;
                        case "wg":
                            {
                                Dictionary<string, string> processorInfos = funcs.getWireguardConnections(ipaddress.ToString(), username, password);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No wiregiard connections found");
                                }
                                else
                                {
                                    foreach (KeyValuePair<string, string> item in processorInfos)
                                    {
                                        rd.addValue(item.Key, item.Value);
                                    }
                                }
                            }
                            break;
                        case "rules":
                            {
                                List<RuleItem> processorInfos = funcs.getAnyRules(ipaddress.ToString(), username, password);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No rules found");
                                }
                                else
                                {
                                    foreach (RuleItem item in processorInfos)
                                    {
                                        // The name joins Id, Source and Destination with "|-|": Id
                                        // 5, Source LAN and Destination WAN give "5|-|LAN|-|WAN"
                                        // with the value "LAN,WAN".
                                        string name = item.Id + "|-|" + item.Source + "|-|" + item.Destination;
                                        rd.addValue(name, item.Source + "," + item.Destination);
                                    }
                                }
                            }
                            break;
                        default:
                            {
                                // Interfaces are the fallback listing for any unmatched
                                // information key.
                                Dictionary<string, string> processorInfos = funcs.getInterfaces(ipaddress.ToString(), username, password);
                                if (processorInfos.Count == 0)
                                {
                                    rd.setError("No interfaces found");
                                }
                                else
                                {
                                    foreach (var item in processorInfos)
                                    {
                                        rd.addValue(item.Key, item.Value);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from DNS, the helper or the rethrown services error ends up as this
                // single error message.
                rd.setError(ex.Message);
            }

            // finished runs on every path, after both normal completion and the catch, before the
            // data is returned.
            rd.finished();
            return rd;
        }
    }
}
