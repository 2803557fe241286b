using System.Diagnostics;

namespace QuaneVex.Utilities {
    public static class ProcessTools {
        /// <summary>
        /// Kills every process of that name (without .exe); one that has already ended is skipped.
        /// </summary>
        public static void killAllProcesses(string name) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                kill(process);
            }
        }

        public static void killProcess(int pid) {
            kill(Process.GetProcessById(pid));
        }

        private static void kill(Process process) {
            try {
                process.Kill();
            } catch (System.InvalidOperationException) {
            } finally {
                process.Dispose();
            }
        }
    }
}
