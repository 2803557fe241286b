/*
 * Runs one patch scan job. Execute marks the job running and cleans up once, then loops. Each pass
 * waits for any other welraTo run, refreshes scanprep.bin and wsusscn2.cab, and calls PerformScan,
 * which starts welraTo with the scan command and waits up to 12 hours. On exit code 0,
 * Job[jobId].result is uploaded and the method returns. On any other code, the welraTo log is
 * uploaded and the job is set to Rescheduled or Failed. A single retry counter limits
 * corrupt-input retries and failed runs together.
 */
using System;
using System.IO;
using RestSharp;
using QuaneVex.Extension.Handler;
using QuaneVex.Extension.Handler.Solrovio;
using QuaneVex.Extension.Intern.Seias;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.PatchManagement;
using QuaneVex.Extension.WinApiProcess;

namespace QuaneVex.Extension.Intern.Solrovio
{
    /// <summary>
    /// Runs a patch scan job with welraTo. Up to two attempts are made, and the result file is
    /// uploaded on success.
    /// </summary>
    internal class Scan : SolrovioCommand
    {
        /// <summary>
        /// Returned by PerformScan when the 12 hour limit is hit. It is negative so it cannot clash
        /// with a welraTo exit code.
        /// </summary>
        const int TIMED_OUT = -10;

        /// <summary>
        /// Raised for result and text notifications; every raise is guarded by a null check.
        /// </summary>
        public override event EventHandler<Notification> Notification;

        public Scan(Job job) : base(job) { }
        /// <summary>
        /// Returns true only for a suppressed job or after a scan with exit code 0 whose result
        /// file was sent. Every other path returns false, and exceptions are reported through
        /// JobFailed with -1.
        /// </summary>
        public override bool Execute()
        {
            int exitCode = -1;
            try
            {
                if (!isJobValid())
                {
                    logger.Debug(String.Format("jId:{0} is no longer valid, suppress execution", Job.JobId));
                    // job is running too long, suppress execution
                    return true;
                }

                // Counter for all attempts. Example: a first run exits with 4, the counter drops
                // to 1 and the state is Rescheduled. A second failure drops it to 0, sets Failed
                // and ends the loop.
                var maxRetry = 2;

                UpdateJobState(JobState.Running, "job execution started");
                // Runs once before the loop, so files from the first attempt stay in place for the
                // second.
                CleanupOldFiles();

                while (maxRetry > 0)
                {
                    // Waits again on each attempt, because a second welraTo instance would end
                    // with exit code 6.
                    WaitForRunningbRCT();

                    // update scanprep
                    if (!UpdateScanPrepBin(false))
                    {
                        // A corrupt input uses up one attempt. Example: a corrupt file at 2
                        // retries to 1 and loops; a corrupt file at 1 fails the job with code 11.
                        if (maxRetry > 1)
                        {
                            maxRetry--;
                            logger.Debug(String.Format("jId:{0} scanprep.bin is corrupt try again", Job.JobId));
                            continue;
                        }
                        else
                        {
                            JobFailed(ErrorType.PatchManagementError, "scanprep.bin is corrupt", null, 11);
                            return false;
                        }
                    }
                    // update wsusscn2
                    if (!UpdateWsusCab(false))
                    {
                        if (maxRetry > 1)
                        {
                            maxRetry--;
                            logger.Debug(String.Format("jId:{0} wsusscn2.cab is corrupt try again", Job.JobId));
                            continue;
                        }
                        else
                        {
                            JobFailed(ErrorType.PatchManagementError, "wsusscn2.cab is corrupt", null, 11);
                            return false;
                        }
                    }

                    exitCode = PerformScan(PatchManagementConfig.Instance.WELRATOInstallPath, Job.JobId, Job.ClientId);

                    if (exitCode == 0)
                    {
                        // notify job result
                        ResultNotification notification = new ResultNotification();
                        notification.Command = Job.Command;
                        notification.JobId = Job.JobId;
                        notification.ResultCode = exitCode;
                        notification.ResultMessage = "welraTo execution successful";
                        if (Notification != null)
                            Notification(this, notification);

                        // For example, job id 42 gives the file Job[42].result in the install
                        // path.
                        var resultFile = Path.Combine(PatchManagementConfig.Instance.WELRATOInstallPath, String.Format("Job[{0}].result", Job.JobId));

                        if (File.Exists(resultFile))
                        {
                            try
                            {
                                UpdateJobState(JobState.Running, "Job execution successful.");
                                logger.Info("Uploading scan result");

                                byte[] data = File.ReadAllBytes(resultFile);

                                var response = ApiClient.jobResult(Job.Config, Job.JobId, data, exitCode);
                                // A non-OK reply is reported through notifyError, but the method
                                // still deletes the file and returns true.
                                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                                    notifyError(ErrorType.PatchManagementError, string.Format("jId:{0} jobresult ws call failed with {1} ({2}): {3}", Job.JobId, response.StatusCode, response.StatusDescription, response.ErrorMessage));
                                else
                                    logger.Debug("welraTo scan result uploaded successfully");

                                //delete scan file
                                if (!File.Exists(Path.Combine(PatchManagementConfig.Instance.WELRATOInstallPath, "skipFileDeletion")))
                                    File.Delete(resultFile);

                                return true;
                            }
                            catch (System.Net.WebException e)
                            {
                                JobFailed(ErrorType.ScanResultUploadError, "welraTo scan result upload failed with: " + e.Message, e, exitCode);

                                return false;
                            }
                        }
                        else
                        {
                            // A clean exit without the expected result file fails the job with -1
                            // instead of welraTo's code 0.
                            JobFailed(ErrorType.GeneralError, "scan result file not found", null, -1);
                            return false;
                        }
                    }
                    else
                    {
                        // Example: exit code 4 with 2 retries left gives "welraTo execution failed
                        // with exit code 4, restarting scan". On the last attempt, or for code 10,
                        // no suffix is added.
                        var detailedMessage = "welraTo execution failed with exit code " + exitCode.ToString() + (maxRetry > 1 ? (exitCode == 10 ? "" : ", restarting scan") : "");
                        if (exitCode == TIMED_OUT)
                        {
                            detailedMessage = "welraTo timed out";
                            // A timeout leaves only this attempt: the decrement below takes the
                            // counter to 0, so the job is Failed and no rerun starts.
                            maxRetry = 1;
                        }

                        if (Notification != null)
                        {
                            if (exitCode == 10)
                            {
                                // Inside the subscriber check, code 10 sets the counter to 0. The
                                // decrement below makes it -1, so the state is Failed and the loop
                                // ends.
                                maxRetry = 0;
                                // notify pending reboot
                                Notification(this, new TextNotification(String.Format("Pending reboot detected. PatchManagement scan aborted.")));
                            }

                            var notification = new ResultNotification();
                            notification.Command = Job.Command;
                            notification.JobId = Job.JobId;
                            notification.ResultCode = exitCode;
                            notification.ResultMessage = detailedMessage;
                            Notification(this, notification);
                        }

                        // The log is uploaded after every failed run, including timeouts and
                        // pending reboots.
                        UploadWELRATOLog();

                        maxRetry--;
                        // A positive counter means another pass follows and the job is
                        // Rescheduled; otherwise the job is Failed and the loop condition ends it.
                        UpdateJobState(maxRetry > 0 ? JobState.Rescheduled : JobState.Failed, detailedMessage, exitCode);
                    }
                }
            }
            catch (Exception e)
            {
                JobFailed(ErrorType.GeneralError, e.Message, e, -1);
            }


            // Reached when the loop runs out of attempts or after an exception was reported.
            return false;
        }

