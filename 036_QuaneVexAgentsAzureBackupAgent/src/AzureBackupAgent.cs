/*
 * Runs an Azure Backup health check for the monitoring agent framework and serves Azure Backup
 * listings for remote display. execute reads the tenant, application and secret parameters plus
 * optional filters and hands them to a single AzureBackupFuncs instance, which fills in the
 * Result. getRemoteData uses the same instance to produce either a job listing or a
 * protectable-item listing. That instance is a field, so the access token it caches is reused by
 * later calls on the same agent object.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using log4net;
using log4net.Config;
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Identity.Client;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.AzureBackupAgent
{
    /// <summary>
    /// Represents an AzureBackupAgent.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("AzureBackupAgent", "066F1BA5-8837-4A22-93A8-22C1A8AA95F5", true, Author = "Sam Sample", Version = "1.0", CreateDate = "19.02.20121", Category = "Backup")]
    public class AzureBackupAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AzureBackupAgent));
        private AzureBackupFuncs funcs = new AzureBackupFuncs();

        /// <summary>
        /// Parameters for the execution are taken via the following variables:
        /// Parameter["argnameasdefinedintheagentconfig"].
        /// </summary>
        /// <returns>A Result object including a result state and result values.</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // A missing tenant, application or secret ends the check at once as NOT_CONFIGURED.
            // This path returns before the summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.NOT_CONFIGURED;
                return result;
            }
            try
            {
                string tenantID = this.Parameter["tenantID"];
                string appID = this.Parameter["appID"];
                string clientSecret = this.Parameter["clientSecret"];
                // -1 is the sentinel that makes AzureBackupFuncs skip the backup age check and
                // report the last backup date as INFO only.
                double maxDaysWithoutABackup = -1;
                if (!this.isParameterEmpty("maxDaysWithoutABackup"))
                {
                    maxDaysWithoutABackup = DoubleParser.parseDouble(this.Parameter["maxDaysWithoutABackup"]);
                }
                string selectedJobsRAW = string.Empty;
                if (!this.isParameterEmpty("selectedJobs"))
                {
                    selectedJobsRAW = this.Parameter["selectedJobs"];
                }
                // Any value other than "positive" turns the selected jobs into an exclusion list
                // instead of an inclusion list.
                string jobMode = "positive";
                if (!this.isParameterEmpty("jobMode"))
                {
                    jobMode = this.Parameter["jobMode"];
                    
                }
                bool alertUnprotected = false;
                if (!this.isParameterEmpty("alertUnprotected"))
                {
                    // Boolean.Parse accepts only true or false, ignoring case and surrounding
                    // whitespace. Anything else throws and is reported by the catch below as an
                    // initialisation error.
                    alertUnprotected = Boolean.Parse(this.Parameter["alertUnprotected"]);
                }
                string ignoreListUnpro = string.Empty;
                if (!this.isParameterEmpty("ignoreListUnprot"))
                {
                    ignoreListUnpro = this.Parameter["ignoreListUnprot"];
                }
                // The same Result object is passed in and returned after AzureBackupFuncs has set
                // its state, values and message.
                result = funcs.getAzureBackupFuncs(tenantID, appID, clientSecret, selectedJobsRAW, jobMode, maxDaysWithoutABackup, alertUnprotected, ignoreListUnpro,result);
            }
            catch (Exception e)
            {
                // This is reached on parameter parse failures, such as a bad number or boolean.
                // The message set here replaces any earlier text.
                result.State = ResultState.ERROR;
                log4.Error("Azure Backup init failure", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.Message = "--An unknown error occured during the initialisation of our Azure Backup check";
            }
            // The summary is added on every path except the NOT_CONFIGURED return, and it carries
            // whatever state the check ended with.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <param name="information">Which kind of information should be returned</param>
        /// <returns>A RemoteData object including a table and header.</returns>
        public override RemoteData getRemoteData(string information)
        {
            // The method returns either a key/value listing or an error text set on the
            // RemoteData. Exceptions are caught here and do not propagate to the caller.
            RemoteData remote = new RemoteData();
            try
            {
                // 1. verify appConfig parameters
                if (no_arguments())
                {
                    remote.setError("Not all required parameters are filled!");
                }
                else
                {
                    // 2. retrieve necessary parameter from appconfig
                    string tenantID = this.Parameter["tenantID"];
                    string appID = this.Parameter["appID"];
                    string clientSecret = this.Parameter["clientSecret"];
                    // 3. execute backup request
                    switch (information)
                    {
                        // Every item returned by the protectable-item query is listed, keyed by
                        // resource name with its protection state as the value.
                        case "unprotected":
                            var retAU = funcs.getUnprotectedMachines(tenantID, appID, clientSecret);
                            if (retAU.Count == 0)
                            {
                                remote.setError("No unprotected machines found!!");
                                break;
                            }
                            foreach (var item in retAU)
                            {
                                remote.addValue(item.Key, item.Value);
                            }
                            break;
                        // Any information value other than "unprotected", including "jobs", falls
                        // through to the job listing. That listing is keyed by friendly name and
                        // container name joined with "||", with the last backup status as the
                        // value.
                        case "jobs":
                        default:
                            var ret = funcs.getAllJobs(tenantID, appID, clientSecret);
                            if (ret.Count == 0)
                            {
                                remote.setError("No jobs found!!");
                                break;
                            }
                            // 4. convert result to RemoteData
                            foreach (var item in ret)
                            {
                                remote.addValue(item.Key, item.Value);
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged only at debug level, so the underlying cause appears
                // only in the log while the caller sees a generic message.
                log4.Debug($"Azure Backup, getRemoteData", e);
                remote.setError("Error receiving azure backup jobs!");
            }
            // 5. return values in styled format
            return remote;
        }

        /// <summary>
        /// Returns true when any one of the three credentials is empty; both entry points then
        /// refuse to contact Azure.
        /// </summary>
        public bool no_arguments()
        {
            return this.isParameterEmpty("tenantID") || this.isParameterEmpty("appID") || this.isParameterEmpty("clientSecret");
        }
    }
}
