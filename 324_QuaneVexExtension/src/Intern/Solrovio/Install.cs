/*
 * Runs one patch install job from start to end. Execute marks the job running, waits for any other
 * welraTo run, cleans up and refreshes scanprep.bin and wsusscn2.cab, then requests the install
 * file from the server and branches on the HTTP status. On OK, PerformInstall decodes the file to
 * disk, builds the welraTo command line and runs welraTo. While it runs, a watcher uploads each
 * changed .json status file. Execute then maps welraTo's exit code to notifications, result or log
 * uploads and a job state. The watcher field is the only state shared between methods; it is set
 * when welraTo starts and cleared when it ends. Most paths end in ShutdownIfRequired, so the job's
 * post action runs whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.PatchManagement;
using QuaneVex.Extension.Intern.Seias;
using QuaneVex.Extension.Handler;
using QuaneVex.Extension.Handler.Solrovio;
using QuaneVex.Extension.WinApiProcess;
using RestSharp;

namespace QuaneVex.Extension.Intern.Solrovio
{
    /// <summary>
    /// Runs a patch install job: refreshes the scanner inputs, fetches the install file from the
    /// server, runs welraTo on it and maps its exit code to a job state, notifications and uploads.
    /// </summary>
    class Install : SolrovioCommand
    {
        /// <summary>
        /// Holds a watcher only from StartInstallationProgressWatcher until
        /// StopInstallationProgressWatcher; it is null at all other times.
        /// </summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Every raise in this class checks for null first, so with no subscriber the result, error
        /// and text notifications are dropped without error.
        /// </summary>
        public override event EventHandler<Notification> Notification;

        public Install(Job job) : base(job) { }

        /// <summary>
        /// Returns true for a suppressed job, exit codes 0, 5, 8 and 9, and a NoContent reply. It
        /// returns false for every other outcome, including any exception, which is reported
        /// through JobFailed with the last exitCode.
        /// </summary>
        public override bool Execute()
        {
            // Starts at -1 so that failures before welraTo runs, such as an HTTP error or an
            // exception, report -1 instead of an exit code.
            int exitCode = -1;
            try
            {
                // Returning true means an expired job counts as handled, not as a failure, and no
                // job state is written for it.
                if (!isJobValid())
                {
                    logger.Debug(String.Format("jId:{0} is no longer valid, suppress execution", Job.JobId));
                    // job is running too long, suppress execution
                    return true;
                }

                logger.Info("Preparing solrovio install");

                UpdateJobState(JobState.Running, "job execution started");

                // Waits for any other welraTo run first, since a second instance ends with exit code
                // 6.
                WaitForRunningbRCT();
                CleanupOldFiles();

                // update scanprep
                if (!UpdateScanPrepBin(false))
                {
                    // Exit code 11 is reused here so a corrupt scanprep.bin is reported with the
                    // same code welraTo uses for a corrupt catalog.
                    JobFailed(ErrorType.PatchManagementError, "scanprep.bin is corrupt", null, 11);
                    return false;
                }
                // update wsusscn2
                if (!UpdateWsusCab(false))
                {
                    JobFailed(ErrorType.PatchManagementError, "wsusscn2.cab is corrupt", null, 11);
                    return false;
                }
                logger.Info(String.Format("Requesting installation file from ias {0}", PatchManagementConfig.Instance.IASUrl));
                // The status code alone picks the path below; the body is read only on OK.
                var response = ApiClient.RequestInstallFile(Job.Config, Job.JobId);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // The body is base64 text. Its raw bytes become a string here and are
                        // decoded back to binary in PerformInstall.
                        var base64FileContent = Encoding.UTF8.GetString(response.RawBytes);

                        UpdateJobState(JobState.Running, "welraTo execution started");
                        exitCode = PerformInstall(Job.JobId, Job.ClientId, base64FileContent);

                        // Codes 0, 5, 8 and 9 return true. Every other code breaks out to the
                        // shared failure handling below the outer switch.
                        switch (exitCode)
                        {
                            case 0:
                            case 8:
                                var message = "Installation successful";
                                // For example, exit code 8 gives "Installation successful. Reboot
                                // required.", and code 0 gives just "Installation successful".
                                if (exitCode == 8) message += ". Reboot required.";
                                logger.Info(message);

                                UpdateJobState(JobState.Running, message);
                                // Sends the result notification itself and uploads the first
                                // *.result file, so no separate SendResultNotification call is
                                // needed here.
                                UploadScanResult(exitCode, message);
                                // The post action runs even when welraTo asked for a reboot; a reboot
                                // only happens when the job requests one.
                                ShutdownIfRequired();
                                return true;
                            case 5:
                            case 9:
                                message = "Installation partially failed";
                                if (exitCode == 9) message += ". Reboot required.";
                                logger.Warn(message);
                                UpdateJobState(JobState.Running, message);
                                UploadScanResult(exitCode, message);
                                ShutdownIfRequired();
                                return true;
                            // Codes 1 to 7 and unknown codes all send a result notification and
                            // upload the welraTo log before falling through to the Failed state.
                            case 1:
                                message = "Command Line Error: Missing mandatory parameter; see logfile for further information";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            case 2:
                                message = "Command Line Error: Missing input file for 'Install' command";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            case 3:
                                message = "Permission Error: welraTo is not startet with administrative permissions";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            case 4:
                                message = "Program Error: Unexpected error, see result file and logfile for further information";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            case 6:
                                message = "Program Error: Another running instance of welraTo has been detected";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            case 7:
                                message = "Program Error: Failed to initialize extended logging; see logfile for further information";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                            // A pending reboot stops the install; the welraTo log is not uploaded for
                            // this code or for 11.
                            case 10:
                                message = "Program Error: Restart required";
                                logger.Warn(message);
                                if (Notification != null)
                                    Notification(this, new TextNotification(String.Format("Pending reboot detected. PatchManagement install aborted.")));
                                SendResultNotification(exitCode, message);
                                break;
                            case 11:
                                message = "Prograrm Error: wsusscn2.cab seems to be corrupt";
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                break;

                            default:
                                message = String.Format("Unexpected return code ({0}) from welraTo.", exitCode);
                                logger.Warn(message);
                                SendResultNotification(exitCode, message);
                                UploadWELRATOLog();
                                break;
                        }
                        // Leaves the outer switch, so every non-success exit code reaches the
                        // Failed update with its real exit code.
                        break;

                    // NoContent means there is nothing to install, which counts as success without
                    // running welraTo.
                    case HttpStatusCode.NoContent:
                        logger.Info("No patches available.");
                        UpdateJobState(JobState.Successful, "No patches available. Installation successful.");
                        ShutdownIfRequired();
                        return true;

                    // Only an error notification is sent here, with no result notification; the
                    // job is then marked Failed with exitCode still -1.
                    case HttpStatusCode.NotFound:
                        logger.Warn("Installation file not available. Installation cancelled.");
                        if (Notification != null)
                            Notification(this, new ErrorNotification(ErrorType.PatchManagementError, "Installation file not available. Installation cancelled."));
                        break;

                    default:
                        // The message carries the status code, its description and RestSharp's
                        // error message, so transport failures and unexpected statuses are told
                        // apart.
                        notifyError(ErrorType.PatchManagementError, string.Format("jId:{0} Installation failed, received http status code {1} ({2}) from ias: {3}", Job.JobId, response.StatusCode, response.StatusDescription, response.ErrorMessage));
                        break;
                }

                // Reached for welraTo errors, NotFound and any other HTTP status; exitCode stays -1
                // when welraTo never ran.
                UpdateJobState(JobState.Failed, "Job execution failed.", exitCode);
                ShutdownIfRequired();

                return false;
            }
            catch (Exception e)
            {
                // The post action below also runs after an exception. It sits outside the try, so
                // an exception it throws is not caught here.
                JobFailed(ErrorType.GeneralError, "install failed " + e.Message, e, exitCode);
            }

            ShutdownIfRequired();

            return false;
        }

        /// <summary>
        /// Does nothing when there is no subscriber; no notification object is built in that case.
        /// </summary>
        private void SendResultNotification(int resultCode, string message)
        {
            if (Notification != null)
            {
                // notify job result
                ResultNotification notification = new ResultNotification();
                notification.Command = Job.Command;
                notification.JobId = Job.JobId;
                notification.ResultCode = resultCode;
                notification.ResultMessage = message;
                Notification(this, notification);
            }
        }

        /// <summary>
        /// PostAction picks the action. REBOOT and REBOOT_SHUTDOWN pass true as the first argument,
        /// and SHUTDOWN passes false. Any other value only logs.
        /// </summary>
        private void ShutdownIfRequired()
        {
            if (Job.PostAction == PostAction.REBOOT)
            {
                logger.Info("Reboot system");
                WmiHelper.Shutdown(true, true);
                return;
            }
            else if (Job.PostAction == PostAction.SHUTDOWN)
            {
                logger.Info("Shutdown system");
                WmiHelper.Shutdown(false, true);
                return;
            }
            else if (Job.PostAction == PostAction.REBOOT_SHUTDOWN)
            {
                logger.Info("Reboot system, prepare shutdown");

                try
                {
                    // delete request if it exists
                    if (File.Exists(PatchManagementConfig.Instance.ShutDownRequestFilePath))
                    {
                        logger.Info("Delete old shutdown request");
                        File.Delete(PatchManagementConfig.Instance.ShutDownRequestFilePath);
                    }

                    // create shutdown request
                    logger.Info("create shutdown request " + PatchManagementConfig.Instance.ShutDownRequestFilePath);
                    PatchManagement.EnsurePatchManagementDirectoryExists();
                    // File.Create also makes an empty file.
                    File.Create(PatchManagementConfig.Instance.ShutDownRequestFilePath);

                    logger.Info("trigger reboot");
                }
                catch (Exception e)
                {
                    logger.Error("preparing shutdown failed: " + e.Message);
                }

                WmiHelper.Shutdown(true, true);
            }
            else
            {
                logger.Info("No shutdown requested");
            }
        }

        /// <summary>
        /// Writes the decoded install file, starts welraTo with it and returns welraTo's exit code.
        /// Status files are uploaded while it runs.
        /// </summary>
        private int PerformInstall(string jobId, string clientId, string base64FileContent)
        {
            logger.Info("Writing installation file to disk");

            // Fixed path from config, so each run overwrites the previous install file.
            var installFile = PatchManagementConfig.Instance.WELRATOInstallCommandFile;
            // A body that is not valid base64 throws FormatException here. Execute's catch handles
            // it, and the job fails with exitCode -1.
            byte[] data = Convert.FromBase64String(base64FileContent);
            // Does nothing if the directory already exists. The watcher below needs this directory
            // to exist.
            Directory.CreateDirectory(PatchManagementConfig.Instance.WELRATOWorkingPath);
            File.WriteAllBytes(installFile, data);

            // Parameter pairs are joined with single spaces. File paths are wrapped in double
            // quotes so that paths with spaces stay one argument.
            var arguments = Parameters.Command.generateParamterValuePair(Commands.Install.ToString());
            arguments += (" " + Parameters.JobId.generateParamterValuePair(jobId));
            arguments += (" " + Parameters.ClientId.generateParamterValuePair(clientId));
            arguments += (" " + Parameters.InstallFile.generateParamterValuePair("\"" + installFile + "\""));
            arguments += (" " + Parameters.ScanFile.generateParamterValuePair("\"" + PatchManagementConfig.Instance.ScanPrepFilePath + "\""));
            arguments += (" " + Parameters.TimeoutPatchInstall.generateParamterValuePair(PatchManagementConfig.Instance.WelratoTimeoutPatchInstall.ToString()));
            arguments += (" " + Parameters.TimeoutMswInstall.generateParamterValuePair(PatchManagementConfig.Instance.WelratoTimeoutMswInstall.ToString()));
            // Boolean settings are passed as the literal strings TRUE or FALSE.
            arguments += (" " + Parameters.DryRun.generateParamterValuePair(PatchManagementConfig.Instance.WelratoDryRun ? "TRUE" : "FALSE"));
            arguments += (" " + Parameters.AutoScan.generateParamterValuePair(PatchManagementConfig.Instance.WelratoAutoScan ? "TRUE" : "FALSE"));
            // The file depot URL and its retention time are passed only together, and only when a
            // URL is configured.
            if (!String.IsNullOrEmpty(PatchManagementConfig.Instance.FileDeportUrl))
            {
                arguments += (" " + Parameters.FileDepotUrl.generateParamterValuePair(PatchManagementConfig.Instance.FileDeportUrl));
                arguments += (" " + Parameters.FileDepotRetentionTime.generateParamterValuePair(PatchManagementConfig.Instance.FileDepotRetentionTime.ToString()));
            }

            logger.Info("Starting status file watcher");
            // The watcher must run before welraTo starts so that no status file update is missed.
            StartInstallationProgressWatcher();

            logger.Info("Starting installation process");
            // The command line is the full path to welraTo.exe followed by the arguments, and the
            // install path is the working directory.
            var process = WrappedProcess.StartDetached(string.Format("{0} {1}", Path.Combine(PatchManagementConfig.Instance.WELRATOInstallPath, "welraTo.exe"), arguments), PatchManagementConfig.Instance.WELRATOInstallPath);

            // Waits with the largest possible uint timeout.
            process.WaitForExit(uint.MaxValue);

            // In this branch the process is killed and any leftover status files are checked after
            // the watcher stops. The exit code is still returned as welraTo's result.
            if (!process.HasExited())
            {
                process.Kill();

                logger.Info(string.Format("Solrovio install ended with exit code {0}", process.ExitCode));

                StopInstallationProgressWatcher();
                CheckForOldStatusFiles();
                return process.ExitCode;
            }

            logger.Info(string.Format("Solrovio install ended with exit code {0}", process.ExitCode));

            // Stopped only after welraTo ends, so status writes made during the whole run trigger
            // uploads.
            StopInstallationProgressWatcher();

            return process.ExitCode;
        }

        private void StopInstallationProgressWatcher()
        {
            logger.Info("Disposing status file watcher");
            // PerformInstall always sets the watcher first; it is disposed so no more uploads are
            // triggered after welraTo ends.
            watcher.Dispose();
            // Cleared so that the field is null again between runs.
            watcher = null;
        }

        private void StartInstallationProgressWatcher()
        {
            // Watches the welraTo working path, which PerformInstall creates before calling this.
            watcher = new FileSystemWatcher(PatchManagementConfig.Instance.WELRATOWorkingPath);
            watcher.EnableRaisingEvents = true;
            // Subdirectories are watched so status files that welraTo writes below the working path
            // are also uploaded.
            watcher.IncludeSubdirectories = true;
            // Only Changed and Renamed events are handled; creations and deletions do not call
            // ProgressFileChanged.
            watcher.Changed += ProgressFileChanged;
            watcher.Renamed += ProgressFileChanged;
        }

        /// <summary>
        /// Runs on a watcher thread while welraTo is working; only .json status files are uploaded.
        /// </summary>
        private void ProgressFileChanged(object sender, FileSystemEventArgs e)
        {
            logger.Debug("filechanged: " + e.Name + " type: " + e.ChangeType.ToString());
            // e.Name is the path relative to the watched folder, or the new name for a rename. The
            // check is case-sensitive, so a file ending in ".JSON" is not uploaded.
            if (e.Name.EndsWith(".json"))
            {
                UploadStatusFile(e.FullPath);
            }
        }

        /// <summary>
        /// Returns true once a result file was found and sent, even when the server answers with a
        /// non-OK status. It returns false when no file exists or the upload throws WebException.
        /// </summary>
        private bool UploadScanResult(int exitCode, string message)
        {
            // notify job result
            ResultNotification notification = new ResultNotification();
            notification.Command = Job.Command;
            notification.JobId = Job.JobId;
            notification.ResultCode = exitCode;
            notification.ResultMessage = message;
            if (Notification != null)
                Notification(this, notification);

            // check scan file exists
            var scanFileToUpload = "";
            // Only the first match from GetFiles is used. If there is none, scanFileToUpload stays
            // an empty string and the File.Exists check fails.
            var filesInInstallationPath = System.IO.Directory.GetFiles(PatchManagementConfig.Instance.WELRATOInstallPath, "*.result");
            foreach (var file in filesInInstallationPath)
            {
                scanFileToUpload = file;
                break;
            }

            if (File.Exists(scanFileToUpload))
            {
                try
                {
                    // upload scan file to ias
                    byte[] data = File.ReadAllBytes(scanFileToUpload);
                    IRestResponse response = ApiClient.jobResult(Job.Config, Job.JobId, data, exitCode);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        notifyError(ErrorType.PatchManagementError, string.Format("jId:{0} jobresult ws call failed with {1} ({2}): {3}", Job.JobId, response.StatusCode, response.StatusDescription, response.ErrorMessage));
                    else
                        logger.Debug("welraTo install scan result uploaded successfully");

                    //delete scan file
                    if (!File.Exists(Path.Combine(PatchManagementConfig.Instance.WELRATOInstallPath, "skipFileDeletion")))
                        File.Delete(scanFileToUpload);

                    return true;
                }
                catch (WebException e)
                {
                    logger.Error("Sending install scan result to ias failed");
                    var notification2 = new ErrorNotification(ErrorType.ScanResultUploadError, "welraTo scan result upload failed with: " + e.Message);
                    if (Notification != null)
                        Notification(this, notification2);

                    return false;
                }
            }

            // Reached when no *.result file exists, and no notification about the missing file is
            // sent.
            logger.Error("install scan result not found");

            return false;
        }
    }
}
