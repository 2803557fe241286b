/*
 * ListView subclass whose default style key is List, so a theme style with that key defines its
 * appearance.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class List : ListView
    {
        static List()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(List), new FrameworkPropertyMetadata(typeof(List)));
        }
    }
}
