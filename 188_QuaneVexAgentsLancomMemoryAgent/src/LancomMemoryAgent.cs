/*
 * Runs a free-memory check against a network device over SNMP, and offers ready-made
 * configurations for devices found by SNMP discovery. execute checks the ip and freeMemory
 * parameters, picks the community string, hands the work to
 * LancomMemoryFuncs.getLancomMemoryInformation, and then adds a summary value that mirrors the
 * final state. The single funcs instance lives as long as the agent, so its failure counter
 * carries over between execute calls.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.LancomMemoryAgent
{
    [DataTypes.Agents.Agent("LancomMemoryAgent", "3C5E43FC-46CF-45d5-9E36-5A959C192C96", true,
        Author = "Alex Sample", Version = "1.0", CreateDate = "13.11.2008", Category = "Network")]
    public class LancomMemoryAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Held per agent so that the counter of consecutive missing readings inside it survives
        /// from one execute call to the next.
        /// </summary>
        private LancomMemoryFuncs funcs = new LancomMemoryFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomMemoryAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Without both ip and freeMemory no check is attempted, and the result reports
            // NotImplemented rather than Failed.
            if (no_arguments())
            {
                result.State = ResultState.NotImplemented;
                return result;
            }

            int freeMemory = 10; //percent
            try
            {
                int.TryParse(Parameter["freeMemory"], out freeMemory);

                //IP
                string ip = Parameter["ip"];
                // Used when the community parameter is empty or reading it throws; the inner catch
                // keeps a missing key from aborting the whole check.
                string community = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                        community = Parameter["community"];
                }
                catch (Exception)
                { }


                result = funcs.getLancomMemoryInformation(ip, freeMemory, community, result);
            }
            catch (Exception e)
            {
                log4.Error("Lancom Memory , execute ",e);
                result.Message = "An unknown error occured during the initialisation of our Lancom Memory check.";
                result.State = ResultState.Failed;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }
                // Added on every path, including the failure branch above, so the summary always
                // reflects the state the check left behind.
                result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments()
        {
            if (isParameterEmpty("ip") || isParameterEmpty("freeMemory"))
                return true;

            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            try
            {
                foreach (KeyValuePair<string, Helpers.SNMPDiscover.DiscoverInfo> kvp in Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    if (kvp.Value.Data.Contains("LANCOM"))
                    {
                        AgentConfiguration config = new AgentConfiguration(AgentType, "Lancom Memory (" + kvp.Key + ")", 30);
                        config.addSetting("ip", kvp.Key);
                        result.Add(config);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Memory isInstallable", e);
            }
            return result;
        }

    }
}
