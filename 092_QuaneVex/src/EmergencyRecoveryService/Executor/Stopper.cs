/*
 * Runs StopService.exe from the service folder with an argument such as cc or mac, allowing 50
 * seconds instead of ten minutes.
 */
using System;

namespace EmergencyRecoveryService.Executor {
    class Stopper: GenericExecutor {

        private const string FILE = "StopService.exe";

        protected override string getFile() {
            return FILE;
        }

        protected override int getTimeout() {
            return (int)TimeSpan.FromSeconds(50).TotalMilliseconds;
        }
    }
}
