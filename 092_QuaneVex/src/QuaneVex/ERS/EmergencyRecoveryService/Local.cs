using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

using EmergencyRecoveryService.Executor;

using log4net;

namespace QuaneVex.ERS.EmergencyRecoveryService {
    class Local {

        private const int WAIT_FOR_UPDATE_MINUTES = 10;
        private const int WAIT_FOR_RESTART_MINUTES = 5;
        private static readonly ILog log = LogManager.GetLogger(typeof(Local));

        private Timer timer;
        private DateTime killRecoveryAfter = DateTime.UtcNow;
        private readonly string MAINTENANCE_FILE;

        public Local(int interval) {
            timer = new Timer(interval);
            timer.AutoReset = true;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            this.MAINTENANCE_FILE = Path.Combine(getDataFolder(), "service.maintenance");
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            recovery();
        }

        private void recovery() {
            DateTime walltime = DateTime.UtcNow;
            // Ticks keep firing while a pass runs, so later ones return here until the deadline;
            // after it, a new pass starts even if the old one is still busy.
            if (DateTime.Compare(walltime, killRecoveryAfter) < 0) {
                log.InfoFormat("past recovery call is still running. wait until {0}", killRecoveryAfter.ToString());
                return;
            }
            // One minute covers the checks below; the longer branches extend it.
            setKillRecoveryTimeout(1);

            if (File.Exists(MAINTENANCE_FILE)) {
                log.Info("maintenance file found, stopping quanevex services");
                performMaintenance();
            } else {

                // Read before the update checks, so a force revive file is deleted even when an
                // update branch is taken and no restart follows.
                var revives = getServicesToRevive();

                int targetVersion = hasUpdate();
                if (targetVersion > 0) {
                    log.InfoFormat("waiting maximum {0} minutes for an update", WAIT_FOR_UPDATE_MINUTES);
                    setKillRecoveryTimeout(WAIT_FOR_UPDATE_MINUTES);
                    performUpdate(targetVersion);
                    log.Info("wait for update finished");

                } else if (minorUpdatePending()) {
                    log.InfoFormat("waiting maximum {0} minutes for minor update", WAIT_FOR_UPDATE_MINUTES);
                    setKillRecoveryTimeout(WAIT_FOR_UPDATE_MINUTES);
                    performMinorUpdate();
                    log.Info("wait for minor update finished");

                } else if (revives.Count > 0) {
                    log.InfoFormat("waiting maximum {0} minutes for service restarts", WAIT_FOR_RESTART_MINUTES);
                    setKillRecoveryTimeout(WAIT_FOR_RESTART_MINUTES);
                    performRestart(revives);
                    log.Info("all restarts finished");
                }
            }
            // Setting the deadline a minute before this pass began lets the next tick proceed.
            killRecoveryAfter = walltime.AddMinutes(-1);
            log.Info("recovery call finished");
        }

        /// <summary>
        /// Counts from now rather than from the pass start, so an extension made mid-pass gives the
        /// full window.
        /// </summary>
        private void setKillRecoveryTimeout(int minutes) {
            killRecoveryAfter = DateTime.UtcNow;
            killRecoveryAfter = killRecoveryAfter.AddMinutes(minutes);
        }

