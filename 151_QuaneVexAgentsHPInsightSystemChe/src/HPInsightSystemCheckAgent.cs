/*
 * Runs an HP Insight health check as an agent. execute reads the optional ip, community and
 * perfThresh parameters, falling back to the defaults when they are absent. It passes them with a
 * fresh Result to HPSystemCheckFuns, then appends a summary value carrying the final state.
 * getConfigurations offers one configuration only when a local SNMP read succeeds. The
 * HPSystemCheckFuns instance is kept for the agent's lifetime, so its state carries across execute
 * calls.
 */
using System;
using System.Collections.Generic;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.HPInsightSystemCheckAgent
{

    [AgentAttribute("HPInsightSystemCheckAgent", "AFF69D23-7B54-4547-8107-44356C318554", true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "10.05.2010",
        Category = "Operating System")]
    public class HPInsightSystemCheckAgent : GenericAgent
    {
        private readonly static log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightSystemCheckAgent));

        /// <summary>
        /// Lives as long as the agent, so the success flag inside it persists from one execute call
        /// to the next.
        /// </summary>
        HPSystemCheckFuns funcs = new HPSystemCheckFuns();
        /// <summary>
        /// Executes the Agent.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 1, base.Guid);

            try
            {
                string community = "public";
                int perfThresh = 90;
                string ip = "127.0.0.1";

                // Parameter errors are swallowed here so the defaults above stay in effect; only
                // failures in the check call itself reach the outer catch.
                try
                {
                    //Read Con IP
                    try
                    {
                        if (!base.isParameterEmpty("ip"))
                        {
                            ip = base.Parameter["ip"];
                        }
                    }
                    catch (Exception) { }

                    if (!base.isParameterEmpty("community"))
                    {
                        community = base.Parameter["community"];
                    }
                    if (!base.isParameterEmpty("perfThresh"))
                    {
                        // TryParse writes into perfThresh even when parsing fails, and in that
                        // case it becomes 0.
                        int.TryParse(base.Parameter["perfThresh"], out perfThresh);
                    }
                }
                catch (Exception e2)
                {
                }

                result = funcs.getHPInsightSystemInfo(ip, community, perfThresh, result);

            }
            catch (Exception e)
            {
                log4.Error("HP Insight System Health, init", e);

                result.Message = "An unknown error occured during the initialisation of our HP Insight System check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }
            // Added on every path, including after an initialisation error, so the summary always
            // mirrors result.State at return time.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                System.Net.IPAddress miscIP = null;

                SNMP snmpCon = new SNMP(2);

                // Probes the local host only; if resolving or the SNMP read throws, the catch
                // leaves the list empty and the agent offers no configuration.
                miscIP = SNMP.getIPFromHostName("127.0.0.1");
                string s = snmpCon.getSNMPValue(miscIP, ".1.3.6.1.4.1.232.6.1.3.0");
                AgentConfiguration c = new AgentConfiguration(this.AgentType, "HP Insight System", 5);
                configs.Add(c);
            }
            catch (Exception e)
            {
                log4.Error("HPInsightSystemCheckAgent isInstallable" + e?.ToString());
            }
            return configs;
        }
    }
}
