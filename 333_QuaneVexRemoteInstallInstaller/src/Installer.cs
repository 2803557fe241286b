/*
 * Carries out one remote install job against a host, reaching it through the C$ administrative
 * share, the remote registry, TCP port 135 and an InstallerStrategy chosen at run time. Every step
 * is reported as a Message through the shared Answer. selectInstallerStrategy must run before
 * preFlightCheck and before any method that delegates to installStrategy, or those calls meet a
 * null strategy. Files placed on the target are named with the job id at the root of C$, which
 * lets cleanUp find and remove them. Several steps report a failure and return false instead of
 * throwing.
 */
using CommandLine;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace QuaneVex.RemoteInstall.Installer
{
    public class Installer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Installer));

        /// <summary>
        /// Internal so other classes in the assembly, such as strategies holding this Installer,
        /// can read the job id, host and answer channel.
        /// </summary>
        internal readonly string jobId;
        internal readonly string host;
        internal readonly Answer answer;

        /// <summary>
        /// Null until selectInstallerStrategy assigns it.
        /// </summary>
        private InstallerStrategy installStrategy;

        public Installer(string jobId, string host, Answer answer)
        {
            this.jobId = jobId;
            this.host = host;
            this.answer = answer;
        }
        /// <summary>
        /// WMI is preferred. Without it, a passing framework check picks the service strategy, and
        /// a failing one picks the task strategy. Because isNetFrameworkInstalled returns true when
        /// the registry cannot be read, a host with no WMI and an unreadable registry gets the
        /// service strategy. The chosen strategy is announced before it is stored.
        /// </summary>
        public void selectInstallerStrategy()
        {
            WmiInstallerStrategy wmiInstaller = new WmiInstallerStrategy(this);
            if (wmiInstaller.isWmiAvailable())
            {
                answer.send(Messages.STRATEGY_WMI);
                this.installStrategy = wmiInstaller;
            }
            else
            {
                if (isNetFrameworkInstalled())
                {
                    answer.send(Messages.STRATEGY_SERVICE);
                    this.installStrategy = new RemoteServiceInstallerStrategy(this);
                }
                else
                {
                    answer.send(Messages.STRATEGY_TASK);
                    this.installStrategy = new RemoteTaskInstallerStrategy(this);
                }
            }
        }

        /// <summary>
        /// Best-effort diagnosis after a failed file-access check: reads netsetup.log through the
        /// C$ share of the host's first resolved address and compares the name found there to host.
        /// The last line containing a tab followed by HostName: wins, and only the text between its
        /// first and second colon is kept, so "\tHostName: PC01" yields "PC01". Equals is
        /// case-sensitive. When no line matches, the empty name also counts as a mismatch. Any
        /// exception, from the lookup or the read, is swallowed.
        /// </summary>
        private void checkNameMismatch()
        {
            try
            {
                IPAddress[] addresslist = Dns.GetHostAddresses(this.host);
                string hostname = string.Empty;
                string[] lines = File.ReadAllLines(@"\\" + addresslist[0].ToString() + @"\c$\windows\debug\netsetup.log");
                foreach (string line in lines)
                {
                    if (line.Contains("\tHostName:"))
                    {
                        hostname = line.Split(':')[1];
                    }
                }
                hostname = hostname.Trim();
                if (!this.host.Equals(hostname))
                {
                    answer.send(Messages.FAIL_HOSTNAME_MISMATCH.addExtra("Actual hostname: " + hostname));
                }
            }
            catch (Exception)
            {
                // this really is only a best effort service
            }
        }

        /// <summary>
        /// Runs four checks in a fixed order and stops at the first failure: write access to C$,
        /// absence of an existing install, a TCP connect to port 135, and the .NET Framework
        /// release. When the framework is missing, it is installed through installStrategy. Each
        /// check sends a CHECK_ message, then an OK_ or FAIL_ message, and true is returned only if
        /// all pass.
        /// </summary>
        public bool preFlightCheck()
        {
            // Check for File Access
            answer.send(Messages.CHECK_FILE_ACCESS);
            // Empty marker file whose creation proves write access; deleteSetupFiles later removes
            // it under the same name.
            string testfile = @"\\" + host + @"\c$\" + jobId + @"_QuaneVexRemoteInstall.start";
            try
            {
                File.WriteAllText(testfile, "");
            }
            catch (UnauthorizedAccessException)
            {
                answer.send(Messages.FAIL_FILE_ACCESS_RIGHTS);
                log.Error("Insufficent rights to access " + host);
                this.checkNameMismatch();
                return false;
            }
            catch (IOException e)
            {
                answer.send(Messages.FAIL_FILE_ACCESS_IO.addExtra(e.Message));
                log.Error("Generic IO error ", e);
                this.checkNameMismatch();
                return false;
            }
            catch (Exception e)
            {
                answer.send(Messages.FAIL_FILE_ACCESS_GENERIC.addExtra(e.Message));
                log.Error("Generic Exception caught", e);
                this.checkNameMismatch();
                return false;
            }
            answer.send(Messages.OK_FILE_ACCESS);

            // Preflight: Check if QuaneVex is already installed
            answer.send(Messages.CHECK_SE_NOT_INSTALLED);
            // An install folder that is already present ends the check with FAIL_SE_NOT_INSTALLED,
            // whose text says the product is already installed.
            if (isQuaneVexInstalled())
            {
                answer.send(Messages.FAIL_SE_NOT_INSTALLED);
                return false;
            }
            else
            {
                answer.send(Messages.OK_SE_NOT_INSTALLED);
            }

            // Check for RPC Access
            answer.send(Messages.CHECK_RPC);
            // A plain TCP connect only shows that port 135 accepts connections, and the socket is
            // disposed right after. Only SocketException is caught here; other exceptions leave
            // the method.
            using (Socket toCheckPort135 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    toCheckPort135.Connect(this.host, 135);
                }
                catch (SocketException e)
                {
                    answer.send(Messages.FAIL_CHECK_RPC.addExtra(e.SocketErrorCode.ToString()));
                    log.Error("cannot connect to RPC port 135 on host " + host);
                    log.Error("The error code is " + e.SocketErrorCode.ToString(), e);
                    return false;
                }
            }
            answer.send(Messages.OK_CHECK_RPC);

            //Check for .Net Framework
            answer.send(Messages.CHECK_FRAMEWORK);
            if (!isNetFrameworkInstalled())
            {
                answer.send(Messages.NO_FRAMEWORK_FOUND);
                answer.send(Messages.STEP_INSTALL_FRAMEWORK);

                try
                {
                    // A false result gives FAIL_STEP_INSTALL_FRAMEWORK. Any exception, including
                    // one from a strategy that was never selected, gives the generic variant with
                    // the exception message.
                    if (!installStrategy.installFramework())
                    {
                        answer.send(Messages.FAIL_STEP_INSTALL_FRAMEWORK);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    answer.send(Messages.FAIL_STEP_INSTALL_FRAMEWORK_GENERIC.addExtra(e.Message));
                    log.Error(".Net Framework could not be installed", e);
                    return false;
                }
            }
            // Reached both when the framework was already present and after a successful install.
            answer.send(Messages.OK_CHECK_FRAMEWORK);
            return true;
        }

        /**
         * Reads the .Net Framework 4.5+ release number from the registry of the target host (this.host)
         * https://docs.microsoft.com/de-de/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
         * --> private int Get45PlusFromRegistry()
         */
        private int Get45PlusFromRegistry()
        {
            // Opens HKLM on host through the remote registry. A missing key or missing Release
            // value gives -1, which stays below the 378675 threshold. A Release value of another
            // type makes the cast throw, and isNetFrameworkInstalled catches that.
            using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, this.host))
            using (Microsoft.Win32.RegistryKey ndpKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return (int)ndpKey.GetValue("Release");
                }
                else
                {
                    return -1; // Framework 4.5 or later is not installed
                }
            }
        }

        /// <summary>
        /// Release 378675 or higher in the target's registry means version 4.5.1 or later. The check
        /// reads the target's registry remotely; if it cannot be read, the framework is taken as
        /// installed.
        /// </summary>
        internal bool isNetFrameworkInstalled()
        {
            try
            {
                // For example, 378675 passes, while -1 from a missing key fails.
                return Get45PlusFromRegistry() >= 378675;
            }
            catch (Exception e)
            {
                log.Warn("Could not read .Net Framework version from host " + host, e);
                return true;
            }
        }

        internal void doCopyFile(string source, string destination)
        {
            // Both paths are checked before any copy, and a missing source fails before the target
            // is written. The copy overwrites an existing destination, and OK_FILE_COPY with the
            // destination as extra is sent only after it returns.
            if (String.IsNullOrEmpty(source) || String.IsNullOrEmpty(destination))
            {
                throw new ArgumentNullException("The file path cannot be null.");
            }
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("Could not find file", source);
            }
            try
            {
                File.Copy(source, destination, true);
            }
            catch (Exception e)
            {
                throw e;
            }
            answer.send(Messages.OK_FILE_COPY.addExtra(destination));
        }

        /// <summary>
        /// Copies QuaneVex.msi, then Vendor.msi, from localPath to the target's C$ root under
        /// job-prefixed names; job 42 gives \\host\c$\42_QuaneVex.msi. The first failure stops the
        /// sequence, sends FAIL_FILE_COPY with the exception text and returns false. A core MSI
        /// that was already copied stays on the target until cleanUp.
        /// </summary>
        public bool copyFile(string localPath)
        {
            string quaneVexMsiPath = Path.Combine(localPath, "QuaneVex.msi");
            string quaneVexVendorMsiPath = Path.Combine(localPath, "Vendor.msi");

            string localAdmin = @"\\" + host + @"\c$\" + jobId + "_QuaneVex.msi";
            string localVendor = @"\\" + host + @"\c$\" + jobId + "_Vendor.msi";

            try
            {
                doCopyFile(quaneVexMsiPath, localAdmin);
                doCopyFile(quaneVexVendorMsiPath, localVendor);
            }
            catch (Exception e)
            {
                answer.send(Messages.FAIL_FILE_COPY.addExtra(e.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the two MSI copies and the preflight marker, using the same names that copyFile
        /// and preFlightCheck built. Each file is tried independently, so one failure does not skip
        /// the rest.
        /// </summary>
        private void deleteSetupFiles()
        {
            string setupFile = @"\\" + host + @"\c$\" + jobId + "_QuaneVex.msi";
            string vendorFile = @"\\" + host + @"\c$\" + jobId + "_Vendor.msi";
            string preFlightFile = @"\\" + host + @"\c$\" + jobId + "_QuaneVexRemoteInstall.start";

            doDeleteFile(setupFile);
            doDeleteFile(vendorFile);
            doDeleteFile(preFlightFile);
        }

        private void doDeleteFile(string filename)
        {
            try
            {
                // File.Delete does not throw for a file that is already gone. Other failures each
                // send a WARNING-state message naming the file.
                File.Delete(filename);
            }
            catch (Exception e)
            {
                answer.send(Messages.FAIL_DELETE_REMOTE_INSTALL_FILES.addExtra(filename));
                log.Error("Could not delete remote install files", e);
            }
        }


        /// <summary>
        /// Recursively removes the QuaneVex3 folder under ProgramData through the C$ share, if it
        /// exists. Failures are only logged; no message is sent.
        /// </summary>
        public void deleteQuanevexProgramData()
        {
            log.Info("Deleting Quanevex ProgramData.");

            string seDataFolder = @"\\" + this.host + @"\c$\ProgramData\QuaneVex3";

            try
            {
                if (Directory.Exists(seDataFolder))
                {
                    log.Info("Deleting existing folder: " + seDataFolder);
                    // Delete the folder and its subfolders and files
                    Directory.Delete(seDataFolder, true);
                    log.Info("Folder deleted successfully.");
                }
                else
                {
                    log.Info("Folder does not exist: " + seDataFolder);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to delete folder: " + seDataFolder, ex);
            }
        }

        /// <summary>
        /// installCore, installVendor and uninstall delegate to the selected strategy; uninstall
        /// keeps only the Success flag of its Result.
        /// </summary>
        public Result installCore()
        {
            return installStrategy.installCore();
        }

        public Result installVendor()
        {
            return installStrategy.installVendor();
        }

        public bool uninstall()
        {
            return installStrategy.uninstall().Success;
        }

        /// <summary>
        /// Writes six key=value lines to a local temp file, then copies it over config\se3_cc.conf
        /// in the detected install folder. The folder lookup throws when no known folder holds the
        /// service executable, so this only succeeds once the product is on the target. That error,
        /// and any write or copy error, returns false with FAIL_CREATE_CONFIG. Failing to delete
        /// the local temp file is only logged.
        /// </summary>
        public bool createConfig(String customer, String secret, String parent)
        {
            try
            {
                // Fixed value written as the port entry; it is not taken from any argument.
                String port = "11010";
                // The config is written to a local temp file first and then copied in one step to
                // the target's QuaneVex config folder.
                String cfgFile = Path.GetTempFileName();
                log.Debug("Creating temp config file at:" + cfgFile);
                using (StreamWriter sw = File.CreateText(cfgFile))
                {
                    sw.WriteLine("customer={0}", customer);
                    sw.WriteLine("secretKey={0}", secret);
                    sw.WriteLine("name={0}", this.host);
                    sw.WriteLine("description=Created via Remote Install");
                    sw.WriteLine("port={0}", port);
                    sw.WriteLine("parentGuid={0}", parent);
                }
                // The returned folder ends in a backslash, so plain concatenation forms a valid
                // path.
                String cfgFile2 = getRemoteQuaneVexFolder() + "config\\se3_cc.conf";
                File.Copy(cfgFile, cfgFile2, true);
                try
                {
                    File.Delete(cfgFile);
                }
                catch (Exception e)
                {
                    log.Info("Local temp config could not be deleted.", e);
                }
            }
            catch (Exception e)
            {
                answer.send(Messages.FAIL_CREATE_CONFIG.addExtra(e.Message));
                log.Error("Could not create config file", e);
                return false;
            }
            return true;
        }


        /**
         * Returns the QuaneVex installation path.
         */
        private String getRemoteQuaneVexFolder()
        {
            log.Debug("Checking for QuaneVex on host: " + this.host);
            // IMPORTANT: do NOT use ADMIN$ here!
            String[] targetFolders =
                {"\\\\" + host + "\\c$\\Program Files\\QuaneVex\\",
                 "\\\\" + host + "\\c$\\Program Files (x86)\\QuaneVex\\",
                 "\\\\" + host + "\\c$\\Programme\\QuaneVex\\",
                 "\\\\" + host + "\\c$\\Programme (x86)\\QuaneVex\\"};

            // The presence of this executable marks a folder as an install. Candidates are tried
            // in the listed order, and the first hit is returned with its trailing backslash.
            String mainDll = "ers\\EmergencyRecoveryService.exe";

            foreach (String toTarget in targetFolders)
            {
                log.Debug("Checking: " + toTarget + mainDll);
                if (File.Exists(toTarget + mainDll))
                {
                    return toTarget;
                }
            }
            // This text becomes the extra of FAIL_CREATE_CONFIG when createConfig finds no
            // install.
            throw new FileNotFoundException("QuaneVex does not seem to be installed on the target system");
        }


        /**
         * Returns true if the QuaneVex install folder can be detected.
         */
        private Boolean isQuaneVexInstalled()
        {
            try
            {
                // Only FileNotFoundException is turned into false.
                getRemoteQuaneVexFolder();
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Enables and starts CCService, then starts SE3Recovery, stopping at the first step whose
        /// Result is not successful; later steps are not attempted.
        /// </summary>
        internal bool startServices()
        {
            if (!installStrategy.enableService("CCService").Success)
            {
                return false;
            }
            if (!installStrategy.startService("CCService").Success)
            {
                return false;
            }
            if (!installStrategy.startService("SE3Recovery").Success)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Strategy cleanup and deletion of the setup files both run regardless of each other. Only
        /// the strategy result decides the return value, because delete failures are reported as
        /// warnings instead.
        /// </summary>
        internal bool cleanUp()
        {
            var success = true;
            if (!installStrategy.cleanUp().Success)
            {
                success = false;
            }
            deleteSetupFiles();
            return success;
        }
    }
}
