/*
 * Wraps a label and an icon in a bordered grid and exposes plain CLR properties whose setters
 * write straight to the named XAML elements, with colours given as strings parsed by
 * BrushConverter. The colour strings are kept in fields so later setters can build new brushes
 * from them: IsActive switches between the normal and disabled colours, and IsDarkThemed paints
 * both foregrounds with one dark colour. The two mouse handlers paint and clear a hover background
 * only while the button is active, choosing the light or dark hover colour from the theme flag.
 * Several setters write the same foregrounds, so whichever of TitleColor, IconColor, IsActive and
 * IsDarkThemed is set last decides what is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Textbutton with icon next to it. see AlarmDetailPage of QuaneVex3 2.0 for usage example.
    /// Current application is at OnlineAbsenceMessage
    /// </summary>
    public partial class ButtonWithFAIcon : UserControl
    {
        #region constructor
        public ButtonWithFAIcon()
        {
            // Must run before any property setter, because every setter writes to the named
            // elements it creates; attributes set on an instance in markup are applied after this
            // constructor returns.
            InitializeComponent();
        }
        #endregion

        #region event handlers
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Inactive buttons get no hover colour, so the grid keeps whatever background it had.
            if (isActive)
            {
                if ( isDarkThemed )
                {
                    // The hover string is parsed on each enter, so a string the converter cannot
                    // parse throws here rather than when HoverColorDark or HoverColor was set,
                    // since those setters only store the value.
                    mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(hoverColorDark);
                }
                else
                {
                    mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(hoverColor);
                }
            }            
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (isActive)
            {
                // Resets to Transparent rather than to a saved value, so after any hover on an
                // active button the grid background is transparent.
                mainGrid.Background = Brushes.Transparent; 
            }
        }
        #endregion

        #region members
        private bool switchElementPositions = false;
        private bool isDarkThemed = false;
        private string title = string.Empty;
        /// <summary>
        /// Colours are #AARRGGBB strings; each normal and disabled pair feeds IsActive, which picks
        /// one of the two.
        /// </summary>
        private string titleColor = "#FF000000";
        private string titleDisabledColor = "#FF5F5F5F";
        private string iconContent = string.Empty;
        private string iconColor = "#FF000000";
        private string iconDisabledColor = "#FF5F5F5F";

        /// <summary>
        /// Used for both icon and title when IsDarkThemed is true; no separate dark title colour
        /// exists.
        /// </summary>
        private string iconColorDark = "#FFEFE6E6";

        /// <summary>
        /// Read only by Grid_MouseEnter, so a change here takes effect on the next hover.
        /// </summary>
        private string hoverColor = "#FFE4E4E4";
        private string hoverColorDark = "#FF626262";

        private int borderThickness = 2;

        private string borderColor = "#FF808080";

        /// <summary>
        /// Gates the hover handlers as well as choosing the foreground colours.
        /// </summary>
        private bool isActive = true;
        #endregion

        #region properties
        /// <summary>
        /// Sets the button title
        /// </summary>
        public string Title
        {
            get { return title; }
            set 
            {
                title = value;
                label.Content = value;
            }
        }

        /// <summary>
        /// Sets the title color.
        /// </summary>
        public string TitleColor
        {
            get
            {
                return titleColor;
            }
            set
            {
                titleColor = value;
                // Applied at once even if the button is inactive or dark themed, replacing the
                // disabled or dark colour until IsActive or IsDarkThemed is set again.
                label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(titleColor);
            }
        }

        /// <summary>
        /// Sets the Hover Color.
        /// </summary>
        public string HoverColor
        {
            get
            {
                return hoverColor;
            }
            set
            {
                // Only stored; the brush is built on the next mouse enter.
                hoverColor = value;
            }
        }

        /// <summary>
        /// Sets the Hover Color DarkTheme.
        /// </summary>
        public string HoverColorDark
        {
            get
            {
                return hoverColorDark;
            }
            set
            {
                hoverColorDark = value;
            }
        }

        /// <summary>
        /// Sets the icon
        /// </summary>
        public string Icon
        {
            get
            {
                return iconContent;
            }
            set
            {
                iconContent = value;
                icon.Content = value;
            }
        }

        /// <summary>
        /// Sets the icon color
        /// </summary>
        public string IconColor
        {
            get
            {
                return iconColor;
            }
            set
            {
                iconColor = value;
                icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(iconColor);
            }
        }

        /// <summary>
        /// Sets if the button is active. In inActive, title and icon are gray
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                // Builds both foregrounds from the stored strings without looking at isDarkThemed,
                // so setting this after IsDarkThemed replaces the dark colour.
                if (isActive)
                {
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(titleColor);
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(iconColor);
                }
                else
                {
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(titleDisabledColor);
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(iconDisabledColor);
                }
            }
        }

        /// <summary>
        /// Set the border width
        /// </summary>
        public int BorderWidth
        {
            get { return borderThickness; }
            set
            {
                borderThickness = value;
                // The same thickness is used on all four sides.
                border.BorderThickness = new Thickness(borderThickness);
            }
        }

        /// <summary>
        /// Set the board color
        /// </summary>
        public string BorderColor
        {
            get
            {
                return borderColor;
            }
            set
            {
                borderColor = value;
                border.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(borderColor);
            }
        }

        /// <summary>
        /// Sets if the icon comes after the title
        /// </summary>
        public bool SwitchElementPositions
        {
            get { return switchElementPositions; }
            set
            {
                switchElementPositions = value;
                // True moves the icon to column 0 and the left-aligned title to column 1, with
                // column1 fixed at 20 and column2 at 0.5 star; false swaps both the columns and
                // the widths and right-aligns the title, so the text sits next to the icon either
                // way.
                if (switchElementPositions)
                {
                    column1.Width = new GridLength(20);
                    column2.Width = new GridLength(0.5, GridUnitType.Star);
                    label.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumn(icon, 0);
                    Grid.SetColumn(label, 1);
                }
                else
                {
                    column1.Width = new GridLength(0.5, GridUnitType.Star);
                    column2.Width = new GridLength(20);
                    label.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetColumn(icon, 1);
                    Grid.SetColumn(label, 0);
                }
            }
        }

        /// <summary>
        /// Decides if it is dark theme
        /// </summary>
        public bool IsDarkThemed
        {
            get { return isDarkThemed; }
            set { isDarkThemed = value;
                // Dark mode paints title and icon with iconColorDark, and light mode paints both
                // with iconColor, so TitleColor is not reapplied here and the disabled colours are
                // overwritten even while IsActive is false.
                if (isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColorDark);
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColorDark);
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColor);
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColor);
                } 
            }
        }
        #endregion
    }
}
