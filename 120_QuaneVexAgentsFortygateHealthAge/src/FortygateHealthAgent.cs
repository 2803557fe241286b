/*
 * Reads the agent's string parameters, turns them into thresholds and switches, and passes them
 * all to FortygateHealthAgentFuncs.getFortygateData, which fills and returns the Result.
 * getRemoteData uses the same helper to fetch one list of device items, such as VPN tunnels,
 * licenses, hardware components or interfaces, picked by its information argument.
 * getConfigurations builds one ready-made configuration for each SNMP discovery result whose data
 * contains one of the listed FGT model strings. A single helper instance, held in funcs, serves
 * both execute and getRemoteData.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;

// The namespace of the agent
// Should be unique, thats the reason for the namespace path name
namespace QuaneVex.Agents.FortygateHealthAgent
{
    [Agent("FortygateHealthAgent",
           "5F772935-80F2-4FE8-A08F-9009521039D6", // AgentTypeID
           true,
           Author = "Alex,Miller",
           Version = "1.0.511.0",
           CreateDate = "14.04.2015",
           Category = "Network")]
    public class FortygateHealthAgent : GenericAgent
    {
        //Logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FortygateHealthAgent));
        /// <summary>
        /// Shared by execute and getRemoteData, which both delegate all device queries to this
        /// object.
        /// </summary>
        private FortygateHealthAgentFuncs funcs = new FortygateHealthAgentFuncs();

        #region Konstruktor

        public FortygateHealthAgent() {}

        #endregion

        #region Execute methods

        /// <returns>Result of the agent executing</returns>
        public override Result execute()
        {
            // This initial Result is handed to getFortygateData and replaced by the object that
            // call returns.
            var result = new Result("main", 100, Guid);
            string ipAddr = string.Empty;
            // no_arguments requires community, patternAge and sessionCount, so once execution gets
            // past that check these three defaults are always overwritten.
            string community = "public";
            int sessionPattern = 0;
            int sessionCount = 0;
            // CPU and RAM thresholds stay at 90 when their parameter is missing or not an integer,
            // because each parse has its own try block that swallows the error.
            int cpuUsage = 90;
            int ramUsage = 90;
            string interfaceList = string.Empty;
            string vpnTunnelCheck = string.Empty;
            string vpnIPsecTunnelCheck = string.Empty;
            string vpnDialUpClientsCheck = string.Empty;
            string ignoreLicense = string.Empty;
            string hardwareCheck = string.Empty;

            // An empty ip, sessionCount, patternAge or community ends the run in error before any
            // query, and this early return also skips the "summary" value added at the end.
            if (no_arguments())
            {
                result.State = ResultState.error;
                return result;
            }

            try
            {
                ipAddr = Parameter["ip"];
              
                if (!isParameterEmpty("community"))
                    community = Parameter["community"];
                // int.Parse throws on text such as "abc"; unlike usage and ramUsage, that
                // exception reaches the outer catch and the whole run is reported as unknown.
                if (!isParameterEmpty("patternAge"))
                    sessionPattern = int.Parse(Parameter["patternAge"]);
                if (!isParameterEmpty("sessionCount"))
                    sessionCount = int.Parse(Parameter["sessionCount"]);
                if (!isParameterEmpty("interfaces"))
                    interfaceList = Parameter["interfaces"];
                if (!isParameterEmpty("vpnTunnel"))
                    vpnTunnelCheck = Parameter["vpnTunnel"];
                if (!isParameterEmpty("vpnIPsecTunnels"))
                    vpnIPsecTunnelCheck = Parameter["vpnIPsecTunnels"];

                if (!isParameterEmpty("vpnDialUpClients"))
                    vpnDialUpClientsCheck = Parameter["vpnDialUpClients"];

                try
                {
                    if (!isParameterEmpty("usage"))
                        cpuUsage = int.Parse(Parameter["usage"]);
                }
                catch { }
                try
                {
                    if (!isParameterEmpty("ramUsage"))
                        ramUsage = int.Parse(Parameter["ramUsage"]);
                }
                catch { }

               
                // checkAntivir and alertConserveMode default to true, while ignorePSURPS and
                // ignoreHA default to false; bool.Parse accepts only "true" or "false" (any case)
                // and throws on anything else, which sends the run to the outer catch.
                var checkAntivirus = true;
                if (!isParameterEmpty("checkAntivir"))
                    checkAntivirus = bool.Parse(Parameter["checkAntivir"]);

                var alertConserveMode = true;
                if (!isParameterEmpty("alertConserveMode"))
                    alertConserveMode = bool.Parse(Parameter["alertConserveMode"]);

                if (!isParameterEmpty("ignoreLicense"))
                    ignoreLicense = Parameter["ignoreLicense"];

                var ignorePSURPS = false;
                if (!isParameterEmpty("ignorePSURPS"))
                    ignorePSURPS = bool.Parse(Parameter["ignorePSURPS"]);

                var ignoreHA = false;
                if (!isParameterEmpty("ignoreHA"))
                    ignoreHA = bool.Parse(Parameter["ignoreHA"]);

                // The ignoreHardware parameter is passed on as raw text, not parsed, and
                // getFortygateData interprets it.
                if (!isParameterEmpty("ignoreHardware"))
                    hardwareCheck = Parameter["ignoreHardware"];

                // Of the boolean switches, only this one tolerates a bad value; an unparsable
                // ignorePingCheck falls back to false.
                bool ignorePingCheck = false;


                try
                {
                    if (!isParameterEmpty("ignorePingCheck"))
                        ignorePingCheck = Boolean.Parse(Parameter["ignorePingCheck"]);
                }
                catch (Exception) { }

            

                // Arguments are matched by position, and several neighbours share a type, so
                // swapping two of them would still compile; for example, exchanging cpuUsage and
                // ramUsage would silently swap the two thresholds.
                result = funcs.getFortygateData(result,
                                                ipAddr,
                                                community,
                                                sessionPattern,
                                                sessionCount,
                                                interfaceList,
                                                vpnTunnelCheck,
                                                checkAntivirus,
                                                vpnIPsecTunnelCheck,
                                                vpnDialUpClientsCheck,
                                                cpuUsage,
                                                ramUsage,
                                                alertConserveMode,
                                                ignoreLicense,
                                                ignorePSURPS,
                                                ignoreHA,
                                                ignorePingCheck, hardwareCheck);
            }
            catch (Exception exception)
            {
                // Any parse or query exception inside the try ends here, and the result then
                // carries the unknown state and this message instead of device data.
                log4.Error("Could not initialize", exception);
                result.Message = "Could not initialize" + Environment.NewLine;
                // unknownError
                result.State = ResultState.unknown;

                // Adds a value that holds the unknown state, so consumers of the result can see
                // that initialization failed.
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // The summary mirrors the final state and is added both after a normal run and after
            // the catch, but not on the early error return.
            var resultSummary = new ResultValue(result.State);
            result.addValue("summary", resultSummary);
            log4.Debug("result "+result);
            return result;
        }

        /// <summary>
        /// Method to check the parameter for the agent.
        /// </summary>
        /// <returns>True if parameter are empty</returns>
        public bool no_arguments()
        {
            // Returns true as soon as any one of the four required parameters is empty, so all
            // four must be set for execute to query the device.
            return (isParameterEmpty("ip") ||
                    isParameterEmpty("sessionCount") ||
                    isParameterEmpty("patternAge") ||
                    isParameterEmpty("community"));
        }
        /// <summary>
        /// Looser check for getRemoteData, which needs only the address and the community for its
        /// lookups.
        /// </summary>
        public bool no_RemoteData_arguments()
        {
            return (isParameterEmpty("ip") ||                    
                    isParameterEmpty("community"));
        }
        #endregion

        #region RemoteData
        public override RemoteData getRemoteData(string information)
        {
            RemoteData reMoteData = new RemoteData();
            // Because no_RemoteData_arguments rejects an empty community, this default is always
            // replaced before it is used.
            string community = "public";
            try
            {
                if (no_RemoteData_arguments())
                {
                    log4.Error("Parameter ip or community empty");
                    reMoteData.setError("Please make sure you set the parameters ip and community.");
                    return reMoteData;
                }

                string ipAddr = Parameter["ip"];

                if (!isParameterEmpty("community"))
                    community = Parameter["community"];

                // The information string picks the category by exact, case-sensitive comparison,
                // and any value that matches none of them falls through to the interface list; a
                // null information throws here and is reported by the catch below.
                if (information.Equals("vpnTunnel"))
                {
                   Dictionary<string, VPNInformation> listOfFirewallKeyValues = funcs.getvpnTunnel(ipAddr, community);
                    if (listOfFirewallKeyValues != null)
                    {
                        foreach (KeyValuePair<string, VPNInformation> kvp in listOfFirewallKeyValues)
                        {
                            // Each tunnel key is sent with the text produced by
                            // VPNInformation.ToString.
                            reMoteData.addValue(kvp.Key, kvp.Value.ToString());
                        }
                    }
                    else
                    {
                        // Only a null dictionary produces this error; an empty dictionary yields
                        // RemoteData with no entries and no error.
                        reMoteData.setError("no vpn tunnels available");
                    }
                }
                else if (information.Equals("vpnIPsecTunnels"))
                {
                    Dictionary<string, string> listOfFirewallKeyValues = funcs.getVpnClientTunnel(ipAddr, community);
                    if (listOfFirewallKeyValues != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in listOfFirewallKeyValues)
                        {
                            reMoteData.addValue(kvp.Key, kvp.Value);
                        }
                    }
                    else
                    {
                        reMoteData.setError("no vpn tunnels available");
                    }
                }
                else if (information.Equals("vpnDialUpClients"))
                {
                    Dictionary<string, string> listOfFirewallKeyValues = funcs.getDialUpTunnel(ipAddr, community);
                    if (listOfFirewallKeyValues != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in listOfFirewallKeyValues)
                        {
                            reMoteData.addValue(kvp.Key, kvp.Value);
                        }
                    }
                    else
                    {
                        reMoteData.setError("no vpn tunnels available");
                    }
                }

                else if (information.Equals("ignoreLicense"))
                {
                    // The selector "ignoreLicense" has the same name as the execute parameter that
                    // receives the chosen licence items.
                    Dictionary<string, string> listOfFirewallKeyValues = funcs.getLicense(ipAddr, community);
                    if (listOfFirewallKeyValues != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in listOfFirewallKeyValues)
                        {
                            reMoteData.addValue(kvp.Key, kvp.Value);
                        }
                    }
                    else
                    {
                        reMoteData.setError("no licence available");
                    }
                }
                else if (information.Equals("hardwareIgnore"))
                {
                    Dictionary<string, string> listOfFirewallKeyValues = funcs.getHardwareComponents(ipAddr, community);
                    if (listOfFirewallKeyValues != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in listOfFirewallKeyValues)
                        {
                            reMoteData.addValue(kvp.Key, kvp.Value);
                        }
                    }
                    else
                    {
                        reMoteData.setError("no hardware available");
                    }
                }
                else
                {

                    // Default branch: lists the interfaces for any information value not matched
                    // above.
                    Dictionary<string, InterfaceInformation> listOfInterfaces = funcs.getInterfaces(ipAddr, community);
                    if (listOfInterfaces != null)
                    {
                        foreach (KeyValuePair<string, InterfaceInformation> kvp in listOfInterfaces)
                        {
                            // Only the operational status of each interface is sent, keyed by the
                            // dictionary key.
                            reMoteData.addValue(kvp.Key, kvp.Value.operStatus.ToString());
                        }
                    }
                    else
                    { reMoteData.setError("no interfaces available"); }
                }

            }
            catch (Exception exception)
            {
                // Any failure, including one thrown by the helper queries, is reported to the
                // caller as a generic error text.
                log4.Error("unknown exception", exception);
                reMoteData.setError("an unknown exception has occured.");
            }

            return reMoteData;
        }
        #endregion

        #region getConfigurations
        public override List<AgentConfiguration> getConfigurations()
        {
            var configs = new List<AgentConfiguration>();
            try
            {
                // Each discovery entry's key is used as the device address and its Data text is
                // searched for model strings.
                foreach (var result in SNMPDiscover.getDiscoverResults())
                {
                    // The test is a case-sensitive substring search, so a Data value containing
                    // "FGT3000" matches through both "FGT30" and "FGT300", while lowercase "fgt60"
                    // matches nothing; each matching entry still yields only one configuration.
                    if (result.Value.Data.Contains("FGT60") || result.Value.Data.Contains("FGT80") ||
                        result.Value.Data.Contains("FGT90") || result.Value.Data.Contains("FGT100") ||
                        result.Value.Data.Contains("FGT300")|| result.Value.Data.Contains("FGT30"))
                    {
                        // The display name embeds the discovered address so that several devices
                        // can be told apart, and only the ip setting is pre-filled.
                        var config = new AgentConfiguration(AgentType, "Fortigate Health (" + result.Key + ")", 30);
                        config.addSetting("ip", result.Key);
                        configs.Add(config);
                    }
                }
            }
            catch (Exception exception)
            {
                // If discovery throws partway through, the configurations collected before the
                // failure are still returned.
                log4.Error("Fortigate isInstallable", exception);
            }
            return configs;
        }
        #endregion
    }
}
