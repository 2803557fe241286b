using System.ServiceProcess;

namespace QuaneVex.RemoteInstall.Service {
    static class Program {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main(string[] args) {
            // The job identifier is the first command-line argument; without one, indexing throws
            // before the service runs.
            var jobId = args[0];
            ServiceBase.Run(new ServiceBase[] { new Service1(jobId)});
        }
    }
}
