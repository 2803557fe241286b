/*
 * Runs a Windows Defender health check and, unless in read-only mode, first pushes the wanted
 * settings to Defender, then fills a Result and a plain-text report. The main overload parses the
 * remote lists, checks that the Defender API is usable and starts the WinDefend service if needed.
 * Outside read-only mode it then applies component toggles, exclusion rules, folder-access lists
 * and a scan task. It then reads product info and grades update age, module states, tamper
 * protection, services, infections and blocked apps. Each failing check sets result.State to ERROR
 * and adds a keyed ResultValue, while one StringBuilder collects the report that becomes
 * result.Message at the end, even after an unexpected exception; a separate method returns recent
 * blocked apps keyed by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;

using log4net;

using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.Windows;

using QuaneVex.Client.MAV;
using QuaneVex.Client.MAV.Defender;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;

using QuaneVex.Utilities;

namespace QuaneVex.Agents.ManagedWindowsDefenderAgent
{
    /// <summary>
    /// Holds no state apart from the shared logger: each call creates its own
    /// ManagedWindowsDefender, so nothing is carried from one check to the next.
    /// </summary>
    public class ManagedDefenderFuncs
    {
        /// <summary>
        /// Shared by all instances; every message here is written at Debug level, so the failures
        /// swallowed below only show up when Debug logging is enabled for this logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedWindowsDefenderAgent));

        /// <summary>
        /// Convenience overload that passes 0 for daysHandledAlert, which turns off the age-based
        /// alert on handled infections; every other argument is forwarded unchanged and the same
        /// result object is returned.
        /// </summary>
        public Result checkManagedWindowsDefenderInfo(int daysPattern, bool realTimeGuardEnabled, bool mailGuardEnabled, bool cloudGuardEnabled, bool puaEnabled, bool ransomwareEnabled, bool alertTamperProtection, string scanStartTimeRAW, string scanOnDaysRAW, string scanModeRAW, bool scanStartMissingScan, string whitelistedFilesRAW, string whitelistedProcessesRAW, string whitelistedRansomAppsRAW, string protectedRansomFoldersRAW, string alertBlockedApps, string ignoreListBlockedAppsRAW, bool isReadOnly, Result result)
        {
            return checkManagedWindowsDefenderInfo(daysPattern, realTimeGuardEnabled, mailGuardEnabled, cloudGuardEnabled, puaEnabled, ransomwareEnabled, alertTamperProtection, scanStartTimeRAW, scanOnDaysRAW, scanModeRAW, scanStartMissingScan, whitelistedFilesRAW, whitelistedProcessesRAW, whitelistedRansomAppsRAW, protectedRansomFoldersRAW, alertBlockedApps, ignoreListBlockedAppsRAW, isReadOnly, 0, result);
        }

        /// <summary>
        /// Applies settings when isReadOnly is false and then checks them, writing structured
        /// values into result and a text report into result.Message. The boolean flags give the
        /// wanted state of each module; the RAW strings carry remote lists, scan settings and the
        /// blocked-app window. The detailed checks only run if result is still INFORMATION after
        /// the support checks, so the caller has to pass a result in that state. result is changed
        /// in place and also returned.
        /// </summary>
        public Result checkManagedWindowsDefenderInfo(int daysPattern, bool realTimeGuardEnabled, bool mailGuardEnabled, bool cloudGuardEnabled, bool puaEnabled, bool ransomwareEnabled, bool alertTamperProtection, string scanStartTimeRAW, string scanOnDaysRAW, string scanModeRAW, bool scanStartMissingScan, string whitelistedFilesRAW, string whitelistedProcessesRAW, string whitelistedRansomAppsRAW, string protectedRansomFoldersRAW, string alertBlockedApps, string ignoreListBlockedAppsRAW, bool isReadOnly, int daysHandledAlert, Result result)
        {
            // Created outside the try so that the header and any lines written before an exception
            // still reach result.Message at the end.
            StringBuilder strB = new StringBuilder();

            // Only the header text depends on the mode here; the real split between changing and
            // checking is the isReadOnly block further down.
            if (isReadOnly)
            {
                strB.AppendLine("Windows Defender Overview");
            }
            else
            {
                strB.AppendLine("Managed Windows Defender Overview");
            }

            strB.AppendLine("--------------------------------------------------------");

            try
            {
                // All five lists are parsed before any Defender call, so a parse exception jumps
                // straight to the outer catch and nothing is changed on the machine.
                List<String> whitelistedFilesList = OCCRemoteListParser.parseRemoteList(whitelistedFilesRAW);
                List<String> whitelistedProcsList = OCCRemoteListParser.parseRemoteList(whitelistedProcessesRAW);
                List<String> whitelistedRansomAppsList = OCCRemoteListParser.parseRemoteList(whitelistedRansomAppsRAW);
                List<String> protectedRansomFoldersList = OCCRemoteListParser.parseRemoteList(protectedRansomFoldersRAW);
                List<String> ignoreBlockedAppRansList = OCCRemoteListParser.parseRemoteList(ignoreListBlockedAppsRAW);

                // The helper adds entries to whitelistedRansomAppsList in place; its return value
                // is not needed. In read-only mode the list stays as parsed, and it is only used
                // later when ransomware protection is wanted.
                if(!isReadOnly)
                {
                    //Since Defender 4.18 the Defender engines itself need to be whitelisted
                    addQuaneVexProcsToRansomExceptionList(whitelistedRansomAppsList);
                }

                // One instance serves the support checks, every setting change and all later reads
                // during this call.
                ManagedWindowsDefender manDef = new ManagedWindowsDefender();

                // The two support checks exclude each other: only the first failing one is
                // reported, and either failure leaves result at ERROR so the whole block below is
                // skipped.
                if (!manDef.isProductSupported())
                {
                    result.State = ResultState.ERROR;
                    result.addValue("OSnotSupp", new ResultValue(ResultState.ERROR));
                    strB.AppendLine("--ERROR: Windows Defender API is not supported on the given OS. Please use at least Windows 8 or Windows Server 2016. On Windows Server 2012 only core installations are supported!");
                }
                else if (!manDef.isProductAPIInstalled())
                {
                    result.State = ResultState.ERROR;
                    result.addValue("noWmi", new ResultValue(ResultState.ERROR));
                    strB.AppendLine("--ERROR: Windows Defender API could not be found! Please make sure the product is installed or the OS is supported!");
                }

                // Gate for the rest of the check; it relies on result having arrived in
                // INFORMATION state, so a caller passing any other state gets a report with just
                // the header and separator line.
                if (result.State == ResultState.INFORMATION)
                {
                    //Start defender service if stopped
                    try
                    {
                        // Runs in read-only mode too. ServiceController.Start only requests the
                        // start and does not wait for Running, so the product info read right
                        // after may still come from a service that is starting. Any failure here
                        // is logged and the check goes on.
                        ServiceController controller = new ServiceController("WinDefend");
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            controller.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Defender service restart error", ex);
                    }
                    // First snapshot of Defender state; in change mode it may be replaced after
                    // the toggles or after the wait for a missing update date.
                    DefenderProductInfo prodInfo = manDef.getProductInfo();

                    // A disabled product ends the check with only this error: no settings are
                    // pushed and no module, service, infection or blocked-app section is written.
                    if (!prodInfo.isEnabled)
                    {
                        result.State = ResultState.ERROR;
                        result.addValue("defenderOff", new ResultValue(ResultState.ERROR));
                        strB.AppendLine("---ERROR: Windows Defender is not enabled! Please enable manually or via group policy.");
                    }
                    else
                    {
                        //If true, change something
                        //-----------Review modules
                        bool doUpdate = false;

                        // Set whenever a Defender change throws; changes are not retried, and the
                        // flag later yields one combined error in the module section.
                        bool groupPolChanged = false;

                        // Everything in this block changes the machine. Each component is only
                        // touched when its current value differs from the wanted one, so a run
                        // with matching settings makes no toggle calls.
                        if (!isReadOnly)
                        {
                            // Real-time protection only counts as matching if both the real-time
                            // and the on-access flag equal the wanted value; one call switches the
                            // component for both. doUpdate is set even when the call throws, so
                            // product info is read again in either case.
                            if (prodInfo.RealTimeProtectionActive != realTimeGuardEnabled || prodInfo.OnAccessActive != realTimeGuardEnabled)
                            {
                                try
                                {
                                    manDef.updateComponent(DefenderComponent.RealTimeProtection, realTimeGuardEnabled);
                                }
                                catch (Exception)
                                {
                                    // The exception itself is not logged; a thrown change is
                                    // counted as a policy conflict, and the module check below
                                    // also flags the mismatch because the re-read state still
                                    // differs.
                                    groupPolChanged = true;
                                }
                                doUpdate = true;
                            }

                            // Same pattern as the real-time block: change on difference, record a
                            // policy conflict on exception, request a fresh read.
                            if (prodInfo.MailGuardActive != mailGuardEnabled)
                            {
                                try
                                {
                                    manDef.updateComponent(DefenderComponent.MailGuard, mailGuardEnabled);
                                }
                                catch (Exception)
                                {
                                    groupPolChanged = true;
                                }
                                doUpdate = true;
                            }

                            // Cloud protection is compared through isCloudEnabled, but otherwise
                            // follows the same change-and-flag flow.
                            if (prodInfo.isCloudEnabled != cloudGuardEnabled)
                            {
                                try
                                {
                                    manDef.updateComponent(DefenderComponent.CloudProtection, cloudGuardEnabled);
                                }
                                catch (Exception)
                                {
                                    groupPolChanged = true;
                                }
                                doUpdate = true;
                            }

                            // Potentially unwanted application detection is switched the same way;
                            // a thrown change again only sets groupPolChanged.
                            if (prodInfo.PuaActive != puaEnabled)
                            {
                                try
                                {
                                    manDef.updateComponent(DefenderComponent.PUAdetection, puaEnabled);
                                }
                                catch (Exception)
                                {
                                    groupPolChanged = true;
                                }
                                doUpdate = true;
                            }

                            // When ransomware protection is switched off here, the folder-access
                            // lists below are skipped too, because they depend on
                            // ransomwareEnabled and not on the current product state.
                            if (prodInfo.RansomwareActive != ransomwareEnabled)
                            {
                                try
                                {
                                    manDef.updateComponent(DefenderComponent.RansomwareProtection, ransomwareEnabled);
                                }
                                catch (Exception)
                                {
                                    groupPolChanged = true;
                                }
                                doUpdate = true;
                            }
                            // Exclusion rules are pushed on every change-mode run without
                            // comparing them to the current rules. Both calls share one try, so if
                            // the path rules throw, the process rules are not applied in this run
                            // and only the policy flag records it.
                            try
                            {
                                manDef.updatePathRules(whitelistedFilesList);
                                manDef.updateProcessRules(whitelistedProcsList);
                            }
                            catch (Exception)
                            {
                                groupPolChanged = true;
                            }

                            try
                            {
                                // Only applied when protection is wanted. A failure here is
                                // swallowed without setting groupPolChanged, so it does not show
                                // in the report.
                                if (ransomwareEnabled)
                                {
                                    manDef.updateControlledFolderAccessAllowedApps(whitelistedRansomAppsList);
                                    manDef.updateControlledFolderAccessProtectedFolders(protectedRansomFoldersList);
                                }
                            }
                            catch (Exception)
                            {

                            }

                            //--------------------create/update scantask
                            if (!string.IsNullOrEmpty(scanModeRAW) && !string.IsNullOrEmpty(scanOnDaysRAW) && !string.IsNullOrEmpty(scanStartTimeRAW))
                            {
                                // The scan task is only created when mode, days and start time are
                                // all non-empty. Mode is Full only for the exact, case-sensitive
                                // text Full; any other value, such as full, gives a Quick scan.
                                ScanMode scanMode = ScanMode.Quick;
                                // Day parsing is left to DaysOfWeek; an exception here is not
                                // caught locally and ends the whole check through the outer catch.
                                DaysOfWeek onDays = DaysOfWeek.parseScanOnDays(scanOnDaysRAW);

                                if (scanModeRAW == "Full")
                                {
                                    scanMode = ScanMode.Full;
                                }

                                // Not wrapped in its own try, so a failure here skips the update
                                // trigger and every later section and is reported as an unknown
                                // error.
                                manDef.createScanTask(scanMode, onDays, scanStartTimeRAW, scanStartMissingScan);
                            }

                            //--------------------update virus def
                            if (doUpdate)
                            {
                                // Read again so the module section compares against the state
                                // after the toggles instead of the first snapshot.
                                prodInfo = manDef.getProductInfo();
                            }

                            // MinValue means no successful update is recorded; the check waits 20
                            // seconds once and reads again, giving a just-started service time to
                            // report its date. The wait blocks the calling thread and only happens
                            // in change mode.
                            if (prodInfo.LastSuccessFullUpdate == DateTime.MinValue)
                            {
                                System.Threading.Thread.Sleep(20000);
                                prodInfo = manDef.getProductInfo();
                            }

                            try
                            {
                                // The update is triggered after the last read, so its outcome is
                                // not part of this run's age check; a failure is logged and
                                // ignored.
                                manDef.triggerUpdate();
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Update triggered failed", ex);
                            }
                        }


                        // Starts at OK; the update grade is stored separately as updState, and
                        // only a stale update outside the uptime grace raises result to ERROR.
                        ResultValue prodInfoVal = new ResultValue(ResultState.OK);
                        prodInfoVal.addValue("version", prodInfo.ProductVersion);
                        strB.AppendLine("--Version: " + prodInfo.ProductVersion);
                        // Age in days, rounded to one decimal. With no recorded update, MinValue
                        // makes the age reach back to year 1, so it is graded stale unless
                        // daysPattern is even larger.
                        TimeSpan diff = DateTime.Now - prodInfo.LastSuccessFullUpdate;
                        double days = Math.Round(diff.TotalDays, 1);
                        double maxDays = 2;

                        // A daysPattern of -1 selects the default limit of 2 days, or 4 on a
                        // client OS; any other value is used as given. Example: an update 3.26
                        // days old rounds to 3.3, which fails on a server with -1 (3.3 > 2) but
                        // passes on a client (3.3 <= 4) or with daysPattern 5.
                        if (daysPattern == -1)
                        {
                            if (QuaneVex.Utilities.OSTools.isClient())
                            {
                                maxDays = 4;
                            }
                        }
                        else
                        {
                            maxDays = daysPattern;
                        }

                        bool ignoreDueUpTime = false;

                        // With an uptime of at most one hour a stale update is graded OK with an
                        // ignDueUptime marker and an INFO line instead of an error; after that
                        // hour the same age gives ERROR.
                        TimeSpan uptimeTime = SystemInfo.getUptime(true);

                        if (uptimeTime.TotalHours <= 1)
                        {
                            ignoreDueUpTime = true;
                        }

                        // The comparison is strict: an age equal to maxDays after rounding still
                        // passes, for example 2.0 days against the 2-day limit.
                        if (days > maxDays)
                        {
                            if (ignoreDueUpTime)
                            {
                                prodInfoVal.addValue("updState", ResultState.OK);
                                prodInfoVal.addValue("ignDueUptime", 1);
                                strB.AppendLine("--INFO: Last update is from " + prodInfo.LastSuccessFullUpdate.ToString());
                            }
                            else
                            {
                                result.State = ResultState.ERROR;
                                prodInfoVal.addValue("updState", ResultState.ERROR);
                                strB.AppendLine("--ERROR: Last update is from " + prodInfo.LastSuccessFullUpdate.ToString());
                            }
                        }
                        else
                        {
                            prodInfoVal.addValue("updState", ResultState.INFORMATION);
                            strB.AppendLine("--OK: Last update is from " + prodInfo.LastSuccessFullUpdate.ToString());
                        }

                        // With no recorded update only noUpdDate is added; otherwise updDate and
                        // updDays are added, so the two forms never appear together.
                        if (prodInfo.LastSuccessFullUpdate == DateTime.MinValue)
                        {
                            prodInfoVal.addValue("noUpdDate", prodInfo.LastSuccessFullUpdate);
                        }
                        else
                        {
                            prodInfoVal.addValue("updDate", prodInfo.LastSuccessFullUpdate);
                            prodInfoVal.addValue("updDays", days);
                        }

                        result.addValue("prodInfo", prodInfoVal);
                        strB.AppendLine();


                        //---------state summary - check only
                        strB.AppendLine("Module Overview");
                        strB.AppendLine("--------------------------------------");
                        // Collects one state entry per module; modError tracks whether any module,
                        // the tamper check or a policy conflict failed and decides summaryState.
                        ResultValue modVal = new ResultValue(ResultState.OK);
                        bool modError = false;

                        // The antivirus and antispyware modules have no wanted-state argument:
                        // they are required to be active in both modes.
                        if (!prodInfo.AvModuleActive)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("avModState", ResultState.ERROR);
                            strB.AppendLine("--ERROR: AV-Module is deactivated!");
                            modError = true;
                        }
                        else
                        {
                            modVal.addValue("avModState", ResultState.INFORMATION);
                            modVal.addValue("avIsActive", 1);
                            strB.AppendLine("--OK: AV-Module is activated!");
                        }

                        if (!prodInfo.AsModuleActive)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("asModState", ResultState.ERROR);
                            strB.AppendLine("--ERROR: AS-Module is deactivated!");
                            modError = true;
                        }
                        else
                        {
                            modVal.addValue("asModState", ResultState.INFORMATION);
                            modVal.addValue("asIsActive", 1);
                            strB.AppendLine("--OK: AS-Module is activated!");
                        }

                        // Every configurable module below follows one scheme: state is ERROR when
                        // the actual value differs from the wanted one, and the IsActive marker is
                        // only added when the module is on. The text therefore reads ERROR and
                        // activated when a module is on but wanted off. On-access counts as on if
                        // either of its two flags is on.
                        if (prodInfo.RealTimeProtectionActive != realTimeGuardEnabled || prodInfo.OnAccessActive != realTimeGuardEnabled)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("onAccState", ResultState.ERROR);
                            modError = true;

                            if (prodInfo.OnAccessActive || prodInfo.RealTimeProtectionActive)
                            {
                                modVal.addValue("onAccIsActive", 1);
                                strB.AppendLine("--ERROR: On-Access Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--ERROR: On-Access Guard is deactivated!");
                            }
                        }
                        else
                        {
                            modVal.addValue("onAccState", ResultState.INFORMATION);

                            if (prodInfo.OnAccessActive || prodInfo.RealTimeProtectionActive)
                            {
                                modVal.addValue("onAccIsActive", 1);
                                strB.AppendLine("--OK: On-Access Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--OK: On-Access Guard is deactivated!");
                            }
                        }

                        // In read-only mode these comparisons are the only enforcement: nothing
                        // was changed, so every difference from the wanted flags is reported as an
                        // error.
                        if (prodInfo.MailGuardActive != mailGuardEnabled)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("mailGuardState", ResultState.ERROR);
                            modError = true;

                            if (prodInfo.MailGuardActive)
                            {
                                modVal.addValue("mailGuardIsActive", 1);
                                strB.AppendLine("--ERROR: Mail Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--ERROR: Mail Guard is deactivated!");
                            }
                        }
                        else
                        {
                            modVal.addValue("mailGuardState", ResultState.INFORMATION);

                            if (prodInfo.MailGuardActive)
                            {
                                modVal.addValue("mailGuardIsActive", 1);
                                strB.AppendLine("--OK: Mail Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--OK: Mail Guard is deactivated!");
                            }
                        }

                        // The cloud check reads isCloudEnabled from the possibly refreshed
                        // snapshot, so a successful toggle above shows as OK here.
                        if (prodInfo.isCloudEnabled != cloudGuardEnabled)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("cloudGuardState", ResultState.ERROR);
                            modError = true;

                            if (prodInfo.isCloudEnabled)
                            {
                                modVal.addValue("cloudGuardIsActive", 1);
                                strB.AppendLine("--ERROR: Cloud Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--ERROR: Cloud Guard is deactivated!");
                            }
                        }
                        else
                        {
                            modVal.addValue("cloudGuardState", ResultState.INFORMATION);

                            if (prodInfo.isCloudEnabled)
                            {
                                modVal.addValue("cloudGuardIsActive", 1);
                                strB.AppendLine("--OK: Cloud Guard is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--OK: Cloud Guard is deactivated!");
                            }
                        }

                        if (prodInfo.PuaActive != puaEnabled)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("puaState", ResultState.ERROR);
                            modError = true;

                            if (prodInfo.PuaActive)
                            {
                                modVal.addValue("puaIsActive", 1);
                                strB.AppendLine("--ERROR: PUA is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--ERROR: PUA is deactivated!");
                            }
                        }
                        else
                        {
                            modVal.addValue("puaState", ResultState.INFORMATION);

                            if (prodInfo.PuaActive)
                            {
                                modVal.addValue("puaIsActive", 1);
                                strB.AppendLine("--OK: PUA is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--OK: PUA is deactivated!");
                            }
                        }

                        // Compared even when the folder-access lists could not be applied, since
                        // that failure was dropped above without a trace in the result.
                        if (prodInfo.RansomwareActive != ransomwareEnabled)
                        {
                            result.State = ResultState.ERROR;
                            modVal.addValue("ransState", ResultState.ERROR);
                            modError = true;

                            if (prodInfo.RansomwareActive)
                            {
                                modVal.addValue("ransIsActive", 1);
                                strB.AppendLine("--ERROR: Ransomware-Protection is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--ERROR: Ransomware-Protection is deactivated!");
                            }
                        }
                        else
                        {
                            modVal.addValue("ransState", ResultState.INFORMATION);

                            if (prodInfo.RansomwareActive)
                            {
                                modVal.addValue("ransIsActive", 1);
                                strB.AppendLine("--OK: Ransomware-Protection is activated!");
                            }
                            else
                            {
                                strB.AppendLine("--OK: Ransomware-Protection is deactivated!");
                            }
                        }

                        // Only checked when asked for. If reading the tamper state throws, the
                        // exception is logged, no tampState is added and modError is left
                        // unchanged.
                        if (alertTamperProtection)
                        {
                            try
                            {
                                //alert if tamper protection is deactivated - special check in case someone developed a tool which disables
                                //components like RealtimeProtection via registry edit to avoid group priority state for the agent
                                if (prodInfo.TamperProtected)
                                {
                                    modVal.addValue("tampState", ResultState.INFORMATION);
                                    modVal.addValue("tampIsActive", 1);
                                    strB.AppendLine("--OK: Tamper protection is activated");
                                }
                                else
                                {
                                    modError = true;
                                    result.State = ResultState.ERROR;
                                    modVal.addValue("tampState", ResultState.ERROR);
                                    strB.AppendLine("--ERROR: Tamper protection is deactivated!");
                                }
                            }
                            catch (Exception)
                            {
                                log4.Debug("TamperProtection is only available since BUILD 1903 of Windows 10");
                            }
                        }

                        // One combined error for every change that threw above, added after the
                        // per-module entries and counted in modError.
                        if (groupPolChanged)
                        {
                            result.State = ResultState.ERROR;
                            modError = true;
                            modVal.addValue("groupPolDet", new ResultValue(ResultState.ERROR));
                            strB.AppendLine("--ERROR: Some rules/modules could not be changed! This can happen if parts of the Defender are controlled by a group policy!!");
                        }

                        // summaryState condenses all module entries above into a single ERROR or
                        // INFORMATION value.
                        if (modError)
                        {
                            modVal.addValue("summaryState", ResultState.ERROR);
                        }
                        else
                        {
                            modVal.addValue("summaryState", ResultState.INFORMATION);
                        }

                        result.addValue("moduleInfo", modVal);
                        strB.AppendLine();

                        //-------------------------------------------------Service check
                        strB.AppendLine("Service Overview");
                        strB.AppendLine("-----------------------------------");

                        bool serviceError = false;
                        // Two name patterns are handed to the Services helper, and the services it
                        // returns are the ones graded below.
                        string[] servicePattern = new string[] { "Windows Defender", "Microsoft Defender" };
                        List<ServiceController> defServices = Services.getAutomaticServices(new List<String>(servicePattern), true);

                        // Finding no service is its own error, separate from stopped services, and
                        // it also suppresses the all-running line further down.
                        if (defServices.Count == 0)
                        {
                            strB.AppendLine("--Error: No services found");
                            serviceError = true;
                            result.addValue("noServices", new ResultValue(ResultState.ERROR));
                            result.State = ResultState.ERROR;
                        }
                        else
                        {
                            List<ResultValue> svcInfoList = new List<ResultValue>();
                            int startCnt = 0;

                            // Each service is graded by its status at the moment it is read,
                            // stored with display name, service name and status text, and then
                            // closed; the controllers are not used after the loop.
                            foreach (ServiceController svc in defServices)
                            {
                                ResultValue svcRessVal = null;

                                if (svc.Status == ServiceControllerStatus.Running)
                                {
                                    svcRessVal = new ResultValue(ResultState.INFORMATION);
                                    startCnt++;
                                }
                                else
                                {
                                    svcRessVal = new ResultValue(ResultState.ERROR);
                                    strB.AppendLine("--Error: Service " + svc.DisplayName + " not running.");
                                    serviceError = true;
                                }

                                svcRessVal.addValue("dispName", svc.DisplayName);
                                svcRessVal.addValue("svcName", svc.ServiceName);
                                svcRessVal.addValue("svcState", svc.Status.ToString());
                                svcInfoList.Add(svcRessVal);
                                svc.Close();
                            }

                            ResultValue svcOVVal = null;

                            // startCnt differs from the entry count exactly when at least one
                            // service was not running; for example 3 services with 2 running give
                            // startCnt 2 and an ERROR overview.
                            if (startCnt != svcInfoList.Count)
                            {
                                result.State = ResultState.ERROR;
                                svcOVVal = new ResultValue(ResultState.ERROR);
                            }
                            else
                            {
                                svcOVVal = new ResultValue(ResultState.INFORMATION);
                            }

                            svcOVVal.addValue("startCnt", startCnt);

                            // Every per-service entry is added to the overview value under the
                            // same key, items, after startCnt.
                            svcInfoList.ForEach(delegate (ResultValue item)
                            {
                                svcOVVal.addValue("items", item);
                            });

                            result.addValue("svcInfo", svcOVVal);
                        }

                        if (!serviceError && defServices.Count > 0)
                        {
                            strB.AppendLine("--OK: All services are running");
                        }

                        strB.AppendLine();

                        //-------------------------------Virus infections
                        strB.AppendLine("Virus Overview");
                        strB.AppendLine("--------------------------------------");
                        bool virusFound = false;

                        // Only entries not flagged as handled count here; each one sets result to
                        // ERROR and adds its own virTable value directly on result, with name,
                        // process, date and both action texts.
                        foreach (DefenderVirusEntry virInfo in prodInfo.VirusEntries)
                        {
                            if (!virInfo.IsHandled)
                            {
                                virusFound = true;
                                result.State = ResultState.ERROR;
                                ResultValue virVal = new ResultValue(ResultState.ERROR);
                                virVal.addValue("name", virInfo.Name);
                                virVal.addValue("proc", virInfo.Process);
                                virVal.addValue("date", virInfo.TimeOccured.ToString());
                                virVal.addValue("actTaken", virInfo.ActionTaken.ToString());
                                strB.AppendLine("--ERROR: Virus " + virInfo.Name + " found on " + virInfo.TimeOccured.ToString());
                                strB.AppendLine("---------Process: " + virInfo.Process);
                                strB.AppendLine("---------Action: " + virInfo.ActionTaken.ToString());
                                virVal.addValue("actAdd", virInfo.AdditionalActionInfo.ToString());
                                strB.AppendLine("---------Action Info (detail): " + virInfo.AdditionalActionInfo.ToString());
                                result.addValue("virTable", virVal);
                                strB.AppendLine();
                            }
                        }

                        // The OK marker appears only when no unhandled entry exists, which
                        // includes an empty VirusEntries list.
                        if (!virusFound)
                        {
                            result.addValue("noVirFnd", new ResultValue(ResultState.INFORMATION));
                            strB.AppendLine("---OK: No unhandled virus infections found");
                        }

                        //---------------get latest infections (handled or not):
                        try
                        {
                            // This whole section is optional: any exception drops the
                            // handled-infection report without an error entry, though a
                            // result.State already raised to ERROR inside the loop stays raised.
                            List<DefenderVirusEntry> virusList = manDef.getLatestHandledVirusInfections();

                            if (virusList.Count > 0)
                            {
                                strB.AppendLine();
                                strB.AppendLine("Latest handled infections");
                                strB.AppendLine("---------------------------------------------");
                                List<ResultValue> virTable = new List<ResultValue>();
                                int virCnt = 0;
                                int virHandlTooOldCnt = 0;

                                foreach (DefenderVirusEntry virInfo in virusList)
                                {
                                    bool virAlert = false;
                                    TimeSpan occurredDiff = DateTime.Now - virInfo.TimeOccured;

                                    // An entry alerts when daysHandledAlert is positive and the
                                    // entry is younger than that many days. Example: with 3, an
                                    // entry 2.5 days old alerts and one 4 days old does not; with
                                    // 0 nothing alerts.
                                    if (daysHandledAlert > 0 && occurredDiff.TotalDays < daysHandledAlert)
                                    {
                                        virAlert = true;
                                    }

                                    // The first ten entries in list order are always listed; later
                                    // entries are listed only if they alert. The non-short-circuit
                                    // | gives the same plain boolean OR here.
                                    if (virCnt < 10 | virAlert)
                                    {
                                        ResultValue virVal = new ResultValue(ResultState.OK);

                                        if (virAlert)
                                        {
                                            result.State = ResultState.ERROR;
                                            virVal = new ResultValue(ResultState.ERROR);
                                            // Counts alerted entries; any count above zero makes
                                            // the overview value ERROR below.
                                            virHandlTooOldCnt++;
                                        }

                                        virVal.addValue("name", virInfo.Name);
                                        virVal.addValue("proc", virInfo.Process);
                                        virVal.addValue("date", virInfo.TimeOccured.ToString());
                                        virVal.addValue("actTaken", virInfo.ActionTaken.ToString());
                                        virTable.Add(virVal);

                                        strB.AppendLine("--INFO: Virus " + virInfo.Name + " found on " + virInfo.TimeOccured.ToString());
                                        strB.AppendLine("---------Process: " + virInfo.Process);
                                        strB.AppendLine("---------Action: " + virInfo.ActionTaken.ToString());
                                    }

                                    // Rises for every entry, listed or not, so it tracks the
                                    // position within virusList.
                                    virCnt++;
                                }

                                ResultValue virOVVal = null;

                                if (virHandlTooOldCnt > 0)
                                {
                                    result.State = ResultState.ERROR;
                                    virOVVal = new ResultValue(ResultState.ERROR);
                                }
                                else
                                {
                                    virOVVal = new ResultValue(ResultState.OK);
                                }

                                // The threshold is stored with the overview; a value of 0 there
                                // means age alerting was off for this run.
                                virOVVal.addValue("daysHandledAlert", daysHandledAlert);

                                virTable.ForEach(delegate (ResultValue item)
                                {
                                    virOVVal.addValue("items", item);
                                });

                                // Added only when the list had entries; an empty list leaves no
                                // latInfect value and writes no section text.
                                result.addValue("latInfect", virOVVal);
                            }
                        }
                        catch (Exception)
                        {

                        }


                        //---------------get blocked apps
                        if (ransomwareEnabled)
                        {
                            strB.AppendLine();
                            strB.AppendLine("Blocked Apps (Ransom protection , 24 hours)");
                            strB.AppendLine("--------------------------------------");

                            // The default window of 24 hours applies when alertBlockedApps is
                            // exactly -1|MIN; in that mode blocked apps are listed without raising
                            // an error.
                            TimeSpan oneDayProof = new TimeSpan(24, 0, 0);
                            bool isCustomFilter = false;

                            //--------------fixed detection filter
                            if (alertBlockedApps != "-1|MIN")
                            {
                                //---custom filter:
                                isCustomFilter = true;
                                // Any other value, null included, is parsed as a GenericTime and
                                // cut to whole minutes, and every listed app then becomes an
                                // ERROR. Example: if getAsMinutes returns 90.7, the cast keeps 90
                                // and the window is 1 hour 30 minutes.
                                GenericTime alertBlocked = new GenericTime(alertBlockedApps);
                                oneDayProof = new TimeSpan(0, (int)alertBlocked.getAsMinutes(), 0);
                            }

                            // Returns full paths of apps blocked within the window; the ignore
                            // list is matched against file names only.
                            List<string> blockedApps = manDef.getBlockesAppsFromAR(oneDayProof);
                            int appCntIden = 0;
                            int appCntLim = 0;

                            foreach (string blockedApp in blockedApps)
                            {
                                string fileName = Path.GetFileName(blockedApp);

                                // Matching uses List.Contains, so it is exact and case-sensitive:
                                // an ignore entry app.exe does not skip App.exe, and a full path
                                // in the ignore list never matches.
                                if (ignoreBlockedAppRansList.Contains(fileName))
                                {
                                    log4.Debug("Skipped file " + blockedApp + " due to filter");
                                    continue;
                                }

                                // Both counters only rise for non-ignored apps; appCntIden decides
                                // the empty message, while appCntLim caps the report at ten, so an
                                // eleventh app is counted but neither listed nor turned into an
                                // error.
                                appCntIden++;

                                if (appCntLim < 10)
                                {
                                    ResultValue blockedResVal = null;

                                    if (isCustomFilter)
                                    {
                                        blockedResVal = new ResultValue(ResultState.ERROR);
                                        result.State = ResultState.ERROR;
                                    }
                                    else
                                    {
                                        blockedResVal = new ResultValue();
                                    }

                                    blockedResVal.addValue("name", blockedApp);
                                    // Each listed app adds its own blockedRansApps value on
                                    // result, holding the full path under name.
                                    result.addValue("blockedRansApps", blockedResVal);
                                    strB.AppendLine("----App: " + blockedApp);
                                }

                                appCntLim++;
                            }

                            // Shown when every blocked app was ignored or none was found in the
                            // window.
                            if (appCntIden == 0)
                            {
                                result.addValue("noBlockedRansApps", new ResultValue(ResultState.INFORMATION));
                                strB.AppendLine("--No blocked apps found!");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled inside, such as failures in scan task creation, day
                // parsing or product reads; the partial report is kept and this error line is
                // appended.
                log4.Debug("ManagedDefender, execute", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
                strB.AppendLine("--ERROR: An unknown error has occured during the execution of the ManagedDefender check");
            }



            // Set on every path, success or exception, replacing any Message the caller had set.
            result.Message = strB.ToString();
            return result;
        }

        //-----------------Remote Data Function
        public Dictionary<string, string> getBlockedAppsForRemoteData()
        {
            // Looks back a fixed one day, takes no account of alertBlockedApps or any ignore list,
            // and maps each file name to a full path.
            Dictionary<string, string> roundRobinDict = new Dictionary<string, string>();
            ManagedWindowsDefender manDef = new ManagedWindowsDefender();
            List<string> blockedApps = manDef.getBlockesAppsFromAR(TimeSpan.FromDays(1));

            foreach (string blockedApp in blockedApps)
            {
                string fileName = Path.GetFileName(blockedApp);

                // The first path seen for a file name wins and later ones are dropped. Example:
                // C:\A\x.exe then D:\B\x.exe give one entry x.exe mapped to C:\A\x.exe; keys are
                // case-sensitive, so X.exe would be a separate entry.
                if (!roundRobinDict.ContainsKey(fileName))
                {
                    roundRobinDict.Add(fileName, blockedApp);
                }
            }

            return roundRobinDict;
        }

        /// <summary>
        /// Adds the agent's own executables, mostly under the service path, to the allowed-apps
        /// list in place and returns the same list; each path is only added if the list does not
        /// already hold it.
        /// </summary>
        private List<String> addQuaneVexProcsToRansomExceptionList(List<String> whitelistedApps)
        {
            try
            {

                // All paths are built before any is added, so a failure in the path lookup or in
                // Path.Combine leaves the list unchanged; the exception is swallowed.
                string eyePath = PathTools.getServicePath();
                string clientAgentConPath = Path.Combine(eyePath, "ClientAgentContainer.exe");
                string clientAgentConSvcPath = Path.Combine(eyePath, "ClientAgentContainerService.exe");
                string masterAgentConSvcPath = Path.Combine(eyePath, "MasterAgentContainerService.exe");
                string welrato = Path.Combine(eyePath, "welrato\\welraTo.exe");
                string bdsRun = Path.Combine(eyePath, "welrato\\BDSrun.exe");
                string inventoryPCScan = Path.Combine(eyePath, "inventory\\pcscan_json.exe");
                // Unlike the others, this path is based on the 32-bit Program Files folder rather
                // than the service path.
                string errorReport = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "QuaneVex\\tools\\QuaneVex.ErrorReport.exe");
                string csInfo32 = Path.Combine(eyePath, "CrystalDiskInfo\\DiskInfo32.exe");
                string csInfo64 = Path.Combine(eyePath, "CrystalDiskInfo\\DiskInfo64.exe");

                // Contains compares exactly and with case, so the same path written with different
                // casing in the remote list leads to a second entry.
                if (!whitelistedApps.Contains(clientAgentConPath))
                {
                    whitelistedApps.Add(clientAgentConPath);
                }

                if (!whitelistedApps.Contains(inventoryPCScan))
                {
                    whitelistedApps.Add(inventoryPCScan);
                }

                if (!whitelistedApps.Contains(clientAgentConSvcPath))
                {
                    whitelistedApps.Add(clientAgentConSvcPath);
                }

                if (!whitelistedApps.Contains(masterAgentConSvcPath))
                {
                    whitelistedApps.Add(masterAgentConSvcPath);
                }

                if (!whitelistedApps.Contains(welrato))
                {
                    whitelistedApps.Add(welrato);
                }

                if (!whitelistedApps.Contains(bdsRun))
                {
                    whitelistedApps.Add(bdsRun);
                }

                if (!whitelistedApps.Contains(errorReport))
                {
                    whitelistedApps.Add(errorReport);
                }

                if (!whitelistedApps.Contains(csInfo32))
                {
                    whitelistedApps.Add(csInfo32);
                }

                if (!whitelistedApps.Contains(csInfo64))
                {
                    whitelistedApps.Add(csInfo64);
                }


            }
            catch (Exception)
            {

            }

            // The caller ignores this return value and relies on the change made in place.
            return whitelistedApps;
        }
    }
}
