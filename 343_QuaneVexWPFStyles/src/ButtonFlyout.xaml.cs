/*
 * Moves the content declared inside this control into the content grid of a ButtonFlyoutControl
 * during initialization, then makes that flyout, wrapped in a new Grid, the control's only
 * content. Show, hide and the closed flag are passed straight through to the flyout.
 */
using QuaneVex.WPFStyles.UserControls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class ButtonFlyout : UserControl
    {
        #region Variables
        /// <summary>
        /// Created with the control and public, so callers can reach the flyout directly;
        /// OnInitialized relies on it already existing when it moves the content.
        /// </summary>
        public ButtonFlyoutControl buttonFlyoutControl = new ButtonFlyoutControl();
        #endregion

        #region Init

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Structure:     Grid(parent)
            //                      IView(View)
            //                      Grid (flyout)

            // Put Content into Grid 
            Grid grid = buttonFlyoutControl.gridContent;
            Grid innerGrid = new Grid();
            // Captures the content as declared before it is replaced below, so it ends up inside
            // the flyout's content grid.
            ContentPresenter contentPresenter = new ContentPresenter { Content = this.Content };
            grid.Children.Add(contentPresenter);
            // Put flyout into innerGrid
            innerGrid.Children.Add(buttonFlyoutControl);

            // Set the content
            this.Content = innerGrid;
        }
        #endregion

        #region Properties

        #endregion

        #region Methods

        public void show()
        {
            buttonFlyoutControl.show();
        }

        public void hide()
        {
            buttonFlyoutControl.hide();
        }

        /// <summary>
        /// Collapses the flyout at once rather than calling its hide routine, so nothing that
        /// routine does runs here.
        /// </summary>
        public void hideInstanly()
        {
            buttonFlyoutControl.Visibility = Visibility.Collapsed;
        }

        public Boolean HasBeenManuallyClosed
        {
            get { return buttonFlyoutControl.hasBeenManuallyClosed; }
        }
        #endregion

    }
}
