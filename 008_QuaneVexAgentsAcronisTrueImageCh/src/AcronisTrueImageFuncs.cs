/*
 * Checks a local Acronis True Image or Cyber Protect Home Office installation and fills a
 * caller-supplied Result with per-backup and per-service states plus a plain-text report.
 * getBackupInformations drives the whole check. It loads backup IDs and names from the XML
 * definitions in the scripts folder, confirms the installation and its version from the registry's
 * Uninstall entries, then reads the newest log for each configured backup to get its last run time
 * and status text. The parsed major version picks the log format: either one ti_demon log per
 * backup read line by line, or XML service logs merged through getLogInformation. Folders come
 * from the Acronis registry key, trying the 64-bit view before the 32-bit one and falling back to
 * fixed ProgramData paths. Each backup is judged on its age and its log result, the automatic
 * Acronis services are checked last, and any failure sets the overall state to Error.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
namespace QuaneVex.Agents.AcronisTrueImageCheckAgent
{
    /// <summary>
    /// Keeps per-call state in instance fields (backups, backupInfo, the version flags and the
    /// report builder). getBackupInformations fills them before the helpers that read them run, so
    /// two overlapping calls on one instance would share these fields.
    /// </summary>
    public class AcronisTrueImageFuncs
    {
        /// <summary>
        /// The logger is taken for the agent class rather than this class, so these messages appear
        /// under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisTrueImageCheckAgent));
        /// <summary>
        /// default logs path
        /// </summary>
        private readonly string logFolder = @"C:\ProgramData\Acronis\TrueImageHome\Logs";
        /// <summary>
        /// Used by getFolderFromRegistry as the scripts fallback when the registry yields no
        /// Scripts value.
        /// </summary>
        private readonly string scriptsFolder = @"C:\ProgramData\Acronis\TrueImageHome\Scripts";
        /// <summary>
        /// Cyber Protect Home Office configuration
        /// </summary>
        private readonly string logFolderCPHO = @"C:\ProgramData\Acronis\CyberProtectHomeOffice\Logs";
        private readonly string scriptsFolderCPHO = @"C:\ProgramData\Acronis\CyberProtectHomeOffice\Scripts";
        private string acronisVersion = string.Empty;
        private string displayName = string.Empty;
        /// <summary>
        /// Configured backup IDs that getBackupList did not find. Rebuilt on each
        /// getBackupInformations call.
        /// </summary>
        private List<string> missingBkups;

        /// <summary>
        /// Keyed by backup UID. Being sorted, it makes the per-backup report and the result items
        /// appear in UID order rather than in the order they were found.
        /// </summary>
        private SortedDictionary<string, BackupInformation> backupInfo;
        /// <summary>
        /// Maps the uuid from each scripts-folder XML definition to its display name.
        /// getTaskNameByID and the log readers depend on it, so it has to be filled first.
        /// </summary>
        private Dictionary<string, string> backups;
        private bool isVersion2017;
        private bool isVersion2018;
        private bool isVersion2021;
        private const string _propertyLogs = "Logs";
        private const string _propertyScripts = "Scripts";
        /// <summary>
        /// Collects the human-readable report across the whole check. It is assigned to
        /// result.Message at each return point.
        /// </summary>
        StringBuilder oldMessage;
        /// <summary>
        /// Compared with OSTools.getArchitecture() to decide whether both the 64-bit and the 32-bit
        /// registry views are searched.
        /// </summary>
        private const int osversion = 64;

        /// <summary>
        /// maxDaysWithoutBackup is the age limit in days, backupList holds the configured backup
        /// IDs joined by "|,|", and result is the caller's object, which is updated and returned.
        /// The backup section runs only when result arrives in the OK state. The service section
        /// runs whenever Acronis is installed.
        /// </summary>
        public Result getBackupInformations(Double maxDaysWithoutBackup, string backupList, Result result)
        {
            //Reset values
            acronisVersion = string.Empty;
            displayName = string.Empty;

            // Loaded before the install check, because both the missing-backup test and the log
            // readers look up IDs in this dictionary.
            backups = getBackupList();

            missingBkups = new List<string>();
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Acronis True Image Overview");
            oldMessage.AppendLine("---------------------------");
            bool summaryStatusOK = true;

            // Besides returning true or false, isAcronisInstalled calls setProductInfo, which
            // fills acronisVersion and displayName. The version parsing below relies on that, so
            // this call has to come first.
            if (!isAcronisInstalled())
            {
                oldMessage.AppendLine("Acronis True Image isn't installed or damaged on this computer.");
                log4.Debug("Acronis True Image isn't installed or damaged on this computer.");
                result.State = ResultState.Error;
                result.addValue("notInstalled", new ResultValue(ResultState.Error));
                result.Message = oldMessage.ToString();
                return result;
            }

            // A result that is already in a non-OK state skips the whole backup evaluation, and
            // only the services are reported.
            if (result.State == ResultState.OK)
            {
                oldMessage.AppendLine("Version: " + acronisVersion);
                try
                {
                    // Takes the first two characters as the major version. For example, "25.6"
                    // gives 25, which falls in 22..25 and sets isVersion2018. Values from 26 up
                    // set isVersion2021, and values below 20 clear the 2017 and 2018 flags. A
                    // version shorter than two characters, or one that is not numeric, throws and
                    // lands in the catch.
                    int curAcronisListVersion = Int32.Parse(acronisVersion.Substring(0, 2));
                    if(curAcronisListVersion < 20)
                    {
                        isVersion2017 = false;
                        isVersion2018 = false;
                    }
                    else if (curAcronisListVersion >= 20 && curAcronisListVersion <= 21)
                    {
                        isVersion2017 = true;
                    }
                    else if (curAcronisListVersion > 21 && curAcronisListVersion < 26)
                    {
                        isVersion2018 = true;
                    }
                    else
                    {
                        isVersion2021 = true;
                    }
                }
                catch (Exception)
                {
                    log4.Debug("Exception in version checking. Using old way. ");
                    // This fallback compares the prefix as text. When none of the listed prefixes
                    // match, no flag is set and the older XML service-log path below is taken.
                    string versionPrefix = acronisVersion.Length >= 2 ? acronisVersion.Substring(0, 2) : acronisVersion;
                    if (versionPrefix.Equals("20") || versionPrefix.Equals("21"))
                    {
                        isVersion2017 = true;
                    }
                    else if (versionPrefix.Equals("22") || versionPrefix.Equals("23") || versionPrefix.Equals("26"))
                    {
                        isVersion2018 = true;
                    }
                }

                // Records the detected product name and version as an informational value,
                // whatever the state of the backups turns out to be.
                ResultValue softInfoVal = new ResultValue(ResultState.Info);
                softInfoVal.addValue("acronisName", displayName);
                softInfoVal.addValue("version", acronisVersion);
                result.addValue("acronisInfo", softInfoVal);

                // For example, "A|,|B" splits into ["A","B"]. An empty backupList splits into one
                // empty ID. That ID matches no uuid key, because getBackupList adds only non-empty
                // uids, so it is reported as missing.
                List<string> bkupListFromAgentCfgActw = backupList.Split(new string[] { "|,|" }, StringSplitOptions.None).ToList();
                foreach (string backupAgent in bkupListFromAgentCfgActw)
                {
                    // if != in parameter and current list don't contain the wanted one. Missing one (backupList - IDs of backups with info(current, file))
                    if (!bkupListFromAgentCfgActw.Any() || !backups.ContainsKey(backupAgent))
                    {
                        missingBkups.Add(backupAgent);
                        summaryStatusOK = false;
                    }
                }
                if (!summaryStatusOK)
                {
                    oldMessage.AppendLine(); // ^^ For ISO integration
                    oldMessage.AppendLine("The following backups were not found. Please make sure your backup still exists!");
                    oldMessage.AppendLine(); // ^^ For ISO integration
                    oldMessage.AppendLine("Missing Backups");
                    oldMessage.AppendLine("---------------------------");
                    // Missing backups turn the whole result into Error even if every existing
                    // backup is healthy.
                    result.State = ResultState.Error;
                    foreach (string bkUIDOfMissingBkup in missingBkups)
                    {
                        ResultValue missingBkupValues = new ResultValue(ResultState.Error);
                        oldMessage.AppendLine(bkUIDOfMissingBkup); // ^^ For ISO integration
                        missingBkupValues.addValue("missingBackup",bkUIDOfMissingBkup);
                        // One value is added per missing ID, each under the same
                        // "missingBackupInfo" key.
                        result.addValue("missingBackupInfo", missingBkupValues);
                    }
                    log4.Debug("Choosen Backups in Acronis True Image Backuplist not found");
                }
                //Read files-------------------
                try
                {
                    // Recreated on every call. getLogInformation writes into this field, so it has
                    // to exist before the log files are read.
                    backupInfo = new SortedDictionary<string, BackupInformation>();

                    try
                    {
                        // Comes from the registry when possible, otherwise from the TrueImageHome
                        // default path.
                        string folder = getLogFolder();
                        // When any of the three flags is set, logs are per-backup text files.
                        // Otherwise the older single XML service-log format is parsed.
                        if (isVersion2017 || isVersion2018 || isVersion2021)
                        {
                            // new Version with multiple information files
                            if (Directory.Exists(folder + "\\ti_demon\\"))
                            {
                                log4.Debug("Using modern 2017 path");
                                // Newer installations keep the per-backup logs in a ti_demon
                                // subfolder. When it is absent, the base log folder is searched
                                // instead.
                                folder = folder + "\\ti_demon\\";
                            }
                            foreach (KeyValuePair<string, string> kvPair in backups)
                            {
                                // This is a substring test on the raw backupList string, not a
                                // lookup in the split list. Any scripts-folder ID whose text
                                // appears somewhere in the parameter is processed.
                                if (backupList.Contains(kvPair.Key))
                                {
                                    log4.Debug("Using folder> " + folder);
                                    // Newest file first, ordered by last write time. If no file
                                    // matches, the backup is recorded as not run yet.
                                    List<FileInfo> fileList = getBackupFilesInDescendingOrderFilteredByName(folder, kvPair.Key);
                                    if (fileList.Count == 0)
                                    {
                                        // The two-argument constructor leaves lastBackup at
                                        // DateTime.MinValue. The summary loop treats that as "not
                                        // run yet".
                                        BackupInformation backInfoNotRun = new BackupInformation(kvPair.Key, kvPair.Value);
                                        backInfoNotRun.setLastBkupDateState(ResultState.Error);
                                        backupInfo.Add(kvPair.Key, backInfoNotRun);
                                        continue;
                                    }
                                    log4.Debug("### ACRONIS LOGFILE LIST  ###");
                                    foreach (FileInfo file in fileList)
                                    {
                                        log4.Debug("FILE: " + file.FullName);
                                    }


                                    // Iterate over index 0 as this is the newest file
                                    try
                                    {
                                        // A StreamReader opened by path allows only shared
                                        // reading. A log that another process holds open for
                                        // writing raises the IOException handled below.
                                        using (StreamReader reader = new StreamReader(fileList[0].FullName))
                                        {
                                            List<string> lines = new List<string>();
                                            string line = string.Empty;
                                            StringBuilder multilIine = new StringBuilder();
                                            while ((line = reader.ReadLine()) != null)
                                            {
                                                // Lines starting with "|" are continuation text. Those
                                                // following the last ordinary line are collected and
                                                // appended to it, so the status text can span several
                                                // lines.
                                                if (!line.StartsWith("|"))
                                                {
                                                    lines.Add(line);
                                                    multilIine.Clear();
                                                }
                                                else 
                                                { 
                                                    multilIine.Append(line);
                                                }
                                            }
                                            // Appends the collected continuation lines to the last
                                            // ordinary line with their leading pipes kept. For
                                            // example, "A", "|b", "|c" gives "A|b|c". A file with
                                            // no ordinary line leaves lines empty, so indexing
                                            // throws. That exception is not an IOException, so it
                                            // reaches the outer catch, and the remaining backups
                                            // are not read.
                                            string tmp = (lines[lines.Count - 1]) + multilIine?.ToString();

                                            // Nineteen characters is the length of a "yyyy-MM-dd
                                            // HH:mm:ss" timestamp. Substring(20) then drops the
                                            // single separator after it. A last line shorter than
                                            // 20 characters throws into the outer catch.
                                            string datum = tmp.Substring(0, 19);
                                            tmp = tmp.Substring(20);

                                            string messageStatus = string.Empty;
                                            DateTime dtLastBackup = DateTime.MinValue;
                                            if (isVersion2017)
                                            {
                                                // 2017-style logs separate the date and time with a
                                                // space, while 2018 and 2021 logs use a literal T.
                                                // Either pattern throws when the text does not match
                                                // exactly.
                                                dtLastBackup = DateTime.ParseExact(datum, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                                // Keeps everything after the first colon. For
                                                // example, "INFO: Backup succeeded" gives " Backup
                                                // succeeded", leading space included.
                                                messageStatus = tmp.Substring(tmp.IndexOf(':') + 1);
                                            }
                                            else if (isVersion2018 || isVersion2021)
                                            {
                                                dtLastBackup = DateTime.ParseExact(datum, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                                                // Skips past the first space, then 16 more
                                                // characters and one separator. With the first space
                                                // at index 3, the message starts at index 20.
                                                messageStatus = tmp.Substring(tmp.IndexOf(' ') + 16 + 1);
                                            }

                                            BackupInformation backInfoOld = new BackupInformation(kvPair.Key, kvPair.Value);
                                            backInfoOld.backupName = kvPair.Value;
                                            backInfoOld.message = messageStatus;
                                            backInfoOld.lastBackup = dtLastBackup;
                                            //Add to backup list
                                            backupInfo.Add(kvPair.Key, backInfoOld);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        // The newest log is locked because a run is being written.
                                        // The backup is recorded as running now, and its "-SE- in
                                        // progress" text is accepted as success in the summary
                                        // loop.
                                        log4.Debug("File blocked due to another process: " + kvPair.Value + ", File: " + fileList[0].FullName);

                                        // Add last information we have about the backup (note: the file is currently being written to)
                                        BackupInformation backInfoCurrent = new BackupInformation(kvPair.Key, kvPair.Value);
                                        backInfoCurrent.backupName = kvPair.Value;
                                        backInfoCurrent.message = "-SE- in progress";
                                        // Using the current time keeps the in-progress backup
                                        // inside the age limit.
                                        backInfoCurrent.lastBackup = DateTime.Now;
                                        backupInfo.Add(kvPair.Key, backInfoCurrent);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //old Version with only 1 file
                            foreach (string fullPath in Directory.GetFiles(folder))
                            {
                                // Takes the file name after the last backslash. Only files whose
                                // names contain "service" are parsed as XML service logs.
                                string file = fullPath.Substring(fullPath.LastIndexOf("\\") + 1);
                                DateTime lastWriteTime = File.GetLastWriteTime(fullPath);
                                if (file.Contains("service"))
                                {
                                    // Each matching file may update backupInfo. Across several
                                    // files, the entry with the latest write time wins for each
                                    // task ID.
                                    getLogInformation(fullPath, lastWriteTime, bkupListFromAgentCfgActw);
                                }
                            }
                            // Iteratate over the success list to add failed backups
                            BackupInformation backInfoCurrent = null;
                            // Configured IDs that no service log mentioned but that exist in the
                            // scripts folder get an Error placeholder with no run date. Configured
                            // IDs unknown to the scripts folder were already reported as missing
                            // and are not added here.
                            foreach (string backupId in bkupListFromAgentCfgActw)
                            {
                                if (!backupInfo.ContainsKey(backupId))
                                {
                                    backInfoCurrent = null;
                                    // Loop over the backups
                                    foreach (KeyValuePair<String, String> kvPair in backups)
                                    {
                                        // If the ID is not in backups, backInfoCurrent stays null
                                        // and nothing is added under this ID.
                                        if (kvPair.Key == backupId)
                                        {
                                            // Create the backup object
                                            backInfoCurrent = new BackupInformation(backupId, kvPair.Value);
                                            backInfoCurrent.setLastBkupDateState(ResultState.Error);
                                        }
                                    }
                                    if (backInfoCurrent != null)
                                    {
                                        backupInfo.Add(backupId, backInfoCurrent);
                                    }
                                }
                            }
                             
                        }
                    }
                    catch (Exception ex)
                    {
                        // Whatever backupInfo holds at this point is still summarised below, so
                        // backups read before the failure are reported.
                        log4.Error("Error during loading files from log folder", ex);
                        oldMessage.AppendLine(); // ^^ For ISO integration
                        oldMessage.AppendLine("Error during extraction of information about the backup");
                        result.State = ResultState.Error;
                        result.addValue("unknownInitError", new ResultValue(ResultState.Error));
                    }
                    // Builds one item per backup and counts those that are both recent enough and
                    // logged as successful.
                    List<ResultValue> backupValues = new List<ResultValue> { };
                    int numberOfStartedBkups = 0;
                    foreach (KeyValuePair<string, BackupInformation> entry in backupInfo)
                    {
                        ResultValue result1 = new ResultValue(ResultState.Info);
                        bool isBackupUnderMaxDays = false;
                        bool isBackupOk = false;
                        // MinValue marks a backup with no recorded run. Such backups get only the
                        // not-run fields and never count as started.
                        if (entry.Value.lastBackup != DateTime.MinValue)
                        {
                            // Check globals
                            if ((DateTime.Now - entry.Value.lastBackup).TotalDays > maxDaysWithoutBackup)
                            {
                                entry.Value.setLastBkupDateState(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                entry.Value.setLastBkupDateState(ResultState.OK);
                                isBackupUnderMaxDays = true;
                            }
                            result1.addValue("backup", entry.Value.backupUID);
                            result1.addValue("backupName", entry.Value.backupName);
                            // Formatted with the current culture's default date format.
                            result1.addValue("lastBackup", entry.Value.lastBackup.ToString());
                            result1.addValue("lastBkupDateState", entry.Value.lastBkupDateState);
                            result1.addValue("logMessage", entry.Value.message);

                            //Backup ok?
                            if (isVersion2017 || isVersion2018 || isVersion2021)
                            {
                                // Plain substring checks on the status text, covering English and
                                // German success wording plus the in-progress marker from the
                                // locked-file case. Any other text is treated as failure.
                                if (entry.Value.message.Contains("successful") || entry.Value.message.Contains("succeeded") || entry.Value.message.Contains("erfolgreich")|| entry.Value.message.Contains("-SE- in progress"))
                                {
                                    entry.Value.setlogState(ResultState.OK);
                                    isBackupOk = true;
                                }
                                else
                                {
                                    entry.Value.setlogState(ResultState.Error);
                                    result.State = ResultState.Error;
                                }
                            }
                            else
                            {
                                //old code for LastLogState Backup
                                if (entry.Value.module == 103 && entry.Value.code == 0 || (entry.Value.module == 316 && entry.Value.code == 6))
                                {
                                    entry.Value.setlogState(ResultState.OK);
                                    isBackupOk = true;
                                }
                                else
                                {
                                    entry.Value.setlogState(ResultState.Error);
                                    result.State = ResultState.Error;
                                }
                            }
                            result1.addValue("logState", entry.Value.logState);
                        }
                        else
                        {
                            // Not-run entries carry no logState or logMessage, only the date state
                            // set earlier.
                            result1.addValue("backup", entry.Value.backupUID);
                            result1.addValue("backupName", entry.Value.backupName);
                            result1.addValue("lastBackup", "not run yet");
                            result1.addValue("lastBkupDateState", entry.Value.lastBkupDateState);
                        }
                        if (isBackupUnderMaxDays && isBackupOk)
                        {
                            // Counts only backups that passed both the age check and the log
                            // check.
                            numberOfStartedBkups++;
                        }
                        backupValues.Add(result1);
                        oldMessage.AppendLine();
                        oldMessage.AppendLine(entry.Value.backupName + ": ");
                        oldMessage.AppendLine("---------------------------");
                        oldMessage.AppendLine(entry.Value.toString());
                    }
                    ResultValue backupOVVal = null;
                    // Any backup that failed either check, or had not run, makes the overview
                    // Error. An empty backupInfo gives 0 == 0 and therefore OK.
                    if (numberOfStartedBkups != backupValues.Count)
                    {
                        result.State = ResultState.Error;
                        backupOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        backupOVVal = new ResultValue(ResultState.OK);
                    }
                    // add cnt & check expr
                    backupOVVal.addValue("startCnt", numberOfStartedBkups);

                    //new helpers analogical to svc and check exprs
                    backupValues.ForEach(item => backupOVVal.addValue("items",item));

                    // The overview carries every per-backup item under the "items" key.
                    result.addValue("logInfo", backupOVVal);
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner file-reading try, such as errors while
                    // building the summary values.
                    log4.Error("Acronis True Image check, init funcs: ", ex);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR: Could not init NetApp Hardware health check");
                    result.addValue("unknownInitError", new ResultValue(ResultState.Error));
                }
            }

            // The service check runs even when the backup section was skipped. Only the
            // not-installed return above avoids it.
            List<ServiceController> automaticServices = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string> { "Acronis" }, true);
            oldMessage.AppendLine(); // ^^ For ISO integration
            oldMessage.AppendLine("Service Overview");
            oldMessage.AppendLine("---------------------------");
            List<ResultValue> svcList = new List<ResultValue> { };
            ResultValue svcOVVal = null;
            int startCnt = 0;
            foreach (ServiceController service in automaticServices)
            {
                ResultValue svcVal = null;
                // Any status other than Running, including start or stop pending, counts as
                // stopped and sets the result to Error.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    result.State = ResultState.Error;
                    svcVal = new ResultValue(ResultState.Error);
                    oldMessage.AppendLine(ResultState.Error.ToString() + ": " + service.DisplayName + " is stopped."); // ^^ For ISO integration
                }
                else
                {
                    svcVal = new ResultValue(ResultState.OK);
                    oldMessage.AppendLine(ResultState.OK.ToString() + ": " + service.DisplayName + " is running."); // ^^ For ISO integration
                    startCnt++;
                }
                svcVal.addValue("svcState", service.Status.ToString());
                svcVal.addValue("svcName", service.ServiceName);
                svcVal.addValue("dispName", service.DisplayName);
                // This is the running count so far, not the final total. For example, with
                // services running, stopped and running in that order, the items carry 1, 1 and 2.
                svcVal.addValue("startCnt", startCnt);
                svcList.Add(svcVal);
            }
            // Any non-running service makes the service overview Error. With no matching services,
            // 0 == 0 gives OK.
            if (startCnt != svcList.Count)
            {
                result.State = ResultState.Error;
                svcOVVal = new ResultValue(ResultState.Error);
            }
            else
            {
                svcOVVal = new ResultValue(ResultState.OK);
            }
            // add cnt
            svcOVVal.addValue("startCnt", startCnt);

            svcList.ForEach(item => svcOVVal.addValue("items", item));
            // Add svcOVVal to agent result
            result.addValue("svcInfo", svcOVVal);
            // ISO integration, new Line after Backup&Svc Overview
            oldMessage.AppendLine();
            
            // The report text is assigned only here and at the not-installed return.
            result.Message = oldMessage.ToString();
            return result;
        }
        /// <summary>
        /// Checks if Acronis True Image is installed.
        /// </summary>
        /// <returns>Is Acronis True Image installed?</returns>
        public bool isAcronisInstalled()
        {
            // Matching is by substring of each Uninstall DisplayName. Every matching entry calls
            // setProductInfo, so when several products match, the last one enumerated sets the
            // version and name.
            bool installed = false;

            Dictionary<string, ProductInfo>  products = new Dictionary<string, ProductInfo>();

            log4.Debug("Architecture:" + OSTools.getArchitecture());
            // On 64-bit systems, both registry views are read so that products registered under
            // either view are found.
            if (OSTools.getArchitecture() == osversion)
            {
                log4.Debug("call 64 bit funcs..");
                products = GetInstalledProgramsFromRegistry(true);
            }
            else
            {
                products = GetInstalledProgramsFromRegistry(false);
            }

            try
            {
                // An exception during this loop is logged, and whatever was found before it is
                // still returned.
                foreach (KeyValuePair<string, ProductInfo> entry in products)
                {
                    if (entry.Value.DisplayName.Contains("True Image") || entry.Value.DisplayName.Contains("Acronis Cyber Protect Home & Business"))
                    {
                        setProductInfo(entry.Value);
                        installed = true;
                    }
                    else if(entry.Value.DisplayName.Contains("Acronis Cyber Protect Home Office"))
                    {
                        setProductInfo(entry.Value);
                        installed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Error while getting information from registry about the product Acronis True Image", ex);
            }
            return installed;
        }

        /// <summary>
        /// Sets the information about Acronis True Image products, saved in the registry.
        /// </summary>
        /// <param name="product">the K/V Pair with the product</param>
        public void setProductInfo(ProductInfo product)
        {
            // Writes the shared fields that getBackupInformations later parses and reports.
            acronisVersion = product.VersionInfo;
            displayName = product.DisplayName;
        }

        /// <summary>
        /// Gets the list of backups from the scripts folder.
        /// </summary>
        /// <returns>Dictionary of backup IDs and backup names</returns>
        public Dictionary<String, String> getBackupList()
        {
            // Backups whose file cannot be read or parsed are skipped one by one, so the result
            // can be partial. A missing scripts folder gives an empty dictionary.
            Dictionary<String, String> tmpBackups = new Dictionary<String, String>();
            string name = string.Empty;
            string uid = string.Empty;
            string bkupScriptsFolder = getScriptsFolder();
            if (Directory.Exists(bkupScriptsFolder))
            {
                String[] files = Directory.GetFiles(bkupScriptsFolder);
                foreach (string file in files)
                {
                    try
                    {
                        // Read only XML files with backup definitions
                        if (!Path.GetExtension(file).Equals(".db"))
                        {
                            // The extension check is case-sensitive, so only files ending exactly
                            // in ".db" are excluded. Every other file is tried as XML.
                            XmlDocument doc = new XmlDocument();
                            string backupFile = String.Empty;
                            name = string.Empty;
                            uid = string.Empty;
                            // Opening with FileShare.ReadWrite lets the definition be read while
                            // Acronis has it open for writing.
                            using (var fileStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (StreamReader reader = new StreamReader(fileStream, Encoding.UTF8))
                            {
                                backupFile = reader.ReadToEnd();
                            }
                            // Non-XML content throws here and is skipped by the catch below.
                            doc.LoadXml(backupFile);
                            // A file without a <batch> root makes SelectSingleNode return null and
                            // throws. The catch skips only that file.
                            XmlNodeList childNodes = doc.SelectSingleNode("batch").ChildNodes;
                            log4.Debug("node count: " + childNodes.Count);
                            foreach (XmlNode childNode in childNodes)
                            {
                                // name and uid are reset for each file, so a file that lacks
                                // <uuid> or <display> does not take the previous file's values.
                                if (childNode.Name.Equals("display"))
                                {
                                    name = childNode.InnerText;

                                }
                                else if (childNode.Name.Equals("uuid"))
                                {
                                    uid = childNode.InnerText;

                                }
                            }

                            // The name is given a default, so at the Add below only an empty uid
                            // keeps the file out of the dictionary.
                            if (String.IsNullOrEmpty(name))
                            {
                                name = "No Name";
                            }
                            if (!String.IsNullOrEmpty(uid) && !String.IsNullOrEmpty(name))
                            {
                                // Throws if two files share a uuid, which skips that file through
                                // the catch below.
                                tmpBackups.Add(uid, name);
                            }


                        }
                    }
                    catch (Exception ex2)
                    {
                        log4.Debug(ex2.Message, ex2);
                    }
                }
            }
            return tmpBackups;
        }

        /// <summary>
        /// Gets the log folder, in which Acronis True Image stores its log files.
        /// </summary>
        /// <returns>Returns the log folder</returns>
        public string getLogFolder()
        {
            // Registry value "Logs", or the default TrueImageHome log path.
            return getFolderFromRegistry(_propertyLogs);
        }

        /// <summary>
        /// Gets the scripts folder, in which Acronis True Image has the backup information stored.
        /// </summary>
        /// <returns>the scripts folder</returns>
        public string getScriptsFolder()
        {
            // Registry value "Scripts", or the default TrueImageHome scripts path.
            return getFolderFromRegistry(_propertyScripts);
        }

        /// <summary>
        /// Reads the log file (service_xx.log) and stores the last information 
        /// about the backup in the corresponding backup object.
        /// </summary>
        /// <param name="filename">the log file name</param>
        /// <param name="dt">the last write time</param>
        /// <param name="backupIDs">the list of needed backups</param>
        private void getLogInformation(string filename, DateTime dt, List<string> backupIDs)
        {
            // Every failure in this method is caught at the end and logged at Debug level. A
            // broken or partly written log file therefore just contributes nothing, and backupInfo
            // must already exist when it is called.
            int code = 0;
            int module = 0;
            string message = string.Empty;
            string taskID= string.Empty;

            string errorCodeTag = string.Empty;
            string errorModule = string.Empty;
            string errorStatus = string.Empty;
            string errorTag = String.Empty;

            XmlDocument doc = new XmlDocument();
            String backupFile =  String.Empty;
            try
            {
                // Shared read-write access allows reading a log that Acronis is still writing. A
                // half-written file then fails in LoadXml and is ignored.
                using (var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    backupFile = reader.ReadToEnd();
                }
                doc.LoadXml(backupFile);
                // The absolute path /log matches only a root element named log, so the loop runs
                // at most once.
                XmlNodeList logs = doc.SelectNodes("/log");
                    if (logs != null)
                {
                    try
                    {
                        foreach (XmlNode log in logs)
                        {
                            // The attributes are read in this order on purpose. If task_name is
                            // missing, taskID and the code, module and message attributes of the
                            // last child are already set, and only the name is recovered through
                            // getTaskNameByID. A missing task attribute leaves taskID empty, so
                            // nothing is stored.
                            taskID = log.Attributes["task"].Value;
                            errorCodeTag = log.LastChild.Attributes["code"].Value;
                            errorModule = log.LastChild.Attributes["module"].Value;
                            errorStatus = log.LastChild.Attributes["message"].Value;
                            message = log.Attributes["task_name"].Value;
                        }
                    }
                    catch
                    {
                        //After the update to True Image 2021 (Build 26827), the property of the task name is missing.
                        //The message must therefore be determined via the scripts.
                        message = getTaskNameByID(taskID);
                    }
                }
                else
                {
                    log4.Debug("Error on file" + filename + ". Can not find Attributes.");
                }

                // An empty taskID means the log gave no usable task, and the file is ignored.
                if (!string.IsNullOrEmpty(taskID))
                {
                    try
                    {
                        // Both values must be integers. A parse failure is rethrown and ends up in
                        // the outer catch, so this file is skipped.
                        code = Int32.Parse(errorCodeTag);
                        module = Int32.Parse(errorModule);
                    }
                    catch (Exception moduleOrCodeParseException)
                    {
                        log4.Error("Can't convert string to int (" + errorCodeTag + ")",
                            moduleOrCodeParseException);
                        throw new Exception("Error can not get all Information about backup" + message);
                    }

                    if (!string.IsNullOrEmpty(taskID))
                    {
                        // Only backups in the configured list are stored. Log entries for other
                        // tasks are dropped.
                        if (backupIDs.Contains(taskID))
                        {
                            // Only fill the data for backups, which are inside the property list
                            BackupInformation backupNew = new BackupInformation(taskID, message, dt, code, module, errorStatus);
                            //Only fill the last time, and ensure, that only one backup of the same type (id) exists
                            if (backupInfo.ContainsKey(backupNew.backupUID))
                            {
                                // reorganise the element, if the last time is newer
                                foreach (KeyValuePair<String, BackupInformation> entry in backupInfo)
                                {
                                    // Overwrites the stored values only when this file's write
                                    // time is later. Older files read afterwards cannot replace
                                    // newer results.
                                    if (entry.Key.Equals(backupNew.backupUID) && DateTime.Compare(entry.Value.lastBackup, backupNew.lastBackup) < 0)
                                    {
                                        entry.Value.code = backupNew.code;
                                        entry.Value.module = backupNew.module;
                                        entry.Value.lastBackup = backupNew.lastBackup;
                                        entry.Value.message = backupNew.message;
                                    }
                                }
                            }
                            else
                            {
                                // The file's last write time becomes lastBackup, and the last
                                // child's message attribute becomes the status text.
                                backupInfo.Add(backupNew.backupUID, backupNew);
                            }
                        }
                    }
                    else
                    {
                        log4.Debug("Error on file" + filename + ". Can not find taskId Attribute.");
                    }
                }
            }
            catch (Exception ex)
            {
                // This covers unreadable files, invalid XML and rethrown parse errors alike. The
                // raw text is logged to help diagnose the failure.
                log4.Debug("File is incomplete. It is already in use or damaged.",ex);
                //Log original answer as Debug for further investigations purpose
                try
                {
                    log4.Debug("If possible, this is the raw output: " + backupFile);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Generalized function for getting backup informations from registry.
        /// </summary>
        /// <param name="property">Logs or Scripts</param>
        /// <returns></returns>
        public string getFolderFromRegistry(string property)
        {
            // Returns the first non-empty registry value found for the property, trying the views
            // in order. An empty result or any exception falls back to the fixed TrueImageHome
            // folder for Logs or Scripts.
            string regBasePath = string.Empty;
            string folder = string.Empty;

            try
            {
                regBasePath = @"SOFTWARE\Acronis";
                // On 64-bit systems, the 64-bit view is tried before the 32-bit one. Other systems
                // search only the 32-bit view.
                RegistryView[] registryViews = (OSTools.getArchitecture() == osversion) 
                    ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 } 
                    : new RegistryView[] { RegistryView.Registry32 };
                foreach (RegistryView registryView in registryViews)
                {
                    folder = getFolderFromRegistryView(regBasePath, property, registryView);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        break;
                    }
                }
                if (string.IsNullOrEmpty(folder))
                {
                    // No value, so no installation for our product or other error during getting information from Registry present
                    if (property.Contains(_propertyLogs))
                    {
                        folder = logFolder;
                    }
                    else
                    {
                        folder = scriptsFolder;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug(ex.Message, ex);
                log4.Debug("Exception: " + folder);

                // Any property name containing "Logs" maps to the log folder. Everything else maps
                // to the scripts folder.
                if (property.Contains(_propertyLogs))
                {
                    folder = logFolder;
                }
                else
                {
                    folder = scriptsFolder;
                }
            }
            return folder;
        }

        /// <summary>
        /// Looks under HKLM\SOFTWARE\Acronis in the given view. Each missing key or value returns
        /// an empty string, which makes the caller try the next view or the default path.
        /// </summary>
        private string getFolderFromRegistryView(string registryKeyPath, string property, RegistryView registryView)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                if (baseKey == null)
                {
                    return string.Empty;
                }

                using (RegistryKey parentKey = baseKey.OpenSubKey(registryKeyPath))
                {
                    if (parentKey == null)
                    {
                        log4.Debug("Acronis registry key is null for view " + registryView.ToString());
                        return string.Empty;
                    }

                    //first look for the folder in product 2
                    using (RegistryKey keyTrueImage = parentKey.OpenSubKey(@"Schedule2\Products\2"))
                    {
                        if (keyTrueImage != null)
                        {
                            // The value under Schedule2\Products\2 takes priority over the one on
                            // the Products key itself.
                            object valueToken = keyTrueImage.GetValue(property);
                            if (valueToken != null)
                            {
                                string folderPath = valueToken.ToString();
                                log4.Debug("FolderPath from registry (" + property + ") in view " + registryView.ToString() + ": " + folderPath);
                                return folderPath;
                            }
                        }
                    }

                    // If not found in product 2 look in general folders key
                    using (RegistryKey key = parentKey.OpenSubKey(@"Schedule2\Products"))
                    {
                        if (key == null)
                        {
                            return string.Empty;
                        }
                        // Reached only when the product-2 key or its value is absent.
                        object valueToken = key.GetValue(property);
                        if (valueToken == null)
                        {
                            return string.Empty;
                        }
                        string folderPath = valueToken.ToString();
                        log4.Debug("FolderPath from registry (" + property + ") in view " + registryView.ToString() + ": " + folderPath);
                        return folderPath;
                    }
                }
            }
        }

        /// <summary>
        /// Get the name of the backup from the scripts folder
        /// </summary>
        /// <param name="backupID">the backup ID from the logfile</param>
        /// <returns>the backup name</returns>
        public string getTaskNameByID(string backupID)
        {
            // Depends on backups, so it is only usable after getBackupInformations has loaded the
            // scripts folder. An unknown ID gives an empty name.
            string task = string.Empty;
            if (backups.ContainsKey(backupID))
            {
                foreach (KeyValuePair<String, String> kvPair in backups)
                {
                    if (kvPair.Key == backupID)
                    {
                        task = kvPair.Value;
                    }
                }
            }
            return task;
        }

        /// <summary>
        /// Reads all installed programs from the Registry.
        /// The root need to be read with string in LocalMachine as Key and read from
        /// SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
        /// Microsoft Windows only has windows\CurrentVersion registry key in Uninstall key, 
        /// other software will add their own sub keys. 
        /// </summary>
        /// <returns>Dictionary with the product name and the version</returns>
        public Dictionary<string, ProductInfo> GetInstalledProgramsFromRegistry(bool sixtyFourBit)
        {
            // Keyed by DisplayName. When both views list the same name, the entry from the view
            // read first is kept.
            var result = new Dictionary<string, ProductInfo>();
            RegistryView[] registryViews = sixtyFourBit
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Registry32 };

            foreach (RegistryView registryView in registryViews)
            {
                // Both views write into the same dictionary, so the second view only adds names
                // not seen yet.
                addInstalledProgramsFromRegistryView(result, registryView);
            }

            return result;
        }

        /// <summary>
        /// Reads every Uninstall subkey of HKLM in the given view and adds one ProductInfo per
        /// visible, not yet seen DisplayName.
        /// </summary>
        private void addInstalledProgramsFromRegistryView(Dictionary<string, ProductInfo> result, RegistryView registryView)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                if (baseKey == null)
                {
                    return;
                }

                // A missing Uninstall key for this view just adds nothing.
                using (RegistryKey rk = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (rk == null)
                    {
                        log4.Debug("Uninstall registry key is null for view " + registryView.ToString());
                        return;
                    }
                    foreach (string skName in rk.GetSubKeyNames())
                    {
                        using (RegistryKey sk = rk.OpenSubKey(skName))
                        {
                            if (sk != null && IsProgramVisible(sk))
                            {
                                string name = (string)sk.GetValue("DisplayName");
                                // Skipping duplicates keeps Add from throwing when two subkeys
                                // share a DisplayName.
                                if (result.ContainsKey(name))
                                    continue;

                                ProductInfo info = new ProductInfo();
                                // A missing InstallLocation or DisplayVersion becomes an empty
                                // string through the GetValue default.
                                string loc = sk.GetValue("InstallLocation", "").ToString();
                                string dispVer = sk.GetValue("DisplayVersion", "").ToString();
                                info.DisplayName = name;
                                info.InstallLocation = loc;
                                info.VersionInfo = dispVer;
                                result.Add(info.DisplayName, info);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// if its blank or null, not show in Control Panel or Add/Remove Program list
        /// </summary>
        /// <param name="subkey"></param>
        /// <returns></returns>
        private static bool IsProgramVisible(RegistryKey subkey)
        {
            // Entries with no DisplayName are hidden from the installed-programs list and are
            // skipped.
            string name = (string)subkey.GetValue("DisplayName");
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// Matches files named ti_demon_ followed by the backup ID and any suffix, newest write
        /// time first. A missing directory throws to the caller.
        /// </summary>
        private List<FileInfo> getBackupFilesInDescendingOrderFilteredByName(string directory, string backupID)
        {
            return Directory.GetFiles(directory, "ti_demon_" + backupID + "*").Select(fileName => new FileInfo(fileName)).OrderByDescending(file => file.LastWriteTime).ToList();
        }

    }
}
