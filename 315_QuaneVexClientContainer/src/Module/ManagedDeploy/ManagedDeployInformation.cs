/*
 * Prepares a Windows machine to run the managed deploy service and reports whether it may start.
 * fullfillRequirements runs three checks in a fixed order. First it brings the service executable
 * up to the online version, then it makes sure the Visual C++ runtime is present and installs it
 * silently if not, and last it confirms winget can be found and queried. Downloads go through the
 * container link, first via its file depot and then directly, and each one blocks the caller until
 * the link's completion callback fires. The shared HttpClient and the last-download time live in
 * fields, so repeated checks on one instance share them.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace QuaneVex.Client.Container.Module.ManagedDeploy
{
    partial class ManagedDeployInformation : GenericExecutionInformation
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ManagedDeployInformation));
        /// <summary>
        /// Supplies the container id for the winget version request and the proxy settings for the
        /// service version request.
        /// </summary>
        private ClientContainerProperties properties;
        private readonly IContainerLink containerLink;
        /// <summary>
        /// Source of the credentials object whose token property is sent as a query parameter to
        /// the winget version endpoint.
        /// </summary>
        private TokenCredentialInterceptor CredentialInterceptor { get; set; }
        /// <summary>
        /// Full path of the service executable, set in the constructor; every version read, replace
        /// and move in this class targets this file.
        /// </summary>
        private string mdPath = string.Empty;
        /// <summary>
        /// Staging folder for a newly downloaded service executable, kept apart from mdPath so the
        /// file in use is only swapped in by replaceOrMoveManagedDeployFile after its processes are
        /// stopped.
        /// </summary>
        private readonly string seDownloadPath = @"C:\ProgramData\QuaneVex3\downloads";
        private readonly string VCRedist64_URL = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        private readonly string VCRedistARM_URL = "https://aka.ms/vs/17/release/vc_redist.arm64.exe";
        /// <summary>
        /// Base key whose x86, x64 and arm64 subkeys are read in both registry views; a subkey with
        /// Installed set to 1 and a Version counts as an installed runtime.
        /// </summary>
        private readonly string VCRedistRegistryKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";
        /// <summary>
        /// File name under which the runtime installer is kept in the service folder, where later
        /// checks can reuse it.
        /// </summary>
        private readonly string vcRedistInstaller = "vc_redist.x64.exe";
        private readonly string mdCurrentVersionUrl = "https://downloads.vendor.example/download/manageddeploy/currentVersion.txt";
        private readonly string mdUrl = "https://downloads.vendor.example/download/manageddeploy/quanevex.ManagedDeploy.exe";
        /// <summary>
        /// Time of the last successful service download; DateTime.MinValue means none yet in this
        /// instance, which disables the 30-minute throttle in checkMDVersion.
        /// </summary>
        private DateTime lastMDDownload = DateTime.MinValue;
        /// <summary>
        /// Format string; {0} is replaced with the container id before the token query is added.
        /// </summary>
        private readonly string wingetLatestReleaseApi = "https://config.vendor.example/managed-deploy/{0}/wingetversion";
        private DateTime lastRepairTaskRunDate = DateTime.MinValue;
        /// <summary>
        /// Lowest installer file version accepted for reuse from the service folder; it is not
        /// compared against the version found in the registry.
        /// </summary>
        private const string VCRedistVersion = "14.50.35719.0";
        private const string OfficialMSVCRedistDownloadPage = "https://api.github.com/repos/microsoft/winget-pkgs/contents/manifests/m/Microsoft/VCRedist/2015+/x64";
        /// <summary>
        /// Shared by the winget and service version requests; getOnlineMDVersionAsync uses a
        /// temporary client instead only when a custom proxy is configured.
        /// </summary>
        private HttpClient client = new HttpClient();

        public ManagedDeployInformation(IContainerLink containerLink, TokenCredentialInterceptor interceptor, ClientContainerProperties properties)
        {
            this.containerLink = containerLink;
            CredentialInterceptor = interceptor;
            this.properties = properties;
            // The service folder comes from PathTools, so mdPath stays fixed for the life of the
            // instance; checkMDVersion creates the folder later if it does not exist.
            mdPath = System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), "quanevex.ManagedDeploy.exe");
        }

        public override bool IsService { get => true; }

        /// <summary>
        /// Returns true only when all three checks pass in order: service version, Visual C++
        /// runtime, then winget. winget is not checked when the runtime check fails. An exception
        /// from checkMDVersion skips both later checks and yields false.
        /// </summary>
        public override bool fullfillRequirements()
        {
            bool result = false;
            try
            {
                //check md version
                checkMDVersion();
                // The async checks are waited on synchronously because this override has to return
                // a plain bool.
                if (checkVCRedistAsync().GetAwaiter().GetResult())
                {
                    if (checkWingetAsync().GetAwaiter().GetResult())
                    {
                        result = true;
                    }
                    else
                    {
                        log.Error("Could not fullfill requirements to start managed deploy module. VC++ Redist or winget is not installed");
                    }
                }
                else
                {
                    log.Error("Could not fullfill requirements to start managed deploy module. VC++ Redist or winget is not installed");
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not check Requirements, an exception was thrown.", ex);
            }
            return result;
        }


        /// <summary>
        /// Checks if winget is installed on the system.
        /// </summary>
        private async Task<bool> checkWingetAsync()
        {
            // Reports installed when a winget path is found and its version text parses. The
            // online version lookup only feeds the registry values and never decides the result.
            bool isInstalled = false;
            Version onlineVersion = null;
            log.Info("Checking installed WinGet version");

            try
            {
                var wingetPath = getWinGetPath();
                if (!string.IsNullOrEmpty(wingetPath))
                {
                    // Null when the token could not be read; otherwise the tuple may still hold a
                    // zero timestamp and a null version after a failed request.
                    var onlineRes = await getOnlineWingetVersionAsync();
                    onlineVersion = onlineRes?.Item2;
                    // Only the first output line is used, expected to be the version, for example
                    // v1.7.10861.
                    var curVer = getCLIResult(wingetPath, "--version");
                    if (string.IsNullOrEmpty(curVer))
                    {
                        log.Warn("Could not determine WinGet version. No output from CLI request \"winget --version\"");
                        log.Info("Try to get WinGet version via file version info.");
                        // The fallback returns an empty string when nothing is found and null
                        // after an exception; a null makes the TrimStart below throw, which the
                        // catch turns into a not-installed result.
                        curVer = GetVersionFromPowerShell();
                    }
                    log.Info("Current WinGet version is: " + curVer);

                    // A leading v is stripped so that v1.7.10861 parses as 1.7.10861; text that
                    // still fails to parse leaves isInstalled false without logging an error.
                    if (Version.TryParse(curVer.TrimStart('v'), out Version v))
                    {
                        //write version into registry for sensor
                        log.Info("Write WinGet version into registry for sensor.");
                        if (onlineVersion != null)
                        {
                            // The value written is the online version, not the local one read
                            // above.
                            writeIntoRegistry("wingetVersion", onlineVersion.ToString(), RegistryValueKind.String);
                        }
                        // A zero timestamp means the request failed before the date was computed,
                        // so no date is written.
                        if (onlineRes != null && onlineRes.Item1 != 0)
                        {
                            log.Info("Write date of the last WinGet version call into registry for sensor.");
                            writeIntoRegistry("wingetDate", onlineRes.Item1.ToString(), RegistryValueKind.String);
                        }
                        isInstalled = true;
                    }
                }
                else
                {
                    log.Error("Could not determine WinGet path. WinGet is probably not installed. Download and install latest WinGet version via sensor or manually on the system.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not check WinGet version. WinGet could be broken or not installed!", ex);
            }
            return isInstalled;
        }


        /// <summary>
        /// Writes the specified key and value to the managed deploy registry key.
        /// </summary>
        private void writeIntoRegistry(string key, object value, RegistryValueKind valueKind)
        {
            // Writes under HKLM SOFTWARE\QuaneVex\Managed Deploy and creates the last subkey when
            // needed. The parent key must already exist: if OpenSubKey returns null, the following
            // call fails. That failure and any access failure are only logged, so callers never
            // see an exception.
            try
            {
                using (var localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaneVex", true))
                {
                    if (key != null)
                    {
                        using (RegistryKey managedDeployKey = localKey.CreateSubKey("Managed Deploy", true))
                        {
                            // String values are cast to string before writing; other kinds are
                            // passed to SetValue as given.
                            if(valueKind == RegistryValueKind.String)
                            {
                                managedDeployKey.SetValue(key, value as string, valueKind);
                            }
                            else
                            {
                                managedDeployKey.SetValue(key, value, valueKind);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Saving managed deploy registry keys internally failed: {0}", e));
            }
        }

        /// <summary>
        /// Sizes the buffer from stream.Length and fills it with one Read call from the current
        /// position, so the stream must report its length; a null stream returns null.
        /// </summary>
        public static byte[] convertStreamToByteArray(Stream stream)
        {
            if (stream == null)
                return null;

            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returns null only when the credentials cannot be read. Otherwise it returns the Unix
        /// seconds of updatedAt and the parsed version. When updatedAt is absent, the current time
        /// is used. After a request or parse failure, each field keeps whatever had been set, which
        /// is 0 and null if the request itself failed.
        /// </summary>
        private async Task<Tuple<long,Version>> getOnlineWingetVersionAsync()
        {
            Version onlineVersion = null;
            var unixTimestamp = 0L;

            // The container id fills the {0} slot in the path.
            var url = string.Format(wingetLatestReleaseApi, properties.ContainerId);
            object token = new
            {
                apikey = string.Empty,                
            };
            string apikey = string.Empty;
            DateTime updateDateTime = DateTime.Now;


            try
            {
                token = CredentialInterceptor.getCredentials();
                // The credentials object is read by reflection; a missing token property yields a
                // null apikey rather than an exception.
                apikey = (string)token.GetType().GetProperty("token")?.GetValue(token);
            }
            catch (Exception ex)
            {
                log.Error("Could not retrieve token, which is needed for winget version check.", ex);
                return null;
            }

            try
            {
                var uBuilder = new UriBuilder(url);
                var query = HttpUtility.ParseQueryString(uBuilder.Query);
                query["token"] = apikey;

                // An explicit 443 on an https URL would otherwise appear in the built string; -1
                // tells UriBuilder to leave the port out.
                if (uBuilder.Port == 443) uBuilder.Port = -1;

                uBuilder.Query = query.ToString();

                using (HttpResponseMessage response = await client.GetAsync(uBuilder.ToString()))
                {
                    // A non-success status throws HttpRequestException, handled by the first
                    // catch, so the timestamp and version stay 0 and null.
                    response.EnsureSuccessStatusCode();

                    string responseBody = await response.Content.ReadAsStringAsync();

                    log.Debug("raw jsonstring: " + responseBody);

                    var obj = JObject.Parse(responseBody);
                    var versionStr = (string)obj["version"];         
                    if(obj["updatedAt"] != null)
                    {
                        string timeStamp = (string)obj["updatedAt"];
                        // AdjustToUniversal converts a timestamp that carries an offset to UTC
                        // before the Unix seconds are computed.
                        updateDateTime = DateTime.Parse(timeStamp, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.AdjustToUniversal);                       
                    }
                    // Seconds since the Unix epoch; this is the number later stored as wingetDate.
                    unixTimestamp = new DateTimeOffset(updateDateTime).ToUnixTimeSeconds();
                    log.Info(string.Format("Online winget version is: {0}, updated at: {1} (Unix-Timestamp)", versionStr, unixTimestamp));
                    // A missing version field gives a null string here, and the resulting
                    // exception leaves onlineVersion null while the timestamp is kept.
                    onlineVersion = Version.Parse(versionStr.TrimStart('v'));
                }
            }
            catch (HttpRequestException httpException)
            {
                log.Error(string.Format("HTTP error while trying to detect winget online version. {0}", httpException));
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to detect winget online version {0}", ex));
            }
            return new Tuple<long, Version>(unixTimestamp, onlineVersion);
        }

        /// <summary>
        /// Runs the executable hidden and returns only the first line of standard output, or null
        /// when nothing is written. It waits for the process after the read, and exceptions from
        /// Start reach the caller.
        /// </summary>
        private string getCLIResult(string path, string arguments)
        {
            string result = "";

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process process = new Process
            {
                StartInfo = startInfo
            };
            process.Start();
            result = process.StandardOutput.ReadLine();
            process.WaitForExit();
            return result;
        }

        /// <summary>
        /// Finds winget.exe for the current account. Under LocalSystem it searches the App
        /// Installer package folders; other accounts use the alias folder under local app data.
        /// winget.exe is appended only when the chosen folder exists, so a folder that does not
        /// exist returns the folder path itself. A package search with no match returns null.
        /// </summary>
        private string getWinGetPath()
        {
            string result = string.Empty;
            // S-1-5-18 is the well-known SID of the LocalSystem account.
            if (WindowsIdentity.GetCurrent().User.Value == "S-1-5-18")
            {
                string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                programW6432 = System.IO.Path.Combine(programW6432, "WindowsApps");
                string searchfolder = "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe";
                string[] directories = Directory.GetDirectories(programW6432, searchfolder);

                // The four-part version is taken from the folder name so candidates compare
                // numerically: 1.22.10582.0 beats 1.9.25200.0, which plain string order would
                // reverse.
                Regex versionRegex = new Regex(@"Microsoft\.DesktopAppInstaller_(\d+\.\d+\.\d+\.\d+)_x64__8wekyb3d8bbwe", RegexOptions.IgnoreCase);

                result = directories
                    .Select(dir => new Tuple<string, Match>(dir, versionRegex.Match(System.IO.Path.GetFileName(dir))))
                    .Where(x => x.Item2.Success)
                    .Select(x => new Tuple<string, Version>(x.Item1, Version.Parse(x.Item2.Groups[1].Value)))
                    .OrderByDescending(x => x.Item2)
                    .Select(x => x.Item1)
                    .FirstOrDefault();

                // arm64 package folders are searched only when no x64 package folder matched.
                if (string.IsNullOrEmpty(result))
                {
                    searchfolder = "Microsoft.DesktopAppInstaller_*_arm64__8wekyb3d8bbwe";
                    directories = Directory.GetDirectories(programW6432, searchfolder);
                    versionRegex = new Regex(@"Microsoft\.DesktopAppInstaller_(\d+\.\d+\.\d+\.\d+)_arm64__8wekyb3d8bbwe", RegexOptions.IgnoreCase);

                    result = directories
                        .Select(dir => new Tuple<string, Match>(dir, versionRegex.Match(System.IO.Path.GetFileName(dir))))
                        .Where(x => x.Item2.Success)
                        .Select(x => new Tuple<string, Version>(x.Item1, Version.Parse(x.Item2.Groups[1].Value)))
                        .OrderByDescending(x => x.Item2)
                        .Select(x => x.Item1)
                        .FirstOrDefault();
                }
            }
            else
            {
                result = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps");
            }

            if (Directory.Exists(result))
            {
                result = System.IO.Path.Combine(result, @"winget.exe");
            }
            return result;
        }

        /// <summary>
        /// Reads winget's product version from the executable's file version info without running
        /// it. The package folder is picked by descending name, a string order in which 1.9 sorts
        /// above 1.22. Returns an empty string when no folder or executable is found and null after
        /// an exception.
        /// </summary>
        private string GetVersionFromPowerShell()
        {
            try
            {
                var appInstallerDir = new DirectoryInfo("C:\\Program Files\\WindowsApps")
                    .GetDirectories("Microsoft.DesktopAppInstaller_*")
                    .OrderByDescending(d => d.Name)
                    .FirstOrDefault();
                if (appInstallerDir == null)
                {
                    log.Info("App Installer nicht gefunden");
                    return "";
                }                

                var wingetExe = System.IO.Path.Combine(appInstallerDir.FullName, "winget.exe");
                if (!File.Exists(wingetExe))
                {
                    log.Info("winget.exe nicht gefunden");
                    return "";
                }

                var Vi = FileVersionInfo.GetVersionInfo(wingetExe);
                log.Info("Winget-Version: "+Vi.ProductVersion);
                return Vi.ProductVersion;
            }
            catch(Exception ex)
            {
                log.Error("Error while trying to get winget version.",ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the service version published online, or null after any failure, including a
        /// body that does not parse as a Version.
        /// </summary>
        private async Task<Version> getOnlineMDVersionAsync()
        {
            Version onlineVersion = null;
            HttpClient httpClient = client;
            bool disposeClient = false;

            try
            {
                // Check if proxy configuration exists
                if (properties.ProxyConfig.Type == ProxyType.Custom && 
                    !string.IsNullOrEmpty(properties.ProxyConfig.Host))
                {
                    log.Info("Using custom proxy configuration for MD version check");
                    
                    // Create WebProxy with credentials if provided
                    WebProxy proxy = new WebProxy(properties.ProxyConfig.Host, properties.ProxyConfig.Port)
                    {
                        BypassProxyOnLocal = true
                    };

                    // Credentials are attached only when both user name and password are set; a
                    // null domain becomes an empty string.
                    if (!string.IsNullOrEmpty(properties.ProxyConfig.Username) && 
                        !string.IsNullOrEmpty(properties.ProxyConfig.Password))
                    {
                        proxy.Credentials = new NetworkCredential(
                            properties.ProxyConfig.Username, 
                            properties.ProxyConfig.Password,
                            properties.ProxyConfig.Domain ?? string.Empty);
                    }

                    // Create HttpClientHandler with proxy
                    var handler = new HttpClientHandler
                    {
                        UseProxy = true,
                        Proxy = proxy
                    };

                    httpClient = new HttpClient(handler);
                    // Marks the temporary client for disposal in finally; the shared client stays
                    // open for later calls.
                    disposeClient = true;
                }

                using (HttpResponseMessage response = await httpClient.GetAsync(mdCurrentVersionUrl))
                {
                    response.EnsureSuccessStatusCode();
                    //Check version
                    string responseBody = await response.Content.ReadAsStringAsync();
                    onlineVersion = Version.Parse(responseBody);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to detect MD online version", ex);
            }
            finally
            {
                if (disposeClient && httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
            return onlineVersion;
        }        

        /// <summary>
        /// Any registry entry with Installed=1 and a version is enough, however old that version
        /// is. Otherwise it installs silently. A service-folder installer whose file version is at
        /// least VCRedistVersion, for example 14.50.35719.0 itself, is used directly. A lower one,
        /// such as 14.44.x, or no file at all leads to a download. Returns false when installation
        /// fails or anything throws.
        /// </summary>
        private async Task<bool> checkVCRedistAsync()
        {
            bool vcIsInstalled = false;
            Version vcMinVersion = new Version(VCRedistVersion);
            log.Info("Checking for Visual C++ Redistributable");
            // Checked in this order within each registry view; the first subkey with an installed
            // version wins for that view.
            string[] subkeys = new[] { "x86", "x64", "arm64" };

            // Prüfe registry 32 und 64 bit
            var regCheck = TryCheckRegistryForInstalledVersion(VCRedistRegistryKey, subkeys);

            // Item1 is true exactly when Item2 holds a version, so a found version returns at once
            // and everything else goes to installation.
            if (!regCheck.Item1 || !string.IsNullOrEmpty(regCheck.Item2))
            {
                if (!string.IsNullOrEmpty(regCheck.Item2))
                {
                    log.Info("Visual C++ Redistributable is installed. No action required.");
                    return true;
                }
                else
                {
                    if (!regCheck.Item1)
                    {
                        log.Info("Visual C++ Redistributable not found. Download installer and install");
                        // Default target for a download; it is replaced by the service-folder path
                        // once the copy below succeeds.
                        string vcInstaller = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vc_redist.x64.exe");                        
                        try
                        {
                            if(File.Exists(System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller)))
                            {
                                //Read version from the existing vc++ installer
                                var versionInfo = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller));
                                if(versionInfo != null)
                                {                                    
                                    Version localVCVersion = new Version(versionInfo.FileVersion); 
                                    // A reused installer must be at least the minimum version; its
                                    // installation result is returned directly, with no download.
                                    if (localVCVersion >= vcMinVersion)
                                    {
                                        log.Info(string.Format("Found existing Visual C++ Redistributable installer with version {0} which is equal or higher than minimum required version {1}. Try to install from existing file.", localVCVersion,vcMinVersion));
                                        vcInstaller = System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller);
                                        return installVCRedist(vcInstaller);
                                    }
                                }                                
                            }

                            //download installer
                            if (!fileDepotDownload(VCRedist64_URL, TimeSpan.FromDays(2), vcInstaller))
                            {
                                // Reached after the file-depot download with its two-day cache
                                // fails; the same file-depot request is tried once more, then a
                                // direct download.
                                log.Error("Could not download Visual C++ Redistributable x64. Try to download x86 version");
                                if (!fileDepotDownload(VCRedist64_URL, TimeSpan.FromDays(2), vcInstaller))
                                {
                                    log.Error("Could not download Visual C++ Redistributable x86. Aborting installation.");
                                    if (!directDownload(VCRedist64_URL, vcInstaller))
                                    {
                                        log.Error("Direct download of Visual C++ Redistributable x86 failed. Aborting installation.");
                                        //Check if there is an existing vc++ installer in managed deploy folder
                                        if (File.Exists(vcInstaller))
                                        {
                                            // If a file already sits at the temporary path,
                                            // installation is attempted from the service-folder
                                            // installer instead, whatever its version.
                                            vcInstaller = System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller);
                                            log.Info("Try to install from existing vc++ redist installation file. Beware: It might be outdated");                                            
                                        }                                                                                    
                                    }
                                }
                            }

                            //copy vc++ installer to managed deploy folder
                            try
                            {
                                log.Info("Copy vc redist installer to managed deploy folder for installation.");
                                // Keeping the installer in the service folder lets later checks
                                // reuse it; if the copy fails, installation runs from the
                                // temporary path.
                                File.Copy(vcInstaller, System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller), true);
                                //set vcInstaller to new path
                                vcInstaller = System.IO.Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), vcRedistInstaller);
                                log.Info("Copy successful to "+vcInstaller);
                            }
                            catch(Exception ex)
                            {
                                log.Warn("Could not copy vc redist installer to managed deploy folder.",ex);
                            }

                            //install vc++ redist   
                            vcIsInstalled = installVCRedist(vcInstaller);                            
                        }
                        catch (Exception ex)
                        {
                            log.Error("Failed to install Visual C++ Redistributable", ex);
                        }
                    }
                }
            }
            else
            {
                log.Info("Visual C++ Redistributable is already installed.");
                vcIsInstalled = true;
            }
            return vcIsInstalled;
        }

        /// <summary>
        /// Runs the installer with /quiet /norestart and blocks until it exits. Exit code 0 is the
        /// only success, and a process that cannot start throws to the caller.
        /// </summary>
        private bool installVCRedist(string installerPath)
        {
            bool result = false;
            log.Info("Installing Visual C++ Redistributable");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = installerPath;
            startInfo.Arguments = "/quiet /norestart";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    log.Info("Visual C++ Redistributable installed successfully.");
                    result = true;
                }
                else
                {
                    log.Error(string.Format("Visual C++ Redistributable installation failed with exit code {0}.", process.ExitCode));
                }
            }
            return result;
        }

        /// <summary>
        /// tries to find version in either 32 or 64 bit registry
        /// returns tuple with: bool - true if subkey exists; version - if != null, subkey + version found.
        /// </summary>
        /// <param name="basePath">registry subkey path</param>
        /// <param name="subkeys">Entries for which to check if installed</param>
        /// <returns></returns>
        private Tuple<bool,string> TryCheckRegistryForInstalledVersion(string basePath, string[] subkeys)
        {
            // The default of false and an empty string is what callers get when nothing matches or
            // reading throws.
            Tuple<bool, string> result = Tuple.Create(false, string.Empty);
            try
            {
                // The 32-bit view is read first, then the 64-bit one; a match in the 64-bit view
                // overwrites one from the 32-bit view.
                var views = new[] { RegistryView.Registry32, RegistryView.Registry64 };

                foreach (var view in views)
                {
                    log.Info(string.Format("Checking registry for installed Visual C++ Redistributable version. Hive: localMachine, View: {0}, Path: {1}",view,basePath));
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        log.Debug(string.Format("Basekey is: {0}", baseKey));
                        if (baseKey == null)
                            continue;

                        using (RegistryKey regKey = baseKey.OpenSubKey(basePath))
                        {
                            if (regKey == null)
                                continue;

                            foreach (var subkey in subkeys)
                            {
                                using (RegistryKey subKey = regKey.OpenSubKey(subkey))
                                {
                                    if (subKey != null)
                                    {
                                        // Installed is read as an int, so a value stored with
                                        // another type counts as not installed.
                                        var installed = subKey.GetValue("Installed") as int?;
                                        var version = subKey.GetValue("Version") as string;

                                        if (installed == 1 && !string.IsNullOrEmpty(version))
                                        {
                                            log.Info(string.Format("{0}: Installed={1}, Version={2}", basePath, installed, version));
                                            result = Tuple.Create(true, version);
                                            // Leaves only the subkey loop; the next registry view
                                            // is still examined.
                                            break;
                                        }
                                        else
                                        {
                                            log.Info(string.Format("{0}: Installed={1}, Version={2}", basePath, installed, version));
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not check registry for installed Visual C++ Redistributable version.", ex);
            }            
            return result;
        }

        /// <summary>
        /// Downloads the specified MD version from our server.
        /// </summary>
        private void checkMDVersion()
        {
            // Fetches the service executable whenever it does not exist. Otherwise it fetches only
            // when the online version is higher and no successful download happened in the last 30
            // minutes. After a download it accepts any executable on disk, even an outdated one,
            // and throws only when none is present.
            bool downloadInstaller = false;
            string tempFilePath = System.IO.Path.Combine(seDownloadPath, "quanevex.ManagedDeploy.exe"); //used to wait for the service to install and then temp. store the new service file, so its replaced after kill
            // Stays 0.0 when the local file does not exist, because no online lookup is made then;
            // DownloadManagedDeploy then reuses any staged file, since every version is at least
            // 0.0.
            Version onlineMDVersion = new Version();

            //Start Download            
            if (File.Exists(mdPath))
            {
                //Get locally installed version of the service
                Version localVersion = new Version(FileVersionInfo.GetVersionInfo(mdPath).FileVersion);

                //Get online version of the service
                onlineMDVersion = getOnlineMDVersionAsync().Result;

                // A failed online lookup gives null, and comparing null with the local version is
                // false, so no download is attempted.
                log.Info(string.Format("Local MD version: {0}, Online MD version: {1}", localVersion, onlineMDVersion));

                //Try to download a new version if online version is higher
                if (onlineMDVersion > localVersion)
                {
                    downloadInstaller = true;

                    // Throttle: a successful download less than 30 minutes ago, for example 12
                    // minutes ago, cancels this one; the time is kept only in this instance.
                    if (lastMDDownload != DateTime.MinValue)
                    {
                        log.Info(string.Format("Last Managed Deploy Download was {0}", lastMDDownload));
                        if (DateTime.Now - lastMDDownload < TimeSpan.FromMinutes(30))
                        {
                            downloadInstaller = false;
                        }
                    }
                }
            }
            else
            {                
                // The service folder is created first so the later move into mdPath has a
                // destination.
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(mdPath)))
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mdPath));
                downloadInstaller = true;
            }

            //If a download is required, then download
            if (downloadInstaller == true)
            {
                // Failures inside the download are only logged; success is judged by whether
                // mdPath exists afterwards.
                DownloadManagedDeploy(tempFilePath, onlineMDVersion);

                //Check if download successful
                if (File.Exists(mdPath))
                {
                    Version localVersion = new Version(FileVersionInfo.GetVersionInfo(mdPath).FileVersion);

                    if (onlineMDVersion > localVersion)
                    {
                        log.Warn("Managed Deploy is outdated, but can start anyway.");
                        return;
                    }
                    else
                    {
                        log.Info("Managed Deploy exists and is up to date.");
                        return;
                    }
                }
                else
                {
                    log.Error("Managed Deploy is missing. Retry");
                    // Thrown to fullfillRequirements, which then reports the requirements as
                    // unmet.
                    throw new Exception("Managed Deploy is missing on the system.");
                }
            }
            else
            {
                log.Info("Managed Deploy is up to date. No action required.");
            }
        }
        /// <summary>
        /// Stops the running services so mdPath is not locked, then installs the staged file if it
        /// is already at least the online version. Otherwise it downloads to the staging path, via
        /// the file depot with a zero cache duration and then directly, and moves the result into
        /// place. lastMDDownload changes only after a fresh download, and exceptions are logged
        /// rather than rethrown.
        /// </summary>
        private void DownloadManagedDeploy(string tempFilePath, Version onlineVersion)
        {
            log.Info("Downloading Managed Deploy from " + mdUrl);
            log.Info("kill all managed deploy instances first before download update");
            killAllRunning();

            try
            {
                if (File.Exists(tempFilePath))
                {
                    // A staged file without a version resource makes this constructor throw, which
                    // ends the attempt in the catch.
                    Version newVersion = new Version(FileVersionInfo.GetVersionInfo(tempFilePath).FileVersion);
                    if (newVersion != null && newVersion >= onlineVersion)
                    {
                        replaceOrMoveManagedDeployFile(tempFilePath);
                        return;
                    }
                }
                if (fileDepotDownload(mdUrl, TimeSpan.FromHours(0), tempFilePath))
                {
                    replaceOrMoveManagedDeployFile(tempFilePath);
                    lastMDDownload = DateTime.Now;
                }
                else
                {
                    log.Error("Could not download Managed Deploy.");
                    if (directDownload(mdUrl, tempFilePath))
                    {
                        replaceOrMoveManagedDeployFile(tempFilePath);
                        lastMDDownload = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Could not download Managed Deploy.", e);
            }
        }

        /// <summary>
        /// File.Replace puts the staged file at mdPath without keeping a backup and removes the
        /// staged file; when no executable exists yet, the staged file is simply moved.
        /// </summary>
        private void replaceOrMoveManagedDeployFile(string tempFilePath)
        {
            if (File.Exists(mdPath))
            {
                log.Info(mdPath??"");
                log.Info("Replace old file with new one.");
                File.Replace(tempFilePath, mdPath, null);
            }
            else
            {
                log.Info("Move new file to target location.");
                File.Move(tempFilePath, mdPath);
            }
        }

        /// <summary>
        /// Both process names are stopped, not only the managed deploy one.
        /// </summary>
        private void killAllRunning()
        {
            ProcessTools.killAllProcesses("quanevex.smartdeploy");
            ProcessTools.killAllProcesses("quanevex.manageddeploy");
        }

        /// <summary>
        /// Turns the container link's callback-based download into a blocking call. The success
        /// callback copies the downloaded file to destinationPath, the error callback logs, and the
        /// completion callback releases the wait. The wait has no timeout, and the result is true
        /// only if the success callback finished its copy.
        /// </summary>
        private bool fileDepotDownload(string url, TimeSpan cacheFor, string destinationPath)
        {
            bool isSuccessful = false;
            AutoResetEvent wait = new AutoResetEvent(false);
            log.Info(string.Format("Downloading via filedepot: {0}", url));
            containerLink.download(url, cacheFor,
                (result) =>
                {
                    File.Copy(result, destinationPath, true);
                    isSuccessful = true;
                    log.Info("Download done. Saved at " + destinationPath);
                },
                (ex) =>
                {
                    log.Error("Could not download file " + url, ex);
                    isSuccessful = false;
                    log.Error("Download failed.", ex);
                },
                () =>
                {
                    wait.Set();
                });
            wait.WaitOne();
            return isSuccessful;
        }

        /// <summary>
        /// Same blocking pattern as fileDepotDownload, but through the link's direct download,
        /// which takes no cache duration.
        /// </summary>
        private bool directDownload(string url, string destinationPath)
        {
            bool success = false;
            AutoResetEvent wait = new AutoResetEvent(false);
            log.InfoFormat("Downloading via direct download: " + url);
            containerLink.downloadDirect(url,
                (result) =>
                {
                    log.InfoFormat("Download done. Saved at {0}", destinationPath);
                    File.Copy(result, destinationPath, true);
                    success = true;
                },
                (ex) =>
                {
                    log.Error("Could not download file " + url, ex);
                    success = false;
                    log.Error("Download failed.", ex);
                },
                () =>
                {
                    wait.Set();
                }
            );
            wait.WaitOne();
            return success;
        }        
    }
}
