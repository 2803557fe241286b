/*
 * Reuses the ProgressBar name in this namespace and keys its default style to this subclass
 * instead of the base WPF control.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class ProgressBar : System.Windows.Controls.ProgressBar
    {
        static ProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBar),
                          new FrameworkPropertyMetadata(typeof(ProgressBar)));
        }
    }
}
