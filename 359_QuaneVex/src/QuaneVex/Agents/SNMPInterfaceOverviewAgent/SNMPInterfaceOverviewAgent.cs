/*
 * An SNMP interface status agent that reads its settings from the Parameter dictionary, fills in
 * defaults, and hands them to a SNMPInterfaceHealthFuncs instance that performs the check and
 * returns the Result. execute returns Critical when no ip is set and Unknown when any step throws,
 * and on both the success and exception paths it adds a "summary" value carrying the final state.
 * getRemoteData reads the same connection settings and lists the device's ports, using one
 * getInterfaces overload for SNMPv3 and another for all other versions. getConfigurations builds
 * preset configurations from SNMP discovery results for devices that are classed as switches or
 * routers.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using Agents.SNMPInterfaceOverviewAgent;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.SNMPInterfaceOverviewAgent
{
    /// <summary>
    /// Interface status check via SNMP
    /// </summary>
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("SNMPInterfaceOverviewAgent", "5E6D5BB4-74D7-4e54-8BCC-B8D911AEE68B", true, Author = "Jane Doe", Version = "1.0", CreateDate = "25.09.2013", Category = "Network")]
    public class SNMPInterfaceOverviewAgent : GenericAgent
    {
        /// <summary>
        /// Used only inside catch blocks, to log exceptions that are otherwise turned into result
        /// states or error messages.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(
          typeof(Agents.SNMPInterfaceOverviewAgent.SNMPInterfaceOverviewAgent));

        /// <summary>
        /// One helper per agent instance, shared by execute and getRemoteData.
        /// </summary>
        private SNMPInterfaceHealthFuncs funcs = new SNMPInterfaceHealthFuncs();

        const string SPLIT_STRING = "|,|";


        /// <summary>
        /// Execute agent
        /// </summary>
        /// <returns></returns>
        public override global::QuaneVex.DataTypes.Agents.Result execute()
        {
            // The starting result passed into getInterfaceHealth as its last argument; it is then
            // replaced by whatever that call returns.
            Result result = new Result("main", 100, base.Guid);

            // This early return comes before the summary value is added, so a result with a
            // missing ip carries no "summary" entry.
            if (no_args())
            {
                result.State = ResultState.Critical;
                return result;
            }
            try
            {
                // Read without a default, because no_args has already rejected an empty ip.
                String ip = Parameter["ip"];

                //snmp version
                int snmpVersion = 2;
                if (!isParameterEmpty("snmpVersion"))
                {
                    // int.TryParse writes 0 on failure, so an unparsable value such as "v2" yields
                    // version 0 rather than the default 2.
                    int.TryParse(Parameter["snmpVersion"], out snmpVersion);
                }

                //community
                string community = "public";
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                //ignore interfaces
                string ignoreList = string.Empty;
                // Passed on as one raw string; any splitting into separate interfaces happens
                // inside getInterfaceHealth.
                if (!isParameterEmpty("ignoreList"))
                {
                    ignoreList = Parameter["ignoreList"];
                }

                //select mode
                string selectMode = "negative";
                try
                {
                    if (!isParameterEmpty("selectMode"))
                    {
                        selectMode = Parameter["selectMode"];
                    }
                }
                catch (Exception) { }

                //error packets
                int errorPackets = 50;
                if (!isParameterEmpty("errorPackets"))
                {
                    // As with snmpVersion, a non-numeric value such as "abc" turns the default of
                    // 50 into 0.
                    int.TryParse(Parameter["errorPackets"], out errorPackets);
                }

                bool compModeB = false;
                try
                {
                    if (!isParameterEmpty("compModeB"))
                    {
                        // bool.TryParse ignores case, so "True" and "true" both work; any other
                        // text such as "yes" gives false, which is also the default.
                        bool.TryParse(Parameter["compModeB"], out compModeB);
                    }
                }
                catch (Exception) { }

                bool reverseMode = false;
                try
                {
                    if (!isParameterEmpty("reverseMode"))
                    {
                        bool.TryParse(Parameter["reverseMode"], out reverseMode);
                    }
                }
                catch (Exception) { }

                bool ignorePortState = false;
                try
                {
                    if (!isParameterEmpty("ignorePortState"))
                    {
                        bool.TryParse(Parameter["ignorePortState"], out ignorePortState);
                    }
                }
                catch (Exception)
                {
                    ignorePortState = false;
                }

                //SNMPv3
                string securModel = string.Empty;
                string privatePhrase = string.Empty;
                string authPhrase = string.Empty;
                string privacyProtocol = string.Empty;
                string username = string.Empty;
                string encryption = "Default";
                try
                {
                    // The v3 settings are read only for version 3; for any other version they stay
                    // empty and encryption stays "Default".
                    if (snmpVersion == 3)
                    {
                        if (!isParameterEmpty("securityMode"))
                        {
                            // Parameter keys do not match the variable names: securityMode fills
                            // privacyProtocol, authentication fills securModel and phrase fills
                            // authPhrase. The argument order in the getInterfaceHealth call
                            // depends on this mapping.
                            privacyProtocol = Parameter["securityMode"];
                        }

                        if (!isParameterEmpty("username"))
                        {
                            username = Parameter["username"];
                        }

                        if (!isParameterEmpty("authentication"))
                        {
                            securModel = Parameter["authentication"];
                        }

                        if (!isParameterEmpty("phrase"))
                        {
                            authPhrase = Parameter["phrase"];
                        }

                        if (!isParameterEmpty("privatephrase"))
                        {
                            privatePhrase = Parameter["privatephrase"];
                        }

                        if (!isParameterEmpty("encryption"))
                        {
                            encryption = Parameter["encryption"];
                        }
                    }
                }
                catch (Exception) { }

                // The call receives every setting, including the v3 values that are empty for
                // other versions, together with the starting result.
                result = funcs.getInterfaceHealth(ip, snmpVersion, community, ignoreList,
                                                  errorPackets, compModeB, reverseMode, ignorePortState,
                                                  privacyProtocol, username, securModel, authPhrase,
                                                  privatePhrase, encryption, selectMode, result);
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from the check itself ends up here, so the agent
                // reports Unknown with a fixed message and an "unknownInitErr" value instead of
                // throwing.
                log4.Error("SNMP Interface, init", ex);
                result.State = ResultState.Unknown;
                result.Message = "An unknown error occured during the initalisation of our SNMP interface check";

                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }

            // Runs after both the success path and the exception path, so the summary always
            // mirrors the final state, for example Unknown alongside "unknownInitErr".
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Only ip is required; every other parameter has a default.
        /// </summary>
        private bool no_args()
        {
            return (isParameterEmpty("ip"));
        }


        /// <summary>
        /// search all Ports and aloow you to select just a few of all available
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {
                // A missing ip produces an error message instead of a port list.
                if (no_args())
                {
                    data.setError("Please fill out the ip address first!");
                }
                else
                {
                    //snmp version
                    int snmpVersion = 2;
                    // Only the connection settings are read here; ignoreList, selectMode,
                    // errorPackets and the other check options play no part in listing ports.
                    if (!isParameterEmpty("snmpVersion"))
                    {
                        int.TryParse(Parameter["snmpVersion"], out snmpVersion);
                    }

                    string community = "public";
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }

                    bool compModeB = false;
                    try
                    {
                        if (!isParameterEmpty("compModeB"))
                        {
                            bool.TryParse(Parameter["compModeB"], out compModeB);
                        }
                    }
                    catch (Exception) { }

                    // Every version other than 3, including the 0 from an unparsable snmpVersion,
                    // takes the community-only overload.
                    if (snmpVersion != 3)
                    {
                        Dictionary<string, string> interfaces = funcs.getInterfaces(Parameter["ip"], community, snmpVersion, compModeB);

                        // An empty dictionary is reported as an error rather than as an empty
                        // list.
                        if (interfaces.Count == 0)
                        {
                            data.setError("No ports found!");
                        }
                        else
                        {
                            // Each key and value from the helper is copied into the remote data
                            // unchanged.
                            foreach (KeyValuePair<string, string> anInterface in interfaces)
                            {
                                data.addValue(anInterface.Key, anInterface.Value);
                            }
                        }
                    }
                    else //v3
                    {
                        // Uses the same key-to-variable mapping as execute; unlike execute, it has
                        // no inner try, so a failure here goes to the outer catch and produces the
                        // generic error.
                        string securModel = string.Empty;
                        string privatePhrase = string.Empty;
                        string authPhrase = string.Empty;
                        string privacyProtocol = string.Empty;
                        string username = string.Empty;
                        string encryption = "Default";

                        if (!isParameterEmpty("securityMode"))
                        {
                            privacyProtocol = Parameter["securityMode"];
                        }

                        if (!isParameterEmpty("username"))
                        {
                            username = Parameter["username"];
                        }

                        if (!isParameterEmpty("authentication"))
                        {
                            securModel = Parameter["authentication"];
                        }

                        if (!isParameterEmpty("phrase"))
                        {
                            authPhrase = Parameter["phrase"];
                        }

                        if (!isParameterEmpty("privatephrase"))
                        {
                            privatePhrase = Parameter["privatephrase"];
                        }

                        if (!isParameterEmpty("encryption"))
                        {
                            encryption = Parameter["encryption"];
                        }

                        // The v3 overload also receives the community string along with the v3
                        // credentials.
                        Dictionary<string, string> interfaces = funcs.getInterfaces(Parameter["ip"], community, snmpVersion, compModeB,
                                                                                    privacyProtocol, username, securModel, authPhrase,
                                                                                    privatePhrase, encryption);

                        if (interfaces.Count == 0)
                        {
                            data.setError("No ports found!");
                        }
                        else
                        {
                            foreach (KeyValuePair<string, string> anInterface in interfaces)
                            {
                                data.addValue(anInterface.Key, anInterface.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is logged, and the caller sees only a generic message.
                log4.Error("SNMP Interface, getRemoteData", exc);
                data.setError("Unknown error while receiving port list!");
            }

            return data;
        }

        /// <summary>
        /// return SNMP configuration
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // Built up entry by entry, so on an exception the list collected so far is still
            // returned.
            List<AgentConfiguration> agents = new List<AgentConfiguration>();
            try
            {
                // Each discovery key is used both as the ip setting and, shortened, in the display
                // name.
                foreach (KeyValuePair<string, DiscoverInfo> snmpdiscover in SNMPDiscover.getDiscoverResults())
                {
                    if (SNMPDiscover.isSwitchOrRouter(snmpdiscover.Value.Data))
                    {
                        string agentName = snmpdiscover.Key;
                        // Keys longer than 15 characters keep only their first 15; for example, a
                        // 20-character key loses its last 5 characters in the name, but the full
                        // key is still stored as the ip setting.
                        if (agentName.Length > 15)
                        {
                            agentName = agentName.Substring(0, 15);
                        }
                        AgentConfiguration config = new AgentConfiguration(AgentType, "Interface Status (" + agentName + ")", 30);
                        config.addSetting("ip", snmpdiscover.Key);
                        // Discovered devices get compModeB set to true, while a manually
                        // configured agent defaults to false.
                        config.addSetting("compModeB", "true");
                        agents.Add(config);
                    }
                }
            }
            catch (Exception exc)
            {
                // The message says isInstallable although the failure happened in
                // getConfigurations; the exception is swallowed after logging.
                log4.Error("SNMP Interface isInstallable", exc);
            }
            return agents;
        }
    }
}
