/*
 * Entry point of the toolkit. It configures log4net, registers a last-chance exception logger,
 * then moves a staged copy of the updater from UpdaterTemp into Updater. With arguments, it opens
 * a console, parses them into Options, checks for a toolkit update and hands off to the updater
 * executable when one is found, then runs one headless command through NoGuiExecutor. Without
 * arguments, it hides the console, does the same update hand-off with message boxes on failure,
 * and starts the WPF main window.
 */
using CommandLine;
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using log4net;

namespace ErrorReportV2
{
    class Program
    {

        // Initialisation for the Console hide
        const int hide = 0;

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        [DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("kernel32.dll")]
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// A single static logger named after Program, shared by Main and the exception handler.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [STAThread]
        static void Main(string[] args)
        {
            // Loads the log4net settings from the application config. It must run before the first
            // log call so the banner and later messages reach the configured appenders.
            log4net.Config.XmlConfigurator.Configure();

            // Captured at start and used only in the no-argument branch, where the console window
            // is hidden.
            var handle = GetConsoleWindow();

            // Exceptions no code catches, on any thread, reach this handler and are logged as
            // fatal before the runtime ends the process.
            AppDomain.CurrentDomain.UnhandledException +=
             new UnhandledExceptionEventHandler(GlobalUnhandledExceptionHandler);

            log.Info(@" ____                                _____           ");
            log.Info(@"/ ___|  ___ _ ____   _____ _ __     | ____|   _  ___ ");
            log.Info(@"\___ \ / _ \ '__\ \ / / _ \ '__|____|  _|| | | |/ _ \");
            log.Info(@" ___) |  __/ |   \ V /  __/ | |_____| |__| |_| |  __/");
            log.Info(@"|____/ \___|_|    \_/ \___|_|       |_____\__, |\___|");
            log.Info(@"                                          |___/      ");
            // Startup stamp with the current date and time and the executing assembly's version
            // number.
            log.Info("Starting Serverye-Eye Toolkit on " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString());
            log.Info("Serverye-Eye Toolkit Version " + Assembly.GetExecutingAssembly().GetName().Version);
            log.Info("------------------------------");
            
            // Failures while moving the staged updater are logged, and startup continues with
            // whatever Updater folder exists.
            try
            {
                if (args != null && args.Length != 0)
                {
                    AllocConsole();
                }
                // Looks only at the immediate subfolders of the base directory for one named
                // exactly "UpdaterTemp", a case-sensitive match. Its inner Updater tree is
                // mirrored into BaseDir\Updater, and the loop stops after the first match.
                var di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo[] Dir = di.GetDirectories();
                foreach (var dir in Dir)
                {
                    if (dir.Name.Equals("UpdaterTemp"))
                    {
                        log.Debug("UpdaterTemp found");

                        //get path to root folder of the Updater dir
                        var updaterPath = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater")));

                        // create updater dir if not exists
                        if (!Directory.Exists(updaterPath.FullName))
                        {
                            log.Info("Updater folder does not exist, creating.");
                            Directory.CreateDirectory(updaterPath.FullName);
                        }

                        // Get path to tempDir
                        var tempDir = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterTemp\\Updater")));

                        // Now Create all of the directories
                        foreach (var dirPath in Directory.GetDirectories(tempDir.FullName, "*", SearchOption.AllDirectories))
                        {
                            // Each source path is mapped by replacing the staging prefix; for
                            // example, BaseDir\UpdaterTemp\Updater\lib becomes
                            // BaseDir\Updater\lib. Folders are created before files so every copy
                            // below has its parent folder.
                            Directory.CreateDirectory(dirPath.Replace(tempDir.FullName, updaterPath.FullName));
                            log.Debug("Created directory: " + dirPath);
                        }

                        // Copy all the files & Replaces any files with the same name
                        foreach (var newPath in Directory.GetFiles(tempDir.FullName, "*.*", SearchOption.AllDirectories))
                        {
                            // The third argument, true, overwrites a file of the same name already
                            // in Updater.
                            File.Copy(newPath, newPath.Replace(tempDir.FullName, updaterPath.FullName), true);
                            log.Debug("Created file: " + newPath);
                        }
                        // delete the temp Folder after the update is finished
                        dir.Delete(true);
                        // Reached only when every copy succeeded. A throwing copy jumps to the
                        // catch before the delete, so UpdaterTemp stays in place and is tried
                        // again on the next start.
                        log.Debug("Deleted updater temp directory");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Something went wrong while trying to update the Updater: " + e);
            }

            // Any argument at all selects console mode.
            if (args != null && args.Length != 0)
            {
                AllocConsole();
                var options = new Options();
                
                // The parsed values replace the default Options only when parsing succeeds. On an
                // error, such as an unknown flag or a missing required one, the defaults remain.
                Parser.Default.ParseArguments<Options>(args).WithParsed(opts =>
                {
                    options = opts;
                });
                //Check for updates
                var updater = new Updater();
                // A false result from CheckForUpdate is treated as "update available". Here it is
                // only logged, together with a download link built from UpdateNumber.
                if (!updater.CheckForUpdate(updater.toolkitVersionUrl))
                {
                    log.Debug("Update for QuaneVex.Toolkit available.");
                    log.Debug("Download link: " + string.Format("https://update.quanevex.example/download/toolkit/" + updater.UpdateNumber() + ".zip"));
                }

                var updater2 = new Updater();
                // Repeats the check with a new Updater. On false, it starts the updater executable
                // from BaseDir\Updater.
                if (!updater2.CheckForUpdate(updater2.toolkitVersionUrl))
                {
                    log.Info(
                        "A necessary update is available. The Installation process will now start. Please restart once the update is completed. This should only take a short moment.");
                    try
                    {
                        var di = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater")));
                        log.Debug(di.FullName);
                        // The folder check is only logged; whether the updater starts depends on
                        // the exe check below.
                        if (Directory.Exists(di.FullName))
                        {
                            log.Debug("Updater Directory Exists");
                        }
                        if (File.Exists(Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe")))
                        {
                            log.Debug("Updater exe exists");
                            log.Debug(Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe"));
                            var process = new Process
                            {
                                StartInfo = { FileName = Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe") }
                            };
                            if (process.Start())
                            {
                                log.Debug("QuaneVex.Toolkit.Updater.exe started");
                            }
                            ;
                            // Ends this process right after the start attempt, whether or not
                            // Start returned true. The lines after it in this try are not reached
                            // on this path.
                            Process.GetCurrentProcess().Kill();
                        }
                        else
                        {
                            log.Info("File does not exist: " + Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe"));
                            // Sends control to the FileNotFoundException catch, which prints the
                            // guidance text from the resources. The command still runs afterwards.
                            throw new FileNotFoundException();
                        }

                        log.Info("Update completed, please restart the application");
                    }
                    catch (FileNotFoundException e)
                    {
                        log.Debug("FileNotFoundException while trying to get Updater: " +
                                       e);
                        log.Warn("The Updater exe could not be found in current path.");
                        log.Info(Properties.Resources.updateFileNotFound);
                    }
                    catch (Exception e)
                    {
                        log.Error("Something went wrong while trying to update: " +
                                       e.Message);
                        log.Info(Properties.Resources.updateError);
                    }
                }
                else
                {
                    log.Info("No Update available");
                }
                // Echoes every parsed option so the console log records what was requested.
                log.Info("No Gui: " + options.Nogui);
                log.Info("Command: " + options.Command);
                log.Info("Output Path: " + options.Path);
                log.Info("Upload file: " + options.upload);
                log.Info("Hotfix number: " + options.Hotfixnumbers);
                log.Info("Kill Console: " + options.KillConsole);
                log.Info("Overwrite proxy: " + options.Overwrite);
                log.Info("Proxy settings: " + options.Settings);
                log.Info("############################################");
                // A command runs only when -n parsed as true. Otherwise Main ends after the update
                // step.
                if (options.Nogui)
                {
                    var noGui = new NoGuiExecutor();
                    // Matching is case-sensitive. Each name also matches with a single leading
                    // space, so " report" selects the same case as "report".
                    switch (options.Command)
                    {
                        case "report":
                        case " report":
                            // A report needs -p. The path must first pass checkPathInput, and an
                            // empty string from startFileCreation counts as failure, which skips
                            // the upload.
                            if (options.Path != null)
                            {
                                if (noGui.checkPathInput(options.Path))
                                {
                                    var createdFilePath = noGui.startFileCreation(options.Path);

                                    if (createdFilePath != "")
                                    {
                                        log.Info("Saved file to: " + createdFilePath);
                                        if (options.upload)
                                        {
                                            // The upload runs only after a file was created. The
                                            // returned link is printed for the user to pass on to
                                            // support.
                                            var link = noGui.upload(createdFilePath);

                                            log.Info("Uploaded file");
                                            log.Info("");
                                            log.Info("Please include the following link in your support ticket.");
                                            log.Info(link);
                                            log.Info("");
                                        }
                                    }
                                }
                            }
                            else log.Info("When using the report command a path input is necessary");
                            break;
                        case "hotfix":
                        case " hotfix":
                            // startHotfix runs only when checkHotfixNumbers accepts the -h value.
                            // A false result logs a message and pauses.
                            if (noGui.checkHotfixNumbers(options.Hotfixnumbers))
                                if (!noGui.startHotfix(options.Hotfixnumbers))
                                {
                                    log.Info("Proxy test failed. The error has been logged. You can close this console window now.");
                                    // A 30000 ms (30-second) pause keeps the console readable
                                    // before Main continues.
                                    System.Threading.Thread.Sleep(30000);
                                }
                            break;
                        case "upnp":
                        case " upnp":
                            // upnp and faq take no option input.
                            noGui.upnp();
                            break;
                        case "faq":
                        case " faq":
                            noGui.faq();
                            break;
                        case "proxy":
                        case " proxy":
                            var proxySettings = new ProxySettings();
                            // Rejects a missing -s. With -o, it also rejects any count other than
                            // six; for example, "-o -s NO" stops here.
                            if (options.Settings == null || (options.Overwrite && options.Settings.Count() != 6))
                            {
                                log.Warn("Input invalid. Use whitespace to skip a certain input argument.");
                                break;
                            }
                            if (!options.Overwrite)
                            {
                                // Six entries map by position to mode, url, port, user, domain and
                                // password, and that set is tested through proxy().
                                if (options.Settings.Count() == 6)
                                {
                                    proxySettings.mode = options.Settings[0];
                                    proxySettings.url = options.Settings[1];
                                    proxySettings.port = options.Settings[2];
                                    proxySettings.user = options.Settings[3];
                                    proxySettings.domain = options.Settings[4];
                                    proxySettings.password = options.Settings[5];
                                    noGui.proxy(proxySettings);
                                }
                                else if (options.Settings.Count() == 1)
                                {
                                    proxySettings.mode = options.Settings[0];
                                    if (proxySettings.mode.Contains("NO") || proxySettings.mode.Contains("DEFAULT") || proxySettings.mode.Contains("CUSTOM"))
                                    {
                                        if (proxySettings.mode.Contains(" "))
                                            proxySettings.mode = proxySettings.mode.Replace(" ", "");
                                        if (proxySettings.mode.Contains("DEFAULT"))
                                        {
                                            // For DEFAULT, url and port come from the system's
                                            // default proxy address. When no address is set, both
                                            // stay unset.
                                            var p = System.Net.WebProxy.GetDefaultProxy().Address;
                                            if (p != null)
                                            {
                                                proxySettings.url = p.Host;
                                                proxySettings.port = p.Port.ToString();
                                            }
                                        }
                                        // A false result from proxy() means the test failed; the
                                        // user gets the 30-second pause to read the message.
                                        if (!noGui.proxy(proxySettings))
                                        {
                                            log.Info("Proxy test failed. The error has been logged. You can close this console window now.");
                                            System.Threading.Thread.Sleep(30000);
                                        }
                                    }
                                    else
                                        log.Warn("Incorrect proxy mode selection.");
                                }
                                else
                                    log.Warn("Input invalid. Use whitespace to skip a certain input argument.");
                            }
                            else
                            {
                                // With -o, the six entries are stored through SaveProxySettings
                                // instead of being tested.
                                proxySettings.mode = options.Settings[0];
                                proxySettings.url = options.Settings[1];
                                proxySettings.port = options.Settings[2];
                                proxySettings.user = options.Settings[3];
                                proxySettings.domain = options.Settings[4];
                                proxySettings.password = options.Settings[5];
                                if (noGui.SaveProxySettings(proxySettings))
                                    log.Info("Proxy settings saved successfully");
                                else
                                    log.Info("Proxy settings could not be saved");
                            }
                            break;
                        default:
                            log.Warn("Command incorrect, please check input");
                            break;
                    }
                    // -k skips the 30-second wait, so the process ends as soon as the command
                    // finishes.
                    if (options.KillConsole)
                    {
                        log.Info("Finished.");
                    }
                    else
                    {
                        log.Info("Finished. This console window will close itself after 30 seconds.");
                        System.Threading.Thread.Sleep(30000);
                    }

                }
            }
            else
            {
                // GUI mode: the console window is hidden with the handle taken at start, then
                // detached.
                ShowWindow(handle, hide);
                FreeConsole();
                var updater = new Updater();
                // Same updater hand-off as the console branch, but failures are shown in message
                // boxes because there is no console.
                if (!updater.CheckForUpdate(updater.toolkitVersionUrl))
                {
                    try
                    {
                        log.Debug("Starting update");
                        var di = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater")));
                        log.Debug(di.FullName);
                        if (Directory.Exists(di.FullName))
                        {
                            log.Debug("Updater Directory Exists");
                        }
                        if (File.Exists(Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe")))
                        {
                            log.Debug("Updater exe exists");
                            var process = new Process
                            {
                                StartInfo = { FileName = Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe") }
                            };
                            if (process.Start())
                            {
                                log.Debug("QuaneVex.Toolkit.Updater.exe started");
                            }
                            ;
                            // Ends this process right after the start attempt, so the main window
                            // below is not opened on this path.
                            Process.GetCurrentProcess().Kill();
                        }
                        else
                        {
                            log.Info("File does not exist: " + Path.Combine(di.FullName, "QuaneVex.Toolkit.Updater.exe"));
                            throw new FileNotFoundException();
                        }
                    }
                    catch (FileNotFoundException e)
                    {
                        log.Debug("FileNotFoundException while trying to get Updater: " +
                                    e);
                        log.Warn("The Updater exe could not be found in standard path.");
                        MessageBox.Show(Properties.Resources.updateFileNotFound, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch (Exception e)
                    {
                        log.Error("Something went wrong while trying to update: " +
                                    e.Message);
                        MessageBox.Show(Properties.Resources.updateError, "Error", MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    }
                }
                else
                {
                    log.Debug("No Update available");
                }

                // Run blocks until the main window closes. WPF needs the STA thread that the
                // attribute on Main provides.
                var app = new System.Windows.Application();
                app.Run(new UserControls.MainWindow());
            }
        }

        static void GlobalUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The exception object is cast to Exception, and its full text, including the stack
            // trace, is logged.
            var e = (Exception)args.ExceptionObject;
            log.Fatal("A Fatal Error has occured: " + e);
            log.Fatal("A unexpected error occured. The error has been loged, please get in contact with the QuaneVex support.");
        }
    }
}
