/*
 * Reads an ip, an optional SNMP community and optional CPU and RAM usage limits from the agent's
 * parameters, then passes them to HPRouterFuncs.getHPRouterHealthInfo, which fills in and returns
 * the result. The result's final state is then copied into a summary value. getConfigurations
 * builds one configuration per SNMP-discovered host whose descriptive data matches switch
 * keywords.
 */
using log4net;
using log4net.Config;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.HPRouterHealthAgent
{
    /// <summary>
    /// Checks HP Switch/Router Health via SNMP
    /// </summary>
    [AgentAttribute("HPRouterHealthAgent", "07CCD6F4-BBED-469E-B3B7-D2EEE42E561A", true, Author = "Jane Doe", Version = "6.0.0.0", CreateDate = "29.09.2021", Category = "Network")]
    public class HPRouterHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPRouterHealthAgent));
        private HPRouterFuncs funcs = new HPRouterFuncs();


        /// <summary>
        /// main function of our HP Switch/Router Health Agent
        /// runs the HP Switch/Router Health Check
        /// ip required
        /// community optional
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Without an ip no query is attempted, and the result is returned as Invalid with no
            // summary value.
            if (noArgs())
            {
                result.State = ResultState.Invalid;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                // These defaults stay in effect when a parameter is empty or cannot be read.
                string community = "public";
                int maxCPUUsage = 90;
                int maxRAMUsage = 90;
                
                // Each optional parameter has its own try block, so a bad value such as "abc" for
                // maxCPUUsage leaves only that limit at 90 and the other parameters are still
                // read.
                try
                {
                    if (!isParameterEmpty("community"))
                    { community = Parameter["community"]; }
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("maxCPUUsage")) {maxCPUUsage = int.Parse(Parameter["maxCPUUsage"]); } 
                }
                catch (Exception){  }
                try
                {
                    if (!isParameterEmpty("maxRAMUsage")) { maxRAMUsage = int.Parse(Parameter["maxRAMUsage"]); }
                }
                catch (Exception){}

                // The same result object is passed in and replaced by the returned one, so its
                // state and values come from the health check.
                result = funcs.getHPRouterHealthInfo(ip, community, maxCPUUsage, maxRAMUsage, result);
            }
            catch (Exception ex)
            {
                // Any exception here, from reading ip or from the health check, turns the result
                // into an Error with an unknownInitErr marker.
                log4.Error("HP Router Health, funcs, execute", ex);
                result.Message = $"An unknown error occured during the initialisation of our HP Switch/Router health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            
            // Runs after both success and error, so the summary always mirrors the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Adds configurations automatically for already discovered HP networks hosts
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            // If discovery or matching throws, the configurations collected so far are returned.
            try
            {
                Dictionary<string, DiscoverInfo> discovedHosts = SNMPDiscover.getDiscoverResults();
                foreach (var host in discovedHosts)
                {
                    // Matching is case-insensitive. "procurve" alone is enough, while "aruba" or
                    // "hp" also need "switch": "HP ProCurve" matches, "HP printer" does not.
                    if ((host.Value.Data.ToLower().Contains("aruba") && host.Value.Data.ToLower().Contains("switch")) || (host.Value.Data.ToLower().Contains("procurve") || (host.Value.Data.ToLower().Contains("hp") && host.Value.Data.ToLower().Contains("switch"))))
                    {
                        // The discovered host key appears in the name and becomes the ip setting
                        // read by execute.
                        AgentConfiguration config = new AgentConfiguration(Guid, $"HP Switch/Router Health ({host.Key})", 30);
                        config.addSetting("ip", host.Key);

                        configs.Add(config);
                    }
                }
            }
            catch (Exception) { }            

            return configs;
        }

        /// <summary>
        /// checks if the input is missing
        /// </summary>
        /// <returns></returns>
        private bool noArgs()
        {
            // Only ip is required.
            return isParameterEmpty("ip");
        }


    }
}