        /// <summary>
        /// Starts welraTo with the scan command and returns its exit code, or TIMED_OUT after 12
        /// hours.
        /// </summary>
        private int PerformScan(string installationPath, string jobId, string clientId)
        {
            logger.Info("Starting Solrovio scan");

            var arguments = Parameters.Command.generateParamterValuePair(Commands.Scan.ToString());
            arguments += (" " + Parameters.JobId.generateParamterValuePair(jobId));
            arguments += (" " + Parameters.ClientId.generateParamterValuePair(clientId));
            arguments += (" " + Parameters.ScanFile.generateParamterValuePair("\"" + PatchManagementConfig.Instance.ScanPrepFilePath + "\""));

            var process = WrappedProcess.StartDetached(string.Format("{0} {1}", Path.Combine(installationPath, "welraTo.exe"), arguments), PatchManagementConfig.Instance.WELRATOInstallPath);

            // Twelve hours is 43,200,000 ms, which fits in a uint. A true result means welraTo
            // exited within that time.
            if (process.WaitForExit((uint)(TimeSpan.FromHours(12.0).TotalMilliseconds)))
            {
                logger.Info(string.Format("Solrovio Scan ended with exit code {0}", process.ExitCode));
                return process.ExitCode;
            }

            // After the kill, the exit code is not read; TIMED_OUT stands for this case.
            process.Kill();

            logger.Info("Solrovio Scan timed out before ended!");
            return TIMED_OUT;
        }
    }
}
