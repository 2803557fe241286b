// Missing for 336: QuaneVex.Paths.ServicePaths as 336 and its linked 321 Enigma2 call it
// (getLogPath, getDataFolder). The net48 467 has a ServicePaths without getLogPath and cannot be
// referenced from net10; the folders follow 467's PathTools (data: CommonApplicationData\QuaneVex3,
// log: <root>\log with root two levels above the executable's folder).
using System;
using System.IO;

namespace QuaneVex.Paths
{
    public static class ServicePaths
    {
        public static string getDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3");
        }

        public static string getLogPath()
        {
            var service = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Directory.GetParent(service)?.Parent?.FullName ?? service;
            return Path.Combine(root, "log");
        }

        public static string getLogPath(string fileName)
        {
            return Path.Combine(getLogPath(), fileName);
        }
    }
}
