using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneVex.SmartUpdates.UpdateSplash
{
    /// <summary>
    /// Progress bar that SecondUC drives with smoothed fractional values. It paints itself: a light track, the filled share and the percent as text over it.
    /// </summary>
    public class CustomProgressBar : ProgressBar
    {
        private double progressValue;
        private int percent;
        private int countdownSeconds = -1;

        public CustomProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Minimum = 0;
            Maximum = 100;
            Height = 26;
        }

        /// <summary>
        /// progressValue is the filled share (0 to 1, clamped), percent the number shown.
        /// updateCountdown is a countdown in seconds shown after the percent when it is below one
        /// hour; SecondUC passes 1000000, so none is shown.
        /// </summary>
        public void SetOverlayProgress(double progressValue, int percent, int updateCountdown)
        {
            this.progressValue = Math.Max(0, Math.Min(1, progressValue));
            this.percent = Math.Max(0, Math.Min(100, percent));
            countdownSeconds = updateCountdown >= 0 && updateCountdown < 3600 ? updateCountdown : -1;
            Value = this.percent;
            Invalidate();
        }

        public string OverlayText => countdownSeconds >= 0 ? string.Format("{0} %  ({1} s)", percent, countdownSeconds) : string.Format("{0} %", percent);

        protected override void OnPaint(PaintEventArgs e)
        {
            var rect = ClientRectangle;
            using (var track = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
            using (var fill = new SolidBrush(Color.White))
            using (var border = new Pen(Color.White))
            {
                e.Graphics.FillRectangle(track, rect);
                e.Graphics.FillRectangle(fill, new Rectangle(rect.X, rect.Y, (int)(rect.Width * progressValue), rect.Height));
                e.Graphics.DrawRectangle(border, new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1));
            }
            // The text is drawn twice, clipped: dark on the filled part, white on the track.
            int split = (int)(rect.Width * progressValue);
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            var state = e.Graphics.Save();
            e.Graphics.SetClip(new Rectangle(0, 0, split, rect.Height));
            using (var dark = new SolidBrush(Color.FromArgb(0, 120, 215)))
            {
                e.Graphics.DrawString(OverlayText, Font, dark, rect, format);
            }
            e.Graphics.Restore(state);
            e.Graphics.SetClip(new Rectangle(split, 0, rect.Width - split, rect.Height));
            e.Graphics.DrawString(OverlayText, Font, Brushes.White, rect, format);
            e.Graphics.ResetClip();
        }
    }
}
