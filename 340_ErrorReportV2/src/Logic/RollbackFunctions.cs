/*
 * Keeps a JSON list of hotfix rollbacks in a "Rollback" folder beside the entry executable and
 * applies a chosen rollback. HotfixRollbackFunctions fetches the published hotfix list and makes
 * temp folders. RollbackFunctions reads, prunes and rewrites the local file and numbers new
 * entries. InstallRollback stops the affected processes, restores files from the entry's zip or
 * clears a config property, and on success deletes the backup folder and drops the entry from the
 * file. Lists are reversed right after parsing and reversed again by WriteRollbackFile, so a list
 * read and written back keeps the file's order.
 */
using ErrorReportV2.Classes;
using log4net;
using Newtonsoft.Json;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ErrorReportV2.Logic.SEConfig;

namespace ErrorReportV2.Logic
{
    class HotfixRollbackFunctions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Deletes path recursively when it is a folder. Otherwise path is passed to File.Delete as
        /// a file.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Creates and returns a new randomly named folder under the temp path. The returned path
        /// ends with a backslash, so callers can append a file name directly.
        /// </summary>
        public static string getTemporaryDirectory()
        {
            log.Debug("Getting Tempfolder");
            // Get temp folder from environment
            string tempDir = Path.GetTempPath();
            log.Debug($"Using tempBasePath: {tempDir}");

            // Fallback in case get tempPath Fails due empty env variables
            if (string.IsNullOrEmpty(tempDir))
            {
                log.Debug("Temp Variable not available, using hardcoded default as base: 'C:\\Windows\\Temp'");
                tempDir = @"C:\Windows\Temp";
            }

            string tempDirName = Path.GetRandomFileName();
            string tempDirPath = Path.Combine(tempDir, tempDirName) + @"\";

            log.Debug($"Temp-Folder: '{tempDirPath}', {tempDirName}'");

            if (!Directory.Exists(tempDirPath))
                Directory.CreateDirectory(tempDirPath);

            log.Debug($"Returning tempDirectory: '{tempDirPath}'");
            return tempDirPath;
        }

        /// <summary>
        /// Downloads the published hotfix list as UTF-8 JSON and parses it into HotfixRollback
        /// entries, reversed right after parsing. It returns null when the download or the parse
        /// fails, and logs each case separately. JSON text "null" parses to null, so Reverse throws
        /// and that case also lands in the inner catch.
        /// </summary>
        public static List<HotfixRollback> downloadHotfixInfoFile()
        {
            try
            {
                // Download string
                string hotfixInfoText = String.Empty;
                using (var webClient = new System.Net.WebClient())
                {
                    webClient.Encoding = System.Text.Encoding.UTF8;
                    hotfixInfoText = webClient.DownloadString("https://cloud.example/public.php/dav/files/SHARE_TOKEN/hotfixes.json");
                }

                try
                {
                    List<HotfixRollback> downloadedHotfixes = JsonConvert.DeserializeObject<List<HotfixRollback>>(hotfixInfoText);
                    downloadedHotfixes.Reverse(); // Reverse list for a descending order
                    return downloadedHotfixes;
                }
                catch (Exception ex)
                {
                    log.Error("Error while trying to deserialize hotfixes info file: " + ex.Message);
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to download dropdown file: " + ex.Message);
                return null;
            }
        }
    }

