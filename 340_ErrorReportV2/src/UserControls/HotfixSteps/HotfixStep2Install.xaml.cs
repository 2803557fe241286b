/*
 * Stops three Windows services, downloads and extracts each comma-separated hotfix into the agents
 * folder, restarts the services, and then hands the outcome to the wizard's result step.
 * startHotfix runs installHotfix on a thread-pool thread through Task.Run. installHotfix collects
 * a HotfixError for each hotfix whose download or extraction fails, and it writes the restart
 * outcome onto the main window through the Dispatcher. Back on the UI thread, startHotfix swaps
 * the icons and replaces the main window's content grid with a HotfixStep3Result that carries both
 * success flags and, on failure, the error list. isServiceRestarted is shared between
 * restartServices and the thread it starts.
 */
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ErrorReportV2.UserControls.HotfixSteps
{
    /// <summary>
    /// Interaction logic for HotfixStep2Install.xaml
    /// </summary>
    public partial class HotfixStep2Install : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Describes one failed hotfix: the number as the user typed it and a localized message.
        /// Instances are added directly as items of the result step's list view.
        /// </summary>
        internal class HotfixError
        {
            public string number { get; set; }
            public string error { get; set; }
        }
        /// <summary>
        /// Path of the zip for the current hotfix, overwritten on each loop pass. It is built by
        /// plain concatenation, which works because getTemporaryDirectory ends its path with a
        /// backslash: "...\abc.xyz\" + "123" + ".zip" gives "...\abc.xyz\123.zip", the same path as
        /// saveFilePath.
        /// </summary>
        private string _tempFolder;

        /// <summary>
        /// restartServices sets this to true before starting its worker thread. The worker or the
        /// second catch clears it, and it is read only after Join returns.
        /// </summary>
        private bool isServiceRestarted;

        /// <summary>
        /// One ProcessHandler per service, keyed by the enum. The string passed to each handler is
        /// the enum member's name, so renaming a member changes the service that is handled.
        /// </summary>
        private readonly Dictionary<Services, ProcessHandler> _processesDictionary = new Dictionary<Services, ProcessHandler>()
        {
            {Services.CCservice, new ProcessHandler(Services.CCservice.ToString())},
            {Services.MACService, new ProcessHandler(Services.MACService.ToString())},
            {Services.SE3Recovery, new ProcessHandler(Services.SE3Recovery.ToString())}
        };

        private enum Services
        {
            CCservice,
            MACService,
            SE3Recovery
        }

        public HotfixStep2Install()
        {
            InitializeComponent();
            // Stay hidden until startHotfix knows the outcome.
            lblSuccessIcon.Visibility = Visibility.Hidden;
            txtBoxShortError.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// async void, so callers cannot await this method or catch its exceptions. After the
        /// await, the code resumes on the UI thread, which is why it can touch controls directly.
        /// </summary>
        public async void startHotfix(string hotfixNumberRaw)
        {
            log.Debug("Initializing hotfix install");

            // Run the hotfix install off the UI thread so the GUI is not frozen
            List<HotfixError> _listOfErrors =
                await Task.Run(() =>
                {
                    return installHotfix(hotfixNumberRaw);
                });

            // An empty error list means every hotfix was applied. A failed restart does not count
            // here; it travels separately through restartedServicesSuccessfully.
            if (_listOfErrors.Count == 0)
            {
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).hotfixInstalledSucessfully = true;
                lblSuccessIcon.Visibility = Visibility.Visible;
                lblWait.Visibility = Visibility.Hidden;
                loadingSpinner.Visibility = Visibility.Hidden;
                lblWait.Visibility = Visibility.Hidden;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.IsEnabled = true;
            }
            else
            {
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).hotfixInstalledSucessfully = false;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.IsEnabled = true;
                lblSuccessIcon.Visibility = Visibility.Visible;
                // Swaps the label to a different glyph so the same icon slot marks failure.
                lblSuccessIcon.Content = "\uF06A";
                loadingSpinner.Visibility = Visibility.Hidden;
                lblWait.Visibility = Visibility.Hidden;
                txtBoxShortError.Visibility = Visibility.Visible;
            }

            // Both branches build the result step the same way. The failure branch also fills the
            // error list view and makes it visible.
            if (_listOfErrors.Count == 0)
            {
                HotfixStep3Result hotfixStep3 = new HotfixStep3Result();
                // restartedServicesSuccessfully is already current here, because installHotfix set
                // it with a blocking Dispatcher.Invoke before the awaited task completed.
                hotfixStep3.hotfixInstalledSuccessfully = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).hotfixInstalledSucessfully;
                hotfixStep3.restartedServicesSuccessfully = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).restartedServicesSuccessfully;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Clear();
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Add(hotfixStep3);
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).selectedCategory = "hotfixStep3";
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnBack.Visibility = Visibility.Visible;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnCancel.Visibility = Visibility.Hidden;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = Properties.Resources.mainBtnFinish;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).loadStepBar(false, 3, 3);
            }
            else
            {
                HotfixStep3Result hotfixStep3 = new HotfixStep3Result();
                hotfixStep3.hotfixInstalledSuccessfully = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).hotfixInstalledSucessfully;
                hotfixStep3.restartedServicesSuccessfully = ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).restartedServicesSuccessfully;
                foreach (HotfixError hotfixError in _listOfErrors)
                {
                    hotfixStep3.listViewHotfixErrors.Items.Add(hotfixError);
                }
                hotfixStep3.listViewHotfixErrors.Visibility = Visibility.Visible;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Clear();
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).GridContentPart.Children.Add(hotfixStep3);
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).selectedCategory = "hotfixStep3";
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnBack.Visibility = Visibility.Visible;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnCancel.Visibility = Visibility.Hidden;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = Properties.Resources.mainBtnFinish;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).loadStepBar(false, 3, 3);
            }
        }

        /// <summary>
        /// Only TimeoutException is caught and logged; any other exception leaves this method and,
        /// through installHotfix, reaches startHotfix. The 10-second sleep runs unconditionally and
        /// blocks the calling thread, which is the worker thread when called from installHotfix.
        /// </summary>
        public void stopServices()
        {
            foreach (KeyValuePair<Services, ProcessHandler> processHandler in _processesDictionary)
            {
                try
                {
                    log.Debug("Stopping '" + processHandler.Value.ServiceName + "'");
                    processHandler.Value.stopService();
                }
                catch (TimeoutException e)
                {
                    log.Error("A timeout exception while trying to stop the service " +
                              processHandler.Value.ServiceName + " occured: " + e);
                }
            }

            Thread.Sleep(10000);
        }

        /// <summary>
        /// Runs on a worker thread, so every main-window access goes through the Dispatcher. The
        /// input is normalized step by step: " 123, 456 " becomes "123, 456" after Trim, "123,456"
        /// after removing spaces, and then ["123","456"] after the split.
        /// </summary>
        private List<HotfixError> installHotfix(string hotfixNumberRaw)
        {
            stopServices();

            hotfixNumberRaw = hotfixNumberRaw.Trim();
            hotfixNumberRaw = hotfixNumberRaw.Replace(" ", "");

            log.Info("Starting to install hotfix/es #'" + hotfixNumberRaw + "'");

            // HotfixHandler receives the parent of the SE3Recovery service's folder as its base
            // path.
            var serviceFolder = Directory.GetParent(_processesDictionary[Services.SE3Recovery].ServiceFolder);
            var hotfixList = hotfixNumberRaw.Split(',').ToList();

            var errorList = new List<HotfixError>();
            foreach (string hotfixNumber in hotfixList)
            {
                log.Debug("Current hotfix: " + hotfixNumber);
                var hotfixHandler = new HotfixHandler(serviceFolder.FullName, hotfixNumber);

                // Each hotfix gets its own randomly named temp folder.
                var tempFolder = getTemporaryDirectory();
                string saveFilePath = Path.Combine(tempFolder, hotfixNumber + ".zip");

                try
                {
                    hotfixHandler.downloadHotfix(saveFilePath);
                }
                catch (WebException e)
                {
                    log.Error("Webexception during Hotfix Install: " + e);
                    errorList.Add(new HotfixError()
                    {
                        number = hotfixNumber,
                        error = Properties.Resources.hotfixStep2WebException
                    });

                    // Skips extraction for this hotfix only; the remaining numbers are still
                    // processed.
                    continue;
                }

                log.Debug("Downloaded hotfix to: " + saveFilePath);

                _tempFolder = tempFolder + hotfixNumber + ".zip";
                var zipProcess = new ZipProcess(hotfixHandler.getAgentsPath(), _tempFolder);

                log.Info("Applying hotfix to'" + hotfixHandler.getAgentsPath() + "'");
                try
                {
                    // Any exception from this first attempt triggers exactly one retry after a
                    // 25-second wait. A failure of the retry records a HotfixError.
                    zipProcess.extractZip(true);
                    log.Info(" ... Done");
                    log.Debug("Hotfix has been applied");

                    // Removes the zip file; the random folder that contained it is left in place.
                    delete(_tempFolder);
                }
                catch
                {
                    log.Error("First attempt to aply hotfix failed");

                    log.Debug("Retry to unzip to: " + hotfixHandler.getAgentsPath());

                    Thread.Sleep(25000);
                   
                    try
                    {
                        zipProcess.extractZip(true);

                        log.Debug("Hotfix has been applied (2nd attempt)");

                        log.Info(" ... Done");
                        delete(_tempFolder);
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception during hotfix install: " + e);
                        errorList.Add(new HotfixError()
                        {
                            number = hotfixNumber,
                            error = Properties.Resources.hotfixStep2UnhandledException
                        });

                        continue;
                    }
                }

            }

            // Services are restarted no matter how many hotfixes failed.
            bool servicesRestarted = restartServices();

            if (!servicesRestarted)
            {
                log.Error("Could not restart services");

                // Invoke blocks until the UI thread has set the flag, so the flag is in place
                // before installHotfix returns.
                this.Dispatcher.Invoke(() =>
                {
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).restartedServicesSuccessfully = false;
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).restartedServicesSuccessfully = true;
                });
            }

            return errorList;
        }

        /// <summary>
        /// Runs restartServicesInThread on a dedicated thread and joins it. That method catches its
        /// own exceptions, so these catch blocks see only failures raised while creating, starting
        /// or joining the thread. In practice, the result mostly reflects whether the worker
        /// cleared isServiceRestarted.
        /// </summary>
        public bool restartServices()
        {
            isServiceRestarted = true;

            try
            {
                // Join blocks until the worker finishes, so the flag read on return reflects that
                // worker's outcome.
                var newThread = new Thread(restartServicesInThread);
                newThread.Start();
                newThread.Join();
            }
            catch (Exception ex)
            {
                log.Error("Could not restart process, trying again... (after 30000 ms sleep) ", ex);

                try
                {
                    Thread.Sleep(30000);

                    var newThread2 = new Thread(restartServicesInThread);
                    newThread2.Start();
                    newThread2.Join();
                }
                catch (Exception ex2)
                {
                    isServiceRestarted = false;
                    MessageBox.Show(ex.Message);
                    log.Error("Could not restart process ", ex2);
                }
            }

            return isServiceRestarted;
        }


        /// <summary>
        /// Restarts in a fixed order: SE3Recovery, then CCservice, then MACService. If either of
        /// the first two throws, the rest are skipped and isServiceRestarted is cleared. A
        /// MACService failure is logged only at Debug level and leaves the result true.
        /// </summary>
        public void restartServicesInThread()
        {
            try
            {
                // restartService starts a service only if it is not already running or starting.
                _processesDictionary[Services.SE3Recovery].restartService();
                _processesDictionary[Services.CCservice].restartService();
                try
                {
                    _processesDictionary[Services.MACService].restartService();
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
        /// Creates and returns a new directory with a random name under the user's temp path,
        /// falling back to C:\Windows\Temp when that path is empty. The returned path always ends
        /// with a backslash, which the concatenation in installHotfix relies on.
        /// </summary>
        public string getTemporaryDirectory()
        {
            log.Debug("Getting Tempfolder");

            string tempBasePath = Path.GetTempPath();
            log.Debug("Using tempBasePath: " + tempBasePath);

            if (string.IsNullOrEmpty(tempBasePath))
            {
                log.Debug("Temp Variable not available, using hardcoded default as base: 'C:\\Windows\\Temp'");
                tempBasePath = @"C:\Windows\Temp";
            }
            
            string randomFolderName = Path.GetRandomFileName();
            // Example: base "C:\Users\x\AppData\Local\Temp\" and random name "abc.xyz" give
            // "C:\Users\x\AppData\Local\Temp\abc.xyz\".
            string tempDirectory = Path.Combine(tempBasePath, randomFolderName) + @"\";

            log.Debug("Temp-Folder: '" + tempDirectory + "', " + randomFolderName + "'");

            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            log.Debug("Returning tempDirectory: '" + tempDirectory + "'");

            return tempDirectory;
        }

        /// <summary>
        /// Deletes a directory recursively if the path names one; otherwise deletes it as a file.
        /// In .NET, File.Delete does not throw when the file does not exist.
        /// </summary>
        public void delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return;
            }

            File.Delete(path);
        }

        #region GUI-events

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the default mail client with a mailto link to the support address stored in
            // the resources.
            Process.Start("mailto:" + Properties.Resources.SupportMail);
        }
        #endregion

    }
}
