/*
 * Runs a health check on a Lancom access point and offers ready-made configurations for discovered
 * devices. On execute, it reads the ip, community, lancomType and maxTemp parameters, filling in
 * defaults where they are empty. The check itself is passed to LancomAPHealthFuncs, which fills
 * and returns the Result. getConfigurations builds one configuration for each matching entry in
 * the SNMPDiscover results.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.LancomAPHealthAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("LancomAPHealthAgent", "A273B9EC-6919-4E96-8DCB-55CC0DB47C93", true, Category = "Network", Version = "6.0.0.0", Author = "Alex Example", CreateDate = "12.02.2020")]
    public class LancomAPHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomAPHealthAgent));

        private LancomAPHealthFuncs funcs = new LancomAPHealthFuncs();

        public override Result execute()
        {
            var result = new Result("main", 101, Guid);

            // Without an ip the agent returns Unknown at once, and no summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string ipAdr = Parameter["ip"];
                // The community falls back to "public" unless a non-empty community parameter is
                // given.
                string community = "public";
                string lancomType = string.Empty;

                if (!isParameterEmpty("lancomType"))
                {
                    lancomType = Parameter["lancomType"];
                }

                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                int maxTemp = 50;
                if (!isParameterEmpty("maxTemp"))
                {
                    // A non-numeric maxTemp makes int.Parse throw, so the run ends in the Critical
                    // branch below.
                    maxTemp = int.Parse(Parameter["maxTemp"]);
                }

                // The returned Result replaces the local one, so its state is the one the summary
                // reports.
                result = funcs.getLancomAPHealthInfo(ipAdr, community, maxTemp, lancomType, result);
            }
            catch (Exception e)
            {
                log4.Error("Lancom AP Health, execute", e);
                result.State = ResultState.Critical;
                result.Message = "An unknown error has occured during the initialisation of our Lancom health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary is added on both the success and the error path and mirrors the final
            // state.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("result: " + result);
            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var list = new List<AgentConfiguration>();

            try
            {
                foreach (var item in Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    // The match ignores case, so data containing "LANCOM" is also picked up.
                    if (item.Value.Data.ToLower().Contains("lancom"))
                    {
                        string host = item.Key;

                        // If the hostname is too long, cut it down.
                        if (host.Length > 15)
                        {
                            // Only the display name is shortened. For example, a 20-character key
                            // keeps its first 15 characters there, while the ip setting keeps the
                            // full key.
                            host = host.Substring(0, 15);
                        }

                        var conf = new AgentConfiguration(AgentType, "Lancom AP Health (" + host + ")", 30);

                        conf.addSetting("ip", item.Key);

                        list.Add(conf);
                    }
                }
            }
            catch (Exception e)
            {
                // Configurations added before the exception are still returned.
                log4.Error("SNMP Bandwidth isInstallable", e);
            }

            return list;
        }
    }
}
