/*
 * Runs a backup-status check by reading the agent's parameters, choosing between an install path
 * and a plain check path, and passing the values and a shared Result to TerraCloudFuncs, which
 * returns the filled Result. After either path, or after an error, execute adds a "summary" value
 * that mirrors the final state. getConfigurations offers a default configuration only when a log
 * path can be found. getRemoteData reports the known job names, each paired with its position.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.TerraCloudBackupAgent {
    [Agent("TerraCloudBackupAgent", "1EB0E57F-BDC8-46DD-BBE4-200D0DD14649", true, CreateDate = "04.12.2014", Author = "Alex Example", Version = "1.0.0.367", Category = "Backup")]
    public class TerraCloudBackupAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudBackupAgent));
        /// <summary>
        /// One helper instance serves execute, getConfigurations and getRemoteData.
        /// </summary>
        private TerraCloudFuncs funcs = new TerraCloudFuncs();

        public override Result execute() {
            // The funcs methods receive this Result and return the one that execute then reports.
            Result result = new Result("main", 101, base.Guid);
            bool isInstallVersion = false;
            try {
                // Any non-empty value turns install mode on, even a text such as "false", because
                // the value is never parsed. If the check throws, install mode stays off.
                if (!base.isParameterEmpty("isInstallVersion")) {
                    isInstallVersion = true;
                }
            }
            catch (Exception e) { }

            // In install mode, a missing webConsole, username or password ends the check at once
            // with Unknown. That return skips the summary value.
            if (isInstallVersion && this.no_arguments_install()) {
                result.State = ResultState.Unknown;
                return result;
            }

            try {
                // The default limit is 8 days, and a value that cannot be parsed also falls back
                // to 8.
                double maxDaysWithoutABackupValue = 8;
                string selectedJobs = string.Empty;
                
                //hier kommt jetzt werte vom user inerface um days zu selecten
                if (!base.isParameterEmpty("maxDaysWithoutABackup")) {
                    // A failed parse keeps the default of 8.
                    if (!double.TryParse(base.Parameter["maxDaysWithoutABackup"], out maxDaysWithoutABackupValue))
                        maxDaysWithoutABackupValue = 8;
                }

                try {
                    if (!base.isParameterEmpty("selectedJobs")) {
                        selectedJobs = base.Parameter["selectedJobs"];
                    }
                } catch (Exception e) { }

                // The mode text is passed on unchanged, so any value other than "positive" reaches
                // the helper as given.
                string jobMode = "positive";
                try {
                    if (!base.isParameterEmpty("jobMode")) {
                        jobMode = base.Parameter["jobMode"];
                    }
                } catch (Exception e) { }

                bool ignoreWarnings = false;
                try
                {
                    if (!base.isParameterEmpty("ignoreWarnings"))
                    {
                        // bool.TryParse writes false on failure, so an unparsable value leaves
                        // warnings not ignored.
                        bool.TryParse(base.Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch (Exception e) { }

                // The default of true holds only when the parameter is empty. A value that cannot
                // be parsed, such as "yes", becomes false, because bool.TryParse writes false on
                // failure.
                bool ignoreDisabledAntiRansom = true;
                try
                {
                    if (!base.isParameterEmpty("ignoreDisabledAntiRansom"))
                    {
                        bool.TryParse(base.Parameter["ignoreDisabledAntiRansom"], out ignoreDisabledAntiRansom);
                    }
                }
                catch (Exception e) { }

                if (isInstallVersion) {
                    // These four reads have no local guard. Any exception they raise falls to the
                    // outer catch and yields an Error result.
                    string host = base.Parameter["webConsole"];
                    string username = base.Parameter["username"];
                    string password = base.Parameter["password"];
                    string installedPlugins = base.Parameter["installedPlugins"];
                    string defaultEncryptionPW = string.Empty;
                    try {
                        if (!base.isParameterEmpty("defaultEncryptionPW")) {
                            defaultEncryptionPW = base.Parameter["defaultEncryptionPW"];
                        }
                    }
                    catch (Exception e) { }

                    result = this.funcs.checkForInstallStateAndGetTerraCloudBackupInfo(host, username, password, installedPlugins, defaultEncryptionPW, maxDaysWithoutABackupValue, selectedJobs, jobMode, ignoreWarnings, ignoreDisabledAntiRansom, result);
                }
                else {
                    result = this.funcs.getTerraCloudBackupInfo(maxDaysWithoutABackupValue, selectedJobs, jobMode, ignoreWarnings, ignoreDisabledAntiRansom, result);
                }
            } catch (Exception e) {
                log4.Error("Terra Cloud Backup unknownInit", e);
                result.Message = "Unknown error occured while initialisating the Terra Cloud Backup check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary carries whatever state the helper or the catch left, including Error.
            ResultValue stateOfService = new ResultValue(result.State);
            result.addValue("summary", stateOfService);
            return result;
        }

        public override List<AgentConfiguration> getConfigurations() {
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            try {
                // The configuration is offered only when a non-empty log path is found. An
                // exception instead leaves the returned list empty.
                string logFilePath = funcs.getlogPath();
                if (!String.IsNullOrEmpty(logFilePath)) {
                    AgentConfiguration agentConfig = new AgentConfiguration(AgentType, "Terra Cloud Backup", 120);
                    agentConfig.addSetting("maxDaysWithoutABackup", "8.0");
                    list.Add(agentConfig);
                }
                
            } catch (Exception e) {
                log4.Debug("TerraCloud isInstallable", e);
            }
            return list;
        }

        public bool no_arguments_install() {
            // Returns true when any one of the three connection parameters is empty.
            return base.isParameterEmpty("webConsole") || base.isParameterEmpty("username") || base.isParameterEmpty("password");
        }

        public override RemoteData getRemoteData(string information) {
            RemoteData remData = new RemoteData();

            try {
                List<string> restoreErrorList = this.funcs.getJobs();
                // An empty job list is reported as an error rather than as an empty result.
                if (restoreErrorList.Count == 0)
                {
                    remData.setError("No jobs found!");
                }
                else {
                    // Each job is keyed by its name, with its zero-based position as the value.
                    // For example, jobs A and B give A→"0" and B→"1".
                    int nr = 0;
                    foreach (var single in restoreErrorList) {
                        remData.addValue(single, nr.ToString());
                        nr++;
                    }
                }
            } catch(Exception e) {
                log4.Debug("Error receiving jobs. ", e);
                remData.setError("Failed to receive jobs");
            }

            return remData;
        }
    }
}
