/*
 * Holds launched processes; killAll terminates those still running and then empties the list. A
 * process whose state cannot be read counts as not running, and kill errors are logged per
 * process, so one failure does not stop the rest.
 */
using log4net;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuaneVex.ERS.EmergencyRecoveryService {
    class ProcessList : List<Process> {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EmergencyRecoveryService));
        
        public void killAll() {
            // Iterating a copy keeps the loop independent of the list that Clear empties
            // afterwards.
            foreach (Process process in new List<Process>(this)) {
                try {
                    if (IsProcessRunning(process)) {
                        process.Kill();
                        log4.InfoFormat("Killed process EmergencyAction.");
                    }
                } catch (System.Exception exc) {
                    log4.ErrorFormat("Error while killing EmergencyAction process. {0}", exc);
                }
            }
            Clear();
        }

        private bool IsProcessRunning(Process p) {
            try {
                // HasExited throws InvalidOperationException when no process is associated, for
                // example one never started; that case counts as not running.
                return !p.HasExited;
            } catch (System.InvalidOperationException) {
                return false;
            } catch (System.Exception exc) {
                log4.WarnFormat("Unexpected error while checking if EmergencyAction process is still runnning. {0}", exc);
                return false;
            }
        }
    }
}
