/*
 * Keys Dropdown's default style to its own type, so a theme style targeting Dropdown replaces
 * ComboBox's.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class Dropdown : ComboBox
    {
        static Dropdown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Dropdown),
                          new FrameworkPropertyMetadata(typeof(Dropdown)));
        }
    }
}
