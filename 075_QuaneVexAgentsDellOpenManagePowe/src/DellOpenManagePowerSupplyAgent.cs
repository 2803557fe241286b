/*
 * Runs a health check of the Dell OpenManage power supplies through SNMP and reports it as a
 * Result. execute reads two optional parameters and falls back to defaults. It hands them to the
 * DellPowerSupplyFuncs instance, which fills in the result and returns it, and then adds a summary
 * value that matches the final state. getConfigurations offers its single power-supply
 * configuration only when a local SNMP read of the combined power-supply status succeeds.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;

namespace QuaneVex.Agents.DellOpenManagePowerSupplyAgent
{
    [Agent("DellOpenManagePowerSupplyAgent", "BCBF8068-F54F-43e3-9F66-A87146CE3D48", true, Author = "Jane Doe", Version = "1.0",
          CreateDate = "05.06.2012", Category = "Operating System")]
    public class DellOpenManagePowerSupplyAgent : Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DellOpenManagePowerSupplyAgent));

        /// <summary>
        /// One instance lives as long as the agent, so the success flag it keeps carries over from
        /// one execute call to the next.
        /// </summary>
        private DellPowerSupplyFuncs funcs = new DellPowerSupplyFuncs();

        /// <summary>
        /// Execute Point
        /// </summary>
        /// <returns></returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, this.Guid);

            try
            {
                bool redundancyIgnored = false;
                string community = "public"; 
                
                // The parameter is read only when it is supplied; a value TryParse
                // cannot read leaves redundancyIgnored false.
                if (!isParameterEmpty("ignoreRedundancyFailures"))
                {
                    Boolean.TryParse(this.Parameter["ignoreRedundancyFailures"], out redundancyIgnored);
                }

                // Any exception while reading the community parameter is swallowed, so the default
                // community stays and the check still runs.
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = this.Parameter["community"];
                    }
                }
                catch { }

                // If this call throws, the catch below still works on the object that was passed
                // in, which the call may already have partly filled.
                result = this.funcs.getPowerSupplyInformation(redundancyIgnored, community, result);
            }
            catch (Exception e)
            {
                log4.Error("Dell PS, execute", e);
                result.Message = "An unknown error occured during the initialisation of our Dell OpenManage PS Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Added on every path after the error handling, so the summary matches the state the
            // caller finally sees.
            result.addValue("summary", new ResultValue(result.State));
            return result;

        }

        /// <summary>
        /// Get possible Configurations for Agent
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            
            try
            {
                // A probe read on the loopback address whose value is ignored; only whether it
                // throws decides if the configuration is offered, and a failure returns an empty
                // list.
                SNMP snmp = new SNMP(2);
                snmp.getSNMPValue(IPAddress.Parse("127.0.0.1"), DellPowerSupplyFuncs.POWER_SUPPLY_CMB);

                AgentConfiguration ac = new AgentConfiguration(base.AgentType, "Dell Power Supply Status", 5);
                configurations.Add(ac);
            }
            catch (Exception e)
            {
                log4.Error("DellOpenManagePS isInstallable" + e);
            }

            return configurations;
        }
    }
}
