/*
 * Animates a filled rectangle that grows or shrinks across one step of a bar split into equal
 * steps. Start, or Continue after advancing the step, sets the rectangle's starting width from the
 * step, the step count and the bar width, works out a per-tick increment, and starts a 3 ms timer.
 * RectangleAnimation marshals each tick onto the UI thread, adds or subtracts the increment for
 * cycles+2 ticks, then snaps the width at the bar's ends and stops the timer. These methods share
 * their state through instance fields, so set the properties before calling Start.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WPFStyles
{
    /// <summary>
    /// Interaction logic for Stepbar.xaml
    /// </summary>
    public partial class Stepbar : UserControl
    {

        /// <summary>
        /// 1-based index of the step being animated; when it equals steps, growth snaps to the full
        /// bar width at the end.
        /// </summary>
        private int currentStep = 1;

        /// <summary>
        /// Number of equal parts in the bar; it must not be zero, because it divides the bar width
        /// as an integer.
        /// </summary>
        private int steps = 2;

        /// <summary>
        /// Width in pixels of the whole bar; each step spans stepbarMaxWidth / steps truncated, so
        /// 100 over 3 steps gives 33.
        /// </summary>
        private int stepbarMaxWidth = 100;

        /// <summary>
        /// True animates shrinking back from the current step; false animates growth into it.
        /// </summary>
        private bool decreaseRectangle;

        /// <summary>
        /// Holds only the newest timer; Start stops the previous one before replacing it.
        /// </summary>
        private System.Timers.Timer animationTimer;

        /// <summary>
        /// The growth or shrink is spread over cycles+2 timer ticks; addingWidth is one step's
        /// width less 20 divided by that.
        /// </summary>
        private int cycles = 31;

        /// <summary>
        /// Default fill, copied onto the rectangle each time Start runs.
        /// </summary>
        private Brush color = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF28700"); 
        /// <summary>
        /// Ticks counted since the last Start, compared with cycles to decide when the animation
        /// ends.
        /// </summary>
        private int animationCycles;

        /// <summary>
        /// Pixels added or removed per tick, worked out in Start.
        /// </summary>
        private double addingWidth;
        
        public Stepbar()
        {
            InitializeComponent();
        }

        public int CurrentStep
        {
            get { return currentStep; }
            set { currentStep = value; }
        }
        public int Cycles
        {
            get { return cycles; }
            set { cycles = value; }
        }
        public int Steps
        {
            get { return steps; }
            set { steps = value; }
        }
        public int StepBarWidth
        {
            get { return stepbarMaxWidth; }
            set { stepbarMaxWidth = value; }
        }
        public bool DecreaseRectangle
        {
            get { return decreaseRectangle; }
            set { decreaseRectangle = value; }
        }
        public Brush Color
        {
            get { return color; }
            set { color = value; }
        }

        private void RectangleAnimation(Object source, ElapsedEventArgs e)
        {

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the rectangle is only
            // touched through the control's Dispatcher.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // animationCycles runs from 0 through cycles+1, which gives the cycles+2 width
                // changes that addingWidth was sized for; the tick after that ends the animation.
                if (animationCycles <= cycles+1) //begin standard cycles
                {
                    if (decreaseRectangle)
                    {
                        // When a subtraction would go below zero, the rectangle is hidden instead
                        // and its width is left unchanged.
                        if (rectangleProgressbar.Width - addingWidth < 0) //last cycle is < 0
                        {
                            rectangleProgressbar.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            rectangleProgressbar.Width = rectangleProgressbar.Width - addingWidth;
                        }
                    }
                    else
                    {
                        rectangleProgressbar.Width = rectangleProgressbar.Width + addingWidth;
                    }
                    animationCycles++;
                }
                else //last cycles
                {
                    // The width is snapped to an exact 0 or stepbarMaxWidth only at the bar's
                    // ends; between steps it keeps the sum of the increments.
                    if (currentStep == 1 && decreaseRectangle)
                    {
                        rectangleProgressbar.Width = 0;
                    }
                    else if (currentStep == steps && decreaseRectangle == false)
                    {
                        rectangleProgressbar.Width = stepbarMaxWidth;
                    }
                    // Start stops an earlier timer before it makes a new one, so this is the one
                    // running.
                    animationTimer.Stop();//end time
                }
            }));
        }

        /// <summary>
        /// Advances one step and animates with the current direction and fill; no check keeps
        /// currentStep within steps.
        /// </summary>
        public void Continue()
        {
            currentStep = currentStep + 1;
            Start();
        }

        public void Start()
        {
            if (decreaseRectangle)
            {
                // Shrinking starts 20 pixels short of the current step's edge: step 2 of 2 on a
                // 100-pixel bar gives 100 - 20 = 80, then about 30 is taken off to end near 50.
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep) - 20;
            }
            else
            {
                // Growing starts 20 pixels past the previous step's edge: step 1 of 2 on a
                // 100-pixel bar gives 50 - 50 + 20 = 20, then about 30 is added to reach 50.
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep);
                rectangleProgressbar.Width = rectangleProgressbar.Width - (stepbarMaxWidth / steps);
                rectangleProgressbar.Width = rectangleProgressbar.Width + 20;
            }
            rectangleProgressbar.Fill = color;
            rectangleProgressbar.Visibility = Visibility.Visible;
            // The start lies 20 inside the step, so the cycles+2 ticks cover the step's width less
            // 20: 100/2 = 50, (50 - 20)/33 is about 0.9 pixels per tick.
            addingWidth = (double)(stepbarMaxWidth / steps - 20) / (cycles + 2);
            animationCycles = 0;


            // A new timer is made on every call; the earlier one is stopped first.
            if (animationTimer != null)
                animationTimer.Stop();
            animationTimer = new System.Timers.Timer();
            animationTimer.Interval = 3d;
            animationTimer.Elapsed += new ElapsedEventHandler(RectangleAnimation);
            animationTimer.AutoReset = true;
            // AutoReset keeps the timer ticking every 3 ms until RectangleAnimation stops it.
            animationTimer.Enabled = true;


            
        }

        /// <summary>
        /// Stores the given step count, step, direction and fill in the fields, then does the same
        /// as Start(); the bar width and cycles stay as set through the properties.
        /// </summary>
        public void Start(int steps, int currentStep,Boolean decreaseRectangle, Brush color)
        {
            this.steps = steps;
            this.currentStep = currentStep;
            this.decreaseRectangle = decreaseRectangle;
            this.color = color;
            if (decreaseRectangle)
            {
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep) - 20;
            }
            else
            {
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep);
                rectangleProgressbar.Width = rectangleProgressbar.Width - (stepbarMaxWidth / steps);
                rectangleProgressbar.Width = rectangleProgressbar.Width + 20;
            }
            rectangleProgressbar.Fill = color;
            rectangleProgressbar.Visibility = Visibility.Visible;
            addingWidth = (double)(stepbarMaxWidth / steps - 20) / (cycles + 2);
            animationCycles = 0;


            if (animationTimer != null)
                animationTimer.Stop();
            animationTimer = new System.Timers.Timer();
            animationTimer.Interval = 3d;
            animationTimer.Elapsed += new ElapsedEventHandler(RectangleAnimation);
            animationTimer.AutoReset = true;
            animationTimer.Enabled = true;
        }


        /// <summary>
        /// Starts the bar empty until the first Start sets a width.
        /// </summary>
        private void rectangleProgressbar_Loaded(object sender, RoutedEventArgs e)
        {
            rectangleProgressbar.Width = 0;
        }
    }
}
