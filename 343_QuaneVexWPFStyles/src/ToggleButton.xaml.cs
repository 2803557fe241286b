/*
 * A switch-style user control that keeps an inner checkable button, toggleBtn, in step with the
 * IsOn dependency property and repaints a set of named shapes to show on/off and active/inactive.
 * IsOn changes, the constructor and a left-button press all lead to ColorChangeOnClick, which
 * picks the caption, swaps which shapes are visible and animates Dot along Canvas.Left. IsActive
 * leads to ColorChangeIsActive, which recolors the same shapes and hides and disables toggleBtn
 * when inactive. OnContent and OffContent replace the built-in captions; their change handlers
 * write the label only when the text matches the current checked state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für ToggleButton.xaml
    /// </summary>
    public partial class ToggleButton : UserControl
    {
        public ToggleButton()
        {
                InitializeComponent();
                // The registered metadata gives no default, so WPF uses false; setting true is a
                // change and raises IsOnPropertyChangedHandler, which already sets toggleBtn and
                // runs ColorChangeOnClick, so the steps below repeat that work.
                this.SetValue(IsOnProperty, true);
                // Likewise raises IsActivePropertyChangedHandler, which runs
                // ColorChangeIsActive(true) before the explicit call further down.
                this.SetValue(IsActiveProperty, true);

                // Get Content
                if ((string)GetValue(OnContentProperty) != null)
                    this.lblState.Content = (string)GetValue(OnContentProperty);

                if ((bool)GetValue(IsOnProperty))
                    this.toggleBtn.IsChecked = true;
                else
                    this.toggleBtn.IsChecked = false;

                // Draws the checked state just set: "On" caption, visible track, and the dot
                // animation toward the right.
                ColorChangeOnClick();

                // IsActive was set to true above, so this takes the active branch and applies the
                // enabled palette.
                if ((bool)GetValue(IsActiveProperty))
                    ColorChangeIsActive(true);
                else
                    ColorChangeIsActive(false);
        }

        #region Variables

        /// <summary>
        /// Selects the built-in caption text that ColorChangeOnClick writes before any OnContent or
        /// OffContent override.
        /// </summary>
        public enum Languages
        {
            German,
            Dutch,
            English
        }
        /// <summary>
        /// English by default, which gives the captions "On" and "Off".
        /// </summary>
        private Languages language = Languages.English;
        private Languages DisplayLanguage
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// One storyboard per direction, reused across calls; ColorChangeOnClick adds an animation
        /// to it and registers it in userControl.Resources the first time it runs.
        /// </summary>
        private Storyboard ToggleSwitchSbOn = new Storyboard();
        private Storyboard ToggleSwitchSbOff = new Storyboard();

        /// <summary>
        /// EnabledMainColor paints the off-state outline and dot; EnabledSideColor fills the
        /// on-state track.
        /// </summary>
        private Brush EnabledMainColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF333333");
        private Brush EnabledSideColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0063B1");

        private Brush DisabledMainColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFC2C2C2");

        /// <summary>
        /// Hover tint for the on-track; MouseLeaveMainColor below holds the same color string as
        /// EnabledSideColor, so leaving restores the normal track color.
        /// </summary>
        private Brush MouseEnterMainColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF4D92C8");

        private Brush MouseLeaveMainColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0063B1");

        /// <summary>
        /// Static, so the value is shared by every ToggleButton instance. The content change
        /// handlers read the instance's own property values, not these fields.
        /// </summary>
        private static string onContent = "";
        private static string offContent = "";
        #endregion

        #region Properties

        // IsOn-Properties
        public static readonly DependencyProperty IsOnProperty =
                DependencyProperty.Register("IsOn", typeof(bool), typeof(ToggleButton),
                new UIPropertyMetadata(new PropertyChangedCallback(IsOnPropertyChangedHandler)));
        /// <summary>
        /// Keeps toggleBtn.IsChecked equal to the new IsOn value and redraws; WPF calls it only on
        /// a real change, so assigning the current value does not reach here.
        /// </summary>
        public static void IsOnPropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Set bound variable
            if ((bool)e.NewValue)
                ((ToggleButton)sender).toggleBtn.IsChecked = true;
            else
                ((ToggleButton)sender).toggleBtn.IsChecked = false;

            ((ToggleButton)sender).ColorChangeOnClick();
        }

        /// <summary>
        /// Write-only; the state is read back through IsChecked. The setter repeats the handler's
        /// work after SetValue, so a real change runs ColorChangeOnClick twice and an unchanged
        /// value runs it once.
        /// </summary>
        public bool IsOn
        {
            set
            {
                this.SetValue(IsOnProperty, value);

                // Set bound variable
                if ((bool)GetValue(IsOnProperty))
                    toggleBtn.IsChecked = true;
                else
                    toggleBtn.IsChecked = false;

                ColorChangeOnClick();
            }
        }

        /// <summary>
        /// Reads toggleBtn directly rather than the IsOn property; .Value throws if the inner
        /// button's IsChecked is null.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return toggleBtn.IsChecked.Value;
            }
        }

        /// <summary>
        /// Plain CLR wrapper over lblState.Visibility, so it cannot be a binding or style target.
        /// </summary>
        public Visibility TitleVisibility
        {
            get
            {
                return lblState.Visibility;
            }
            set
            {
                lblState.Visibility = value;
            }
        }

        // OnContent-Properties
        public static readonly DependencyProperty OnContentProperty =
            DependencyProperty.Register("OnContent", typeof(string), typeof(ToggleButton),
            new UIPropertyMetadata(new PropertyChangedCallback(OnContentPropertyChangedHandler)));
        /// <summary>
        /// Fires only when the value actually changes, and it writes the text only while the
        /// switch is on.
        /// </summary>
        public static void OnContentPropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Comparing with true treats a null (indeterminate) IsChecked as not on.
            if (((ToggleButton)sender).toggleBtn.IsChecked == true && e.NewValue != null)
                ((ToggleButton)sender).lblState.Content = (string)e.NewValue;
        }

        public string OnContent
        {
            get { return (string)GetValue(OnContentProperty); }
            set
            {
                // The static field is written before SetValue, which triggers the
                // handler.
                onContent = value;
                this.SetValue(OnContentProperty, value);
            }
        }

        // OffContent-Properties
        public static readonly DependencyProperty OffContentProperty =
        DependencyProperty.Register("OffContent", typeof(string), typeof(ToggleButton),
        new UIPropertyMetadata(new PropertyChangedCallback(OffContentPropertyChangedHandler)));
        /// <summary>
        /// Mirror of the OnContent handler: writes the label only while toggleBtn is unchecked
        /// (false, not null) and the new text is non-null.
        /// </summary>
        public static void OffContentPropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (((ToggleButton)sender).toggleBtn.IsChecked == false && e.NewValue != null)
                ((ToggleButton)sender).lblState.Content = (string)e.NewValue;
        }
        public string OffContent
        {
            get { return (string)GetValue(OffContentProperty); }
            set
            {
                // Same ordering as OnContent: the field is written before SetValue
                // triggers the handler.
                offContent = value;
                this.SetValue(OffContentProperty, value);
            }
        }

        // IsActive-Properties
        public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(ToggleButton),
        new UIPropertyMetadata(new PropertyChangedCallback(IsActivePropertyChangedHandler)));
        /// <summary>
        /// Recolors for the new active flag; ColorChangeIsActive reads the checked state to choose
        /// the dot color.
        /// </summary>
        public static void IsActivePropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ToggleButton)sender).ColorChangeIsActive((bool)e.NewValue);
        }

        /// <summary>
        /// The setter calls ColorChangeIsActive after SetValue as well, so a real change recolors
        /// twice with the same result.
        /// </summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set
            {
                this.SetValue(IsActiveProperty, value);
                ColorChangeIsActive(value);
            }
        }

        /// <summary>
        /// Paints the off-state outline (border rectangles, off ellipses) and the on-track
        /// (Rectangle, side ellipses) from the enabled or disabled palette; the dot is white when
        /// checked and takes the outline color when unchecked.
        /// </summary>
        private void ColorChangeIsActive(bool value)
        {
            if (value)
            {
                RectangleUpperBorder.Fill = EnabledMainColor;
                RectangleBottomBorder.Fill = EnabledMainColor;
                EllipseLeftOff.Stroke = EnabledMainColor;
                EllipseRightOff.Stroke = EnabledMainColor;
                if(this.toggleBtn.IsChecked == false)
                    Dot.Fill = EnabledMainColor;
                else
                    Dot.Fill = Brushes.White;

                // Active label text is black; the inactive branch grays it with DisabledMainColor.
                lblState.Foreground = Brushes.Black;

                Rectangle.Fill = EnabledSideColor;
                EllipseLeft.Fill = EnabledSideColor;
                EllipseRight.Fill = EnabledSideColor;
                toggleBtn.Visibility = Visibility.Visible;
                toggleBtn.IsEnabled = true;
            }
            else
            {
                RectangleUpperBorder.Fill = DisabledMainColor;
                RectangleBottomBorder.Fill = DisabledMainColor;
                EllipseLeftOff.Stroke = DisabledMainColor;
                EllipseRightOff.Stroke = DisabledMainColor;
                if (this.toggleBtn.IsChecked == false)
                    Dot.Fill = DisabledMainColor;
                else
                    Dot.Fill = Brushes.White;

                lblState.Foreground = DisabledMainColor;

                Rectangle.Fill = DisabledMainColor;
                EllipseLeft.Fill = DisabledMainColor;
                EllipseRight.Fill = DisabledMainColor;
                // Hidden keeps toggleBtn's layout space, unlike Collapsed, while IsEnabled false
                // stops it taking input.
                toggleBtn.Visibility = Visibility.Hidden;
                toggleBtn.IsEnabled = false;
            }
        }
        #endregion


        /// <summary>
        /// Branches on toggleBtn.IsChecked as it is at the moment of the call: false draws the off
        /// state, true the on state, null writes "Fail". Each branch writes the language caption
        /// first, then lets a non-null OffContent or OnContent replace it.
        /// </summary>
        private void ColorChangeOnClick()
        {
            if (this.toggleBtn.IsChecked == false)
            {
                switch (language)
                {
                    case Languages.German:
                        lblState.Content = "Aus";
                        break;
                    case Languages.English:
                        lblState.Content = "Off";
                        break;
                    case Languages.Dutch:
                        lblState.Content = "Aus";
                        break;
                }

                // Get Content
                if ((string)GetValue(OffContentProperty) != null)
                    this.lblState.Content = (string)GetValue(OffContentProperty);


                #region Animation || Move dot to the left
                // Storyboard duration matches the 200 ms animation so the board ends when the dot
                // arrives.
                ToggleSwitchSbOn.Duration = new Duration(TimeSpan.FromMilliseconds(200));
                // With a canvas 100 wide, Canvas.Left goes from 50 to 25.
                DoubleAnimation da1On = new DoubleAnimation(canvas.Width - 50, canvas.Width - 75, TimeSpan.FromMilliseconds(200));           //From right:centered -> left
            Storyboard.SetTarget(da1On, Dot);
                Storyboard.SetTargetProperty(da1On, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da1On, Dot.Name);
                ToggleSwitchSbOn.Children.Add(da1On);

                // Off state shows the outline shapes and collapses the on-track; the true branch
                // does the reverse, so only one set is visible.
                RectangleCover.Visibility = Visibility.Visible;
                RectangleUpperBorder.Visibility = Visibility.Visible;
                RectangleBottomBorder.Visibility = Visibility.Visible;
                EllipseLeftOff.Visibility = Visibility.Visible;
                EllipseRightOff.Visibility = Visibility.Visible;

                // The dot follows IsActive so an inactive off switch shows a gray dot instead of
                // the dark one.
                if ((bool)GetValue(IsActiveProperty))
                    Dot.Fill= EnabledMainColor;
                else
                    Dot.Fill = DisabledMainColor;

                Rectangle.Visibility = Visibility.Collapsed;
                EllipseLeft.Visibility = Visibility.Collapsed;
                EllipseRight.Visibility = Visibility.Collapsed;

                // ResourceDictionary.Add throws on a duplicate key, so the check registers each
                // storyboard only once across repeated calls.
                if (!this.userControl.Resources.Contains("ToggleSwitchSbOn"))
                {
                    this.userControl.Resources.Add("ToggleSwitchSbOn", this.ToggleSwitchSbOn);
                }
                ToggleSwitchSbOn.Begin();
                #endregion
            }
            else if (this.toggleBtn.IsChecked == true)
            {
                switch (language)
                {
                    case Languages.German:
                        this.lblState.Content = "Ein";
                        break;
                    case Languages.English:
                        this.lblState.Content = "On";
                        break;
                    case Languages.Dutch:
                        lblState.Content = "Aus";
                        break;
                }

                // Get Content
                if ((string)GetValue(OnContentProperty) != null)
                    this.lblState.Content = (string)GetValue(OnContentProperty);

                #region Animation || Move dot to the right

                ToggleSwitchSbOff.Duration = new Duration(TimeSpan.FromMilliseconds(200));
                // With a canvas 100 wide, Canvas.Left goes from 25 to 50, reversing the off-state
                // move.
                DoubleAnimation da1Off = new DoubleAnimation(canvas.Width - 75, canvas.Width - 50, TimeSpan.FromMilliseconds(200));         //From left -> right:centered
            Storyboard.SetTarget(da1Off, Dot);
                Storyboard.SetTargetProperty(da1Off, new PropertyPath("(Canvas.Left)"));
                Storyboard.SetTargetName(da1Off, Dot.Name);
                ToggleSwitchSbOff.Children.Add(da1Off);

                RectangleCover.Visibility = Visibility.Collapsed;
                RectangleUpperBorder.Visibility = Visibility.Collapsed;
                RectangleBottomBorder.Visibility = Visibility.Collapsed;
                EllipseLeftOff.Visibility = Visibility.Collapsed;
                EllipseRightOff.Visibility = Visibility.Collapsed;

                // In the on state the dot is white on the colored track whatever IsActive is.
                Dot.Fill = Brushes.White;

                Rectangle.Visibility = Visibility.Visible;
                EllipseLeft.Visibility = Visibility.Visible;
                EllipseRight.Visibility = Visibility.Visible;

                if (!this.userControl.Resources.Contains("ToggleSwitchSbOff"))
                {
                    this.userControl.Resources.Add("ToggleSwitchSbOff", this.ToggleSwitchSbOff);
                }
                ToggleSwitchSbOff.Begin();
                #endregion
            }
            else
                lblState.Content = "Fail";
        }

        /// <summary>
        /// Redraws from toggleBtn's checked state as it stands when the preview event arrives.
        /// </summary>
        private void ToggleButton_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ColorChangeOnClick();
        }

        /// <summary>
        /// Shows OnContent after loading when the switch is on; the Off caption set earlier
        /// stays while it is off.
        /// </summary>
        private void userControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Get Content
            if (this.toggleBtn.IsChecked == true && (string)GetValue(OnContentProperty) != null)
                this.lblState.Content = (string)GetValue(OnContentProperty);
        }

        /// <summary>
        /// While checked, lightens the on-track; while unchecked, paints the outline and dot in
        /// EnabledMainColor.
        /// </summary>
        private void toggleBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if(toggleBtn.IsChecked == true)
            {
                Rectangle.Fill = MouseEnterMainColor;
                EllipseLeft.Fill = MouseEnterMainColor;
                EllipseRight.Fill = MouseEnterMainColor;
            }
            else if(toggleBtn.IsChecked == false)
            {
                RectangleUpperBorder.Fill = EnabledMainColor;
                RectangleBottomBorder.Fill = EnabledMainColor;
                EllipseLeftOff.Stroke = EnabledMainColor;
                EllipseRightOff.Stroke = EnabledMainColor;
                Dot.Fill = EnabledMainColor;
            }
        }

        /// <summary>
        /// While checked, restores the track color; while unchecked, paints the outline and dot
        /// black rather than EnabledMainColor.
        /// </summary>
        private void toggleBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            if (toggleBtn.IsChecked == true)
            {
                Rectangle.Fill = MouseLeaveMainColor;
                EllipseLeft.Fill = MouseLeaveMainColor;
                EllipseRight.Fill = MouseLeaveMainColor;
            }
            else if (toggleBtn.IsChecked == false)
            {
                RectangleUpperBorder.Fill = Brushes.Black;
                RectangleBottomBorder.Fill = Brushes.Black;
                EllipseLeftOff.Stroke = Brushes.Black;
                EllipseRightOff.Stroke = Brushes.Black;
                Dot.Fill = Brushes.Black;
            }
        }
    }
}
