/*
 * Job command that acts on the job's PostAction: reboot, shutdown, or reboot after writing a
 * shutdown-request file; any other value does nothing. Success is reported before each
 * WmiHelper.Shutdown call, so the state update is sent before the system goes down. Exceptions
 * from the state updates or the shutdown calls mark the job failed and return false.
 */
namespace QuaneVex.Extension.Intern.Solrovio
{
    using System;
    using QuaneVex.Extension.Intern.Avira;
    using QuaneVex.Extension.Notifications;
    using QuaneVex.Extension.Handler.Solrovio;



    class Restart : SolrovioCommand
    {

        public Restart(Job job) : base(job)
        {
        }

        public override bool Execute()
        {
            UpdateJobState(JobState.Running, "job execution started");
            try
            {
                if (Job.PostAction == PostAction.REBOOT)
                {
                    logger.Info("Reboot system");
                    UpdateJobState(JobState.Successful, "Reboot initiated");
                    WmiHelper.Shutdown(true, true);
                }
                else if (Job.PostAction == PostAction.SHUTDOWN)
                {
                    logger.Info("Shutdown system");
                    UpdateJobState(JobState.Successful, "Shutdown initiated");
                    WmiHelper.Shutdown(false, true);
                }
                else if (Job.PostAction == PostAction.REBOOT_SHUTDOWN)
                {
                    logger.Info("Reboot system, prepare shutdown");
                    try
                    {
                        // A leftover request file is deleted first, so the file that exists
                        // afterwards is the one created for this job.
                        if (System.IO.File.Exists(PatchManagementConfig.Instance.ShutDownRequestFilePath))
                        {
                            logger.Info("Delete old shutdown request");
                            System.IO.File.Delete(PatchManagementConfig.Instance.ShutDownRequestFilePath);
                        }

                        logger.Info("create shutdown request " + PatchManagementConfig.Instance.ShutDownRequestFilePath);
                        // File.Create fails if the folder is missing, so the patch management
                        // directory is made first.
                        PatchManagement.EnsurePatchManagementDirectoryExists();
                        System.IO.File.Create(PatchManagementConfig.Instance.ShutDownRequestFilePath);
                        logger.Info("trigger reboot");
                        
                    }
                    catch (Exception e)
                    {
                        logger.Error("preparing shutdown failed: " + e.Message);
                    }
                    UpdateJobState(JobState.Successful, "Reboot initiated");
                    WmiHelper.Shutdown(true, true);
                }
                else
                {
                    // Any PostAction other than the three above counts as success with no action.
                    UpdateJobState(JobState.Successful, "No reboot action requested");
                    logger.Info("No shutdown requested");
                }

                return true;
            }
            catch (Exception e)
            {
                // Reports the failure with the exception as PatchManagementError.
                JobFailed(ErrorType.PatchManagementError, string.Format("Initiating reboot failed with {0}", e.Message), e);
                return false;
            }
        }
    }
}
