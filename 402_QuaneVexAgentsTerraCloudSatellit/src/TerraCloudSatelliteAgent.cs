/*
 * Checks the replication state of a backup satellite reached by IP. execute reads the run
 * parameters and fills in defaults. It hands them, with a SensorDB instance and the result object,
 * to TerraCloudSatelliteFuncs, whose returned result becomes the agent result. The plain classes
 * form a tree: customers hold agents, agents hold jobs, and jobs hold integer-keyed safesets; a
 * job can pick its newest safeset or its oldest unreplicated one. getRemoteData uses the same
 * helper to list the job names found at the configured IP, and a failure during set-up or the
 * check becomes a bad-initialisation result.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaneVex.Agents.TerraCloudSatelliteAgent {
    public class Customer {
        string name = string.Empty;
        List<TerraAgent> agents = new List<TerraAgent>();

        public string Name { get => name; set => name = value; }
        public List<TerraAgent> Agents { get => agents; set => agents = value; }
    }

    public class TerraAgent {
        string name = string.Empty;
        List<AgentJob> jobs = new List<AgentJob>();

        public string Name { get => name; set => name = value; }
        public List<AgentJob> Jobs { get => jobs; set => jobs = value; }
    }

    public class AgentJob {
        string name = string.Empty;
        /// <summary>
        /// Safesets are stored by integer key, so the selection methods below look only at the
        /// values and ignore the keys.
        /// </summary>
        Dictionary<int, JobSafeSet> safesets = new Dictionary<int, JobSafeSet>();

        public string Name { get => name; set => name = value; }
        public Dictionary<int, JobSafeSet> Safesets { get => safesets; set => safesets = value; }

        /// <summary>
        /// Walks every safeset and keeps the one with the latest LastBackup, returning null when
        /// the dictionary is empty. Because the comparison is strict, of two safesets with equal
        /// LastBackup the one enumerated first is kept.
        /// </summary>
        public JobSafeSet getNewestSafeSet() {
            JobSafeSet newSafeset = null;

            foreach (KeyValuePair<int, JobSafeSet> kvp in safesets) {
                if (newSafeset == null) {
                    newSafeset = kvp.Value;
                }
                else {
                    if (kvp.Value.LastBackup > newSafeset.LastBackup) {
                        newSafeset = kvp.Value;
                    }
                }
            }

            return newSafeset;
        }

        /// <summary>
        /// Considers only safesets whose IsReplicated is false and keeps the earliest LastBackup
        /// among them, returning null when none are unreplicated. Example: unreplicated backups on
        /// day 3 and day 1 plus a replicated one on day 0 yield the day-1 safeset.
        /// </summary>
        public JobSafeSet getOldestNotReplicatedSafeSet() {
            JobSafeSet oldestSafeset = null;

            foreach (KeyValuePair<int, JobSafeSet> kvp in safesets) {
                if (!kvp.Value.IsReplicated) {
                    if (oldestSafeset == null) {
                        oldestSafeset = kvp.Value;
                    }
                    else {
                        if (kvp.Value.LastBackup < oldestSafeset.LastBackup) {
                            oldestSafeset = kvp.Value;
                        }
                    }
                }
            }

            return oldestSafeset;
        }
    }

    public class JobSafeSet {
        int id = -1;
        DateTime lastBackup = DateTime.MinValue;
        Boolean isReplicated = false;
        double usedStorageGB = 0;


        public int Id { get => id; set => id = value; }
        public DateTime LastBackup { get => lastBackup; set => lastBackup = value; }
        public bool IsReplicated { get => isReplicated; set => isReplicated = value; }
        public double UsedStorageGB { get => usedStorageGB; set => usedStorageGB = value; }
       
    }

    public class StorageItem {
        /// <summary>
        /// All three sizes stay at -1 until they are set.
        /// </summary>
        long free = -1;
        long used = -1;
        long size = -1;
        string name = string.Empty;

        public long Free { get => free; set => free = value; }
        public long Size { get => size; set => size = value; }
        public long Used { get => used; set => used = value; }
        public string Name { get => name; set => name = value; }


        /// <summary>
        /// Returns the used share in percent, derived from Free and Size rather than from Used,
        /// rounded to one decimal. Example: Free 25 and Size 200 give 100 - 12.5 = 87.5.
        /// </summary>
        public double getPercentage() {
            double percent = 0;

            percent = Math.Round((100 - (((double)free / (double)size) * 100)), 1);

            return percent;
        }
    }

    public class TerraAPIResult {
        DateTime timestamp = DateTime.MinValue;
        string apiXML = string.Empty;

        public DateTime Timestamp { get => timestamp; set => timestamp = value; }
        public string ApiXML { get => apiXML; set => apiXML = value; }
    }

    [QuaneVex.DataTypes.Agents.Agent(
        "TerraCloudSatelliteAgent",
        "40EA07A1-FA7B-4772-B324-58F0EF8E4F92",
        true,
        Author ="Alex Example",
        Version ="1.0.0.390",
        CreateDate ="19.01.2016",
        Category ="Hardware")]
    public class TerraCloudSatelliteAgent : GenericAgent {
        /// <summary>
        /// The helper performs the actual satellite queries for both execute and getRemoteData.
        /// </summary>
        TerraCloudSatelliteFuncs funcs = new TerraCloudSatelliteFuncs();

        /// <summary>
        /// Replaced by a new SensorDB on every execute call and passed on to the helper.
        /// </summary>
        SensorDB db;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudSatelliteAgent));

        #region execute
        public override Result execute() {
			Result result = new Result("main", 101, Guid);
            // Without an ip nothing is queried, and this early return leaves out the summary value
            // that the other paths add.
            if (no_arguments()){
                result.State = ResultState.E_BAD_ARGS;
                return result;
            }

            try {
                string ip = Parameter["ip"];
                // These defaults apply whenever the parameters below are missing or cannot be
                // parsed.
                double maxDaysSinceLastReplication = 8;
                int maxHeartbeatAge = 4;
                db = new SensorDB(this.GetType().Name, Guid);

                string maxDaysSinceLastReplicationTMP = Parameter["maxDaysSinceLastReplication"];
                // A comma is rewritten to a dot, so "1,5" becomes "1.5" before parsing; parsing
                // follows the invariant culture. If parsing fails, the default of 8 stays.
                if (maxDaysSinceLastReplicationTMP.Contains(",")) {
                    maxDaysSinceLastReplicationTMP = maxDaysSinceLastReplicationTMP.Replace(",", ".");
                }
                double parsedMaxDays;
                if (double.TryParse(maxDaysSinceLastReplicationTMP, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedMaxDays)) {
                    maxDaysSinceLastReplication = parsedMaxDays;
                }

                // This parse has no inner try, so a non-integer value throws to the outer catch
                // and the run ends as E_BAD_INIT.
                if (!isParameterEmpty("maxHeartbeatAge")) {
                    maxHeartbeatAge = Int32.Parse(Parameter["maxHeartbeatAge"]);
                }

                // The remaining options keep -1, or an empty string for ignoreBackups, when absent
                // or unparsable. Their errors are swallowed, so they never fail the run.
                int maxStorageUsage = -1;
                try {
                    if (!isParameterEmpty("maxStorageUsage")) {
                        maxStorageUsage = Int32.Parse(Parameter["maxStorageUsage"]);
                    }
                }
                catch (Exception err) {
                    //do nothing
                }

                string ignoreBackups = string.Empty;
                try {
                    if (!isParameterEmpty("ignoreBackups")) {
                        ignoreBackups = Parameter["ignoreBackups"];
                    }
                }
                catch (Exception err) {
                    //do nothing
                }

                int amountReplicantDone = -1;
                try {
                    if (!isParameterEmpty("amountReplicantDone")) {
                        amountReplicantDone = Int32.Parse(Parameter["amountReplicantDone"]);
                    }
                }
                catch (Exception err) {
                    //do nothing
                }

                int maxDaysReplicantDone = -1;
                try {
                    if (!isParameterEmpty("maxDaysReplicantDone")) {
                        maxDaysReplicantDone = Int32.Parse(Parameter["maxDaysReplicantDone"]);
                    }
                }
                catch (Exception err) {
                    //do nothing
                }



                // The prepared result is handed in, and the result returned by the helper replaces
                // it.
                result = funcs.getSatelliteReplikationInfo(ip, maxDaysSinceLastReplication, maxHeartbeatAge, maxStorageUsage, ignoreBackups,
                                                            amountReplicantDone, maxDaysReplicantDone, ContainerLink, db, result);


            }
            catch (Exception err) {
                // Reached by any exception from parameter reading, database set-up or the check
                // itself; the state is overwritten with E_BAD_INIT.
                log4.Error("Terra Cloud Satellite replication unknownInit", err);
                result.Message = "Unknown error occured while initialisating the Terra Cloud Satellite Replication check!";
                result.State = ResultState.E_BAD_INIT;
                result.addValue("unknownInitErr", new ResultValue(ResultState.E_BAD_INIT));
            }

            // Added after both the success and the failure path, so the summary mirrors whatever
            // state the result ended with.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments() {
            return isParameterEmpty("ip");
        }

        #endregion


        #region getConfiguration
        /// <summary>
        /// The agent offers no configurations, so an empty list is returned.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations() {
            return new List<AgentConfiguration>();
        }
        #endregion


        #region getRemoteData
        public override RemoteData getRemoteData(string information) {
            RemoteData rd = new RemoteData();

            try {
                string ip = Parameter["ip"];

                // Uses the same ip parameter as execute to ask the helper for the job names.
                List<string> jobs = funcs.getJobs(ip, ContainerLink);

                if (jobs.Count > 0) {
                    foreach (string job in jobs) {
                        // Each job name serves as both key and value of the remote data.
                        rd.addValue(job, job);
                    }
                }
                else {
                    // An empty job list is reported as an error rather than as an empty selection.
                    rd.setError("No jobs found!");
                }
                    
            }
            catch(Exception err) {
                // The exception is logged only at debug level, and the caller receives a generic
                // error text.
                log4.Debug("RemoteData, unknown err", err);
                rd.setError("We could not get the backup jobs!");
            }

            return rd;
        }
        #endregion

    }
}
