/*
 * Supplies minimize, maximize/restore and close buttons that act on whichever window hosts this
 * control, found through Window.GetWindow on each click. The maximize button's content doubles as
 * its state: it holds one of two glyph strings, and a click compares against them to choose
 * between maximizing and restoring. Theme and close behaviour are plain properties whose setters
 * push colors or enabled state straight onto the named XAML elements, and the hover handlers read
 * IsDarkThemed to pick a highlight. Every window action runs in a try block with an empty catch,
 * so a failure leaves the click without effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFStyles
{
    /// <summary>
    /// Interaction logic for WindowControlButtons.xaml
    /// </summary>
    public partial class WindowControlButtons : UserControl
    {

        /// <summary>
        /// Content shown while the window is not maximized; if the button starts with any other
        /// content, the first click takes the restore branch.
        /// </summary>
        private readonly string maximizeIcon = "\uF45C";
        /// <summary>
        /// Shown while maximized, so the next click restores the window.
        /// </summary>
        private readonly string restoreIcon = "\uF2D2";
        /// <summary>
        /// Resize mode saved on maximize and put back on restore; if restore runs before any
        /// maximize, CanResize is used.
        /// </summary>
        private ResizeMode previousResizeMode = ResizeMode.CanResize;

        private Boolean isDarkThemed = false;
        private Boolean isCloseButtonEnabled = true;
        /// <summary>
        /// True closes the window from the close button; false only hides it, so the Window object
        /// stays alive and can be shown again.
        /// </summary>
        private Boolean isCloseFinal = true;

        public Boolean IsCloseFinal
        {
            get { return isCloseFinal; }
            set { isCloseFinal = value; }
        }
        public Boolean IsCloseButtonEnabled
        {
            get { return isCloseButtonEnabled; }
            set
            {
                // The setter touches btn_close, so it needs InitializeComponent to have run
                // already.
                isCloseButtonEnabled = value;
                if (isCloseButtonEnabled)
                {
                    btn_close.IsEnabled = true;
                }
                else
                {
                    btn_close.IsEnabled = false;
                }
            }

        }
        public Boolean IsDarkThemed {
            get { return isDarkThemed; }
            set {
                // Colors change only when this property is set; before that the buttons keep
                // whatever the XAML gives them.
                isDarkThemed = value;
                if (isDarkThemed)
                {
                    btn_minimize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    btn_maximize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    btn_close.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF202124");
                }
                else
                {
                    btn_minimize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                    btn_maximize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                    btn_close.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                    mainGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                }
            } 
        }

        public WindowControlButtons()
        {
            InitializeComponent();
        }

        private void Btn_maximize_Click(object sender, RoutedEventArgs e)
        {
            if (btn_maximize.Content.ToString() == maximizeIcon)
            {
                try
                {
                    // GetWindow returns null when the control is not inside a window; the
                    // exception that follows is swallowed by the empty catch, and nothing changes.
                    Window window = Window.GetWindow(this);
                    // Resizing is turned off while maximized; restoring gives the window back
                    // the resize mode it had before.
                    previousResizeMode = window.ResizeMode;
                    window.ResizeMode = ResizeMode.NoResize;
                    window.WindowState = WindowState.Maximized;
                    btn_maximize.Content = restoreIcon;
                }catch
                {

                }
            }
            else
            {
                try
                {
                    Window window = Window.GetWindow(this);
                    window.WindowState = WindowState.Normal;
                    // Puts back the resize mode captured on the last maximize.
                    window.ResizeMode = previousResizeMode;
                    btn_maximize.Content = maximizeIcon;
                }catch
                {

                }
                
            }
        }

        private void Btn_minimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window window = Window.GetWindow(this);
                window.WindowState = WindowState.Minimized;
            }catch
            {

            }
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window window = Window.GetWindow(this);
                // The choice between closing and hiding is read at click time, so changing
                // IsCloseFinal takes effect on the next click.
                if (isCloseFinal)
                {
                    window.Close();
                }
                else
                {
                    window.Visibility = Visibility.Hidden;
                }
            }catch
            {

            }
        }
        /// <summary>
        /// The highlight follows the theme at hover time; MouseLeave resets it to transparent in
        /// either theme, so the grid background shows through.
        /// </summary>
        private void btn_minimize_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsDarkThemed)
            {
                btn_minimize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            }
            else
            {
                btn_minimize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
            }
        }

        private void btn_minimize_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            btn_minimize.Background = new SolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// Same theme-dependent highlight as the minimize button.
        /// </summary>
        private void btn_maximize_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsDarkThemed)
            {
                btn_maximize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            }
            else
            {
                btn_maximize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
            }
        }

        private void btn_maximize_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            btn_maximize.Background = new SolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// Same theme-dependent highlight as the other two buttons, also cleared on MouseLeave.
        /// </summary>
        private void btn_close_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsDarkThemed)
            {
                btn_close.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            }
            else
            {
                btn_close.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
            }
        }

        private void btn_close_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            btn_close.Background = new SolidColorBrush(Colors.Transparent);
        }
    }
}
