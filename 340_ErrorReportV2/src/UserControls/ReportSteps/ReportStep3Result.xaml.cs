/*
 * Shows the outcome of report creation and lets the user act on it. The caller sets path, url and
 * successfullyCreatedZip on the public fields before the control loads. On Loaded, a false
 * successfullyCreatedZip switches the view to a red error state and hides the path, upload and URL
 * elements. Clicking the path opens its folder, clicking the URL copies it to the clipboard, and
 * the hyperlink opens a mail to the support address.
 */
using ErrorReportV2.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReportV2.UserControls.ReportSteps
{
    /// <summary>
    /// Interaction logic for ReportStep3Result.xaml
    /// </summary>
    public partial class ReportStep3Result : UserControl
    {
        #region Public Fields

        public string path;
        public string url;
        /// <summary>
        /// Defaults to false, so the error view appears unless the caller sets this to true before
        /// Loaded fires.
        /// </summary>
        public bool successfullyCreatedZip = false;
        public bool uploadFile = true;
        #endregion Public Fields

        #region Private Fields

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Private Fields

        #region Public Constructors

        public ReportStep3Result()
        {
            InitializeComponent();
            // The copied indicators stay hidden until the URL is clicked, and the upload text and
            // URL start hidden whatever the outcome.
            lblCopiedIcon.Visibility = Visibility.Hidden;
            lblCopied.Visibility = Visibility.Hidden;
            textBlockFileUploaded.Visibility = Visibility.Hidden;
            formiUrl.Visibility = Visibility.Hidden;
        }

        #endregion Public Constructors

        #region Private Methods

        private void FormiPath_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the folder that holds the file, not the file itself: for path
                // C:\reports\r.zip it starts C:\reports. Any exception is logged, and the click
                // then does nothing.
                Process.Start(Path.GetDirectoryName(path));
            }
            catch (Exception ex)
            {
                log.Error("Failed to open directory: " + ex.Message);
            }
        }

        private void FormiUrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The URL is copied without a try block, and the copied labels stay visible once
            // shown.
            Clipboard.SetText(url);
            lblCopiedIcon.Visibility = Visibility.Visible;
            lblCopied.Visibility = Visibility.Visible;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("mailto:" + Properties.Resources.SupportMail);
            }
            catch (Exception ex)
            {
                log.Error("Failed to open mail: " + ex.Message);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if(!successfullyCreatedZip)
            {
                // Icon glyph for the failure state, drawn in red together with the header.
                lblSuccess.Content = "\uf06a";
                lblFeedbackHeader.Content = Properties.Resources.reportStep3Error;
                lblSuccess.Foreground = Brushes.Red;
                lblFeedbackHeader.Foreground = Brushes.Red;
                lblNewTicket.Text = Properties.Resources.reportStep3Error;

                formiPath.Visibility = Visibility.Hidden;
                textBlockFileUploaded.Visibility = Visibility.Hidden;
                formiUrl.Visibility = Visibility.Hidden;
            }
        }


        #endregion Private Methods
    }
}
