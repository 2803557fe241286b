/*
 * Registers a monitoring agent that checks Lenovo Flex hardware health over SNMP and builds
 * configurations for such devices from SNMP discovery results. execute reads the connection and
 * threshold parameters, falls back to defaults where they are absent or unparsable, and hands them
 * with the result object to LenovoFlexHealthAgentFuncs.getLenovoHealth. The returned result gets a
 * summary value that mirrors its final state. getConfigurations creates one configuration for each
 * discovered device whose data mentions Lenovo Flex.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using System;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using log4net;

namespace QuaneVex.Agents.LenovoFlexHealthAgent
{
    [AgentAttribute("LenovoFlexHealthAgent", "2FF8786E-881A-4A37-ABF5-B2E90D4FBDDC",
        true, Author = "Alex Example", Version = "1.0",
        CreateDate = "29.07.2020", Category = "Hardware")]
    public class LenovoFlexHealthAgent : GenericAgent
    {
        #region none

        // create logger
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(LenovoFlexHealthAgent));

        #endregion

        #region vars

        // helper classes
        private LenovoFlexHealthAgentFuncs funcs = new LenovoFlexHealthAgentFuncs();

        #endregion

        #region exec

        public override Result execute()
        {
            // create result
            Result result = new Result("main", 101, Guid);

            // check parameters
            if (noArgs())
            {
                // A missing ip ends the run as Critical before any summary value is added.
                result.State = ResultState.Critical;
                return result;
            }

            // main area
            try
            {
                #region check Parameters

                var ip = Parameter["ip"];
                var community = "public";
                // A failed lookup is swallowed so the default community "public" stays in use.
                try
                {
                    if (!isParameterEmpty("community")) { community = Parameter["community"]; }
                }
                catch (Exception) { }
                var snmpVers = 1;
                try
                {
                    // A non-numeric value such as "v2" fails int.Parse and leaves version 1.
                    if (!isParameterEmpty("snmpVers")) { snmpVers = int.Parse(Parameter["snmpVers"]); }
                }
                catch (Exception) { }
                var maxSysTemp = 45.0;
                try
                {
                    // int.Parse accepts only whole numbers, so a value like "45.5" throws and the
                    // default of 45.0 is kept.
                    if (!isParameterEmpty("maxSysTemp")) { maxSysTemp = int.Parse(Parameter["maxSysTemp"]); }
                }
                catch (Exception) { }

                #endregion

                // get our funcs results
                result = funcs.getLenovoHealth(ip, community, snmpVers, maxSysTemp, result);
            }
            catch (Exception ex)
            {
                log4.Error($"Lenovo Flex Health, funcs, unknown init error", ex);
                // Any exception escaping the parameter reading or the health check downgrades the
                // result to Warning instead of failing the agent.
                result.Message = $"An unknown error occured during the initialisation of our Agfeo Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
                result.State = ResultState.Warning;
            }

            // add summary
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        // check if all input is there
        private bool noArgs()
        {
            return (isParameterEmpty("ip"));
        }

        #endregion

        #region autodiscover

        public override List<AgentConfiguration> getConfigurations()
        {
            // create return list
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                // get available discover results
                Dictionary<string, DiscoverInfo> DIs = SNMPDiscover.getDiscoverResults();
                // loop discover directions and look for name
                foreach (var DI in DIs)
                {
                    // The match ignores case, so "LENOVO Flex System" qualifies; the dictionary
                    // key serves as the device IP.
                    if (DI.Value.Data.ToLower().Contains("lenovo flex"))
                    {
                        // create configuration
                        var conf = new AgentConfiguration(AgentType, $"Lenovo Flex ({DI.Key})", 30);

                        conf.addSetting("ip", DI.Key);

                        // add configuration to list
                        list.Add(conf);
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the devices already matched are still returned.
                log4.Error($"Lenovo Flex configuration", ex);
            }

            return list;
        }


        #endregion
    }
}
