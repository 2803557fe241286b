/*
 * Animates a filled rectangle that grows or shrinks across one step of a bar divided into Steps
 * equal parts. Continue and Return set the direction, move currentStep and call Start. Start sets
 * the starting width and the per-tick increment, then starts a 3 ms System.Timers.Timer. Each tick
 * is marshaled to the UI thread by RectangleAnimation, which adds or removes the increment for
 * cycles + 2 ticks, then snaps the bar to empty or full at either end and stops the timer.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    public partial class Stepbar : UserControl
    {
        /// <summary>
        /// 1-based index of the step the bar currently shows.
        /// </summary>
        private int currentStep = 1;
        private int steps = 2;
        /// <summary>
        /// Max width of the stepbar
        /// </summary>
        private int stepbarMaxWidth = 100;

        private int cycles = 31;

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

        private bool decreaseRectangle;
        public bool DecreaseRectangle
        {
            get { return decreaseRectangle; }
            set { decreaseRectangle = value; }
        }

        /// <summary>
        /// Default fill, parsed from a hex ARGB string; Start copies it to the rectangle.
        /// </summary>
        private Brush color = new BrushConverter().ConvertFromString("#FFF28700") as SolidColorBrush;
        public Brush Color
        {
            get { return color; }
            set { color = value; }
        }

        private System.Timers.Timer animationTimer;
        private int animationCycles;
        private double addingWidth;
        private void RectangleAnimation(Object source, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so all access to the rectangle is queued to
            // the UI dispatcher.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // animationCycles runs from 0 to cycles + 1, which gives cycles + 2 moves of
                // addingWidth; the tick after that takes the else branch.
                if (animationCycles <= cycles + 1)
                {
                    if (decreaseRectangle)
                    {
                        if (rectangleProgressbar.Width - addingWidth < 0) // width can't be lower than 0
                        {
                            rectangleProgressbar.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            rectangleProgressbar.Width -= addingWidth;
                        }
                    }
                    else
                    {
                        rectangleProgressbar.Width += addingWidth;
                    }
                    animationCycles++;
                }
                else
                {
                    // Snaps to exactly empty or full at the ends, so rounding in addingWidth
                    // leaves no gap there; steps in the middle keep the accumulated width.
                    if (currentStep == 1 && decreaseRectangle)
                    {
                        rectangleProgressbar.Width = 0;
                    }
                    else if (currentStep == steps && !decreaseRectangle)
                    {
                        rectangleProgressbar.Width = stepbarMaxWidth;
                    }
                    animationTimer.Stop();
                }
            }));
        }

        public void Continue()
        {
            decreaseRectangle = false;
            currentStep = currentStep + 1;
            Start();
        }

        public void Return()
        {
            // Start reads currentStep before it is decremented, so the shrink starts from the end
            // of the current step. When called on the UI thread, the queued ticks run afterwards
            // and see the decremented value.
            decreaseRectangle = true;
            Start();
            currentStep = currentStep - 1;
        }

        public void Start()
        {
            if (decreaseRectangle)
            {
                try
                {
                    // Example with width 100, 2 steps and step 2: 100 / 2 * 2 - 20 = 80, and 33
                    // ticks of about 0.9 px take it down to 50.
                    rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep) - 20;
                }
                catch
                {
                    rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps) - 20;
                }
            }
            else
            {
                // This uses integer division, so width 100 with 3 steps gives 33 per step. Going
                // to step 2, the bar starts at 33 * 2 - 33 + 20 = 53 and grows by 13 / 33 per tick
                // toward 66.
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep);
                rectangleProgressbar.Width = rectangleProgressbar.Width - stepbarMaxWidth / steps;
                rectangleProgressbar.Width = rectangleProgressbar.Width + 20;
            }
            rectangleProgressbar.Fill = color;
            rectangleProgressbar.Visibility = Visibility.Visible;
            // The start lies 20 inside the step, so a run of cycles + 2 ticks covers the step less
            // 20: 100 / 2 = 50, (50 - 20) / 33 is about 0.9 px per tick.
            addingWidth = (double)(stepbarMaxWidth / steps - 20) / (cycles + 2);

            animationCycles = 0;
            // Disposing the previous timer stops it raising further ticks before a new run takes
            // over the shared animationCycles and addingWidth.
            if (animationTimer != null) animationTimer.Dispose();
            animationTimer = new System.Timers.Timer(3); // after xx ms activate function
            animationTimer.Elapsed += new ElapsedEventHandler(RectangleAnimation);
            animationTimer.AutoReset = true;
            animationTimer.Enabled = true;
        }

        /// <summary>
        /// The parameters shape only the starting width, the increment and the fill, and the fields
        /// are left untouched. The tick handler therefore still decides direction and end snapping
        /// from the stored decreaseRectangle, currentStep and steps.
        /// </summary>
        public void Start(int steps, int currentStep, bool decreaseRectangle, Brush color)
        {
            if (decreaseRectangle)
            {
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep) - 20;
            }
            else
            {
                rectangleProgressbar.Width = Convert.ToInt32(stepbarMaxWidth / steps * currentStep);
                rectangleProgressbar.Width = rectangleProgressbar.Width - stepbarMaxWidth / steps;
                rectangleProgressbar.Width = rectangleProgressbar.Width + 20;
            }
            rectangleProgressbar.Fill = color;
            rectangleProgressbar.Visibility = Visibility.Visible;
            addingWidth = (double)(stepbarMaxWidth / steps - 20) / (cycles + 2);

            animationCycles = 0;
            if (animationTimer != null) animationTimer.Dispose();
            animationTimer = new System.Timers.Timer(3); // after xx ms activate function
            animationTimer.Elapsed += new ElapsedEventHandler(RectangleAnimation);
            animationTimer.AutoReset = true;
            animationTimer.Enabled = true;

        }

        private void rectangleProgressbar_Loaded(object sender, RoutedEventArgs e)
        {
            // The bar starts empty once loaded, whatever width the layout gave it.
            rectangleProgressbar.Width = 0;
        }
    }
}
