/*
 * A loading indicator that slides five dots across a canvas by animating their Canvas.Left in
 * code, or snaps them back to the start when Stopped is true. On each pass, StartAnimation
 * measures the grid in resizeDots and builds a storyboard of fifteen animations, three per dot.
 * The dots are staggered so they trail each other, and on Completed the method calls itself to
 * loop with fresh measurements. The Stopped dependency property and the Loaded handler both lead
 * into StartAnimation. StartAnimation reads the private stopped field rather than the property, so
 * that field must be set before each call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaction logic for LoadingLineDots.xaml
    /// </summary>
    public partial class LoadingLineDots : UserControl
    {
        #region Class Methods
        /// <summary>
        /// Phase lengths per dot are 800 ms to the middle, 1200 ms across a short middle stretch
        /// and 800 ms to the end. With the 100 ms stagger, dot p4 runs 400-1200, 1200-2400 and
        /// 2400-3200 ms, which matches the 3200 ms storyboard duration.
        /// </summary>
        int moveToMiddleMs = 800;
        int moveAccrossMiddleMs = 1200;
        int moveToEndMs = 800;
        /// <summary>
        /// Mirror of the Stopped property that StartAnimation branches on; both the setter and the
        /// change handler write it before calling StartAnimation.
        /// </summary>
        bool stopped;
        /// <summary>
        /// Start and stop position of every dot; nothing here assigns it, so it is 0 and the dots
        /// start at the canvas's left edge.
        /// </summary>
        double beginningCanvas;
        double halfCanvas;
        double fullCanvas;
        double middlePartCanvas;

        Storyboard DotsMoveSb = new Storyboard();
        /// <summary>
        /// Created once and reused for every stop; it holds the zero-length animations that park
        /// the dots.
        /// </summary>
        Storyboard DotsStopSb = new Storyboard();

        /// <summary>
        /// Runs when the property system sees the value change; it syncs the field from the new
        /// value and then either starts the loop or parks the dots.
        /// </summary>
        public static void StoppedPropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((LoadingLineDots)sender).stopped = (bool)e.NewValue;
            ((LoadingLineDots)sender).StartAnimation();
        }
        #endregion

        #region Properties
        /// <summary>
        /// No default value is given in the metadata, so the bool defaults to false and the control
        /// animates unless Stopped is set to true.
        /// </summary>
        public static readonly DependencyProperty StoppedProperty = DependencyProperty.Register("Stopped",
        typeof(Boolean),
        typeof(LoadingLineDots),
        new UIPropertyMetadata(StoppedPropertyChangedHandler));
        public bool Stopped
        {
            get { return (Boolean)GetValue(StoppedProperty); }
            // Setting a new value here starts the animation from the change handler only. Setting
            // the same value again skips the handler but still reaches the call below.
            set
            {
                // Read before SetValue, because afterwards the getter already returns the new
                // value.
                bool unchanged = Stopped == value;
                SetValue(StoppedProperty, value);
                // Set here too so the field is right when the repeated-value call below runs
                // without the handler.
                stopped = value;
                if (unchanged)
                    StartAnimation();

            }
        }

        #endregion

        #region Methods
        public LoadingLineDots()
        {
            InitializeComponent();
        }
        #endregion

        #region EventHandlers
        /// <summary>
        /// Loaded comes after layout, so resizeDots sees a real ActualWidth; with a width of 0
        /// every target would be 0 except fullCanvas at 70.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimation();
        }
        #endregion

        #region Private
        private void resizeDots()
        {
            // A fresh storyboard on each moving pass keeps earlier animations and Completed
            // handlers off the new cycle; a stopping pass keeps the running one so it can be stopped.
            if (!stopped)
                DotsMoveSb = new Storyboard();
            // Copies the grid's set size onto the canvas, then derives the three targets from its
            // ActualWidth. For an ActualWidth of 700 this gives halfCanvas 350, middlePartCanvas
            // 100 and fullCanvas 770, so each dot goes 0 to 350, then 350 to 450, then 450 to 770,
            // ending 70 units past the right edge.
            canvas.Width = canvasGrid.Width;
            canvas.Height = canvasGrid.Height;
            halfCanvas = canvasGrid.ActualWidth / 2;
            fullCanvas = canvasGrid.ActualWidth + 70;
            middlePartCanvas = canvasGrid.ActualWidth / 7;
        }
        private void StartAnimation()
        {
            // Measures first so the animations below use the current width; a resize therefore
            // takes effect at the start of the next cycle.
            resizeDots();

            // 3200 ms is when the last dot's final phase ends (2400 + 800), so Completed fires
            // right after the fifth dot finishes.
            Duration d = new Duration(System.TimeSpan.FromMilliseconds(3200));
            DotsMoveSb.Duration = d;
            Duration d2 = new Duration(System.TimeSpan.FromMilliseconds(3200));
            DotsStopSb.Duration = d2;

            if (!stopped)
            {
                //Move
                //1 i vidurį 
                DoubleAnimation da_p0 = new DoubleAnimation(beginningCanvas, halfCanvas, new Duration(TimeSpan.FromMilliseconds(moveToMiddleMs)));
                // Each animation gets both a target object and a name; the parenthesized path
                // names the attached Canvas.Left property, so p0 to p4 must sit on a Canvas for it
                // to move them.
                Storyboard.SetTarget(da_p0, p0);
                Storyboard.SetTargetProperty(da_p0, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p0, p0.Name);
                DotsMoveSb.Children.Add(da_p0);
                //2
                DoubleAnimation da_p1 = new DoubleAnimation(beginningCanvas, halfCanvas, new Duration(TimeSpan.FromMilliseconds(moveToMiddleMs)));
                // Each later dot begins 100 ms after the previous one, so the five move as a
                // trailing line.
                da_p1.BeginTime = System.TimeSpan.FromMilliseconds(100);
                Storyboard.SetTarget(da_p1, p1);
                Storyboard.SetTargetProperty(da_p1, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p1, p1.Name);
                DotsMoveSb.Children.Add(da_p1);
                //3
                DoubleAnimation da_p2 = new DoubleAnimation(beginningCanvas, halfCanvas, new Duration(TimeSpan.FromMilliseconds(moveToMiddleMs)));
                da_p2.BeginTime = System.TimeSpan.FromMilliseconds(200);
                Storyboard.SetTarget(da_p2, p2);
                Storyboard.SetTargetProperty(da_p2, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p2, p2.Name);
                DotsMoveSb.Children.Add(da_p2);
                //4
                DoubleAnimation da_p3 = new DoubleAnimation(beginningCanvas, halfCanvas, new Duration(TimeSpan.FromMilliseconds(moveToMiddleMs)));
                da_p3.BeginTime = System.TimeSpan.FromMilliseconds(300);
                Storyboard.SetTarget(da_p3, p3);
                Storyboard.SetTargetProperty(da_p3, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p3, p3.Name);
                DotsMoveSb.Children.Add(da_p3);
                //5
                DoubleAnimation da_p4 = new DoubleAnimation(beginningCanvas, halfCanvas, new Duration(TimeSpan.FromMilliseconds(moveToMiddleMs)));
                da_p4.BeginTime = System.TimeSpan.FromMilliseconds(400);
                Storyboard.SetTarget(da_p4, p4);
                Storyboard.SetTargetProperty(da_p4, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p4, p4.Name);
                DotsMoveSb.Children.Add(da_p4);

                //jas ja dar truputi uz desines 
                DoubleAnimation da_p0a = new DoubleAnimation(halfCanvas, halfCanvas + middlePartCanvas, new Duration(TimeSpan.FromMilliseconds(moveAccrossMiddleMs)));
                // Second-phase begin times of 800 to 1200 ms equal each dot's first-phase end (its
                // stagger plus 800), so a dot flows from the first leg into the slow middle leg
                // without a pause.
                da_p0a.BeginTime = System.TimeSpan.FromMilliseconds(800);
                Storyboard.SetTarget(da_p0a, p0);
                Storyboard.SetTargetProperty(da_p0a, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p0a, p0.Name);
                DotsMoveSb.Children.Add(da_p0a);
                //2
                DoubleAnimation da_p1a = new DoubleAnimation(halfCanvas, halfCanvas + middlePartCanvas, new Duration(TimeSpan.FromMilliseconds(moveAccrossMiddleMs)));
                da_p1a.BeginTime = System.TimeSpan.FromMilliseconds(900);
                Storyboard.SetTarget(da_p1a, p1);
                Storyboard.SetTargetProperty(da_p1a, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p1a, p1.Name);
                DotsMoveSb.Children.Add(da_p1a);
                //3
                DoubleAnimation da_p2a = new DoubleAnimation(halfCanvas, halfCanvas + middlePartCanvas, new Duration(TimeSpan.FromMilliseconds(moveAccrossMiddleMs)));
                da_p2a.BeginTime = System.TimeSpan.FromMilliseconds(1000);
                Storyboard.SetTarget(da_p2a, p2);
                Storyboard.SetTargetProperty(da_p2a, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p2a, p2.Name);
                DotsMoveSb.Children.Add(da_p2a);
                //4
                DoubleAnimation da_p3a = new DoubleAnimation(halfCanvas, halfCanvas + middlePartCanvas, new Duration(TimeSpan.FromMilliseconds(moveAccrossMiddleMs)));
                da_p3a.BeginTime = System.TimeSpan.FromMilliseconds(1100);
                Storyboard.SetTarget(da_p3a, p3);
                Storyboard.SetTargetProperty(da_p3a, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p3a, p3.Name);
                DotsMoveSb.Children.Add(da_p3a);
                //5
                DoubleAnimation da_p4a = new DoubleAnimation(halfCanvas, halfCanvas + middlePartCanvas, new Duration(TimeSpan.FromMilliseconds(moveAccrossMiddleMs)));
                da_p4a.BeginTime = System.TimeSpan.FromMilliseconds(1200);
                Storyboard.SetTarget(da_p4a, p4);
                Storyboard.SetTargetProperty(da_p4a, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p4a, p4.Name);
                DotsMoveSb.Children.Add(da_p4a);

                //jas ja dar truputi uz desines 
                DoubleAnimation da_p0b = new DoubleAnimation(halfCanvas + middlePartCanvas, fullCanvas, new Duration(TimeSpan.FromMilliseconds(moveToEndMs)));
                // Third-phase begin times of 2000 to 2400 ms are each dot's stagger plus 800 plus
                // 1200, again picking up exactly where the middle leg ends.
                da_p0b.BeginTime = System.TimeSpan.FromMilliseconds(2000);
                Storyboard.SetTarget(da_p0b, p0);
                Storyboard.SetTargetProperty(da_p0b, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p0b, p0.Name);
                DotsMoveSb.Children.Add(da_p0b);
                //2
                DoubleAnimation da_p1b = new DoubleAnimation(halfCanvas + middlePartCanvas, fullCanvas, new Duration(TimeSpan.FromMilliseconds(moveToEndMs)));
                da_p1b.BeginTime = System.TimeSpan.FromMilliseconds(2100);
                Storyboard.SetTarget(da_p1b, p1);
                Storyboard.SetTargetProperty(da_p1b, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p1b, p1.Name);
                DotsMoveSb.Children.Add(da_p1b);
                //3
                DoubleAnimation da_p2b = new DoubleAnimation(halfCanvas + middlePartCanvas, fullCanvas, new Duration(TimeSpan.FromMilliseconds(moveToEndMs)));
                da_p2b.BeginTime = System.TimeSpan.FromMilliseconds(2200);
                Storyboard.SetTarget(da_p2b, p2);
                Storyboard.SetTargetProperty(da_p2b, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p2b, p2.Name);
                DotsMoveSb.Children.Add(da_p2b);
                //4
                DoubleAnimation da_p3b = new DoubleAnimation(halfCanvas + middlePartCanvas, fullCanvas, new Duration(TimeSpan.FromMilliseconds(moveToEndMs)));
                da_p3b.BeginTime = System.TimeSpan.FromMilliseconds(2300);
                Storyboard.SetTarget(da_p3b, p3);
                Storyboard.SetTargetProperty(da_p3b, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p3b, p3.Name);
                DotsMoveSb.Children.Add(da_p3b);
                //5
                DoubleAnimation da_p4b = new DoubleAnimation(halfCanvas + middlePartCanvas, fullCanvas, new Duration(TimeSpan.FromMilliseconds(moveToEndMs)));
                da_p4b.BeginTime = System.TimeSpan.FromMilliseconds(2400);
                Storyboard.SetTarget(da_p4b, p4);
                Storyboard.SetTargetProperty(da_p4b, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p4b, p4.Name);
                DotsMoveSb.Children.Add(da_p4b);

                // The resource key is added only once, so it keeps pointing at the first move
                // storyboard; later passes' storyboards are not stored under it.
                if (!this.Resources.Contains("DotsMoveSb"))
                {
                    this.Resources.Add("DotsMoveSb", DotsMoveSb);
                }

                // This is the loop: when the whole pass completes, StartAnimation runs again,
                // remeasures and builds a new storyboard, so this handler belongs to this pass
                // only.
                DotsMoveSb.Completed += delegate (object s, System.EventArgs e)
                {
                    StartAnimation();
                };
                // Begin needs no containing element here because each animation already has its
                // target object set.
                DotsMoveSb.Begin();
            }
            else
            {
                // Zero-length animations from beginningCanvas to itself jump each dot to the start
                // and, with the default hold-end fill, keep it there.
                DoubleAnimation da_p0 = new DoubleAnimation(beginningCanvas, beginningCanvas, new Duration(TimeSpan.FromMilliseconds(0)));
                Storyboard.SetTarget(da_p0, p0);
                Storyboard.SetTargetProperty(da_p0, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p0, p0.Name);
                DotsStopSb.Children.Add(da_p0);

                DoubleAnimation da_p1 = new DoubleAnimation(beginningCanvas, beginningCanvas, new Duration(TimeSpan.FromMilliseconds(0)));
                Storyboard.SetTarget(da_p1, p1);
                Storyboard.SetTargetProperty(da_p1, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p1, p1.Name);
                DotsStopSb.Children.Add(da_p1);

                DoubleAnimation da_p2 = new DoubleAnimation(beginningCanvas, beginningCanvas, new Duration(TimeSpan.FromMilliseconds(0)));
                Storyboard.SetTarget(da_p2, p2);
                Storyboard.SetTargetProperty(da_p2, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p2, p2.Name);
                DotsStopSb.Children.Add(da_p2);

                DoubleAnimation da_p3 = new DoubleAnimation(beginningCanvas, beginningCanvas, new Duration(TimeSpan.FromMilliseconds(0)));
                Storyboard.SetTarget(da_p3, p3);
                Storyboard.SetTargetProperty(da_p3, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p3, p3.Name);
                DotsStopSb.Children.Add(da_p3);

                DoubleAnimation da_p4 = new DoubleAnimation(beginningCanvas, beginningCanvas, new Duration(TimeSpan.FromMilliseconds(0)));
                Storyboard.SetTarget(da_p4, p4);
                Storyboard.SetTargetProperty(da_p4, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da_p4, p4.Name);
                DotsStopSb.Children.Add(da_p4);

                // Same once-only resource registration as the move storyboard.
                if (!this.Resources.Contains("DotsStopSb"))
                {
                    this.Resources.Add("DotsStopSb", DotsStopSb);
                }

                // Starting the stop storyboard replaces the move animations on Canvas.Left, which
                // is what parks the dots at the start.
                DotsStopSb.Begin();

                System.Threading.Thread.Sleep(10);
                // Stopping the current move storyboard ends its run before Completed, so the loop
                // does not restart itself; a later change of Stopped to false starts a fresh pass.
                DotsMoveSb.Stop();

            }



          
        }
        #endregion
    }
}
