/*
 * Plugs the temperature check into the agent framework. execute builds a Result, takes optional ip
 * and community parameters over the defaults of the local address and public, and hands the work
 * to one HPInsightTempFuncs instance. getConfigurations offers one configuration only when a probe
 * get against the local SNMP agent succeeds. Both methods log exceptions instead of rethrowing
 * them.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.HPInsightTemperatureCheckAgent
{
    [AgentAttribute("HPInsightTemperatureCheckAgent", "4384DCFE-C0BF-4da6-9BED-3D644364D7E5", true,
       Author = "Alex Sample", Version = "1.0", CreateDate = "10.05.2010", Category = "Operating System")]
    public class HPInsightTemperatureCheckAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightTemperatureCheckAgent));

        /// <summary>
        /// There is one instance per agent, so its success flag carries over between execute calls
        /// and changes how later local failures are reported.
        /// </summary>
        private HPInsightTempFuncs funcs = new HPInsightTempFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                String community = "public";
                int maxTemp = -1;
                string ip = "127.0.0.1";
                //*************ip
                try
                {
                    // Each parameter lookup has its own empty catch, so a failed lookup keeps the
                    // default and the other parameter is still read.
                    if (!isParameterEmpty("ip"))
                    {
                        ip = base.Parameter["ip"];
                    }
                }
                catch (Exception) { }
                //*************community
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = base.Parameter["community"];
                    }
                }
                catch (Exception) { }

                // The same Result is filled in and returned, so values added there come before the
                // summary.
                result = funcs.getHPInsightTempInfo(ip, community, maxTemp, result);

            }
            catch (Exception e)
            {
                log4.Error("HP Insight Temp Health, init", e);
                result.Message = "An unknown error occured during the initialisation of our HP Insight Temp check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // Runs after both the normal and the catch path, so the summary mirrors the final
            // state, including a Critical set by the catch.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                global::QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new global::QuaneVex.Agent.Common.SnmpWrapper.SNMP(2);
                System.Net.IPAddress ip_addr = SNMP.getIPFromHostName("127.0.0.1");

                // Any exception from this probe skips the Add, which leaves the list empty, so no
                // configuration is offered.
                snmp.getSNMPValue(ip_addr, ".1.3.6.1.4.1.232.6.2.6.1.0");

                AgentConfiguration aConf = new AgentConfiguration(AgentType, "HP Insight Temperature ", 5);
                list.Add(aConf);
            }
            catch (Exception exp)
            {
                log4.Error("HPInsightTemperatureCheckAgent isInstallable" + exp);
            }
            return list;
        }
    }
}
