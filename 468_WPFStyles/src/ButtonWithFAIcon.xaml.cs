/*
 * User control that pairs a text label with an icon label. The Title and Icon setters save the
 * string and copy it into that label's Content, and the getters return the saved string.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ButtonWithFAIcon.xaml
    /// </summary>
    public partial class ButtonWithFAIcon : UserControl
    {
        string title = string.Empty;
        string iconContent = string.Empty;

        public ButtonWithFAIcon()
        {
            // This must run before any setter, because it creates the label and icon elements that
            // the setters write to.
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
    }
}
