/*
 * Drives a navigation tile made of a title, an outline icon, a solid icon, a cross mark, a
 * notification icon, a selection rectangle and a halo image, all named in XAML and updated
 * directly from property setters. Colours sit in a current palette of hex strings, which
 * IsDarkThemed overwrites from a fixed dark or light set before calling refreshColors.
 * refreshColors then builds every brush again from that palette and from the isSelected and
 * isActive flags. IsSelected, ShowHalo and ShowSelectionRectangle together decide which overlays
 * are visible, and the mouse handlers paint a hover background only on a square that is active and
 * not selected. Setters other than IsDarkThemed change only the elements they name, so the order
 * of assignments can change the result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Navigation Square to be used in a horizontal Stack Panel. see MainWindow.xaml of QuaneVex 2.0 for example.
    /// </summary>
    public partial class NavigationSquare : UserControl
    {
        #region members

        /// <summary>
        /// Shared converter used by IsSelected and the hover handlers; the other setters create a
        /// new BrushConverter on each call, which parses the same way.
        /// </summary>
        private readonly BrushConverter brushConverter = new BrushConverter();

        private string title = string.Empty;
        private string icon = string.Empty;
        /// <summary>
        /// Not part of either theme set, so IsDarkThemed leaves it alone; it is the background used
        /// when the square is neither selected nor hovered.
        /// </summary>
        private string backgroundColor = "#00000000";       //Transparent
        private bool isActive = true;
        private bool showHalo = true;
        private bool showSelectionRectangle = true;
        private bool isSelected = false;
        private bool isCrossed = false;
        private bool isDarkThemed = false;             //true: DarkMode, false: LightMode
        private bool hasNotification = false;

        private int iconSize = 24;
        private int titleSize = 8;
        private double notificationOffset = 0;
        private double notificationIconSize = 18;

        /// <summary>
        /// Current palette read by the colour setters and refreshColors. Its starting values equal
        /// the dark set although isDarkThemed starts false, and IsDarkThemed overwrites every entry
        /// here except notificationColor.
        /// </summary>
        private string iconColor = "#FFD3D3D3";
        private string titleColor = "#FFD3D3D3";
        private string inActiveColor = "#FF6D6D6D";
        private string hoverColor = "#FF434554";
        private string isSelectedColor = "#FF434554";
        private string selectedRectangleColor = "#FFE2E2F6";
        private string notificationColor = "#FF1E3050";

        /// <summary>
        /// Fixed dark set, copied into the current palette when IsDarkThemed is set to true.
        /// </summary>
        private readonly string iconColorDark = "#FFD3D3D3";
        private readonly string titleColorDark = "#FFD3D3D3";
        private readonly string inActiveColorDark = "#FF6D6D6D";
        private readonly string hoverColorDark = "#FF434554";
        private readonly string isSelectedColorDark = "#FF434554";
        private string selectedRectangleColorDark = "#FFE2E2F6";

        /// <summary>
        /// Fixed light set, copied into the current palette when IsDarkThemed is set to false.
        /// </summary>
        private readonly string iconColorLight = "#FF000000";
        private readonly string titleColorLight = "#FF000000";
        private readonly string inActiveColorLight = "#FF6D6D6D";
        private readonly string hoverColorLight = "#FFD1D2D2";
        private readonly string isSelectedColorLight = "#FFD1D2D2";
        private string selectedRectangleColorLight = "#FFABABBC";
        #endregion

        #region constructor
        public NavigationSquare()
        {
            InitializeComponent();

            // hasNotification is always false at this point, because property values from markup
            // are applied after the constructor, so the notification icon starts hidden and a
            // later HasNotification = true shows it.
            if (!HasNotification)
            {
                lblNotificationIcon.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #region properties

        #region layout

        /// <summary>
        /// Sets the Title Content
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                txtBlockTitle.Text = value;
            }
        }

        /// <summary>
        /// Sets the icon Content
        /// </summary>
        public string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                // Both icon labels show the same glyph; IsSelected decides which of them is
                // visible.
                lblIcon.Content = value;
                lblSolidIcon.Content = value;
            }
        }

        /// <summary>
        /// Sets the icon size
        /// </summary>
        public int IconSize
        {
            get { return iconSize; }
            set
            {
                iconSize = value;
                // Both the outline icon and the solid icon shown while selected are resized.
                lblIcon.FontSize = iconSize;
                lblSolidIcon.FontSize = iconSize;
            }
        }

        /// <summary>
        /// Sets the icon cross size
        /// </summary>
        public double IconCrossSize
        {
            // No backing field: reads and writes the cross label's font size directly.
            get { return lblCrossed.FontSize; }
            set
            {

                lblCrossed.FontSize = value;
            }
        }

        /// <summary>
        /// Sets the title size
        /// </summary>
        public int TitleSize
        {
            get { return titleSize; }
            set
            {
                titleSize = value;
                txtBlockTitle.FontSize = titleSize;
            }
        }

        /// <summary>
        /// Sets the notification offset
        /// </summary>
        public double NotificationOffset
        {
            get { return notificationOffset; }
            set
            {
                notificationOffset = value;
                // Only the right margin is set, replacing any margin the label had in markup.
                lblNotificationIcon.Margin = new Thickness(0, 0, notificationOffset, 0);
            }
        }

        /// <summary>
        /// Sets the notification color
        /// </summary>
        public string NotificationColor
        {
            get { return notificationColor; }
            set
            {
                notificationColor = value;
                // The theme switch does not change this value, so a colour set here stays in place
                // and refreshColors applies it again after IsDarkThemed.
                lblNotificationIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(notificationColor);
            }
        }

        /// <summary>
        /// Sets the icon of the notification
        /// </summary>
        public string NotifictaionIcon
        {
            // Casts Content to string, so it expects content that was assigned as a string.
            get { return (string)lblNotificationIcon.Content; }
            set
            {
                lblNotificationIcon.Content = value;
            }
        }

        /// <summary>
        /// Sets the size of the notification icon
        /// </summary>
        public double NotifictaionIconSize
        {
            get { return notificationIconSize; }
            set
            {
                notificationIconSize = value;
                lblNotificationIcon.FontSize = notificationIconSize;
            }
        }

        #endregion

        #region themes

        /// <summary>
        /// Decides if a notification should be drawn.
        /// </summary>
        public bool HasNotification
        {
            get { return hasNotification; }
            set
            {
                hasNotification = value;
                // Hidden rather than Collapsed, so the icon keeps its layout space while
                // invisible.
                if (hasNotification) lblNotificationIcon.Visibility = Visibility.Visible;
                else lblNotificationIcon.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Decides if it is DarkTheme 
        /// </summary>
        public bool IsDarkThemed
        {
            get { return isDarkThemed; }
            set
            {
                // Every palette entry except notificationColor is swapped, then refreshColors
                // applies the new brushes so the change shows at once.
                isDarkThemed = value;
                if (isDarkThemed)
                {
                    iconColor = iconColorDark;
                    titleColor = titleColorDark;
                    inActiveColor = inActiveColorDark;
                    hoverColor = hoverColorDark;
                    isSelectedColor = isSelectedColorDark;
                    selectedRectangleColor = selectedRectangleColorDark;
                }
                else
                {
                    iconColor = iconColorLight;
                    titleColor = titleColorLight;
                    inActiveColor = inActiveColorLight;
                    hoverColor = hoverColorLight;
                    isSelectedColor = isSelectedColorLight;
                    selectedRectangleColor = selectedRectangleColorLight;
                }

                refreshColors();
            }
        }

        /// <summary>
        /// Builds every foreground and background brush again from the current palette, using
        /// isSelected for the grid and isActive for the outline icon and title, and loads the halo
        /// image that matches the theme. It changes no visibility, so the overlays stay as
        /// IsSelected, ShowHalo and ShowSelectionRectangle left them.
        /// </summary>
        private void refreshColors()
        {
            // Uses the selected colour while selected, otherwise the plain background.
            mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFrom(isSelected ? isSelectedColor : backgroundColor);

            // Outline icon and title follow IsActive, so an inactive square keeps its inactive colour.
            lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(isActive ? iconColor : inActiveColor);
            // The solid icon and the cross mark use iconColor whatever IsActive is.
            lblSolidIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColor);
            lblCrossed.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColor);
            txtBlockTitle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(isActive ? titleColor : inActiveColor);
            canvasSelected.Background = (SolidColorBrush)new BrushConverter().ConvertFrom(selectedRectangleColor);
            lblNotificationIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(notificationColor);

            // Relative pack URIs into the WPFStyles assembly; a new BitmapImage is created on
            // every theme switch, even while the halo is hidden.
            if (isDarkThemed)
            {
                imageHaloGlow.Source = new BitmapImage(new Uri("/WPFStyles;component/Resources/Images/HaloGlow.png", UriKind.Relative));
            }
            else
            {
                imageHaloGlow.Source = new BitmapImage(new Uri("/WPFStyles;component/Resources/Images/HaloGlow_Light.png", UriKind.Relative));
            }
        }

        #endregion

        #region behaviour
        /// <summary>
        /// Shows that the Square is selected
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                // Selecting swaps the outline icon for the solid one and shows the rectangle and
                // halo only if their flags allow it; deselecting hides both overlays whatever the
                // flags are.
                if (isSelected)
                {
                    if (showSelectionRectangle) canvasSelected.Visibility = Visibility.Visible;
                    if (showHalo) imageHaloGlow.Visibility = Visibility.Visible;
                    // Selection replaces any hover colour on the grid, and deselection returns the
                    // grid to backgroundColor.
                    mainGrid.Background = (SolidColorBrush)(brushConverter.ConvertFromString(isSelectedColor));
                    lblIcon.Visibility = Visibility.Hidden;
                    lblSolidIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    canvasSelected.Visibility = Visibility.Hidden;
                    imageHaloGlow.Visibility = Visibility.Hidden;
                    mainGrid.Background = (SolidColorBrush)(brushConverter.ConvertFromString(backgroundColor));
                    lblIcon.Visibility = Visibility.Visible;
                    lblSolidIcon.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Sets if the Square is active.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                // Only the outline icon and the title change here; the hover handlers read
                // isActive themselves on each mouse event.
                if (isActive)
                {
                    lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(iconColor);
                    txtBlockTitle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(titleColor);
                }
                else
                {
                    lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(inActiveColor);
                    txtBlockTitle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(inActiveColor);
                }
            }
        }

        /// <summary>
        /// Sets the background color of the Square
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                backgroundColor = value;
                // Applied at once even while selected, replacing the selected colour until
                // IsSelected or refreshColors sets the background again.
                mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFrom(backgroundColor);
            }
        }

        /// <summary>
        /// Sets if the halo should be displayed when the cursor hovers the Square
        /// </summary>
        public bool ShowHalo
        {
            get
            {
                return showHalo;
            }
            set
            {
                showHalo = value;
                // Shows the halo on set only when the square is selected.
                if (showHalo && isSelected) imageHaloGlow.Visibility = Visibility.Visible;
                else imageHaloGlow.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sets if the icon is crossed
        /// </summary>
        public bool IsCrossed
        {
            get
            {
                return isCrossed;
            }
            set
            {
                isCrossed = value;
                if (isCrossed) lblCrossed.Visibility = Visibility.Visible;
                else lblCrossed.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sets if the white rectangle indicating, that the Square is displayed, is shown
        /// </summary>
        public bool ShowSelectionRectangle
        {
            get
            {
                return showSelectionRectangle;
            }
            set
            {
                showSelectionRectangle = value;
                // Shows the rectangle on set only when selected.
                if (showSelectionRectangle && isSelected) canvasSelected.Visibility = Visibility.Visible;
                else canvasSelected.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #endregion

        #region event handlers

        private void canvasSelectionField_MouseEnter(object sender, MouseEventArgs e)
        {
            // Selected or inactive squares ignore hover, so the selected colour is never replaced
            // by the hover colour.
            if (!isSelected && isActive)
            {
                mainGrid.Background = (SolidColorBrush)brushConverter.ConvertFromString(hoverColor);
            }
        }

        private void canvasSelectionField_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!isSelected && isActive)
            {
                // Restores backgroundColor; selected squares skip this branch, so they keep their
                // selected colour.
                mainGrid.Background = (SolidColorBrush)brushConverter.ConvertFromString(backgroundColor);
            }
        }

        private void canvasSelectionField_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion
    }
}
