/*
 * Pairs a RadioButton with a description TextBlock and exposes their text, fonts, enabled state,
 * check state and group as CLR properties. Each setter caches the value and writes it at once to
 * the named XAML element. Only IsChecked reads its state back from the element; the other getters
 * return the cached field.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für RadioButtonWithInfo.xaml
    /// </summary>
    public partial class RadioButtonWithInfo : UserControl
    {
        public string Title
        {
            get { return title; }
            set 
            { 
                title = value;
                radioButton.Content = value;
            }
        }
        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                txtBlock.Text = value;
            }
        }
        /// <summary>
        /// Enables or disables the radio button and the description together, so both always switch
        /// as one unit.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                if(isActive)
                {
                    radioButton.IsEnabled = true;
                    txtBlock.IsEnabled = true;
                }
                else
                {
                    radioButton.IsEnabled = false;
                    txtBlock.IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Builds a new FontFamily from the string on every set, so the value must be a family name
        /// or fallback list that FontFamily accepts.
        /// </summary>
        public string FontFamilyTitle
        {
            get { return fontFamilyTitle; }
            set 
            { 
                fontFamilyTitle = value;
                radioButton.FontFamily = new FontFamily(value);
            }
        }
        public string FontFamilyDescription
        {
            get { return fontFamilyDescription; }
            set 
            { 
                fontFamilyDescription = value;
                txtBlock.FontFamily = new FontFamily(value);
            }
        }
        /// <summary>
        /// Returns the current checked state of the radio button.
        /// </summary>
        public bool IsChecked
        {
            // Reads the live radio button, so a click by the user is reflected. A null IsChecked
            // counts as false, and the read also refreshes the cached field.
            get
            {
                isChecked = radioButton.IsChecked == true;
                return isChecked;
            }
            set
            {
                isChecked = value;
                if (isChecked)
                {
                    radioButton.IsChecked = true;
                }
                else
                {
                    radioButton.IsChecked = false;
                }
            }
        }
        /// <summary>
        /// Radio buttons sharing a GroupName are mutually exclusive, including ones inside other
        /// RadioButtonWithInfo instances.
        /// </summary>
        public string GroupName
        {
            get { return groupNamevalue; }
            set 
            { 
                groupNamevalue = value;
                radioButton.GroupName = value;
            }
        }

        /// <summary>
        /// isActive starts true, but like the other fields it reaches the elements only when its
        /// setter runs.
        /// </summary>
        string title = string.Empty;
        string description = string.Empty;
        bool isActive = true;
        string fontFamilyTitle = string.Empty;
        string fontFamilyDescription = string.Empty;
        bool isChecked;
        string groupNamevalue = string.Empty;

        public RadioButtonWithInfo()
        {
            InitializeComponent();
        }
    }
}
