/*
 * Checks whether the machine is protected against ransomware by reading agent parameters and
 * handing them to one of two helper objects. `AppLockerXMLFuncs` handles OS builds from 22621 up,
 * and `ProtectMeFromLockyFuncs` handles older builds. Windows 11 Home is refused outright.
 * `execute` returns the helper's `Result` plus a "summary" value that mirrors its final state.
 * `getRemoteData` serves named remote requests with the same OS split: listing blocked apps from
 * the last seven days, restoring settings, restarting explorers, repairing the AppLocker GPO, or,
 * for a JSON payload, temporarily deactivating protection and restarting the agent. The `db` field
 * is created in `execute` and again in the deactivation branch before either helper receives it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System.Diagnostics;
using QuaneVex.Agents.Helpers;
using Microsoft.Win32;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;


namespace QuaneVex.Agents.ProtectMeFromLockyAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ProtectMeFromLockyAgent", "A2ED0F41-4419-4A65-828F-92AD8691E297", true, Author = "Jane Doe", Version = "1.0.511.0", CreateDate = "12.04.2016", Category = "Operating System")]
    public class ProtectMeFromLockyAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProtectMeFromLockyAgent));
        private ProtectMeFromLockyFuncs funcs = new ProtectMeFromLockyFuncs( );
        private AppLockerXMLFuncs funcsApp = new AppLockerXMLFuncs();

        /// <summary>
        /// Stays null until `execute` or the JSON branch of `getRemoteData` creates it. It is keyed
        /// by this class's type name and this agent's Guid.
        /// </summary>
        private SensorDB db;

        public override Result execute()
        {
            // The helpers receive this `Result` and return the one that replaces it. If setup
            // throws first, this original object is the one marked as an error.
            var result = new Result("main", 100, this.Guid);

            try
            {
                db = new SensorDB(this.GetType().Name, this.Guid);
                // `fileExtensions` and `paths` are read without a local try, so any exception from
                // these lookups goes to the outer catch and yields the "unknownInitErr" result.
                String fileExtensions = this.Parameter["fileExtensions"];
                String paths = this.Parameter["paths"];
                String denyPaths = string.Empty;
                // An exception from this lookup is swallowed, so `denyPaths` falls back to an
                // empty string.
                try
                {
                    denyPaths = this.Parameter["denyPaths"];
                }
                catch (Exception) { }

                String fileHashes = string.Empty;
                if (!isParameterEmpty("fileHashes"))
                {
                    fileHashes = this.Parameter["fileHashes"];
                }

                bool adminAlsoAffected = false;
                // Unlike the later flags, this `Boolean.Parse` has no local try. A value such as
                // "yes" throws into the outer catch and fails the whole check.
                if (!isParameterEmpty("adminAlsoAffected"))
                {
                    adminAlsoAffected = Boolean.Parse(this.Parameter["adminAlsoAffected"]);
                }

                String internalData = string.Empty;
                try
                {
                    if (!isParameterEmpty("internalData"))
                    {
                        internalData = this.Parameter["internalData"];
                    }
                }
                catch (Exception) { }

                // Defaults to true, unlike the other flags. Because `Boolean.Parse` throws before
                // assigning, a malformed value keeps the default.
                bool useInternalData = true;
                try
                {
                    if (!isParameterEmpty("useInternalData"))
                    {
                        useInternalData = Boolean.Parse(this.Parameter["useInternalData"]);
                    }
                }
                catch (Exception) { }

                bool checkLogonServer = false;
                try
                {
                    if (!isParameterEmpty("checkLogonServer"))
                    {
                        checkLogonServer = Boolean.Parse(this.Parameter["checkLogonServer"]);
                    }
                }
                catch (Exception) { }

                bool blockScriptEngine = false;
                try
                {
                    if (!isParameterEmpty("blockScriptEngine"))
                    {
                        blockScriptEngine = Boolean.Parse(this.Parameter["blockScriptEngine"]);
                    }
                }
                catch (Exception) { }
                // A non-numeric value keeps 7, since `Int32.Parse` throws before the assignment
                // and the catch swallows it.
                int daysBlockedApps = 7;
                try
                {
                    if (!isParameterEmpty("daysBlockedApps"))
                    {
                        daysBlockedApps = Int32.Parse(this.Parameter["daysBlockedApps"]);
                    }
                }
                catch (Exception) { }
                bool blockedAppsAsError = false;
                try
                {
                    if (!isParameterEmpty("blockedAppsAsError"))
                    {
                        blockedAppsAsError = Boolean.Parse(this.Parameter["blockedAppsAsError"]);
                    }
                }
                catch (Exception) { }
                string ignoredAppsInBlockedApps = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoredAppsInBlockedApps"))
                    {
                        ignoredAppsInBlockedApps = this.Parameter["ignoredAppsInBlockedApps"];
                    }
                }
                catch (Exception) { }
                // Keeps -1 unless a parseable integer is supplied.
                int delayAdminNotInHours = -1;
                try
                {
                    if (!isParameterEmpty("delayAdminNotInHours"))
                    {
                        delayAdminNotInHours = Int32.Parse(this.Parameter["delayAdminNotInHours"]);
                    }
                }
                catch (Exception) { }

                bool applyHotfixApplocker = false;
                try
                {
                    if (!isParameterEmpty("applyHotfixApplocker"))
                        applyHotfixApplocker = Boolean.Parse(this.Parameter["applyHotfixApplocker"]);
                }
                catch (Exception) { }

                // `Version` needs at least "major.minor". For "10.0.22631", Major is 10 and Build
                // 22631 ≥ 22621, so `win11` is true. "10.0.19045" stays false, and "10.0" has
                // Build -1, so it also stays false. A parse failure leaves both flags false, which
                // selects the older path.
                bool win11 = false;
                bool win11Home = false;
                try
                {
                    //get os version
                    Version osV = new Version(OsInformation.Instance.OsVersion);
                    log4.Debug("OS Version: " + osV.Major.ToString() + "." + osV.Minor.ToString() + "." + osV.Build.ToString());
                    if (osV.Major == 10 && osV.Build >= 22621)
                    {
                        // The edition is only queried once the build already qualifies, so older
                        // builds never touch the registry here.
                        if (this.isWin11Home())
                            win11Home = true;
                        win11 = true;
                    }
                }
                catch (Exception) { }

              

                // No helper runs for Home. The error state set here is what the summary value
                // records below.
                if (win11Home)
                {
                    result.addValue("win11Home", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                    result.Message = "--ERROR: No support for Windows 11 Home!!";
                    //no applocker available on win 11 home
                }
                else if (win11)
                {
                      // The AppLocker path gets `applyHotfixApplocker`, but not `internalData`,
                      // `useInternalData` or `blockScriptEngine`.
                      result = funcsApp.getAppLockerInformation(adminAlsoAffected, fileExtensions, paths, denyPaths, fileHashes, checkLogonServer, daysBlockedApps, blockedAppsAsError, ignoredAppsInBlockedApps, delayAdminNotInHours, applyHotfixApplocker,db, result);
                }
                else
                {

                    // The older path takes `internalData`, `useInternalData` and
                    // `blockScriptEngine`, but not `applyHotfixApplocker`.
                    result = funcs.getProtectionStatus(adminAlsoAffected, fileExtensions, paths, denyPaths, fileHashes, internalData, useInternalData, checkLogonServer, blockScriptEngine, daysBlockedApps, blockedAppsAsError, ignoredAppsInBlockedApps, delayAdminNotInHours, db, result);
                }
            }
            catch (Exception e)
            {
                // Only exceptions not swallowed by the per-parameter catches reach here. The
                // message and state are overwritten, and the "unknownInitErr" marker is added.
                log4.Debug("ProtectMeFromLocky, execute" , e);
                result.Message = "An unknown error occured during the initialisation of our ProtectMeFrom Locky check!";
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // Added after both the success and error paths, so "summary" always reflects the state
            // as it stands when `execute` returns.
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("result: " + result.ToString());

            return result;

        }

        public bool no_arguments()
        {
            // True when no "fileExtensions" parameter is set, per `isParameterEmpty`.
            return isParameterEmpty("fileExtensions");
        }

        override public RemoteData getRemoteData(String information)
        {
            RemoteData remoteData = new RemoteData();

            log4.Debug("remote data info: " + information);

            // Same build test as in `execute`, but the result of `isWin11Home` is discarded. Home
            // machines therefore take the AppLocker branches here instead of being refused.
            bool win11 = false;
            try
            {
                //get os version
                Version osV = new Version(OsInformation.Instance.OsVersion);
                log4.Debug("OS Version: " + osV.Major.ToString() + "." + osV.Minor.ToString() + "." + osV.Build.ToString());
                if (osV.Major == 10 && osV.Build >= 22621)
                {
                    this.isWin11Home();
                    win11 = true;
                }
            }
            catch (Exception) { }

            try
            {
                switch (information)
                {
                    case "ignoredApps":
                        // Each key must contain "||". For "C:\Tools\app.exe||x", the text before
                        // it is cut and reduced to "app.exe". A key without "||" makes `IndexOf`
                        // return -1, so `Substring` throws into the outer catch, which reports the
                        // generic error.
                        Dictionary<string, string> dictIgnored = new Dictionary<string, string>();

                        if (win11)
                        {
                            dictIgnored = funcsApp.getBlockedAppsFromEventLog(new TimeSpan(7, 0, 0, 0));
                        }
                        else
                        {
                            dictIgnored = funcs.getBlockedAppsFromEventLog(new TimeSpan(7, 0, 0, 0));
                        }

                        // An empty dictionary sets an error and stops, and nothing is added to
                        // `remoteData`.
                        if (dictIgnored.Count == 0)
                        {
                            remoteData.setError("We could not find blocked apps!");
                            break;
                        }
                        foreach (KeyValuePair<string, string> item in dictIgnored)
                        {
                            string processPath = item.Key.Substring(0, item.Key.IndexOf("||"));
                            processPath = Path.GetFileName(processPath);

                            remoteData.addValue(processPath, item.Value);
                        }
                        break;

                    // Same seven-day window as "ignoredApps", but keys are passed on whole rather
                    // than reduced to file names.
                    case "blockedApps":
                        Dictionary<string, string> dict = new Dictionary<string, string>();

                        if (!win11)
                        {
                            dict = funcs.getBlockedAppsFromEventLog(new TimeSpan(7, 0, 0, 0));
                        }
                        else
                        {
                            dict = funcsApp.getBlockedAppsFromEventLog(new TimeSpan(7, 0, 0, 0));
                        }

                        if (dict.Count == 0)
                        {
                            remoteData.setError("We could not find blocked apps!");
                            break;
                        }
                        foreach (KeyValuePair<string, string> item in dict)
                        {
                            remoteData.addValue(item.Key, item.Value);
                        }
                        break;




                    case "restore":
                        try
                        {


                            // Defaults to true here, whereas `execute` defaults to false. A
                            // missing or malformed parameter therefore restores with script-engine
                            // blocking on.
                            bool blockScriptEngine = true;
                            try
                            {
                                if (!isParameterEmpty("blockScriptEngine"))
                                {
                                    blockScriptEngine = Boolean.Parse(this.Parameter["blockScriptEngine"]);
                                }
                            }
                            catch (Exception) { }

                            if (win11)
                            {
                                funcsApp.restoreSRPV2Settings();
                            }
                            else
                            {
                                funcs.restoreSaferSettings(blockScriptEngine);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Restore failures are caught locally, so the caller sees the
                            // exception's own message instead of the generic text.
                            log4.Debug("ProtectMeFromLocky, getRemote data, restore", ex);

                            remoteData.setError(ex.Message);
                        }

                        break;
                    case "killExplorer":

                        // Runs through the older helper on every OS, including builds that take
                        // the AppLocker path.
                        funcs.restartAllExplorers();

                        break;
                    case "fixApplockerGPO":
                        funcsApp.applyRepairingApplocker();
                        // After the repair, the agent restarts with its current interval. This
                        // branch runs regardless of the detected OS.
                        base.restart(this.Interval);                    
                        break;
                    default:
                        // Any other request is treated as a deactivation only if it looks like a
                        // JSON object. Anything else falls through with no values and no error.
                        if (information.StartsWith("{") && information.EndsWith("}"))
                        {
                            JObject jsonInfo = JObject.Parse(information);

                            // The "value" and "unit" properties are joined with "|". For example,
                            // {"value":2,"unit":"h"} becomes "2|h" for `GenericTime`. A missing
                            // property makes the cast result null, and `.Value` then throws into
                            // the outer catch.
                            String extrInfo = ((JValue)jsonInfo["value"]).Value.ToString() + "|" + ((JValue)jsonInfo["unit"]).Value.ToString();

                            log4.Debug("guString:" + extrInfo);
                            // Created here because `getRemoteData` can run without `execute`
                            // having set `db`.
                            db = new SensorDB(this.GetType().Name, this.Guid);
                            GenericTime gt = new GenericTime(extrInfo);
                            
                            if (win11)
                            {
                                funcsApp.deactivateProtection(gt, db);
                            }
                            else
                            {
                                funcs.deactivateProtection(gt, db);
                            }

                            log4.Debug("finished temp deact");

                            // Restarting on the thread pool lets `getRemoteData` return its data
                            // at once. Any exception from `restart` is swallowed inside the task.
                            Task.Run(() =>
                            {

                                try
                                {
                                    this.restart(this.Interval);
                                }
                                catch (Exception ){ }

                            });
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("ProtectMeFromLocky, getRemote data", ex);

                remoteData.setError("An unknown error occured for this operation! Please contact our support and provide us with the ErrorReport Tool data!");
            }

            return remoteData;
        }

        /// <summary>
        /// Check if windows 11 is Home or Pro
        /// </summary>
        private bool isWin11Home()
        {
            bool isWin11Home = false;            
            try
            {
                // Reads `ProductName` from the current-version key. A missing key or value yields
                // "", so the result stays false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // Only an exact case-insensitive match with "windows 11 home" counts. Any
                        // other name, such as a Pro edition, returns false.
                        if (key.GetValue("ProductName", "").ToString().ToLower() == "windows 11 home")
                        {
                            isWin11Home = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry error is logged and treated as not Home, which lets the caller
                // continue on the AppLocker path.
                log4.Debug("Detection of Windows edition failed!", ex);
            }

            return isWin11Home;
        }

      

    }
}
