/*
 * Makes WPF look up a default style keyed to this RichTextBox type instead of the base one.
 */
using System.Security;
using System.Windows;

namespace QuaneVex.WPFStyles
{
    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
        static RichTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RichTextBox), new FrameworkPropertyMetadata(typeof(RichTextBox)));
        }
    }
}
