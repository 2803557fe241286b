/*
 * Application context that, at construction, opens the one notification window matching the
 * command: a restart notice, a forced-restart notice with its timing options, or an upgrade
 * notice, optionally forced. Windows are placed in the bottom-right corner of the primary screen
 * and shown topmost without taking focus through ShowInactiveTopmost, which Logic also calls.
 * Logic is created before any window because the upgrade window receives it. The context also
 * holds async helpers that animate a form's back colour or opacity.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using QuaneVex.Notifier.Properties;
using QuaneVex.Notifier.UserControls;

namespace QuaneVex.Notifier
{
    public class NotifierAppContext : ApplicationContext
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof (NotifierAppContext));

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(
             int hWnd,           // Window handle
             int hWndInsertAfter,    // Placement-order handle
             int X,          // Horizontal position
             int Y,          // Vertical position
             int cx,         // Width
             int cy,         // Height
             uint uFlags);       // Window positioning flags

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_SHOWNOACTIVATE = 4;
        private const int HWND_TOPMOST = -1;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Shows the form without activating it, then moves it into the topmost z-order with its
        /// position and size unchanged. Reading frm.Handle creates the window handle if it does not
        /// exist yet.
        /// </summary>
        public static void ShowInactiveTopmost(Form frm)
        {
            try
            {
                ShowWindow(frm.Handle, SW_SHOWNOACTIVATE);
                SetWindowPos(frm.Handle.ToInt32(), HWND_TOPMOST,
                frm.Left, frm.Top, frm.Width, frm.Height,
                SWP_NOACTIVATE);
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // Without user32 (Mono off Windows) the managed calls do the same: the form's
                // ShowWithoutActivation keeps the focus where it is, TopMost pins it.
                log4.Debug("user32 not available, showing the form through WinForms: " + e.Message);
                frm.TopMost = true;
                frm.Show();
            }
        }

        /// <summary>
        /// Container disposed together with the context.
        /// </summary>
        private IContainer components;

        private NotifyIcon notifyIcon;
        private Timer timer;
        private Form form;


        private string Company;
        private string Hotline;
        private DateTime restartTime;
        private bool allowDelay;
        private bool allowClose;
        private string delayOptions;
        private NotifierCommand Command;
        private readonly Logic logic;

        /// <summary>
        /// Parameterless form: behaves as a plain reboot notice with empty company and hotline
        /// texts.
        /// </summary>
        public NotifierAppContext() : this(NotifierCommand.REBOOT, "", "", DateTime.MinValue, true, true, "")
        {
        }

        public NotifierAppContext(NotifierCommand command, string company, string hotline, DateTime restartTime, bool allowDelay, bool allowClose, string delayOptions)
        {
            Company = company;
            Hotline = hotline;
            Command = command;
            this.restartTime = restartTime;
            this.allowDelay = allowDelay;
            this.allowClose = allowClose;
            this.delayOptions = delayOptions;
            // Must be assigned before InitializeComponenets, which passes logic to the upgrade
            // window.
            logic = new Logic(company, hotline, this);
            InitializeComponenets();
        }

        private void InitializeComponenets()
        {
            components = new Container();

            // The tray icon stays hidden and gets an empty context menu.
            notifyIcon = new NotifyIcon
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = Resources.QuaneVex_Icon,
                Visible = false,
            };
            
            // Dispatches on the command; an unlisted value opens no window and leaves the message
            // loop running.
            switch (Command)
            {
                case NotifierCommand.REBOOT:
                    ShowRestartForm();
                    return;
                case NotifierCommand.FORCEREBOOT:
                    ShowForceRestartForm(restartTime, allowDelay, allowClose, delayOptions);
                    break;
                case NotifierCommand.UPGRADE:
                    log4.Debug("show upgrade form");
                    ShowUpgradeForm(false);
                    break;
                case NotifierCommand.FORCEUPGRADE:
                    ShowUpgradeForm(true);
                    break;
                default:
                    break;
            }
        }

        private void ShowUpgradeForm(bool isForcedUpgrade)
        {
            // Creates the upgrade window only when form is null or disposed, then keeps it in form
            // so a second call reuses the existing window.
            if (form == null || form.IsDisposed)
            {
                form = new UpgradeNotifyForm(Company, Hotline, logic, isForcedUpgrade);
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - form.Width - 20, Screen.PrimaryScreen.WorkingArea.Height - form.Height - 20);
                ShowInactiveTopmost(form);
            }
        }

        public void ShowRestartForm()
        {
            if (form == null || form.IsDisposed)
            {
                // Both the plain and the forced restart notice use this same form with true as the
                // third argument; their content comes from the user control added to pnlUC.
                var restartNotifyForm = new RestartNotifyForm(Company, Hotline, true);
                restartNotifyForm.StartPosition = FormStartPosition.Manual;
                restartNotifyForm.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - restartNotifyForm.Width - 20, Screen.PrimaryScreen.WorkingArea.Height - restartNotifyForm.Height - 20);
                RestartNotifyUC uc = new RestartNotifyUC();
                restartNotifyForm.pnlUC.Controls.Add(uc);
                ShowInactiveTopmost(restartNotifyForm);
            }
        }

        public void ShowForceRestartForm(DateTime restartTime, bool allowDelay, bool allowClose, string delayOptions)
        {
            if (form == null || form.IsDisposed)
            {
                var restartNotifyForm = new RestartNotifyForm(Company, Hotline, true);
                restartNotifyForm.StartPosition = FormStartPosition.Manual;
                restartNotifyForm.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - restartNotifyForm.Width - 20, Screen.PrimaryScreen.WorkingArea.Height - restartNotifyForm.Height - 20);
                // The forced-restart control receives the restart time and delay settings parsed
                // from the command line.
                ForceRestartUC uc = new ForceRestartUC(restartTime, allowDelay, allowClose, delayOptions);
                restartNotifyForm.pnlUC.Controls.Add(uc);
                ShowInactiveTopmost(restartNotifyForm);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// Pulses the form's back colour until the form is disposed. With the default 40 ms
        /// interval, one cycle lasts 20*40 + 160 + 19*40 = 1720 ms. Any exception ends the loop and
        /// its message goes to the console.
        /// </summary>
        private async void PulseBorder(Form o, int interval = 40)
        {
            try
            {
                Color[] fadeColors = new Color[20];

                // Shade i is lightened by 0.06*(i+1), so index 0 uses 0.06 and index 19 uses 1.2,
                // all based on the colour the form had at the start.
                for (int i = 0; i < 20; i++)
                {
                    fadeColors[i] = ControlPaint.Light(o.BackColor, 0.06f * (i + 1));
                }

                while (!o.IsDisposed)
                {
                    int i;
                    for (i = 0; i < 20; i++)
                    {
                        o.BackColor = fadeColors[i];
                        await Task.Delay(interval);
                    }

                    await Task.Delay(interval * 4);

                    // The way back stops at index 1, so index 0 appears only at the start of each
                    // upward ramp.
                    for (i = 19; i > 0; i--)
                    {
                        o.BackColor = fadeColors[i];
                        await Task.Delay(interval);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Raises opacity by 0.05 per step, so starting from 0 with 80 ms steps takes 20 steps,
        /// about 1.6 s. The final assignment keeps floating-point sums from leaving the value off
        /// the target.
        /// </summary>
        private async void FadeIn(Form o, int interval = 80)
        {
            //Object is not fully visible. Fade it in

            while (o.Opacity < 1.0)
            {
                await Task.Delay(interval);
                o.Opacity += 0.05;
            }
            o.Opacity = 1; //make fully visible       
        }

        /// <summary>
        /// Mirror of FadeIn: lowers opacity by 0.05 per step and sets it to exactly 0 at the end.
        /// </summary>
        private async void FadeOut(Form o, int interval = 80)
        {
            //Object is fully visible. Fade it out
            while (o.Opacity > 0.0)
            {
                await Task.Delay(interval);
                o.Opacity -= 0.05;
            }
            o.Opacity = 0; //make fully invisible      
        }
    }
}
