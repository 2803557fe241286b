/*
 * Health-check agent that reads database, install path, scheduled task and service names from its
 * parameters and passes them to TannsHealthFuncs.getTanssHealth, which fills in and returns the
 * result. execute refuses to run when any of six required parameters is empty. It then resolves
 * optional service names with fallbacks and appends a "summary" value mirroring the final state.
 * getConfigurations offers a default configuration only when a license key file is found under a
 * TANSS Apache htdocs folder on drive C or D.
 */
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using System;
using System.IO;

namespace QuaneVex.Agents.TanssHealthAgent
{

	[QuaneVex.DataTypes.Agents.AgentAttribute("TanssHealthAgent", "92B5B465-91BB-442F-8D5F-A183A511E947", true,
		Author = "Alex Example",
		Version = "6.0.1.0",
		CreateDate = "15.01.2017",
		Category = "Operating System"
	)]
	public class TanssHealthAgent : GenericAgent
	{
        #region Fields

        /// <summary>
        /// A single helper instance is reused by every execute call on this agent.
        /// </summary>
        TannsHealthFuncs funcs = new TannsHealthFuncs();


        private static readonly ILog log4 = LogManager.GetLogger(typeof(TanssHealthAgent));
		#endregion Fields

		#region Methods

		public override Result execute()
		{
			// The result starts as "main" with 100 and the agent Guid, and getTanssHealth receives
			// it and returns the result that is reported.
			Result myResultSet = new Result("main", 100, Guid);


			// Missing required parameters return Failed at once, so this path carries no "summary"
			// value.
			if (no_arguments())
			{
				myResultSet.State = ResultState.Failed;
				return myResultSet;
			}

            try
            {
                string mysqlHost = Parameter["dbHost"];
			    string username = Parameter["username"];
			    string password = Parameter["password"];
			    string dbName = Parameter["dbName"];

                string pathToTanss = Parameter["pathToTanss"];
			    string taskName = Parameter["taskName"];
                // Each optional lookup is wrapped so that a missing key or failed read keeps the
                // default, e.g. an unset "svcWeb" leaves "Apache2.4"; the socket and TK service
                // names default to empty.
                string svcNameSocket = "";
                try
                {
                    if (!isParameterEmpty("svcNameSocket"))
                        svcNameSocket = Parameter["svcNameSocket"];
                }
                catch (Exception) { }
                string svcNameTkToTanss = "";
                try
                {
                    if (!isParameterEmpty("svcNameTkToTanss"))
                        svcNameTkToTanss = Parameter["svcNameTkToTanss"];
                }
                catch (Exception) { }
                string svcNameTanssAPI = "TanssApi RHTANSS";
                try
                {
                    if (!isParameterEmpty("svcNameTanssAPI"))
                        svcNameTanssAPI = Parameter["svcNameTanssAPI"];
                }
                catch (Exception) { }
                string svcNameApache = "Apache2.4";
                try
                {
                    if (!isParameterEmpty("svcWeb"))
                        svcNameApache = Parameter["svcWeb"];
                }
                catch (Exception) { }

                myResultSet = funcs.getTanssHealth(mysqlHost, username, password, dbName, pathToTanss, taskName, svcNameSocket, svcNameTkToTanss, svcNameTanssAPI, svcNameApache, myResultSet);

            }
            catch (Exception e)
            {
                // Any exception while reading required parameters or inside getTanssHealth turns
                // the whole result into Error with a fixed message.
                log4.Debug("TanssHealth, execute", e);
                myResultSet.State = ResultState.Error;
                myResultSet.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                myResultSet.Message = "--ERROR: An unknown error occured during the initialisation of our Tanss health check!";
            }
			// This runs on both the success and error paths, so from here the summary matches the
			// final state.
			myResultSet.addValue("summary", new ResultValue(myResultSet.State));
			log4.Debug("RSM: " + myResultSet);
			return myResultSet;
		}

        public bool no_arguments()
		{
			// This is true if any one of the six required keys is empty, and the optional service
			// keys are not checked.
			return isParameterEmpty("dbHost") || isParameterEmpty("username") || isParameterEmpty("password")
			       || isParameterEmpty("dbName") || isParameterEmpty("pathToTanss") || isParameterEmpty("taskName");
        }

        public override List<AgentConfiguration> getConfigurations()
		{
			List<AgentConfiguration> ret = new List<AgentConfiguration>();
			
			// only return a configuration if the check is running on a TANSS machine
            try
            {
                // Any exception, such as one from a missing htdocs directory, is swallowed and
                // leaves the list empty.
                if (Directory.GetFiles("C:\\TANSS\\Apache24\\htdocs", "*license.key").Length > 0 || 
                    Directory.GetFiles("D:\\TANSS\\Apache24\\htdocs", "*license.key").Length > 0)
                {
                    AgentConfiguration conf = new AgentConfiguration(AgentType, "Tanss Health", 30);

                    // Only the D drive is written into the setting, and otherwise pathToTanss is
                    // left unset.
                    if (Directory.Exists("D:\\TANSS\\"))
                        conf.addSetting("pathToTanss", "D:\\TANSS");

                    ret.Add(conf);
                }
            }
            catch (Exception) { }

			return ret;
		}
        #endregion Methods
    }
}
