using System;
using System.Collections.Generic;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.ThirdWareRaidTwCliAgent
{
    [AgentAttribute("ThirdWareRaidTwCliAgent",                                      //Name of agent
                    "73C1177F-015D-4ee5-BAB0-D8B7FCC7ADD9",                         //unique identifier
                    true,                                                         //needs API
                    Author = "Alex Sample",
                    Version = "1.0",                                              //Version of this script
                    CreateDate = "13.06.2011",                                    //Creation date (use format "day.month.year"!)
                    Category = "Operating System")]                       //Category, choose wisely :)
    public class ThirdWareRaidTwCliAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ThirdWareRaidTwCliAgent));

        private ThirdWareCLIFuncs funcs = new ThirdWareCLIFuncs();

        /// <summary>
        /// For ever standard plugin the agent must provide a once called run command.
        /// Asking for information or status about the agent itself should be in the AgentAPI.
        /// Every type of information must be appended with the addValue(key, value) method to the result set.
        /// <returns>Result value with a variable number of result values added by addValues(..)</returns>
        /// </summary>
        public override Result execute()
        {
            // The result starts as Success by default, and the health check only ever lowers it to
            // Error.
            Result res = new Result("main", 100, this.Guid);
            try
            {
                string controller = string.Empty;
                // Both parameters are optional. An empty controller checks every controller, and
                // an empty utilityPath relies on the default install folders.
                if (!isParameterEmpty("controller"))
                {
                    controller = this.Parameter["controller"];
                }

                string cliPath = string.Empty;
                if (!isParameterEmpty("utilityPath"))
                {
                    cliPath = this.Parameter["utilityPath"];
                }

                //Execute the 3ware Raid check
                res = funcs.getThirdWareCLIHealth(cliPath, controller, res);
            }
            catch (Exception ex)
            {
                log4.Error("Fujitsu Fan Health,  init", ex);
                res.Message = "An unknown error occured during the initialisation of our 3ware CLI Health check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary mirrors the final overall state, including the state after an exception.
            res.addValue("summary", new ResultValue(res.State));

            return res;
        }

        /// <summary>
        /// This lists the available controllers as name-to-model pairs for configuration.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {

            // Create an instance of the object that one may send on remote information requests
            RemoteData data = new RemoteData();
            try
            {
                string path = string.Empty;
                if (!isParameterEmpty("utilityPath"))
                {
                    path = Parameter["utilityPath"];
                }
                // When the path cannot be resolved, the error is recorded and path stays empty, so
                // no controller query is made.
                try
                { path = funcs.getUtilityPath(path); }
                catch (Exception ex)
                {
                    data.setError(ex.Message);
                }
                if (path != string.Empty)
                {
                    var controllers = funcs.getControllers(path);
                    if (controllers.Count == 0)
                    {
                        data.setError("No controllers found! Please check your 3ware CLI");
                    }
                    else
                    {
                        foreach (var ctrl in controllers)
                        {
                            data.addValue(ctrl.Name, ctrl.Model);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("3ware CLI getRemoteData", ex);
                data.setError("Unknown error occured while getting controller information");
            }
            return data;

        }

        /// <summary>
        /// Prepare all configurations for the generic agent (or threshold agent)
        /// In case of generic agent there should only be one configuration item
        /// </summary>
        /// <returns></returns>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> properties = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // A configuration is offered only when a 3ware RAID installation is detected.
                // Otherwise the list is empty.
                if (DetectFunctions.hasThirdWareRaidInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "ThirdWareRaid Check", 5);
                    properties.Add(config);
                }
            }
            catch (Exception ex) { log4.Error("ThirdWareRaidTwCliAgent isInstallable" + ex); }
            return properties;
        }



    }
    public class Controller
    {
        public string Model { get { return model; } set { model = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Mode { get { return mode; } set { mode = value; } }
        public List<Unit> Units { get { return units; } set { units = value; } }

        private List<Unit> units = new List<Unit>();
        private string mode, model, name;
    }

    public class Ports
    {
        public string Serial { get { return serial; } set { serial = value; } }
        public string Port { get { return port; } set { port = value; } }
        public string Status { get { return status; } set { status = value; } }
        public string UnitNr { get { return unitNr; } set { unitNr = value; } }

        private string serial, port, status, unitNr;
    }

    public class Unit
    {
        public string Nr { get { return nr; } set { nr = value; } }
        public string Status { get { return status; } set { status = value; } }
        public string Type1 { get { return Type; } set { Type = value; } }
        public List<Ports> Ports { get { return ports; } set { ports = value; } }
        private List<Ports> ports = new List<Ports>();
        private string nr, status, Type;
    }
}
