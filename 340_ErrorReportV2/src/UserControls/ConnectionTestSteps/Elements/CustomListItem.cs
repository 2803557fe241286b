/*
 * A list item control that holds one CustomListItemControl and forwards its own settings to that
 * control's named elements. At initialization it moves whatever content it was given into the
 * inner gd_content and replaces its own content with a grid that holds the inner control. Each
 * property keeps its value in a field and writes it through in its setter only, so default field
 * values such as the title text are not shown until the property is set. IsUnfolded is the
 * exception: its getter reads the inner body's visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.ConnectionTestSteps.Elements
{
    public class CustomListItem : UserControl
    {
        /// <summary>
        /// Created with the item, so property setters that run before OnInitialized already have
        /// inner elements to write to.
        /// </summary>
        public CustomListItemControl customListItemControl = new CustomListItemControl();
        private string title = "Title";
        private string description = "Description";
        private int position = 1;
        private bool showPosition = true;

        private string message = "message";

        private bool showChevronButton = true;


        private bool isLoading;
        private bool success;

        private string backgroundColor = "#F6F6F6";

        private bool isUnfolded;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Grid contentGrid = customListItemControl.gd_content;
            // The spinner stays visible only if IsLoading was already set to true, since that
            // setter shows it.
            if (!isLoading)
                customListItemControl.spinningIcon.Visibility = Visibility.Hidden;

            Grid mainGrid = new Grid();
            // Captures the item's own content before Content is replaced; it is placed in the
            // inner gd_content, so expand and collapse show and hide it.
            ContentPresenter content = new ContentPresenter { Content = Content };

            contentGrid.Children.Add(content);
            mainGrid.Children.Add(customListItemControl);
            Content = mainGrid;
        }

        /// <summary>
        /// The setter makes the icon and output label visible, undoing the hiding done when
        /// CustomListItemControl initializes, then picks one of two glyphs and fixed colors.
        /// </summary>
        public bool Success

        {
            get => success;
            set
            {
                success = value;

                customListItemControl.lblSuccessIcon.Visibility = Visibility.Visible;
                customListItemControl.lblOutput.Visibility = Visibility.Visible;

                if (success)
                {
                    customListItemControl.lblSuccessIcon.Content = "\uF058";
                    customListItemControl.lblSuccessIcon.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FF67BA68");
                }
                else
                {
                    customListItemControl.lblSuccessIcon.Content = "\uF057";
                    customListItemControl.lblSuccessIcon.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFCC3300");
                }
            }

        }

        /// <summary>
        /// Only sets the text; the output label stays hidden until Success has been set.
        /// </summary>
        public string Message
        {
            get => message;
            set
            {
                message = value;
                customListItemControl.lblOutput.Content = message;
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the spinner keeps its layout space when not shown.
        /// </summary>
        public bool IsLoading
        {
            get => isLoading;
            set
            {
                isLoading = value;

                if (isLoading)
                    customListItemControl.spinningIcon.Visibility = Visibility.Visible;
                else
                    customListItemControl.spinningIcon.Visibility = Visibility.Hidden;
            }
        }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                customListItemControl.lbl_title.Content = title;
            }
        }

        public string Description
        {
            get => description;
            set
            {
                description = value;
                customListItemControl.txtbox_description.Text = description;
            }
        }


        public int Position
        {
            get => position;
            set
            {
                position = value;
                customListItemControl.lbl_number.Content = position;
            }
        }

        /// <summary>
        /// Hiding the number does not remove its space, so the column is also narrowed, from 40 to
        /// 8 units wide.
        /// </summary>
        public bool ShowPosition
        {
            get => showPosition;
            set
            {
                showPosition = value;

                if (showPosition)
                {
                    customListItemControl.lbl_number.Visibility = Visibility.Visible;
                    customListItemControl.columnPosition.Width = new GridLength(40);
                }
                else
                {
                    customListItemControl.lbl_number.Visibility = Visibility.Hidden;
                    customListItemControl.columnPosition.Width = new GridLength(8);
                }
            }
        }

        public bool ShowChevronButton
        {
            get => showChevronButton;
            set
            {
                showChevronButton = value;

                if (showChevronButton)
                    customListItemControl.btn_chevron.Visibility = Visibility.Visible;
                else
                    customListItemControl.btn_chevron.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The getter derives the value from gd_content visibility, so it reflects chevron clicks
        /// too; both Collapsed and Hidden read as false.
        /// </summary>
        public bool IsUnfolded
        {
            get
            {
                if (customListItemControl.gd_content.Visibility == Visibility.Visible)
                    isUnfolded = true;
                else
                    isUnfolded = false;

                return isUnfolded;
            }
            set
            {
                isUnfolded = value;

                if (isUnfolded)
                    customListItemControl.expand();
                else
                    customListItemControl.collapse();
            }

        }

        /// <summary>
        /// The string goes through BrushConverter, so any form it accepts, such as the default
        /// "#F6F6F6", works; the default is not applied until the property is set.
        /// </summary>
        public string BackgroundColor
        {
            get => backgroundColor;
            set
            {
                backgroundColor = value;
                customListItemControl.userControl.Background =
                    (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(backgroundColor);
            }
        }

    }
}
