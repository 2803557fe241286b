/*
 * An internal Thumb with a type-keyed default style and a public LightMode dependency property
 * that defaults to false. Its change callback does nothing, so any visual response to LightMode
 * must come from the style, for example through triggers on the property.
 */
using System.Windows;

namespace QuaneVex.WPFStyles
{
    internal class SliderThumb : System.Windows.Controls.Primitives.Thumb
    {
        public static readonly DependencyProperty LightModeProperty;

        static SliderThumb()
        {
            LightModeProperty = DependencyProperty.Register("LightMode",
            typeof(bool), typeof(SliderThumb),
            new UIPropertyMetadata(new PropertyChangedCallback(LightModePropertyChangedHandler)));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(SliderThumb), new FrameworkPropertyMetadata(typeof(SliderThumb)));
        }

        static public void LightModePropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            
        }
        public bool LightMode
        {
            get { return (bool)GetValue(LightModeProperty); }
            set { SetValue(LightModeProperty, value); }
        }
    }
}
