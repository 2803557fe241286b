/*
 * Installs the connect client unattended, a slimmer variant of InstallAvira. It checks for a
 * running setup by process name, takes the installer from a staged ProgramData copy or downloads
 * it into the temp directory, then runs it quietly and waits up to 90 minutes. There is no
 * license, ini or inf step, and success is exit code 0. Failures are reported as
 * AviraConnectWarning notifications carrying the message and, for a non-zero exit, the code. The
 * download uses the same lock, flag and Pulse/Wait hand-off, and the finally block deletes the
 * temp directory shared with InstallAvira and UpdateLicense.
 */
using log4net;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.Avira;
using System;
using System.IO;
using System.Reflection;
using System.Security;

namespace QuaneVex.Extension.Intern.Avira
{
    class InstallAviraConnect : ICommand
    {
        // Logger
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Temp Directory where everything gets stored
        static readonly string TmpDirectory = AntiVirusManagementConfig.Instance.AviraTempDir;

        // Local Avira Setup Exe Path
        static readonly string LocalAviraConnectSetupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\avsetup\avira_connect.exe");



        /// <summary>
        /// Guards downloadDone and carries the Pulse/Wait hand-off between the download callbacks
        /// and the waiting thread.
        /// </summary>
        private readonly object download = new object();

        /// <summary>
        /// Reset before the download starts and set by either callback, so a callback that ran
        /// before the wait is not missed.
        /// </summary>
        private bool downloadDone;

        string AviraConnectSetupPath;

        AntiVirusManagementConfig Cfg;

        /// <summary>
        /// Success here is a plain 0, whereas InstallAvira expects 1000.
        /// </summary>
        static int AVIRA_INSTALLATION_SUCCESS = 0; 
        /// <summary>
        /// Serves as the file name in the temp directory and, with its four-character extension cut
        /// off, as the process name "Avira_de" that IsSetupRunning searches for.
        /// </summary>
        static string AVIRA_CONNECT_SETUP_EXE = "Avira_de.exe"; 

        public InstallAviraConnect(AntiVirusManagementConfig cfg)
        {
            this.Cfg = cfg;
            if (!Directory.Exists(TmpDirectory))
            {
                Directory.CreateDirectory(TmpDirectory);
            }

            // Avira Connect Setup Exe Path
            AviraConnectSetupPath = Path.Combine(TmpDirectory, AVIRA_CONNECT_SETUP_EXE);
        }

        /// <summary>
        /// Any failure of the process lookup is logged and treated as not running.
        /// </summary>
        private bool IsSetupRunning()
        {
            var setupRunning = false;
            try
            {
                setupRunning = System.Diagnostics.Process.GetProcessesByName(AVIRA_CONNECT_SETUP_EXE.Substring(0, AVIRA_CONNECT_SETUP_EXE.Length - 4)).Length > 0;
            }
            catch (Exception ex) {
                logger.Error(string.Format("check for {0} instance failed: {1}", AVIRA_CONNECT_SETUP_EXE, ex.Message));
            }
            return setupRunning;
        }

