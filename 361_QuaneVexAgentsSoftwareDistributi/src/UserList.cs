using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using log4net;

namespace QuaneVex.Agents.SoftwareDistributionAgent {
    static class UserList {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Dictionary<string, uint> getListOfActiveUsers() {
            Dictionary<string, uint> tmp = new Dictionary<string, uint>();
            var searcher = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_Process Where Name = \"explorer.exe\""));
            foreach (ManagementObject obj in searcher.Get()) {
                string[] sss = new string[] { string.Empty, string.Empty };
                string tmpUserName = string.Empty;
                if (Convert.ToInt32(obj.InvokeMethod("GetOwner", sss)) == 0) {
                    tmpUserName = sss[1] + "\\" + sss[0];
                    tmpUserName = tmpUserName.ToLower();
                }
                // The stored value is the explorer.exe process id. A later process with the same
                // owner overwrites the earlier entry, so each user keeps one id.
                uint tmpSessionId = uint.Parse(obj["ProcessId"].ToString());
                tmp[tmpUserName] = tmpSessionId;
            }
            return tmp;
        }
    }
}