    class RollbackFunctions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Extraction target used instead of the agents path when an entry's isFastContactHotfix
        /// flag is set.
        /// </summary>
        private const String FAST_CONTACT_INSTALL_DIRECTORY = @"C:\Program Files (x86)\Fast Contact";
        /// <summary>
        /// Serializes the list to Rollback\HotfixRollback.json beside the entry executable,
        /// indented and with null properties left out, replacing the file. The Rollback folder is
        /// not created here; CheckAndCreateRollbackDir does that, and without it WriteAllText
        /// throws and false is returned. A null list is written as the JSON literal null.
        /// </summary>
        public static bool WriteRollbackFile(List<HotfixRollback> hotfixRollbacks)
        {
            // Write rollback file
            string filePathRollbackFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Rollback", "HotfixRollback.json");
            // Lists in memory are newest first; the file keeps them oldest first.
            var output = Newtonsoft.Json.JsonConvert.SerializeObject(hotfixRollbacks == null ? null : Enumerable.Reverse(hotfixRollbacks).ToList(), Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            try
            {
                System.IO.File.WriteAllText(filePathRollbackFile, output);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to write rollback file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the file's entries in reversed order. It returns null when the file is missing
        /// or its content cannot be parsed, and a parse failure is logged only at Debug level.
        /// </summary>
        public static List<HotfixRollback> ReadRollbackFile()
        {
            string filePathRollbackFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Rollback", "HotfixRollback.json");
            List<HotfixRollback> rollbackEntries = null;

            try
            {
                if (File.Exists(filePathRollbackFile))
                {
                    rollbackEntries = JsonConvert.DeserializeObject<List<HotfixRollback>>(System.IO.File.ReadAllText(filePathRollbackFile));
                    // The file holds entries oldest first, so every reader sees them reversed.
                    // Writing a list back as read stores it oldest first again.
                    rollbackEntries.Reverse(); // Reverse list for a descending order
                }
                else
                {
                    log.Info("Rollback file could not be found.");
                }

                return rollbackEntries;
            }
            catch (Exception ex)
            {
                log.Debug("Error while trying to deserialize rollback info file: " + ex.Message);
                return rollbackEntries;
            }
        }

        /// <summary>
        /// Keeps entries whose installDate plus 30 days is not before today's midnight, rewrites
        /// the file with just those, and returns them in the given order. Example: an entry
        /// installed at 10:00 exactly 30 days ago is kept today, while one installed 31 days ago is
        /// dropped. A null list returns null and leaves the file untouched.
        /// </summary>
        public static List<HotfixRollback> RemoveOldEntries(List<HotfixRollback> hotfixRollbacks)
        {
            try
            {
                if (hotfixRollbacks != null)
                {
                    List<HotfixRollback> hotfixrollbacks = new List<HotfixRollback>();

                    // Remove old entries
                    foreach (HotfixRollback hfRollback in hotfixRollbacks)
                    {
                        if (hfRollback.installDate.AddDays(30) >= DateTime.Now.Date)
                        {
                            hotfixrollbacks.Add(hfRollback);
                        }
                    }

                    WriteRollbackFile(hotfixrollbacks);
                    return hotfixrollbacks;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error("Ëxception while trying to remove old entries: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the Rollback folder that WriteRollbackFile writes into, creating it first if it
        /// is missing.
        /// </summary>
        public static string CheckAndCreateRollbackDir()
        {
            string rollbackPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Rollback");

            if (!Directory.Exists(rollbackPath))
            {
                Directory.CreateDirectory(rollbackPath);
            }

            return rollbackPath;
        }

        /// <summary>
        /// Returns one more than the highest numeric internalId in the file, with 1 as the floor of
        /// that maximum, so a readable file gives at least 2. A missing or unreadable file gives 1.
        /// Example: ids "1" and "4" give 5, and an empty list gives 2. A non-numeric internalId
        /// makes Convert.ToInt32 throw out of this method.
        /// </summary>
        public static int GetHotfixDirNumber()
        {
            int latestRollbackId = 1;
            List<HotfixRollback> currentRollback = ReadRollbackFile();

            if (currentRollback != null)
            {
                foreach (HotfixRollback rollback in currentRollback)
                {
                    if (Convert.ToInt32(rollback.internalId) > latestRollbackId)
                    {
                        latestRollbackId = Convert.ToInt32(rollback.internalId);
                    }
                }

                latestRollbackId++;
            }

            return latestRollbackId;
        }
        
        /// <summary>
        /// Returns a new GUID string on each call; nothing is created on disk.
        /// </summary>
        public static string GetSaveToDir()
        { 
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Removes the last element of the list as ReadRollbackFile returns it, which after that
        /// reversal is the first entry stored in the file, and writes the rest back. A missing file
        /// or an empty list makes the removal throw, and the empty catch then returns without
        /// writing.
        /// </summary>
        public static void RemoveLatestRollbackEntry()
        {
            try
            {
                List<HotfixRollback> rollbackEntries = ReadRollbackFile();
                rollbackEntries.RemoveAt(rollbackEntries.Count() - 1);

                WriteRollbackFile(rollbackEntries);
            }
            catch { }
        }

        /// <summary>
        /// Applies one rollback and returns null on success or an exception message on failure.
        /// Entries flagged isFileDepotHotfix stop FileDepot, delete one property from se3_mac.conf
        /// and start FileDepot again. All other entries stop services and the deploy process,
        /// delete the listed files, extract the entry's zip and remove emptied folders. Only when
        /// errorMessage is still null are the backup folder and the entry with
        /// selectedInternalRollbackId removed.
        /// </summary>
        public static string InstallRollback(HotfixRollback hotfixRollback, string selectedInternalRollbackId)
        {
            string errorMessage = null;

            log.Debug("Current rollback: " + hotfixRollback.id + " with internal id: " + selectedInternalRollbackId);

            if(hotfixRollback.isFileDepotHotfix)
            {
                // result is false when FileDepot could not be stopped.
                var result = FileDepotHelper.stopFileDepot();

                // A failed stop is only logged. It does not set errorMessage, so it does not keep
                // the entry in the file.
                if(!result)
                    log.Error($"FileDepot could not be stopped ");

                try
                {
                    var macConfPath = Path.Combine(SEConfigHelper.getConfigPathWithRegistry(), "se3_mac.conf");

                    // A missing config file only logs a warning and leaves errorMessage null, so
                    // the entry is still treated as rolled back.
                    if (File.Exists(macConfPath))
                    {
                        var mac_conf = new PropertyReader("se3_mac.conf");
                        mac_conf.deleteProperty("filedepotUpdateDisable");
                    }
                    else
                    {
                        log.Warn("Cant find se3_mac.conf");
                    }
                }
                catch(Exception ex)
                {
                    log.Error($"Cant remove filedepotUpdateDisabled attribute from mac config, {ex}");
                    errorMessage = ex.Message;
                }

                // The services are restarted whatever the stop returned. .Result blocks the calling
                // thread until the start task ends.
                if(!FileDepotHelper.startFileDepot().Result)
                    log.Error("Couldnt restart fileDepot");
            }
            else
            {
                ServiceHelper service = new ServiceHelper();
                service.stopServices();
                ManagedDeployHelper.stopManagedDeploy();

                // Full path to installation folder
                HotfixHandler hotfix = new HotfixHandler(Directory.GetParent(service.se3RecoveryPath).FullName, hotfixRollback.id);
                // HotfixHandler derives the install folder from the parent of the service's
                // recovery path and the hotfix id. For entries flagged isFastContactHotfix, the
                // fixed folder replaces it below.
                string installDirectory = hotfix.getAgentsPath();

                // The backup archive is expected as <internalId>.zip inside the entry's
                // rollbackFixDir.
                String rollbackFile = Path.Combine(hotfixRollback.rollbackFixDir, hotfixRollback.internalId + ".zip");
                bool isFastContactHotfix = hotfixRollback.isFastContactHotfix;

                if (isFastContactHotfix)
                {
                    installDirectory = new DirectoryInfo(FAST_CONTACT_INSTALL_DIRECTORY).FullName;
                }

                ZipProcess zipExtract = new ZipProcess(installDirectory, rollbackFile);
                log.Info("Applying rollback to'" + installDirectory + "' from " + rollbackFile);

                try
                {
                    // Delete files
                    foreach (HotfixFile deleteFile in hotfixRollback.filesList)
                    {
                        // Entries with an empty name stand for folders and are handled after
                        // extraction. Named entries are files, deleted only when their path starts
                        // with the install folder (case-insensitive), so listed paths outside it
                        // are left alone.
                        if (deleteFile.name != "")
                        {
                            String currDeletePath = deleteFile.path;
                            if (currDeletePath.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                File.Delete(currDeletePath);
                            }
                        }
                    }

                    if (isFastContactHotfix)
                    {
                        zipExtract.ExtractZipFastContact(true);
                    }
                    else
                    {
                        zipExtract.extractZip(true);
                    }

                    // Delete directories
                    foreach (HotfixFile file in hotfixRollback.filesList.OrderByDescending(hf => hf.path?.Length ?? 0).ToList())
                    {
                        // Ordering by path length, longest first, visits child folders before
                        // their parents, so a parent emptied by removing its child is deleted as
                        // well. A folder is removed only when it is empty, starts with the install
                        // folder by a case-sensitive test, and is not that folder itself.
                        if (file.name == "" && file.path.StartsWith(installDirectory) && file.path != installDirectory)
                        {
                            
                            string currDeletePath = file.path;

                            if (!Directory.EnumerateFileSystemEntries(currDeletePath).Any())
                            {
                                Directory.Delete(currDeletePath);
                            }
                        }
                    }

                    log.Info(" ... Done");
                    log.Debug("Rollback has been applied");
                }
                catch (Exception ex)
                {
                    // The retry repeats only the extraction, not the deletions. If the retry
                    // succeeds, errorMessage stays null and the rollback counts as applied.
                    log.Error($"First attempt to aply rollback failed, {ex}");
                    log.Debug($"Retry to unzip to: {installDirectory}");

                    try
                    {
                        if (isFastContactHotfix)
                        {
                            zipExtract.ExtractZipFastContact(true);
                        }
                        else
                        {
                            zipExtract.extractZip(true);
                        }
                        log.Info("Rollback has been applied (2nd attempt)");
                        log.Info(" ... Done");
                    }
                    catch (Exception exept)
                    {
                        log.Error("Exception during rollback install: " + exept);
                        errorMessage = exept.Message;
                    }
                }
                
            }

            if (errorMessage == null)
            {
                // Delete rollback dir
                try
                {
                    // A failed delete is only logged and does not stop the entry from being
                    // removed from the file.
                    HotfixRollbackFunctions.DeleteDirectory(hotfixRollback.rollbackFixDir);
                }
                catch (Exception ex)
                {
                    log.Error($"Could not delete rollback dir from rollback internalId {hotfixRollback.internalId}. Exception: {ex.Message}");
                }

                // Remove entry from rollback file
                List<HotfixRollback> modifiedRollbackEntries = ReadRollbackFile();
                string internalIdToDelete = selectedInternalRollbackId;
                foreach (HotfixRollback deleteRollback in modifiedRollbackEntries)
                {
                    if (deleteRollback.internalId == internalIdToDelete)
                    {
                        modifiedRollbackEntries.Remove(deleteRollback);
                        // Breaking right after Remove is required, because continuing a foreach
                        // over a List after changing it throws InvalidOperationException. Only the
                        // first entry with that internalId is removed.
                        break;
                    }
                }

                RollbackFunctions.WriteRollbackFile(modifiedRollbackEntries);
            }

            return errorMessage;
        }
    }
}