        /// <summary>
        /// Maps service type to the time its revive fell due; service_cc.revive gives cc. An empty
        /// file means due at once (MinValue). Otherwise the text is a tick count, kept only if it
        /// is earlier than now by ticks alone, and unparsable text is skipped. Add throws if two
        /// files give the same type.
        /// </summary>
        private Dictionary<string, DateTime> getServicesToRevive() {
            DateTime walltime = DateTime.UtcNow;
            string[] files = Directory.GetFiles(getDataFolder(), "*.revive");
            Dictionary<String, DateTime> result = new Dictionary<string, DateTime>();

            foreach (String file in files) {
                String content = string.Empty;
                using (StreamReader reader = new StreamReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    content = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(content)) {
                    String type = getType(file);
                    log.InfoFormat("Revive for {0} is required, because revive file is empty", type);
                    result.Add(type, DateTime.MinValue);
                } else {
                    long target = 0;
                    if (long.TryParse(content, out target)) {
                        String type = getType(file);
                        DateTime date = new DateTime(target);
                        if (DateTime.Compare(date, walltime) < 0) {
                            log.InfoFormat("Revive for {0} is required since {1}", type, date.ToString());
                            result.Add(type, date);
                        }
                    }
                }
            }

            // A force entry replaces any cc and mac entries with its own date, so both services
            // restart.
            if (result.ContainsKey("force")) {
                log.Info("found force revive and will replace expiration dates");
                // delete force key
                try {
                    // Only this exact name is deleted; other revive files are not removed here.
                    string forceFile = Path.Combine(getDataFolder(), "service_force.revive");
                    if (File.Exists(forceFile)) {
                        File.Delete(forceFile);
                    }
                } catch (Exception e) {
                    log.Error("have not been able to delete force revive file", e);
                }
                // replace expiration dates with date of force key
                try {
                    DateTime target = result["force"];
                    if (result.ContainsKey("cc")) {
                        result.Remove("cc");
                    }
                    if (result.ContainsKey("mac")) {
                        result.Remove("mac");
                    }
                    result.Remove("force");
                    result.Add("cc", target);
                    result.Add("mac", target);
                } catch (Exception e) {
                    log.Error("found force file but can not manipulate dictionary", e);
                }
            }
            return result;
        }

        private bool minorUpdatePending() {
            if (File.Exists(Path.Combine(getUpdateV2Path(), "update_available"))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the integer in service.update, or 0 when the file is absent or its text does not
        /// parse. For example, "3" gives 3, and surrounding whitespace is allowed. The file is
        /// deleted after reading, so a request is consumed once deletion succeeds.
        /// </summary>
        private int hasUpdate() {
            string updateFile = Path.Combine(getDataFolder(), "service.update");
            string content = "0";
            int version = 0;
            if (!File.Exists(updateFile)) {
                return version;
            }
            try {
                using (StreamReader reader = new StreamReader(File.Open(updateFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    content = reader.ReadToEnd();
                }
            } catch (Exception e) {
                log.Error("can not read file " + updateFile, e);
            }
            Int32.TryParse(content, out version);

            // delete file
            try {
                File.Delete(updateFile);
            } catch (Exception e) {
                log.Error("can not delete file " + updateFile, e);
            }
            return version;
        }

        /// <summary>
        /// Stops cc then mac, runs the updater, then starts mac then cc. Each step waits for its
        /// process and only logs failures, so later steps still run.
        /// </summary>
        private void performMinorUpdate() {
            Stopper stopper = new Stopper();
            Starter starter = new Starter();
            UpdaterV2 updaterV2 = new UpdaterV2();
            stopper.action("cc");
            stopper.action("mac");
            updaterV2.action("update");
            starter.action("mac");
            starter.action("cc");
        }

        /// <summary>
        /// Same order as the minor update, with the full updater getting the version as its
        /// argument; always returns true.
        /// </summary>
        private bool performUpdate(int version) {
            Stopper stopper = new Stopper();
            Starter starter = new Starter();
            Updater updater = new Updater();

            stopper.action("cc");
            stopper.action("mac");
            updater.action(version.ToString());
            starter.action("mac");
            starter.action("cc");
            return true;
        }

        /// <summary>
        /// Each due type is stopped and then started before the next one.
        /// </summary>
        private bool performRestart(Dictionary<string, DateTime> reviveDates) {
            Stopper stopper = new Stopper();
            Starter starter = new Starter();
            foreach (String type in reviveDates.Keys) {
                stopper.action(type);
                starter.action(type);
            }
            return true;
        }

        /// <summary>
        /// No branch restarts the services while the maintenance file exists, so each pass stops
        /// them again.
        /// </summary>
        private void performMaintenance() {
            Stopper stopper = new Stopper();
            stopper.action("cc");
            stopper.action("mac");
        }

        #region helper

        /// <summary>
        /// Takes the text between the last underscore and the last dot; with no underscore, the
        /// whole path before the dot is returned.
        /// </summary>
        private String getType(String file) {
            var firstPart = file.Substring(0, file.LastIndexOf("."));
            var SecondPart = firstPart.Substring(firstPart.LastIndexOf("_") + 1);
            return SecondPart;
        }

        private string getDataFolder() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3");
        }

        private string getUpdateV2Path() {
            return Path.Combine(getDataFolder(), "update");
          }

        #endregion helper
    }
}
