using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using QuaneVex.SmartUpdates.UpdateSplash.Enums;

namespace QuaneVex.SmartUpdates.UpdateSplash
{
    /// <summary>
    /// First screen of the splash (Splash puts it into panel1). It
    /// ends by raising Splash.UpdateHandler, which switches to SecondUC and starts the
    /// UpdateRunner. In force mode (force argument or signal file) that happens after a short
    /// notice, without a choice. Otherwise the user can install now or skip; skipping ends the
    /// splash, so the shutdown goes on without updates. Without an answer within
    /// ANSWER_SECONDS the stage becomes USER_TIMEOUT and the installation starts.
    /// </summary>
    public class FirstUC : UserControl
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FirstUC));

        public const int ANSWER_SECONDS = 60;
        private const int FORCE_NOTICE_MS = 3000;

        private readonly Timer timer = new Timer();
        private readonly Label lblDescription;
        private int secondsLeft = ANSWER_SECONDS;

        public UpdateStage Stage { get; private set; } = UpdateStage.UPDATE_SEARCHING;

        public FirstUC(bool forceUpdateOnReboot)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(0, 120, 215);
            ForeColor = Color.White;

            var lblTitle = new Label
            {
                Name = "lbl_title",
                Text = Properties.Strings.INSTALLING_UPDATES_LABEL,
                Font = new Font("Segoe UI", 24f),
                Location = new Point(100, 110),
                Size = new Size(824, 50),
                UseMnemonic = false,
            };
            lblDescription = new Label
            {
                Name = "lbl_description",
                Text = Properties.Strings.INSTALLING_UPDATES_DESCRIPTION,
                Font = new Font("Segoe UI", 13f),
                Location = new Point(100, 170),
                Size = new Size(824, 110),
                UseMnemonic = false,
            };
            Controls.Add(lblTitle);
            Controls.Add(lblDescription);

            if (forceUpdateOnReboot)
            {
                // No choice: the notice stays a moment, then the update view takes over.
                timer.Interval = FORCE_NOTICE_MS;
                timer.Tick += (s, e) => StartUpdate(UpdateStage.START_UPDATE);
            }
            else
            {
                var btnInstall = new Button { Name = "btnInstall", Text = "Install updates now", Location = new Point(100, 300), Size = new Size(260, 40), BackColor = Color.White, ForeColor = Color.Black };
                var btnSkip = new Button { Name = "btnSkip", Text = "Shut down without updates", Location = new Point(380, 300), Size = new Size(260, 40), BackColor = Color.White, ForeColor = Color.Black };
                btnInstall.Click += (s, e) => StartUpdate(UpdateStage.START_UPDATE);
                btnSkip.Click += (s, e) =>
                {
                    timer.Stop();
                    log4.Info("Updates skipped by the user, splash ends");
                    Application.Exit();
                };
                Controls.Add(btnInstall);
                Controls.Add(btnSkip);
                timer.Interval = 1000;
                timer.Tick += (s, e) =>
                {
                    secondsLeft--;
                    if (secondsLeft <= 0)
                    {
                        lblDescription.Text = string.Format(Properties.Strings.TIMEOUT, ANSWER_SECONDS);
                        StartUpdate(UpdateStage.USER_TIMEOUT);
                    }
                };
            }
            timer.Start();
        }

        private void StartUpdate(UpdateStage stage)
        {
            timer.Stop();
            if (Stage == UpdateStage.START_UPDATE || Stage == UpdateStage.USER_TIMEOUT)
            {
                return;
            }
            Stage = stage;
            log4.InfoFormat("Starting the update view ({0})", stage);
            Splash.UpdateHandler?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
