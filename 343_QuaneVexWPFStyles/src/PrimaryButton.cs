/*
 * Defines a Button subclass that picks up its own default theme style and carries a bool LoginMode
 * dependency property, which styles and triggers can bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class PrimaryButton : Button
    {
        static PrimaryButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PrimaryButton), new FrameworkPropertyMetadata(typeof(PrimaryButton)));
        }

        public bool LoginMode
        {
            get { return (bool)GetValue(LoginModeProperty); }
            set { SetValue(LoginModeProperty, value); }
        }

        /// <summary>
        /// Registered with no default value, so LoginMode starts false; the change callback runs on
        /// each change of the value.
        /// </summary>
        public static readonly DependencyProperty LoginModeProperty = DependencyProperty.Register("LoginMode", typeof(bool), typeof(PrimaryButton), new UIPropertyMetadata(new PropertyChangedCallback(LoginModePropertyChangedHandler)));

        public static void LoginModePropertyChangedHandler(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
