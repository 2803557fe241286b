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

        /// <summary>
        /// True when the process was killed or had already ended.
        /// </summary>
        public static bool killProcess(int pid) {
            try {
                return kill(Process.GetProcessById(pid));
            } catch (System.ArgumentException) {
                return true;
            }
        }

        /// <summary>
        /// Starts the program with the arguments, without a window, in the working directory when one is given.
        /// </summary>
        public static Process startProcess(string fileName, string arguments, string workingDirectory) {
            return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory ?? string.Empty });
        }

        private static bool kill(Process process) {
            try {
                process.Kill();
                return true;
            } catch (System.InvalidOperationException) {
                return true;
            } catch (System.ComponentModel.Win32Exception) {
                return false;
            } finally {
                process.Dispose();
            }
        }
    }
}
