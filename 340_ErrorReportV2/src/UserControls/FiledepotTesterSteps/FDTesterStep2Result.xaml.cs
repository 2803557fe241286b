/*
 * Runs the file-depot tests as the second step of a wizard. On load it builds one result row per
 * URL, looks up the file-depot URL with a 15-second timeout, and launches the external tester
 * executable with the joined test parameters. It then polls once per second: each tick reads the
 * status and finished-iteration counts held by the rows and drains the loading wave toward the
 * share of iterations done. Once no row is InProgress, it stops the tester and shows the summary,
 * report and restart buttons. Wave animations run off the UI thread, one at a time behind a
 * semaphore, and write back through the dispatcher.
 */
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using ErrorReportV2.UserControls.FiledepotTesterSteps.Templates;
using QuaneVex.WPFStyles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReportV2.UserControls.FiledepotTesterSteps
{
    /// <summary>
    /// Interaction logic for FDTesterStep2Result.xaml
    /// </summary>
    public partial class FdTesterStep2Result : UserControl
    {
        /// <summary>
        /// Main window that hosts this step; used to swap pages, hide or restore its button row and
        /// call its navigation handlers.
        /// </summary>
        private MainWindow sentMain;
        /// <summary>
        /// Polls once per second; created in UserControl_Loaded and started after the tester
        /// process is launched, or by stopAllTests.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        private FdTesterStep1Input previousPage;
        /// <summary>
        /// Set by the first tick in which every row has finished; from then on timer_Tick skips the
        /// row scan and the wave is driven to zero.
        /// </summary>
        private bool testFinished = false;
        /// <summary>
        /// Set by getNumberOfFinishedTests when any row is Failed and not cleared afterwards in
        /// this class, so the wave stays red once a failure was seen.
        /// </summary>
        private bool failedTest;
        private int numberOfTests;
        /// <summary>
        /// Total of all per-test iteration counts; the denominator for the wave fill.
        /// </summary>
        private int numberOfIterations;
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Logic.SearchFileDepot searchFileDepot;
        private string fileDepotTesterPath;

        /// <summary>
        /// Cleared once the final results are displayed, which stops all further wave and
        /// description updates on later ticks.
        /// </summary>
        private bool loadingWaveUpdate = true;
        /// <summary>
        /// Allows one setLoadingWaveValue animation at a time; ticks that arrive during an
        /// animation queue behind it.
        /// </summary>
        private SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);
        /// <summary>
        /// Overall outcome, set to Success or Failed when results are shown or on an error; it
        /// gates the report and restart buttons.
        /// </summary>
        Templates.FdTesterResult.resultFileStatus status = Templates.FdTesterResult.resultFileStatus.InProgress;
        /// <summary>
        /// Failed plus UnexpectedError rows, recounted from zero on every unfinished tick; used for
        /// the success count in the summary.
        /// </summary>
        private int failedTests = 0;
        private bool success;
        private bool testsStopped;
        /// <summary>
        /// Seconds to wait for the file-depot search before giving up.
        /// </summary>
        private int fileDepotMaxTimeout = 15;
        /// <summary>
        /// True only after this control has launched the tester; stopFileDepotTester kills the
        /// process by name only while it is set.
        /// </summary>
        private bool stopProcess;
        private bool formUnloaded;
        /// <summary>
        /// Parallel lists: entry i of each describes test i, and all four are joined in the same
        /// order for the tester's arguments.
        /// </summary>
        private List<string> urls;
        private List<string> iterations;
        private List<string> maxAgeMSs;
        private List<string> resultFileNames;

        /// <summary>
        /// Stores the inputs from step one; resultFileNames needs at least as many entries as urls,
        /// because the load handler indexes it per URL. Iteration strings are summed here, so a
        /// non-numeric entry throws during construction.
        /// </summary>
        public FdTesterStep2Result(MainWindow mainWindow, FdTesterStep1Input previousPage, string fileDepotTesterPath,
            List<string> urls, List<string> iterations, List<string> maxAgeMSs, List<string> resultFileNames)
        {
            sentMain = mainWindow;
            InitializeComponent();
            sentMain.loadStepBar(false, 3, 2, Visibility.Visible);

            this.previousPage = previousPage;
            this.fileDepotTesterPath = fileDepotTesterPath;
            this.urls = urls;
            this.iterations = iterations;
            this.maxAgeMSs = maxAgeMSs;
            this.resultFileNames = resultFileNames;
            numberOfTests = urls.Count;
            numberOfIterations = getNumberOfIterations();
        }

        /// <summary>
        /// The search runs on a worker thread and races a delay of fileDepotMaxTimeout seconds; if
        /// the delay wins, the search isn't cancelled, its result is ignored and the timeout
        /// message is shown. Each failure path ends in stopAndShowErrorMessage and returns before
        /// the timer starts.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hides the main window's button row for this step; UserControl_Unloaded gives it back
            // its 32-pixel height.
            sentMain.row_buttons.Height = new GridLength(0);

            //Setup Resultscreen and LoadingWave
            resultScreen.Title = "";
            resultScreen.Description = Properties.Resources.fdTesterStep2ExecutingTests;
            resultScreen.ShowIcon = false;

            loadingWave.WaveHeight = 10;
            // The wave is full at 1 and drains toward 0 as iterations finish; updateLoadingWave
            // treats a value at or below .01 as done.
            loadingWave.Value = 1;

            btn_showErrors.Visibility = Visibility.Hidden;
            btn_Report.Visibility = Visibility.Collapsed;
            btn_back.Visibility = Visibility.Collapsed;
            btn_restartTests.Visibility = Visibility.Collapsed;

            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);

            // One result row per URL, in list order, so row i matches entry i of every list.
            for(int i = 0; i<urls.Count; i++)
            {
                Templates.FdTesterResult result = new Templates.FdTesterResult(i, urls[i], resultFileNames[i]);
                sp_results.Children.Add(result);
            }

            log.Info("Starting search for FileDepot.");
            searchFileDepot = new Logic.SearchFileDepot();

            var searchFiledepotTask = Task.Run(() =>
            {
                return searchFileDepot.searchFiledepot();
            });

            //Start a Task that can trigger an Error Message if FileDepot is not found.
            Task timeoutTask = Task.Run(() =>
            {
                return Task.Delay(fileDepotMaxTimeout * 1000);
            });

            //Wait until either the filedepot is found or the timeout is reached.
            if (await Task.WhenAny(searchFiledepotTask, timeoutTask) == searchFiledepotTask)
            {
                // The page may have been left while the search ran; returning here keeps a tester
                // from being started for a page that is gone.
                if(formUnloaded) return;

                 string fileDepotURL = searchFileDepot.fileDepotURL;
                //Successfully found filedepotURL
                if (!string.IsNullOrEmpty(fileDepotURL) && fileDepotURL != "-1")
                {
                    string urlString = String.Join(";", urls);
                    string iterationsString = String.Join(";", iterations);
                    string maxAgeString = String.Join(";", maxAgeMSs);
                    string resultFileNameString = String.Join(";", resultFileNames);

                    // Each list becomes one semicolon-separated argument, e.g. urls a and b with
                    // iterations 10 and 20 give --urls="a;b" --iterations="10;20", so the tester
                    // pairs entries by position.
                    string launchString = "--machineName=" + Environment.MachineName + 
                        " --urls=" + quoteArgument(urlString) + " --iterations=" + quoteArgument(iterationsString) + 
                        " --maxAgeMS=" + quoteArgument(maxAgeString) + " --fileDepotURL=" + quoteArgument(fileDepotURL) + 
                        " --resultFileName=" + quoteArgument(resultFileNameString);

                    // Only one tester may run: the user either lets the running one be killed,
                    // with a 3-second pause for it to exit, or goes back to the previous step.
                    if (ProcessHandling.isProcessRunning("QuaneVex.FileDepotTester"))
                    {
                        if(MessageBox.Show(Properties.Resources.fdTesterStep2TestRunning, "FileDepot Tester",     
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            if (ProcessHandling.isProcessRunning("QuaneVex.FileDepotTester"))
                            {
                                ProcessHandling.stopProcessByName("QuaneVex.FileDepotTester");
                            }
                            await Task.Delay(3000);
                        }
                        else
                        {
                            // Reuses the back handler, which stops the not-yet-started timer,
                            // calls stopFileDepotTester (a no-op while stopProcess is false) and
                            // restores the previous page.
                            btn_back_Click(this, new RoutedEventArgs());
                            return;
                        }
                    }

                    //search FileDepotTester and start if found
                    if (System.IO.File.Exists(fileDepotTesterPath))
                    {
                        // Set before Start so every stop path from here on kills the tester by
                        // name.
                        stopProcess = true;

                        Process process = new System.Diagnostics.Process();
                        process.StartInfo.FileName = fileDepotTesterPath;
                        process.StartInfo.Arguments = launchString;
                        // Started directly and without a window; no output is read here, progress
                        // comes only from the rows' status and finishedIterations.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();

                        //start timers
                        foreach (FdTesterResult result in sp_results.Children)
                        {
                            result.timer.Start();
                        }
                    }
                    else
                    {
                        stopAndShowErrorMessage(Properties.Resources.fdTesterNoExecutable, "FileDepot Tester executable could not be found!");
                        return;
                    }
                    timer.Start();
                }
                else
                {
                    stopAndShowErrorMessage(searchFileDepot.errorMessage, searchFileDepot.logMessage);
                    return;
                }
            }
            else
            {
                stopAndShowErrorMessage(Properties.Resources.fdTesterTimeout, "Could not find File Depot (Timeout). Please try again.");
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line so the standard argument
        /// parser gets it back unchanged. Backslashes are counted and written only when the next
        /// character is known: before a quote n of them become 2n+1, before any other character
        /// they stay n, and at the end they are doubled so they can't escape the closing quote.
        /// Example: C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b". Null gives an empty
        /// quoted argument.
        /// </summary>
        private static string quoteArgument(string value)
        {
            if (value == null) return "\"\"";
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { backslashes++; continue; }
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Runs once per second on the UI thread. While unfinished it checks that the tester is
        /// alive, recounts the rows and finishes the run when none is InProgress; it then kills a
        /// tester left running after a user stop and advances the wave.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            updateAllErrorsButton();
            if (!testFinished)
            {
                // A tester that exits on its own before all rows finish is reported as an error,
                // and stopProcess is cleared first since there is no process left to kill. After a
                // user stop the exit is expected, so the check is skipped.
                if (!ProcessHandling.isProcessRunning("QuaneVex.FileDepotTester") && !testsStopped)
                {
                    stopProcess = false;

                    stopAndShowErrorMessage(Properties.Resources.fdTesterStep2TesterStopped, "Error: FileDepot Tester stopped! Please try again.");
                    return;
                }

                //Test if all tests have been finished
                bool finishedAll = true;
                success = true;
                bool allResultsSuccess = true;
                failedTests = 0;
                foreach (FdTesterResult result in sp_results.Children)
                {
                    switch (result.status)
                    {
                        case FdTesterResult.resultFileStatus.Success:
                            allResultsSuccess = false;
                            break;
                        case FdTesterResult.resultFileStatus.Failed:
                            success = false;
                            allResultsSuccess = false;
                            failedTests++;
                            break;
                        case FdTesterResult.resultFileStatus.UnexpectedError:
                            success = false;
                            allResultsSuccess = false;
                            failedTests++;
                            break;
                        case FdTesterResult.resultFileStatus.InProgress:
                            finishedAll = false;
                            break;
                    }
                }

                //IF: all tests are finished at the same time.
                if (finishedAll && !allResultsSuccess)
                {
                    // From here on the tick no longer scans rows; the wave animates to zero and a
                    // later tick shows the results.
                    testFinished = true;
                    btn_stopTests.Visibility = Visibility.Collapsed;
                    stopFileDepotTester();

                    sentMain.loadStepBar(false, 3, 3, Visibility.Visible);
                    sentMain.IconBlink();
                }
            }

            //IF: at any time one stops the FDTESTER
            if (testsStopped && ProcessHandling.isProcessRunning("QuaneVex.FileDepotTester"))
            {
                // After stopAllTests this kills the tester on the next tick, and again on any
                // later tick where it is still found running.
                stopFileDepotTester();
            }

            updateLoadingWave(testFinished);
        }


        /// <summary>
        /// Refreshes colour, progress text and wave level, or, once the wave has drained and
        /// testing is done, swaps to the final result view. Example: iterations 10 and 20 give
        /// numberOfIterations 30; with 15 finished the wave target is 1 − 15/30 = 0.5.
        /// </summary>
        private void updateLoadingWave(bool testFinished)
        {
            if (loadingWaveUpdate)
            {
                int testFinishedCount = getNumberOfFinishedTests();
                int iterationsFinishedCount = getNumberOfFinishedIterations();

                // Colour is decided only after a first row finishes: green, or red once any row
                // was seen Failed.
                if (testFinishedCount > 0)
                {
                    if (!failedTest)
                    {
                        loadingWave.Color = "#67BA68";
                        loadingWave_border.Stroke = BrushHelper.createBrushFromColorString("#84C785");
                    }
                    else
                    {
                        loadingWave.Color = "#CC3300";
                        loadingWave_border.Stroke = BrushHelper.createBrushFromColorString("#D65931");
                    }
                }

                //Default State: LoadingWave is still drawn
                if (loadingWave.Value > .01)
                {
                    if (!testFinished)
                    {
                        resultScreen.Description = Properties.Resources.fdTesterStep2ExecutingTests + $" ({testFinishedCount}/{numberOfTests})";
                    }

                    double newValue;
                    //testing was finished but lodingwave wants to be drawn, that should never be the case
                    //if it somehow happens, the wave will get collapsed.
                    if (testFinished)
                    {
                        newValue = 0;
                        //else if: at least 1 iteration per test is finished, start to fill the wave
                    }
                    else if (iterationsFinishedCount > 0)
                    {
                        // Fraction of all iterations still to run; e.g. 6 of 20 done gives 0.7.
                        newValue = 1.0 - (Convert.ToDouble(iterationsFinishedCount) / Convert.ToDouble(numberOfIterations));
                        //else: no iteration is finished instantly fill the wave to the beginning position
                    }
                    else
                    {
                        newValue = 1;
                    }
                    // Animated on a worker thread so the tick returns at once; setLoadingWaveValue
                    // marshals every read and write back through the dispatcher.
                    Task.Run(() => { setLoadingWaveValue(newValue); });
                }
                else
                //Show results
                {
                    // Reached on a tick after the wave has drained to .01 or below. Example: 3
                    // rows with failedTests 1 show 2/3 followed by the success text.
                    if (testFinished)
                    {
                        int successCount = sp_results.Children.Count - failedTests;
                        string successCountText = $"{successCount}/{sp_results.Children.Count}";
                        resultScreen.Description = successCountText + " " + Properties.Resources.fdTesterStep2Successful;

                        if (success)
                        {
                            status = FdTesterResult.resultFileStatus.Success;
                            resultScreen.Title = Properties.Resources.fdTesterStep2TestsSuccessful;
                            resultScreen.State = ResultScreen.States.Successful;
                            log.Info("FileDepot test finished: Successful!");
                        }
                        else
                        {
                            status = FdTesterResult.resultFileStatus.Failed;
                            resultScreen.Title = Properties.Resources.fdTesterStep2TestsFailed;
                            resultScreen.State = ResultScreen.States.Failed;
                            log.Info("FileDepot test finished: Failed!");
                        }

                        loadingWave_border.Visibility = Visibility.Hidden;
                        loadingWave.Visibility = Visibility.Hidden;
                        btn_back.Visibility = Visibility.Visible;

                        resultScreen.ShowIcon = true;
                        // Stops further updates, so this summary is built only once.
                        loadingWaveUpdate = false;

                        // Status was just set to Success or Failed in both branches above, so the
                        // report, restart and show-errors buttons appear in either case.
                        if (status != FdTesterResult.resultFileStatus.InProgress)
                        {
                            btn_Report.Visibility = Visibility.Visible;
                            btn_restartTests.Visibility = Visibility.Visible;

                            //Show UI Elements that hide/show cliui clis
                            btn_showErrors.IsEnabled = true;
                            btn_showErrors.Visibility = Visibility.Visible;
                            btn_showErrors.IconColor = "#000000";
                            btn_showErrors.TitleColor = "#000000";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Animates the wave down to newValue in steps of 0.004, or 0.010 once testing is done, one
        /// step per 10 ms; e.g. from 1 to 0.5 at 0.004 takes about 125 steps, at least about 1.25
        /// s. A rise, or any change after a user stop, is applied in one write. The finally block
        /// releases the semaphore even if a dispatcher call throws.
        /// </summary>
        private async void setLoadingWaveValue(double newValue)
        {
            //Wait until a current animation has finished.
            await semaphoreSlim.WaitAsync();
            try {
                // Runs on a worker thread, so the control's value is read and written only through
                // Dispatcher.Invoke.
                double currentValue = this.Dispatcher.Invoke(() => loadingWave.Value);
                double waveFillSpeed = 0.004;

                //if tests are done: speedup the fill animation.
                if (testFinished)
                {
                    waveFillSpeed = 0.010;
                }

                //loading wave has to go downwards: start animation
                if (newValue < currentValue && !testsStopped)
                {
                    // The loop stops at the last step not below newValue, so a drain to 0 ends
                    // within one step above 0, under the .01 threshold that updateLoadingWave uses
                    // to show results.
                    for (double i = currentValue; i >= newValue; i -= waveFillSpeed)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            loadingWave.Value = i;
                        }));
                        await Task.Delay(10);
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        loadingWave.Value = newValue;
                    }));
                }
            }
            finally
            {
                //Desync other animations
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Counts rows no longer InProgress and, as a side effect, sets failedTest when any row is
        /// Failed; UnexpectedError rows count as finished but don't set it.
        /// </summary>
        private int getNumberOfFinishedTests()
        {
            int finishedCount = 0;
            foreach (FdTesterResult finishedResult in sp_results.Children)
            {
                if (finishedResult.status != FdTesterResult.resultFileStatus.InProgress)
                {
                    finishedCount++;
                }

                if (finishedResult.status == FdTesterResult.resultFileStatus.Failed)
                {
                    failedTest = true;
                }
            }
            return finishedCount;
        }

        /// <summary>
        /// Sums the iteration strings; e.g. "10" and "20" give 30. Convert.ToInt32 throws on
        /// non-numeric text.
        /// </summary>
        private int getNumberOfIterations()
        {
            int iterationCount = 0;
            for(int i = 0; i < iterations.Count; i++)
            {
                iterationCount += Convert.ToInt32(iterations[i]);
            }
            return iterationCount;
        }

        /// <summary>
        /// Sums each row's finishedIterations, converted to int; compared with numberOfIterations
        /// for the wave fill.
        /// </summary>
        private int getNumberOfFinishedIterations()
        {
            int successfullyTested = 0;
            foreach (FdTesterResult result in sp_results.Children)
            {
                successfullyTested += Convert.ToInt32(result.finishedIterations);
            }
            return successfullyTested;
        }

        /// <summary>
        /// Stops polling and the tester, then puts the step-one page back in this control's place.
        /// </summary>
        private void btn_back_Click(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            timer.IsEnabled = false;

            stopFileDepotTester();

            sentMain.GridContentPart.Children.Remove(this);
            sentMain.GridContentPart.Children.Add(previousPage);
            sentMain.loadStepBar(false, 3, 1, Visibility.Visible);
        }

        /// <summary>
        /// Reuses the main window's navigation mouse handler by passing it a synthetic left-button
        /// event.
        /// </summary>
        private void btn_Ticket_Click(object sender, RoutedEventArgs e)
        {
            sentMain.NaviTicket_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(
                InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Left));
        }

        /// <summary>
        /// Opens the error report through the main window's navigation handler, with the same
        /// synthetic left-button event.
        /// </summary>
        private void btn_Report_Click(object sender, RoutedEventArgs e)
        {
            sentMain.NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(
                InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Left));
        }

        /// <summary>
        /// Toggles only Failed rows: if any of them is folded, all Failed rows are unfolded,
        /// otherwise all are folded. UnexpectedError rows are left as they are.
        /// </summary>
        private void btn_showErrors_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (getIsAnyResultCollapsed())
            {
                foreach (FdTesterResult result in sp_results.Children)
                {
                    if (result.status == FdTesterResult.resultFileStatus.Failed)
                    {
                        result.cliTestResult.IsUnfolded = true;
                    }
                }
            }
            else
            {
                foreach (FdTesterResult result in sp_results.Children)
                {
                    if (result.status == FdTesterResult.resultFileStatus.Failed)
                    {
                        result.cliTestResult.IsUnfolded = false;
                    }
                }
            }
            updateAllErrorsButton();
        }

        /// <summary>
        /// Labels the button by what a click would do, using the same Failed-row test as the click
        /// handler; timer_Tick calls it each second so it also follows folding done on single rows.
        /// </summary>
        private void updateAllErrorsButton()
        {
            //Show UI Elements that hide/show cliui clis
            if (getIsAnyResultCollapsed())
            {
                btn_showErrors.Title = Properties.Resources.fdTesterStep2ShowAllErrors;
                btn_showErrors.Icon = "\uf322";
            }
            else
            {
                btn_showErrors.Title = Properties.Resources.fdTesterStep2HideAllErrors;
                btn_showErrors.Icon = "\uf325";
            }
        }

        /// <summary>
        /// True when at least one Failed row is folded; false when there are no Failed rows at all.
        /// </summary>
        private bool getIsAnyResultCollapsed()
        {
            foreach (FdTesterResult result in sp_results.Children)
            {
                if (!result.cliTestResult.IsUnfolded && result.status == FdTesterResult.resultFileStatus.Failed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The timer is stopped first so timer_Tick no longer scans sp_results, which from here
        /// holds a single text block instead of result rows. The wave, result screen and stop
        /// button are collapsed, leaving the message and the back button.
        /// </summary>
        private void stopAndShowErrorMessage(string message, string logMessage)
        {
            log.Error("FileDepot tester stopped during test: " + logMessage);

            timer.IsEnabled = false;
            timer.Stop();
            sp_results.Children.Clear();

            TextBlock text = new TextBlock();
            text.TextWrapping = TextWrapping.Wrap;
            text.FontFamily = new System.Windows.Media.FontFamily("/QuaneVex.Toolkit;component/Resources/Fonts/#Roboto Light");
            text.FontSize = 14;
            text.Text = message;
            sp_results.Children.Add(text);

            loadingWave.Visibility = Visibility.Collapsed;
            resultScreen.Visibility = Visibility.Collapsed;
            loadingWave_border.Visibility = Visibility.Collapsed;
            btn_stopTests.Visibility = Visibility.Collapsed;

            btn_back.Visibility = Visibility.Visible;
            lbl_testProgressTitle.Content = Properties.Resources.fdTesterStep2TestFailed;

            status = FdTesterResult.resultFileStatus.Failed;
        }

        /// <summary>
        /// Runs when the page leaves the window, as on back and restart; the tester is stopped if
        /// this page started it, and formUnloaded tells a still-running load handler to quit.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            formUnloaded = true;
            sentMain.row_buttons.Height = new GridLength(32);
            stopFileDepotTester();
        }

        private void btn_stopTests_Click(object sender, RoutedEventArgs e)
        {
            stopAllTests();
        }

        /// <summary>
        /// Marks every row still InProgress as Failed with a stopped note, adding its error text
        /// only if not already shown. testsStopped makes the next tick skip the tester-exit error
        /// and kill the process, and since no row is left InProgress that tick also finishes the
        /// run.
        /// </summary>
        private void stopAllTests()
        {
            btn_stopTests.Visibility = Visibility.Collapsed;
            testsStopped = true;
            timer.Start();

            foreach (FdTesterResult result in sp_results.Children)
            {
                if (result.status == FdTesterResult.resultFileStatus.InProgress)
                {
                    if (!result.sp_results.Children.Contains(result.errorText))
                    {
                        result.sp_results.Children.Add(result.errorText);
                    }
                    result.errorText.Text = "• " + Properties.Resources.fdTesterStep2TestStopped + "\n";

                    result.cliTestResult.ShowChevronButton = true;
                    result.stopped = true;
                    result.status = Templates.FdTesterResult.resultFileStatus.Failed;
                    result.cliTestResult.Description = Properties.Resources.fdTesterStep2StoppingTest;
                }
            }
        }

        /// <summary>
        /// Leaves this page and hands control to step one's continue handler, as if continue had
        /// been pressed there again.
        /// </summary>
        private void btn_restartTests_Click(object sender, RoutedEventArgs e)
        {
            timer.IsEnabled = false;
            timer.Stop();

            sentMain.GridContentPart.Children.Remove(this);
            previousPage.btnContinue_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Kills processes by the tester's name, but only after this control has launched one.
        /// </summary>
        private void stopFileDepotTester()
        {
            if (stopProcess)
            {
                ProcessHandling.stopProcessByName("QuaneVex.FileDepotTester");
            }
        }
    }
}
