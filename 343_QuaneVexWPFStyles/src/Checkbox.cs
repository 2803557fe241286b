/*
 * Keys Checkbox's default style to its own type, so themes can style it apart from CheckBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class Checkbox : CheckBox
    {
        static Checkbox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Checkbox),
                          new FrameworkPropertyMetadata(typeof(Checkbox)));
        }

    }
}
