/*
 * A collapsible container control whose XAML content is rewrapped at initialization, and whose
 * body area can be shown or hidden and filled with elements at run time. The chevron handler,
 * expand and collapse all switch gd_content between Visible and Collapsed and set the button icon
 * to match. The icon string itself is the only record of the open or closed state. addUIElement
 * and removeUIElement keep st_content and a counter shown in lbl_number in step.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ErrorReportV2.UserControls.ConnectionTestSteps.Elements
{
    public partial class CustomDropDown : UserControl
    {
        private string chevronUp = "\uF077";
        private string chevronDown = "\uF078";

        /// <summary>
        /// Counts elements added through addUIElement minus those removed through removeUIElement,
        /// starting at 0; the spacer labels are not counted.
        /// </summary>
        private int numberOfContents;

        public CustomDropDown()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Border mainGrid = new Border
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid grid = new Grid();
            // The presenter captures the current Content before it is replaced below, so the
            // original XAML content ends up nested inside the new Border and Grid; swapping the
            // order would make the presenter hold the Border itself.
            ContentPresenter content = new ContentPresenter { Content = Content };
            grid.Children.Add(content);
            mainGrid.Child = grid;
            Content = mainGrid;
        }

        private void btn_chevron_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The icon is the state: an icon equal to chevronDown means closed and opens the body,
            // and any other icon value closes it.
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

        /// <summary>
        /// Same end result as expand, with the two assignments in the opposite order.
        /// </summary>
        public void expandTest()
        {
            btn_chevron.Icon = chevronUp;
            gd_content.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each element is followed by a 5-high empty Label as a spacer, so children come in pairs;
        /// after adding A and B the panel holds A, spacer, B, spacer and the counter reads 2.
        /// </summary>
        public void addUIElement(UIElement element)
        {
            changeNumberOfContents(1);
            st_content.Children.Add(element);
            Label l = new Label { Content = "", Height = 5 };
            st_content.Children.Add(l);
        }

        public void removeUIElement(UIElement element)
        {
            changeNumberOfContents(-1);
            int pos = st_content.Children.IndexOf(element);
            // The spacer at the index after the element is removed first, while pos is still
            // valid; removing the element first would shift the spacer down to pos.
            st_content.Children.RemoveAt(pos+1);
            st_content.Children.Remove(element);
        }


        /// <summary>
        /// Adds the signed delta, such as 1 or -1, and shows the new total.
        /// </summary>
        private void changeNumberOfContents(int number)
        {
            numberOfContents += number;
            lbl_number.Content = numberOfContents;
        }
    }
}
