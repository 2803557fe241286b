/*
 * Defines a button subclass whose look comes from a default style keyed by its own type. It
 * exposes a hover brush as a dependency property for styles and bindings to use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
	public class DefaultWin10Button : Button
	{
		/// <summary>
		/// The default brush is a single instance in the metadata, shared by every button that sets
		/// no brush of its own.
		/// </summary>
		public static readonly DependencyProperty HoverColorProperty = DependencyProperty.Register("HoverColorBrush", typeof(SolidColorBrush), typeof(DefaultWin10Button), new PropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE6E6E6"))));

		public SolidColorBrush HoverColor
		{
			get { return (SolidColorBrush)GetValue(HoverColorProperty); }
			set { SetValue(HoverColorProperty, value); }
		}
		static DefaultWin10Button()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DefaultWin10Button), new FrameworkPropertyMetadata(typeof(DefaultWin10Button)));
		}
	}
}
