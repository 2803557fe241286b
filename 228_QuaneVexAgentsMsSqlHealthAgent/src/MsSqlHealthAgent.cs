/*
 * Runs an MS SQL health check as an agent built on GenericAgent. execute reads its settings from
 * Parameter, stops early if a required one is missing, and folds the domain into the user name. It
 * then rejects fractional size thresholds, parses the optional limits with fallback values, and
 * passes everything to getMsSqlHealthV2, whose returned Result gets a summary value added.
 * getRemoteData uses the same credential handling to list either jobs or databases for a remote
 * request. getConfigurations offers one configuration when a Windows service name contains
 * "MSSQL".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;

using System.ServiceProcess;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.MsSqlHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("MsSqlHealthAgent",
    "6721F741-15F7-4527-8861-FBD560FDE902", true, Author = "Jane Doe",
      Version = "1.0.511.0", CreateDate = "20.04.2012",
        Category = "Database")]
    public class MsSqlHealthAgent : GenericAgent
    {
        /// <summary>
        /// Static, so every agent instance writes to the same logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MsSqlHealthAgent));
        /// <summary>
        /// One helper per agent instance, shared by execute for the health check and by
        /// getRemoteData for the job and database listings.
        /// </summary>
        private MsSqlHealthFunctions funcs = new MsSqlHealthFunctions(); 

        /// <summary>
        /// Separator between instance names in usedInstances; for example
        /// "MSSQLSERVER|,|SQLEXPRESS" yields two entries, while a single plain comma does not
        /// split.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Created before any check so that every exit path returns this same object; the later
            // comparison with ResultState.Ok decides whether the health query runs at all.
            Result result = new Result("main", 102, this.Guid);
            // A missing required parameter returns at once with FailedWithoutRetry, with no
            // message and no summary value.
            if (no_arguments())
            {
                result.State = ResultState.FailedWithoutRetry;
                return result;
            }
            try
            {
                string dbServer = String.Empty;
                bool useWindowsAuth = true;
                string username = String.Empty;
                string password = String.Empty;
                string usedInstances = String.Empty;
                string domain = String.Empty;

                // Fallbacks used when the optional parameters are absent: 90 for RAM usage and 8
                // days without a job; -1 for backups is passed on unchanged when that parameter is
                // empty.
                int maxRamUsageDatabase = 90;
                GenericUnit maxSizeDbFile = null;

                List<string> usedServices = new List<string>();
                double maxDaysWithoutAJob = 8;
                double maxDaysWithoutABackup = -1;

                dbServer = Parameter["DBServer"];
                // bool.TryParse sets its out value to false on unparsable text, so an invalid
                // setting turns Windows authentication off rather than keeping the initial true.
                bool.TryParse(Parameter["UseWindowsAuthentication"], out useWindowsAuth);
                username = Parameter["Username"];
                password = Parameter["Password"];
                usedInstances = Parameter["usedInstances"];

                try
                {
                    if (!isParameterEmpty("domain")) domain = Parameter["domain"];

                    // Index 0 is taken as the user and index 1 as the domain; any exception in
                    // this block is swallowed, leaving username as it was read.
                    string[] userPlusDomain = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = userPlusDomain[0];
                    domain = userPlusDomain[1];

                    try
                    {
                        log4.Debug("domain is " + domain);
                    }
                    catch (Exception) {}

                    // The domain is prepended only when it is non-empty and does not contain
                    // "null" in any letter case; for example domain "CORP" and user "svc" give
                    // "CORP\svc".
                    if (!String.IsNullOrEmpty(domain) && !domain.ToLower().Contains("null"))
                    {
                        username = domain + "\\" + username;
                    }
                }
                catch (Exception) { }

                // Any comma or dot in either size threshold fails the run, so "2.5" or "2,4" is
                // rejected while "2" passes; both parameters are known to be present after
                // no_arguments.
                if (Parameter["maxSizeLogFile"].ToString().Contains(",") || Parameter["maxSizeLogFile"].ToString().Contains(".")
                    || Parameter["maxSizeDbFile"].ToString().Contains(",") || Parameter["maxSizeDbFile"].ToString().Contains("."))
                {
                    result.State = ResultState.Failed;
                    result.addValue("wrongThreshs", new ResultValue(ResultState.Failed));
                    result.Message = "Sorry.. only integer values like (1 or 2 or 3 ) are supported! Float values (1,2 or 2,4 or 2.5) are not supported. Please correct your thressholds!";
                }
                // After a threshold failure this block is skipped, so the Failed state and message
                // survive into the summary.
                if (result.State == ResultState.Ok)
                {
                    string maxSizeLogFileString = Parameter["maxSizeLogFile"];
                    // The database size is parsed into a GenericUnit here, while the log size is
                    // handed on as the raw string.
                    maxSizeDbFile = new GenericUnit(Parameter["maxSizeDbFile"].ToString());


                    try
                    {
                        // Int32.Parse throws before assigning on non-numeric text, and the catch
                        // keeps the default of 90.
                        if (!isParameterEmpty("maxRamUsageDatabase"))
                            maxRamUsageDatabase = Int32.Parse(Parameter["maxRamUsageDatabase"]);
                    }
                    catch (Exception) { }

                    // An empty usedInstances leaves usedServices as an empty list.
                    if (usedInstances != String.Empty)
                    {
                        usedServices = getUsedServiceList(usedInstances);
                    }

                    if (!isParameterEmpty("maxDaysWithoutAJob"))
                    {
                        string maxLimitStr = Parameter["maxDaysWithoutAJob"];

                        // A comma is turned into a dot before parsing, so "1,5" is parsed as "1.5"
                        // under the invariant culture. If TryParse fails, maxDaysWithoutAJob becomes
                        // 0 rather than keeping the default of 8.
                        if (maxLimitStr.Contains(","))
                        {
                            maxLimitStr = maxLimitStr.Replace(",", ".");
                        }

                        double.TryParse(maxLimitStr, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutAJob);
                    }

                    if (!isParameterEmpty("maxDaysWithoutABackup"))
                    {
                        // Unlike the other optional values this has no local catch, so a parse
                        // exception reaches the outer handler and fails the run.
                        maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                    }
                    string ignoreJobsRegularExpression = string.Empty;
                    if (!isParameterEmpty("ignoredJobs"))
                    {
                        ignoreJobsRegularExpression = Parameter["ignoredJobs"];
                    }
                    // Stays -1 when the parameter is absent; a present but unparsable value
                    // becomes 0 because TryParse clears its out value on failure.
                    double minFreeSpace = -1;
                    if (!isParameterEmpty("minFreeSpace"))
                    {
                        //Convert comma to point and parse with the invariant culture, whatever the language settings of Windows.
                        string minFreeS = Parameter["minFreeSpace"];
                        if (minFreeS.Contains(","))
                        {
                            minFreeS = minFreeS.Replace(",", ".");
                        }

                        double.TryParse(minFreeS, NumberStyles.Float, CultureInfo.InvariantCulture, out minFreeSpace);
                    }

                    bool checkAlwaysOnState = false;
                    if (!isParameterEmpty("checkAlwaysOnState"))
                    {
                        // Unparsable text leaves checkAlwaysOnState false.
                        bool.TryParse(Parameter["checkAlwaysOnState"], out checkAlwaysOnState);
                    }

                    string instanceModeParameter = "positive";
                    try
                    {
                        if (!isParameterEmpty("instanceMode"))
                            instanceModeParameter = Parameter["instanceMode"];
                    }
                    catch (Exception) { }

                    // The current result is passed in and replaced by the returned object, which
                    // then receives the summary value below.
                    result = funcs.getMsSqlHealthV2(dbServer, username, password, useWindowsAuth, usedServices, maxSizeDbFile,
                        maxSizeLogFileString, maxDaysWithoutABackup, maxDaysWithoutAJob, ignoreJobsRegularExpression, minFreeSpace,
                        checkAlwaysOnState, instanceModeParameter, maxRamUsageDatabase, result);
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup or the health query ends here; the run is marked
                // Failed with a generic message and the "unknownInitErr" marker.
                log4.Error("MsSql Health action", ex);
                result.State = ResultState.Failed;
                result.Message = "An unknown error has occured during the initialisation of our MS Sql Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }

            // Built on both the success and the failure path, so the summary always carries the
            // final state, the interval and the two size thresholds as configured.
            ResultValue summaryValue = new ResultValue(result.State);
            summaryValue.addValue("interval", Interval);
            summaryValue.addValue("maxLog", Parameter["maxSizeLogFile"].ToString());
            summaryValue.addValue("maxDB", Parameter["maxSizeDbFile"].ToString());
            result.addValue("summary", summaryValue);
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        /// <summary>
        /// A string without the separator becomes a single entry even if it contains commas;
        /// RemoveEmptyEntries drops the empty piece in "A|,||,|B", giving two entries.
        /// </summary>
        private List<string> getUsedServiceList(string serviceString)
        {
            string[] serviceList;
            if (serviceString.Contains(SPLIT_STRING))
            {

                serviceList =
                serviceString.Split(new string[1] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                serviceList = new string[1] { serviceString };
            }

            return new List<string>(serviceList);
        }

        // returns true if a required argument is missing
        public bool no_arguments()
        {
            // Username, Password and the other settings are not required here; execute treats them
            // as optional.
            if (isParameterEmpty("DBServer") ||
                isParameterEmpty("UseWindowsAuthentication") ||
                isParameterEmpty("maxSizeLogFile") ||
                isParameterEmpty("maxSizeDbFile")
                 )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Answers a remote listing request: "jobs" selects the job list and any other information
        /// value selects the database list, with each key and value copied into remoteData.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information, string messageId)
        {
            // Initialize startvalues for remote data call.
            log4.Debug("Initiating remote call...");
            int timeoutMilisec = 120000; // = 120s
            bool useWindowsAuth = true;
            string username = String.Empty;
            string password = String.Empty;
            string dbServer = String.Empty;
            RemoteData remoteData = new RemoteData(timeoutMilisec);

            log4.Debug("Starting remote call...");
            try
            {
                // The message is acknowledged before any parameter is read; if this throws, the
                // outer catch records the generic read error.
                this.ContainerLink.ackMessageProcessing(messageId, this.Guid, remoteData);
                dbServer = this.Parameter["DBServer"];
                bool.TryParse(this.Parameter["UseWindowsAuthentication"], out useWindowsAuth);
                username = this.Parameter["Username"];
                password = this.Parameter["Password"];

                try
                {
                    string domain = String.Empty;
                    if (!isParameterEmpty("domain")) domain = Parameter["domain"];
                    string[] userPlusDomain = QuaneVex.Utilities.OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = userPlusDomain[0];
                    domain = userPlusDomain[1];

                    // Here the domain is prepended whenever it is non-empty, with no check for the
                    // text "null".
                    if (!String.IsNullOrEmpty(domain))
                    {
                        username = domain + "\\" + username;
                    }
                }
                catch (Exception) { }

                if (information == "jobs")
                {
                    try
                    {
                        log4.Debug("Getting jobs...");
                        Dictionary<string, string> jobservices =
                        this.funcs.getJobsV2(dbServer, username, password, useWindowsAuth);
                        log4.Debug("Getting jobs done...");

                        // An empty job dictionary sets the error, and the loop below then adds
                        // nothing.
                        if (jobservices.Count == 0)
                        {
                            remoteData.setError("No Jobs found.");
                        }

                        foreach (KeyValuePair<string, string> pair in jobservices)
                        {
                            remoteData.addValue(pair.Key, pair.Value);
                        }
                    }
                    catch (Exception)
                    {
                        // Job lookup failures are handled locally with a hint about SQL Express or
                        // credentials and never reach the outer catch.
                        remoteData.setError("No Jobs found. SQL Express? User/Password correct? ");
                    }
                }
                else
                {
                    // The database lookup has no local catch, so its exceptions get the outer
                    // handler's generic credentials message.
                    log4.Debug("Getting databases...");
                    Dictionary<string, string> services =
                        this.funcs.getDatabasesV2(dbServer, username, password, useWindowsAuth);
                    log4.Debug("Getting databases done...");


                    if (services.Count == 0)
                    {
                        remoteData.setError("No databases found. Please check your combination of instance, username,password");
                    }

                    foreach (KeyValuePair<string, string> pair in services)
                    {
                        remoteData.addValue(pair.Key, pair.Value);
                    }
                }

                log4.Debug("Finishing remote call...");
            }
            catch (Exception ex)
            {
                log4.Error("MsSql Health getList", ex);
                remoteData.setError("Could not read information with the given instance and username/password combination");
            }

            log4.Debug("Finished! " + remoteData?.ToString());
            // Reached on every path, after success and after an error alike, before remoteData is
            // returned.
            remoteData.finished();

            return remoteData;
        }
        /// <summary>
        /// Returns at most one configuration, and an empty list when no service name contains
        /// "MSSQL" (case-sensitive) or when GetServices throws.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();

            try
            {
                ServiceController[] scServices = ServiceController.GetServices();

                foreach (ServiceController scTemp in scServices)
                {
                    try
                    {
                        if (scTemp.ServiceName.Contains("MSSQL"))
                        {
                            AgentConfiguration configuration =
                                new AgentConfiguration(AgentType, "MS SQL Health", 10);
                            ret.Add(configuration);
                            // The finally block still closes the matching controller before the
                            // loop exits; controllers after it are never visited or closed.
                            break;
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        try
                        {
                            // Each visited controller is closed even when reading its name threw,
                            // and a failing Close is ignored.
                            scTemp.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("MSSql Health isInstallable" + ex);
            }

            return ret;
        }
    }
}
