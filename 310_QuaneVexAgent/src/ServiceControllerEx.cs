using System.ServiceProcess;
using Microsoft.Win32;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// A ServiceController that also knows the service's startup type, read from the service's
    /// registry key (Start: 2 Automatic, 3 Manual, 4 Disabled, 0/1 Boot/System).
    /// </summary>
    public class ServiceControllerEx : ServiceController
    {
        public ServiceControllerEx(string serviceName) : base(serviceName) { }

        public ServiceControllerEx(string serviceName, string machineName, string unused) : base(serviceName, string.IsNullOrEmpty(machineName) ? "." : machineName) { }

        public string StartupType
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                {
                    switch (key?.GetValue("Start") as int?)
                    {
                        case 0: return "Boot";
                        case 1: return "System";
                        case 2: return "Automatic";
                        case 3: return "Manual";
                        case 4: return "Disabled";
                        default: return "Unknown";
                    }
                }
            }
        }

        /// <summary>The service's command line (ImagePath), or "" when unknown.</summary>
        public string PathName
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                    return key?.GetValue("ImagePath") as string ?? string.Empty;
            }
        }

        public bool isAutomatic() => isStartupType("Automatic");

        public bool isManual() => isStartupType("Manual");

        public bool isDisabled() => isStartupType("Disabled");

        public bool isStartupType(string startupType) => string.Equals(StartupType, startupType, System.StringComparison.OrdinalIgnoreCase);
    }
}
