/*
 * Shows one file depot test run as a list item and fills it in from a JSON result file that
 * another process writes. The constructor builds a shortened title from the URL and points at the
 * result file named by the hashed file name. It also creates a one-second DispatcherTimer but does
 * not start it, so the caller must enable it. Each tick rereads the whole file and shows progress
 * while the status is InProgress. On the first final status it stops the timer and shows the
 * outcome, the success count and any errors.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ErrorReportV2.UserControls.FiledepotTesterSteps.Templates
{
    /// <summary>
    /// Interaction logic for FDTesterResult.xaml
    /// </summary>
    public partial class FdTesterResult : UserControl
    {
        /// <summary>
        /// Result files live in one shared folder under the common application data directory, not
        /// in a per-user location.
        /// </summary>
        private string resultFileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "logs", "FileDepotTester");
        /// <summary>
        /// Longest title shown; longer file names keep only their last 30 characters.
        /// </summary>
        private const int maxFileNameLength = 30;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string resultFile;
        /// <summary>
        /// A value of -1 makes every tick skip reading, so no result is ever shown.
        /// </summary>
        private int resultID;
        private bool collapsed = false;
        /// <summary>
        /// Set once a final status has been handled; after that, ticks do nothing even if the timer
        /// fires again.
        /// </summary>
        private bool resultFound = false;
        /// <summary>
        /// Starts as InProgress and, once it leaves that value, is never overwritten from the file
        /// again.
        /// </summary>
        public resultFileStatus status = resultFileStatus.InProgress;
        /// <summary>
        /// Holds FinishedIterations from the latest read; the success count shown on completion
        /// uses a separate local value.
        /// </summary>
        public int finishedIterations = 0;
        public DispatcherTimer timer;
        /// <summary>
        /// Built in code rather than in XAML and added to sp_results only when there is something
        /// to show.
        /// </summary>
        public TextBlock errorText = new TextBlock();
        /// <summary>
        /// When true at completion, every iteration is counted as failed and the message says the
        /// test was stopped.
        /// </summary>
        public bool stopped = false;

        public FdTesterResult(int resultID, string url, string hashedFilename)
        {
            InitializeComponent();

            cliTestResult.Description = Properties.Resources.fdTesterStep2Connecting;
            cliTestResult.ShowChevronButton = false;
            cliTestResult.IsLoading = true;
            collapseResults(true);

            // set title after collapse result because collapse resets title
            if (!string.IsNullOrEmpty(url))
            {
                string fileName = "";
                try
                {
                    // Takes the last path segment of the URL; an invalid URL throws and is
                    // ignored, leaving the name empty so the raw URL is used below.
                    fileName = Path.GetFileName(new Uri(url).LocalPath);
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = url;
                }

                if (fileName.Length > maxFileNameLength)
                {
                    // Drops leading characters so that exactly maxFileNameLength remain; for a
                    // 42-character name, (30 - 42) * -1 = 12 characters are removed and the title
                    // becomes four dots plus the last 30.
                    fileName = fileName.Remove(0, (maxFileNameLength - fileName.Length) * -1);
                    fileName = "...." + fileName;
                }

                if (!string.IsNullOrEmpty(fileName))
                {
                    cliTestResult.Title = fileName;
                }
                else
                {
                    cliTestResult.Title = url;
                }
            }
            
            this.resultID = resultID;
            resultFile = Path.Combine(resultFileDirectory, hashedFilename);
            // Positions are shown one-based, so result 0 appears as 1.
            cliTestResult.Position = resultID + 1;

            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.FontFamily = cliTestResult.customListItemControl.txtbox_description.FontFamily;
            errorText.FontSize = 14;

            // A new DispatcherTimer does not run until it is started or enabled, so polling begins
            // only when outer code does that. Its ticks run on the UI thread, which lets the
            // handler update controls directly.
            timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Reads only until a final status is found, only for a real result ID, and only once
            // the writer has created the file.
            if (resultFound == false && resultID != -1 && File.Exists(resultFile) == true)
            {
                try
                {
                    string json;

                    // FileShare.ReadWrite lets the file be opened while the test process still has
                    // it open for writing.
                    using (var fs = new FileStream(resultFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs))
                    {
                        json = sr.ReadToEnd();
                    }

                    // An empty file, such as one just created, is skipped and retried on the next
                    // tick.
                    if (string.IsNullOrEmpty(json) == false)
                    {
                        dynamic resultJson = JObject.Parse(json);
                        // A good read after an earlier failure removes the failure line set in the
                        // catch block below.
                        if (errorText.Text == " • Could not read result file")
                        {
                            errorText.Text = "";
                            sp_results.Children.Remove(errorText);
                        }
                        finishedIterations = resultJson.FinishedIterations;

                        if (status == resultFileStatus.InProgress)
                        {
                            status = resultJson.Status;
                        }

                        // Reached once per result: resultFound blocks later reads, so the final
                        // handling and the error appending below run a single time.
                        if (status != resultFileStatus.InProgress)
                        {
                            resultFound = true;
                            timer.IsEnabled = false;
                            cliTestResult.IsLoading = false;
                            // Defaults to failure, so a status value outside the listed cases is
                            // shown as unsuccessful.
                            cliTestResult.Success = false;

                            switch (status)
                            {
                                case resultFileStatus.Success:
                                    cliTestResult.Success = true;
                                    cliTestResult.Message = Properties.Resources.fdTesterSuccess;
                                    break;
                                case resultFileStatus.Failed:
                                    cliTestResult.Message = Properties.Resources.fdTesterError;
                                    cliTestResult.Success = false;
                                    break;
                                case resultFileStatus.UnexpectedError:
                                    cliTestResult.Message = Properties.Resources.fdTesterUnexpectedError;
                                    cliTestResult.Success = false;
                                    break;
                            }
                            
                            JArray errors;
                            try
                            {
                                int failedIterations = resultJson.FailedIterations;
                                // A stopped test is reported with all iterations failed, which
                                // gives 0 successful.
                                if (stopped == true)
                                {
                                    failedIterations = resultJson.Iterations;
                                    cliTestResult.Message = Properties.Resources.fdTesterStep2TestStopped;
                                }
                                else
                                {
                                    failedIterations = resultJson.FailedIterations;
                                }
                                
                                // Example: Iterations 10 and FailedIterations 3 give 7/10 followed
                                // by the localized Successful text.
                                int finishedIterations = Convert.ToInt32(resultJson.Iterations) - Convert.ToInt32(failedIterations);
                                cliTestResult.Description = string.Format("{0}/{1} {2}", finishedIterations, resultJson.Iterations, Properties.Resources.fdTesterStep2Successful);
                            }
                            catch(Exception ex)
                            {
                                // A missing or non-numeric count only logs, and the description
                                // keeps its previous progress text.
                                log.Error(string.Format("Could not convert iterations to integer: Iterations: {0} | FailedIterations: {1}", resultJson.Iterations, resultJson.FailedIterations));
                            }
                            
                            // Each error string is appended as a bullet followed by a blank line,
                            // and the chevron lets the user unfold the list.
                            errors = resultJson.Errors;
                            if (errors.Count > 0)
                            {
                                cliTestResult.ShowChevronButton = true;

                                if (sp_results.Children.Contains(errorText) == false)
                                {
                                    sp_results.Children.Add(errorText);
                                }

                                foreach (var error in errors)
                                {
                                    string errorString = (string)error;
                                    errorText.Text += "• " + errorString + " \n\n";
                                }
                            }
                        }
                        
                        if (status == resultFileStatus.InProgress)
                        {
                            // While the test runs, the description shows progress taken straight
                            // from the file, for example 4/10.
                            cliTestResult.Description = string.Format("{0}: {1}/{2}", Properties.Resources.fdTesterStep2InProgress, resultJson.FinishedIterations, resultJson.Iterations);
                        }
                    }
                }
                catch
                {
                    // Any exception while reading, parsing or updating lands here. If it happened
                    // before a final status was recorded, resultFound is still false and the next
                    // tick retries.
                    sp_results.Visibility = Visibility.Visible;
                    errorText.Text = " • Could not read result file";
                    log.Error("Could not read result file: " + resultFile);

                    if (sp_results.Children.Contains(errorText) == false)
                    {
                        sp_results.Children.Add(errorText);
                    }
                }
            }
        }


        private void collapseResults(bool collapse) // collapse the result details
        {
            // Folding is driven by the list item's IsUnfolded property, the inverse of collapse.
            cliTestResult.IsUnfolded = !collapse;
        }

        /// <summary>
        /// InProgress is the only value that keeps the timer polling; the other three end it and
        /// choose the message.
        /// </summary>
        public enum resultFileStatus
        {
            Success  = 0,
            Failed = 1,
            UnexpectedError = 2,
            InProgress = 3
        }
    }
}
