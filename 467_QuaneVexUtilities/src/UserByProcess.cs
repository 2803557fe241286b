using System;
using System.Collections.Generic;
using System.Management;

namespace QuaneVex.Utilities {
    /// <summary>
    /// The users logged on to a machine, found by who owns a desktop shell (explorer.exe): the users
    /// a notifier (328) must be started for. Windows only (WMI Win32_Process.GetOwner).
    /// </summary>
    public static class UserByProcess {
        private const string SHELL = "explorer.exe";

        /// <summary>
        /// "DOMAIN\user" of every user with a desktop shell on machineName, each once.
        /// </summary>
        public static List<string> ListUsers(string machineName) {
            return new List<string>(ShellProcesses(machineName).Keys);
        }

        /// <summary>
        /// "DOMAIN\user" (case-insensitive) to the process id of one of that user's shells.
        /// </summary>
        internal static Dictionary<string, int> ShellProcesses(string machineName) {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", string.IsNullOrEmpty(machineName) ? "." : machineName));
            var query = new ObjectQuery("SELECT ProcessId FROM Win32_Process WHERE Name='" + SHELL + "'");
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection processes = searcher.Get()) {
                foreach (ManagementObject process in processes) {
                    var owner = new object[2];
                    // GetOwner returns 0 on success and fills user and domain.
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) != 0 || owner[0] == null) {
                        continue;
                    }
                    string user = owner[1] == null ? (string)owner[0] : owner[1] + "\\" + owner[0];
                    if (!result.ContainsKey(user)) {
                        result.Add(user, Convert.ToInt32(process["ProcessId"]));
                    }
                }
            }
            return result;
        }
    }
}
