/*
 * Borderless upgrade notice that appears without taking focus and can be dragged by its header.
 * Confirming the upgrade hides the form, sends a custom command to a Windows service, and polls
 * every minute for a ready file in the data folder. Once the file appears, it asks Logic to show
 * the restart form and deletes the file. Choosing a delay hides the form, and a one-shot timer
 * shows it again later; in forced mode the delay list is disabled.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Notifier
{
    public partial class UpgradeNotifyForm : Form
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(UpgradeNotifyForm));
        /// <summary>
        /// Ready marker polled by UpgradeTimer_Elapsed and deleted after the restart form has been
        /// requested.
        /// </summary>
        private static readonly string UPGRADE_FILE = Path.Combine(PathTools.getDataFolder(), "upgradeIsReady.txt");

        private System.Threading.Timer delayTimer;
        private System.Timers.Timer upgradeTimer;
        private Logic logic;


        internal UpgradeNotifyForm(string company, string hotline, Logic logic, bool isForcedUpgrade)
        {
            // Runs first because the code below reads and changes controls created by the
            // designer.
            InitializeComponent();

            log4.Info("Upgrade Form constructor start");
            if (isForcedUpgrade)
            {
                this.Size = new System.Drawing.Size(378, 376);
                this.cmbDelay.Enabled = false;
            }
            this.logic = logic;

            // The designer label texts serve as templates; on German systems they are swapped for
            // German ones, then {provider} and {hotline} are replaced by company and hotline.
            string infoKey = this.lblInfo.Text;
            string hotlineKey = this.lblHotline.Text;

            if (isGermanSystem())
            {
                infoKey = "Diese Nachricht wurde gesendet von:\r\n" +
                "{provider} ";

                hotlineKey = "Bei Fragen wenden Sie sich bitte an: {hotline}.";
            }

            this.lblInfo.Text = infoKey.Replace("{provider}", company);
            this.lblHotline.Text = hotlineKey.Replace("{hotline}", hotline);


            log4.Info("Upgrade Form constructor finished");
        }

        /// <summary>
        /// Releasing mouse capture and sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat
        /// the press as a click on a title bar, so the borderless form can be dragged.
        /// </summary>
        private void handleMouseDownMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                try
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
                {
                    // Without user32 (Mono off Windows) the form cannot be dragged.
                }
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams CP = base.CreateParams;
                // ORs one extra class style bit into the parameters Windows uses when it creates
                // the handle.
                CP.ClassStyle = CP.ClassStyle | 0x20000;
                return CP;
            }
        }

        /// <summary>
        /// Keeps Show from activating the form, so focus stays with the user's current window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void label1_Click(object sender, EventArgs e)
        {
        }

        private void btnRestartNow_Click(object sender, EventArgs e)
        {
            // Button2 makes No the default, so pressing Enter does not start the upgrade.
            DialogResult result = MessageBox.Show(Properties.Resources.CONFIRM_UPGRADE, Properties.Resources.CONFIRM_UPGRADE_CAPTION, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                log4.Info("Upgrade triggered");

                this.Hide();

                // Only the ServiceController is disposed at the end of this block; the polling
                // timer keeps running afterwards.
                using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("CCService"))
                {
                    sc.ExecuteCommand(202);
                    log4.Debug("Send command 202 to ccService");

                    this.upgradeTimer = new System.Timers.Timer();
                    // Elapsed fires every 60 s on a thread-pool thread until the timer is stopped.
                    this.upgradeTimer.Interval = 60000;
                    this.upgradeTimer.Elapsed += UpgradeTimer_Elapsed;
                    this.upgradeTimer.Start();
                }
            }
        }

        private void UpgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (File.Exists(UPGRADE_FILE))
                {

                    log4.Debug("Upgrade file exists, start Restart Form");

                    // Stopped before the restart form is requested so a later tick cannot request
                    // it again.
                    this.upgradeTimer.Stop();

                    this.InvokeIfRequired(delegate
                    {
                        this.logic.ShowUpgradeRestartForm();
                    });

                    // Exceptions are swallowed. One thrown before Stop leaves the timer running,
                    // so the next tick checks again.
                    File.Delete(UPGRADE_FILE);
                }
            }
            catch (Exception)
            {

            }
        }

        private void lblHeader_Click(object sender, EventArgs e)
        {
            // Exits only when exactly Ctrl and Shift are held; with Alt also pressed, nothing
            // happens.
            if (ModifierKeys == (Keys.Shift | Keys.Control))
            {
                Application.Exit();
            }
        }

        private bool isGermanSystem()
        {
            return (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower() == "de");
        }

        private void pnlHeader_MouseDown(object sender, MouseEventArgs e)
        {
            handleMouseDownMove(sender, e);
        }

        private void lblHeader_MouseDown(object sender, MouseEventArgs e)
        {
            handleMouseDownMove(sender, e);
        }

        private void lblInfo_Click(object sender, EventArgs e)
        {

        }   

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only one delay timer is pending at a time; a new choice replaces the old one.
            if (delayTimer != null)
            {
                delayTimer.Dispose();
            }

            int delayMs = 0;

            // Indexes 0 to 3 mean 30, 60, 120 and 240 minutes. Index -1, produced by the reset in
            // the timer callback, returns here without hiding the form or starting a timer.
            switch (cmbDelay.SelectedIndex)
            {
                case 0:
                    delayMs = 1800 * 1000;
                    break;
                case 1:
                    delayMs = 3600 * 1000;
                    break;
                case 2:
                    delayMs = 2 * 3600 * 1000;
                    break;
                case 3:
                    delayMs = 4 * 3600 * 1000;
                    break;
                default:
                    return;
            }

            // E.g. index 2 gives 7,200,000 ms, logged as 120 minutes.
            log4.InfoFormat("Upgrade delayed for {0} minutes", delayMs / 60000);
            this.Hide();

            // One-shot timer; its callback runs on a thread-pool thread, so the UI work is
            // marshalled through Invoke.
            delayTimer = new System.Threading.Timer(state =>
            {
                if (this.InvokeRequired)
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        cmbDelay.SelectedItem = null;
                        this.Visible = true;
                        log4.Info("Upgrad delay expired, showing upgrade warning again");
                    });
                }
            }, this, delayMs, Timeout.Infinite);
        }
    }
}
