/*
 * Reads the agent's optional check settings from its parameters, hands them with a pre-built
 * result to ArcServeUDPFuncs, and returns whatever result that helper produces, tagged with a
 * summary value. A configuration is offered only when the helper reports the product as installed.
 * Remote calls list either target names or job names, so the ignore settings can be picked from
 * real entries. Each of the three public methods catches exceptions, logs them through the static
 * logger and returns an error-marked or empty object instead of throwing.
 */
using QuaneVex.Agents.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.Agent.Generics;
using System.Data.SQLite;
using log4net;
using System.ServiceProcess;
using System.Diagnostics;

namespace QuaneVex.Agents.ArcServeUDPHealthAgent
{
    /// <summary>
    /// main class of the ArcServeUDPHealthAgent
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("ArcServeUDPHealthAgent", "3BF166A9-4E56-448F-9DB4-F77E52885A0F", true, Author = "Jane Example", Version = "1.0", CreateDate = "08.10.2015", Category = "Backup")]
    public class ArcServeUDPHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {

        /// <summary>
        /// One helper instance per agent, used by execute, getConfigurations and getRemoteData
        /// alike.
        /// </summary>
        ArcServeUDPFuncs funcs = new ArcServeUDPFuncs();

        /// <summary>
        /// The main method of the agent.
        /// </summary>
        public override Result execute()
        {
            // This starting result is what gets returned, marked as error, if reading parameters
            // or the helper call throws, because the assignment from the helper never happens in
            // that case.
            Result result = new Result("main", 100, base.Guid);
            try
            {
                // if parameter maxDaysWithoutBackup is set, than read the value from config
                double param_maxDays = 8;
                if (!isParameterEmpty("maxDaysWithoutBackup"))
                {
                    string stringDouble = Parameter["maxDaysWithoutBackup"];
                    // German culture treats "." as a group separator, so "7.5" would parse as 75;
                    // replacing it first turns the input into "7,5", which parses as 7.5.
                    if (stringDouble.Contains("."))
                    {
                        stringDouble = stringDouble.Replace(".", ",");
                    }
                    // TryParse overwrites the out variable, so an unparsable value leaves 0 here
                    // rather than the default of 8.
                    double.TryParse(stringDouble, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out param_maxDays);
                }
                else
                {
                    param_maxDays = 8;
                }
                //if parameter ignoreInternal is set, than read the bool from config
                bool param_ignoreInternal = false;
                if (!isParameterEmpty("ignoreInternal"))
                {
                    // An unparsable value leaves false, the same as the unset default.
                    bool.TryParse(Parameter["ignoreInternal"], out param_ignoreInternal);
                }
                //if paramter ignoreJobs is set, than read the string from config
                string param_ignoreJobs = string.Empty;
                if (!isParameterEmpty("ignoreJobs"))
                {
                    // Passed to the helper unchanged; the empty string stands for no ignored jobs.
                    param_ignoreJobs = Parameter["ignoreJobs"];
                }
                //if paramter ignoreNodes is set, than read the string from config
                string param_ignoreNodes = string.Empty;
                if (!isParameterEmpty("ignoreNodes"))
                {
                    // Passed to the helper unchanged; the empty string stands for no ignored
                    // nodes.
                    param_ignoreNodes = Parameter["ignoreNodes"];
                }
                //if parameter ignoreRPS is set, than read the bool from config
                bool param_ignoreRPS = false;
                if (!isParameterEmpty("ignoreRPS"))
                {
                    bool.TryParse(Parameter["ignoreRPS"], out param_ignoreRPS);
                }
                //if parameter timespan is set, than read the int from config
                int param_timespan = 24;
                if (!isParameterEmpty("timespan"))
                {
                    // An unparsable value leaves 0 rather than the default of 24, since TryParse
                    // writes 0 on failure.
                    int.TryParse(Parameter["timespan"], out param_timespan);
                }
                //Get the informations              
                result = funcs.getArcServeUDPInfo(param_maxDays, param_ignoreInternal, param_ignoreJobs, param_ignoreNodes, param_ignoreRPS, param_timespan, result);
            }
            catch (Exception ex)
            {
                log4.Error("ArcServUDPHealth, execute", ex);
                result.Message = "An unknown error has occured during the initialisation of our ArcServe UDP check";
                result.State = ResultState.Error;
                // The extra value marks the failure as coming from this method rather than from
                // the helper's own checks.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the success and the error path, so the summary always carries the
            // final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// The method creates the configuration for the agent. All agents in the assembly should be discoverable by QuaneVex.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configList = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // When the product is not detected, the list stays empty and no configuration is
                // offered.
                if (funcs.isInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(AgentType, "ArcServe UDP Health", 60);
                    configList.Add(config);
                }
            }
            catch (Exception ex)
            {
                // A failed detection is only logged, and the empty list is returned.
                log4.Error("ArcServeUDP isInstallable", ex);
            }
            return configList;
        }

        /// <summary>
        /// Returns the agent or job names for the configuration
        /// </summary>
        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData data = new RemoteData();
            log4.Debug("Starting remote call...");
            // Only the exact string "ignoreAgents" selects target names; any other value lists job
            // names.
            if (information == "ignoreAgents")
            {
                try
                {
                    List<string> allAgents = funcs.getTargetNames();
                    if (allAgents.Count == 0)
                    {
                        // The error is set but the method carries on; with nothing to loop over,
                        // no values are added.
                        data.setError("No Agents found.");
                    }

                    foreach (string agent in allAgents)
                    {
                        // Null or empty names are skipped; each remaining name becomes a key with
                        // an empty value.
                        if (!String.IsNullOrEmpty(agent))
                        {
                            data.addValue(agent, "");
                        }

                    }
                }
                catch (Exception e)
                {
                    log4.Error("Arcserve udp getList for agents", e);
                    // Names added before the exception stay in data alongside the error.
                    data.setError("Could not read information");

                }
            }
            else
            {
                try
                {
                    List<string> allJobs = funcs.getJobnames();
                    if (allJobs.Count == 0)
                    {
                        data.setError("No Jobs found.");
                    }

                    foreach (string job in allJobs)
                    {
                        // Null or empty job names are skipped, mirroring the agent branch.
                        if (!String.IsNullOrEmpty(job))
                        {
                            data.addValue(job, "");
                        }

                    }
                }
                catch (Exception e)
                {
                    log4.Error("Arcserve udp getJobnames ", e);
                    // Job names added before the exception stay in data alongside the error.
                    data.setError("Could not read information");

                }
            }
            return data;
        }

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(ArcServeUDPHealthAgent));


    }
}
