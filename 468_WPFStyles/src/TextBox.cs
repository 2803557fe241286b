using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFStyles
{
    public class Textbox:  System.Windows.Controls.TextBox
    {
        static Textbox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Textbox), new FrameworkPropertyMetadata(typeof(Textbox)));
        }

        /// <summary>
        /// Chosen once at initialization unless markup or a style sets it: single-line boxes center
        /// text vertically, wrapping boxes align to the top. Later changes to TextWrapping do not
        /// update it.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            BaseValueSource alignmentSource = DependencyPropertyHelper.GetValueSource(this, VerticalContentAlignmentProperty).BaseValueSource;
            if (alignmentSource == BaseValueSource.Default || alignmentSource == BaseValueSource.DefaultStyle)
            {
                if (TextWrapping != TextWrapping.Wrap)
                {
                    VerticalContentAlignment = VerticalAlignment.Center;
                }
                else
                {
                    VerticalContentAlignment = VerticalAlignment.Top;
                }
            }
            base.OnInitialized(e);
        }
    }
}
