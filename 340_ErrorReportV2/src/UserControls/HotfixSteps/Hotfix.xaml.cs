/*
 * Validates the hotfix number text typed into this step and passes the result to the main window.
 * Each text change copies the box text into hotfixNumbers, runs checkHotfixNumbers, and stores
 * either that text or "-1" on MainWindow.hotfixNumbers, so that field is "-1" whenever the current
 * text fails the check.
 */
using log4net;
using System;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.HotfixSteps
{
    /// <summary>
    /// Interaction logic for Hotfix.xaml
    /// </summary>
    public partial class Hotfix : UserControl
    {
        /// <summary>
        /// Holds the raw box text from the latest change, spaces included; checkHotfixNumbers reads
        /// this field, so it must be set before that call.
        /// </summary>
        public string hotfixNumbers = null;

        /// <summary>
        /// Class_Methods.log handling
        /// </summary>
        private static readonly ILog log =
        LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public Hotfix()
        {
            InitializeComponent();
        }

        private void TxtBoxHotfixNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // read hotfix number and save to string
                hotfixNumbers = txtBoxHotfixNumber.Text;

                // Runs on every keystroke, so an invalid or emptied box shows an error dialog on
                // each change. For example "12, 34" passes and is stored unchanged, while "12a"
                // stores "-1".
                if (checkHotfixNumbers() == true)
                {
                    (System.Windows.Window.GetWindow(System.Windows.Application.Current.MainWindow) as MainWindow).hotfixNumbers = hotfixNumbers;
                }
                else
                {
                    (System.Windows.Window.GetWindow(System.Windows.Application.Current.MainWindow) as MainWindow).hotfixNumbers = "-1";
                }
            }
            catch (Exception ex)
            {
                // If the main window is not a MainWindow, the as cast gives null, and the
                // exception from the assignment is caught here and only logged.
                log.Error("Error while reading/setting hotfix number: " + ex);
            }
        }

        public bool checkHotfixNumbers()
        {
            bool checkFlag = true;

            if (!string.IsNullOrEmpty(hotfixNumbers))
            {
                // Spaces are removed before checking, so only digits and commas may remain;
                // char.IsDigit also accepts non-ASCII Unicode decimal digits.
                foreach (var c in hotfixNumbers.Trim().Replace(" ", ""))
                {
                    if (!char.IsDigit(c) && !c.Equals(',') && !c.Equals(" "))
                    {
                        checkFlag = false;
                    }
                }

                if (checkFlag == true)
                {
                    try
                    {
                        return true;
                    }
                    catch (NullReferenceException ex)
                    {
                        log.Error("QuaneVex seems to be not properly installed ", ex);
                        System.Windows.MessageBox.Show(ErrorReportV2.Properties.Resources.hotfixInstallErrorMsgBox, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        return false;
                    }
                }
                else
                {
                    log.Error("Not a valid hotfix number entered");
                    System.Windows.MessageBox.Show(ErrorReportV2.Properties.Resources.hotfixNoValidMsgBox, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return false;
                }
            }
            else
            {
                // Null and empty text take this branch, which shows a warning rather than the
                // invalid-number error.
                log.Error("No hotfix number entered");
                System.Windows.MessageBox.Show(ErrorReportV2.Properties.Resources.hotfixNoNumberMsgBox, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
