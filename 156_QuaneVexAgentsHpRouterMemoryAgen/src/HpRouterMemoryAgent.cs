/*
 * Exposes the HP router memory check as an agent. execute reads the ip, freeMemory and optional
 * community parameters and passes them to HPRouterMemFuncs. getConfigurations proposes default
 * checks for SNMP-discovered devices whose description looks like an HP switch.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using log4net;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.HpRouterMemoryAgent
{
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("HpRouterMemoryAgent", "8D722C04-B1F4-4789-9F52-A3E2DA8BE0BB", true, Author = "Alex Example", Version = "1.0", CreateDate = "18.11.2010", Category = "Network")]
    public class HpRouterMemoryAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HpRouterMemoryAgent));

        /// <summary>
        /// Holds no state between calls, so one instance serves every execute call of this agent.
        /// </summary>
        private HPRouterMemFuncs funcs = new HPRouterMemFuncs();

        /// <summary>
        /// freeMemory is passed on as the usage limit in percent; a non-numeric value makes
        /// int.Parse throw, which the catch turns into an ERROR result.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // With ip or freeMemory missing the result is UNKNOWN, has no message and no summary
            // value.
            if (noArgs())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }
            try
            {
                String ip = Parameter["ip"];
                int maxUsage = int.Parse(Parameter["freeMemory"]);
                // Falls back to "public" when no community is configured or the parameter check
                // itself throws.
                String community = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception) { }
                result = funcs.getHPRouterMemoryInfo(ip, community, maxUsage, result);
            }
            catch (Exception e)
            {
                log4.Error("HP Router Memory, funcs, unknown init error", e);
                result.Message = "An unknown error occured during the execution of our HP Switch/Router memory check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }
            // The summary mirrors the final state after both the success and the error path.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool noArgs()
        {
            return isParameterEmpty("ip") || isParameterEmpty("freeMemory");
        }

        public override System.Collections.Generic.List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                foreach (KeyValuePair<string, QuaneVex.Agents.Helpers.SNMPDiscover.DiscoverInfo> row in QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    // Case-insensitive match, e.g. "HP ProCurve Switch 2810" matches on "procurve"
                    // alone, and "HP 1920 Switch" matches on both "hp" and "switch".
                    if (row.Value.Data.ToLower().Contains("procurve") || (row.Value.Data.ToLower().Contains("hp") && row.Value.Data.ToLower().Contains("switch")))
                    {
                        AgentConfiguration hpRouterMemConfig = new AgentConfiguration(Guid, "HP Switch Memory (" + row.Key + ")", 30);
                        hpRouterMemConfig.addSetting("ip", row.Key);
                        // New configurations start with an 80% usage limit.
                        hpRouterMemConfig.addSetting("freeMemory", "80");
                        configurations.Add(hpRouterMemConfig);
                    }
                }
            }
            catch (Exception)
            {
            }
            return configurations;
        }
    }
}
