/*
 * Navigation tile whose properties drive parts named in its XAML. Title and Icon fill lblTitle and
 * lblIcon, IsSelected toggles the selection canvas, the halo image and the grid background, and
 * IsActive switches both labels between their stored colours and grey. Hover handlers on the
 * selection canvas tint mainGrid only while the tile is active and unselected, so hovering never
 * replaces the selected background. The stored iconColor and titleColor are what IsActive
 * restores, so the colour setters and IsActive share that state.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for NavigationSquare.xaml
    /// </summary>
    public partial class NavigationSquare : UserControl
    {
        string title = string.Empty;

        string icon = string.Empty;

        /// <summary>
        /// This starts true, so hover tinting works before IsActive is ever set.
        /// </summary>
        bool isActive = true;

        bool isSelected = false;

        /// <summary>
        /// The value is kept so that setting IsActive to true can restore it after the grey
        /// inactive colour; it defaults to white.
        /// </summary>
        string iconColor = "#FFFFFFFF";

        string titleColor = "#FFFFFFFF";

        /// <summary>
        /// IsSelected and the hover handlers reuse this converter, while the other setters create
        /// their own.
        /// </summary>
        readonly BrushConverter brushConverter = new BrushConverter();

        public NavigationSquare()
        {
            InitializeComponent();
        }

        public string Title
        {
            set
            {
                this.title = value;
                this.lblTitle.Content = value;
            }
            get
            {
                return this.title;
            }
        }

        public string Icon
        {
            set
            {
                this.icon = value;
                this.lblIcon.Content = value;
            }
            get
            {
                return this.icon;
            }
        }

        /// <summary>
        /// Example: true shows canvasSelected and imageHaloGlow and paints mainGrid #FF3C3E5D;
        /// false hides both and paints it #FF3B3A3A.
        /// </summary>
        public bool IsSelected
        {
            set
            {
                this.isSelected = value;
                if (this.isSelected)
                {
                    this.canvasSelected.Visibility = Visibility.Visible;
                    this.imageHaloGlow.Visibility = Visibility.Visible;
                    this.mainGrid.Background = (Brush)this.brushConverter.ConvertFromString("#FF3C3E5D");
                }
                else
                {
                    this.canvasSelected.Visibility = Visibility.Hidden;
                    this.imageHaloGlow.Visibility = Visibility.Hidden;
                    this.mainGrid.Background = (Brush)this.brushConverter.ConvertFromString("#FF3B3A3A");
                }
            }
            get
            {
                return this.isSelected;
            }
        }

        /// <summary>
        /// Inactive greys both labels to #FF6D6D6D. Active reapplies iconColor and titleColor,
        /// including any changes the colour setters made in the meantime.
        /// </summary>
        public bool IsActive
        {
            set
            {
                this.isActive = value;
                if (this.isActive)
                {
                    this.lblIcon.Foreground = (Brush)new BrushConverter().ConvertFrom(this.iconColor);
                    this.lblTitle.Foreground = (Brush)new BrushConverter().ConvertFrom(this.titleColor);
                }
                else
                {
                    this.lblIcon.Foreground = (Brush)new BrushConverter().ConvertFrom("#FF6D6D6D");
                    this.lblTitle.Foreground = (Brush)new BrushConverter().ConvertFrom("#FF6D6D6D");
                }
            }
            get
            {
                return this.isActive;
            }
        }

        /// <summary>
        /// The colour applies at once even when the tile is inactive, so an inactive tile shows it
        /// until IsActive is set again.
        /// </summary>
        public string IconColor
        {
            set
            {
                this.iconColor = value;
                this.lblIcon.Foreground = (Brush)new BrushConverter().ConvertFrom(this.iconColor);
            }
            get
            {
                return this.iconColor;
            }
        }

        public string TitleColor
        {
            set
            {
                this.titleColor = value;
                this.lblTitle.Foreground = (Brush)new BrushConverter().ConvertFrom(this.titleColor);
            }
            get
            {
                return this.titleColor;
            }
        }

        /// <summary>
        /// The tint is skipped when the tile is selected, which keeps the selected background, and
        /// when it is inactive, so an inactive tile gives no hover feedback.
        /// </summary>
        private void canvasSelectionField_MouseEnter(object sender, MouseEventArgs e)
        {
            if(!this.isSelected && this.isActive)
                this.mainGrid.Background = (Brush) this.brushConverter.ConvertFromString("#FF434554");
        }

        /// <summary>
        /// This leaves the background transparent rather than the #FF3B3A3A that setting IsSelected
        /// to false paints, so after one hover the unselected background looks different.
        /// </summary>
        private void canvasSelectionField_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!this.isSelected && this.isActive)
                this.mainGrid.Background = (Brush) Brushes.Transparent;
        }

        private void canvasSelectionField_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
        }
    }
}
