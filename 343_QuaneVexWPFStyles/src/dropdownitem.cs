/*
 * ComboBox item subclass that looks up its default style under its own type key.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
	public class DropDownItem : ComboBoxItem
	{
		static DropDownItem()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownItem), new FrameworkPropertyMetadata(typeof(DropDownItem)));
		}
	}
}
