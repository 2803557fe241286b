/*
 * Button subclass that overrides its default style key, so WPF applies the theme style keyed
 * DefaultButton.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class DefaultButton : Button
    {
        static DefaultButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DefaultButton), new FrameworkPropertyMetadata(typeof(DefaultButton)));
        }
    }
}
