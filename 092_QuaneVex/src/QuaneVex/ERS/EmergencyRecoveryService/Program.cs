/*
 * Entry point that hands one EmergencyRecoveryService instance to the Windows service control
 * manager.
 */
using System.ServiceProcess;

namespace QuaneVex.ERS.EmergencyRecoveryService {
    static class Program {
        static void Main() {
            ServiceBase.Run(new ServiceBase[] { new EmergencyRecoveryService() });
        }
    }
}
