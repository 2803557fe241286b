using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ErrorReportV2.UserControls.DesignElements
{
    /// <summary>
    /// Navigation item user element displayed in the top navigation bar
    /// </summary>
    public partial class NavigationItem : UserControl
    {
        /// <summary>
        /// Title of the navigation item
        /// </summary>
        private string title = string.Empty;

        /// <summary>
        /// Iconcontent of the navigation item
        /// </summary>
        private string iconContent = string.Empty;

        /// <summary>
        /// Initializes the navigation item
        /// </summary>
        public NavigationItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Title of the navigation item
        /// </summary>
        public string Title {

            get
            {
                return title;
            }

            set
            {
                title = value;
                // The setter also pushes the value into the label. Title returns only the field.
                label.Content = value;
            }
        }

        
        /// <summary>
        /// Content (font) of the icon of the navigation item
        /// </summary>
        public string Icon {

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
        /// On click effect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Grid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The underline is only ever made visible. Nothing in this control hides it again. The
            // preview handler sits on the transparent grid, so a press on either label or on the
            // gap shows it.
            rect_visible.Visibility = Visibility.Visible;
        }
    }
}
