/*
 * Derives from Button, not the WPF toggle button, and has WPF look up a default style keyed to
 * this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFStyles
{
    public class ToggleButton: Button
    {
        static ToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleButton), new FrameworkPropertyMetadata(typeof(ToggleButton)));
        }
    }
}
