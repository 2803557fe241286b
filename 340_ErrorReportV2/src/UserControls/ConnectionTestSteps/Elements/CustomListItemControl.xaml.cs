/*
 * The visual part of a list item: at initialization it hides the result icon and output label and
 * wraps its XAML content in a stretched Border and Grid. The chevron button, expand and collapse
 * switch gd_content between Visible and Collapsed and set the button icon to match, which
 * CustomListItem relies on for IsUnfolded.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ErrorReportV2.UserControls.ConnectionTestSteps.Elements
{
    public partial class CustomListItemControl : UserControl
    {
        private string chevronUp = "\uF077";
        private string chevronDown = "\uF078";

        public CustomListItemControl()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Both stay hidden until CustomListItem.Success makes them visible.
            lblSuccessIcon.Visibility = Visibility.Hidden;
            lblOutput.Visibility = Visibility.Hidden;

            Border mainGrid = new Border
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid grid = new Grid();
            // Captured before Content is replaced, so the original content is nested inside the
            // new Border rather than lost.
            ContentPresenter content = new ContentPresenter { Content = Content };
            grid.Children.Add(content);
            mainGrid.Child = grid;
            Content = mainGrid;
        }   

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
          
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        { 
           
        }

        private void btn_chevron_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The open or closed state is read from the icon: an icon equal to chevronDown means
            // closed.
            if (btn_chevron.Icon.Equals(chevronDown))
            {
                gd_content.Visibility = Visibility.Visible;
                btn_chevron.Icon = chevronUp;
            }
            else
            {
                gd_content.Visibility = Visibility.Collapsed;
                btn_chevron.Icon = chevronDown;
            }
        }
        /// <summary>
        /// Called by CustomListItem when IsUnfolded is set to true.
        /// </summary>
        public void expand()
        {
            gd_content.Visibility = Visibility.Visible;
            btn_chevron.Icon = chevronUp;
        }

        public void collapse()
        {
            gd_content.Visibility = Visibility.Collapsed;
            btn_chevron.Icon = chevronDown;
        }

        public void expandTest()
        {
            btn_chevron.Icon = chevronUp;
            gd_content.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Scans children in order and returns the first one whose attached Grid.Row equals row;
        /// children with no row set count as row 0, and null comes back when nothing matches.
        /// </summary>
        private UIElement getGridElementByRow(Grid grid, int row)
        {
            foreach (UIElement element in grid.Children)
            {
                if (Grid.GetRow(element) == row)
                {
                    return element;
                }
            }
            return null;
        }
	}
}
