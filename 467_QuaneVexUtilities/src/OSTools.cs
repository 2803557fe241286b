using System;
using System.Diagnostics;
using System.Net;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Operating system helpers: version checks, up time, system proxy and shutdown.
    /// </summary>
    public static class OSTools {
        /// <summary>
        /// Windows versions by their NT version number.
        /// </summary>
        public enum WindowsVersion {
            Windows8, WINDOWS_VERSION_SERVER_2012_R2, WINDOWS_VERSION_10, Win_11
        }

        private static readonly Version[] versionNumbers = {
            new Version(6, 2), new Version(6, 3), new Version(10, 0), new Version(10, 0, 22000)
        };

        public static int getArchitecture() {
            return OsInformation.Instance.Architecture;
        }

        public static bool isServer() {
            return OsInformation.Instance.IsServer;
        }

        public static bool isClient() {
            return OsInformation.Instance.IsClient;
        }

        /// <summary>
        /// For an Active Directory computer entry: its operating system name says Server.
        /// </summary>
        public static bool isServer(string osVersion, string os) {
            return os != null && os.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For an Active Directory computer entry: its operating system name says Windows
        /// (334 Discover; AD names like "Windows Server 2019 Standard", "Windows 10 Pro").
        /// </summary>
        public static bool isWindows(string osVersion, string os) {
            return os != null && os.IndexOf("windows", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits a configured user into { user, domain }: "DOMAIN\user" and "user@domain" carry
        /// their own domain, which wins; a plain user name keeps the configured domain (or "").
        /// </summary>
        public static string[] getUserInfoFromUserandDomainSetting(string user, string domain) {
            user = user ?? string.Empty;
            int slash = user.IndexOf('\\');
            if (slash >= 0) {
                return new[] { user.Substring(slash + 1), user.Substring(0, slash) };
            }
            int at = user.IndexOf('@');
            if (at >= 0) {
                return new[] { user.Substring(0, at), user.Substring(at + 1) };
            }
            return new[] { user, domain ?? string.Empty };
        }

        public static bool isHigherOrEqualThanWindowsVersion(WindowsVersion version) {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= versionNumbers[(int)version];
        }

        public static TimeSpan GetUpTime() {
            return TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
        }

        /// <summary>
        /// host:port of the system proxy for outside addresses, null when there is none.
        /// </summary>
        public static string getSystemProxyUrl() {
            var target = new Uri("http://www.example.com/");
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            Uri used = proxy?.GetProxy(target);
            return used == null || used == target ? null : used.Host + ":" + used.Port;
        }

        /// <summary>
        /// Shuts down or restarts Windows after delaySeconds with the given message and reason.
        /// </summary>
        public static void Shutdown(bool force, bool restart, string message, ShutdownReason reason, int delaySeconds) {
            string args = string.Format("{0} {1} /t {2} /d p:{3}:{4} /c \"{5}\"", restart ? "/r" : "/s", force ? "/f" : "", delaySeconds,
                ((uint)reason >> 16) & 0xff, (uint)reason & 0xff, message);
            Process.Start(new ProcessStartInfo("shutdown.exe", args) { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>
        /// The same with the delay as uint, the way the patch engine (329) passes it.
        /// </summary>
        public static void Shutdown(bool force, bool restart, string message, ShutdownReason reason, uint delaySeconds) {
            Shutdown(force, restart, message, reason, (int)Math.Min(delaySeconds, int.MaxValue));
        }
    }
}
