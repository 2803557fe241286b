using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;


namespace QuaneVex.Agents.FujitsuSiemensPowerSupplyAgent
{
    /// <summary>
    /// Describes the states a Fujitsu power supply unit can report
    /// </summary>
    public enum PowerSupplyState
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 1,
        /// <summary>
        /// Power Unit not present
        /// </summary>
        NotPresent = 2,
        /// <summary>
        /// Power Unit OK
        /// </summary>
        OK = 3,
        /// <summary>
        /// Power Unit failed
        /// </summary>
        Failed = 4,
        /// <summary>
        /// Power Unit AC failed
        /// </summary>
        AcFail = 5,
        /// <summary>
        /// Power Unit DC failed
        /// </summary>
        DcFail = 6,
        /// <summary>
        /// Power Unit critical temperature
        /// </summary>
        CriticalTemperature = 7
    }
    /// <summary>
    /// This agent observes the state of your Fujitsu power supply units
    /// .
    /// Depends on: working snmp configuration - here in details:
    /// - installed Fujitsu Serverview  snmp agents including service
    /// - configured read-only community
    /// </summary>
    [DataTypes.Agents.AgentAttribute("FujitsuSiemensPowerSupplyAgent", "258D1CD1-0454-4d20-B7EA-530F24587B60", true,
      Author = "John Sample", Version = "1.0", CreateDate = "17.10.2011", Category = "Operating System")]
    public class FujitsuSiemensPowerSupplyAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuSiemensPowerSupplyAgent));
        #region Methods

        private FujitsuPowerSupplyFuncs funcs = new FujitsuPowerSupplyFuncs();
        /// <summary>
        /// The agent's workhorse - reads the power supply states and returns them as result
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            // The summary added at the end mirrors whatever state this result holds at return.
            Result result = new Result("main", 100, this.Guid);
            try
            {
                // Defaults to community "public" and an empty ip, which the check treats as the
                // local host. A parameter lookup that throws leaves the default in place.
                String servicenTag = "public";
                String ipAddress = String.Empty;
                try {  if (!isParameterEmpty("community")) { servicenTag = Parameter["community"];  } }  catch (Exception) { }
                try { if (!isParameterEmpty("ip")) { ipAddress = Parameter["ip"];  }  }catch (Exception) {  }
                // The check returns the same Result it was given, so the summary below sees its
                // state.
                result = funcs.getFujitsuPowerSupplyInformation(ipAddress,servicenTag,result);
            }
            catch (Exception ex)
            {
                log4.Error("Fujitsu PS Health,  init", ex);
                // This replaces any message the check built, but does not change State, so the
                // summary reflects State as it was before the exception.
                result.Message = "An unknown error occured during the initialisation of our Fujitsu PS Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }
            result.addValue("summary",new ResultValue(result.State));
            return result;
        }


        /// <summary>
        /// Unused return method just to fulfill the minimum interface requirements
        /// </summary>
        /// <param name="information"></param>
        /// <returns>Unused String</returns>
        public override String getList(String information)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Offers one configuration only when the ServerView suite is detected. If detection
        /// throws, the error is logged and an empty list is returned, so the agent is not offered.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentConfigurations = new List<AgentConfiguration>();
            try
            {
                if (DetectFunctions.hasFujitsuServerViewSuiteInstalled())
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(this.AgentType, "Fujitsu Power Supply",5);
                    agentConfigurations.Add(agentConfiguration);
                }
            }
            catch (Exception e)
            {
                log4.Error("FujitsuSiemensPowerSupllyAgent isInstallable" + e);
            }

            return agentConfigurations;
        }

        #endregion
    }
}
