/*
 * Runs the agent check by reading the apiKey and the optional group parameters, passing them to
 * TerraManagementAgentFuncs for the install and status work, and adding a summary value that
 * carries the final state. With no apiKey it returns NOT_CONFIGURED straight away, and any
 * exception becomes an ERROR result.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent;

namespace QuaneVex.Agents.TerraManagementAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute(
     "TerraManagementAgent",
     "698F4981-99B6-42B0-B210-6D8F66B3E9D4",
     true,
     Author = "Alex Sample",
     Version = "6.0.0.0",
     CreateDate = "12.05.2025",
     Category = "Operating System"
 )]
    public class TerraManagementAgent : GenericAgent
    {
        private TerraManagementAgentFuncs funcs = new TerraManagementAgentFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraManagementAgent));

        public override Result execute()
        {
            Result res = new Result("main", 100, this.Guid);

            try
            {
                // Returning here skips the summary value added at the end, so an unconfigured
                // result carries no values from this method.
                if (no_arguments())
                {
                    res.State = ResultState.NOT_CONFIGURED;
                    return res;
                }

                // When the parameter is unset, group stays empty and the install step leaves the
                // group argument off its command line.
                string group = string.Empty;
                string apiKey = this.Parameter["apiKey"];

                if (!isParameterEmpty("group"))
                {
                    group = this.Parameter["group"];
                }

                // The helper fills in and returns the same Result object it is given.
                res = funcs.getTerraManagementInstallStatus(apiKey, group, res);
            }
            catch (System.Exception ex)
            {
                log4.Error("TerraManagementAgent main", ex);
                res.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                res.Message = "Unknown error occured during the initialisation of our Terra Management Agent check!";
                res.State = ResultState.ERROR;
            }

            // Every path that reaches this line passes through it, the catch included, so the
            // summary mirrors any ERROR set above.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        public override RemoteData getRemoteData(string information)
        {
            return base.getRemoteData(information);
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }

        public bool no_arguments()
        {
            return isParameterEmpty("apiKey");
        }
    }
}
