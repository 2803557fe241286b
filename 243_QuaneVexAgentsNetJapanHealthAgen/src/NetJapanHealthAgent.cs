/*
 * Implements a monitoring agent that checks backups made by NetJapan products. execute reads the
 * check's parameters, picks one of three product variants from flag parameters and hands the
 * thresholds to a NetJapanFuncs helper, which fills in the shared Result; a summary value carrying
 * the final state is then appended. getRemoteData uses the same variant selection to list each
 * backup job with its last result. getConfigurations offers one default check for each product the
 * helper reports as installed.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace QuaneVex.Agents.NetJapanHealthAgent
{
    public enum BackupState
    {
        OK,
        Warning,
        Failed
    }

    [Agent("NetJapanHealthAgent", "DE800920-3C0E-47E3-8D96-43FB9F49A22A", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = "20.01.2014", Category = "Backup")]
    public class NetJapanHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetJapanHealthAgent));

        public override Result execute()
        {
            // The Result starts out tied to the agent's Guid; every path below either replaces it
            // with the helper's return value or marks it Critical in the outer catch.
            Result result = new Result("main", 100, Guid);
            try
            {
                string jobType = "backup";

                // Flags are tested in this order, so a configuration carrying both isvStandby and
                // isImageCenterLE runs the imageCenterLE check. A flag counts as set whenever
                // isParameterEmpty reports it non-empty, whatever its text, and a failing lookup
                // leaves the previous type.
                try { if (!isParameterEmpty("isvStandby")) { jobType = "vStandby"; } }
                catch (Exception) { }
                try { if (!isParameterEmpty("isImageCenterLE")) { jobType = "imageCenterLE"; } }
                catch (Exception) { }

                // The default of 8.0 matches the value getConfigurations writes for
                // maxDaysWithoutABackup, and it is handed on under the name hoursSinceLastBackup.
                double hoursSinceLastBackup = 8.0;
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string param = Parameter["maxDaysWithoutABackup"];
                    // Commas become dots before parsing with the invariant culture, so "8,5" is
                    // read as "8.5", which yields 8.5 whatever the machine's decimal separator.
                    if (param.Contains(",")) { param = param.Replace(",", "."); }
                    // When TryParse fails, the out value becomes 0, not the 8.0 default, so a text
                    // such as "abc" yields 0.
                    double.TryParse(param, NumberStyles.Float, CultureInfo.InvariantCulture, out hoursSinceLastBackup);
                }

                int minDaysLicense = 10;
                string selectedBackups = string.Empty;
                string jobMode = "positive";
                try
                {
                    if (!isParameterEmpty("minDaysLicenseDaysLeft"))
                    {
                        string param = Parameter["minDaysLicenseDaysLeft"];
                        if (param.Contains(".")) { param = param.Replace(".", ","); }
                        // This parse uses the current culture; when it fails, minDaysLicense
                        // becomes 0 rather than 10.
                        int.TryParse(param, out minDaysLicense);
                    }
                    if (!isParameterEmpty("selectedBackups")) { selectedBackups = Parameter["selectedBackups"]; }
                }
                catch (Exception ) { }

                try
                {
                    if (!isParameterEmpty("jobMode")) { jobMode = Parameter["jobMode"]; }
                }
                catch (Exception) { }

                // Any jobType other than the two flagged ones, including the initial "backup",
                // falls to the general health check.
                switch (jobType)
                {
                    case "vStandby":
                        result = funcs.getNetJapanvStandbyHealth(hoursSinceLastBackup, minDaysLicense, selectedBackups, jobMode, result);
                        break;

                    case "imageCenterLE":
                        result = funcs.getNetJapanImageCenterLEHealth(hoursSinceLastBackup, minDaysLicense, selectedBackups, jobMode, result);
                        break;

                    default:
                        result = funcs.getNetJapanHealth(hoursSinceLastBackup, minDaysLicense, selectedBackups, jobMode, result);
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("NetJapan Backup unknownInit", e);
                result.Message = "Unknown error occured while initialisating the NetJapan Backup check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // The summary is added on every path, including after the Critical catch, and copies
            // whatever state the result ended with.
            ResultValue resultValueSum = new ResultValue(result.State);
            result.addValue("summary", resultValueSum);
            return result;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                InstallInfo installInfo = null;
                string jobType = "backup";

                try { if (!isParameterEmpty("isvStandby")) { jobType = "vStandby"; } }
                catch (Exception) { }
                try { if (!isParameterEmpty("isImageCenterLE")) { jobType = "imageCenterLE"; } }
                catch (Exception) { }

                installInfo = funcs.getInstallationInfo(jobType, true);
                // Stops early with an error when the product is absent or no CLI was detected, so
                // getBackupJobs runs only once both checks pass.
                if (!installInfo.Installed) { remoteData.setError("Product not found/installed!"); return remoteData; }

                if (string.IsNullOrEmpty(installInfo.DetectedCLI)) { remoteData.setError("Needed version of CLI was not found!"); return remoteData; }

                try
                {
                    List<BackupJob> backupJobList = funcs.getBackupJobs();
                    // An empty job list is reported as an error rather than as empty data.
                    if (backupJobList.Count == 0) { remoteData.setError("No jobs found!!"); return remoteData; }

                    foreach (BackupJob job in backupJobList)
                    {
                        // Each job becomes one value keyed by its name, holding its LastResult as
                        // text.
                        remoteData.addValue(job.Name, job.LastResult.ToString());
                    }
                }
                catch (Exception)
                {
                    // Failures while listing jobs get their own message here, while failures in
                    // the install checks above reach the outer catch.
                    remoteData.setError("Error while getting jobs!");
                }
            }
            catch (Exception e)
            {
                log4.Debug("RemoteData, unknown err", e);
                remoteData.setError("We could not get the backup jobs!");
            }
            return remoteData;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                // Each installed product adds one configuration with the 8.0 default and, for the
                // two variants, the flag that execute and getRemoteData read. If any check throws,
                // the remaining checks are skipped and the configurations already added are
                // returned.
                if (funcs.getInstallationInfo("backup", false).Installed)
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(AgentType, "NetJapan Backup Check", 120);
                    agentConfiguration.addSetting("maxDaysWithoutABackup", "8.0");
                    configurations.Add(agentConfiguration);
                }

                if (funcs.getInstallationInfo("vStandby", false).Installed)
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(AgentType, "NetJapan vStandby Check", 120);
                    agentConfiguration.addSetting("maxDaysWithoutABackup", "8.0");
                    agentConfiguration.addSetting("isvStandby", "true");
                    configurations.Add(agentConfiguration);
                }

                if (funcs.getInstallationInfo("ImageCenterLE", false).Installed)
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(AgentType, "NetJapan ImageCenter LE Check", 120);
                    agentConfiguration.addSetting("maxDaysWithoutABackup", "8.0");
                    agentConfiguration.addSetting("isImageCenterLE", "true");
                    configurations.Add(agentConfiguration);
                }
            }
            catch (Exception e)
            {
                log4.Debug("NetJapan isInstallable", e);
            }
            return configurations;
        }

        /// <summary>
        /// A single helper instance, created with the agent, is shared by all three methods.
        /// </summary>
        private NetJapanFuncs funcs = new NetJapanFuncs();
    }
}
