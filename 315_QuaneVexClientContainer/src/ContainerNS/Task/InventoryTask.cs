/*
 * Runs a periodic local inventory scan and uploads the result. start schedules run after
 * DeferInventory plus random jitter, repeating on a three-hour period, and run prevents
 * overlapping passes before calling runInternal. Each pass reconciles files left under an earlier
 * machine name and skips the scan if the inventory file is younger than 23 hours. Otherwise it
 * keeps the previous file as a backup or temp copy, launches the scan through Assistant and polls
 * until the scan reports and the file is rewritten. It then diffs backup against new file by each
 * entry's HASH into changeset.json, uploads the whole inventory when a full upload is due, and
 * promotes the temp copy to backup only after that upload succeeds.
 */
using QuaneVex.Client.Container.ContainerNS;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Client.Container.RemoteExecution.ExecutionInformation;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Interfaces.Task;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Utilities;
using log4net;
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator.Rest;

namespace QuaneVex.Client.Container.ContainerNS.Task
{
    public class InventoryTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(InventoryTask));

        private QuaneVex.Client.Container.RemoteExecution.Assistant assi = Assistant.Instance;

        private IRemoteMasterContainer communication;

        private ClientContainerProperties properties;
        /// <summary>
        /// Name patterns applied to information.DestinationFileName. For a destination file
        /// "HOST.json" they give "bck_HOST.json", "fullUpload_HOST.json" and "temp_HOST.json", all
        /// in DestinationPath.
        /// </summary>
        private const string BACKUPFILE_FORMAT = "bck_{0}";
        private const string FULLUPLOAD_FORMAT = "fullUpload_{0}";
        private const string TEMPFILE_FORMAT = "temp_{0}";
        /// <summary>
        /// Holds the machine name of the last pass. clearInventoryPath keeps it, and
        /// getPreviousMachineName reads it.
        /// </summary>
        private const string MACHINENAME_FILE = "machineName.txt";
        /// <summary>
        /// Measured in whole days against age.Days. An inventory at least this old is deleted after
        /// a machine rename instead of being renamed.
        /// </summary>
        private const int maxInventoryAge = 60;

        /// <summary>
        /// Set for the whole of run, so a timer tick that arrives while a previous pass is still
        /// polling returns early instead of starting a second scan.
        /// </summary>
        private volatile bool isInventoryRunning = false;

        public InventoryTask(IRemoteMasterContainer communication, ClientContainerProperties properties)
        {
            this.communication = communication;
            this.properties = properties;
        }

        public override ITask start()
        {
            log.Info("start inventory task");
            // A DeferInventory of zero or less schedules nothing and returns this task unstarted.
            if (properties.DeferInventory > 0)
            {
                Random random = new Random();
                // random.Next(0, 30) yields 0 to 29, so the jitter is 0 to 29,000 ms. For example,
                // DeferInventory 60,000 with draw 12 gives a first run after 72,000 ms.
                int randomNumber = random.Next(0, 30) * 1000;

                long delay = properties.DeferInventory + randomNumber;
                log.InfoFormat("inventory will run in {0} ms", delay);
                return doStart(run, null, delay, Constants.GetMSecByH(3));
            }
            log.Info("inventory is disabled");
            return this;
        }

        private void clearInventoryPath(string path)
        {
            // Directory.GetFiles is not recursive, so only files directly in path are deleted and
            // subfolders stay.
            foreach (var fileName in Directory.GetFiles(path))
            {
                var name = Path.GetFileName(fileName);
                if (name == MACHINENAME_FILE) continue;
                File.Delete(fileName);
                log.Info("Deleted " + name);
            }
        }

        private bool renameInventoryFiles(string path, string previousMachineName, string newMachineName)
        {
            try
            {
                foreach (var file in Directory.GetFiles(path))
                {
                    var fileName = Path.GetFileName(file);
                    // Only the file name is rewritten, and every occurrence of the old name is
                    // replaced. For example, "OLD.json" becomes "NEW.json" and "bck_OLD.json"
                    // becomes "bck_NEW.json". On the first exception the method returns false, and
                    // files already moved keep their new names.
                    var newFileName = Path.Combine(Path.GetDirectoryName(file), fileName.Replace(previousMachineName, newMachineName));
                    File.Move(file, newFileName);
                    log.Info("Renamed " + fileName + " to " + Path.GetFileName(newFileName));
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error(string.Format("Could not rename inventory files: {0}", e));
                return false;
            }
        }

        private void run(object state)
        {
            // Prevent concurrent execution
            if (isInventoryRunning)
            {
                log.Warn("Inventory task is already running, skipping this invocation.");
                return;
            }

            // The flag is cleared in finally, so a pass that throws still allows the next tick to
            // run.
            isInventoryRunning = true;
            try
            {
                runInternal();
            }
            finally
            {
                isInventoryRunning = false;
            }
        }

        private void runInternal()
        {
            log.Info("running inventory task");

            // All file names and the destination path for this pass come from this
            // InventoryInformation, which is also the object handed to the Assistant to perform
            // the scan.
            InventoryInformation information = new InventoryInformation(new TokenCredentialInterceptor(properties.ServletUrl, properties));

            string backupFileName = string.Format(BACKUPFILE_FORMAT, information.DestinationFileName);
            string tempFileName = string.Format(TEMPFILE_FORMAT, information.DestinationFileName);
            string tempFilePath = Path.Combine(information.DestinationPath, tempFileName);
            string backupFilePath = Path.Combine(information.DestinationPath, backupFileName);
            string fullUploadFileName = string.Format(FULLUPLOAD_FORMAT, information.DestinationFileName); // Time of last full upload will be stored in this file
            string fullUploadFilePath = Path.Combine(information.DestinationPath, fullUploadFileName);
            information.DisableNEVI = properties.DisableNetworkInventory;

            // fullUpload becomes true when no inventory file exists yet or the fullUpload marker
            // is older than 23 hours. uploadSucessful can only become true on such a pass.
            bool fullUpload = false; // make a full upload once a day, if no changes exists
            bool uploadSucessful = false;

            log.Info("Check for machineName change:");

            try
            {

                // getPreviousMachineName falls back to the current name when the file is missing
                // or unusable. The branch below is therefore only entered when a valid, different
                // name was stored.
                var previousMachineName = getPreviousMachineName(information.DestinationPath);
                if (previousMachineName != Environment.MachineName)
                {
                    log.Info("MachineName was changed from " + previousMachineName + " to " + Environment.MachineName);
                    log.Info("Checking inventory age");
                    // The old inventory's age is taken from the local write time of
                    // "<previousName>.json". age.Days truncates, so 59 days 23 hours counts as 59
                    // and the files are renamed rather than deleted.
                    var lastMachineNameFile = Path.Combine(information.DestinationPath, previousMachineName + ".json");
                    log.Info("Checking FileInfo for "+lastMachineNameFile);
                    FileInfo lastChange = new FileInfo(lastMachineNameFile);
                    if (lastChange.Exists)
                    {
                        var lastWriteTime =  lastChange.LastWriteTime;
                        var age = DateTime.Now - lastWriteTime;
                        var days = age.Days;
                        log.Info( string.Format("Inventory was created {0} days ago",days));
                        if (days >= maxInventoryAge)
                        {
                            log.Info(string.Format("Inventory is older than {0} days. Deleting current inventory.",maxInventoryAge));
                            clearInventoryPath(information.DestinationPath);
                        }
                        else
                        {
                            log.Info("Renaming inventory files");
                            renameInventoryFiles(information.DestinationPath, previousMachineName, Environment.MachineName);
                        }
                    }
                    else
                    {
                        log.Info("Inventory does not exist -> Clearing folder");
                        clearInventoryPath(information.DestinationPath);
                    }
                }
                else
                {
                    log.Info("MachineName was not changed");
                }
            }
            catch (Exception exMachineName)
            {
                // A failure in the rename handling is logged and the pass carries on with the
                // scan.
                log.Error("Could not check for previous machine name:",exMachineName);
                log.Error("Skipping check for previous machine name.");
            }


            // Written after the check so the next pass compares against the current name. It is
            // written even when clearing or renaming failed above.
            saveMachineName(information.DestinationPath);

            if (File.Exists(information.DestinationFile))
            {
                // this solves the problem of future inventory dates when upload fails. When inventory
                // generation is deleted, then this does not return a future date, and it doesnt check in the future
                // and returns false whether this inventory is due for refresh or not.

                var boundaryDateTime = DateTime.UtcNow.AddHours(-23);
                // Example: a file written 10 hours ago is newer than the boundary, so the pass
                // ends here. A write time more than 24 hours ahead is reset to 1900 by the helper
                // and no longer blocks the scan.
                var fileLastWriteTimeUtc = GetFileLastWriteTimeUtcWithRangeCheck(information.DestinationFile, 24.0);
                if ( fileLastWriteTimeUtc > boundaryDateTime)
                {
                    log.InfoFormat("do not run inventory, because it is not older than 23 hours. Last write date is {0}", fileLastWriteTimeUtc);
                    return;
                }

                // A missing marker leaves lastFullUpload at DateTime.MinValue, which is always
                // older than the boundary, so a full upload is forced.
                DateTime lastFullUpdateTime = DateTime.UtcNow.AddHours(-23);
                DateTime lastFullUpload = DateTime.MinValue;
                if (File.Exists(fullUploadFilePath))
                {
                    lastFullUpload = GetFileLastWriteTimeUtcWithRangeCheck(fullUploadFilePath, 24.0);
                }
                log.Debug("Last full inventory: " + lastFullUpload.ToString());
                if (lastFullUpload < lastFullUpdateTime)
                {
                    log.Debug("Last full inventory update was done more than 23 hours ago: " + lastFullUpload.ToString());
                    fullUpload = true;
                }

                try
                {
                    // create backup of inventory data, if backup not exists
                    if (!File.Exists(backupFilePath))
                    {
                        // The first pass that finds an existing inventory makes it the backup.
                        // Later passes keep the backup and put the pre-scan file in the temp copy,
                        // which is promoted only after a successful upload.
                        log.Info("First diff, no backup found, so creating backup");
                        File.Copy(information.DestinationFile, backupFilePath, true);
                    }
                    else // copy current inventory data to temp file name
                    {
                        log.Info("Backup exists, so only create tempory file : " + tempFileName);
                        File.Copy(information.DestinationFile, tempFilePath, true);
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("{0} to {1}", information.DestinationFile, backupFilePath);
                    log.Error("not possible to create inventory temp file", e);
                }
            }
            else
            {
                fullUpload = true;

            }

            DateTime inventoryStart = DateTime.UtcNow;
            // No time limit applies: the loop polls every 10 seconds until the Assistant reports a
            // result.
            IExecutionInformation processInfo = assi.perform(information);

            do
            {
                System.Threading.Thread.Sleep(10000);
                log.DebugFormat("let's see if process {0} is finished", processInfo.Name);
                log.DebugFormat("hasResult: {0}", processInfo.HasResult);
            } while (!processInfo.HasResult);

            // Check if inventory scan completed successfully
            if (processInfo.Result == null || !processInfo.Result.Success)
            {
                // Ends the pass without touching backup or temp, so both remain for the next pass.
                log.ErrorFormat("Inventory scan did not complete successfully. Result: {0}", processInfo.Result?.Message ?? "null");
                return;
            }

            // At most four checks 10 seconds apart (about 40 seconds). The loop stops early only
            // when the file's write time is at or after inventoryStart, and can also end without
            // that happening.
            int count = 0;
            do
            {
                System.Threading.Thread.Sleep(10000);
                count++;
                log.DebugFormat("let's see if file {0} exists", information.DestinationFile);
                log.DebugFormat("hasResult: {0}", File.Exists(information.DestinationFile));
                log.DebugFormat("Try: {0}", count);
                if (File.Exists(information.DestinationFile))
                {
                    // Verify the file was updated by the inventory scan (has a recent timestamp)
                    DateTime fileTime = GetFileLastWriteTimeUtcWithRangeCheck(information.DestinationFile, 24.0);
                    if (fileTime >= inventoryStart)
                    {
                        break; // File exists and was updated during this scan
                    }
                }
            }
            while (count < 4);

            // Verify the new inventory file exists
            if (!File.Exists(information.DestinationFile))
            {
                // Needed because the wait loop above can finish all four tries without finding the
                // file.
                log.ErrorFormat("Inventory file {0} does not exist after scan", information.DestinationFile);
                return;
            }

            // Ensure file has a recent timestamp (protects against future-dated files)
            DateTime finalTime = GetFileLastWriteTimeUtcWithRangeCheck(information.DestinationFile, 24.0);
            if (finalTime < inventoryStart)
            {
                log.ErrorFormat("Inventory file {0} was not updated during scan. Last write time: {1}, Scan started at: {2}",
                    information.DestinationFile, finalTime, inventoryStart);
                return;
            }


            // Compare the backup and the new generated inventory file
            if (File.Exists(backupFilePath) && File.Exists(information.DestinationFile))
            {
                // parseAndConvertJsonFile rewrites both files on disk, possibly with suffixed
                // hashes, before they are compared. changeset.json is overwritten on each pass and
                // is only written here, not uploaded.
                log.Info("an inventory changeset needs to be created");
                try
                {
                    JObject changeSet = createChangeSet(backupFilePath, information.DestinationFile);
                    File.WriteAllText(Path.Combine(information.DestinationPath, "changeset.json"), changeSet.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                    log.Error("could not create changeset", e);
                }
            }

            if (fullUpload)
            {
                log.Info("A full inventory upload is required");

                try
                {
                    JObject inventory = JObject.Parse(File.ReadAllText(information.DestinationFile));
                    log.Info("will upload complete inventory");
                    // Only a successful full upload records the upload time. The fullUpload
                    // marker's write time, not its text, is what the next pass reads.
                    if (communication.updateInventory(inventory, false))
                    {
                        log.Info("uploaded inventory");
                        File.WriteAllText(fullUploadFilePath, DateTime.UtcNow.ToString());
                        uploadSucessful = true;
                    }
                    else
                        log.Warn("upload inventory failed");
                }
                catch (Exception e)
                {
                    log.Error("could not upload inventory", e);
                }
            }



            log.Info("finished inventory, now copy temp to backup");
            try
            {

                // The temp copy replaces the backup only when it exists and a full upload
                // succeeded in this pass. Otherwise it stays and is overwritten by the next pass's
                // copy.
                if (File.Exists(tempFilePath) & uploadSucessful)
                {
                    // overwrite backup file with temp file (because diff has been done)for next diff
                    File.Copy(tempFilePath, backupFilePath, true);
                    log.Info("overwritten backup with temp file ( for new diff), now delete temp file");
                    File.Delete(tempFilePath);
                }
                else
                {
                    log.Info("No overwrite of backup due to upload failure, stay there for another try! (to upload the same diff)");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("{0} to {1}", information.DestinationFile, backupFilePath);
                log.Error("not possible to create inventory backup file", e);
            }
        }

        /// <summary>
        /// Returns File.GetLastWriteTimeUtc with range validation. From UTC, 
        /// the timezone has no impact on the detected date, and it makes sense, as we clearly have 
        /// the intention of accessing information by utc dates. We dont have to care about timezone changes in such
        /// cases, the data we are up to should be immune to these. Returning with 1900-01-01 if the file is missing or the date is out of range.
        /// </summary>
        private DateTime GetFileLastWriteTimeUtcWithRangeCheck(string path, double futureThresholdHours = 24.0)
        {
            // Example: with the default threshold of 24 hours, a file dated 30 hours ahead gets
            // its on-disk write time set to 1900-01-01 and 1900 is returned, so callers treat it
            // as stale.
            DateTime result = new DateTime(1900, 1, 1);

            if (!File.Exists(path))
            {
                log.Warn($"File does not exist: {path}. Returning fallback date: {result:yyyy-MM-dd HH:mm:ss}");
                return result;
            }

            try
            {

                var fallBackDate = result;

                result = File.GetLastWriteTimeUtc(path);

                if ( ( result - DateTime.UtcNow).TotalHours > futureThresholdHours)
                {
                    log.Error($"Last write date is more than {futureThresholdHours} hours in the future: {result:yyyy-MM-dd HH:mm:ss UTC}. Resetting to {fallBackDate:yyyy-MM-dd HH:mm:ss}.");

                    // reset the file's last write time for safety
                    File.SetLastWriteTimeUtc(path, fallBackDate);

                    result = fallBackDate;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error while trying to retrieve file last write time: {ex}");
                result = new DateTime(1900, 1, 1);
            }

            return result;
        }

        private string getPreviousMachineName(string path)
        {
            var previousMachineName = Environment.MachineName;
            var lastMachineNamePath = Path.Combine(path, MACHINENAME_FILE);
            if (File.Exists(lastMachineNamePath))
            {
                previousMachineName = File.ReadAllText(lastMachineNamePath);
                // A stored name that is blank or contains a character from
                // Path.GetInvalidFileNameChars is replaced by the current name. That suppresses
                // any rename and any clearing for this pass.
                if (string.IsNullOrEmpty(previousMachineName.Trim()) || !fileNameValid(previousMachineName))
                {
                    var previousMachineNameCorrected = Environment.MachineName;
                    log.Info("Previous machine name is corrupted. Using current machine name:" + previousMachineNameCorrected);

                    previousMachineName = previousMachineNameCorrected;
                }
                else
                {
                    log.Info("Found previous machine name: " + previousMachineName);
                }
            }
            else
            {
                log.Info("No previous machine name found. Using current machine name: " + previousMachineName);
            }
            return previousMachineName;
        }

        private bool fileNameValid(string fileName)
        {
            var result = true;
            foreach (var invalidString in Path.GetInvalidFileNameChars())
            {
                if (fileName.Contains(invalidString))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        private bool saveMachineName(string path)
        {
            var lastMachineNamePath = Path.Combine(path, MACHINENAME_FILE);
            try
            {
                // The file is created or overwritten with the bare machine name and no newline.
                // Failures are logged and reported as false.
                File.WriteAllText(lastMachineNamePath, Environment.MachineName);
                log.Info("Saved current machineName (" + Environment.MachineName + ") to file: " + lastMachineNamePath);
                return true;

            }
            catch (Exception e)
            {
                log.Error(string.Format("Could not create/save machineName file: {0}", e));
                return false;
            }
        }

        /// <summary>
        /// Matching is by HASH key only. An entry whose content and hash changed shows up once as
        /// REMOVED with the old hash and once as ADDED with the new one.
        /// </summary>
        private JObject createChangeSet(string oldFile, string newFile)
        {
            log.InfoFormat("will check for inventory changes between {0} and  {1}", oldFile, newFile);
            JObject oldInvenotry = parseAndConvertJsonFile(oldFile);
            JObject newInventory = parseAndConvertJsonFile(newFile);

            JObject changeSet = new JObject();

            // The first pass lists old entries missing from the new inventory, and the second
            // lists new entries missing from the old one. Entries present in both never enter the
            // changeset.
            compare(oldInvenotry, newInventory, changeSet, "REMOVED");
            compare(newInventory, oldInvenotry, changeSet, "ADDED");

            if (changeSet.HasValues)
            {
                log.Info("inventory has changes");
                log.Info(changeSet.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            else
            {
                log.Info("inventory does not have any changes");
            }

            return changeSet;
        }

        private JObject parseAndConvertJsonFile(string fileName)
        {
            // Turns {section: [entries]} into {section: {HASH: entry}}. Every top-level value must
            // be a JSON array of objects or the cast throws, and entries without a HASH are left
            // out of the map.
            JObject inventory = JObject.Parse(File.ReadAllText(fileName));
            JObject convertedInventory = new JObject();

            foreach (var inventorySection in inventory)
            {
                JArray invetoryData = (JArray) inventory[inventorySection.Key];
                JObject hashMap = new JObject();

                foreach (JObject entry in invetoryData)
                {
                    string hash = (string) entry["HASH"];
                    if (!string.IsNullOrEmpty(hash))
                    {
                        string baseHash = hash;
                        var postFix = 0;

                        // Repeated hashes get numbered suffixes. For example, three entries hashed
                        // "abc" become "abc", "abc-1" and "abc-2". The new value is written into
                        // the entry itself.
                        while (hashMap.ContainsKey(hash)) // Hash collision
                        {
                            postFix++;
                            hash = baseHash + "-" + postFix.ToString();
                            entry["HASH"] = hash;
                        }
                        hashMap.Add(hash, entry);
                    }
                }
                convertedInventory.Add(inventorySection.Key, hashMap);
            }

            // Saving the suffixed hashes back to the file keeps them stable: on the next parse
            // "abc" and "abc-1" are already distinct and are not renamed again.
            File.WriteAllText(fileName,inventory.ToString(Newtonsoft.Json.Formatting.Indented));

            return convertedInventory;
        }

        private JObject compare(JObject objA, JObject objB, JObject changeSet, string actionType)
        {
            // An entry from objA is added when objB lacks its whole section or lacks its HASH
            // within that section. The same changeSet is mutated and returned.
            foreach (var keyA in objA)
            {
                foreach (var StoreId in (JObject)keyA.Value)
                {
                    var objAValue = (JObject)StoreId.Value;

                    if (!objB.ContainsKey(keyA.Key))
                    {
                        addOrUpdateEntryToChangeset(keyA.Key, objAValue, changeSet, actionType);
                    }
                    else
                    {
                        JObject objBSection = (JObject) objB[keyA.Key];

                        if (!objBSection.ContainsKey((string)objAValue["HASH"])) // Entry not exist
                        {
                            addOrUpdateEntryToChangeset(keyA.Key, objAValue, changeSet, actionType);
                        }
                    }
                }
            }
            return changeSet;
        }

        private void addOrUpdateEntryToChangeset(string sectionKey, JObject entry, JObject changeSet, string actionType)
        {
            // Sections are created on demand as arrays. If an item with the same HASH is already
            // listed, only its ACTION is overwritten; otherwise ACTION is added to the entry and
            // the entry is appended.
            if (!changeSet.ContainsKey(sectionKey))
            {
                changeSet.Add(sectionKey, new JArray());
            }

            var section = (JArray)changeSet[sectionKey];

            bool entryExistsInSection = false;
            foreach (var item in section)
            {
                if ((string)item["HASH"] == (string)entry["HASH"]) // Entry contains multiple times with different action types
                {
                    item["ACTION"] = actionType; // UPDATE
                    entryExistsInSection = true;
                    break;
                }
            }

            if (!entryExistsInSection)
            {
                entry.Add("ACTION", actionType);
                section.Add(entry);
            }
        }
    }
}
