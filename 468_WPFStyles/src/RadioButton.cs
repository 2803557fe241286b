/*
 * Derived radio button whose static constructor makes WPF look up a default style keyed to this
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFStyles
{
    public class RadioButton : System.Windows.Controls.RadioButton
    {
        static RadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButton), new FrameworkPropertyMetadata(typeof(RadioButton)));
        }
    }
}
