/*
 * Collects diagnostic data for an error report and installs hotfixes with rollback records, for
 * both the UI and the console front end. startProcedure is the main collection path: it writes a
 * system summary, stops services and matching PowerShell processes, exports event logs, and copies
 * files into one temporary directory. It then waits for the summary and exported event logs to
 * appear and returns that directory, which startZipThread can then pack. Copying is routed through
 * getFilesToCopy, which picks a case from the text of the source path. Some cases call back into
 * getFilesToCopy through copyProgramDataFolder and copyPowerShellFolder. installHotfix downloads
 * and extracts each requested hotfix, then prepends the successful ones to the stored rollback
 * list.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using ErrorReportV2.UserControls.ReportSteps;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace ErrorReportV2.UnifyClasses
{
    /// <summary>
    /// This class stores all functions needed by Unified UI and Console application
    /// </summary>
    public class UnifyLogic
    {
        /// <summary>
        /// Delimiters to ensure compatibility of this tool on both Windows and Unix
        /// </summary>
        private static readonly Dictionary<string, char> _delimiter = new Dictionary<string, char>
        {
            // \ for Windows
            { Resources.FolderDelimiter, '\\' },

            // T for '_Temp' folders
            { Resources.TempNameSeperator, 'T' }
        };

        /// <summary>
        /// This Dictionary stores file extensions to properly collect them 
        /// </summary>
        private static readonly Dictionary<string, string> _fileExtensions = new Dictionary<string, string>
        {
            { Resources.Conf, ".conf" },
            { Resources.Text, ".txt" },
            { Resources.EventLog, ".evtx" },
            { Resources.DB, ".db" }
        };

        /// <summary>
        /// Each method writes its progress both to this log4net logger and to the caller's
        /// internalLog StringBuilder; only the StringBuilder travels with the report.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serves as a collection root in startProcedure and also as the marker getFilesToCopy
        /// tests with Contains to choose its ProgramData case, so any source path under this folder
        /// takes that case.
        /// </summary>
        private static readonly string programDataPath = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Installs Hotfix with given hotfix number
        /// </summary>
        /// <param name="hotfixNumberRaw">Hotfixnumber</param>
        /// <param name="path">Current path of console executable</param>
        public static Dictionary<string, object> installHotfix(string hotfixNumberRaw, string path)
        {
            // Returned to the caller with two keys: "List" holds the HotfixError entries for
            // failed hotfixes, and "LastSaveDir" holds the save name from the last hotfix that got
            // past its download.
            Dictionary<string, object> results = new Dictionary<string, object>();
            // Trimming and removing inner spaces turns input such as " 12, 34 " into "12,34", so
            // Split yields "12" and "34". Empty pieces from ",," or a trailing comma are not
            // dropped and go through the loop like any other number.
            hotfixNumberRaw = hotfixNumberRaw.Trim();
            hotfixNumberRaw = hotfixNumberRaw.Replace(" ", "");
            log.Info("Starting to install hotfix/es #'" + hotfixNumberRaw + "'");
            // The HotfixHandler receives the parent folder of the given executable path, not the
            // path itself.
            DirectoryInfo savedirectory = Directory.GetParent(path);
            var hotfixNumbers = hotfixNumberRaw.Split(',').ToList();
            var hotfixErrorList = new List<HotfixError>();
            var allHotfixFiles = new List<HotfixFile>();
            var allHotfixRollbacks = new List<HotfixRollback>();
            // The rollback root is resolved once for the whole run; each hotfix then gets its own
            // subfolder below it, named by GetSaveToDir.
            string RollbackPath = RollbackFunctions.CheckAndCreateRollbackDir();
            // Stays empty until a download succeeds, so if every download fails the result's
            // "LastSaveDir" is an empty string.
            string currentDate = string.Empty;

            // Each hotfix is handled on its own. A download or extraction failure adds a
            // HotfixError and moves on to the next number, so one bad hotfix does not stop the
            // others.
            foreach (string hotfixNumber in hotfixNumbers)
            {
                log.Debug("Current hotfix: " + hotfixNumber);

                HotfixHandler handler = new HotfixHandler(savedirectory.FullName, hotfixNumber);
                string _temporaryDirectory = HotfixRollbackFunctions.getTemporaryDirectory();

                // Download target is "<temp>\<number>.zip", for example "12.zip" for hotfix 12.
                string _tempSavePath = Path.Combine(_temporaryDirectory, hotfixNumber + ".zip");
                try
                {
                    // Only WebException is caught here. Any other exception from the download
                    // leaves installHotfix before the rollback file is written, so rollback
                    // entries gathered earlier in this run are not saved either.
                    handler.downloadHotfix(_tempSavePath);
                }
                catch (WebException webex)
                {
                    log.Error("Webexception during Hotfix Install: " + webex.Message);
                    hotfixErrorList.Add(new HotfixError { number = hotfixNumber, error = Resources.hotfixStep2WebException });
                    continue;
                }
                

                log.Info("Downloaded hotfix to: " + _tempSavePath);

                // Built by plain concatenation, so it names the same file as _tempSavePath only
                // when getTemporaryDirectory returns a path ending in a separator. startProcedure
                // relies on that same trailing separator.
                string _tempZipPath = _temporaryDirectory + hotfixNumber + ".zip";
                // The save name is used as the rollback subfolder name, as the entry's internalId
                // and as the value passed to extractZip, so all three stay in step.
                currentDate = RollbackFunctions.GetSaveToDir();

                string RollbackPathToUse = Path.Combine(RollbackPath, currentDate.ToString());
                Directory.CreateDirectory(RollbackPathToUse);
                log.Info("Created rollback dir: " + RollbackPathToUse);

                // The extraction target comes from the handler, so files in the zip land under the
                // agents path it reports.
                string unzipPath = handler.getAgentsPath();
                ZipProcess currentZipProcess = new ZipProcess(unzipPath, _tempZipPath);
                log.Info($"Applying hotfix to'{unzipPath}'");

                try
                {
                    // extractZip receives the rollback folder and save name. Its returned file
                    // list becomes the filesList of this hotfix's rollback entry.
                    allHotfixFiles = currentZipProcess.extractZip(true, RollbackPathToUse, currentDate);
                    log.Info($" ... Done");
                    log.Debug("Hotfix has been applied");
                    HotfixRollbackFunctions.DeleteDirectory(_tempZipPath);
                }
                catch
                {
                    // On the first failure, the half-filled rollback folder is deleted and the
                    // newest rollback entry removed, so the retry starts from an empty folder with
                    // no leftover record.
                    log.Error("First attempt to aply hotfix failed");
                    log.Info("Deleting rollback directory for current hotfix, creating new one");
                    
                    Directory.Delete(RollbackPathToUse, true);
                    RollbackFunctions.RemoveLatestRollbackEntry();
                    // Built again from the same currentDate, so the retry recreates a folder with
                    // the same name rather than a new one.
                    RollbackPathToUse = Path.Combine(RollbackPath, currentDate.ToString());
                    Directory.CreateDirectory(RollbackPathToUse);

                    log.Info("Created rollback dir: " + RollbackPathToUse);
                    log.Info("Retry to unzip to: " + unzipPath);

                    // Waits 25 seconds on the calling thread before the second extraction attempt;
                    // the UI or console caller is blocked for that time.
                    Thread.Sleep(25000);
                    try
                    {
                        allHotfixFiles = currentZipProcess.extractZip(true, RollbackPathToUse, currentDate);
                        log.Debug("Hotfix has been applied (2nd attempt)");
                        log.Info($" ... Done");
                        HotfixRollbackFunctions.DeleteDirectory(_tempZipPath);
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception during hotfix install: " + e.Message);
                        // After the second failure the hotfix is reported with the
                        // unhandled-exception message. Its rollback folder and entry are removed
                        // again, and continue skips creating a rollback entry for it.
                        hotfixErrorList.Add(new HotfixError { number = hotfixNumber, error = Resources.hotfixStep2UnhandledException });
                        Directory.Delete(RollbackPathToUse, true);
                        RollbackFunctions.RemoveLatestRollbackEntry();
                        continue;
                    }
                }
                
                // Reached only after a successful extraction, so the rollback list holds only
                // hotfixes that were actually applied.
                HotfixRollback entry = new HotfixRollback
                {
                    id = hotfixNumber,
                    internalId = currentDate.ToString(),
                    filesList = allHotfixFiles,
                    rollbackFixDir = RollbackPathToUse,
                    installDate = System.DateTime.Now
                };

                // Inserting at index 0 keeps the newest first: for input "12,13" with both
                // succeeding, the list ends as [13, 12].
                allHotfixRollbacks.Insert(0, entry);
            }

            // A null result means no rollback data exists yet, which chooses between extending the
            // old list and writing a new one.
            var rollbackDataExisting = RollbackFunctions.ReadRollbackFile();

            if (rollbackDataExisting != null)
            {
                // New entries go in front of the stored ones, so the file stays newest-first
                // across runs as well as within one run.
                rollbackDataExisting.InsertRange(0, allHotfixRollbacks);
                RollbackFunctions.WriteRollbackFile(rollbackDataExisting);
                log.Info("Added to old range");
            }
            else
            {
                // Written even when the list is empty because every hotfix failed.
                RollbackFunctions.WriteRollbackFile(allHotfixRollbacks);
                log.Info("New range");
            }

            results.Add("List", hotfixErrorList);
            results.Add("LastSaveDir", currentDate);

            return results;
        }

        /// <summary>
        /// Starts the collecting procedure to the given bitmaps for the screenshots and the reportStep for UI
        /// </summary>
        /// <param name="bitmaps">List of bitmaps as screenshots of the application</param>
        /// <param name="reportStep">reportStep to make progress for the UI</param>
        /// <param name="internalLog">StringBuilder that contain log messages</param>
        public static string startProcedure(StringBuilder internalLog,[Optional] List<System.Drawing.Bitmap> bitmaps, [Optional] List<string> attachmentFiles, ReportStep2Create reportStep = null)
        {
            // The instance is used only to stop services; service folders are read from the static
            // processesDictionary.
            ServiceHelper serviceHelper = new ServiceHelper();
            // The temporary directory is fetched again further down, and the returned value comes
            // from that second call.
            string _temporaryDirectory = HotfixRollbackFunctions.getTemporaryDirectory();

            log.Debug("-->Starting generating Error Log File");

            // A null reportStep means the console front end; every progress update below is
            // guarded the same way and passes a message resource and a number.
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutputReportErrorLog, 5);
            }

            // The recovery service folder decides which install directory gets scanned for product
            // files.
            var serviceDirSE3recovery = ServiceHelper.processesDictionary[ServiceHelper.Services.SE3Recovery].ServiceFolder;

            log.Debug("Starting generating Error Log File");

            string quaneVexDirectoryPath = null;
            // Getting servicepath from DB does not exists anymore if the path was new after next Update, then SErecovery.exe.conf resides in the new generated AR dir
            // Fix: Get path one folder up to also get Agent.conf
            string foldername = serviceDirSE3recovery.Substring(serviceDirSE3recovery.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
            // The last path segment is taken after the final backslash. For a folder with no
            // backslash, LastIndexOf gives -1, so the whole string is used.
            log.Debug("Servicefolder found in " + foldername);
            // If the service sits in the recovery subfolder, its parent is scanned instead,
            // keeping the trailing backslash. For example, "C:\App\<recovery>" becomes "C:\App\".
            if (foldername.Equals(Resources.recoveryFolderName))
            {
                quaneVexDirectoryPath = serviceDirSE3recovery.Substring(0, serviceDirSE3recovery.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
            }
            else
            {
                // Servicefolder is already QuaneVex Install dir
                quaneVexDirectoryPath = serviceDirSE3recovery;
            }

            _temporaryDirectory = HotfixRollbackFunctions.getTemporaryDirectory();
            log.Debug("Temporary folder: " + _temporaryDirectory);

            log.Info("Creating summary");
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutputReportCreatingSummary, 2);
            }
            // The summary is written before services are stopped. It receives the CCService
            // folder, not the directory chosen above, as its product path.
            writeSummary(_temporaryDirectory, ServiceHelper.processesDictionary[ServiceHelper.Services.CCService].ServiceFolder, internalLog, reportStep);
            log.Info(" ... Done");
            log.Debug("Summary completed");

            log.Info("Stopping services now");
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutpurReportStoppingServices, 2);

            }

            // Services are stopped only after the summary, so the summary sees them running while
            // the file copies that follow run with them stopped.
            serviceHelper.stopServices();
            log.Info(" ... Done");

            log.Info("Stopping powershell now");
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutputReportStoppingShell, 5);
            }
            // PowerShell processes whose command line contains the daemon folder text are ended
            // before the copying starts.
            stopPowerShell();
            log.Info(" ... Done");

            // A failed export is only logged and noted in internalLog. Without Application.evtx
            // and System.evtx, though, the wait at the end times out and throws.
            try
            {
                log.Info("Exporting EventLog");
                log.Debug("Trying to export Eventlog");

                if (reportStep != null)
                {
                    reportStep.currentStepOutput(Resources.stepOutputReportEventlog, 5);
                }

                EventlogExporter.Export(_temporaryDirectory);
                log.Info(" ... Done");

            }
            catch (Exception e)
            {
                log.Error("Could not export event log, " + e.Message);
                internalLog.AppendLine("Could not read eventlog.");
            }

            internalLog.AppendLine("Start select files to copy");
            log.Debug("Starting to select files to copy");
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutputReportSelectCopyFiles, 5);
            }

            log.Info("Gathering QuaneVex log files");
            // The install directory matches no earlier case in getFilesToCopy unless its path
            // contains one of their markers, so it usually reaches the final case that scans
            // config, service and recovery subfolders.
            getFilesToCopy(_temporaryDirectory, quaneVexDirectoryPath, internalLog);

            // ProgramData only exists on 10+, 6.0 things would fail
            if (Directory.Exists(programDataPath))
            {
                // Passing programDataPath itself sends getFilesToCopy into its ProgramData case,
                // which scans subfolders and then calls copyProgramDataFolder for the top-level
                // files.
                log.Debug("Collecting Files in ProgramData");
                if (reportStep != null)
                {
                    reportStep.currentStepOutput(Resources.stepOutputReportCollectingFiles, 5);
                }

                getFilesToCopy(_temporaryDirectory, programDataPath, internalLog);
            }
            log.Info(" ... Done");

            try
            {
                // Each gatherer below has its own try block, so an exception in one is logged and
                // the remaining sources are still collected.
                log.Info("Gathering Avira log files");
                getAviraLogfiles(_temporaryDirectory, internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting files from Avira: " + ex.Message);
            }

            try
            {
                log.Info("Gathering dim.log file");
                getPatchmanagementFiles(_temporaryDirectory, internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting files from DISM, " + ex.Message);
            }

            try
            {
                log.Info("Gathering gpt.ini file");
                getGptIniFile(_temporaryDirectory, internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting files from GroupPolicy, " + ex.Message);
            }

            try
            {
                log.Info("Gathering Microsoft-Windows-GroupPolicy%4Operational.evtx file, Microsoft-Windows-TaskScheduler%4Maintenance.evtx and Microsoft-Windows-TaskScheduler%4Operational.evtx file");
                getWinGroupPolicies(_temporaryDirectory, internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting Microsoft-Windows-GroupPolicy%4Operational.evtx, Microsoft-Windows-TaskScheduler%4Maintenance.evtx and Microsoft-Windows-TaskScheduler%4Operational.evtx file files:  " + ex.Message);
            }

            try
            {
                log.Info("Gathering tasks logfiles");
                getTasksLogfiles(_temporaryDirectory, internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting logfiles from tasks: " + ex.Message);
            }

            // Not done thru getFilesToCopy due to patching from W7 to W10
            // W7 stores logfiles as .evt-files (fixed later on stracture)
            // W10 stores logfiles as .evtx-files
            try
            {
                log.Info("Gathering QuaneVex Client History");
                // Path.Combine with a single argument returns it unchanged. The SysNative alias
                // lets a 32-bit process on 64-bit Windows reach the real System32 folder instead
                // of the redirected one.
                string sourcePathEventlogFiles = Path.Combine("C:\\Windows\\SysNative\\winevt\\Logs");
                // The history log is copied to the temp root and moved into the eventlog subfolder
                // at the end of this method.
                copySpecificFromFolder(_temporaryDirectory, sourcePathEventlogFiles, "QuaneVex Client History.evtx", internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting QuaneVex Client History: " + ex.Message);
            }

            try
            {
                log.Info("Gathering ReportingEvents.log");
                string sourcePathEventlogFiles = Path.Combine(@"C:\Windows\SoftwareDistribution");
                // Copied into the log2017 subfolder together with the update, DISM and group
                // policy logs.
                copySpecificFromFolder(Path.Combine(_temporaryDirectory, "log2017"), sourcePathEventlogFiles, "ReportingEvents.log", internalLog);
                log.Info(" ... Done");
            }
            catch (Exception ex)
            {
                log.Error("Error getting ReportingEvents.log: " + ex.Message);
            }

            // Only if UI
            if (reportStep != null)
            {
                // Screenshots and attachments are saved only when a reportStep is given, that is,
                // for the UI; console runs skip both.
                try
                {
                    if (bitmaps != null && bitmaps.Count > 0)
                    {
                        log.Info("Saving screenshots");
                        Directory.CreateDirectory(Path.Combine(_temporaryDirectory, "screenshots"));
                        // One timestamp is shared by all screenshots of a run, so only the counter
                        // i tells them apart.
                        string unifiedDate = DateTime.Now.ToString("dd-MM-yyyy--HH-mm-ss");

                        int i = 1;
                        // Save every found bitmap
                        foreach (var bitmap in bitmaps)
                        {
                            // ImageFormat.Png goes to string.Format, whose format string has no
                            // placeholder, so the name is just the concatenation
                            // "Screenshot<i>_<timestamp>.png". Save receives only the path.
                            bitmap.Save(Path.Combine(_temporaryDirectory, "screenshots",
                                            string.Format("Screenshot" + i.ToString() + "_" + unifiedDate + ".png", ImageFormat.Png)));
                            i++;
                        }
                        log.Info(" ... Done");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not save screenshots: " + ex.Message);
                }

                try
                {
                    if (attachmentFiles != null && attachmentFiles.Count > 0)
                    {
                        log.Info("Copying attachments");
                        Directory.CreateDirectory(Path.Combine(_temporaryDirectory, "attachments"));
                        foreach (var attachment in attachmentFiles)
                        {
                            FileInfo file = new FileInfo(attachment);
                            // Overwrite is on, so two attachments with the same file name from
                            // different folders end up as one file, holding the last one copied.
                            System.IO.File.Copy(attachment, Path.Combine(_temporaryDirectory, "attachments", file.Name),true);
                        }
                        log.Info(" ... Done");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not copy attachments: " + ex.Message);
                }
            }

            #region ProcessEnding
            // This start time, together with the 10-second span below, bounds the wait for the
            // summary and the exported event logs.
            DateTime starttime = DateTime.Now;
            TimeSpan timeForException = new TimeSpan(0, 0, 10); //Timeout for Waiting for Files (Summary and Logfile.evtx)

            log.Debug("Checking if summary and Application.evtx and System.evtx are existing");
            if (reportStep != null)
            {
                reportStep.currentStepOutput(Resources.stepOutputReportCheckingFiles, 2);
            }
            // The loop polls without sleeping until summary.txt, Application.evtx and System.evtx
            // all exist, or 10 seconds pass. The names are appended directly, so the temp path
            // must end with a separator.
            while (!(
                File.Exists(_temporaryDirectory + "summary.txt") &&
                File.Exists(_temporaryDirectory + "Application.evtx") &&
                File.Exists(_temporaryDirectory + "System.evtx")) &&
                ((DateTime.Now) - starttime) < timeForException) { DateTime now = DateTime.Now; }

            // If the loop ended on time, a file is still missing, and the procedure stops with
            // System.ServiceProcess.TimeoutException instead of returning a directory.
            if (((DateTime.Now) - starttime) >= timeForException)
            {
                log.Error("Creating of summary or creating of logfile.evtx took too long");
                throw new System.ServiceProcess.TimeoutException();

            }

            try
            {
                // Failures are ignored, for instance when the eventlog subfolder was never created
                // or already holds a file of that name, in which case the file stays in the temp
                // root.
                File.Move(Path.Combine(_temporaryDirectory, "Application.evtx"), Path.Combine(_temporaryDirectory, "eventlog", "Application.evtx"));
            }
            catch
            {
                // Nothing special - just continue
            }

            try
            {
                // Same move as above for System.evtx; it may stay in the temp root under the same
                // conditions.
                File.Move(Path.Combine(_temporaryDirectory, "System.evtx"), Path.Combine(_temporaryDirectory, "eventlog", "System.evtx"));
            }
            catch
            {
                // Nothing special - just continue
            }

            try
            {
                // Moves the history log copied earlier in this method; when it was not found, the
                // move fails and is ignored.
                File.Move(Path.Combine(_temporaryDirectory, "QuaneVex Client History.evtx"), Path.Combine(_temporaryDirectory, "eventlog", "QuaneVex Client History.evtx"));
            }
            catch
            {
                // Nothing special - just continue
            }

            // The caller can pass this directory to startZipThread as the folder to pack.
            return _temporaryDirectory;
            #endregion
        }

        /// <summary>
        /// Downloads a file from the given url
        /// </summary>
        /// <param name="url">The url of the update container</param>
        /// <param name="targetPath">Path where the file will be stored</param>
        /// <param name="fileName">What filename should be used</param>
        public static void downloadFile(Uri url, string targetPath, string fileName)
        {
            // An existing file at the target is kept and no download happens. targetPath and
            // fileName are joined directly, so targetPath must end with a separator.
            if (!System.IO.File.Exists(targetPath + fileName))
            {
                using (var client = new WebClient())
                {
                    // WebClient.DownloadFile errors such as WebException are not caught here and
                    // reach the caller.
                    client.DownloadFile(url, targetPath + fileName);
                }
            }
        }

        /// <summary>
        /// Method to verify that the string contains a list of numbers (or is a number)
        /// </summary>
        /// <param name="hotfixNumbers">The string or list to check</param>
        /// <returns>bool value true if valid | false if invalid</returns>
        public static bool checkHotfixNumbers(string hotfixNumbers, bool hasUI = false)
        {
            // Starts as valid and is cleared by any character other than a digit or comma. The
            // loop goes on past the first bad character, but the result stays the same.
            bool isValid = true;

            //If the hotfix number is set apply the hotfix
            if (!string.IsNullOrEmpty(hotfixNumbers))
            {
                // Cleaned the same way as in installHotfix, so both methods agree. For example
                // "12, 34" passes as "12,34", "12;34" fails on ';', and a string of commas alone
                // passes.
                string cleanedHotfixNumbers = hotfixNumbers.Trim().Replace(" ", "");
                for (int i = 0; i < cleanedHotfixNumbers.Length; i++)
                {
                    char c = cleanedHotfixNumbers[i];
                    if (!Char.IsDigit(c) && !c.Equals(','))
                    {
                        isValid = false;
                    }
                }

                if (isValid)
                {
                    try
                    {
                        return true;
                    }
                    catch (NullReferenceException e)
                    {
                        log.Error("QuaneVex seems to be not properly installed, " + e.Message);

                        if (hasUI)
                        {
                            MessageBox.Show(Resources.hotfixInstallErrorMsgBox,
                                                "Error",
                                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            System.Console.WriteLine("QuaneVex seems to be not properly installed");
                        }

                        return false;
                    }
                }
                else
                {
                    log.Error("Not a valid hotfix number entered");
                    // The UI shows a message box and the console writes a line; both return false
                    // after logging.
                    if (hasUI)
                    {
                        MessageBox.Show(Resources.hotfixNoValidMsgBox,
                                            "Error",
                                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        System.Console.WriteLine("No valid Hotfix number entered");
                    }
                    return false;
                }
            }
            //hotfixNumbers is null
            else
            {
                // Null or empty input only logs a warning. The UI shows nothing, and the console
                // prints a short note.
                log.Warn("No hotfix number entered");
                if (!hasUI)
                {
                    System.Console.WriteLine("No Hotfix number entered");
                }
                return false;
            }

        }

        /// <summary>
        /// This function starts the threat for zipping the files after creating the error.log file
        /// </summary>
        /// <param name="zipPath">Path that will contain the file (if path exists it will be used only the filename)</param>
        /// <param name="_temporaryDirectory">Temporary directory that will be zipped</param>
        public static void startZipThread(string zipPath, string _temporaryDirectory)
        {
            log.Debug("Starting zip process");
            // The ZipProcess receives the target zip path and the folder to pack. createZip runs
            // on the calling thread, so this returns only when zipping ends.
            ZipProcess zipProcess = new ZipProcess(zipPath, _temporaryDirectory);

            zipProcess.createZip(true);
        }

        /// <summary>
        /// This function creates a list of proxy parameters for Proxy CLI
        /// </summary>
        /// <param name="proxySettings">ProxySettings Class with entries to build list from</param>
        /// <returns></returns>
        private static List<string> getArgumentsList(ProxySettings proxySettings)
        {
            // The first element is the CLI executable name and each option carries a trailing
            // space. --proxyType is always added, and the other options only when their value is
            // non-empty. For example, mode "manual" with port "8080" and nothing else gives [exe,
            // "--proxyType=manual ", "--proxyPort=8080 "].
            var tmpList = new List<string>();
            tmpList.Add("QuaneVex.ProxyConfig.CLI.exe");
            tmpList.Add("--proxyType=" + proxySettings.mode + " ");

            if (!string.IsNullOrEmpty(proxySettings.url))
                tmpList.Add("--proxyUrl=" + proxySettings.url + " ");

            if (!string.IsNullOrEmpty(proxySettings.port))
                tmpList.Add("--proxyPort=" + proxySettings.port + " ");

            if (!string.IsNullOrEmpty(proxySettings.domain))
                tmpList.Add("--proxyDomain=" + proxySettings.domain + " ");

            if (!string.IsNullOrEmpty(proxySettings.user))
                tmpList.Add("--proxyUser=" + proxySettings.user + " ");

            if (!string.IsNullOrEmpty(proxySettings.password))
                tmpList.Add("--proxyPassword=" + proxySettings.password + " ");

            return tmpList;
        }

        /// <summary>
        /// After Windows 10 EU Update the .Net Installation Path changed
        /// This function returns the current install path from the registry
        /// </summary>
        /// <returns>Actual path of installUitl used by CC, see https://msdn.microsoft.com/en-us/library/50614e95(v=vs.110).aspx </returns>
        private static string GetInstallUtilPath()
        {
            try
            {
                // Reads InstallPath from the 32-bit view of the .NET 4 Client setup key. If the
                // key is missing, regKeyPath is null, and the NullReferenceException falls into
                // the catch below.
                using (RegistryKey regKeyPath = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\NET Framework Setup\NDP\v4\Client"))
                {
                    log.Info($"InstallUtil registry path: {regKeyPath.GetValue("InstallPath")}");
                    return Path.Combine(regKeyPath.GetValue("InstallPath").ToString(), "installutil.exe");
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not find InstallUtil in registry: " + ex.Message);
                // Any registry failure returns this fixed Framework v4.0.30319 location, so the
                // caller always gets a path, whether or not the file exists.
                return "C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\installutil.exe";
            }
        }

        #region Help functions for startProcedure

        /// <summary>
        /// Copies Taskscheduler logs (tasks folder) from CommonApplicationData to destination folder else throws exception
        /// </summary>
        /// <param name="tempDirectory">The path to the destination directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getTasksLogfiles(string tempDirectory, StringBuilder internalLog)
        {
            // The folder name is appended by concatenation before Path.Combine, which then returns
            // the string unchanged.
            string srcDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QuaneVex3\\tasks");

            log.Debug("Checking " + srcDirPath);
            if (Directory.Exists(srcDirPath))
            {
                // copyAllFromFolder takes only the top-level files of the tasks folder into a
                // "tasks" subfolder of the report.
                copyAllFromFolder(Path.Combine(tempDirectory, "tasks"), srcDirPath, internalLog);
            }
            else
            {
                // A missing folder is only noted; no exception is thrown, despite the summary
                // above.
                log.Debug("Folder " + srcDirPath + " not found");
                internalLog.AppendLine("Folder " + srcDirPath + " not found" );
            }
        }

        /// <summary>
        /// Copies Taskscheduler logs (winevt folder \System32 or \Sysnative) to destination folder else throws exception
        /// </summary>
        /// <param name="tempDirectory">The path to the destination directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getWinGroupPolicies(string tempDirectory, StringBuilder internalLog)
        {
            // SysNative is tried first so that a 32-bit process on 64-bit Windows sees the real
            // log folder; System32 is the fallback.
            string srcDirPath = Path.Combine("C:\\Windows\\SysNative\\winevt\\Logs");

            // C:\Windows\SysNative\winevt\Logs
            log.Debug("Checking C:\\Windows\\SysNative\\winevt\\Logs");
            if (Directory.Exists(srcDirPath))
            {
                // The path contains "winevt", so getFilesToCopy copies the group policy and two
                // task scheduler .evtx files into the eventlog subfolder.
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else if (Directory.Exists("C:\\Windows\\System32\\winevt\\Logs"))
            {
                srcDirPath = Path.Combine(@"C:\Windows\System32\winevt\Logs");
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else
            {
                // The message names the SysNative path even though both locations were checked.
                log.Debug("Folder " + srcDirPath + " (both variants) not found");
                internalLog.AppendLine("Folder " + srcDirPath + " not found");
            }
        }

        /// <summary>
        /// Copies gpt.ini file (!) (SysNative\GroupPolicy folder) to destination folder else throws exception
        /// </summary>
        /// <param name="tempDirectory">The path to the destination directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getGptIniFile(string tempDirectory, StringBuilder internalLog)
        {
            string srcDirPath = Path.Combine(@"C:\Windows\SysNative\GroupPolicy");

            // C:\Windows\SysNative\GroupPolicy
            log.Debug(@"Checking C:\Windows\SysNative\GroupPolicy");
            if (Directory.Exists(srcDirPath))
            {
                // getFilesToCopy handles this through its GroupPolicy case, which copies every
                // top-level file of the folder into log2017, not only gpt.ini.
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else if (Directory.Exists(@"C:\Windows\System32\GroupPolicy"))
            {
                srcDirPath = Path.Combine(@"C:\Windows\System32\GroupPolicy");
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else
            {
                log.Debug("Folder " + srcDirPath + " (both variants) not found");
                internalLog.AppendLine("Folder " + srcDirPath + " not found");
            }
        }

        /// <summary>
        /// Copies DISM Patch Management logs (Logs\DISM folder) to destination folder else throws exception
        /// </summary>
        /// <param name="tempDirectory">The path to the destination directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getPatchmanagementFiles(string tempDirectory, StringBuilder internalLog)
        {
            string srcDirPath = Path.Combine(@"C:\Windows\Logs\DISM");

            log.Debug("Checking C:\\Windows\\Logs\\DISM");
            if (Directory.Exists(srcDirPath))
            {
                // The path contains "DISM", so getFilesToCopy copies the folder's top-level files
                // into log2017.
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else
            {
                log.Debug("Folder " + srcDirPath + " not found");
                internalLog.AppendLine("Folder " + srcDirPath + " not found");
            }
        }

        /// <summary>
        /// Copies Avira log files (from temp, see function getAviraLogFilePath) to destination folder else throws exception
        /// </summary>
        /// <param name="tempDirectory">The path to the destination directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getAviraLogfiles(string tempDirectory, StringBuilder internalLog)
        {
            string aviraTempFolder = string.Empty;

            #region Temp AVIRA folder
            // Searches the user's temp folder; GetDirectories pattern matching on Windows ignores
            // case.
            DirectoryInfo dinfo = new DirectoryInfo(Path.GetTempPath());

            // Sorted by LastWriteTime descending, so index 0 is the most recently written setup
            // folder and the others are ignored.
            var tmpFolders = dinfo.GetDirectories("Avsetup_*")
                                  .OrderByDescending(x => x.LastWriteTime)
                                  .ToList();
            if (tmpFolders.Count != 0)
            {
                log.Debug("Selecting most recent avira tempfolder");
                aviraTempFolder = tmpFolders[0].FullName;
                log.Debug($"Using '{aviraTempFolder}'");
                // This temp path usually contains none of the earlier markers in getFilesToCopy,
                // so it falls to the final case, which scans only subfolders named config, service
                // or matching the recovery folder.
                getFilesToCopy(tempDirectory, aviraTempFolder, internalLog);
             }
            #endregion

            // The vendor name in this path sends getFilesToCopy into its ProgramData case, where
            // only the config and logfiles subfolders are copied.
            string srcDirPath = Path.Combine(programDataPath, "Avira\\Antivirus");
            log.Debug("Checking ProgramData\\Avira\\Antivirus-Folder");
            if (Directory.Exists(srcDirPath))
            {
                getFilesToCopy(tempDirectory, srcDirPath, internalLog);
            }
            else
            {
                log.Debug("Folder " + srcDirPath + " not found");
                internalLog.AppendLine("Folder " + srcDirPath + " not found");
            }

            // Windows Temp which contains avira logfiles for previous updates
            getFilesToCopy(tempDirectory, System.Environment.GetEnvironmentVariable("windir"), internalLog);

        }

        /// <summary>
        /// The function recursively copies data from the source path to the temp folder; SErecovery.exe, Powershell logs (if existing) and Eventlogs.
        /// </summary>
        /// <param name="tempPath">The path to the destination directory</param>
        /// <param name="sourcePath">The path to the source directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void getFilesToCopy(string tempPath, string sourcePath, StringBuilder internalLog)
        {
            // Every exception in this method is caught below and only logged. Files copied before
            // the failure stay in the temp folder, and the rest of that source is skipped.
            try
            {
                // One flag is shared by both setup.log searches below; once set, it stays set for
                // the rest of this call.
                var done = false;
                //Contains all files of a given path
                var sourceFiles = Directory.GetFiles(sourcePath);

                //Contains all directories of a given path
                var sourceDirs = Directory.GetDirectories(sourcePath);

                // The Windows folder is matched by exact string equality, so a subfolder such as
                // SysNative\winevt\Logs does not take this case.
                var winDir = System.Environment.GetEnvironmentVariable("windir");

                //Case Windows Folder
                if (sourcePath.Equals(winDir))
                {
                    // Case order matters: the Windows folder, then anything under ProgramData,
                    // then DISM, winevt and GroupPolicy by substring, and everything else goes to
                    // the product-folder case.
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug($"Start collecting files from '{sourcePath}'");
                    foreach (var file in sourceFiles)
                    {
                        // Contains matches anywhere in the full path, so any top-level file whose
                        // path includes "WindowsUpdate.log" is copied into log2017.
                        if (file.Contains("WindowsUpdate.log"))
                        {
                            internalLog.AppendLine("--copy " + file);
                            log.Debug($"Copy: '{file}' --> '{Path.Combine(tempPath, "log2017")}'");
                            copyFilesToTemp(file, Path.Combine(tempPath, "log2017"));
                        }
                    }

                    // Reading Windows\Temp throws if it is missing, which ends this call through
                    // the outer catch.
                    var dir = new DirectoryInfo(Path.Combine(sourcePath, "Temp"));
                    // Unlike GetDirectories patterns, Contains is case-sensitive, so only folder
                    // names with upper-case "AVSETUP" qualify.
                    var tempAvira = dir.GetDirectories().Where(name => name.Name.Contains("AVSETUP")).ToList();

                    // Never found for real - only for Avira <= EU 2018.3 
                    if (tempAvira.Count > 0)
                    {
                        // Only the folder with the greatest name in descending string order is
                        // searched.
                        var searchFolder = tempAvira.OrderByDescending(name => name.Name).ToList();
                        internalLog.AppendLine("Start collecting files from " + searchFolder[0].FullName);
                        log.Debug($"Start collecting files from '{searchFolder[0].FullName}'");
                        sourceFiles = Directory.GetFiles(searchFolder[0].FullName);
                        foreach (var file in sourceFiles)
                        {
                            if (file.Contains("setup.log"))
                            {
                                internalLog.AppendLine("--copy " + file);
                                log.Debug($"Copy: '{file}' --> '{tempPath}'");
                                done = true;
                                // Every match is copied into the Avira\Avsetup subfolder of the
                                // report; several matches overwrite one another only if they share
                                // a file name.
                                copyFilesToTemp(file, Path.Combine(tempPath, "Avira\\Avsetup"));
                            }
                        }
                        if (!done)
                        {
                            internalLog.AppendLine("--file setup.log not found");
                            log.Debug("File 'setup.log' not found");
                        }
                    }
                    else
                    {
                        log.Debug($"Folder AVSETUP_... not found in: {dir}");
                        internalLog.AppendLine("Folder AVSETUP_... not found in: " + dir.ToString());
                    }
                }
                //Case ProgramData (log, config & powershell folder)
                else if (sourcePath.Contains(programDataPath))
                {

                    // The substring checks below are tried in order, so a path containing both the
                    // vendor name and "PowerShell" takes the first case.
                    internalLog.AppendLine("Start collecting files from " + sourcePath);
                    log.Debug("Start collecting files from " + sourcePath);
                    //Due to folder structure of EU Version, there is the need of a different copy procedure.
                    //Therefore this if-case is needed, saving the files to a different filepath and copying AVIRA files.

                    if (sourcePath.Contains("Avira"))
                    {
                        // Copying reads the fixed config and logfiles subfolders of sourcePath,
                        // chosen by a lower-case test on each subfolder's full path.
                        foreach (var sourceDir in sourceDirs)
                        {
                            var lSourceDir = sourceDir.ToLower();

                            if (lSourceDir.Contains("config"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, "Avira\\config"), Path.Combine(sourcePath, "config"), internalLog);
                            }

                            else if (lSourceDir.Contains("logfiles"))
                            {
                                copyAllFromFolder(Path.Combine(tempPath, @"Avira\logfiles"), Path.Combine(sourcePath, "logfiles"), internalLog);
                            }
                        }
                    }
                    else if (sourcePath.Contains("PowerShell"))
                    {
                        // Callers pass a path ending in a separator, so GetDirectoryName only
                        // removes that separator. For example "...\PowerShell\" gives the name
                        // "PowerShell", and the target becomes "<temp>PowerShell\".
                        string name = Path.GetFileName(Path.GetDirectoryName(sourcePath));
                        string path = getPath(tempPath, name);
                        log.Debug($"Start collecting powershell files: '{sourcePath}' --> '{path}'");
                        copyPowerShellFolder(path, sourcePath, internalLog);
                    }

                    else
                    {
                        // Subfolders are scanned first, then the top-level files are handed to
                        // copyProgramDataFolder below.
                        foreach (var sourceDir in sourceDirs)
                        {
                            internalLog.AppendLine("--Scan current folder " + sourceDir);
                            log.Debug("Scan current folder " + sourceDir);

                            string dirName = Path.GetFileName(sourceDir);

                            // sourceFiles is replaced with this subfolder's files; the setup.log
                            // search below uses that list.
                            sourceFiles = Directory.GetFiles(sourceDir);
                            // An empty PowerShell folder is skipped on purpose, as the comment
                            // below explains.
                            if (dirName.Equals(Resources.PowerShellFolder))
                            {
                                //Generating an error.log file should not happen when the powershell folder is empty
                                //-> Error.log file will be created but might contain a new powershell session that is no use for the error report.

                                if (Directory.GetFiles(sourceDir).Length != 0)
                                {
                                    internalLog.AppendLine("Start collecting files from PowerShell folder");
                                    log.Debug("Start collecting files from PowerShell folder");
                                    copyPowerShellFolder(tempPath, sourceDir, internalLog);

                                }
                                else
                                {
                                    internalLog.AppendLine("--PowerShell folder is empty");
                                }
                            }
                            else if (dirName.Contains("log"))
                            {
                                // Any subfolder whose name contains "log" triggers a copy of
                                // sourcePath's fixed "logs" folder. If that folder is missing,
                                // GetFiles throws and the outer catch ends this call.
                                internalLog.AppendLine("----Copy log files");
                                log.Debug("Copy log files (new 2017 method)");
                                copyAllFromFolder(Path.Combine(tempPath, "log2017"), Path.Combine(sourcePath, "logs"), internalLog);
                            }
                            else if (dirName.Contains("Avira"))
                            {
                                internalLog.AppendLine("Start collecting files from " + sourceDir);
                                log.Debug("Start collecting files from " + sourceDir);
                                foreach (var file in sourceFiles)
                                {
                                    if (file.Contains("setup.log"))
                                    {
                                        internalLog.AppendLine("--copy " + file);
                                        log.Debug("copy " + file);
                                        done = true;
                                        // Matched setup.log files go into the Avira subfolder of
                                        // the report.
                                        copyFilesToTemp(file, Path.Combine(tempPath, @"Avira\"));
                                    }
                                }
                                if (!done)
                                {
                                    log.Debug("--file setup.log not found");
                                    internalLog.AppendLine("--file setup.log not found");
                                }
                            }
                        }

                        log.Debug("Start collecting files from " + sourcePath);
                        internalLog.AppendLine("Start collecting files from " + sourcePath);
                        // Top-level .conf files and the SNMP discovery file, plus the PowerShell
                        // folder, are handled there.
                        copyProgramDataFolder(tempPath, sourcePath, internalLog);
                    }

                }
                // Case DISM logs
                else if (sourcePath.Contains("DISM"))
                {
                    // Top-level DISM files go into log2017 beside the Windows update logs.
                    log.Debug("Start collecting DISM files."); 
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, internalLog);
                }
                //Case Group-Policy files
                else if (sourcePath.Contains("winevt"))
                {
                    log.Debug("Start collecting winevt (Group policies) files");
                    // Each of the three logs is copied by name into the eventlog subfolder, where
                    // the exported Application and System logs are moved at the end of
                    // startProcedure.
                    copySpecificFromFolder(Path.Combine(tempPath, "eventlog"), sourcePath, "Microsoft-Windows-GroupPolicy%4Operational.evtx", internalLog);
                    copySpecificFromFolder(Path.Combine(tempPath, "eventlog"), sourcePath, "Microsoft-Windows-TaskScheduler%4Maintenance.evtx", internalLog);
                    copySpecificFromFolder(Path.Combine(tempPath, "eventlog"), sourcePath, "Microsoft-Windows-TaskScheduler%4Operational.evtx", internalLog);
                }
                // Case gpt.ini -> Group Policies
                else if (sourcePath.Contains("GroupPolicy"))
                {
                    log.Debug("Start collecting GroupPolicy files.");
                    copyAllFromFolder(Path.Combine(tempPath, "log2017"), sourcePath, internalLog);
                }
                //Case QuaneVex folder
                else
                {
                    // Only subfolders are inspected here; the product folder's own top-level files
                    // are copied only in the recovery-folder branch below.
                    internalLog.AppendLine("Start collecting files from QuaneVex folder");
                    log.Debug("Start collecting files from QuaneVex folder");
                    foreach (var sourceDir in sourceDirs)
                    {
                        internalLog.AppendLine("--Scan current folder " + sourceDir);
                        log.Debug("Scan current folder " + sourceDir);
                        string dirName = Path.GetFileName(sourceDir);

                        // The config subfolder is matched exactly, case-sensitively, and copied
                        // into "<temp>config\".
                        if (dirName.Equals("config"))
                        {
                            internalLog.AppendLine("----Copy config files");
                            log.Debug("Copy config files");
                            copyAllFromFolder(getPath(tempPath, dirName), sourceDir, internalLog);
                        }
                        //recovery folder
                        else if (sourcePath.Equals(ServiceHelper.processesDictionary[ServiceHelper.Services.SE3Recovery].ServiceFolder))
                        {
                            // sourceFiles still lists sourcePath's own top-level files, so the
                            // same files are copied again for each non-config subfolder,
                            // overwriting the earlier copies.
                            internalLog.AppendLine("Start collecting files from " + dirName + " folder");
                            log.Debug("Start collecting files from " + dirName + " folder");
                            foreach (var file in sourceFiles)
                            {
                                var fileExtension = Path.GetExtension(file);
                                // Extension checks are case-sensitive, so a ".TXT" file is not
                                // copied.
                                if (fileExtension.Equals(".txt") || fileExtension.Equals(".eventlog") || fileExtension.Equals(".conf"))
                                {
                                    internalLog.AppendLine("--copy " + file);
                                    log.Debug("copy " + file);
                                    copyFilesToTemp(file, tempPath);
                                }
                            }
                        }

                        else if (dirName.Equals("service"))
                        {
                            // Subfolders of service are sorted by name descending and only the
                            // first is used. An empty service folder makes index 0 throw, which
                            // the outer catch reports and which ends the scan.
                            var dir = new DirectoryInfo(sourceDir);
                            var serviceTempDir = dir.GetDirectories().OrderByDescending(x => x.Name).ToList();

                            //avira logs
                            string welratoPath = Path.Combine(serviceTempDir[0].FullName, "welrato\\tmp\\");
                            // The welrato\tmp folder is copied whole into Avira\welrato\tmp of the
                            // report when present, otherwise only noted.
                            if (Directory.Exists(welratoPath))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + welratoPath);
                                log.Debug("--! welrato-folder found: " + welratoPath);
                                copyAllFromFolder(Path.Combine(tempPath, "Avira\\welrato\\tmp\\"), welratoPath, internalLog);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + welratoPath);
                                log.Debug("--! welrato-folder not found: " + welratoPath);
                            }

                            //tasks
                            string welratoPath2 = Path.Combine(serviceTempDir[0].FullName, "welrato\\");
                            if (Directory.Exists(welratoPath2))
                            {
                                internalLog.AppendLine("--! welrato-folder found: " + welratoPath2);
                                log.Debug("--! welrato-folder found: " + welratoPath2);
                                // jobsOnly limits this copy to files named like Job[...].result,
                                // placed in the jobresults subfolder.
                                copyAllFromFolder(Path.Combine(tempPath, "jobresults\\"), welratoPath2, internalLog, true);
                            }
                            else
                            {
                                internalLog.AppendLine("--! welrato-folder not found: " + welratoPath2);
                                log.Debug("--! welrato-folder not found: " + welratoPath2);
                            }

                            // Path.Combine of a one-element array returns that element, so this is
                            // the chosen service subfolder itself.
                            string serviceDebugPath = Path.Combine(new string[] { serviceTempDir[0].FullName });
                            // Copies the first file whose path contains "SE-ServiceDebug" to the
                            // report root.
                            copySpecificFromFolder(tempPath, serviceDebugPath, "SE-ServiceDebug", internalLog);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Source and target are both logged so a failed case can be traced to its folder.
                log.Error("Error while getting files for tempfolder: Temppath: " + tempPath + ", Source: " + sourcePath + ", " + ex.Message);
            }
        }

        /// <summary>
        /// Function to copy all files from ProgramData (all .conf files and other QuaneVex Config-files)
        /// </summary>
        /// <param name="tempPath">The path to the destination directory</param>
        /// <param name="sourcePath">The path to the source directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void copyProgramDataFolder(string tempPath, string sourcePath, StringBuilder internalLog)
        {
            // Only the top-level files are considered, and an empty folder does nothing without
            // any message.
            var sourceFiles = Directory.GetFiles(sourcePath);
            if (sourceFiles.Length != 0)
            {
                foreach (var file in sourceFiles)
                {
                    // .conf files go to the backup subfolder, joined to tempPath by plain
                    // concatenation.
                    if (Path.GetExtension(file).Equals(_fileExtensions[Resources.Conf]))
                    {
                        copyFilesToTemp(file, tempPath + Resources.BackupFolder);
                    }
                    else if (file.Contains(Resources.SNMPDiscoverDB))
                    {
                        // The SNMP discovery file is matched by name anywhere in its path and
                        // copied to the report root; files matching neither test are ignored.
                        copyFilesToTemp(file, tempPath);
                    }

                }
                // A second scan just for reporting: a missing .conf file is noted but stops
                // nothing.
                if (Directory.GetFiles(sourcePath, "*.conf").Length == 0)
                {
                    internalLog.AppendLine("--! Missing config files in " + sourcePath);
                    log.Debug("--! Missing config files in " + sourcePath);
                }

                // The PowerShell folder path is built by plain concatenation, so the separator
                // must come from sourcePath or the resource value.
                if (Directory.Exists(sourcePath + Resources.PowerShellFolder))
                {
                    // A trailing backslash is appended before recursing. The branch getFilesToCopy
                    // then takes depends on the text of the resulting path.
                    getFilesToCopy(tempPath, sourcePath + Resources.PowerShellFolder + _delimiter[Resources.FolderDelimiter], internalLog);
                }
                else
                {
                    // A missing PowerShell folder is only noted in both logs.
                    internalLog.AppendLine("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                    log.Debug("--! " + sourcePath + Resources.PowerShellFolder + " Folder does not exist");
                }
            }
        }

        /// <summary>
        /// Function to copy PowerShellFolder from sourcePath to tempPath and catch subfolders.
        /// </summary>
        /// <param name="tempPath">The path to the destination directory</param>
        /// <param name="sourcePath">The path to the source directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void copyPowerShellFolder(string tempPath, string sourcePath, StringBuilder internalLog)
        {
            // The file list is read once, while the checks below query the folder again.
            var sourceFiles = Directory.GetFiles(sourcePath);
            var sourceDirs = Directory.GetDirectories(sourcePath);
            string powerShellFolderName = Path.GetFileName(sourcePath);
            // getPath appends the folder name. With a trailing separator on sourcePath,
            // GetFileName returns an empty name and the target is tempPath plus a backslash.
            tempPath = getPath(tempPath, powerShellFolderName);

            // Top-level files are copied into the PowerShell target folder.
            if (Directory.GetFiles(sourcePath).Length != 0)
            {
                foreach (var file in sourceFiles)
                {
                    copyFilesToTemp(file, tempPath);
                }
            }
            //recursive getting of subfolder in the Powershell folder
            if (Directory.GetDirectories(sourcePath).Length != 0)
            {
                // Passing a directory makes copyFilesToTemp create only the target folder, so it
                // exists even when subfolder copies fail.
                copyFilesToTemp(sourcePath, tempPath); //To catch badly ended powershell sessions
                foreach (var dir in sourceDirs)
                {
                    // Each subfolder goes back through getFilesToCopy with a trailing backslash;
                    // recursion ends at folders without subfolders.
                    getFilesToCopy(tempPath, dir + _delimiter[Resources.FolderDelimiter], internalLog);
                }
            }
            // Checked against the folder's current entries, so a folder with only subfolders is
            // not reported as empty.
            if (!Directory.GetFileSystemEntries(sourcePath).Any())
            {
                internalLog.AppendLine("--PowerShell Folder is empty");
                log.Debug("--PowerShell Folder is empty");
            }
        }

        /// <summary>
        /// Small function for adding tempNameSeperator to foldernames in resultant path depending on tempPath and sourcePath
        /// </summary>
        /// <param name="resultantPath">Path that will be manipulated e.g. Tempfolder</param>
        /// <param name="nameToAdd">name to add to the resultant path e.g. taken from the source directory</param>
        /// <returns>returns the final path</returns>
        private static string getPath(string resultantPath, string nameToAdd)
        {
            // Plain concatenation: "C:\T\" with "config" gives "C:\T\config\". It relies on
            // resultantPath already ending in a separator.
            return resultantPath + nameToAdd + "\\";
        }

        /// <summary>
        /// This function copies a specific logfile (defined in fileName) from the sourcepath to the temppath
        /// </summary>
        /// <param name="tempPath">Path to the tempfile folder to get the files from</param>
        /// <param name="sourcePath">Path to the eventlog folder </param>
        /// <param name="fileToSearch">Name of the logfile to search for</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void copySpecificFromFolder(string tempPath, string sourcePath, string fileToSearch, StringBuilder internalLog)
        {
            //Contains all files of a given path
            var sourceFiles = Directory.GetFiles(sourcePath);
            // A missing folder throws here and reaches the caller's catch; only an empty one is
            // logged.
            if (sourceFiles.Length != 0)
            {
                foreach (var file in sourceFiles)
                {
                    // Substring match on the full path, and break stops after the first hit in
                    // GetFiles order. A file that is not found leaves no log entry.
                    if (file.Contains(fileToSearch))
                    {
                        log.Debug($"{fileToSearch} file found");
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

        /// <summary>
        /// This function copies a file from the sourcepath to the temppath
        /// </summary>
        /// <param name="sourcePath">Path to the sourcefile</param>
        /// <param name="targetPath">Path to the targetfolder</param>
        private static void copyFilesToTemp(string sourcePath, string targetPath)
        {
            // GetAttributes throws when the source no longer exists, and the caller's catch
            // decides what happens next.
            var attributeSource = File.GetAttributes(sourcePath);

            //Is this Path already existing -> nothing to do
            if (!Directory.Exists(targetPath))
            {
                log.Debug($"Creating: '{targetPath}'");
                // Created on demand, so callers can pass nested targets such as
                // "<temp>Avira\welrato\tmp\" without preparing them.
                Directory.CreateDirectory(targetPath);
            }

            // A directory source is never copied; the call only ensures the target folder exists.
            if ((attributeSource & FileAttributes.Directory) != FileAttributes.Directory)
            {
                // The file name is taken after the last backslash, so only Windows separators are
                // recognised here.
                var name = sourcePath.Substring(sourcePath.LastIndexOf(_delimiter[Resources.FolderDelimiter]) + 1);
                log.Debug($"Copy: '{sourcePath}' --> '{Path.Combine(targetPath, name)}'");
                // Overwrite is on, so a later copy with the same name replaces an earlier one.
                File.Copy(sourcePath, Path.Combine(targetPath, name), true);
            }
        }

        /// <summary>
        /// Copies all files from a given directory to specified temp folder
        /// </summary>
        /// <param name="tempPath">The path to the destination directory</param>
        /// <param name="sourcePath">The path to the source directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        private static void copyAllFromFolder(string tempPath, string sourcePath, StringBuilder internalLog , bool jobsOnly = false)
        {
            // Only top-level files are copied; subfolders are not descended into.
            var sourceFiles = Directory.GetFiles(sourcePath);
            if (sourceFiles.Length != 0)
            {
                if (jobsOnly)
                {
                    foreach (var file in sourceFiles)
                    {
                        // Matches paths with a word-bounded "Job[...].result" and no '$' after it.
                        // For example "...\Job[7].result" matches, but "...\MyJob[7].result" does
                        // not, because "yJ" has no word boundary.
                        Regex regexJobs = new Regex(@"^(.*?(\bJob\[(.*?)\]\.result\b)[^$]*)$");
                        if (regexJobs.IsMatch(file))
                            copyFilesToTemp(file, tempPath);
                    }
                }
                else
                {
                    foreach (var file in sourceFiles)
                    {
                        copyFilesToTemp(file, tempPath);
                    }
                }
            }
            else
            {
                // An empty folder is noted in both logs and nothing is copied.
                internalLog.AppendLine("--Folder " + Path.GetFileName(sourcePath) + " is empty");
                log.Debug("--Folder " + Path.GetFileName(sourcePath) + " is empty");
            }
        }

        /// <summary>
        /// This function starts the process of writing a system summary to the temporary folder
        /// </summary>
        /// <param name="temporaryDirectory">Path where to save the summary file</param>
        /// <param name="quaneVexDirectoryPath">Path to the QuaneVex directory</param>
        /// <param name="internalLog">Reference to the reports internal log</param>
        /// <param name="reportStep">The reportStep for the UI to make progress</param>
        private static void writeSummary(string temporaryDirectory, string quaneVexDirectoryPath, StringBuilder internalLog, [Optional] ReportStep2Create reportStep)
        {
            // Both lines go to internalLog, so the report shows when summary writing began.
            internalLog.AppendLine("Creating system summary");

            internalLog.AppendLine("Start to write summary");
            // The Summary writes into the temp folder; startProcedure later waits for its
            // summary.txt there.
            Summary summary = new Summary(temporaryDirectory, quaneVexDirectoryPath);
            // The progress step is attached only for UI runs, so the console path leaves it unset.
            if (reportStep != null)
                summary.reportStep2Create = reportStep;

            summary.writeSummary();
            log.Debug("System summary created");
            internalLog.AppendLine("System summary created");
        }

        /// <summary>
        /// This function stops all powerShell instances
        /// </summary>
        private static void stopPowerShell()
        {
            try
            {
                // The WMI query text comes from resources; both the searcher and its result
                // collection are disposed by the using blocks.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(Resources.WmiCommandPowerShell)))
                    using (ManagementObjectCollection managementObjects = searcher.Get())
                    {

                        foreach (ManagementObject managementObject in managementObjects)
                        {
                            string commandLine = string.Empty;
                            try
                            {
                                //Processes may end in the short timespan between GetService and this point -> no sweat
                                //Also the CommandLine property can be NULL, catch that as well
                                commandLine = managementObject[Resources.CommandLineText].ToString();

                            }
                            catch (Exception exception)
                            {
                                // A vanished process or null CommandLine skips only this object.
                                // The continue also bypasses the Dispose call at the end of the
                                // loop body.
                                log.Error("Non Critical: Exception while stopping Powershell, " + exception.Message);
                                continue;
                            }

                            // Only PowerShell processes whose command line contains the daemon
                            // folder text are ended; others are left running.
                            if (commandLine.Contains(Resources.DaemonFolderinPowerShell))
                            {
                                // GetProcessById sits outside the inner try. If the process has
                                // already exited, it throws to the outer catch, which ends the
                                // loop so later matches are not killed.
                                Process powerShellProcess = Process.GetProcessById(Int32.Parse(managementObject[Resources.ProcessId].ToString()));
                                try
                                {
                                    try
                                    {
                                        // A failed Kill is logged as non-critical and the loop
                                        // moves on to the next process.
                                        powerShellProcess.Kill();
                                    }
                                    catch (Exception exception)
                                    {
                                        log.Error("Non Critical: Exception while stopping Powershell Process, " + exception.Message);
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        powerShellProcess = null;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            // Each WMI object is disposed as soon as it has been checked.
                            managementObject.Dispose();
                        }
                    }

            }
            catch (Exception exception)
            {
                // Any failure of the query itself is only logged, and report collection goes on.
                log.Error("Exception while handling Powershell Process, " + exception.Message);
            }
        }
        #endregion
    }
}
