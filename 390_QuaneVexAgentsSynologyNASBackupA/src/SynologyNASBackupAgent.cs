/*
 * Checks backups on a NAS by reading host, credentials and optional limits from the agent
 * parameters, then handing them to one of four query routines on a shared SynologyNASBackupFuncs
 * instance, chosen by the "product" parameter. The routine returns the Result, and execute then
 * adds a "summary" value that copies its final state. getRemoteData uses the same credentials and
 * product to fetch a job list and copies it into key/value pairs. Any exception that escapes
 * either method becomes a generic error rather than propagating.
 */
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SynologyNASBackupAgent", "F7C88B8B-9F97-41FF-A671-A4F3F355B2AF", true, Author = "Alex Sample", Version = "6.0.0.0", CreateDate = "05.10.2020", Category = "Backup")]
    public class SynologyNASBackupAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SynologyNASBackupAgent));

        /// <summary>
        /// One helper instance serves both execute and getRemoteData and performs every remote
        /// query.
        /// </summary>
        SynologyNASBackupFuncs funcs = new SynologyNASBackupFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // The initial result is passed into the chosen routine and replaced by what it
            // returns.
            Result res = new Result("main", 100, Guid);
            // A missing host, username or password ends the check as neutral, and this early
            // return also skips the "summary" value added at the end.
            if (no_arguments())
            {
                res.State = ResultState.neutral;
                return res;
            }

            try
            {
                string host = Parameter["host"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                bool ignoreWarnings = false;
                // Eight days is the default unless the parameter is given.
                double maxDaysWithoutABackup = 8;

                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                }
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    // Boolean.Parse accepts only "true" or "false", ignoring case. Any other text
                    // throws, and the outer catch turns that into the error result.
                    ignoreWarnings = Boolean.Parse(Parameter["ignoreWarnings"]);
                }
                string jobList = string.Empty;
                string jobMode = "positive";
                // Exceptions while reading the optional job filters are swallowed, which leaves an
                // empty job list and "positive" mode.
                try
                {
                    if (!isParameterEmpty("selectedJobs"))
                    {
                        jobList = Parameter["selectedJobs"];
                    }

                    if (!isParameterEmpty("jobMode"))
                    {
                        jobMode = Parameter["jobMode"];
                    }
                }
                catch (Exception)
                {
                    // ignore
                }

                string product = string.Empty;

                try
                {
                    if (!isParameterEmpty("product"))
                    {
                        product = Parameter["product"];
                    }
                }
                catch (Exception)
                {
                    // ignore
                }

                // An empty or unrecognised product falls to the default routine, which does not
                // receive jobList or jobMode. For example, "activeBkup365" selects the 365
                // routine, while "" selects the old-backup routine.
                switch (product)
                {
                    case "hyperBkup":
                        res = funcs.getSynologyHyperBackupInfo(host, username, password, ignoreWarnings, maxDaysWithoutABackup, jobList, jobMode, res);
                        break;
                    case "activeBkup365":
                        res = funcs.getSynologyActiveBackup365Info(host, username, password, ignoreWarnings, maxDaysWithoutABackup, jobList, jobMode, res);
                        break;
                    case "activeBkup":
                        res = funcs.getSynologyActiveBackupInfo(host, username, password, ignoreWarnings, maxDaysWithoutABackup, jobList, jobMode, res);
                        break;
                    default:
                        res = funcs.getSynologyOldBackupInfo(host, username, password, ignoreWarnings, maxDaysWithoutABackup, res);
                        break;
                }
            }
            catch (Exception ex)
            {
                // This path replaces whatever the routine may have set with a fixed error message
                // and an "unknownInitErr" value.
                log4.Debug("SynologyNASBackupAgent - inititialisation failed", ex);
                res.addValue("unknownInitErr", new ResultValue(ResultState.error));
                res.State = ResultState.error;
                res.Message = "--Error: An unknown error has occured during the initialisation of our Synology NAS backup check!";
            }
            // This runs on both the success path and the caught-error path, so "summary" always
            // equals the final res.State there.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
        /// Returns true when any one of the three required connection parameters is empty.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("host") || isParameterEmpty("username") || isParameterEmpty("password"));
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    // The method returns this error message instead of throwing, like every other
                    // failure path in it.
                    remoteData.setError("Please fill out all required parameters!");
                    return remoteData;
                }

                string host = Parameter["host"];
                string username = Parameter["username"];
                string password = Parameter["password"];

                string product = string.Empty;

                try
                {
                    if (!isParameterEmpty("product"))
                    {
                        product = Parameter["product"];
                    }
                }
                catch (Exception)
                {
                    // ignore
                }

                // The product is passed as read, even when it is empty.
                var jobs = funcs.getJobsForRemoteData(host, username, password, product);
                // An empty job list is reported as an error rather than as empty data.
                if (jobs.Count == 0)
                {
                    remoteData.setError("No jobs found!");
                    return remoteData;
                }

                foreach (var kv in jobs)
                {
                    // Each job entry is copied as a separate key/value pair.
                    remoteData.addValue(kv.Key, kv.Value);
                }
                return remoteData;
            }
            catch (Exception ex)
            {
                log4.Debug("SynoNasBackup, remote data failed", ex);
                // Any exception, including one from the remote query, yields this fixed message,
                // and the detail goes only to the debug log.
                remoteData.setError("Unknown error while receiving job data!");
                return remoteData;
            }
        }
    }
}
