/*
 * Manages installer log files and pulls error details from them after a package action. The
 * constructor settles a log directory, falling back to a temp folder when the configured one is
 * missing, picks a winget log folder, and deletes every file already in the log directory.
 * CreateLogFilePath names a per-package file in that directory. ExtractErrorInformationsFromLog
 * dispatches by installer type to one of three sources: matching lines of a given MSI log, winget
 * COM logs written during the install window, or AppX deployment event log errors that mention the
 * package. Read failures are logged, and the caller receives an empty or partial list instead of
 * an exception.
 */
using Microsoft.Extensions.Options;
using Microsoft.Management.Deployment;
using Microsoft.Win32;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;

public class InstallerLogHandler : IInstallerLogHandler
{
    private readonly ManagedDeployOptions _options;
    private readonly string _baseLogPath;
    private readonly string _wingetLogPath;
    private const string _wingetLogPathSecondPart = @"Temp\WinGet\defaultState\";
    private const string _wingetComLogFileNamePrefic = "WingetCOM";

    private readonly Regex _msiErrorRegex = new Regex(_msiErrorPattern, RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// RightToLeft makes Match scan from the end, so each winget log yields its last matching
    /// exception line.
    /// </summary>
    private readonly Regex _portableErrorRegex = new Regex(_portableErrorPattern, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.RightToLeft);

    /// <summary>
    /// Matches a whole line of the form "Error NNNN. text", capturing the four-digit code and the
    /// trailing text.
    /// </summary>
    private const string _msiErrorPattern = @"^Error (?<ErrorCode>\d{4})\. (?<TrailingErrorInfo>.+)$";
    /// <summary>
    /// Matches a timestamped winget CLI line reporting a caught std::exception, capturing the
    /// exception name and message; Multiline lets ^ and $ anchor at each line inside the whole file
    /// text.
    /// </summary>
    private const string _portableErrorPattern = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[CLI \] Caught std::exception: (?<exception>[\d\w\-_]+): (?<msg>.+)$";

    public InstallerLogHandler(IOptions<ManagedDeployOptions> options)
    {
        _options = options.Value;
 
        // Validate the configured log path and use fallback if needed.
        if (!Directory.Exists(_options.PathForInstallerLog))
        {
            SELogger.LogWarning($"Configured installer log path does not exist: {_options.PathForInstallerLog}");
            // CreateDirectory builds the nested temp path if needed and also succeeds when it
            // already exists.
            _baseLogPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ManagedDeploy", "InstallerLogs")).FullName;
            SELogger.LogInformation($"Created fallback installer log directory: {_baseLogPath}");
        }
        else
        {
            _baseLogPath = _options.PathForInstallerLog;
            SELogger.LogDebug($"Using configured installer log path: {_baseLogPath}");
        }
        SELogger.LogInformation($"Path for Logs: {_baseLogPath}");

        // Determine Winget log path (User or Machine context).
        _wingetLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _wingetLogPathSecondPart);
        // When the per-user folder is absent, the Windows-folder path is used without checking it;
        // ExtractErrorInfoForPortableInstall checks existence before reading.
        if (!Directory.Exists(_wingetLogPath))
        {
            _wingetLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), _wingetLogPathSecondPart);
        }

        // Clean up any existing installer log files from previous runs
        try
        {
            // Deletes every top-level file in the base directory, including a configured one;
            // subdirectories are left alone. A failed delete stops the loop, leaves the remaining
            // files, and skips the count message.
            var dirInfo = new DirectoryInfo(_baseLogPath);
            var files = dirInfo.EnumerateFiles().ToList();
            int fileCount = files.Count();
            foreach (var file in files)
            {
                file.Delete();
            }
            if (fileCount > 0)
            {
                SELogger.LogInformation($"Cleaned up {fileCount} existing installer log files from previous runs");
            }
        }
        catch (Exception ex)
        {
            SELogger.LogWarning($"Failed to clean up existing installer log files: {ex.GetType().Name} - {ex.Message}");
        }

        SELogger.LogInformation($"InstallerLogFileHandler initialized with base path: {_baseLogPath}");
    }

    public string CreateLogFilePath(WishlistWorkloadPackage target)
    {
        // For Action Install, PackageId Foo.Bar and no version this gives
        // "Install_Foo.Bar__<timestamp>.log"; the timestamp has one-second resolution, so two
        // calls for the same package and action within a second return the same path.
        string logFileName = $"{target.Action}_{target.PackageId}_{target.Version ?? ""}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
        string fullPath = Path.Combine(_baseLogPath, logFileName);

        SELogger.LogDebug($"Created installer log file path for {target.PackageId}: {logFileName}");
        return fullPath;
    }


    public List<string> ExtractErrorInformationsFromLog(DateTime startInst, DateTime endInstall, string logFilePath, PackageInstallerType logType, string packageId)
    {
        SELogger.LogDebug($"Extracting error information from {logType} log file: {Path.GetFileName(logFilePath)}");
        
        List<string> errorMessages = new List<string>();
        
        try
        {
            // Wix and Msi share the MSI log parser; Zip and Portable both read winget logs; other
            // types return an empty list.
            switch (logType)
            {
                case PackageInstallerType.Wix:
                case PackageInstallerType.Msi:
                    errorMessages = ExtractErrorInfoFromMSILog(logFilePath);
                    break;
                case PackageInstallerType.Zip:
                case PackageInstallerType.Portable:
                    errorMessages = ExtractErrorInfoForPortableInstall(startInst, endInstall);
                    break;
                case PackageInstallerType.Msix:
                    errorMessages = ExtractMSIXErrorInfoFromEventLog(startInst, endInstall, packageId);
                    break;
                default:
                    SELogger.LogDebug($"Error extraction not supported for installer type: {logType}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a parser is caught here, so callers always get a list back.
            SELogger.LogError($"Failed to extract error information from log file {logFilePath}: {ex.GetType().Name} - {ex.Message}");
        }

        return errorMessages;
    }

    private List<string> ExtractErrorInfoFromMSILog(string logFilePath)
    {
        SELogger.LogTrace("Extracting error information from MSI log");
        
        var errorInfo = new List<string>();

        if (!File.Exists(logFilePath))
        {
            SELogger.LogWarning($"MSI log file does not exist: {logFilePath}");
            return errorInfo;
        }

        try
        {
            SELogger.LogDebug($"Scanning MSI log file for error patterns: {Path.GetFileName(logFilePath)}");
            
            // The full matching lines are kept, not just the codes; ToList forces the lazy
            // ReadLines enumeration inside the try so read errors are caught.
            errorInfo = File.ReadLines(logFilePath)
                .Where(line => _msiErrorRegex.IsMatch(line))
                .ToList();

            if (errorInfo.Count > 0)
            {
                SELogger.LogDebug($"Found {errorInfo.Count} error pattern matches in MSI log");
                // Only the first three matches are written to the trace log, followed by "..."
                // when there are more.
                SELogger.LogTrace($"Error patterns found: {string.Join("; ", errorInfo.Take(3))}{(errorInfo.Count > 3 ? "..." : "")}");
            }

        }
        catch (Exception ex)
        {
            SELogger.LogError($"Failed to read MSI log file {logFilePath}: {ex.GetType().Name} - {ex.Message}");
        }

        return errorInfo;
    }

    private List<string> ExtractErrorInfoForPortableInstall(DateTime startInst, DateTime endInstall)
    {
        SELogger.LogTrace("Extracting error information from Winget log for portable");
        
        var errorInfo = new List<string>();

        if (!Directory.Exists(_wingetLogPath))
        {
            SELogger.LogWarning($"Directory with Winget logs does not exist: {_wingetLogPath}");
            return errorInfo;
        }

        // Keeps WingetCOM*.log files whose last write time falls inside the inclusive install
        // window, so a log touched after endInstall is skipped.
        var files = Directory.GetFiles(_wingetLogPath, $"{_wingetComLogFileNamePrefic}*.log")
        .Where(file =>
        {
            var fileInfo = new FileInfo(file);
            return fileInfo.LastWriteTime >= startInst && fileInfo.LastWriteTime <= endInstall;
        })
        .ToList();
        foreach (var file in files)
        {
            try
            {
                // FileShare.ReadWrite allows opening a log that winget may still hold open for
                // writing.
                using var sr = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var read = new StreamReader(sr);
                string content = read.ReadToEnd();

                // Extract error messages using regex
                var match = _portableErrorRegex.Match(content);
                // At most one entry is added per file, since only a single match is taken.
                if (match.Success)
                {
                    errorInfo.Add("Exception: " + match.Groups["exception"].Value + ", Message: " + match.Groups["msg"].Value);
                }
            }
            catch (Exception ex)
            {
                SELogger.LogError($"Failed to read Winget log file {file}: {ex.GetType().Name} - {ex.Message}");
            }
        }
        return errorInfo;
    }
    /// <summary>
    /// Extracts error information from event logs
    /// </summary>
    /// <param name="startInst">Start DateTime of the Installation</param>
    /// <param name="endInstall">End DateTime of the Installation</param>
    /// <param name="packageId">Id of the package</param>
    /// <returns>List of errors</returns>
    private List<string> ExtractMSIXErrorInfoFromEventLog(DateTime startInst, DateTime endInstall, string packageId)
    {
        SELogger.LogTrace($"Extracting error information from Event Log for MSIX package: {packageId}");
        
        var errorInfo = new List<string>();

        try
        {
            // Create an EventLogQuery for the Microsoft-Windows-AppxDeployment-Server/Operational log
            string query = $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime >= '{startInst.ToUniversalTime():o}' and @SystemTime <= '{endInstall.ToUniversalTime():o}']]]";
            EventLogQuery eventLogQuery = new EventLogQuery("Microsoft-Windows-AppxDeployment-Server/Operational", PathType.LogName, query);

            using EventLogReader eventLogReader = new EventLogReader(eventLogQuery);
            EventRecord eventRecord;

            // ReadEvent returns null once no further matching event remains.
            while ((eventRecord = eventLogReader.ReadEvent()) != null)
            {
                using (eventRecord)
                {
                    try
                    {
                        // Check if the event message contains references to our package ID
                        bool containsPackageReference = false;
                        
                        // Check all event properties for package ID
                        foreach (var property in eventRecord.Properties)
                        {
                            // Properties are checked first; the formatted description is only
                            // built when no property matches. The match is a case-insensitive
                            // substring test.
                            if (property.Value != null && 
                                property.Value.ToString().Contains(packageId, StringComparison.OrdinalIgnoreCase))
                            {
                                containsPackageReference = true;
                                break;
                            }
                        }

                        // If no package reference found in properties, check the formatted message
                        if (!containsPackageReference)
                        {
                            string formattedMessage = eventRecord.FormatDescription();
                            if (!string.IsNullOrEmpty(formattedMessage) && 
                                formattedMessage.Contains(packageId, StringComparison.OrdinalIgnoreCase))
                            {
                                containsPackageReference = true;
                            }
                        }

                        if (containsPackageReference)
                        {
                            // Entries read "EventID: <id>, Message: <description>".
                            string eventMessage = $"EventID: {eventRecord.Id}, Message: {eventRecord.FormatDescription()}";
                            errorInfo.Add(eventMessage);
                            
                            SELogger.LogDebug($"Found MSIX error event: {eventMessage}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A record that fails is skipped and reading continues with the next
                        // event.
                        SELogger.LogWarning($"Failed to process an event log entry: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SELogger.LogError($"Failed to read Event Logs: {ex.GetType().Name} - {ex.Message}");
        }

        return errorInfo;
    }
}
