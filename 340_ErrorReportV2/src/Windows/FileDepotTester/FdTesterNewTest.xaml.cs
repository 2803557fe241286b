/*
 * Dialog that creates or edits one test entry made of a URL, an iteration count and a maximum age
 * in milliseconds. Each text box is checked live by its TextChanged handler, which clears and then
 * may set the message in its own error label. The two number boxes also reject typed non-digits.
 * The save button repeats the same checks without showing messages. Only when all of them pass
 * does it copy the parsed values into the public fields, set create and close the window. The urls
 * list is only read here, to reject a URL that is already listed.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ErrorReportV2.Windows.FileDepotTester
{
    /// <summary>
    /// Interaction logic for FdTesterNewTest.xaml
    /// </summary>
    public partial class FdTesterNewTest : Window
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string url;

        public int iterations;

        public Int64 maxAgeMS;

        public bool create;

        /// <summary>
        /// Matches text made only of digits, and also matches the empty string, which is why every
        /// use pairs it with an IsNullOrEmpty check; TryParse then limits the numeric range.
        /// </summary>
        private Regex regex = new Regex("^[0-9]*$");

        private DispatcherTimer urlDelayTimer;

        /// <summary>
        /// Existing URLs; a duplicate is an exact, case-sensitive match against any entry.
        /// </summary>
        private List<string> urls;

        public FdTesterNewTest(string url, int iterations, Int64 maxAgeMS, bool createNew, List<string> urls)
        {
            InitializeComponent();

            if (createNew)
            {
                Title = ErrorReportV2.Properties.Resources.fdTesterNewTestCreateNew;
                btn_save.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestCreateNew;
            }
            else
            {
                Title = ErrorReportV2.Properties.Resources.fdTesterNewTestEdit;
                btn_save.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestSave;
            }
            // Assigning the Text properties below raises the TextChanged handlers, and the URL
            // handler reads urls, so the list is assigned first.
            this.urls = urls;
            resetErrorMessages();
            txtBox_URL.Text = url;
            txtBox_iterations.Text = iterations.ToString();
            txtBox_maxAgeMS.Text = maxAgeMS.ToString();           
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            bool allCorrect = true;
            bool iterationsCorrect = true;
            bool maxAgeMSCorrect = true;
            bool urlCorrect = true;

            try                 // validate URL with a new Uri instance (throws exception if not valid (not starting with http:// or https://)
            {
                Uri uri = new Uri(txtBox_URL.Text);
            }
            catch
            {
                urlCorrect = false;
            }
            if (urls.Contains(txtBox_URL.Text))
            {
                urlCorrect = false;
            }

            // Only digits and not exactly "0". A value like "00" still passes, and a digit string
            // too large for Int32 is rejected.
            if (!regex.IsMatch(txtBox_iterations.Text) || String.IsNullOrEmpty(txtBox_iterations.Text) || txtBox_iterations.Text == "0" || !Int32.TryParse(txtBox_iterations.Text, out int parsedIterations))
            {
                iterationsCorrect = false;
            }

            // Unlike iterations, "0" is accepted here; a digit string beyond Int64's range, such
            // as twenty nines, fails TryParse.
            if (!regex.IsMatch(txtBox_maxAgeMS.Text) || String.IsNullOrEmpty(txtBox_maxAgeMS.Text) || !Int64.TryParse(txtBox_maxAgeMS.Text, out long parsedMaxAgeMS))
            {
                maxAgeMSCorrect = false;
            }

            if (!iterationsCorrect || !maxAgeMSCorrect || !urlCorrect)
            {
                allCorrect = false;
            }

            // The Convert calls cannot fail, because the same texts already passed TryParse.
            if (allCorrect)
            {
                url = txtBox_URL.Text;
                iterations = Convert.ToInt32(txtBox_iterations.Text);
                maxAgeMS = Convert.ToInt64(txtBox_maxAgeMS.Text);
                // Set only on a valid save; any other way of closing leaves create and the value
                // fields unchanged.
                create = true;
                System.Windows.Window.GetWindow(this).Close();
            }
        }

        private void txtBox_Iterations_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops any typed chunk that contains a non-digit, such as "a"
            // or "-". The full text is still validated on TextChanged.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void txtBox_maxAgeMS_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void resetErrorMessages()
        {
            lbl_error_iterations.Content = string.Empty;
            lbl_error_maxAgeMS.Content = string.Empty;
            lbl_error_url.Content = string.Empty;
        }

        /// <summary>
        /// The label is cleared first and the format is tested on a worker thread. The duplicate
        /// test runs after execution returns to the UI thread, so its message replaces any format
        /// message.
        /// </summary>
        private async void txtBox_URL_TextChanged(object sender, TextChangedEventArgs e)
        {
            lbl_error_url.Content = string.Empty;
            
            string currentUrl = txtBox_URL.Text;        // URL can change during await
            
            await Task.Run(() => 
            {
                try
                {
                    Uri uri = new Uri(currentUrl);
                }
                catch
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>                 // UI elements must be accessed from the main thread (since this runs inside a new task)
                    { 
                        if(!txtBox_URL.Text.Contains("http://") && !txtBox_URL.Text.Contains("https://"))
                        {
                            lbl_error_url.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestUrlNoHttp ?? "";
                        }
                        else
                        {
                            lbl_error_url.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestUrlInvalid ?? "";
                        }
                    }));
                }
            });

            // This reads the box again rather than currentUrl, so it tests whatever text is
            // present when the await completes.
            if (urls.Contains(txtBox_URL.Text))
            {
                lbl_error_url.Content = ErrorReportV2.Properties.Resources.fdTesterUrlExists ?? "";
            }
        }

        private void txtBox_iterations_TextChanged(object sender, TextChangedEventArgs e)
        {
            lbl_error_iterations.Content = string.Empty;

            // Same rule as the save check: "00" passes, while "" and "0" show the message.
            if (!regex.IsMatch(txtBox_iterations.Text) || String.IsNullOrEmpty(txtBox_iterations.Text) || txtBox_iterations.Text == "0" || !Int32.TryParse(txtBox_iterations.Text, out int parsedIterations))
            {
                lbl_error_iterations.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestInvalidIterations ?? "";
            }
        }
        private void txtBox_maxAgeMS_TextChanged(object sender, TextChangedEventArgs e)
        {
            lbl_error_maxAgeMS.Content = string.Empty;

            if (!regex.IsMatch(txtBox_maxAgeMS.Text) || String.IsNullOrEmpty(txtBox_maxAgeMS.Text) || !Int64.TryParse(txtBox_maxAgeMS.Text, out long parsedMaxAgeMS))
            {
                lbl_error_maxAgeMS.Content = ErrorReportV2.Properties.Resources.fdTesterNewTestInvalidMaxAgeMS ?? "";
            }
        }
    }
}
