/*
 * Fetches the installer files for the running client version into an Update folder next to the
 * application and returns their local paths. A caller first sets the download base through
 * Instance(url). getCurrentSetupFiles then clears old .msi and .exe files and downloads
 * QuaneVex.msi, Vendor.msi and InstallService.exe from <base>download/<version>/. It throws if any
 * of the three downloads failed.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.Installer
{
    public class SetupManager
    {
        /// <summary>
        /// The single instance is built during static initialization, so the Update folder is
        /// created the first time the class is touched; both Instance overloads return this same
        /// object.
        /// </summary>
        private static SetupManager instance = new SetupManager();
        /// <summary>
        /// Static and shared by every caller: it keeps the value from the last Instance(url) call
        /// with a non-empty url, and downloadSetup fills its {0} placeholder with the version.
        /// </summary>
        private static string baseUrlPath = string.Empty;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SetupManager));

        private const string SETUP_FILE = "QuaneVex.msi";
        private const string VENDOR_FILE = "Vendor.msi";
        private const string INSTALLER_FILE = "InstallService.exe";

        private string SETUP_FOLDER;

        public static SetupManager Instance()
        {
            return Instance(string.Empty);
        }

        /// <summary>
        /// A non-empty url replaces the stored base, while an empty one keeps whatever was stored
        /// earlier. The url is joined as is, so for a base B the pattern becomes B +
        /// "download/{0}/", and a base without a trailing slash runs straight into "download".
        /// </summary>
        public static SetupManager Instance(string url)
        {
            if(url != string.Empty)
            {
                baseUrlPath = url + "download/{0}/";
            }
            return instance;
        }

        private SetupManager()
        {
            SETUP_FOLDER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");

            if (!Directory.Exists(SETUP_FOLDER))
                Directory.CreateDirectory(SETUP_FOLDER);

        }

        /// <summary>
        /// Gets the setup files for the newest version.
        /// </summary>
        /// <returns>Array with the specific file names, in the order: QuaneVex.msi, Vendor.msi, InstallService.exe</returns>
        public string[] getCurrentSetupFiles()
        {
            int currentClientVersion = getCurrentVersion();

            // Only the two .msi files decide whether to clean up, but once either exists
            // deleteSetups removes every .msi and .exe in the folder, InstallService.exe included.
            if (doesSetupExist())
            {
                deleteSetups();
            }

            // One failed download fails the whole call with the message install.downloaderror, and
            // any files that did download stay in the folder.
            if (!downloadSetup(currentClientVersion))
            {
                throw new Exception("install.downloaderror");
            }

            return new string[] { getSetupFile(), getVendorFile(), getInstallerFile() };
        }

        private int getCurrentVersion()
        {
            return GenericContainer.Version;
        }

        private string getSetupFile()
        {
             return Path.Combine(SETUP_FOLDER, SETUP_FILE);
           
        }

        private string getVendorFile()
        {
            return Path.Combine(SETUP_FOLDER, VENDOR_FILE);
           
        }

        private string getInstallerFile()
        {
            return Path.Combine(SETUP_FOLDER, INSTALLER_FILE);

        }
       
        private bool doesSetupExist()
        {
            string setup = getSetupFile();
            string vendor = getVendorFile();

            log4.InfoFormat("current setup file {0}, vendor file {1}", setup, vendor);

            bool setupExist = File.Exists(setup);
            bool vendorExist = File.Exists(vendor);


            return setupExist || vendorExist;
        }

        /// <summary>
        /// A failure on a single file is ignored so one locked file does not stop the rest. False
        /// comes only when listing a folder fails, and a failure in the .msi pass skips the .exe
        /// pass.
        /// </summary>
        private bool deleteSetups()
        {
            log4.Debug("delete old setup files");
            try
            {
                string[] msiFiles = System.IO.Directory.GetFiles(SETUP_FOLDER, "*.msi");
                foreach (String msi in msiFiles)
                {
                    try
                    {
                        System.IO.File.Delete(msi);
                    }
                    catch { }                   
                }
            }
            catch
            {
                return false;
            }
            try
            {
                string[] exeFiles = System.IO.Directory.GetFiles(SETUP_FOLDER, "*.exe");
                foreach (String msi in exeFiles)
                {
                    try
                    {
                        System.IO.File.Delete(msi);
                    }
                    catch { }
                }
            }
            catch
            {
                return false;
            }
            return true;


        }

        /// <summary>
        /// Tries all three downloads even when an earlier one fails, because each result is stored
        /// before they are combined.
        /// </summary>
        private bool downloadSetup(int version)
        {
            string pathToDownload = string.Format(baseUrlPath, version.ToString());
            string url = pathToDownload + SETUP_FILE;
            string urlVendor = pathToDownload + VENDOR_FILE;
            string urlInstaller = pathToDownload + INSTALLER_FILE;

            log4.Debug("download setup version " + version.ToString());

            string file = getSetupFile();
            var downloadSetupResult = downloadFile(url, file);
            log4.Debug("download setup finished");
            log4.Debug("download vendor");
            file = getVendorFile();
            var downloadVendor = downloadFile(urlVendor, file);
            log4.Debug("download vendor finished");
            log4.Debug("download installer");
            file = getInstallerFile();
            var downloadInstaller = downloadFile(urlInstaller, file);
            log4.Debug("download installer finished");


            return (downloadSetupResult && downloadVendor && downloadInstaller);
        }

        /// <summary>
        /// Downloads one URL to a local path and reports success as a bool; every exception is
        /// logged and turned into false, so callers see the reason only in the log.
        /// </summary>
        private bool downloadFile(string source, string destination)
        {
            IWebProxy proxy = NetworkTools.SelectedProxy;

            try
            {
                // Parsing the source first makes a malformed URL fail with UriFormatException
                // before any network access; the parsed Uri is not used afterwards.
                Uri uri = new Uri(source);
                using (WebClient webClient = new WebClient())
                {
                    if (proxy != null)
                        webClient.Proxy = proxy;
                    webClient.DownloadFile(source, destination);
                }
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException comes from a bad argument such as an invalid destination
                // path, so both source and destination are logged.
                log4.Error("path error", ex);
                log4.Error(source);
                log4.Error(destination);
                return false;
            }
            catch (UriFormatException uex)
            {
                log4.Error("url error", uex);
                log4.Error(source);

                return false;
            }
            catch (WebException wex)
            {
                log4.Error("url error", wex);
                log4.Error(source);

                return false;
            }
            catch (Exception ex)
            {
                log4.Error("save file error", ex);
                log4.Error(source);
                log4.Error(destination);
                return false;
            }
            return true;
        }
    }


}
