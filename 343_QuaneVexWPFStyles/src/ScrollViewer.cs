/*
 * Wraps whatever content is declared inside it in a ScrollViewerControl. After initialization the
 * declared content is moved into that control's inner scroll viewer, and a grid holding the
 * control becomes the new content. Three thumb colors pass straight through to fields of that
 * control.
 */
using QuaneVex.WPFStyles.UserControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    public class ScrollViewer : UserControl
    {
        public System.Windows.Controls.ScrollViewer Scrollviewer;

        /// <summary>
        /// Created by the field initializer during construction, so thumb colors set from XAML
        /// reach it before OnInitialized runs.
        /// </summary>
        public ScrollViewerControl scrollViewerControl = new ScrollViewerControl();

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Scrollviewer = scrollViewerControl.scrollviewerelement;

            Grid grid = new Grid();

            // The declared content has to be captured here, before Content is replaced with the
            // grid further down.
            ContentPresenter contentPresenter = new ContentPresenter() { Content = this.Content };
            scrollViewerControl.scrollviewerelement.Content = contentPresenter;

            grid.Children.Add(scrollViewerControl);

            this.Content = grid;

        }

        //Color+External access
        public Color StaticThumbColor { get { return scrollViewerControl.staticThumbColor; } set { scrollViewerControl.staticThumbColor = value; } }

        public Color PressedThumbColor { get { return scrollViewerControl.pressedThumbColor; } set { scrollViewerControl.pressedThumbColor = value; } }

        public Color MouseOverThumbColor { get { return scrollViewerControl.mouseOverThumbColor; } set { scrollViewerControl.mouseOverThumbColor = value; } }
    }
}
