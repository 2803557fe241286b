/*
 * Locates folders of the installed service on disk and runs two kinds of outside work: an elevated
 * PowerShell call and an HTTP download to a file. The methods are static and independent, except
 * that getSEWelratoPath ranks version folders through parseVersionName. Expected failures are
 * logged through log4net. The path lookups signal them with an empty string, and the two actions
 * signal them with false.
 */
using ErrorReportV2.Logic.SEConfig;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace ErrorReportV2.Logic {
    public static class GeneralHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Service root under the 32-bit Program Files folder. getSEWelratoPath ranks its
        /// subfolders as versions.
        /// </summary>
        private static readonly string QUANEVEX_SERVICE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "QuaneVex", "service");
        private static readonly string QUANEVEX_DOWNLOAD_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "downloads");

        /// <summary>
        /// Returns the "welrato" folder inside the version folder with the highest version, or an empty
        /// string if any level is missing.
        /// </summary>
        public static string getSEWelratoPath()
        {
            if (!Directory.Exists(QUANEVEX_SERVICE_PATH))
            {
                log.Error($"No welrato directory found in {QUANEVEX_SERVICE_PATH}");
                return string.Empty;
            }

            DirectoryInfo rootDir = new DirectoryInfo(QUANEVEX_SERVICE_PATH);
            // Names are ordered as version numbers, so "10.0" sorts ahead of "9.0".
            var versionDirs = rootDir.GetDirectories().OrderByDescending(x => parseVersionName(x.Name)).ThenByDescending(x => x.Name).ToList();

            if (versionDirs == null || versionDirs.Count == 0)
            {
                log.Error($"No version directories found in {QUANEVEX_SERVICE_PATH}");
                return string.Empty;
            }

            // Only the first, highest-sorting folder is checked. If it has no "welrato" folder, older
            // version folders are not tried.
            string bRCTpath = Path.Combine(versionDirs[0].FullName, "welrato");

            if (Directory.Exists(bRCTpath))
                return bRCTpath;

            log.Error($"No welrato directory found in {bRCTpath}");
            return string.Empty;
        }

        /// <summary>
        /// Turns a folder name into a Version for ranking. Version.TryParse needs at least two
        /// parts, so a bare "10" fails first and then succeeds as "10.0". Names that still fail,
        /// such as "beta", become 0.0 and sort after every real version. Example: "9.1", "10" and
        /// "beta" rank as 10.0, 9.1, 0.0.
        /// </summary>
        private static Version parseVersionName(string name)
        {
            Version v;
            if (Version.TryParse(name, out v) || Version.TryParse(name + ".0", out v))
                return v;
            return new Version(0, 0);
        }

        /// <summary>
        /// Searches only the top level of the download folder and matches fileName with
        /// case-sensitive ordinal equality. It returns the full path of the match. A missing
        /// folder, an empty folder or no match gives an empty string, and only the first two of
        /// these are logged.
        /// </summary>
        public static string getSEDownloadPathFile(string fileName)
        {
            if (!Directory.Exists(QUANEVEX_DOWNLOAD_PATH))
            {
                log.Error($"No download directory found in {QUANEVEX_DOWNLOAD_PATH}");
                return string.Empty;
            }

            DirectoryInfo rootDir = new DirectoryInfo(QUANEVEX_DOWNLOAD_PATH);
            var files = rootDir.GetFiles().ToList();
            if (files == null || files.Count == 0)
            {
                log.Error($"No files found in {QUANEVEX_DOWNLOAD_PATH}");
                return string.Empty;
            }

            foreach(FileInfo file in files)
            {
                if(file.Name == fileName)
                {
                    return file.FullName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Starts powershell.exe through the shell with the runas verb, which asks for elevation.
        /// It then blocks until PowerShell exits and returns true only for exit code 0. Any
        /// exception, such as the one thrown when the elevation prompt is declined, is logged and
        /// gives false.
        /// </summary>
        public static bool runPowerShellCommandAsAdmin(string powershellOrder)
        {
            try
            {
                log.Debug($"Running PowerShell orders: {powershellOrder}");
                // The text is put in single quotes, with each inner quote doubled, and prefixed
                // with the call operator. PowerShell then invokes it as one command name or script
                // path instead of parsing it as code. Example: C:\a'b\x.ps1 becomes &
                // 'C:\a''b\x.ps1'.
                string escapedScript = $"& '{(powershellOrder ?? string.Empty).Replace("'", "''")}'";

                // The runas verb only takes effect with UseShellExecute true, and that setting
                // requires both Redirect flags to be false. Output is therefore never captured,
                // and only the exit code is seen.
                using (Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-Command {escapedScript}",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    process.WaitForExit();
                    int exitCode = process.ExitCode;

                    if (exitCode != 0)
                    {
                        log.Error($"PowerShell script {powershellOrder} failed with exit code {exitCode}");
                        return false;
                    }

                    log.Debug($"PowerShell script executed successfully");
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error while running PowerShell script", ex);
            }
            return false;
        }

        /// <summary>
        /// Creates the parent folder of filePath when it is missing, GETs url with a new
        /// HttpClient, and writes the whole body over any existing file. It returns false on a
        /// non-success status, on a file absent after writing, or on any exception.
        /// </summary>
        public static async Task<bool> downloadFile(string url, string filePath)
        {
            try
            {
                log.Debug($"Downloading file from URL: {url} to path: {filePath}");

                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    log.Debug($"Created missing directory: {directory}");
                }
                
                using (HttpClient client = new HttpClient())
                {                    
                    HttpResponseMessage response = await client.GetAsync(url);

                    if (!response.IsSuccessStatusCode)
                    {
                        log.Error($"Download failed. HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
                        return false;
                    }

                    // The body is read completely before anything is written. A failed status or a
                    // failed read therefore leaves any existing file at filePath untouched.
                    byte[] data = await response.Content.ReadAsByteArrayAsync();
                    File.WriteAllBytes(filePath, data);
                }
                
                if (!File.Exists(filePath))
                {
                    log.Error($"Downloaded file not found at {filePath}");
                    return false;
                }
                
                log.Debug("File downloaded and saved successfully.");
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Exception while downloading file from {url}", ex);
                return false;
            }
        }
    }
}
