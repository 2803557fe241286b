/*
 * A Slider that looks up a default style keyed to its own type and adds a LightMode dependency
 * property, which defaults to false and has an empty change callback. The wrapper is private, so
 * other classes reach the value through LightModeProperty, for example with GetValue, SetValue,
 * styles or bindings.
 */
using System.Windows;

namespace QuaneVex.WPFStyles
{
    public class Slider : System.Windows.Controls.Slider
    {
        public static readonly DependencyProperty LightModeProperty;

        static Slider()
        {
            LightModeProperty = DependencyProperty.Register("LightMode",
            typeof(bool), typeof(Slider),
            new UIPropertyMetadata(new PropertyChangedCallback(LightModePropertyChangedHandler)));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(Slider), new FrameworkPropertyMetadata(typeof(Slider)));
        }

        static public void LightModePropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private bool LightMode
        {
            set { this.SetValue(LightModeProperty, value); }
            get { return (bool)this.GetValue(LightModeProperty); }
        }
    }
}
