/*
 * A TextBox subclass with its own default style key. It centers its content vertically, or aligns
 * it to the top when wrapping, unless VerticalContentAlignment was set somewhere else.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class Textbox : TextBox
    {
        static Textbox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Textbox), new FrameworkPropertyMetadata(typeof(Textbox)));
        }

        protected override void OnInitialized(EventArgs e)
        {
            BaseValueSource alignmentSource = DependencyPropertyHelper.GetValueSource(this, VerticalContentAlignmentProperty).BaseValueSource;
            // Only values from the property default or the theme style are replaced, so local
            // values, styles and templates take precedence. TextWrapping is read once, here,
            // before base initialization runs.
            if (alignmentSource == BaseValueSource.Default || alignmentSource == BaseValueSource.DefaultStyle)
            {
                VerticalContentAlignment = VerticalAlignment.Center;
                if (this.TextWrapping == TextWrapping.Wrap)
                {
                    VerticalContentAlignment = VerticalAlignment.Top;
                }
            }
            base.OnInitialized(e);
        }
    }
}
