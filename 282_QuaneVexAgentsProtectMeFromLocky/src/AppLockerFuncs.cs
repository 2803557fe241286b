/*
 * Builds and enforces a local AppLocker policy against ransomware by writing rule XML into the
 * SRPV2 policy branch under HKLM, then reports the outcome as text and named values on a Result.
 * getAppLockerInformation drives a run: it reads the deactivation deadline from the sensor
 * database, checks for patch-management traces, parses the allow, deny and file-hash lists into
 * fields, and writes path, publisher and hash rules per category through the create and update
 * helpers. Those helpers call the does...Exist scanners, most of which also delete rules missing
 * from the current lists, so the list fields must be filled before any rule is written. Hashed
 * files are cached between runs in JSON files keyed "path||filetime". Blocked-program events from
 * the AppLocker logs are resolved to users and mapped drives and then listed, and
 * deactivateProtection stores a deadline that later runs honour by setting EnforcementMode to 0.
 */
using QuaneVex.Agents.Helpers.OCC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Cassia;
using log4net;
using Microsoft.Security.ApplicationId.PolicyManagement;
using Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.ProtectMeFromLockyAgent.AppLocker;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    public class AppLockerFuncs
    {
        /// <summary>
        /// Logger shared by every instance of this class; it is obtained for the agent type rather
        /// than for this class, so these lines appear under that agent's logger name. Nearly every
        /// catch block in the class reports here at debug level only, so most failures leave no
        /// other trace than this log.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProtectMeFromLockyAgent));

        /// <summary>
        /// Sensor database handle, assigned by getAppLockerInformation and deactivateProtection
        /// before use. isActivated reads the deactivation deadline through it, which is why
        /// getAppLockerInformation stores the handle before it calls isActivated.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Service name handed to ServiceController when the policy is active and enforcement is
        /// about to be switched on.
        /// </summary>
        private readonly string appLockerServiceName = "AppIDSvc";

        private string saferRegBackup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\ProtectMeFromLocky");

        private string saferRegBackupFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\ProtectMeFromLocky\SaferBackupV2.reg");

        /// <summary>
        /// JSON cache of hashed files. saveBlockedApps writes it from currentBlockedApps at the end
        /// of each run, and loadSavedBlockedApps reads it back at the start of the next one, so a
        /// file hashed once keeps its rule even after the file on disk is later changed or removed.
        /// </summary>
        private string fileHashJSON = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\ProtectMeFromLocky\FileHashesAL.json");
        /// <summary>
        /// Second JSON cache in the same format but without eventDate; this class only reads it.
        /// Its entries win over currentBlockedApps when hash rules are built, and they are also
        /// merged into the results of getBlockedAppsFromEventLog.
        /// </summary>
        private string TS_JSON = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\ProtectMeFromLocky\tsHashesAL.json");

        /// <summary>
        /// Hashed apps keyed "path||filetime", where filetime is the file's LastWriteTime as a
        /// Windows FILETIME number. fileRules uses the same key form, so a configured entry finds
        /// its cached hash by direct dictionary lookup.
        /// </summary>
        private Dictionary<string, BlockedALApp> currentBlockedApps = new Dictionary<string, BlockedALApp>();

        /// <summary>
        /// Entries loaded from TS_JSON, keyed like currentBlockedApps; cleanupAllFileApps drops
        /// every key that is not in fileRules before any hash rule is written.
        /// </summary>
        private Dictionary<string, BlockedALApp> tsAppsWithHash = new Dictionary<string, BlockedALApp>();

        private List<string> validSubKeyNames = new List<string>();

        /// <summary>
        /// Built-in allow paths, rebuilt by initInternalRules on every run. doesPathRuleExist keeps
        /// an existing Allow path rule only when its path is listed here or in allowPaths, and
        /// deletes any other Allow path rule it passes.
        /// </summary>
        private List<string> internalAllowPaths = new List<string>();

        /// <summary>
        /// Built-in deny paths, rebuilt by initInternalRules. doesPathRuleExist deletes any Deny
        /// path rule found in a category key whose path is neither here nor in denyPaths.
        /// </summary>
        private List<string> internalDenyPaths = new List<string>();

        /// <summary>
        /// Allow paths from configuration, reset at the start of each getAppLockerInformation call
        /// and reparsed; they feed both rule creation and the keep-or-delete decision in
        /// doesPathRuleExist.
        /// </summary>
        private List<string> allowPaths = new List<string>();

        /// <summary>
        /// Deny paths from configuration, reset and reparsed each run like allowPaths and consulted
        /// the same way when existing Deny rules are pruned.
        /// </summary>
        private List<string> denyPaths = new List<string>();

        /// <summary>
        /// Configured file-hash entries, each "path||filetime". They select which hash rules are
        /// created, which cached apps survive cleanupAllFileApps, and which non-matching hash rules
        /// doesFileHashRuleExist spares; blocked apps already listed here are left out of the
        /// report.
        /// </summary>
        private List<string> fileRules = new List<string>();

        /// <summary>
        /// Runs one full policy pass and returns the same result object with state, named values
        /// and Message filled in. The registry work runs only while result.State is still ok after
        /// the activation and patch-management checks, so a result passed in any other state, or an
        /// error raised there, skips all rule writing but still reaches the final safer-key cleanup
        /// and the message assignment.
        /// </summary>
        public Result getAppLockerInformation(bool adminsEffected, string fileExtensionsRaw, string pathsRaw, string denyPathsRaw, string fileHashesRaw, bool checkLogonServer, int daysToDisplayBlockedApps, bool blockedAppsAsError, string ignoredAppsInBlockedApps, int delayAdminNotInHours, SensorDB db, Result result)
        {
            // Collects the text report; every --ERROR, --INFO and --OK line appended below ends up
            // in result.Message at the very end of the method.
            StringBuilder info = new StringBuilder();
            info.AppendLine("Anti-Ransom Overview");
            info.AppendLine("---------------------------------------------");
            // Registry branch under HKLM where the rule XML of each category is stored;
            // initalizeAppLockerBaseRegistry creates it when absent so the writable OpenSubKey
            // further down can succeed.
            string safeBaseKey = @"Software\Policies\Microsoft\Windows\SRPV2";
            this.db = db;

            DateTime dateTime = DateTime.MinValue;
            bool activeFlag = true;
            allowPaths = new List<string>();
            denyPaths = new List<string>();

            // isActivated returns a two-item array: element 0 is false only while a stored
            // deadline lies in the future, and element 1 is that deadline, or DateTime.MinValue
            // when none is stored. activeFlag then gates the patch-management check and picks the
            // EnforcementMode value written later.
            object[] activeINFO = isActivated();
            activeFlag = (bool)activeINFO[0];
            dateTime = (DateTime)activeINFO[1];

            List<string> ignoreAppsInBlocked = new List<string>();

            try
            {
                try
                {
                    // detect patch management
                    if (activeFlag)
                    {
                        // Patch management is looked for only while protection is active. Finding
                        // it counts as an error only when admins are restricted; the error state
                        // then stops all rule writing, because that block runs only for an ok
                        // state.
                        if (foundPatchManagement())
                        {
                            if (adminsEffected)
                            {
                                result.State = ResultState.error;
                                info.AppendLine("--ERROR: Detected QuaneVex patchmanagement feature. This probe is not supported with usage of patch management (in admin mode). You can disable the setting 'admins restricted' if you want to use PM.");
                                result.addValue("noPatchSupp", new ResultValue(ResultState.error));
                                //Finish with no patchamanagemnet support!
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("ProtectMe, applocker init require,", ex);
                    result.State = ResultState.error;
                    info.AppendLine("--ERROR: We could not check for the required conditions!");
                    result.addValue("requirementsErr", new ResultValue(ResultState.error));
                }

                // Ignored names are later compared with the bare file name of each blocked-program
                // event. A parser failure lands in the outer catch, which sets the error state and
                // so also skips the whole policy block.
                ignoreAppsInBlocked = OCCRemoteListParser.parseRemoteList(ignoredAppsInBlockedApps);
            }
            catch (Exception ex)
            {
                log4.Debug("ProtectMeFromLocky, Applocker, execute", ex);
                result.Message = "An unknown error occured during the initialisation of our Anti-Ransom check!";
                result.State = ResultState.error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            if (result.State == ResultState.ok)
            {
                try
                {
                    // convert all lists
                    if (!string.IsNullOrEmpty(pathsRaw))
                    {
                        // Three input forms are accepted: a value containing the "|,|" separator
                        // goes through OCCRemoteListParser, a value without any comma is one path,
                        // and anything else is split on every comma. For example
                        // "C:\Tools,D:\Apps" gives the two paths C:\Tools and D:\Apps.
                        if (pathsRaw.Contains("|,|"))
                        {
                            allowPaths = OCCRemoteListParser.parseRemoteList(pathsRaw);
                        }
                        else if (!pathsRaw.Contains(","))
                        {
                            allowPaths = new List<string> { pathsRaw };
                        }
                        else
                        {
                            allowPaths = new List<string>(pathsRaw.Split(','));
                        }
                    }

                    // Deny paths accept the same three input forms as the allow paths above and
                    // are parsed the same way.
                    if (!string.IsNullOrEmpty(denyPathsRaw))
                    {
                        if (denyPathsRaw.Contains("|,|"))
                        {
                            denyPaths = OCCRemoteListParser.parseRemoteList(denyPathsRaw);
                        }
                        else if (!denyPathsRaw.Contains(","))
                        {
                            denyPaths = new List<string> { denyPathsRaw };
                        }
                        else
                        {
                            denyPaths = new List<string>(denyPathsRaw.Split(','));
                        }
                    }

                    // Hash entries always go through the parser. The result is kept in the
                    // fileRules field because doesFileHashRuleExist consults it while hash rules
                    // are being written further down.
                    fileRules = OCCRemoteListParser.parseRemoteList(fileHashesRaw);

                    // Order matters here: the internal lists and the parsed allowPaths and
                    // denyPaths must be in place before the first createFilePathRule call, since
                    // doesPathRuleExist deletes each existing path rule it passes that is absent
                    // from those lists.
                    initInternalRules(checkLogonServer);
                    initalizeAppLockerBaseRegistry();

                    //
                    // create all rules in registry
                    //

                    RegistryKey keyAppx = null, keyMsi = null, keyScript = null, keyExe = null;

                    // Opened writable so category subkeys and rule subkeys can be created and
                    // deleted beneath it. If it still cannot be opened, only a debug line is
                    // logged and no policy section is added to the report.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(safeBaseKey, true))
                    {
                        if (key != null)
                        {
                            log4.Debug("Found SRPV2 key, now create all rules");

                            // create key for AppLocker categories
                            RegistryKey newkey = key.CreateSubKey("Dll");
                            keyAppx = key.CreateSubKey("Appx");
                            keyMsi = key.CreateSubKey("Msi");
                            keyScript = key.CreateSubKey("Script");
                            keyExe = key.CreateSubKey("Exe");

                            // create standard rules for each category
                            setStandardPathRules(keyAppx, "Appx", adminsEffected);
                            setStandardPathRules(keyMsi, "Msi", adminsEffected);
                            setStandardPathRules(keyScript, "Script", adminsEffected);
                            setStandardPathRules(keyExe, "Exe", adminsEffected);

                            // create RemoteUpdate deny rules
                            foreach (string val in denyPaths)
                            {
                                createFilePathRule(key: keyMsi, name: "Rule for path " + val, desc: "SE deny rule for path " + val,
                                    allow: false, sid: RuleUserGroup.Anyone, filePath: val);
                                createFilePathRule(key: keyScript, name: "Rule for path " + val, desc: "SE deny rule for path " + val,
                                    allow: false, sid: RuleUserGroup.Anyone, filePath: val);
                                createFilePathRule(key: keyExe, name: "Rule for path " + val, desc: "SE deny rule for path " + val,
                                    allow: false, sid: RuleUserGroup.Anyone, filePath: val);
                            }

                            // create RemoteUpdate allow rules
                            foreach (string val in allowPaths)
                            {
                                createFilePathRule(key: keyMsi, name: "Rule for path " + val, desc: "SE allow rule for path " + val,
                                    allow: true, sid: RuleUserGroup.Anyone, filePath: val);
                                createFilePathRule(key: keyScript, name: "Rule for path " + val, desc: "SE allow rule for path " + val,
                                    allow: true, sid: RuleUserGroup.Anyone, filePath: val);
                                createFilePathRule(key: keyExe, name: "Rule for path " + val, desc: "SE deny allow for path " + val,
                                    allow: true, sid: RuleUserGroup.Anyone, filePath: val);
                            }

                            // The saved hash cache is loaded before the cleanup below, so entries
                            // no longer configured are dropped from memory before saveBlockedApps
                            // rewrites the file.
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
                                // Drops cached entries from both dictionaries whose key is not in
                                // fileRules. A failure is logged and the run continues with
                                // whatever the caches hold at that point.
                                cleanupAllFileApps(fileRules);
                            }
                            catch (Exception)
                            {
                                log4.Debug("Cleanup failed of old AL blockedApps");
                            }

                            // create RemoteUpdate allow file hash rules
                            foreach (string val in fileRules)
                            {
                                BlockedALApp app = null;
                                // A cached entry is used without touching the file, so an entry
                                // keeps its hash even after the file on disk has changed. When
                                // both caches hold the key, the TS entry is chosen.
                                if ((currentBlockedApps.ContainsKey(val)) || (tsAppsWithHash.ContainsKey(val)))
                                { //check file based on app blocking key
                                    if (tsAppsWithHash.ContainsKey(val))
                                        app = tsAppsWithHash[val];
                                    else
                                        app = currentBlockedApps[val];
                                }
                                else
                                {
                                    app = new BlockedALApp();
                                    // Example: the entry "C:\Tools\setup.exe||132000000000000000"
                                    // yields the path C:\Tools\setup.exe; the file is hashed only
                                    // if its current LastWriteTime as FILETIME rebuilds the whole
                                    // entry exactly.
                                    string path = val.Split(new string[] { "||" }, StringSplitOptions.None)[0];
                                    // If the file is missing or was changed after the entry was
                                    // configured, the app keeps an empty hash. It is
                                    // reported as an incomplete rule below and is not stored.
                                    if (File.Exists(path) && (path + "||" + new FileInfo(path).LastWriteTime.ToFileTime().ToString()) == val)
                                    {
                                        FileInfo fileInfo = new FileInfo(path);
                                        app.Path = path;
                                        app.FileSize = fileInfo.Length;
                                        app.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                                        // The hash is taken through the AppLocker policy
                                        // management library, and its HashDataString is later
                                        // written as the Data attribute of the FileHash condition.
                                        Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel.FileHash hash = Microsoft.Security.ApplicationId.PolicyManagement.FileManager.GetFileHash(path);

                                        app.Sha256Hash = hash.HashDataString;
                                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(app.Path);
                                        app.FriendlyName = fvi.OriginalFilename + " (" + fvi.FileMajorPart + "." + fvi.FileMinorPart
                                            + "." + fvi.FileBuildPart + "." + fvi.FilePrivatePart + ")" + Environment.NewLine;
                                        app.FriendlyName += fvi.InternalName + Environment.NewLine;
                                        app.FriendlyName += fvi.FileDescription + Environment.NewLine;
                                        app.FriendlyName += fvi.ProductName + Environment.NewLine;
                                        app.FriendlyName += fvi.CompanyName;
                                        // Only reached when val is in neither cache, so this Add
                                        // cannot meet an existing key; the new entry reaches the
                                        // file when saveBlockedApps runs below.
                                        currentBlockedApps.Add(val, app);
                                    }
                                }

                                // An empty hash marks an entry that could neither be hashed now
                                // nor be found in a cache.
                                if (!(string.IsNullOrEmpty(app.Sha256Hash)))
                                {
                                    // The extension match ignores case. Any other type falls into
                                    // default, so no rule is written and an error is reported.
                                    switch (System.IO.Path.GetExtension(app.Path).ToLower())
                                    {
                                        case ".exe":
                                            // Rule name and description use the bare file name.
                                            // createFileHashRule writes nothing when an identical
                                            // rule already exists, and its check removes other
                                            // hash rules in the Exe key whose file name no
                                            // fileRules entry carries.
                                            createFileHashRule(key: keyExe, name: "File hash " + System.IO.Path.GetFileName(app.Path), desc: "Allow access (via hash) for file " + System.IO.Path.GetFileName(app.Path),
                                                allow: true, sid: RuleUserGroup.Anyone, app: app);
                                            break;
                                        case ".msi":
                                            createFileHashRule(key: keyMsi, name: "File hash " + System.IO.Path.GetFileName(app.Path), desc: "Allow access (via hash) for file " + System.IO.Path.GetFileName(app.Path),
                                               allow: true, sid: RuleUserGroup.Anyone, app: app);
                                            break;
                                        // Four script extensions map to the Script key; for
                                        // example C:\Jobs\Run.PS1 gives ".ps1" after ToLower and
                                        // lands here.
                                        case ".ps1":
                                        case ".psm1":
                                        case ".vbs":
                                        case ".bat":
                                            createFileHashRule(key: keyScript, name: "File hash " + System.IO.Path.GetFileName(app.Path), desc: "Allow access (via hash) for file " + System.IO.Path.GetFileName(app.Path),
                                               allow: true, sid: RuleUserGroup.Anyone, app: app);
                                            break;
                                        default:
                                            // An unsupported file type sets the error state, but
                                            // the loop carries on with the remaining entries.
                                            result.State = ResultState.error;
                                            info.AppendLine("--ERROR: No hash rule created for " + val + ", the file type is not supported");
                                            break;
                                    }
                                }
                                else
                                {
                                    // The entry is reported twice: as a text line, and as a
                                    // "faildAppRls" value carrying both the full entry and its
                                    // shortened form.
                                    result.State = ResultState.error;
                                    info.AppendLine("--ERROR: Rule for " + val + " incomplete. Please add a new file rule with a existing file. The sensor will save this data");
                                    ResultValue vall = new ResultValue(ResultState.error);
                                    vall.addValue("shortName", shortenFilePath(val));
                                    vall.addValue("name", val);
                                    result.addValue("faildAppRls", vall);
                                }
                            }

                            // we can cleanup
                            if (fileRules.Count == 0)
                            {
                                cleanupAllFileHashRules(keyExe);
                                cleanupAllFileHashRules(keyMsi);
                                cleanupAllFileHashRules(keyScript);
                            }

                            // save all new ones in db
                            saveBlockedApps();

                            //
                            // check here if the policy is (de)activated
                            // is app activated?
                            //
                            if (activeFlag)
                            {
                                // The service is started before the keys are switched to 1. Script
                                // and Appx are guarded separately so that a failure there is only
                                // logged and the Exe and Msi values already set stay in place.
                                startAppLockerService();
                                keyExe.SetValue("EnforcementMode", 1);
                                keyMsi.SetValue("EnforcementMode", 1);
                                try
                                {
                                    keyScript.SetValue("EnforcementMode", 1);
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("Script, registry set failure, can be temporary bug", ex);
                                };
                                try
                                {
                                    keyAppx.SetValue("EnforcementMode", 1);
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("Appx, registry set failure, can be temporary bug", ex);
                                };
                            }
                            else
                            {
                                // While deactivated, all four keys get 0; the rules themselves
                                // stay in the registry, so the next active run only has to switch
                                // this value back.
                                keyExe.SetValue("EnforcementMode", 0);
                                keyMsi.SetValue("EnforcementMode", 0);
                                keyScript.SetValue("EnforcementMode", 0);
                                keyAppx.SetValue("EnforcementMode", 0);
                            }

                            // This success line and the saferPolOK value are reached even when
                            // individual hash rules failed above; those failures show up only as
                            // their own error lines.
                            info.AppendLine("--OK: Anti-Ransom policy successfully set (based on your settings)!");
                            ResultValue result_ = new ResultValue(ResultState.ok);
                            result_.addValue("isAppLocker", 1);
                            result.addValue("saferPolOK", result_);

                            if (!activeFlag)
                            {
                                info.AppendLine("--INFO: Protection currently disabled till " + dateTime.ToString() + "!");
                                ResultValue valUn = new ResultValue(ResultState.unknown);
                                // timeLeft is the minutes until the deadline rounded to one
                                // decimal; a deadline 30.27 minutes ahead gives 30.3.
                                valUn.addValue("timeLeft", Math.Round((dateTime - DateTime.Now).TotalMinutes, 1));
                                valUn.addValue("deactTime", dateTime.ToString());
                                result.addValue("disabledInf", valUn);
                            }

                            try
                            {
                                // Session enumeration goes through the Cassia library. Any failure
                                // in this block is logged and the run continues with the
                                // blocked-app report.
                                TerminalServicesManager manager = new TerminalServicesManager();
                                using (ITerminalServer server = manager.GetLocalServer())
                                {
                                    server.Open();

                                    // Find all disconnected sessions
                                    List<ITerminalServicesSession> sessions = null;
                                    try
                                    {
                                        // One retry after a 20 second pause; if the second call
                                        // also throws, the outer catch ends the session check.
                                        sessions = (List<ITerminalServicesSession>)server.GetSessions();
                                    }
                                    catch (Exception)
                                    {
                                        System.Threading.Thread.Sleep(20000);
                                        sessions = (List<ITerminalServicesSession>)server.GetSessions();
                                    }
                                    // Each active session with a user name is judged in turn. A
                                    // non-admin user, or an admin with UAC on, moves on to the next
                                    // session; the first admin with UAC off is reported and ends
                                    // the loop.
                                    foreach (ITerminalServicesSession session in sessions)
                                    {
                                        if (!string.IsNullOrEmpty(session.UserName))
                                        {
                                            log4.Debug("session name: " + session.UserName);
                                            // Disconnected and down sessions are skipped, so only
                                            // sessions in other states are judged.
                                            if ((session.ConnectionState == ConnectionState.Disconnected) || (session.ConnectionState == ConnectionState.Down))
                                                continue;

                                            bool userIsAdmin = false;
                                            bool enableLua = false;

                                            try
                                            {
                                                // The identity is built from the session user name
                                                // alone; if Windows cannot build it or check the
                                                // role, the catch below logs and moves to the next
                                                // session.
                                                WindowsIdentity winIdent = new WindowsIdentity(session.UserName);
                                                WindowsPrincipal winPrinc = new WindowsPrincipal(winIdent);
                                                if (winPrinc.IsInRole(WindowsBuiltInRole.Administrator))
                                                {
                                                    userIsAdmin = true;
                                                    try
                                                    {
                                                        log4.Debug("User that is admin: " + session.UserName);
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                    try
                                                    {
                                                        //Check if User Account Control (UAC) is enabled
                                                        const string REG_SYSTEM_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

                                                        using (RegistryKey sysKey = Registry.LocalMachine.OpenSubKey(REG_SYSTEM_KEY))
                                                        {
                                                            // The value names are scanned only to see whether
                                                            // EnableLUA exists. Only a stored value of 1 counts
                                                            // as enabled, so a missing value or any other number
                                                            // counts as UAC off and adds the noUac value.
                                                            foreach (string subKeyName in sysKey.GetValueNames())
                                                            {
                                                                if (subKeyName == "EnableLUA")
                                                                {
                                                                    int luaStatus = int.Parse(sysKey.GetValue("EnableLUA", "0").ToString());
                                                                    log4.Debug("EnableLUA Value: " + luaStatus.ToString());

                                                                    if (luaStatus == 1)
                                                                    {
                                                                        enableLua = true;
                                                                    }
                                                                }
                                                            }

                                                            if (!enableLua)
                                                            {
                                                                info.Append("--INFO: UAC is disabled on this system. This is a potential security leak!");
                                                                result.addValue("noUac", new ResultValue(ResultState.unknown));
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
                                                { }
                                                log4.Debug("Windows Principal error, detecting admin, moving forward ", ex);
                                                continue;
                                            }

                                            // Only an administrator with UAC off gets past this
                                            // point.
                                            if ((!userIsAdmin) || enableLua)
                                            {
                                                continue;
                                            }

                                            // With admins unrestricted, delayAdminNotInHours is a
                                            // grace period. hoursLeft holds the hours elapsed
                                            // since login: with a delay of 4 and a login 6 hours
                                            // ago the result becomes an error, after 2 hours it is
                                            // only info, and -1 keeps it info however long the
                                            // session lasts.
                                            if (!adminsEffected)
                                            {
                                                double hoursLeft = (DateTime.Now - session.LoginTime.Value).TotalHours;
                                                if ((delayAdminNotInHours != -1) && (hoursLeft > delayAdminNotInHours))
                                                {
                                                    info.AppendLine("--ERROR: Administrators are currently logged in on this system");
                                                    result.addValue("adminsLogged", new ResultValue(ResultState.error));
                                                    result.State = ResultState.error;
                                                }
                                                else
                                                {
                                                    info.AppendLine("--INFO: Administrators are currently logged in on this system");
                                                    result.addValue("adminsLogged", new ResultValue(ResultState.unknown));
                                                }
                                            }
                                            else
                                            {
                                                info.AppendLine("--INFO: Administrators are currently logged in on this system");
                                                result.addValue("adminsLogged", new ResultValue(ResultState.unknown));
                                            }
                                            // Stops at the first reported administrator, so at
                                            // most one adminsLogged value is added per run.
                                            break;
                                        }
                                        else
                                        {
                                            //there was one but unknown eval
                                            log4.Debug("is npadmin");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("session enumerate error", ex);
                            }

                            // info about blocked apps
                            Dictionary<string, BlockedALApp> resultApps = getBlockedAppsFromEventLogWithAllInfo(span: new TimeSpan(daysToDisplayBlockedApps, 0, 0, 0), ignoredApps: ignoreAppsInBlocked, cat: "Exe");
                            Dictionary<string, BlockedALApp> resultApps2 = getBlockedAppsFromEventLogWithAllInfo(span: new TimeSpan(daysToDisplayBlockedApps, 0, 0, 0), ignoredApps: ignoreAppsInBlocked, cat: "Msi");
                            // Both results are merged by key; when the same path||filetime appears
                            // in both, First keeps the Exe entry because it was concatenated
                            // first.
                            Dictionary<string, BlockedALApp> resultApps4 = (Dictionary<string, BlockedALApp>)resultApps
                                .Concat(resultApps2)
                                .ToLookup(x => x.Key, x => x.Value)
                                .ToDictionary(x => x.Key, g => g.First());

                            if (resultApps4.Count == 0)
                            {
                                info.AppendLine("--INFO: No blocked apps found in the last " + daysToDisplayBlockedApps.ToString() + " days");
                                result.addValue("noBlockedApps", new ResultValue(ResultState.unknown));
                            }
                            else
                            {
                                info.AppendLine();
                                info.AppendLine("Blocked Apps Overview (last " + daysToDisplayBlockedApps.ToString() + "  days)");
                                info.AppendLine("--------------------------------------------------------------");

                                // counter counts every unconfigured blocked app, but only the
                                // first 20 are written to the text and to result values, so the
                                // report is capped at 20 entries.
                                int counter = 0;
                                foreach (var app in resultApps4)
                                {
                                    // Apps that already have a configured hash entry are allowed
                                    // by their rule and are left out of the report.
                                    if (!fileRules.Contains(app.Key))
                                    {
                                        if (counter < 20)
                                        {
                                            ResultValue valBlockedapp = null;
                                            // With blockedAppsAsError set, each listed app also
                                            // turns the whole result into an error.
                                            if (blockedAppsAsError)
                                            {
                                                valBlockedapp = new ResultValue(ResultState.error);
                                                result.State = ResultState.error;
                                            }
                                            else
                                            {
                                                valBlockedapp = new ResultValue(ResultState.unknown);
                                            }
                                            // The part of the key before the separator is the
                                            // displayed path; the modification time is shown by
                                            // converting FileTimeModified back to local time.
                                            string path = app.Key.Split(new string[] { "||" }, StringSplitOptions.None)[0];
                                            info.AppendLine("---APP: " + path + ",LastModified: " + DateTime.FromFileTime(app.Value.FileTimeModified).ToString());
                                            valBlockedapp.addValue("path", path);
                                            valBlockedapp.addValue("shortPath", shortenFilePath(path));
                                            valBlockedapp.addValue("lastMod", DateTime.FromFileTime(app.Value.FileTimeModified).ToString());
                                            valBlockedapp.addValue("evntDate", app.Value.EventDate.ToString());
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(app.Value.FirstUsername))
                                                {
                                                    info.AppendLine("------by user: " + app.Value.FirstUsername);
                                                    valBlockedapp.addValue("user", app.Value.FirstUsername);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                            result.addValue("antiRansBlockedApps", valBlockedapp);
                                        }
                                        ++counter;
                                    }
                                }
                            }

                            try
                            {
                                // Writes the effective AppLocker policy back as the local policy
                                // after the registry edits; a failure is only logged and does not
                                // change the result state.
                                PolicyManager.SetLocalPolicy(PolicyManager.GetEffectivePolicy());
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Sync AppLocker Policies failed", ex);
                            }

                            // close all open stuff
                            try
                            {
                                // The category keys were returned by CreateSubKey outside any
                                // using block, so they are closed here; an exception earlier in
                                // the block skips this closing step.
                                if (keyExe != null)
                                {
                                    keyExe.Close();
                                    keyExe = null;
                                }

                                if (keyMsi != null)
                                {
                                    keyMsi.Close();
                                    keyMsi = null;
                                }

                                if (keyScript != null)
                                {
                                    keyScript.Close();
                                    keyScript = null;
                                }

                                if (keyAppx != null)
                                {
                                    keyAppx.Close();
                                    keyAppx = null;
                                }
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            log4.Debug("base SRPV2 key not found!");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("ProtectMeFromLocky, execute logic, AppLocker", ex);
                    info.AppendLine("An unknown error occured during the execution of our Anti-Ransom check!");
                    result.State = ResultState.error;
                    result.addValue("unknownErr", new ResultValue(ResultState.error));
                }
            }

            try
            {
                // Runs on every call, whatever the state, and removes the safer codeidentifiers
                // tree; a missing tree throws and the exception is ignored.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Microsoft\Windows\safer\codeidentifiers");
            }
            catch (Exception) { }

            result.Message = info.ToString();
            return result;
        }

        /// <summary>
        /// Creates the SRPV2 branch when it is absent and does nothing when it exists;
        /// getAppLockerInformation calls it just before opening the branch for writing.
        /// </summary>
        private void initalizeAppLockerBaseRegistry()
        {
            string safeBaseKey = @"Software\Policies\Microsoft\Windows\SRPV2";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(safeBaseKey, true))
            {
                if (key == null)
                {
                    log4.Debug("Created SRPV2 key");
                    Registry.LocalMachine.CreateSubKey(safeBaseKey);
                }
            }
        }

        /// <summary>
        /// Rebuilds both internal lists from scratch on every call, so they never accumulate across
        /// runs. The 64-bit additions depend on OSTools.getArchitecture returning 64.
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
                internalDenyPaths.Add(@"%windir%\SysWOW64\Tasks");
            internalDenyPaths.Add(@"%windir%\Logs");
            internalDenyPaths.Add(@"%windir%\System32\winevt\Logs");
            internalDenyPaths.Add(@"%windir%\temp");

            internalAllowPaths = new List<string>();
            // "*" is never turned into a path rule, since setStandardPathRules skips it, but
            // keeping it in this list stops doesPathRuleExist from deleting the admin all-files
            // rule, whose stored path is the bare "*".
            internalAllowPaths.Add("*");
            if (OSTools.getArchitecture() == 64)
            {
                internalAllowPaths.Add("%ProgramFiles(x86)%");
                internalAllowPaths.Add("%ProgramW6432%");
            }
            internalAllowPaths.Add("%ProgramFiles%");
            internalAllowPaths.Add("%SystemRoot%");
            internalAllowPaths.Add("%windir%");
            internalAllowPaths.Add(@"C:\$WINDOWS.~BT");
            // Logon server and domain shares are allowed only when checkLogonServer is false. When
            // it is true these paths are absent from the list, so existing rules for them are
            // deleted as unknown Allow rules.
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
        /// Writes the fixed rules for one category key. Appx receives at most the publisher rule;
        /// Exe, Script and Msi receive the admin all-files rule, or have it deleted when admins are
        /// restricted, plus the built-in allow and deny paths.
        /// </summary>
        private void setStandardPathRules(RegistryKey catKey, string cat, bool restrictAdmin)
        {
            // create standard all-file rule for admins (allow read for admin + all system and program files)
            if (cat != "Appx")
            {
                // restrictAdmin deletes the Administrators all-files rule instead of writing it,
                // so admins then fall under the same path and hash rules as everyone else.
                if (restrictAdmin)
                {
                    updateAllFilesRule(key: catKey, name: "All files (as admin)", desc: "Everyone can still access all files as an administrator",
                    allow: true, sid: RuleUserGroup.Admins, filePath: "*", delete: true);
                }
                else
                {
                    updateAllFilesRule(key: catKey, name: "All files (as admin)", desc: "Everyone can still access all files as an administrator",
                                allow: true, sid: RuleUserGroup.Admins, filePath: "*", delete: false);
                }
            }
            // create standard all publisher for admins (allow only msi,msp files)
            if ((cat == "Msi") || (cat == "Appx"))
            {
                if (restrictAdmin)
                {
                    if (cat == "Msi")
                    {
                        updateAllPublisherRule(key: catKey, name: "All signed " + cat + "files", desc: "Everyone can access signed" + cat + "  files",
                       allow: true, sid: RuleUserGroup.Admins, publisherName: "*", productName: "*", binaryName: "*", lowVersion: "0.0.0.0", highVersion: "*", delete: true);
                    }
                }
                else
                {
                    updateAllPublisherRule(key: catKey, name: "All signed " + cat + "files", desc: "Everyone can access signed" + cat + "  files",
                   allow: true, sid: RuleUserGroup.Anyone, publisherName: "*", productName: "*", binaryName: "*", lowVersion: "0.0.0.0", highVersion: "*", delete: false);
                }
            }

            if (cat != "Appx")
            {
                // create AllowPaths
                foreach (string val in internalAllowPaths)
                {
                    // Skipped because the all-files rule above already carries the path "*"; see
                    // internalAllowPaths.
                    if (val == "*")
                    {
                        continue;
                    }
                    // Each rule is attempted on its own so that one failure does not stop the
                    // remaining paths.
                    try
                    {
                        createFilePathRule(key: catKey, name: "Rule for " + val, desc: " SE based allow rule for " + val,
                                allow: true, sid: RuleUserGroup.Anyone, filePath: val);
                    }
                    catch (Exception) { };
                }

                // create Deny paths
                foreach (string val in internalDenyPaths)
                {
                    try
                    {
                        createFilePathRule(key: catKey, name: "Rule for " + val, desc: " SE based deny rule for " + val,
                             allow: false, sid: RuleUserGroup.Anyone, filePath: val);
                    }
                    catch (Exception) { };
                }
            }
        }

        /// <summary>
        /// Keeps a single all-files rule per key. doesAllFilesExist finds an existing rule by path
        /// alone, ignoring group and action, and its subkey name is reused so the rule Id stays
        /// stable across runs. With delete set that subkey is removed; when no rule was found, the
        /// delete has nothing to remove and its exception is ignored.
        /// </summary>
        private void updateAllFilesRule(RegistryKey key, string name, string desc, bool allow, RuleUserGroup sid, string filePath, bool delete)
        {
            RegistryKey subKey = null;
            try
            {
                string subKeyName = doesAllFilesExist(key, filePath);
                if (string.IsNullOrEmpty(subKeyName))
                {
                    subKeyName = Guid.NewGuid().ToString();
                }

                if (delete)
                {
                    key.DeleteSubKey(subKeyName);
                }
                else
                {
                    subKey = key.CreateSubKey(subKeyName);
                    // Placeholders: {0} Id, which equals the subkey name, {1} name, {2}
                    // description, {3} group SID, {4} Allow or Deny, {5} path condition.
                    string xmlValue = @"<FilePathRule Id=""{0}"" Name=""{1}"" Description=""{2}"" UserOrGroupSid=""{3}"" Action=""{4}""><Conditions><FilePathCondition Path=""{5}""/></Conditions></FilePathRule>";
                    string action = "Allow";
                    if (!allow)
                    {
                        action = "Deny";
                    }
                    // Everyone is S-1-1-0 and built-in Administrators S-1-5-32-544; Custom and any
                    // other value keep the Everyone default.
                    string userGroup = "S-1-1-0";   // default everyone
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            userGroup = "S-1-1-0";
                            break;

                        case RuleUserGroup.Admins:
                            userGroup = "S-1-5-32-544";
                            break;

                        case RuleUserGroup.Custom:
                            //doesn't matter this
                            break;

                        default:
                            break;
                    }

                    // A concrete path becomes a folder wildcard, e.g. %windir% becomes %windir%\*;
                    // the bare "*" is written unchanged.
                    if (filePath != "*")
                    {
                        filePath = filePath + @"\*";
                    }

                    xmlValue = string.Format(xmlValue, subKeyName, name, desc, userGroup, action, filePath);

                    subKey.SetValue("Value", xmlValue);
                }
            }
            catch (Exception)
            {
                //never mind
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds one path rule under a new GUID subkey unless doesPathRuleExist reports a rule for
        /// the same path and group. That check deletes stale path rules in the key as a side
        /// effect, so calling this method is also what prunes paths removed from the lists.
        /// </summary>
        private void createFilePathRule(RegistryKey key, string name, string desc, bool allow, RuleUserGroup sid, string filePath)
        {
            RegistryKey subKey = null;
            try
            {
                if (!doesPathRuleExist(key, filePath, sid))
                {
                    string subKeyName = Guid.NewGuid().ToString();
                    subKey = key.CreateSubKey(subKeyName);
                    string xmlValue = @"<FilePathRule Id=""{0}"" Name=""{1}"" Description=""{2}"" UserOrGroupSid=""{3}"" Action=""{4}""><Conditions><FilePathCondition Path=""{5}""/></Conditions></FilePathRule>";
                    string action = "Allow";
                    if (!allow)
                    {
                        action = "Deny";
                    }
                    string userGroup = "S-1-1-0";   // default everyone
                    // Users maps to S-1-5-32-545 here; the other rule writers in this class have
                    // no Users case, and the callers shown pass Anyone.
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            userGroup = "S-1-1-0";
                            break;

                        case RuleUserGroup.Admins:
                            userGroup = "S-1-5-32-544";
                            break;

                        case RuleUserGroup.Users:
                            userGroup = "S-1-5-32-545";
                            break;

                        case RuleUserGroup.Custom:
                            //doesn't matter this
                            break;

                        default:
                            break;
                    }
                    if (filePath != "*")
                    {
                        // A trailing backslash is dropped before the wildcard, so C:\Tools\
                        // becomes C:\Tools\* rather than C:\Tools\\*, the form doesPathRuleExist
                        // treats as invalid and deletes.
                        if (filePath.EndsWith(@"\"))
                            filePath = filePath.Substring(0, filePath.Length - 1);
                        filePath = filePath + @"\*";
                    }

                    // Name, description and path are XML-escaped, so a path containing & or quotes
                    // still yields rule XML that the existence scans can load.
                    xmlValue = string.Format(xmlValue, subKeyName, System.Security.SecurityElement.Escape(name), System.Security.SecurityElement.Escape(desc), userGroup, action, System.Security.SecurityElement.Escape(filePath));

                    subKey.SetValue("Value", xmlValue);
                }
            }
            catch (Exception)
            {
                //never mind
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Publisher counterpart of updateAllFilesRule: an existing rule matching all five
        /// publisher and version fields is found by doesAllPublisherRuleExist and reused by subkey
        /// name, then rewritten or deleted; its SID and action are not compared.
        /// </summary>
        private void updateAllPublisherRule(RegistryKey key, string name, string desc, bool allow, RuleUserGroup sid,
            string publisherName, string productName, string binaryName, string lowVersion, string highVersion, bool delete)
        {
            RegistryKey subKey = null;
            try
            {
                string subKeyName = doesAllPublisherRuleExist(key, publisherName, productName, binaryName, lowVersion, highVersion);
                if (string.IsNullOrEmpty(subKeyName))
                {
                    subKeyName = Guid.NewGuid().ToString();
                }

                if (delete)
                {
                    key.DeleteSubKey(subKeyName);
                }
                else
                {
                    subKey = key.CreateSubKey(subKeyName);
                    // Placeholders {5} to {9} carry publisher name, product name, binary name and
                    // the low and high version sections.
                    string xmlValue = @"<FilePublisherRule Id=""{0}"" Name=""{1}"" Description=""{2}"" UserOrGroupSid=""{3}"" Action=""{4}""><Conditions><FilePublisherCondition PublisherName=""{5}"" ProductName=""{6}"" BinaryName=""{7}""><BinaryVersionRange LowSection=""{8}"" HighSection=""{9}""/></FilePublisherCondition></Conditions></FilePublisherRule>";
                    string action = "Allow";
                    if (!allow)
                    {
                        action = "Deny";
                    }
                    string userGroup = "S-1-1-0";   // default everyone
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            userGroup = "S-1-1-0";
                            break;

                        case RuleUserGroup.Admins:
                            userGroup = "S-1-5-32-544";
                            break;

                        case RuleUserGroup.Custom:
                            //doesn't matter this
                            break;

                        default:
                            break;
                    }

                    xmlValue = string.Format(xmlValue, subKeyName, name, desc, userGroup, action, publisherName, productName, binaryName, lowVersion, highVersion);

                    subKey.SetValue("Value", xmlValue);
                }
            }
            catch (Exception)
            {
                //never mind
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds a publisher rule under a new GUID unless doesPublisherRuleExist finds one with
        /// identical publisher, product, binary and version fields. That scan deletes the
        /// non-matching publisher rules it passes before reaching a match.
        /// </summary>
        private void createFilePublisherRule(RegistryKey key, string name, string desc, bool allow, RuleUserGroup sid,
            string publisherName, string productName, string binaryName, string lowVersion, string highVersion)
        {
            RegistryKey subKey = null;
            try
            {
                if (!doesPublisherRuleExist(key, publisherName, productName, binaryName, lowVersion, highVersion))
                {
                    string subKeyName = Guid.NewGuid().ToString();
                    subKey = key.CreateSubKey(subKeyName);
                    string xmlValue = @"<FilePublisherRule Id=""{0}"" Name=""{1}"" Description=""{2}"" UserOrGroupSid=""{3}"" Action=""{4}""><Conditions><FilePublisherCondition PublisherName=""{5}"" ProductName=""{6}"" BinaryName=""{7}""><BinaryVersionRange LowSection=""{8}"" HighSection=""{9}""/></FilePublisherCondition></Conditions></FilePublisherRule>";
                    string action = "Allow";
                    if (!allow)
                    {
                        action = "Deny";
                    }
                    string userGroup = "S-1-1-0";   // default everyone
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            userGroup = "S-1-1-0";
                            break;

                        case RuleUserGroup.Admins:
                            userGroup = "S-1-5-32-544";
                            break;

                        case RuleUserGroup.Custom:
                            //doesn't matter this
                            break;

                        default:
                            break;
                    }

                    xmlValue = string.Format(xmlValue, subKeyName, name, desc, userGroup, action, publisherName, productName, binaryName, lowVersion, highVersion);

                    subKey.SetValue("Value", xmlValue);
                }
            }
            catch (Exception)
            {
                //never mind
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds an SHA256 hash rule for app unless doesFileHashRuleExist finds one with the same
        /// file name, hash and length. That scan also removes non-matching hash rules whose file
        /// name no fileRules entry carries. Any exception is logged together with its message.
        /// </summary>
        private void createFileHashRule(RegistryKey key, string name, string desc, bool allow, RuleUserGroup sid,
            BlockedALApp app)
        {
            RegistryKey subKey = null;
            try
            {
                if (!doesFileHashRuleExist(key, app.Path, app.Sha256Hash, app.FileSize.ToString()))
                {
                    string subKeyName = Guid.NewGuid().ToString();
                    subKey = key.CreateSubKey(subKeyName);
                    // The FileHash element carries the hash, the bare file name and the byte
                    // length, the same three values doesFileHashRuleExist compares.
                    string xmlValue = @"<FileHashRule Id=""{0}"" Name=""{1}"" Description=""{2}"" UserOrGroupSid=""{3}"" Action=""{4}""><Conditions><FileHashCondition><FileHash Type=""SHA256"" Data=""{5}"" SourceFileName=""{6}"" SourceFileLength=""{7}""/></FileHashCondition></Conditions></FileHashRule>";

                    string action = "Allow";
                    if (!allow)
                    {
                        action = "Deny";
                    }
                    string userGroup = "S-1-1-0";   // default everyone
                    switch (sid)
                    {
                        case RuleUserGroup.Anyone:
                            userGroup = "S-1-1-0";
                            break;

                        case RuleUserGroup.Admins:
                            userGroup = "S-1-5-32-544";
                            break;

                        case RuleUserGroup.Custom:
                            //doesn't matter this
                            break;

                        default:
                            break;
                    }

                    string fileNameExt = System.IO.Path.GetFileName(app.Path);

                    // FileSize is formatted with default long formatting, matching the string
                    // built with ToString for the existence check, so an unchanged rule compares
                    // equal on the next run.
                    xmlValue = string.Format(xmlValue, subKeyName, System.Security.SecurityElement.Escape(name), System.Security.SecurityElement.Escape(desc), userGroup, action, app.Sha256Hash, System.Security.SecurityElement.Escape(fileNameExt), app.FileSize);

                    subKey.SetValue("Value", xmlValue);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error while hashing: " + ex.Message, ex);
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the subkey name of the first path rule whose path, with each "\*" removed,
        /// equals path, or an empty string when none matches. Rules without a FilePathCondition are
        /// passed over, and an exception anywhere ends the scan with the empty result.
        /// </summary>
        private string doesAllFilesExist(RegistryKey key, string path)
        {
            string subKeyNamed = string.Empty;
            try
            {
                log4.Debug("Check on all files rule, path: " + path);

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            // DoNotExpandEnvironmentNames keeps variables such as %windir%
                            // literal, so stored paths compare equal to the unexpanded paths held
                            // in the lists.
                            string xml = subKey.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xml);

                            if (xDoc.FirstChild["Conditions"]["FilePathCondition"] != null)
                            {
                                string publisherName = xDoc.FirstChild["Conditions"]["FilePathCondition"].Attributes["Path"].InnerText;

                                string action = xDoc.FirstChild.Attributes["Action"].InnerText;
                                publisherName = publisherName.Replace(@"\*", "");

                                if (path == publisherName)
                                {
                                    log4.Debug("Found rule for path " + path + "!! skip!");
                                    subKeyNamed = subKeyName;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return subKeyNamed;
        }

        /// <summary>
        /// Deletes each subkey whose Value text contains "&lt;FileHashRule ", found by plain
        /// substring search without parsing the XML; a failed delete is ignored and the loop goes
        /// on. Called only when no hash entries are configured.
        /// </summary>
        private void cleanupAllFileHashRules(RegistryKey key)
        {
            RegistryKey subKey = null;
            try
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    bool canDelete = false;
                    using (RegistryKey subK = key.OpenSubKey(subKeyName))
                    {
                        if (subK != null)
                        {
                            string xml = subK.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            if (xml.Contains("<FileHashRule "))
                            {
                                canDelete = true;
                            }
                        }
                    }

                    if (canDelete)
                    {
                        try
                        {
                            // GetSubKeyNames returned its array before the loop began, so deleting
                            // a subkey here does not affect the names still to be visited.
                            key.DeleteSubKeyTree(subKeyName, false);
                            log4.Debug("Delete successfull!" + subKeyName);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error while cleanup file hash rule for key" + key.Name + ": " + ex.Message, ex);
            }
            finally
            {
                try
                {
                    if (subKey != null)
                    {
                        subKey.Close();
                        subKey = null;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reports whether a path rule for path and user already exists, and prunes while it looks:
        /// rules ending in "\\*" are deleted, and so is any Deny or Allow path rule whose path is
        /// in neither the internal nor the configured list for its action. The scan stops at the
        /// first match, so rules after it are not examined on that call.
        /// </summary>
        private bool doesPathRuleExist(RegistryKey key, string path, QuaneVex.Agents.ProtectMeFromLockyAgent.AppLocker.RuleUserGroup user)
        {
            bool exists = false;
            try
            {
                log4.Debug("Check on path: " + path);

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    bool deleteRule = false;
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string xml = subKey.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xml);

                            if (xDoc.FirstChild["Conditions"]["FilePathCondition"] != null)
                            {
                                string pathName = xDoc.FirstChild["Conditions"]["FilePathCondition"].Attributes["Path"].InnerText;
                                string action = xDoc.FirstChild.Attributes["Action"].InnerText;
                                string userGroup = xDoc.FirstChild.Attributes["UserOrGroupSid"].InnerText;

                                if (pathName.EndsWith(@"\\*"))
                                {
                                    log4.Debug("Found invalid path rule: " + pathName + ", delete!");
                                    deleteRule = true;
                                }
                                else
                                {
                                    pathName = pathName.Replace(@"\*", "");
                                    string suserGroup = "S-1-1-0";   // default everyone
                                    // Only Admins and Users change the expected SID; every other
                                    // group is compared as Everyone.
                                    if (user == RuleUserGroup.Admins)
                                    {
                                        suserGroup = "S-1-5-32-544";
                                    }
                                    else if (user == RuleUserGroup.Users)
                                    {
                                        suserGroup = "S-1-5-32-545";
                                    }
                                    // A match needs both path and SID. Example: path
                                    // %windir%\Tasks with Anyone matches the stored
                                    // "%windir%\Tasks\*" for S-1-1-0 once the "\*" is stripped.
                                    if ((path == pathName) && (suserGroup == userGroup))
                                    {
                                        log4.Debug("Found rule for path " + path + "!! skip!");
                                        exists = true;
                                        break;
                                    }
                                    else if ((action == "Deny") && (!internalDenyPaths.Contains(pathName)) && (!denyPaths.Contains(pathName)))
                                    {
                                        //now deleted from user
                                        log4.Debug("Found unknown rule " + pathName + "!! Delete!");
                                        deleteRule = true;
                                    }
                                    else if ((action == "Allow") && (!internalAllowPaths.Contains(pathName)) && (!allowPaths.Contains(pathName)))
                                    {
                                        //now deleted from user
                                        log4.Debug("Found unknown rule " + pathName + "!! Delete!");
                                        deleteRule = true;
                                    }
                                }
                            }
                        }

                        if (deleteRule)
                        {
                            try
                            {
                                log4.Debug("try to delete rule: " + subKeyName);
                                // Deleting during enumeration leaves the loop intact, since the
                                // name array was taken before the loop started.
                                key.DeleteSubKeyTree(subKeyName, true);
                                log4.Debug("Delete successfull!");
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Delete failed for subkeyName : " + subKeyName, ex);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return exists;
        }

        /// <summary>
        /// Finds the first publisher rule whose five publisher and version fields equal the
        /// arguments and returns its subkey name, or an empty string. Unlike
        /// doesPublisherRuleExist, this scan deletes nothing.
        /// </summary>
        private string doesAllPublisherRuleExist(RegistryKey key, string publisherName, string productName, string binaryName, string lowVersion, string highVersion)
        {
            string foundRule = string.Empty;
            try
            {
                log4.Debug("Check on publisher: " + publisherName + "productName: " + productName);

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string xml = subKey.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xml);

                            if (xDoc.FirstChild["Conditions"]["FilePublisherCondition"] != null)
                            {
                                string pubName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["PublisherName"].InnerText;
                                string prodName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["ProductName"].InnerText;
                                string binName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["BinaryName"].InnerText;
                                string lowVers = xDoc.FirstChild["Conditions"]["FilePublisherCondition"]["BinaryVersionRange"].Attributes["LowSection"].InnerText;
                                string highVers = xDoc.FirstChild["Conditions"]["FilePublisherCondition"]["BinaryVersionRange"].Attributes["HighSection"].InnerText;
                                if ((pubName == publisherName) && (prodName == productName) && (binName == binaryName) && (lowVers == lowVersion) && (highVers == highVersion))
                                {
                                    log4.Debug("Found rule for publisher " + publisherName + " , product: " + productName + "!! skip!");
                                    foundRule = subKeyName;
                                    break;
                                }
                                else
                                {
                                    log4.Debug("found rule:" + pubName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return foundRule;
        }

        private bool doesPublisherRuleExist(RegistryKey key, string publisherName, string productName, string binaryName, string lowVersion, string highVersion)
        {
            bool exists = false;
            try
            {
                log4.Debug("Check on publisher: " + publisherName + "productName: " + productName);

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    // Starts as true: a publisher rule that does not match is deleted, while a
                    // subkey holding another kind of rule is kept.
                    bool deleteRule = true;
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string xml = subKey.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xml);

                            if (xDoc.FirstChild["Conditions"]["FilePublisherCondition"] != null)
                            {
                                string pubName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["PublisherName"].InnerText;
                                string prodName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["ProductName"].InnerText;
                                string binName = xDoc.FirstChild["Conditions"]["FilePublisherCondition"].Attributes["BinaryName"].InnerText;
                                string lowVers = xDoc.FirstChild["Conditions"]["FilePublisherCondition"]["BinaryVersionRange"].Attributes["LowSection"].InnerText;
                                string highVers = xDoc.FirstChild["Conditions"]["FilePublisherCondition"]["BinaryVersionRange"].Attributes["HighSection"].InnerText;
                                if ((pubName == publisherName) && (prodName == productName) && (binName == binaryName) && (lowVers == lowVersion) && (highVers == highVersion))
                                {
                                    log4.Debug("Found rule for publisher " + publisherName + " , product: " + productName + "!! skip!");
                                    exists = true;
                                    deleteRule = false;
                                    break;
                                }
                                else
                                {
                                    log4.Debug("found rule " + pubName);
                                }
                            }
                            else
                            {
                                deleteRule = false;
                            }
                        }

                        if (deleteRule)
                        {
                            try
                            {
                                key.DeleteSubKeyTree(subKeyName, false);
                                log4.Debug("Delete successfull!" + subKeyName);
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
            }
            catch (Exception) { }

            return exists;
        }

        /// <summary>
        /// Matches on bare file name, hash compared without regard to case, and length text. A hash
        /// rule that does not match is deleted unless its source file name equals the file name of
        /// some fileRules entry; path and publisher rules are left alone. The scan stops at the
        /// first match.
        /// </summary>
        private bool doesFileHashRuleExist(RegistryKey key, string filePath, string shaHash, string fileSize)
        {
            bool exists = false;
            try
            {
                log4.Debug("Check on filehash: " + filePath + " shaHash: " + shaHash);

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    bool deleteRule = true;
                    string ruleFileName = string.Empty;
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string xml = subKey.GetValue("Value", "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xml);

                            if (xDoc.FirstChild["Conditions"]["FileHashCondition"] != null)
                            {
                                string fileNameExt = System.IO.Path.GetFileName(filePath);

                                string sFileName = xDoc.FirstChild["Conditions"]["FileHashCondition"]["FileHash"].Attributes["SourceFileName"].InnerText;
                                ruleFileName = sFileName;
                                string shash = xDoc.FirstChild["Conditions"]["FileHashCondition"]["FileHash"].Attributes["Data"].InnerText;
                                string sfileSize = xDoc.FirstChild["Conditions"]["FileHashCondition"]["FileHash"].Attributes["SourceFileLength"].InnerText;

                                // Example: for C:\Tools\setup.exe the stored SourceFileName must
                                // be setup.exe, and a stored hash in upper case still matches the
                                // same hash in lower case.
                                if ((sFileName == fileNameExt) && (shash.ToLower() == shaHash.ToLower()) && (sfileSize == fileSize))
                                {
                                    log4.Debug("Found rule for file " + fileNameExt + " , sha: " + shaHash + "!! skip!");
                                    exists = true;
                                    deleteRule = false;
                                    break;
                                }
                                else
                                {
                                    log4.Debug("found rule " + fileNameExt);
                                }
                            }
                            else
                            {
                                deleteRule = false;
                            }
                        }

                        if (deleteRule)
                        {
                            try
                            {
                                // The deletion is skipped when the rule's source file name belongs to
                                // an entry in fileRules. Entries in fileRules have the form "path||filetime".
                                if (!fileRules.Any(r => System.IO.Path.GetFileName(r.Split(new string[] { "||" }, StringSplitOptions.None)[0]) == ruleFileName))
                                {
                                    key.DeleteSubKeyTree(subKeyName, false);
                                    log4.Debug("Delete successfull!" + subKeyName);
                                }
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
            }
            catch (Exception) { }

            return exists;
        }

        /// <summary>
        /// Serializes currentBlockedApps to fileHashJSON as a JSON array of objects with filesize,
        /// filetime, sha256, path, friendlyName and eventDate. TS entries are not written, and any
        /// failure is swallowed.
        /// </summary>
        private void saveBlockedApps()
        {
            try
            {
                JArray jsonArray = new JArray();
                foreach (var pair in currentBlockedApps)
                {
                    JObject jobj = new JObject();
                    jobj.Add("filesize", pair.Value.FileSize);
                    jobj.Add("filetime", pair.Value.FileTimeModified);
                    jobj.Add("sha256", pair.Value.Sha256Hash);
                    jobj.Add("path", pair.Value.Path);
                    jobj.Add("friendlyName", pair.Value.FriendlyName);
                    try
                    {
                        jobj.Add("eventDate", pair.Value.EventDate);
                    }
                    catch (Exception)
                    {
                    }

                    jsonArray.Add(jobj);
                }

                // Truncate empties an existing file before writing, so a shorter array leaves no
                // tail of the old content; Create is used when the file is new.
                FileMode mode = FileMode.Create;
                if (File.Exists(fileHashJSON))
                {
                    mode = FileMode.Truncate;
                }

                using (StreamWriter sw = new StreamWriter(File.Open(fileHashJSON, mode, FileAccess.Write, FileShare.ReadWrite)))
                {
                    sw.Write(jsonArray.ToString());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds currentBlockedApps from fileHashJSON. The dictionary is reset first, so a
        /// missing or unreadable file leaves it empty and a failure midway keeps only the entries
        /// read before it. Keys are rebuilt from path and filetime, and a repeated key keeps its
        /// first entry.
        /// </summary>
        private void loadSavedBlockedApps()
        {
            try
            {
                currentBlockedApps = new Dictionary<string, BlockedALApp>();
                if (File.Exists(fileHashJSON))
                {
                    string data = string.Empty;
                    using (var sr = new StreamReader(File.Open(fileHashJSON, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        data = sr.ReadToEnd();

                    if (!string.IsNullOrEmpty(data))
                    {
                        JArray jArray = JArray.Parse(data);
                        foreach (JObject jobj in jArray)
                        {
                            BlockedALApp app = new BlockedALApp();
                            // Field names must match those written by saveBlockedApps; a missing
                            // field throws and ends the whole load.
                            app.FileSize = long.Parse(((JValue)jobj["filesize"]).Value.ToString());
                            app.FileTimeModified = long.Parse(((JValue)jobj["filetime"]).Value.ToString());
                            app.Path = ((JValue)jobj["path"]).Value.ToString();
                            app.Sha256Hash = ((JValue)jobj["sha256"]).Value.ToString();
                            app.FriendlyName = ((JValue)jobj["friendlyName"]).Value.ToString();
                            try
                            {
                                // eventDate is optional; a missing or unparseable value leaves the
                                // default date in place.
                                app.EventDate = DateTime.Parse(((JValue)jobj["eventDate"]).Value.ToString());
                            }
                            catch (Exception)
                            {
                            }

                            if (!currentBlockedApps.ContainsKey(app.Path + "||" + app.FileTimeModified.ToString()))
                            {
                                currentBlockedApps.Add(app.Path + "||" + app.FileTimeModified.ToString(), app);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same loading scheme as loadSavedBlockedApps, applied to TS_JSON and without eventDate;
        /// the count is logged even when loading failed.
        /// </summary>
        private void loadTSBlockedApps()
        {
            try
            {
                tsAppsWithHash = new Dictionary<string, BlockedALApp>();
                if (File.Exists(TS_JSON))
                {
                    string data = string.Empty;
                    using (var sr = new StreamReader(File.Open(TS_JSON, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        data = sr.ReadToEnd();

                    if (!string.IsNullOrEmpty(data))
                    {
                        JArray jArray = JArray.Parse(data);
                        foreach (JObject jobj in jArray)
                        {
                            BlockedALApp app = new BlockedALApp();
                            app.FileSize = long.Parse(((JValue)jobj["filesize"]).Value.ToString());
                            app.FileTimeModified = long.Parse(((JValue)jobj["filetime"]).Value.ToString());
                            app.Path = ((JValue)jobj["path"]).Value.ToString();
                            app.Sha256Hash = ((JValue)jobj["sha256"]).Value.ToString();
                            app.FriendlyName = ((JValue)jobj["friendlyName"]).Value.ToString();

                            if (!tsAppsWithHash.ContainsKey(app.Path + "||" + app.FileTimeModified.ToString()))
                            {
                                tsAppsWithHash.Add(app.Path + "||" + app.FileTimeModified.ToString(), app);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            log4.Debug("loaded " + tsAppsWithHash.Count.ToString() + " apps from TS");
        }

        /// <summary>
        /// Removes from both caches every key absent from the fileRules argument. Keys are
        /// collected first and removed afterwards because a Dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private void cleanupAllFileApps(List<string> fileRules)
        {
            List<string> removeKeysFromSaved = new List<string>();
            List<string> removeKeysFromTS = new List<string>();

            foreach (var pair in currentBlockedApps)
            {
                if (!fileRules.Contains(pair.Key))
                {
                    if (!removeKeysFromSaved.Contains(pair.Key))
                    {
                        removeKeysFromSaved.Add(pair.Key);
                    }
                }
            }
            foreach (var pair in tsAppsWithHash)
            {
                if (!fileRules.Contains(pair.Key))
                {
                    if (!removeKeysFromTS.Contains(pair.Key))
                    {
                        removeKeysFromTS.Add(pair.Key);
                    }
                }
            }

            foreach (var key in removeKeysFromSaved)
            {
                if (currentBlockedApps.ContainsKey(key))
                {
                    currentBlockedApps.Remove(key);
                }
            }
            foreach (var key in removeKeysFromTS)
            {
                if (tsAppsWithHash.ContainsKey(key))
                {
                    tsAppsWithHash.Remove(key);
                }
            }
        }

        //this function is still required in Msi, even if there is the fkt getBlockedAppsFromEventLogWithAllInfo. Because getBlockedAppsFromEventLogWithAllInfo() do
        //not return the right files for all ECs. I think the ECs there is MS bug, because in theory the msi ec should return a field with the path name of the
        //prevented msi file.
        public Dictionary<string, string> getBlockedAppsFromEventLog(TimeSpan span)
        {
            // Returns blocked files keyed path||filetime, with the event creation time as text. It
            // reloads the TS cache, reads ID 8004 events from the EXE and DLL log and ID 8007
            // events from the MSI and Script log within span, then adds TS entries. A key already
            // present keeps its first value.
            Dictionary<string, string> blockedApps = new Dictionary<string, string>();

            try
            {
                loadTSBlockedApps();
            }
            catch (Exception) { }

            string query = string.Empty;
            // timediff(@SystemTime) is the age of an event in milliseconds, so the filter keeps
            // events no older than span; a one-day span gives 86400000.
            query = @"*[System[Provider[@Name='{0}'] and (EventID=8004) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
            query = string.Format(query, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);

            EventLogQuery eventsQuery = new EventLogQuery("Microsoft-Windows-AppLocker/EXE and DLL", PathType.LogName, query);
            EventLogReader logReader = new EventLogReader(eventsQuery);
            EventRecord eventInstance = logReader.ReadEvent();

            while (eventInstance != null)
            {
                BlockedALApp app = new BlockedALApp();

                int counter = 0;
                // Event properties are read by position, and index 17 supplies the file path.
                foreach (var item in eventInstance.Properties)
                {
                    switch (counter)
                    {
                        case 12:
                            byte[] bytes = (byte[])item.Value;
                            string code = "0x" + ToHex(bytes, false);
                            break;

                        case 17:
                            app.Path = item.Value.ToString();
                            break;
                    }
                    ++counter;
                }

                // we have to get the specific username that got locked
                try
                {
                    // The user is taken from the event XML: the navigator steps into the Event
                    // element and toward the Security element under System, and the value of that
                    // element's first attribute is used as the user SID.
                    XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                    ns.AddNamespace("win", "http://schemas.microsoft.com/win/2004/08/events/event");

                    string xml = eventInstance.ToXml();
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(xml);

                    XPathNodeIterator it = xDoc.CreateNavigator().SelectChildren("Event", ns.LookupNamespace("win"));
                    XPathNavigator nav;
                    string usersid = string.Empty;
                    while (it.MoveNext())
                    {
                        nav = it.Current;
                        if (!nav.MoveToFirstChild())
                        {
                            break;
                        }

                        nav.MoveToChild("System", ns.LookupNamespace("win"));
                        nav = it.Current;
                        nav.MoveToChild("Security", ns.LookupNamespace("win"));
                        nav.MoveToFirstAttribute();

                        usersid = nav.Value;
                    }

                    if (!string.IsNullOrEmpty(usersid))
                    {
                        // Mapped drives of that user are read from HKEY_USERS\<sid>\Network.
                        // Example: with drive z mapped to \\srv\share, z:\tools\a.exe becomes
                        // \\srv\share\tools\a.exe; both letter cases are replaced because the
                        // event path may use either.
                        using (RegistryKey subnetNames = Registry.Users.OpenSubKey(usersid + @"\Network"))
                        {
                            if (subnetNames != null)
                            {
                                foreach (string drive in subnetNames.GetSubKeyNames())
                                {
                                    if (app.Path.ToLower().StartsWith(drive.ToLower() + ":"))
                                    {
                                        string networkPath = subnetNames.OpenSubKey(drive).GetValue("RemotePath").ToString();
                                        app.Path = app.Path.Replace(drive.ToUpper() + ":", networkPath);
                                        app.Path = app.Path.Replace(drive.ToLower() + ":", networkPath);
                                        break;
                                    }
                                }
                            }
                        }

                        try
                        {
                            // The user name is the last segment of ProfileImagePath under
                            // ProfileList, e.g. C:\Users\operator gives operator.
                            using (RegistryKey subnetNames = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + usersid))
                            {
                                if (subnetNames != null)
                                {
                                    string firstUsername = Path.GetFileName(subnetNames.GetValue("ProfileImagePath", string.Empty).ToString());
                                    app.FirstUsername = firstUsername;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                log4.Debug("File: " + app.Path + " found!");


                // Only files that still exist are kept, because the size and write time that build
                // the key are read from disk.
                if (File.Exists(app.Path))
                {
                    FileInfo fileInfo = new FileInfo(app.Path);
                    app.FileSize = fileInfo.Length;
                    app.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                    if (!blockedApps.ContainsKey(app.Path + "||" + app.FileTimeModified.ToString()))
                        blockedApps.Add(app.Path + "||" + app.FileTimeModified.ToString(), eventInstance.TimeCreated.ToString());
                }
                eventInstance.Dispose();
                eventInstance = logReader.ReadEvent();
            }

            // also add the appx here
            query = @"*[System[Provider[@Name='{0}'] and (EventID=8007) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
            query = string.Format(query, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);

            eventsQuery = new EventLogQuery(@"Microsoft-Windows-AppLocker/MSI and Script", PathType.LogName, query);
            logReader = new EventLogReader(eventsQuery);
            EventRecord eventInstance2 = logReader.ReadEvent();
            {
                // Same per-event handling as the first loop, applied to the MSI and Script log.
                while (eventInstance2 != null)
                {
                    BlockedALApp app = new BlockedALApp();

                    int counter = 0;
                    foreach (var item in eventInstance2.Properties)
                    {
                        switch (counter)
                        {
                            case 12:
                                byte[] bytes = (byte[])item.Value;
                                string code = "0x" + ToHex(bytes, false);
                                break;

                            case 17:
                                app.Path = item.Value.ToString();
                                break;
                        }
                        ++counter;
                    }

                    // we have to get the specific username that got locked
                    try
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                        ns.AddNamespace("win", "http://schemas.microsoft.com/win/2004/08/events/event");

                        string xml = eventInstance2.ToXml();
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(xml);

                        XPathNodeIterator it = xDoc.CreateNavigator().SelectChildren("Event", ns.LookupNamespace("win"));
                        XPathNavigator nav;
                        string usersid = string.Empty;
                        while (it.MoveNext())
                        {
                            nav = it.Current;
                            if (!nav.MoveToFirstChild())
                            {
                                break;
                            }

                            nav.MoveToChild("System", ns.LookupNamespace("win"));
                            nav = it.Current;
                            nav.MoveToChild("Security", ns.LookupNamespace("win"));
                            nav.MoveToFirstAttribute();

                            usersid = nav.Value;
                        }

                        if (!string.IsNullOrEmpty(usersid))
                        {
                            using (RegistryKey subnetNames = Registry.Users.OpenSubKey(usersid + @"\Network"))
                            {
                                if (subnetNames != null)
                                {
                                    foreach (string drive in subnetNames.GetSubKeyNames())
                                    {
                                        if (app.Path.ToLower().StartsWith(drive.ToLower() + ":"))
                                        {
                                            string networkPath = subnetNames.OpenSubKey(drive).GetValue("RemotePath").ToString();
                                            app.Path = app.Path.Replace(drive.ToUpper() + ":", networkPath);
                                            app.Path = app.Path.Replace(drive.ToLower() + ":", networkPath);
                                            break;
                                        }
                                    }
                                }
                            }
                            try
                            {
                                using (RegistryKey subnetNames = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + usersid))
                                {
                                    if (subnetNames != null)
                                    {
                                        string firstUsername = Path.GetFileName(subnetNames.GetValue("ProfileImagePath", string.Empty).ToString());
                                        app.FirstUsername = firstUsername;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }


                    if (File.Exists(app.Path))
                    {
                        FileInfo fileInfo = new FileInfo(app.Path);
                        app.FileSize = fileInfo.Length;
                        app.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                        if (!blockedApps.ContainsKey(app.Path + "||" + app.FileTimeModified.ToString()))
                            blockedApps.Add(app.Path + "||" + app.FileTimeModified.ToString(), eventInstance2.TimeCreated.ToString());
                    }
                    eventInstance2.Dispose();
                    eventInstance2 = logReader.ReadEvent();
                }

                // also add all files from TS
                try
                {
                    // TS entries are added under the same key form, with the date text taken from
                    // their FILETIME rather than from an event.
                    foreach (var item in tsAppsWithHash)
                    {
                        if (!blockedApps.ContainsKey(item.Value.Path + "||" + item.Value.FileTimeModified.ToString()))
                            blockedApps.Add(item.Value.Path + "||" + item.Value.FileTimeModified.ToString(), DateTime.FromFileTime(item.Value.FileTimeModified).ToString());
                    }
                }
                catch (Exception) { }

                return blockedApps;
            }
        }

        /// <summary>
        /// Like getBlockedAppsFromEventLog but returns full BlockedALApp objects for one log chosen
        /// by cat: Exe or Dll read ID 8004 from EXE and DLL, anything else ID 8007 from MSI and
        /// Script. Events whose file name is in ignoredApps are dropped, and only files still on
        /// disk are kept, each with its event time.
        /// </summary>
        private Dictionary<string, BlockedALApp> getBlockedAppsFromEventLogWithAllInfo(TimeSpan span, List<string> ignoredApps,
          string cat)
        {
            Dictionary<string, BlockedALApp> blockedApps = new Dictionary<string, BlockedALApp>();

            string query = string.Empty;
            EventLogQuery eventsQuery = null;
            if ((cat == "Exe") || (cat == "Dll"))
            {
                query = @"*[System[Provider[@Name='{0}'] and (EventID=8004) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
                query = string.Format(query, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);
                eventsQuery = new EventLogQuery("Microsoft-Windows-AppLocker/EXE and DLL", PathType.LogName, query);
            }
            else
            {
                query = @"*[System[Provider[@Name='{0}'] and (EventID=8007) and TimeCreated[timediff(@SystemTime) <= {1}]]]";
                query = string.Format(query, "Microsoft-Windows-AppLocker", span.TotalMilliseconds);
                eventsQuery = new EventLogQuery(@"Microsoft-Windows-AppLocker/MSI and Script", PathType.LogName, query);
            }

            EventLogReader logReader = new EventLogReader(eventsQuery);

            for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null; eventInstance = logReader.ReadEvent())
            {
                BlockedALApp app = new BlockedALApp();

                int counter = 0;
                foreach (var item in eventInstance.Properties)
                {
                    switch (counter)
                    {
                        // Property 12 is stored in Sha256Hash as "0x" followed by lowercase hex
                        // digits; index 17 supplies the path.
                        case 12:
                            byte[] bytes = (byte[])item.Value;
                            string code = "0x" + ToHex(bytes, false);
                            app.Sha256Hash = code;
                            break;

                        case 17:
                            app.Path = item.Value.ToString();
                            break;
                    }
                    ++counter;
                }

                // we have to get the specific username that got locked
                try
                {
                    XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                    ns.AddNamespace("win", "http://schemas.microsoft.com/win/2004/08/events/event");

                    string xml = eventInstance.ToXml();
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(xml);

                    XPathNodeIterator it = xDoc.CreateNavigator().SelectChildren("Event", ns.LookupNamespace("win"));
                    XPathNavigator nav;
                    string usersid = string.Empty;
                    while (it.MoveNext())
                    {
                        nav = it.Current;
                        if (!nav.MoveToFirstChild())
                        {
                            break;
                        }

                        nav.MoveToChild("System", ns.LookupNamespace("win"));
                        nav = it.Current;
                        nav.MoveToChild("Security", ns.LookupNamespace("win"));
                        nav.MoveToFirstAttribute();

                        usersid = nav.Value;
                    }

                    if (!string.IsNullOrEmpty(usersid))
                    {
                        using (RegistryKey subnetNames = Registry.Users.OpenSubKey(usersid + @"\Network"))
                        {
                            if (subnetNames != null)
                            {
                                foreach (string drive in subnetNames.GetSubKeyNames())
                                {
                                    if (app.Path.ToLower().StartsWith(drive.ToLower() + ":"))
                                    {
                                        string networkPath = subnetNames.OpenSubKey(drive).GetValue("RemotePath").ToString();
                                        app.Path = app.Path.Replace(drive.ToUpper() + ":", networkPath);
                                        app.Path = app.Path.Replace(drive.ToLower() + ":", networkPath);
                                        break;
                                    }
                                }
                            }
                        }
                        try
                        {
                            using (RegistryKey subnetNames = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + usersid))
                            {
                                if (subnetNames != null)
                                {
                                    string firstUsername = Path.GetFileName(subnetNames.GetValue("ProfileImagePath", string.Empty).ToString());
                                    app.FirstUsername = firstUsername;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    string fileName = System.IO.Path.GetFileName(app.Path);
                    // The comparison is exact and case-sensitive on the bare file name, so
                    // ignoring "Setup.exe" does not hide setup.exe.
                    if (ignoredApps.Contains(fileName))
                    {
                        //ignore all these app results
                        log4.Debug("Ignored app: " + fileName + " , full path: " + app.Path);
                        continue;
                    }
                }
                catch (Exception)
                {
                    log4.Debug("cannot detect filename");
                }
                if (File.Exists(app.Path))
                {
                    FileInfo fileInfo = new FileInfo(app.Path);
                    app.FileSize = fileInfo.Length;
                    app.FileTimeModified = fileInfo.LastWriteTime.ToFileTime();
                    // The first event for a path||filetime key wins, in the order the reader
                    // returns events.
                    app.EventDate = eventInstance.TimeCreated.Value;
                    if (!blockedApps.ContainsKey(app.Path + "||" + app.FileTimeModified.ToString()))
                        blockedApps.Add(app.Path + "||" + app.FileTimeModified.ToString(), app);
                }

                eventInstance.Dispose();
            }
            return blockedApps;
        }

        /// <summary>
        /// Starts the AppLocker identity service when it is not running; ServiceController.Start
        /// returns without waiting for the Running state.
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
        /// Stops the same service, but only when it is currently running.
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
        /// Reports patch management as present when the newest welraTo.* file in the log folder was
        /// written within the last seven days. No matching file, an older file or any error gives
        /// false.
        /// </summary>
        private bool foundPatchManagement()
        {
            bool found = false;
            try
            {
                string workPath = PathTools.getLogPath();
                DateTime lastChangeTime = DateTime.MinValue;

                log4.Debug("LogPath: " + workPath);

                // welraTo.* files in the log folder that were written within the last 7 days count as
                // patch management being in use.
                foreach (var file in Directory.GetFiles(workPath, "welraTo.*"))
                {
                    FileInfo fileInfo = new FileInfo(file);
                    // Keeps the newest LastWriteTime seen; MinValue afterwards means no file
                    // matched.
                    if (fileInfo.LastWriteTime.CompareTo(lastChangeTime) > 0)
                    {
                        lastChangeTime = fileInfo.LastWriteTime;
                    }
                }

                log4.Debug("LastChangeTime: " + workPath + ": " + lastChangeTime.ToString());

                if (lastChangeTime != DateTime.MinValue)
                {
                    if (lastChangeTime.CompareTo(System.DateTime.Now.AddDays(-7)) > 0)
                    {
                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtecMe, detect PM failed", ex);
            }

            return found;
        }

        /// <summary>
        /// Returns { active, deadline }. Example: a stored deadline one hour ahead gives { false,
        /// deadline }, a deadline already passed gives { true, deadline }, and no stored value or a
        /// read or parse error gives { true, DateTime.MinValue }.
        /// </summary>
        private object[] isActivated()
        {
            bool result = true;
            DateTime activeTill = DateTime.MinValue;
            object[] res = new object[2];
            try
            {
                string valur = db.readFromDB("deactivateTill");
                if (!string.IsNullOrEmpty(valur))
                {
                    activeTill = DateTime.Parse(valur);
                    if (activeTill.CompareTo(DateTime.Now) <= 0)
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
            res[0] = result;
            res[1] = activeTill;
            return res;
        }

        public void deactivateProtection(GenericTime gu, SensorDB db)
        {
            // Stores the current local time plus the minutes from gu.getAsMinutes as text under
            // deactivateTill, which isActivated parses on the next run; a save failure is ignored.
            DateTime dateTime = DateTime.Now.AddMinutes(gu.getAsMinutes());
            // this time setting is expected as local time
            this.db = db;
            try
            {
                this.db.saveInDB("deactivateTill", dateTime.ToString());
            }
            catch (Exception) { }
        }

        public void restoreSRPV2Settings()
        {
            // Deletes the whole SRPV2 branch, removing every rule category written by this class,
            // then writes the effective policy back as the local policy. This DeleteSubKeyTree
            // overload throws when the branch is missing, and that exception reaches the caller.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Microsoft\Windows\SRPV2");

            // update app locker policy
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
        /// Paths longer than 78 characters keep their first and last 35 characters joined by
        /// "(..)", giving 74 characters; e.g. a 100-character path loses its middle 30. Paths of 78
        /// characters or fewer are returned unchanged.
        /// </summary>
        public string shortenFilePath(string path)
        {
            // dont check the driveletter
            if (path.Length > 78) // 54 in alert
            {
                //there is something to do                
                int length = path.Length;
                int shortPart = 35;
                string first = path.Substring(0, shortPart);
                string second = path.Substring(path.Length - shortPart);
                //we split it up
                path = first + "(..)" + second;
            }
            return path;
        }

        /// <summary>
        /// Two hex digits per byte, in the case chosen by upperCase; e.g. bytes 0x0A and 0xFF give
        /// "0aff" when upperCase is false.
        /// </summary>
        private static string ToHex(byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }
    }
}
