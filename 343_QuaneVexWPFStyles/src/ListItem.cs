/*
 * A ListViewItem that adds Title and Description dependency properties for its style to bind to,
 * plus two plain font-family strings. Title and Description each have a private field that mirrors
 * the property when set through the CLR setter; the Title change callback also updates its field,
 * but the Description callback is empty.
 */
using System.Windows;

namespace QuaneVex.WPFStyles
{
    public class ListItem : System.Windows.Controls.ListViewItem
    {
        #region Variables

        /// <summary>
        /// Registered without a default value, so Title reads null until something sets it, while
        /// the mirror field starts as an empty string.
        /// </summary>
        public static readonly DependencyProperty TitleProperty;
        private string title = string.Empty;

        public static readonly DependencyProperty DescriptionProperty;
        private string description = string.Empty;

        private string fontFamilyTitle = string.Empty;
        private string fontFamilyDescription = string.Empty;


        #endregion

        #region Properties

        /// <summary>
        /// Registration must happen before any instance exists, which a static constructor ensures;
        /// the style key override makes WPF look for a style keyed to ListItem.
        /// </summary>
        static ListItem()
        {
            TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ListItem), new UIPropertyMetadata(TitlePropertyChangedHandler));
            DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(ListItem), new UIPropertyMetadata(DescriptionPropertyChangedHandler));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(ListItem), new FrameworkPropertyMetadata(typeof(ListItem)));
        }


        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
                // The change callback already stores the new value, so this line only repeats it
                // when set from code.
                title = value;
            }
        }
        /// <summary>
        /// Runs on every change, including bindings and styles, keeping the title field in step; a
        /// non-string value would leave null.
        /// </summary>
        static public void TitlePropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ListItem)sender).title = e.NewValue as string;
        }
        /// <summary>
        /// Changes made by a binding or style reach only the property, not the description field,
        /// because its callback does nothing.
        /// </summary>
        public string Description
        {
            get
            {
                return (string)GetValue(DescriptionProperty);
            }
            set
            {
                SetValue(DescriptionProperty, value);
                description = value;
            }
        }
        static public void DescriptionPropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Plain CLR properties with no change notification, so they cannot be binding targets and
        /// a style will not see later changes.
        /// </summary>
        public string FontFamilyTitle
        {
            get
            {
                return fontFamilyTitle;
            }
            set
            {
                fontFamilyTitle = value;
            }
        }
        public string FontFamilyDescription
        {
            get
            {
                return fontFamilyDescription;
            }
            set
            {
                fontFamilyDescription = value;
            }
        }

        #endregion
    }
}
