/*
 * Builds a diagnostic zip report as one wizard step. It stops the three services in
 * _processesDictionary and the PowerShell processes that match, then copies logs, config files,
 * event logs and a system summary into a fresh random folder under the temp path. It then restarts
 * the services, zips the folder and, if uploadFile is set, uploads it. startFileCreation runs
 * createLogZip on a thread-pool thread, and createLogZip calls startProcedure before
 * startZipThread, so every UI change on that path goes through Dispatcher.Invoke. getFilesToCopy
 * picks a copy strategy from substrings of each source path and recurses through
 * copyPowerShellFolder and copyProgramDataFolder, all sharing _temporaryDirectory, the
 * cancellation token and the isSetupLogExisting and isServiceRestarted flags.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using Timer = System.Timers.Timer;

namespace ErrorReportV2.UserControls.ReportSteps
{
    public partial class ReportStep2Create
    {
        #region Declaration
        /// <summary>
        /// log4net logger named after this class; it takes the detailed trace that the UI labels
        /// only summarise.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Plain-text trace of the gathering run, written next to the log4net messages as each
        /// source is scanned, copied or found missing.
        /// </summary>
        private readonly StringBuilder internalLog = new StringBuilder();
        /// <summary>
        /// Output folder for the zip; it must be set before startFileCreation, which passes it to
        /// createLogZip as outputFolder.
        /// </summary>
        public string savePath;
        /// <summary>
        /// Set by startProcedure to a new random folder ending in a backslash; startZipThread zips
        /// this folder, so gathering has to run first.
        /// </summary>
        private string _temporaryDirectory = "";
        /// <summary>
        /// CommonApplicationData with no trailing separator. getFilesToCopy uses it to route any
        /// source under that root, and getAviraLogfiles builds one of its source paths from it.
        /// </summary>
        private readonly string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Each member's ToString() is the name handed to a ProcessHandler in _processesDictionary,
        /// so renaming a member changes which service is controlled.
        /// </summary>
        private enum Services
        {
            /// <summary>
            /// Restarted second by restartServicesInThread; its ServiceFolder also feeds
            /// writeSummary.
            /// </summary>
            CCservice,
            /// <summary>
            /// Restarted last; a failure to restart it is only logged and does not clear
            /// isServiceRestarted.
            /// </summary>
            MACService,
            /// <summary>
            /// Restarted first; its ServiceFolder is where startProcedure begins gathering and what
            /// getFilesToCopy compares against to choose text-file copying.
            /// </summary>
            SE3Recovery
        }

        /// <summary>
        /// Set by the caller before startFileCreation; when true, startProcedure also runs
        /// getAviraLogfiles.
        /// </summary>
        public bool gatherAviraLogs;
        /// <summary>
        /// When true, startProcedure also gathers per-user and updater logs through
        /// getTrayIconLogfiles.
        /// </summary>
        public bool gatherTrayIconLogs;
        /// <summary>
        /// Decides whether createLogZip uploads the zip, and whether the next step shows the
        /// upload-failed text when no URL came back.
        /// </summary>
        public bool uploadFile = true;
        /// <summary>
        /// Created once per control instance, so after UserControl_Unloaded cancels it, every token
        /// later taken from it is already cancelled.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();

        /// <summary>
        /// Eight filler messages that the 15-second timer in createLogZip shows one by one while
        /// startProcedure is busy; inbetweenOutput's limit of 8 matches this length.
        /// </summary>
        private string[] fakeOutputs =
        {
            Resources.stepFakeOutput1,
            Resources.stepFakeOutput2,
            Resources.stepFakeOutput3,
            Resources.stepFakeOutput4,
            Resources.stepFakeOutput5,
            Resources.stepFakeOutput6,
            Resources.stepFakeOutput7,
            Resources.stepFakeOutput8
        };

        /// <summary>
        /// Stays default(CancellationToken), which can never be cancelled, until startFileCreation
        /// assigns it; currentStepOutput reads it to decide whether to animate.
        /// </summary>
        private CancellationToken token;
        /// <summary>
        /// Index of the next filler message; nothing shown resets it, so on one instance the
        /// messages appear at most once in total.
        /// </summary>
        private int fakesOutputted;

        /// <summary>
        /// Maps resource keys to separator characters; FolderDelimiter gives the backslash used to
        /// split and build paths throughout.
        /// </summary>
        private readonly Dictionary<string, char> _delimiter = new Dictionary<string, char>
        {
            {Resources.FolderDelimiter, '\\'},
            {Resources.TempNameSeperator, 'T'}
        };

        /// <summary>
        /// Maps resource keys to extensions with their leading dot, matching what Path.GetExtension
        /// returns; copyProgramDataFolder uses the Conf entry.
        /// </summary>
        private readonly Dictionary<string, string> _fileExtensions = new Dictionary<string, string>
        {
            {Resources.Conf, ".conf"},
            {Resources.Text, ".txt"},
            {Resources.EventLog, ".evtx"},
            {Resources.DB, ".db"}
        };

        /// <summary>
        /// One ProcessHandler per service, created when the control is built. stopServices,
        /// restartServicesInThread and startProcedure all go through this dictionary.
        /// </summary>
        private readonly Dictionary<Services, ProcessHandler> _processesDictionary = new Dictionary
            <Services, ProcessHandler>
        {
            {(Services.CCservice), new ProcessHandler(Services.CCservice.ToString())},
            {(Services.MACService), new ProcessHandler(Services.MACService.ToString())},
            {(Services.SE3Recovery), new ProcessHandler(Services.SE3Recovery.ToString())}
        };

        /// <summary>
        /// Shared flag for the setup.log searches in getFilesToCopy; getAviraLogfiles clears it at
        /// its start, and the search branches set it when they copy a setup.log.
        /// </summary>
        private bool isSetupLogExisting;

        /// <summary>
        /// Result flag for restartServices; restartServicesInThread runs on another thread and
        /// clears it on failure, and restartServices reads it after Join.
        /// </summary>
        private bool isServiceRestarted;
    #endregion
        /// <summary>
        /// Builds the XAML tree; the short error label starts hidden and createLogZip shows it only
        /// when zipping or uploading fails.
        /// </summary>
        public ReportStep2Create()
        {
            InitializeComponent();
            lblShortErrorMessage.Visibility = Visibility.Hidden;
        }

        #region Events
        /// <summary>
        /// Starts a mailto: URI through the shell, which hands it to the system's default mail
        /// handler.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("mailto:" + Resources.SupportMail);
        }

        /// <summary>
        /// Resets the error, support and success indicators each time the control is shown, since
        /// an earlier run may have left them visible.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //Every time a loaded, reset warning message which is only set when a step fails
            lblError.Visibility = Visibility.Hidden;
            textblockSupport.Visibility = Visibility.Hidden;
            lblSuccessIcon.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Leaving the step cancels the shared source, so the running createLogZip stops at its
        /// next check, and the taskbar progress is reset to 0.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            source.Cancel();

            Dispatcher.Invoke(new Action(() =>
            {
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).TaskbarItemInfo.ProgressValue = 0;
            }));
        }
        #endregion

        /// <summary>
        /// Entry point for the step. It is async void, so exceptions escape to the dispatcher
        /// rather than to a caller. The await resumes on the UI thread, which lets the code after
        /// it touch controls directly.
        /// </summary>
        public async void startFileCreation()
        {
            // Runs before token is assigned, so it uses the default token and always animates its
            // 5 steps.
            currentStepOutput(Resources.stepOutputReportFileCreation, 5);
            token = source.Token;

            // createLogZip is synchronous work that returns a finished task, and Task.Run moves
            // all of it off the UI thread; the result is the zip path, or "" after cancellation or
            // timeout.
            var pathForZipSaving = await Task.Run(() => createLogZip(savePath, token));

            // After a cancellation the step does not move on; MainWindow keeps its current
            // content.
            if (!token.IsCancellationRequested)
            {
                // Shown both on success and on failure; the else branch below changes its glyph to
                // mark a failure.
                lblSuccessIcon.Visibility = Visibility.Visible;

                // The only success test is whether the zip file exists, so "" or a path where
                // zipping failed both take the failure branch.
                if (File.Exists(pathForZipSaving))
                {
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).successfullyCreatedZip = true;
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedPath = pathForZipSaving;
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.IsEnabled = true;
                }
                else
                {
                    // Replaces the icon glyph so that the same label signals that no zip was
                    // produced.
                    lblSuccessIcon.Content = "\uF06A";

                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).successfullyCreatedZip = false;
                }

                // Puts the result step in place of the content grid and sets MainWindow's buttons
                // and step bar for the final page.
                var step3 = new ReportStep3Result();
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Clear();
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Add(step3);
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).selectedCategory = "reportStep3";
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnBack.Visibility = Visibility.Visible;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnCancel.Visibility = Visibility.Hidden;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = Resources.mainBtnFinish;

                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).loadStepBar(false, 4, 4);

                // Reads savedPath back from MainWindow, so on failure the result step shows
                // whatever path an earlier run left there.
                step3.formiPath.Title = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedPath;
                step3.formiUrl.Title = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl;
                step3.uploadFile = uploadFile;
                // The result step takes its own copies of the outcome flags because
                // MainWindow.savedUrl is cleared below.
                step3.successfullyCreatedZip = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).successfullyCreatedZip;

                // A non-empty savedUrl means Uploader returned a link; createLogZip set it through
                // Dispatcher before this continuation ran.
                if (!(((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl == null ||
                      ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl == ""))
                {
                    step3.textBlockFileUploaded.Visibility = Visibility.Visible;
                    step3.formiUrl.Visibility = Visibility.Visible;
                }
                else if (uploadFile)
                {
                    step3.textBlockFileUploaded.Visibility = Visibility.Visible;
                    step3.textBlockFileUploaded.Text = Resources.reportStep3UploadFailed;
                }

                // Stores the path and URL on the result step so they survive the reset of savedUrl
                // that follows.
                step3.path = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedPath;
                step3.url = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl;

                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl = "";
            }
        }

        /// <summary>
        /// Shows a step message and advances the bar by progressBarAddingPercent units, one every
        /// 20 ms, so a value of 5 takes about 100 ms. It blocks its caller and is called from
        /// background threads, which is why each UI change is marshalled.
        /// </summary>
        public void currentStepOutput(string message, int progressBarAddingPercent)
        {
            // The label is updated even after cancellation, so the last step message stays
            // visible.
            Dispatcher.Invoke(new Action(() => { lblCurrentStep.Content = message; }));
            if (!token.IsCancellationRequested)
            {
                for (var i = 0; i < progressBarAddingPercent; i++)
                {
                    // Each unit is a separate Invoke, so the bar and taskbar move smoothly instead
                    // of jumping.
                    Dispatcher.Invoke(new Action(() => { progressBar.Value++; }));
                    // The taskbar wants a fraction from 0 to 1 and the bar is treated as a
                    // percentage; a bar value of 35 gives 0.35.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).TaskbarItemInfo.ProgressValue =
                            progressBar.Value / 100;
                    }));
                    // This pause sets the animation speed and also delays the caller by 20 ms per
                    // unit.
                    Thread.Sleep(20);
                }
            }
            else
            {
                // After cancellation the bar is not advanced, and the taskbar progress drops to 0.
                Dispatcher.Invoke(new Action(() =>
                {
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).TaskbarItemInfo.ProgressValue = 0;
                }));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The order is: gather with services stopped, restart the
        /// services, choose the zip path, zip, then upload or finish. Cancellation is checked
        /// between phases, and a TaskCanceledException or the TimeoutException from startProcedure
        /// ends with a restart attempt and an empty result.
        /// </summary>
        private Task<string> createLogZip(string outputFolder, CancellationToken cancellationToken)
        {
            try
            {
                var tempBasePath = Path.GetTempPath();
                // The vendor folder under CommonApplicationData, ending in a separator;
                // copyProgramDataFolder appends folder names to it by plain concatenation, so the
                // trailing backslash is needed.
                var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QuaneVex3\\";
                // System.Timers.Timer raises Elapsed on pool threads every 15 s, and AutoReset
                // keeps it firing until it is disabled after gathering.
                var creationTimer = new Timer();
                creationTimer.Elapsed += inbetweenOutput;
                creationTimer.Interval = 15000; // in milliseconds
                creationTimer.Enabled = true;
                creationTimer.AutoReset = true;
                log.Info("Starting data gathering");
                currentStepOutput(Resources.stepOutputReportDataGathering, 5);
                // Gathering happens while the timer runs, so during the long waits in stopServices
                // and the file check the label cycles through the filler messages.
                startProcedure(tempBasePath, programDataPath);
                creationTimer.Enabled = false;
                creationTimer.Stop();

                log.Info("Starting services");
                currentStepOutput(Resources.stepOutputReportStartingServices, 5);
                // startProcedure stopped the services, so they are restarted on the success path
                // too; a failed restart is only logged and the report still goes ahead.
                if (restartServices())
                {
                    log.Debug("Services started successfully");
                    log.Info(" ... Done"); 
                }
                else
                {
                    log.Error(" ... FAILED");
                    log.Error("Please restart the QuaneVex services.");
                }

                // This checkpoint and the later ones throw so the outer handler runs its
                // restart-and-return-"" path.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                string zipPath;
                try
                {
                    // Adds a backslash between folder and name; for example, outputFolder D:\out
                    // on machine PC1 gives D:\out\ followed by the report name, _PC1 and .zip.
                    zipPath = outputFolder + "\\QuaneVexErrorReport_" + Environment.MachineName + ".zip";
                }
                catch
                {
                    try
                    {
                        zipPath = outputFolder + "\\QuaneVexErrorReport.zip";
                    }
                    catch
                    {
                        // getDesktopDirectory also advances the progress bar by 5.
                        zipPath = getDesktopDirectory() + "\\QuaneVexErrorReport.zip";
                        log.Warn("Couldnt place document in wished path, placing on desktop instead");
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                try
                {
                    log.Info("Zipping data");
                    // The 10 progress units are shown before zipping starts, not during it.
                    currentStepOutput(Resources.stepOutputReportZipping, 10);

                    // Zips the current _temporaryDirectory into zipPath and returns when createZip
                    // returns.
                    startZipThread(zipPath);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }

                    if (uploadFile)
                    {
                        log.Info("Uploading file");
                        currentStepOutput(Resources.stepOutputReportUploading, 10);
                        // Uploads the finished zip; a failure is caught here, so the zip file
                        // remains and the step still counts as created.
                        var uploader = new Uploader();
                        try
                        {
                            var downloadLink = uploader.upload(zipPath);
                            log.Debug(DateTime.Now + ":\tLogfile uploaded to  " + downloadLink + Environment.NewLine);
                            // The link is stored on MainWindow through Dispatcher because this
                            // code runs off the UI thread; startFileCreation later reads it as
                            // savedUrl.
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).savedUrl = downloadLink;
                            }));
                        }
                        catch (Exception e)
                        {
                            // savedUrl is left untouched here, so startFileCreation sees no URL
                            // and, since uploadFile is true, shows the upload-failed text.
                            log.Debug(DateTime.Now + ":\tCould NOT upload Logfile to share.quanevex.de " +
                                      Environment.NewLine);
                            log.Debug("Uploading failed: ", e);
                            Dispatcher.Invoke(new Action(() =>
                            {
                                lblShortErrorMessage.Content =
                                        "The file got created but could not be uploaded automatically";
                            }));

                            Dispatcher.Invoke(new Action(() => { lblShortErrorMessage.Visibility = Visibility.Visible; }));
                        }
                    }
                    else
                    {
                        // With no upload this step takes 7 units instead of the upload's 10.
                        currentStepOutput(Resources.stepOutputReportFinishing, 7);
                    }
                }
                catch
                {
                    // Any exception from zipping or from the upload branch outside its own try
                    // lands here; the method still returns zipPath, and File.Exists later decides
                    // success.
                    Dispatcher.Invoke(new Action(() => { lblShortErrorMessage.Content = "The file could not be zipped"; }));
                    Dispatcher.Invoke(new Action(() => { lblShortErrorMessage.Visibility = Visibility.Visible; }));
                }

                log.Info(" ... Done");
                // Shown on every path that reaches here, even after a zip or upload error.
                currentStepOutput(Resources.stepOutputReportDone, 5);

                // The body has already run in full, so the task returned here is already complete
                // and Task.Run passes its string on.
                return Task.FromResult(zipPath);
            }
            catch (TaskCanceledException)
            {
                // Services may be stopped at this point, so they are restarted before returning
                // ""; restartServicesInThread only restarts services whose isRunning is false.
                log.Debug("Error Report Task has been cancelled by user");
                log.Info("Starting services");
                if (restartServices())
                {
                    log.Debug("Services started successfully");
                    log.Info(" ... Done");
                }
                else
                {
                    log.Error(" ... FAILED");
                    log.Error("Please restart the QuaneVex services.");
                }
            }
            catch (TimeoutException)
            {
                // Reached when the summary or event log files did not appear in time; the services
                // are restarted and "" is returned, which startFileCreation treats as a failed
                // zip.
                log.Info("Starting services");
                if (!restartServices())
                    log.Error("Please restart the QuaneVex services.");
            }

            // An empty path makes File.Exists return false in startFileCreation.
            return Task.FromResult("");
        }

        /// <summary>
        /// Timer callback on a pool thread; the limit of 8 keeps the index inside fakeOutputs,
        /// after which later ticks do nothing.
        /// </summary>
        private void inbetweenOutput(object source, System.Timers.ElapsedEventArgs e)
        {
            if (fakesOutputted < 8)
            {
                // The index is read inside the lambda, but Invoke runs it synchronously before the
                // increment below, so it sees the current value.
                Dispatcher.Invoke(new Action(() => { lblCurrentStep.Content = fakeOutputs[fakesOutputted]; }));
                fakesOutputted++;
            }
        }

        /// <summary>
        /// Fallback target folder for the zip; it also shows its own step message and advances the
        /// bar by 5.
        /// </summary>
        private string getDesktopDirectory()
        {
            currentStepOutput(Resources.stepOutputReportDesktopDir, 5);
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Fills a new temp folder with diagnostics. The summary is written before the services are
        /// stopped and before PowerShell is killed; the event log and the file sources are copied
        /// after that. Each optional source has its own try so one failure does not stop the rest.
        /// It ends by waiting up to 10 s for summary.txt, Application.evtx and System.evtx, and
        /// throws TimeoutException if they are not all present.
        /// </summary>
        public void startProcedure(string folderPath, string programDataPath)
        {
            log.Debug("-->Starting generating Error Log File");
            currentStepOutput(Resources.stepOutputReportErrorLog, 5);
            // Starting folder for the base file scan, taken from the SE3Recovery handler.
            var path = _processesDictionary[Services.SE3Recovery].ServiceFolder;

            log.Debug("Starting generating Error Log File");

            string se3tempFolder = null;
            // Takes the last path segment; for ...\A\B it gives B.
            var directory = path.Substring(path.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);

            log.Debug("Servicefolder found in " + directory);
            // If that segment equals recoveryFolderName, the parent folder is scanned instead,
            // keeping the trailing backslash: ...\A\B becomes ...\A\.
            if (directory.Equals(Resources.recoveryFolderName))
                se3tempFolder = path.Substring(0, path.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
            else
                se3tempFolder = path;

            // A new random folder per run, so files from different runs do not mix; it ends in a
            // backslash, which the file checks below rely on.
            _temporaryDirectory = getTemporaryDirectory();

            log.Debug("Temporary folder: " + _temporaryDirectory);

            log.Info("Creating summary");
            currentStepOutput(Resources.stepOutputReportCreatingSummary, 2);
            // Written while the services are still running; the CCservice folder is passed as the
            // product directory.
            writeSummary(_temporaryDirectory, _processesDictionary[Services.CCservice].ServiceFolder);
            log.Info(" ... Done");
            log.Debug("Summary completed");

            log.Info("Stopping services now");
            currentStepOutput(Resources.stepOutpurReportStoppingServices, 2);
            // Includes a fixed 10-second wait after the stop requests.
            stopServices();
            log.Info(" ... Done");

            log.Info("Stopping powershell now");
            currentStepOutput(Resources.stepOutputReportStoppingShell, 5);
            // Kills PowerShell processes whose command line points at the daemon folder, so their
            // files can be copied.
            stopPowerShell();
            log.Info(" ... Done");

            try
            {
                log.Info("Exporting EventLog");
                log.Debug("Trying to export Eventlog");
                currentStepOutput(Resources.stepOutputReportEventlog, 5);
                // Exports into the temp folder. On failure only a note is added, but the wait
                // below still needs Application.evtx and System.evtx, so the run ends in
                // TimeoutException if they never appear.
                EventlogExporter.Export(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Could not export event log", e);
                internalLog.AppendLine("Could not read eventlog.");
            }

            internalLog.AppendLine("Start select files to copy");
            log.Debug("Starting to select files to copy");

            currentStepOutput(Resources.stepOutputReportSelectCopyFiles, 5);

            log.Info("Gathering QuaneVex log files");
            // No existence check is made here; if the folder is missing, getFilesToCopy catches
            // and logs the exception.
            getFilesToCopy(_temporaryDirectory, se3tempFolder);
            // This is the parameter, the vendor subfolder with a trailing backslash, not the field
            // of the same name.
            if (Directory.Exists(programDataPath))
            {
                log.Debug("Collecting Files in ProgramData");
                currentStepOutput(Resources.stepOutputReportCollectingFiles, 5);
                getFilesToCopy(_temporaryDirectory, programDataPath);
            }
            log.Info(" ... Done");

            // Optional sources controlled by the public flags; an exception is logged and
            // gathering carries on.
            if (gatherAviraLogs)
            {
                try
                {
                    log.Info("Gathering Avira log files");
                    getAviraLogfiles(_temporaryDirectory);
                    log.Info(" ... Done");
                }
                catch (Exception e)
                {
                    log.Error("Error getting files from Avira: ", e);
                }
            }

            if (gatherTrayIconLogs)
            {
                try
                {
                    log.Info("Gathering KIM log files");
                    getTrayIconLogfiles(_temporaryDirectory);
                    log.Info(" ... Done");
                }
                catch (Exception e)
                {
                    log.Error("Error getting files from KIM: ", e);
                }
            }

            try
            {
                log.Info("Gathering dim.log file");
                // Always gathered; the DISM log folder is copied into the log2017 subfolder.
                getPatchmanagementFiles(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting files from DISM: ", e);
            }

            try
            {
                log.Info("Gathering gpt.ini file");
                getGptIniFile(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting files from GroupPolicy: ", e);
            }

            try
            {
                log.Info("Gathering Microsoft-Windows-GroupPolicy%4Operational.evtx file");
                getWinGroupPolicies(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting Microsoft-Windows-GroupPolicy%4Operational.evtx file: ", e);
            }

            // Budget for the summary and event log files to appear: 10 seconds from this point.
            var start = DateTime.Now;
            var tsTimespanCreateSummaryAndEventlog = new TimeSpan(0, 0, 10);

            log.Debug("Checking if summary and Application.evtx and System.evtx are existing");
            currentStepOutput(Resources.stepOutputReportCheckingFiles, 2);
            DateTime current;
            do
            {
                // Polls File.Exists back to back until all three files exist or 10 s have passed.
                current = DateTime.Now;
            } while ((!File.Exists(_temporaryDirectory + "summary.txt") ||
                     (!File.Exists(_temporaryDirectory + "Application.evtx") ||
                      !File.Exists(_temporaryDirectory + "System.evtx"))) &&
                     current - start < tsTimespanCreateSummaryAndEventlog);

            // A timeout throws out of startProcedure; createLogZip catches TimeoutException
            // and restarts the services.
            if (current - start >= tsTimespanCreateSummaryAndEventlog)
            {
                // The test above looks only at elapsed time, so a run that hits the 10-second mark
                // throws, and createLogZip's TimeoutException handler takes over.
                log.Error("Creating of summary or creating of logfile.evtx took too long");
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// SysNative is checked first because it reaches the real System32 from a 32-bit process on
        /// 64-bit Windows; otherwise System32 is used. The folder is routed by its GroupPolicy
        /// substring into log2017.
        /// </summary>
        private void getGptIniFile(string tempDirectory)
        {
            // Path.Combine with a single argument returns it unchanged.
            var gptIniPath = Path.Combine("C:\\Windows\\SysNative\\GroupPolicy");
            log.Debug(@"Checking C:\Windows\SysNative\GroupPolicy");
            if (Directory.Exists(gptIniPath))
            {
                getFilesToCopy(tempDirectory, gptIniPath);
                return;
            }

            if (Directory.Exists(@"C:\Windows\System32\GroupPolicy"))
            {
                gptIniPath = Path.Combine(@"C:\Windows\System32\GroupPolicy");
                getFilesToCopy(tempDirectory, gptIniPath);
                return;
            }

            // gptIniPath still holds the SysNative variant at this point, so that is the path
            // written to the log.
            log.Debug("Folder " + gptIniPath + " (both variants) not found");
            internalLog.AppendLine("Folder " + gptIniPath + " not found");
        }

        /// <summary>
        /// Same SysNative-then-System32 order; getFilesToCopy matches winevt and copies only the
        /// first file whose path contains the GroupPolicy operational log name.
        /// </summary>
        private void getWinGroupPolicies(string tempDirectory)
        {
            var winGroupPoliciesPath = Path.Combine(@"C:\Windows\SysNative\winevt\Logs");
            log.Debug(@"Checking C:\Windows\SysNative\winevt\Logs");
            if (Directory.Exists(winGroupPoliciesPath))
            {
                getFilesToCopy(tempDirectory, winGroupPoliciesPath);
                return;
            }

            if (Directory.Exists(@"C:\Windows\System32\winevt\Logs"))
            {
                winGroupPoliciesPath = Path.Combine(@"C:\Windows\System32\winevt\Logs");
                getFilesToCopy(tempDirectory, winGroupPoliciesPath);
                return;
            }

            log.Debug("Folder " + winGroupPoliciesPath + " (both variants) not found");
            internalLog.AppendLine("Folder " + winGroupPoliciesPath + " not found");
        }

        /// <summary>
        /// Only the DISM log folder is used; the copy goes to the log2017 subfolder of the temp
        /// folder.
        /// </summary>
        private void getPatchmanagementFiles(string tempDirectory)
        {
            var dismLogPath = Path.Combine(@"C:\Windows\Logs\DISM");
            log.Debug(@"Checking C:\Windows\Logs\DISM");
            if (Directory.Exists(dismLogPath))
            {
                getFilesToCopy(tempDirectory, dismLogPath);
            }
            else
            {
                log.Debug("Folder " + dismLogPath + " not found");
                internalLog.AppendLine("Folder " + dismLogPath + " not found");
            }
        }

        /// <summary>
        /// Gathers from three places in order: the newest Avsetup_* folder under the temp path, a
        /// vendor folder under CommonApplicationData, and the Windows folder, whose branch in
        /// getFilesToCopy copies WindowsUpdate.log and setup.log files.
        /// </summary>
        private void getAviraLogfiles(string tempDirectory)
        {
            var folderPathAvira = String.Empty;
            // Cleared so the setup.log searches in this call report only what this call found.
            isSetupLogExisting = false;

            // Path.GetTempPath is the current user's temp folder; the Windows folder's own Temp is
            // searched separately by the windir branch.
            var d = new DirectoryInfo(Path.GetTempPath());

            //Get most recent AviraTempFolder
            var directories = d.GetDirectories("Avsetup_*").OrderByDescending(x => x.LastWriteTime).ToList(); //Getting Directory with Name
            // The folders are sorted by LastWriteTime, newest first, so index 0 is the one most
            // recently written.
            if (directories.Count != 0)
            {
                log.Debug("Selecting most recent avira tempfolder");
                folderPathAvira = directories[0].FullName;
                log.Debug("Using '" + folderPathAvira + "'");
                getFilesToCopy(tempDirectory, folderPathAvira); //Getting logfiles from avira tempfolder
            }

            // Built from the field, so it sits directly under CommonApplicationData, and
            // getFilesToCopy routes it by that prefix.
            var aviraProgramData = System.IO.Path.Combine(programDataPath, "Avira", "Antivirus");
            log.Debug("Checking ProgramData\\Avira\\Antivirus-Folder");
            if (Directory.Exists(aviraProgramData))
            {
                getFilesToCopy(tempDirectory, aviraProgramData);
            }
            else
            {
                log.Debug("Folder " + aviraProgramData + " not found");
                internalLog.AppendLine("Folder " + aviraProgramData + " not found");
            }

            // The path must equal %windir% exactly to reach the branch in getFilesToCopy that
            // copies WindowsUpdate.log and the setup logs.
            getFilesToCopy(tempDirectory, Environment.GetEnvironmentVariable("windir")); //Avira setup logs path is contained in %windir%
        }

        /// <summary>
        /// Copies the logs folder from every profile under SystemRoot\..\Users into a per-user
        /// subfolder of &lt;temp&gt;KIM, then the machine-wide logs into KIM\Updater.
        /// </summary>
        private void getTrayIconLogfiles(string tempDirectory)
        {
            //Gathering Kim updates from user folders

            var windowsDir = Environment.GetEnvironmentVariable("SystemRoot"); //Root-Path Windows
            // GetDirectories returns paths that keep the \..\ form as given, which the Replace
            // below depends on.
            foreach (var user in Directory.GetDirectories(System.IO.Path.Combine(windowsDir + @"\..\Users")))
            {
                var rootUserFolder = user.Replace(windowsDir + @"\..\Users\", "");
                var path = Path.Combine(user + @"\AppData\Local\KIM - Kunden Intelligent Managen\logs");
                if (Directory.Exists(path))
                {
                    // tempDirectory ends in a backslash, so plain concatenation gives <temp>KIM.
                    if (!Directory.Exists(System.IO.Path.Combine(tempDirectory + @"KIM"))) //KIM als OberVerzeichnis
                        Directory.CreateDirectory(System.IO.Path.Combine(tempDirectory + @"KIM"));

                    log.Debug("Gathering KIM logs from: " + path);
                    var kimUserPath = Path.Combine(tempDirectory, @"KIM");

                    // Each profile gets its own target folder, so files with the same name from
                    // different users do not overwrite each other.
                    if (!Directory.Exists(Path.Combine(kimUserPath, rootUserFolder)))
                        Directory.CreateDirectory(Path.Combine(kimUserPath, rootUserFolder));
                    // This path is outside CommonApplicationData, so getFilesToCopy routes it by
                    // its KIM substring and copies the top-level files.
                    getFilesToCopy(Path.Combine(kimUserPath, rootUserFolder), path);
                }
                else
                {
                    log.Debug("Folder " + path + " not found");
                    internalLog.AppendLine("Folder " + path + " not found");
                }
            }

            // This folder is under CommonApplicationData, so it takes the inner branch that checks
            // for KIM; copyFilesToTemp creates the Updater target.
            var syslogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"KIM - Kunden Intelligent Managen\logs");
            if (Directory.Exists(syslogPath))
            {
                log.Debug("Gathering KIM updater logs");
                getFilesToCopy(Path.Combine(tempDirectory, @"KIM\Updater"), syslogPath);
            }
            else
            {
                log.Debug("Folder " + syslogPath + " not found");
                internalLog.AppendLine("Folder " + syslogPath + " not found");
            }
        }

        /// <summary>
        /// Asks each handler in _processesDictionary to stop, then waits a fixed 10 seconds before
        /// gathering goes on.
        /// </summary>
        public void stopServices()
        {
            foreach (var keyValuePair in _processesDictionary)
            {
                log.Debug("Stopping '" + keyValuePair.Value.ServiceName + "'");
                keyValuePair.Value.stopService();
            }

            Thread.Sleep(10000);
        }

        /// <summary>
        /// Hands the gathered folder and target path to ZipProcess; it uses _temporaryDirectory, so
        /// startProcedure must have set it.
        /// </summary>
        public void startZipThread(string zipPath)
        {
            log.Debug("Starting zip process");
            var zipProgramm = new ZipProcess(zipPath, _temporaryDirectory);
            zipProgramm.createZip(true);
        }

        /// <summary>
        /// Summary gets this control as reportStep2Create, and writeSummary is called
        /// synchronously; its files must land in temporaryDirectory for the later summary.txt
        /// check.
        /// </summary>
        private void writeSummary(string temporaryDirectory, string quaneVexDirectoryPath)
        {
            internalLog.AppendLine("Creating system summary");

            internalLog.AppendLine("Start to write summary");
            var summary = new Summary(temporaryDirectory, quaneVexDirectoryPath) { reportStep2Create = this };
            summary.writeSummary();
            log.Debug("System summary created");

            internalLog.AppendLine("System summary created");
        }

        /// <summary>
        /// Runs the WMI query from resources and kills each process whose CommandLine contains the
        /// daemon folder string. Per-object read and kill errors are logged and skipped; an error
        /// elsewhere ends the scan through the outer catch.
        /// </summary>
        public void stopPowerShell()
        {
            try
            {
                using (var monCmd =
                    new ManagementObjectSearcher(string.Format(Resources.WmiCommandPowerShell)))
                {
                    // Get() runs the WMI query, and the loop walks the returned objects.
                    var monCmdCollection = monCmd.Get();
                    foreach (var managementObject in monCmdCollection)
                    {
                        var commandLine = string.Empty;
                        try
                        {
                            // A process whose CommandLine is not available makes ToString throw;
                            // the object is logged and skipped.
                            commandLine = managementObject[Resources.CommandLineText].ToString();
                        }
                        catch (Exception e)
                        {
                            log.Error("Non Critical: Exception while stopping Powershell ", e);
                            continue;
                        }

                        // Plain substring match on the full command line, which is case-sensitive.
                        if (commandLine.Contains(Resources.DaemonFolderinPowerShell))
                        {
                            // If the process has exited since the query, GetProcessById throws
                            // here, and the exception goes to the outer catch, ending the scan.
                            var p = System.Diagnostics.Process.GetProcessById(
                                int.Parse(managementObject[Resources.ProcessId].ToString()));

                            try
                            {
                                try
                                {
                                    p.Kill();
                                }
                                catch (Exception e)
                                {
                                    log.Error("Non Critical: Exception while stopping Powershell Process",
                                        e);
                                }
                            }
                            finally
                            {
                                try
                                {
                                    p = null;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        // Each WMI object is released once it has been handled.
                        managementObject.Dispose();
                    }
                    monCmdCollection.Dispose();
                    monCmd.Dispose();
                }
            }
            catch (Exception e)
            {
                log.Error("Exception while handling Powershell Process", e);
            }
        }

        /// <summary>
        /// Runs restartServicesInThread on a separate thread and waits for it. That method catches
        /// its own errors and clears isServiceRestarted, so the retry here, after 30 s, covers
        /// errors from creating, starting or joining the thread.
        /// </summary>
        public bool restartServices()
        {
            isServiceRestarted = true;

            try
            {
                // Join blocks the caller, which is the createLogZip worker thread, until the
                // restart attempt ends.
                var t = new Thread(restartServicesInThread);
                t.Start();
                t.Join();
            }
            catch (Exception e)
            {
                log.Error("Could not restart process, trying again (after 30000 ms sleep) ", e);
                try
                {
                    Thread.Sleep(30000);
                    var t = new Thread(restartServicesInThread);
                    t.Start();
                    t.Join();
                }
                catch (Exception ex)
                {
                    isServiceRestarted = false;
                    // The box shows the first exception's message, while the log records the
                    // second.
                    MessageBox.Show(e.Message);
                    log.Error("Could not restart process ", ex);
                }
            }

            return isServiceRestarted;
        }

        /// <summary>
        /// Restarts SE3Recovery, CCservice and MACService in that order, each only if its isRunning
        /// is false. An exception from the first two skips the remaining restarts and clears
        /// isServiceRestarted.
        /// </summary>
        public void restartServicesInThread()
        {
            var allAreStopped = false;

            try
            {
                // Only used for the debug message below.
                foreach (var keyValuePair in _processesDictionary)
                {
                    // Despite its name, the flag becomes true when any service is still running,
                    // and then only the stopped services are restarted.
                    if (keyValuePair.Value.isRunning) allAreStopped = true;
                }

                if (allAreStopped)
                    log.Debug("Info: Some services are still running, restarting only the stopped ones");

                // A throw here goes to the outer catch, so CCservice and MACService are not
                // attempted.
                if (!_processesDictionary[Services.SE3Recovery].isRunning) _processesDictionary[Services.SE3Recovery].restartService();
                if (!_processesDictionary[Services.CCservice].isRunning) _processesDictionary[Services.CCservice].restartService();
                try
                {
                    // MACService has its own try, so a failure to restart it is logged at debug
                    // level and the result still counts as success.
                    if (!_processesDictionary[Services.MACService].isRunning) _processesDictionary[Services.MACService].restartService();
                }
                catch (Exception e)
                {
                    log.Debug("Info: Could not restart MACService: " + e.Message);
                }
            }
            catch (Exception e)
            {
                log.Error("Info: Could not restart service! ", e);
                isServiceRestarted = false;
            }
        }

        /// <summary>
        /// Creates targetPath if needed, then copies sourcePath into it, overwriting, but only when
        /// the source is not a directory; for a directory it only creates the target. GetAttributes
        /// throws if the source does not exist.
        /// </summary>
        private void copyFilesToTemp(string sourcePath, string targetPath)
        {
            var attributes = File.GetAttributes(sourcePath);
            if (!Directory.Exists(targetPath))
            {
                log.Debug("Creating: '" + targetPath + "'");
                Directory.CreateDirectory(targetPath);
            }

            if ((attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                // Takes the name after the last backslash; for C:\x\a.log it gives a.log.
                var fileName = sourcePath.Substring(sourcePath.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
                log.Debug("Copy: '" + sourcePath + "' --> '" + Path.Combine(targetPath, fileName) + "'");
                File.Copy(sourcePath, Path.Combine(targetPath, fileName), true);
            }
        }

        /// <summary>
        /// Chooses a copy strategy from the source path, checking in order: exact %windir%, under
        /// CommonApplicationData, then substrings KIM, DISM, winevt, GroupPolicy, and otherwise a
        /// scan of the product folder. Checks are case-sensitive substring tests, so order matters.
        /// Any exception ends the work for that source and is only logged.
        /// </summary>
        private void getFilesToCopy(string tempPath, string sourcePath)
        {
            try
            {
                // Both lists are read first, so a missing source throws at once and goes to the
                // catch.
                var files = Directory.GetFiles(sourcePath);
                var subDirectories = Directory.GetDirectories(sourcePath);

                // Exact match only; a trailing backslash or different casing skips this branch.
                if (sourcePath.Equals(Environment.GetEnvironmentVariable("windir")))
                {
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug("Start collecting files from '" + sourcePath + "'");

                    foreach (var file in files)
                    {
                        // Contains matches the full path, so every top-level file whose path
                        // includes WindowsUpdate.log is copied flat into tempPath.
                        if (file.Contains("WindowsUpdate.log"))
                        {
                            internalLog.AppendLine("--copy " + file);
                            log.Debug("Copy: '" + file + "' --> '" + tempPath + "'");
                            copyFilesToTemp(file, tempPath);
                        }
                    }

                    //Avira logfiles get much more than just setup logs, so we take the suitable ones only & filter for specific folder name
                    var tempFolders = new DirectoryInfo(Path.Combine(sourcePath, "Temp"));
                    // The match is case-sensitive, so only names with upper-case AVSETUP are
                    // taken, unlike the Avsetup_* pattern used in getAviraLogfiles.
                    var aviraFolders = tempFolders.GetDirectories()
                        .Where(name => name.Name.Contains("AVSETUP")).ToList();
                    if (aviraFolders.Count > 0)
                    {
                        // Sorted by name, not by date, and compared as text: AVSETUP_9 comes
                        // before AVSETUP_10.
                        var folder = aviraFolders.OrderByDescending(name => name.Name).ToList();

                        internalLog.AppendLine("Start collecting files from " + folder[0].FullName);
                        log.Debug("Start collecting files from '" + folder[0].FullName + "'");
                        files = Directory.GetFiles(folder[0].FullName);
                        foreach (var file in files)
                        {
                            if (file.Contains("setup.log"))
                            {
                                internalLog.AppendLine("--copy " + file);
                                log.Debug("Copy: '" + file + "' --> '" + tempPath + "'");
                                isSetupLogExisting = true;
                                // Setup logs are copied into a fixed subfolder of tempPath, which
                                // copyFilesToTemp creates.
                                copyFilesToTemp(file, Path.Combine(tempPath, @"Avira\Avsetup"));
                            }
                        }

                        // The flag is shared with the other branches, so a setup.log found earlier
                        // in the same getAviraLogfiles call also suppresses this message.
                        if (!isSetupLogExisting)
                        {
                            internalLog.AppendLine("--file setup.log not found");
                            log.Debug("File 'setup.log' not found");
                        }
                    }
                    else
                    {
                        log.Debug("Folder AVSETUP_... not found in: " + tempFolders.ToString());
                        internalLog.AppendLine("Folder AVSETUP_... not found in: " + tempFolders.ToString());
                    }
                }

                else if (sourcePath.Contains(programDataPath))
                {
                    // Inside CommonApplicationData the inner branches are checked in this order:
                    // the vendor name, PowerShell, KIM, then the general product scan.
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug("Start collecting files from " + sourcePath);

                    //Specific search for Avira logs (config & logfiles)
                    if (sourcePath.Contains("Avira"))
                    {
                        // Only the config and logfiles subfolders are copied, each into its own
                        // target folder; the match is on the lower-cased full path.
                        foreach (var subDirectoy in subDirectories)
                        {
                            var checkDirectoryName = subDirectoy.ToLower();
                            if (checkDirectoryName.Contains("config"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\config"),
                                    Path.Combine(sourcePath, "config"), false);
                            }
                            else if (checkDirectoryName.Contains("logfiles"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\logfiles"),
                                    Path.Combine(sourcePath, "logfiles"), false);
                            }
                        }
                    }
                    //Specific search for Powershell logs (Powershell/log/multiple log files)
                    else if (sourcePath.Contains(@"PowerShell"))
                    {
                        // The caller passes a trailing backslash, so GetDirectoryName strips only
                        // that and GetFileName gives the folder's own name: ...\PowerShell\jobs\
                        // gives jobs.
                        var dir = Path.GetFileName(Path.GetDirectoryName(sourcePath));
                        var newTempPath = getPath(tempPath, sourcePath, dir);
                        log.Debug("Start collecting powershell files: '" + sourcePath + "' --> '" + newTempPath + "'");
                        copyPowerShellFolder(newTempPath, sourcePath);
                    }
                    else if (sourcePath.Contains(@"KIM"))
                    {
                        // The updater logs folder lands here; only its top-level files are copied.
                        log.Debug("Start collecting trayicon files.");
                        copyAllFromFolder(tempPath, sourcePath, false);
                    }
                    else
                    {
                        // General product folder: each subfolder is checked against the PowerShell
                        // folder name, then for log in its name, then for the vendor name, and
                        // after the loop copyProgramDataFolder handles the folder's own files.
                        foreach (var subDirectoy in subDirectories)
                        {
                            internalLog.AppendLine("--Scan current folder " + subDirectoy);
                            log.Debug("Scan current folder " + subDirectoy);

                            var fileName = Path.GetFileName(subDirectoy);
                            files = Directory.GetFiles(subDirectoy);
                            // Exact match with the resource name; only folders that contain files
                            // at top level are copied, and subfolders of an otherwise empty folder
                            // are skipped.
                            if (fileName.Equals(Resources.PowerShellFolder))
                            {
                                if (Directory.GetFiles(subDirectoy).Length != 0)
                                {
                                    internalLog.AppendLine("Start collecting files from PowerShell folder");
                                    log.Debug("Start collecting files from PowerShell folder");

                                    copyPowerShellFolder(tempPath, subDirectoy);
                                }
                                else
                                {
                                    internalLog.AppendLine("--PowerShell folder is empty");
                                }
                            }

                            else if (fileName.Contains("log"))
                            {
                                internalLog.AppendLine("----Copy log files");
                                log.Debug("Copy log files (new 2017 method)");
                                // Copies from sourcePath\logs, whatever the matching folder was
                                // called, and does so once for each subfolder whose name contains
                                // log.
                                copyAllFromFolder(Path.Combine(tempPath, "log2017"), Path.Combine(sourcePath, "logs"),
                                    false);
                            }

                            else if (fileName.Contains("Avira"))
                            {
                                internalLog.AppendLine("Start collecting files from " + subDirectoy);
                                log.Debug("Start collecting files from " + subDirectoy);
                                foreach (var file in files)
                                {
                                    // Only files whose path contains setup.log are copied, into a
                                    // fixed subfolder of tempPath.
                                    if (file.Contains("setup.log"))
                                    {
                                        internalLog.AppendLine("--copy " + file);
                                        log.Debug("copy " + file);
                                        isSetupLogExisting = true;
                                        copyFilesToTemp(file, Path.Combine(tempPath, @"Avira\"));
                                    }
                                }

                                if (!isSetupLogExisting)
                                {
                                    log.Debug("--file setup.log not found");
                                    internalLog.AppendLine("--file setup.log not found");
                                }
                            }
                        }

                        log.Debug("Start collecting files from " + sourcePath);
                        internalLog.AppendLine("Start collecting files from " + sourcePath);
                        // Runs once after the subfolder scan, for the folder's own .conf files,
                        // the discover database and the PowerShell folder.
                        copyProgramDataFolder(tempPath, sourcePath);
                    }
                }

                else if (sourcePath.Contains("KIM"))
                {
                    // Reached for paths outside CommonApplicationData, such as user profile logs;
                    // only top-level files are copied.
                    log.Debug("Start collecting trayicon files.");
                    copyAllFromFolder(tempPath, sourcePath, false);
                }
                else if (sourcePath.Contains("DISM"))
                {
                    // DISM logs go to the same log2017 folder as the GroupPolicy files, so files
                    // with the same name overwrite each other.
                    log.Debug("Start collecting DISM files.");
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, false);
                }
                else if (sourcePath.Contains("winevt"))
                {
                    // Only the first file whose full path contains the given name is copied.
                    log.Debug("Start collecting winevt (Group policies) files");
                    copySpecificFromFolder(tempPath, sourcePath, "Microsoft-Windows-GroupPolicy%4Operational.evtx");
                }
                else if (sourcePath.Contains("GroupPolicy"))
                {
                    log.Debug("Start collecting GroupPolicy files.");
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, false);
                }
                else
                {
                    // Product folder scan for any path that matched none of the checks above, such
                    // as the service folder from startProcedure.
                    internalLog.AppendLine("Start collecting files from QuaneVex folder");
                    log.Debug("Start collecting files from QuaneVex folder");

                    foreach (var subDirectoy in subDirectories)
                    {
                        internalLog.AppendLine("--Scan current folder " + subDirectoy);
                        log.Debug("Scan current folder " + subDirectoy);

                        var fileName = Path.GetFileName(subDirectoy);
                        // Exact, case-sensitive names; these folders are only noted in the trace
                        // and their files are not copied.
                        if (fileName.Equals("log") || fileName.Equals("logs"))
                        {
                            internalLog.AppendLine("----Copy log files");
                            log.Debug("Copy old log files disabled");
                        }
                        else if (fileName.Equals("config"))
                        {
                            internalLog.AppendLine("----Copy config files");
                            log.Debug("Copy config files");
                            // getPath appends the folder name, so config files land in tempPath +
                            // config\.
                            var newTempPath = getPath(tempPath, sourcePath, fileName);
                            copyAllFromFolder(newTempPath, subDirectoy, false);
                        }
                        else if (sourcePath.Equals(_processesDictionary[Services.SE3Recovery].ServiceFolder))
                        {
                            // Applies to every remaining subfolder when the source is exactly the
                            // SE3Recovery service folder. Here files is still the source folder's
                            // own top-level list, so those files are the ones copied.
                            internalLog.AppendLine("Start collecting files from " + fileName + " folder");
                            log.Debug("Start collecting files from " + fileName + " folder");
                            foreach (var file in files)
                            {
                                // Only .txt, .eventlog and .conf files are taken; any other
                                // extension is skipped.
                                var extension = Path.GetExtension(file);
                                // GetExtension includes the leading dot, so the comparison
                                // values include it too.
                                if (extension.Equals(".txt") || extension.Equals(".eventlog") || extension.Equals(".conf"))
                                {
                                    internalLog.AppendLine("--copy " + file);
                                    log.Debug("copy " + file);
                                    copyFilesToTemp(file, tempPath);
                                }
                            }
                        }

                        else if (fileName.Equals("service"))
                        {
                            // The child folders are sorted by name, descending, and the first is
                            // treated as the newest; if there are none, [0] throws and the outer
                            // catch ends the rest of this scan.
                            var dir = new DirectoryInfo(subDirectoy);
                            var freshestChildDirectory = dir.GetDirectories().OrderByDescending(x => x.Name).ToList();

                            //backup-folder
                            var fullPath = Path.Combine(freshestChildDirectory[0].FullName, @"welrato\tmp\");

                            // The tmp subfolder is copied in full into a fixed subfolder of
                            // tempPath.
                            if (Directory.Exists(fullPath))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + fullPath);
                                log.Debug("--! welrato-folder found: " + fullPath);

                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\welrato\tmp\"), fullPath, false);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + fullPath);
                                log.Debug("--! welrato-folder not found: " + fullPath);
                            }

                            //jobResult-folder
                            var fullJobPath = Path.Combine(freshestChildDirectory[0].FullName, @"welrato\");

                            // From the parent folder only the job result files are taken, through
                            // the jobsOnly regex, into tempPath + jobresults\.
                            if (Directory.Exists(fullJobPath))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + fullJobPath);
                                log.Debug("--! welrato-folder found: " + fullJobPath);
                                copyAllFromFolder(Path.Combine(tempPath, @"jobresults\"), fullJobPath, true);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + fullJobPath);
                                log.Debug("--! welrato-folder not found: " + fullJobPath);
                            }

                            //debug-log
                            var fullConfPath = Path.Combine(freshestChildDirectory[0].FullName);
                            var fileNeeded = "SE-ServiceDebug";
                            // Copies the first file whose path contains SE-ServiceDebug, flat into
                            // tempPath.
                            copySpecificFromFolder(tempPath, fullConfPath, fileNeeded);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure for one source is logged with both paths, and gathering goes on with
                // the caller's next source.
                log.Error("Error while getting files for tempfolder: Temppath: " + tempPath + ", Source: " + sourcePath,
                    e);
            }
        }

        /// <summary>
        /// Handles the product folder's own top-level files. .conf files go to tempPath +
        /// BackupFolder, files matching SNMPDiscoverDB go to tempPath, and the PowerShell subfolder
        /// is handed back to getFilesToCopy. Nothing happens when the folder has no top-level
        /// files.
        /// </summary>
        private void copyProgramDataFolder(string tempPath, string sourcePath)
        {
            var files = Directory.GetFiles(sourcePath);
            if (files.Length != 0)
            {
                foreach (var file in files)
                {
                    // GetExtension includes the dot and the comparison is case-sensitive, so
                    // a.conf matches and a.CONF does not.
                    if (Path.GetExtension(file).Equals(_fileExtensions[Resources.Conf]))
                        copyFilesToTemp(file, tempPath + Resources.BackupFolder);
                    else if (file.Contains(Resources.SNMPDiscoverDB)) copyFilesToTemp(file, tempPath);
                }

                if (Directory.GetFiles(sourcePath, "*.conf").Length == 0)
                {
                    internalLog.AppendLine("--! Missing config files in " + sourcePath);
                    log.Debug("--! Missing config files in " + sourcePath);
                }

                // Plain concatenation, so sourcePath must end in a backslash for this to name a
                // subfolder.
                if (Directory.Exists(sourcePath + Resources.PowerShellFolder))
                {
                    // The trailing backslash added here is what the PowerShell branch in
                    // getFilesToCopy relies on to take the folder's own name.
                    getFilesToCopy(tempPath,
                        sourcePath + Resources.PowerShellFolder + _delimiter[Resources.FolderDelimiter]);
                }
                else
                {
                    internalLog.AppendLine("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                    log.Debug("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                }
            }
        }

        /// <summary>
        /// Mirrors one PowerShell folder under tempPath + its name. It copies top-level files, then
        /// sends each subfolder back through getFilesToCopy, which goes on recursing through the
        /// PowerShell branch for paths under CommonApplicationData.
        /// </summary>
        private void copyPowerShellFolder(string tempPath, string sourcePath)
        {
            var files = Directory.GetFiles(sourcePath);
            var subDirectories = Directory.GetDirectories(sourcePath);

            var powerShellFolderName = Path.GetFileName(sourcePath);
            // For source ...\PowerShell and tempPath C:\t\ the target becomes C:\t\PowerShell\.
            tempPath = getPath(tempPath, sourcePath, powerShellFolderName);

            if (Directory.GetFiles(sourcePath).Length != 0)
            {
                foreach (var subDirectoy in files)
                {
                    copyFilesToTemp(subDirectoy, tempPath);
                }
            }

            if (Directory.GetDirectories(sourcePath).Length != 0)
            {
                // The source is a directory here, so this only creates the target folder before
                // the subfolders are copied into it.
                copyFilesToTemp(sourcePath, tempPath);
                foreach (var subDirectoy in subDirectories)
                {
                    // The trailing backslash makes the PowerShell branch of getFilesToCopy use the
                    // subfolder's own name.
                    getFilesToCopy(tempPath, subDirectoy + _delimiter[Resources.FolderDelimiter]);
                }
            }

            if (!Directory.GetFileSystemEntries(sourcePath).Any())
            {
                internalLog.AppendLine("--PowerShell Folder is empty");
                log.Debug("--PowerShell Folder is empty");
            }
        }

        /// <summary>
        /// Appends the name and a backslash; getPath("C:\t\", s, "config") returns C:\t\config\.
        /// tempPath is expected to end in a backslash already.
        /// </summary>
        private string getPath(string resultantPath, string sourcePath, string nameToAdd)
        {
            resultantPath = resultantPath + nameToAdd + "\\";
            return resultantPath;
        }

        /// <summary>
        /// Copies only top-level files, flat into tempPath. With jobsOnly, only paths containing
        /// Job[...].result as whole words are copied; for example, Job[7].result matches and
        /// Job7.result does not.
        /// </summary>
        private void copyAllFromFolder(string tempPath, string sourcePath, bool jobsOnly)
        {
            var files = Directory.GetFiles(sourcePath);
            if (files.Length != 0)
            {
                if (jobsOnly)
                {
                    foreach (var file in files)
                    {
                        //Regex to just copy getjob Results
                        var regex = new Regex(@"^(.*?(\bJob\[(.*?)\]\.result\b)[^$]*)$");
                        // The regex is tested against the full path, so the Job[...] part may sit
                        // anywhere in it.
                        if (regex.IsMatch(file))
                        {
                            copyFilesToTemp(file, tempPath);
                        }
                    }
                }
                else
                {
                    foreach (var file in files)
                    {
                        copyFilesToTemp(file, tempPath);
                    }
                }
            }
            else
            {
                internalLog.AppendLine("--Folder " + Path.GetFileName(sourcePath) + " is empty");
                log.Debug("--Folder " + Path.GetFileName(sourcePath) + " is empty");
            }
        }

        /// <summary>
        /// Copies at most one file: the first one whose full path contains fileToSearch, in
        /// GetFiles order.
        /// </summary>
        private void copySpecificFromFolder(string tempPath, string sourcePath, string fileToSearch)
        {
            var files = Directory.GetFiles(sourcePath);
            if (files.Length != 0)
            {
                foreach (var file in files)
                {
                    // The match is on the full path, so a folder name that contains the text also
                    // matches.
                    if (file.Contains(fileToSearch))
                    {
                        log.Debug(fileToSearch + " file found");
                        copyFilesToTemp(file, tempPath);
                        break;
                    }
                }
            }
            else
            {
                internalLog.AppendLine("--Folder " + Path.GetFileName(sourcePath) + " is empty");
                log.Debug("--Folder " + Path.GetFileName(sourcePath) + " is empty");
            }
        }

        /// <summary>
        /// Makes a new folder with a random name under the temp path and returns it with a trailing
        /// backslash, which callers rely on when they concatenate file names.
        /// </summary>
        public string getTemporaryDirectory()
        {
            log.Debug("Getting Tempfolder");
            var tempBasePath = Path.GetTempPath();
            log.Debug("Using tempBasePath: " + tempBasePath);

            /*note: IF TEMP IS NOT FOUND: set temp folder to default, which is hardcoded*/
            if (string.IsNullOrEmpty(tempBasePath))
            {
                // Used only when GetTempPath returns null or an empty string.
                log.Debug("Temp Variable not available, using hardcoded default as base: 'C:\\Windows\\Temp'");
                tempBasePath = "C:\\Windows\\Temp";
            }

            // GetRandomFileName gives an 8.3 style name such as abcd1234.xyz, so each run gets its
            // own folder.
            var randomDirectoryName = Path.GetRandomFileName();
            var temporaryDirectory = Path.Combine(tempBasePath, randomDirectoryName) + "\\";
            log.Debug("Temp-Folder: '" + temporaryDirectory + "', " + randomDirectoryName + "'");
            // Created at once so that writeSummary and the copy methods can write into it.
            if (!Directory.Exists(temporaryDirectory)) Directory.CreateDirectory(temporaryDirectory);

            log.Debug("Returning tempDirectory: '" + temporaryDirectory + "'");
            return temporaryDirectory;
        }

    }
}
