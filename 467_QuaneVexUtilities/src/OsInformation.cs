using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Win32;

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
            IsServer = "Server".Equals(readCurrentVersion("InstallationType"), StringComparison.OrdinalIgnoreCase);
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

        /// <summary>
        /// The remote support id stored by the installation, empty when there is none.
        /// </summary>
        public string readPcvisitId() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaneVex")) {
                return key?.GetValue("PcvisitId") as string ?? string.Empty;
            }
        }

        private static string readCurrentVersion(string name) {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CURRENT_VERSION_KEY)) {
                    return key?.GetValue(name) as string;
                }
            } catch (Exception) {
                return null;
            }
        }
    }
}
