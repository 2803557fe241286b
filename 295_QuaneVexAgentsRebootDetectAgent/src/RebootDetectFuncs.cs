/*
 * Decides whether a Windows machine is waiting for a reboot and writes the verdict into a
 * caller-supplied Result. getRebootInformation turns the option string into two flags and builds a
 * list of path fragments to ignore from the detect keys of the named products. It then runs a
 * Windows part (a COM RebootRequired flag plus servicing and update registry keys) and a
 * third-party part in isThirdPartyUpdateRequired (pending file operations, a marker file and
 * further registry keys). Both parts append text to the shared oldMessage builder, which
 * getRebootInformation resets first and copies into result.Message last, so the private method
 * relies on being called from there. SignatureDetails supplies the certificate subject for files
 * that carry no version information.
 */
using System;
using System.Text;
using QuaneVex.DataTypes.Agents;
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using QuaneVex.Agents.Helpers.OCC;

namespace QuaneVex.Agents.RebootDetectAgent
{
    /// <summary>
    /// Reboot detection functions
    /// </summary>
    public class RebootDetectFuncs
    {

        #region <Variables and Controls

        /// <summary>
        /// Old implementation of message
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(RebootDetectAgent));

        #endregion

        #region <Constants

        // Third party Path in registry that contains info.
        private const string THIRD_PARTY_REBOOT = @"SYSTEM\CurrentControlSet\Control\Session Manager\";
        /// <summary>
        /// The Windows part tests REBOOT_2 and WIN_REBOOT_OTHER for existence and reads value names
        /// under WIN_UPDATE_DELAYED_PACKS. The third-party part tests REBOOT_1, REBOOT_3 and
        /// REBOOT_4 for existence only, and scans the PendingFileRenameOperations value under
        /// THIRD_PARTY_REBOOT, all below HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string WIN_REBOOT_OTHER = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        private const string REBOOT_2 = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string WIN_UPDATE_DELAYED_PACKS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\DelayedPackages";
        private const string REBOOT_1 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce\DVDRebootSignal";
        private const string REBOOT_3 = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress";
        private const string REBOOT_4 = @"SOFTWARE\Microsoft\ServerManager\CurrentRebootAttempts";

        #endregion

        #region <Functions

        /// <summary>
        /// Gets information about the reboot functions
        /// </summary>
        /// <param name="result">Old result object from the calling function</param>
        /// <param name="detectOption">Which reboot sources are checked (all, windows or thirdParty)</param>
        /// <param name="ignoreTempfolders">Ignore pending operations in temp folders</param>
        /// <param name="ignoreVirtPrinters">Ignore pending operations of virtual printers</param>
        /// <param name="ignoreProducts">Remote list of products to be ignored</param>
        /// <returns>Result object from the agent</returns>
        public Result getRebootInformation(String detectOption, bool ignoreVirtPrinters, bool alertDeleteOperations, string ignoreProducts, bool ignoreUnknownProducts, bool ignoreTempfolders, Result result)
        {
            // Both flags start false and are set only by the switch below, so a part is skipped
            // unless the option enables it.
            bool detectWindows = false;
            bool detectThirdParty = false;
            // Names in ignoredProducts are looked up in the products dictionary below.
            // ignoredDetectPaths collects the DetectKeys of every product found and is later
            // matched as substrings against lowercased pending-operation lines.
            List<string> ignoredProducts = OCCRemoteListParser.parseRemoteList(ignoreProducts);
            List<string> ignoredDetectPaths = new List<string>();
            Dictionary<string, Product> products = ProductDetect.createProductList();

            // The builder is shared with isThirdPartyUpdateRequired, so it is replaced on every
            // call; without this, text from an earlier run would be prefixed to result.Message.
            oldMessage = new StringBuilder();

            oldMessage.AppendLine("Windows Reboot Information");
            oldMessage.AppendLine("------------------------------------------");
            log4.Debug("Reboot Detect Option: " + detectOption);

            // Go through all selected ignored products and add single
            // registry keys to the list that will has to be ignored
            if (ignoredProducts.Count > 0)
            {
                foreach (string current in ignoredProducts)
                {
                    log4.Debug("->Adding " + current);

                    try
                    {
                        // A name absent from the dictionary throws KeyNotFoundException, which is
                        // logged and skipped so the remaining names are still processed. A
                        // duplicate name adds the same keys twice, which only repeats the
                        // substring test later.
                        ignoredDetectPaths.AddRange(products[current].DetectKeys);
                    }
                    catch (KeyNotFoundException)
                    {
                        log4.Debug("Could not add " + current + " to the ignore list");
                        log4.Debug("Please check if the selected shortname exists as a key in the mastertoolkit/OCC-Selection");
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Could not add " + current + " to the ignore list", e);
                    }
                }
            }

            // Both parts call setValue on MeasurementValues, so it must exist before either runs;
            // an object already supplied by the caller is reused as it is.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(1, DataTypes.Enums.MeasurementUnit.Undefined);
            }

