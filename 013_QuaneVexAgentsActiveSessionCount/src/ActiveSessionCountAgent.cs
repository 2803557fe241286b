/*
 * Agent entry point that reads the session-check parameters, passes them to ActiveSessFuncs, and
 * then attaches a "summary" value that mirrors the final result state. It also reports which
 * configuration to offer, depending on the server's installed features.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows.Server;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ActiveSessionCountAgent
{
    [AgentAttribute("ActiveSessionCountAgent", "993DB9BD-27A1-4082-85C4-815C126741A2", true, Category = "Operating System", Author = "Alex Example", Version = "1.0", CreateDate = "21.06.2014")]
    public class ActiveSessionCountAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActiveSessionCountAgent));
        private ActiveSessFuncs funcs = new ActiveSessFuncs();

        /// <summary>
        /// main function
        /// </summary>
        /// <returns>result</returns>
        public override Result execute()
        {
            Result result = new Result("main", 101, this.Guid);
            // check parameters
            if (no_args())
            {
                // maxSessions and type are both required. Without either one, ParameterError is
                // returned before any session is read.
                result.State = ResultState.ParameterError;
                return result;
            }
            try
            {
                int maxSess = 20;
                // Because both parameters are required, the defaults 20 and "rdp" are always
                // replaced here. A non-numeric maxSessions makes TryParse write 0, so any matched
                // session then exceeds the limit.
                if (!isParameterEmpty("maxSessions")) int.TryParse(base.Parameter["maxSessions"], out maxSess);
                String type = "rdp";
                if (!isParameterEmpty("type")) type = base.Parameter["type"];
                // -1 keeps the disconnected check off unless maxDisconnectedSessions is given. A
                // non-numeric value parses to 0, which turns the check on with a limit of zero.
                int maxDiscSess = -1;
                if (!isParameterEmpty("maxDisconnectedSessions")) int.TryParse(base.Parameter["maxDisconnectedSessions"], out maxDiscSess);

                // call functions
                result = funcs.getActiveSessFuncs(maxSess, type, maxDiscSess, result);
            }
            catch (Exception e)
            {
                log4.Error("ActiveSessionCountAgent, main", e);
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "An unknown error has occured during the initialisation of our active session check!";
            }

            // The summary is added on both paths, including after the catch, and carries whatever
            // state the result ended with.
            ResultValue summaryResValue = new ResultValue(result.State);
            result.addValue("summary", summaryResValue);
            log4.Debug("before result: " + result.ToString());
            return result;
        }

        private bool no_args()
        {
            return isParameterEmpty("maxSessions") || isParameterEmpty("type");
        }
        /// <summary>
        /// get every available configuration for this agent
        /// </summary>
        /// <returns>configuration list</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            var config = new List<AgentConfiguration>();

            try
            {
                // One configuration with the value 30 is offered only when the server has feature
                // 14 or 18. Any exception from the feature lookup leaves the list empty.
                if (ServerFeatures.HasServerFeatureById(14u ) || ServerFeatures.HasServerFeatureById(18u))
                {
                    AgentConfiguration routingAndRas = new AgentConfiguration(AgentType, "Active Session Overview", 30);
                    config.Add(routingAndRas);
                }
            }
            catch (Exception )
            {
                //ignore
            }

            return config;
        }
    }
}
