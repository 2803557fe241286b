/*
 * Renders the second splash stage: the organisation's contact details from the registry, a status
 * line for scanning, found, none or all installed, and a progress bar animating toward the update
 * number the caller reports. The show methods and setPatchInformations may be called from any
 * thread and re-invoke themselves on the UI thread before touching controls. A reported number
 * only raises targetProgress. A 16 ms timer moves smoothProgress toward it, maps it onto a
 * front-loaded curve and holds the display at 99 % until FinishUpProgress starts a rush that
 * completes the bar within a given number of seconds.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace QuaneVex.SmartUpdates.UpdateSplash
{
    public partial class SecondUC : UserControl
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Splash));
        /// <summary>
        /// A WinForms timer, so ProgressTimer_Tick runs on the UI thread and can touch the bar
        /// directly.
        /// </summary>
        private Timer progressTimer;
        /// <summary>
        /// smoothProgress and targetProgress are measured in jobs, not percent: targetProgress is
        /// the highest update number reported, and smoothProgress is the animated value chasing it.
        /// </summary>
        private double smoothProgress = 0;
        private double targetProgress = 0;
        /// <summary>
        /// rushToMax and completionStartTime are set by FinishUpProgress and never reset, so the
        /// final rush happens once per control.
        /// </summary>
        private bool rushToMax = false;
        private DateTime? completionStartTime = null;
        private bool progressBarActivated = false;
        /// <summary>
        /// Minimum animated progress, in jobs, before the patch text and bar replace the scanning
        /// indicator.
        /// </summary>
        private const double PROGRESS_ACTIVATION_THRESHOLD = 0.1; 
        /// <summary>
        /// Read through UpdatesFound without marshaling to the UI thread, hence volatile.
        /// </summary>
        private volatile bool _updatesFound = false;

        public bool UpdatesFound => _updatesFound;

        string companyName = string.Empty;
        string companyEmail = string.Empty;
        string companyPhone = string.Empty;

        /// <summary>
        /// lastExpectedJobs stays −1 until a reported number first exceeds expectedJobs. It then
        /// keeps the original estimate as the divisor for logical progress while expectedJobs
        /// grows. expectedJobs falls back to 3 when no positive count is known.
        /// </summary>
        double lastExpectedJobs = -1;
        int expectedJobs = 3;
        double rushDurationSeconds = 1.0;

        bool isScanning = true;

        public SecondUC(int numOfUpdates)
        {
            InitializeComponent();

            // Zero or negative counts, including the −1 that Splash passes when updates.available
            // is missing or unreadable, keep the default of 3.
            if (numOfUpdates > 0)
                expectedJobs = numOfUpdates;

            progressTimer = new Timer();
            progressTimer.Interval = 16;
            progressTimer.Tick += ProgressTimer_Tick;

            try
            {
                // Registry.GetValue returns null when the key itself is absent, so ToString throws
                // and the catch leaves all three fields empty; a missing value under an existing
                // key reads as the empty default.
                companyName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuaneVex", "companyName", "").ToString();
                companyEmail = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuaneVex", "email", "").ToString();
                companyPhone = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuaneVex", "phone", "").ToString();
            }
            catch (Exception ex)
            {
                log4.Error("Could not read registry.", ex);
            }
            // wow mode
            if (string.IsNullOrEmpty(companyName))
            {
                // The 32-bit registry view is consulted only when no company name was found, and
                // it then overwrites all three fields.
                try
                {
                    companyName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\QuaneVex", "companyName", "").ToString();
                    companyEmail = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\QuaneVex", "email", "").ToString();
                    companyPhone = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\QuaneVex", "phone", "").ToString();
                }
                catch (Exception ex)
                {
                    log4.Error("Could not read registry (SysWOW).", ex);
                }
            }
            // A hidden label hands its position on: with no company name, email moves up to the
            // company line, and with no email, phone takes the email label's Top.
            if (!String.IsNullOrEmpty(companyName))
            {
                lbl_company.Text = string.Format(Properties.Strings.COMPANY_GREETING, companyName);
                lbl_company.Visible = true;
            }
            else
                lbl_company.Visible = false;
            if (!String.IsNullOrEmpty(companyEmail))
            {
                lbl_email.Text = string.Format(Properties.Strings.COMPANY_EMAIL, companyEmail);
                lbl_email.Visible = true;
                if (!lbl_company.Visible)
                    lbl_email.Top = lbl_company.Top;
            }
            else
                lbl_email.Visible = false;
            if (!String.IsNullOrEmpty(companyPhone))
            {
                lbl_phone.Text = string.Format(Properties.Strings.COMPANY_PHONE, companyPhone);
                lbl_phone.Visible = true;
                if (!lbl_email.Visible)
                    lbl_phone.Top = lbl_email.Top;
            }
            else
                lbl_phone.Visible = false;
            showScanningState();
        }

        private void showScanningState()
        {
            lbl_patchInfo.Visible = true;
            lbl_patchInfo.Text = Properties.Strings.SCANNING_FOR_UPDATES;
            loadingCircle1.Visible = true;
            loadingCircle1.Active = true;
            progressBar_patch.Visible = false;
        }

        /// <summary>
        /// Marks updates as found for WereUpdatesShown and replaces the spinner with the starting
        /// text; the bar stays hidden until setPatchInformations activates it.
        /// </summary>
        public void showUpdatesFound()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showUpdatesFound()));
                return;
            }

            isScanning = false;
            _updatesFound = true;

            lbl_patchInfo.Visible = true;
            lbl_patchInfo.Text = Properties.Strings.UPDATES_FOUND_STARTING;
            loadingCircle1.Visible = false;
            loadingCircle1.Active = false;
            progressBar_patch.Visible = false;
        }

        public void showAllUpdatesInstalled()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showAllUpdatesInstalled()));
                return;
            }

            // Stopping the timer freezes the animation, and with the bar hidden only the final
            // text remains.
            progressBar_patch.Visible = false;
            progressTimer?.Stop();

            lbl_patchInfo.Visible = true;
            lbl_patchInfo.Text = Properties.Strings.ALL_UPDATES_INSTALLED;
        }

        /// <summary>
        /// Only positive update numbers have an effect, and targetProgress never decreases, so a
        /// repeated or lower number changes nothing. The first call only starts the timer. The text
        /// and bar switch on at a later call, once the timer has carried smoothProgress to 0.1,
        /// which at 0.01 per tick toward a target of 1 takes roughly ten ticks.
        /// </summary>
        public void setPatchInformations(string patchInformation, int currentUpdate)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => setPatchInformations(patchInformation, currentUpdate)));
                return;
            }

            if (currentUpdate > 0)
            {
                if (currentUpdate > targetProgress)
                    targetProgress = currentUpdate;

                if (!progressTimer.Enabled)
                    progressTimer.Start();

                if (!progressBarActivated && smoothProgress >= PROGRESS_ACTIVATION_THRESHOLD)
                {
                    progressBarActivated = true;
                    // Reaching the bar without a prior showUpdatesFound still counts as updates
                    // found.
                    if (isScanning) 
                    { 
                        isScanning = false; 
                        _updatesFound = true; 
                    }

                    lbl_patchInfo.Visible = true;
                    lbl_patchInfo.Text = string.Format(
                        Properties.Strings.PATCHINFO,
                        patchInformation);
                    loadingCircle1.Visible = false;
                    loadingCircle1.Active = false;
                    progressBar_patch.Visible = true;
                    progressBar_patch.Style = ProgressBarStyle.Continuous;
                }
                else if (progressBarActivated)
                {
                    lbl_patchInfo.Text = string.Format(
                        Properties.Strings.PATCHINFO,
                        patchInformation);
                }
            }
        }

        public void showNoUpdatesAvailable()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showNoUpdatesAvailable()));
                return;
            }

            // Clears the found flag, so WereUpdatesShown reports false afterwards.
            isScanning = false;
            _updatesFound = false;

            lbl_patchInfo.Visible = true;
            lbl_patchInfo.Text = Properties.Strings.NO_UPDATES_AVAILABLE;
            loadingCircle1.Visible = false;
            loadingCircle1.Active = false;
            progressBar_patch.Visible = false;
        }

        private void setProgressBar(int currentUpdate, string patchInformation)
        {
            if (currentUpdate > 0)
            {
                progressBar_patch.Visible = true;
                progressBar_patch.Style = ProgressBarStyle.Continuous;

                if (currentUpdate > targetProgress)
                    targetProgress = currentUpdate;

                progressTimer.Start();

                if (currentUpdate > 0)
                {
                    if (currentUpdate > targetProgress)
                        targetProgress = currentUpdate;

                    if (!progressTimer.Enabled)
                        progressTimer.Start();

                    if (!progressBarActivated && smoothProgress >= PROGRESS_ACTIVATION_THRESHOLD)
                    {
                        progressBarActivated = true;

                        lbl_patchInfo.Visible = true;
                        lbl_patchInfo.Text = string.Format(
                            Properties.Strings.PATCHINFO,
                            patchInformation);
                        loadingCircle1.Visible = false;
                        loadingCircle1.Active = false;
                        progressBar_patch.Visible = true;
                        progressBar_patch.Style = ProgressBarStyle.Continuous;
                    }
                    else if (progressBarActivated)
                    {
                        lbl_patchInfo.Text = string.Format(
                            Properties.Strings.PATCHINFO,
                            patchInformation);
                    }
                }
            }
        }

        /// <summary>
        /// Each tick first lets expectedJobs grow past the estimate, then advances smoothProgress
        /// either normally or by the rush, and finally converts it into a fraction and a percentage
        /// for the overlay.
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            UpdateExpectedJobsIfNeeded();

            if (rushToMax && completionStartTime == null)
                completionStartTime = DateTime.Now;

            if (rushToMax && completionStartTime != null)
            {
                var rushStart = completionStartTime.GetValueOrDefault();
                var elapsedSeconds = (DateTime.Now - rushStart).TotalSeconds;
                // rushFactor climbs from 0 to 1 over rushDurationSeconds and closes that fraction
                // of the remaining gap on each tick, so the value reaches expectedJobs once the
                // duration has passed. Example: with a 1 s duration and 0.5 s elapsed,
                // smoothProgress 2 toward 3 becomes 2 + 1 × 0.5 = 2.5.
                var rushFactor = Math.Min(elapsedSeconds / rushDurationSeconds, 1.0);
                smoothProgress += (expectedJobs - smoothProgress) * rushFactor;
            }
            else
            {
                smoothProgress = UpdateSmoothProgress(smoothProgress, targetProgress, expectedJobs);
            }

            // Once the estimate has been exceeded, the divisor stays the original estimate, so
            // logical progress can pass 1: 4 jobs against an estimate of 3 give 1.33, which the
            // visual mapping clamps.
            var logicalProgress = smoothProgress / (lastExpectedJobs > 0 ? lastExpectedJobs : expectedJobs);
            var visualProgress = CalculateVisualProgress(logicalProgress, rushToMax);

            int displayPercent = (int)(visualProgress * 100);

            // Without the rush the percentage is held at 99 at most; only after FinishUpProgress
            // can it reach 100.
            if (!rushToMax && displayPercent >= 100)
                displayPercent = 99;
            else if (rushToMax && displayPercent >= 100)
                displayPercent = 100;

            progressBar_patch.SetOverlayProgress(
                progressValue: visualProgress,
                percent: displayPercent,
                updateCountdown: 1000000
            );
        }

        /// <summary>
        /// Only the first call counts, and later calls with another duration are ignored. This
        /// method does not marshal to the UI thread or start the timer, so the rush shows only once
        /// setPatchInformations has started it.
        /// </summary>
        public void FinishUpProgress(double durationSeconds = 1.0)
        {
            if (!rushToMax)
            {
                rushToMax = true;
                this.rushDurationSeconds = durationSeconds;
                completionStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Example: an estimate of 3 and a report of update 4 set lastExpectedJobs to 3 and
        /// expectedJobs to 4; later growth changes only expectedJobs.
        /// </summary>
        private void UpdateExpectedJobsIfNeeded()
        {
            if (targetProgress > expectedJobs)
            {
                if (lastExpectedJobs < 0)
                    lastExpectedJobs = expectedJobs;

                expectedJobs = (int)Math.Ceiling(targetProgress);
            }
        }

        /// <summary>
        /// With more than one job remaining the step is 0.05 per tick. Within one job it is 0.01,
        /// because remaining × 0.01 never exceeds that floor, and the result never overshoots the
        /// target.
        /// </summary>
        private double UpdateSmoothProgress(double current, double target, double expected)
        {
            double remaining = target - current;
            if (remaining > 0)
            {
                double increment = remaining > 1.0 ? 0.05 : Math.Max(0.01, remaining * 0.01);
                current += increment;
                if (current > target)
                    current = target;
            }
            else if (target > expected)
            {
                current += 0.02;
            }

            return current;
        }

        /// <summary>
        /// Logical progress up to 0.7 maps linearly onto the first half of the bar (0.35 gives
        /// 0.25). Beyond that, a curve approaches 1 without reaching it (1.0 gives 0.5 + 0.5 × 0.6
        /// = 0.8). Before the rush the value is capped at 0.98; during the rush logical progress is
        /// shown directly, capped at 1.
        /// </summary>
        private double CalculateVisualProgress(double logicalProgress, bool isRushing)
        {
            double visualProgress;

            if (logicalProgress <= 0.7)
            {
                visualProgress = (logicalProgress / 0.7) * 0.5;
            }
            else
            {
                double extraProgress = logicalProgress - 0.7;
                double asymptotic = 1.0 - (1.0 / (1.0 + extraProgress * 5.0));
                visualProgress = 0.5 + 0.5 * asymptotic;
            }

            if (!isRushing)
            {
                visualProgress = Math.Min(visualProgress, 0.98);
                visualProgress = Math.Min(visualProgress, 0.995);
            }
            else
            {
                visualProgress = logicalProgress;
            }

            visualProgress = Math.Min(visualProgress, 1.0);
            return visualProgress;
        }

    }
}
