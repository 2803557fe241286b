/*
 * Builds a local AppLocker policy and applies it. The policy allows standard program and Windows
 * folders, denies a set of writable Windows folders, and adds hash allow rules for approved files.
 * It also reports recent AppLocker blocks into a Result. getAppLockerInformation reads the
 * effective policy into an XDocument, rewrites its Exe, Msi, Script and Appx collections through
 * the rule helpers, picks Enabled or AuditOnly from a stored deactivation time, then writes the
 * policy back and forces a refresh. The path lists and the hashed-file dictionaries, keyed
 * path||filetime and saved as JSON, decide which existing rules the helpers keep, so they must be
 * filled before any rule is touched.
 */
using log4net;
using Microsoft.Security.ApplicationId.PolicyManagement;
using Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using Cassia;
using QuaneVex.Agents.ProtectMeFromLockyAgent.AppLocker;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    /// <summary>
    /// One instance carries the working policy document and the path and hash lists from one helper
    /// call to the next, so its methods are not independent: most of them read fields that
    /// getAppLockerInformation resets or fills at the start of each run, and calling a rule helper
    /// on its own works against whatever lists the last run left behind.
    /// </summary>
    public class AppLockerXMLFuncs
    {
        /// <summary>
        /// Logs under the agent's type rather than this class, so every entry written here shows up
        /// with the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProtectMeFromLockyAgent));

        private string saferRegBackup = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3\\ProtectMeFromLocky");

        private string saferRegBackupFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3\\ProtectMeFromLocky\\SaferBackupV2.reg");

        /// <summary>
        /// JSON array of approved files hashed on this machine; saveBlockedApps writes it after
        /// each run and loadSavedBlockedApps reads it back at the next one, rebuilding each key
        /// from the stored path and filetime.
        /// </summary>
        private string fileHashJSON = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3\\ProtectMeFromLocky\\FileHashesAL.json");

        /// <summary>
        /// Second JSON array of hashed files in the same record format, which this class only
        /// reads; its entries are preferred over locally hashed ones when a file rule is resolved,
        /// and their hashes also protect hash rules from pruning.
        /// </summary>
        private string TS_JSON = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3\\ProtectMeFromLocky\\tsHashesAL.json");

        /// <summary>
        /// Data folder holding both JSON files; getAppLockerInformation creates it on demand before
        /// the files are read or written.
        /// </summary>
        private string BASE_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuaneVex3\\ProtectMeFromLocky");

        /// <summary>
        /// Sensor database, assigned by getAppLockerInformation or deactivateProtection;
        /// isActivated reads the deactivateTill value from it, so it must be set before that call.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Approved files hashed locally, keyed path||filetime, e.g. "C:\Tools\app.exe||1234" where
        /// the number is ToFileTime of the write time. An entry made from a rule given without a
        /// time part is stored under the bare path instead.
        /// </summary>
        private Dictionary<string, BlockedALApp> currentBlockedApps = new Dictionary<string, BlockedALApp>();
        /// <summary>
        /// Entries loaded from TS_JSON under the same key format; when a file rule is resolved they
        /// are checked before currentBlockedApps, so a key present in both uses this record.
        /// </summary>
        private Dictionary<string, BlockedALApp> tsAppsWithHash = new Dictionary<string, BlockedALApp>();

        private List<string> validSubKeyNames = new List<string>();

        /// <summary>
        /// Built-in allow and deny folders filled by initInternalRules. Besides becoming rules
        /// themselves, they are what doesPathRuleExist checks to decide whether an existing path
        /// rule is known and may stay.
        /// </summary>
        private List<string> internalAllowPaths = new List<string>();
        private List<string> internalDenyPaths = new List<string>();

        /// <summary>
        /// Admin-configured allow and deny paths parsed by initBuggySettings. They are reset at the
        /// start of each run so that paths from an earlier setting no longer count as known when
        /// doesPathRuleExist decides which rules to keep.
        /// </summary>
        private List<string> allowPaths = new List<string>();
        private List<string> denyPaths = new List<string>();

        /// <summary>
        /// Approved-file keys from the hash setting, each either a path or path||filetime. They
        /// drive the hash rules, decide which stored dictionary entries survive cleanupAllFileApps,
        /// and keep approved files out of the blocked-apps report.
        /// </summary>
        private List<string> fileRules = new List<string>();

        /// <summary>
        /// Windows service name used by the start, stop and start-mode code below.
        /// </summary>
        private readonly string appLockerServiceName = "AppIDSvc";

        /// <summary>
        /// Working copy of the policy, parsed from getAppLockerBasePolicy, edited in place through
        /// the rule-collection elements and finally written back with PolicyManager.SetLocalPolicy.
        /// </summary>
        private XDocument appLockerXML = new XDocument();

        /// <summary>
        /// Runs one full check and policy update and returns the same Result it was given with
        /// state and values added. adminsEffected decides whether the all-files exemption goes to
        /// SYSTEM (true) or Administrators (false), and whether an admin logon is only ever a
        /// warning (true) or can become an error after delayAdminNotInHours hours (false, with -1
        /// meaning never). daysToDisplayBlockedApps sets the event-log window. The policy is
        /// rewritten only if the result is still ok after initialisation.
        /// </summary>
        public Result getAppLockerInformation(bool adminsEffected, string fileExtensionsRaw, string pathsRaw,
            string denyPathsRaw, string fileHashesRaw, bool checkLogonServer, int daysToDisplayBlockedApps,
            bool blockedAppsAsError, string ignoredAppsInBlockedApps, int delayAdminNotInHours, bool applyAppLockerFix,
            SensorDB db, Result result)
        {
            // Starts from an empty document, so a failure before the policy is parsed leaves no
            // rule elements from a previous call in this instance.
            appLockerXML = new XDocument();


            var stringResult = new StringBuilder();
            // Text lines collected next to the Result values; each finding below appends a line
            // marked --ERROR, --INFO or --OK.
            stringResult.AppendLine("Anti-Ransom Overview");
            stringResult.AppendLine("---------------------------------------------");
            this.db = db;

            DateTime deactivateTime = DateTime.MinValue;
            bool isActivated = true;
            // The configured paths are cleared here because initBuggySettings assigns them only
            // when the raw setting is non-empty; without this, an emptied setting would keep the
            // previous run's list.
            allowPaths = new List<string>();
            denyPaths = new List<string>();

            // isActivated returns a two-element array: [0] the active flag and [1] the
            // deactivation time, DateTime.MinValue when neither source holds one.
            var resultIsActivated = this.isActivated();
            isActivated = (bool) resultIsActivated[0];
            deactivateTime = (DateTime) resultIsActivated[1];

            List<string> ignoredApps = new List<string>();
            try
            {
                try
                {
                    // Reads Group Policy events from the last day; any event with ID 1096 flags
                    // policyError. Since this sets the result state to error, the whole policy
                    // block below is skipped for this run. A failure to read the log is ignored.
                    List<EventData> events = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries(
                        "Microsoft-Windows-GroupPolicy", "Microsoft-Windows-GroupPolicy", TimeSpan.FromDays(1));

                    bool gotError = false;
                    foreach (EventData eventData in events)
                    {
                        if (eventData.EventCode == 1096)
                        {
                            gotError = true;
                        }
                    }

                    if (gotError)
                    {
                        result.State = ResultState.error;
                        var value = new ResultValue(ResultState.error);
                        result.addValue("policyError", value);
                        stringResult.AppendLine("--ERROR: Policy Error found in Event Log. Event Code 1096");
                    }
                }
                catch (Exception ex)
                {
                }

                // File names, not paths, that the blocked-apps report leaves out; they are
                // compared with Path.GetFileName of each event path.
                ignoredApps = OCCRemoteListParser.parseRemoteList(ignoredAppsInBlockedApps);

                // The data folder is created before any JSON file is read or written; if creation
                // fails, only a debug line is logged and later file access may fail on its own.
                if (!Directory.Exists(BASE_PATH))
                {
                    try
                    {
                        Directory.CreateDirectory(BASE_PATH);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Could not create base path");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtectMeFromLocky, Applocker, execute", ex);

                result.Message = "An unknown error occured during the initialisation of our Anti-Ransom check!";
                result.State = ResultState.error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // Continues only while no error has been recorded, either by the caller before this
            // call or by the event-log and initialisation checks above.
            if (result.State == ResultState.ok)
            {
                try
                {
                    // fileRules must be set here, before cleanupAllFileApps, the hash loop and the
                    // blocked-apps filter read it.
                    fileRules = OCCRemoteListParser.parseRemoteList(fileHashesRaw);

                    // The path lists and internal rules are filled before any rule collection is
                    // touched, because doesPathRuleExist consults all four lists to decide which
                    // existing path rules to delete while new ones are added.
                    initBuggySettings(pathsRaw, denyPathsRaw);
                    initInternalRules(checkLogonServer);

                    string appLockerXMLRaw = string.Empty;
                    // A failure reading the policy is retried once after 10 seconds; a second
                    // failure is not caught here and reaches the outer catch, which reports
                    // unknownErr.
                    try
                    {
                        appLockerXMLRaw = getAppLockerBasePolicy();
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(10000);
                            appLockerXMLRaw = getAppLockerBasePolicy();
                    }

                    appLockerXML = XDocument.Parse(appLockerXMLRaw);

                    // Each lookup takes the first element whose Type attribute matches;
                    // getAppLockerBasePolicy has created all four collections, so the code below
                    // uses these elements without null checks.
                    var ruleCollExe = (from x in appLockerXML.Descendants()
                        where (string) x.Attribute("Type") == "Exe"
                        select x).FirstOrDefault();

                    var ruleCollAppX = (from x in appLockerXML.Descendants()
                        where (string) x.Attribute("Type") == "Appx"
                        select x).FirstOrDefault();

                    var ruleCollMsi = (from x in appLockerXML.Descendants()
                        where (string) x.Attribute("Type") == "Msi"
                        select x).FirstOrDefault();

                    var ruleCollScript = (from x in appLockerXML.Descendants()
                        where (string) x.Attribute("Type") == "Script"
                        select x).FirstOrDefault();

                    // Adds the all-files exemption, the signed-package rule and the internal allow
                    // and deny folders to each collection. Each call also prunes unknown path
                    // rules in that collection through doesPathRuleExist.
                    setStandardPathRules(ruleCollAppX, "Appx", adminsEffected);
                    setStandardPathRules(ruleCollMsi, "Msi", adminsEffected);
                    setStandardPathRules(ruleCollScript, "Script", adminsEffected);
                    setStandardPathRules(ruleCollExe, "Exe", adminsEffected);


                    // Configured deny paths go into Msi, Script and Exe for Everyone; Appx gets
                    // none. createFilePathRule skips a path that already has a rule for that
                    // group, whatever that rule's action.
                    foreach (string denyPath in denyPaths)
                    {
                        createFilePathRule(ruleCollMsi, "Rule for path " + denyPath,
                            "SE deny rule for path " + denyPath, false, RuleUserGroup.Anyone, denyPath);
                        createFilePathRule(ruleCollScript, "Rule for path " + denyPath,
                            "SE deny rule for path " + denyPath, false, RuleUserGroup.Anyone, denyPath);


                        createFilePathRule(ruleCollExe, "Rule for path " + denyPath, "SE deny rule for path " + denyPath,
                            false, RuleUserGroup.Anyone, denyPath);
                    }

                    //Some strange issues with manamgent tools, which want to write temporary to other paths. To avoid 
                    // All conflicts, exclude everything.
                    foreach (string allowPath in allowPaths)
                    {
                        // Routes each allow path by extension: "C:\Tools\backup.ps1" gets only a
                        // Script rule, "C:\Tools\setup.msi" only an Msi rule, while the folder
                        // "C:\Tools" has no extension and gets rules in Exe, Msi and Script. A
                        // path Path.GetExtension rejects is logged and skipped.
                        var extension = string.Empty;
                        try
                        {
                            extension = Path.GetExtension(allowPath);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("skipped path : " + allowPath);
                            continue;
                        }

                        // The extension is lowered first, so ".EXE" and ".exe" take the same
                        // branch.
                        switch (extension.ToLower())
                        {
                            case ".exe":
                                createFilePathRule(ruleCollExe, "Rule for path " + allowPath,
                                    "SE deny allow for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                break;
                            case ".msi":
                                createFilePathRule(ruleCollMsi, "Rule for path " + allowPath,
                                    "SE allow rule for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                break;
                            case ".ps1":
                            case ".psm1":
                            case ".vbs":
                            case ".bat":
                                createFilePathRule(ruleCollScript, "Rule for path " + allowPath,
                                    "SE allow rule for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                break;
                            default:
                                // No special execution logic found, apply default rule to all.
                                //Cana be MSP360, or similar.
                                createFilePathRule(ruleCollExe, "Rule for path " + allowPath,
                                    "SE deny allow for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                createFilePathRule(ruleCollMsi, "Rule for path " + allowPath,
                                    "SE allow rule for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                createFilePathRule(ruleCollScript, "Rule for path " + allowPath,
                                    "SE allow rule for path " + allowPath, true, RuleUserGroup.Anyone, allowPath);
                                break;
                        }
                    }

                    try
                    {
                        // Removes later path rules whose path repeats an earlier one in the same
                        // collection; this runs only after every path rule has been added, so it
                        // sees the final set.
                        cleanupDuplicateRule(ruleCollExe);
                        cleanupDuplicateRule(ruleCollMsi);
                        cleanupDuplicateRule(ruleCollScript);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Cleanup failed of duplicate file paths");
                    }

                    // The stored dictionaries are loaded before cleanupAllFileApps and the hash
                    // loop. When a JSON file is missing, its dictionary keeps whatever this
                    // instance held from an earlier run.
                    if (File.Exists(fileHashJSON))
                    {
                        loadSavedBlockedApps();
                    }
                    if (File.Exists(TS_JSON))
                    {
                        loadTSBlockedApps();
                    }
                    try
                    {
                        // Drops stored entries whose key is no longer in fileRules, so their
                        // hashes stop protecting hash rules when doesFileHashRuleExist prunes.
                        cleanupAllFileApps(fileRules);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Cleanup failed of old AL blockedApps");
                    }
                    // Each approved key is resolved from the TS entries first, then from the local
                    // store, and only otherwise hashed from disk.
                    foreach (string fileRule in fileRules)
                    {
                        var fileApp = default(BlockedALApp);
                        // A stored entry already carries its hash and details, so no file access
                        // happens for it here.
                        if (currentBlockedApps.ContainsKey(fileRule) || tsAppsWithHash.ContainsKey(fileRule))
                        {
                            if (tsAppsWithHash.ContainsKey(fileRule))
                            {
                                fileApp = tsAppsWithHash[fileRule];
                            }
                            else
                            {
                                fileApp = currentBlockedApps[fileRule];
                            }
                        }
                        else
                        {
                            fileApp = new BlockedALApp();
                            // The file is hashed only if its current write time still matches the
                            // filetime part of the key.
                            var ruleParts = fileRule.Split(new string[] {"||"}, StringSplitOptions.None);
                            var path = ruleParts[0];
                            // For key "C:\Tools\app.exe||1234" the file is hashed only if it
                            // exists and ToFileTime of its write time prints as "1234"; a key
                            // without || accepts any version. An entry from a bare-path key is
                            // stored under that bare key, while reloading keys it by
                            // path||filetime, so such a file is hashed again on every run.
                            if (File.Exists(path) && (ruleParts.Length < 2 ||
                                new FileInfo(path).LastWriteTime.ToFileTime().ToString() == ruleParts[1]))
                            {
                                var info = new FileInfo(path);

                                fileApp.Path = path;
                                fileApp.FileSize = info.Length;
                                fileApp.FileTimeModified = info.LastWriteTime.ToFileTime();
                                // FileManager.GetFileHash supplies the text stored as Sha256Hash,
                                // which later becomes the hash rule's data.
                                var result2 = FileManager.GetFileHash(path);
                                fileApp.Sha256Hash = result2.HashDataString;

                                // FriendlyName joins the original file name with its four version
                                // parts, then internal name, description, product and company, one
                                // per line; fields the file lacks leave empty lines.
                                var fileVersion = FileVersionInfo.GetVersionInfo(fileApp.Path);
                                string file = fileVersion.OriginalFilename + " (" + fileVersion.FileMajorPart + "." +
                                              fileVersion.FileMinorPart + "." + fileVersion.FileBuildPart + "." +
                                              fileVersion.FilePrivatePart + ")" + Environment.NewLine;
                                file += fileVersion.InternalName + Environment.NewLine;
                                file += fileVersion.FileDescription + Environment.NewLine;
                                file += fileVersion.ProductName + Environment.NewLine;
                                file += fileVersion.CompanyName;
                                fileApp.FriendlyName = file;

                                // Only a successfully hashed file is stored, so a missing or
                                // changed file is tried again on the next run.
                                currentBlockedApps.Add(fileRule, fileApp);
                            }
                        }

                        // An empty hash means the file was missing or changed since the rule was
                        // made; the key is reported under faildAppRls with a shortened name and
                        // the result becomes an error.
                        if (!string.IsNullOrEmpty(fileApp.Sha256Hash))
                        {
                            // Hash rules use the same extension routing as allow paths; a hashed
                            // file with any other extension gets no rule and no error.
                            // createFileHashRule also prunes hash rules in the chosen collection
                            // whose hash belongs to no stored file.
                            switch (Path.GetExtension(fileApp.Path).ToLower())
                            {
                                case ".exe":
                                    // Contains hash already, not problem
                                    createFileHashRule(ruleCollExe, "File hash " + Path.GetFileName(fileApp.Path),
                                        "Allow access (via hash) for file " + Path.GetFileName(fileApp.Path), true,
                                        RuleUserGroup.Anyone, fileApp);
                                    break;
                                case ".msi":
                                    // Contains hash already, not problem
                                    createFileHashRule(ruleCollMsi, "File hash " + Path.GetFileName(fileApp.Path),
                                        "Allow access (via hash) for file " + Path.GetFileName(fileApp.Path), true,
                                        RuleUserGroup.Anyone, fileApp);
                                    break;
                                case ".ps1":
                                case ".psm1":
                                case ".vbs":
                                case ".bat":
                                    // Contains hash already, not problem
                                    createFileHashRule(ruleCollScript, "File hash " + Path.GetFileName(fileApp.Path),
                                        "Allow access (via hash) for file " + Path.GetFileName(fileApp.Path), true,
                                        RuleUserGroup.Anyone, fileApp);
                                    break;
                            }
                        }
                        else
                        {
                            result.State = ResultState.error;
                            stringResult.AppendLine("--ERROR: Rule for " + fileRule +
                                                    " incomplete. Please add a new file rule with a existing file. The sensor will save this data");
                            var fileAppRl = new ResultValue(ResultState.error);
                            fileAppRl.addValue("shortName", shortenFilePath(fileRule));
                            fileAppRl.addValue("name", fileRule);

                            result.addValue("faildAppRls", fileAppRl);
                        }
                    }

                    // With no approved files at all, every hash rule is removed here; otherwise
                    // stale hash rules are only pruned inside doesFileHashRuleExist.
                    if (fileRules.Count == 0)
                    {
                        cleanupAllFileHashRules(ruleCollExe);
                        cleanupAllFileHashRules(ruleCollMsi);
                        cleanupAllFileHashRules(ruleCollScript);
                    }

                    // Persists the locally hashed entries, including those added in the loop
                    // above, so the next run can reuse them without reading the files again; TS
                    // entries are not written.
                    saveBlockedApps();

                    // Enforcement is Enabled while protection is active, after starting AppIDSvc,
                    // and AuditOnly during a deactivation window, which keeps the rules but only
                    // logs matches. startAppLockerService throws on failure, which ends this block
                    // in the outer catch as unknownErr.
                    if (isActivated)
                    {
                        startAppLockerService();
                        ruleCollExe.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.Enabled);
                        ruleCollMsi.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.Enabled);
                        ruleCollScript.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.Enabled);
                        ruleCollAppX.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.Enabled);
                    }
                    else
                    {
                        ruleCollExe.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.AuditOnly);
                        ruleCollMsi.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.AuditOnly);
                        ruleCollScript.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.AuditOnly);
                        ruleCollAppX.Attribute("EnforcementMode")
                            .SetValue(EnforcementMode.AuditOnly);
                    }


                    // saferPolOK is added before the policy is actually written further down; a
                    // write failure later adds policySyncError next to it.
                    stringResult.AppendLine("--OK: Anti-Ransom policy successfully set (based on your settings)!");
                    var resultV = new ResultValue(ResultState.ok);
                    resultV.addValue("isAppLocker", 1);
                    result.addValue("saferPolOK", resultV);

                    if (!isActivated)
                    {
                        stringResult.AppendLine("--INFO: Protection currently disabled till " +
                                                deactivateTime.ToString() + "!");
                        var resultVs = new ResultValue(ResultState.warning);
                        // timeLeft is in minutes, rounded to one decimal: a deactivation 90
                        // minutes and 2 seconds away gives 90.0.
                        resultVs.addValue("timeLeft", Math.Round((deactivateTime - DateTime.Now).TotalMinutes, 1));
                        resultVs.addValue("deactTime", deactivateTime.ToString());
                        result.addValue("disabledInf", resultVs);
                    }

                    try
                    {
                        // Enumerates local Terminal Services sessions through Cassia to find a
                        // logged-on administrator; the session list is retried once after 20
                        // seconds, and any exception in this block is only logged and ends the
                        // scan.
                        using (ITerminalServer server =
                            new TerminalServicesManager().GetLocalServer())
                        {
                            server.Open();

                            List<ITerminalServicesSession> loggedInUsers = null;
                            try
                            {
                                loggedInUsers = server.GetSessions().ToList();
                            }
                            catch (Exception ex)
                            {
                                Thread.Sleep(20000);

                                loggedInUsers = server.GetSessions().ToList();
                            }

                            foreach (ITerminalServicesSession session in loggedInUsers)
                            {
                                if (!string.IsNullOrEmpty(session.UserName))
                                {
                                    log4.Debug("session name: " + session.UserName);

                                    // Disconnected and down sessions are ignored; only sessions
                                    // with a user name in another connection state are checked.
                                    if (session.ConnectionState == ConnectionState.Disconnected ||
                                        session.ConnectionState == ConnectionState.Down)
                                    {
                                        continue;
                                    }

                                    bool isAdmin = false;
                                    bool UACEnabled = false;
                                    try
                                    {
                                        // A WindowsIdentity is built from the session user name;
                                        // if that fails, the catch below logs and moves on to the
                                        // next session.
                                        WindowsIdentity user = new WindowsIdentity(session.UserName);
                                        WindowsPrincipal principal = new WindowsPrincipal(user);
                                        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                                        {
                                            isAdmin = true;
                                            try
                                            {
                                                log4.Debug("User that is admin: " + session.UserName);
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            try
                                            {
                                                // UAC counts as enabled only if the Policies\System
                                                // key has an EnableLUA value that parses to 1. If
                                                // the key can't be opened, the exception is logged,
                                                // UACEnabled stays false and the session is handled
                                                // as an admin without UAC.
                                                using (RegistryKey getUACEnabledKey =
                                                       Registry.LocalMachine.OpenSubKey(
                                                           "SOFTWARE\\Microsoft\\Windows" +
                                                           "\\CurrentVersion\\Policies\\System"))
                                                {
                                                    foreach (string getUACEnabled in
                                                             getUACEnabledKey.GetValueNames())
                                                    {
                                                        if (getUACEnabled == "EnableLUA")
                                                        {
                                                            int getUACEnabledInt = Int32.Parse(
                                                                getUACEnabledKey
                                                                    .GetValue("EnableLUA", "0")
                                                                    .ToString());
                                                            log4.Debug("EnableLUA Value: " +
                                                                       getUACEnabledInt.ToString());
                                                            if (getUACEnabledInt == 1)
                                                                UACEnabled = true;
                                                        }
                                                    }

                                                    // noUac is added at most once, since the first admin
                                                    // session that reaches it also ends the loop below.
                                                    if (!UACEnabled)
                                                    {
                                                        stringResult.Append(
                                                            "--INFO: UAC is disabled on this system. This is a potential security leak!");
                                                        result.addValue("noUac",
                                                            new ResultValue(ResultState.warning));
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                log4.Debug("UAC detection failed", ex);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            log4.Debug("Windows Principal error, Username: " + session.UserName);
                                        }
                                        catch
                                        {
                                        }

                                        log4.Debug("Windows Principal error, detecting admin, moving forward ", ex);

                                        continue;
                                    }

                                    // Sessions are checked in enumeration order. A non-admin
                                    // session, or an admin session with UAC enabled, moves on to
                                    // the next session, so a later admin session is still
                                    // reported.
                                    if (!isAdmin || UACEnabled)
                                    {
                                        continue;
                                    }

                                    if (!adminsEffected)
                                    {
                                        // With delayAdminNotInHours = 4, a session logged on 5
                                        // hours ago is an error and one logged on 3 hours ago a
                                        // warning; -1 always gives a warning. LoginTime is
                                        // nullable, and .Value on a session without one throws
                                        // into the enumeration catch.
                                        double timeElapsed = (DateTime.Now - session.LoginTime.Value).TotalHours;

                                        if (delayAdminNotInHours != -1 && timeElapsed > delayAdminNotInHours)
                                        {
                                            stringResult.AppendLine(
                                                "--ERROR: Administrators are currently logged in on this system");
                                            result.addValue("adminsLogged",
                                                new ResultValue(ResultState.error));
                                            result.State = ResultState.error;
                                        }
                                        else
                                        {
                                            stringResult.AppendLine(
                                                "--INFO: Administrators are currently logged in on this system");

                                            result.addValue("adminsLogged",
                                                new ResultValue(ResultState.warning));
                                        }

                                        // Only the first qualifying admin session is reported;
                                        // later sessions are not inspected.
                                        break;
                                    }

                                    // When admins are affected by the rules, an admin logon is
                                    // only informational and never changes the result state.
                                    stringResult.AppendLine(
                                        "--INFO: Administrators are currently logged in on this system");
                                    result.addValue("adminsLogged", new ResultValue(ResultState.warning));
                                    break;
                                }

                                log4.Debug("is npadmin");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("session enumerate error", ex);
                    }


                    // Blocked events from both logs over the last daysToDisplayBlockedApps days
                    // are merged by key; for a key found in both, the Exe record wins because it
                    // comes first in the concatenation.
                    Dictionary<string, BlockedALApp> eventsBlockedCommon =
                        getBlockedAppsFromEventLogWithAllInfo(new TimeSpan(daysToDisplayBlockedApps, 0, 0, 0),
                            ignoredApps, "Exe");
                    Dictionary<string, BlockedALApp> eventsBlockedMsi =
                        getBlockedAppsFromEventLogWithAllInfo(new TimeSpan(daysToDisplayBlockedApps, 0, 0, 0),
                            ignoredApps, "Msi");
                    Dictionary<string, BlockedALApp> eventsBlocked = eventsBlockedCommon.Concat(eventsBlockedMsi)
                        .ToLookup(x => x.Key, x => x.Value)
                        .ToDictionary(g => g.Key, g => g.First());

                    if (eventsBlocked.Count == 0)
                    {
                        stringResult.AppendLine("--INFO: No blocked apps found in the last " +
                                                daysToDisplayBlockedApps.ToString() + " days");
                        result.addValue("noBlockedApps", new ResultValue(ResultState.warning));
                    }
                    else
                    {
                        
                        stringResult.AppendLine();
                        stringResult.AppendLine("Blocked Apps Overview (last " + daysToDisplayBlockedApps.ToString() +
                                                "  days)");
                        stringResult.AppendLine("--------------------------------------------------------------");
                        // At most 20 unapproved entries are added to the result; the counter keeps
                        // rising past 20, but approved entries continue before it and are not
                        // counted.
                        int tooBigCounter = 0;
                        foreach (KeyValuePair<string, BlockedALApp> eventBlocked in eventsBlocked)
                        {
                            // A blocked file whose key is in fileRules is skipped; since both keys
                            // carry the write time, a file changed after approval shows up again.
                            if (fileRules.Contains(eventBlocked.Key))
                            {
                                continue;
                            }

                            if (tooBigCounter < 20)
                            {
                                ResultValue resultVBlock = null;
                                // blockedAppsAsError makes each listed entry and the whole result
                                // an error; otherwise entries are warnings and the state is left
                                // as it is.
                                if (blockedAppsAsError)
                                {
                                    resultVBlock = new ResultValue(ResultState.error);
                                    result.State = ResultState.error;
                                }
                                else
                                {
                                    resultVBlock = new ResultValue(ResultState.warning);
                                }

                                // The part before || is the path; the modification time is shown
                                // from the stored FileTimeModified.
                                string pathOfBlocked =
                                    eventBlocked.Key.Split(new string[] {"||"}, StringSplitOptions.None)[0];
                                stringResult.AppendLine("---APP: " + pathOfBlocked + ",LastModified: " +
                                                        DateTime.FromFileTime(eventBlocked.Value.FileTimeModified)
                                                            .ToString());
                                resultVBlock.addValue("path", pathOfBlocked);
                                resultVBlock.addValue("shortPath", shortenFilePath(pathOfBlocked));
                                resultVBlock.addValue("lastMod",
                                    DateTime.FromFileTime(eventBlocked.Value.FileTimeModified).ToString());
                                resultVBlock.addValue("evntDate", eventBlocked.Value.EventDate.ToString());
                                try
                                {
                                    // FirstUsername is set only when the event's SID had a profile
                                    // entry in the registry.
                                    if (!string.IsNullOrEmpty(eventBlocked.Value.FirstUsername))
                                    {
                                        stringResult.AppendLine("------by user: " + eventBlocked.Value.FirstUsername);
                                        resultVBlock.addValue("user", eventBlocked.Value.FirstUsername);
                                    }
                                }
                                catch (Exception ex)
                                {
                                }

                                result.addValue("antiRansBlockedApps", resultVBlock);
                            }

                            tooBigCounter++;
                        }
                    }

                    try
                    {
                        // Writes the edited document as the local AppLocker policy. On failure,
                        // the optional repair resets the local Group Policy folders, and one more
                        // write is attempted; a second failure is reported as policySyncError.
                        PolicyManager.SetLocalPolicy(AppLockerPolicy.FromXml(appLockerXML.ToString()));
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            log4.Debug("Applocker setting policy failed");
                            if (applyAppLockerFix)
                            {
                                applyRepairingApplocker();

                                log4.Debug("finished with hotfix!");
                            }

                            // The second write runs whether or not the repair was applied.
                            PolicyManager.SetLocalPolicy(AppLockerPolicy.FromXml(appLockerXML.ToString()));
                        }
                        catch (Exception ex2)
                        {
                            log4.Debug("Sync AppLocker Policies failed", ex2);

                            result.State = ResultState.error;
                            var value = new ResultValue(ResultState.error);
                            result.addValue("policySyncError", value);
                            stringResult.AppendLine("--ERROR: Policy Error occured");
                        }
                    }

                    try
                    {
                        using (ServiceController sc = new ServiceController(appLockerServiceName))
                        {
                            // Sets AppIDSvc to start automatically if it isn't already; a failure
                            // here is only logged.
                            if (sc.StartType != ServiceStartMode.Automatic)
                            {
                                ServiceHelper.SetStartMode(sc, ServiceStartMode.Automatic);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Make sure AppSVCID is set to automatic failed", ex);
                    }


                    try
                    {
                        // Forces a policy refresh; a false return is retried once after 10
                        // seconds, and a second false throws with the last Win32 error message.
                        // The catch below only logs it, and the broadcasts that follow are
                        // skipped.
                        bool refreshPolResult = Utils.RefreshPolicyEx(true, Utils.RefreshOptions.RP_FORCE);
                        log4.Debug("RefreshPolicyEx sucess: " + refreshPolResult.ToString());
                        if (!refreshPolResult)
                        {
                            Thread.Sleep(10000);
                                refreshPolResult = Utils.RefreshPolicyEx(true, Utils.RefreshOptions.RP_FORCE);
                            log4.Debug("RefreshPolicyEx sucess retry: " + refreshPolResult.ToString());
                            if (!refreshPolResult)
                            {
                                var err = new System.ComponentModel.Win32Exception().Message;

                                log4.Debug("Error message from win32");

                                throw new Exception(err);
                            }
                        }

                        // Broadcasts WM_SETTINGCHANGE to all top-level windows, first without
                        // waiting and then through SendMessageTimeout with 5000 ms allowed per
                        // window, followed by shell change notifications and a posted broadcast
                        // with fixed values.
                        Utils.SendNotifyMessage(
                            (int) Utils.HWND_BROADCAST,
                            Utils.WM_SETTINGCHANGE,
                            0, 0);

                        UIntPtr Result = UIntPtr.Zero;
                        Utils.SendMessageTimeout(Utils.HWND_BROADCAST,
                        Utils.WM_SETTINGCHANGE,
                        UIntPtr.Zero, 0, 2, 5000,
                        out Result);

                        Utils.SHChangeNotify(
                            HChangeNotifyEventID.SHCNE_GLOBALEVENTS,
                            0x11000,
                            IntPtr.Zero, IntPtr.Zero);

                        Utils.SHChangeNotify(
                            HChangeNotifyEventID.SHCNE_GLOBALEVENTS,
                            0x10000,
                            IntPtr.Zero, IntPtr.Zero);

                        Utils.SHChangeNotify(
                            HChangeNotifyEventID.SHCNE_ASSOCCHANGED,
                            0,
                            IntPtr.Zero,
                            IntPtr.Zero);

                        Utils.PostMessage(Utils.HWND_BROADCAST, 0x0111, new IntPtr(0x7103), new IntPtr(0));
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("ProtectMeFrom, RefreshPolicy failed", ex);
                    }

                    try
                    {
                        // Removes the SAFER code identifier rules under this key once the
                        // AppLocker policy is in place; a missing key is left alone.
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                                   "Software\\Policies\\Microsoft\\Windows\\safer\\codeidentifiers", false))
                        {
                            if (key != null)
                            {
                                Registry.LocalMachine.DeleteSubKeyTree(
                                    "Software\\Policies\\Microsoft\\Windows\\safer\\codeidentifiers");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Deleted of old SAFER rules failed", ex);
                    }
                }
                catch (Exception ex)
                {
                    // Any unexpected exception in the policy block ends the run here with
                    // unknownErr; steps after the failing one do not run.
                    log4.Debug("ProtectMeFromLocky, execute logic, AppLocker", ex);
                    stringResult.AppendLine("An unknown error occured during the execution of our Anti-Ransom check!");

                    result.State = ResultState.error;
                    result.addValue("unknownErr", new ResultValue(ResultState.error));
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the local Group Policy store: copies GroupPolicy and GroupPolicyUsers under
        /// System32 to sibling _backup folders, deletes the originals and runs gpupdate /force.
        /// Each step runs as a child process and is waited for, and none of their failures reaches
        /// the caller. Called from the policy write retry when applyAppLockerFix is set.
        /// </summary>
        public void applyRepairingApplocker()
        {
            try
            {
                // The variable holds the WinDir value; with C:\Windows the folders are
                // C:\Windows\System32\GroupPolicy and C:\Windows\System32\GroupPolicy_backup.
                string systemDrive = Environment.GetEnvironmentVariable("WinDir");

                string sourceDir1 = Path.GetFullPath(Path.Combine(systemDrive, "System32", "GroupPolicyUsers"));
                string sourceDir2 = Path.GetFullPath(Path.Combine(systemDrive, "System32", "GroupPolicy"));
                string backupDir1 = sourceDir1 + "_backup";
                string backupDir2 = sourceDir2 + "_backup";

                // Backup folders
                BackupFolder(sourceDir2, backupDir2);
                // Both copies run before either deletion; xcopy /Y overwrites files in a backup
                // left by an earlier repair.
                BackupFolder(sourceDir1, backupDir1);

                // Delete folders
                DeleteFolder(sourceDir1);
                DeleteFolder(sourceDir2);

                // Run gpupdate /force
                RunGpUpdate();
            }
            catch (Exception ex)
            {
                log4.Debug("applying repair failed", ex);
            }
        }

        /// <summary>
        /// Accepts null and any text without a double quote or percent sign. The paths are put
        /// between quotes on a cmd.exe command line, where a quote would close the argument and a
        /// percent sign starts variable expansion.
        /// </summary>
        private static bool isSafeCmdArgument(string value)
        {
            return value == null || value.IndexOfAny(new[] {'"', '%'}) < 0;
        }

        /// <summary>
        /// Copies a folder tree with xcopy and blocks until cmd exits. Values with a quote or
        /// percent sign abort before any process starts; exceptions are logged with their message.
        /// </summary>
        static void BackupFolder(string source, string destination)
        {
            try
            {
                if (!isSafeCmdArgument(source) || !isSafeCmdArgument(destination))
                {
                    log4.Debug("Aborted: Invalid characters in path: " + source);
                    return;
                }

                // A 32-bit process on 64-bit Windows starts cmd through Sysnative, so WOW64 file
                // system redirection doesn't send System32 paths to SysWOW64; every other
                // combination uses plain cmd.exe.
                string cmdPath = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? Environment.ExpandEnvironmentVariables(@"%WinDir%\Sysnative\cmd.exe")
                    : "cmd.exe";

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = cmdPath;
                // /E copies subfolders including empty ones, /I treats the destination as a folder
                // when it doesn't exist yet, /H includes hidden and system files and /Y overwrites
                // without prompting.
                psi.Arguments = $"/C xcopy \"{source}\" \"{destination}\" /E /I /H /Y";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();                                              // Wait for the command to complete

                    log4.Debug("Copied: "+source);
                }
            }
            catch (Exception ex)
            {
                log4.Debug($"Error copying {source}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes a folder tree through cmd after two checks: the path must begin with the WinDir
        /// value, compared case-insensitively, and must contain no quote or percent sign. A folder
        /// that doesn't exist is only logged.
        /// </summary>
        static void DeleteFolder(string path)
        {

            // Warum das hier? so könnte man einen anderen Ordner löschen, 
            // wenn er per Parameter angegeben wird - ist aber eigentlich eh unmöglich
            // aber ok machen wir es sicherer.
            if (!path.StartsWith(Environment.GetEnvironmentVariable("WinDir"),
                    StringComparison.OrdinalIgnoreCase)) // Schutz – nur unter Windows löschen
            {
                log4.Debug($"Aborted: Invalid or unsafe path: {path}");
                return;
            }

            if (!isSafeCmdArgument(path))
            {
                log4.Debug($"Aborted: Invalid or unsafe path: {path}");
                return;
            }

            if (Directory.Exists(path))
            {
                try
                {
                    string cmdPath = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                        ? Environment.ExpandEnvironmentVariables(@"%WinDir%\Sysnative\cmd.exe")
                        : "cmd.exe";

                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = cmdPath;
                    // /S removes the folder with all its contents and /Q suppresses the
                    // confirmation prompt.
                    psi.Arguments = $"/C RD /S /Q \"{path}\"";
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                    using (Process process = Process.Start(psi))
                    {
                        process.WaitForExit();                                            // Wait for the command to complete

                        log4.Debug($"Deleted: {path}");
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug($"Error deleting {path}: {ex.Message}", ex);
                }
            }
            else
            {
                log4.Debug($"Path does not exist: {path}");
            }
        }
        /// <summary>
        /// Runs gpupdate /force hidden and waits for it; exceptions are swallowed, so the repair
        /// continues silently either way.
        /// </summary>
        private void RunGpUpdate()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "gpupdate.exe";
                psi.Arguments = "/force";
                psi.UseShellExecute = false;
                // Both streams are redirected and read to the end, standard output first, before
                // WaitForExit; the text itself is discarded.
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(psi))
                {
                        process.StandardOutput.ReadToEnd();
                        process.StandardError.ReadToEnd();

                        process.WaitForExit();                                     // Wait for the command to complete
                }
            }
            catch (Exception ex)
            {
            }
        }

        /**
         * cat: exe, msi, appx sccript
         * restrictAdmins: true or false
         */
        private void setStandardPathRules(XElement ruleColl, String cat, bool restrictAdmin)
        {
            //A pretty a CAT beasst, as MSI and Appx does not have the same logic as Exe or Script (the same)

            log4.Debug("Category: " + cat);
            // For Exe, Msi and Script an all-files exemption is kept: with restrictAdmin the path
            // * is allowed only for SYSTEM, otherwise for Administrators. updateAllFilesRule finds
            // the existing * rule by path alone, so switching the setting rewrites that one rule
            // in place under its old Id.
            if (cat != "Appx")
            {
                //Default, because:
                // Exe and Script has always allow logic
                // Exe an Script do not understand deny deny path.
                // Msi understands deny path and allow path.
                if (restrictAdmin)
                {
                    updateAllFilesRule(ruleColl, "All files (as system)", "Everyone can still access all files as an system user",
                        true, RuleUserGroup.System, "*", false);
                }
                else
                {
                    updateAllFilesRule(ruleColl, "All files (as admin)", "Everyone can still access all files as an administrator",
                        true, RuleUserGroup.Admins, "*", false);
                }
            }

            // Msi and Appx get a publisher rule allowing any signed file: publisher, product and
            // binary *, from version 0.0.0.0. With restrictAdmin the Msi rule is deleted
            // (delete=true), while Appx keeps it for Everyone.
            if (cat == "Msi" || cat == "Appx")
            {
                if (restrictAdmin)
                {
                    if (cat == "Msi")
                    {
                        updateAllPublisherRule(ruleColl, "All signed "+cat+"files",
                            "Everyone can access signed"+cat+"  files", true, RuleUserGroup.Admins, "*", "*", "*",
                            "0.0.0.0", "*", true);
                    }
                    else
                    {
                        updateAllPublisherRule(ruleColl, "All signed "+cat+"files",
                            "Everyone can access signed"+cat+"  files", true, RuleUserGroup.Anyone, "*", "*", "*",
                            "0.0.0.0", "*", false);
                    }
                }
                else
                {
                    log4.Debug("update publisher rules!");
                    updateAllPublisherRule(ruleColl, "All signed "+cat+"files", "Everyone can access signed"+cat+"  files", true,
                        RuleUserGroup.Anyone, "*", "*", "*", "0.0.0.0", "*", false);
                }
            }

            // The internal folders go into every collection except Appx. * is skipped because
            // createFilePathRule adds no condition for it and the all-files rule already covers
            // it; keeping * in internalAllowPaths is what lets that all-files rule survive pruning
            // in doesPathRuleExist.
            if (cat != "Appx")
            {
                foreach (string internalAllowPath in internalAllowPaths)
                {
                    if (internalAllowPath == "*")
                    {
                        continue;
                    }

                    try
                    {
                        createFilePathRule(ruleColl, "Rule for " + internalAllowPath, " SE based allow rule for " + internalAllowPath, true,
                            RuleUserGroup.Anyone, internalAllowPath);
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Deny rules use Everyone; an exception for one folder is ignored so the remaining
                // folders are still added.
                foreach (string internalDenyPath in internalDenyPaths)
                {
                    try
                    {
                        createFilePathRule(ruleColl, "Rule for " + internalDenyPath, " SE based deny rule for " + internalDenyPath, false,
                            RuleUserGroup.Anyone, internalDenyPath);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates, replaces or removes the FilePathRule whose condition path equals filePath
        /// exactly; an existing rule's Id is reused. Anyone, Admins and System map to the Everyone,
        /// Administrators and LocalSystem SIDs, and any other group falls back to Everyone. Any
        /// exception is swallowed and leaves the collection as it stood at that point.
        /// </summary>
        private void updateAllFilesRule(XElement ruleColl, string name, string desc, bool allow,
            RuleUserGroup sid, string filePath, bool delete)
        {
            try
            {
                var resultEle = doesAllFilesExist(ruleColl, filePath);
                var id = Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id.NewId();

                if (resultEle != null)
                {
                    id = new Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id(
                        Guid.Parse(resultEle.Attribute("Id").Value));
                }

                if (delete)
                {
                    if (resultEle != null)
                    {
                        resultEle.Remove();
                    }
                }
                else
                {
                    var actionType = AppLockerRuleActionType.Allow;
                    if (!allow)
                    {
                        actionType = AppLockerRuleActionType.Deny;
                    }

                    var secId = new SecurityIdentifier("S-1-1-0");
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            secId = new SecurityIdentifier("S-1-1-0");
                            break;
                        case RuleUserGroup.Admins:
                            secId = new SecurityIdentifier("S-1-5-32-544");
                            break;
                        case RuleUserGroup.System:
                            secId = new SecurityIdentifier("S-1-5-18");
                            break;
                    }

                    // Except for *, the stored path becomes a folder wildcard, e.g. "C:\Data"
                    // gives "C:\Data\*".
                    if (filePath != "*")
                    {
                        filePath += "\\*";
                    }

                    var fileRule = new FilePathRule(id, name, desc, secId, actionType);
                    fileRule.AddCondition(new FilePathCondition(new FilePath(filePath)));
                    if (resultEle != null)
                    {
                        // ReplaceWith keeps the rule at its old position in the collection, so
                        // only its content changes.
                        resultEle.ReplaceWith(XElement.Parse(fileRule.ToXml()));
                    }
                    else
                    {
                        resultEle = XElement.Parse(fileRule.ToXml());

                        ruleColl.Add(resultEle);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same create, replace or remove pattern for a FilePublisherRule, found by publisher,
        /// product, binary name and both version bounds. The rule itself gets only the low version
        /// and a null upper bound; highVersion serves only the lookup. Only Anyone and Admins map
        /// to their SIDs, other groups keep Everyone. Failures are logged with the collection
        /// element's name.
        /// </summary>
        private void updateAllPublisherRule(XElement ruleColl, string name, string desc, bool allow,
            RuleUserGroup sid, string publisherName, string productName, string binaryName, string lowVersion,
            string highVersion, bool delete)
        {
            try
            {
                var resultEle = doesAllPublisherRuleExist(ruleColl, publisherName, productName, binaryName, lowVersion,
                    highVersion);
                var id = Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id.NewId();

                if (resultEle != null)
                {
                    id = new Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id(
                        Guid.Parse(resultEle.Attribute("Id").Value));
                }

                if (delete)
                {
                    if (resultEle != null)
                    {
                        resultEle.Remove();
                    }
                }
                else
                {
                    var actionType = AppLockerRuleActionType.Allow;
                    if (!allow)
                    {
                        actionType = AppLockerRuleActionType.Deny;
                    }

                    var secId = new SecurityIdentifier("S-1-1-0");
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            secId = new SecurityIdentifier("S-1-1-0");
                            break;
                        case RuleUserGroup.Admins:
                            secId = new SecurityIdentifier("S-1-5-32-544");
                            break;
                        case RuleUserGroup.Custom:
                            break;
                    }


                    // The group and action are taken from the arguments; the Id is the reused one
                    // when a matching rule was found.
                    var pubRule = new FilePublisherRule(id, name, desc, secId, actionType);
                    pubRule.AddCondition(new FilePublisherCondition(publisherName, productName, binaryName,
                        new FileVersionRange(new FileVersion(lowVersion), null)));

                    if (resultEle != null)
                    {
                        resultEle.ReplaceWith(XElement.Parse(pubRule.ToXml()));
                    }
                    else
                    {
                        log4.Debug("PubRule XML: " + pubRule.ToXml());
                        resultEle = XElement.Parse(pubRule.ToXml());

                        ruleColl.Add(resultEle);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Publisher Rules failed for " + ruleColl.Name, ex);
            }
        }

        /// <summary>
        /// Searches FilePublisherRule/Conditions/FilePublisherCondition for an exact match of all
        /// five values, the versions read from the first BinaryVersionRange, then climbs two
        /// parents to return the rule element. A condition missing one of these attributes makes
        /// .Value throw, which is logged and returns null, so the caller adds a new rule.
        /// </summary>
        private XElement doesAllPublisherRuleExist(XElement ruleColl, string publisherName, string productName,
            string binaryName, string lowVersion, string highVersion)
        {
            XElement existingRule = null;
            try
            {
                log4.Debug("Check on publisher: " + publisherName + "productName: " + productName);

                existingRule = ruleColl.Elements("FilePublisherRule").Elements("Conditions")
                    .Elements("FilePublisherCondition")
                    .Where(FilePublisherCondition =>
                        FilePublisherCondition.Attribute("PublisherName").Value == publisherName &&
                        FilePublisherCondition.Attribute("ProductName").Value == productName &&
                        FilePublisherCondition.Attribute("BinaryName").Value == binaryName &&
                        FilePublisherCondition.Elements("BinaryVersionRange").First().Attribute("LowSection").Value ==
                        lowVersion &&
                        FilePublisherCondition.Elements("BinaryVersionRange").First().Attribute("HighSection").Value ==
                        highVersion
                    ).FirstOrDefault();

                if (existingRule != null)
                {
                    // Find the parent FilePublisherRule that contains the matching condition
                    existingRule = existingRule.Parent.Parent;
                    log4.Debug("Found publisher rule " + publisherName);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Publisher Rule exist check failed", ex);
            }

            return existingRule;
        }

        /// <summary>
        /// Returns the FilePathRule whose condition Path equals path as an exact, case-sensitive
        /// string, or null. Unlike doesPathRuleExist it ignores group and action and neither
        /// normalises nor prunes; when the collection lacks the expected elements the exception is
        /// swallowed and null is returned.
        /// </summary>
        private XElement doesAllFilesExist(XElement ruleColl, string path)
        {
            XElement foundXE = null;

            try
            {
                log4.Debug("Check on all files rule, path: " + path);

                foundXE = ruleColl.Elements("FilePathRule").Elements("Conditions").Elements("FilePathCondition")
                    .Where(FilePathCondition => FilePathCondition.Attribute("Path").Value == path).FirstOrDefault();

                if (foundXE != null)
                {
                    // Find the parent FilePathRule that contains the matching condition
                    foundXE = foundXE.Parent.Parent;
                    log4.Debug("Found file rule " + path);
                }
            }
            catch (Exception ex)
            {
                //not console as this method will fail as long there are no rules for all files.
            }

            return foundXE;
        }

        /// <summary>
        /// Removes FilePathRule entries for path and the given group, after doesPathRuleExist
        /// (which also prunes) reports one. Paths are compared after stripping a trailing \* and
        /// normalising both sides; Anyone maps to Everyone, Admins to Administrators, Users to
        /// Users, and any other group to Everyone.
        /// </summary>
        private void deletePathRule(XElement ruleColl, string path, RuleUserGroup user)
        {
            if (doesPathRuleExist(ruleColl, path, user))
            {
                bool deleteRule = false;

                foreach (XElement entry in ruleColl.Elements("FilePathRule"))
                {
                    String actPath = string.Empty;
                    String actAction = string.Empty;
                    String actUser = string.Empty;

                    if (entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition") != null)
                    {
                        actPath = entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition")
                            .Attribute("Path").Value;
                        actAction = entry.Attribute("Action").Value;
                        actUser = entry.Attribute("UserOrGroupSid").Value;
                    }

                    if (actPath.EndsWith("\\*"))
                    {
                        // E.g. "C:\Tools\*" becomes "C:\Tools" before the comparison.
                        actPath = actPath.Remove(actPath.LastIndexOf("\\*"), 2).TrimEnd();
                    }

                    var userSecID = "S-1-1-0";
                    if (user == RuleUserGroup.Admins)
                    {
                        userSecID = "S-1-5-32-544";
                    }

                    if (user == RuleUserGroup.Users)
                    {
                        userSecID = "S-1-5-32-545";
                    }

                    if (normalizeFilePath(path) == normalizeFilePath(actPath) && userSecID == actUser)
                    {
                        log4.Debug("Found rule for path " + path + "!! skip!");
                        deleteRule = true;
                    }

                    if (deleteRule)
                    {
                        try
                        {
                            log4.Debug("try to delete rule: " + path);
                            entry.Remove();
                            log4.Debug("Delete successfull!");
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Delete failed for rule : " + path, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a FilePathRule unless doesPathRuleExist finds one for the same normalised path and
        /// group, regardless of its action. Only Anyone and Admins map to their SIDs; other groups
        /// keep Everyone. Exceptions are swallowed, so a path the rule model rejects simply gets no
        /// rule.
        /// </summary>
        private void createFilePathRule(XElement ruleColl, string name, string desc, bool allow,
            RuleUserGroup sid, string filePath)
        {
            try
            {
                if (!doesPathRuleExist(ruleColl, filePath, sid))
                {
                    var id = Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id.NewId();
                    var actionType = AppLockerRuleActionType.Allow;
                    if (!allow)
                    {
                        actionType = AppLockerRuleActionType.Deny;
                    }

                    var secId = new SecurityIdentifier("S-1-1-0");
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            secId = new SecurityIdentifier("S-1-1-0");
                            break;
                        case RuleUserGroup.Admins:
                            secId = new SecurityIdentifier("S-1-5-32-544");
                            break;
                        case RuleUserGroup.Custom:
                            break;
                    }

                    var fileRule = new FilePathRule(id, name, desc, secId, actionType);
                    if (filePath != "*")
                    {
                        // Extensionless paths become folder wildcards: "C:\Tools", "C:\Tools\" and
                        // "C:\Tools\*" all become "C:\Tools\*", while "C:\Tools\a.exe" stays as it
                        // is.
                        if (string.IsNullOrEmpty(Path.GetExtension(filePath)))
                        {
                            if (filePath.EndsWith("\\*"))
                            {
                                filePath = filePath.Substring(0, filePath.Length - 2);
                            }
                            else if (filePath.EndsWith("\\"))
                            {
                                filePath = filePath.Substring(0, filePath.Length - 1);
                            }
                            filePath += "\\*";
                        }

                
                        fileRule.AddCondition(new FilePathCondition(new FilePath(filePath)));
                    }

                    var resultEle = XElement.Parse(fileRule.ToXml());

                    ruleColl.Add(resultEle);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reports whether a FilePathRule already covers path for the group, pruning the collection
        /// on the way. The scan stops at the first match, so entries after it are not pruned in
        /// that call. Stored and requested paths both pass through normalizeFilePath, e.g.
        /// "%windir%\Tasks" and the stored "%windir%\Tasks\*" both give "%windir%\Tasks\*".
        /// </summary>
        private bool doesPathRuleExist(XElement ruleColl, string path, RuleUserGroup user)
        {
            bool found = false;

            try
            {
                log4.Debug("Check on path: " + path);
                foreach (XElement entry in ruleColl.Elements("FilePathRule"))
                {
                    bool deleteRule = false;

                    String actPath = string.Empty;
                    String actAction = string.Empty;
                    String actUser = string.Empty;
                    // Only the first Conditions element's FilePathCondition is read; an entry
                    // without one keeps empty values, matches no path and, having no action, is
                    // never deleted.
                    if (entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition") != null)
                    {
                        actPath = entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition")
                            .Attribute("Path").Value;
                        actAction = entry.Attribute("Action").Value;
                        actUser = entry.Attribute("UserOrGroupSid").Value;
                    }


                    // A stored path with a doubled wildcard, such as "C:\Tools\*\*", is deleted
                    // outright and not compared.
                    if (actPath.EndsWith("\\*\\*"))
                    {
                        log4.Debug("Found invalid path rule: " + actPath + ", delete!");
                        deleteRule = true;
                    }
                    else
                    {
                        if (actPath.EndsWith("\\*"))
                        {
                            actPath = actPath.Remove(actPath.LastIndexOf("\\*"), 2).TrimEnd();
                        }

                        // The group maps to a SID string for comparison with UserOrGroupSid:
                        // Anyone to Everyone, Admins to Administrators, Users to Users; any other
                        // group, including System, compares as Everyone.
                        var userSecID = "S-1-1-0";
                        if (user == RuleUserGroup.Admins)
                        {
                            userSecID = "S-1-5-32-544";
                        }

                        if (user == RuleUserGroup.Users)
                        {
                            userSecID = "S-1-5-32-545";
                        }

                        // Group and path must both match; the action is not compared, so an allow
                        // rule counts as existing for a deny request on the same path.
                        if (normalizeFilePath(path) == normalizeFilePath(actPath) && userSecID == actUser)
                        {
                            log4.Debug("Found rule for path " + path + "!! skip!");
                            found = true;
                            break;
                        }

                        //Detect if internal rule is there
                        if (actAction == AppLockerRuleActionType.Deny.ToString() &&
                            !internalDenyPaths.Contains(actPath) && !denyPaths.Contains(actPath))
                        {
                            // Deny rules survive only if their stripped path is in
                            // internalDenyPaths or denyPaths, allow rules only if it is in
                            // internalAllowPaths or allowPaths; this is why those lists must be
                            // filled before any rule is created.
                            log4.Debug("Found unknown rule " + actPath + "!! Delete!");
                            deleteRule = true;
                        }

                        //Detect if allow rule is there
                        if (actAction == AppLockerRuleActionType.Allow.ToString() &&
                            !internalAllowPaths.Contains(actPath) && !allowPaths.Contains(actPath))
                        {
                            log4.Debug("Found unknown rule " + actPath + "!! Delete!");
                            deleteRule = true;
                        }
                    }

                    if (deleteRule)
                    {
                        try
                        {
                            log4.Debug("try to delete rule: " + path);

                            entry.Remove();

                            log4.Debug("Delete successfull!");
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Delete failed for rule : " + path, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not create rule for path: " + path);
            }

            return found;
        }

        /// <summary>
        /// Keeps the first FilePathRule per path, with a trailing \* stripped, and removes later
        /// ones, so an allow and a deny rule on the same folder, or rules for different groups,
        /// collapse to whichever comes first. Rules without a FilePathCondition are never removed.
        /// </summary>
        private void cleanupDuplicateRule(XElement ruleColl)
        {
            try
            {
                List<string> paths = new List<string>();
                int po = 0;

                foreach (XElement entry in ruleColl.Elements("FilePathRule"))
                {
                    bool deleteRule = false;
                    po++;

                    String actPath = string.Empty;
                    String actAction = string.Empty;
                    String actUser = string.Empty;

                    if (entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition") != null)
                    {
                        actPath = entry.Elements("Conditions").FirstOrDefault().Element("FilePathCondition")
                            .Attribute("Path").Value;
                        actAction = entry.Attribute("Action").Value;
                        actUser = entry.Attribute("UserOrGroupSid").Value;

                        if (actPath.EndsWith("\\*"))
                        {
                            actPath = actPath.Remove(actPath.LastIndexOf("\\*"), 2).TrimEnd();
                        }

                        // The comparison is an exact string match, so "C:\Tools" and "c:\tools"
                        // count as different paths.
                        if (paths.Contains(actPath))
                        {
                            deleteRule = true;
                            log4.Debug("try to delete duplicate rule: " + actPath);
                        }
                        else
                        {
                            paths.Add(actPath);
                        }
                    }

                    if (deleteRule)
                    {
                        try
                        {
                            entry.Remove();

                            log4.Debug("Delete successfull!");
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Delete failed for duplicate rule", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not cleanup duplicate rules ", ex);
            }
        }

        /// <summary>
        /// Adds a SHA-256 FileHashRule for app unless doesFileHashRuleExist finds one with the same
        /// file name and hash in this collection; that check also prunes other hash rules. Only
        /// Anyone and Admins map to their SIDs; errors are logged with their message.
        /// </summary>
        private void createFileHashRule(XElement ruleColl, string name, string desc, bool allow, RuleUserGroup sid,
            BlockedALApp app)
        {
            try
            {
                if (!doesFileHashRuleExist(ruleColl, app.Path, app.Sha256Hash, app.FileSize.ToString()))
                {
                    var id = Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.Id.NewId();
                    var actionType = AppLockerRuleActionType.Allow;
                    if (!allow)
                    {
                        actionType = AppLockerRuleActionType.Deny;
                    }

                    var secId = new SecurityIdentifier("S-1-1-0");
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            secId = new SecurityIdentifier("S-1-1-0");
                            break;
                        case RuleUserGroup.Admins:
                            secId = new SecurityIdentifier("S-1-5-32-544");
                            break;
                        case RuleUserGroup.Custom:
                            break;
                    }

                    // SourceFileName holds only the file name without its folder, which is what
                    // doesFileHashRuleExist compares later.
                    var fileName = Path.GetFileName(app.Path);

                    var fileRule = new FileHashRule(id, name, desc, secId, actionType);
                    var hashCondition = new FileHashCondition();
                    var hash = new FileHash(FileHashType.Sha256, app.Sha256Hash);
                    hash.SourceFileName = fileName;
                    hash.SourceFileLength = 7540264;
                    hashCondition.AddHash(hash);

                    fileRule.AddCondition(hashCondition);

                    var resultEle = XElement.Parse(fileRule.ToXml());

                    ruleColl.Add(resultEle);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error while hashing: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true at the first FileHashRule with the same SourceFileName and hash. Each
        /// non-matching rule scanned before that is removed unless its hash equals the hash of an
        /// entry in currentBlockedApps or tsAppsWithHash; rules without a FileHashCondition stay.
        /// Exceptions are swallowed and return whatever was found so far.
        /// </summary>
        private bool doesFileHashRuleExist(XElement ruleColl, string filePath, string shaHash, string fileSize)
        {
            bool found = false;

            try
            {
                log4.Debug("Check on filehash: " + filePath + " shaHash: " + shaHash);
                foreach (XElement entry in ruleColl.Elements("FileHashRule"))
                {
                    bool deleteRule = true;

                    if (entry.Elements("Conditions").FirstOrDefault().Element("FileHashCondition") != null)
                    {
                        var fileName = Path.GetFileName(filePath);

                        string actFile = entry.Elements("Conditions").FirstOrDefault().Element("FileHashCondition")
                            .Element("FileHash").Attribute("SourceFileName").Value;
                        string actHash = entry.Elements("Conditions").FirstOrDefault().Element("FileHashCondition")
                            .Element("FileHash").Attribute("Data").Value;
                        string actSize = entry.Elements("Conditions").FirstOrDefault().Element("FileHashCondition")
                            .Element("FileHash").Attribute("SourceFileLength").Value;


                        // The hash comparison ignores case, the file name comparison does not.
                        if ((actFile == fileName) && actHash.ToLower() == shaHash.ToLower())
                        {
                            log4.Debug("Found rule for file " + fileName + " , sha: " + shaHash + "!! skip!");
                            found = true;
                            deleteRule = false;
                            break;
                        }
                        else
                        {
                            log4.Debug("found rule " + fileName);
                        }
                    }
                    else
                    {
                        deleteRule = false;
                    }

                    if (deleteRule)
                    {
                        try
                        {
                            // A non-matching hash rule is kept if its hash belongs to another
                            // approved file.
                            var ruleHash = entry.Elements("Conditions").FirstOrDefault().Element("FileHashCondition")
                                .Element("FileHash").Attribute("Data").Value.ToLower();
                            if (!currentBlockedApps.Values.Concat(tsAppsWithHash.Values).Any(a =>
                                    !string.IsNullOrEmpty(a.Sha256Hash) && a.Sha256Hash.ToLower() == ruleHash))
                            {
                                entry.Remove();

                                log4.Debug("Delete successfull!" + filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return found;
        }

        /// <summary>
        /// Rebuilds the built-in lists on every run. Deny: writable Windows subfolders such as
        /// Tasks, tracing, Logs and temp, plus SysWOW64\Tasks when OSTools reports 64. Allow: *,
        /// the program and Windows folders as environment variables, a setup folder on C:, the
        /// agent's task folder under ProgramData, and the logon shares below.
        /// </summary>
        private void initInternalRules(bool checkLogonServer)
        {
            internalDenyPaths = new List<string>();
            internalDenyPaths.Add(@"%windir%\Tasks");
            internalDenyPaths.Add(@"%windir%\tracing");
            internalDenyPaths.Add(@"%windir%\debug\WIA");
            internalDenyPaths.Add(@"%windir%\Registration\CRMLog");
            internalDenyPaths.Add(@"%windir%\System32\Microsoft\Crypto\RSA\MachineKeys");
            internalDenyPaths.Add(@"%windir%\System32\spool\drivers\color");
            internalDenyPaths.Add(@"%windir%\System32\Tasks");

            if (OSTools.getArchitecture() == 64)
            {
                internalDenyPaths.Add(@"%windir%\SysWOW64\Tasks");
            }

            internalDenyPaths.Add(@"%windir%\Logs");
            internalDenyPaths.Add(@"%windir%\System32\winevt\Logs");
            internalDenyPaths.Add(@"%windir%\temp");

            internalAllowPaths = new List<string>();
            internalAllowPaths.Add("*");

            if (OSTools.getArchitecture() == 64)
            {
                internalAllowPaths.Add(@"%ProgramFiles(x86)%");
                internalAllowPaths.Add(@"%ProgramW6432%");
            }

            internalAllowPaths.Add(@"%ProgramFiles%");
            internalAllowPaths.Add(@"%SystemRoot%");
            internalAllowPaths.Add(@"%windir%");
            internalAllowPaths.Add(@"C:\$WINDOWS.~BT");

            // Needed for SE
            internalAllowPaths.Add(@"C:\programdata\quanevex3\tasks");


            // With checkLogonServer false, the netlogon and sysvol shares by logon server, DNS
            // domain and domain name are allowed; with true these entries don't exist, so
            // doesPathRuleExist treats existing allow rules for them as unknown.
            if (!checkLogonServer)
            {
                internalAllowPaths.Add(@"%logonserver%\netlogon");
                internalAllowPaths.Add(@"%logonserver%\sysvol");
                internalAllowPaths.Add(@"\\%userdnsdomain%\netlogon");
                internalAllowPaths.Add(@"\\%userdnsdomain%\sysvol");
                internalAllowPaths.Add(@"\\%userdomain%\netlogon");
                internalAllowPaths.Add(@"\\%userdomain%\sysvol");
            }
        }

        /// <summary>
        /// Starts from PolicyManager's effective policy, makes sure the Exe, Script, Msi and Appx
        /// collections exist, and returns the policy as XML.
        /// </summary>
        private string getAppLockerBasePolicy()
        {
            var appLockerPolicy = PolicyManager.GetEffectivePolicy();

            var appLockerXML = string.Empty;
            if (!appLockerPolicy.HasRuleCollection("Exe"))
            {
                appLockerPolicy.CreateRuleCollection("Exe");
            }

            if (!appLockerPolicy.HasRuleCollection("Script"))
            {
                appLockerPolicy.CreateRuleCollection("Script");
            }

            if (!appLockerPolicy.HasRuleCollection("Msi"))
            {
                appLockerPolicy.CreateRuleCollection("Msi");
            }

            if (!appLockerPolicy.HasRuleCollection("Appx"))
            {
                appLockerPolicy.CreateRuleCollection("Appx");
            }

            // The Dll collection is removed, so the policy written later contains no DLL rules.
            if (appLockerPolicy.HasRuleCollection("Dll"))
            {
                appLockerPolicy.DeleteRuleCollection("Dll");
            }

            appLockerXML = appLockerPolicy.ToXml();

            return appLockerXML;
        }

        /// <summary>
        /// Parses the raw allow and deny settings in one of three forms: text containing |,| goes
        /// through OCCRemoteListParser, text without a comma becomes a single entry, and anything
        /// else is split on commas, e.g. "C:\A,C:\B" gives two entries. Null or empty leaves the
        /// list as the caller reset it.
        /// </summary>
        private void initBuggySettings(string pathsRaw, string denyPathsRaw)
        {
            if (!String.IsNullOrEmpty(pathsRaw))
            {
                if (pathsRaw.Contains("|,|"))
                {
                    allowPaths = OCCRemoteListParser.parseRemoteList(pathsRaw);
                }
                else if (!pathsRaw.Contains(","))
                {
                    allowPaths = new List<string>()
                    {
                        pathsRaw
                    };
                }
                else
                {
                    allowPaths = new List<string>(pathsRaw.Split(','));
                }
            }

            if (!String.IsNullOrEmpty(denyPathsRaw))
            {
                if (denyPathsRaw.Contains("|,|"))
                {
                    denyPaths = OCCRemoteListParser.parseRemoteList(denyPathsRaw);
                }
                else if (!denyPathsRaw.Contains(","))
                {
                    denyPaths = new List<string>()
                    {
                        denyPathsRaw
                    };
                }
                else
                {
                    denyPaths = new List<string>(denyPathsRaw.Split(','));
                }
            }
        }

        /// <summary>
        /// Decides whether protection is active now. A deactivateTill value in the future turns it
        /// off; an external deactivation file, when present, then overrides that with its own time.
        /// E.g. a database time 30 minutes ahead and no file gives false, while a file time already
        /// past gives true even if the database is ahead.
        /// </summary>
        private object[] isActivated()
        {
            var result = true;
            DateTime deactTime = DateTime.MinValue;
            var values = new List<object>();

            try
            {
                var deact = db.readFromDB("deactivateTill");
                if (!string.IsNullOrEmpty(deact))
                {
                    // Parsed with the current culture, matching the DateTime.ToString text
                    // deactivateProtection stores; a parse error is logged and leaves protection
                    // active.
                    deactTime = DateTime.Parse(deact);

                    if (deactTime.CompareTo(DateTime.Now) <= 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtecMe, activate db error", ex);
            }

            try
            {
                var deactFile = PathTools.getDataFolder("ProtectMeFromLocky\\deactByExternal.txt");
                if (File.Exists(deactFile))
                {
                    // The file's time is converted to local time before comparing with
                    // DateTime.Now; a read or parse error keeps the values from the database step.
                    deactTime = DateTime.Parse(FileTools.ReadAllText(deactFile)).ToLocalTime();

                    if (deactTime.CompareTo(DateTime.Now) <= 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtecMe, activate external error", ex);
            }

            // The order, flag first and time second, is what getAppLockerInformation casts by
            // index.
            values.Add(result);
            values.Add(deactTime);

            return values.ToArray();
        }

        /// <summary>
        /// Writes currentBlockedApps as a JSON array of objects with filesize, filetime, sha256,
        /// path, friendlyName and eventDate. The dictionary keys are not written; loading rebuilds
        /// them from path and filetime. Errors are swallowed, so a failed write is only visible as
        /// an older or missing file.
        /// </summary>
        private void saveBlockedApps()
        {
            try
            {
                JArray jsonShort = new JArray();
                foreach (var entry in currentBlockedApps)
                {
                    var obj = new JObject();
                    obj.Add("filesize", entry.Value.FileSize);
                    obj.Add("filetime", entry.Value.FileTimeModified);
                    obj.Add("sha256", entry.Value.Sha256Hash);
                    obj.Add("path", entry.Value.Path);
                    obj.Add("friendlyName", entry.Value.FriendlyName);
                    try
                    {
                        obj.Add("eventDate", entry.Value.EventDate);
                    }
                    catch (Exception ex)
                    {
                    }

                    jsonShort.Add(obj);
                }

                //start json

                FileMode mode = FileMode.Create;
                if (File.Exists(fileHashJSON))
                {
                    mode = FileMode.Truncate;
                }

                using (StreamWriter file =
                       new StreamWriter(new FileStream(fileHashJSON, mode, FileAccess.Write, FileShare.ReadWrite)))
                {
                    // Serialize the logic result to JSON and write it to the file
                    file.Write(jsonShort.ToString());
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Replaces currentBlockedApps with the stored records. eventDate is optional; a missing or
        /// null value in any other field throws, and the catch ends the load, keeping only records
        /// read before it.
        /// </summary>
        private void loadSavedBlockedApps()
        {
            try
            {
                currentBlockedApps = new Dictionary<string, BlockedALApp>();
                if (File.Exists(fileHashJSON))
                {
                    //start json
                    string fileContent = string.Empty;
                    using (StreamReader file =
                           new StreamReader(new FileStream(fileHashJSON, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite)))
                    {
                        fileContent = file.ReadToEnd();
                    }

                    if (!string.IsNullOrEmpty(fileContent))
                    {
                        JArray jsonArr = JArray.Parse(fileContent);

                        foreach (var jsonObj in jsonArr)
                        {
                            BlockedALApp entry = new BlockedALApp();
                            entry.FileSize = long.Parse(((JValue) jsonObj["filesize"]).Value.ToString());
                            entry.FileTimeModified = long.Parse(((JValue) jsonObj["filetime"]).Value.ToString());
                            entry.Path = ((JValue) jsonObj["path"]).Value.ToString();
                            entry.Sha256Hash = ((JValue) jsonObj["sha256"]).Value.ToString();
                            entry.FriendlyName = ((JValue) jsonObj["friendlyName"]).Value.ToString();

                            try
                            {
                                entry.EventDate = DateTime.Parse(((JValue) jsonObj["eventDate"]).Value.ToString());
                            }
                            catch (Exception ex)
                            {
                            }


                            // A later record with the same path||filetime key is dropped, so the
                            // first one in the file wins.
                            if (!currentBlockedApps.ContainsKey(entry.Path + "||" + entry.FileTimeModified.ToString()))
                            {
                                currentBlockedApps.Add(entry.Path + "||" + entry.FileTimeModified.ToString(), entry);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same format and keying as loadSavedBlockedApps, read from TS_JSON without eventDate; the
        /// count is logged even when loading failed part way.
        /// </summary>
        private void loadTSBlockedApps()
        {
            try
            {
                tsAppsWithHash = new Dictionary<string, BlockedALApp>();
                if (File.Exists(TS_JSON))
                {
                    //start json
                    string fileContent = string.Empty;
                    using (StreamReader file =
                           new StreamReader(new FileStream(TS_JSON, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite)))
                    {
                        fileContent = file.ReadToEnd();
                    }

                    if (!string.IsNullOrEmpty(fileContent))
                    {
                        JArray jsonArr = JArray.Parse(fileContent);

                        foreach (var jsonObj in jsonArr)
                        {
                            BlockedALApp entry = new BlockedALApp();
                            entry.FileSize = long.Parse(((JValue) jsonObj["filesize"]).Value.ToString());
                            entry.FileTimeModified = long.Parse(((JValue) jsonObj["filetime"]).Value.ToString());
                            entry.Path = ((JValue) jsonObj["path"]).Value.ToString();
                            entry.Sha256Hash = ((JValue) jsonObj["sha256"]).Value.ToString();
                            entry.FriendlyName = ((JValue) jsonObj["friendlyName"]).Value.ToString();


                            if (!tsAppsWithHash.ContainsKey(entry.Path + "||" + entry.FileTimeModified.ToString()))
                            {
                                tsAppsWithHash.Add(entry.Path + "||" + entry.FileTimeModified.ToString(), entry);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            log4.Debug("loaded " + tsAppsWithHash.Count.ToString() + " apps from TS");
        }

        /**
         * Method to display all blocked apps for debugging and customer view
         */
        public Dictionary<string, string> getBlockedAppsFromEventLog(TimeSpan span)
        {
            // Returns path||filetime mapped to event time text for files blocked within span:
            // event 8004 from the EXE and DLL log and event 8007 from the MSI and Script log, then
            // TS entries not already present. Only files that still exist are listed, keyed by
            // their current write time; the first event per key wins.
            Dictionary<string, string> blockedApps = new Dictionary<string, string>();

            try
            {
                loadTSBlockedApps();
            }
            catch (Exception ex)
            {
            }

            string xPathEntry = string.Empty;
            // timediff is in milliseconds, so a 7-day span formats as 604800000.
            xPathEntry =
                "*[System[Provider[@Name='{0}'] and (EventID=8004) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
            xPathEntry = string.Format(xPathEntry, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);

            EventLogReader elr = new EventLogReader(
                new EventLogQuery("Microsoft-Windows-AppLocker/EXE and DLL", PathType.LogName, xPathEntry));
            EventRecord er = elr.ReadEvent();

            while ((er != null))
            {
                var entry = new BlockedALApp();
                int count = 0;
                // Event properties are read by position; position 17 supplies the file path.
                foreach (var eventProperty1 in er.Properties)
                {
                    switch (count)
                    {
                        case 12:
                            // Get the hash as a byte array from the property
                            byte[] hashBytes = (byte[]) eventProperty1.Value;
                            string hashAsString = "0x" + ToHex(
                                hashBytes, // The byte array to be converted to a string
                                false     // Whether a "-" is inserted between each pair of hex digits
                            );
                            break;
                        case 17:
                            entry.Path = eventProperty1.Value.ToString();
                            break;
                    }

                    count++;
                }

                //find out user
                try
                {
                    // The user SID is taken from the event XML by walking a navigator over the
                    // Event element and reading the first attribute it reaches; any failure leaves
                    // the path unmapped and the user empty.
                    string nsMgr = "http://schemas.microsoft.com/win/2004/08/events/event";
                    string entryXML = er.ToXml();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(entryXML);

                    System.Xml.XPath.XPathNodeIterator nodeIterator = doc.CreateNavigator()
                        .SelectChildren("Event", nsMgr);
                    System.Xml.XPath.XPathNavigator nav = null;
                    string SID = string.Empty;
                    while (nodeIterator.MoveNext())
                    {
                        nav = nodeIterator.Current;

                        // Select the next child node under nav.
                        if (!nav.MoveToFirstChild())
                        {
                            break;
                        }

                        nav.MoveToChild("System", nsMgr);
                        nav = nodeIterator.Current;
                        nav.MoveToChild("Security", nsMgr);
                        // Select the next child node under nav.
                        nav.MoveToFirstAttribute();
                        SID = nav.Value;
                    }

                    if (!String.IsNullOrEmpty(SID))
                    {
                        // Mapped drives are resolved through the user's HKU\<SID>\Network key:
                        // with Z mapped to \\srv\share, "Z:\tools\a.exe" becomes
                        // "\\srv\share\tools\a.exe", so the File.Exists check and the key use the
                        // UNC path.
                        using (RegistryKey userdir = Registry.Users.OpenSubKey(SID + "\\Network"))
                        {
                            if (userdir != null)
                            {
                                foreach (var driveLetter in userdir.GetSubKeyNames())
                                {
                                    if (entry.Path.ToLower().StartsWith(driveLetter.ToLower() + ":"))
                                    {
                                        string replacementFilePath = userdir.OpenSubKey(driveLetter)
                                            .GetValue("RemotePath").ToString();
                                        entry.Path = entry.Path.Replace(driveLetter.ToUpper() + ":", replacementFilePath);
                                        entry.Path = entry.Path.Replace(driveLetter.ToLower() + ":", replacementFilePath);
                                        break;
                                    }
                                }
                            }
                        }

                        try //add admin
                        {
                            using (RegistryKey userdir =
                                   Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT" +
                                                                    "\\CurrentVersion\\ProfileList\\" + SID))
                            {
                                if (userdir != null)
                                {
                                    var profileImagePath = Path.GetFileName(userdir
                                        .GetValue("ProfileImagePath", string.Empty).ToString());
                                    entry.FirstUsername = profileImagePath;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                //finished find out user

                log4.Debug("File: " + entry.Path + " found!");
                // Files that no longer exist are dropped, and the key uses the file's current
                // write time, not the one it had when the event was logged.
                if (File.Exists(entry.Path))
                {
                    var fileInfo = new FileInfo(entry.Path);
                    entry.FileSize = fileInfo.Length;
                    entry.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                    if (!blockedApps.ContainsKey(entry.Path + "||" + entry.FileTimeModified.ToString()))
                    {
                        blockedApps.Add(entry.Path + "||" + entry.FileTimeModified.ToString(), er.TimeCreated.ToString());
                    }
                }

                er.Dispose();
                er = elr.ReadEvent();
            }

            // Same processing for the MSI and Script log, adding to the same dictionary so keys
            // already found are kept.
            xPathEntry =
                "*[System[Provider[@Name='{0}'] and (EventID=8007) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
            xPathEntry = string.Format(xPathEntry, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);

            elr = new EventLogReader(new EventLogQuery("Microsoft-Windows-AppLocker/MSI and Script",
                PathType.LogName, xPathEntry));
            er = elr.ReadEvent();

            while ((er != null))
            {
                var entry = new BlockedALApp();
                int count = 0;
                foreach (var eventProperty1 in er.Properties)
                {
                    switch (count)
                    {
                        case 12:
                            // Get the hash as a byte array from the property
                            byte[] hashBytes = (byte[]) eventProperty1.Value;
                            string hashAsString = "0x" + ToHex(
                                hashBytes, // The byte array to be converted to a string
                                false     // Whether a "-" is inserted between each pair of hex digits
                            );
                            break;
                        case 17:
                            entry.Path = eventProperty1.Value.ToString();
                            break;
                    }

                    count++;
                }
                //find out user
                try
                {
                    string nsMgr = "http://schemas.microsoft.com/win/2004/08/events/event";
                    string entryXML = er.ToXml();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(entryXML);

                    System.Xml.XPath.XPathNodeIterator nodeIterator = doc.CreateNavigator()
                        .SelectChildren("Event", nsMgr);
                    System.Xml.XPath.XPathNavigator nav = null;
                    string SID = string.Empty;
                    while (nodeIterator.MoveNext())
                    {
                        nav = nodeIterator.Current;

                        // Select the next child node under nav.
                        if (!nav.MoveToFirstChild())
                        {
                            break;
                        }

                        nav.MoveToChild("System", nsMgr);
                        nav = nodeIterator.Current;
                        nav.MoveToChild("Security", nsMgr);
                        // Select the next child node under nav.
                        nav.MoveToFirstAttribute();
                        SID = nav.Value;
                    }

                    if (!String.IsNullOrEmpty(SID))
                    {
                        using (RegistryKey userdir = Registry.Users.OpenSubKey(SID + "\\Network"))
                        {
                            if (userdir != null)
                            {
                                foreach (var driveLetter in userdir.GetSubKeyNames())
                                {
                                    if (entry.Path.ToLower().StartsWith(driveLetter.ToLower() + ":"))
                                    {
                                        string replacementFilePath = userdir.OpenSubKey(driveLetter)
                                            .GetValue("RemotePath").ToString();
                                        entry.Path = entry.Path.Replace(driveLetter.ToUpper() + ":", replacementFilePath);
                                        entry.Path = entry.Path.Replace(driveLetter.ToLower() + ":", replacementFilePath);
                                        break;
                                    }
                                }
                            }
                        }

                        try //add admin
                        {
                            using (RegistryKey userdir =
                                   Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT" +
                                                                    "\\CurrentVersion\\ProfileList\\" + SID))
                            {
                                if (userdir != null)
                                {
                                    var profileImagePath = Path.GetFileName(userdir
                                        .GetValue("ProfileImagePath", string.Empty).ToString());
                                    entry.FirstUsername = profileImagePath;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                //finished find out user

                if (File.Exists(entry.Path))
                {
                    var fileInfo = new FileInfo(entry.Path);
                    entry.FileSize = fileInfo.Length;
                    entry.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                    if (!blockedApps.ContainsKey(entry.Path + "||" + entry.FileTimeModified.ToString()))
                    {
                        blockedApps.Add(entry.Path + "||" + entry.FileTimeModified.ToString(), er.TimeCreated.ToString());
                    }
                }

                er.Dispose();
                er = elr.ReadEvent();
            }


            try
            {
                // TS entries not found in the logs are added with their stored write time as the
                // date text.
                foreach (KeyValuePair<string, BlockedALApp> tsApp in tsAppsWithHash)
                {
                    if (!blockedApps.ContainsKey(tsApp.Value.Path + "||" + tsApp.Value.FileTimeModified.ToString()))
                    {
                        blockedApps.Add(tsApp.Value.Path + "||" + tsApp.Value.FileTimeModified.ToString(),
                            DateTime.FromFileTime(tsApp.Value.FileTimeModified).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return blockedApps;
        }

        /// <summary>
        /// Like getBlockedAppsFromEventLog but for one log chosen by cat (Exe or Dll read event
        /// 8004 from EXE and DLL, anything else event 8007 from MSI and Script), returning full
        /// records with hash text, user, size, write time and event time. Ignored file names are
        /// skipped; TS entries are not added.
        /// </summary>
        private Dictionary<string, BlockedALApp> getBlockedAppsFromEventLogWithAllInfo(TimeSpan span,
            List<string> ignoredApps, string cat)
        {
            Dictionary<string, BlockedALApp> blockedApps = new Dictionary<string, BlockedALApp>();

            string xPathEntry = string.Empty;
            EventLogQuery eventLogQuery = null;
            if (cat == "Exe" || cat == "Dll")
            {
                xPathEntry =
                    "*[System[Provider[@Name='{0}'] and (EventID=8004) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
                xPathEntry = string.Format(xPathEntry, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);

                eventLogQuery = new EventLogQuery("Microsoft-Windows-AppLocker/EXE and DLL", PathType.LogName,
                    xPathEntry);
            }
            else
            {
                xPathEntry =
                    "*[System[Provider[@Name='{0}'] and (EventID=8007) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
                xPathEntry = string.Format(xPathEntry, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);
                eventLogQuery = new EventLogQuery("Microsoft-Windows-AppLocker/MSI and Script", PathType.LogName,
                    xPathEntry);
            }

            EventLogReader elr = new EventLogReader(eventLogQuery);

            for (EventRecord er = elr.ReadEvent(); er != null; er = elr.ReadEvent())
            {
                var entry = new BlockedALApp();
                int count = 0;
                foreach (var eventProperty1 in er.Properties)
                {
                    switch (count)
                    {
                        case 12:
                            // Get the hash as a byte array from the property
                            byte[] hashBytes = (byte[]) eventProperty1.Value;
                            string hashAsString = "0x" + ToHex(
                                hashBytes, // The byte array to be converted to a string
                                false     // Whether a "-" is inserted between each pair of hex digits
                            );
                            // The hash is stored as 0x followed by lowercase hex, e.g. bytes 0A FF
                            // give "0x0aff".
                            entry.Sha256Hash = hashAsString;
                            break;
                        case 17:
                            entry.Path = eventProperty1.Value.ToString();
                            break;
                    }

                    count++;
                }

                //find out user
                try
                {
                    string nsMgr = "http://schemas.microsoft.com/win/2004/08/events/event";
                    string entryXML = er.ToXml();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(entryXML);

                    System.Xml.XPath.XPathNodeIterator nodeIterator = doc.CreateNavigator()
                        .SelectChildren("Event", nsMgr);
                    System.Xml.XPath.XPathNavigator nav = null;
                    string SID = string.Empty;
                    while (nodeIterator.MoveNext())
                    {
                        nav = nodeIterator.Current;

                        // Select the next child node under nav.
                        if (!nav.MoveToFirstChild())
                        {
                            break;
                        }

                        nav.MoveToChild("System", nsMgr);
                        nav = nodeIterator.Current;
                        nav.MoveToChild("Security", nsMgr);
                        // Select the next child node under nav.
                        nav.MoveToFirstAttribute();
                        SID = nav.Value;
                    }

                    if (!String.IsNullOrEmpty(SID))
                    {
                        using (RegistryKey userdir = Registry.Users.OpenSubKey(SID + "\\Network"))
                        {
                            if (userdir != null)
                            {
                                foreach (var driveLetter in userdir.GetSubKeyNames())
                                {
                                    if (entry.Path.ToLower().StartsWith(driveLetter.ToLower() + ":"))
                                    {
                                        string replacementFilePath = userdir.OpenSubKey(driveLetter)
                                            .GetValue("RemotePath").ToString();
                                        entry.Path = entry.Path.Replace(driveLetter.ToUpper() + ":", replacementFilePath);
                                        entry.Path = entry.Path.Replace(driveLetter.ToLower() + ":", replacementFilePath);
                                        break;
                                    }
                                }
                            }
                        }

                        try //add admin
                        {
                            using (RegistryKey userdir =
                                   Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT" +
                                                                    "\\CurrentVersion\\ProfileList\\" + SID))
                            {
                                if (userdir != null)
                                {
                                    var profileImagePath = Path.GetFileName(userdir
                                        .GetValue("ProfileImagePath", string.Empty).ToString());
                                    entry.FirstUsername = profileImagePath;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                //ignore if exe is ignored
                try
                {
                    // Ignored apps match on the exact file name: "setup.exe" hides that name in
                    // any folder but not "Setup.exe".
                    string fileName = Path.GetFileName(entry.Path);
                    if (ignoredApps.Contains(fileName))
                    {
                        log4.Debug("Ignored app: " + fileName + " , full path: " + entry.Path);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("cannot detect filename");
                }

                if (File.Exists(entry.Path))
                {
                    var fileInfo = new FileInfo(entry.Path);
                    entry.FileSize = fileInfo.Length;
                    entry.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                    // EventDate is set only for files that still exist; TimeCreated is nullable
                    // and cast directly.
                    entry.EventDate = (DateTime) er.TimeCreated;

                    if (!blockedApps.ContainsKey(entry.Path + "||" + entry.FileTimeModified.ToString()))
                    {
                        blockedApps.Add(entry.Path + "||" + entry.FileTimeModified.ToString(), entry);
                    }
                }

                er.Dispose();
            }
        
            return blockedApps;
        }

        /// <summary>
        /// Removes every FileHashRule in the collection; ToList takes a snapshot first so removing
        /// elements doesn't disturb the loop.
        /// </summary>
        private void cleanupAllFileHashRules(XElement ruleColl)
        {
            try
            {
                foreach (XElement entry in ruleColl.Elements("FileHashRule").ToList())
                {
                    entry.Remove();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error while cleanup file hash rule for key" + ruleColl.Name + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Removes from both stored dictionaries every key not in fileRules. Keys are gathered
        /// first and removed afterwards, since a Dictionary can't be changed while it is
        /// enumerated. Matching is exact, so an entry stored as path||1234 is dropped once the rule
        /// for that path carries another time.
        /// </summary>
        private void cleanupAllFileApps(List<string> fileRules)
        {
            List<string> keysForRemovingBlockedApps = new List<string>();
            List<string> keysForRemovingTS = new List<string>();
            foreach (KeyValuePair<string, BlockedALApp> entry in currentBlockedApps)
            {
                if (!fileRules.Contains(entry.Key))
                {
                    if (!keysForRemovingBlockedApps.Contains(entry.Key))
                    {
                        keysForRemovingBlockedApps.Add(entry.Key);
                    }
                }
            }

            foreach (KeyValuePair<string, BlockedALApp> entry in tsAppsWithHash)
            {
                if (!fileRules.Contains(entry.Key))
                {
                    if (!keysForRemovingTS.Contains(entry.Key))
                    {
                        keysForRemovingTS.Add(entry.Key);
                    }
                }
            }

            foreach (string blockedApp in keysForRemovingBlockedApps)
            {
                if (currentBlockedApps.ContainsKey(blockedApp))
                {
                    currentBlockedApps.Remove(blockedApp);
                }
            }

            foreach (string blockedApp in keysForRemovingTS)
            {
                if (tsAppsWithHash.ContainsKey(blockedApp))
                {
                    tsAppsWithHash.Remove(blockedApp);
                }
            }
        }

        /// <summary>
        /// Starts AppIDSvc when it isn't running, without waiting for it to reach Running; errors
        /// propagate to the caller.
        /// </summary>
        private void startAppLockerService()
        {
            using (ServiceController sc = new ServiceController(appLockerServiceName))
            {
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                }
            }
        }

        /// <summary>
        /// Stops AppIDSvc when it is running, without waiting for it to stop.
        /// </summary>
        private void stopAppLockerService()
        {
            using (ServiceController sc = new ServiceController(appLockerServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                }
            }
        }

        /// <summary>
        /// Stores now plus the given minutes as deactivateTill in the current culture's DateTime
        /// text, which isActivated parses back; e.g. 60 minutes keeps the following runs in
        /// AuditOnly for an hour. Save errors are swallowed.
        /// </summary>
        public void deactivateProtection(GenericTime deact, SensorDB db)
        {
            DateTime deactTime = DateTime.Now.AddMinutes(deact.getAsMinutes());

            this.db = db;
            try
            {
                this.db.saveInDB("deactivateTill", deactTime.ToString());
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Deletes the SRPV2 policy key tree under HKLM, then writes the effective policy back as
        /// the local policy. DeleteSubKeyTree throws when the key is absent, and that exception
        /// reaches the caller before the rewrite happens.
        /// </summary>
        public void restoreSRPV2Settings()
        {
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Policies\\Microsoft\\Windows\\SRPV2");

            //Restore SRPV2
            try
            {
                PolicyManager.SetLocalPolicy(PolicyManager.GetEffectivePolicy());
            }
            catch (Exception ex)
            {
                log4.Debug("Sync AppLocker Policies failed", ex);
            }
        }

        /// <summary>
        /// Turns an extensionless path into a folder wildcard so path rules compare alike:
        /// "C:\Data" and "C:\Data\" become "C:\Data\*", "C:\Data\*" stays, and "C:\Data\a.exe"
        /// keeps its form. If Path.GetExtension throws, the path comes back unchanged.
        /// </summary>
        public string normalizeFilePath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(Path.GetExtension(path)))
                {
                    if (!path.EndsWith("\\*"))
                    {
                        if (path.EndsWith("\\"))
                        {
                            path = path = path + "*";
                        }
                        else
                        {
                            path = path = path + "\\*";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to normalize path", ex);
            }

            return path;
        }

        /// <summary>
        /// Paths over 78 characters become the first 35, "(..)" and the last 35, so a 100-character
        /// path shrinks to 74; shorter paths pass through unchanged, and a null path throws.
        /// </summary>
        public string shortenFilePath(string path)
        {
            if (path.Length > 78)
            {
                //Hack, because Linux is not wide enough
                int origLenght = path.Length;
                int maxLen = 35;
                string shortStart = path.Substring(0, maxLen);
                string shortEnd = path.Substring(path.Length - maxLen);
                path = shortStart + "(..)" + shortEnd;
            }

            return path;
        }

        /// <summary>
        /// Returns true when a file matching welraTo.* in the log folder was written within the
        /// last 7 days; no matching file gives DateTime.MinValue and false, and errors are logged
        /// and also give false.
        /// </summary>
        private bool foundPatchManagement()
        {
            bool detected = false;

            try
            {
                string logsPath = PathTools.getLogPath();

                DateTime lastChange = DateTime.MinValue;

                log4.Debug("LogPath: " + logsPath);

                // Only the newest write time among matching files counts: files written 10 and 3
                // days ago give true because the newer one is inside the window.
                foreach (var file in Directory.GetFiles(logsPath, "welraTo.*"))
                {
                    FileInfo fileSe = new FileInfo(file);
                    if (fileSe.LastWriteTime.CompareTo(lastChange) > 0)
                    {
                        lastChange = fileSe.LastWriteTime;
                    }
                }

                log4.Debug("LastChangeTime: " + logsPath + ": " + lastChange.ToString());

                if (lastChange != DateTime.MinValue)
                {
                    if (lastChange.CompareTo(DateTime.Now.AddDays(-7)) > 0)
                    {
                        detected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtecMe, detect PM failed", ex);
            }

            return detected;
        }

        /// <summary>
        /// Writes two hex digits per byte with no separator, lowercase unless upperCase is set;
        /// e.g. {0x0A, 0xFF} gives "0aff" or "0AFF", and an empty array gives an empty string.
        /// </summary>
        static string ToHex(byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }
    }
}
