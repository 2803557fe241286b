/*
 * Keeps the files in the service's welrato folder in line with a remote update.json manifest.
 * start runs one check at once, then schedules it after 5 minutes with a 6-hour period. Each check
 * skips if welrato/update.block exists, downloads the manifest, and compares each local file
 * listed in it by file version or hash. Mismatched files are downloaded into welraTo.update, and
 * only downloads that match their manifest entry are kept. When at least one file was staged, it
 * writes update.ready there and calls ReviveFileWriter.setNow(true); this class never copies
 * staged files into welrato itself.
 */
using FileWriter = QuaneVex.Utilities.FileWriter;
using QuaneVex.Client.Container.ContainerNS;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace QuaneVex.Client.Container.ContainerNS.Task
{
    internal class SpecialUpdateTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SpecialUpdateTask));

        public override ITask start()
        {
            log.Debug("start specialUpdateTask");
            // call once, skip the period for the first time
            run(null);
            // The first run(null) is synchronous, so start returns only after that check finishes.
            return doStart(run, null, Constants.GetMSecByMin(5), Constants.GetMSecByH(6));
        }

        private void run(object state)
        {
            try
            {
                // skip update if file welrato/update.block exists
                if (File.Exists(Path.Combine(Path.Combine(PathTools.getServicePath(), "welrato"), "update.block")))
                {
                    log.Info("Special update skipped because file 'update.block' exists.");
                    return;
                }
            }
            catch (Exception) { }
            // An exception while checking for update.block is ignored and the update check goes
            // ahead.
            try
            {
                string remotePath = "https://downloads.vendor.example/download/welrato";
                // An empty map, which readUpdate returns on any download or parse failure, leaves
                // every local file unmatched and so changes nothing.
                var updates = readUpdate(remotePath);

                string localPath = Path.Combine(PathTools.getServicePath(), "welrato");
                string destPath = Path.Combine(PathTools.getServicePath(), "welraTo.update");
                string flag_file = Path.Combine(destPath, "update.ready");

                // Only local files that appear in the manifest are examined. A manifest entry with
                // no matching file in welrato is never downloaded.
                string[] files = Directory.GetFiles(localPath);
                bool needUpdate = false;

                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);

                    if (updates.ContainsKey(fileName))
                    {
                        string hash = FileTools.getHash(file);
                        FileVersionInfo curVersion = FileVersionInfo.GetVersionInfo(file);
                        string remoteVersion = updates[fileName];
                        // The manifest value may be a version or a hash (readUpdate falls back to
                        // "hash"), so a match with either the file version or FileTools.getHash
                        // counts as current.
                        if (remoteVersion.Equals(curVersion.FileVersion) || remoteVersion.Equals(hash))
                        {
                            log.DebugFormat("{0} is up to date", Path.GetFileName(file));
                            continue;
                        }

                        log.Info("Special Update needed");
                        if (remoteVersion.Length > 15)
                        {
                            log.InfoFormat("Hash for {0} is {1} should be {2}", Path.GetFileName(file), hash, remoteVersion);
                        }
                        else
                        {
                            log.InfoFormat("Version for {0} is {1} should be {2}", Path.GetFileName(file), curVersion.FileVersion, remoteVersion);
                        }

                        if (!Directory.Exists(destPath))
                        {
                            Directory.CreateDirectory(destPath);
                        }
                        string update = Path.Combine(destPath, fileName);

                        downloadFile(update, remotePath + "/" + fileName);
                        // downloadFile swallows its errors, so this check also catches failed
                        // downloads. A non-matching staged file, including one left from an
                        // earlier check, is deleted.
                        if (matchesRemoteVersion(update, remoteVersion))
                        {
                            needUpdate = true;
                        }
                        else
                        {
                            log.ErrorFormat("Downloaded {0} does not match {1}, discarding it", fileName, remoteVersion);
                            if (File.Exists(update))
                            {
                                File.Delete(update);
                            }
                        }
                    }
                }

                // needUpdate is set if any single file was staged, even when other files failed.
                if (needUpdate)
                {
                    File.WriteAllText(flag_file, "done");
                    FileWriter.ReviveFileWriter.Instance.setNow(true);
                }
            }
            catch (Exception e)
            {
                log.Error("Special Update failed.", e);
            }
        }

        /// <summary>
        /// Returns false for a missing file. Otherwise it accepts a match on either the hash or the
        /// file version, the same rule run uses for local files.
        /// </summary>
        private static bool matchesRemoteVersion(string file, string remoteVersion)
        {
            if (!File.Exists(file))
            {
                return false;
            }
            return remoteVersion.Equals(FileTools.getHash(file))
                || remoteVersion.Equals(FileVersionInfo.GetVersionInfo(file).FileVersion);
        }

        private static void downloadFile(string localPath, string remotePath)
        {
            try
            {
                // The download goes to a random temp file first. An existing staged copy is only
                // deleted and replaced after the download finished, so a failed download leaves it
                // in place.
                string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                WebClient webClient = new WebClient();
                webClient.DownloadFile(remotePath, tempPath);
                // move file, only if download was successful
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                // can be problematic with downloaded admin tool while the current program ist running. Because it already locks the current admin tool (which, after a restart, will have the new version).
                // on next update all should be fine
                File.Move(tempPath, localPath);
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. Callers learn of a failure through
                // matchesRemoteVersion.
                Console.WriteLine(ex.Message);
            }
        }

        public static Dictionary<string, string> readUpdate(string url)
        {
            var result = new Dictionary<string, string>();
            try
            {
                WebClient webClient = new WebClient();
                string updates = webClient.DownloadString(url + "/update.json");
                // Expects a top-level "files" array of objects with "name" and either "version" or
                // "hash".
                JToken files = JObject.Parse(updates)["files"];
                foreach (JToken file in files)
                {
                    string name = file.Value<string>("name");
                    string version = file.Value<string>("version");
                    if (version == null)
                    {
                        version = file.Value<string>("hash");
                    }
                    // Dictionary.Add throws on a repeated name, so a manifest listing a file twice
                    // ends in the catch below and yields an empty map.
                    result.Add(name, version);
                }
            }
            catch (Exception e)
            {
                log.Error("Special Update: could not download and parse update.json", e);
                // Entries added before the failure are dropped, so callers get either the whole
                // manifest or nothing.
                result.Clear();
            }
            return result;
        }
    }
}
