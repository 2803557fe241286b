/*
 * Downloads, verifies and silently runs a backup agent installer, and reports the installed
 * agent's version and the results of its backup jobs. install gets the setup file name and hash
 * for the machine's architecture from getSetupFile, downloads the file into a data folder and
 * checks its SHA-256 against that hash. It then launches the setup with installer properties built
 * from its arguments and returns the setup's exit code, or a negative code on failure.
 * getProductInfo reads the installed version from the registry, fetches the available version
 * through the same getSetupFile call and adds the jobs that getBackupJobs finds under the folder
 * returned by getlogPath.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using QuaneVex.Utilities;
using System.Xml;
using System.Threading;
using Newtonsoft.Json.Serialization;

namespace QuaneVex.Client.MAB.TerraCloud
{
    public class ManagedTerraCloud
    {
        private const string LatestVersion = "https://backup.terracloud.de/agent_latest.xml";
        /// <summary>
        /// The {0} placeholder receives SetupFile.FileName, so the download URL is built from the
        /// file name read from the version document.
        /// </summary>
        private const string CLOUDAGENT_SETUP_FORMAT = @"https://backup.terracloud.de/Download/{0}";
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ManagedTerraCloud));
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE, read by both getProductInfo and getlogPath; if
        /// it is absent, both methods fall back to their default values.
        /// </summary>
        private const string EVAULT_REG = @"SOFTWARE\EVault\InfoStage\Agent";

        /// <summary>
        /// Overload for callers without a job encryption key; it passes an empty string, so no
        /// DEFAULTJOBENCRYPTIONKEY property is ever added.
        /// </summary>
        public int install(String webCC, String username, String password, List<string> plugins, bool update)
        {
            return install(webCC, username, password, plugins, string.Empty, update);
        }

        /// <summary>
        /// Returns -5 if the setup process is already running and -1 if the download or hash check
        /// fails. It returns -2 if starting the setup throws, and otherwise the setup's own exit
        /// code. When update is false, plugins must be non-null: Contains is called on it inside
        /// the try, so a null list ends in -2.
        /// </summary>
        public int install(String webCC, String username, String password, List<string> plugins, String encryptionPassword, bool update)
        { 
            // ServicePointManager.SecurityProtocol is process-wide, so this also forces TLS 1.2
            // for every later connection made through it in this process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var dataPath = PathTools.getDataFolder();
            string managedTerraDataDir = Path.Combine(dataPath, "TerraCloud");
            int returnCode = 0;
            // getSetupFile runs before any try block, so a failure loading or parsing the version
            // document propagates to the caller instead of becoming a return code.
            var setupFile = getSetupFile();
      
            //check if setup is running
            if(IsSetupRunning(setupFile.FileName))
            {
                returnCode = -5;
                log4.Debug("Setup is already running");
                return returnCode;
            }
            //Download Setup in ProgramData
            try
            {
                // A failure here is only logged; the download copy and the setup's working
                // directory then point at a folder that may not exist.
                if (!Directory.Exists(managedTerraDataDir))
                {
                    Directory.CreateDirectory(managedTerraDataDir);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error creating TerraCloud directory in ProgramData", ex);
            }
            var localDownloadPath = Path.Combine(managedTerraDataDir, setupFile.FileName);
            try
            {
                var wait = new ManualResetEvent(false);

                // Both callbacks end with wait.Set(), so WaitOne below returns on success or
                // error. Because WaitOne has no timeout, install blocks until one of them fires.
                FileDownload.Instance.download(string.Format(CLOUDAGENT_SETUP_FORMAT, setupFile.FileName), new TimeSpan(24, 0, 0), file => 
                {
                    try
                    {
                         // Overwrites any earlier download of the same name. If the copy fails,
                         // the error is swallowed and the hash check reads whatever file is
                         // already at localDownloadPath.
                         File.Copy(file, localDownloadPath,true);
                             }   
                    catch (Exception ex)//signature exception
                        {
                        log4.Debug("ManatedTerraCloud copy setup", ex);
                       
                    }
                    wait.Set();  
                
                }, ex => 
                {
                    log4.Debug("ManatedTerraCloud download failed", ex);
                    wait.Set();
                });
                //Download linear. Wait until file download is finished!
                wait.WaitOne();
                 // If nothing exists at localDownloadPath, File.OpenRead inside the hash check
                 // throws, and the outer catch turns that into -1.
                 var hashMatched = checkHashforSetup(setupFile, localDownloadPath);
         

                if (!File.Exists(localDownloadPath))
                {
                    log4.Debug("skipped due to file exists");
                }
                if (!hashMatched)
                {
                    returnCode = -1;
                }
                //USE /s switch for silent /v parameter for Setup command line /q silent and disable notification windows /qn Silent Installation of setup
                if (hashMatched)
                {
                    try
                    {
                        //Delete old Setup.log
                        string setupLog = Path.Combine(Path.GetTempPath(), "Setup.log");
                        if (File.Exists(setupLog))
                        {
                            try
                            {
                                File.Delete(setupLog);
                            }
                            catch (Exception ) { }
                        }

                        using (Process setup = new Process())
                        {
                            var arg = string.Empty;
                            // An update run passes no installer properties, only silent switches,
                            // so plugins, credentials and the encryption key are ignored.
                            if (update)
                            {
                                arg = "/s /v\" \"/qn";
                            }
                            else
                            {
                                String featureFlags = "";

                                //Check which plugins to install
                                if (plugins.Contains("image"))
                                {
                                    // Each selected plugin appends its own space-padded property,
                                    // so several flags can be concatenated safely; plugin names
                                    // are matched exactly and case-sensitively.
                                    featureFlags += " FEATUREVOLUMEIMAGE=ON ";
                                }
                                if (plugins.Contains("sql"))
                                {
                                    featureFlags += " FEATURESQL=ON ";
                                }
                                if (plugins.Contains("exchange"))
                                {
                                    featureFlags += " FEATUREEXCHANGE2010=ON ";
                                }

                                bool hasEncryptionKey = false;
                                // The encryption key is only passed from version 2.73 on.
                                // Examples: 2.72 fails both tests and takes the else branch; 2.73
                                // and 3.0 qualify.
                                if ((setupFile.VersionInfo.Major == 2 && setupFile.VersionInfo.Minor >= 73) || setupFile.VersionInfo.Major > 2)
                                {
                                    if (!string.IsNullOrEmpty(encryptionPassword))
                                    {
                                        // option on call during install since 2.72 ( this release has a bug where the key must be typed manually with /qn )
                                        // option on edit plugin/addons since 2.74 (not silent)
                                        arg = "/s /v\" REGISTERWITHWEBCC=True AMPNWADDRESS=" + quoteInstallerValue(webCC) + " AMPUSERNAME=" + quoteInstallerValue(username) + " AMPPASSWORD=" + quoteInstallerValue(password) + " " + featureFlags + " DEFAULTJOBENCRYPTIONKEY=" + quoteInstallerValue(encryptionPassword) + " /qn\"";
                                    }
                                    else
                                    {
                                        // option on call during install since 2.72 ( this release has a bug where the key must be typed manually with /qn )
                                        // option on edit plugin/addons since 2.74 (not silent)
                                        arg = "/s /v\" REGISTERWITHWEBCC=True AMPNWADDRESS=" + quoteInstallerValue(webCC) + " AMPUSERNAME=" + quoteInstallerValue(username) + " AMPPASSWORD=" + quoteInstallerValue(password) + " " + featureFlags + " /qn\"";
                                    }
                                }
                                else
                                {
                                    // For setups older than 2.73 a supplied encryption password is
                                    // silently dropped.
                                    arg = "/s /v\" REGISTERWITHWEBCC=True AMPNWADDRESS=" + quoteInstallerValue(webCC) + " AMPUSERNAME=" + quoteInstallerValue(username) + " AMPPASSWORD=" + quoteInstallerValue(password) + " " + featureFlags + " /qn\"";
                                }
                            }
                            ProcessStartInfo start = new ProcessStartInfo(localDownloadPath, arg);
                            //CreateNoWindow: Even if the window style is set to hidden, if CreateNoWindow is set to true,
                            //something gets put into the window and can cause trouble for other programs.
                            //Conversely, even if the window style is set to visible,
                            //if CreateNoWindow is set to false, the window may be
                            //hidden or minimized when the process is first launched.
                            start.UseShellExecute = false;
                            start.CreateNoWindow = true;
                            setup.StartInfo = start;
                            // The setup runs with the data folder as its working directory, the
                            // same folder that holds the downloaded file.
                            setup.StartInfo.WorkingDirectory = managedTerraDataDir;
                            setup.Start();
                            // Blocks the calling thread until the installer exits, with no
                            // timeout.
                            setup.WaitForExit();
                            returnCode = setup.ExitCode;
                        }

                    }
                    catch (Exception ex)
                    {

                        log4.Debug("Error installing ManagedTerraCloud setup", ex);
                        returnCode = -2;
                    }
                }
             
            }
            catch (Exception ex)
            {
                log4.Debug("Error downloading ManagedTerraCloud setup to folder", ex);
                returnCode = -1;
            }

            return returnCode;
        }

        /// <summary>
        /// Encloses an MSI property value in quotes for the /v parameter of the setup,
        /// doubling embedded quotes; inside /v"..." every quote is written as \"
        /// </summary>
        private static string quoteInstallerValue(string value)
        {
            // Example: ab"c becomes \"ab\"\"c\", and null becomes \"\", so an empty or missing
            // value still yields a quoted empty property.
            return "\\\"" + (value ?? string.Empty).Replace("\"", "\\\"\\\"") + "\\\"";
        }

        /// <summary>
        /// The process name is the setup file name without its extension, so only a process whose
        /// name matches the current setup file exactly is detected. Any exception from the process
        /// query is logged and reported as not running.
        /// </summary>
        private bool IsSetupRunning(string fileName)
        { 
            var isRunning = false;
            try
            {
                isRunning = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)).Length > 0;
                return isRunning;
            }
            catch (Exception ex)
            {
                log4.Debug("Check if setup is running failed", ex);
            }
            return isRunning;
        }
        /// <summary>
        /// Compares the SHA-256 hash of the downloaded file with the expected hash
        /// </summary>
        /// <param name="setup"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool checkHashforSetup(SetupFile setup, String path)
        {
            var hashMatched = false;
            // Pauses one second before opening the file.
            System.Threading.Thread.Sleep(1000);
            using (var file = File.OpenRead(path))
            {
                var sha256 = new SHA256Managed();
                // BitConverter gives dash-separated uppercase hex, for example bytes 0xAB 0x01
                // give AB-01, then AB01. The comparison below is ordinal and case-sensitive, so
                // the published hash must also be uppercase hex without separators.
                var calculatedHash = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", String.Empty);
                log4.Debug("hash in setup "+setup.Hash);
                log4.Debug("hash of the file "+calculatedHash);
                
                if (setup.Hash != calculatedHash)
                {
                    log4.Debug("skipped due to file hash is faulty, file could be corrupt!");
                    return hashMatched;
                }
                else
                {
                    hashMatched = true;
                    return hashMatched;
                }
            }
            }

        /// <summary>
        /// Returns the setup file information
        /// </summary>
        /// <returns></returns>
        private SetupFile getSetupFile()
        {
            // Loads the version document over the network on every call; install and
            // getProductInfo each trigger their own fetch.
            SetupFile result = null;
            XmlDocument doc = new XmlDocument();
            doc.Load(LatestVersion);
            // Any architecture value other than 64 selects the win_x86 entry. A missing element in
            // the document throws a NullReferenceException when its InnerText is read.
            if (OSTools.getArchitecture() == 64)
            {
                result = new SetupFile(doc["agent"]["win_x64"]["version"].InnerText, true);
                // Random is stored on the SetupFile alongside the hash; nothing in this class
                // reads it.
                result.Random = doc["agent"]["win_x64"]["random"].InnerText;
                result.Hash = doc["agent"]["win_x64"]["hash"].InnerText;
    } else
            {
                result = new SetupFile(doc["agent"]["win_x86"]["version"].InnerText, false);
                result.Random = doc["agent"]["win_x86"]["random"].InnerText;
                result.Hash = doc["agent"]["win_x86"]["hash"].InnerText;
            }
            return result;
        }

        /// <summary>
        /// Fills Registry Informationen to productinfo
        /// </summary>
        /// <returns></returns>
        public ProductInfo getProductInfo()
        {
            // If the registry key is missing, the result keeps its defaults: versions 0.0, an
            // empty name and isUpdateAvailable false. Jobs are still collected below.
            ProductInfo result = new ProductInfo();
            RegistryKey regKey = null;
            try
            {
                using (regKey = Registry.LocalMachine.OpenSubKey(EVAULT_REG))
                {
                    if (regKey != null)
                    {
                        // An empty or malformed VVAgentVersion makes the Version constructor
                        // throw. Because this line runs first, the catch then leaves
                        // AvailableVersion and ProductName at their defaults too.
                        result.InstalledVersion = new Version(regKey.GetValue("VVAgentVersion", "").ToString());
                        // Makes a network call to the version document. If it fails,
                        // InstalledVersion stays set but AvailableVersion keeps 0.0, so
                        // isUpdateAvailable returns false.
                        result.AvailableVersion = getSetupFile().VersionInfo;
                        result.ProductName = regKey.GetValue("AgentServiceName", "Terra Cloud Agent").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Terra Cloud Backup installation not found",ex);
            }
            finally
            {
                // Perform clean up
                try
                {
                    regKey.Close();
                    regKey = null;
                }
                catch (Exception) { }
            }
            // Runs outside the try, so an exception from job scanning reaches the caller of
            // getProductInfo.
            result.Jobs = getBackupJobs();
            return result;
        }


        /// <summary>
        /// Each *.vvc file in the log root except Global.vvc becomes one job named after the file.
        /// Status details come from &lt;root&gt;\&lt;job&gt;\BackupStatus.xml. A missing or
        /// unparsable status file gives the status "unknown" and no further fields.
        /// </summary>
        private List<BackupJob> getBackupJobs()
        {
            List<BackupJob> result = new List<BackupJob>();
            string logRootFolder = getlogPath();
            // getlogPath returns an empty string when the registry value is absent;
            // Directory.Exists is then false and an empty list is returned.
            if (Directory.Exists(logRootFolder))
            {
                DirectoryInfo dir = new DirectoryInfo(logRootFolder);
                foreach (FileInfo file in dir.GetFiles("*.vvc"))
                {
               
                   
                    if (file.Name == "Global.vvc")
                        continue;

                    BackupJob backupJob = new BackupJob();
                    var jobFolderName = Path.GetFileNameWithoutExtension(file.Name);
                    backupJob.Name = jobFolderName;
                    result.Add(backupJob);
                    
                    var backupStatusPath = Path.Combine(logRootFolder, jobFolderName + "\\BackupStatus.xml");
                    if (!File.Exists(backupStatusPath))
                    {
                        backupJob.Status = "unknown";
                        continue;
                    }
                    XmlDocument doc = new XmlDocument();
                    string text = string.Empty;
                    // FileShare.ReadWrite lets the status file be read while another process holds
                    // it open for writing. An IO error here is not caught inside this method.
                    using (StreamReader reader = new StreamReader(File.Open(backupStatusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        text = reader.ReadToEnd();
                    try
                    {
                        doc.LoadXml(text);
                    }
                    catch (XmlException ex)
                    {
                        log4.Debug("Managed Terra Cloud, reading backup status failed", ex);
                        backupJob.Status = "unknown";
                        continue;
                    }
                    var nameSpace = doc.GetElementsByTagName("JobStatus");
                    foreach (XmlNode node in nameSpace)
                    {
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            // Node names are compared with their agentdata prefix as written, so a
                            // document using a different prefix for the same namespace matches
                            // none of these branches.
                            if (child.Name == "agentdata:result")
                            { backupJob.Status = child.InnerText; }
                            else if (child.Name == "agentdata:dateTime")
                            {
                                DateTime lastRun;
                                // Unparsable dates, error counts or warning counts leave the job's
                                // earlier value unchanged rather than failing the job.
                                if (DateTime.TryParse(child.InnerText, out lastRun))
                                    backupJob.LastRun = lastRun;
                            }
                            else if (child.Name == "agentdata:errors")
                            {
                                int errorCount;
                                if (int.TryParse(child.InnerText, out errorCount))
                                    backupJob.ErrorCount = errorCount;
                            }
                            else if (child.Name == "agentdata:warnings")
                            {
                                int warningCount;
                                if (int.TryParse(child.InnerText, out warningCount))
                                    backupJob.WarningCount = warningCount;
                            }
                            else if (child.Name == "agentdata:logFile")
                            {
                                backupJob.LogFile = child.InnerText;
                                //we read the task log to get the transffered bytes
                                try
                                {
                                    var path=string.Empty;
                                    //check if it is the old Systemlogfolder then use backupjob logfile path instead of logrootfolder+jobfolder+backupjob logfile
                                    //Legacy maked log location move it to the log root folder for backwards compatibility  
                                    if (File.Exists(backupJob.LogFile))
                                    {
                                        path = backupJob.LogFile;
                                        log4.Debug("Using legacy Logpath: " + path);
                                    }
                                    else
                                    {
                                        path = logRootFolder + "\\" + jobFolderName + "\\" + backupJob.LogFile;
                                        log4.Debug("Using generated Logpath: " + path);
                                    }
                                    using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                    {
                                        string logtext = reader.ReadToEnd();
                                        // Only logs that contain this German marker give a
                                        // compressed byte count; other logs leave
                                        // BackupSizeBytesCompressed unset.
                                        if (logtext.Contains("Verarbeitete komprimierte Bytes:"))
                                        {
                                            // in Backupjob logfile Verarbeitete komprimierte Bytes rausnehmen 
                                            string outputJobLogFile = logtext.Remove(0, logtext.IndexOf("Verarbeitete komprimierte Bytes:"));
                                            // in Backupjob logfile vom darmaligen Stelle vom Doppelpunktbis vor der Klammer rausnehmen 
                                            outputJobLogFile = outputJobLogFile.Substring((outputJobLogFile.IndexOf(":") + 1), (outputJobLogFile.IndexOf("(")- outputJobLogFile.IndexOf(":")-1)).Trim();
                                            //die Punkte in der Sting entfertnen
                                            outputJobLogFile = outputJobLogFile.Replace(".", "");
                                            // After the dot separators are removed, "1.234.567"
                                            // becomes 1234567. A non-numeric result throws and is
                                            // logged, leaving the size unset.
                                            backupJob.BackupSizeBytesCompressed =  Int64.Parse(outputJobLogFile);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("Managed Terra Cloud, getting backup size failed", ex);
                                }

                            }
                           
                        }
                    }
                }

     
            }
            return result;
        }


        /// <summary>
        /// Returns the ProgramData LogRoot  directory
        /// </summary>
        /// <returns></returns>
        public string getlogPath()
        {
            // Stays empty when the key or the ClientDataDir value is missing, or when reading it
            // throws.
            var programDataPath = string.Empty;
            RegistryKey regKey = null;
            try
            {
                using (regKey = Registry.LocalMachine.OpenSubKey(EVAULT_REG))
                {
                    if (regKey != null)
                    {
                        programDataPath = regKey.GetValue("ClientDataDir", "").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Terra Cloud Backup installation not found", ex);
            }
            finally
            {
                // Perform clean up
                try
                {
                    regKey.Close();
                    regKey = null;
                }
                catch (Exception) { }
            }
            return programDataPath;
        }

        /// <summary>
        /// Helper class to handle features and version of the remote url setup file
        /// </summary>
        public class SetupFile
        {
            public string FileName
            {
                get { return fileName; }
            }

            public Version VersionInfo
            {
                get { return versionInfo; }
            }
            public string Hash
            {
                get { return hash; }
                set { hash = value; }
            }

            public string Random
            {
                get { return random; }
                set { random = value; }
            }
            private Version versionInfo = new Version();
            private string fileName = string.Empty;
            private string hash = string.Empty;
            private string random = string.Empty;
            public SetupFile(string versionFieldRAW,bool is64bit)
            {
                
                if (is64bit)
                {
                    // Example: "Agent-Windows-x64-2-74-1a.exe" loses its prefix and extension to
                    // give "2-74-1a", then "2.74.1a", then "2.74.1". Every letter a is removed,
                    // not only a trailing one. A result that is not a valid Version string throws
                    // from the constructor.
                    versionInfo = new Version(versionFieldRAW.Replace("Agent-Windows-x64-", "").Replace(".exe", "").Replace("-", ".").Replace("a", ""));
                }
                else
                {
                    // The 32-bit name has no x64 segment, so only "Agent-Windows-" is removed; an
                    // x64 name passed here would keep "x64" and fail to parse.
                    versionInfo = new Version(versionFieldRAW.Replace("Agent-Windows-", "").Replace(".exe", "").Replace("-",".").Replace("a", ""));
                }
                // The raw value is kept unchanged as the download file name, and IsSetupRunning
                // derives the process name from it.
                fileName = versionFieldRAW;
            }
        }
    }

    /// <summary>
    /// Plain holder for the report built by getProductInfo. The versions default to 0.0 and the job
    /// list to an empty list, so none of them is null unless a caller assigns null.
    /// </summary>
    public class ProductInfo
    {
        public List<BackupJob> Jobs
        {
            get { return jobs; }
            set { jobs = value; }
        }
        public Version InstalledVersion
        {
            get { return installedVersion; }
            set { installedVersion = value; }
        }
        public Version AvailableVersion
        {
            get { return availableVersion; }
            set { availableVersion = value; }
        }
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
        /// <summary>Job encryption in use (Global.vvc holds an Enc_Password entry); set by 400's TerraCloudFuncs.</summary>
        public bool UseJobEnc { get; set; }
        /// <summary>
        /// Uses Version ordering, where an undefined component ranks below 0: 2.73.0 &lt; 2.74.0 is
        /// true, and 2.74 &lt; 2.74.0 is also true. With both versions at the default 0.0 the
        /// result is false.
        /// </summary>
        public bool isUpdateAvailable()
        {
            return installedVersion < availableVersion;
        }
        private Version installedVersion = new Version();
        private Version availableVersion = new Version();
        private string productName = string.Empty;
        private List<BackupJob> jobs = new List<BackupJob>();
    }
}
