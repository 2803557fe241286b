using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Timers;

namespace ErrorReportV2.UserControls.DesignElements
{
    /// <summary>
    /// Step bar user element showing the progress through the steps
    /// </summary>
    public partial class Stepbar : UserControl
    {
        /// <summary>
        /// Every setting is read only in RectangleProgressbar_Loaded, so it must be set before the
        /// rectangle loads. Steps is a divisor there, and zero throws DivideByZeroException.
        /// </summary>
        private int steps = 2;
        private int currentStep = 0;
        private int progressBarWidth = 0;
        private bool decreaseRectangle = false;
        private Brush color;
        System.Timers.Timer animationTimer = null;
        private int animationCycles = 0;
        private int addingWidth = 0;

        /// <summary>
        /// Initializes the step bar
        /// </summary>
        public Stepbar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Current step in the steps list.
        /// </summary>
        public int CurrentStep {

            get
            {
                return currentStep;
            }

            set
            {
                currentStep = value;
            }
        }

        
        /// <summary>
        /// Configure count of steps
        /// </summary>
        public int Steps {

            get
            {
                return steps;
            }

            set
            {
                steps = value;
            }
        }

        /// <summary>
        /// Configure width of the progressbar
        /// </summary>
        public int ProgressBarWidth {

            get
            {
                return progressBarWidth;
            }

            set
            {
                progressBarWidth = value;
            }
        }

        /// <summary>
        /// Decrease or increase aniamtion.
        /// </summary>
        public bool DecreaseRectangle {

            get
            {
                return decreaseRectangle;
            }

            set
            {
                decreaseRectangle = value;
            }
        }

        /// <summary>
        /// Configure color of the progressbar
        /// </summary>
        public Brush Color {

            get
            {
                return color;
            }

            set
            {
                color = value;
            }
        }

        /// <summary>
        /// Animate progressbar
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void RectangleAnimation(object source, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a pool thread, so rectangle changes must go
            // through the Dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => {
                // Cycles 0 to 31 give 32 moves of addingWidth, roughly one step. For example, step
                // 100 gives addingWidth 3 and 96 pixels in total.
                if (animationCycles <= 31)
                {
                    if (decreaseRectangle)
                    {
                        // A negative Width is not allowed, so the bar is hidden instead of
                        // shrinking below zero.
                        if ((rectangleProgressbar.Width - addingWidth) < 0)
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
                else
                {
                    animationTimer.Stop();

                    // On the last step the bar gets 25 extra pixels after the animation.
                    if (currentStep == steps)
                    {
                        rectangleProgressbar.Width = rectangleProgressbar.Width + 25;
                    }
                }                
            }));
        }

        /// <summary>
        /// Starts load animation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RectangleProgressbar_Loaded(object sender, RoutedEventArgs e)
        {
            // If the ProgressBar decreases, current step isn't finished and set width to finished step
            if (decreaseRectangle)
            {
                // Integer division runs before the multiply. For example, 100 / 3 * 2 gives 66,
                // not 67.
                rectangleProgressbar.Width = Convert.ToInt32(progressBarWidth / steps * currentStep);
            }
            // If the ProgressBar increases, current step is finished and set width to finished step
            else
            {
                // CurrentStep must be at least 1 here. Zero gives a negative starting width.
                rectangleProgressbar.Width = Convert.ToInt32(progressBarWidth / steps * (currentStep - 1));
            }

            // Set the progressbar color
            rectangleProgressbar.Fill = color;
            // Whole pixels per cycle. For example, 600 / 4 / 30 = 5. A step narrower than 30
            // pixels gives 0, and the bar does not move.
            addingWidth = (progressBarWidth / steps) / 30;
            // This is reset so that each load runs the full set of cycles.
            animationCycles = 0;

            // Set options for the timer
            animationTimer = new System.Timers.Timer(3); // 3 ms after each cycle
            animationTimer.Elapsed += new System.Timers.ElapsedEventHandler(RectangleAnimation);
            animationTimer.AutoReset = true;
            animationTimer.Enabled = true;
        }
    }
}
