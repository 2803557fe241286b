/*
 * Button subclass whose default style key is its own type, so WPF looks up a theme style keyed
 * DefaultWin10Button.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class DefaultWin10Button : Button
    {
        static DefaultWin10Button()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DefaultWin10Button), new FrameworkPropertyMetadata(typeof(DefaultWin10Button)));
        }
    }
}
