/*
 * Lets the user pick a proxy mode with three radio buttons and keeps the choice in the main
 * window, not in this control. Each Checked handler writes a mode string into MainWindow.proxyMode
 * and relabels the main window's continue button.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Remoting;
using System.Xml.XPath;
using ErrorReportV2.UserControls.ProxySteps;
using System.Windows.Media.Animation;
using ErrorReportV2.UserControls.ActivationSteps;
using ErrorReportV2.PostTestQuestionTree;

namespace ErrorReportV2.UserControls.ProxySteps
{
    public partial class Proxy : UserControl
    {
        /// <summary>
        /// One logger shared by every instance and named after this class; each mode selection is
        /// logged at Info level.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Proxy()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The main window must be a MainWindow, or the cast throws an InvalidCastException.
        /// </summary>
        private void RadioBtnNoProxy_Checked(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).proxyMode = "noProxy";
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = "Test";
            log.Info("noProxy selected");
        }

        private void RadioBtnProxyBrowser_Checked(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).proxyMode = "browserProxy";
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = "Test";
            log.Info("browserProxy selected");
        }

        /// <summary>
        /// Manual mode is the only one that labels the button "Weiter" instead of "Test".
        /// </summary>
        private void RadioBtnManualSettings_Checked(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).proxyMode = "manualProxy";
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = "Weiter";
            log.Info("manualProxy selected");
        }

        /// <summary>
        /// Loading resets only the button label to "Test"; proxyMode is left as it was.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = "Test";
        }
    }
}
