using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneVex.WPFStyles.UserControls
{
    /// <summary>
    /// The control that SEFlyout and Flyout wrap: the flyout holds the wrapped content, is shown and
    /// hidden, remembers a close by the user, may close itself when the mouse leaves (AutoClose), and is
    /// placed relative to the owner control with a distance offset (negative = above the owner) and,
    /// with distance measuring, a switch distance.
    /// </summary>
    public partial class SEFlyoutControl : UserControl
    {
        public bool isVisible;
        public bool hasBeenManuallyClosed;

        public bool AutoClose { get; set; }

        public SEFlyoutControl()
        {
            InitializeComponent();
        }

        public void show()
        {
            Visibility = Visibility.Visible;
            isVisible = true;
            hasBeenManuallyClosed = false;
        }

        public void hide()
        {
            Visibility = Visibility.Collapsed;
            isVisible = false;
        }

        /// <summary>
        /// Places the flyout distanceOverObject pixels from the top of its owner (negative: above it).
        /// </summary>
        public void setFlyout(UIElement owner, int distanceOverObject)
        {
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(0, distanceOverObject, 0, 0);
        }

        /// <summary>
        /// Like setFlyout, but measures where the owner sits in its window: an owner whose top lies
        /// less than distanceSwitch pixels down gets the flyout below it instead of above it.
        /// </summary>
        public void setFlyoutWithDistanceMeasure(UIElement owner, int distanceOverObject, int distanceSwitch)
        {
            int offset = distanceOverObject;
            Window window = owner == null ? null : Window.GetWindow(owner);
            if (window != null && owner is Visual visual && distanceOverObject < 0)
            {
                double top = visual.TransformToAncestor(window).Transform(new Point(0, 0)).Y;
                if (top < distanceSwitch)
                {
                    offset = (int)owner.RenderSize.Height;
                }
            }
            setFlyout(owner, offset);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            hasBeenManuallyClosed = true;
            hide();
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (AutoClose)
            {
                hide();
            }
        }
    }
}
