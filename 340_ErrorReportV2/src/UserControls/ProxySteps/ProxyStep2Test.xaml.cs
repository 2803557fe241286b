/*
 * Collects custom proxy settings from text boxes into one ProxySettings object and keeps the main
 * window in sync with them. Each change handler writes its field into that object and then assigns
 * the same instance to MainWindow.proxySettings, so the main window always sees the latest edits.
 * The URL and port handlers also switch the main window's continue button: it is enabled only
 * while the URL box has text and, on a port edit, the port box is not empty.
 */
using ErrorReportV2.Classes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.ProxySteps
{
    /// <summary>
    /// Interaction logic for ProxyStep2Test.xaml
    /// </summary>
    public partial class ProxyStep2Test : UserControl
    {
        #region Private Fields

        /// <summary>
        /// One instance lives as long as the control, and every handler mutates it and hands it to
        /// the main window again.
        /// </summary>
        private ProxySettings proxySettings = new ProxySettings();

        #endregion Private Fields

        #region Public Constructors

        public ProxyStep2Test()
        {
            InitializeComponent();
            (Application.Current.MainWindow as MainWindow).btnContinue.IsEnabled = true;
            // Any setting reached through this step is marked custom before the user types
            // anything.
            proxySettings.mode = "CUSTOM";
        }

        #endregion Public Constructors

        #region Private Methods

        private void TxtBoxWin10Url_TextChanged(object sender, TextChangedEventArgs e)
        {
            proxySettings.url = txtBoxWin10Url.Text;
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).proxySettings = proxySettings;
            try
            {
                // An empty URL blocks continuing; any non-empty text enables it again, with no
                // format check.
                if (string.IsNullOrEmpty(txtBoxWin10Url.Text))
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = false;
                }
                else
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = true;
                }
            }
            catch { /* Do nothing because of this is only designed*/ }
        }

        private void TxtBoxWin10Port_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the port disables continue, even when a URL is present.
            if (!string.IsNullOrEmpty(txtBoxWin10Port.Text))
            {
                // The pattern allows digits only, so "8080" passes and "80a" fails.
                Regex regex = new Regex(@"^[0-9]*$");
                if (!regex.IsMatch(txtBoxWin10Port.Text))
                {
                    // On invalid input the warning is shown and proxySettings.port keeps its last
                    // valid value, but the continue button still follows the URL check below.
                    MessageBox.Show("Der Port darf nur aus Zahlen bestehen.", "Numerische Eingabe Fehler", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    proxySettings.port = txtBoxWin10Port.Text;
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).proxySettings = proxySettings;
                }

                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = true;

                // With a non-empty port, the URL alone decides whether continuing is allowed.
                if (string.IsNullOrEmpty(txtBoxWin10Url.Text))
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = false;
                }
                else
                {
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = true;
                }
            }
            else
            {
                (Window.GetWindow(Application.Current.MainWindow) as MainWindow).btnContinue.IsEnabled = false;
            }
        }

        private void TxtBoxWin10User_TextChanged(object sender, TextChangedEventArgs e)
        {
            proxySettings.user = txtBoxWin10User.Text;
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).proxySettings = proxySettings;
        }

        private void TxtBoxWin10Domain_TextChanged(object sender, TextChangedEventArgs e)
        {
            proxySettings.domain = txtBoxWin10Domain.Text;
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).proxySettings = proxySettings;
        }

        private void TxtBoxWin10Password_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This box's text is read through its Password property rather than Text.
            proxySettings.password = txtBoxWin10Password.Password;
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).proxySettings = proxySettings;
        }

        private void txtBoxWin10Port_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only the exact text "8080" is cleared on focus; any other port text is kept for
            // editing.
            if (txtBoxWin10Port.Text.Equals("8080"))
            {
                txtBoxWin10Port.Text = string.Empty;
            }
        }

        #endregion Private Methods
    }
}
