/*
 * Title-bar buttons that minimize, maximize/restore and close whichever window hosts the control.
 * Maximize is emulated: the window is kept Normal and sized to the work area plus 5 pixels past
 * each edge, and its previous bounds are saved in four fields for restore. The maximize button's
 * glyph doubles as the state that Btn_maximize_Click checks, and changeIcon lets the host switch
 * into the emulated maximized state from a Maximized window state. Close either closes or hides
 * the window according to IsCloseFinal, and IsDarkThemed chooses foreground and hover colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für WindowControlButtons.xaml
    /// </summary>
    public partial class WindowControlButtons : UserControl
    {
        /// <summary>
        /// Read by the hover handlers to choose between the dark and light hover backgrounds.
        /// </summary>
        private bool isDarkThemed = false;
        /// <summary>
        /// True closes the host window on the close button; false only collapses it.
        /// </summary>
        public bool IsCloseFinal { get => isCloseFinal; set => isCloseFinal = value; }
        /// <summary>
        /// Bounds saved just before an emulated maximize and written back on restore.
        /// </summary>
        private double normalWidth;
        private double normalHeight;
        private double normalLeft;
        private double normalTop;
        /// <summary>
        /// Set on maximize and restore, but Btn_maximize_Click decides by comparing the button
        /// glyph, not this flag.
        /// </summary>
        public bool isCurrentlyMaximized;
        /// <summary>
        /// Glyph strings placed in btn_maximize.Content; comparing Content with maximizeIcon tells
        /// which action the next click performs.
        /// </summary>
        private readonly string maximizeIcon = "\uF45C";
        private readonly string restoreIcon = "\uF2D2";
        private bool isCloseButtonEnabled = true;
        /// <summary>
        /// The setter pushes the flag to btn_close.IsEnabled; the getter returns the stored flag
        /// only.
        /// </summary>
        public bool IsCloseButtonEnabled
        {
            get { return isCloseButtonEnabled; }
            set
            {
                isCloseButtonEnabled = value;

                if (isCloseButtonEnabled == true)
                    this.btn_close.IsEnabled = true;
                else
                    this.btn_close.IsEnabled = false;
            }
        }
        private bool isMaximizingButtonEnabled = true;
        public bool IsMaximizingButtonEnabled
        {
            get { return isMaximizingButtonEnabled; }
            set
            {
                isMaximizingButtonEnabled = value;

                if (isMaximizingButtonEnabled == true)
                    this.btn_maximize.IsEnabled = true;
                else
                    this.btn_maximize.IsEnabled = false;
            }
        }
        private bool isCloseFinal = true;

        /// <summary>
        /// Setting it recolors all three button foregrounds at once, each with a newly converted
        /// brush.
        /// </summary>
        public bool IsDarkThemed
        {
            get { return isDarkThemed; }
            set
            {
                isDarkThemed = value;
                if (isDarkThemed == true)
                {
                    this.btn_minimize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    this.btn_maximize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                    this.btn_close.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEFE6E6");
                }else
                {
                    this.btn_minimize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                    this.btn_maximize.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                    this.btn_close.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
                }
            }
        }

        public WindowControlButtons()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Acts only for Maximized, repeating the maximize branch of Btn_maximize_Click; other
        /// states do nothing. There is no try here, so a control not hosted in a window throws on
        /// the null window.
        /// </summary>
        public void changeIcon(WindowState state)
        {
            if (state == WindowState.Maximized)
            {
                // The window that hosts this control is reset to Normal.
                Window window = Window.GetWindow(this);
                window.WindowState = WindowState.Normal;
                this.normalWidth = window.Width;
                this.normalHeight = window.Height;
                this.normalLeft = window.Left;
                this.normalTop = window.Top;
                // Example: a 1920 x 1040 work area at (0,0) gives a 1930 x 1050 window at (-5,-5),
                // overlapping each edge by 5.
                window.Width = SystemParameters.WorkArea.Width+10;
                window.Height = SystemParameters.WorkArea.Height+10;
                window.Left = SystemParameters.WorkArea.Left-5;
                window.Top = SystemParameters.WorkArea.Top-5;
                this.isCurrentlyMaximized = true;
                this.btn_maximize.Content = this.restoreIcon;
            }
        }

        #region Button Functions
        private void Btn_maximize_Click(object sender, RoutedEventArgs e)
        {
            if(this.btn_maximize.Content.ToString()==this.maximizeIcon)
            {
                // Any exception, such as a missing host window, is swallowed; if it occurs before
                // the glyph update, the button keeps its maximize glyph.
                try
                {
                    Window window = Window.GetWindow(this);
                    // Switching to Normal before reading the bounds means the values saved next
                    // are those of a normal window.
                    window.WindowState = WindowState.Normal;
                    this.normalWidth = window.Width;
                    this.normalHeight = window.Height;
                    this.normalLeft = window.Left;
                    this.normalTop = window.Top;
                    window.Width = SystemParameters.WorkArea.Width + 10;
                    window.Height = SystemParameters.WorkArea.Height + 10;
                    window.Left = SystemParameters.WorkArea.Left - 5;
                    window.Top = SystemParameters.WorkArea.Top - 5;
                    this.isCurrentlyMaximized = true;
                    this.btn_maximize.Content = this.restoreIcon;
                }
                catch { }
            }else
            {
                // Restores the saved bounds and puts the maximize glyph back, so the next click
                // maximizes again.
                try
                {
                    Window window = Window.GetWindow(this);
                    window.WindowState = WindowState.Normal;
                    window.Width = this.normalWidth;
                    window.Height = this.normalHeight;
                    window.Left = this.normalLeft;
                    window.Top = this.normalTop;
                    this.isCurrentlyMaximized = false;
                    this.btn_maximize.Content = this.maximizeIcon;
                }
                catch { }
            }
        }

        private void Btn_minimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window window = Window.GetWindow(this);
                window.WindowState = WindowState.Minimized;
            }
            catch { }
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window window = Window.GetWindow(this);
                // Collapsing leaves the window object alive so it can be shown again; Close ends
                // it.
                if (isCloseFinal == true)
                    window.Close();
                else
                    window.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
        #endregion

        #region Mouse Events
            //Minimize
        private void btn_minimize_MouseEnter(object sender, MouseEventArgs e)
        {
            // Theme-dependent hover background; the matching MouseLeave handler resets it to
            // Transparent.
            if(isDarkThemed == true)
                this.btn_minimize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            else
                this.btn_minimize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
        }

        private void btn_minimize_MouseLeave(object sender, MouseEventArgs e)
        {
            this.btn_minimize.Background = (SolidColorBrush)new SolidColorBrush(System.Windows.Media.Colors.Transparent);
        }

            //Maximize
        private void btn_maximize_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isDarkThemed == true)
                this.btn_maximize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            else
                this.btn_maximize.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
        }

        private void btn_maximize_MouseLeave(object sender, MouseEventArgs e)
        {
            this.btn_maximize.Background = (SolidColorBrush)new SolidColorBrush(System.Windows.Media.Colors.Transparent);
        }

            //Close
        private void btn_close_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isDarkThemed == true)
                this.btn_close.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF6a6a6b");
            else
                this.btn_close.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD1D2D2");
        }

        private void btn_close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.btn_close.Background = (SolidColorBrush)new SolidColorBrush(System.Windows.Media.Colors.Transparent);
        }
        #endregion
    }
}
