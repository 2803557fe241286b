using System.Management;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// WMI access: the Avira provider's classes (namespace root\CIMV2\Applications\Avira_AntiVir, class
    /// names as in AviraWMIClass) and the shutdown of Windows through Win32_OperatingSystem.
    /// </summary>
    internal static class WmiHelper
    {
        private const string AviraScope = @"\\.\root\CIMV2\Applications\Avira_AntiVir";

        internal static ManagementObjectCollection GetObjects(AviraWMIClass wmiClass)
        {
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(AviraScope), new ObjectQuery("SELECT * FROM " + wmiClass)))
            {
                return searcher.Get();
            }
        }

        /// <summary>The instance whose key property has the given value (the object is bound, not yet read).</summary>
        internal static ManagementObject GetObject(AviraWMIClass wmiClass, string key, string value)
        {
            return new ManagementObject(new ManagementScope(AviraScope), new ManagementPath(string.Format("{0}.{1}=\"{2}\"", wmiClass, key, value)), null);
        }

        /// <summary>A new, not yet stored instance of the Avira class (stored with Put).</summary>
        internal static ManagementObject CreateInstance(AviraWMIClass wmiClass)
        {
            using (var cls = new ManagementClass(new ManagementScope(AviraScope), new ManagementPath(wmiClass.ToString()), null))
            {
                return cls.CreateInstance();
            }
        }

        /// <summary>Watches the events of the Avira class (not yet started).</summary>
        internal static ManagementEventWatcher GetManagementEventWatcher(AviraWMIClass wmiClass)
        {
            return new ManagementEventWatcher(new ManagementScope(AviraScope), new EventQuery("SELECT * FROM " + wmiClass));
        }

        /// <summary>Calls a static method of the Avira class.</summary>
        internal static object Invoke(AviraWMIClass wmiClass, string method, object[] args)
        {
            using (var cls = new ManagementClass(new ManagementScope(AviraScope), new ManagementPath(wmiClass.ToString()), null))
            {
                return cls.InvokeMethod(method, args);
            }
        }

        /// <summary>Restarts (reboot) or powers off Windows; force closes applications without asking.</summary>
        internal static void Shutdown(bool reboot, bool force)
        {
            int flags = (reboot ? 2 : 1 | 8) | (force ? 4 : 0);
            using (var searcher = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_OperatingSystem WHERE Primary = 'true'")))
            {
                foreach (ManagementObject os in searcher.Get())
                {
                    os.Scope.Options.EnablePrivileges = true;
                    os.InvokeMethod("Win32Shutdown", new object[] { flags, 0 });
                }
            }
        }
    }
}
