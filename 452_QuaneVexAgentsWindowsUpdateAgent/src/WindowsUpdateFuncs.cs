/*
 * Runs a Windows Update health check on the local host and writes every finding into the Result
 * the caller passes in. The entry method asks a WindowsUpdateInfo helper for the last successful
 * install and for pending updates, then optionally checks the WUApiLib reboot flag, registry signs
 * of pending file renames and reboots, and the automatic-update registry settings. Each check
 * appends text to one shared summary builder and may set result.State to Error; no check sets it
 * back to OK, so the final state is the caller's starting state unless some check failed. At the
 * end the summary gets a BAD or OK header and becomes result.Message. The two private helpers only
 * read HKLM and return small nested result objects instead of writing to Result themselves.
 */
using System;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Windows;
using System.Net;
using System.Collections.Generic;
using WUApiLib;
using System.Text;
using Microsoft.Win32;


namespace QuaneVex.Agents.WindowsUpdateAgent
{
    /// <summary>
    /// Holds no per-call state: the fields are constants, a static logger and a string no method
    /// writes to, and every call builds its own summary and helper objects, so one instance can
    /// serve repeated checks.
    /// </summary>
    public class WindowsUpdateFuncs
    {
        /// <summary>
        /// HKLM key whose PendingFileRenameOperations value is parsed line by line in
        /// isThirdPartyUpdateRequired.
        /// </summary>
        private const string THIRD_PARTY_REBOOT = @"SYSTEM\CurrentControlSet\Control\Session Manager\";
        private const string WIN_REBOOT_OTHER = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        /// <summary>
        /// REBOOT_1 to REBOOT_4 are tested only for whether the key exists; their values are never
        /// read, and an existing key is enough to set RequireUpdate.
        /// </summary>
        private const string REBOOT_1 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce\DVDRebootSignal";
        private const string REBOOT_2 = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string REBOOT_3 = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress";
        private const string REBOOT_4 = @"SOFTWARE\Microsoft\ServerManager\CurrentRebootAttempts";

        private string sourceURL = "https://support.microsoft.com/en-en/help/13853/windows-lifecycle-fact-sheet";

        /// <summary>
        /// Static, so every instance logs through the same logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsUpdateAgent));

