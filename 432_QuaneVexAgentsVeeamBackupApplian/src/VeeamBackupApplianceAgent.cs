/*
 * Runs a Veeam backup appliance check. execute copies connection settings and optional thresholds
 * from the Parameter dictionary into a VeeamConfig, passes it with a fresh Result to
 * funcs.getVeeamBackupApplianceStatus, and then appends a summary value that mirrors the final
 * state. getRemoteData uses the same connection parameters to log in and list the jobs with their
 * last result. Both methods share the single funcs instance and check for the three required
 * parameters first. In getRemoteData the login token is refreshed on funcs before the jobs are
 * queried.
 */
using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.VeeamBackupApplianceAgent
{
    [AgentAttribute("VeeamBackupApplianceAgent",
                    "2DCDB76A-72CC-4FCD-9B9F-F5D53005FB55",
                    true,
                    Author = "John Doe",
                    Version = "6.0.0.0",
                    CreateDate = "01.12.2025",
                    Category = "Operating System")]
    public class VeeamBackupApplianceAgent : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(
            typeof(VeeamBackupApplianceAgent));

        /// <summary>
        /// One helper per agent instance, used by both execute and getRemoteData, so a token
        /// refreshed through it in one call sits on the same object the other call uses.
        /// </summary>
        VeeamBackupFuncs funcs = new VeeamBackupFuncs();

        public override DataTypes.Agents.Result execute()
        {

            // The result is tied to this agent through its Guid. funcs receives it and returns the
            // result that is reported.
            Result result = new Result("main", 100, this.Guid);

            // Without host, username or password, the check ends here as Unknown. Nothing is
            // contacted, and no summary value is added on this path.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                VeeamConfig config = new VeeamConfig();
                config.Host = Parameter["host"];
                config.Username = Parameter["username"];
                config.Password = Parameter["password"];

                int port;
                // Each optional setting below is written to config only when its parameter is
                // non-empty; otherwise config keeps whatever value it already holds.
                if (!isParameterEmpty("port"))
                {
                    port = 9419;
                    int.TryParse(Parameter["port"], out port);
                    config.Port = port;
                }

                bool ignoreWarnings;
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    ignoreWarnings = false;
                    bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                    config.IgnoreWarnings = ignoreWarnings;
                }
                
                if (!isParameterEmpty("selectedJobs"))
                {
                    // The job selection is stored as the raw string, with no splitting or
                    // validation here.
                    config.SelectedJobsRAW = Parameter["selectedJobs"];
                }
                                
                if (!isParameterEmpty("jobMode"))
                {
                    config.JobMode = Parameter["jobMode"];
                }

                bool includeSpecialJobs;
                if (!isParameterEmpty("includeSpecialJobs"))
                {
                    includeSpecialJobs = false;
                    bool.TryParse(Parameter["includeSpecialJobs"], out includeSpecialJobs);
                    config.IncludeSpecialJobs = includeSpecialJobs;
                }

                if (!isParameterEmpty("maxDaysSinceLastBackup"))
                {
                    string richtigeEingabe = Parameter["maxDaysSinceLastBackup"];
                    // Day thresholds go through DoubleParser rather than int parsing, so a
                    // non-integer number of days can reach the config.
                    config.MaxDaysSinceNoBackup = DoubleParser.parseDouble(richtigeEingabe);
                }

                if (!isParameterEmpty("maxDaysSinceLastHealthBackup"))
                {
                    string richtigeEingabe = Parameter["maxDaysSinceLastHealthBackup"];
                    config.MaxDaysSinceNoHealthBackup = DoubleParser.parseDouble(richtigeEingabe);
                }
               
                bool alertDisabledJobs;
                if (!isParameterEmpty("alertDisabledJobs"))
                {
                    alertDisabledJobs = false;
                    bool.TryParse(Parameter["alertDisabledJobs"], out alertDisabledJobs);
                    config.AlertDisabledJobs = alertDisabledJobs;
                }

                bool alertHealthJobs;
                if (!isParameterEmpty("alertHealthJobs"))
                {
                    alertHealthJobs = true;
                    bool.TryParse(Parameter["alertHealthJobs"], out alertHealthJobs);
                    config.AlertHealthJobs = alertHealthJobs;
                }

                bool alertRansomwareDetections;
                if (!isParameterEmpty("alertRansomwareDetections"))
                {
                    alertRansomwareDetections = true;
                    bool.TryParse(Parameter["alertRansomwareDetections"], out alertRansomwareDetections);
                    config.AlertRansomwareDetections = alertRansomwareDetections;
                }
                
                if (!isParameterEmpty("ransomwareLevel"))
                {
                    // The level is passed on as text; it is not checked against any set of values
                    // here.
                    string ransomwareLevel = Parameter["ransomwareLevel"];
                    config.RansomwareLevel = ransomwareLevel;
                }  
                
                bool alertZeroSizeBackup;
                if (!isParameterEmpty("alertZeroSizeBackup"))
                {
                    alertZeroSizeBackup = true;
                    bool.TryParse(Parameter["alertZeroSizeBackup"], out alertZeroSizeBackup);
                    config.AlertZeroSizeBackup = alertZeroSizeBackup;
                }

                int maxDaysWithoutALicense;
                // The value is assigned only when parsing succeeds, so non-numeric input leaves
                // the config's value untouched.
                if (!isParameterEmpty("maxDaysWithoutALicense") && int.TryParse(Parameter["maxDaysWithoutALicense"], out maxDaysWithoutALicense))
                {
                    config.MaxDaysWithoutALicense = maxDaysWithoutALicense;
                }

                int maxDaysWithoutASupport;
                if (!isParameterEmpty("maxDaysWithoutASupport") && int.TryParse(Parameter["maxDaysWithoutASupport"], out maxDaysWithoutASupport))
                {
                    config.MaxDaysWithoutASupport = maxDaysWithoutASupport;
                }

                if (!isParameterEmpty("alertUpdates"))
                {
                    // The alertUpdates parameter is stored in CheckForUpdates as an unparsed
                    // string.
                    config.CheckForUpdates = Parameter["alertUpdates"];
                }

                
                // The returned Result replaces the local one, and its State is what the summary
                // below reflects.
                result = funcs.getVeeamBackupApplianceStatus(config, result);

            }
            catch (Exception e)
            {
                // Any exception thrown while building the config or during the status call lands
                // here. The check is marked Error, gets an unknownInitErr value, and the exception
                // is logged.
                result.State = ResultState.Error;
                log.Error("VeeamAppliance init failure", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "--An unknown error occured during the initialisation of our Veeam Backup appliance check";
            }


            // The summary is added on both the success path and the error path, so it always
            // carries the state that is finally reported.
            ResultValue fullSum = new ResultValue(result.State);
            result.addValue("summary", fullSum);

            // Logged at debug level only. The line contains the full result text.
            log.Debug("JSON: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Returns true when any of host, username or password is empty. Both the check and the job
        /// listing use it as their guard.
        /// </summary>
        public bool no_arguments()
        {
            return isAnyParameterEmpty("host", "username", "password");
        }

        /// <summary>
        /// Builds a name-to-last-result list of jobs. It uses only the connection and
        /// includeSpecialJobs parameters, not the rest of the check's options.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            if (no_arguments())
            {
                data.setError("Please enter all parameters first (host, authentication data)");
            }
            else
            {
                string host = Parameter["host"];
                string user = Parameter["username"];
                string pw = Parameter["password"];

                // When the parameter is empty, special jobs stay excluded from the listing.
                bool includeSpecialJobs = false;
                if (!isParameterEmpty("includeSpecialJobs"))
                {
                    bool.TryParse(Parameter["includeSpecialJobs"], out includeSpecialJobs);
                }

                // 9419 is the port used when no port parameter is given.
                var port = 9419;
                if (!isParameterEmpty("port"))
                {
                    int.TryParse(Parameter["port"], out port);
                }

 
                // The token must be refreshed before getVeeamJobs, which queries the host with it.
                funcs.refreshLoginToken(host, port, user, pw);
                List<VeeamJob> jobs = funcs.getVeeamJobs(host, port, false, includeSpecialJobs);

                // An empty job list is reported as an error instead of an empty result. Otherwise
                // each job's Name becomes a key holding its LastResult.
                if (jobs.Count == 0)
                    data.setError("No jobs found!");
                else
                    foreach (var job in jobs)
                        data.addValue(job.Name, job.LastResult);
            }

            return data;
        }
    }
}
