/*
 * Runs the command-line side of an error-report tool for a set of Windows services. It collects
 * diagnostic files into a fresh temp folder and zips them, installs numbered hotfixes, tests and
 * saves proxy settings, and opens or downloads helper tools. Log collection runs startProcedure,
 * which writes a summary, stops the three services held in _processesDictionary and matching
 * PowerShell processes, exports event logs and routes each source folder through getFilesToCopy;
 * createLogZip then restarts the services and zips the folder stored in _temporaryDirectory.
 * Hotfix installation stops the services, downloads and extracts each archive, then restarts the
 * services through a worker thread that reports back via the shared isServiceRestarted flag. Most
 * steps log to log4net and also append a plain-text trail to internalLog.
 */
using log4net;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ErrorReportV2.Classes;
using System.Management;
using System.ServiceProcess;
using ErrorReportV2.Properties;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// executes sei error report functions
    /// </summary>
    internal class NoGuiExecutor
    {
        /// <summary>
        /// Outcome of the latest restartServices call. It is set to true before the worker thread
        /// starts and cleared either by the worker or by the second failed attempt; the caller
        /// reads it only after Join.
        /// </summary>
        bool isServiceRestarted;
        /// <summary>
        /// Full path of the hotfix zip being applied; installHotfix sets it for each hotfix and
        /// deletes that file once extraction has succeeded.
        /// </summary>
        private string _tempFolder;
        /// <summary>
        /// log4net logger named after the declaring class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Temp folder that startProcedure fills with collected files. startZipThread zips whatever
        /// path this holds, and the field stays empty until startProcedure has set it, so the two
        /// must run in that order.
        /// </summary>
        private string _temporaryDirectory = "";
        /// <summary>
        /// Plain-text trail of collection steps, such as folders scanned, files copied and folders
        /// missing, appended alongside the log4net messages.
        /// </summary>
        private readonly StringBuilder internalLog = new StringBuilder();
        /// <summary>
        /// Set whenever a setup.log is copied. getAviraLogfiles resets it at the start of each run,
        /// and both setup.log searches in getFilesToCopy read it to note a missing file.
        /// </summary>
        private bool isSetupLogExisting;
        /// <summary>
        /// Machine-wide ProgramData folder, for example C:\ProgramData. getFilesToCopy treats any
        /// source path containing this text as a ProgramData source.
        /// </summary>
        private readonly string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Windows service name used by StartProxyTest to open the proxy test service, both after
        /// finding it installed and after installing it.
        /// </summary>
        public string serviceName = "ProxyConfigService";

        /// <summary>
        /// Empty constructor; all state comes from the field initializers, including the three
        /// ProcessHandler instances.
        /// </summary>
        internal NoGuiExecutor()
        {

        }

        /// <summary>
        /// This method starts the hotfix-updater-mode. That means: Download the hotfix, shutting down the services and restarting the services with the new version.
        /// </summary>
        /// <param name="hotfixNumberRaw">number of the hotfix</param>
        internal bool startHotfix(string hotfixNumberRaw)
        {
            // Stays false only on the success path, and that path returns early. Every path that
            // reaches the restart block below has set it to true.
            bool errorOccurred = false;
            try
            {
                log.Info("Stopping services now");
                // stopServices sends a stop to each handler and then sleeps ten seconds before
                // this call returns.
                stopServices();
                log.Info(" ... Done");
                log.Debug("Initializing hotfix install");
                // installHotfix stops and restarts the services itself around each hotfix. On
                // success nothing else is needed here, so the method returns at once.
                if (!installHotfix(hotfixNumberRaw))
                {
                    log.Info("Something went wrong while installing the Hotfix. Please get in contact with our support: " + Resources.SupportMail);
                    errorOccurred = true;
                }
                else
                {
                    log.Info("Hotfix applied successfully");
                    return true;
                }
            } catch (Exception e)
            {
                // Exceptions that installHotfix does not turn into false, such as a non-web error
                // during download, end up here.
                log.Error("Something went wrong.", e);
                errorOccurred = true;
            }
            // Reached only after a failure or an exception, so this block just tries to bring the
            // services back. Its outcome is logged, but the method still returns false.
            try
            {
                log.Info("Starting services");
                if (restartServices())
                {
                    log.Info(" ... Done");
                } else
                {
                    log.Error(" ... FAILED");
                    log.Error("Please restart the QuaneVex services.");
                }

            } catch (Exception e)
            {
                log.Error("Something went wrong.", e);
                errorOccurred = true;
            }
            if(errorOccurred == true)
            {
                return false;
            } else
            {
                return true;
            }
        }

        /// <summary>
        /// This method downloads the hotfix from our server and replaces the old-one
        /// </summary>
        /// <param name="hotfixNumberRaw">number of the hotfix</param>
        internal bool installHotfix(string hotfixNumberRaw)
        {
            // Trimming touches only the ends; the parts are split on ',' exactly as given. Input
            // is expected to have passed checkHotfixNumbers, which rejects spaces. Example:
            // "12,15" is applied as "12" and then "15".
            hotfixNumberRaw = hotfixNumberRaw.Trim();
            log.Info("Starting to install hotfix #'" + hotfixNumberRaw + "'");
            // Hotfix work is rooted at the parent of the recovery service's folder. HotfixHandler
            // gets this root together with the number and supplies the agents path used for
            // extraction.
            DirectoryInfo installationRoot = Directory.GetParent(_processesDictionary[Services.SE3Recovery].ServiceFolder);
            foreach (string hotfix_number in hotfixNumberRaw.Split(',').ToList())
            {
                // Services are stopped again before every hotfix, because the previous iteration
                // restarted them after applying its archive.
                stopServices();
                HotfixHandler hotfix_Downloader = new HotfixHandler(installationRoot.FullName, hotfix_number);
                // Each hotfix gets its own random temp folder. getTemporaryDirectory ends that
                // folder path with a backslash, so the zip lands at the temp folder plus the
                // number plus ".zip".
                string tempDirectory = getTemporaryDirectory();
                string hotfixTempFolderPath = Path.Combine(tempDirectory, hotfix_number + ".zip");

                try
                {
                    hotfix_Downloader.downloadHotfix(hotfixTempFolderPath);
                }
                catch (WebException we)
                {
                    log.Debug("Webexception during Hotfix download: " + we);
                    log.Info("Something went wrong while trying to download the hotfix. Please check if the hotfix number is correct and contact our support if the error persists: support@vendor.example");
                    return false;
                }

                log.Debug("Downloaded hotfix to: " + hotfixTempFolderPath);
                // Gives the same path as hotfixTempFolderPath because tempDirectory already ends
                // with a backslash. Example: ...\ab3cd5ef.x1z\ with number "15" gives
                // ...\ab3cd5ef.x1z\15.zip.
                _tempFolder = tempDirectory + hotfix_number + ".zip";

                // Extracts the downloaded archive into the agents path reported by the handler;
                // both attempts use extractZip(true).
                ZipProcess unzip = new ZipProcess(hotfix_Downloader.getAgentsPath(), _tempFolder);
                log.Info("Applying hotfix to'" + hotfix_Downloader.getAgentsPath() + "'");
                try
                {
                    unzip.extractZip(true);
                    log.Info(" ... Done");
                    log.Debug("Hotfix has been applied");
                    delete(_tempFolder);

                    // A failed restart throws, so control drops into the catch below, which
                    // repeats the extraction and the restart once.
                    if (!restartServices())
                    {
                        log.Error("Could not restart services");
                        throw new Exception();
                    }
                    // Moves on to the next hotfix number; the loop ends early only by returning
                    // false.
                    continue;
                }
                catch
                {
                    // Any failure of extraction, deletion or restart in the first attempt lands
                    // here. After a 25 second wait the whole apply sequence runs once more, and a
                    // second failure returns false without trying later hotfix numbers.
                    log.Error("First attempt to aply hotfix failed");
                    log.Debug("Retry to unzip to: " + hotfix_Downloader.getAgentsPath());
                    Thread.Sleep(25000);
                    try
                    {
                        unzip.extractZip(true);
                        log.Debug("Hotfix has been applied (2nd attempt)");

                        log.Info(" ... Done");
                        delete(_tempFolder);

                        if(!restartServices())
                        {
                            log.Error("Could not restart services");
                            throw new Exception();
                        }
                        continue;
                    } catch(Exception e)
                    {
                        log.Error(e);
                        return false;
                    }
                }
            }
            // Reached only when every listed hotfix was downloaded and extracted and each was
            // followed by a successful restart.
            return true;
        }

        /// <summary> 
        /// Method to get a new path to temporary folder
        /// </summary>
        /// <remarks>A new folder will be created in os temonary folder, using system user privilegs. It has to be deleted manually!</remarks>
        /// <returns>Path to new instace of temporary folder</returns>
        internal string getTemporaryDirectory()
        {
            log.Debug("Getting Tempfolder");
            // Path.Combine below handles a base path with or without a trailing separator when the
            // random name is added.
            string tempBasePath = Path.GetTempPath();
            log.Debug("Using tempBasePath: " + tempBasePath);
            // Fallback for when no temp path is reported.
            if (string.IsNullOrEmpty(tempBasePath))
            {
                log.Debug("Temp Variable not available, using hardcoded default as base: 'C:\\Windows\\Temp'");
                tempBasePath = @"C:\Windows\Temp";
            }
            // GetRandomFileName returns a random 8.3-style name such as "ab3cd5ef.x1z" and creates
            // nothing on disk; CreateDirectory below makes the folder.
            string newFolder = Path.GetRandomFileName();
            // The trailing backslash lets callers add file names by plain concatenation, as
            // startProcedure does with "summary.txt".
            string temporaryDirectory = Path.Combine(tempBasePath, newFolder) + "\\";
            log.Debug("Temp-Folder: '" + temporaryDirectory + "', " + newFolder + "'");
            // If the folder already exists it is reused rather than treated as an error. The
            // caller owns the folder and must delete it.
            if (!Directory.Exists(temporaryDirectory))
            {
                Directory.CreateDirectory(temporaryDirectory);
            }

            log.Debug("Returning tempDirectory: '" + temporaryDirectory + "'");
            return temporaryDirectory;
        }


        /// <summary>
        /// The member names double as Windows service names: each ProcessHandler below is built
        /// from the member's ToString(), for example "SE3Recovery".
        /// </summary>
        private enum Services
        {
            CCservice,
            MACService,
            SE3Recovery
        }

        // OS and SE services Name
        private readonly Dictionary<Services, ProcessHandler> _processesDictionary = new Dictionary<Services, ProcessHandler>
        {
            {Services.CCservice, new ProcessHandler(Services.CCservice.ToString())},
            {Services.MACService, new ProcessHandler(Services.MACService.ToString())},
            {Services.SE3Recovery, new ProcessHandler(Services.SE3Recovery.ToString())}
        };


        // Delimiter used for base-os
        private readonly Dictionary<string, char> _delimiter = new Dictionary<string, char>
        {
            {Resources.FolderDelimiter, '\\'},
            {Resources.TempNameSeperator, 'T'}
        };

        // filetype ending
        private readonly Dictionary<string, string> _fileExtensions = new Dictionary<string, string> {
            { Resources.Conf, ".conf" }, {Resources.Text, ".txt" }, {Resources.EventLog, ".evtx" }, {Resources.DB, ".db" }
        };



        /// <summary>
        /// This method stops all QuaneVex linux or windows services
        /// </summary>
        internal void stopServices()
        {
            // Sends a stop request through each of the three handlers. Exceptions are not caught
            // here and reach the caller.
            foreach (KeyValuePair<Services, ProcessHandler> process in _processesDictionary)
            {
                log.Debug("Stopping '" + process.Value.ServiceName + "'");
                process.Value.stopService();
            }
            // Fixed ten second pause after the stop requests, before callers go on to replace or
            // copy files.
            Thread.Sleep(10 * 1000);
        }

        /// <summary>
        /// This method restarts all QuaneVex services
        /// </summary>
        internal bool restartServices()
        {
            // Reset to true before each run; only restartServicesInThread or the second catch
            // below can clear it.
            isServiceRestarted = true;
            try
            {
                // Join blocks the caller until the worker ends, so any change the worker makes to
                // the flag is in place before it is returned.
                Thread thread_restartServices = new Thread(restartServicesInThread);
                thread_restartServices.Start();
                thread_restartServices.Join();
            }
            catch (Exception e)
            {
                // This catch only sees exceptions raised on the calling thread while creating,
                // starting or joining the worker. Errors inside the worker are handled there and
                // show up only through the flag.
                log.Error("Could not restart process, trying again (after 2500 ms sleep) ", e);

                try
                {
                    // Second and last attempt after 2.5 seconds. If it fails as well, the flag is
                    // cleared and false is returned.
                    Thread.Sleep(2500);
                    Thread thread_restartServices = new Thread(restartServicesInThread);
                    thread_restartServices.Start();
                    thread_restartServices.Join();
                }
                catch (Exception e2)
                {
                    isServiceRestarted = false;
                    Console.WriteLine(e.Message);
                    log.Error("Could not restart process ", e2);
                }

            } 
            // True unless the worker hit an exception in the first two restarts or both thread
            // attempts failed.
            return isServiceRestarted;
        }

        internal void restartServicesInThread()
        {
            // Set when any handler reports isRunning. In that case no service is restarted and the
            // flag stays true; for example, if one of the three services still runs, none of them
            // is restarted.
            bool mac_new_restarted = false;
            try
            {
                foreach (var process in _processesDictionary)
                {
                    if(process.Value.isRunning)
                    {
                        mac_new_restarted = true;
                    }
                }
                if(!mac_new_restarted)
                {
                    // Restart order is SE3Recovery, then CCservice, then MACService. An exception
                    // in either of the first two skips the rest and clears isServiceRestarted
                    // through the outer catch.
                    _processesDictionary[Services.SE3Recovery].restartService();         
                    _processesDictionary[Services.CCservice].restartService();              
                    try
                    {
                        // A failed MACService restart is only logged at debug level and does not
                        // change the result.
                        _processesDictionary[Services.MACService].restartService();
                    } catch (Exception e)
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
        /// This Method sends the error log zip to the QuaneVex server
        /// </summary>
        /// <param name="zipfile">zipfile-path</param>
        /// /// <returns>token from server</returns>
        internal string upload(string zipfile)
        {

            // Delegates to Uploader and returns whatever token string its upload produces.
            Uploader uploader = new Uploader();
            return uploader.upload(zipfile);
        }

        /// <summary>
        ///this method starts the proxy test and returns the result
        ///</summary>
        /// <param name="proxySettings">test proxy form data</param>
        /// <returns>The test result</returns>
        internal bool proxy(ProxySettings proxySettings)
        {
            // Thin wrapper; the work and all error handling are in StartProxyTest.
            return StartProxyTest(proxySettings);
        }

        /// <summary>
        /// Makes sure both proxy-config executables are present in the newest service version
        /// folder, downloading and extracting an archive when either one is missing. Any exception,
        /// for example a service folder with no subfolders, is logged and gives false.
        /// </summary>
        private bool DownloadProxyFiles()
        {
            try
            {
                // Goes two levels above the application base directory and then into service; the
                // relative segments stay in the string and are resolved by the file system.
                string quaneVexDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.ToString(), @"..\..\service\");

                DirectoryInfo serviceRoot = new DirectoryInfo(quaneVexDirectory);
                string downloadUrl = "https://downloads.vendor.example/download/tools/";

                string downlaodFile = "proxyconfig.zip";
                Uri proxyPath = new Uri(downloadUrl + downlaodFile);

                // Subfolders are sorted by name in descending string order, and the first entry is
                // taken as the target version folder.
                List<DirectoryInfo> allDirs = serviceRoot.GetDirectories().OrderByDescending(d => d.Name).ToList();
                string targetPath = quaneVexDirectory + allDirs[0].Name + "\\";

                DirectoryInfo targetRoot = new DirectoryInfo(targetPath);

                bool cliExists = false;
                bool serviceExists = false;
                foreach (var item in targetRoot.GetFiles())
                {
                    if (item.Name.Equals("QuaneVex.ProxyConfig.CLI.exe"))
                    {
                        cliExists = true;
                    }
                    else if (item.Name.Equals("QuaneVex.ProxyConfig.Service.exe"))
                    {
                        serviceExists = true;
                    }
                }

                // Downloads only when at least one executable is missing. The archive is saved in
                // the target folder itself and extracted there.
                if (!cliExists || !serviceExists)
                {
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(proxyPath, targetPath + downlaodFile);
                    }

                    ZipProcess unzip = new ZipProcess(targetPath, targetPath + downlaodFile);
                    unzip.extractZip(true);
                }

                // Cleanup runs whether or not a download took place; a failed delete is logged and
                // does not change the true result.
                try
                {
                    if (File.Exists(targetPath + downlaodFile))
                    {
                        File.Delete(targetPath + downlaodFile);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error while trying to delete proxyconfig zip file: " + e);
                }

                log.Info("Files found");
                return true;
            }
            catch (Exception e)
            {
                log.Info("Error while trying to download proxy files: " + e);
                return false;
            }
        }

        private bool StartProxyTest(ProxySettings proxySettings)
        {
            // Receives the lines of the result file written during the service run.
            List<string> logList = new List<string>();

            try
            {
                DirectoryInfo serviceRoot = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                bool cliExists = false;
                bool serviceExists = false;
                // The executables are looked up next to this application, not in the service
                // folder that DownloadProxyFiles fills.
                foreach (var item in serviceRoot.GetFiles())
                {
                    if (item.Name.Equals("QuaneVex.ProxyConfig.CLI.exe"))
                    {
                        cliExists = true;
                    }
                    else if (item.Name.Equals("QuaneVex.ProxyConfig.Service.exe"))
                    {
                        serviceExists = true;
                    }
                }

                // A missing executable is thrown as FileNotFoundException and handled by the catch
                // at the bottom, which returns false.
                if(!cliExists)
                {
                    throw new FileNotFoundException("QuaneVex.ProxyConfig.CLI.exe could not be found.");
                } else if (!serviceExists)
                {
                    throw new FileNotFoundException("QuaneVex.ProxyConfig.Service.exe could not be found.");
                }

                string currentExe = Assembly.GetExecutingAssembly().ManifestModule.Name;
                // Replaces the module file name in this assembly's full path with the sibling file
                // name. Example: C:\App\Report.exe becomes C:\App\proxyResult.txt.
                string resultPath = Assembly.GetExecutingAssembly().Location.Replace(currentExe, @"proxyResult.txt");

                string pathService = Assembly.GetExecutingAssembly().Location.Replace(currentExe, @"QuaneVex.ProxyConfig.Service.exe");

                List<string> argumentsList = getArgumentsList(proxySettings);

                // Three minute limit for every WaitForStatus call below. Exceeding it throws
                // System.ServiceProcess.TimeoutException, which the outer catch turns into false.
                TimeSpan timeout = new TimeSpan(0, 3, 0);
                // Searches all installed services by name; null means the service is not installed
                // yet.
                ServiceController sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ProxyConfigService");

                if (sc == null)
                {
                    // Registers the service executable with the .NET InstallUtil tool, quoting the
                    // path so that spaces survive, and then waits for the tool to exit.
                    ProcessStartInfo startInfo = new ProcessStartInfo(GetInstallUtilPath(), string.Format(@"""{0}""", pathService));
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;

                    log.Info("Working Directory: " + startInfo.WorkingDirectory);

                    Process process = new Process();
                    process.StartInfo = startInfo;

                    log.Debug("Pathservice: " + pathService);
                    process.Start();
                    process.WaitForExit();

                    // Short pause after installation before the service is opened by name.
                    Thread.Sleep(1000);

                    sc = new ServiceController(serviceName);

                }
                else
                {
                    sc = new ServiceController(serviceName);
                }

                // A pending or running service is stopped first, so the Start call below runs with
                // the fresh argument list.
                if (sc.Status.Equals(ServiceControllerStatus.StartPending) || sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                else if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                // The array becomes the service's start parameters. getArgumentsList builds it
                // with the CLI executable name first.
                sc.Start(argumentsList.ToArray());
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                if (logList.Count != 0) logList.Clear();

                // proxyResult.txt is read right after the service has been stopped. If the file is
                // missing, StreamReader throws and the outer catch returns false; otherwise the
                // file is deleted once it has been read.
                if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    using (StreamReader sr = new StreamReader(resultPath))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            logList.Add(line);
                        }
                    }

                    File.Delete(resultPath);
                }
                else
                {
                    // Any status other than Running after the wait is reported through the outer
                    // catch as a failed test.
                    throw new ArgumentException("Error in windows Service");
                }

                // Every line must contain "Status: OK " including the trailing space; each other
                // line is logged and marks the test as failed. Example: "Status: OK host" passes,
                // "Status: FAILED host" fails.
                bool isError = false;
                foreach (var item in logList)
                {
                    if (!item.Contains("Status: OK ") && !item.Equals(null))
                    {
                        isError = true;
                        log.Info(item);
                    }
                }
                // A result file with no lines also counts as a failure.
                if (isError || logList.Count == 0)
                {
                    log.Info("Proxy Test failed");
                    return false;
                }
                else
                {
                    log.Info("Proxy Test successful");
                }

                return true;
            }
            catch (Exception e)
            {
                log.Info("Proxy Test failed");
                log.Error(e);
                return false;
            }

        }

        private List<string> getArgumentsList(ProxySettings proxySettings)
        {
            List<string> argumentList = new List<string>();
            // Starts the list with the CLI executable name. The proxy type option follows
            // unconditionally, and the other options are added only for non-empty fields. Each
            // option ends with a space. Example: with only url and port set, the list holds the
            // name, --proxyType=..., --proxyUrl=... and --proxyPort=....
            argumentList.Add("QuaneVex.ProxyConfig.CLI.exe");

            //add params
            argumentList.Add(string.Format("--proxyType={0} ", proxySettings.mode));

            if (!string.IsNullOrEmpty(proxySettings.url))
            {
                argumentList.Add(string.Format("--proxyUrl={0} ", proxySettings.url));
            }
            if (!string.IsNullOrEmpty(proxySettings.port))
            {
                argumentList.Add(string.Format("--proxyPort={0} ", proxySettings.port));
            }
            if (!string.IsNullOrEmpty(proxySettings.domain))
            {
                argumentList.Add(string.Format("--proxyDomain={0} ", proxySettings.domain));
            }
            if (!string.IsNullOrEmpty(proxySettings.user))
            {
                argumentList.Add(string.Format("--proxyUser={0} ", proxySettings.user));
            }
            if (!string.IsNullOrEmpty(proxySettings.password))
            {
                argumentList.Add(string.Format("--proxyPassword={0} ", proxySettings.password));
            }

            return argumentList;
        }

        /// <summary>
        /// Writes the same six proxy keys into two config files in turn. A failure in the first
        /// file returns false before the second file is touched.
        /// </summary>
        public bool SaveProxySettings(ProxySettings proxySettings)
        {
            try
            {
                PropertyReader macConfig = new PropertyReader("se3_mac.conf");
                // writeProperty is called for every field, empty or not, unlike getArgumentsList,
                // which skips empty fields.
                macConfig.writeProperty("proxyType", proxySettings.mode, true);
                macConfig.writeProperty("proxyUrl", proxySettings.url, true);
                macConfig.writeProperty("proxyPort", proxySettings.port, true);
                macConfig.writeProperty("proxyDomain", proxySettings.domain, true);
                macConfig.writeProperty("proxyUser", proxySettings.user, true);
                macConfig.writeProperty("proxyPassword", proxySettings.password, true);
            }
            catch (Exception e)
            {
                log.Error("Error during NoGuiExecutor save proxy settings: " + e);
                return false;
            }

            try
            {
                PropertyReader ccConfig = new PropertyReader("se3_cc.conf");
                ccConfig.writeProperty("proxyType", proxySettings.mode, true);
                ccConfig.writeProperty("proxyUrl", proxySettings.url, true);
                ccConfig.writeProperty("proxyPort", proxySettings.port, true);
                ccConfig.writeProperty("proxyDomain", proxySettings.domain, true);
                ccConfig.writeProperty("proxyUser", proxySettings.user, true);
                ccConfig.writeProperty("proxyPassword", proxySettings.password, true);

            }
            catch (Exception e)
            {
                log.Error("Error during NoGuiExecutor save proxy settings: " + e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the .NET 4 client install folder from the WOW6432Node registry view and appends
        /// installutil.exe to it.
        /// </summary>
        private string GetInstallUtilPath()
        {
            try
            {
                // If the key is absent, OpenSubKey returns null and the GetValue call throws. The
                // catch then falls back to the InstallUtil in the 32-bit .NET Framework v4.0.30319
                // folder.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\NET Framework Setup\NDP\v4\Client"))
                {
                    log.Info("InstallUtil registry path: " + key.GetValue("InstallPath").ToString());
                    return Path.Combine(key.GetValue("InstallPath").ToString(), "installutil.exe");
                }
            }
            catch (Exception e)
            {
                log.Error(@"Could not find InstallUtil in registry: " + e);
                return @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\installutil.exe";
            }
        }

        /// <summary>
        /// deletes the directory or a file
        /// </summary>
        /// <param name="path">given path to delete</param>
        internal void delete(string path)
        {
            // A directory path is removed with all of its contents; any other path is passed to
            // File.Delete.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// This method opens the FAQ Site of the QuaneVex Support
        /// </summary>
        internal void faq()
        {
            try
            {
                string faqpath = "https://help.vendor.example/support/solutions";

                // Only FileName is set. With the .NET Framework default of shell execution, the
                // web address goes to the system's default handler, normally a browser.
                Process faqSite = new Process
                {
                    StartInfo =
                    {
                        FileName = faqpath
                    }
                };

                if (faqSite.Start())
                {
                    log.Debug("faq website started");
                }
            }
            catch (Exception e)
            {
                log.Error("Error while open Website: ", e);
                // Errors are logged and rethrown, wrapped with the same message, so callers must
                // handle them.
                throw new Exception(e.Message, e);
            }
        }
        /// <summary>
        /// This method downloads and opens the deviceSpy from the QuaneVex server
        /// </summary>
        internal void upnp()
        {
            log.Info("Starting Device Spy");

            // Builds the service folder as the service subfolder of the parent of the recovery
            // service's folder, with a trailing backslash for concatenation.
            string serviceFolder = Directory.GetParent(_processesDictionary[Services.SE3Recovery].ServiceFolder).ToString() + @"\service\";
            DirectoryInfo serviceRoot = new DirectoryInfo(serviceFolder);


            string downloadUrl = "https://downloads.vendor.example/download/tools/";

            string downlaodFile = "DeviceSpy.exe";
            Uri upnpLocation = new Uri(downloadUrl + downlaodFile);

            // Picks the subfolder whose name sorts last as a string, the same rule
            // DownloadProxyFiles uses. An empty service folder makes allDirs[0] throw before any
            // download, and that exception reaches the caller.
            List<DirectoryInfo> allDirs = serviceRoot.GetDirectories().OrderByDescending(d => d.Name).ToList();
            string targetPath = serviceFolder + allDirs[0].Name + "\\";

            try
            {             
                // downloadFile skips the download when the executable already exists, so later
                // calls reuse the saved file.
                downloadFile(upnpLocation, targetPath, downlaodFile);
            }
            catch
            {
                log.Debug("Retry to download deviceSpy");
                // One retry after 25 seconds; a second failure is logged and rethrown to the
                // caller.
                Thread.Sleep(25000);
                try
                {
                    downloadFile(upnpLocation, targetPath, downlaodFile);
                }
                catch(Exception ex)
                {
                    log.Error("Error while starting device spy tool", ex);
                    throw new Exception(ex.Message, ex);
                }
            }

            // The tool is launched only if the file now exists; the return value of Start only
            // decides whether the debug message is written.
            if (File.Exists(targetPath + downlaodFile))
            {
                Process deviceSpy = new Process
                {
                    StartInfo =
                    {
                        FileName = targetPath + downlaodFile
                    }
                };

                if (deviceSpy.Start())
                {
                    log.Debug("device spy tool started");
                }
            }
        }

        /// <summary>
        /// Saves url to targetPath plus fileName by plain concatenation, so targetPath must end
        /// with a separator. An existing file is never replaced.
        /// </summary>
        internal void downloadFile(Uri url, string targetPath, string fileName)
        {
            if (!File.Exists(targetPath + fileName))
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(url, targetPath + fileName);
                }
            }
        }



        /// <summary>
        /// This Method check if the inputs on the hotfix are valid
        /// </summary>
        /// <param name="hotfixNumbers">A string of given id`s. ID`s must be seperated by ",". Example: "1,2,3" </param>
        /// <returns>if the hotfix Number is valid or not</returns>
        internal bool checkHotfixNumbers(string hotfixNumbers)
        {
            bool valid = true;
            // Null or empty input goes to the warning branch at the end, which writes to the
            // console and returns false.
            if (!String.IsNullOrEmpty(hotfixNumbers))
            {
                hotfixNumbers = hotfixNumbers.Trim();
                
                // After trimming, every character must be a digit or a comma. Example: "12,15"
                // passes, while "12, 15" and "12;15" fail.
                for(int i = 0; i < hotfixNumbers.Length; i++)
                {
                    char c = hotfixNumbers[i];
                    if (!Char.IsDigit(c) && !c.Equals(','))
                    {
                        valid = false;
                    }
                }
                if(valid)              
                {
                    try
                    {
                        valid = true;
                    }
                    catch (NullReferenceException e)
                    {
                        log.Error("QuaneVex seems to be not properly installed ", (Exception) e);
                        Console.WriteLine("QuaneVex seems to be not properly installed");
                        valid = false;
                    }
                }

                else
                {
                    // Invalid characters are reported both to the log and on the console.
                    log.Error("Not a valid hotfix number entered");
                    Console.WriteLine("No valid Hotfix number entered");
                    return false;
                }
            }
            else
            {
                log.Warn("No hotfix number entered");
                Console.WriteLine("No Hotfix number entered");
                return false;
            }
            return valid;
        }

        private bool checkPathString(string pathString)
        {
            // Everything before the last backslash is taken as the target folder. Example:
            // "D:\Reports\out.zip" gives "D:\Reports". A path with no backslash makes LastIndexOf
            // return -1, and Substring then throws outside the try below.
            string targetPath = pathString.Substring(0, pathString.LastIndexOf(@"\"));
            log.Debug("Start generating files");
            // Creates the folder when it is missing and returns false only if creation fails,
            // writing the reason to the console.
            if (!Directory.Exists(targetPath))
            {
                try
                {
                    log.Debug("Target Directory '" + targetPath + "' does not exist. Creating");
                    Directory.CreateDirectory(targetPath);
                    log.Debug("Target Directory '" + targetPath + "' created. Starting zip-process");
                    return true;
                }
                catch (UnauthorizedAccessException uae)
                {
                    log.Error("No permission to save on folder ", (Exception) uae);
                    Console.WriteLine("No authorization");
                    return false;
                }
                catch (Exception e)
                {
                    log.Error("Unknwon exception while creating output file ", e);
                    Console.WriteLine("Path does not exist");
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Checks if the inputted path is valid or not
        /// </summary>
        /// <param name="rawpath">The path the user input</param>
        /// <returns>Returning the path to save or not</returns>
        internal bool checkPathInput(string rawpath)
        {
            log.Debug("Targetpath '" + rawpath + "' selected");
            // Returns true whenever checkPathString can find or create the parent folder of
            // rawpath.
            if (checkPathString(rawpath))
            {
                try
                {                    
                    string cleanoutputfolder = rawpath.Replace(@"\QuaneVexErrorReport_" + Environment.MachineName + ".zip", "");
                    return true;
                }
                catch
                {
                    string cleanoutputfolder = rawpath.Replace(@"\QuaneVexErrorReport.zip", "");
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This method starts the log creation and returns the path of the created zip file
        /// </summary>
        internal string startFileCreation(string savePath)
        {
            // Forwards to createLogZip and returns the zip path it builds.
            string zipPath = "";
            zipPath = createLogZip(savePath);
            return zipPath;
        }

        internal string createLogZip(string outputFolder)
        {
            log.Debug("No GUI Error Collector called");
            string folderPath = Path.GetTempPath();
            // Product subfolder of ProgramData, with a trailing backslash, which
            // copyProgramDataFolder relies on when it appends resource folder names.
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\QuaneVex3\";

            log.Info("Starting data gathering");
            // On normal return, startProcedure leaves the services stopped. On its timeout it
            // restarts them itself and throws, so the steps below are skipped.
            startProcedure(folderPath, programDataPath);

            log.Info("Starting services");
            // Restarts the services before zipping, so they are back up while the archive is being
            // written.
            if (restartServices())
            {
                log.Info(" ... Done");
            }
            else
            {
                log.Error(" ... FAILED");
                log.Error("Please restart the QuaneVex services.");
            }
            string targetPath;
            try
            {
                // Reading Environment.MachineName can throw InvalidOperationException; in that
                // case the file name falls back to one without the machine name.
                targetPath = outputFolder + @"\QuaneVexErrorReport_" + Environment.MachineName + ".zip";
            }
            catch
            {
                targetPath = outputFolder + @"\QuaneVexErrorReport.zip";
            }

            log.Info("Zipping data");
            // Zips the folder that startProcedure stored in _temporaryDirectory into targetPath;
            // the temp folder itself is not deleted here.
            startZipThread(targetPath);
            log.Info(" ... Done");
            return targetPath;
        }

        /// <summary>
        /// Starts the error report collector
        /// </summary>
        /// <param name="zipPath"></param>
        public void startZipThread(string zipPath)
        {

            log.Debug("Starting zip process");
            // Runs on the calling thread. ZipProcess gets the zip path and the source folder from
            // _temporaryDirectory, and createZip(true) writes the archive.
            ZipProcess zip = new ZipProcess(zipPath, _temporaryDirectory);

            zip.createZip(true);
        }

        public void startProcedure(string folderPath, string programDataPath)
        {
            log.Debug("-->Starting generating Error Log File");
            string pathService = _processesDictionary[Services.SE3Recovery].ServiceFolder;

            log.Debug("Starting generating Error Log File");

            string basePath = null;
            // Takes the last path segment after the backslash delimiter. If it equals the recovery
            // folder name from the resources, basePath becomes the parent with its trailing
            // backslash; otherwise basePath is the service folder itself. Example: ...\Root\ plus
            // that name gives ...\Root\.
            string rawSuffix = pathService.Substring(pathService.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);

            log.Debug("Servicefolder found in " + rawSuffix);

            if (rawSuffix.Equals(Resources.recoveryFolderName))
            {
                basePath = pathService.Substring(0, pathService.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
            }
            else
            {
                basePath = pathService;
            }

            // A fresh random temp folder for each run; every later collection step writes into it.
            _temporaryDirectory = getTemporaryDirectory();
            log.Debug("Temporary folder: " + _temporaryDirectory);

            log.Info("Creating summary");

            // The summary is written from the CCservice folder while the services are still
            // running, before the stop below.
            writeSummary(_temporaryDirectory, _processesDictionary[Services.CCservice].ServiceFolder);

            log.Info(" ... Done");
            log.Debug("Summary completed");

            log.Info("Stopping services now");
            // From here on the services and the matching PowerShell processes are stopped;
            // createLogZip restarts the services afterwards.
            stopServices();
            log.Info(" ... Done");

            log.Info("Stopping powershell now");
            stopPowerShell();
            log.Info(" ... Done");


            try
            {
                log.Info("Exporting EventLog");
                log.Debug("Trying to export Eventlog");
                // Exports event logs into the temp folder, where the wait loop at the end expects
                // Application.evtx and System.evtx. A failure is logged and noted in internalLog,
                // and that wait then runs to its timeout unless the files appear.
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

            log.Info("Gathering QuaneVex log files");
            // Collects from the installation base folder first, then from the ProgramData folder
            // if it exists; both go through the path-based routing in getFilesToCopy.
            getFilesToCopy(_temporaryDirectory, basePath);
            if (Directory.Exists(programDataPath))
            {
                log.Debug("Collecting Files in ProgramData");
                getFilesToCopy(_temporaryDirectory, programDataPath);
            }
            log.Info(" ... Done");

            // Each of the following sources is wrapped on its own, so one failing source does not
            // stop the rest.
            try
            {
                log.Info("Gathering Avira log files");
                getAviraLogfiles(_temporaryDirectory);
                log.Info(" ... Done");
            } catch (Exception e)
            {
                log.Error("Error getting files from Avira", e);
            }

            try
            {
                log.Info("Gathering KIM log files");
                getTrayIconLogfiles(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting files from KIM", e);
            }

            try
            {
                log.Info("Gathering dim.log file");
                getPatchmanagementFiles(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting files from DISM", e);
            }

            try
            {
                log.Info("Gathering gpt.ini file");
                getGptIniFile(_temporaryDirectory);
                log.Info(" ... Done");
            }
            catch (Exception e)
            {
                log.Error("Error getting files from GroupPolicy", e);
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

            // Busy-waits up to ten seconds, without sleeping, until summary.txt, Application.evtx
            // and System.evtx all exist in the temp folder.
            DateTime dt1 = DateTime.Now;
            TimeSpan ts = new TimeSpan(0, 0, 10);

            log.Debug("Checking if summary and Application.evtx and System.evtx are existing");
            DateTime dt2;
            do
            {
                dt2 = DateTime.Now;
            } while (!(File.Exists(_temporaryDirectory + "summary.txt") && (File.Exists(_temporaryDirectory + "Application.evtx") && File.Exists(_temporaryDirectory + "System.evtx"))) && dt2 - dt1 < ts);

            // On timeout the services are restarted here and a
            // System.ServiceProcess.TimeoutException propagates, so the restart and zip steps in
            // createLogZip do not run.
            if (dt2 - dt1 >= ts)
            {
                log.Error("Creating of summary or creating of logfile.evtx took too long");
                restartServices();
                throw new System.ServiceProcess.TimeoutException();
            }
        }

        private void getGptIniFile(string tempDirectory)
        {
            // SysNative is the alias through which a 32-bit process on 64-bit Windows reaches the
            // real System32; System32 itself is the fallback. The path contains "GroupPolicy", so
            // getFilesToCopy copies its top-level files into the log2017 subfolder.
            string path = Path.Combine(@"C:\Windows\SysNative\GroupPolicy");
            log.Debug(@"Checking C:\Windows\SysNative\GroupPolicy");
            if (Directory.Exists(path))
            {
                getFilesToCopy(tempDirectory, path);
            }
            else if (Directory.Exists(@"C:\Windows\System32\GroupPolicy"))
            {
                path = Path.Combine(@"C:\Windows\System32\GroupPolicy");
                getFilesToCopy(tempDirectory, path);
            }
            else
            {
                // The message names the SysNative path, since path still holds that value here.
                log.Debug("Folder " + path + " (both variants) not found");
                internalLog.AppendLine("Folder " + path + " not found");
            }
        }

        private void getPatchmanagementFiles(string tempDirectory)
        {
            // getFilesToCopy routes this path by its "DISM" text and copies the top-level files
            // into the log2017 subfolder.
            string path = Path.Combine(@"C:\Windows\Logs\DISM");
            log.Debug(@"Checking C:\Windows\Logs\DISM");
            if (Directory.Exists(path))
            {
                getFilesToCopy(tempDirectory, path);
            }
            else
            {
                log.Debug("Folder " + path + " not found");
                internalLog.AppendLine("Folder " + path + " not found");
            }
        }

        private void getTrayIconLogfiles(string tempDirectory)
        {
            // Profiles are expected in a Users folder beside the Windows folder, reached as
            // SystemRoot\..\Users.
            string systemDrivePath = Environment.GetEnvironmentVariable("SystemRoot");
            foreach (var user in Directory.GetDirectories(Path.Combine(systemDrivePath+ @"\..\Users")))
            {
                string username = user.Replace(systemDrivePath + @"\..\Users\", "");

                // Each user's log folder is copied into a per-user subfolder of the tray-icon
                // folder in the temp directory. getFilesToCopy sends it to the branch that copies
                // all top-level files.
                string path = Path.Combine(user + @"\AppData\Local\KIM - Kunden Intelligent Managen\logs");
                if (Directory.Exists(path))
                {
                    if (!Directory.Exists(Path.Combine(tempDirectory + "KIM")))
                    {
                        Directory.CreateDirectory(Path.Combine(tempDirectory + "KIM"));
                    }

                    log.Debug("Gathering KIM logs from: " + path);
                    string tempDirectoryKIM = Path.Combine(tempDirectory, "KIM");

                    if (!Directory.Exists(Path.Combine(tempDirectoryKIM, username)))
                    {
                        Directory.CreateDirectory(Path.Combine(tempDirectoryKIM, username));
                    }

                    getFilesToCopy(Path.Combine(tempDirectoryKIM, username), path);
                }
                else
                {
                    log.Debug("Folder " + path + " not found");
                    internalLog.AppendLine("Folder " + path + " not found");
                }

                // The shared updater log folder under ProgramData sits inside the user loop, so it
                // is copied once per profile; the overwriting copies leave the same result.
                // Because its path contains programDataPath, getFilesToCopy takes the ProgramData
                // branch and its tray-icon sub-branch.
                string updaterPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"KIM - Kunden Intelligent Managen\logs");

                if (Directory.Exists(updaterPath))
                {
                    log.Debug("Gathering KIM updater logs");
                    getFilesToCopy(Path.Combine(tempDirectory, @"KIM\Updater"), updaterPath);
                }
                else
                {
                    log.Debug("Folder " + updaterPath + " not found");
                    internalLog.AppendLine("Folder " + updaterPath + " not found");
                }

            }

        }

        private void getAviraLogfiles(string tempDirectory)
        {
            string avsetup = String.Empty;
            // Reset for each run, so the setup.log checks in getFilesToCopy report on this run
            // only.
            isSetupLogExisting = false;

            DirectoryInfo d = new DirectoryInfo(Path.GetTempPath());

            // Searches the user temp folder for Avsetup_* folders and uses the one written most
            // recently.
            List<DirectoryInfo> allDirs = d.GetDirectories("Avsetup_*")
                .OrderByDescending(x => x.LastWriteTime).ToList();

            if (allDirs.Count != 0)
            {

                log.Debug("Selecting most recent avira tempfolder");
                avsetup = allDirs[0].FullName;
                log.Debug("Using '" + avsetup + "'");

                getFilesToCopy(tempDirectory, avsetup);
            }

            // Next comes the antivirus folder under ProgramData; getFilesToCopy copies its config
            // and logfiles subfolders.
            var avira = Path.Combine(programDataPath, @"Avira\Antivirus");
            log.Debug(@"Checking ProgramData\Avira\Antivirus-Folder");
            if (Directory.Exists(avira))
            {
                getFilesToCopy(tempDirectory, avira);
            }
            else
            {
                log.Debug("Folder " + avira + " not found");
                internalLog.AppendLine("Folder " + avira + " not found");
            }

            // Last, the Windows folder: getFilesToCopy copies WindowsUpdate.log and the setup.log
            // from the newest AVSETUP folder under the Windows Temp folder.
            getFilesToCopy(tempDirectory, Environment.GetEnvironmentVariable("windir"));
        }

        private void writeSummary(string temporaryDirectory, string quaneVexDirectoryPath)
        {
            internalLog.AppendLine("Creating system summary ");
            internalLog.AppendLine("Start to write summary ");
            // Summary writes into temporaryDirectory; startProcedure later waits for summary.txt
            // there.
            Summary summary = new Summary(temporaryDirectory, quaneVexDirectoryPath);

            summary.writeSummary();
            log.Debug("System summary created ");
            internalLog.AppendLine("System summary created ");
        }

        public void stopPowerShell()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                string.Format(Resources.WmiCommandPowerShell)))
                {
                    // Runs the WMI query held in the resources and walks each returned process
                    // object.
                    var powerShellApps = searcher.Get();
                    foreach (var powerShell in powerShellApps)
                    {
                        string commandLine = string.Empty;
                        try
                        {
                            // An object without a readable command line property is logged and
                            // skipped.
                            commandLine = powerShell[Resources.CommandLineText].ToString();
                        }
                        catch (Exception e)
                        {
                            log.Error("Non Critical: Exception while stopping Powershell ", e);
                            continue;
                        }

                        // Only processes whose command line contains the daemon folder text from
                        // the resources are killed. A failed Kill is logged and the scan goes on.
                        if (commandLine.Contains(Resources.DaemonFolderinPowerShell))
                        {
                            Process process = Process.GetProcessById(int.Parse(powerShell[Resources.ProcessId].ToString()));
                            try
                            {
                                process.Kill();
                            }
                            catch (Exception e)
                            {
                                log.Error("Non Critical: Exception while stopping Powershell Process", e);
                            }
                            finally
                            {
                                try
                                {
                                    process = null;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        // Each WMI result object is disposed as the loop moves on.
                        powerShell.Dispose();
                    }
                    powerShellApps.Dispose();
                    searcher.Dispose();
                }
            }
            catch (Exception e)
            {
                log.Error("Exception while handling Powershell Process", e);
            }
        }

        private void copyFilesToTemp(string sourcePath, string targetPath)
        {
            // Attributes are read first, so a missing source throws before any target folder is
            // created.
            FileAttributes fileAttributes = File.GetAttributes(sourcePath);

            // The target folder is created even when the source is a directory;
            // copyPowerShellFolder uses this to create subfolders in the copy.
            if (!Directory.Exists(targetPath))
            {
                log.Debug("Creating: '" + targetPath + "'");
                Directory.CreateDirectory(targetPath);
            }

            if ((fileAttributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                // Takes the file name after the last backslash and overwrites any existing copy.
                // Example: C:\a\b.log copied into T gives T\b.log.
                string rawName = sourcePath.Substring(sourcePath.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
                log.Debug("Copy: '" + sourcePath + "' --> '" + Path.Combine(targetPath, rawName) + "'");
                File.Copy(sourcePath, Path.Combine(targetPath, rawName), true);

            }
        }

        private void copyAllFromFolder(string tempPath, string sourcePath, bool jobsOnly)
        {
            // Only the top-level files of sourcePath are copied into tempPath; subfolders are not
            // visited.
            string[] files = Directory.GetFiles(sourcePath);
            if (files.Length != 0)
            {
                if (jobsOnly)
                {
                    foreach (string file in files)
                    {
                        // With jobsOnly set, only paths that contain a Job[...].result segment are
                        // copied, for example ...\welrato\Job[7].result.
                        var regex = new System.Text.RegularExpressions.Regex(@"^(.*?(\bJob\[(.*?)\]\.result\b)[^$]*)$");
                        if (regex.IsMatch(file))
                        {
                            copyFilesToTemp(file, tempPath);
                        }
                    }
                }
                else
                {
                    foreach (string file in files)
                    {
                        copyFilesToTemp(file, tempPath);
                    }
                }
            }
            else
            {
                // An empty folder is only noted in both logs.
                internalLog.AppendLine("--Folder " + Path.GetFileName(sourcePath) + " is empty");
                log.Debug("--Folder " + Path.GetFileName(sourcePath) + " is empty");
            }
        }

        private string getPath(string resultantPath, string sourcePath, string nameToAdd)
        {
            // The result is resultantPath, then nameToAdd, then a backslash; sourcePath plays no
            // part in it. Example: "C:\t\" with "config" gives "C:\t\config\".
            return resultantPath + nameToAdd + @"\";
        }

        private void copyPowerShellFolder(string tempPath, string sourcePath)
        {
            string[] files = Directory.GetFiles(sourcePath);
            string[] allDirectories = Directory.GetDirectories(sourcePath);
            // Appends the source folder's own name to tempPath. When sourcePath ends with a
            // backslash, GetFileName returns an empty string and only a backslash is added.
            string nameToAdd = Path.GetFileName(sourcePath);
            tempPath = getPath(tempPath, sourcePath, nameToAdd);
            if (Directory.GetFiles(sourcePath).Length != 0)
            {
                foreach (string file in files)
                {
                    copyFilesToTemp(file, tempPath);
                }
            }
            if (Directory.GetDirectories(sourcePath).Length != 0)
            {
                // With the folder itself as source, copyFilesToTemp only makes sure tempPath
                // exists. Each subfolder is then passed back to getFilesToCopy with a trailing
                // backslash, which recurses through its PowerShell branch when the path lies under
                // ProgramData.
                copyFilesToTemp(sourcePath, tempPath);
                foreach (var directory in allDirectories)
                {
                    getFilesToCopy(tempPath, directory + _delimiter[Resources.FolderDelimiter]);
                }
            }
            // A folder with no entries at all is only noted.
            if (!Directory.GetFileSystemEntries(sourcePath).Any())
            {
                internalLog.AppendLine("--PowerShell Folder is empty");
                log.Debug("--PowerShell Folder is empty");
            }
        }


        private void copyProgramDataFolder(string tempPath, string sourcePath)
        {
            string[] files = Directory.GetFiles(sourcePath);
            // Works only when sourcePath has top-level files; with none, neither configs nor the
            // PowerShell subfolder are collected.
            if (files.Length != 0)
            {
                foreach (var file in files)
                {
                    // .conf files go into the backup subfolder named in the resources. Files whose
                    // path contains the SNMP database text from the resources go straight into
                    // tempPath.
                    if (Path.GetExtension(file).Equals(_fileExtensions[Resources.Conf]))
                    {
                        copyFilesToTemp(file, tempPath + Resources.BackupFolder);
                    }
                    else if (file.Contains(Resources.SNMPDiscoverDB))
                    {
                        copyFilesToTemp(file, tempPath);
                    }
                }
                if (Directory.GetFiles(sourcePath, "*.conf").Length == 0)
                {
                    internalLog.AppendLine("--! Missing config files in " + sourcePath);
                    log.Debug("--! Missing config files in " + sourcePath);
                }

                // sourcePath is joined to the resource folder name by concatenation, so it must
                // end with a separator, as the ProgramData path from createLogZip does.
                if (Directory.Exists(sourcePath + Resources.PowerShellFolder))
                {
                    getFilesToCopy(tempPath, sourcePath + Resources.PowerShellFolder + _delimiter[Resources.FolderDelimiter]);
                }
                else
                {
                    internalLog.AppendLine("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                    log.Debug("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                }
            }
        }

        private void getWinGroupPolicies(string tempDirectory)
        {
            // The path contains "winevt", so getFilesToCopy copies only the first file whose path
            // contains the GroupPolicy operational log name. System32 is the fallback when
            // SysNative is absent.
            string path = Path.Combine(@"C:\Windows\SysNative\winevt\Logs");
            log.Debug(@"Checking C:\Windows\SysNative\winevt\Logs");
            if (Directory.Exists(path))
            {
                getFilesToCopy(tempDirectory, path);
            }
            else if (Directory.Exists(@"C:\Windows\System32\winevt\Logs"))
            {
                path = Path.Combine(@"C:\Windows\System32\winevt\Logs");
                getFilesToCopy(tempDirectory, path);
            }
            else
            {
                log.Debug("Folder " + path + " (both variants) not found");
                internalLog.AppendLine("Folder " + path + " not found");
            }
        }



        /// <summary>
        /// Routes a source folder by its path text, testing in order: an exact match with the
        /// Windows folder, anything under ProgramData, then tray-icon, DISM, GroupPolicy and winevt
        /// paths, and otherwise the installation folder. The order matters: a ProgramData path that
        /// contains one of those later words never reaches those branches. All exceptions are
        /// logged and swallowed, so one unreadable source does not stop collection.
        /// </summary>
        private void getFilesToCopy(string tempPath, string sourcePath)
        {
            try
            {
                // Both lists are read once up front; several branches reuse them, and some
                // reassign files.
                string[] files = Directory.GetFiles(sourcePath);

                string[] allDirectories = Directory.GetDirectories(sourcePath);

                // Exact match with %windir%, as getAviraLogfiles passes it.
                if (sourcePath.Equals(Environment.GetEnvironmentVariable("windir")))
                {
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug("Start collecting files from '" + sourcePath + "'");

                    foreach (var file in files)
                    {
                        if (file.Contains("WindowsUpdate.log"))
                        {
                            internalLog.AppendLine("--copy " + file);
                            log.Debug("Copy: '" + file + "' --> '" + tempPath + "'");
                            copyFilesToTemp(file, tempPath);
                        }
                    }

                    // The AVSETUP folder whose name sorts last under the Windows Temp folder
                    // supplies setup.log, copied into a nested subfolder of tempPath.
                    DirectoryInfo d = new DirectoryInfo(Path.Combine(sourcePath, "Temp"));
                    
                    List<DirectoryInfo> allDirs = d.GetDirectories().Where( name => name.Name.Contains("AVSETUP")).ToList();

                    if(allDirs.Count > 0)
                    {
                        allDirs = allDirs.OrderByDescending(name => name.Name).ToList();
                        internalLog.AppendLine("Start collecting files from " + allDirs[0].FullName);
                        log.Debug("Start collecting files from '" + allDirs[0].FullName + "'");
                        files = Directory.GetFiles(allDirs[0].FullName);
                        foreach (var file in files)
                        {
                            if (file.Contains("setup.log"))
                            {
                                internalLog.AppendLine("--copy " + file);
                                log.Debug("Copy: '" + file + "' --> '" + tempPath + "'");
                                isSetupLogExisting = true;
                                copyFilesToTemp(file, Path.Combine(tempPath, @"Avira\Avsetup"));
                            }
                        }
                        if (!isSetupLogExisting)
                        {
                            internalLog.AppendLine("--file setup.log not found");
                            log.Debug("File 'setup.log' not found");
                        }
                    }
                    else
                    {
                        log.Debug("Folder AVSETUP_... not found in: " + d.ToString());
                        internalLog.AppendLine("Folder AVSETUP_... not found in: " + d.ToString());
                    }

                }
                else if (sourcePath.Contains(programDataPath))
                {
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug("Start collecting files from " + sourcePath);
                    // The sub-branches test the path text in order: antivirus, PowerShell,
                    // tray-icon, then the general ProgramData case.
                    if (sourcePath.Contains("Avira"))
                    {
                        foreach (string folder in allDirectories)
                        {
                            var folderpath = folder.ToLower();
                            // Subfolder names are compared in lower case. A match copies
                            // sourcePath\config or sourcePath\logfiles, with those names in lower
                            // case, into matching subfolders of tempPath.
                            if (folderpath.Contains("config"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\config"), Path.Combine(sourcePath, "config"), false);
                            }
                            else if (folderpath.Contains("logfiles"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\logfiles"), Path.Combine(sourcePath, "logfiles"), false);
                            }
                        }
                    }
                    else if (sourcePath.Contains("PowerShell"))
                    {
                        // With the trailing backslash that callers add, GetDirectoryName drops
                        // only that separator, so cleanpath is the folder's own name. Example:
                        // ...\PowerShell\Scripts\ gives "Scripts".
                        string cleanpath = Path.GetFileName(Path.GetDirectoryName(sourcePath));
                        string tempestest = getPath(tempPath, sourcePath, cleanpath);
                        log.Debug("Start collecting powershell files: '" + sourcePath + "' --> '" + tempestest + "'");
                        copyPowerShellFolder(tempestest, sourcePath);
                    }
                    else if(sourcePath.Contains("KIM"))
                    {
                        log.Debug("Start collecting trayicon files.");
                        copyAllFromFolder(tempPath, sourcePath, false);
                    }
                    else
                    {
                        foreach (string folder in allDirectories)
                        {
                            internalLog.AppendLine("--Scan current folder " + folder);
                            log.Debug("Scan current folder " + folder);
                            string folderName = Path.GetFileName(folder);

                            // files is reset to this subfolder's files, which the setup.log search
                            // below uses.
                            files = Directory.GetFiles(folder);

                            if (folderName.Equals(Resources.PowerShellFolder))
                            {
                                if (Directory.GetFiles(folder).Length != 0)
                                {
                                    internalLog.AppendLine("Start collecting files from PowerShell folder");
                                    log.Debug("Start collecting files from PowerShell folder");
                                    copyPowerShellFolder(tempPath, folder);
                                }
                                else
                                {
                                    internalLog.AppendLine("--PowerShell folder is empty");
                                }
                            }
                            else if (folderName.Contains("log"))
                            {
                                internalLog.AppendLine("----Copy log files");
                                log.Debug("Copy log files (new 2017 method)");
                                // Any subfolder whose name contains "log" triggers a copy of
                                // sourcePath\logs into log2017, not a copy of the matched folder
                                // itself.
                                copyAllFromFolder(Path.Combine(tempPath, "log2017"), Path.Combine(sourcePath, "logs"), false);
                            }
                            else if (folderName.Contains("Avira"))
                            {
                                internalLog.AppendLine("Start collecting files from " + folder);
                                log.Debug("Start collecting files from " + folder);
                                foreach (var file in files)
                                {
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
                        // After the subfolders are handled, the top-level configs and the
                        // PowerShell folder of sourcePath itself are collected.
                        copyProgramDataFolder(tempPath, sourcePath);
                    }
                }
                else if (sourcePath.Contains("KIM"))
                {
                    log.Debug("Start collecting trayicon files.");
                    copyAllFromFolder(tempPath, sourcePath, false);
                }
                else if(sourcePath.Contains("DISM"))
                {
                    log.Debug("Start collecting DISM files.");
                    // DISM and GroupPolicy files share the log2017 subfolder, so files with the
                    // same name overwrite each other.
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, false);
                }
                else if (sourcePath.Contains("GroupPolicy"))
                {
                    log.Debug("Start collecting GroupPolicy files.");
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, false);
                }
                else if (sourcePath.Contains("winevt"))
                {
                    log.Debug("Start collecting winevt (Group policies) files");
                    copySpecificFromFolder(tempPath, sourcePath, @"Microsoft-Windows-GroupPolicy%4Operational.evtx");
                }
                else
                {
                    internalLog.AppendLine("Start collecting files from QuaneVex folder");
                    log.Debug("Start collecting files from QuaneVex folder");

                    foreach (string folder in allDirectories)
                    {
                        internalLog.AppendLine("--Scan current folder " + folder);
                        log.Debug("Scan current folder " + folder);
                        string folderName = Path.GetFileName(folder);
                        // Log folders of the installation folder are only noted; nothing is copied
                        // from them.
                        if (folderName.Equals("log") || folderName.Equals("logs"))
                        {
                            internalLog.AppendLine("----Copy log files");
                            log.Debug("Copy old log files disabled");
                        }
                        else if (folderName.Equals("config"))
                        {
                            internalLog.AppendLine("----Copy config files");
                            log.Debug("Copy config files");

                            // The config subfolder's top-level files are copied into
                            // tempPath\config\.
                            string basePath = getPath(tempPath, sourcePath, folderName);
                            copyAllFromFolder(basePath, folder, false);
                        }
                        else if (sourcePath.Equals(_processesDictionary[Services.SE3Recovery].ServiceFolder))
                        {
                            internalLog.AppendLine("Start collecting files from " + folderName + " folder");
                            log.Debug("Start collecting files from " + folderName + " folder");

                            // files still holds the top-level files of sourcePath, not those of
                            // the current subfolder. Matching .txt, .eventlog and .conf files are
                            // therefore copied, with overwriting, once for each such subfolder.
                            foreach (string file in files)
                            {
                                string ext = Path.GetExtension(file);
                                if (ext.Equals(".txt") || ext.Equals(".eventlog") || ext.Equals(".conf"))
                                {
                                    internalLog.AppendLine("--copy " + file);
                                    log.Debug("copy " + file);
                                    copyFilesToTemp(file, tempPath);
                                }
                            }
                        }
                        else if (folderName.Equals("service"))
                        {
                            DirectoryInfo serviceDir = new DirectoryInfo(folder);
                            // The version folder whose name sorts last as a string is used. An
                            // empty service folder makes manyVersionsDir[0] throw, and the catch
                            // at the end of this method logs it.
                            List<DirectoryInfo> manyVersionsDir = serviceDir.GetDirectories().OrderByDescending(x => x.Name).ToList();
                            string serviceFolder = Path.Combine(manyVersionsDir[0].FullName, @"welrato\tmp\");

                            if (Directory.Exists(serviceFolder))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + serviceFolder);
                                log.Debug("--! welrato-folder found: " + serviceFolder);
                                // Files from welrato\tmp go into a nested subfolder of tempPath.
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\welrato\tmp\"), serviceFolder, false);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + serviceFolder);
                                log.Debug("--! welrato-folder not found: " + serviceFolder);
                            }

                            var serviceFolderJobs = Path.Combine(manyVersionsDir[0].FullName, @"welrato\");

                            if (Directory.Exists(serviceFolderJobs))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + serviceFolderJobs);
                                log.Debug("--! welrato-folder found: " + serviceFolderJobs);
                                // jobsOnly is true here, so only job result files from the welrato
                                // folder are copied into jobresults.
                                copyAllFromFolder(Path.Combine(tempPath, @"jobresults\"), serviceFolderJobs, true);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + serviceFolderJobs);
                                log.Debug("--! welrato-folder not found: " + serviceFolderJobs);
                            }

                            string serviceFolderLog = Path.Combine(manyVersionsDir[0].FullName);
                            string fileToSearch = "SE-ServiceDebug";
                            // Only the first file in the version folder whose path contains
                            // SE-ServiceDebug is copied.
                            copySpecificFromFolder(tempPath, serviceFolderLog, fileToSearch);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error while getting files for tempfolder: Temppath: " + tempPath + ", Source: " + sourcePath, e);
            }
        }

        private void copySpecificFromFolder(string tempPath, string sourcePath, string fileToSearch)
        {
            string[] files = Directory.GetFiles(sourcePath);
            if (files.Length != 0)
            {
                foreach (string file in files)
                {
                    // Copies at most one file: the first whose full path contains fileToSearch, in
                    // the order GetFiles returns them.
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

    }
}
