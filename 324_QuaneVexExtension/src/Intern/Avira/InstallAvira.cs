/*
 * Installs the antivirus product unattended. Execute will not start while a process named like the
 * setup executable is running. It then fetches a license key through UpdateLicense, downloads
 * avwin.ini and turns on its WMI write access, and takes the setup from a staged ProgramData copy
 * or downloads it. Next it writes setup.inf pointing at the ini and key file, runs setup silently,
 * and maps the exit code to notifications. Both download methods block on the shared download lock
 * until a container-link callback pulses it or the configured timeout passes. Once past the
 * running check, Execute always deletes the temp directory on exit.
 */
using log4net;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Notifications;
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// A command object: subscribe to Notification, then call Execute. The constructor fixes every
    /// path under the temp directory. UpdateLicense.MasterKeyPath is under the same configured
    /// directory, so the key file shares its lifetime.
    /// </summary>
    class InstallAvira : ICommand
    {
        // Logger
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Temp Directory where everything gets stored
        static readonly string TmpDirectory = AntiVirusManagementConfig.Instance.AviraTempDir;

        // Local Avira Setup Exe Path
        static readonly string LocalAviraSetupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\avsetup\setup.exe");

        /// <summary>
        /// Monitor object shared by both download methods and their callbacks. It guards
        /// downloadDone and carries the Pulse/Wait hand-off.
        /// </summary>
        private readonly object download = new object();

        /// <summary>
        /// Reset to false before each download starts and set to true by whichever callback ends
        /// it. This lets the waiting thread skip Monitor.Wait when the callback already ran before
        /// the wait began.
        /// </summary>
        private bool downloadDone;


        string AviraSetupPath;
        string DefaultConfigPath;
        string SetupInfPath;

        AntiVirusManagementConfig Cfg;

        static int AVIRA_INSTALLATION_SUCCESS = 1000; // is 1000 because of restart. its also 1000 if restart was skipped.
        /// <summary>
        /// Serves both as the file name inside the temp directory and, without its last four
        /// characters, as the process name IsSetupRunning searches for.
        /// </summary>
        static string AVIRA_SETUP_EXE = "Setup_de.exe";

        /// <summary>
        /// Only creates the temp directory and derives the setup, ini and inf paths inside it.
        /// Nothing is downloaded here.
        /// </summary>
        public InstallAvira(AntiVirusManagementConfig cfg)
        {
            this.Cfg = cfg;
            if (!Directory.Exists(TmpDirectory))
            {
                Directory.CreateDirectory(TmpDirectory);
            }

            // Avira Setup Exe Path
            AviraSetupPath = Path.Combine(TmpDirectory, AVIRA_SETUP_EXE);

            // Avira Default Config avwin.ini (auto-gen by avira and downloaded from server if exists)
            DefaultConfigPath = Path.Combine(TmpDirectory, "avwin.ini");
            logger.Error(string.Format("DefaultConfigPath: {0}", DefaultConfigPath));

            // Avira Installer Settings Path
            SetupInfPath = Path.Combine(TmpDirectory, "setup.inf");
            logger.Error(string.Format("SetupInfPath: {0}", SetupInfPath));
        }

        /// <summary>
        /// Looks for a running process by name. Substring drops the last four characters, so
        /// "Setup_de.exe" becomes "Setup_de". Any exception during the lookup is logged and treated
        /// as not running.
        /// </summary>
        private bool IsSetupRunning()
        {
            var setupRunning = false;
            try
            {
                setupRunning = System.Diagnostics.Process.GetProcessesByName(AVIRA_SETUP_EXE.Substring(0, AVIRA_SETUP_EXE.Length - 4)).Length > 0;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("check for {0} instance failed: {1}", AVIRA_SETUP_EXE, ex.Message));
            }
            return setupRunning;
        }

        /// <summary>
        /// Runs the install steps in order and returns true only when setup exits with
        /// AVIRA_INSTALLATION_SUCCESS. Any exception from a step, including the
        /// FileNotFoundException checks, lands in the outer catch, which sends InstallationFailed
        /// with code -1 and returns false.
        /// </summary>
        public bool Execute()
        {
            logger.Info("Preparing avira installation");

            logger.Info(string.Format("Local Install Path (Connect): {0}", LocalAviraSetupPath));

            // This return sits before the try, so Cleanup does not run and the files of the setup
            // already in progress stay in place.
            if (IsSetupRunning())
            {
                logger.Error("Avira setup already running, abort installation");
                if (Notification != null)
                {
                    Notification(this, new TextNotification("Error: Avira setup already running, abort installation"));
                    Notification(this, new InstallationError(InstallationState.InstallationFailed, -1));
                }
                return false;
            }

            try
            {

                // Forced mode makes DownloadKeyFile send an empty hash instead of the stored one,
                // so a key file is requested even when the last recorded license matches.
                var license = new UpdateLicense(Cfg, true);

                // Step 0: Obtain license to check if environment is licensed
                Notification(this, new TextNotification(string.Format("OK: Obtaining Avira license.")));

                try
                {
                    // False means the server answered No Content. The bare exception routes that
                    // case into the same abort path as a WebException. Returning here still runs
                    // the outer finally, so Cleanup removes the temp directory.
                    if (!license.DownloadKeyFile())
                    {
                        throw new Exception();
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Obtaining license failed", e);
                    Notification(this, new TextNotification("Error: Obtaining license failed. Aborting installation."));
                    return false;
                }

                // Step 1: Download avwin.ini from server if present
                logger.Info("Downloading avwin.ini");
                // Blocks until a download callback finishes or the timeout passes. A failed or
                // timed-out download leaves no avwin.ini, which the check below turns into an
                // exception.
                DownloadAvwinIni();
                if (!File.Exists(DefaultConfigPath))
                {
                    throw new FileNotFoundException("Error: AVwin.ini is missing.Aborting installation process.");
                }
                // Must run after the download and before the inf is written, because the inf tells
                // setup to use this ini.
                WMIWriteAccess(DefaultConfigPath);

                // Step 2: Check if avira setup is already at place
                if (File.Exists(LocalAviraSetupPath))
                {
                    logger.Info(string.Format("Using local Avira setup ({0})", LocalAviraSetupPath));
                    Notification(this, new TextNotification(string.Format("OK: Using local Avira setup for installation")));

                    // move avira setup from local environment dir to tmp dir
                    File.Move(LocalAviraSetupPath, AviraSetupPath);
                   
                }
                else
                {
                    logger.Info("Downloading setup");
                    Notification(this, new TextNotification("OK: Downloading Avira setup files."));
                    // Blocks the same way as the ini download. On failure the callback leaves no
                    // setup file, which the existence check below reports.
                    DownloadAviraSetup();
                }

                if (!File.Exists(AviraSetupPath))
                {
                    throw new FileNotFoundException("Error: Avira setup was not found: " + AviraSetupPath);
                }

                // Step 3: Generate inf
                logger.Info("Generating installation file");
                Notification(this, new TextNotification("OK: Generating installation settings."));
                GenerateInfFile();

                // Step 4: App Installer
                logger.Info("Starting installation process");
                Notification(this, new TextNotification("OK: Starting installation process."));

                var installationProcess = WinApiProcess.WrappedProcess.StartDetached(
                    $@"{AviraSetupPath} /s /INF=""{SetupInfPath}""",
                    null);

                // 90 minutes in milliseconds is 90 × 60,000 = 5,400,000. A setup still running
                // then is killed. Its exit code is read anyway, so it only counts as success if
                // that code equals 1000.
                installationProcess.WaitForExit((uint)(TimeSpan.FromMinutes(90).TotalMilliseconds));
                if (!installationProcess.HasExited())
                {
                    installationProcess.Kill();
                }

                var exitCode = installationProcess.ExitCode;
                logger.Info("Avira installation ended with code " + exitCode.ToString());
                if (exitCode == AVIRA_INSTALLATION_SUCCESS)
                {
                    // Stores the MD5 of the key file just installed, which the next non-forced
                    // DownloadKeyFile sends to the license API. This must happen before the
                    // finally block deletes the key together with the temp directory.
                    license.UpdateLicenseHashFile(license.CalculateHash());
                    Notification(this, new TextNotification(string.Format("OK: Avira installation has ended with exit code {0}.", exitCode)));
                }
                else
                {
                    Notification(this, new TextNotification(string.Format("Error: Avira installation has ended with exit code {0}.", exitCode)));
                }
                
                // Only announced here; the deletion itself is done by Cleanup in the finally
                // block.
                Notification(this, new TextNotification("OK: Deleting installation files."));

                if (exitCode == AVIRA_INSTALLATION_SUCCESS)
                {
                    if (Notification != null) Notification(this, new InstallationError(InstallationState.InstallationSuccessful, exitCode));
                    return true;
                }
                else if(Notification != null){
                    // The receiver gets the raw exit code in the notification; Message is replaced
                    // by a text naming it.
                    var notification = new InstallationError(InstallationState.InstallationFailed, exitCode);
                    notification.Message = string.Format("Error: Avira installation failed with exit code {0}", exitCode);
                    Notification(this, notification);
                }
                return false;

            }
            catch (Exception ex)
            {
                logger.Error("Avira installation failed with exception", ex);
                if (Notification != null)
                {
                    Notification(this, new TextNotification(string.Format("Error: Avira installation failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                    Notification(this, new InstallationError(InstallationState.InstallationFailed, -1));
                }
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including the license abort and exceptions, and
                // removes everything under the temp directory.
                Cleanup();
            }
        }

        /// <summary>
        /// Fetches avwin.ini from the se_install path under the update URL through the container
        /// link, passing the cache time span. It then waits for one of the two callbacks to signal.
        /// </summary>
        private void DownloadAvwinIni()
        {
            var url = AntiVirusManagementConfig.Instance.VirusUpdateUrl + "/se_install/avwin.ini";
            lock (download)
            {
                // Reset under the lock before starting the download, so a callback that completes
                // inside download() itself is still seen by the wait below.
                downloadDone = false;
            }
            AntiVirusManagementConfig.Instance.ContainerLink.download(url, AntiVirusManagementConfig.Instance.VirusSetupCacheTimeSpan, (fileName) =>
            {
                try
                {
                    // The temp directory can be gone if Execute has already reached Cleanup, for
                    // example after a timed-out wait. The download is then dropped, but finally
                    // still deletes it and signals.
                    if (!Directory.Exists(TmpDirectory))
                    {
                        logger.Warn(
                            "avwin.ini download completed. Tmp directory is missing.");
                        return;
                    }

                    logger.Info("avwin.ini download successful");

                    // An avwin.ini already in the temp directory wins. The fresh download is
                    // discarded by the finally block.
                    if (File.Exists(DefaultConfigPath))
                    {
                        logger.Debug("avwin.ini already at place, skip moving");
                        return;
                    }
                    

                    // move new setup file from download to tmp dir
                    logger.Debug(string.Format("Moving {0} to {1}", fileName, DefaultConfigPath));
                    File.Move(fileName, DefaultConfigPath);
                    logger.Debug("Moving file successful");
                    
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in success", ex);
                    // Removes the target after any failure, so Execute sees no ini and aborts.
                    if (File.Exists(DefaultConfigPath))
                    {
                        File.Delete(DefaultConfigPath);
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
                // A failed download leaves no file. The waiter is still woken so it need not sit
                // out the whole timeout.
                logger.Error("Downloading avwin.ini failed", ex);

                if (Notification != null)
                {
                    Notification(this, new TextNotification(string.Format("Error: Avira avwin.ini download failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                }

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
                    // Wait releases the lock while blocking and returns on Pulse or after the
                    // configured timeout. It is entered at most once, so a timeout simply returns
                    // with no file in place.
                    System.Threading.Monitor.Wait(download, AntiVirusManagementConfig.Instance.VirusSetupDownloadTimeout);
                }
            }
        }

        /// <summary>
        /// Recursively deletes the temp directory. Any failure is only logged, so it never changes
        /// Execute's return value.
        /// </summary>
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
        /// Builds the unattended setup settings as a single [DATA] section. It points at the
        /// configured destination, the downloaded avwin.ini and the key file written by
        /// UpdateLicense, so both must already be in the temp directory when setup reads it.
        /// </summary>
        private void GenerateInfFile()
        {
            StringBuilder infFile = new StringBuilder();
            infFile.AppendLine("[DATA]");
            infFile.AppendLine($@"DestinationPath=""{AntiVirusManagementConfig.Instance.AviraInstallDestinationPath}""");
            infFile.AppendLine("AVWinIni=\"" + DefaultConfigPath + "\"");
            infFile.AppendLine("KeyFile=\"" + UpdateLicense.MasterKeyPath + "\""); // Updater master.key als Lizenzkey
            infFile.AppendLine("ProgramGroup=0");
            infFile.AppendLine("DesktopIcon=0");
            infFile.AppendLine("ShellExtension=1");
            infFile.AppendLine("Guard=1");
            infFile.AppendLine("MailScanner=1");
            infFile.AppendLine("CopyKeyFile=1");

            infFile.AppendLine("ShowReadMe=0"); // 0: dont open readme / 1: open readme at end of setup
            infFile.AppendLine("RestartWindows=1"); // possible: 0:no restart / 1:restart automatically after setup / 2:ask for restart
            infFile.AppendLine("ShowRestartMessage=1"); // /s required! 0: don't show "restart done" message / 1: show restart done message after setup

            infFile.AppendLine("SetupMode=FirstInstall"); // default: FirstInstall
            infFile.AppendLine("MgtFirewall=1"); // configure windows firewall (1: yes, 0: no)
            infFile.AppendLine("ScanMode=1");
            infFile.AppendLine("Rootkit=1");
            infFile.AppendLine("WebGuard=1");
            infFile.AppendLine("Hips=1");
            infFile.AppendLine("Upgrade=1");
            infFile.AppendLine("CopyConfig=1"); // when using the AVwin.ini manually generated through AmC
            
            logger.Debug("Setup inf\n" + infFile.ToString());
            // Encoding.Unicode is UTF-16 little-endian, and WriteAllText writes its byte order
            // mark first.
            File.WriteAllText(SetupInfPath, infFile.ToString(), Encoding.Unicode); // Use Unicode to prevent characters getting lost (even if not strictly required)
        }

        /// <summary>
        /// Picks the workstation setup URL for a Client container type and the server URL for every
        /// other type. It then downloads like DownloadAvwinIni, except that an existing setup file
        /// is replaced rather than kept.
        /// </summary>
        private void DownloadAviraSetup()
        {

            var downloadpage = "";
            if (SEContainerType.Client.Equals(AntiVirusManagementConfig.Instance.ContainerType))
            {
                downloadpage = AntiVirusManagementConfig.Instance.WorkstationSetupUrl;
            }
            else
            {
                downloadpage = AntiVirusManagementConfig.Instance.ServerSetupUrl;
            }

            logger.Debug(string.Format("download setup from {0}", downloadpage));

            lock (download)
            {
                downloadDone = false;
            }

            AntiVirusManagementConfig.Instance.ContainerLink.download(downloadpage, AntiVirusManagementConfig.Instance.VirusSetupCacheTimeSpan, (fileName) =>
            {
                try
                {
                    if (!Directory.Exists(TmpDirectory))
                    {
                        logger.Warn(
                            "Setup download completed. Tmp directory is missing.");
                        return;
                    }

                    logger.Info("Avira setup download successful");

                    // Delete previously existing setup file
                    if (File.Exists(AviraSetupPath))
                    {
                        try
                        {
                            logger.Info("Old Avira setup already at place, delete it");
                            // A failed delete is only logged. File.Move below then throws because
                            // the target still exists, and control passes to the catch.
                            File.Delete(AviraSetupPath);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Deletion failed", ex);
                        }
                    }

                    // move new setup file from download to tmp dir
                    logger.Debug(string.Format("Moving {0} to {1}", fileName, AviraSetupPath));
                    File.Move(fileName, AviraSetupPath);
                    logger.Debug("Moving file successful");

                    // Just log the file info
                    var fileDetails = new System.IO.FileInfo(AviraSetupPath);
                    logger.Debug(string.Format("{0} size: {1}", fileDetails.FullName, fileDetails.Length));
                    logger.Debug(string.Format("{0} hash(MD5): {1}",
                        fileDetails.FullName, GetMD5HashFromFile(AviraSetupPath)));
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in success", ex);
                    // Any failure after the move, including the size and hash logging, deletes the
                    // setup. Execute then reports it missing instead of running it.
                    if (File.Exists(AviraSetupPath))
                    {
                        File.Delete(AviraSetupPath);
                    }
                }
                finally
                {
                    //Cleanup temp file
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    lock (download)
                    {
                        downloadDone = true;
                        System.Threading.Monitor.Pulse(download);
                    }
                }
            }, (ex) =>
            {
                logger.Error("Downloading Avira setup failed", ex);
                if (Notification != null)
                {
                    Notification(this, new TextNotification(string.Format("Error: Avira setup download failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                }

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
                    // The same single, bounded wait as in DownloadAvwinIni.
                    System.Threading.Monitor.Wait(download, AntiVirusManagementConfig.Instance.VirusSetupDownloadTimeout);
                }
            }
        }

        /// <summary>
        /// Makes the ini enable WMI write access. It finds the first line anywhere in the file that
        /// starts with WriteAccessEnabled=. If that line ends in 0, the 0 becomes 1
        /// (WriteAccessEnabled=0 → WriteAccessEnabled=1); any other ending is left alone. With no
        /// such line, a [WMI] section enabling both read and write access is appended.
        /// </summary>
        private void WMIWriteAccess(string path)
        {

            string[] content = System.IO.File.ReadAllLines(path);
            bool foundWMISection = false;


            bool update = false;
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i].StartsWith("WriteAccessEnabled="))
                {
                    if (content[i][content[i].Length - 1] == '0')
                    {
                        content[i] = content[i].Remove(content[i].Length - 1, 1) + "1";
                        update = true;
                    }
                    foundWMISection = true;
                    break;
                }
            }

            if (!foundWMISection)
            {
                System.IO.File.AppendAllText(path,Environment.NewLine
                    + "[WMI]" + Environment.NewLine
                    + "ReadAccessEnabled=1" + Environment.NewLine
                    + "WriteAccessEnabled=1");
            }
            // Rewrites the file only when the key was found and actually changed. The append
            // branch above has already written the file itself.
            if (foundWMISection & update)
            {
                System.IO.File.WriteAllLines(path, content);
            }

        }

        /// <summary>
        /// Hashes the file as a stream and returns uppercase hex without separators. BitConverter
        /// gives "0A-FF" for bytes 0x0A, 0xFF, and Replace turns that into "0AFF". Here the result
        /// only feeds a debug log line.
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

        /// <summary>
        /// Carries progress texts and the final InstallationError, holding the state plus the exit
        /// code, or -1 when no setup exit code exists.
        /// </summary>
        public event EventHandler<Notification> Notification;
    }
}
