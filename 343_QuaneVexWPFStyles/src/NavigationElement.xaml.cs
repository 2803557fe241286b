/*
 * Code-behind for a navigation entry with a label, a main icon, an optional secondary icon column
 * and a selection rectangle. Each property setter caches its value in a private field and writes
 * it straight into a named XAML element, so these are plain CLR properties and cannot be binding
 * targets. IsSelected, ShowRectangle and mouse presses together decide whether the rectangle
 * shows, and IsDarkThemed decides the hover colours.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für NavigationElement.xaml
    /// </summary>
    public partial class NavigationElement : UserControl
    {
        /// <summary>
        /// Also writes to label.Content, so the getter returns the last value set here, not any
        /// text the label received elsewhere.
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
        public string Icon
        {
            get { return iconContent; }
            set
            {
                iconContent = value;
                icon.Content = value;
            }
        }
        public string SecondaryIcon
        {
            get { return secondaryIconContent; }
            set
            {
                secondaryIconContent = value;
                secondaryIcon.Content = value;
            }
        }
        /// <summary>
        /// The rectangle shows only when IsSelected and ShowRectangle are both true; setting this
        /// to false always hides it.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                if(isSelected)
                {
                    if(showRectangle)
                    {
                        rect_visible.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        rect_visible.Visibility = Visibility.Hidden;
                    }
                    
                }
                else
                {
                    rect_visible.Visibility = Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Sets the secondary icon column to a fixed 32 units or closes it to 0. MaxWidth is set as
        /// well, so the column cannot grow past that width.
        /// </summary>
        public bool ShowSecondaryIcon
        {
            get { return showSecondaryIcon; }
            set
            {
                showSecondaryIcon = value;
                if (showSecondaryIcon)
                {
                    columnSecondaryItem.Width = new GridLength(32);
                    columnSecondaryItem.MaxWidth = 32;
                }
                else
                {
                    columnSecondaryItem.Width = new GridLength(0);
                    columnSecondaryItem.MaxWidth = 0;
                }
            }
        }
        /// <summary>
        /// Only the text colours differ by theme, since the rectangle fill gets the same value in
        /// both branches. gd_main_MouseEnter also reads this flag to pick its hover colour.
        /// </summary>
        public bool IsDarkThemed
        {
            get { return isDarkThemed; }
            set
            {
                isDarkThemed = value;
                if(isDarkThemed)
                {
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    rect_visible.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF2D2DB6");
                }
                else
                {
                    icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                    label.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                    rect_visible.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF2D2DB6");
                }
                  
            }
        }
        /// <summary>
        /// The value must be a string BrushConverter can parse, such as "#FFFFFFFF". It writes the
        /// same icon foreground that IsDarkThemed writes, so whichever setter runs last wins.
        /// </summary>
        public string IconColor
        {
            get { return iconColor; }
            set 
            { 
                iconColor = value;
                icon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(value);
            }
        }
        public string SecondaryIconColor
        {
            get { return secondaryIconColor; }
            set
            {
                secondaryIconColor = value;
                secondaryIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(value);
            }
        }
        /// <summary>
        /// Turning this off hides the rectangle at once. Turning it back on shows nothing until
        /// IsSelected is set to true or the element is pressed again.
        /// </summary>
        public bool ShowRectangle
        {
            get { return showRectangle; }
            set 
            { 
                showRectangle = value;
                if(!showRectangle)
                {
                    rect_visible.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// These backing values are never pushed to the elements on their own, so until a setter
        /// runs, the XAML decides what is shown.
        /// </summary>
        string title = string.Empty;
        string iconContent = string.Empty;
        string iconColor = "#FFFFFFFF";
        bool showRectangle = true;
        string secondaryIconContent = string.Empty;
        string secondaryIconColor = "#FFFFFFFF";
        bool isSelected;
        bool isDarkThemed;
        bool showSecondaryIcon;

        public List<object> additionalValues = new List<object>();

        public NavigationElement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the rectangle on press when ShowRectangle allows it but leaves isSelected
        /// unchanged, so IsSelected can read false while the rectangle is visible.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(ShowRectangle)
            {
                rect_visible.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// The hover background is one of two fixed colours chosen by IsDarkThemed. MouseLeave
        /// resets it to transparent, not to any background the XAML gave gd_main.
        /// </summary>
        private void gd_main_MouseEnter(object sender, MouseEventArgs e)
        {
            if(IsDarkThemed)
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
            gd_main.Background = new SolidColorBrush(Colors.Transparent);
        }
    }
}
