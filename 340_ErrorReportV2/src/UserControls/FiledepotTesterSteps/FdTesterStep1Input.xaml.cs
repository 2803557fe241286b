/*
 * Builds and edits a list of file-depot test entries, then hands their parameters to the next
 * step. Tests live as FdTesterTest children of sp_tests. addTest and editTest open an
 * FdTesterNewTest dialog, pass it the URLs of the other tests, and apply its values only when its
 * create flag is set. Every change to the list ends in updateTestLabelsAndShowClearButton, which
 * keeps the delete-all and continue buttons in step with the count. On continue, each test's
 * result file name comes from an MD5 hash of its URL, older numbered copies are shifted, and this
 * control replaces itself with FdTesterStep2Result.
 */
using ErrorReportV2.UserControls.FiledepotTesterSteps.Templates;
using ErrorReportV2.Windows.FileDepotTester;
using log4net;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ErrorReportV2.UserControls.FiledepotTesterSteps {

    /// <summary>
    /// Interaktionslogik für FdTesterStep1Input.xaml
    /// </summary>
    public partial class FdTesterStep1Input : UserControl
    {

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The tester executable is expected in an FdTester subfolder beside the running assembly;
        /// btnContinue_Click checks that it exists before moving on.
        /// </summary>
        private String fileDepotTesterPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FdTester", "QuaneVex.FileDepotTester.exe");
        /// <summary>
        /// Folder under the machine-wide application data directory whose numbered result files are
        /// rotated before each run.
        /// </summary>
        private String resultFileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "logs", "FileDepotTester");
        private MainWindow sentMain;

        /// <summary>
        /// The first step of the filedepot-tester. You can add/edit/delete filedepot-tests
        /// </summary>
        /// <param name="_mainWindow">The mainWindow</param>
        public FdTesterStep1Input(MainWindow _mainWindow)
        {
            sentMain = _mainWindow;
            // InitializeComponent must run before addTest, which reads and fills sp_tests.
            this.InitializeComponent();
            sentMain.loadStepBar(false, 3, 1, Visibility.Visible);
            // Starts the list with one test holding the default values, added without a dialog.
            addTest(false);
        }

        /// <summary>
        /// Show's a Dialog to create a new FdTesterTest
        /// </summary>
        /// <param name="showDialog"></param>
        public void addTest(bool showDialog)
        {
            String url = "https://update.vendor.example/download/se/QuaneVexSetup.exe";
            int iterations = 1;
            long maxAge = 0;

            if (showDialog)
            {
                // The URLs of all current tests are passed to the dialog as existingUrls.
                List<string> existingUrls = new List<string>();

                foreach (FdTesterTest existingTest in this.sp_tests.Children)
                {
                    existingUrls.Add(existingTest.url);
                }

                FdTesterNewTest dialogNewTest = new FdTesterNewTest(url, iterations, maxAge, true, existingUrls);
                dialogNewTest.ShowDialog();

                // A cancelled dialog leaves create false, so nothing is added and nothing is
                // logged.
                if (!dialogNewTest.create)
                {
                    return;
                }

                url = dialogNewTest.url;
                iterations = dialogNewTest.iterations;
                maxAge = dialogNewTest.maxAgeMS;
            }

            FdTesterTest newTest = new FdTesterTest(this, url, iterations, maxAge);
            this.sp_tests.Children.Add(newTest);
            this.updateTestLabelsAndShowClearButton();

            log.Info(String.Format("Added new test with parameters: Url: {0} | Iterations: {1} | maxAgeMS {2}", url, iterations, maxAge));
        }

        /// <summary>
        /// Shows a Dialog to edit a selected FdTesterTest
        /// </summary>
        /// <param name="selectedTest">The selected FdTesterTest</param>
        public void editTest(FdTesterTest selectedTest)
        {
            List<string> existingUrls = new List<string>();

            foreach (FdTesterTest existingTest in this.sp_tests.Children)
            {
                // Only the other tests' URLs are passed, so this list differs from the one in
                // addTest by the selected test's own URL.
                if (existingTest != selectedTest)
                {
                    existingUrls.Add(existingTest.url);
                }
            }

            FdTesterNewTest dialogEditTest = new FdTesterNewTest(selectedTest.url, selectedTest.iterations, selectedTest.maxAgeMS, false, existingUrls);
            dialogEditTest.ShowDialog();

            if (!dialogEditTest.create)
            {
                return;
            }

            // The values are written back to the same FdTesterTest, so its place in sp_tests is
            // unchanged.
            selectedTest.url = dialogEditTest.url;
            selectedTest.iterations = dialogEditTest.iterations;
            selectedTest.maxAgeMS = dialogEditTest.maxAgeMS;

            log.Info(String.Format("Edited test {0} with parameters: Url: {1} | Iterations: {2} | maxAgeMS {3}", selectedTest.cliTest.Position, dialogEditTest.url, dialogEditTest.iterations, dialogEditTest.maxAgeMS));
            this.updateTestLabelsAndShowClearButton();
        }

        /// <summary>
        /// Change to the GetResults-xaml
        /// </summary>
        /// <param name="sender">The object sent</param>
        /// <param name="e">The RoutedEvent-Argument</param>
        public void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Four parallel lists with one entry per test in display order, all passed as strings
            // to the next step.
            List<string> urls = new List<string>();
            List<string> iterations = new List<string>();
            List<string> maxAges = new List<string>();
            List<string> filePaths = new List<string>();

            bool successfullRenamed = true;
            foreach (FdTesterTest test in this.sp_tests.Children)
            {
                urls.Add(test.url);
                iterations.Add(test.iterations.ToString());
                long maxAge = 0;
                // If reading maxAgeMS throws, the age stays 0.
                try
                {
                    maxAge = test.maxAgeMS;
                }
                catch { }
                // The value is scaled by 60000, so a stored 5 is passed on as "300000", and 0
                // stays 0.
                maxAge *= 60000;
                maxAges.Add(maxAge.ToString());


                // The result name depends only on the URL, so tests that share a URL share one
                // file series.
                string filePath = MD5Hash.MD5(test.url)+".json";
                int maxFiles = 10;
                string fileExtenstion = "json";

                // Shifts the older results for this URL up one number. A failure stops the loop
                // and the whole continue action, and the collected lists go unused.
                if(!renameExistingFiles(Path.Combine(this.resultFileDirectory, Path.GetFileNameWithoutExtension(filePath)), fileExtenstion, maxFiles))
                {
                    successfullRenamed = false;
                    break;
                }
                 
                // The new run writes to slot 1, which the shift has freed: <hash>.json becomes
                // <hash>.1.json. Only the file name is stored, without resultFileDirectory.
                filePath = Path.ChangeExtension(filePath, ".1.json");
                filePaths.Add(filePath);
            }

            if (successfullRenamed)
            {
                // Step 2 is created only when the tester executable is present; otherwise an error
                // box is shown and this step stays visible.
                if (File.Exists(this.fileDepotTesterPath))
                {

                    FdTesterStep2Result nextWindow = new FdTesterStep2Result(this.sentMain, this, this.fileDepotTesterPath, urls, iterations, maxAges, filePaths);

                    // The step change works by replacing this control in GridContentPart; this
                    // control is also handed to step 2 as a reference.
                    sentMain.GridContentPart.Children.Remove(this);
                    sentMain.GridContentPart.Children.Add(nextWindow);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.fdTesterNoExecutable, Properties.Resources.fdTesterError, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Update's the FdTesterTest-Headings
        /// </summary>
        public void updateTestLabelsAndShowClearButton()
        {
            // With no tests, delete-all and continue are disabled and delete-all gets the dimmed
            // colour; otherwise both are enabled.
            if (this.sp_tests.Children.Count == 0)
            {
                this.btn_deleteAll.IsEnabled = false;
                this.btn_deleteAll.TitleColor = "#7A7A7A";
                this.btn_deleteAll.IconColor = "#7A7A7A";
                this.btn_continue.IsEnabled = false;
            }
            else
            {
                this.btn_deleteAll.IsEnabled = true;
                this.btn_deleteAll.TitleColor = "#FF0F00";
                this.btn_deleteAll.IconColor = "#FF0F00";
                this.btn_continue.IsEnabled = true;
            }

            // Every test refreshes its labels after each change to the list.
            foreach (FdTesterTest test in this.sp_tests.Children)
            {
                test.updateLabels();
            }
        }

        private void btn_deleteAll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Removes every test at once without confirmation; the state update that follows
            // disables continue.
            this.sp_tests.Children.Clear();
            this.updateTestLabelsAndShowClearButton();
        }

        private void ButtonOnlyFAIcon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.addTest(true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hides the main window's button row while this step is shown; UserControl_Unloaded
            // restores it to a height of 32.
            this.sentMain.row_buttons.Height = new GridLength(0);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.sentMain.row_buttons.Height = new GridLength(32);
        }

        /// <summary>
        /// Rotates the numbered copies named fullFilePath.N.extension for N from 1 to maxFiles. The
        /// loop runs downward so each target N+1 is already free. With maxFiles 10, .10 is deleted,
        /// .9 moves to .10, and so on down to .1 moving to .2, which leaves .1 empty. Missing
        /// numbers are skipped. Any exception shows a message and returns false, and moves made
        /// before it stay in place.
        /// </summary>
        public static bool renameExistingFiles(string fullFilePath, string extension, int maxFiles)
        {
            bool successfull = true;
            try
            {
                for (int nextFileNumber = maxFiles; nextFileNumber >= 1; nextFileNumber--)
                {
                    // ChangeExtension appends to a name without an extension, so dir\hash with 3
                    // and json gives dir\hash.3.json.
                    string existingFilePath = Path.ChangeExtension(fullFilePath, string.Format(".{0}.{1}", nextFileNumber, extension));

                    if (File.Exists(existingFilePath))
                    {
                        if (nextFileNumber == maxFiles)
                        {
                            File.Delete(existingFilePath);
                        }
                        else
                        {
                            File.Move(existingFilePath, Path.ChangeExtension(fullFilePath, string.Format(".{0}.{1}", nextFileNumber + 1, extension)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                successfull = false;
                MessageBox.Show(Properties.Resources.fdTesterStep1BackupError+":\n"+ex.Message);
            }

            return successfull;
        }
    }
}