        public bool Execute()
        {
            logger.Info("Preparing avira connect installation");

            logger.Info(string.Format("Local Install Path (Connect): {0}", LocalAviraConnectSetupPath));

            // This return comes before the try, so Cleanup does not run and the running setup's
            // files stay.
            if (IsSetupRunning())
            {
                logger.Error("Avira connect setup already running, cancelling installation");
                if (Notification != null)
                {
                    Notification(this, new TextNotification("Error: Avira connect setup already running, cancelling installation"));
                    Notification(this, new AviraConnectWarning("Error: Avira connect setup already running, cancelling installation"));
                }
                return false;
            }

            try
            {

                // Step 1: Check if avira connect setup is already at place
                if (File.Exists(LocalAviraConnectSetupPath))
                {
                    logger.Info(string.Format("Using local Avira connect setup ({0})", LocalAviraConnectSetupPath));
                    Notification(this, new TextNotification(string.Format("OK: Using local Avira connect setup for installation")));

                    // move avira setup from local environment dir to tmp dir
                    File.Move(LocalAviraConnectSetupPath, AviraConnectSetupPath);

                }
                else
                {
                    logger.Info("Downloading avira connect setup");
                    Notification(this, new TextNotification("OK: Downloading Avira connect setup file."));
                    // Blocks until a callback signals or the timeout passes. A failed or timed-out
                    // download leaves no file, which the check below turns into an exception.
                    DownloadAviraConnectSetup();
                }

                if (!File.Exists(AviraConnectSetupPath))
                {
                    throw new FileNotFoundException("Error: Avira connect setup was not found: " + AviraConnectSetupPath);
                }

                logger.Info("Starting installation process");
                Notification(this, new TextNotification("OK: Starting avira connect installation"));

                var installationProcess = WinApiProcess.WrappedProcess.StartDetached(
                    $@"{AviraConnectSetupPath} /quiet /norestart NOAFTERINSTALLPAGE=1 LANGUAGE=de CREATE_DESKTOP_SHORTCUT=0 DEFAULT_UI=antivirus", // parameter from https://books.avira.com/avira-connect/de-de/administration/automatic-installation
                    null);

                // 5,400,000 ms, which is 90 minutes. A killed installer only counts as success if
                // its exit code reads 0.
                installationProcess.WaitForExit((uint)(TimeSpan.FromMinutes(90).TotalMilliseconds));
                if (!installationProcess.HasExited())
                {
                    installationProcess.Kill();
                }

                var exitCode = installationProcess.ExitCode;
                logger.Info($" Avira connect installation ended with code {exitCode.ToString()}");
                // The arguments are (exitCode, label). {1} gets "OK" or "Error" from the exit
                // code, so one format string covers both outcomes.
                Notification(this, new TextNotification(string.Format("{1}: Avira connect installation has ended with exit code {0}.", exitCode, exitCode == AVIRA_INSTALLATION_SUCCESS ? "OK" : "Error")));
                
                Notification(this, new TextNotification("OK: Deleting installation files."));

                // Success returns without a further notification; only the text above reports it.
                if (exitCode == AVIRA_INSTALLATION_SUCCESS)
                {
                    return true;
                }
                else if(Notification != null){
                    // Code carries the raw exit code alongside the warning text.
                    Notification(this, new AviraConnectWarning(string.Format("Warn: Avira connect installation failed with exit code {0}", exitCode)){ Code = exitCode});
                }
                return false;

            }
            catch (Exception ex)
            {
                logger.Error("Avira connect installation failed with exception", ex);
                if (Notification != null)
                {
                    Notification(this, new TextNotification(string.Format("Error: Avira connect installation failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                    // Exceptions produce a warning with the same text but no Code.
                    Notification(this, new AviraConnectWarning(string.Format("Error: Avira connect installation failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                }
                return false;
            }
            finally
            {
                // Runs on every exit from the try and removes everything under the temp directory.
                Cleanup();
            }
        }

        private void Cleanup()
        {
            logger.Info("Cleaning up");
            try
            {
                Directory.Delete(TmpDirectory, true);
            }
            catch (Exception ex)
            {
                logger.Error("Cleanup failed with:", ex);
            }
        }

        /// <summary>
        /// Resolves the relative path against VirusUpdateUrl using Uri rules. A base ending in
        /// ".../updates/" gives ".../updates/se_install/avira_connect.exe". Without the trailing
        /// slash, "updates" is dropped and the result is ".../se_install/avira_connect.exe". The
        /// base URL comes from the injected config, not the singleton.
        /// </summary>
        private void DownloadAviraConnectSetup()
        {
            var url = new Uri(new Uri(Cfg.VirusUpdateUrl), "se_install/avira_connect.exe").ToString();
            logger.Debug(string.Format("download avira connect from {0}", url));

            lock (download)
            {
                // Reset under the lock before starting, so a callback that completes inside
                // download() itself is still seen by the wait below.
                downloadDone = false;
            }

            AntiVirusManagementConfig.Instance.ContainerLink.download(url, AntiVirusManagementConfig.Instance.VirusSetupCacheTimeSpan, (fileName) =>
            {
                try
                {
                    // If Cleanup has already removed the temp directory, the download is dropped;
                    // finally still deletes it and signals.
                    if (!Directory.Exists(TmpDirectory))
                    {
                        logger.Warn(
                            "Avira connect setup download completed. Tmp directory is missing.");
                        return;
                    }

                    logger.Info("Avira connect setup download successful");

                    // Delete previously existing setup file
                    if (File.Exists(AviraConnectSetupPath))
                    {
                        try
                        {
                            logger.Info("Old setup already at place, delete it");
                            // A failed delete is only logged. File.Move below then throws on the
                            // existing target and control passes to the catch.
                            File.Delete(AviraConnectSetupPath);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Deletion failed", ex);
                        }
                    }

                    // move new setup file from download to tmp dir
                    logger.Debug(string.Format("Moving {0} to {1}", fileName, AviraConnectSetupPath));
                    File.Move(fileName, AviraConnectSetupPath);
                    logger.Debug("Moving file successful");

                    // Just log the file info
                    var fileDetails = new System.IO.FileInfo(AviraConnectSetupPath);
                    logger.Debug(string.Format("{0} size: {1}", fileDetails.FullName, fileDetails.Length));
                    logger.Debug(string.Format("{0} hash(MD5): {1}",
                        fileDetails.FullName, GetMD5HashFromFile(AviraConnectSetupPath)));
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in success", ex);
                    // Any failure after the move, including the logging of size and hash, removes
                    // the installer, so Execute reports it missing.
                    if (File.Exists(AviraConnectSetupPath))
                    {
                        File.Delete(AviraConnectSetupPath);
                    }
                }
                finally
                {
                    //Cleanup temp file
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    // Signals completion whatever happened above, waking the thread blocked in
                    // Monitor.Wait.
                    lock (download)
                    {
                        downloadDone = true;
                        System.Threading.Monitor.Pulse(download);
                    }
                }
            }, (ex) =>
            {
                // No notification is raised for this failure. The caller only notices the missing
                // file and the FileNotFoundException that follows.
                logger.Error("Downloading Avira connect setup failed", ex);
                lock (download)
                {
                    downloadDone = true;
                    System.Threading.Monitor.Pulse(download);
                }
            });

            lock (download)
            {
                if (!downloadDone)
                {
                    // Releases the lock while waiting and returns on Pulse or after the configured
                    // timeout. It is entered at most once.
                    System.Threading.Monitor.Wait(download, AntiVirusManagementConfig.Instance.VirusSetupDownloadTimeout);
                }
            }
        }

        /// <summary>
        /// Returns uppercase hex without dashes, e.g. bytes 0x0A, 0xFF give "0AFF". Used only for
        /// the debug log.
        /// </summary>
        private string GetMD5HashFromFile(string filename)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", String.Empty);
                }
            }
        }


        /// <summary>
        /// Part of ICommand; nothing in this class reads or sets it.
        /// </summary>
        public CommandState State { get; set; }

        public event EventHandler<Notification> Notification;
    }
}
