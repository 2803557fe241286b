/*
 * Base class for Solrovio jobs that drive the welraTo tool. Subclasses implement Execute and use
 * the protected helpers to report progress, fetch wsusscn2.cab and scanprep.bin, wait for other
 * welraTo processes, clean up working files, and upload logs and status files. Progress and
 * failures go to the remote API through ApiClient and to local listeners through the Notification
 * event. The downloads and the welraTo wait block the calling thread on a private lock object
 * until a callback or timer pulses it. Commands sort by their job's execution time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using log4net;
using RestSharp;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Intern;
using QuaneVex.Extension.Intern.Seias;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension.Handler.Solrovio
{
    abstract class SolrovioCommand : ICommand, IComparable<SolrovioCommand>
    {
        protected static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Computed once in a static initializer, so later changes to WELRATOLogFilePath do not
        /// move it; the zip sits in the same folder as the log it is built from.
        /// </summary>
        static string WELRATO_LOG_ZIP = Path.Combine(PatchManagementConfig.Instance.WELRATOLogFilePath,"welraTo.log.zip");
        /// <summary>
        /// Lock object used only to signal, through Monitor.Wait and Monitor.Pulse, that the other
        /// welraTo process has ended.
        /// </summary>
        private readonly object welraToCheck = new object();
        /// <summary>
        /// Lock object shared by both download helpers: the download callbacks pulse it and the
        /// download method waits on it with a timeout.
        /// </summary>
        private readonly object download = new object();
        /// <summary>
        /// One-shot timer for the welraTo poll; the callback re-arms it with Change each time
        /// welraTo is still running.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Counts the one-minute polls made while another welraTo process runs. The count shows up in
        /// progress messages.
        /// </summary>
        private long timerCounter;

        public abstract bool Execute();

        public CommandState State { get; set; }

        public Job Job { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SolrovioCommand" /> class.
        /// </summary>
        /// <param name="job">The Job description.</param>
        public SolrovioCommand(Job job)
        {
            this.Job = job;

        }

        /// <summary>
        /// This function zips up the welraTo.log and sends it to IAS
        /// </summary>
        /// <returns>True on success</returns>
        protected bool UploadWELRATOLog()
        {
            // send welraTo logfile to IAS
            try
            {
                // Path of the raw log; the zip built from it is uploaded as a blob named
                // welraToLog on the current job.
                string bRCTlogfile = Path.Combine(PatchManagementConfig.Instance.WELRATOLogFilePath, "welraTo.log");
                if (File.Exists(bRCTlogfile))
                {
                    try
                    {
                        // A zip left by an earlier run is removed first, so the archive is rebuilt
                        // from the current log.
                        if (File.Exists(WELRATO_LOG_ZIP))
                        {
                            File.Delete(WELRATO_LOG_ZIP);
                        }
                        Utils.CreateZipFile(bRCTlogfile, WELRATO_LOG_ZIP);
                        byte[] bRCTzip = File.ReadAllBytes(WELRATO_LOG_ZIP);
                        var rr = ApiClient.jobAddBlob(Job.Config, Job.JobId, "welraToLog", bRCTzip);
                        if (rr.StatusCode != HttpStatusCode.OK)
                        {
                            notifyError(ErrorType.PatchManagementError, $"jId:{Job.JobId} jobAddBlob ws call failed with {rr.StatusCode} ({rr.StatusDescription}): {rr.ErrorMessage}");
                        }
                        else
                        {
                            logger.Debug("welraTo logfile successful uploaded");
                        }
                        // The temporary zip is removed in both cases. The method returns true once
                        // the upload call has completed, whatever the status code; a non-OK status
                        // is only reported through notifyError.
                        File.Delete(WELRATO_LOG_ZIP);

                        return true;
                    }
                    catch (WebException ex)
                    {
                        // Only WebException is handled here; any other failure in zipping, reading
                        // or uploading falls to the outer catch, which also returns false.
                        logger.Error("Sending log file to ias failed");
                        ErrorNotification notification = new ErrorNotification(ErrorType.ScanResultUploadError, "welraTo log file upload failed with: " + ex.Message);
                        if (Notification != null)
                        {
                            Notification(this, notification);
                        }
                        return false;
                    }

                }
                else
                {
                    logger.Error("welraTo log not found in " + PatchManagementConfig.Instance.WELRATOLogFilePath);
                    ErrorNotification notification = new ErrorNotification(ErrorType.ScanResultUploadError, "welraTo log file not found in " + PatchManagementConfig.Instance.WELRATOLogFilePath);
                    if (Notification != null)
                    {
                        Notification(this, notification);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches everything else. The notification uses the same ScanResultUploadError
                // type and the same text as the missing-log branch, while the logged message
                // carries the exception text.
                string message = "welraTo scan failed, log upload failed: " + ex.Message;
                logger.Error(message, ex);
                ErrorNotification notification = new ErrorNotification(ErrorType.ScanResultUploadError, "welraTo log file not found in " + PatchManagementConfig.Instance.WELRATOLogFilePath);
                if (Notification != null)
                {
                    Notification(this, notification);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends progress without an exit code, passing -1.
        /// </summary>
        public void UpdateJobState(JobState state, string message)
        {
            UpdateJobState(state, message, -1);
        }

        /// <summary>
        /// Builds a Progress record and posts it. The record is stamped with the current UTC time
        /// in the sortable "s" format (yyyy-MM-ddTHH:mm:ss) and carries the job's container, token
        /// and id. Nothing is thrown to the caller: a non-OK response or any exception becomes a
        /// PatchManagementError notification.
        /// </summary>
        public void UpdateJobState(JobState state, string message, int exitCode)
        {
            try
            {
                Progress progress = new Progress();
                progress.Date = DateTime.UtcNow.ToString("s");
                progress.ContainerId = Job.Config.ContainerId;
                progress.Token = Job.Config.Token;
                progress.JobId = Job.JobId;
                progress.State = state.ToString();
                progress.Message = message;
                progress.ExitCode = exitCode;
                logger.Debug($"jId:{Job.JobId} progress {state.ToString()} {message}");
                var response = ApiClient.JobProgress(Job.Config, progress);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    notifyError(ErrorType.PatchManagementError, $"jId:{Job.JobId} JobProgress ws call failed with {response.StatusCode} ({response.StatusDescription}): {response.ErrorMessage}");
                }
            }
            catch(Exception ex)
            {
                notifyError(ErrorType.PatchManagementError, $"jId: {Job.JobId} sending Job progress failed with: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks the job failed in three steps: it logs, raises the notification, then posts a
        /// Failed progress with the given exit code. The job id is prefixed first, so job 42 with
        /// message "scan timed out" becomes "jId: 42 - scan timed out" everywhere.
        /// </summary>
        protected void JobFailed(ErrorType errorType, string message, Exception exception = null, int exitCode = -1)
        {
            message = $"jId: {Job.JobId} - {message}";
            logger.Error(message, exception);
            ErrorNotification notification = new ErrorNotification(errorType, message);
            if (Notification != null)
            {
                Notification(this, notification);
            }
            UpdateJobState(JobState.Failed, message, exitCode);
        }

        /// <summary>
        /// Removes leftovers from earlier runs: empty directories under the working path, the
        /// install command file, and Job*.result files directly in the install path. curpath tracks
        /// the item being handled so the log can name it. The first exception stops the rest of the
        /// cleanup and is only logged.
        /// </summary>
        protected void CleanupOldFiles()
        {
            string curpath = "";
            try
            {
                if (Directory.Exists(PatchManagementConfig.Instance.WELRATOWorkingPath))
                {
                    string[] style = Directory.GetDirectories(PatchManagementConfig.Instance.WELRATOWorkingPath, "*", SearchOption.AllDirectories);
                    foreach (string p in style)
                    {
                        curpath = p;
                        // Only directories that hold no files and no subdirectories are deleted,
                        // because Directory.Delete without recursion throws if a subdirectory
                        // remains.
                        if (Directory.Exists(curpath) && (Directory.GetFiles(curpath).Length == 0) && (Directory.GetDirectories(curpath).Length == 0))
                        {
                            logger.Debug($"jId:{Job.JobId} delete {curpath}");
                            Directory.Delete(curpath);
                        }
                    }

                    // The install command file is only looked for when the working directory
                    // exists.
                    curpath = PatchManagementConfig.Instance.WELRATOInstallCommandFile;
                    if (File.Exists(curpath))
                    {
                        logger.Debug($"jId:{Job.JobId} delete {curpath}");
                        File.Delete(curpath);
                    }
                }

                if (Directory.Exists(PatchManagementConfig.Instance.WELRATOInstallPath))
                {
                    // TopDirectoryOnly, so result files in subfolders of the install path are
                    // kept.
                    string[] style = Directory.GetFiles(PatchManagementConfig.Instance.WELRATOInstallPath, "Job*.result", SearchOption.TopDirectoryOnly);
                    foreach (string p in style)
                    {
                        curpath = p;
                        if (File.Exists(curpath))
                        {
                            logger.Debug($"jId:{Job.JobId} delete {curpath}");
                            File.Delete(curpath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"jId: {Job.JobId} deleting old file failed {curpath} {ex.Message}"
                    );
            }
        }

        /// <summary>
        /// Replaces wsusscn2.cab and checks its Authenticode signature. The old file is deleted
        /// first, so a file present after DownloadWsusCab can only come from this download. If the
        /// new file is not trusted, the method calls itself once with force set, which asks for a
        /// zero cache time span. A second untrusted file, or no file at all, returns false.
        /// </summary>
        protected bool UpdateWsusCab(bool force = false)
        {
            logger.Debug($"jId:{Job.JobId} Update WsusCab");
            //SABI-302: Check if wsus.cab exists, if so - delete it
            if (File.Exists(PatchManagementConfig.Instance.WELRATOWsusCabFile))
            {
                logger.Debug($"jId:{Job.JobId} Delete old wsus.cab");
                File.Delete(PatchManagementConfig.Instance.WELRATOWsusCabFile);
            }

            DownloadWsusCab(force);

            if (File.Exists(PatchManagementConfig.Instance.WELRATOWsusCabFile))
            {
                //Verify signature, if corrupt, redownload - if already done, return false
                if (AuthenticodeTools.IsTrusted(PatchManagementConfig.Instance.WELRATOWsusCabFile)) return true;
                if (force) return false;
                logger.Debug($"jId:{Job.JobId} wsuscab corrupt, try again force");
                return UpdateWsusCab(true);
            }
            else
            {
                return false;
            }            
        }

        /// <summary>
        /// Same pattern as UpdateWsusCab for scanprep.bin, but the check is Utils.VerifyZipFile
        /// instead of a signature: delete, download, verify, and retry once with force before
        /// returning false.
        /// </summary>
        protected bool UpdateScanPrepBin(bool force = false)
        {
            logger.Debug($"jId:{Job.JobId} Update scanprep");
            //Check if scanprep.bin exists, if so - delete it
            if (File.Exists(PatchManagementConfig.Instance.ScanPrepFilePath))
            {
                logger.Debug($"jId:{Job.JobId} Delete old scanprep");
                File.Delete(PatchManagementConfig.Instance.ScanPrepFilePath);
            }

            DownloadScanPrep(force);

            if (File.Exists(PatchManagementConfig.Instance.ScanPrepFilePath))
            {
                //Verify zip archive is not corrupt, if corrupt, redownload - if already done, return false
                if (Utils.VerifyZipFile(PatchManagementConfig.Instance.ScanPrepFilePath)) return true;
                if (force) return false;
                logger.Debug($"jId:{Job.JobId} scanprep corrupt, try again force");
                return UpdateScanPrepBin(true);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the download through the container link, then blocks on the download lock until a
        /// callback pulses it or WsusCabDownloadTimeout passes. The Wait result is not checked, so
        /// callers learn the outcome only from whether the target file exists. Without a container
        /// link it returns at once and nothing is downloaded.
        /// </summary>
        protected void DownloadWsusCab(bool force)
        {
            if (PatchManagementConfig.Instance.ContainerLink == null)
            {
                logger.Warn("no ContainerLink available skip downloads");
                return;
            }
            logger.Info($"Downloading wsusscn2.cab {(force ? "force" : "")}");
            string wsusCabPath = PatchManagementConfig.Instance.WELRATOWsusCabFile;
            // force passes a zero cache time span; otherwise the configured WsusCabCacheTimeSpan
            // is used.
            PatchManagementConfig.Instance.ContainerLink.download(PatchManagementConfig.Instance.WsusCabUrl,
                                                      force ? TimeSpan.FromHours(0) : PatchManagementConfig.Instance.WsusCabCacheTimeSpan,
                                                      fileName =>
                                                      {
                                                          try
                                                          {
                                                              logger.Info("WSUSSCN2.cab download successful");
                                                              // The downloaded file is moved into place only when
                                                              // no target file exists; otherwise it is deleted in
                                                              // the finally block.
                                                              if (!File.Exists(wsusCabPath))
                                                              {
                                                                  logger.Debug($"Moving {fileName} to {wsusCabPath}");
                                                                  File.Move(fileName, wsusCabPath);
                                                              }
                                                          }
                                                          catch (Exception ex)
                                                          {
                                                              logger.Error(ex);
                                                              // When the move fails, any file at the target path
                                                              // is removed, so the caller sees no cab and returns
                                                              // false.
                                                              if (File.Exists(wsusCabPath))
                                                              {
                                                                  File.Delete(wsusCabPath);
                                                              }
                                                          }
                                                          finally
                                                          {
                                                              if (File.Exists(fileName))
                                                              {
                                                                  File.Delete(fileName);
                                                              }
                                                              // Pulsing in finally wakes the waiting thread on
                                                              // success and failure alike.
                                                              lock (download)
                                                              {
                                                                  Monitor.Pulse(download);
                                                              }
                                                          }
                                                      },
                                                      ex =>
                                                      {
                                                        logger.Error("Downloading wsusscn2.cab failed", ex);
                                                        lock (download)
                                                        {
                                                            Monitor.Pulse(download);
                                                        }
                                                      });
            lock (download)
            {
                Monitor.Wait(download, PatchManagementConfig.Instance.WsusCabDownloadTimeout);
            }
        }

        /// <summary>
        /// Downloads scanprep.bin through the container link and waits on the same download lock,
        /// with WsusCabDownloadTimeout as its limit.
        /// </summary>
        protected void DownloadScanPrep(bool force)
        {
            if (PatchManagementConfig.Instance.ContainerLink == null)
            {
                logger.Warn("no ContainerLink available skip scanprep download");
                return;
            }
            logger.Info($"Downloading scanprep.bin {(force ? "force" : "")}");
            PatchManagementConfig.Instance.ContainerLink.download(PatchManagementConfig.Instance.ScanPrepUrl,
                                                      force ? TimeSpan.FromHours(0) : PatchManagementConfig.Instance.WelratoScanPrepCacheTimeSpan,
                                                      fileName =>
                                                      {
                                                          logger.Info("ScanPrep file downloaded successful");
                                                          // The downloaded file holds Base64 text read as
                                                          // UTF-8; the decoded bytes are what gets written to
                                                          // ScanPrepFilePath.
                                                          byte[] rawBytes = File.ReadAllBytes(fileName);
                                                          string base64 = Encoding.UTF8.GetString(rawBytes);
                                                          logger.Debug("Converting Base64 file content");
                                                          byte[] decodedBytes = Convert.FromBase64String(base64);
                                                          if (File.Exists(PatchManagementConfig.Instance.ScanPrepFilePath))
                                                          {
                                                              logger.Debug("Deleting old scan prep file");
                                                              File.Delete(PatchManagementConfig.Instance.ScanPrepFilePath);
                                                          }

                                                          logger.Debug("Writing data to disk");
                                                          File.WriteAllBytes(PatchManagementConfig.Instance.ScanPrepFilePath, decodedBytes);

                                                          // cleanup container download when target was outside of container
                                                          if (!fileName.Equals(PatchManagementConfig.Instance.ScanPrepFilePath))
                                                          {
                                                              logger.Debug("Deleting downloaded file");
                                                              File.Delete(fileName);
                                                          }

                                                          lock (download)
                                                          {
                                                              Monitor.Pulse(download);
                                                          }
                                                      },
                                                      ex =>
                                                      {
                                                          logger.Error("Downloading scan prep file failed", ex);
                                                          lock (download)
                                                          {
                                                              Monitor.Pulse(download);
                                                          }
                                                      });
            lock (download)
            {
                Monitor.Wait(download, PatchManagementConfig.Instance.WsusCabDownloadTimeout);
            }
        }

        /// <summary>
        /// Asks the API whether the job should still run. OK and NotFound both count as valid.
        /// NotAcceptable and every other status, a null response, or an exception count as invalid.
        /// </summary>
        protected bool isJobValid()
        {
            try
            {
                IRestResponse response = ApiClient.ValidateJob(Job.Config, Job, "");
                if (response != null)
                {
                    logger.Debug($"jId:{Job.JobId} validation response {response.StatusCode} {response.ErrorMessage}");
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.NotFound:
                            return true;
                        case HttpStatusCode.NotAcceptable:
                            return false;
                        default:
                            return false;
                    }
                }
                logger.Debug($"jId:{Job.JobId} validation response was null");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error($"jId: {Job.JobId} job validation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks for processes named welraTo, given without extension. If the lookup throws, the
        /// error is logged and false is returned, so callers go on as if no instance were running.
        /// </summary>
        protected bool IsWelratoRunning()
        {
            bool welratoRunning = false;
            try 
            { 
                welratoRunning = Process.GetProcessesByName("welraTo").Length > 0;
            }
            catch (Exception ex)
            {
                logger.Error($"jId: {Job.JobId} check for welraTo instance failed: {ex.Message}");
            }
            return welratoRunning;
        }

        /// <summary>
        /// Blocks until no process named welraTo remains. The check runs every minute and progress is
        /// reported every tenth check.
        /// </summary>
        protected void WaitForRunningbRCT()
        {
            //Checking if welraTo is already running before starting a new instance, this should only happen when jobs are executed manually
            if (IsWelratoRunning())
            {
                UpdateJobState(JobState.Running, "Other welraTo instance already running, wait...");
                timerCounter = 1;
                // The first check runs one minute after the timer is created, and each later one a
                // minute after the previous, since the period is -1 and Change re-arms a single
                // shot. timerCounter starts at 1, so progress is sent when it reaches 10, 20 and
                // so on, about every ten minutes.
                timer = new Timer(s =>
                {
                    if (IsWelratoRunning())
                    {
                        if (timerCounter%10 == 0)
                        {
                            UpdateJobState(JobState.Running, $"Other welraTo instance already running ({timerCounter}), wait...");
                        }
                        timer.Change(60*1000, -1);
                        timerCounter++;
                    }
                    else
                    {
                        lock (welraToCheck)
                        {
                            logger.Debug($"jId: {Job.JobId} other welraTo finished, pulse lock");
                            Monitor.Pulse(welraToCheck);
                        }
                    }
                }, null, 1 * 60 * 1000, -1);
                logger.Debug($"jId: {Job.JobId} enter welraTo wait");
                // Waits with no timeout, so the thread stays blocked until the timer callback
                // finds no welraTo process and pulses the lock.
                lock (welraToCheck)
                {
                    Monitor.Wait(welraToCheck);
                }
                // The count in this message is one more than the number of checks that still found
                // welraTo running.
                UpdateJobState(JobState.Running, $"Other welraTo instance has finished ({timerCounter}), continue job");
            }
        }

        /// <summary>
        /// Orders by Job.ExecutionTime: an earlier time sorts first and equal times compare as 0. A
        /// null other sorts before this command, since 1 is returned.
        /// </summary>
        public int CompareTo(SolrovioCommand other)
        {
            if (other == null) return 1;
            if (Job.ExecutionTime == other.Job.ExecutionTime) return 0;
            return Job.ExecutionTime < other.Job.ExecutionTime ? -1 : 1;
        }

        /// <summary>
        /// Uploads every *.json file found at any depth below the working path. If a file is still
        /// locked after three tries, UploadStatusFile rethrows the IOException and the loop stops.
        /// </summary>
        protected void CheckForOldStatusFiles()
        {
            logger.Debug("check for old status files");
            if (Directory.Exists(PatchManagementConfig.Instance.WELRATOWorkingPath))
            {
                string[] files = Directory.GetFiles(PatchManagementConfig.Instance.WELRATOWorkingPath, "*.json", SearchOption.AllDirectories);
                foreach (string curfile in files)
                {
                    UploadStatusFile(curfile);
                }
            }
        }

        /// <summary>
        /// The job id is taken from the name of the file's parent directory, so a file in a folder
        /// named 123 is reported for job 123. On an IOException the read is retried up to three
        /// times, one second apart, and the third failure is rethrown.
        /// </summary>
        protected void UploadStatusFile(string file)
        {
            string jobId = Directory.GetParent(file).Name;
            string content = "";
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    content = File.ReadAllText(file);
                }
                catch (IOException)
                {
                    if (attempt == 3) throw;
                    logger.Warn($"{file} still in use, wait");
                    Thread.Sleep(1000);
                    continue; // try again
                }
                break; // success!
            }

            logger.Info($"Uploading status file {file} for jId={jobId}");
            // The container id and token come from PatchManagementConfig.Instance, not from the
            // command's own Job.Config.
            var response = ApiClient.WELRATOProgress(PatchManagementConfig.Instance,
                                    new WELRATOProgress
                                    {
                                        WELRATOJson = content,
                                        ContainerId = PatchManagementConfig.Instance.ContainerId,
                                        JobId = jobId,
                                        Token = PatchManagementConfig.Instance.Token
                                    });
            // On a non-OK response the file is kept, so a later CheckForOldStatusFiles call
            // uploads it again; it is deleted only after a successful upload.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                notifyError(ErrorType.PatchManagementError, $"jId:{Job.JobId} JobProgress ws call failed with {response.StatusCode} ({response.StatusDescription}): {response.ErrorMessage}");
                return;
            }
            else
            {
                logger.Debug($"jId:{Job.JobId} delete {file}");
                File.Delete(file);
            }

        }

        /// <summary>
        /// Logs the message as an error and raises Notification when a handler is attached; it does
        /// not change the job state.
        /// </summary>
        protected void notifyError(ErrorType errorType, string message)
        {
            logger.Error(message);
            ErrorNotification notification = new ErrorNotification(errorType, message);
            if (Notification != null)
            {
                Notification(this, notification);
            }
        }

        /// <summary>
        /// Raised with ErrorNotification objects by the error helpers; declared virtual so
        /// subclasses can override it.
        /// </summary>
        public virtual event EventHandler<Notification> Notification;
    }
}
