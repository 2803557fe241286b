/*
 * Builds the folder paths the updater uses: most sit under the parent of the application's base
 * directory, while getUpdateV2Path sits under the machine-wide application data folder. Each call
 * recomputes its path and creates nothing on disk.
 */
using System;
using System.IO;

namespace QuaneVex.ERS.UpdaterAction
{
    public static class PathTools
    {
        public static string getParent(string path)
        {
            // For a drive root, GetParent returns null, so this call throws.
            return Directory.GetParent(path).ToString();
        }

        public static string getRootPath()
        {
            // Continuing the example, C:\app\bin yields the root C:\app.
            return getParent(getExecutingAssemblyPath());
        }

        public static string getExecutingAssemblyPath()
        {
            // When BaseDirectory ends with a separator, only that separator is stripped, so
            // C:\app\bin\ becomes C:\app\bin.
            return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static string getConfigPath()
        {
            return Path.Combine(getRootPath(), "config");
        }

        public static string getErsPath()
        {
            return Path.Combine(getRootPath(), "ers");
        }
        public static string getServicePath()
        {
            return Path.Combine(Path.Combine(getRootPath(), "service"), "current");
        }
        public static string getUpdatePath()
        {
            return Path.Combine(getRootPath(), "update");
        }

        public static string getUpdateV2Path()
        {
            return Path.Combine(getDataFolder(), "update");
        }


        public static string getDataFolder()
        {
            return Path.Combine(
             Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3");
        }

    }
}
