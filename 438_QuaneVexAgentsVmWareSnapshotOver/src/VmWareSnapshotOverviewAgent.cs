/*
 * Sensor agent that reads the connection parameters, joins the domain into the user name and
 * delegates the snapshot check to VmWareSnapshotFuncs. execute adds a "summary" value that mirrors
 * the final state. getRemoteData answers configuration lookups: "folder" returns folder names, and
 * any other request returns VM names with power states. getConfigurations offers the agent only
 * where vCenter or PowerCLI is detected.
 */
using log4net;
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.VmWareSnapshotOverviewAgent
{
    /// <summary>
    /// Agent gathers infos about VmWare snapshots.
    /// </summary>
    [AgentAttribute("VmWareSnapshotOverviewAgent", "6F19CB3E-BB60-43F9-94F7-910FDEA21324", true,
        Author = "Alex Example",
        CreateDate = "27.02.2014",
        Category = "Network",
        Version = "1.0"
        )]
    public class VmWareSnapshotOverviewAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareSnapshotOverviewAgent));

        /// <summary>
        /// This one instance serves every execute and getRemoteData call, so its emptyCount and
        /// message buffer carry over between calls.
        /// </summary>
        VmWareSnapshotFuncs funcs = new VmWareSnapshotFuncs();

        /// <summary>
        /// Execute function of VmWareSnapshotOverviewAgent
        /// </summary>
        /// <returns>Result-Object</returns>
        /// <remarks>The Execute-function is the sensor function, where all the
        /// important stuff should happen. Later, the created CHANGEMENT sensor
        /// is going to call this function in regular intervalls.</remarks>

        public override Result execute()
        {

            // This result goes into getSnapShotOverview and comes back from it, so values added
            // there appear here.
            Result result = new Result("main", 100, Guid);

            // If server, user or password is missing, the method returns Timeout before the
            // summary value is added.
            if (no_args())
            {
                result.State = ResultState.Timeout;

                return result;
            }

            //default
            int minutesSnapshotMayExist = 0;

            try
            {
                string server = Parameter["server"];
                string username = Parameter["user"];
                string password = Parameter["password"];
                string domain = string.Empty;
                try
                {
                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }
                    string[] credSet = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = credSet[0];
                    domain = credSet[1];
                    if (!string.IsNullOrEmpty(domain))
                    {
                        username = domain + "\\" + username;
                    }
                }
                catch (Exception ) { /*ignore error, parameter are handled as empty*/ }
                try
                {
                    // TryParse writes 0 when the text is not a number. With 0, only future-dated
                    // snapshots are skipped by age.
                    if (!isParameterEmpty("snapshotMinutes"))
                    {
                        int.TryParse(Parameter["snapshotMinutes"], out minutesSnapshotMayExist);
                    }


                }
                catch (Exception ) { /*ignore error, parameter are handled as empty*/ }


                string negativeList = Parameter["negativeList"];

                // An empty value turns into the ignore list [""] inside VmWareSnapshotFuncs.
                string ignoredFolders = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoredFolders"))
                    {
                        ignoredFolders = Parameter["ignoredFolders"];
                    }
                }
                catch (Exception ) { /*ignore error, parameter are handled as empty*/ }


                result = funcs.getSnapShotOverview(server, username, password, negativeList, minutesSnapshotMayExist, ignoredFolders, Guid, Interval,
                    ContainerLink, result);

            }
            catch (Exception ex)
            {
                // The message is replaced entirely, so any report text built before the exception
                // is lost.
                log4.Error("VmWare SNapshot Health execute", ex);
                result.State = ResultState.Failed;
                result.Message = "Initalization of VmWare Snapshot overview has failed";
                result.addValue("unknownErr", new ResultValue(ResultState.Failed));
            }

            // The summary copies the final state. For example, it is Failed when any snapshot was
            // reported.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            log4.Debug("JSON: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Handle remote datarequests. This function is used
        /// to send Data from the Clientmodule to the Monitoringcore,
        /// for a specified id. This id is defined the sensor configuration
        /// and is unique for every sensor.
        /// </summary>
        /// <param name="information">ID of the sensor that requests the remote data</param>
        /// <param name="messageId">ID of the request message</param>
        /// <returns>RemoteData-Object</returns>
        public override RemoteData getRemoteData(string information, string messageId)
        {

            RemoteData rd = null;
            // Folder requests get 1000*60*65 = 3900000 and other requests 600000, which is 65
            // versus 10 minutes if read as milliseconds.
            if (information == "folder")
            {
                rd = new RemoteData(1000 * 60 * 65);
            }
            else
            {
                rd = new RemoteData(1000 * 60 * 10);
            }
            try
            {
                // The request is acknowledged before the parameters are checked or any script
                // runs.
                ContainerLink.ackMessageProcessing(messageId, Guid, rd);

                if (no_args())
                {
                    rd.setError("Not all required params entered");
                }
                else
                {
                    string server = Parameter["server"];
                    string username = Parameter["user"];
                    string password = Parameter["password"];
                    string domain = string.Empty;
                    try
                    {
                        if (!isParameterEmpty("domain"))
                        {
                            domain = Parameter["domain"];
                        }
                        string[] credSet = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                        username = credSet[0];
                        domain = credSet[1];
                        if (!string.IsNullOrEmpty(domain))
                        {
                            username = domain + "\\" + username;
                        }
                    }
                    catch (Exception ) { /*ignore error, parameter are handled as empty*/ }

                    if (information == "folder")
                    {
                        DateTime start = DateTime.Now;
                        List<string> folders = funcs.getAvailableFolders(server, username, password, Guid, Interval, ContainerLink);

                        foreach (string item in folders)
                        {
                            rd.addValue(item, string.Empty);
                        }
                        DateTime end = DateTime.Now;
                        log4.Debug("Execution time in MS: " + (end - start).TotalMilliseconds.ToString());
                    }
                    else
                    {
                        var values = funcs.getAvailableVMs(server, username, password, Guid, Interval, ContainerLink);

                        foreach (var item in values)
                        {
                            rd.addValue(item.Key, item.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A script error reaches here with the script's own text, and other failures with
                // the generic message. rd.finished runs on every path.
                rd.setError(ex.Message);
            }

            rd.finished();

            return rd;
        }

        /// <summary>
        /// Tests whether all required params are entered or not
        /// </summary>
        /// <returns>true if enough params are entered</returns>
        private bool no_args()
        {
            // Returns true when any of server, user or password is empty.
            return (isParameterEmpty("server")
                || isParameterEmpty("user") || isParameterEmpty("password")) ;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            try
            {
                // A detection exception is logged and an empty list is returned.
                if (DetectFunctions.hasVCenterInstalled() || DetectFunctions.isPowerCLIInstalled())
                {
                    AgentConfiguration ac = new AgentConfiguration(AgentType, "Snapshot Overview (for VMware PowerCLI)", 1);
                    configs.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Error("VmWare Host Snapshot (new), isInstallable", ex);
            }

            return configs;
        }
    }
}