            //initialize the detect state out of param enum string.
            try
            {
                // A null or unrecognised option falls to the default branch and enables both
                // parts, the same as "all". The match is case-sensitive, so "Windows" also enables
                // both.
                switch (detectOption)
                {
                    case "all":
                        {
                            detectThirdParty = true;
                            detectWindows = true;
                        }
                        break;
                    case "windows":
                        {
                            detectWindows = true;
                            detectThirdParty = false;
                        }
                        break;
                    case "thirdParty":
                        {
                            detectThirdParty = true;
                            detectWindows = false;
                        }
                        break;
                    default:
                        {
                            detectThirdParty = true;
                            detectWindows = true;
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                log4.Error("RebootDetect, init option", ex);
                oldMessage.AppendLine("No valid option seems to be entered.");
                result.State = ResultState.Error;
                result.addValue("noValOpt", new ResultValue(ResultState.Error));
            }

            // --> Windows detection part
            try
            {
                ResultValue windowsInfoSub = null;
                if (detectWindows)
                {
                    // The COM query runs first and has no local catch. If it throws, the outer
                    // catch of this part records winUpdErr, no registry key is checked and no
                    // winInfo value is added.
                    bool booMustReboot = checkRebootRequiredWindowsAPI();
                    Boolean checkRebootRequired = false;
                    List<String> delayedPacks = new List<string>();
                    // Check operation checks for Hotfixes, Anniversary Update (Version 1607), Creators Update (Version 1703), Fall Creators Update (Version 1709)
                    // and the most recent updates for Windows 10. Something must have changed ta CheckSUM  if "RebootPending" Key exists.
                    RegistryKey key = null;
                    try
                    {
                        // Check another key
                        key = Registry.LocalMachine.OpenSubKey(REBOOT_2);
                        // The mere existence of this key sets checkRebootRequired; none of its
                        // values are read. Only then are the delayed packages enumerated.
                        if (key != null)
                        {
                            checkRebootRequired = true;
                            log4.Debug("Detected delayed package key!");
                            // Let's see if there are some delayed packages. However, only the 5 most
                            // important ones are added to this point
                            key = Registry.LocalMachine.OpenSubKey(WIN_UPDATE_DELAYED_PACKS);
                            if (key != null)
                            {
                                int i = 0;
                                // Only value names containing both "KB" and "~" are used. For a
                                // name such as "Package_for_KB5001234~31bf" the first Remove keeps
                                // "KB5001234~31bf" and the second cuts at the tilde, giving
                                // "KB5001234".
                                foreach (string current in key.GetValueNames())
                                {
                                    if (current.Contains("KB"))
                                    {
                                        if (current.Contains("~"))
                                        {
                                            string stripped = current.Remove(0, current.IndexOf("KB"));
                                            stripped = stripped.Remove(stripped.IndexOf("~"));
                                            if (!delayedPacks.Contains(stripped))
                                            {
                                                // i counts distinct KB numbers, but only the first
                                                // five are kept; with seven distinct names each seen
                                                // once, delayedPacks holds five and i ends at 7.
                                                if(i < 5)
                                                { 
                                                    delayedPacks.Add(stripped);
                                                }
                                                i++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        // Closing happens in its own try so a failure while closing stays inside
                        // this block. key is reset to null so the next block can reuse the
                        // variable.
                        try
                        {
                            if (key != null)
                            {
                                key.Close();
                                key = null;
                            }
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    // Took this key from Microsoft Docs: https://docs.microsoft.com/de-de/windows/win32/wua_sdk/detecting-the-need-for-a-computer-update

                    // Check for another reboot requirement
                    DateTime possibleDate = DateTime.MinValue;
                    try
                    {
                        // Existence of this key alone marks a reboot as required; the timestamp
                        // read from it only adds information.
                        key = Registry.LocalMachine.OpenSubKey(WIN_REBOOT_OTHER);
                        if (key != null)
                        {
                            checkRebootRequired = true;

                            try
                            {
                                // GetValue returns the supplied empty-string default when the
                                // value is missing, so ToString never runs on null. The second
                                // value name is tried only when the first is absent or empty.
                                String test = key.GetValue("RebootRequiredSince", string.Empty).ToString();

                                if (string.IsNullOrEmpty(test))
                                {
                                    test = key.GetValue("SecurityUpdatesRebootRequiredNotificationTime", string.Empty).ToString();
                                }

                                if (!string.IsNullOrEmpty(test))
                                {
                                    // DateTime.Parse uses the current culture. Text it cannot
                                    // parse throws, the inner catch drops the exception and
                                    // possibleDate stays at MinValue, which below means no date is
                                    // reported.
                                    possibleDate = DateTime.Parse(test);
                                }
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        try
                        {
                            if (key != null)
                            {
                                key.Close();
                                key = null;
                            }
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    log4.Debug("SysInfo Reboot required: " + booMustReboot.ToString());

                    // Special Detection output for Windows
                    if (booMustReboot || checkRebootRequired)
                    {
                        // Either source is enough: the COM flag or either registry key gives an
                        // Error sub-value, Error state for the whole result and measurement 1.
                        // result.State is only ever raised to Error in this class, so an Error
                        // already on the caller's result survives.
                        windowsInfoSub = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR: Windows Update requires an reboot");

                        if (delayedPacks.Count > 0)
                        {
                            oldMessage.AppendLine("----Delayed updates found:");
                            // Each delayed KB becomes its own "delUpd" entry on the result itself,
                            // not on windowsInfoSub. delayedPacks is only filled when the REBOOT_2
                            // key exists, so this list appears only alongside an Error verdict.
                            foreach (string current in delayedPacks)
                            {
                                oldMessage.AppendLine("--------Update: " + current);
                                ResultValue rssv = new ResultValue(ResultState.Error);
                                rssv.addValue("name", current);
                                result.addValue("delUpd", rssv);
                            }
                        }

                        result.MeasurementValues.setValue("Windows Update", 1);
                        windowsInfoSub.addValue("reqUpd", 1);
                    }
                    else
                    {
                        windowsInfoSub = new ResultValue(ResultState.OK);
                        result.MeasurementValues.setValue("Windows Update", 0);
                        oldMessage.AppendLine("--OK: Windows Update requires no reboot");
                    }

                    // MinValue marks that no date was found. A date before now is reported as
                    // "rebootAvailSince", a date at or after now as "rebootAvailFrom"; for
                    // example, a stored time one hour ahead lands in the second branch.
                    if (possibleDate != DateTime.MinValue)
                    {
                        if (possibleDate < DateTime.Now)
                        {
                            windowsInfoSub.addValue("rebootAvailSince", possibleDate.ToString());
                            oldMessage.AppendLine("-------INFO: Reboot available since: " + possibleDate.ToString());
                        }
                        else
                        {
                            windowsInfoSub.addValue("rebootAvailFrom", possibleDate.ToString());
                            oldMessage.AppendLine("-------INFO: Reboot necessary from: " + possibleDate.ToString());
                        }
                    }

                    // winInfo is added only when the Windows part is enabled and gets this far;
                    // with the "thirdParty" option neither winInfo nor the "Windows Update"
                    // measurement is written.
                    result.addValue("winInfo", windowsInfoSub);
                }
            }
            catch (Exception ex)
            {
                log4.Error("RebootDetect windowsUpdates", ex);
                oldMessage.AppendLine("--ERRROR: Windows Update reboot information could not be obtained.");
                result.State = ResultState.Error;
                result.addValue("winUpdErr", new ResultValue(ResultState.Error));
            }

            try
            {
                // The blank line separates the two sections of the message even when the
                // third-party part is skipped.
                oldMessage.AppendLine("");
                if (detectThirdParty)
                {
                    // The private method mutates and returns the same Result and appends to
                    // oldMessage, so the builder must already have been reset above.
                    result = isThirdPartyUpdateRequired(ignoreVirtPrinters, alertDeleteOperations, ignoreTempfolders, ignoreUnknownProducts, ignoredDetectPaths, result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("RebootDetect thirdParty", ex);
                oldMessage.AppendLine("--ERRROR: Third-Party reboot information could not be obtained.");
                result.State = ResultState.Error;
                result.addValue("thirdErr", new ResultValue(ResultState.Error));
            }

            // The message holds whatever both parts appended, including the error lines from the
            // catch blocks, so it is set even when a part failed.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Checks if reboot is required via the WindowsUpdateAPI (Windows-Update)
        /// </summary>
        /// <returns>true if reboot is required</returns>
        public Boolean checkRebootRequiredWindowsAPI()
        {
            //No need to truer catch, since this is handeled in getRebootInformation
            Object obj = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")));
            // The object created from the CLSID is cast to WUApiLib.SystemInformation and its
            // RebootRequired property is returned directly. Failures in creation or the cast
            // propagate to the caller.
            return ((WUApiLib.SystemInformation)obj).RebootRequired;
        }

        //used to estimate where the third-party update is.
        //Get information about third-party reboots via the SessionManager (PendingFileRenameOpertations).
        private Result isThirdPartyUpdateRequired(Boolean ignoreVirtPrinters, Boolean alertDeletOps, Boolean ignoreTemp, Boolean ignoreUnknownProducts, List<string> ignoredDetectPaths, Result result)
        {
            // The same variable is reused for the session-manager key and for the later keys that
            // are tested for existence only.
            RegistryKey key = null;
            ResultValue thirdInfo = null;

            List<String> tempFolders = new List<string>();
            tempFolders.Add(@"c:\windows\systemtemp");
            tempFolders.Add(@"appdata\local\temp");
            tempFolders.Add(@"c:\windows\temp");

            List<String> epsonVFolders = new List<string>();
            epsonVFolders.Add(@"c:\windows\system32\spool\");
            epsonVFolders.Add(@"c:\programdata\epson");

            try
            {
                key = Registry.LocalMachine.OpenSubKey(THIRD_PARTY_REBOOT);
                StringBuilder allApps = new StringBuilder();
                Boolean hasToReboot = false;
                List<string> appList = new List<string>();
                List<string> unknownApps = new List<string>();
                // Upper bound for unknownApps: an entry is added only while fewer than five are
                // stored, so at most five unrecognised lines are listed.
                int unknowAppsDetections = 5;

                //The key PendingFileRenameOperations, contains Information about, if
                //programms, would require a restart. Also the FileRenderOperation ITSELF
                //won't require a restart. If a program calls the MoveFileEx function with the
                //MOVEFILE_DELAY_UNTIL_REBOOT flag to delay the command to be executed after the reboot. 
                //Do not mess up with webroot: https://success.webroot.com/help/Content/s_deleting_pending_reboot_operation.htm
                //So this check is important, that there exists one (or more) line:
                // Sample key value: \??\C:\Users\username\AppData\LocalLow\Avira\AntiVir Desktop\sqlite3.dll.#5be7a1 @ or
                // \??\C:\TEMP\FSC\QuaneVex\updates\AgentHub.exe ! For identifying, a given string contains "\??\" the backslash must be escaped therefore
                if (key != null && new List<string>(key.GetValueNames()).Contains("PendingFileRenameOperations"))
                {
                    try
                    {
                        // The value is read as a string array; each element is one path line, and
                        // blank elements are skipped. If the value has another registry type, the
                        // cast throws before any line is processed; the catch after the loop logs
                        // it and the later checks still run.
                        foreach (string current in (String[])key.GetValue("PendingFileRenameOperations", "", RegistryValueOptions.None))
                        {
                            if (current.Trim() != string.Empty)
                            {
                                // Check if we have to ignore virtual printers
                                if (ignoreVirtPrinters)
                                {
                                    // The test runs on the lowercased line, so
                                    // "\??\C:\Windows\System32\spool\drivers\x.dll" is skipped
                                    // when ignoreVirtPrinters is set, whatever its original
                                    // casing.
                                    if (current.ToLower().Contains(@"c:\windows\system32\spool\") || current.ToLower().Contains(@"c:\programdata\epson"))
                                    {
                                        log4.Debug("Ignoring virtual printer file: " + current);
                                        continue;
                                    }
                                }

                                // Check if we have to ignore temp folders
                                if (ignoreTemp)
                                {
                                    // The same lowercase substring test is used.
                                    // "appdata\local\temp" has no drive letter, so it matches that
                                    // folder under any user profile.
                                    if (current.ToLower().Contains(@"c:\windows\systemtemp") || current.ToLower().Contains(@"appdata\local\temp") || current.ToLower().Contains(@"c:\windows\temp"))
                                    {
                                        log4.Debug("Ignoring temp folders: " + current);
                                        continue;
                                    }
                                }

                                // Check if we have to ignore the products
                                Boolean ignored = false;
                                if (ignoredDetectPaths.Count > 0)
                                {
                                    foreach (string currentIgnore in ignoredDetectPaths)
                                    {
                                        // Only the line is lowercased; the ignore entry is used as
                                        // stored, so an entry containing upper-case letters never
                                        // matches. The loop keeps running after a match, which
                                        // only logs again.
                                        if (current.ToLower().Contains(currentIgnore))
                                        {
                                            log4.Debug("ignored: " + current.ToLower());
                                            ignored = true;
                                        }
                                    }
                                }

                                if (!ignored)
                                {
                                    // Counts the pieces after the first "\??\" split.
                                    // "\??\C:\Temp\a.dll" splits into one piece (renameCount 0);
                                    // "!\??\C:\Temp\a.dll" splits into "!" and the path
                                    // (renameCount 1). A line with no marker also gives 0.
                                    int renameCount = current.Split(new string[] { @"\??\" }, System.StringSplitOptions.RemoveEmptyEntries).Length - 1;
                                    string tempChecker = string.Empty;

                                    //Check what kind of operation it is (rename or delete)
                                    if (renameCount < 1 && !alertDeletOps)
                                    {
                                        // Lines with renameCount 0 never set hasToReboot unless
                                        // alertDeletOps is set. Of those, system32 lines outside
                                        // \config\ are only looked up and logged, and all other
                                        // such lines are dropped without a log entry. With
                                        // alertDeletOps set, every line that gets past the ignore
                                        // checks takes the reboot branch.
                                        if (current.ToLower().Contains("windows") && current.ToLower().Contains(@"\system32\") && !current.ToLower().Contains(@"\config\"))
                                        {
                                            tempChecker = ProductDetect.checkRegistryEntryForProducts(current.ToLower());

                                            if (!string.IsNullOrEmpty(tempChecker) && !appList.Contains(tempChecker))
                                            {
                                                log4.Debug("Adding (DELETE-OPs): " + tempChecker);
                                                log4.Debug("Delete-Op, will be ignored");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any line reaching this branch forces a reboot verdict,
                                        // even when it cannot be attributed to a product and
                                        // ignoreUnknownProducts keeps it out of the list.
                                        hasToReboot = true;
                                        result.State = ResultState.Error;

                                        log4.Debug("Found line: " + current);

                                        // A non-empty product name is stored once, so appList
                                        // keeps first-seen order without duplicates.
                                        tempChecker = ProductDetect.checkRegistryEntryForProducts(current.ToLower());

                                        if (!string.IsNullOrEmpty(tempChecker))
                                        {
                                            // Check if we dont have this entry already
                                            if (!appList.Contains(tempChecker))
                                            {
                                                log4.Debug("Adding (RENAME-OPs): " + tempChecker);
                                                appList.Add(tempChecker);
                                            }
                                        }
                                        else
                                        {
                                            // Check if we want to detect apps that we do not recognize
                                            if (!ignoreUnknownProducts)
                                            {
                                                try
                                                {
                                                    // Only select PendingFileRenameOperations and eliminate the "\??\" like this: current.Substring(current.IndexOf(':') - 1);
                                                    // If the path contains only a "\" at the beginning (\\123\\123\\test.txt) a "System.ArgumentException: Ungültige Zeichen im Pfad." is thrown.
                                                    // At least x86 and x64 Apps must have a "C:\" at the beginning in the PendingFileRenameOperations...
                                                    int endOfPath = current.IndexOf(':');
                                                    // Takes the path from one character before the first
                                                    // colon. For "\??\C:\Temp\x.exe" the colon is at
                                                    // index 5, so Substring(4) gives "C:\Temp\x.exe". A
                                                    // line with no colon gives IndexOf -1, and
                                                    // Substring(-2) throws, which sends the line to
                                                    // unknownApps in the catch below.
                                                    string fileName = current.Substring(endOfPath - 1);
                                                    string extension = Path.GetExtension(fileName);

                                                    // GetVersionInfo throws when the file does not
                                                    // exist, which also ends in the unknownApps branch.
                                                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);

                                                    string productName = myFileVersionInfo.ProductName;
                                                    string FileInfoDescription = myFileVersionInfo.FileDescription;
                                                    string CompanyName = myFileVersionInfo.CompanyName;

                                                    //check if the detection of productname, fileversion and CompanyName failes
                                                    if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(FileInfoDescription) || string.IsNullOrEmpty(CompanyName))
                                                    {
                                                        // If any of the three fields is empty, the entry is
                                                        // named from the signing certificate subject
                                                        // instead. Building SignatureDetails for a file
                                                        // without an embedded signature throws, which again
                                                        // falls to the catch.
                                                        log4.Debug("Didn't get any file information, trying signature now");
                                                        //implentation of the signature checker
                                                        SignatureDetails sigDetails = new SignatureDetails(fileName);

                                                        StringBuilder temperoryAddition = new StringBuilder(fileName + ", signed by:  " + sigDetails.Subject);
                                                        log4.Debug("Adding unidentified product via signature (RENAME-OPs): " + temperoryAddition);
                                                        if (!appList.Contains(temperoryAddition.ToString().Trim()))
                                                        {
                                                            appList.Add(temperoryAddition.ToString().Trim());
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The entry has the form "product | description |
                                                        // company" and is trimmed before the duplicate test,
                                                        // so the same triple from several files is listed
                                                        // once.
                                                        StringBuilder temperoryAddition = new StringBuilder(productName + " | " + FileInfoDescription + " | " + CompanyName);
                                                        log4.Debug("Adding unidentified product via logic (RENAME-OPs): " + temperoryAddition);
                                                        if (!appList.Contains(temperoryAddition.ToString().Trim()))
                                                        {
                                                            appList.Add(temperoryAddition.ToString().Trim());
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    log4.Debug("Could not add " + current + " to the list: " + e.Message);
                                                    try
                                                    {
                                                        // Entries keep the full raw line with a prefix, so a
                                                        // line seen twice is stored once, and nothing more
                                                        // is added once five entries exist.
                                                        if (unknowAppsDetections > unknownApps.Count)
                                                        {
                                                            if (!unknownApps.Contains("Unrecognized App: " + current))
                                                            {
                                                                unknownApps.Add("Unrecognized App: " + current);
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        log4.Debug("Adding " + current + " impossible");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure inside the loop stops processing of the remaining lines but
                        // keeps appList and unknownApps as gathered so far.
                        log4.Error("RebootDetection, app operations", e);
                    }
                }

                // Special handling for Avira "rebootpending.txt"
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Avira\\Antivirus\\CONFIG\\rebootpending.txt")) && !appList.Contains("Avira AntiVir"))
                {
                    // A marker file under the common application data folder counts as a pending
                    // reboot by itself, even when the registry value is missing. The fixed label
                    // is not added again if a line already produced it.
                    hasToReboot = true;
                    result.State = ResultState.Error;
                    appList.Add("Avira AntiVir");
                }

                if (appList.Count > 0 || unknownApps.Count > 0)
                {
                    // unknownApps can only be non-empty when ignoreUnknownProducts is false, so
                    // the merge below adds its entries whenever there are any.
                    allApps.AppendLine("  Found apps that require a restart");
                    if (!ignoreUnknownProducts)
                    {
                        appList.AddRange(unknownApps);
                    }

                    if (appList.Count > 0)
                    {
                        // Any listed app forces the reboot verdict, even one that came only from
                        // an unrecognised line. Each app becomes a Warning "appList" entry, while
                        // the overall verdict is Error.
                        hasToReboot = true;
                    }

                    foreach (string current in appList)
                    {
                        ResultValue subReboot = new ResultValue(ResultState.Warning);

                        allApps.AppendLine("   --" + current);
                        subReboot.addValue("name", current);
                        result.addValue("appList", subReboot);
                    }
                }

                // These three keys are tested for existence only. Any of them sets the verdict
                // regardless of the pending-operation scan and the ignore options.
                key = Registry.LocalMachine.OpenSubKey(REBOOT_1);
                if (key != null)
                {
                    hasToReboot = true;
                }

                key = Registry.LocalMachine.OpenSubKey(REBOOT_3);
                if (key != null)
                {
                    hasToReboot = true;
                }

                key = Registry.LocalMachine.OpenSubKey(REBOOT_4);
                if (key != null)
                {
                    hasToReboot = true;
                }

                // hasToReboot gathers every source above. When it is set, the sub-value is Error
                // with reqUpd 1 and the "Third-Party" measurement is 1; otherwise the sub-value is
                // OK and the measurement is 0.
                if (hasToReboot)
                {
                    result.State = ResultState.Error;
                    thirdInfo = new ResultValue(ResultState.Error);
                    thirdInfo.addValue("reqUpd", 1);
                    oldMessage.AppendLine("--ERROR: Third party software requires an reboot");

                    // allApps is only filled when an app was listed. An empty builder means the
                    // reboot came from keys or from lines that were not listed, so no app list is
                    // printed.
                    if (allApps.ToString() != string.Empty)
                    {
                        oldMessage.AppendLine(allApps.ToString());
                    }

                    result.MeasurementValues.setValue("Third-Party", 1);
                }
                else
                {
                    thirdInfo = new ResultValue(ResultState.OK);
                    oldMessage.AppendLine("--OK: Third party software requires no reboot");
                    result.MeasurementValues.setValue("Third-Party", 0);
                }
                result.addValue("thirdInfo", thirdInfo);
            }
            catch (Exception)
            {
                //Nothing here...
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception)
                {
                    //Nothing here...
                }
            }
            // The same Result that came in is returned. If the body threw, no thirdInfo value is
            // added and oldMessage has no third-party verdict line.
            return result;
        }
        #endregion


    }
}
