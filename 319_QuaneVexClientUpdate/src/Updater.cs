/*
 * Decides which local files need replacing from a JSON manifest and stages their downloads for a
 * step that runs after the service stops. The constructor is throttled by a marker file: at most
 * one run per six hours. It tries four manifest URIs in order, and parseUpdate keeps only entries
 * whose UpdateableItem reports UpdateRequired. performUpdate clears old staging folders and
 * downloads every kept item into a fresh GUID folder. For each hash-verified download it writes
 * one JSON instruction file, waits until every download has completed, then writes
 * update_available with that folder path and sets RestartRequired. Callers read UpdateRequired and
 * SupressOldUpdate after construction, and RestartRequired after performUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;

namespace QuaneVex.Client.Update
{
    public class Updater
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Updater));

        private int currentContainerVersion;
        private string fileDepotUrl;
        private int customerNr = 0;
        private List<UpdateableItem> updateableItems;

        public bool SupressOldUpdate { get; private set; }
        public bool RestartRequired { get; private set; }
        /// <summary>
        /// Empty list, and so false, when the throttle skipped loading, no manifest was found,
        /// parsing failed, or every file was already current.
        /// </summary>
        public bool UpdateRequired { get { return updateableItems.Count > 0; } }

        public Updater(int currentContainerVersion, int customerNr, string fileDepotUrl)
        {
            this.currentContainerVersion = currentContainerVersion;
            this.fileDepotUrl = fileDepotUrl;
            this.customerNr = customerNr;
            this.updateableItems = new List<UpdateableItem>();

            SupressOldUpdate = false;
            RestartRequired = false;

            // Reading ShouldRun has a side effect: when it returns true through the normal path,
            // it rewrites the marker with the current time before the manifest is fetched.
            if (ShouldRun)
            {
                string updateManifest = loadUpdateManifest();
                if (!String.IsNullOrEmpty(updateManifest))
                {
                    parseUpdate(updateManifest);
                }
                else
                {
                    log.Info("There was no update manifest. This is not necessarily an error.");
                }
            }
        }

        /// <summary>
        /// Determine if updateV2 should run. The decision is based on the last time updateV2 run. If it
        /// ran longer then 6 hours ago, it should run. If it ran within the last 6 hours, it shouldn't.
        /// </summary>
        private Boolean ShouldRun
        {
            get
            {
                try
                {
                    String updateRequiredMarker = Path.Combine(PathTools.getDataFolder(), "lastUpdateV2run.txt");
                    if (File.Exists(updateRequiredMarker))
                    {
                        // A missing marker means run now; unreadable or non-numeric content throws
                        // and leads to the coin flip below.
                        var updateRequiredTicks = Int64.Parse(File.ReadAllText(updateRequiredMarker));

                        DateTime updateRequiredAt = new DateTime(updateRequiredTicks);
                        DateTime now = DateTime.UtcNow;
                        TimeSpan notRunFor = now.Subtract(updateRequiredAt);
                        // Example: a marker 2 hours old gives TotalHours 2, which is at most 6, so
                        // the getter returns false and leaves the marker unchanged. At 7 hours it
                        // falls through, rewrites the marker and returns true.
                        if (notRunFor.TotalHours <= 6)
                        {
                            log.InfoFormat("last updateV2 was only {0} hours ago. It needs to be at least 6 hours ago for it to run again.", notRunFor.TotalHours);
                            return false;
                        }
                    }

                    // The marker is written before any download, so a run whose manifest download
                    // fails still blocks the next six hours.
                    File.WriteAllText(updateRequiredMarker, DateTime.UtcNow.Ticks.ToString());
                }
                catch (Exception e)
                {
                    log.Error("Could not determin last updateV2 run. Flipping coin instead.", e);
                    try
                    {
                        // Random.Next(2) yields 0 or 1, so roughly half of these failures skip the
                        // update.
                        if (new Random().Next(2) == 0)
                        {
                            log.Error("Coin shows head, no update.");
                            return false;
                        }
                        else
                        {
                            log.Error("Coin shows tails, proceed with update.");
                        }
                    }
                    catch (Exception e2)
                    {
                        log.Error("Could not even flip a coin. Update is canceled.", e2);
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Injects customerNr and currentContainerVersion into placeholders in the url in this order:
        /// (customerNr, currentContainerVersion).
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string fill(string url)
        {
            // Example: customerNr 42 and version 7 turn a path segment customer/{0}/{1}/ into
            // customer/42/7/. Templates that use only {1} simply ignore customerNr.
            return String.Format(url, customerNr, currentContainerVersion);
        }

        /// <summary>
        /// Downloads the update.json depending on currentContainerVersion and customerNr.
        /// </summary>
        /// <returns></returns>
        private string loadUpdateManifest()
        {
            // Order matters: the first two candidates are customer-specific, the last two use only
            // the container version, and the first acceptable response wins.
            string[] possibleUris = {
                fill("https://update.vendor.example/download/updatev2/customer/{0}/{1}/update.json"),
                fill("https://config.vendor.example/download/updatev2/customer/{0}/{1}/update_fallback.json"),
                fill("https://update.vendor.example/download/updatev2/all/{1}/update.json"),
                fill("https://config.vendor.example/download/updatev2/all/{1}/update_fallback.json")
            };

            foreach (string uri in possibleUris)
            {
                try
                {
                    log.DebugFormat("trying to download {0}", uri);
                    String updateManifest = FileDownload.Instance.downloadString(uri, fileDepotUrl, default(TimeSpan));
                    // A response counts only if it is non-empty and contains the text
                    // clientVersion; anything else moves on to the next URI.
                    if (!String.IsNullOrEmpty(updateManifest) && updateManifest.Contains("clientVersion"))
                    {
                        return updateManifest;
                    }
                }
                catch (System.Net.WebException e)
                {
                    // Only a timeout signals ReviveFileWriter. Every other failure is ignored and
                    // the next URI is tried.
                    if (e.Status == System.Net.WebExceptionStatus.Timeout)
                    { // revive backup filewriter. 
                        ReviveFileWriter.Instance.setLong(false);
                    }
                }
                catch (Exception)
                { }
            }
            log.Debug("Failed to download update.json");
            return null;
        }

        /// <summary>
        /// Parse the downloaded JSON content into the individual update items.
        /// </summary>
        /// <param name="content"></param>
        private void parseUpdate(string content)
        {
            try
            {
                var json = JObject.Parse(content);
                // A missing or null supressOldUpdate key leaves the old protocol enabled.
                SupressOldUpdate = json.Value<bool?>("supressOldUpdate") ?? false;
                // If updates is absent, the foreach over null throws, and the catch below clears
                // the list.
                foreach (var updateItem in json["updates"])
                {
                    var folder = updateItem.Value<string>("path");
                    var updateOnly = updateItem.Value<bool?>("updateOnly") ?? false;
                    var name = updateItem.Value<string>("name");
                    var version = updateItem.Value<string>("version") ?? "";
                    var hash = updateItem.Value<string>("hash") ?? "";
                    var url = updateItem.Value<string>("url");

                    // Do not include the file name at the end of path, if it is there
                    if (folder.EndsWith("/"))
                    {
                        // Example: path bin/plugins/ becomes bin/plugins.
                        folder = folder.Remove(folder.Length - 1); // File IS a folder, simple as that. Remove the /
                    }
                    else
                    {
                        // Removes name.Length characters without checking that they match name.
                        // Example: bin/app.dll with name app.dll becomes bin/. A path shorter than
                        // name, or a null path, throws here and discards the whole manifest.
                        folder = folder.Remove(folder.Length - name.Length); // File is not a folder, remove name of the file at the end
                    }

                    // The UpdateableItem constructor compares against the local file immediately,
                    // so filtering happens during parsing.
                    UpdateableItem upgrade = new UpdateableItem(folder, name, url, version, hash, updateOnly);

                    if (upgrade.UpdateRequired)
                        updateableItems.Add(upgrade);
                }
            }
            catch (Exception e)
            {
                // Malformed JSON - Make sure we do not handle any item
                log.Error("Updater: could not download and parse update.json", e);
                // Clearing discards items already accepted, so a manifest that fails partway
                // applies no updates at all.
                updateableItems.Clear();
            }
        }

        public void performUpdate()
        {
            doMinorUpdate();
        }

        /// <summary>
        /// Download all required files and write an upgrade description file to the updating directory.
        /// </summary>
        private void doMinorUpdate()
        {
            log.Info("Minor update started.");
            log.InfoFormat("{0} files will be updated.", updateableItems.Count);

            Int32 count = 0;

            // Prepare the updating directory and remove old files
            if (!Directory.Exists(PathTools.getUpdateV2Path()))
            {
                Directory.CreateDirectory(PathTools.getUpdateV2Path());
            }
            // Only subdirectories are deleted, so update_available in the staging root survives
            // until it is rewritten below. A folder that cannot be deleted is logged and left in
            // place.
            foreach (var directory in Directory.GetDirectories(PathTools.getUpdateV2Path()))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    log.Error("Could not delete " + directory, e);
                }
            }

            // create destination directory for downloaded items.
            var destinationPath = Path.Combine(PathTools.getUpdateV2Path(), Guid.NewGuid().ToString());
            // update_available sits in the staging root and holds the path of the new GUID folder.
            var upgradeAvailableFile = Path.Combine(PathTools.getUpdateV2Path(), "update_available");

            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            foreach (var item in updateableItems)
            {
                ReviveFileWriter.Instance.setLong(false);
                // Each download gets a 12-hour TimeSpan and the depot URL. The success callback
                // stages the item, the error callback only logs, and the last callback increments
                // count.
                FileDownload.Instance.download(item.DownloadUrl, new TimeSpan(12, 0, 0),
                    (downloadedFile) =>
                    {
                        createUpgradeItem(destinationPath, downloadedFile, item);
                    },
                    (ex) => { log.Fatal("Download failed.", ex); }, () =>
                    {
                        // Interlocked.Increment keeps the count correct if completion callbacks
                        // run concurrently on other threads.
                        System.Threading.Interlocked.Increment(ref count);
                    }, fileDepotUrl);
            }

            // The loop has no timeout: it polls once a second, signalling ReviveFileWriter each
            // time, and ends only when count reaches updateableItems.Count.
            while (count < updateableItems.Count)
            {
                ReviveFileWriter.Instance.setNormal(false);
                System.Threading.Thread.Sleep(1000);
            }

            // Make sure that on next start the upgrade starter knows where to look.
            File.WriteAllText(upgradeAvailableFile, destinationPath);
            // Request a service restart after the upgrade.
            RestartRequired = true;
        }

        /// <summary>
        /// Writes an instruction file instead of replacing the target, because the running service
        /// may hold the target file open.
        /// </summary>
        private void createUpgradeItem(string destinationPath, string downloadedFile, UpdateableItem item)
        {
            try
            {
                // check hash of downloaded item.
                string hash = FileTools.getHash(downloadedFile);
                // On a hash mismatch no instruction file is written, but doMinorUpdate still
                // writes update_available and sets RestartRequired for the remaining items.
                if (hash != item.Hash)
                {
                    log.ErrorFormat("The downloaded file {0} at {1} is corrupt. Skipping.", item.FileName, downloadedFile);
                    log.ErrorFormat("Downloaded file hash: {0} not equal to {1}", hash, item.Hash);
                    return;
                }

                // since we would lock the file while copying it, we don't copy it but write an upgrade item which
                // copies the files after the service has been stopped.
                var result = Path.Combine(destinationPath, item.EncodedFullPath);

                // The file is named by EncodedFullPath, an MD5 of the relative target path, so two
                // manifest entries for the same target overwrite each other's instruction.
                var content = JObject.FromObject(new
                {
                    DownloadedFile = downloadedFile,
                    TargetFile = Path.Combine(PathTools.getServicePath(), item.FullPath),
                    FileName = item.FileName,
                    ExpectedHash = item.Hash
                }).ToString(Formatting.Indented);

                File.WriteAllText(result, content);
            }
            catch (Exception e)
            {
                // Failures are logged only. The completion callback still drives the wait loop, so
                // one failed item does not block the others.
                log.Error("Could not write update command", e);
            }
        }

        /// <summary>
        /// Copies a downloaded file directly over its target under the service path. It creates
        /// destinationPath when missing, not the target's folder.
        /// </summary>
        private void copyFile(string destinationPath, string downloadedFile, UpdateableItem item)
        {
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            string copyTo = System.IO.Path.Combine(PathTools.getServicePath(), item.FullPath);
            try
            {
                // copy from downloaded to target folder with overwrite.
                File.Copy(downloadedFile, copyTo, true);
            }
            catch (Exception e)
            {
                // Copy failures are logged as fatal and not rethrown.
                log.Fatal("Could not update file: " + copyTo, e);
            }
        }
    }
}
