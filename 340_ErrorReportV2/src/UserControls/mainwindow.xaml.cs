/*
 * Hosts the troubleshooting wizard: a left menu swaps one content control into GridContentPart,
 * and the shared Back/Continue/Cancel buttons advance the error report, hotfix and proxy flows.
 * The string field selectedCategory records the current step; each button handler switches on it
 * to choose the next control, the button states and the step bar. Values such as savePath,
 * hotfixNumbers, proxyMode and proxySettings sit in public fields and are read here when a step
 * starts or saves. Cancelling restarts three background services, and closing the window deletes a
 * service through sc.exe before shutting down.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using ErrorReportV2.UserControls.HotfixSteps;
using ErrorReportV2.UserControls.ProxySteps;
using ErrorReportV2.UserControls.ReportSteps;
using Microsoft.Win32;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReportV2.UserControls
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// One logger for the class, named after its declaring type; the static exception handler
        /// uses it too.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields
        //Brush-Converter
        private readonly BrushConverter brushConverter = new BrushConverter();
        /// <summary>
        /// Maps each Services value to a ProcessHandler built from the enum member's name, so a
        /// handler's name matches its key's ToString(). restartServicesInThread looks services up
        /// here by key.
        /// </summary>
        private readonly Dictionary<Services, ProcessHandler> _processesDictionary = new Dictionary<Services,ProcessHandler>
        {
            {Services.CCservice, new ProcessHandler(Services.CCservice.ToString()) },
            {Services.MACService, new ProcessHandler(Services.MACService.ToString())},
            {Services.SE3Recovery, new ProcessHandler(Services.SE3Recovery.ToString())}
        };
        #endregion

        #region Properties
        /// <summary>
        /// Result flag for restartServices. It is set true before the worker runs and only turned
        /// false by a failure, so the worker thread and the caller share it.
        /// </summary>
        private bool isServiceRestarted;
        public bool hotfixInstalledSucessfully = false;
        public bool restartedServicesSuccessfully = false;
        public string savePath;
        public bool successfullyCreatedZip = false;
        public string savedPath = "";
        public string savedUrl = "";

        /// <summary>
        /// Read only on the final proxy step: when false, Continue leaves the wizard without
        /// writing any config file.
        /// </summary>
        public bool proxyTestSuccess = false;
        public bool gatherAviraLogs = false;
        public bool gatherTrayIconLogs = false;

        /// <summary>
        /// Current wizard position. Values used here: report, reportStep1-3, hotfix, hotfixStep2-3,
        /// proxy, proxyStep2-3, uPNPDevices and info; an empty string before the first navigation.
        /// Back, Continue and the navigation guard all switch on it.
        /// </summary>
        public string selectedCategory = "";

        //Hotfix
        public string hotfixNumbers = "";
        /// <summary>
        /// Copied onto the report creation control only after startFileCreation has returned.
        /// </summary>
        public bool uploadFile = true;

        //Proxy
        public string proxyMode = "noProxy";
        /// <summary>
        /// Replaced with a fresh instance whenever the proxy flow starts or steps back. Its fields
        /// are written to both config files on the last step.
        /// </summary>
        public ProxySettings proxySettings = new ProxySettings();

        /// <summary>
        /// Passed to "sc.exe delete" when the window closes.
        /// </summary>
        public string serviceName = "ProxyConfigService";

        #endregion
        #region events

        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// The integer values are unused here; only the member names matter, since they become the
        /// ProcessHandler names.
        /// </summary>
        private enum Services
        {
            CCservice = 0,
            MACService = 1,
            SE3Recovery = 2
        }

        #endregion

        [System.Security.Permissions.SecurityPermission(
            System.Security.Permissions.SecurityAction.Demand, ControlAppDomain = true)]
        public MainWindow()
        {
            // Named XAML elements exist only after InitializeComponent, so it must come before the
            // button calls below.
            InitializeComponent();
            log4net.Config.XmlConfigurator.Configure();
            // Catches exceptions that no handler in the AppDomain caught, from any thread, and
            // routes them to the fatal log and a message box.
            AppDomain.CurrentDomain.UnhandledException += GlobalUnhandledExceptionHandler;
            // Hides all three buttons, then shows only Continue. Window_Loaded later rebuilds the
            // error report start page anyway.
            HideControlButtons();
            btnContinue.Visibility = Visibility.Visible;
            TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo { ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal };
        }

        /// <summary>
        /// Static because it is hooked to the AppDomain rather than to this window. It logs at
        /// fatal level and shows a localized error box, but cannot stop the process from ending.
        /// </summary>
        private static void GlobalUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception ex = (Exception)args.ExceptionObject;
            log.Fatal("A Fatal Error has occured: " + ex);

            MessageBox.Show(Properties.Resources.unhandledError, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Guard run before leaving the current page. Returns false to stay. During reportStep2 the
        /// user is asked Yes/No/Cancel and only Yes allows leaving. During hotfixStep2 a warning is
        /// shown and leaving is always refused. Any other step allows leaving without a prompt.
        /// </summary>
        private bool currentContentMessageBox()
        {
            switch (selectedCategory)
            {
                case "reportStep2":
                    if (MessageBox.Show(Properties.Resources.NaviClickRunningProcessMsgBox, Properties.Resources.NaviClickRunningProcessMsgBoxHeader, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
                    return true;
                case "hotfixStep2":
                    MessageBox.Show(Properties.Resources.NaviClickRunningProcessHotfixMsgBox, Properties.Resources.NaviClickRunningProcessHotfixMsgBoxHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
            }
            return true;
        }

        #region Navigation Menue
        /// <summary>
        /// Starts the four-step error report at step 1. Besides the menu click, Cancel, Back and
        /// Continue on final steps and Window_Loaded call it directly with a synthetic left-button
        /// event.
        /// </summary>
        private void NaviErrorReport_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentContentMessageBox()) return;
            Report report = new Report();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(report);
            HideRectangles();
            HideControlButtons();
            btnContinue.Visibility = Visibility.Visible;
            btnContinue.Content = Properties.Resources.mainBtnContinue;
            btnContinue.IsEnabled = true;
            selectedCategory = "report";
            // Report flow has four steps; this shows step 1 of 4.
            loadStepBar(false, 4, 1);
        }

        /// <summary>
        /// Starts the three-step hotfix flow with a fresh Hotfix input control. Continue later
        /// reads hotfixNumbers.
        /// </summary>
        private void NaviHotfix_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentContentMessageBox()) return;
            Hotfix hotfixContent = new Hotfix();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(hotfixContent);
            HideRectangles();
            HideControlButtons();
            btnContinue.Visibility = Visibility.Visible;
            btnContinue.Content = Properties.Resources.mainBtnContinue;
            btnContinue.IsEnabled = true;
            selectedCategory = "hotfix";
            loadStepBar(false, 3, 1);
        }
        /// <summary>
        /// UPnP page has no wizard steps, so the step bar is cleared and all three buttons stay
        /// hidden.
        /// </summary>
        private void NaviUpnp_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentContentMessageBox()) return;

            var upnpDevices = new UPNPDevices();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(upnpDevices);

            HideRectangles();
            HideControlButtons();
            selectedCategory = "uPNPDevices";
            GridStepbar.Children.Clear();
        }
        /// <summary>
        /// Starts the proxy flow. proxySettings is reset so values from an earlier attempt are not
        /// carried into the new one.
        /// </summary>
        private void NaviProxy_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentContentMessageBox()) return;
            Proxy proxyContent = new Proxy();
            proxySettings = new ProxySettings();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(proxyContent);
            btnContinue.Visibility = Visibility.Visible;
            btnContinue.IsEnabled = true;
            HideRectangles();
            HideControlButtons();
            btnContinue.Visibility = Visibility.Visible;
            btnContinue.Content = Properties.Resources.mainBtnContinue;
            btnContinue.IsEnabled = true;
            selectedCategory = "proxy";
            GridStepbar.Children.Clear();
            loadStepBar(false, 3, 1);
        }

        /// <summary>
        /// Hides the selection marker of every menu entry. Callers that return to the error report
        /// re-show its marker after this.
        /// </summary>
        private void HideRectangles()
        {
            NaviErrorReport.rect_visible.Visibility = Visibility.Hidden;
            NaviHotfix.rect_visible.Visibility = Visibility.Hidden;
            NaviUpnp.rect_visible.Visibility = Visibility.Hidden;
            NaviProxy.rect_visible.Visibility = Visibility.Hidden;
        }
        #endregion

        private void HideControlButtons()
        {
            btnCancel.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Hidden;
            btnContinue.Visibility = Visibility.Hidden;
        }

        #region Window
        /// <summary>
        /// Lets the user drag the window by any left-button press that reaches the window. DragMove
        /// throws if the left button is no longer pressed, so its exceptions are ignored here.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            try
            {
                DragMove();
            }
            catch (Exception)
            {
                // ignored
            }
        }
        #endregion

        #region Content Buttons
        /// <summary>
        /// Returns to the error report start page, then calls restartServices. That call blocks the
        /// UI thread until the worker finishes, and for up to 30 more seconds if starting the
        /// worker fails.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            HideControlButtons();
            HideRectangles();
            Report report = new Report();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(report);
            // Overwritten right away: the navigation call below rebuilds the page with a 4-step
            // bar.
            loadStepBar(false, 3, 1);
            // Must be set before the navigation call. With "report" the guard shows no prompt, so
            // leaving a running step cannot be refused on cancel.
            selectedCategory = "report";
            NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
            NaviErrorReport.rect_visible.Visibility = Visibility.Visible;
            log.Debug("User cancelled Action, checking if Services are running");
            if (restartServices())
            {
                log.Debug("Services are running");
            }
        }

        /// <summary>
        /// restarts all services which are running
        /// </summary>
        /// <returns>true if successfully started, false if an error occured</returns>
        public bool restartServices()
        {
            // Reset to true on each call, so a failure from an earlier call does not carry over.
            isServiceRestarted = true;
            try
            {
                Thread worker = new Thread(restartServicesInThread);
                worker.Start();
                worker.Join();

            }
            catch (Exception e)
            {
                log.Error("Could not restart process, trying again... (after 30000 ms sleep) ", e);
                try
                {
                    Thread.Sleep(30000);
                    Thread worker = new Thread(restartServicesInThread);
                    worker.Start();
                    worker.Join();
                }
                catch (Exception e2)
                {
                    isServiceRestarted = false;
                    MessageBox.Show(e.Message);
                    log.Error("Could not restart process ", e2);
                }
            }
            return isServiceRestarted;
        }

        /// <summary>
        /// Restarts services only when none of the three handlers reports isRunning. If even one is
        /// running, nothing is restarted and the flag stays true. Restart order is SE3Recovery,
        /// then CCservice, then MACService.
        /// </summary>
        private void restartServicesInThread()
        {
            // Becomes true when any of the three services is running.
            var me = false;
            try
            {
                foreach (var oneService in _processesDictionary)
                {
                    if (oneService.Value.isRunning)
                    {
                        me = true;
                    }
                }
                if (!me)
                {
                    _processesDictionary[Services.SE3Recovery].restartService();
                    _processesDictionary[Services.CCservice].restartService();
                    // for hotfix
                    try
                    {
                        // A MACService failure is caught on its own and only logged at debug
                        // level, so it does not set isServiceRestarted false. Failures of the
                        // first two restarts reach the outer catch and do.
                        _processesDictionary[Services.MACService].restartService();
                    }
                    catch (Exception e)
                    {
                        log.Debug("Info: Could not restart MACService: " + e.Message);
                    }

                }
            }
            catch (Exception e)
            {
                log.Error("Info: Could not restart service! ", e);
                isServiceRestarted = false;
            }
        }

        /// <summary>
        /// Moves one step back from the current step. Steps not listed, such as the first page of a
        /// flow, fall through and do nothing.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            switch (selectedCategory)
            {
                case "hotfixStep2":
                    Hotfix hotfixContent = new Hotfix();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(hotfixContent);
                    selectedCategory = "hotfix";
                    btnBack.Visibility = Visibility.Hidden;
                    btnCancel.Visibility = Visibility.Hidden;
                    // Back from hotfix install to input: the bar shows step 1 of 3, with
                    // decreaseRectangle true.
                    loadStepBar(true, 3, 2);
                    break;
                // Back on a final report or hotfix step ends the flow and starts a new error
                // report. The guard allows this because these steps are not listed in it.
                case "hotfixStep3":
                    GridContentPart.Children.Clear();
                    HideControlButtons();
                    HideRectangles();
                    NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    break;
                case "reportStep1":
                    Report reportStep1 = new Report();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(reportStep1);
                    selectedCategory = "report";
                    btnBack.Visibility = Visibility.Hidden;
                    btnCancel.Visibility = Visibility.Hidden;
                    btnContinue.IsEnabled = true;
                    // Back from reportStep1 shows step 1 of 4. decreaseRectangle is true when
                    // moving backwards; forward calls pass false.
                    loadStepBar(true, 4, 2);
                    break;
                case "reportStep2":
                    ReportStep1Select reportStep1Select = new ReportStep1Select();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(reportStep1Select);
                    selectedCategory = "reportStep1";
                    btnBack.Visibility = Visibility.Hidden;
                    btnCancel.Visibility = Visibility.Hidden;
                    loadStepBar(true, 4, 3);

                    break;
                case "reportStep3":
                    GridContentPart.Children.Clear();
                    HideControlButtons();
                    HideRectangles();
                    NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    break;
                // Back from the manual proxy test to mode selection discards any settings entered
                // so far.
                case "proxyStep2":
                    Proxy proxyContentStep1 = new Proxy();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(proxyContentStep1);
                    btnBack.Visibility = Visibility.Hidden;
                    btnContinue.IsEnabled = true;
                    selectedCategory = "proxy";
                    loadStepBar(true, 3, 2);
                    proxySettings = new ProxySettings();
                    break;
                // From the proxy result page, the target depends on the mode: noProxy and
                // browserProxy return to mode selection (step 1), and manualProxy returns to the
                // test page (step 2) with Continue disabled.
                case "proxyStep3":
                    proxySettings = new ProxySettings();
                    switch (proxyMode)
                    {
                        case "noProxy":
                            Proxy proxyContent1 = new Proxy();
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent1);
                            selectedCategory = "proxy";
                            btnContinue.Content = Properties.Resources.mainBtnContinue;
                            btnCancel.Visibility = Visibility.Visible;
                            btnBack.Visibility = Visibility.Hidden;
                            loadStepBar(false, 3, 1);
                            break;
                        case "browserProxy":
                            Proxy proxyContent2 = new Proxy();
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent2);
                            selectedCategory = "proxy";
                            btnContinue.Content = Properties.Resources.mainBtnContinue;
                            btnCancel.Visibility = Visibility.Visible;
                            btnBack.Visibility = Visibility.Hidden;
                            loadStepBar(false, 3, 1);
                            break;
                        case "manualProxy":
                            ProxyStep2Test proxyContent3 = new ProxyStep2Test();
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent3);
                            selectedCategory = "proxyStep2";
                            btnBack.Visibility = Visibility.Visible;
                            btnContinue.Content = Properties.Resources.mainBtnContinue;
                            btnContinue.IsEnabled = false;
                            loadStepBar(false, 3, 2);
                            break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Advances from the current step. Most branches replace the content, set the next
        /// selectedCategory, adjust buttons and redraw the step bar. Final steps either start a new
        /// error report or, for proxy, save settings first.
        /// </summary>
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // For a Window, GetWindow(this) returns the window itself, so this resets this
            // window's Continue label. Branches that finish a flow then set it to Finish.
            MainWindow mainWindow = Window.GetWindow(this) as MainWindow;
            mainWindow.btnContinue.Content = Properties.Resources.mainBtnContinue;
            switch (selectedCategory)
            {
                case "hotfix":
                    // An empty string or "-1" counts as no hotfix entered. The user stays on the
                    // input step with an error box.
                    if (hotfixNumbers == "-1" || hotfixNumbers == "")
                    {
                        log.Error("No hotfix number input");
                        MessageBox.Show(Properties.Resources.mainWindowHotfixnumberMsgBox, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    };
                    HotfixStep2Install hotfixInstall = new HotfixStep2Install();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(hotfixInstall);
                    selectedCategory = "hotfixStep2";
                    btnBack.Visibility = Visibility.Visible;
                    loadStepBar(false, 3, 2);
                    // Starts the install with the entered numbers. Back is hidden and Continue
                    // disabled afterwards, so the user can neither go back nor advance from this
                    // method while it runs.
                    hotfixInstall.startHotfix(hotfixNumbers);
                    btnBack.Visibility = Visibility.Hidden;
                    btnContinue.IsEnabled = false;
                    log.Debug("Hotfix numbers input: " + hotfixNumbers);
                    break;
                // Continue does nothing during install; the guard also blocks menu navigation at
                // this step.
                case "hotfixStep2":
                    break;
                case "hotfixStep3":
                    GridContentPart.Children.Clear();
                    HideControlButtons();
                    HideRectangles();
                    NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    NaviErrorReport.rect_visible.Visibility = Visibility.Visible;
                    break;
                case "report":
                    ReportStep1Select reportStep1 = new ReportStep1Select();
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(reportStep1);
                    selectedCategory = "reportStep1";
                    btnBack.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Hidden;
                    btnContinue.IsEnabled = true;
                    loadStepBar(false, 4, 2);
                    log.Debug("Targetpath '" + savePath + "' selected");
                    break;
                // Copies the log options and savePath onto the new control before
                // startFileCreation runs. An exception from that call is logged as a user cancel,
                // and the flow stays on reportStep2.
                case "reportStep1":
                    ReportStep2Create reportStep2 = new ReportStep2Create();
                    reportStep2.gatherAviraLogs = gatherAviraLogs;
                    reportStep2.gatherTrayIconLogs = gatherTrayIconLogs;
                    reportStep2.savePath = savePath;
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(reportStep2);
                    selectedCategory = "reportStep2";
                    btnBack.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                    loadStepBar(false, 4, 3);
                    try
                    {
                        reportStep2.startFileCreation();
                    }
                    catch (Exception)
                    {
                        log.Debug("User has canceled report");
                    }
                    btnBack.Visibility = Visibility.Hidden;
                    btnContinue.IsEnabled = false;
                    reportStep2.uploadFile = uploadFile;
                    break;
                // No action while the report is being created; see the existing note on the worker
                // thread.
                case "reportStep2":
                    //deactivated because of risk of multi-threading-issues, because the main-thread would not wait for the report-thread to finish                        
                    break;
                case "reportStep3":
                    GridContentPart.Children.Clear();
                    HideControlButtons();
                    HideRectangles();
                    NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    NaviErrorReport.rect_visible.Visibility = Visibility.Visible;
                    break;
                // From mode selection: noProxy and browserProxy go straight to the result page
                // (step 3 of 3) with Finish disabled. manualProxy goes to the test page (step 2)
                // with Continue disabled.
                case "proxy":
                    switch (proxyMode)
                    {
                        case "noProxy":
                            ProxyStep3Result proxyContent1 = new ProxyStep3Result();
                            proxyContent1.proxyMode = proxyMode;
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent1);
                            selectedCategory = "proxyStep3";
                            btnContinue.Content = Properties.Resources.mainBtnFinish;
                            btnContinue.IsEnabled = false;
                            btnCancel.Visibility = Visibility.Visible;
                            loadStepBar(false, 3, 3);
                            // In the noProxy case the port is cleared, and the settings object is
                            // not passed to the result control.
                            proxySettings.port = string.Empty;
                            break;
                        case "browserProxy":
                            ProxyStep3Result proxyContent2 = new ProxyStep3Result();
                            proxyContent2.proxyMode = proxyMode;
                            // Browser proxy is saved with mode "DEFAULT".
                            proxySettings.mode = "DEFAULT";
                            proxyContent2.proxySettings = proxySettings;
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent2);
                            selectedCategory = "proxyStep3";
                            btnContinue.Content = Properties.Resources.mainBtnFinish;
                            btnContinue.IsEnabled = false;
                            btnCancel.Visibility = Visibility.Visible;
                            loadStepBar(false, 3, 3);
                            break;
                        case "manualProxy":
                            ProxyStep2Test proxyContent = new ProxyStep2Test();
                            GridContentPart.Children.Clear();
                            GridContentPart.Children.Add(proxyContent);
                            selectedCategory = "proxyStep2";
                            btnBack.Visibility = Visibility.Visible;
                            btnContinue.Content = Properties.Resources.mainBtnContinue;
                            btnContinue.IsEnabled = false;
                            loadStepBar(false, 3, 2);
                            break;
                    }
                    break;
                case "proxyStep2":
                    ProxyStep3Result proxyContentStep3 = new ProxyStep3Result();
                    proxyContentStep3.proxyMode = proxyMode;
                    GridContentPart.Children.Clear();
                    GridContentPart.Children.Add(proxyContentStep3);
                    selectedCategory = "proxyStep3";
                    btnCancel.Visibility = Visibility.Visible;
                    btnContinue.Content = Properties.Resources.mainBtnFinish;
                    btnContinue.IsEnabled = false;
                    loadStepBar(false, 3, 3);
                    proxyContentStep3.proxySettings = proxySettings;
                    // Application.Current.MainWindow is read as a MainWindow, so this changes
                    // proxyMode on the app's main window.
                    MainWindow main = Application.Current.MainWindow as MainWindow;
                    main.proxyMode = "manualProxy";
                    break;
                // Final proxy step: when proxyTestSuccess is true, six proxy keys are written to
                // each config file found under the config path. A save exception shows an error
                // box and still returns to the error report.
                case "proxyStep3":
                    // Set true only when se3_mac.conf is missing, and reset to false when
                    // se3_cc.conf exists. So the abort below happens only when the test succeeded
                    // and both files are missing. Example: mac file missing and cc file present
                    // gives false, so only the cc file is written and the wizard returns to the
                    // error report.
                    var successConf = false;
                    try
                    {
                        if (proxyTestSuccess)
                        {
                            var configPath = getConfigPathWithRegistry();

                            if (File.Exists(Path.Combine(configPath, "se3_mac.conf")))
                            {
                                // Writes mode, url, port, domain, user and password in this order.
                                // The same six writes follow for the cc file.
                                var reader = new PropertyReader("se3_mac.conf");
                                reader.writeProperty("proxyType", proxySettings.mode, true);
                                reader.writeProperty("proxyUrl", proxySettings.url, true);
                                reader.writeProperty("proxyPort", proxySettings.port, true);
                                reader.writeProperty("proxyDomain", proxySettings.domain, true);
                                reader.writeProperty("proxyUser", proxySettings.user, true);
                                reader.writeProperty("proxyPassword", proxySettings.password, true);
                            }else successConf = true;


                            if (File.Exists(Path.Combine(configPath, "se3_cc.conf")))
                            {
                                var reader = new PropertyReader("se3_cc.conf");
                                reader.writeProperty("proxyType", proxySettings.mode, true);
                                reader.writeProperty("proxyUrl", proxySettings.url, true);
                                reader.writeProperty("proxyPort", proxySettings.port, true);
                                reader.writeProperty("proxyDomain", proxySettings.domain, true);
                                reader.writeProperty("proxyUser", proxySettings.user, true);
                                reader.writeProperty("proxyPassword", proxySettings.password, true);
                                successConf = false;
                            }


                        }
                    }
                    catch (Exception exception)
                    {
                        log.Error("Error while trying to save proxy settings: " + exception);
                        MessageBox.Show(Properties.Resources.proxyStep3SaveSettingsError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    // On abort the user stays on the result page, so Finish can be tried again.
                    if (successConf)
                    {
                        MessageBox.Show("Speichervorgang abgebrochen. Es konnte nicht in die Configdateien geschrieben werden.");
                        break;
                    }
                    // After a save, a failed save or a skipped save (test not successful), the
                    // flow ends and a new error report starts.
                    GridContentPart.Children.Clear();
                    HideControlButtons();
                    HideRectangles();
                    NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    NaviErrorReport.rect_visible.Visibility = Visibility.Visible;
                    break;
            }
        }
        #endregion

        #region Determine configpath
        /// <summary>
        /// Reads the install directory from the Path value of a subkey of HKLM\SOFTWARE and appends
        /// "config". If the key or value is missing, the null access is caught and logged, and the
        /// result is the relative path "config". Example: Path = C:\App gives C:\App\config.
        /// </summary>
        private string getConfigPathWithRegistry()
        {
            string configPath = "";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaneVex", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    configPath = key.GetValue("Path").ToString();
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex);
            }
            configPath = Path.Combine(configPath, "config");
            return configPath;
        }
        #endregion Determine configpath

        #region Stepbar
        /// <summary>
        /// Replaces the step bar with a new one sized to the current ActualWidth of GridContent.
        /// Before layout has run, that width is 0; Window_Loaded runs after layout. steps is the
        /// flow length, currentstep the active step, and decreaseRectangle is true when moving
        /// backwards.
        /// </summary>
        public void loadStepBar(bool decreaseRectangle, int steps, int currentstep)
        {
            GridStepbar.Children.Clear();
            DesignElements.Stepbar stepbar = new DesignElements.Stepbar();
            stepbar.DecreaseRectangle = decreaseRectangle;
            stepbar.ProgressBarWidth = Convert.ToInt32(GridContent.ActualWidth);
            stepbar.Steps = steps;
            stepbar.CurrentStep = currentstep;
            BrushConverter converter = new System.Windows.Media.BrushConverter();
            stepbar.Color = (Brush)converter.ConvertFrom("#FF226AB7");
            GridStepbar.Children.Add(stepbar);
        }
        #endregion

        #region formconfig
        /// <summary>
        /// Runs after layout, so the first step bar gets the real content width. selectedCategory
        /// is still empty, so the guard shows no prompt.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NaviErrorReport_PreviewMouseLeftButtonDown(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
            NaviErrorReport.rect_visible.Visibility = Visibility.Visible;
        }
        #endregion
        #region Info
        /// <summary>
        /// Info page, like UPnP, has no steps or buttons. The same leave guard runs before it
        /// opens.
        /// </summary>
        private void LblInfo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentContentMessageBox()) return;
            Info info = new Info();
            GridContentPart.Children.Clear();
            GridContentPart.Children.Add(info);

            HideRectangles();
            HideControlButtons();
            selectedCategory = "info";
            GridStepbar.Children.Clear();
        }

        private void LblInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            lblInfo.Foreground = Brushes.DarkGray;
        }

        private void LblInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            lblInfo.Foreground = Brushes.Black;
        }
        #endregion

        #region FAQ
        /// <summary>
        /// The icon and the hyperlink share hover colors, so hovering either changes both. Leave
        /// handlers restore the resting color.
        /// </summary>
        private void LblFaqIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            lblFaqIcon.Foreground = (Brush)brushConverter.ConvertFromString("#FFFA2A2A");
            hyperlinkFaq.Foreground = (Brush)brushConverter.ConvertFromString("#FFFA2A2A");
        }

        private void LblFaqIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            lblFaqIcon.Foreground = (Brush)brushConverter.ConvertFromString("#FF0066CC");
            hyperlinkFaq.Foreground = (Brush)brushConverter.ConvertFromString("#FF0066CC");
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            OpenFaq();
        }

        /// <summary>
        /// Starts a process whose FileName is the help site URL, so the system opens it in the
        /// default handler. Failures are logged and rethrown wrapped in a new Exception with the
        /// same message, and the click handlers do not catch it.
        /// </summary>
        private void OpenFaq()
        {
            try
            {
                string url = "https://helpdesk.example/support/solutions";
                Process process = new Process();
                process.StartInfo.FileName = url;

                if (process.Start())
                {
                    log.Debug("faq website started");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to open Website: ", ex);
                throw new Exception(ex.Message, ex);
            }
        }

        private void Hyperlink_MouseEnter(object sender, MouseEventArgs e)
        {
            lblFaqIcon.Foreground = (Brush)brushConverter.ConvertFromString("#FFFA2A2A");
            hyperlinkFaq.Foreground = (Brush)brushConverter.ConvertFromString("#FFFA2A2A");
        }

        private void Hyperlink_MouseLeave(object sender, MouseEventArgs e)
        {
            lblFaqIcon.Foreground = (Brush)brushConverter.ConvertFromString("#FF0066CC");
            hyperlinkFaq.Foreground = (Brush)brushConverter.ConvertFromString("#FF0066CC");
        }

        private void LblFaqIcon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenFaq();
        }
        #endregion

        /// <summary>
        /// Deletes the ProxyConfigService service with sc.exe, waits for it to exit, then shuts the
        /// application down. If starting sc.exe throws, the error is only logged, Shutdown is
        /// skipped, and the close goes on because e.Cancel is not set.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("sc.exe");
                psi.Arguments = string.Format("delete {0}", serviceName);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                    p.WaitForExit();
                Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                log.Error(exception);

            }
        }
    }
}
