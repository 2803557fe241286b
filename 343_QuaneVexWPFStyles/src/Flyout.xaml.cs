/*
 * Moves the content declared inside this control into the content grid of an SEFlyoutControl
 * during initialization, then makes that flyout, wrapped in a new Grid, the control's only
 * content. Title, show and hide are passed straight through to the flyout.
 */
using QuaneVex.WPFStyles.UserControls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class Flyout : UserControl
    {
        #region Variables
        public SEFlyoutControl seFlyoutControl = new SEFlyoutControl();
        /// <summary>
        /// Only mirrors the last value set; the flyout's own label keeps whatever it had until
        /// Title is assigned.
        /// </summary>
        private string title = "Title";
        #endregion

        #region Init

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Structure:     Grid(parent)
            //                      IView(View)
            //                      Grid (flyout)

            // Put Content into Grid 
            Grid grid = seFlyoutControl.gridContent;
            Grid innerGrid = new Grid();
            // Captures the declared content before it is replaced below, so it ends up inside the
            // flyout's content grid.
            ContentPresenter contentPresenter = new ContentPresenter { Content = this.Content };
            grid.Children.Add(contentPresenter);
            // Put flyout into innerGrid
            innerGrid.Children.Add(seFlyoutControl);

            // Set the content
            this.Content = innerGrid;
        }
        #endregion

        #region Properties
        public string Title
        {
            // Writes to the flyout's title label at once as well as storing the value.
            set { title = value; seFlyoutControl.lblTitle.Content = title; }
            get { return title; }
        }
        #endregion

        #region Methods

        public void show()
        {
            seFlyoutControl.show();
        }

        public void hide()
        {
            seFlyoutControl.hide();
        }
        #endregion
        
    }
}
