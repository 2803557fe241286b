/*
 * Runs the DFSR backlog check as a monitoring agent. execute first checks that username, password,
 * domain and backlogCount are all set. It then opens a SensorDB store for this agent and hands the
 * credentials and threshold to DFSRFuncs, which fills the Result. A summary value that mirrors the
 * final state is added last. getConfigurations offers the check only where DFSRFuncs finds the
 * DFSR WMI namespace.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes;
using System.Management;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Sensor;
using Newtonsoft.Json;


namespace QuaneVex.Agents.DFSRBacklogAgent
{
    [AgentAttribute("DFSRBacklogAgent", "DED2C12D-658D-4D12-85C4-B1C776D6B441", true,
        Version = "1.0",
        Author = "Alex Sample",
        CreateDate = "27.10.2015",
        Category = "Operating System")]


    public class DFSRBacklogAgent : GenericAgent
    {

        


        private static readonly ILog log4 = LogManager.GetLogger(typeof(DFSRBacklogAgent));
        /// <summary>
        /// One helper per agent instance, shared by execute and getConfigurations.
        /// </summary>
        private DFSRFuncs funcs = new DFSRFuncs();
        /// <summary>
        /// Replaced with a new store on each execute call, before DFSRFuncs receives it.
        /// </summary>
        private SensorDB db = null;

        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);

            string username;
            string password;
            string domain;
            int backlogCount;

            // Any missing required parameter ends the run as Unknown before the store is opened or
            // DFSR is queried.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            
            try
            {
                // The store is keyed by this type's name and the agent Guid. DFSRFuncs keeps its
                // last good result and the start of a failure streak here.
                db = new SensorDB(GetType().Name,Guid);

                DateTime dateForConnection = new DateTime(1901, 1, 1, 22, 0, 0);

                // An unparsable date is only logged and the default is kept, so this parameter
                // never fails the check.
                if (!isParameterEmpty("date"))
                {
                    try
                    {
                        dateForConnection = DateTime.Parse(Parameter["date"]);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("DFSR Backlog, date parsing", ex);
                    }
                }
                username = Parameter["username"];
                password = Parameter["password"];
                domain = Parameter["domain"];
                // A non-numeric backlogCount throws here, and the catch below turns it into a
                // Critical result.
                backlogCount = Int32.Parse(Parameter["backlogCount"]);
                
                // Passes an empty ignore-list string. The Result that comes back may be the stored
                // result of an earlier run rather than the one passed in.
                result = funcs.getBacklogCountForDFSR(username, password, domain, backlogCount, string.Empty, db,result);

            }
            catch (Exception ex)
            {
                log4.Error("DFSR Agent check init", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "--An unknown error occured during the initialisation of our DFSR Backlog check";
            }

            // Both the success path and the catch reach this line, so summary reflects whichever
            // state the run ended with.
            result.addValue("summary",new ResultValue(result.State));

            return result;
        }

        /// <summary>
        /// This method checks whether or not all the arguments needed to initialize the check are present
        /// </summary>
        /// <returns>Whether or not all the arguments needed to initialize the check are present</returns>
        public bool no_arguments()
        {
            // True as soon as any one of the four required parameters is empty, which makes
            // execute stop with Unknown.
            return (isParameterEmpty("username") ||
                isParameterEmpty("password") ||
                isParameterEmpty("backlogCount") ||
                isParameterEmpty("domain"));
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
		List<QuaneVex.Agent.AgentConfiguration> config = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // The check is offered only when the MicrosoftDfs WMI namespace exists. Without
                // it, or on an error, the list comes back empty.
                if (funcs.areRequirementsMet())
                {
                    QuaneVex.Agent.AgentConfiguration conf = new QuaneVex.Agent.AgentConfiguration(AgentType, "DFSR Backlog check", 30);
                    // Default threshold: a total backlog above 25 files turns the check Critical.
                    conf.addSetting("backlogCount", "25");
                    config.Add(conf);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("DFSR, isInstallable", ex);
            }

            return config;
        }
    }
}
