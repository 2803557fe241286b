/*
 * CheckBox subclass that makes its own type the default style key, so WPF applies a theme style
 * keyed Checkbox.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class Checkbox : CheckBox
    {
        static Checkbox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Checkbox), new FrameworkPropertyMetadata(typeof(Checkbox)));
        }
    }
}
