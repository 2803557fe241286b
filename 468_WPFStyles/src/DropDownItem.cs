/*
 * ComboBoxItem subclass with its own default style key, so its look comes from a theme style keyed
 * DropDownItem.
 */
namespace WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    public class DropDownItem : ComboBoxItem
    {
        static DropDownItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownItem), new FrameworkPropertyMetadata(typeof(DropDownItem)));
        }
    }
}
