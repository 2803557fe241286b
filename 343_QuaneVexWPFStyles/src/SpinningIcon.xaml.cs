/*
 * Spins a single icon label by running the "spin" storyboard from the control's resources, with
 * the period taken from duration in milliseconds. The constructor starts the animation once the
 * XAML is loaded. Setting Duration writes the new period into the first child animation and begins
 * the storyboard again on the label. The icon, colour and size setters only restyle the label and
 * leave the animation running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaction logic for SpinningIcon.xaml
    /// </summary>
    public partial class SpinningIcon : UserControl
    {
        #region members

        private int duration = 1000;
        private string iconContent = "\xf021";
        private string iconColor = "#FF000000";
        private int iconSize = 28;

        #endregion

        #region constructor
        public SpinningIcon()
        {
            InitializeComponent();

            // Needs InitializeComponent first so that the "spin" resource and lblIcon exist;
            // FindResource throws if the resource is missing.
            Restart();
        }

        #endregion

        #region methods

        private void Restart()
        {
            // The storyboard's first child is cast to DoubleAnimation and its Duration is
            // overwritten with the current period on every call, e.g. the default 1000 becomes a
            // one-second Duration.
            Storyboard myStoryboard = (Storyboard)FindResource("spin");
            ((DoubleAnimation)myStoryboard.Children[0]).Duration = new Duration(TimeSpan.FromMilliseconds(duration));
            // Begins the storyboard on lblIcon, replacing a run already started there.
            myStoryboard.Begin(lblIcon);
        }

        #endregion 

        #region properties

        /// <summary>
        /// Sets the duration of one rotation in milliseconds
        /// </summary>
        public int Duration
        {
            get { return duration; }
            set
            {
                duration = value;
                // Restarts the animation so the new period applies at once.
                Restart();
            }
        }

        public string Icon
        {
            get { return iconContent; }
            set 
            { 
                iconContent = value;
                lblIcon.Content = value;
            }
        }

        public string IconColor
        {
            get { return iconColor; }
            set 
            { 
                iconColor = value;
                lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(iconColor);
            }
        }

        public int IconSize
        {
            get { return iconSize; }
            set 
            { 
                iconSize = value;
                lblIcon.FontSize = iconSize;
            }
        }

        #endregion
    }
}
