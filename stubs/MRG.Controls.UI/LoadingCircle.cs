// stubs/MRG.Controls.UI: replacement for the third-party "LoadingCircle" WinForms control
// (namespace MRG.Controls.UI), which no package registry serves. Only the members that 337's
// SecondUC sets are here. It does the real work: a ring of spokes, one of them highlighted,
// turning while Active is true.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MRG.Controls.UI
{
    public class LoadingCircle : Control
    {
        private readonly Timer timer = new Timer();
        private int numberSpoke = 12;
        private int progress;

        public LoadingCircle()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
            timer.Tick += (s, e) =>
            {
                progress = (progress + 1) % Math.Max(1, numberSpoke);
                Invalidate();
            };
            RotationSpeed = 80;
        }

        /// <summary>Turns the circle; when false it stands still.</summary>
        [DefaultValue(false)]
        public bool Active
        {
            get => timer.Enabled;
            set { timer.Enabled = value; Invalidate(); }
        }

        /// <summary>Colour of the highlighted spoke; the others fade towards the background.</summary>
        public Color Color { get; set; } = Color.DarkGray;

        public int InnerCircleRadius { get; set; } = 8;
        public int OuterCircleRadius { get; set; } = 10;
        public int SpokeThickness { get; set; } = 4;

        public int NumberSpoke
        {
            get => numberSpoke;
            set { numberSpoke = Math.Max(1, value); Invalidate(); }
        }

        /// <summary>Milliseconds between two steps of the rotation.</summary>
        public int RotationSpeed
        {
            get => timer.Interval;
            set => timer.Interval = Math.Max(1, value);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var center = new PointF(Width / 2f, Height / 2f);
            // The outer radius is kept inside the control so the spokes are never clipped.
            float outer = Math.Min(OuterCircleRadius, Math.Min(Width, Height) / 2f - SpokeThickness / 2f);
            float inner = Math.Min(InnerCircleRadius, outer);
            double step = 2 * Math.PI / numberSpoke;
            for (int i = 0; i < numberSpoke; i++)
            {
                // Spokes behind the highlighted one fade out; the highlighted spoke is fully opaque.
                int age = (progress - i + numberSpoke) % numberSpoke;
                int alpha = 255 - age * (220 / numberSpoke);
                double angle = i * step - Math.PI / 2;
                var from = new PointF(center.X + (float)(Math.Cos(angle) * inner), center.Y + (float)(Math.Sin(angle) * inner));
                var to = new PointF(center.X + (float)(Math.Cos(angle) * outer), center.Y + (float)(Math.Sin(angle) * outer));
                if (from == to)
                {
                    // Inner and outer radius alike: the spoke is drawn as a dot.
                    to = new PointF(to.X + 0.5f, to.Y + 0.5f);
                }
                using (var pen = new Pen(Color.FromArgb(Math.Max(20, alpha), Color), SpokeThickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    e.Graphics.DrawLine(pen, from, to);
                }
            }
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
