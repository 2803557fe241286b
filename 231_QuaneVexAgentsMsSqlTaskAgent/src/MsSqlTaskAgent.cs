/*
 * Checks SQL Server Agent jobs for the monitoring agent. execute reads the agent parameters and
 * fills defaults for the optional ones. It then hands them, with a fresh Result, to
 * MsSqlTaskFuncs.getMsSqlTaskInfo and finally adds a summary value holding the final state.
 * getRemoteData uses the same connection parameters to list the server's jobs, for choosing which
 * ones to check. Both methods first call no_arguments, which requires DBServer and
 * UseWindowsAuthentication to be filled.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Globalization;
using log4net;

namespace QuaneVex.Agents.MsSqlTaskAgent
{
    [Agent("MsSqlTaskAgent", "0FBC74E4-ADAA-47D4-9283-DE02F522B60A", true, Author = "Alex Example",
        Version = "1.0", CreateDate = "01.02.2016",
        Category = "Database")]
    public class MsSqlTaskAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MsSqlTaskAgent));
        /// <summary>
        /// One helper per agent instance, so the assemblies it caches are shared by execute and
        /// getRemoteData.
        /// </summary>
        private MsSqlTaskFuncs funcs = new MsSqlTaskFuncs();

        public override Result execute()
        {
            var result = new Result("main", 100, Guid);

            // Without a server or an authentication mode no connection is attempted, and the
            // result is returned as NotConfigured without the summary value.
            if (no_arguments())
            {
                result.State = ResultState.NotConfigured;
                return result;
            }

            try
            {
                // Defaults used when an optional parameter is empty: disabled jobs count as
                // errors, a job may go 12 days without a run, no job filter is applied, and the
                // mode is positive.
                bool ignoreNotEnabled = false;
                double maxDaysWithoutAJob = 12;
                string username = string.Empty;
                string password = string.Empty;
                string selectedJobsRaw = string.Empty;
                string jobMode = "positive";

                string dbServer = Parameter["DBServer"];
                // bool.Parse accepts only true or false text, in any letter case; anything else
                // throws, and the catch below turns it into an Error result.
                bool winAuth = bool.Parse(Parameter["UseWindowsAuthentication"]);

                if (!isParameterEmpty("ignoreNotEnabled"))
                {
                    ignoreNotEnabled = bool.Parse(Parameter["ignoreNotEnabled"]);
                }

                if (!isParameterEmpty("Username"))
                {
                    username = Parameter["Username"];
                }

                if (!isParameterEmpty("Password"))
                {
                    password = Parameter["Password"];
                }

                if (!isParameterEmpty("selectedJobs"))
                {
                    selectedJobsRaw = Parameter["selectedJobs"];
                }

                if (!isParameterEmpty("jobMode"))
                {
                    jobMode = Parameter["jobMode"];
                }

                if (!isParameterEmpty("maxDaysWithoutAJob"))
                {
                    var tmpDouble = Parameter["maxDaysWithoutAJob"];

                    // A comma is swapped for a dot before parsing with the invariant culture. If
                    // TryParse fails, maxDaysWithoutAJob becomes 0, so any job that last ran more
                    // than 0.0 days ago is reported.
                    if (tmpDouble.Contains(","))
                    {
                        tmpDouble = tmpDouble.Replace(",", ".");
                    }
                    double.TryParse(tmpDouble, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutAJob);
                }

                // The helper receives and returns the same Result, setting its State, values and
                // Message.
                result = funcs.getMsSqlTaskInfo(dbServer, username, password, winAuth, maxDaysWithoutAJob, selectedJobsRaw,
                    jobMode, ignoreNotEnabled, result);
            }
            catch (Exception ex)
            {
                log4.Debug("MS SQL Task Error reading parameters", ex);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initialization of our MS Sql Task check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added on every path past the configuration check, including errors, so the summary
            // mirrors whatever State the check ended with.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result);

            return result;
        }

        /// <summary>
        /// Feeds the job selection list; on any failure the returned data carries an error text
        /// instead of entries.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            var remote_data = new RemoteData();

            try
            {
                if (no_arguments())
                {
                    remote_data.setError("Please fill out the necessary settings first");
                    return remote_data;
                }

                string dbServer = Parameter["DBServer"];
                bool winAuth = bool.Parse(Parameter["UseWindowsAuthentication"]);
                // Passed as given. With Windows authentication and either value empty, getJobs
                // falls back to the integrated login of the running process.
                string username = Parameter["Username"];
                string password = Parameter["Password"];

                // getJobs throws on connection or job-server failures, and the catch below turns
                // the exception message into the remote-data error.
                var jobList = funcs.getJobs(dbServer, username, password, winAuth);

                if (jobList.Count == 0)
                {
                    remote_data.setError("No jobs found!");
                    return remote_data;
                }

                // Each entry maps a job name to the text of its last-run date.
                foreach (var item in jobList)
                {
                    remote_data.addValue(item.Key, item.Value);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("MS SQL Task, getRemoteData", ex);
                remote_data.setError(ex.Message);
            }

            return remote_data;
        }

        /// <summary>
        /// True when either required parameter is empty; the optional parameters are not checked
        /// here.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("DBServer") || isParameterEmpty("UseWindowsAuthentication"))
                return true;

            return false;
        }
    }
}
