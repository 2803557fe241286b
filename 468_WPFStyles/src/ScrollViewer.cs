/*
 * Derived scroll viewer whose static constructor makes WPF look up a default style keyed to this
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFStyles
{
    public class ScrollViewer : System.Windows.Controls.ScrollViewer
    {
        static ScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollViewer), new FrameworkPropertyMetadata(typeof(ScrollViewer)));
        }
    }
}
