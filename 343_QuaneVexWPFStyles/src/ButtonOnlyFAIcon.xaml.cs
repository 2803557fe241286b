/*
 * Draws an icon button whose glyph colour follows three states: normal, hover and inactive, each
 * with a light and a dark colour where one is defined. Colours are kept as strings and turned into
 * brushes with BrushConverter each time they are applied, so the icon's Foreground always reflects
 * the last setter or mouse event that ran. Mouse handlers and the public hover methods only
 * recolour while the control is active; IsActive and IsDarkThemed reset the colour for the new
 * state. Setters write straight to the named parts, so they only work after InitializeComponent
 * has created them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaction logic for ButtonOnlyFAIcon.xaml
    /// </summary>
    public partial class ButtonOnlyFAIcon :UserControl
    {
        #region Variables
        /// <summary>
        /// Mirrors the text shown in the icon part; it starts empty, so no glyph appears until Icon
        /// is set.
        /// </summary>
        private string iconContent = string.Empty;
        /// <summary>
        /// All colour strings must be in a form BrushConverter can parse, such as "#AARRGGBB" with
        /// alpha first; an unparsable value throws when applied.
        /// </summary>
        private string iconColor = "#FF000000";
        private string iconColorDark = "#FFEFE6E6";
        private string hoverColor = "#FF999999";
        /// <summary>
        /// Has no setter, so the dark hover colour always keeps this value.
        /// </summary>
        private string hoverColorDark = "#FF626262";
        private int borderThickness = 2;
        private string borderColor = "#FF808080";
        private string inactiveColor = "#FFB8B8B8";
        /// <summary>
        /// Gates every hover recolour; while false, mouse enter and leave leave the inactive colour
        /// in place.
        /// </summary>
        private Boolean isActive = true;
        private int iconSize = 14;
        /// <summary>
        /// Chooses between the light and dark variant whenever a normal or hover colour is applied.
        /// </summary>
        private Boolean isDarkThemed = false;
        #endregion

        #region Init
        public ButtonOnlyFAIcon()
        {
            InitializeComponent();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Wired from the markup; with isActive true and the light theme it paints the glyph
        /// "#FF999999".
        /// </summary>
        private void MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isActive)
            {
                if (isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(hoverColorDark));
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(hoverColor));
                }
            }
        }

        /// <summary>
        /// Same recolouring as the mouse-enter handler, for callers that need to show hover without
        /// a mouse event, such as when a parent element is hovered.
        /// </summary>
        public void enterHoverMode()
        {
            if (isActive)
            {
                if (isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(hoverColorDark));
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(hoverColor));
                }
            }
        }

        /// <summary>
        /// Restores the normal colour for the current theme, e.g. "#FFEFE6E6" when dark themed.
        /// </summary>
        private void MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isActive)
            {
                if (isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(iconColorDark));
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(iconColor));
                }
            }
        }

        /// <summary>
        /// Public twin of the mouse-leave handler, restoring the normal colour while active.
        /// </summary>
        public void exitHoverMode()
        {
            if (isActive)
            {
                if (isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(iconColorDark));
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(iconColor));
                }
            }
        }
        public string Icon
        {
            get
            {
                return iconContent;
            }
            set
            {
                // Stores the value and also pushes it into the icon part's Content, so the glyph
                // changes at once.
                iconContent = value; icon.Content = value;

            }

        }
        public string IconColor
        {
            get
            {
                return iconColor;
            }
            set
            {
                // Applies the light colour immediately, whatever the theme or active state; in
                // dark theme the next hover exit switches back to the dark colour.
                iconColor = value; icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(iconColor));
            }

        }
        public string InactiveColor
        {
            get
            {
                return inactiveColor;
            }
            set
            {
                // Paints the icon with the inactive colour at once, even while the control is
                // active, until the next state change or hover exit.
                inactiveColor = value; icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(inactiveColor));
            }

        }

        public string HoverColor
        {
            get
            {
                return hoverColor;
            }
            set
            {
                // Only stored; the new colour is seen on the next hover in light theme.
                hoverColor = value;
            }

        }


        public int BorderWidth
        {
            get
            {
                return borderThickness;
            }
            set
            {
                borderThickness = value;
                // The same width is used on all four sides of the border part.
                border.BorderThickness = new Thickness(borderThickness);

            }

        }
        public string BorderColor
        {
            get
            {
                return borderColor;
            }
            set
            {
                borderColor = value;
                border.BorderBrush = (SolidColorBrush)(new BrushConverter().ConvertFromString(borderColor));
            }

        }
        public Boolean IsActive
        {
            get
            {
                return isActive;
            }
            // Disabling both the icon part and the control itself stops hit testing, so no hover
            // recolour happens while inactive.
            set
            {
                // The colour is reset to the icon colour that matches the current theme.
                isActive = value;
                if (IsActive)
                {

                    icon.IsEnabled = true;
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(isDarkThemed ? iconColorDark : iconColor));
                    this.IsEnabled = true;

                }
                else
                {

                    icon.IsEnabled = false;
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFromString(inactiveColor));
                    this.IsEnabled = false;
                }
            }
        }

        public int IconSize
        {
            set
            {

                // The cast changes nothing for an int; the value becomes the icon part's FontSize
                // in device-independent units.
                iconSize = (int)(value);
                icon.FontSize = iconSize;
            }
            get
            {
                return iconSize;
            }
        }

        public Boolean IsDarkThemed
        {
            get
            {
                return isDarkThemed;
            }
            set
            {
                isDarkThemed = value;
                if (isDarkThemed)
                {
                    // Applies the theme's normal colour at once, even if the control is inactive,
                    // replacing the inactive colour until IsActive is set again.
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom(iconColorDark));
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom(iconColor));
                }
            }
        }
        #endregion
    }
}
