using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Notifier.UserControls
{
    /// <summary>
    /// The "forceReboot" notice (329 ForceRestartManager): the computer restarts at restartTime.
    /// It counts down to that time. With allowDelay the user can postpone by one of the delay
    /// options: the new restart time goes into QuaneVex.ForceRestartResult.txt, which the
    /// manager reads (DateTime.TryParse) at its next tick and takes as the planned restart. With
    /// allowClose the notice can be closed. A postponed or closed notice only hides: the manager
    /// ends the notifier process itself before it shows the next notice, and it shows none while
    /// it has not found one to end.
    /// </summary>
    public class ForceRestartUC : UserControl
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ForceRestartUC));

        /// <summary>The file 329's ForceRestartManager reads back (its forceRestartResultPath).</summary>
        public static string ResultFilePath => Path.Combine(PathTools.getDataFolder(), "notifier", "QuaneVex.ForceRestartResult.txt");

        private readonly DateTime restartTime;
        private readonly List<TimeSpan> options;
        private readonly Label lblText;
        private readonly Label lblRemaining;
        private readonly ComboBox cmbDelay;
        private readonly Timer countdown;

        public ForceRestartUC(DateTime restartTime, bool allowDelay, bool allowClose, string delayOptions)
        {
            this.restartTime = restartTime;
            options = ParseDelayOptions(delayOptions);
            Dock = DockStyle.Fill;

            lblText = new Label
            {
                Name = "lblText",
                Location = new Point(12, 10),
                Size = new Size(350, 48),
                UseMnemonic = false,
                Text = string.Format(NotifierLanguageData.forceRestartText, restartTime == DateTime.MinValue ? "?" : restartTime.ToString("t")),
            };
            lblRemaining = new Label { Name = "lblRemaining", Location = new Point(12, 60), Size = new Size(350, 20), Font = new Font(Font, FontStyle.Bold) };

            var btnRestart = new Button { Name = "btnRestartNow", Text = NotifierLanguageData.restartNowButton, Location = new Point(12, 120), Size = new Size(170, 30) };
            btnRestart.Click += (s, e) =>
            {
                FindForm()?.Hide();
                RestartNotifyUC.RestartNow();
            };

            var btnPostpone = new Button { Name = "btnPostpone", Text = NotifierLanguageData.postponeButton, Location = new Point(12, 86), Size = new Size(170, 28) };
            cmbDelay = new ComboBox { Name = "cmbDelay", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(192, 88), Size = new Size(170, 24) };
            foreach (TimeSpan option in options)
            {
                cmbDelay.Items.Add(FormatOption(option));
            }
            if (cmbDelay.Items.Count > 0)
            {
                cmbDelay.SelectedIndex = 0;
            }
            // Postponing needs both the permission and at least one option.
            btnPostpone.Visible = cmbDelay.Visible = allowDelay && options.Count > 0;
            btnPostpone.Click += (s, e) =>
            {
                DateTime planned = Postpone(this.restartTime, options[cmbDelay.SelectedIndex], DateTime.Now);
                log4.InfoFormat("Restart postponed to {0}", planned);
                MessageBox.Show(string.Format(NotifierLanguageData.postponedText, planned.ToString("g")), NotifierLanguageData.restartHeader, MessageBoxButtons.OK, MessageBoxIcon.Information);
                FindForm()?.Hide();
            };

            var btnClose = new Button { Name = "btnClose", Text = NotifierLanguageData.closeButton, Location = new Point(192, 120), Size = new Size(170, 30), Visible = allowClose };
            btnClose.Click += (s, e) => FindForm()?.Hide();

            Controls.AddRange(new Control[] { lblText, lblRemaining, btnPostpone, cmbDelay, btnRestart, btnClose });

            countdown = new Timer { Interval = 1000 };
            countdown.Tick += (s, e) => ShowRemaining();
            ShowRemaining();
            countdown.Start();
        }

        private void ShowRemaining()
        {
            TimeSpan left = Remaining(restartTime, DateTime.Now);
            lblRemaining.Text = left > TimeSpan.Zero
                ? string.Format(NotifierLanguageData.remainingText, left.ToString(@"hh\:mm\:ss"))
                : NotifierLanguageData.restartingText;
        }

        /// <summary>Time left until the restart, never below zero; zero for an unknown time.</summary>
        public static TimeSpan Remaining(DateTime restartTime, DateTime now)
        {
            if (restartTime == DateTime.MinValue || restartTime <= now)
            {
                return TimeSpan.Zero;
            }
            return restartTime - now;
        }

        /// <summary>
        /// The delay options as 329 passes them: TimeSpans, each followed by ';'
        /// ("00:10:00;01:00:00;"). Parts that are no TimeSpan, or not above zero, are left out.
        /// </summary>
        public static List<TimeSpan> ParseDelayOptions(string delayOptions)
        {
            var result = new List<TimeSpan>();
            foreach (string part in (delayOptions ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TimeSpan.TryParse(part.Trim(), CultureInfo.InvariantCulture, out TimeSpan option) && option > TimeSpan.Zero)
                {
                    result.Add(option);
                }
            }
            return result;
        }

        /// <summary>
        /// Postpones the restart by the option, counted from the planned time (from now if that is
        /// unknown or already past), and writes the new time to ResultFilePath in the round-trip
        /// format, which the manager's DateTime.TryParse reads in any culture. Returns the new time.
        /// </summary>
        public static DateTime Postpone(DateTime plannedRestart, TimeSpan option, DateTime now)
        {
            DateTime from = plannedRestart == DateTime.MinValue || plannedRestart < now ? now : plannedRestart;
            DateTime newRestart = from + option;
            Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath));
            File.WriteAllText(ResultFilePath, newRestart.ToString("o", CultureInfo.InvariantCulture));
            return newRestart;
        }

        private static string FormatOption(TimeSpan option)
        {
            if (option.TotalMinutes < 60)
            {
                return string.Format("{0} min", (int)option.TotalMinutes);
            }
            return option.TotalHours % 1 == 0 ? string.Format("{0} h", (int)option.TotalHours) : option.ToString(@"h\:mm") + " h";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                countdown.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
