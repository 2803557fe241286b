/*
 * Runs an SNMP health check against a Lancom device and also offers lists and suggested
 * configurations for setting one up. execute reads the device address and optional settings from
 * the inherited parameter map and fills in defaults. It then passes them, with a preset result, to
 * the shared funcs helper, which performs the check and returns the result. getRemoteData uses the
 * same helper to list access points, interfaces or VPN tunnels, and both methods need the "ip"
 * parameter. getConfigurations reads no parameters and proposes one configuration per SNMP
 * discovery entry whose data mentions "lancom".
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.LancomHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("LancomHealthAgent", "7A386719-1802-4206-BB4D-ED765E219380", true, Version = "6.0.0.0", Author = "Jane Doe", Category = "Network", CreateDate = "12.02.2020")]
    public class LancomHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomHealthAgent));

        /// <summary>
        /// One helper instance serves every SNMP query made by execute and getRemoteData for the
        /// lifetime of this agent object.
        /// </summary>
        private LancomHealthFuncs funcs = new LancomHealthFuncs();

        public override Result execute()
        {
            // The result is named "main", has value 100 and is tied to this agent's Guid. funcs
            // receives it and returns the object used from then on, so the local variable is
            // replaced by whatever funcs hands back.
            var result = new Result("main", 100, Guid);
            // Without an ip the check returns at once with state Unkown and, unlike every other
            // path, without a "summary" value.
            if (no_arguments())
            {
                result.State = ResultState.Unkown;
                return result;
            }
            try
            {
                string IP = base.Parameter["ip"];
                // These are the defaults when a parameter is empty: community "public", SNMP port
                // 161, empty selection strings, both ignore flags false, and connection mode true.
                string Community = "public";
                string VPNListString = string.Empty;
                string InterfaceListString = string.Empty;
                string SelectedOptionalTests = string.Empty;
                string IgnoredAPs = string.Empty;

                bool IgnoreDSLState = false;
                bool IgnoreReadyState = false;
                bool ConnectionMode = true;

                int Port = 161;

                if (!base.isParameterEmpty("community"))
                {
                    Community = base.Parameter["community"];
                }
                if (!base.isParameterEmpty("port"))
                {
                    // int.Parse throws on text such as "abc". The outer catch then marks the whole
                    // check as Error instead of falling back to 161.
                    Port = int.Parse(base.Parameter["port"]);
                }
                if (!base.isParameterEmpty("selectedVPNs"))
                {
                    VPNListString = base.Parameter["selectedVPNs"];
                }
                if (!base.isParameterEmpty("selectedInterfaces"))
                {
                    InterfaceListString = base.Parameter["selectedInterfaces"];
                }
                if (!base.isParameterEmpty("optionalTests"))
                {
                    SelectedOptionalTests = base.Parameter["optionalTests"];
                }
                if (!base.isParameterEmpty("ignoreDslState"))
                {
                    // TryParse leaves the flag false on text it cannot parse, such as "yes". Only
                    // values bool accepts, like "true" or "TRUE", turn it on.
                    bool.TryParse(base.Parameter["ignoreDslState"], out IgnoreDSLState);
                }
                try
                {
                    if (!base.isParameterEmpty("ignoreReadyState"))
                    {
                        bool.TryParse(base.Parameter["ignoreReadyState"], out IgnoreReadyState);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (!base.isParameterEmpty("connectionMode"))
                    {
                        // Only the exact, case-sensitive text "positive" keeps ConnectionMode
                        // true. Any other non-empty value, including "Positive", sets it to false.
                        if (base.Parameter["connectionMode"].Equals("positive"))
                        {
                            ConnectionMode = true;
                        }
                        else
                        {
                            ConnectionMode = false;
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (!base.isParameterEmpty("ignoredAPs"))
                {
                    IgnoredAPs = base.Parameter["ignoredAPs"];
                }

                // Arguments are passed by position, and several of them are plain strings. Their
                // order must match getLancomHealthInfo's parameter list, or values would be
                // swapped without any compile error.
                result = funcs.getLancomHealthInfo(IP, Community, VPNListString, InterfaceListString, SelectedOptionalTests, IgnoreDSLState, IgnoreReadyState, Port, IgnoredAPs, ConnectionMode, result);
            }
            catch (Exception ex)
            {
                log4.Error("Lancom Health, execute", ex);
                result.State = ResultState.Error;
                result.Message = "An unknown error has occured during the initialisation of our Lancom health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary copies the final state and is added on both the success and the error
            // path, after funcs may have set that state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments()
        {
            return base.isParameterEmpty("ip");
        }

        /// <summary>
        /// information picks which list is fetched. Only "ignoredAPs" and "interfaces" are matched
        /// by name; any other value, including null, falls through to listing tunnels.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            var result = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    result.setError("Not all parameters are filled out!");
                    return result;
                }
                string IP = base.Parameter["ip"];
                string Community = "public";
                if (!base.isParameterEmpty("community"))
                {
                    Community = base.Parameter["community"];
                }

                switch (information)
                {
                    case "ignoredAPs":
                        {
                            Dictionary<string, string> ignoredAPs = funcs.getAvailableAPs(IP, Community, 2);
                            // An empty dictionary is reported as an error rather than as an empty
                            // success.
                            if (ignoredAPs.Count > 0)
                            {
                                foreach (var ap in ignoredAPs)
                                {
                                    result.addValue(ap.Key, ap.Value);
                                }
                            }
                            else
                            {
                                result.setError("No APs found!");
                            }
                            break;
                        }
                    case "interfaces":
                        {
                            Dictionary<string, string> interfaces = funcs.getAvailableInterfaces(IP, Community, 2);
                            if (interfaces.Count > 0)
                            {
                                foreach (KeyValuePair<string, string> i in interfaces)
                                {
                                    result.addValue(i.Key, i.Value);
                                }
                            }
                            else
                            {
                                result.setError("No interfaces found!");
                            }
                            break;
                        }
                    default:
                        {
                            Dictionary<string, string> vpnTunnel = funcs.getAvailableTunnel(IP, Community, 2);
                            if (vpnTunnel.Count > 0)
                            {
                                foreach (var vpn in vpnTunnel)
                                {
                                    result.addValue(vpn.Key, vpn.Value);
                                }
                            }
                            else
                            {
                                result.setError("No tunnels found!");
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged at Debug level, not Error as in execute, and the caller
                // gets only a generic message.
                log4.Debug("Lancom Health, remote data", ex);
                result.setError("Failed to get remote data!");
            }
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                Dictionary<string, DiscoverInfo> discoverResults = SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> item in discoverResults)
                {
                    // ToLower makes the match case-insensitive, so "LANCOM" or "Lancom" in the
                    // discovery data both qualify. An exception thrown inside the loop ends it,
                    // but configurations added before it are still returned.
                    if (item.Value.Data.ToLower().Contains("lancom"))
                    {
                        string hostLabel = item.Key;
                        if (hostLabel.Length > 15)
                        {
                            hostLabel = hostLabel.Substring(0, 15);
                        }
                        AgentConfiguration agentConfiguration = new AgentConfiguration(base.AgentType, "Lancom Health (" + hostLabel + ")", 30);
                        agentConfiguration.addSetting("ip", item.Key);
                        configurations.Add(agentConfiguration);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SNMP Bandwidth isInstallable", ex);
            }
            return configurations;
        }
    }
}
