/*
 * ComboBox subclass that overrides its default style key, so a theme style keyed Dropdown
 * templates it.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class Dropdown : ComboBox
    {
        static Dropdown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Dropdown), new FrameworkPropertyMetadata(typeof(Dropdown)));
        }
    }
}
