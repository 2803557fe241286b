using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.MessagingSchemes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace QuaneVex.PatchManagement.Jobs.Cleanup
{
    /// <summary>
    /// Writes the software install log that PatchDownloadCleaner works from
    /// (%ProgramData%\QuaneVex3\InstallSoftwareLog.json): for each software patch a download job
    /// hands to welrato, one SoftwareInstallEntry, so that its download folder
    /// patchdownload\Download_&lt;Identity&gt; can be removed once the software is installed.
    /// </summary>
    public static class PatchDownloadHistoryLog
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchDownloadHistoryLog));
        private static readonly object sync = new object();

        /// <summary>
        /// The software install file prefix of each update entry (049's InstallModule).
        /// </summary>
        private const string UPDATE_ENTRY_PREFIX = "InstallMswUpdate_";

        internal static string LogFilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "InstallSoftwareLog.json");

        /// <summary>
        /// Records the updates of the job's meta.softwareinstallfile (Base64 of 050's transfer file, a
        /// zip whose InstallMswUpdate_* entries are InstallMswUpdate JSON); a patch already in the log
        /// is not added twice. A job without that file (Windows patches) adds nothing. Never throws.
        /// </summary>
        public static void AddToHistory(JObject json)
        {
            try
            {
                string encoded = json?["meta"]?["softwareinstallfile"]?.Value<string>();
                if (string.IsNullOrEmpty(encoded))
                {
                    return;
                }
                List<InstallMswUpdate> updates = readUpdates(Convert.FromBase64String(encoded));
                lock (sync)
                {
                    List<SoftwareInstallEntry> entries = File.Exists(LogFilePath)
                        ? JsonConvert.DeserializeObject<List<SoftwareInstallEntry>>(File.ReadAllText(LogFilePath)) ?? new List<SoftwareInstallEntry>()
                        : new List<SoftwareInstallEntry>();
                    int added = 0;
                    foreach (InstallMswUpdate update in updates)
                    {
                        if (string.IsNullOrWhiteSpace(update.Identity) || entries.Any(e => e.PatchId == update.Identity))
                        {
                            continue;
                        }
                        entries.Add(new SoftwareInstallEntry { PatchId = update.Identity, SoftwareName = update.SoftwareName, SoftwareVersion = update.SoftwareVersion });
                        added++;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.WriteAllText(LogFilePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
                    log4.InfoFormat("Added {0} entries to the software install log (job {1})", added, json["jobId"]);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not add download job to the software install log", e);
            }
        }

        private static List<InstallMswUpdate> readUpdates(byte[] transferFile)
        {
            var result = new List<InstallMswUpdate>();
            using (var archive = new ZipArchive(new MemoryStream(transferFile), ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.StartsWith(UPDATE_ENTRY_PREFIX)).OrderBy(e => e.Name, StringComparer.Ordinal))
                {
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    {
                        InstallMswUpdate update = JsonConvert.DeserializeObject<InstallMswUpdate>(reader.ReadToEnd());
                        if (update != null)
                        {
                            result.Add(update);
                        }
                    }
                }
            }
            return result;
        }
    }
}
