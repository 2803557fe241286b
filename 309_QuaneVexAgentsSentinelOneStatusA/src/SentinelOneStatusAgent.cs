/*
 * Checks the health of a locally installed endpoint security agent on Windows and reports it as a
 * Result for the monitoring framework. SentinelOneStatusAgent.execute reads its two parameters and
 * passes them, with a fresh Result, to SentinelOneAgentFuncs.getSentinelOneAgentHealth. That
 * method finds the agent's service executable, picks one of two local SQLite databases, and reads
 * a details row and all threat rows, parsing each row's JSON into AgentDetails and ThreatInfo
 * objects. Every failed check sets the shared Result to error and adds a line to a text overview
 * that becomes the Result message. getConfigurations offers one check configuration only when the
 * service's install path can be found.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;

namespace QuaneVex.Agents.SentinelOneStatusAgent
{
    /// <summary>
    /// Holds the check logic. It is stateless apart from static constants, so the single instance
    /// kept by the agent can be reused across runs.
    /// </summary>
    public class SentinelOneAgentFuncs
    {
        /// <summary>
        /// The logger is keyed to SentinelOneStatusAgent, so both classes in this file write under
        /// the same logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SentinelOneStatusAgent));
        /// <summary>
        /// Preferred database location. UI_DB_24_1 is used only when this file does not exist, and
        /// the same fallback is applied in three places below.
        /// </summary>
        private static readonly string UI_DB = @"C:\ProgramData\Sentinel\data\ui_db\uidb.sqlite3";
        private static readonly string UI_DB_24_1 = @"C:\ProgramData\Sentinel\UserData\ui_db\uidb.sqlite3";
        /// <summary>
        /// Only the first row returned is read, and its data column must hold a JSON object.
        /// </summary>
        private static readonly string AGENT_DETAILS = "select * from details";
        /// <summary>
        /// Every row is read; each needs a data column with JSON and a timestamp column readable as
        /// a DateTime.
        /// </summary>
        private static readonly string THREAT_DETAILS = "select * from threats";

        /// <summary>
        /// Fills and returns the given result; the caller's Result object is mutated, not copied.
        /// State is only ever set to error here, never back, so a state the caller set earlier
        /// survives unless a check fails. Any exception after the install check is caught locally
        /// and reported as unknownErr, keeping the overview lines written so far.
        /// </summary>
        public Result getSentinelOneAgentHealth(double maxDaysSinceLastContact, bool alertReboot, Result result)
        {
            StringBuilder overview = new StringBuilder();
            overview.AppendLine("SentinelOne Agent Overview");
            overview.AppendLine("--------------------------------------------------");

            string installPath = getInstallPath();

            // Created before the install check, so even a notInstalled result carries the
            // threshold in days.
            result.MeasurementValues = new MeasurementValues(maxDaysSinceLastContact, MeasurementUnit.days);

            // An empty path means the service is missing or its lookup failed (see
            // getInstallPath); nothing else is checked then.
            if (String.IsNullOrEmpty(installPath))
            {
                result.State = ResultState.error;
                overview.AppendLine("--ERROR: The product could not be found on this system!");

                result.addValue("notInstalled", new ResultValue(ResultState.error));
                result.Message = overview.ToString();
                return result;
            }

            // ---------------------------------
            // Overview
            // ---------------------------------
            try
            {
                // Version
                try
                {
                    // Reads version data from the service's path with quotes stripped; any failure
                    // here only leaves the version out, and the remaining checks still run.
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(installPath);
                    ResultValue rvVers = new ResultValue(ResultState.notification);
                    rvVers.addValue("vers", info.ProductVersion);
                    result.addValue("versionInfo", rvVers);
                    overview.AppendLine("---Version: " + info.ProductVersion);
                }
                catch (Exception ex) { }

                // DB Access
                if (!File.Exists(UI_DB) && !File.Exists(UI_DB_24_1))
                {
                    result.State = ResultState.error;
                    overview.AppendLine("---ERROR: Product not supported, no API found! Please contact our support! ");

                    result.addValue("noAPI", new ResultValue(ResultState.error));
                    result.Message = overview.ToString();
                    return result;
                }

                overview.AppendLine("");

                // ---------------------------------
                // Detail UI - Data 
                // ---------------------------------
                overview.AppendLine("Agent Information");
                overview.AppendLine("----------------------------------------");

                // Same choice as in getAgentDetails and getThreats: the older location wins when
                // both exist.
                string usedPath = UI_DB;

                // 24.1
                if (!File.Exists(usedPath))
                {
                    usedPath = UI_DB_24_1;
                }


                // A missing or non-boolean JSON field throws inside getAgentDetails and lands in
                // the catch below as unknownErr.
                var details = getAgentDetails(usedPath);

                ResultValue rvAgentInfo = new ResultValue();
                // Tracks whether any agent-info check failed, so summaryState for this section can
                // be set independently of failures elsewhere.
                bool error = false;

                if (!details.Enabled)
                {
                    result.State = ResultState.error;
                    error = true;
                    overview.AppendLine("---ERROR: Product is disabled");

                    rvAgentInfo.addValue("isEnabled", 0);
                    rvAgentInfo.addValue("enableState", ResultState.error);
                }
                else
                {
                    overview.AppendLine("---OK: Product is enabled");

                    rvAgentInfo.addValue("isEnabled", 1);
                    rvAgentInfo.addValue("enableState", ResultState.success);
                }

                // A pending reboot counts as an error only when alertReboot is true; otherwise it
                // is recorded as a notification and result.State is left unchanged.
                if (details.RebootRequired)
                {
                    if (alertReboot)
                    {
                        result.State = ResultState.error;
                        error = true;
                        overview.AppendLine("---ERROR: Reboot required!");
                        rvAgentInfo.addValue("rebReqState", ResultState.error); 
                    }
                    else
                    {
                        overview.AppendLine("---Info: Reboot required!");
                        rvAgentInfo.addValue("rebReqState",  ResultState.notification);
                    }

                    rvAgentInfo.addValue("isRebReq", 1);
              
                }
                else
                {
                    rvAgentInfo.addValue("isRebReq", 0);
                    overview.AppendLine("---OK: No reboot required!");
                    rvAgentInfo.addValue("rebReqState", ResultState.success);
                }

                // Elapsed time since the last management contact, rounded to one decimal. Example:
                // last seen 3.26 days ago gives 3.3, which exceeds the default limit of 2 and
                // raises an error; 1.96 days gives 2.0, which is not greater than 2 and passes.
                double days = Math.Round((DateTime.Now - details.LastConnected).TotalDays, 1);
                if (days > maxDaysSinceLastContact)
                {
                    result.State = ResultState.error;
                    error = true;
                    overview.AppendLine("---ERROR: Last contact to management console was at  " + maxDaysSinceLastContact.ToString());
                    rvAgentInfo.addValue("lastContState", ResultState.error);
                }
                else
                {
                    overview.AppendLine("---OK: Last contact to management console was at  " + maxDaysSinceLastContact.ToString());
                    rvAgentInfo.addValue("lastContState", ResultState.success);
                }

                rvAgentInfo.addValue("lastContact", details.LastConnected.ToString());
                rvAgentInfo.addValue("lastContactInDays", days);
                // Stores the rounded day count under its own name, next to the threshold set at
                // the start.
                result.MeasurementValues.setValue("last contact in days", days);

                // result.State is already error on every path that set the flag; this branch
                // mainly records the section summary.
                if (error)
                {
                    result.State = ResultState.error;
                    rvAgentInfo.addValue("summaryState", ResultState.error);
                }
                else
                {
                    rvAgentInfo.addValue("summaryState", ResultState.success);
                }

                result.addValue("agentInfo", rvAgentInfo);

                // ---------------------------------
                // Detail UI - Modules 
                // ---------------------------------
                overview.AppendLine();
                overview.AppendLine("Module Overview");
                overview.AppendLine("-------------------------------------------");

                // Module flags are informational only: none of them changes result.State.
                ResultValue rvModules = new ResultValue();

                if (details.AntiTamperEnabled)
                {
                    rvModules.addValue("isTampEnabled", 1);
                    overview.AppendLine("---INFO: Tamper protection enabled");
                }
                else
                {
                    rvModules.addValue("isTampEnabled", 0);
                    overview.AppendLine("---INFO: Tamper protection disabled");
                }

                if (details.DcState)
                {
                    rvModules.addValue("isDCEnabled", 1);
                    overview.AppendLine("---INFO: Interface control enabled");
                }
                else
                {
                    rvModules.addValue("isDCEnabled", 0);
                    overview.AppendLine("---INFO: Interface control disabled");
                }

                if (details.FwState)
                {
                    rvModules.addValue("isFWEnabled", 1);
                    overview.AppendLine("---INFO: Firewall control enabled");
                }
                else
                {
                    rvModules.addValue("isFWEnabled", 0);
                    overview.AppendLine("---INFO: Firewall control disabled");
                }

                if (details.DvState)
                {
                    rvModules.addValue("isDVEnabled", 1);
                    overview.AppendLine("---INFO: Visibiliy enabled");
                }
                else
                {
                    rvModules.addValue("isDVEnabled", 0);
                    overview.AppendLine("---INFO: Visibiliy disabled");
                }

                if (details.RangerState)
                {
                    rvModules.addValue("isRangerEnabled", 1);
                    overview.AppendLine("---INFO: Ranger enabled");
                }
                else
                {
                    rvModules.addValue("isRangerEnabled", 0);
                    overview.AppendLine("---INFO: Ranger disabled");
                }

                result.addValue("modInfo", rvModules);


                // ---------------------------------
                // Detail UI - Infections 
                // ---------------------------------
                overview.AppendLine();
                overview.AppendLine("Virus Overview");
                overview.AppendLine("---------------------------------");
                var threats = getThreats(usedPath);

                int threatCount = 0;
                // Counts every threat row, including those skipped by the status filter below, so
                // it can be larger than the active count.
                result.MeasurementValues.setValue("All infection count", threats.Count);
              
                foreach (var threat in threats)
                {
                    // Rows with incident_status 0 or 2 are not counted; any other value, including
                    // the ThreatInfo default of -1, is treated as an active infection.
                    if (threat.IncidentStatus != 2 && threat.IncidentStatus != 0)
                    {
                        threatCount ++;

                        // Each active infection adds its own error ResultValue, and result.State
                        // becomes error.
                        ResultValue rvInfect = new ResultValue(ResultState.error);
                        result.State = ResultState.error;
                        overview.AppendLine("---ERROR: Infection found " + threat.Path);
                        overview.AppendLine("--------Found at " + threat.FoundAt.ToString());

                        rvInfect.addValue("date", threat.FoundAt.ToString());
                        // Long paths are cut to a fixed length for display; the overview line
                        // above keeps the full path.
                        rvInfect.addValue("path", shortenFilePath(threat.Path));
                        rvInfect.addValue("stateStr", threat.IncidentStatus);
                        // inQuar is added only when the threat is mitigated; it is absent
                        // otherwise, not set to 0.
                        if (threat.InQuarantine)
                        {
                            rvInfect.addValue("inQuar", 1);
                        }
                        result.addValue("virInfo", rvInfect);
                    }
                }

                // No viruses
                if (threatCount == 0)
                {
                    overview.AppendLine("---OK: No (active) infections found!");
                    result.addValue("noInfect", new ResultValue(ResultState.success));
                }

                result.MeasurementValues.setValue("Active infection count", threatCount);

            }
            catch (Exception ex)
            {
                // Reached from any exception in the checks above. The overview written so far is
                // still used as the message below.
                log4.Error(@"SentinelOne in exec process", ex);
                overview.AppendLine("An unknown error has occured during the execution of our SentinelOne Agent check");
                result.State = ResultState.error;
                result.addValue("unknownErr", new ResultValue(ResultState.error));
            }

            result.Message = overview.ToString();
            return result;
        }

        /// <summary>
        /// Reopens whichever database exists, choosing by the same rule as the caller, and maps the
        /// first row's JSON into an AgentDetails.
        /// </summary>
        private AgentDetails getAgentDetails(string path)
        {
            AgentDetails details = new AgentDetails();

            string usedPath = UI_DB;

            // 24.1
            if (!File.Exists(usedPath))
            {
                usedPath = UI_DB_24_1;
            }

            // New=False opens an existing database without creating one; Version=3 selects the
            // SQLite 3 format.
            using (SQLiteConnection sqlite_conn = new SQLiteConnection("Data Source=" + usedPath + ";Version=3;New=False;Compress=True;"))
            {
                sqlite_conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(AGENT_DETAILS, sqlite_conn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Only one row is consumed. If the table is empty, reading the data column
                        // throws, and the caller reports that as unknownErr.
                        reader.Read();
                        JObject jObject = JObject.Parse(reader["data"].ToString());



                        // Each field is cast straight from the JValue to bool, so a null, missing
                        // or non-boolean field throws instead of falling back to the default.
                        details.Enabled = (bool)((JValue)jObject["agentEnabled"]).Value;
                        details.AntiTamperEnabled = (bool)((JValue)jObject["antitamperingEnabled"]).Value;
                        details.DcState = (bool)((JValue)jObject["dcState"]).Value;
                        details.DvState = (bool)((JValue)jObject["dvState"]).Value;
                        details.FwState = (bool)((JValue)jObject["fwState"]).Value;
                        details.IsConnected = (bool)((JValue)jObject["mgmtConnected"]).Value;
                        // mgmtLastSeen is taken as text, parsed to long and converted by
                        // DateTools.UnixTimeStampToDateTime; a non-numeric value throws
                        // FormatException.
                        details.LastConnected = DateTools.UnixTimeStampToDateTime(long.Parse(((JValue)jObject["mgmtLastSeen"]).Value.ToString()));
                        details.RangerState = (bool)((JValue)jObject["rangerState"]).Value;
                        details.RebootRequired = (bool)((JValue)jObject["rebootRequired"]).Value;
                    }
                }
            }


            return details;
        }


        /// <summary>
        /// Reads every threat row into a ThreatInfo, in the order the reader returns them; an empty
        /// table yields an empty list.
        /// </summary>
        private List<ThreatInfo> getThreats(string path)
        {
            List<ThreatInfo> threats = new List<ThreatInfo>();

            string usedPath = UI_DB;

            // 24.1
            if (!File.Exists(usedPath))
            {
                usedPath = UI_DB_24_1;
            }

            using (SQLiteConnection sqlite_conn = new SQLiteConnection("Data Source=" + usedPath + ";Version=3;New=False;Compress=True;"))
            {
                sqlite_conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(THREAT_DETAILS, sqlite_conn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ThreatInfo threat = new ThreatInfo();
                            string data = reader["data"].ToString();
                            // The discovery time comes from the row's timestamp column, not from
                            // the JSON data.
                            DateTime timestamp = reader.GetDateTime(reader.GetOrdinal("timestamp"));


                            JObject jObject = JObject.Parse(data);

                            // event and incident_status may be stored as numbers or strings in the
                            // JSON; both parse because the value goes through ToString first.
                            threat.EventType = int.Parse(((JValue)jObject["event"]).Value.ToString());
                            threat.IncidentStatus = int.Parse(((JValue)jObject["incident_status"]).Value.ToString());
                            threat.Path = ((JValue)jObject["malicious_path"]).Value.ToString();
                            // mitigated must be a JSON boolean, or the cast throws.
                            threat.InQuarantine = (bool)((JValue)jObject["mitigated"]).Value;
                            threat.FoundAt = timestamp;

                            threats.Add(threat);
                        }
                    }
                }
            }


            return threats;
        }

        /// <summary>
        ///  Method to get the install path to sentinel agent
        /// </summary>
        /// <returns></returns>
        public string getInstallPath()
        {
            // Stays empty when the service is absent or the lookup throws; callers treat empty as
            // not installed.
            string installPath = string.Empty;

            try
            {
                if (Helpers.ServiceInfo.Services.IsServiceInstalled("SentinelAgent"))
                {
                    ServiceControllerEx controller = new ServiceControllerEx("SentinelAgent");

                    // PathName is the service's image path; quotes are removed so FileVersionInfo
                    // can take it as a file path.
                    installPath = controller.PathName.Replace("\"", "");
                }
            }
            catch (Exception ex)
            {
                // Logged only at debug level, because a missing agent is an expected outcome, not
                // a failure.
                log4.Debug("SentinelOne, failure detecting install", ex);
            }

            return installPath;
        }

        /// <summary>
        /// Keeps the first 35 and last 35 characters around "(..)" for paths over 78 characters.
        /// Example: a 100-character path becomes 35 + 4 + 35 = 74 characters, while a 78-character
        /// path is returned unchanged. A null path throws.
        /// </summary>
        private string shortenFilePath(string path)
        {
            if (path.Length > 78)
            {
                int frontLength = 35;

                string front = path.Substring(0, frontLength);
                string back = path.Substring(path.Length - 35);

                path = front + "(..)" + back;
            }

            return path;
        }
    }

    /// <summary>
    /// Plain holder for the parsed details row. Fields default to false and DateTime.MinValue until
    /// getAgentDetails sets them.
    /// </summary>
    public class AgentDetails
    {

        private bool enabled = false;
        private bool antiTamperEnabled = false;
        private bool dcState = false;
        private bool dvState = false;
        private bool fwState = false;
        private bool isConnected = false;

        /// <summary>
        /// MinValue makes the day count very large if it is never set; getAgentDetails always sets
        /// it or throws.
        /// </summary>
        private DateTime lastConnected = DateTime.MinValue;
        private bool rangerState = false;
        private bool rebootRequired = false;

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public bool AntiTamperEnabled
        {
            get { return antiTamperEnabled; }
            set { antiTamperEnabled = value; }
        }

        public bool DcState
        {
            get { return dcState; }
            set { dcState = value; }
        }

        public bool DvState
        {
            get { return dvState; }
            set { dvState = value; }
        }

        public bool FwState
        {
            get { return fwState; }
            set { fwState = value; }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }

        public DateTime LastConnected
        {
            get { return lastConnected; }
            set { lastConnected = value; }
        }

        public bool RangerState
        {
            get { return rangerState; }
            set { rangerState = value; }
        }

        public bool RebootRequired
        {
            get { return rebootRequired; }
            set { rebootRequired = value; }
        }
    }

    /// <summary>
    /// Plain holder for one threat row. The -1 defaults stand for "not read", and getThreats
    /// overwrites every field.
    /// </summary>
    public class ThreatInfo
    {

        private int eventType = -1;
        private int incidentStatus = -1;
        private string path = string.Empty;
        private bool inQuarantine = false;
        private DateTime foundAt = DateTime.MinValue;

        public int EventType
        {
            get { return eventType; }
            set { eventType = value; }
        }

        public int IncidentStatus
        {
            get { return incidentStatus; }
            set { incidentStatus = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public bool InQuarantine
        {
            get { return inQuarantine; }
            set { inQuarantine = value; }
        }

        public DateTime FoundAt
        {
            get { return foundAt; }
            set { foundAt = value; }
        }
    }

    /// <summary>
    /// Registers this class with the agent framework under the given name, identifier and the
    /// antivirus category.
    /// </summary>
    [Agent("SentinelOneStatusAgent", @"46FD6E68-581A-4844-9C11-6496EA0DE84D", true, Author = "Alex Sample", Version="1.0", CreateDate = "10.05.2022", Category="antivirus")]
    public class SentinelOneStatusAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SentinelOneStatusAgent));

        /// <summary>
        ///  Core execute method, delegates to Funcs Class for execution
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                // Parameters
                double maxDaysSinceLastContact = 2;
                if (!isParameterEmpty("maxDaysWithoutContact"))
                {
                    maxDaysSinceLastContact = DoubleParser.parseDouble(Parameter["maxDaysWithoutContact"]);
                }

                bool alertReboot = true;
                if (!isParameterEmpty("alertRebootReq"))
                {
                    // Boolean.Parse accepts only "true" or "false" (any case, surrounding spaces
                    // allowed); any other text throws.
                    alertReboot = Boolean.Parse(Parameter["alertRebootReq"]);
                }

                // Replaces result with the returned object, which is the same instance, now filled
                // by the check.
                result = funcs.getSentinelOneAgentHealth(maxDaysSinceLastContact, alertReboot, result);
            }
            catch(Exception ex)
            {
                log4.Error(@"SentinelOneStatusAgent, execute", ex);
                result.Message = "An unknown error has occured during the initialisation of our SentinelOne Agent check";
                result.State = ResultState.error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // Added after every path, including failures, so summary always reflects the final
            // result.State.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        ///  Get all possible CheckConfigurations that rely on this AgentType
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            try
            {
                if (!string.IsNullOrEmpty(funcs.getInstallPath()))
                {
                    AgentConfiguration ac = new AgentConfiguration(this.AgentType, "SentinelOne Agent Health", 60);
                    configs.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Error("SentinelOneStatusAgent isInstallable", ex);
            }

            return configs;
        }

        /// <summary>
        /// Adds nothing; it forwards unchanged to the base implementation.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            return base.getRemoteData(information);
        }

        /// <summary>
        /// One shared helper instance, used by both execute and getConfigurations.
        /// </summary>
        private SentinelOneAgentFuncs funcs = new SentinelOneAgentFuncs();
    }
}
