/*
 * Downloads, checks and installs a set of software updates described in a transfer file, and
 * writes one JSON status record per update. PerformInstall loads the transfer file, which must be
 * version 1.6 or later, and derives the status file path. It then hands off to PerformMswInstall,
 * which walks the update entries in name order. For each entry the files are downloaded into a
 * per-identity folder, directly or through a file depot, and checked against SHA-1 checksums, or
 * files downloaded earlier are checked instead. The deploy scripts are then rewritten and the
 * bdsrun executable runs the uninstall command, if any, and then the install command. Results,
 * counters, the reboot flag and the info lines live in instance fields shared across calls without
 * any locking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.HelperRegistry;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Solrovio.BSTOL;
using Solrovio.BSTOL.Consts;
using Solrovio.BSTOL.DataTransfer;
using Solrovio.WELRATO.UtilityClasses;
using Solrovio.WELRATO.Workarounds;
using Solrovio.Core.Extensions;
using log4net;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

// ReSharper disable LoopCanBeConvertedToQuery

namespace Solrovio.WELRATO.Module
{
    /// <summary>
    /// Return codes produced here with ReturnCodeType.Internal: -2 dependency check not passed, -3
    /// download failure or target outside the folder, -4 install failed after an uninstall step, -5
    /// application must be closed (set through rewritten info.bds actions), -6 pre-downloaded file
    /// missing or outside the folder, -7 pre-downloaded file corrupt.
    /// </summary>
    public class InstallModule
    {
        /// <summary>
        /// Counts from the most recent PerformMswInstall. They are assigned only after the loop
        /// finishes, so an exception escaping the loop leaves the previous run's values in place.
        /// </summary>
        private int _lastMswUpdatesInstalled = 0;
        private int _lastMswUpdatesFailed = 0;
        /// <summary>
        /// Set by PerformInstall from the transfer file name. UpdateStatus uses only its directory,
        /// so it must be set before any status is written.
        /// </summary>
        private string _statusFile;
        /// <summary>
        /// Only ever assigned true, at the end of PerformMswInstall, and no shown code resets it.
        /// Once a run needs a reboot, this instance keeps reporting it.
        /// </summary>
        private bool _rebootRequired = false;
        /// <summary>
        /// Reset at the start of PerformInstall and set by DownloadFile whenever a download ends in
        /// failure.
        /// </summary>
        private bool _downloadError = false;
        private InstallModuleFactory _factory;
        /// <summary>
        /// Directory operations and some file-existence checks go through this proxy. Other file
        /// access in this class uses System.IO directly.
        /// </summary>
        private ISystemCallsProxy _systemCallsProxy;
        /// <summary>
        /// Holds human-readable lines plus one JSON status entry per update. It is cleared at the
        /// start of each PerformInstall.
        /// </summary>
        private readonly List<string> _lastInstallInfo = new List<string>();

        private static ILog _log = LogManager.GetLogger(typeof(InstallModule));
        /// <summary>
        /// Both patterns capture from 'jobParam.installDir.' (or 'jobParam.installPath.') up to the
        /// last closing brace in the value, ignoring case. ExtractInstallDirectoryReplacements
        /// shows a worked example.
        /// </summary>
        private static Regex _installDirectoryExpression = new Regex(".*?\\{(jobParam\\.installDir\\..*)\\}.*", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static Regex _installPathExpression = new Regex(".*?\\{(jobParam\\.installPath\\..*)\\}.*", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Marker text that PrepareInfoBds writes as RETURNMESSAGE into rewritten info.bds actions.
        /// GetErrorFromBdsErrorFile searches bdserror.txt for it to recognise the 'application must
        /// be closed' case.
        /// </summary>
        private static string _applicationNeedsToBeClosedErrorRecognizerString = "CDCC34EA9DAE4CA09E268A3A6CEB6795";
        /// <summary>
        /// Registry key and value name for the temporary value that wraps the bdsrun call when the
        /// dependency-check path allows execution. The 32-bit view of HKLM is used.
        /// </summary>
        private static string _skipInfoBdsExecutionRegKey = @"SOFTWARE\solrovio software AG\BMS\Client";
        private static string _skipInfoBdsExecutionRegValueName = @"ShutdownJobExecution";

        /// <summary>
        /// Injectable constructor; the parameterless one below creates the concrete factory and
        /// proxy. Both set a one-hour install timeout and a fourteen-day file depot retention time.
        /// </summary>
        public InstallModule(InstallModuleFactory factory,
                             ISystemCallsProxy systemCallsProxy)
        {
            this._factory = factory;
            this._systemCallsProxy = systemCallsProxy;
            this.TimeoutMswInstall = TimeSpan.FromHours(1);
            this.FileDepotRetentionTime = TimeSpan.FromDays(14);
        }

        public InstallModule()
        {
            this._factory = new InstallModuleFactory();
            this._systemCallsProxy = new SystemCallsProxy();
            this.TimeoutMswInstall = TimeSpan.FromHours(1);
            this.FileDepotRetentionTime = TimeSpan.FromDays(14);
        }

        /// <summary>
        /// Passed to bdsrun as the execution timeout for each uninstall and install command.
        /// </summary>
        public TimeSpan TimeoutMswInstall { get; set; }

        /// <summary>
        /// Names the subfolder next to StatusFile that receives the per-update JSON status files.
        /// It must be set before installing, because Path.Combine rejects null.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// When true, a failed update's download folder is deleted. If SoftwareDownloadPath is set,
        /// that folder is the one shared by every update.
        /// </summary>
        public bool ClearDownloadedFilesOnError { get; set; }

        public string StatusFile
        {
            get { return this._statusFile; }
            private set { this._statusFile = value; }
        }

        /// <summary>
        /// When set, files are first requested from this depot, with DownloadRoute as the path and
        /// Signature as the Authorization header. When empty, files come directly from their own
        /// URLs.
        /// </summary>
        public string FileDepotUrl { get; set; }

        public string DownloadRoute { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// If set, every update uses this folder instead of its per-identity folder under
        /// GetMainDirName.
        /// </summary>
        public string SoftwareDownloadPath { get; set; }

        public TimeSpan FileDepotRetentionTime { get; set; }

        /// <summary>
        /// Only matters with a depot configured: the original URLs are tried as well after both
        /// depot attempts fail.
        /// </summary>
        public bool UseFileDepotFallback { get; set; }

        public int MswUpdatesSucceeded
        {
            get { return this._lastMswUpdatesInstalled; }
        }

        public bool DownloadError
        {
            get { return this._downloadError; }
        }

        public virtual int MswUpdatesFailed
        {
            get { return this._lastMswUpdatesFailed; }
        }

        /// <summary>
        /// Returns a new array, so callers hold a snapshot that later runs don't change.
        /// </summary>
        public string[] LastInstallInfo
        {
            get { return this._lastInstallInfo.ToArray(); }
        }

        public virtual bool RebootRequired
        {
            get { return _rebootRequired; }
        }

        /// <summary>
        /// Root folder for update downloads under CommonApplicationData, for example
        /// C:\ProgramData\QuaneVex3\patchdownload.
        /// </summary>
        public static string GetMainDirName()
        {
            string commonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonDataFolder, "QuaneVex3", @"patchdownload");
        }

        /// <summary>
        /// Reads only the update identities, without downloading or installing. It throws just as
        /// PerformInstall does when the transfer file version is below 1.6.
        /// </summary>
        public List<string> GetIDsFromInstallFile(string fileName)
        {
            var installFile = GetInstallFile(fileName);
            List<MswInstallationInformation> lstSwInfos = GetMswInstallationList(installFile);
            var resultList = new List<string>();
            resultList.AddRange(lstSwInfos.Select(x => x.Identity));

            return resultList;
        }

        /// <summary>
        /// Deletes recursively, with up to five attempts. After failing attempt i it waits i
        /// seconds, so the waits are 1, 2, 3 and 4 s (10 s in total) before it gives up and returns
        /// false. A missing directory counts as success.
        /// </summary>
        public bool DeleteDirectory(string dir)
        {
            for (int i = 1; i <= 5; i++)
            {
                try
                {
                    _systemCallsProxy.Directory_Delete(dir, true);
                    _log.Debug($"Directory '{dir}' was deleted");
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    _log.Debug($"Directory '{dir}' was not deleted because it was not found");
                    return true;

                }
                catch (Exception ex)
                {
                    if (i == 5)
                    {
                        _log.Warn("Couldn't delete directory on last attempt: " + dir + " -> " + ex.Message);
                        return false;
                    }

                    _log.Warn($"Couldn't delete file: {dir} -> {ex.Message}. [Try {i}/5]");
                    Thread.Sleep(1000 * i);
                }
            }

            return true;
        }

        /// <summary>
        /// Entry point. It resets per-run state, records which download route is used, validates
        /// the transfer file, clears any old status file and runs all updates. Any exception from
        /// the update loop, including DownloadModuleException, is wrapped in
        /// InstallModuleException.
        /// </summary>
        public void PerformInstall(string fileName, TransferCommand currentCommand)
        {
            using (_log.Method(nameof(PerformInstall)))
            {
                // Only the info lines and the download flag are reset here. The update counters
                // are overwritten at the end of the loop, and the reboot flag is not reset.
                this._lastInstallInfo.Clear();
                this._downloadError = false;

                if (string.IsNullOrEmpty(this.FileDepotUrl))
                {
                    this._lastInstallInfo.Add("No file depot specified - using direct download");
                }
                else
                {
                    this._lastInstallInfo.Add($"Using file depot '{this.FileDepotUrl}'; retention time={this.FileDepotRetentionTime}; fallback={UseFileDepotFallback}");
                }

                ITransferFile installFile = GetInstallFile(fileName);

                // The folder of the running assembly becomes programPath, where both bdsrun and
                // unzip.exe are looked up.
                var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Must come before PerformMswInstall, because UpdateStatus derives the status
                // folder from StatusFile.
                StatusFile = GetStatusFileName(fileName);
                try
                {
                    PerformMswInstall(basePath, installFile, currentCommand);
                }
                catch (Exception exc)
                {
                    throw new InstallModuleException(exc);
                }
            }
        }

        /// <summary>
        /// Downloads one file to targetFileName and checks its base64 SHA-1 checksum. An existing
        /// file with a matching hash is kept without any network access. Attempts are built as a
        /// list (depot and/or direct URL, each tried twice) and stop at the first file that passes
        /// the check. Any failure inside the try block becomes a -3 result instead of an exception.
        /// </summary>
        protected virtual ExternalProcessResult DownloadFile(string url, string targetFileName, string checkSum, 
            string fileDepotUrl, string downloadRoute, string signature, TimeSpan fileDepotRetentionTime, bool useFileDepotFallback)
        {
            using (_log.Method("DownloadFile(" + url + ")"))
            {
                string targetDirectory = Path.GetDirectoryName(targetFileName);
                if (!_systemCallsProxy.Directory_Exists(targetDirectory))
                {
                    _systemCallsProxy.Directory_CreateDirectory(targetDirectory);
                }
                else
                {
                    // CheckHash deletes a file whose checksum differs, so a stale or partial file
                    // is removed here before the new download.
                    if (File.Exists(targetFileName) && CheckHash(targetFileName, checkSum))
                    {
                        _log.DebugFormat("Not downloading because it already exists (URL '{0}' to local file '{1}')", url, targetFileName);
                        return new ExternalProcessResult { Success = true }; // Skip download but return success.
                    }
                }

                try
                {
                    string originalUrl = url;
                    var attempts = new List<DownloadAttemptDefinition>();
                    if (!string.IsNullOrEmpty(fileDepotUrl))
                    {
                        // Builds the depot request: the route replaces the path, the original URL
                        // is sent base64-encoded from UTF-8, maxAgeMs carries the retention time
                        // and fileName the target's name. With the default fourteen days, maxAgeMs
                        // is 14 × 86 400 000 = 1 209 600 000.
                        var urlBuilder = new UriBuilder(fileDepotUrl) { Path = downloadRoute };
                        NameValueCollection parameters = new NameValueCollection();                        
                        parameters.Add("url", Convert.ToBase64String(Encoding.UTF8.GetBytes(url)));
                        parameters.Add("maxAgeMs", Convert.ToInt64(fileDepotRetentionTime.TotalMilliseconds).ToString());
                        parameters.Add("fileName", Path.GetFileName(targetFileName));
                        urlBuilder.Query = parameters.ToQueryString(false);

                        // From here on, url holds the depot address. Both the Authorization check
                        // below and the failure message use this value.
                        url = urlBuilder.Uri.ToString();

                        _log.DebugFormat("Using file depot for download: '{0}'", url);

                        attempts.Add(new DownloadAttemptDefinition { Url = url, WaitDuration = TimeSpan.FromSeconds(0) });
                        attempts.Add(new DownloadAttemptDefinition { Url = url, WaitDuration = TimeSpan.FromSeconds(10) });
                    }
                    // Direct attempts are added when there is no depot or fallback is enabled. The
                    // list therefore holds two or four entries and is never empty.
                    if (string.IsNullOrEmpty(fileDepotUrl) || useFileDepotFallback)
                    {
                        attempts.Add(new DownloadAttemptDefinition { Url = originalUrl, WaitDuration = TimeSpan.FromSeconds(0) });
                        attempts.Add(new DownloadAttemptDefinition { Url = originalUrl, WaitDuration = TimeSpan.FromSeconds(10) });
                    }
                    var results = new List<DownloadAttemptResult>();
                    using (var wc = new WebClient())
                    {
                        int attempt = 0;
                        foreach (var attempt_entry in attempts)
                        {
                            // The wait comes before each attempt. The first try of a URL starts at
                            // once, and the retry of the same URL starts ten seconds after the
                            // previous attempt.
                            Thread.Sleep(attempt_entry.WaitDuration);
                            // The signature is sent as the Authorization header only on attempts
                            // against the file depot.
                            wc.Headers.Remove(HttpRequestHeader.Authorization);
                            if (!string.IsNullOrWhiteSpace(signature) && !string.IsNullOrEmpty(fileDepotUrl) && attempt_entry.Url == url)
                            {
                                wc.Headers.Add(HttpRequestHeader.Authorization, signature);
                            }
                            _log.DebugFormat($"Download attempt [{++attempt}/{attempts.Count}]: '{attempt_entry.Url}' -> '{targetFileName}'");
                            try
                            {
                                // WebClient writes straight to targetFileName. Existence and
                                // checksum are checked afterwards, and a failed checksum deletes
                                // the file through CheckHash.
                                wc.DownloadFile(attempt_entry.Url, targetFileName);
                            }
                            catch (Exception ex)
                            {
                                results.Add(new DownloadAttemptResult { Success = false, Exception = ex });
                                continue;
                            }
                            if (!File.Exists(targetFileName))
                            {
                                results.Add(new DownloadAttemptResult { Success = false, Exception = new InvalidOperationException($"Failed to download '{targetFileName}' from '{attempt_entry.Url}'.") });
                            }
                            else if (!CheckHash(targetFileName, checkSum))
                            {
                                results.Add(new DownloadAttemptResult { Success = false, Exception = new InvalidOperationException($"Discrepancy in checksum of '{targetFileName}' found after downloading from {attempt_entry.Url}.") });
                            }
                            else
                            {
                                results.Add(new DownloadAttemptResult { Success = true, Exception = null });
                                break;
                            }
                        }
                    }
                    // results has at least one entry because attempts is never empty. The loop
                    // breaks on success, so a failed last entry means every attempt failed, and
                    // the first attempt's exception is the one reported.
                    if (!results.Last().Success)
                    {
                        throw results.First().Exception;
                    }
                }
                catch (Exception ex)
                {
                    // Every exception raised inside the try ends here, whether from WebClient or
                    // from the checks. The error flag is set and a -3 Internal result is returned.
                    string errorMessage = $"{ex.GetType().Name}: {ex.Message}";

                    _log.WarnFormat("Download failure - " + errorMessage + "\nURL: '" + url + "'");
                    _downloadError = true;

                    // Put stack traces into the logfile to meet changed requirements of welraTo-1049.
                    if (_log.IsDebugEnabled)
                    {
                        var stackTrace = new StringBuilder();
                        stackTrace.AppendLine(ex.StackTrace);
                        if (ex.InnerException != null)
                        {
                            stackTrace.AppendLine(ex.InnerException.ToString());
                            stackTrace.AppendLine(ex.InnerException.StackTrace);
                        }

                        _log.Debug(stackTrace.ToString());
                    }

                    return new ExternalProcessResult { 
                        Success = false, 
                        ReturnCode = -3, 
                        ReturnCodeType = ReturnCodeType.Internal, 
                        Message = "Download of file '" + url + "' failed - " + errorMessage
                    };
                }
            }

            return new ExternalProcessResult { Success = true };
        }

        /// <summary>
        /// Compares the file's SHA-1 with checkSum, which must be base64 (Convert.FromBase64String
        /// throws otherwise). On a mismatch the file is deleted before false is returned, so every
        /// caller that checks a hash also removes a bad file.
        /// </summary>
        protected virtual bool CheckHash(string targetFileName, string checkSum)
        {
            using (SHA1Managed sha = new SHA1Managed())
            {
                byte[] correctChecksum = Convert.FromBase64String(checkSum);

                byte[] hashValue;
                using (var fs = File.OpenRead(targetFileName))
                {
                    hashValue = sha.ComputeHash(fs);
                }

                if (!(correctChecksum.SequenceEqual(hashValue)))
                {
                    _log.InfoFormat("Checksum failed for file '{0}' (Expected: '{1}' Actual: '{2}')", targetFileName, checkSum, Convert.ToBase64String(hashValue));
                    File.Delete(targetFileName);

                    return false; // Checksum failed.
                }

                _log.DebugFormat("Checksum successfully validated for file '{0}'", targetFileName);

                return true; // Checksum succeeded.
            }
        }

        /// <summary>
        /// Used for InstallOnly, without any download. It reports -6 when the file is missing and
        /// -7 when its checksum differs; the corrupt file has then already been deleted by
        /// CheckHash.
        /// </summary>
        protected virtual ExternalProcessResult CheckPreDownloadedFile(string targetFileName, string checkSum)
        {
            if (!_systemCallsProxy.File_Exists(targetFileName))
            {
                _log.Info("  >> CheckPreDownloadedFiles failed because a file does not exist '" + targetFileName + "'");
                return new ExternalProcessResult
                {
                    Success = false,
                    ReturnCode = -6,
                    ReturnCodeType = ReturnCodeType.Internal,
                    Message = "File does not exist '" + targetFileName + "'"
                };
            }

            if (!CheckHash(targetFileName, checkSum))
            {
                _log.Info("  >> CheckPreDownloadedFiles failed because a file was corrupt '" + targetFileName + "'");
                return new ExternalProcessResult
                {
                    Success = false,
                    ReturnCode = -7,
                    ReturnCodeType = ReturnCodeType.Internal,
                    Message = "Previously downloaded file is corrupt '" + targetFileName + "'"
                };
            }

            return new ExternalProcessResult { Success = true };
        }

        /// <summary>
        /// DownloadOnly downloads without installing, InstallOnly installs from files already
        /// present, and DownloadAndInstall does both.
        /// </summary>
        private static bool ShouldDownload(TransferCommand currentCommand)
        {
            return currentCommand == TransferCommand.DownloadAndInstall || currentCommand == TransferCommand.DownloadOnly;
        }

        private static bool ShouldInstall(TransferCommand currentCommand)
        {
            return currentCommand == TransferCommand.DownloadAndInstall || currentCommand == TransferCommand.InstallOnly;
        }

        /// <summary>
        /// Example: 'C:\jobs\abc.xml' gives 'C:\jobs\abc.status'. A leftover file with that name
        /// from an earlier run is deleted.
        /// </summary>
        private static string GetStatusFileName(string fileName)
        {
            using (_log.Method(nameof(GetStatusFileName)))
            {
                var statusFileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".status");
                if (File.Exists(statusFileName))
                {
                    _log.DebugFormat(@"Delete relic status file '{0}'", statusFileName);
                    File.Delete(statusFileName);
                }

                return statusFileName;
            }
        }

        /// <summary>
        /// Only entries whose names start with 'InstallMswUpdate_' count as updates. They are
        /// sorted by name with the default string comparer, which fixes both the install order and
        /// the numbering in status files.
        /// </summary>
        private static List<MswInstallationInformation> GetMswInstallationList(ITransferFile installFile)
        {
            using (_log.Method(nameof(GetMswInstallationList)))
            {
                var resultList = new List<MswInstallationInformation>();
                var installFileNames = installFile.GetFileNames();
                foreach (var fileName in installFileNames.OrderBy(s => s))
                {
                    if (fileName.StartsWith("InstallMswUpdate_"))
                    {
                        MswInstallationInformation mswInfo = DataUtil.Deserialize<MswInstallationInformation>(installFile.GetFile(fileName));

                        resultList.Add(mswInfo);
                    }
                }

                return resultList;
            }
        }

        /// <summary>
        /// Writes vars.ini into basePath (the update folder) with a [BMSVars] section, encoded as
        /// ISO-8859-1. Base variables come first, then one empty entry per install-directory
        /// string, then custom variables, which override base values with the same key; a null
        /// custom value becomes empty. Example line: 'software.version=2.1'. Dictionary.Add throws
        /// if an install-directory string repeats or equals a base key.
        /// </summary>
        private static string CreateVarsFile(string basePath, MswInstallationInformation mswInfo, List<string> appendToVariables)
        {
            using (_log.Method(nameof(CreateVarsFile)))
            {
                var variableDictionary = new Dictionary<string, string>
                                             {
                                                 {"DIP", basePath},
                                                 {"Software.Name", mswInfo.SoftwareName},
                                                 {"software.version", mswInfo.SoftwareVersion},
                                                 {"installPath", string.Empty}, // will be overwritten by script
                                                 {"InstallDir", string.Empty}, // will be overwritten by script
                                                 {"LCID", SystemUtils.GetLCID()}
                                             };
                foreach (var extraVariable in appendToVariables)
                {
                    variableDictionary.Add(extraVariable, string.Empty);
                }

                foreach (var entry in mswInfo.CustomVariables)
                {
                    variableDictionary[entry.Key] = entry.Value ?? string.Empty;
                }

                var content = new StringBuilder();
                content.AppendLine(@"[BMSVars]");
                foreach (var entry in variableDictionary)
                {
                    content.Append(entry.Key).Append('=').AppendLine(entry.Value);
                }

                var targetFileName = Path.Combine(basePath, "vars.ini");
                _log.DebugFormat("'{0}'{1}{2}", targetFileName, Environment.NewLine, content);
                File.Delete(targetFileName);
                File.WriteAllText(targetFileName, content.ToString(), Encoding.GetEncoding("ISO-8859-1"));

                return targetFileName;
            }
        }

        /// <summary>
        /// Collects, from SetVar actions, the "jobParam.installDir.X=" or "jobParam.installPath.X="
        /// entries that CreateVarsFile declares empty. Throws if the script has no
        /// solrovioDeployScript or ACTIONS element.
        /// </summary>
        private static List<string> ExtractInstallDirectoryReplacements(XmlNode dataRoot)
        {
            using (_log.Method(nameof(ExtractInstallDirectoryReplacements)))
            {
                var resultList = new List<string>();
                var actionsOfUpdate = NamedChild(NamedChild(dataRoot, @"solrovioDeployScript"), @"ACTIONS");

                foreach (var action in actionsOfUpdate.OfType<XmlNode>())
                {
                    if (AttributeValue(action, @"TYPE") == @"SetVar")
                    {
                        var setVarData = NamedChild(action, @"DATA");
                        // A VALUE element without text gives an empty string, which matches
                        // neither pattern and adds no entry.
                        var varValue = NamedChild(setVarData, @"VALUE")?.FirstChild?.Value ?? string.Empty;

                        // Example: the value 'C:\{jobParam.installDir.App}\bin' matches, and
                        // Replace swaps the whole match for group 1 plus '=', giving
                        // 'jobParam.installDir.App='. The installDir pattern is tested first, so
                        // it wins when a value could match both patterns.
                        if (_installDirectoryExpression.IsMatch(varValue))
                        {
                            resultList.Add(_installDirectoryExpression.Replace(varValue, @"$1="));
                        }
                        else if (_installPathExpression.IsMatch(varValue))
                        {
                            resultList.Add(_installPathExpression.Replace(varValue, @"$1="));
                        }
                    }
                }

                resultList.ForEach(s => _log.Debug(@"InstallDirectoryEntry: '" + s + @"'"));

                return resultList;
            }
        }

        private static void ExchangeUnzipCommands(string programPath, XmlNode dataRoot)
        {
            using (_log.Method(nameof(ExchangeUnzipCommands)))
            {
                var resultList = new List<string>();
                var actionsOfUpdate = NamedChild(NamedChild(dataRoot, @"solrovioDeployScript"), @"ACTIONS");
                // Quotes around programPath are stripped before unzip.exe is appended.
                var unzipExe = Path.Combine(programPath.Trim(ArrayConsts.DoubleQuotes), @"unzip.exe");

                foreach (var action in actionsOfUpdate.OfType<XmlNode>())
                {
                    if (AttributeValue(action, @"TYPE") == @"Unzip")
                    {
                        var data = NamedChild(action, @"DATA");
                        var filename = NamedChildValue(data, @"FILENAME");
                        var target = NamedChildValue(data, @"TARGET");

                        // The TYPE attribute is known to exist here, because AttributeValue has
                        // just matched it ignoring case.
                        action.Attributes.OfType<XmlAttribute>()
                            .First(a => a.Name.Equals("type", StringComparison.OrdinalIgnoreCase))
                            .Value = @"LaunchProcess";

                        // RemoveAll drops all children and attributes of DATA. The FILENAME and
                        // TARGET values were read just before this.
                        data.RemoveAll();
                        var elem = actionsOfUpdate.OwnerDocument.CreateElement("COMMAND");
                        elem.InnerText = @"cmd.exe";
                        data.AppendChild(elem);

                        elem = actionsOfUpdate.OwnerDocument.CreateElement("PARAM");
                        elem.InnerText = @"/C mkdir """ + target + @""" & cd /d """ + target + @""" && """ + unzipExe + @""" -o """ + filename + @"""";
                        data.AppendChild(elem);

                        elem = actionsOfUpdate.OwnerDocument.CreateElement("RETURNCODES");
                        elem.InnerText = @"0";
                        data.AppendChild(elem);

                        elem = actionsOfUpdate.OwnerDocument.CreateElement("VARNAME");
                        data.AppendChild(elem);

                        elem = actionsOfUpdate.OwnerDocument.CreateElement("PIDVARNAME");
                        data.AppendChild(elem);

                        elem = actionsOfUpdate.OwnerDocument.CreateElement("OPTIONS");
                        elem.InnerText = @"1";
                        data.AppendChild(elem);
                    }
                }
            }
        }

        /// <summary>
        /// Combines and resolves both paths, then requires the result to lie strictly below
        /// baseDir; the comparison ignores case. Example: base 'C:\d' and '..\x' resolve to 'C:\x',
        /// which fails, and the trailing separator in the prefix also rejects a sibling such as
        /// 'C:\dx'. A rooted relativeName replaces the base in Path.Combine, and '.' resolves to
        /// the base itself, which also fails.
        /// </summary>
        private static bool TryCombineInsideDirectory(string baseDir, string relativeName, out string combined)
        {
            combined = Path.Combine(baseDir, relativeName);
            string basePath = Path.GetFullPath(baseDir);
            string fullPath = Path.GetFullPath(combined);
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive lookup of the first child with that name. Enumerable.First throws
        /// InvalidOperationException when there is none, so a missing element aborts the caller.
        /// </summary>
        private static XmlNode NamedChild(XmlNode self, string name)
        {
            return self.ChildNodes.OfType<XmlNode>()
                .First(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static string NamedChildValue(XmlNode self, string name)
        {
            return NamedChild(self, name)?.FirstChild?.Value ?? string.Empty;
        }

        /// <summary>
        /// Returns empty for nodes without attributes and for a missing attribute. Documents are
        /// loaded with PreserveWhitespace, so whitespace nodes reach here and never match an action
        /// type.
        /// </summary>
        private static string AttributeValue(XmlNode self, string attributeName)
        {
            if (self.Attributes == null)
            {
                return string.Empty;
            }

            var attribute = self.Attributes.OfType<XmlAttribute>()
                .FirstOrDefault(a => attributeName.Equals(a.Name, StringComparison.OrdinalIgnoreCase));

            if (attribute != null)
            {
                return attribute.Value ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Changes an existing attribute only; a missing attribute stays absent.
        /// </summary>
        private static void SetAttributeValue(XmlNode self, string attributeName, string value)
        {
            var attribute = self.Attributes.OfType<XmlAttribute>()
                .FirstOrDefault(a => attributeName.Equals(a.Name, StringComparison.OrdinalIgnoreCase));

            if (attribute != null)
            {
                attribute.Value = value;
            }
        }

        /// <summary>
        /// Overwrites the script in place, encoded as ISO-8859-1 and indented, with newlines inside
        /// text left unchanged.
        /// </summary>
        private static void WriteBdsToFile(string fileName, XmlDocument xml)
        {
            using (_log.Method(nameof(WriteBdsToFile)))
            {
                _log.DebugFormat(@"Write BDS file '{0}'", fileName);
                var writerSettings = new XmlWriterSettings
                {
                    Encoding = Encoding.GetEncoding("ISO-8859-1"),
                    Indent = true,
                    NewLineHandling = NewLineHandling.None
                };
                using (var writer = XmlWriter.Create(fileName, writerSettings))
                {
                    xml.Save(writer);
                }
            }
        }

        /// <summary>
        /// Recognises the German and English bdsrun messages for a rejected msiexec return code and
        /// extracts the four-digit number. Example: '...The return code [#1603] is invalid (Step:
        /// Start external process [msiexec.exe ...' yields 1603. int.Parse cannot fail, because the
        /// group is exactly four digits.
        /// </summary>
        private static bool ParseMsiErrorFromBdsError(string bdsError, out int msiError)
        {
            msiError = 0;

            var regexPattern = new List<string>
            {
                @"Die Ausführung des solrovio Deploy Scripts schlug fehl: Der zurückgegebene Returncode \[#([0-9]{4})\] ist nicht gültig \(Schritt: Externen Prozess \[msiexec\.exe ",
                @"Execution of solrovio Deploy Scripts failed: The return code \[#([0-9]{4})\] is invalid \(Step: Start external process \[msiexec.exe "
            };

            foreach (var pattern in regexPattern)
            {
                var match = System.Text.RegularExpressions.Regex.Match(bdsError, pattern);
                if (match.Success)
                {
                    msiError = int.Parse(match.Groups[1].Value);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refines a bdsrun result from bdserror.txt, which is read with the system default
        /// encoding. Three cases are tried in order. An msiexec return code replaces the code, the
        /// type and the message. Otherwise, a -5 result whose text contains the info.bds marker
        /// gets a fixed 'close the application' message. Otherwise, a user-defined script message
        /// replaces only the message. Nothing changes if the file is absent or no case matches.
        /// </summary>
        private static void GetErrorFromBdsErrorFile(string errorFilename, ExternalProcessResult result)
        {
            if (!System.IO.File.Exists(errorFilename)) return;

            string bdsError = System.IO.File.ReadAllText(errorFilename, System.Text.Encoding.Default);

            if (ParseMsiErrorFromBdsError(bdsError, out int msiError))
            {
                _log.Info($"Overwrote error code {result.ReturnCode} with MSI error code {msiError} from bdsrun error message \"{bdsError}\"");
                result.ReturnCodeType = ReturnCodeType.MSI;
                result.ReturnCode = msiError;
                result.Message = bdsError;
            }
            else if (result.ReturnCode == -5 && ParseApplicationNeedsToBeClosedErrorFromBdsError(bdsError))
            {
                _log.Info("Update failed, because the application to be updated is currently being executed.");
                result.ReturnCodeType = ReturnCodeType.Internal;
                result.ReturnCode = -5;
                result.Message = "The application needs to be closed before attempting to update.";
            }
            else if (ParseScriptEndedUserdefinedMessage(bdsError, out string userDefinedMessage))
            {
                _log.Info("Overwrote the error message, because a userdefined error message was provided inside the executed bds.");
                result.Message = userDefinedMessage;
            }
        }

        /// <summary>
        /// The capture class matches any character, line breaks included, so everything after the
        /// prefix becomes the message. An empty capture returns false, and the first pattern that
        /// matches decides the outcome even then.
        /// </summary>
        private static bool ParseScriptEndedUserdefinedMessage(string bdsError, out string message)
        {
            message = @"";

            var regexPattern = new List<string>
            {
                @"Skript benutzerdefiniert beendet: ([\d\D\w\W\s\S]*)",
                @"Script ended user defined: ([\d\D\w\W\s\S]*)"
            };

            foreach (var pattern in regexPattern)
            {
                var match = System.Text.RegularExpressions.Regex.Match(bdsError, pattern);
                if (match.Success)
                {
                    message = match.Groups[1].Value;

                    if (!string.IsNullOrEmpty(message))
                    {
                        return true;
                    }
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests whether the marker text placed by PrepareInfoBds appears anywhere in the error
        /// text.
        /// </summary>
        private static bool ParseApplicationNeedsToBeClosedErrorFromBdsError(string bdsError)
        {
            var match = Regex.Match(bdsError, _applicationNeedsToBeClosedErrorRecognizerString);

            if (match.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A StringWriter whose Encoding property reports ISO-8859-1, so an XmlWriter writing
        /// through it declares that encoding. WriteAllText flushes and saves the buffered text in
        /// the same encoding.
        /// </summary>
        private sealed class ISOStringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.GetEncoding("ISO-8859-1"); }
            }

            public void WriteAllText(string targetFilename)
            {
                this.Flush();
                File.WriteAllText(targetFilename, this.ToString(), Encoding.GetEncoding("ISO-8859-1"));
            }
        }

        /// <summary>
        /// One planned download: the URL and how long to wait before trying it.
        /// </summary>
        private class DownloadAttemptDefinition
        {
            public string Url { get; set; }

            public TimeSpan WaitDuration { get; set; }
        }

        /// <summary>
        /// Outcome of one attempt. Exception is null only on success.
        /// </summary>
        private class DownloadAttemptResult
        {
            public bool Success { get; set; }

            public Exception Exception { get; set; }
        }

        /// <summary>
        /// Downloads the files of one update into dirName in list order and stops at the first
        /// failure. Files already present with a matching checksum are skipped. A target name that
        /// resolves outside dirName returns -3 before anything is fetched for it. The returned
        /// result is that of the last download performed, or the initial success when every file
        /// was skipped.
        /// </summary>
        private ExternalProcessResult DownloadFileEntries(MswInstallationInformation mswEntry, string dirName, 
            string fileDepotUrl, string downloadRoute, string signature, TimeSpan fileDepotRetentionTime, bool useFileDepotFallback)
        {
            using (_log.Method(nameof(DownloadFileEntries)))
            {
                if (!_systemCallsProxy.Directory_Exists(dirName))
                {
                    _systemCallsProxy.Directory_CreateDirectory(dirName);
                }

                var result = new ExternalProcessResult { Success = true };
                int currentDownload = 0;
                foreach (var file in mswEntry.Files)
                {
                    currentDownload++;

                    string targetFileName;
                    if (!TryCombineInsideDirectory(dirName, file.RelativeTargetName, out targetFileName))
                    {
                        _log.Warn($"{mswEntry.Description}: target file name '{file.RelativeTargetName}' lies outside of '{dirName}'.");
                        return new ExternalProcessResult
                        {
                            Success = false,
                            ReturnCode = -3,
                            ReturnCodeType = ReturnCodeType.Internal,
                            Message = "Invalid target file name '" + file.RelativeTargetName + "'"
                        };
                    }

                    // Holds the folder that will contain the target; it is created below when
                    // missing.
                    string sourceFileName = Path.Combine(dirName, Path.GetDirectoryName(file.RelativeTargetName));

                    bool doDownloadFile = true;
                    // CheckHash deletes a mismatching file, so the download below starts without a
                    // stale target.
                    if (_systemCallsProxy.File_Exists(targetFileName))
                    {
                        if (CheckHash(targetFileName, file.Checksum))
                        {
                            doDownloadFile = false;
                            _log.Info(string.Format("  >> not downloading because it already exists <{0:00}/{1:00}> '{2}'", currentDownload, mswEntry.Files.Count, Path.GetFileName(targetFileName)));
                        }
                    }

                    if (doDownloadFile)
                    {
                        if (!_systemCallsProxy.Directory_Exists(sourceFileName))
                        {
                            _log.DebugFormat("Create directory '{0}'", sourceFileName);
                            _systemCallsProxy.Directory_CreateDirectory(sourceFileName);
                        }

                        _log.Info(string.Format("  >> download <{0:00}/{1:00}> '{2}'", currentDownload, mswEntry.Files.Count, Path.GetFileName(targetFileName)));
                        result = DownloadFile(file.DownloadUrl, targetFileName, file.Checksum, 
                            fileDepotUrl, downloadRoute, signature, fileDepotRetentionTime, useFileDepotFallback);
                    }

                    // result changes only when a download ran, so a skipped file keeps the
                    // previous success.
                    if (!result.Success)
                    {
                        _log.Warn($"{mswEntry.Description}: download <{currentDownload:00}/{mswEntry.Files.Count:00}> of MSW update file '{Path.GetFileName(targetFileName)}' failed.");
                        return result;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Checks every file of the update without downloading. The first missing, corrupt or
        /// out-of-folder file decides the result (-6 or -7).
        /// </summary>
        private ExternalProcessResult CheckPreDownloadedFiles(MswInstallationInformation mswEntry, string dirName)
        {
            using (_log.Method(nameof(CheckPreDownloadedFiles)))
            {
                foreach (var file in mswEntry.Files)
                {
                    string targetFileName;
                    if (!TryCombineInsideDirectory(dirName, file.RelativeTargetName, out targetFileName))
                    {
                        _log.Info("  >> CheckPreDownloadedFiles failed because a file name lies outside of the directory '" + file.RelativeTargetName + "'");
                        return new ExternalProcessResult
                        {
                            Success = false,
                            ReturnCode = -6,
                            ReturnCodeType = ReturnCodeType.Internal,
                            Message = "Invalid target file name '" + file.RelativeTargetName + "'"
                        };
                    }

                    var result = CheckPreDownloadedFile(targetFileName, file.Checksum);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return new ExternalProcessResult { Success = true };
            }
        }

        /// <summary>
        /// Runs the update's uninstall command, if any, and then its install command through
        /// bdsrun, each via executeCommand. A failed uninstall skips the install, and its own
        /// result is returned. An install that fails after an uninstall is wrapped as -4, with the
        /// original result in InnerResult.
        /// </summary>
        protected virtual ExternalProcessResult PrepareAndExecuteBds(TimeSpan executionTimeout, string programPath, MswInstallationInformation mswEntry, string dirName)
        {
            using (_log.Method(nameof(PrepareAndExecuteBds)))
            {
                string programFile = Path.Combine(programPath, FileConsts.BBSRunExecutableFileName);
                ExternalProcessResult actionResult = null;

                // For one command file (a script path relative to dirName), the steps are: parse
                // it, write vars.ini, remove an old error file, and rewrite info.bds, vars.ini and
                // the Unzip actions of every .bds under dirName. Then bdsrun starts with /Script,
                // /Vars and /ErrorFile. Order matters: install-directory entries are read from the
                // command script before the .bds loop reuses and overwrites the same document.
                Func<string, ExternalProcessResult> executeCommand = cmd =>
                {
                    var xmlSourceFilename = Path.Combine(dirName, cmd);

                    // Read XML
                    var document = new XmlDocument() {PreserveWhitespace = true};
                    using (var sr = new StreamReader(xmlSourceFilename))
                    {
                        // A null XmlResolver keeps external references in the script from being
                        // resolved while loading.
                        using (var reader = XmlReader.Create(sr, new XmlReaderSettings { XmlResolver = null }))
                        {
                            document.Load(reader);
                            reader.Close();
                            sr.Close();
                        }
                    }
                    var installDirReplacements = ExtractInstallDirectoryReplacements(document);
                    var varsFile = CreateVarsFile(dirName, mswEntry, installDirReplacements);

                    // bdsrun writes its errors to this file. One left from an earlier run is
                    // deleted so that GetErrorFromBdsErrorFile reads only this run's messages.
                    var sErr = Path.Combine(dirName, "bdserror.txt");
                    if (File.Exists(sErr))
                    {
                        _log.DebugFormat(@"Delete relic bdsrun.exe error file '{0}'", sErr);
                        File.Delete(sErr);
                    }

                    // Prepare the info.bds files in the directory
                    PrepareInfoBds(dirName);
                    // Prepare the vars.ini to not reset the Windows Explorer
                    PrepareVarsIni(dirName);

                    // Every dependency_check.bds under dirName is passed in. The returned flag
                    // decides whether bdsrun runs at all (true) or the command fails with -2
                    // (false).
                    var workaround_activated = SkipDependencyCheck.RenameDependencyCheckBds(dirName, mswEntry,
                        _systemCallsProxy.Directory_GetFiles(dirName, "dependency_check.bds", SearchOption.AllDirectories)
                    );

                    // Every .bds file found under dirName, including any info.bds just rewritten,
                    // is reloaded and saved again with Unzip actions replaced. A file without the
                    // expected root or ACTIONS element makes NamedChild throw.
                    var files = _systemCallsProxy.Directory_GetFiles(dirName, "*.bds", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        // Prepare the XML
                        using (var sr = new StreamReader(file))
                        {
                            using (var reader = XmlReader.Create(sr, new XmlReaderSettings { XmlResolver = null }))
                            {
                                document.Load(reader);
                                reader.Close();
                                sr.Close();
                            }
                        }

                        ExchangeUnzipCommands(programPath, document);

                        WriteBdsToFile(file, document);
                    }

                    // Example: /Script:"<dir>\install.bds" /Vars:"<dir>\vars.ini"
                    // /ErrorFile:"<dir>\bdserror.txt".
                    string programParameter = @"/Script:""" + xmlSourceFilename + @""" /Vars:""" + varsFile + @""" /ErrorFile:""" + sErr + @"""";

                    if (workaround_activated)
                    {
                        // A registry value of 1 (Convert.ToInt32(true)) in the 32-bit HKLM view
                        // wraps only the bdsrun call.
                        using (var tempBlockShutdownJobExecutionRegistryValue = new TempRegistryValue<int>(                            
                            RegistryHive.LocalMachine,
                            RegistryView.Registry32,
                            _skipInfoBdsExecutionRegKey,
                            _skipInfoBdsExecutionRegValueName,
                            Convert.ToInt32(true)
                        ))
                        {
                            actionResult = RunExecutable.ExecuteExternalProcess(executionTimeout, programPath, programFile, programParameter, null);
                        }

                        // Recorded after the run, whatever its outcome.
                        _lastInstallInfo.Add("> [" + mswEntry.Identity + @"] " + mswEntry.Description + @" → " + cmd);

                        // Messages written to the file 'bdserror.txt' are included in the 'bdsrun' result as error message.
                        GetErrorFromBdsErrorFile(sErr, actionResult);
                    }
                    else
                    {
                        actionResult = new ExternalProcessResult
                        {
                            Success = false,
                            ReturnCode = -2,
                            ReturnCodeType = ReturnCodeType.Internal,
                            Message = "Dependency check failed for '" + mswEntry.Description + @"'"
                        };
                    }
                    
                    return actionResult;
                };
                
                // Without an uninstall command, actionResult stays null, and the check below
                // treats null as permission to install.
                bool hasUninstall = !String.IsNullOrEmpty(mswEntry.UninstallationCommand);
                if (hasUninstall)
                {
                    _log.Debug(@"Start to de-install before installation");
                    actionResult = executeCommand(mswEntry.UninstallationCommand);
                    _log.DebugFormat("Deinstallation finished with isSuccess={0}", actionResult.Success);
                }

                if (actionResult == null || actionResult.Success == true)
                {
                    _log.Debug(@"Start install software");
                    actionResult = executeCommand(mswEntry.InstallationCommand);
                    _log.DebugFormat("Installation finished with isSuccess={0}", actionResult.Success);

                    if (!actionResult.Success && hasUninstall)
                    {
                        return new ExternalProcessResult
                        {
                            InnerResult = actionResult,
                            Success = false,
                            ReturnCodeType = ReturnCodeType.Internal,
                            ReturnCode = -4
                        };
                    }
                }
                else
                {
                    _log.Info(@"Installation skipped because of deinstallation failure");
                }

                return actionResult;
            }
        }

        /// <summary>
        /// Takes the first vars.ini the proxy returns from anywhere under dirName; the one
        /// CreateVarsFile wrote into dirName is a candidate. The nextnext=T setting is replaced
        /// with =F, ignoring case. The file is written back even when nothing matched, using
        /// File.WriteAllText's default encoding.
        /// </summary>
        private void PrepareVarsIni(string dirName)
        {
            using (_log.Method(nameof(PrepareInfoBds)))
            {
                const string bugValue = @"jobparam.windowsexplorerinfo.nextnext=T";
                const string workaroundValue = @"Jobparam.windowsExplorerInfo.nextnext=F";
                var varsFiles = _systemCallsProxy.Directory_GetFiles(dirName, "vars.ini", SearchOption.AllDirectories);
                var varsFile = varsFiles.FirstOrDefault();
                if (!string.IsNullOrEmpty(varsFile))
                {
                    var varsFileContent = File.ReadAllText(varsFile);
                    var lowerCaseVarsFileContent = varsFileContent.ToLowerInvariant();
                    if (lowerCaseVarsFileContent.Contains(bugValue.ToLowerInvariant()))
                    {
                        varsFileContent = new Regex(bugValue, RegexOptions.IgnoreCase).Replace(varsFileContent, workaroundValue);
                    }

                    File.WriteAllText(varsFile, varsFileContent);
                }
            }
        }

        /// <summary>
        /// Rewrites every info.bds under dirName. Each UserInput action becomes an EndBDS action
        /// whose DATA holds the marker as RETURNMESSAGE, RETURNMODESTR 2 and RETURNCODESTR -5. This
        /// lets GetErrorFromBdsErrorFile recognise a -5 result whose error text contains the
        /// marker.
        /// </summary>
        private void PrepareInfoBds(string dirName)
        {
            using (_log.Method(nameof(PrepareInfoBds)))
            {
                const string infoBdsEntryValue = "UserInput";
                const string infoBdsReplacementValue = "EndBDS";
                // One document object is reused, and Load replaces its content for each file.
                var xmlDocument = new XmlDocument(){ PreserveWhitespace = true };
                var updateFiles = _systemCallsProxy.Directory_GetFiles(dirName, "info.bds", SearchOption.AllDirectories);
                foreach (var file in updateFiles)
                {
                    using (var sr = new StreamReader(file))
                    {
                        using (var reader = XmlReader.Create(sr, new XmlReaderSettings {XmlResolver = null}))
                        {
                            xmlDocument.Load(reader);
                            reader.Close();
                            sr.Close();
                        }
                    }

                    var replacements = new List<string>();
                    var actionsOfUpdate = NamedChild(NamedChild(xmlDocument, @"solrovioDeployScript"), @"ACTIONS");
                    foreach (var action in actionsOfUpdate.OfType<XmlNode>())
                    {
                        if (AttributeValue(action, @"TYPE") == infoBdsEntryValue)
                        {
                            SetAttributeValue(action, @"TYPE", infoBdsReplacementValue);
                            var fromUser = NamedChild(action, @"DATA");
                            fromUser.RemoveAll();
                            var elem = actionsOfUpdate.OwnerDocument.CreateElement("RETURNMESSAGE");
                            elem.InnerText = _applicationNeedsToBeClosedErrorRecognizerString;
                            fromUser.AppendChild(elem);

                            elem = actionsOfUpdate.OwnerDocument.CreateElement("RETURNMODESTR");
                            elem.InnerText = "2";
                            fromUser.AppendChild(elem);

                            elem = actionsOfUpdate.OwnerDocument.CreateElement("RETURNCODESTR");
                            elem.InnerText = "-5";
                            fromUser.AppendChild(elem);
                        }
                    }

                    WriteBdsToFile(file, xmlDocument);
                }
            }
        }

        /// <summary>
        /// Builds a StatusFileJson for one update and adds it to LastInstallInfo, for example as
        /// 'MswUpdate_03={...}'. It is logged as a warning on failure and then written to
        /// &lt;StatusFile folder&gt;\&lt;JobId&gt;\003-012 [id].json. RebootRequired is reported
        /// only for a successful update.
        /// </summary>
        protected virtual void UpdateStatus(string prefix, int currentElement, int totalElements, ExternalProcessResult result,
            string patchIdentity, string targetSoftwareIdentity, string name, bool rebootRequired, TransferCommand currentCommand)
        {
            using (_log.Method(nameof(UpdateStatus)))
            {
                var status = new StatusFileJson(result)
                {
                    Prefix = prefix,
                    CurrentElement = currentElement,
                    TotalElements = totalElements,
                    PatchIdentity = patchIdentity,
                    Name = name,
                    RebootRequired = rebootRequired && result.Success,
                    TargetSoftware = targetSoftwareIdentity,
                    PendingFileOperations = RebootRequiredChecker.CheckPendingFileRenameOperations(),
                    Command = currentCommand.ToString()
                };

                string content = JsonConvert.SerializeObject(status, Formatting.Indented);

                _lastInstallInfo.Add($"{prefix}_{currentElement:00}={content}");

                if (result.Success)
                {
                    _log.Info($"\"{content}\"");
                }
                else
                {
                    _log.Warn($"\"{content}\"");
                }

                string safePatchId = TransferFile.SanitizeAsFilename(patchIdentity);
                var dir = Path.Combine(Path.GetDirectoryName(StatusFile), JobId);
                var tmpFilename = $@"{currentElement:000}-{totalElements:000} [{safePatchId}].tmp";
                var jsonFilename = $@"{currentElement:000}-{totalElements:000} [{safePatchId}].json";

                // Filenames must have a specific order for the server to process them correctly.
                tmpFilename = Path.Combine(dir, tmpFilename);
                jsonFilename = Path.Combine(dir, jsonFilename);

                _systemCallsProxy.Directory_CreateDirectory(dir);

                // Write file with final extension to indicate to the server that the file can be processed:
                File.WriteAllText(tmpFilename, content);
                // File.Move throws when the destination exists, so a status file from a repeated
                // run with the same numbering is deleted first.
                if (File.Exists(jsonFilename))
                {
                    File.Delete(jsonFilename);
                }
                File.Move(tmpFilename, jsonFilename);
            }
        }

        /// <summary>
        /// Processes the updates one after another. A failed update is counted and doesn't stop the
        /// loop, while an exception during download aborts it as DownloadModuleException. For each
        /// update the steps are: choose the folder, download if the command asks for it, check
        /// pre-downloaded files for InstallOnly, run bdsrun, check for a pending reboot and write
        /// the status.
        /// </summary>
        private void PerformMswInstall(string programPath, ITransferFile installFile, TransferCommand currentCommand)
        {
            using (_log.Method(nameof(PerformMswInstall)))
            {
                List<MswInstallationInformation> lstMswInfos = GetMswInstallationList(installFile);
                _log.Info($"Found <{lstMswInfos.Count}> MSW updates to install");
                this._lastInstallInfo.Add($@"MswUpdatesTotal={lstMswInfos.Count}");

                int currentMswUpdate = 0;
                int mswSuccessful = 0;
                int mswFailure = 0;

                // Runs before any download, so install-prefixed folders from earlier runs are
                // gone, while download-prefixed folders stay available for InstallOnly.
                CleanupRelicTempDir();

                bool rebootRequired = false;

                foreach (var mswEntry in lstMswInfos)
                {
                    ++currentMswUpdate;

                    _log.InfoFormat(@"Process MSW update {0:00}/{1:00} '{2}'", currentMswUpdate, lstMswInfos.Count, mswEntry.Description);

                    string dirName = string.IsNullOrEmpty(this.SoftwareDownloadPath) ? GetDirName(mswEntry.Identity, currentCommand) : this.SoftwareDownloadPath;
                    _log.Debug("Using '" + dirName + "' as temporary directory");

                    var result = new ExternalProcessResult { Success = true };
                    // DownloadFile turns its own errors into results, so the wrapping here catches
                    // only exceptions raised outside its try block, such as folder creation or a
                    // malformed checksum.
                    if (ShouldDownload(currentCommand))
                    {
                        try
                        {
                            result = DownloadFileEntries(mswEntry, dirName, FileDepotUrl, DownloadRoute, Signature, FileDepotRetentionTime, UseFileDepotFallback);
                        }
                        catch (Exception exc)
                        {
                            throw new DownloadModuleException(exc);
                        }
                    }

                    // A failed download skips installation but still produces a status entry
                    // below.
                    if (result.Success && ShouldInstall(currentCommand))
                    {
                        // InstallOnly relies on files from an earlier download, so they are
                        // checked before bdsrun runs.
                        if (currentCommand == TransferCommand.InstallOnly)
                        {
                            result = CheckPreDownloadedFiles(mswEntry, dirName);
                        }

                        if (result.Success)
                        {
                            result = PrepareAndExecuteBds(TimeoutMswInstall, programPath, mswEntry, dirName);
                        }
                        else
                        {
                            _log.Warn(result.Message);
                        }
                    }

                    // Once a reboot is detected the check is not repeated. Every later status
                    // reports it too, provided that update succeeded.
                    if (!rebootRequired)
                    {
                        rebootRequired = RebootRequiredChecker.Check(false);
                    }

                    UpdateStatus("MswUpdate", currentMswUpdate, lstMswInfos.Count, result, mswEntry.Identity, mswEntry.TargetSoftwareIdentity, mswEntry.Description, rebootRequired, currentCommand);

                    if (result.Success)
                    {
                        mswSuccessful++;
                    }
                    else
                    {
                        if (this.ClearDownloadedFilesOnError)
                        {
                            DeleteDirectory(dirName);
                        }
                        mswFailure++;
                    }
                }

                this._lastMswUpdatesInstalled = mswSuccessful;
                this._lastMswUpdatesFailed = mswFailure;

                // No summary lines are added when the transfer file held no updates.
                if (lstMswInfos.Count > 0)
                {
                    this._lastInstallInfo.Add($@"MswUpdatesSuccess={mswSuccessful}");
                    this._lastInstallInfo.Add($@"MswUpdatesFailed={mswFailure}");
                }
                if (rebootRequired)
                {
                    _rebootRequired = rebootRequired;
                    this._lastInstallInfo.Add(@"Installation of MSW updates require a Reboot!");
                }
            }
        }

        /// <summary>
        /// Reuses an existing download-prefixed folder for this identity, such as one from an
        /// earlier DownloadOnly run. Otherwise DownloadAndInstall gets an install-prefixed folder,
        /// which CleanupRelicTempDir removes on the next run, and the other commands get a
        /// download-prefixed one.
        /// </summary>
        private string GetDirName(string identity, TransferCommand currentCommand)
        {
            if (_systemCallsProxy.Directory_Exists(Path.Combine(GetMainDirName(), DirConsts.DownloadDirNamePrefix + identity)))
            {
                return Path.Combine(GetMainDirName(), DirConsts.DownloadDirNamePrefix + identity);
            }
            else
            {
                var dirPrefix = currentCommand == TransferCommand.DownloadAndInstall ? DirConsts.InstallDirNamePrefix : DirConsts.DownloadDirNamePrefix;
                return Path.Combine(GetMainDirName(), dirPrefix + identity);
            }
        }

        /// <summary>
        /// The factory turns the file into an ITransferFile. Versions below 1.6 are rejected with
        /// ArgumentOutOfRangeException.
        /// </summary>
        private ITransferFile GetInstallFile(string fileName)
        {
            _log.InfoFormat("Use installation file '{0}'", fileName);

            var infoFile = new FileInfo(fileName);

            var installFile = _factory.GetTransferFile(infoFile);
            if (!installFile.IsVersionAtLeast(1, 6))
            {
                throw new ArgumentOutOfRangeException("Invalid transfer file version '" + installFile.TransferFileVersion + "' - at least '1.6' is required");
            }

            return installFile;
        }

        // Should RELIC: Pre Version 9.2.5 Download happened in a temporay directory. Restarting a Pulls job could
        // lead to a retry attempt. In this case all downloaded files would have had to be downloaded again. 
        // As a fix we started putting files in a well know directory, so that this problem goes away.
        // If an Install job then happened with this directory there were leftovers, on next job we clean them up.
        private void CleanupRelicTempDir()
        {
            using (_log.Method(nameof(CleanupRelicTempDir)))
            {
                // Cleanup initial directory with tmp files to have an empty area
                if (Directory.Exists(GetMainDirName()))
                {
                    // Only install-prefixed folders are removed, so download-prefixed ones survive
                    // for later InstallOnly runs. A failed delete is not retried here, unlike in
                    // DeleteDirectory.
                    foreach (string subFolders in _systemCallsProxy.Directory_GetDirectories(GetMainDirName(), DirConsts.InstallDirNamePrefix + @"*"))
                    {
                        _log.InfoFormat(@"Cleanup relic temp dir '{0}'", subFolders);
                        _systemCallsProxy.Directory_Delete(subFolders, true);
                    }
                }
            }
        }
    }
}
