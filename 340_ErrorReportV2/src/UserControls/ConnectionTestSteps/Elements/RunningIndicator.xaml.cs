/*
 * A status indicator that shows either a spinner or a result icon with an output label. IsRunning
 * switches between those two views; Success picks the icon glyph and color, and Message sets the
 * label text. Neither of those two touches visibility, so a result only appears once IsRunning is
 * set to false.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.ConnectionTestSteps.Elements
{
    public partial class RunningIndicator : UserControl
    {
        private string message = "message";
        private bool success;

        private bool isRunning;

        public RunningIndicator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the glyph and a fixed color change here, so setting Success before or after
        /// IsRunning gives the same final look.
        /// </summary>
        public bool Success
        {
            get => success;
            set
            {
                success = value;

                if (success)
                {
                    lblSuccessIcon.Content = "\uF058";
                    lblSuccessIcon.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FF67BA68");
                }
                else
                {
                    lblSuccessIcon.Content = "\uF057";
                    lblSuccessIcon.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFCC3300");
                }
            }

        }

        public bool IsRunning
        {
            get => isRunning;
            set
            {
                isRunning = value;

                // Hidden rather than Collapsed, so the icon and label keep their space while the
                // spinner is shown.
                if (isRunning)
                {
                    spinningIcon.Visibility = System.Windows.Visibility.Visible;
                    lblSuccessIcon.Visibility = System.Windows.Visibility.Hidden;
                    lblOutput.Visibility = System.Windows.Visibility.Hidden;
                }

                else
                {
                    spinningIcon.Visibility = System.Windows.Visibility.Hidden;
                    lblSuccessIcon.Visibility = System.Windows.Visibility.Visible;
                    lblOutput.Visibility = System.Windows.Visibility.Visible;
                }


            }

        }

        /// <summary>
        /// The text is set even while the label is hidden and shows once IsRunning becomes false.
        /// </summary>
        public string Message
        {
            get => message;
            set
            {
                message = value;
                lblOutput.Content = message;
            }
        }
    }
}
