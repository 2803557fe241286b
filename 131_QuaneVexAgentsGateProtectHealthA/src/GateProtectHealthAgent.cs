/*
 * Runs a health check against a gateway device found by IP address. execute reads thresholds and
 * options from the agent's parameters, fills in defaults for any that are empty, and passes them
 * all to the funcs helper's getGateProtectHealthV2, which returns the result to report. If a parse
 * or the helper throws, the result is marked Critical, and a summary value reflecting the final
 * state is then appended. getRemoteData uses the same helper to fetch tunnels or interfaces and
 * copies each returned key/value pair into a RemoteData object, flagging empty or failed lookups
 * as errors.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.GateProtectHealthAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("GateProtectHealthAgent", "AD880210-E517-4ba0-9773-FC3FC7C5400E", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "11.02.2013", Category = "Network")]
    public class GateProtectHealthAgent : GenericAgent
    {
        /// <summary>
        /// A single helper instance is created with the agent and reused by both execute and
        /// getRemoteData for every device query.
        /// </summary>
        private GateProtectFuncs funcs = new GateProtectFuncs();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GateProtectHealthAgent));

        /// <summary>
        /// Generate a new intance of GateProtectHealthAgent.
        /// </summary>
        public GateProtectHealthAgent()
        {
        }

        /// <summary>
        /// execute of agent generates a result, depending on the outcome of the getGateProtectHealth function
        /// </summary>
        /// <returns>result</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Created before validation so that the early return and the catch branch still have
            // an object to mark.
            Result result = new Result("main", 102, base.Guid);

            // A missing "ip" is the only argument check, and it returns Error before the summary
            // value below is added.
            if (no_arguments())
            {
                result.State = ResultState.Error;
                return result;
            }

            try
            {
                // These defaults apply whenever a parameter is empty; for example, with no
                // maxCPUUsage set, the helper receives 90.
                bool alert_upgrades = false;
                bool use_HA = false;
                string ipAddress = Parameter["ip"];
                string community = "public";
                string interfaces = String.Empty;
                string tunnels = String.Empty;
                int maxRecUpdates = 1;
                int maxCPUUsage = 90;
                int maxRAMUsage = 90;
                int maxDiskUsage = 90;
                int lic_remain_days = 30;

                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }
                if (!isParameterEmpty("useHA"))
                {
                    use_HA = Boolean.Parse(Parameter["useHA"]);
                }

                // Intefaces and Tunnels have to be Strings (instead of bool's)
                if (!isParameterEmpty("usedInterfaces"))
                {
                    // When the parameter is absent, an empty string is passed on to the helper.
                    interfaces = Parameter["usedInterfaces"];
                }
                if (!isParameterEmpty("usedTunnels"))
                {
                    tunnels = Parameter["usedTunnels"];
                }

                if (!isParameterEmpty("maxRecUpdates"))
                {
                    // Int32.Parse throws on non-numeric text such as "abc", which lands in the
                    // catch below and turns the run Critical rather than Error.
                    maxRecUpdates = Int32.Parse(Parameter["maxRecUpdates"]);
                }
                if (!isParameterEmpty("maxCPUUsage"))
                {
                    maxCPUUsage = Int32.Parse(Parameter["maxCPUUsage"]);
                }
                if (!isParameterEmpty("maxRAMUsage"))
                {
                    maxRAMUsage = Int32.Parse(Parameter["maxRAMUsage"]);
                }
                if (!isParameterEmpty("maxDiskUsage"))
                {
                    maxDiskUsage = Int32.Parse(Parameter["maxDiskUsage"]);
                }
                if (!isParameterEmpty("alertUpgrades"))
                {
                    alert_upgrades = Boolean.Parse(Parameter["alertUpgrades"]);
                }
                if (!isParameterEmpty("minLicRemain"))
                {
                    lic_remain_days = Int32.Parse(Parameter["minLicRemain"]);
                }

                // The argument order differs from the reading order above, with maxRecUpdates
                // following the three usage limits; the helper's return value replaces the local
                // result.
                result = funcs.getGateProtectHealthV2(ipAddress, community, use_HA, maxCPUUsage, maxRAMUsage, maxDiskUsage, maxRecUpdates, interfaces, tunnels, alert_upgrades, lic_remain_days, result);
            }
            catch (Exception e)
            {
                // Any exception from parameter parsing or the helper ends up here, is logged at
                // Error level and is reported with the unknownInitErr value.
                log4.Error("Lancom Firewall execute", e);
                result.State = ResultState.Critical;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Lancom firewall agent!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary is added after the catch, so both the success path and the exception
            // path carry it.
            ResultValue summary_value = new ResultValue(result.State);
            result.addValue("summary", summary_value);

            return result;
        }

        /// <summary>
        /// Returns true only when "ip" is empty; no other parameter is required.
        /// </summary>
        private bool no_arguments()
        {
            if (isParameterEmpty("ip"))
                return true;
            return false;
        }

        /// <summary>
        /// Gets the remote data for the given information.
        /// </summary>
        /// <param name="information">Name of the remote data</param>
        /// <returns>The value of the given configuration</returns>
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            string ipAddress = String.Empty;
            string community = "public";

            if (!isParameterEmpty("ip"))
            {
                ipAddress = Parameter["ip"];
            }
            else
            {
                // The error is recorded, but the lookup below still runs with an empty address.
                remoteData.setError("No IP entered");
            }

            if (!isParameterEmpty("community"))
            {
                community = Parameter["community"];
            }

            try
            {
                // Only the exact string "vpn" selects tunnels; any other value, including null,
                // falls through to the interface lookup.
                if (information == "vpn")
                {
                    Dictionary<string, string> tunnels = funcs.getIPSecS2STunnels(ipAddress, community);
                    // An empty dictionary is reported as an error rather than as an empty success.
                    if (tunnels.Count == 0)
                    {
                        remoteData.setError("No tunnels found");
                    }
                    else
                    {
                        foreach (var data in tunnels)
                        {
                            remoteData.addValue(data.Key, data.Value);
                        }
                    }
                }
                else
                {
                    Dictionary<string, string> interfaces = funcs.getInterfaces(ipAddress, community);
                    if (interfaces.Count == 0)
                    {
                        remoteData.setError("No interfaces found");
                    }
                    else
                    {
                        foreach (var data in interfaces)
                        {
                            remoteData.addValue(data.Key, data.Value);
                        }
                    }
                }   
            }
            catch (Exception e)
            {
                // Failures here are logged only at Debug level, unlike execute, which logs at
                // Error.
                log4.Debug("Lancom Firewall, remoteData", e);
                remoteData.setError("Could not receive data!!");
            }

            return remoteData;
        }
    }
}
