using System;
using System.Linq;
using System.IO;
using log4net;
using System.Text.RegularExpressions;
using Solrovio.BSTOL.DataTransfer;

namespace Solrovio.WELRATO.Workarounds
{
    /// <summary>
    /// Class SkipDependencyCheck provides:
    /// - Skip dependency check for Ghostscript
    /// </summary>
    public static class SkipDependencyCheck
    {
        private static ILog _log = LogManager.GetLogger(typeof(SkipDependencyCheck));

        #region SkipDependencyCheck
        /// <summary>
        /// Renames "lib\dependency_check.bds" to "lib\dependency_check.bds.bak" for versions ">=10.00"
        /// </summary>
        /// <param name="dirName">Go2 install path</param>
        /// <param name="mswEntry">Software container information</param>
        /// <param name="files">List of all files that are still included in the container (and thus, installed. The order might be changed to prevent a disaster, so we use "MswInstallationEntry.Files.FileInfo.SourceName" instead.)</param>
        public static bool RenameDependencyCheckBds(String dirName, MswInstallationInformation mswEntry, String[] files)
        {
            using (_log.Method("RenameDependencyCheckBds"))
            {
                // Nothing to do
                if (files == null || files.Length == 0) return true;

                // Check if this entry has a "dependency_check.bds" entry and if the entry is for Ghostscript "prd.64" or "prd.86"
                var instFile = files.FirstOrDefault(file => Regex.IsMatch(file, @".*dependency_check\.bds$"));
                // The target path comes from the container entry, not the installed file list,
                // whose order may differ.
                var mswFile = mswEntry.Files.FirstOrDefault(entry => entry.RelativeTargetName.Contains("dependency_check.bds"));
                // Requires a description starting "GPL Ghostscript", containing "10." and ending
                // in -x64 or -x86.
                var isGhostScriptVersion = Regex.IsMatch(mswEntry.Description, "^GPL Ghostscript.*10\\..*-x(64|86)$");

                if (mswFile != null && instFile != null && isGhostScriptVersion)
                {
                    String path = Path.Combine(dirName, mswFile.RelativeTargetName);
                    String newfile = path + ".bak";
                    FileInfo file = new FileInfo(path);

                    try
                    {
                        // Delete existing backup file
                        if (File.Exists(newfile)) File.Delete(newfile);
                        // Move the file away
                        if (File.Exists(path)) file.MoveTo(newfile);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Could not skip dependency check for '" + mswEntry.Description + "': " + e.Message);
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion
    }
}
