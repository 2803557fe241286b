using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Notifier.UserControls
{
    /// <summary>
    /// The "reboot" notice (329 RebootNotifyJob): updates are installed and wait for a restart.
    /// "Restart now" asks Windows for a planned restart with a 60 second warning; "Later" ends the
    /// notifier. The job has already set the shutdown script to patch unattended, so a restart at
    /// any later time completes the updates.
    /// </summary>
    public class RestartNotifyUC : UserControl
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RestartNotifyUC));

        public RestartNotifyUC()
        {
            Dock = DockStyle.Fill;
            var lblText = new Label { Name = "lblText", Text = NotifierLanguageData.rebootRequiredText, Location = new Point(12, 12), Size = new Size(350, 60), UseMnemonic = false };
            var btnRestart = new Button { Name = "btnRestartNow", Text = NotifierLanguageData.restartNowButton, Location = new Point(12, 100), Size = new Size(170, 32) };
            var btnLater = new Button { Name = "btnLater", Text = NotifierLanguageData.laterButton, Location = new Point(192, 100), Size = new Size(170, 32) };
            btnRestart.Click += (s, e) =>
            {
                FindForm()?.Hide();
                RestartNow();
                Application.Exit();
            };
            btnLater.Click += (s, e) =>
            {
                log4.Info("Restart notice closed by the user (later)");
                Application.Exit();
            };
            Controls.AddRange(new Control[] { lblText, btnRestart, btnLater });
        }

        /// <summary>
        /// Planned restart for a software installation, 60 seconds' warning. A failure is shown to
        /// the user with the request to restart by hand (as Logic.shutdown does).
        /// </summary>
        internal static void RestartNow()
        {
            try
            {
                log4.Info("Restart requested by the user");
                OSTools.Shutdown(true, true, NotifierLanguageData.restartMessage,
                    ShutdownReason.M_FLAG_PLANNED | ShutdownReason.SHTDN_REASON_MAJOR_SOFTWARE | ShutdownReason.SHTDN_REASON_MINOR_INSTALLATION, 60);
            }
            catch (Exception e)
            {
                log4.Error("Could not trigger reboot", e);
                MessageBox.Show(NotifierLanguageData.restartFailed, NotifierLanguageData.restartHeader, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
