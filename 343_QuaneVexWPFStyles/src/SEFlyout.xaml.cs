/*
 * Wraps the content declared inside this control in an SEFlyoutControl, in the same way as the
 * simpler flyout wrapper, then hands the control to the flyout's positioning routine. Two
 * integers, the over-object value and the switch value, are passed to that routine; the switch
 * value is used only by the distance-measuring variant. Most other members pass straight through
 * to the flyout's label, content grid, visibility flag and auto-close setting.
 */
using QuaneVex.WPFStyles.UserControls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneVex.WPFStyles
{
    public class SEFlyout : UserControl
    {
        #region Variables
        public SEFlyoutControl seFlyoutControl = new SEFlyoutControl();
        private string title = "Title";
        /// <summary>
        /// Picks the positioning routine run at the end of OnInitialized; it is false by default,
        /// so the plain binding update runs.
        /// </summary>
        private Boolean startWithMeasure;
        private UIElement bindObject;
        /// <summary>
        /// Both values must be set before OnInitialized to affect the first positioning; later
        /// changes take effect only when an update method is called again.
        /// </summary>
        private int flyoutDOverObj = -170;
        private int flyoutDSwitch = 800;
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
            ContentPresenter contentPresenter = new ContentPresenter { Content = this.Content };
            grid.Children.Add(contentPresenter);
            // Put flyout into innerGrid
            innerGrid.Children.Add(seFlyoutControl);

            // Set the content
            this.Content = innerGrid;
            // Runs after the content is moved, so the flyout is positioned with the final visual
            // tree in place.
            if (startWithMeasure)
            {
                flyoutWithDistanceMeasureUpdate();
            }
            else
            {
                flyoutBindingUpdate();
            }

            
        }
        #endregion

        #region Properties

        /// <summary>
        /// Stores the value only; call flyoutBindingUpdate or flyoutWithDistanceMeasureUpdate to
        /// apply it.
        /// </summary>
        public int overFlyoutDisance
        {
            set { flyoutDOverObj = value; }
            get { return flyoutDOverObj; }
        }

        /// <summary>
        /// Passes this control, not BindingObject, together with the over-object value.
        /// </summary>
        public void flyoutBindingUpdate()
        {
            seFlyoutControl.setFlyout(this, flyoutDOverObj);
        }

        /// <summary>
        /// Like flyoutBindingUpdate but also passes the switch value.
        /// </summary>
        public void flyoutWithDistanceMeasureUpdate()
        {
            seFlyoutControl.setFlyoutWithDistanceMeasure(this, flyoutDOverObj, flyoutDSwitch);
        }
        #endregion

        #region Methods

        public void show()
        {
            seFlyoutControl.show();
        }

        /// <summary>
        /// Sets both values without reapplying them.
        /// </summary>
        public void setDistance(int distanceOverFlyout, int distanceSwitchFlyout)
        {
            flyoutDOverObj = distanceOverFlyout;
            flyoutDSwitch = distanceSwitchFlyout;
        }

        public void hide()
        {
            seFlyoutControl.hide();
        }

        /// <summary>
        /// Reads and writes the flyout's own visibility flag; setting it does not change the
        /// flyout's Visibility.
        /// </summary>
        public Boolean IsShown
        {
            get
            {
                return seFlyoutControl.isVisible;
            }
            set
            {
                seFlyoutControl.isVisible = value;
            }
        }

        /// <summary>
        /// Collapses the flyout and clears its flag at once, instead of going through its hide
        /// routine.
        /// </summary>
        public void hideInstanly()
        {
            seFlyoutControl.Visibility = Visibility.Collapsed;
            seFlyoutControl.isVisible = false;
        }

        public string Title
        {
            set { title = value; seFlyoutControl.lblTitle.Content = title; }
            get { return title; }
        }

        /// <summary>
        /// The getter returns the whole content grid; the setter clears it first, which also
        /// removes the content moved in during initialization.
        /// </summary>
        public UIElement Children
        {
            get
            {
                return seFlyoutControl.gridContent;
            }
            set
            {
                seFlyoutControl.gridContent.Children.Clear();
                seFlyoutControl.gridContent.Children.Add(value);
            }
        }

        /// <summary>
        /// Stored only; neither update method passes it to the flyout.
        /// </summary>
        public UIElement BindingObject
        {
            get
            {
                return bindObject;
            }
            set
            {
                bindObject = value;
            }
        }

        public Boolean HasBeenManuallyClosed
        {
            get { return seFlyoutControl.hasBeenManuallyClosed; }
        }

        public Boolean AutoClose
        {
            get { return seFlyoutControl.AutoClose; }
            set { seFlyoutControl.AutoClose = value; }
        }

        /// <summary>
        /// Collapses the halo image and moves the title to column 0 spanning three columns, so the
        /// label takes over the freed space.
        /// </summary>
        public void hideQuaneVexIcon()
        {
            seFlyoutControl.imageHaloGlow.Visibility = Visibility.Collapsed;
            Grid.SetColumn(seFlyoutControl.lblTitle,0);
            Grid.SetColumnSpan(seFlyoutControl.lblTitle, 3);
        }
        #endregion 
    }
}
