/*
 * Job command that waits for any running welraTo instance to end, then handles leftover status
 * files. Execute checks once. If an instance is running, handleRunningWELRATO blocks the thread on
 * a monitor while a one-shot timer polls every 60 s and pulses the monitor once none is running.
 * Status files are checked after the wait and old files cleaned up. If no instance is running,
 * status files are checked and cleaned up at once.
 */
using log4net;
using QuaneVex.Extension.Intern.Avira;
using QuaneVex.Extension.Notifications.PatchManagement;
using System;
using System.Threading;

namespace QuaneVex.Extension.Intern.Solrovio
{
    using QuaneVex.Extension.Handler.Solrovio;
    using QuaneVex.Extension.Notifications;

    /// <summary>
    /// Waits for a running welraTo instance to finish before handling its status files; Execute always
    /// returns true, even on error.
    /// </summary>
    class Check : SolrovioCommand
    {
        public override event EventHandler<Notification> Notification;

        /// <summary>
        /// Kept in a field so the timer callback can reschedule itself through it.
        /// </summary>
        System.Threading.Timer checkTimer;

        public Check(Job job) : base(job)
        {
        }

        /// <summary>
        /// Counts polling ticks; it is only used to thin out the waiting log.
        /// </summary>
        long timerCounter;

        /// <summary>
        /// Monitor object shared by the waiting thread and the timer callback, which pulses it.
        /// </summary>
        readonly object welraToCheck = new object();

        public override bool Execute()
        {
            try
            {
                logger.Info("job execution started");
                IsWelratoRunning();
                if (IsWelratoRunning())
                {
                    handleRunningWELRATO();
                    CleanupOldFiles();
                } else
                {
                    CheckForOldStatusFiles();
                    CleanupOldFiles();
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format("error on check for prev/pending welrato: {0}", e.Message));
            }

            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the timer sees no welraTo running; polls every 60 s,
        /// one-shot and rescheduled each tick.
        /// </summary>
        private void handleRunningWELRATO()
        {
            logger.Debug(string.Format("found running welraTo"));
            // Starting at 1, the wait message is logged on ticks 10, 20, 30…, about every ten
            // minutes at 60 s per tick.
            timerCounter = 1;
            checkTimer = new System.Threading.Timer((Object s) =>
            {
                try
                {
                if (IsWelratoRunning())
                {
                    if (timerCounter % 10 == 0)
                    {
                        logger.Debug(string.Format("Other welraTo instance already running ({0}), wait...", timerCounter));
                    }

                    // Status files are checked on every tick while the other instance still runs,
                    // not only after it ends.
                    CheckForOldStatusFiles();
                    //reschedule
                    checkTimer.Change(60000, Timeout.Infinite);
                    timerCounter++;
                } else
                {
                    // Monitor.Pulse must be called while holding the lock, otherwise it throws
                    // SynchronizationLockException.
                    lock (welraToCheck)
                    {
                        logger.Debug(string.Format("jId: {0} other welraTo finished, pulse lock", Job.JobId));
                        System.Threading.Monitor.Pulse(welraToCheck);
                    }
                }
                }
                catch (Exception e)
                {
                    logger.Error(string.Format("error on check for running welrato: {0}", e.Message));
                    // On error the next tick is still scheduled, so polling goes on instead of
                    // leaving the waiting thread without a pulse.
                    checkTimer.Change(60000, Timeout.Infinite);
                }
            }, null, 60000, Timeout.Infinite);
            logger.Debug(string.Format("jId: {0} enter welraTo wait", Job.JobId));
            lock (welraToCheck)
            {
                // Wait releases the lock while blocked and reacquires it after the timer's Pulse.
                // No timeout is given, so the thread stays here until that pulse.
                System.Threading.Monitor.Wait(welraToCheck);
                logger.Debug(string.Format("jId: {0} resume", Job.JobId));
            }
            CheckForOldStatusFiles();
        }

        /// <summary>
        /// Raises a ResultNotification carrying the job's command and id, only when at least one
        /// handler is subscribed.
        /// </summary>
        private void SendResultNotification(int resultCode, string message)
        {
            if (Notification != null)
            {

                ResultNotification notification = new ResultNotification();
                notification.Command = Job.Command;
                notification.JobId = Job.JobId;
                notification.ResultCode = resultCode;
                notification.ResultMessage = message;
                Notification.Invoke(this, notification);
            }
        }
    }

}
