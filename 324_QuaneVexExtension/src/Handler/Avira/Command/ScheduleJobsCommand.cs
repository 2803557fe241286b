using log4net;
using System;
using System.Reflection;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Intern;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension.Handler.Avira.Command
{
    /// <summary>
    /// Writes the jobs into Avira's scheduler.
    /// </summary>
    class ScheduleJobsCommand : ICommand
    {
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AviraJob[] Jobs { get; set; }

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public ScheduleJobsCommand(AviraJob[] jobs)
        {
            Jobs = jobs;
        }

        public bool Execute()
        {
            try
            {
                foreach (AviraJob job in Jobs)
                {
                    Scheduler.ScheduleJob(job);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Scheduling avira jobs failed.", ex);
                Notification?.Invoke(this, new ErrorNotification(ErrorType.AntiVirusManagementError, "Scheduling Avira jobs failed: " + ex.Message));
                return false;
            }
        }
    }
}
