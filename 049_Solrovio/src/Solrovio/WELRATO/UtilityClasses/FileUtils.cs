using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Microsoft.Win32.SafeHandles;
using Solrovio.WELRATO.Module;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// The file helpers Program, CommandProcessor and SystemCallsProxy call. The hard-link count is
    /// read with kernel32's GetFileInformationByHandle (Windows' own API): where that call is not
    /// available (Mono on Linux) the file counts as not evaluated, and Program ends the run with
    /// InsecureContentInProgramFolder, as it does for any file it cannot check.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>Result of FindMultiplyHardlinkedFiles.</summary>
        public sealed class HardlinkEvaluation
        {
            /// <summary>Files with more than one hard link.</summary>
            public List<string> HardlinkedFiles { get; } = new List<string>();

            /// <summary>Files whose link count could not be read, with the reason.</summary>
            public List<(string File, string ExceptionMessage)> ExceptionsOccurred { get; } = new List<(string File, string ExceptionMessage)>();
        }

        public static bool IsFileEmpty(string path) => new FileInfo(path).Length == 0;

        /// <summary>
        /// Creates the folder with the standard rules when it does not exist yet; an existing
        /// folder is left as it is.
        /// </summary>
        public static void CreateDirectoryWithSecurityRulesIfNotExists(string dir, ILog log)
        {
            if (Directory.Exists(dir))
            {
                return;
            }
            log.Info("Creating directory '" + dir + "'");
            Directory.CreateDirectory(dir);
            SetStandardSecurityRules(dir, log);
        }

        /// <summary>
        /// Replaces the folder's ACL by the standard one: inheritance from the parent is cut, SYSTEM
        /// and the administrators get full control, users may read; subfolders and files inherit
        /// it. A user can so not plant files (or hard links to system files) that welraTo, running
        /// elevated, would later write through.
        /// </summary>
        public static void SetStandardSecurityRules(string dir, ILog log)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(dir, security);
            log.Debug("Standard security rules set on '" + dir + "'");
        }

        /// <summary>Checks every file below dir (all levels) for more than one hard link.</summary>
        public static HardlinkEvaluation FindMultiplyHardlinkedFiles(string dir, ILog log)
        {
            var evaluation = new HardlinkEvaluation();
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    if (GetHardLinkCount(file) > 1)
                    {
                        evaluation.HardlinkedFiles.Add(file);
                    }
                }
                catch (Exception e)
                {
                    evaluation.ExceptionsOccurred.Add((file, e.GetType().Name + ": " + e.Message));
                }
            }
            log.DebugFormat("Hard link check of '{0}': {1} hard-linked, {2} not evaluated", dir,
                evaluation.HardlinkedFiles.Count, evaluation.ExceptionsOccurred.Count);
            return evaluation;
        }

        /// <summary>
        /// Deletes the download and install folders below InstallModule.GetMainDirName() that were
        /// last written more than the given number of days ago. Failures are logged only.
        /// </summary>
        public static void DeleteOldFiles(int days, ILog log)
        {
            var mainDir = InstallModule.GetMainDirName();
            if (!Directory.Exists(mainDir))
            {
                return;
            }
            var limit = DateTime.UtcNow.AddDays(-days);
            foreach (var dir in Directory.GetDirectories(mainDir))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(dir) < limit)
                    {
                        log.Info("Deleting old download folder '" + dir + "'");
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception e)
                {
                    log.Warn("Deleting old download folder '" + dir + "' failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The folder the result files go to: --output as a full path, created when missing, or the
        /// working directory when no output was given (329 looks for Patch[&lt;JobId&gt;].json there).
        /// </summary>
        public static string GetOutputDirectory(string output, ILog log)
        {
            var dir = string.IsNullOrEmpty(output) ? Directory.GetCurrentDirectory() : Path.GetFullPath(output);
            if (!Directory.Exists(dir))
            {
                log.Info("Creating output directory '" + dir + "'");
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Writes the job's current step as a status record to "&lt;statusFile&gt;.status" (the
        /// .status naming InstallModule uses; the path without extension is the job's folder of
        /// per-update status files).
        /// </summary>
        public static void UpdateStatus(string statusFile, string message)
        {
            var status = new StatusFileJson(new ExternalProcessResult { Success = true, Message = message });
            File.WriteAllText(statusFile + ".status", Newtonsoft.Json.JsonConvert.SerializeObject(status, Newtonsoft.Json.Formatting.Indented));
        }

        private static uint GetHardLinkCount(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (!GetFileInformationByHandle(stream.SafeFileHandle, out var info))
                {
                    throw new IOException("GetFileInformationByHandle failed", Marshal.GetHRForLastWin32Error());
                }
                return info.NumberOfLinks;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
    }
}
