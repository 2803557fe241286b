/*
 * A Button subclass that overrides its default style key so WPF looks up a theme style keyed to
 * this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class DefaultButton : Button
    {
        static DefaultButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DefaultButton), new FrameworkPropertyMetadata(typeof(DefaultButton)));
        }

        public DefaultButton()
        {

        }
    }
}
