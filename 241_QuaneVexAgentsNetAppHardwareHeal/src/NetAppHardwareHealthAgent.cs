/*
 * Runs the NetApp hardware health check as a framework agent and supplies configuration and
 * dropdown data for it. execute reads the ip, community, thresholds and optional ignore lists from
 * the parameters, hands them to getNetAppInformation and appends a summary value that mirrors the
 * final state. getRemoteData answers volume, port and raid queries with entries from the same
 * helper, and getConfigurations proposes one configuration per discovered device that reports
 * itself as NetApp. All three share one helper instance held by the agent.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.NetAppHardwareHealthAgent
{
    [AgentAttribute("NetAppHardwareHealthAgent", "D98B98D2-3145-4BA1-9E40-AE43A272CA2C", true, Author = "Alex Example", Version = "1.0", CreateDate = "16.08.2016", Category = "Network")]
    public class NetAppHardwareHealthAgent : GenericAgent
    {
        private NetAppHardwareFuncs funcs = new NetAppHardwareFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetAppHardwareHealthAgent));

        /// <summary>
        /// Hauptbenutzung: Dem Agenten kann eine IP-Adresse als "public String IP_ADDRESS" übergeben werden.
        /// Als Ergebnis teilt der Agent mit, ob die Festplatten einen Status haben.
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            // This result is returned unless the successful path replaces it with the object that
            // getNetAppInformation returns.
            Result mother_result = new Result("main", 101, Guid);

            string ip = string.Empty;
            string community = "public";
            int minPercent = 10;
            int minFreeVol = 10;
            string ignoredVols = string.Empty;
            string ignoredPorts = string.Empty;
            string ignoredRaids = string.Empty;

            //check if parameter are given/ otherwise Error
            if (no_arguments())
            {
                // A missing ip only marks the result as Error; execution still continues into the
                // try below with whatever the ip parameter holds.
                mother_result.State = ResultState.Error;
            }

            try
            {
                ip = Parameter["ip"];

                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                if (!isParameterEmpty("minPercent"))
                {
                    // TryParse writes 0 on failure, so an unparsable value replaces the default of
                    // 10 with 0 instead of keeping it.
                    Int32.TryParse(Parameter["minPercent"], out minPercent);
                }

                if (!isParameterEmpty("minFreeVol"))
                {
                    Int32.TryParse(Parameter["minFreeVol"], out minFreeVol);
                }

                //But check for new optional parameter.
                try
                {
                    // Each optional ignore list has its own try, so a failure reading one leaves
                    // it as an empty string without affecting the others.
                    if (!isParameterEmpty("ignoredVol")) { ignoredVols = Parameter["ignoredVol"]; }
                }
                catch { } // Do nothing for now, because new parameter.. here for

                try
                {
                    if (!isParameterEmpty("ignoredPort")) { ignoredPorts = Parameter["ignoredPort"]; }
                }
                catch { } // Do nothing for now, because new parameter.. here for

                try
                {
                    if (!isParameterEmpty("ignoredRaids")) { ignoredRaids = Parameter["ignoredRaids"]; }
                }
                catch { } // Do nothing for now, because new parameter.. here for

                // The returned Result replaces mother_result, so the summary below reflects the
                // state that the check produced.
                mother_result = funcs.getNetAppInformation(ip, community, minPercent, ignoredVols, minFreeVol, ignoredPorts, ignoredRaids, mother_result);
            }
            catch (Exception e)
            {
                log4.Error("NetApp Hardware health main", e);
                // Any exception from the parameter reads or the check ends here with state
                // Critical and a fixed message, which overrides an earlier Error.
                mother_result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                mother_result.Message = "Unknown error occured during the initialisation of our NetApp Hardware health check!";
                mother_result.State = ResultState.Critical;
            }

            // The summary is added on both paths and carries the final overall state.
            ResultValue summary = new ResultValue(mother_result.State);

            mother_result.addValue("summary", summary);
            return mother_result;
        }

        /// <summary>
        /// no arguments given
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // Only the ip parameter is required; community, thresholds and ignore lists all have
            // defaults.
            if (isParameterEmpty("ip")) { return true; }
            return false;
        }

        /// <summary>
        /// Interface for Monitor with Remote data for dropdown GUI elements
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            // An empty ip records an error, but the switch still runs with an empty address. An
            // unrecognised information key leaves the dictionary empty and yields "No entries
            // found!". Exceptions from the helpers, including those rethrown by getPortStates,
            // become a generic error.
            RemoteData result = new RemoteData();

            string ip = string.Empty;
            string community = "public";

            Dictionary<string, string> toReturn = new Dictionary<string, string>();

            try
            {
                if (!isParameterEmpty("ip")) { ip = Parameter["ip"]; }
                else { result.setError("No IP entered"); }

                if (!isParameterEmpty("community")) { community = Parameter["community"]; }

                switch (information)
                {
                    case "volumes":
                        toReturn = funcs.getVolumeNames(ip, community);
                        break;

                    case "ports":
                        toReturn = funcs.getPortStates(ip, community);
                        break;

                    case "raids":
                        toReturn = funcs.getRaidStates(ip, community);
                        break;
                }

                // For raids, a successful walk never reaches this branch, because getRaidStates
                // always adds its "ignore all" entry.
                if (toReturn.Count == 0)
                {
                    result.setError("No entries found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> kvp in toReturn)
                    {
                        result.addValue(kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception)
            {
                result.setError("Error getting remote data");
            }

            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();

            try
            {
                // Only hosts whose discovery data contains "netapp" in any letter case get a
                // configuration, named after the host key and using that key as the ip setting.
                Dictionary<String, DiscoverInfo> snmpdiscoverresult = SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> discoverInfo in snmpdiscoverresult)
                {
                    if (discoverInfo.Value.Data.ToLower().Contains("netapp"))
                    {
                        AgentConfiguration conf = new AgentConfiguration(AgentType, "Netapp Health (" + discoverInfo.Key + ")", 30);
                        conf.addSetting("ip", discoverInfo.Key);
                        result.Add(conf);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the loop is logged, and the configurations built so
                // far are still returned.
                log4.Error("Netapp isInstallable", ex);
            }
            return result;
        }
    }
}
