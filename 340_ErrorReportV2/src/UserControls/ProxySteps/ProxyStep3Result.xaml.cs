/*
 * Runs a proxy connectivity test as soon as the control loads and shows the result for three
 * checks: config, queue and push. The caller must set proxyMode and proxySettings before loading.
 * The test checks that the CLI and service executables sit in the application directory, settles
 * the proxy settings for the chosen mode, and registers the Windows service with installutil if it
 * is missing. It then restarts the service with the settings as start parameters, stops it, and
 * turns the lines of proxyResult.txt into per-check icons and the main window's continue state.
 * Unloading the control deletes the service registration with sc.exe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using log4net;
using System.Net;
using ErrorReportV2.Classes;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Management;
using ErrorReportV2.BLL.Logic.Logs;
using QuaneVex.Utilities;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Baml2006;
using System.Windows.Media;

namespace ErrorReportV2.UserControls.ProxySteps
{
    /// <summary>
    /// Interaktionslogik für ProxyStep3Result.xaml
    /// </summary>
    public partial class ProxyStep3Result : UserControl
    {
        #region Attributes
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Must be "browserProxy", "noProxy" or "manualProxy" by the time the control loads; the
        /// empty default or any other value throws in StartProxyTest and ends in the generic error
        /// branch.
        /// </summary>
        public string proxyMode = "";
        /// <summary>
        /// Logged and then, in browserProxy mode, overwritten with the system proxy before
        /// getArgumentsList turns it into service start parameters.
        /// </summary>
        public ProxySettings proxySettings = new ProxySettings();
        /// <summary>
        /// Used to open the service controller and to delete the registration on unload.
        /// </summary>
        public string serviceName = "ProxyConfigService";
        #endregion

        #region Initialisation
        public ProxyStep3Result()
        {
            InitializeComponent();
            // Result icons and messages stay hidden until the test sets them; the spinners show
            // meanwhile.
            lblSuccessIconConfig.Visibility = Visibility.Hidden;
            lblSuccessIconQueue.Visibility = Visibility.Hidden;
            lblSuccessIconPush.Visibility = Visibility.Hidden;
            txtBlockError.Visibility = Visibility.Hidden;
            txtBlockShortErrorMessage.Visibility = Visibility.Hidden;
            txtBlockSuccess.Visibility = Visibility.Hidden;
        }
        #endregion
        #region ProxyTest

        /**
         * On load of UserControl start the test itself
         */
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // StartProxyTest is async void, so this handler returns at the first await; all
            // exceptions are handled inside the test itself.
            StartProxyTest();
        }

        /**
         * Main function to start the proxy test 
         */
        private async void StartProxyTest()
        {
            // Holds the lines of the result file; an empty list at the end counts as a failed
            // test.
            List<string> outputList = new List<string>();
            try
            {
                log.Info("URL: " + proxySettings.url);
                log.Info("Port: " + proxySettings.port);

                DirectoryInfo srcDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo exeDir = new DirectoryInfo(Path.Combine(srcDir.ToString()));
                bool isCliFileFound = false;
                bool isServiceFileFound = false;
                // Only the top level of the application base directory is searched, and file names
                // must match exactly, case included.
                foreach (FileInfo file in srcDir.GetFiles())
                {
                    if (file.Name.Equals("QuaneVex.ProxyConfig.CLI.exe"))
                    {
                        isCliFileFound = true;
                    }
                    else if (file.Name.Equals("QuaneVex.ProxyConfig.Service.exe"))
                    {
                        isServiceFileFound = true;
                    }
                }

                // The CLI is checked first, so if both files are missing the message names the
                // CLI; the catch below shows the file-not-found text.
                if (!isCliFileFound)
                {
                    throw new FileNotFoundException("QuaneVex.ProxyConfig.CLI.exe could not be found.");
                }
                else if (!isServiceFileFound)
                {
                    throw new FileNotFoundException("QuaneVex.ProxyConfig.Service.exe could not be found.");
                }


                string exeFileName = Assembly.GetExecutingAssembly().ManifestModule.Name;
                // Swaps the module file name in the assembly path for the target name, e.g.
                // C:\App\ErrorReportV2.exe becomes C:\App\proxyResult.txt.
                string pathResultTxt = Assembly.GetExecutingAssembly().Location.Replace(exeFileName, "proxyResult.txt");
                string pathService = Assembly.GetExecutingAssembly().Location.Replace(exeFileName, "QuaneVex.ProxyConfig.Service.exe");

                switch (proxyMode)
                {
                    case "browserProxy":
                        try
                        {
                            // Reads the system default proxy; when no proxy is set, Address is
                            // null and proxySettings keeps its earlier url and port. Errors are
                            // only logged, so the test goes on with the old values.
                            var proxy = WebProxy.GetDefaultProxy().Address;
                            if (proxy != null)
                            {
                                proxySettings.url = proxy.Host;
                                proxySettings.port = proxy.Port.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                        }
                        break;
                    // In these two modes proxySettings is used exactly as earlier steps filled it.
                    case "noProxy":
                        break;
                    case "manualProxy":
                        break;
                    default:
                        throw new Exception("Proxy mode has not been set");
                }

                // Built after the browser-proxy overwrite so that the detected host and port reach
                // the service.
                List<String> argumentList = getArgumentsList(proxySettings);
                // Shared by every status wait below. A wait that times out throws an exception
                // that reaches the generic catch.
                TimeSpan timeOut = new TimeSpan(0, 3, 0);

                // If no service with this name exists, installutil is run on the service
                // executable to register it. The executable path is quoted so spaces in it
                // survive.
                ServiceController serviceToLocalSys = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ProxyConfigService");
                if (serviceToLocalSys == null)
                {
                    ProcessStartInfo psiRegister = new ProcessStartInfo(GetInstallUtilPath(), string.Format("\"{0}\"", pathService));
                    psiRegister.WorkingDirectory = System.Environment.CurrentDirectory;
                    log.Info("Working Directory: " + psiRegister.WorkingDirectory);
                    Process procRegister = new Process();
                    procRegister.StartInfo = psiRegister;
                    log.Debug("Pathservice: " + pathService);
                    procRegister.Start();
                    // The registration process is awaited on a worker thread, so installutil has
                    // finished before the controller is created.
                    await Task.Run(() => procRegister.WaitForExit());
                    serviceToLocalSys = new ServiceController(serviceName);
                }
                else
                {
                    serviceToLocalSys = new ServiceController(serviceName);
                }
                // A pending or running service is stopped first, because Start takes the new
                // parameters only when it starts a stopped service.
                if (serviceToLocalSys.Status.Equals(ServiceControllerStatus.StartPending) || serviceToLocalSys.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    serviceToLocalSys.Stop();
                    serviceToLocalSys.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                }
                else if (serviceToLocalSys.Status.Equals(ServiceControllerStatus.Running))
                {
                    serviceToLocalSys.Stop();
                    serviceToLocalSys.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                }

                // Passes the argument list as service start parameters; its first entry is the CLI
                // executable name.
                serviceToLocalSys.Start(argumentList.ToArray());
                // The wait runs on a worker thread so the UI stays responsive for up to the
                // timeout.
                await Task.Run(() => serviceToLocalSys.WaitForStatus(ServiceControllerStatus.Running, timeOut));
                if (outputList.Count != 0)
                {
                    outputList.Clear();
                }
                // The result file is read only after the service has reached Running and been
                // stopped again. It is then deleted so a later run cannot see old lines. A service
                // that is not running throws ArgumentException, which ends in the generic catch.
                if (serviceToLocalSys.Status.Equals(ServiceControllerStatus.Running))
                {
                    serviceToLocalSys.Stop();
                    await Task.Run(() => serviceToLocalSys.WaitForStatus(ServiceControllerStatus.Stopped, timeOut));
                    log.DebugFormat("Read from file {0}", pathResultTxt);
                    
                    // If the result file does not exist, StreamReader throws
                    // FileNotFoundException, which shows the file-not-found message.
                    using (StreamReader sr = new StreamReader(pathResultTxt))
                    {
                        String line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            outputList.Add(line);
                        }
                    }
                    File.Delete(pathResultTxt);
                }
                else
                {
                    throw new ArgumentException("Error in windows Service");
                }
                // A line without "Status: OK " (trailing space included) marks failure and turns
                // its check's icon into a red exclamation. Example: "queue.x Status: FAIL" marks
                // the queue row red; "push.x Status: OK 200" shows the push icon with its default
                // look. Config is tested before queue and push, so a line naming several checks
                // only affects config. A failing line that names none of them still fails the
                // test.
                bool isFailed = false;
                foreach (String line in outputList)
                {
                    if (!line.Contains("Status: OK ") && !line.Equals(null))
                    {
                        isFailed = true;
                        if (line.Contains("config."))
                        {
                            loadingSpinnerConfig.Visibility = Visibility.Hidden;
                            lblSuccessIconConfig.Content = "\uF06A";
                            lblSuccessIconConfig.Foreground = Brushes.Red;
                            lblSuccessIconConfig.Visibility = Visibility.Visible;
                        }
                        else if (line.Contains("queue."))
                        {
                            loadingSpinnerQueue.Visibility = Visibility.Hidden;
                            lblSuccessIconQueue.Content = "\uF06A";
                            lblSuccessIconQueue.Foreground = Brushes.Red;
                            lblSuccessIconQueue.Visibility = Visibility.Visible;
                        }
                        else if (line.Contains("push."))
                        {
                            loadingSpinnerPush.Visibility = Visibility.Hidden;
                            lblSuccessIconPush.Content = "\uF06A";
                            lblSuccessIconPush.Foreground = Brushes.Red;
                            lblSuccessIconPush.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        if (line.Contains("config."))
                        {
                            loadingSpinnerConfig.Visibility = Visibility.Hidden;
                            lblSuccessIconConfig.Visibility = Visibility.Visible;
                        }
                        else if (line.Contains("queue."))
                        {
                            loadingSpinnerQueue.Visibility = Visibility.Hidden;
                            lblSuccessIconQueue.Visibility = Visibility.Visible;
                        }
                        else if (line.Contains("push."))
                        {
                            loadingSpinnerPush.Visibility = Visibility.Hidden;
                            lblSuccessIconPush.Visibility = Visibility.Visible;
                        }
                    }
                }

                // An empty result file fails the test just as a failing line does.
                if (isFailed || outputList.Count == 0)
                {
                    log.Info("Proxy Test failed");
                    ErrorScreen();
                }
                else
                {
                    lblDescription.Visibility = Visibility.Hidden;
                    log.Info("Proxy Test successful");
                    txtBlockSuccess.Visibility = Visibility.Visible;
                }

                lblWait.Visibility = Visibility.Hidden;
                // Reaching this point enables the continue button; only a passed test turns it into
                // the button that saves the configuration and sets proxyTestSuccess.
                lblDescription.Visibility = Visibility.Hidden;
                if (!isFailed && outputList.Count != 0)
                {
                    ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.Content = ErrorReportV2.Properties.Resources.proxyStep3ButtonSave;
                }
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).proxyTestSuccess = !isFailed && outputList.Count != 0;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.IsEnabled = true;
            }
            catch (DirectoryNotFoundException dirE)
            {
                // Raised, for example, when the application base directory cannot be enumerated.
                log.Info("DirectoryNotFoundException Proxy Test failed");
                log.Error(dirE);
                txtBlockShortErrorMessage.Text = ErrorReportV2.Properties.Resources.proxyStep3DirectoryNotFoundMessage;
                txtBlockShortErrorMessage.Visibility = Visibility.Visible;
                lblDescription.Visibility = Visibility.Hidden;
                ErrorScreen();
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // Covers a missing executable from the checks above and a missing result file.
                log.Info("FileNotFoundException Proxy Test failed");
                log.Error(fileNotFoundException);
                // These three specific branches show a localized short message but leave the
                // continue button and proxyTestSuccess as they were.
                txtBlockShortErrorMessage.Text = ErrorReportV2.Properties.Resources.proxyStep3FileNotFoundMessage;
                txtBlockShortErrorMessage.Visibility = Visibility.Visible;
                lblDescription.Visibility = Visibility.Hidden;
                ErrorScreen();
            }
            catch (InvalidOperationException invalidOperation)
            {
                // Raised by ServiceController calls, for example when the service cannot be
                // opened, started or stopped.
                log.Info("InvalidOperationException Proxy Test failed");
                log.Error(invalidOperation);
                txtBlockShortErrorMessage.Text = ErrorReportV2.Properties.Resources.proxyStep3InvalidOperationException;
                txtBlockShortErrorMessage.Visibility = Visibility.Visible;
                lblDescription.Visibility = Visibility.Hidden;
                ErrorScreen();
            }
            catch (Exception ex)
            {
                // Covers an unset mode, a service that did not reach Running and wait timeouts. It
                // is the only error branch that enables continue; proxyTestSuccess keeps its
                // previous value.
                log.Info("Exception Proxy Test failed");
                log.Error(ex);
                ErrorScreen();
                lblWait.Visibility = Visibility.Hidden;
                lblDescription.Visibility = Visibility.Hidden;
                ((MainWindow)Window.GetWindow(Application.Current.MainWindow)).btnContinue.IsEnabled = true;
            }
        }

        /**
         * This fucnction isn't necessary exception the fakt that it makes the code more readable 
         * @return proxy settings
         */
        private List<string> getArgumentsList(ProxySettings proxySettings)
        {
            // Example: mode "manual", url "proxyhost", port "8080" and the rest empty give
            // ["QuaneVex.ProxyConfig.CLI.exe", "--proxyType=manual ", "--proxyUrl=proxyhost ",
            // "--proxyPort=8080 "]. Each option keeps its trailing space.
            List<string> argumentList = new List<string>();
            argumentList.Add("QuaneVex.ProxyConfig.CLI.exe");
            // The type option is always added, even when mode is empty, while the others are added
            // only when non-empty.
            argumentList.Add(String.Format("--proxyType={0} ", proxySettings.mode));
            if (!string.IsNullOrEmpty(proxySettings.url))
            {
                argumentList.Add(String.Format("--proxyUrl={0} ", proxySettings.url));
            }
            if (!string.IsNullOrEmpty(proxySettings.port))
            {
                argumentList.Add(String.Format("--proxyPort={0} ", proxySettings.port));
            }
            if (!string.IsNullOrEmpty(proxySettings.domain))
            {
                argumentList.Add(String.Format("--proxyDomain={0} ", proxySettings.domain));
            }
            if (!string.IsNullOrEmpty(proxySettings.user))
            {
                argumentList.Add(String.Format("--proxyUser={0} ", proxySettings.user));
            }
            if (!string.IsNullOrEmpty(proxySettings.password))
            {
                argumentList.Add(String.Format("--proxyPassword={0} ", proxySettings.password));
            }
            return argumentList;
        }

        /*
         * Removes the registration of the proxy test service with sc.exe when the control is unloaded.
         */
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Runs whatever the test outcome, with no console window, and blocks the UI thread
            // until sc.exe exits. Its exit code is not checked, and the next load registers the
            // service again through installutil.
            ProcessStartInfo psiStop = new ProcessStartInfo("sc.exe");
            psiStop.Arguments = string.Format("delete {0}", serviceName);
            psiStop.UseShellExecute = false;
            psiStop.CreateNoWindow = true;
            using (Process procStop = Process.Start(psiStop))
            {
                procStop.WaitForExit();
            }
        }

        /**
         * Show vissabilites to an error screen 
         */
        private void ErrorScreen()
        {
            // Marks all three checks red regardless of which one failed, replacing any green
            // result shown earlier; the continue button is left to the caller.
            txtBlockError.Visibility = Visibility.Visible;
            loadingSpinnerConfig.Visibility = Visibility.Hidden;
            loadingSpinnerQueue.Visibility = Visibility.Hidden;
            loadingSpinnerPush.Visibility = Visibility.Hidden;
            lblDescription.Visibility = Visibility.Hidden;
            lblSuccessIconConfig.Content = "\uF06A";
            lblSuccessIconConfig.Foreground = Brushes.Red;
            lblSuccessIconConfig.Visibility = Visibility.Visible;
            lblSuccessIconQueue.Content = "\uF06A";
            lblSuccessIconQueue.Foreground = Brushes.Red;
            lblSuccessIconQueue.Visibility = Visibility.Visible;
            lblSuccessIconPush.Content = "\uF06A";
            lblSuccessIconPush.Foreground = Brushes.Red;
            lblSuccessIconPush.Visibility = Visibility.Visible;
            lblWait.Visibility = Visibility.Hidden;
        }

        /**
         * Function to getpath to installutil, if registry somehow doesn't contain the path, it's using the default windows path  
         * @return path to installutil
         */
        private string GetInstallUtilPath()
        {
            try
            {
                // Reads the install path from the 32-bit registry view. A missing key or value
                // raises an exception that the catch turns into the fixed path below.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\NET Framework Setup\NDP\v4\Client"))
                {
                    log.Info("InstallUtil registry path: " + registryKey.GetValue("InstallPath").ToString());
                    return Path.Combine(registryKey.GetValue("InstallPath").ToString(), "installutil.exe");
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not find InstallUtil in registry: " + ex?.ToString());
                // Fallback used whenever the registry lookup fails; the file is not checked to
                // exist before installutil is launched with this path.
                return @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\installutil.exe";
            }
        }
        #endregion
    }
}
