using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// A ServiceController that also reads and sets the service's startup type and reads its
    /// image path, from the service's registry key
    /// HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt; (Start: 0 Boot, 1 System, 2 Automatic,
    /// 3 Manual, 4 Disabled; ImagePath), on the given machine (remote registry) or locally.
    /// Callers: 333 RemoteServiceInstallerStrategy (remote, sets "Automatic"), 317, 318, 315 and
    /// agents (read StartupType, PathName, isStartupType, isAutomatic/isManual/isDisabled).
    /// </summary>
    public class ServiceControllerEx : ServiceController
    {
        private static readonly string[] START_TYPES = { "Boot", "System", "Automatic", "Manual", "Disabled" };
        private readonly string registryMachine;

        public ServiceControllerEx(string serviceName) : base(serviceName)
        {
        }

        /// <param name="unused">passed as "" by the callers; kept for their call form</param>
        public ServiceControllerEx(string serviceName, string machineName, string unused)
            : base(serviceName, string.IsNullOrEmpty(machineName) ? "." : machineName)
        {
            registryMachine = string.IsNullOrEmpty(machineName) || machineName == "." ? null : machineName;
        }

        public string StartupType
        {
            get
            {
                object start = readValue("Start");
                return start is int && (int)start >= 0 && (int)start < START_TYPES.Length ? START_TYPES[(int)start] : "Unknown";
            }
            set
            {
                int start = Array.FindIndex(START_TYPES, t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                    throw new ArgumentException("unknown startup type " + value);
                using (RegistryKey key = openServiceKey(true))
                {
                    if (key == null)
                        throw new InvalidOperationException("service " + ServiceName + " not found");
                    key.SetValue("Start", start, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>The service's command line (ImagePath, environment variables expanded), or "" when unknown.</summary>
        public string PathName
        {
            get { return readValue("ImagePath") as string ?? string.Empty; }
        }

        /// <summary>
        /// The program file of a service command line: the quoted part, else everything up to ".exe",
        /// else up to the first space; environment variables expanded.
        /// "C:\G DATA\GDMMS.exe" -service and C:\G DATA\GDMMS.exe -service both give C:\G DATA\GDMMS.exe.
        /// </summary>
        public static string getFullPathFromBinaryPath(string binaryPath)
        {
            string path = Environment.ExpandEnvironmentVariables(binaryPath ?? string.Empty).Trim();
            if (path.StartsWith("\""))
            {
                int end = path.IndexOf('"', 1);
                return end > 0 ? path.Substring(1, end - 1) : path.Substring(1);
            }
            int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0)
                return path.Substring(0, exe + 4);
            int space = path.IndexOf(' ');
            return space > 0 ? path.Substring(0, space) : path;
        }

        public bool isStartupType(string startupType)
        {
            return string.Equals(StartupType, startupType, StringComparison.OrdinalIgnoreCase);
        }

        public bool isAutomatic()
        {
            return isStartupType("Automatic");
        }

        public bool isManual()
        {
            return isStartupType("Manual");
        }

        public bool isDisabled()
        {
            return isStartupType("Disabled");
        }

        private object readValue(string name)
        {
            using (RegistryKey key = openServiceKey(false))
            {
                return key?.GetValue(name);
            }
        }

        private RegistryKey openServiceKey(bool writable)
        {
            RegistryKey hive = registryMachine == null
                ? Registry.LocalMachine
                : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, registryMachine);
            return hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable);
        }
    }
}
