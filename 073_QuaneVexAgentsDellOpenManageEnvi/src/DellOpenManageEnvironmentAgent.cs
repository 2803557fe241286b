using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace QuaneVex.Agents.DellOpenManageEnvironmentAgent
{
    /// <summary>
    /// DellEnv health class, main execution entry
    /// </summary>
    [AgentAttribute("DellOpenManageEnvironmentAgent", "CE58392F-A6DB-4adc-9C5E-2D07989D2FCA",
    true, Author = "Max Example", Version = "1.0",
    CreateDate = "02.06.2011", Category = "Operating System")]
    public class DellOpenManageEnvironmentAgent : GenericAgent
    {
        private DellEnvironmentFuncs funcs = new DellEnvironmentFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DellOpenManageEnvironmentAgent));

        /// <summary>
        /// Standard exec call which is supported by all agents. This agent retrieves the battery, temperature and other related information
        /// from the Dell Fans
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            // Result starts in its default state; the health check reads the sensors only while
            // that state is OK.
            Result result = new Result("main", 100, this.Guid);
            try
            {
                bool ignoreRedundancyFailures = false;
                String community = "public";
                // The parameter is read only when it is supplied. A value that does not parse
                // leaves the flag false.
                if (!isParameterEmpty("ignoreRedundancyFailures"))
                {
                    Boolean.TryParse(base.Parameter["ignoreRedundancyFailures"], out ignoreRedundancyFailures);
                }
                // Any failure while reading the community parameter is ignored, so the check falls
                // back to "public".
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch
                {
                }
                result = funcs.getDellEnvironmentHealth(ignoreRedundancyFailures, community, result);
            }
            catch (Exception e)
            {
                log4.Error("Dell Env, execute", e);
                result.Message = "An unknown error occured during the initialisation of our Dell OpenManage Environment Health check";
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
                result.State = DataTypes.Agents.ResultState.Critical;
            }
            // The summary value always matches the final overall state, including when an
            // exception occurred.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// The configuration list for the Dell Open Manage
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new SNMP(2);
                // A successful read of the combined temperature state offers this agent for setup;
                // any exception leaves the list empty.
                snmp.getSNMPValue(System.Net.IPAddress.Parse("127.0.0.1"), DellEnvironmentFuncs.TEMP_CMB);
                {
                    // The block runs only when the read above did not throw.
                    AgentConfiguration tempAgent = new AgentConfiguration(this.AgentType, "Dell Environment Status", 5);
                    configs.Add(tempAgent);
                }
            }
            catch (Exception e1)
            {
                log4.Error("DellOpenManageEnvironment isInstallable" + e1);
            }
            return configs;
        }
    }

    /// <summary>
    /// The enumeration of possible states through reading the temperature combined value 
    /// </summary>
    public enum DellState : int
    {
        /// <summary>
        /// Values match the integer status codes that the sensors return over SNMP. Only OK and
        /// Unknown are treated as healthy.
        /// </summary>
        Other = 1,
        Unknown = 2,
        OK = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    };

    /// <summary>
    /// enumeration for battery readings sensors 3rd column
    /// </summary>
    public enum BattReading : int
    {
        predictiveFailure = 1,
        failed = 2,
        presenceDetected = 4
    };

    /// <summary>
    /// Enumeration of the 5st column can contain
    /// </summary>
    public enum DiscreteReading : int
    {
        IsGood = 1,
        IsBad = 2
    };
}
