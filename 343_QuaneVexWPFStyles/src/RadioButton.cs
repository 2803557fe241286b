/*
 * Subclasses the WPF RadioButton only so that it looks up a default style keyed by its own type.
 */
using System.Windows;

namespace QuaneVex.WPFStyles
{
    public class RadioButton : System.Windows.Controls.RadioButton
    {
        static RadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButton), new FrameworkPropertyMetadata(typeof(RadioButton)));
        }
    }
}
