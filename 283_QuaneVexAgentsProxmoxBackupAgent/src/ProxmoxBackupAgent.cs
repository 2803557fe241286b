/*
 * Monitoring agent entry point that reads connection and filter settings from its Parameter map,
 * fills in defaults and hands them to ProxMoxFuncs. execute produces the full check Result and
 * then appends a summary value carrying the final state. getRemoteData only lists each backup task
 * key with its status string. Both stop early when ip, username, tokenID or apiToken is empty.
 */
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using System.Diagnostics;
using log4net;
using QuaneVex.Agent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace QuaneVex.Agents.ProxmoxBackupAgent
{
    [Agent("ProxmoxBackupAgent", "1F7063DB-72CC-4AF7-AFD6-FF133626A518", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "08.09.2023", Category = "backup")]
    public class ProxmoxBackupAgent : GenericAgent
    {
        /// <summary>
        /// One ProxMoxFuncs instance is shared by execute and getRemoteData.
        /// </summary>
        private ProxMoxFuncs funcs = new ProxMoxFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProxmoxBackupAgent));
       
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // With required parameters missing, the result is Unknown rather than Error, and it
            // carries no summary value.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            try
            {
                string hostname = Parameter["ip"];
                string username = Parameter["username"];
                string tokenID = Parameter["tokenID"];
                string apiToken = Parameter["apiToken"];
                // Default Proxmox API port, used when the port parameter is empty. A non-numeric
                // value makes int.Parse throw, and the catch below handles it.
                int port = 8006;
                if (!isParameterEmpty("port"))
                {
                    port = int.Parse(Parameter["port"]);
                }
                string selectedJobsRAW = string.Empty;
                if (!isParameterEmpty("selectedJobs"))
                {
                    selectedJobsRAW = Parameter["selectedJobs"];
                }
                // An empty jobMode falls back to "positive", so a selected list is read as the
                // jobs to check.
                string jobMode = "positive";
                if (!isParameterEmpty("jobMode"))
                {
                    jobMode = Parameter["jobMode"];
                }
                // Default age limit of 8 days; a configured -1 disables the age check in
                // getProxmoxBackupInfo.
                double maxDaysSinceLastBackup = 8;
                if (!isParameterEmpty("maxDaysSinceLastBackup"))
                {
                    maxDaysSinceLastBackup = DoubleParser.parseDouble(Parameter["maxDaysSinceLastBackup"]);
                }
                result = funcs.getProxmoxBackupInfo(hostname, port, username, tokenID, apiToken, selectedJobsRAW, jobMode, maxDaysSinceLastBackup, result);
            }
            catch (Exception exception)
            {
                ProxmoxBackupAgent.log4.Error("Could not initialize proxmox backup", exception);
                result.Message = "An unknown error occured during the initialisation of our ProxMox backup check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // The summary is added after every path that passes the parameter check, including the
            // exception path, and mirrors whatever State the result ended with.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            return result;
        }

        /// <summary>
        /// Returns task keys mapped to their status strings, for example as choices for the
        /// selectedJobs parameter. The information argument is not read.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    remoteData.setError("Not all parameters are filled out!");
                    return remoteData;
                }
                string hostname = Parameter["ip"];
                string username = Parameter["username"];
                string tokenID = Parameter["tokenID"];
                string apiToken = Parameter["apiToken"];
                int port = 8006;
                if (!isParameterEmpty("port"))
                {
                    port = int.Parse(Parameter["port"]);
                }
                var allTasks = funcs.getBackupTasks(hostname, port, username, tokenID, apiToken);
                // An empty map can mean no backup tasks or a swallowed connection or
                // authentication failure; the message covers both.
                if(allTasks.Count == 0)
                {
                    remoteData.setError("No tasks found ( or the given data is invalid! )");
                    return remoteData;
                }
                foreach (var item in allTasks)
                {
                    remoteData.addValue(item.Key, item.Value.Status);
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as an unparsable port, is only logged, and the
                // RemoteData is returned without an error set.
                log4.Debug("Proxmox Backup, getTask", ex);
            }

            return remoteData;
        }

        /// <summary>
        /// True when any of the four connection parameters is empty; port and the filter settings
        /// are optional.
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("apiToken") || isParameterEmpty("username") || isParameterEmpty("tokenID") || isParameterEmpty("ip");
        }
    }
}
