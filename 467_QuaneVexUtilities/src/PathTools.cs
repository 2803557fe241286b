using System;
using System.IO;

namespace QuaneVex.Utilities {
    /// <summary>
    /// The folders of an installation: root/service/current holds the service and its libraries,
    /// root/config its configuration, and %ProgramData%\QuaneVex3 the data the ERS watches.
    /// </summary>
    public static class PathTools {
        public static string getExecutingAssemblyPath() {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string getServicePath() {
            return getExecutingAssemblyPath();
        }

        public static string getServicePath(string name) {
            return Path.Combine(getServicePath(), name);
        }

        public static string getRootPath() {
            return Directory.GetParent(Directory.GetParent(getServicePath()).FullName).FullName;
        }

        public static string getConfigPath() {
            return Path.Combine(getRootPath(), "config");
        }

        public static string getUpdatePath() {
            return Path.Combine(getRootPath(), "update");
        }

        public static string getLogPath() {
            return Path.Combine(getRootPath(), "log");
        }

        public static string getWelratoPath() {
            return getServicePath("welrato");
        }

        public static string getDataFolder() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3");
        }

        public static string getDataFolder(string name) {
            return Path.Combine(getDataFolder(), name);
        }

        public static string getUpdateV2Path() {
            return getDataFolder("update");
        }

        public static string getRemoteActionPath() {
            return getDataFolder("remoteaction");
        }

        public static string getRemoteInstallSetupPath() {
            return getDataFolder("remoteinstall");
        }

        public static string getDownloadPath() {
            return getDataFolder("download");
        }
    }
}
