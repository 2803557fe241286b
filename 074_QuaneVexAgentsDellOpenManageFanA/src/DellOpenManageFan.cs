/*
 * Defines the Dell status codes used to decode SNMP readings and the agent class that runs the fan
 * check. execute reads two optional parameters and passes them, with a fresh Result, to a
 * DellFanFuncs instance kept for the agent's lifetime, then appends a summary value.
 * getConfigurations offers a configuration only when a local SNMP read of the cooling-device
 * status succeeds.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.DellOpenManageFanAgent
{
    /// <summary>
    /// Numeric values match the status codes the SNMP reads return; parsed integers are cast
    /// straight to these members.
    /// </summary>
    public enum DellState
    {
        Other = 1,
        Unknown = 2,
        OK = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    }

    /// <summary>
    /// Codes for the redundancy OIDs; Full and Unknown are the values the checks let pass.
    /// </summary>
    public enum DellRedundancyState
    {
        Other = 1,
        Unknown = 2,
        Full = 3,
        Degraded = 4,
        Lost = 5,
        NotRedundant = 6,
        RedundancyOffline = 7
    }

    public enum DiscreteReading {
        IsGood= 1,
        IsBad=2
    }

    [AgentAttribute("DellOpenManageFanAgent", "A7D72FE3-6ED7-45fa-9506-E9B36573F2FD", true, Author="Alex Sample", Version="1.0", CreateDate="05.06.2012",Category="Operating System")]
    public class DellOpenManageFanAgent :  QuaneVex.Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Kept per agent instance, so its snmpSuccessfull flag persists across execute calls.
        /// </summary>
        private DellFanFuncs funcs = new DellFanFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DellOpenManageFanAgent));


        // random GUID:A7D72FE3-6ED7-45fa-9506-E9B36573F2FD


        #region GenericAgent Member
        public override QuaneVex.DataTypes.Agents.Result execute()
        {   // this function is called when an agent needs to do work
            // store every variables you agent work should have done
            DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);

            try
            {
                bool ignoreRedundacies = false;
                // Used when the community parameter is empty or reading it throws.
                string community = "public";
                if (!isParameterEmpty("ignoreRedundancyFailures"))
                {
                    // A value TryParse cannot read, such as "yes", leaves the flag false, so
                    // redundancy failures count as errors.
                    Boolean.TryParse(Parameter["ignoreRedundancyFailures"], out ignoreRedundacies);
                }
                try
                {
                    if (!isParameterEmpty("community"))
                        community = Parameter["community"];
                }
                catch { /*Ignore if no community found, use default*/ }


                result=funcs.getFanHealth(ignoreRedundacies, community,result );
                
            }
            catch (Exception ex)
            {
                log4.Error("Dell FAN Health,  init", ex);
                result.Message = "An unknown error occured during the initialisation of our Dell OpenManage Fan Health check";
                result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Unknown));
                result.State = ResultState.Unknown;
            }

            // Copies the final State, including the Unknown set by any inner catch.
            result.addValue("summary", new DataTypes.Agents.ResultValue(result.State));
                    
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                SNMP snmp = new SNMP(SnmpVersion.Ver2);

                IPAddress ip = IPAddress.Parse("127.0.0.1");
                // Probe read that passes no community; if it throws, the catch logs the error and
                // the list is returned empty.
                string cpuvalue = snmp.getSNMPValue(ip, DellFanFuncs.COOLING_DEV_CMB);
                AgentConfiguration config = new AgentConfiguration(base.AgentType, "Dell Fan Status", 5);
                configs.Add(config);
            }
            catch( Exception ex)
            {
                log4.Error("DellOpenManageFan isInstallable" + ex.ToString());
            }
            return configs;
        }
        #endregion


    }
}
