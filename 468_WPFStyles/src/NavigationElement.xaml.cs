/*
 * Navigation entry control whose properties write straight to parts named in its XAML. Title and
 * Icon set the content of the label and the icon, IsSelected shows or hides the rect_visible bar,
 * and IsDarkThemed and IconColor recolour those parts through BrushConverter. Mouse handlers on
 * gd_main show the bar when it is pressed and tint the background on hover, choosing the tint from
 * IsDarkThemed. Both IsDarkThemed and IconColor write the icon's Foreground, so whichever of them
 * is set last decides the icon colour.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for NavigationElement.xaml
    /// </summary>
    public partial class NavigationElement : UserControl
    {
        string title = string.Empty;
        string iconContent = string.Empty;
        /// <summary>
        /// This is only the getter's starting value; the icon's Foreground is not changed until
        /// IconColor is set.
        /// </summary>
        string iconColor = "#FFFFFFFF";
        bool isSelected = false;
        bool isDarkThemed = false;

        public NavigationElement()
        {
            InitializeComponent();
        }

        public string Title
        {
            set
            {
                this.title = value;
                this.label.Content = value;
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
                this.iconContent = value;
                this.icon.Content = value;
            }
            get
            {
                return this.iconContent;
            }
        }

        /// <summary>
        /// Hidden is used rather than Collapsed, so the bar keeps its layout space while
        /// unselected.
        /// </summary>
        public bool IsSelected
        {
            set
            {
                this.isSelected = value;
                if(this.isSelected)
                {
                    this.rect_visible.Visibility = Visibility.Visible;
                }
                else
                {
                    this.rect_visible.Visibility = Visibility.Hidden;
                }
            }
            get
            {
                return this.isSelected;
            }
        }

        /// <summary>
        /// Only the text colours differ between themes: dark gives the icon and label #FFEFE6E6,
        /// light gives #FFFFFFFF, and the bar fill is #FF2D2DB6 either way.
        /// </summary>
        public bool IsDarkThemed
        {
            set
            {
                this.isDarkThemed = value;
                if(this.isDarkThemed)
                {
                    this.icon.Foreground = (Brush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    this.label.Foreground = (Brush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    this.rect_visible.Fill = (Brush)new BrushConverter().ConvertFrom("#FF2D2DB6");
                }
                else
                {
                    this.icon.Foreground = (Brush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                    this.label.Foreground = (Brush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                    this.rect_visible.Fill = (Brush)new BrushConverter().ConvertFrom("#FF2D2DB6");
                }
            }
            get
            {
                return this.isDarkThemed;
            }
        }

        /// <summary>
        /// The string goes through BrushConverter, so it must be a colour it can parse, such as
        /// #FFFF0000 or a known colour name. Setting IsDarkThemed afterwards overwrites this
        /// colour.
        /// </summary>
        public string IconColor
        {
            set
            {
                this.iconColor = value;
                this.icon.Foreground = (Brush)new BrushConverter().ConvertFrom(this.iconColor);
            }
            get
            {
                return this.iconColor;
            }
        }

        /// <summary>
        /// This shows the bar but leaves isSelected unchanged, so IsSelected still reads false
        /// until it is set from outside.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.rect_visible.Visibility = Visibility.Visible;
        }

        private void gd_main_MouseEnter(object sender, MouseEventArgs e)
        {
            if(this.IsDarkThemed)
            {
                gd_main.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            }
            else
            {
                gd_main.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
            }
        }

        private void gd_main_MouseLeave(object sender, MouseEventArgs e)
        {
            // The background is cleared to transparent whatever the theme, which undoes either
            // hover tint.
            gd_main.Background = new SolidColorBrush(Colors.Transparent);
        }
    }
}
