using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneVex.Notifier.UserControls;

namespace QuaneVex.Notifier
{
    /// <summary>
    /// Borderless notice in the lower right corner that hosts one of the restart user controls in
    /// pnlUC (NotifierAppContext puts a RestartNotifyUC or a ForceRestartUC there). The header can
    /// be dragged, like the upgrade form's.
    /// </summary>
    public class RestartNotifyForm : Form
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        public Panel pnlUC;
        private readonly Panel pnlHeader;
        private readonly Label lblHeader;
        private readonly Label lblContact;

        /// <param name="showContact">Shows who sent the notice and the hotline under the control.</param>
        public RestartNotifyForm(string company, string hotline, bool showContact)
        {
            SuspendLayout();
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ControlBox = false;
            TopMost = true;
            BackColor = Color.FromArgb(112, 175, 194);
            Padding = new Padding(1);
            Size = new Size(378, 270);
            Text = NotifierLanguageData.restartHeader;

            pnlHeader = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(112, 175, 194) };
            lblHeader = new Label
            {
                Text = NotifierLanguageData.restartHeader,
                ForeColor = SystemColors.HighlightText,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold),
                Location = new Point(10, 9),
                Size = new Size(356, 20),
            };
            pnlHeader.Controls.Add(lblHeader);
            pnlHeader.MouseDown += HeaderMouseDown;
            lblHeader.MouseDown += HeaderMouseDown;

            lblContact = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                BackColor = SystemColors.Control,
                Padding = new Padding(10, 4, 10, 4),
                UseMnemonic = false,
                Visible = showContact,
                Text = string.Format(NotifierLanguageData.sentBy, company) + Environment.NewLine + string.Format(NotifierLanguageData.hotline, hotline),
            };

            pnlUC = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Control };

            Controls.Add(pnlUC);
            Controls.Add(lblContact);
            Controls.Add(pnlHeader);
            ResumeLayout(false);
        }

        /// <summary>The text in the coloured header.</summary>
        protected string HeaderText
        {
            get => lblHeader.Text;
            set => lblHeader.Text = value;
        }

        protected override bool ShowWithoutActivation => true;

        private void HeaderMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            try
            {
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
            catch (Exception)
            {
                // user32 is not there off Windows; the notice then stays where it is.
            }
        }
    }
}
