/*
 * Shows the rollback outcome; the caller sets both flags before adding the control. On load it
 * logs the service-restart flag, shows a red services error line only when the restart failed, and
 * makes the main window's icon blink.
 */
using log4net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.RollbackSteps
{
    public partial class RollbackStep2Result : UserControl
    {
        public bool rollbackInstalledSuccessfully;
        public bool restartedServicesSuccessfully;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RollbackStep2Result()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            log.Debug("restartedServicesSuccessfully: " + this.restartedServicesSuccessfully.ToString());

            // The line is hidden first, so a successful restart leaves it invisible.
            this.txtBlockServices.Visibility = Visibility.Hidden;
            if (this.restartedServicesSuccessfully == false)
            {
                this.txtBlockServices.Text = ErrorReportV2.Properties.Resources.hotfixStep3ServicesError;
                this.txtBlockServices.Foreground = System.Windows.Media.Brushes.Red;
                this.txtBlockServices.Visibility = Visibility.Visible; 
            }

            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).IconBlink();
        }
    }
}
