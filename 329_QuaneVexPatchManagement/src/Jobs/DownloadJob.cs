/*
 * Downloads one file for a patch job, with the source URL, the destination path, a cache lifetime
 * and a download method all read from the job's JSON; the constructor throws if any of the first
 * three is missing. doExecute reports a start, checks the parsed requirements, clears the old
 * destination and records the patch name, then tries the file depot, the direct download or both
 * in turn, depending on the download method. Each download helper starts an asynchronous Manager
 * call and blocks on an AutoResetEvent until the completion callback fires. Success is taken from
 * a local flag that the success or error callback sets.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Threading;

namespace QuaneVex.PatchManagement.Jobs
{
    internal class DownloadJob : Job
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DownloadJob));
        /// <summary>
        /// Maximum cache age passed to Manager.download, taken from meta.maxCacheSeconds; for
        /// example 3600 gives one hour.
        /// </summary>
        private readonly TimeSpan cacheFor;
        private RequirementsChecker requirementsChecker;
        private readonly DownloadMethod downloadMethod;
        public string Destination { get; }
        public string Source { get; }

        /// <summary>
        /// Stays empty unless the JSON carries patchName, and an empty value means current.job is
        /// not written in doExecute.
        /// </summary>
        private readonly string patchName = string.Empty;

        public DownloadJob(JObject json, IPatchManager manager) : base(json, manager)
        {
            log4.InfoFormat("Created download job with the id {0}", JobId);
            requirementsChecker = new RequirementsChecker(this, manager);
            // Requirements are only parsed here; they are evaluated later by check() in doExecute.
            requirementsChecker.parseRequirements(json?["required"]);
            Source = json["meta"]?["source"]?.ToString();
            Destination = json["meta"]?["destination"]?.ToString();
            // The value is null when the key is absent, and that null makes the constructor throw
            // below.
            double? time = json["meta"]?["maxCacheSeconds"]?.Value<double>();
            // A missing downloadMethod reaches the parser as null, which falls back to ANY.
            downloadMethod = DownloadMethodParser.parse(json["meta"]?["downloadMethod"]?.Value<string>());

            // A patchName that can't be read is logged and left empty rather than failing the
            // whole job.
            try
            {
                if (json.ContainsKey("patchName"))
                {
                    patchName = json["patchName"].Value<string>();
                }
            }   
            catch (Exception e)
            {
                log4.Error(e);
            }

            // Only source, destination and maxCacheSeconds are mandatory; downloadMethod and
            // patchName have fallbacks.
            if (Source == null || Destination == null || time == null)
            {
                log4.Error("Could not parse Download Job Server response");
                log4.Debug(json.ToString(Formatting.Indented));
                throw new ArgumentException("Invalid json object");
            }
            // The rewrite runs after the null check, so the rewritten path is the one later
            // deleted, moved to and reported.
            Destination = replaceCommonPaths(Destination);
            cacheFor = TimeSpan.FromSeconds(time.Value);
        }

        protected override bool doExecute()
        {
            Manager.sendProgress(this, ProgressType.DOWNLOAD_START, 
                                    true, 
                                    null, 
                                    new
                                    {
                                        url = Source
                                    });

            // If requirements fail, a failed DOWNLOAD_FINISH is sent so that the DOWNLOAD_START
            // above still gets a matching finish.
            if (!requirementsChecker.check())
            {
                Manager.sendProgress(this, ProgressType.DOWNLOAD_FINISH, false);
                log4.Warn("Job requirements not met");
                return false;
            }

            try
            {
                // The old file is removed first because File.Move below won't overwrite an
                // existing destination; if the delete fails, the download still goes ahead.
                File.Delete(Destination);
            }
            catch (Exception) { } // not deleting the destination is no error

            try 
            {
                if (!string.IsNullOrEmpty(patchName))
                {
                    // Writing current.job is best effort: an error is logged and the download
                    // still proceeds.
                    File.WriteAllText(PathTools.getDataFolder("current.job"), patchName);
                }
            }
            catch (Exception e)
            {
                log4.Error(e);
            }
            bool success = false;
            log4.InfoFormat("File Target: {0}", Destination);

            // Example: with ANY, a failed depot download falls through to the direct download;
            // FILEDEPOT_ONLY never falls back, and DIRECT_ONLY skips the depot entirely.
            if(downloadMethod == DownloadMethod.ANY || downloadMethod == DownloadMethod.FILEDEPOT_ONLY)
            {
                success = fileDepotDownload();
            }
            if(!success)
            {
                if(downloadMethod == DownloadMethod.ANY || downloadMethod == DownloadMethod.DIRECT_ONLY)
                {
                    success = directDownload();
                }
            }
            return success;
        }

        /// <summary>
        /// Starts Manager.downloadDirect with success, error and completion callbacks, and blocks
        /// the calling thread until the completion callback signals the event.
        /// </summary>
        private bool directDownload()
        {
            bool success = false;
            AutoResetEvent wait = new AutoResetEvent(false);
            log4.InfoFormat("Downloading via direct download: {0}", Source);
            Manager.downloadDirect(Source,
                result =>
                {
                    // The success callback's argument is used as the path of the downloaded temp
                    // file, and its length is reported as the final size.
                    FileInfo fileInfo = new FileInfo(result);
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_PROGRESS, true, meta: new
                    {
                        currentSize = fileInfo.Length,
                        done = true
                    });
                    File.Move(result, Destination); // move the temp file into the cache folder
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_FINISH, true, meta: new
                    {
                        cachedFile = Destination
                    });
                    success = true;
                    log4.InfoFormat("Download done. Saved at {0}", Destination);
                },
                ex =>
                {
                    log4.Error("Could not download file " + Source, ex);
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_FINISH, false, ex.Message, meta: new {
                        downloadUrl = Source,
                        destination = Destination
                    });
                    success = false;
                    log4.Error("Download failed.", ex);
                },
                () => {
                    wait.Set();
                });
            // WaitOne has no timeout, so this returns only after the completion callback has
            // called Set; by then success holds whatever the other callbacks wrote.
            wait.WaitOne();
            return success;
        }

        /// <summary>
        /// Works like directDownload, but calls Manager.download and passes cacheFor as the allowed
        /// cache age.
        /// </summary>
        private bool fileDepotDownload()
        {
            bool success = false;
            AutoResetEvent wait = new AutoResetEvent(false);
            log4.InfoFormat("Downloading via filedepot: {0}", Source);
            Manager.download(Source, cacheFor,
                result =>
                {
                    /* 
                     * the progress service does not report any size until the file is completly downloaded.
                     * but we only need to tell the quanevex-service the max progress, so he can create the progress bar
                     */
                    FileInfo fileInfo = new FileInfo(result);
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_PROGRESS, true, meta: new
                    {
                        currentSize = fileInfo.Length,
                        done = true
                    });
                    File.Move(result, Destination); // move the temp file into the cache folder
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_FINISH, true, meta: new
                    {
                        cachedFile = Destination
                    });
                    success = true;
                    log4.InfoFormat("Download done. Saved at {0}", Destination);
                },
                ex =>
                {
                    log4.Error("Could not download file " + Source, ex);
                    Manager.sendProgress(this, ProgressType.DOWNLOAD_FINISH, false, ex.Message, meta: new {
                        downloadUrl = Source,
                        destination = Destination
                    });
                    success = false;
                    log4.Error("Download failed.", ex);
                },
                () => {
                    wait.Set();
                });
            // Blocks without a timeout until the completion callback sets the event.
            wait.WaitOne();
            return success;
        }
    }
}