        /// <summary>
        /// Convenience overload that keeps the automatic-update configuration check on by
        /// forwarding true for checkAutoUpdateConfig; every other argument is passed through
        /// unchanged, including the same result instance.
        /// </summary>
        public Result getWindowsUpdateHealth(
            List<String> categoryIds, 
            int maxUpdatesAvailable, 
            bool extremeOutput, 
            bool thirdPartyMon, 
            bool windowsUpdateMon, 
            bool checkLastUpd, 
            String proxy, 
            String proxyUser, 
            String proxyPass, 
            int daysSinceLastUpdate, 
            bool useClusterAwareUpdates, 
            bool ignoreVirtPrinters, 
            Result result)
        {
            return getWindowsUpdateHealth(categoryIds, maxUpdatesAvailable, extremeOutput, thirdPartyMon, windowsUpdateMon, checkLastUpd, proxy, proxyUser, proxyPass, daysSinceLastUpdate, useClusterAwareUpdates, ignoreVirtPrinters, true, result);
        }
        /// <summary>
        /// Mutates and returns the passed-in result rather than a new one. categoryIds is handed to
        /// DetectUpdates and also decides whether driver updates count. An update search that finds
        /// updates fails the check when the number of relevant updates reaches maxUpdatesAvailable.
        /// daysSinceLastUpdate sets how old the last successful install may be. Any exception in
        /// the checks is caught here, so the caller always gets a result with a Message.
        /// </summary>
        public Result getWindowsUpdateHealth(
            List<String> categoryIds, 
            int maxUpdatesAvailable, 
            bool extremeOutput, 
            bool thirdPartyMon,
            bool windowsUpdateMon, 
            bool checkLastUpd, 
            String proxy, 
            String proxyUser, 
            String proxyPass, 
            int daysSinceLastUpdate, 
            bool useClusterAwareUpdates, 
            bool ignoreVirtPrinters, 
            bool checkAutoUpdateConfig, 
            Result result)
        {
            // Shared by all sub-checks; after the try block it is rebuilt with a header line in
            // front, so the order of appends here is the order the reader sees.
            StringBuilder summaryBuilder = new StringBuilder();

            try
            {
                //SERVERNAME
                String hostname = Dns.GetHostName();

                //SERVERLASTSUCCESSFULLDAY
                WindowsUpdateInfo windowsUpdateInfo = new WindowsUpdateInfo(hostname, proxy, proxyUser, proxyPass, useClusterAwareUpdates);
                
                // The last-update check has its own try, so a failure in lastSuccessfullUpdate is
                // only logged and the OS build and update search still run.
                if (checkLastUpd)
                {
                    try
                    {
                        DateTime lastSUccess = windowsUpdateInfo.lastSuccessfullUpdate();
                        // DateTime.MinValue is treated as "no date known": no lastUpd value is
                        // added and the state is left alone.
                        if (lastSUccess != DateTime.MinValue)
                        {
                            ResultValue lastSuccessValue = null;
                            // The cutoff is now minus daysSinceLastUpdate days and the comparison
                            // is strict. With a limit of 30 days, an install 45 days old lies
                            // before the cutoff and gives Error, while one 10 days old gives OK. A
                            // negative limit moves the cutoff into the future, so any past date
                            // errors.
                            if (lastSUccess < DateTime.Now.AddDays(-daysSinceLastUpdate))
                            {
                                lastSuccessValue = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                summaryBuilder.AppendLine("--ERROR: Last successfull update is from " + lastSUccess.ToString());
                            }
                            else
                            {
                                lastSuccessValue = new ResultValue(ResultState.OK);
                                summaryBuilder.AppendLine("--OK: Last successfull update is from " + lastSUccess.ToString());
                            }
                            summaryBuilder.AppendLine();


                            // date uses the current culture's default format; shortDate uses a
                            // fixed day.month.two-digit-year layout that does not depend on
                            // culture.
                            lastSuccessValue.addValue("date", lastSUccess.ToString());
                            lastSuccessValue.addValue("shortDate", lastSUccess.ToString("dd.MM.yy"));


                            result.addValue("lastUpd", lastSuccessValue);
                        }
                    }catch(Exception up)
                    {
                        log4.Error("Windows LastSuccess", up);
                    }
                }

                //OS BUILD SERVER
                String osBuild = OSTools.getOSBuild();
                // The OS build is reported only when non-empty, and as an Info value, so it never
                // changes result.State.
                if (!String.IsNullOrEmpty(osBuild))
                {
                    summaryBuilder.AppendLine("--INFO: OS build is " + osBuild);
                    ResultValue osInfoVal = new ResultValue(ResultState.Info);
                    osInfoVal.addValue("vers", osBuild);
                    result.addValue("versionInfo", osInfoVal);
                }

                // The resultCode of this search picks one of the three branches below: aborted,
                // failed, or succeeded with or without errors.
                UpdateResult updateResult = windowsUpdateInfo.DetectUpdates(categoryIds);
                // MeasurementValues is replaced on every call, before the branch, but only the
                // success branch sets a count on it; after an aborted or failed search it keeps
                // whatever state the constructor gives it.
                result.MeasurementValues = new MeasurementValues(maxUpdatesAvailable, QuaneVex.DataTypes.Enums.MeasurementUnit.NoUnit);

                log4.Debug("resultCode WindowsUpdate: " + updateResult.resultCode.ToString());
                // Building this debug text sits in a try with an empty catch, so a logging problem
                // cannot end the check.
                try
                {
                    log4.Debug(" Exception list: " + updateResult.exceptionList);
                }
                catch (Exception ex)
                {
                }

                log4.Debug("Updates found: " + updateResult.updateCount.ToString());
                


                //Total updates
                List<IUpdate2> winUpdatesPendetRebootVal = new List<IUpdate2>();

                // An aborted search is reported as a timeout: the state becomes Error and a
                // timeout value is added, and no update counting is done.
                if (updateResult.resultCode == OperationResultCode.orcAborted)
                {
                    summaryBuilder.AppendLine("--ERROR: Timeout occured, the search for updates took longer than 30 minutes. Please make sure that windows update is working properly.");
                    result.State = ResultState.Error;
                    result.addValue("timeout", new ResultValue(ResultState.Error));
                }
                else if (updateResult.resultCode != OperationResultCode.orcSucceeded
                    && updateResult.resultCode != OperationResultCode.orcSucceededWithErrors)
                {
                    result.State = ResultState.Error;
                    summaryBuilder.AppendLine("Could not connect to Windows Update service!");
                    summaryBuilder.AppendLine(updateResult.exceptionList);

                    ResultValue errOut = new ResultValue(ResultState.Error);
                    errOut.addValue("exceptionList", updateResult.exceptionList);
                    result.addValue("connError", errOut);
                }
                else
                {
                    // Even on success, any exception text from the search is attached as an Info
                    // value when it is non-empty, so it does not affect the state.
                    try
                    {
                        if (!String.IsNullOrEmpty(updateResult.exceptionList))
                        {
                            ResultValue debugVal = new ResultValue(ResultState.Info);
                            debugVal.addValue("exVal", updateResult.exceptionList);
                            result.addValue("debugExc", debugVal);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Stays 0 when the search finds nothing, and that 0 is what the measurement
                    // receives below.
                    int updatesNotInstalled = 0;
                    // With zero updates the threshold is never checked, so even
                    // maxUpdatesAvailable of 0 does not raise an error here.
                    if (updateResult.updateCount == 0)
                    {
                        summaryBuilder.AppendLine("No updates available");

                        result.addValue("noUpdates", new ResultValue(ResultState.OK));
                    }
                    else
                    {
                        StringBuilder strBuilder = new StringBuilder();
                        int countIsInstalled = 0;
                        int countIsHidden = 0;
                        int countDriverNotFiltered = 0;
                        int countUpdatesNotInstalled = 0;
                        // The reported count, not the list length, is the base of the subtraction
                        // after the loop, so the pending figure depends on the two agreeing.
                        int maxUpdateCount = updateResult.updateCount;

                        //Rufe anforderungen ab...
                        List<ResultValue> updateList = new List<ResultValue>();
                        // The order of the tests decides the bucket: the driver test comes first,
                        // then installed, then hidden, and anything else counts as relevant. So an
                        // installed driver that is filtered out is counted only as a driver and
                        // never enters the reboot list.
                        foreach (IUpdate2 update in updateResult.updateList)
                        {

                            // Drivers count only when categoryIds contains this fixed id string;
                            // otherwise they are skipped and subtracted from the total. A null
                            // categoryIds throws here when a driver appears, and the outer catch
                            // turns that into the unknown-error result.
                            if (update.Type == UpdateType.utDriver && !categoryIds.Contains("ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0"))
                            {
                                log4.Debug(update.Identity.UpdateID + " driver");
                                countDriverNotFiltered++;
                                continue;
                            }
                            else if (update.IsInstalled)
                            {
                                // Installed updates that still need a reboot are kept for the
                                // Windows Update reboot section, which lists their titles.
                                if (update.RebootRequired)
                                {
                                    winUpdatesPendetRebootVal.Add(update);
                                }
                                log4.Debug(update.Identity.UpdateID + " isInstalled");
                                countIsInstalled++;
                                continue;
                            }
                            else if (update.IsHidden)
                            {
                                log4.Debug(update.Identity.UpdateID + " isHidden");
                                countIsHidden++;
                                continue;
                            }
                            else
                            {
                                // Only the first 20 relevant updates get a detail value and a
                                // summary line. The count of pending updates is still right beyond
                                // 20, because it is worked out by subtraction after the loop and
                                // not from this counter.
                                log4.Debug(update.Identity.UpdateID + " relevant");
                                //Erstelle Update anforderung (total max 20)
                                if (countUpdatesNotInstalled < 20)
                                {
                                    // Each relevant update is an Error item, because it is
                                    // installable but not installed.
                                    ResultValue val = new ResultValue(ResultState.Error);
                                    val.addValue("updateTitle", update.Title);
                                    val.addValue("updateType", update.Type.ToString());

                                    // In extreme mode the description goes into the summary and
                                    // the item, and the item is also added to the result directly
                                    // under updateDetailInf, as well as going into the items list.
                                    if (extremeOutput)
                                    {
                                        strBuilder.AppendLine(String.Format("Title: {0} Type: {1} Description: {2}", update.Title, update.Type, update.Description));
                                        val.addValue("Desc",update.Description);
                                        result.addValue("updateDetailInf", val);
                                    }
                                    else
                                    {
                                        strBuilder.AppendLine("Title: " + update.Title);
                                    }

                                    updateList.Add(val);
                                    countUpdatesNotInstalled++;
                                }
                                continue;
                            }
                        }
                        // Pending updates are found by elimination. With 12 reported, 3 installed,
                        // 1 hidden and 2 filtered drivers, the result is 12 - 3 - 1 - 2 = 6.
                        updatesNotInstalled = maxUpdateCount - countIsInstalled - countIsHidden - countDriverNotFiltered ;

                        log4.Debug(String.Format("updatesNotInstalled = {0} - {1} - {2} - {3} = {4}", maxUpdateCount, countIsInstalled, countIsHidden, countDriverNotFiltered, updatesNotInstalled));
                      
                        ResultValue updateOvVal = null;
                        // The threshold includes its own value: with maxUpdatesAvailable 5, five
                        // pending updates give Error and four give OK.
                        if (updatesNotInstalled >= maxUpdatesAvailable)
                        {
                            result.State = ResultState.Error;
                            summaryBuilder.AppendLine(String.Format("There are too much critical updates not installed ( {0} )", updatesNotInstalled));
                            updateOvVal = new ResultValue(ResultState.Error);
                        }else
                        {
                            updateOvVal = new ResultValue(ResultState.OK);
                            summaryBuilder.AppendLine(String.Format("There are {0} updates available (but limit of {1} is not yet reached)", updatesNotInstalled, maxUpdatesAvailable));
                        }

                        updateOvVal.addValue("count", updatesNotInstalled);
                        // One addValue call per collected item, all under the key items, so there
                        // are at most 20 of them because of the cap in the loop.
                        updateList.ForEach(item => updateOvVal.addValue("items", item));
                        result.addValue("updateOV", updateOvVal);

                        summaryBuilder.AppendLine("Updates not installed are" + Environment.NewLine + strBuilder.ToString());
                    }
                    // Set for both the zero and the non-zero update cases, but only when the
                    // search succeeded.
                    result.MeasurementValues.setValue("Critical Update Count reached", updatesNotInstalled);

                    //Some updates failed check the exception detai list
                    try
                    {
                        // A search that succeeded with errors still had its updates counted above;
                        // here its error text is added as an Info value and a summary block,
                        // without changing the state.
                        if (updateResult.resultCode == OperationResultCode.orcSucceededWithErrors)
                        {
                            summaryBuilder.AppendLine(" ");
                            summaryBuilder.AppendLine("Some update related errors were found");
                            summaryBuilder.AppendLine("------------------------------------------");
                            summaryBuilder.AppendLine(updateResult.exceptionList);
                            summaryBuilder.AppendLine("Please check the WindowsUpdate.log in the windows directory for more information");

                            ResultValue additUpdateInfo = new ResultValue(ResultState.Info);
                            additUpdateInfo.addValue("exceptionList", updateResult.exceptionList);
                            result.addValue("addUpdInfo", additUpdateInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                //Windows Update Required Reboot
                if (windowsUpdateMon)
                {
                    // Uses the WUApiLib SystemInformation reboot flag, which does not depend on
                    // the search. It runs even after a failed search, in which case the pending
                    // list is empty and rebootCnt is 0.
                    summaryBuilder.AppendLine();
                    var sysInfo = new WUApiLib.SystemInformation();
                    if (sysInfo.RebootRequired)
                    {
                        result.State = ResultState.Error;
                        summaryBuilder.AppendLine("ERROR: Windows Update requires an reboot");


                        ResultValue winUpdRebootVal = new ResultValue(ResultState.Error);
                        // rebootCnt is the full number of installed updates waiting for a reboot,
                        // not the number listed below.
                        winUpdRebootVal.addValue("rebootCnt", winUpdatesPendetRebootVal.Count);

                        List<ResultValue> listResult = new List<ResultValue>();
                        if (winUpdatesPendetRebootVal.Count > 0)
                        {
                            summaryBuilder.AppendLine("----" + winUpdatesPendetRebootVal.Count + " updates are installed but waiting for an reboot!");
                            // Titles are capped twice: up to 15 go into result items and the first
                            // 10 also into the summary. With 18 pending updates, rebootCnt and the
                            // summary line say 18, 15 items are attached and 10 titles are
                            // printed.
                            int counter = 0;
                            foreach (IUpdate2 up in winUpdatesPendetRebootVal)
                            {
                                if (counter < 15)
                                {
                                    ResultValue val = new ResultValue(ResultState.Info);
                                    val.addValue("updateTitle", up.Title);

                                    if (counter < 10)
                                    {
                                        summaryBuilder.AppendLine("Title: " + up.Title);
                                    }

                                    listResult.Add(val);
                                }
                                counter++;
                            }
                        }
                        listResult.ForEach(item => winUpdRebootVal.addValue("items", item));
                        result.addValue("winRebootYes", winUpdRebootVal);

                        summaryBuilder.AppendLine();
                    }
                    else
                    {
                        summaryBuilder.AppendLine("OK: Windows Update requires no reboot");

                        result.addValue("winRebootNo", new ResultValue(ResultState.OK));
                    }
                }

                //Third Party updates
                if (thirdPartyMon)
                {
                    // The helper swallows its own exceptions, so this call returns a result even
                    // when registry access fails part way.
                    var updateThirdParty = isThirdPartyUpdateRequired(ignoreVirtPrinters);
                    StringBuilder strBuilderThird = new StringBuilder();
                    // RequireUpdate can come from matching rename entries or from any of the four
                    // reboot keys, so an Error here may come with an empty app list.
                    if (updateThirdParty.RequireUpdate)
                    {
                        result.State = ResultState.Error;
                        strBuilderThird.AppendLine("ERROR: Third Party software requires an reboot");

                        result.addValue("thirdRebootYes", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        strBuilderThird.AppendLine("OK: Third Party software requires no reboot");
                        result.addValue("thirdRebootNo", new ResultValue(ResultState.OK));
                    }

                    // Names are added only in the same step that sets RequireUpdate, so a
                    // non-empty list always comes with the Error above. Each name becomes its own
                    // Error value under applist; these values do not set result.State themselves.
                    if (updateThirdParty.Apps.Count > 0)
                    {
                        strBuilderThird.AppendLine("  Found apps that require a restart");
                        foreach (String app in updateThirdParty.Apps)
                        {
                            ResultValue appResVal = new ResultValue(ResultState.Error);
                            strBuilderThird.AppendLine("   --" + app);
                            appResVal.addValue("name", app);
                            result.addValue("applist", appResVal);
                        }
                    }

                    summaryBuilder.AppendLine(strBuilderThird.ToString());
                }

                // Windows Update Automatic Configuration Check
                if (checkAutoUpdateConfig)
                {
                    summaryBuilder.AppendLine();
                    // Only a not-configured outcome writes anything beyond a blank line; a
                    // configured system adds no text and no value.
                    var autoUpdateConfigResult = getAutoUpdateConfiguration();

                    if (!autoUpdateConfigResult.IsConfigured)
                    {
                        summaryBuilder.AppendLine();
                        summaryBuilder.AppendLine("Windows Update - Automatic Update Configuration");
                        summaryBuilder.AppendLine("---------------------------------------------------");
                        result.State = ResultState.Error;
                        summaryBuilder.AppendLine("ERROR: Windows Update automatic updates are not properly configured");
                        ResultValue configVal = new ResultValue(ResultState.Error);
                        configVal.addValue("configStatus", autoUpdateConfigResult.ConfigStatus);
                        // AUOption is -1 when the helper failed, 0 when it fell back to defaults,
                        // and otherwise the raw registry value.
                        configVal.addValue("auOption", autoUpdateConfigResult.AUOption);
                        result.addValue("autoUpdateNotConfigured", configVal);
                    }
                }
            }
            catch (OutOfMemoryException nmem)
            {
                // Out-of-memory is caught before the general handler, because a more specific
                // catch must come first; its message is kept in a value. Summary lines written
                // before the failure stay in place.
                log4.Error("Windows Update Agent, getWindowsHealth, memory", nmem);
                result.State = ResultState.Error;
                summaryBuilder.AppendLine("--ERROR: Not enough memory to start Windows Update");
                ResultValue blaVal = new ResultValue(ResultState.Error);
                blaVal.addValue("message", nmem.Message);
                result.addValue("notEnoughMemoryErr", blaVal);
            }
            catch (Exception ex)
            {
                // Any other exception from the try block skips the remaining checks; the findings
                // gathered up to that point stay in the summary and the result.
                log4.Error("Windows Update Agent, getWindowsHealth", ex);
                result.State = ResultState.Error;
                summaryBuilder.AppendLine("--ERROR: An unknown error has occured during the execution of our Windows Update check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // The header depends only on the final state; any state other than OK, including one
            // the caller set beforehand, gives the BAD header.
            if (result.State != ResultState.OK)
            {
                summaryBuilder = new StringBuilder("Windows Update Health BAD" + Environment.NewLine + summaryBuilder.ToString());
            }
            else
            {
                summaryBuilder = new StringBuilder("Windows Update Health OK" + Environment.NewLine + summaryBuilder.ToString());
            }
            // Replaces any Message the caller had set on result.
            result.Message = summaryBuilder.ToString();

            return result;
        }

        #region Automatic Update Configuration Check

        /// <summary>
        /// Result class for automatic update configuration check
        /// </summary>
        internal class AutoUpdateConfigResult
        {
            /// <summary>
            /// True only when AUOptions is 4 or when neither registry location gives a value; the
            /// caller treats false as an error.
            /// </summary>
            public bool IsConfigured { get; set; }
            public string ConfigStatus { get; set; }
            /// <summary>
            /// -1 until something is read, and it stays -1 on the error path because the assignment
            /// comes only after a successful conversion.
            /// </summary>
            public int AUOption { get; set; }
        }

        /// <summary>
        /// Check Windows Automatic Update configuration
        /// This checks both if automatic updates are completely disabled
        /// and if the AUOptions registry value is set correctly
        /// </summary>
        /// <returns>AutoUpdateConfigResult with configuration status</returns>
        private AutoUpdateConfigResult getAutoUpdateConfiguration()
        {
            // These defaults make any failure before the first assignment report "not configured",
            // which the caller flags as an error.
            var result = new AutoUpdateConfigResult();
            result.IsConfigured = false;
            result.ConfigStatus = "Unknown";
            result.AUOption = -1;

            try
            {
                // First check the policy registry key (GPO configuration)
                RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
                // The policy key takes precedence. Reading falls through to the normal key when
                // the policy key is missing, or when it has no AUOptions and NoAutoUpdate is
                // missing or not 1.
                if (policyKey != null)
                {
                    // Check if automatic updates are disabled by policy
                    object noAutoUpdateObj = policyKey.GetValue("NoAutoUpdate");
                    if (noAutoUpdateObj != null)
                    {
                        // Convert.ToInt32 handles DWORD values; a string value that is not a
                        // number throws, and the catch below records the error text.
                        int noAutoUpdate = Convert.ToInt32(noAutoUpdateObj);
                        if (noAutoUpdate == 1)
                        {
                            result.ConfigStatus = "Automatic updates disabled by policy";
                            result.AUOption = 1; // Corresponds to "Disabled" in AUOptions
                            return result; // This is not configured correctly
                        }
                    }

                    // Check AUOptions value
                    object auOptionsObj = policyKey.GetValue("AUOptions");
                    if (auOptionsObj != null)
                    {
                        // Under policy, the value 1 gets the generic "option" text and not a
                        // "disabled" text; the disabled case is handled only through NoAutoUpdate
                        // above.
                        int auOptions = Convert.ToInt32(auOptionsObj);
                        result.AUOption = auOptions;

                        // AUOptions values:
                        // 4 - Download and install automatically (recommended)
                        // 3 - Notify for download and install
                        // 2 - Notify but do not download or install
                        // 1 - Automatic updates are disabled

                        if (auOptions == 4)
                        {
                            // Only 4 counts as configured; 3, 2 and other values are reported but
                            // leave IsConfigured false, so the caller adds
                            // autoUpdateNotConfigured.
                            result.IsConfigured = true;
                            result.ConfigStatus = "Automatic updates enabled (auto download and install)";
                        }
                        else if (auOptions == 3)
                        {
                            result.ConfigStatus = "Automatic updates enabled (auto download, notify for install)";
                        }
                        else if (auOptions == 2)
                        {
                            result.ConfigStatus = "Automatic updates set to notify only (not automatic)";
                        }
                        else
                        {
                            result.ConfigStatus = "Automatic updates configured with option " + auOptions;
                        }

                        // Returns as soon as the policy AUOptions is found, so the normal key is
                        // never read in that case.
                        return result;
                    }
                }

                // If no policy setting, check normal registry key
                RegistryKey auKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update");
                // Same mapping as the policy branch, plus its own text for 1.
                if (auKey != null)
                {
                    // Check AUOptions value
                    object auOptionsObj = auKey.GetValue("AUOptions");
                    if (auOptionsObj != null)
                    {
                        int auOptions = Convert.ToInt32(auOptionsObj);
                        result.AUOption = auOptions;

                        if (auOptions == 4)
                        {
                            result.IsConfigured = true;
                            result.ConfigStatus = "Automatic updates enabled (auto download and install)";
                        }
                        else if (auOptions == 3)
                        {
                            result.ConfigStatus = "Automatic updates enabled (auto download, notify for install)";
                        }
                        else if (auOptions == 2)
                        {
                            result.ConfigStatus = "Automatic updates set to notify only (not automatic)";
                        }
                        else if (auOptions == 1)
                        {
                            result.ConfigStatus = "Automatic updates disabled";
                        }
                        else
                        {
                            result.ConfigStatus = "Automatic updates configured with option " + auOptions;
                        }

                        return result;
                    }
                }

                // If we've reached here, no explicit configuration was found
                // Many Windows systems are configured with default settings which means auto updates are enabled
                result.IsConfigured = true;
                // Reached only when neither location gives AUOptions and policy did not disable
                // updates; reported as configured with option 0.
                result.ConfigStatus = "Using default Windows Update service settings";
                result.AUOption = 0; // Default
            }
            catch (Exception ex)
            {
                log4.Error("Failed to check automatic update configuration", ex);
                // IsConfigured stays false, so a registry read error shows up to the caller as a
                // not-configured Error, with the exception text as its status.
                result.ConfigStatus = "Error checking configuration: " + ex.Message;
            }

            return result;
        }

        #endregion
        #region Neustart ausstehend

        /// <summary>
        /// Apps starts as an empty list, so callers can read Count without a null check even when
        /// no rename entries exist.
        /// </summary>
        internal class ThirdPartyRebootResult
        {
            private List<string> apps = new List<string>();
            private bool requireUpdate;

            public bool RequireUpdate
            {
                get
                {
                    return requireUpdate;
                }
                set
                {
                    this.requireUpdate = value;
                }
            }

            public List<String> Apps
            {
                get
                {
                    return apps;
                }
                set
                {
                    this.apps = value;
                }
            }
        }

        /// <summary>
        /// Scans PendingFileRenameOperations. Each line that passes the heuristic sets
        /// RequireUpdate and is matched by substring against a fixed set of app labels. After that,
        /// any of four reboot keys that exists also sets the flag. Exceptions are swallowed and the
        /// partial result is returned.
        /// </summary>
        private ThirdPartyRebootResult isThirdPartyUpdateRequired(bool ignoreVirtPrinters)
        {
            RegistryKey rk = null;
            ThirdPartyRebootResult result = new ThirdPartyRebootResult();
            try
            {
                rk = Registry.LocalMachine.OpenSubKey(THIRD_PARTY_REBOOT);
                if (rk != null)
                {
                    // Checks the value names first, so a missing rename value just skips the
                    // parsing instead of throwing.
                    var names = new List<string>(rk.GetValueNames());
                    if (names.Contains("PendingFileRenameOperations"))
                    {
                        result.Apps = new List<string>();
                        try
                        {
                            // The cast needs the value to be a multi-string. Any other type
                            // throws, the empty inner catch keeps the apps found so far, and the
                            // reboot key checks below still run.
                            foreach (String line in (String[])rk.GetValue("PendingFileRenameOperations", "", RegistryValueOptions.None))
                            {
                                // Splitting on the \??\ prefix counts how often it appears.
                                // "\??\C:\a" gives two parts, which is one occurrence and not
                                // enough; a line with the prefix twice gives three parts and
                                // passes. A line also passes when it is a path under windows and
                                // system32 that does not contain \config\, in any letter case.
                                var locked = line.Split(new String[] { "\\??\\" }, StringSplitOptions.None);
                                if (locked.Length - 1 > 1 || (line.ToLower().Contains("windows") && line.ToLower().Contains(@"\system32\") && !line.ToLower().Contains(@"\config\")))
                                // >1 weil immer ein "" enthalten ist
                                {
                                    // The flag is set before the blank-line and printer filters,
                                    // so lines skipped by those filters still mark a reboot as
                                    // needed; ignoreVirtPrinters only changes the app list.
                                    result.RequireUpdate = true;

                                    // Blank entries add no app name.
                                    if (line.Trim() == String.Empty)
                                    {
                                        continue;
                                    }

                                    //Falls virtuelle Printer ignoriert werden
                                    if (ignoreVirtPrinters)
                                    {
                                        //filter out for defect virtual printer configurations
                                        if (line.ToLower().Contains(".bud") || line.ToLower().Contains(".gpd"))
                                        {
                                            // Ignoring needs a .bud or .gpd name and this exact
                                            // spool path on drive C; the same files on another
                                            // drive are still listed.
                                            if (line.ToLower().Contains(@"c:\windows\system32\spool\"))
                                            {
                                                log4.Debug("Ignoring virtual printer file: " + line);
                                                continue;
                                            }
                                        }
                                    }


                                    // The line is lowercased once and matched by substring, so one
                                    // line can add several labels: a path containing spool\drivers
                                    // adds both "Printer related" and "Printer Driver related".
                                    // Each Contains guard keeps every label in the list at most
                                    // once.
                                    String toLock = line.ToLower();
                                    if (toLock.Contains("\\spool\\") && !result.Apps.Contains("Printer related"))
                                    {
                                        result.Apps.Add("Printer related");
                                    }

                                    if (toLock.Contains("chrome") && !result.Apps.Contains("Chrome"))
                                    {
                                        result.Apps.Add("Chrome");
                                    }

                                    if (toLock.Contains("adobe") && !result.Apps.Contains("Adobe"))
                                    {
                                        result.Apps.Add("Adobe");
                                    }

                                    if (toLock.Contains("quicktime") && !result.Apps.Contains("Quicktime"))
                                    {
                                        result.Apps.Add("Quicktime");
                                    }

                                    if (toLock.Contains("java") && !result.Apps.Contains("Java"))
                                    {
                                        result.Apps.Add("Java");
                                    }

                                    if (toLock.Contains("flash") && !result.Apps.Contains("Flash"))
                                    {
                                        result.Apps.Add("Flash");
                                    }

                                    // Either of two substrings maps to the same label, and it is
                                    // added only once.
                                    if (toLock.Contains("mozilla") || toLock.Contains("firefox"))
                                    {
                                        if (!result.Apps.Contains("Mozilla component (firefox,thunderbird,etc)"))
                                        {
                                            result.Apps.Add("Mozilla component (firefox,thunderbird,etc)");
                                        }
                                    }

                                    if (toLock.Contains("opera") && !result.Apps.Contains("Opera"))
                                    {
                                        result.Apps.Add("Opera");
                                    }

                                    if (toLock.Contains("internet explorer") && !result.Apps.Contains("Internet Explorer"))
                                    {
                                        result.Apps.Add("Internet Explorer");
                                    }

                                    if (toLock.Contains("avira") && !result.Apps.Contains("Avira Product"))
                                    {
                                        result.Apps.Add("Avira Product");
                                    }

                                    if (toLock.Contains("gdata") && !result.Apps.Contains("GDATA Product"))
                                    {
                                        result.Apps.Add("GDATA Product");
                                    }

                                    if (toLock.Contains("kaspersky") && !result.Apps.Contains("Kasperksy Product"))
                                    {
                                        result.Apps.Add("Kasperksy Product");
                                    }

                                    // Two separate file-name fragments map to one label, different
                                    // from the broader vendor label above; one line can add both.
                                    if (toLock.Contains(@"klupd_klif_kimul") || toLock.Contains(@"kimul64.drv"))
                                    {
                                        if (!result.Apps.Contains("Kaspersky Anti-Virus"))
                                        {
                                            result.Apps.Add("Kaspersky Anti-Virus");
                                        }
                                    }

                                    if (toLock.Contains("eset") && !result.Apps.Contains("ESET Product"))
                                    {
                                        result.Apps.Add("ESET Product");
                                    }

                                    if (toLock.Contains("avast") && !result.Apps.Contains("Avast Product"))
                                    {
                                        result.Apps.Add("Avast Product");
                                    }

                                    if (toLock.Contains("norton") && !result.Apps.Contains("Norton Product"))
                                    {
                                        result.Apps.Add("Norton Product");
                                    }

                                    if (toLock.Contains("symantec") && !result.Apps.Contains("Symantec Product"))
                                    {
                                        result.Apps.Add("Symantec Product");
                                    }

                                    if (toLock.Contains("teamviewer") && !result.Apps.Contains("Teamviewer"))
                                    {
                                        result.Apps.Add("Teamviewer");
                                    }

                                    // These two checks match path fragments that include a
                                    // backslash, so the folder layout has to match and not just
                                    // the vendor name.
                                    if (toLock.Contains(@"trend micro\officescan client") && !result.Apps.Contains("Trend Micro OfficeScan"))
                                    {
                                        result.Apps.Add("Trend Micro OfficeScan");
                                    }

                                    if (toLock.Contains(@"trend micro\security agent") && !result.Apps.Contains("Trend Micro Security Agent"))
                                    {
                                        result.Apps.Add("Trend Micro Security Agent");
                                    }

                                    if (toLock.Contains("f-secure") && !result.Apps.Contains("F-Secure"))
                                    {
                                        result.Apps.Add("F-Secure");
                                    }

                                    if (toLock.Contains("epson standardbusinessprinters") && !result.Apps.Contains("Epson Printer"))
                                    {
                                        result.Apps.Add("Epson Printer");
                                    }

                                    if (toLock.Contains(@"spool\drivers") && !result.Apps.Contains("Printer Driver related"))
                                    {
                                        result.Apps.Add("Printer Driver related");
                                    }

                                    if (toLock.Contains("hpmpm081") && !result.Apps.Contains("HP Laserjet"))
                                    {
                                        result.Apps.Add("HP Laserjet");
                                    }

                                    if (toLock.Contains("solrovioautologonprovider") && !result.Apps.Contains("Solrovio Management Suite"))
                                    {
                                        result.Apps.Add("Solrovio Management Suite");
                                    }

                                    if (toLock.ToLower().Contains("appcompat\\programs\\amcache") && !result.Apps.Contains("Windows Installer"))
                                    {
                                        result.Apps.Add("Windows Installer");
                                    }

                                    if (toLock.ToLower().Contains("virtualdrive") && !result.Apps.Contains("SolarWinds Backup Virtual Drive"))
                                    {
                                        result.Apps.Add("SolarWinds Backup Virtual Drive");
                                    }

                                    if (toLock.ToLower().Contains(@"avg\overseer") && !result.Apps.Contains("AVG Overseer"))
                                    {
                                        result.Apps.Add("AVG Overseer");
                                    }

                                    if (toLock.ToLower().Contains(@"avg\antivirus") && !result.Apps.Contains("AVG Antivirus"))
                                    {
                                        result.Apps.Add("AVG Antivirus");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }

                // These four checks run even when the session manager key was missing or its
                // parsing failed. Each key's existence only ever sets the flag and never clears
                // it.
                rk = Registry.LocalMachine.OpenSubKey(REBOOT_1);
                if (rk != null)
                {
                    result.RequireUpdate = true;
                }

                rk = Registry.LocalMachine.OpenSubKey(REBOOT_2);
                if (rk != null)
                {
                    result.RequireUpdate = true;
                }

                rk = Registry.LocalMachine.OpenSubKey(REBOOT_3);
                if (rk != null)
                {
                    result.RequireUpdate = true;
                }


                rk = Registry.LocalMachine.OpenSubKey(REBOOT_4);
                if (rk != null)
                {
                    result.RequireUpdate = true;
                }
            }
            catch (Exception ex)
            {
            }

            // If opening a key throws, the remaining key checks are skipped and whatever was
            // collected so far is returned.
            return result;
        }

        #endregion
    }
}
