using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneVex.Notifier.UserControls;

namespace QuaneVex.Notifier
{
    /// <summary>
    /// Shown once the upgrade is prepared (upgradeIsReady.txt found, or Logic.performUpgrade
    /// succeeded): asks for the restart that completes it. "Restart now" calls Logic.shutdown, the
    /// planned-upgrade reboot with a 60 second warning; "Later" only hides the notice.
    /// </summary>
    internal class UpgradeRestartForm : RestartNotifyForm
    {
        private readonly Logic logic;

        public UpgradeRestartForm(string company, string hotline, Logic logic) : base(company, hotline, true)
        {
            this.logic = logic;
            Text = NotifierLanguageData.upgradeReadyHeader;
            HeaderText = NotifierLanguageData.upgradeReadyHeader;

            var lblText = new Label { Text = NotifierLanguageData.upgradeReadyText, Location = new Point(12, 12), Size = new Size(350, 60), UseMnemonic = false };
            var btnRestart = new Button { Name = "btnRestartNow", Text = NotifierLanguageData.restartNowButton, Location = new Point(12, 90), Size = new Size(170, 32) };
            var btnLater = new Button { Name = "btnLater", Text = NotifierLanguageData.laterButton, Location = new Point(192, 90), Size = new Size(170, 32) };
            btnRestart.Click += (s, e) =>
            {
                Hide();
                logic.shutdown();
            };
            btnLater.Click += (s, e) => Hide();
            pnlUC.Controls.AddRange(new Control[] { lblText, btnRestart, btnLater });
        }
    }
}
