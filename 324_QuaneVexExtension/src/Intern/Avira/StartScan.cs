using log4net;
using System;
using System.Reflection;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.Avira;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// Starts an Avira scan with a profile (e.g. sysscan.avp); return code 0 means it started.
    /// </summary>
    class StartScan : ICommand
    {
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string profile;

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public StartScan(string profile)
        {
            this.profile = profile;
        }

        public bool Execute()
        {
            try
            {
                string code = Scanner.StartScan(profile);
                if (code == "0")
                {
                    Notification?.Invoke(this, new AviraScanStarted(profile));
                    return true;
                }
                Notification?.Invoke(this, new ErrorNotification(ErrorType.AviraScanNotStarted, string.Format("Avira scan with profile {0} not started, code {1}.", profile, code)));
            }
            catch (Exception ex)
            {
                logger.Error("Starting avira scan failed.", ex);
                Notification?.Invoke(this, new ErrorNotification(ErrorType.AviraScanNotStarted, string.Format("Avira scan with profile {0} not started: {1}", profile, ex.Message)));
            }
            return false;
        }
    }
}
