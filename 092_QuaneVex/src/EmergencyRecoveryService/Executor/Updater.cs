/*
 * Runs QuaneVexUpdater.exe from the parent of the base directory, with a ten-minute timeout.
 */
namespace EmergencyRecoveryService.Executor {
    class Updater : GenericExecutor {
        protected override string getFile() {
            return @"..\QuaneVexUpdater.exe";
        }
    }
}
