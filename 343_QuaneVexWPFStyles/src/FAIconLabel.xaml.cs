/*
 * Pairs an icon label with an info label, and each setter stores its value and copies it onto the
 * matching label. The constructor applies none of the field defaults, so the XAML content stays
 * until a setter runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
	/// <summary>
	/// Interaktionslogik für FAIconLabel.xaml
	/// </summary>
	public partial class FAIconLabel : UserControl
	{
		private string iconContent = string.Empty;
		private string iconColor = "#FF000000";
		private int iconSize = 14;
		private string info = "Info Text";

		public string Icon
		{
			get { return iconContent; }
			set
			{
				iconContent = value;
				lblIcon.Content = iconContent;
			}
		}
		public string IconColor
		{
			get { return iconColor; }
			set
			{
				iconColor = value;
				// The string goes through BrushConverter, so hex forms like #FF000000 or named
				// colors work, and a string it cannot parse throws.
				lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(iconColor);
			}
		}
		public int IconSize
		{
			get { return iconSize; }
			set
			{
				iconSize = value;
				lblIcon.FontSize = iconSize;
			}
		}
		public string Info
		{
			get { return info; }
			set
			{
				info = value;
				lblInfo.Content = info;
			}
		}
		public FAIconLabel()
		{
			InitializeComponent();
		}
	}
}
