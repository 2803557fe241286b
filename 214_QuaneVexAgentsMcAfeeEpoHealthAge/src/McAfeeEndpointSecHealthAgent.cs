/*
 * Host-facing agent for the endpoint security health check. execute reads the run parameters,
 * hands them to a McAfeeEndpointSecFuncs instance and adds a summary value that carries the final
 * state. getRemoteData lists the access protection rule names so they can be selected.
 * getConfigurations offers one configuration only when the product's agent key is found.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;
using System.Runtime.InteropServices;
using agentId = QuaneVex.DataTypes.Agents.AgentAttribute;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    [agentId
        ("McAfeeEndpointSecHealthAgent",
        "967ED113-C4F7-4F69-89C8-1F190D062449",
        true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "16.07.2019",
        Category = "Operating System"
        )]
    public class McAfeeEndpointSecHealthAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance is shared by execute, getRemoteData and getConfigurations. Its
        /// report buffer is reset by every getMcAfeeEndpSecFuncs call.
        /// </summary>
        private McAfeeEndpointSecFuncs funcs = new McAfeeEndpointSecFuncs();
        #region Main
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(McAfeeEndpointSecHealthAgent));

        #region Execute
        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);
            StringBuilder msg = new StringBuilder();

            // An empty daysServer ends the run with an Unkown state. This early return also skips
            // the summary value added at the end.
            if (no_arguments())
            {
                result.State = ResultState.Unkown;
                msg.AppendLine("Some settings are missing.");
                result.Message = msg.ToString();
                return result;
            }

            try
            {
                // The default is always replaced, because the no_arguments check above already
                // returned when daysServer was empty. Text that is not a number makes int.Parse
                // throw, which the outer catch reports as unknownInitErr.
                int daysServer = 5;

                if (!isParameterEmpty("daysServer"))
                {
                    daysServer = int.Parse(Parameter["daysServer"]);
                }




                bool checkOnAccessProtection = false;
                try
                {
                    if (!isParameterEmpty("checkOnAccessProtection"))
                    {
                        // TryParse leaves the flag false when the text cannot be parsed, so the
                        // check stays off.
                        Boolean.TryParse(Parameter["checkOnAccessProtection"], out checkOnAccessProtection);
                    }
                }
                catch (Exception e)
                {
                }
                bool checkWebProtection = false;
                try
                {
                    if (!isParameterEmpty("checkWebProtection"))
                    {
                        Boolean.TryParse(Parameter["checkWebProtection"], out checkWebProtection);
                    }
                }
                catch (Exception e)
                {
                }
                string selectedOnAccessRules = string.Empty;
                try
                {
                    if (!isParameterEmpty("selectedOnAccessRules"))
                    {
                        // The raw list text is passed on unparsed; getMcAfeeEndpSecFuncs parses
                        // it.
                        selectedOnAccessRules = Parameter["selectedOnAccessRules"];
                    }
                }
                catch (Exception e)
                {
                }
                result = funcs.getMcAfeeEndpSecFuncs(daysServer, selectedOnAccessRules, checkWebProtection, checkOnAccessProtection, result);
            }
            catch (Exception e)
            {
                log4.Error("McAfee endpSec Health, action", e);
                result.State = ResultState.Error;
                result.Message = "Failed to initialize mcafee agent!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //Summary-Value setzen
            ResultValue summary = new ResultValue(result.State);
            // The summary copies the overall state after every check, so it is Error if any step
            // failed.
            result.addValue("summary", summary);
            log4.Debug("Resultjson" + result);
            return result;
        }
        #endregion

        #region no_arguments()
        /// <summary>
        /// daysServer is the only required parameter; the protection flags and the rule list are
        /// optional.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("daysServer"))
            {
                return true;
            }
            return false;
        }
        #endregion
        #endregion






        #region Get Data Methods
        #region Rule
        /// <summary>
        /// The empty path makes getRules find the install folder in the registry. Each rule is
        /// added with its name as both key and value. Because getRules swallows its own errors,
        /// read failures usually appear as "No rules found!" and not through this catch.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                var rules = funcs.getRules("");

                if(rules.Count == 0)
                {
                    remoteData.setError("No rules found!");
                }
                else
                {
                    foreach(var singleRule in rules)
                    {
                        remoteData.addValue(singleRule.Key, singleRule.Value.Name);
                    }
                }


            }
            catch (Exception e)
            {
                remoteData.setError("Error accessing the rule data");
                log4.Debug("Remote:" + remoteData);
            }

            return remoteData;
        }

        #endregion

        /// <summary>
        /// Returns an empty list when the agent key is missing or the check throws, and otherwise a
        /// single configuration with interval 60.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                if (funcs.isInstalled())
                {

                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "McAfee EndpSec Update",
                        60); //GenericMonitor Interval
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
            }

            return configurations;
        }
        #endregion
    }
}
