/*
 * Runs UpdaterAction.exe from the base directory with the default ten-minute timeout.
 */
namespace EmergencyRecoveryService.Executor {
    class UpdaterV2 : GenericExecutor {
        protected override string getFile() {
            return "UpdaterAction.exe";
        }
    }
}
