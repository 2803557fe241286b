/*
 * Shows the result page of hotfix step 3. When the control loads, it logs two public flags, turns
 * the icon and header red with an error text if the hotfix failed, and shows a red services
 * warning if the service restart failed. The flags are read only in UserControl_Loaded, so they
 * must be set before it runs.
 */
using log4net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.HotfixSteps
{
    /// <summary>
    /// Interaktionslogik für HotfixStep3Result.xaml
    /// </summary>
    public partial class HotfixStep3Result : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both flags default to false, so a caller that never sets them gets both error states.
        /// </summary>
        public bool hotfixInstalledSuccessfully = false;
        public bool restartedServicesSuccessfully = false;

        /// <summary>
        /// Initializes the HotfixStep3Result form.
        /// </summary>
        public HotfixStep3Result()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the HotfixStep3Result form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            log.Debug("hotfixInstalledSuccessfully: " + hotfixInstalledSuccessfully);
            log.Debug("restartedServicesSuccessfully: " + restartedServicesSuccessfully);

            // Show/hide the warning about the services, that sometimes occur.

            txtBlockServices.Visibility = Visibility.Hidden;

            if (!hotfixInstalledSuccessfully)
            {
                lblSuccessIcon.Content = "\uF06A";
                lblSuccessIcon.Foreground = System.Windows.Media.Brushes.Red;

                txtBlockFeedbackHeader.Text = Properties.Resources.hotfixStep3Error;
                txtBlockFeedbackHeader.Foreground = System.Windows.Media.Brushes.Red;
            }

            // The warning was hidden just above, so it becomes visible only when this check fails.
            if (!restartedServicesSuccessfully)
            {
                txtBlockServices.Text = Properties.Resources.hotfixStep3ServicesError;
                txtBlockServices.Foreground = System.Windows.Media.Brushes.Red;

                txtBlockServices.Visibility = Visibility.Visible;
            }

            return;
        }
    }
}
