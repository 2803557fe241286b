/*
 * Makes WPF look up a default style keyed to this Label type instead of the base one.
 */
using System.Windows;

namespace QuaneVex.WPFStyles
{
    public class Label : System.Windows.Controls.Label
    {
        static Label()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Label), new FrameworkPropertyMetadata(typeof(Label)));
        }
    }
}
