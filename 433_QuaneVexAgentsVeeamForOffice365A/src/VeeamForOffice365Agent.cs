/*
 * Implements a monitoring agent for a backup server. execute reads the credentials, the port and
 * optional thresholds from the agent's Parameter map. It passes them, with its Result, to a
 * Veeam365Funcs helper and reports the Result that the helper returns. getRemoteData logs in
 * through the same helper and lists each job's name and status. getConfigurations offers a default
 * configuration only when the helper reports an installation. The small classes at the top are
 * plain property holders whose fields start as empty strings or DateTime.MinValue rather than
 * null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.VeeamForOffice365Agent
{
    /// <summary>
    /// Holds what a login returns; getRemoteData gets one from getLoginToken and passes it straight
    /// to getVeeamJobs.
    /// </summary>
    public class LoginToken
    {
        private string accessToken = string.Empty;
        private DateTime expiryDate = DateTime.MinValue;
        private string cookie = String.Empty;

        public string Cookie { get => cookie; set => cookie = value; }
        public string AccessToken { get => accessToken; set => accessToken = value; }
        public DateTime ExpiryDate { get => expiryDate; set => expiryDate = value; }
    }

    public class JobSession
    {
        private string logUrl = string.Empty;

        private DateTime endTime = DateTime.MinValue;

        public string LogUrl { get => logUrl; set => logUrl = value; }
        public DateTime EndTime { get => endTime; set => endTime = value; }
    }

    /// <summary>
    /// getRemoteData reports each job's Name and Status as a key and value pair.
    /// </summary>
    public class Job
    {
        private string name = string.Empty;

        private string status = string.Empty;

        private DateTime lastRuntime = DateTime.MinValue;

        private bool isEnabled;

        private string lastLog = string.Empty;

        public string Name { get => name; set => name = value; }
        public string Status { get => status; set => status = value; }
        public DateTime LastRuntime { get => lastRuntime; set => lastRuntime = value; }
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
        public string LastLog { get => lastLog; set => lastLog = value; }
    }

    public class JobLog
    {
        private DateTime date = DateTime.MinValue;

        private string msg = string.Empty;

        public DateTime Date { get => date; set => date = value; }
        public string Msg { get => msg; set => msg = value; }
    }

    public class VeeamLicense
    {
        private string product = string.Empty;
        private string edition = string.Empty;
        private DateTime expirationDate = DateTime.MinValue;
        private DateTime supportExpirationDate = DateTime.MinValue;
        private string package = string.Empty;

        public string Product { get => product; set => product = value; }
        public DateTime ExpirationDate { get => expirationDate; set => expirationDate = value; }
        public DateTime SupportExpirationDate { get => supportExpirationDate; set => supportExpirationDate = value; }
        public string Edition { get => edition; set => edition = value; }
        public string Package { get => package; set => package = value; }
    }

    public class BackupRepository
    {
        public string Name { get; set; } = string.Empty;
        public bool IsOutOfSync { get; set; }
    }

    [AgentAttribute("VeeamForOffice365Agent", "3AF9A747-B93F-4DB9-9C67-1C572110A2D0", true, Author = "Jane Doe", Version = "1.0", CreateDate = "12.06.2019", Category = "Backup")]
    public class VeeamForOffice365Agent : GenericAgent
    {
        /// <summary>
        /// One helper instance serves execute, getRemoteData and getConfigurations for the life of
        /// the agent.
        /// </summary>
        private Veeam365Funcs funcs = new Veeam365Funcs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VeeamForOffice365Agent));

        public override Result execute()
        {
            // Starts as NoState; if a required parameter is missing, the method returns at once
            // with Warning and adds no summary value.
            Result r = new Result("main", DataTypes.Agents.ResultState.NoState, Guid);

            if (no_arguments())
            {
                r.State = DataTypes.Agents.ResultState.Warning;
                return r;
            }

            try
            {
                // username and pw for veeam authentication
                string username = Parameter["username"];
                string pw = Parameter["password"];
                string port = Parameter["port"];
                // These defaults apply when the matching parameter is empty. For example, with
                // maxDaysTillLicenseExp unset, 30 is passed as maxDaysLicense.
                double maxDaysNoBackup = -1;
                double maxDaysLicense = 30;
                double maxDaysSupport = 30;
                bool ignoreWarnings = false;
                bool checkCopyJobs = false;


                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    maxDaysNoBackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                }
                // The keys must match the stored parameter names exactly, including
                // maxDayTillSupportExp as it is spelled here.
                if (!isParameterEmpty("maxDayTillSupportExp"))
                {
                    maxDaysSupport = DoubleParser.parseDouble(Parameter["maxDayTillSupportExp"]);
                }
                if (!isParameterEmpty("maxDaysTillLicenseExp"))
                {
                    maxDaysLicense = DoubleParser.parseDouble(Parameter["maxDaysTillLicenseExp"]);
                }
                string ignoredJobs = string.Empty;
                if (!isParameterEmpty("ignoredJobs"))
                {
                    ignoredJobs = Parameter["ignoredJobs"];
                }
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    // TryParse sets the flag to false when the text is not "true" or "false" in
                    // any casing, so a value such as "yes" turns the option off instead of raising
                    // an error.
                    Boolean.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                }
                if (!isParameterEmpty("checkCopyJobs"))
                {
                    Boolean.TryParse(Parameter["checkCopyJobs"], out checkCopyJobs);
                }

                // The helper receives r, and its return value replaces r, so the state, values and
                // message it sets become the agent's result.
                r = funcs.getVeeamFor365Health(username, pw, port, ignoredJobs, maxDaysNoBackup, ignoreWarnings, maxDaysLicense, maxDaysSupport, checkCopyJobs, r);
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from the helper ends up here. The state becomes
                // Error and this fixed message replaces any earlier one.
                r.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                log4.Error("Veeam365 execute failure", ex);
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                r.Message = "--An unknown error occured during the initialisation of our Veeam For Office365 check";
            }
            // Added after the try block so the summary mirrors the final state, whether the helper
            // or the catch set it.
            r.addValue("summary", new ResultValue(r.State));
            log4.Debug("json output " + r.ToString());
            return r;
        }

        public bool no_arguments()
        {
            // True when any one of the three required parameters is empty; execute and
            // getRemoteData both stop early on it.
            return isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("port");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData value = new RemoteData();

            try
            {
                // Missing parameters are reported as an error on the returned data, not thrown.
                if (no_arguments())
                {
                    value.setError("Not all params entered!");
                    return value;
                }

                string username = Parameter["username"];
                string pw = Parameter["password"];
                string port = Parameter["port"];
                bool checkCopyJobs = false;
                if (!isParameterEmpty("checkCopyJobs"))
                {
                    Boolean.TryParse(Parameter["checkCopyJobs"], out checkCopyJobs);
                }

                LoginToken loginToken = funcs.getLoginToken(username, pw, port);
                // The third argument is fixed to false here, while checkCopyJobs is parsed the
                // same way as in execute.
                List<Job> jobs = funcs.getVeeamJobs(port, loginToken, false, checkCopyJobs);
                foreach (Job _job in jobs)
                {
                    // Each job is added under its name, so any handling of repeated names is left
                    // to RemoteData.addValue.
                    value.addValue(_job.Name, _job.Status);
                }
            }
            catch(Exception ex)
            {
                log4.Debug("Veeam getRemoteData", ex);
                // Any exception from the login or the job lookup reaches the caller only as "No
                // jobs found!". The details go to the log at Debug level.
                value.setError("No jobs found!");
            }

            return value;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                // When the check reports no installation or throws, the list comes back empty and
                // no configuration is offered.
                if (funcs.isInstalled())
                {
                    // The new configuration gets 60 and a port setting of "4443" as its defaults.
                    // The port is stored as text because execute and getRemoteData read it back as
                    // a string.
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "Veeam Backup for Office365", 60);
                    configuration.Settings.Add("port", "4443");
                    list.Add(configuration);
                }
            }
            catch(Exception ex)
            {
                log4.Debug("Veeam365, isInstallble", ex);
            }
            return list;
        }
    }
}
