/*
 * Runs a CPU-load check against one network device and offers ready-made configurations for
 * devices found by SNMP discovery. execute requires the ip and cpuUsage parameters and takes an
 * optional community. It passes these, together with the Result it created, to
 * LancomCpuFuncs.getLancomCPUInformation, which fills in the state, values and message. On every
 * path past the argument check, a summary value mirroring the final state is appended before
 * returning. getConfigurations builds one configuration for each discovery entry whose data
 * contains "LANCOM".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.LancomRouterAgent
{
    [AgentAttribute( "LancomCpuAgent", "64D69F8B-5641-4ea1-90CF-811B5DDC356E", true,
           Author = "John Sample",
           Version = "1.0",
           CreateDate = "02.09.2008",
           Category = "Network")]
    public class LancomCpuAgent : GenericAgent
    {
        private LancomCpuFuncs funcs = new LancomCpuFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LancomCpuAgent));
    
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
        	// A missing ip or cpuUsage ends the check at once with userFailure, before any network
        	// work and without a summary value.
        	if( no_arguments() ) {
        		result.State = ResultState.userFailure;
        		return result;
        	}
        	
            int cpuUsage = 90;
            try {
                // The parsed cpuUsage is the threshold; the check fails only when the measured
                // load is strictly above it.
                int.TryParse(Parameter["cpuUsage"], out cpuUsage);
                string ip = Parameter["ip"];
                string community = "public";
                // Any exception while probing the optional community is swallowed, so the check
                // still runs with "public".
                try {
                	if (!isParameterEmpty("community")) {
                        community = Parameter["community"];
                    }
                } catch (Exception) { }
                // The same Result object comes back, now carrying state, message and values from
                // the SNMP check.
                result = funcs.getLancomCPUInformation(ip, cpuUsage, community, result);
            }
            catch (Exception e) {
                log4.Error("Lancom CPU , execute ", e);
                result.Message = "An unknown error occured during the initialisation of our Lancom CPU check.";
                result.State = ResultState.failure;
                result.addValue("unknownInitErr", new ResultValue(ResultState.failure));
            }
              
            // The summary copies whatever state the check or the catch above left, so callers can
            // read one value for the overall outcome.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Only ip and cpuUsage are mandatory; community is left out because execute falls back to
        /// a default.
        /// </summary>
        public bool no_arguments() {
        	if( isParameterEmpty("ip") || 
                isParameterEmpty("cpuUsage")) {
        		return true;
        	}
        	return false;
        }
        
        public override string getList(string information){
            throw new NotSupportedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try {
		        Dictionary<string, QuaneVex.Agents.Helpers.SNMPDiscover.DiscoverInfo> discoverResults = QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults();
		        foreach (KeyValuePair<string, QuaneVex.Agents.Helpers.SNMPDiscover.DiscoverInfo> discoverResult in discoverResults)
		        {
					// Contains is an ordinal, case-sensitive test, so data that holds only a
					// lower-case spelling is not picked up.
					if (discoverResult.Value.Data.Contains("LANCOM")) {
						// The discovery key is used both as the suffix of the display name and as
						// the ip setting.
						AgentConfiguration procConfig = new AgentConfiguration(this.AgentType, "Lancom CPU (" + discoverResult.Key + ")", 30);
			            procConfig.addSetting("ip", discoverResult.Key);
			            configs.Add(procConfig);
						
					}
                }
            }
            catch (Exception e) {
                // Configurations collected before the exception are still returned rather than
                // discarded.
                log4.Error("Lancom isInstallable", e);
            }
            return configs;
        }

    }
}
