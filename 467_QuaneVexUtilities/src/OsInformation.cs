using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Facts about this machine's operating system and this installation, read once.
    /// </summary>
    public class OsInformation {
        private const string CURRENT_VERSION_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public static readonly OsInformation Instance = new OsInformation();

        private OsInformation() {
            OsVersion = Environment.OSVersion.Version.ToString();
            OsName = readCurrentVersion("ProductName") ?? Environment.OSVersion.VersionString;
            IsServer = (readCurrentVersion("InstallationType") ?? "").IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
            Architecture = Environment.Is64BitOperatingSystem ? 64 : 32;
            SeVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.Major;
        }

        public string OsVersion { get; }
        public string OsName { get; }
        public bool IsServer { get; }
        public bool IsClient => !IsServer;
        public int Architecture { get; }
        public int SeVersion { get; }

        /// <summary>
        /// Windows Server 2025 is build 26100 and later.
        /// </summary>
        public bool IsMinWindowsServer2025 => IsServer && Environment.OSVersion.Version.Build >= 26100;

        /// <summary>
        /// Physical address of the first working network card that is not a loopback.
        /// </summary>
        public string MacAddress => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(a => a.Length > 0) ?? string.Empty;

        public string OsServicePack => Environment.OSVersion.ServicePack;
        public int NumberOfProcessors => Environment.ProcessorCount;
        public string PcvisitId => readPcvisitId();

        /// <summary>
        /// All working network cards' physical addresses, comma separated.
        /// </summary>
        public string MacAddresses => string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0));

        /// <summary>
        /// A virtual machine names its hypervisor's vendor as the system manufacturer.
        /// </summary>
        public bool IsVm {
            get {
                string system = readRegistry(@"SYSTEM\CurrentControlSet\Control\SystemInformation", "SystemManufacturer") + " "
                    + readRegistry(@"SYSTEM\CurrentControlSet\Control\SystemInformation", "SystemProductName");
                return new[] { "VMware", "Virtual", "KVM", "QEMU", "Xen", "innotek", "Parallels" }
                    .Any(v => system.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Physical memory in bytes: from the kernel on Windows, /proc/meminfo elsewhere.
        /// </summary>
        public long TotalRam {
            get {
                if (System.IO.File.Exists("/proc/meminfo")) {
                    string line = System.IO.File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                    return long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                }
                var status = new MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                return GlobalMemoryStatusEx(status) ? (long)status.ullTotalPhys : 0;
            }
        }

        /// <summary>
        /// The newest installed .NET Framework 4 release, or the running runtime's version.
        /// </summary>
        public string DotNetVersions => readRegistry(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version") ?? Environment.Version.ToString();

        /// <summary>
        /// When the machine was started, in milliseconds since 1970 (UTC).
        /// </summary>
        public long LastBootUpTime => (long)(DateTime.UtcNow - OSTools.GetUpTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        /// <summary>
        /// The last restart: its time and, where Windows logged why (System event 1074), the reason.
        /// </summary>
        public JObject getLastRebootReason() {
            var info = new JObject { ["lastBootUpTime"] = LastBootUpTime };
            try {
                using (var log = new System.Diagnostics.EventLog("System")) {
                    var entry = log.Entries.Cast<System.Diagnostics.EventLogEntry>().LastOrDefault(e => e.InstanceId == 1074);
                    if (entry != null) {
                        info["time"] = entry.TimeGenerated.ToUniversalTime();
                        info["reason"] = entry.Message;
                    }
                }
            } catch (Exception) {
            }
            return info;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class MEMORYSTATUSEX {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] MEMORYSTATUSEX buffer);

        /// <summary>
        /// The remote support id stored by the installation, empty when there is none.
        /// </summary>
        public string readPcvisitId() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaneVex")) {
                return key?.GetValue("PcvisitId") as string ?? string.Empty;
            }
        }

        private static string readCurrentVersion(string name) {
            return readRegistry(CURRENT_VERSION_KEY, name);
        }

        private static string readRegistry(string keyName, string name) {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName)) {
                    return key?.GetValue(name) as string;
                }
            } catch (Exception) {
                return null;
            }
        }
    }
}
