using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReportV2.UserControls.DesignElements
{
    /// <summary>
    /// Form item user element displayed in the side navigation bar sample
    /// </summary>
    public partial class FormItem : UserControl
    {
        /// <summary>
        /// Visible title of the form item
        /// </summary>
        public string Title {

            get
            {
                return title;
            }

            set
            {
                // Title returns the field, so it matches the label only while this setter is the
                // only thing that changes lbl_Name.
                title = value;
                lbl_Name.Content = value;
            }
        }

        /// <summary>
        /// Visible form id of the form item (only icon is visible to be minimalistic)
        /// </summary>
        public string ID {

            get
            {
                return id;
            }

            set
            {
                // The ID is shown only as the icon label's content. No separate text is displayed
                // for it.
                id = value;
                lbl_icon.Content = value;
            }
        }

        /// <summary>
        /// Title of the form item
        /// </summary>
        private string title = string.Empty;

        /// <summary>
        /// Form ID of the form item
        /// </summary>
        private string id = string.Empty;

        /// <summary>
        /// Hover colour: opaque grey 166/166/166. Both enter handlers use it.
        /// </summary>
        private Color color = new Color { R = 166, G = 166, B = 166, A = 255 };
        /// <summary>
        /// The leave handlers restore this colour. It must match Foreground="Black" in the XAML, or
        /// leaving would not return the item to its first look.
        /// </summary>
        private Color colorBlack = new Color { R = 0, G = 0, B = 0, A = 255 };  // Set the default color of the item

        /// <summary>
        /// Initializes the item with color defaults
        /// </summary>
        public FormItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On mouse enter effect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_icon_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Whichever label the pointer enters, both labels are recoloured, so the icon and name
            // highlight as one item.
            lbl_Name.Foreground = new SolidColorBrush(color);
            lbl_icon.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// On mouse enter effect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_Name_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            lbl_icon.Foreground = new SolidColorBrush(color);
            lbl_Name.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// On mouse leave effect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_Name_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Both labels are reset on either leave, matching the shared highlight on enter.
            lbl_icon.Foreground = new SolidColorBrush(colorBlack);
            lbl_Name.Foreground = new SolidColorBrush(colorBlack);
        }

        /// <summary>
        /// On mouse leave effect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_icon_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            lbl_Name.Foreground = new SolidColorBrush(colorBlack);
            lbl_icon.Foreground = new SolidColorBrush(colorBlack);
        }
    }
}
