/*
 * This class shares its base's name, so the base is written fully qualified. Its own type becomes
 * the default style key.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class ProgressBar : System.Windows.Controls.ProgressBar
    {
        static ProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBar), new FrameworkPropertyMetadata(typeof(ProgressBar)));
        }
    }
}
