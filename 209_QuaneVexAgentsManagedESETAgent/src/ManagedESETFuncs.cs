/*
 * Checks a managed antivirus product on the endpoint, enforces its configured state, and returns a
 * result that holds both structured values and a readable report. The main check installs or
 * upgrades the product when not in monitoring-only mode. It then reads product info through a
 * wrapper and pushes license activation, component states, whitelists, USB rules, scan schedule
 * and proxy. Finally it grades update age, license expiry, reboot state, modules, infections and
 * alerts. State carries over between runs in a SensorDB and in instance fields: the activation
 * throttle, the pending real-time timer and the cloud-alert timestamp. Pausing real-time
 * protection and the main check share one one-shot timer that switches protection back on when the
 * pause ends.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Client.MAV;
using QuaneVex.Client.MAV.ESET;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Timers;

namespace QuaneVex.Agents.ManagedESETAgent
{
    /// <summary>
    /// The instance fields hold state across calls. A new instance starts with no pending real-time
    /// timer and no cloud-alert timestamp. The last activation try is reloaded from the database
    /// during a full check.
    /// </summary>
    public class ManagedESETFuncs
    {

        /// <summary>
        /// Messages go to the logger registered for the ManagedESETAgent type, not for this class,
        /// so they appear under the agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(ManagedESETAgent));

        /// <summary>
        /// Stored as "&lt;activationKey&gt;||&lt;businessUser&gt;". On the next run it is compared
        /// with the current pair to decide whether the license has to be moved.
        /// </summary>
        private const string DB_LICENSEDATA = "licenseData";
        /// <summary>
        /// Holds the DateTime string of the last activation attempt. It feeds the six-hour
        /// activation throttle, which also holds across new instances.
        /// </summary>
        private const string DB_LASTACTIVATIONTRY = "lastActivationTry";
        /// <summary>
        /// The whitelist lists from the previous run are stored as JSON arrays under this key and
        /// the next two. They are only used to decide whether both the old and new list are empty.
        /// </summary>
        private const string DB_LASTLIST_FILESANDDIRS = "filesAndDirs";
        private const string DB_LASTLIST_URLS = "urls";
        private const string DB_LASTLIST_PROCS = "procs";
        /// <summary>
        /// Holds the time a missing last-update date was first seen. It starts the two-hour grace
        /// before that condition is reported as an error, and is deleted once updates are within
        /// the limit again.
        /// </summary>
        private const string DB_LASTRECEIVED_NOUPDATEDATA = "noUpdateDataDate";
        /// <summary>
        /// End of a real-time protection pause as a DateTime string. deactivateRealTimeProtection
        /// writes it and isRealTimeGuardActive reads it; nothing in this class deletes it.
        /// </summary>
        private const string DB_DEACTIVATE_TILL = "deactivateTill";

        /// <summary>
        /// MinValue means no attempt is known. With MinValue the hours since the last try come out
        /// huge, so the six-hour throttle lets the first activation through.
        /// </summary>
        private DateTime lastActivationTry = DateTime.MinValue;
        /// <summary>
        /// One-shot timer that turns real-time protection back on when a pause ends. It is
        /// replaced, not stacked, when a new pause starts.
        /// </summary>
        private System.Timers.Timer realTimeTimer;
        /// <summary>
        /// Time this instance first saw a cloud-unreachable alert. It is never reset here, so the
        /// three-day suppression counts from the first sighting for the life of the instance.
        /// </summary>
        private DateTime liveGridAlert = DateTime.MinValue;

        public ManagedESETFuncs()
        {

        }

        /// <summary>
        /// Shorter overload. It forwards with IDS expected on, clientProduct "endpointAV" and
        /// daysHandledAlert 0, so the handled-infection section is skipped. It also passes an empty
        /// proxy URL, so proxyConfig is used when it is not null.
        /// </summary>
        public Result checkManagedESETInfo(string activationKey, string businessUser, string businessPW, bool mailGuardEnabled,
                                bool webGuardEnabled, bool deviceGuardEnabled, bool guardNetworkScanEnabled, bool autoUpdate,
                                string scanStartTimeRAW, string scanOnDaysRAW, string whitelistedFilesRAW, string whitelistedUrlsRAW, string whitelistedProcsRAW, bool blockAllUSB, string whitelistedUsbDevicesRAW, int maxDaysPattern, bool ignoreRebootRequired, bool silentMode, ProxyConfig proxyConfig, bool monitoringOnly,
                                SensorDB db, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {

            return checkManagedESETInfo(activationKey, businessUser, businessPW, mailGuardEnabled,
                                webGuardEnabled, deviceGuardEnabled, guardNetworkScanEnabled, true, autoUpdate,
                                scanStartTimeRAW, scanOnDaysRAW, whitelistedFilesRAW, whitelistedUrlsRAW, whitelistedProcsRAW, blockAllUSB, whitelistedUsbDevicesRAW, maxDaysPattern, ignoreRebootRequired, silentMode, proxyConfig, monitoringOnly, "endpointAV", db,
                                link, 0, "", 0, result);
        }

        /// <summary>
        /// Mutates and returns the passed result. Checks run only if result.State is OK on entry,
        /// and each failed check sets it to Error; nothing here sets it back to OK. Structured
        /// values are added under fixed keys, and the report text replaces result.Message at the
        /// end, even after an exception. Order matters: install or upgrade, then read product info,
        /// then enforce settings, then re-read, then grade. Grading uses the info read after
        /// enforcement.
        /// </summary>
        public Result checkManagedESETInfo(string activationKey, string businessUser, string businessPW, bool mailGuardEnabled,
                                bool webGuardEnabled, bool deviceGuardEnabled, bool guardNetworkScanEnabled, bool idsEnabled, bool autoUpdate,
                                string scanStartTimeRAW, string scanOnDaysRAW, string whitelistedFilesRAW, string whitelistedUrlsRAW, string whitelistedProcsRAW, bool blockAllUSB, string whitelistedUsbDevicesRAW,
                                int maxDaysPattern, bool ignoreRebootRequired, bool silentMode, ProxyConfig proxyConfig, bool monitoringOnly,
                                string clientProduct,
                                SensorDB db,
                                QuaneVex.Agent.ContainerLink.IContainerLink link,
                                int daysHandledAlert,
                                string proxyUrl,
                                int proxyPort,
                                Result result)
        {

            // Collects the readable report section by section. It is written to result.Message at
            // the end whatever path was taken.
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            if (monitoringOnly)
            {
                message.AppendLine("ESET Health for ERA Overview");
            }
            else
            {
                message.AppendLine("Managed ESET Overview");
            }
            message.AppendLine("------------------------------------------------");

            try
            {
                // If the incoming result already carries an error, nothing is checked or saved,
                // and Message gets only the header lines.
                if (result.State == ResultState.OK)
                {

                    // Each raw string is turned into a list. The same lists are saved to the
                    // database at the end of the run as the baseline for the next run's empty-list
                    // comparison.
                    List<string> fileList = OCCRemoteListParser.parseRemoteList(whitelistedFilesRAW);
                    List<string> urlList = OCCRemoteListParser.parseRemoteList(whitelistedUrlsRAW);
                    List<string> usbList = OCCRemoteListParser.parseRemoteList(whitelistedUsbDevicesRAW);
                    List<string> procList = OCCRemoteListParser.parseRemoteList(whitelistedProcsRAW);

                    ManagedESET mESET = new ManagedESET();
                    // Only the exact value "endpointSec" switches the wrapper to the security
                    // variant. "endpointAV" and any other value keep its default.
                    if (clientProduct == "endpointSec")
                    {
                        mESET.UseEsetSecurity = true;
                    }



                    if (!monitoringOnly)
                    {
                        // Installation and upgrade are attempted only when the agent manages the
                        // product. In monitoring-only mode a missing product shows up later as a
                        // failed product-info query.
                        if (!isEsetInstalled())
                        {
                            //ohter Antivirus installed?
                            AVInstallationHelper helper = new AVInstallationHelper();
                            // If another antivirus product is detected, installation is skipped.
                            // The result becomes an error carrying the detected product name under
                            // "otherAVDetec".
                            AntiVirusInstallationState resCheck = helper.CheckInstallationState();
                            if (resCheck == AntiVirusInstallationState.OtherAntiVirusInstalled)
                            {

                                ResultValue rVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error; //mark result error
                                rVal.addValue("product", helper.LastDetectedAVProduct);
                                result.addValue("otherAVDetec", rVal);

                                message.AppendLine("--ERROR: Installed AV software detected ( " + helper.LastDetectedAVProduct + " ). Please uninstall before processing with Managed ESET!");

                            }
                            else
                            {
                                // Fresh install (second argument false). Any nonzero exit code
                                // counts as failure and stops all later checks in this run,
                                // because result.State becomes Error.
                                int code = mESET.install(link, false);
                                if (code != 0)
                                {
                                    result.State = ResultState.Error; //mark result error


                                    // Fetches the most recent Application log event with source
                                    // MsiInstaller and ID 10005. Its full text is attached to the
                                    // error when one exists; a null return just leaves it out.
                                    EventData data = EventLog.getSingleEvent("Application", "MsiInstaller", 10005, false); //get latest msi error message, might be helpful if installation failed

                                    ResultValue rVal = new ResultValue(ResultState.Error);

                                    message.AppendLine("--ERROR: Installation failed with exit code " + code.ToString());

                                    if (data != null)
                                    {
                                        log4.Debug("Evt: " + data.EventWritten.ToString() + " , ID: " + data.EventCode.ToString());

                                        rVal.addValue("msiEvtMsg", data.FullMsg);

                                        message.AppendLine("---Last known msi error: " + data.FullMsg);

                                    }

                                    rVal.addValue("errCode", code);
                                    result.addValue("installErr", rVal);


                                }
                                else
                                {
                                    // Activation follows immediately after a successful install.
                                    // The thread then blocks for 60 seconds before the product
                                    // info below is read.
                                    mESET.doActivation(activationKey, businessUser, businessPW);
                                    Thread.Sleep(1000 * 60); //wait a min to get the product info, seems getting data returns after setting product always an untypical mix of false values...
                                }
                            }

                        }
                        else
                        {
                            // The single & evaluates both sides, so isModulUpToDate runs even when
                            // autoUpdate is false. An upgrade starts only when the module is
                            // outdated and autoUpdate is set.
                            if (!mESET.isModulUpToDate(link) & autoUpdate)
                            {
                                log4.Debug("Modul not up to date, starting upgrade!");

                                // Upgrade install (second argument true). Failure is reported the
                                // same way as a fresh install, under "installErr" with the exit
                                // code and the last installer event.
                                int code = mESET.install(link, true);

                                if (code != 0)
                                {
                                    result.State = ResultState.Error; //mark result error
                                    EventData data = EventLog.getSingleEvent("Application", "MsiInstaller", 10005, false); //get latest msi error message, might be helpful if installation failed

                                    ResultValue rVal = new ResultValue(ResultState.Error);

                                    message.AppendLine("--ERROR: Installation failed with exit code " + code.ToString());

                                    if (data != null)
                                    {
                                        log4.Debug("Evt: " + data.EventWritten.ToString() + " , ID: " + data.EventCode.ToString());

                                        rVal.addValue("msiEvtMsg", data.FullMsg);

                                        message.AppendLine("---Last known msi error: " + data.FullMsg);
                                    }
                                    rVal.addValue("errCode", code);
                                    result.addValue("installErr", rVal);
                                }
                            }
                        }
                    }

                    // Re-checked because an install failure or a detected foreign product has
                    // already set Error. In that case product info is not queried and only the
                    // whitelist baseline is saved.
                    if (result.State == ResultState.OK)
                    {
                        // The command status carries an EsetProductInfo in Result only when State
                        // is OK. Any other state turns the whole result into an error and skips
                        // every check below.
                        ESETCommandStatus espInfoRes = mESET.getESETProductInfo();

                        EsetProductInfo espInfo = new EsetProductInfo();

                        if (espInfoRes.State == ESETCmdState.OK)
                        {
                            espInfo = (EsetProductInfo)espInfoRes.Result;
                        }
                        else
                        {
                            result.State = ResultState.Error; //mark result error

                            // A deactivated remote management interface gets its own key,
                            // "rmmDisabled". Every other failure goes under "unknownRMMErr" with
                            // the wrapper's error text.
                            if (espInfoRes.State == ESETCmdState.RMM_Deactivated)
                            {
                                result.addValue("rmmDisabled", new ResultValue(ResultState.Error));
                                message.AppendLine("--ERROR: ESET RMM is deactivated or not properly configured!");
                            }
                            else
                            {
                                ResultValue rVal = new ResultValue(ResultState.Error);
                                rVal.addValue("msg", espInfoRes.ErrorMsg);

                                result.addValue("unknownRMMErr", rVal);
                                message.AppendLine("--ERROR: ESET RMM could not execute command properly, error message is: " + espInfoRes.ErrorMsg);
                            }

                        }

                        if (result.State == ResultState.OK)
                        {
                            // Set whenever a setting or activation is sent. Product info is then
                            // read again so the grading below reflects the new state.
                            bool changed = false; //monitors if settings were changed
                            // Real-time protection is expected on unless the database holds a
                            // pause that has not yet ended. In monitoring-only mode it always
                            // stays true.
                            bool isRTActive = true;
                            DateTime deacTill = DateTime.MinValue;
                            if (!monitoringOnly)
                            {
                                //check if license should be changed
                                bool moveLicense = false;
                                try
                                {
                                    // moveLicense is set when a stored pair exists and differs
                                    // from the current one. Example: stored "A||u1", now key "B"
                                    // with user "u1", gives "B||u1", which differs, so activation
                                    // runs regardless of the throttle. An empty or missing stored
                                    // value, as on a first run, never triggers it.
                                    if (db != null)
                                    {
                                        string dbLicenseData = db.readFromDB(DB_LICENSEDATA);
                                        if (!String.IsNullOrEmpty(dbLicenseData))
                                        {
                                            //Format of license data: <license>||<business>
                                            if (dbLicenseData != (activationKey + "||" + businessUser))
                                            {
                                                moveLicense = true;
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }

                                //check if real time is deactivated
                                try
                                {
                                    if (db != null)
                                    {
                                        // Element 0 is the expected real-time state and element 1
                                        // the pause end, or MinValue when none is stored. Any
                                        // exception keeps the defaults above, protection on.
                                        Object[] rawResult = isRealTimeGuardActive(db);
                                        isRTActive = (bool)rawResult[0];
                                        deacTill = (DateTime)rawResult[1];
                                    }
                                }
                                catch (Exception)
                                {

                                }


                                log4.Debug("isRTActive: " + isRTActive.ToString());
                                log4.Debug("Deac Till: " + deacTill.ToString());


                                //check when last activattion try was made
                                try
                                {

                                    // A stored value that fails to parse leaves the in-memory
                                    // lastActivationTry from an earlier call unchanged.
                                    string time = db.readFromDB(DB_LASTACTIVATIONTRY);
                                    if (!String.IsNullOrEmpty(time))
                                    {
                                        lastActivationTry = DateTime.Parse(time);
                                    }

                                }
                                catch (Exception)
                                {

                                }


                                //check if activation should be done
                                if (espInfo.ExpirationDate == DateTime.MinValue | moveLicense)
                                {

                                    // Activation is considered when the product reports no
                                    // expiration date (MinValue) or when the license pair changed.
                                    log4.Debug("Last activation try was on: " + lastActivationTry.ToString());

                                    // Example: last try at 10:00 and now 17:00 gives 7 hours,
                                    // which is over 6, so activation runs. A try at 14:00 gives 3
                                    // hours, and nothing happens unless the license pair changed.
                                    double diffHours = (DateTime.Now - lastActivationTry).TotalHours;

                                    if (moveLicense || diffHours > 6)
                                    {
                                        log4.Debug("Do activation!");
                                        mESET.doActivation(activationKey, businessUser, businessPW);
                                        lastActivationTry = DateTime.Now;
                                        // The try time is saved before grading, so the
                                        // short-expiry activation further down sees it and does
                                        // not activate a second time in the same run.
                                        db.saveInDB(DB_LASTACTIVATIONTRY, lastActivationTry.ToString());
                                        changed = true;
                                    }
                                }

                                //check if protections are correct, set them accordingly
                                if (espInfo.OnAccessActive != isRTActive)
                                {
                                    // A component is switched only when its reported state differs
                                    // from the wanted one. For real-time protection the wanted
                                    // state comes from the pause logic, not from a parameter. A
                                    // non-empty error message from the command is only logged.
                                    ESETCommandStatus csOasRealTime = mESET.updateComponentState(ESETComponent.OAS_RealTime, isRTActive);

                                    log4.Debug("CmdState for RealTime: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csOasRealTime.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message RealTime: " + csOasRealTime.ErrorMsg);
                                    }

                                    changed = true;
                                }

                                // Device control follows deviceGuardEnabled. The same
                                // compare-then-switch pattern is used for mail, web, network scan
                                // and IDS below, and each switch sets changed.
                                if (espInfo.DeviceProtectActive != deviceGuardEnabled)
                                {
                                    ESETCommandStatus csOasDevice = mESET.updateComponentState(ESETComponent.OAS_DeviceControl, deviceGuardEnabled);

                                    log4.Debug("CmdState for Device: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csOasDevice.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message Device: " + csOasDevice.ErrorMsg);
                                    }

                                    changed = true;
                                }


                                if (espInfo.MailProtectActive != mailGuardEnabled)
                                {

                                    ESETCommandStatus csOasMail = mESET.updateComponentState(ESETComponent.OAS_MailChecker, mailGuardEnabled);

                                    log4.Debug("CmdState for Mail: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csOasMail.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message Mail: " + csOasMail.ErrorMsg);
                                    }
                                    changed = true;
                                }

                                if (espInfo.WebProtectActive != webGuardEnabled)
                                {

                                    ESETCommandStatus csOasWeb = mESET.updateComponentState(ESETComponent.OAS_WebChecker, webGuardEnabled);

                                    log4.Debug("CmdState for Web: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csOasWeb.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message Web: " + csOasWeb.ErrorMsg);
                                    }
                                    changed = true;
                                }

                                if (espInfo.GuardNetworkScanActive != guardNetworkScanEnabled)
                                {

                                    ESETCommandStatus csOasNetwork = mESET.updateComponentState(ESETComponent.OAS_GuardNetwork, guardNetworkScanEnabled);

                                    log4.Debug("CmdState for Guard network: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csOasNetwork.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message Guard network: " + csOasNetwork.ErrorMsg);
                                    }
                                    changed = true;
                                }

                                // IDS follows idsEnabled. The short overload always passes true,
                                // so there IDS is always expected on.
                                if (espInfo.IDSActive != idsEnabled)
                                {
                                    ESETCommandStatus csIDS = mESET.updateComponentState(ESETComponent.OAS_IDS, idsEnabled);

                                    log4.Debug("CmdState for IDS: " + espInfoRes.State.ToString());
                                    if (!String.IsNullOrEmpty(csIDS.ErrorMsg))
                                    {
                                        log4.Debug("CmdState message IDS: " + csIDS.ErrorMsg);
                                    }
                                    changed = true;
                                }

                                //Transfer lists to ESET
                                bool updatePaths = true;
                                // Each flag starts true and becomes false only when both the
                                // previously saved list and the new list are empty. Contents are
                                // not compared, so any non-empty list on either side is pushed
                                // every run. Example: last ["C:\\a"] and new [] still pushes the
                                // empty list. If reading the database throws, all three stay true.
                                bool updateUrls = true;
                                bool updateProcs = true;

                                try
                                {
                                    if (db != null)
                                    {
                                        string lastResultList = db.readFromDB(DB_LASTLIST_FILESANDDIRS);
                                        List<string> lastList = new List<string>();
                                        if (!String.IsNullOrEmpty(lastResultList))
                                        {
                                            // The stored value is a JSON array of strings written
                                            // at the end of the previous run.
                                            lastList = JsonConvert.DeserializeObject<List<string>>(lastResultList);
                                        }

                                        if ((lastList.Count == 0) & (fileList.Count == 0))
                                        {
                                            updatePaths = false; //no need to update Paths
                                        }

                                        string lastResultListUrls = db.readFromDB(DB_LASTLIST_URLS);
                                        List<string> lastListUrls = new List<string>();
                                        if (!String.IsNullOrEmpty(lastResultListUrls))
                                        {
                                            lastListUrls = JsonConvert.DeserializeObject<List<string>>(lastResultListUrls);
                                        }

                                        if ((lastListUrls.Count == 0) & (urlList.Count == 0))
                                        {
                                            updateUrls = false; //no need to update Urls
                                        }

                                        string lastResultListProcs = db.readFromDB(DB_LASTLIST_PROCS);
                                        List<string> lastListProcs = new List<string>();
                                        if (!String.IsNullOrEmpty(lastResultListProcs))
                                        {
                                            lastListProcs = JsonConvert.DeserializeObject<List<string>>(lastResultListProcs);
                                        }


                                        if ((lastListProcs.Count == 0) & (procList.Count == 0))
                                        {
                                            updateProcs = false; //no need to update Procs
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }


                                log4.Debug("update Paths: " + updatePaths.ToString());
                                // Paths, URLs and processes are sent separately. Each call
                                // receives the full current list, not a difference against the
                                // previous one.
                                if (updatePaths) mESET.updatePathRules(fileList);

                                log4.Debug("update urls: " + updateUrls.ToString());
                                log4.Debug("Paths: " + fileList.Count.ToString());
                                if (updateUrls) mESET.updateUrlRules(urlList);

                                log4.Debug("update procs: " + updateProcs.ToString());
                                log4.Debug("Paths: " + procList.Count.ToString());
                                if (updateProcs) mESET.updateProcesses(procList);


                                // USB rules are applied only when device protection was active in
                                // the info read before this run's changes. Turning device control
                                // on in this run therefore applies the USB rules only on the next
                                // run.
                                if (espInfo.DeviceProtectActive)
                                {
                                    mESET.updateUSBRules(usbList, blockAllUSB);
                                }

                                //check if scan needs to be changed
                                if (!String.IsNullOrEmpty(scanOnDaysRAW) && !String.IsNullOrEmpty(scanStartTimeRAW))
                                {
                                    //Calculate dayObj
                                    DaysOfWeek dayObj = DaysOfWeek.parseScanOnDays(scanOnDaysRAW);
                                    // The scan task is created every run when both the days and
                                    // the start time are given. If either is empty, the scan
                                    // schedule is left as it is.
                                    mESET.createScanTask(dayObj, scanStartTimeRAW);
                                }
                                // Browser alert notifications are switched off on every
                                // non-monitoring run, whatever the parameters say.
                                mESET.updateNotifications(ESETNotification.BrowserAlerts, false);

                                mESET.setTerminalMode(silentMode);

                                // An explicit proxy URL wins and is combined with proxyPort.
                                // proxyConfig is used only when no URL is given, and with neither
                                // present no proxy call is made.
                                if (!String.IsNullOrEmpty(proxyUrl))
                                {
                                    ProxyConfig pC = new ProxyConfig(ProxyType.CustomUrl_Port, proxyUrl, proxyPort);
                                    pC.Type = ProxyType.CustomUrl_Port;
                                    mESET.setProxy(pC);
                                }
                                else if (proxyConfig != null)
                                {
                                    mESET.setProxy(proxyConfig);
                                }

                                if (changed)
                                {
                                    // Re-reads the product info so the grading below sees the
                                    // state after this run's changes, not the state from before
                                    // them.
                                    espInfo = (EsetProductInfo)mESET.getESETProductInfo().Result; //get updated value
                                }

                            }

                            // Product section. arePInfoError only sets this section's
                            // summaryState. result.State is set separately at each error point.
                            ResultValue pInfo = new ResultValue(ResultState.Info);
                            bool arePInfoError = false;
                            pInfo.addValue("name", espInfo.ProductName);
                            pInfo.addValue("version", espInfo.ProductVersion);

                            message.AppendLine("--Product: " + espInfo.ProductName);
                            message.AppendLine("--Version: " + espInfo.ProductVersion);

                            // Days since the last successful update, rounded to one decimal.
                            // Example: 2 days 12 hours gives 2.5, and with maxDaysPattern 2 that
                            // counts as late. A MinValue date produces a huge value and always
                            // counts as late.
                            double diffUpdate = Math.Round((DateTime.Now - espInfo.LastSuccessFullUpdate).TotalDays, 1);
                            if (diffUpdate > maxDaysPattern)
                            {
                                bool showIt = true;
                                DateTime ignoredTill = DateTime.MinValue;
                                //ignore if its minVal, maybe something went wrong on client
                                if (espInfo.LastSuccessFullUpdate == DateTime.MinValue)
                                {
                                    //but not for 2 hours!
                                    try
                                    {
                                        // Grace for a missing update date. On the first sighting
                                        // the time is stored and the condition is shown as Info
                                        // until two hours later. After two hours showIt stays true
                                        // and it becomes an error. Example: first seen 08:00,
                                        // ignored until 10:00. If the database throws, the missing
                                        // date is reported as an error at once.
                                        if (db != null)
                                        {
                                            string lastReceivedNoUpdateData = db.readFromDB(DB_LASTRECEIVED_NOUPDATEDATA);
                                            //No Value in db
                                            if (String.IsNullOrEmpty(lastReceivedNoUpdateData))
                                            {
                                                showIt = false;
                                                db.saveInDB(DB_LASTRECEIVED_NOUPDATEDATA, DateTime.Now.ToString());
                                                ignoredTill = DateTime.Now.AddHours(2);
                                            }
                                            else
                                            {
                                                DateTime lrNoUpdateDate = DateTime.Parse(lastReceivedNoUpdateData);
                                                if ((DateTime.Now - lrNoUpdateDate).TotalHours < 2)
                                                {
                                                    showIt = false;
                                                    ignoredTill = lrNoUpdateDate.AddHours(2);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }

                                    // Flags that the product reported no update date at all,
                                    // whether or not it is still within the grace period.
                                    pInfo.addValue("noUpdDate", 1);
                                }

                                if (showIt)
                                {
                                    result.State = ResultState.Error;
                                    pInfo.addValue("updState", ResultState.Error);

                                    arePInfoError = true;

                                    message.AppendLine("--ERROR: Last update is from " + espInfo.LastSuccessFullUpdate.ToString());
                                }
                                else
                                {
                                    // While ignored, the update state is Info and result.State is
                                    // left alone. arePInfoError is still set, so the section's
                                    // summaryState comes out as Error.
                                    pInfo.addValue("updState", ResultState.Info);
                                    arePInfoError = true;

                                    message.AppendLine("--INFO: Last update is from " + espInfo.LastSuccessFullUpdate.ToString());
                                    message.AppendLine("------Ignored till " + ignoredTill.ToString());
                                    pInfo.addValue("updStateIgnTill", ignoredTill.ToString());
                                }
                            }
                            else
                            {

                                //delete ignore date if its there
                                try
                                {
                                    if (db != null)
                                    {
                                        // Updates are within the limit, so any stored grace
                                        // timestamp is removed. A later missing date then starts a
                                        // fresh two-hour grace.
                                        db.deleteFromDB(DB_LASTRECEIVED_NOUPDATEDATA);
                                    }
                                }
                                catch (Exception)
                                {

                                }



                                pInfo.addValue("updState", ResultState.OK);
                                message.AppendLine("--OK: Last update is from " + espInfo.LastSuccessFullUpdate.ToString());
                            }
                            pInfo.addValue("updDate", espInfo.LastSuccessFullUpdate);
                            pInfo.addValue("updDays", diffUpdate);


                            // Days until expiry, rounded to one decimal. Example: 10.4 days left
                            // is below 15 and counts as an error. A MinValue expiration date gives
                            // a large negative value and also counts as an error.
                            double diffLicense = Math.Round((espInfo.ExpirationDate - DateTime.Now).TotalDays, 1);
                            if (diffLicense < 15)
                            {
                                arePInfoError = true;
                                result.State = ResultState.Error;
                                pInfo.addValue("licState", ResultState.Error);

                                message.AppendLine("--ERROR: License expires on " + espInfo.ExpirationDate.ToString());

                                //try to activate because license expires shortly!
                                if (!monitoringOnly)
                                {
                                    try
                                    {
                                        double diffActTry = (DateTime.Now - lastActivationTry).TotalHours;
                                        log4.Debug("Last activation try: " + lastActivationTry.ToString());
                                        // The same six-hour throttle as above. If activation
                                        // already ran earlier in this run, lastActivationTry is
                                        // now, so it does not repeat.
                                        if (diffActTry > 6)
                                        {
                                            mESET.doActivation(activationKey, businessUser, businessPW);
                                            lastActivationTry = DateTime.Now;
                                            db.saveInDB(DB_LASTACTIVATIONTRY, lastActivationTry.ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }

                            }
                            else
                            {
                                pInfo.addValue("licState", ResultState.OK);
                                message.AppendLine("--OK: License expires on " + espInfo.ExpirationDate.ToString());
                            }
                            pInfo.addValue("licDate", espInfo.ExpirationDate);
                            pInfo.addValue("licDays", diffLicense);


                            // A pending reboot is always flagged with "rebReq". It makes the
                            // result an error only when ignoreRebootRequired is false; otherwise
                            // its state is Info.
                            if (espInfo.RebootRequired)
                            {
                                pInfo.addValue("rebReq", "1");
                                if (!ignoreRebootRequired)
                                {
                                    result.State = ResultState.Error;
                                    arePInfoError = true;
                                    pInfo.addValue("rebReqState", ResultState.Error);
                                }
                                else
                                {
                                    pInfo.addValue("rebReqState", ResultState.Info);
                                }
                            }
                            else
                            {
                                pInfo.addValue("rebReqState", ResultState.OK);
                            }

                            if (arePInfoError)
                            {
                                pInfo.addValue("summaryState", ResultState.Error);
                            }
                            else
                            {
                                pInfo.addValue("summaryState", ResultState.OK);
                            }
                            result.addValue("prodInfo", pInfo);


                            message.AppendLine();
                            message.AppendLine("Module Overview");
                            message.AppendLine("--------------------------------------");


                            ResultValue modInfo = new ResultValue(ResultState.Info);
                            bool areModInfoError = false;

                            // Three outcomes. Protection off while expected on is an error. Off
                            // during a running pause is Info, with the pause end when one is
                            // known. On is OK even during a pause, which can happen before the
                            // switch-off is applied.
                            if (!espInfo.OnAccessActive & isRTActive)
                            {
                                result.State = ResultState.Error;
                                modInfo.addValue("onAccState", ResultState.Error);
                                modInfo.addValue("expectAccStr", "Deactivated");
                                message.AppendLine("--ERROR: On-Access Guard is deactivated!");
                                areModInfoError = true;
                            }
                            else if (!espInfo.OnAccessActive && !isRTActive)
                            {
                                modInfo.addValue("onAccState", ResultState.Info);
                                message.AppendLine("--INFO: On-Access Guard is deactivated!");
                                modInfo.addValue("expectAccStr", "Deactivated");
                                if (deacTill != DateTime.MinValue)
                                {
                                    modInfo.addValue("onAccDeactTime", deacTill.ToString());
                                }
                            }
                            else
                            {
                                modInfo.addValue("expectAccStr", "Activated");
                                modInfo.addValue("onAccState", ResultState.OK);
                                message.AppendLine("--OK: On-Access Guard is activated!");
                                modInfo.addValue("onAccIsActive", 1);
                            }


                            // Any mismatch between the reported and the wanted mail state is an
                            // error in either direction. The "expect…Str" value holds the opposite
                            // of the current state on error and the current state when OK. The
                            // "…IsActive" flag is added only when the component is on. Web,
                            // device, network scan and IDS below follow the same scheme.
                            if (espInfo.MailProtectActive != mailGuardEnabled)
                            {
                                result.State = ResultState.Error;
                                modInfo.addValue("mailGuardState", ResultState.Error);
                                areModInfoError = true;
                                if (espInfo.MailProtectActive)
                                {
                                    modInfo.addValue("mailGuardIsActive", 1);
                                    modInfo.addValue("expectMailGuardStr", "Deactivated");
                                    message.AppendLine("--ERROR: Mail Guard is activated!");

                                }
                                else
                                {
                                    message.AppendLine("--ERROR: Mail Guard is deactivated!");
                                    modInfo.addValue("expectMailGuardStr", "Activated");
                                }
                            }
                            else
                            {
                                modInfo.addValue("mailGuardState", ResultState.OK);

                                if (espInfo.MailProtectActive)
                                {
                                    modInfo.addValue("mailGuardIsActive", 1);
                                    modInfo.addValue("expectMailGuardStr", "Activated");
                                    message.AppendLine("--OK: Mail Guard is activated!");

                                }
                                else
                                {
                                    message.AppendLine("--OK: Mail Guard is deactivated!");
                                    modInfo.addValue("expectMailGuardStr", "Deactivated");
                                }
                            }


                            // Web protection is graded against webGuardEnabled with the same error
                            // and flag scheme as the mail guard.
                            if (espInfo.WebProtectActive != webGuardEnabled)
                            {
                                result.State = ResultState.Error;
                                modInfo.addValue("webGuardState", ResultState.Error);
                                areModInfoError = true;
                                if (espInfo.WebProtectActive)
                                {
                                    modInfo.addValue("webGuardIsActive", 1);
                                    message.AppendLine("--ERROR: Web Protection is activated!");
                                    modInfo.addValue("expectwebGuardStr", "Deactivated");
                                }
                                else
                                {
                                    message.AppendLine("--ERROR: Web Protection is deactivated!");
                                    modInfo.addValue("expectwebGuardStr", "Activated");
                                }
                            }
                            else
                            {
                                modInfo.addValue("webGuardState", ResultState.OK);
                                if (espInfo.WebProtectActive)
                                {
                                    modInfo.addValue("webGuardIsActive", 1);

                                    message.AppendLine("--OK: Web Protection is activated!");
                                    modInfo.addValue("expectwebGuardStr", "Activated");
                                }
                                else
                                {
                                    message.AppendLine("--OK: Web Protection is deactivated!");
                                    modInfo.addValue("expectwebGuardStr", "Deactivated");
                                }
                            }


                            if (espInfo.DeviceProtectActive != deviceGuardEnabled)
                            {
                                //if update is late, this produces a false alarm, but its ok
                                result.State = ResultState.Error;
                                // A device-control mismatch is reported with the same keys pattern
                                // as mail and web, under "devGuardState".
                                modInfo.addValue("devGuardState", ResultState.Error);
                                areModInfoError = true;
                                if (espInfo.DeviceProtectActive)
                                {
                                    modInfo.addValue("devGuardIsActive", 1);
                                    message.AppendLine("--ERROR: Device Protection is activated!");
                                    modInfo.addValue("expectDevGuardStr", "Deactivated");
                                }
                                else
                                {
                                    message.AppendLine("--ERROR: Device Protection is deactivated!");
                                    modInfo.addValue("expectDevGuardStr", "Activated");
                                }

                            }
                            else
                            {
                                modInfo.addValue("devGuardState", ResultState.OK);

                                if (espInfo.DeviceProtectActive)
                                {
                                    modInfo.addValue("devGuardIsActive", 1);
                                    message.AppendLine("--OK: Device Protection is activated!");
                                    modInfo.addValue("expectDevGuardStr", "Activated");
                                }
                                else
                                {
                                    message.AppendLine("--OK: Device Protection is deactivated!");
                                    modInfo.addValue("expectDevGuardStr", "Deactivated");
                                }

                            }

                            // Network scan mismatches are graded the same way, under
                            // "guardNetScanState".
                            if (espInfo.GuardNetworkScanActive != guardNetworkScanEnabled)
                            {
                                result.State = ResultState.Error;
                                modInfo.addValue("guardNetScanState", ResultState.Error);
                                areModInfoError = true;
                                if (espInfo.GuardNetworkScanActive)
                                {
                                    modInfo.addValue("guardNetScanIsActive", 1);
                                    message.AppendLine("--ERROR: Network Scan ( Guard ) is activated!");
                                    modInfo.addValue("expectGuardNetScanStr", "Deactivated");
                                }
                                else
                                {
                                    message.AppendLine("--ERROR: Network Scan ( Guard ) is deactivated!");
                                    modInfo.addValue("expectGuardNetScanStr", "Activated");
                                }

                            }
                            else
                            {
                                modInfo.addValue("guardNetScanState", ResultState.OK);

                                if (espInfo.GuardNetworkScanActive)
                                {
                                    modInfo.addValue("guardNetScanIsActive", 1);
                                    message.AppendLine("--OK: Network Scan ( Guard ) is activated!");
                                    modInfo.addValue("expectGuardNetScanStr", "Activated");
                                }
                                else
                                {
                                    message.AppendLine("--OK: Network Scan ( Guard )n is deactivated!");
                                    modInfo.addValue("expectGuardNetScanStr", "Deactivated");
                                }

                            }

                            // IDS is graded against idsEnabled. With the short overload a product
                            // that has IDS off is always an error.
                            if (espInfo.IDSActive != idsEnabled)
                            {
                                result.State = ResultState.Error;
                                modInfo.addValue("idsState", ResultState.Error);
                                areModInfoError = true;
                                if (espInfo.IDSActive)
                                {
                                    modInfo.addValue("idsIsActive", 1);
                                    message.AppendLine("--ERROR: Network Intrusion Detection (IDS) is activated!");
                                    modInfo.addValue("expectIdsStr", "Deactivated");
                                }
                                else
                                {
                                    message.AppendLine("--ERROR: Network Intrusion Detection (IDS) is deactivated!");
                                    modInfo.addValue("expectIdsStr", "Activated");
                                }

                            }
                            else
                            {
                                modInfo.addValue("idsState", ResultState.OK);

                                if (espInfo.IDSActive)
                                {
                                    modInfo.addValue("idsIsActive", 1);
                                    message.AppendLine("--OK: Network Intrusion Detection (IDS) is activated!");
                                    modInfo.addValue("expectIdsStr", "Activated");
                                }
                                else
                                {
                                    message.AppendLine("--OK: Network Intrusion Detection (IDS) is deactivated!");
                                    modInfo.addValue("expectIdsStr", "Deactivated");
                                }

                            }






                            // The module summary is Error if any component mismatched. A paused
                            // on-access guard alone keeps it OK.
                            if (areModInfoError)
                            {
                                modInfo.addValue("summaryState", ResultState.Error);
                            }
                            else
                            {
                                modInfo.addValue("summaryState", ResultState.OK);
                            }
                            result.addValue("moduleInfo", modInfo);

                            message.AppendLine();
                            message.AppendLine("Virus Overview");
                            message.AppendLine("--------------------------------------");


                            bool noVirND = false;
                            // Each unhandled infection adds its own value under the repeated key
                            // "virTable" and makes the result an error. Handled entries are
                            // ignored here.
                            foreach (ESETVirusEntry vEntry in espInfo.VirusEntries)
                            {
                                if (!vEntry.IsHandled)
                                {
                                    noVirND = true;
                                    result.State = ResultState.Error;

                                    ResultValue vir = new ResultValue(ResultState.Error);

                                    vir.addValue("name", vEntry.Name);

                                    try
                                    {
                                        // Long paths are shortened for the structured value, while
                                        // the report text keeps the full path. If shortening
                                        // throws, for example on a null path, the raw value is
                                        // stored.
                                        vir.addValue("file", shortenFilePath(vEntry.File));
                                    }
                                    catch (Exception)
                                    {
                                        vir.addValue("file", vEntry.File);
                                    }

                                    vir.addValue("proc", vEntry.Process);
                                    vir.addValue("date", vEntry.TimeOccured);
                                    vir.addValue("actTaken", vEntry.ActionTaken);


                                    message.AppendLine("--ERROR: Virus " + vEntry.Name + " found on " + vEntry.TimeOccured.ToString());
                                    message.AppendLine("---------File: " + vEntry.File);
                                    message.AppendLine("---------Action: " + vEntry.ActionTaken);
                                    if (!String.IsNullOrEmpty(vEntry.ActionError))
                                    {
                                        vir.addValue("actErr", vEntry.ActionError);
                                        message.AppendLine("---------Action Error: " + vEntry.ActionError);
                                    }

                                    result.addValue("virTable", vir);

                                    message.AppendLine();
                                }
                            }
                            // The OK marker appears only when not a single unhandled entry was
                            // found.
                            if (!noVirND)
                            {
                                result.addValue("noVirFnd", new ResultValue(ResultState.OK));

                                message.AppendLine("---OK: No unhandled virus infections found");
                            }

                            //report handled infections
                            try
                            {
                                // The section is built only when daysHandledAlert is above 0.
                                // Handled entries older than that many days are skipped. Example:
                                // with 7, an infection from 8 days ago is skipped and one from 2
                                // days ago is listed. Any listed entry turns the whole result into
                                // an error.
                                if (daysHandledAlert > 0)
                                {
                                    message.AppendLine();
                                    message.AppendLine("Latest handled infections");
                                    message.AppendLine("--------------------------------------");

                                    List<ResultValue> tmpInfVals = new List<ResultValue>(); ;
                                    foreach (ESETVirusEntry vEntry in espInfo.VirusEntries)
                                    {
                                        if (vEntry.IsHandled)
                                        {
                                            //only show x days
                                            if ((DateTime.Now - vEntry.TimeOccured).TotalDays > daysHandledAlert)
                                            {
                                                continue;
                                            }

                                            ResultValue vir = new ResultValue(ResultState.Error);

                                            vir.addValue("name", vEntry.Name);

                                            try
                                            {
                                                vir.addValue("file", shortenFilePath(vEntry.File));
                                            }
                                            catch (Exception)
                                            {
                                                vir.addValue("file", vEntry.File);
                                            }

                                            vir.addValue("proc", vEntry.Process);
                                            vir.addValue("date", vEntry.TimeOccured);
                                            vir.addValue("actTaken", vEntry.ActionTaken);

                                            message.AppendLine("--ERROR: Infection " + vEntry.Name + " found on " + vEntry.TimeOccured.ToString());
                                            message.AppendLine("---------File: " + vEntry.File);
                                            message.AppendLine("---------Action: " + vEntry.ActionTaken);

                                            tmpInfVals.Add(vir);

                                            message.AppendLine();
                                        }
                                    }

                                    ResultValue infOVVal = null;
                                    if (tmpInfVals.Count > 0)
                                    {
                                        result.State = ResultState.Error;

                                        infOVVal = new ResultValue(ResultState.Error);
                                    }
                                    else
                                    {
                                        infOVVal = new ResultValue(ResultState.Info);

                                    }


                                    // The container always records the day window, even when no
                                    // handled infection fell inside it.
                                    infOVVal.addValue("daysHandledAlert", daysHandledAlert);

                                    // All handled entries are added to the one container under the
                                    // repeated key "items", which itself goes under "infTable".
                                    tmpInfVals.ForEach(item => infOVVal.addValue("items", item));

                                    result.addValue("infTable", infOVVal);

                                }
                            }
                            catch (Exception)
                            {

                            }



                            message.AppendLine("");
                            message.AppendLine("Security alerts");
                            message.AppendLine("-------------------------------------------");

                            int noActiveAlerts = 0;
                            // Alerts are evaluated only when the list is non-empty and AlertStatus
                            // is 1 or 2. Any other status is reported as no relevant alerts,
                            // whatever IDs are listed.
                            if (espInfo.AlertIds.Count > 0)
                            {
                                if ((espInfo.AlertStatus == 1) | (espInfo.AlertStatus == 2))
                                {
                                    foreach (string singleAlert in espInfo.AlertIds)
                                    {
                                        // The two cloud-unreachable alerts are suppressed for
                                        // three days from when this instance first saw either of
                                        // them. Example: first seen Monday 09:00, still ignored
                                        // until Thursday 09:00 and counted after that. A new
                                        // instance starts the window again.
                                        if ((singleAlert.Equals("cloud_classification_integration.cloud_not_reachable")) ||
                                            (singleAlert.Equals("eset_notifications_integration.cloud_not_reachable")))
                                        {
                                            if (liveGridAlert == DateTime.MinValue)
                                            {
                                                liveGridAlert = DateTime.Now;
                                            }

                                            if (liveGridAlert >= DateTime.Now.AddDays(-3))
                                            {
                                                //ignore alert till duration is over
                                                continue;
                                            }

                                        }

                                        // Every other alert, and a cloud alert whose window has
                                        // passed, counts. It adds its ID under the repeated key
                                        // "alerts" and makes the result an error.
                                        noActiveAlerts++;



                                        message.AppendLine("---ERROR: Alert '" + singleAlert + "' found");
                                        ResultValue val = new ResultValue(ResultState.Error);
                                        val.addValue("id", singleAlert);
                                        result.addValue("alerts", val);

                                        result.State = ResultState.Error;
                                    }
                                }
                                else
                                {
                                    message.AppendLine("---OK: No relevant alerts found!");
                                    result.addValue("noAlerts", new ResultValue(ResultState.OK));
                                }
                            }
                            else
                            {
                                message.AppendLine("---OK: No relevant alerts found!");
                                result.addValue("noAlerts", new ResultValue(ResultState.OK));
                            }
                            // When no alert was counted, including when all were suppressed, the
                            // OK line and the "noAlerts" value are added here as well.
                            if (noActiveAlerts == 0)
                            {
                                message.AppendLine("---OK: No relevant alerts found!");
                                result.addValue("noAlerts", new ResultValue(ResultState.OK));
                            }
                        }
                    }

                    // The baseline is saved whenever the entry state was OK, also in
                    // monitoring-only mode and also after install or product-info errors. The next
                    // run compares against these lists and this license pair.
                    try
                    {
                        if (db != null)
                        {
                            string pathsToWrite = JsonConvert.SerializeObject(fileList);
                            db.saveInDB(DB_LASTLIST_FILESANDDIRS, pathsToWrite);

                            string urlsToWrite = JsonConvert.SerializeObject(urlList);
                            db.saveInDB(DB_LASTLIST_URLS, urlsToWrite);

                            string procsToWrite = JsonConvert.SerializeObject(procList);
                            db.saveInDB(DB_LASTLIST_PROCS, procsToWrite);

                            db.saveInDB(DB_LICENSEDATA, activationKey + "||" + businessUser);
                        }
                    }
                    catch (Exception)
                    {
                    }

                }

            }
            catch (Exception e)
            {
                // Any exception escaping the steps above is logged, recorded as "unknownErr" and
                // marks the result as an error. The partial report written so far is kept.
                log4.Debug("ManagedESET, execute", e);

                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error; //mark result error
                message.AppendLine("--ERROR: An unknown error has occured during the execution of the ManagedESET check");
            }


            result.Message = message.ToString();

            return result;

        }

        /// <summary>
        /// Activates at once, ignoring the six-hour throttle, and records the try time so the next
        /// check's throttle counts from now. Any exception, including one from a null db, is only
        /// logged.
        /// </summary>
        public void forceActivation(string keyOrID, string username, string password, SensorDB db)
        {
            ManagedESET mESET = new ManagedESET();
            try
            {
                mESET.doActivation(keyOrID, username, password);
                lastActivationTry = DateTime.Now;
                db.saveInDB(DB_LASTACTIVATIONTRY, lastActivationTry.ToString());
            }
            catch (Exception e)
            {
                log4.Debug("ManagedESET force activation", e);
            }
        }

        /// <summary>
        /// Does not switch protection off itself. It stores the pause end and arms a timer. The
        /// next full check reads the pause through isRealTimeGuardActive and turns on-access
        /// protection off, and the timer turns it back on.
        /// </summary>
        public void deactivateRealTimeProtection(GenericTime gu, SensorDB db)
        {
            // Example: a 30-minute pause started at 12:00 ends at 12:30. This value is stored,
            // while the timer below uses the same duration.
            DateTime deacTill = DateTime.Now.AddMinutes(gu.getAsMinutes());

            try
            {

                TimeSpan span = TimeSpan.FromMinutes(gu.getAsMinutes());
                // Any earlier timer is stopped and replaced, so only the newest pause re-enables
                // protection.
                if (realTimeTimer != null)
                {
                    realTimeTimer.Stop();
                    realTimeTimer.Dispose();
                }
                // System.Timers.Timer rejects an interval of zero or less, or one above
                // Int32.MaxValue milliseconds, with an exception. The exception is swallowed here,
                // and the database write below is then skipped as well.
                realTimeTimer = new System.Timers.Timer(span.TotalMilliseconds);
                // AutoReset false makes the timer fire only once.
                realTimeTimer.AutoReset = false;
                realTimeTimer.Elapsed += new ElapsedEventHandler(RealTimeTimer_Elapsed);

                // Start timer
                realTimeTimer.Start();

                //write deac date into db
                db.saveInDB(DB_DEACTIVATE_TILL, deacTill.ToString());
            }
            catch (Exception)
            {
            }

            return;

        }

        /// <summary>
        /// Element 0 is true when real-time protection should be on: no pause stored, the pause
        /// already over, or any error. It is false while a stored pause is still running. Element 1
        /// is the stored pause end, or MinValue. When a pause is running and this instance has no
        /// timer, it also arms one for the remaining time.
        /// </summary>
        private Object[] isRealTimeGuardActive(SensorDB db)
        {
            bool deactivated = true;
            DateTime deactivatedTill = DateTime.MinValue;
            Object[] result = new Object[2];
            try
            {
                //check if real time protection is deactivated
                string fromDB = db.readFromDB(DB_DEACTIVATE_TILL);
                if (!String.IsNullOrEmpty(fromDB))
                {
                    //reading string for deactivate Time
                    log4.Debug("RAWDATA deactivated till: " + fromDB);

                    // The value is parsed with the current culture, matching the culture-dependent
                    // ToString used when it was written.
                    deactivatedTill = DateTime.Parse(fromDB);

                    //check if time is up! then set prot active
                    //0 means its the same date or time is equal!
                    //< 0 means date is before given date
                    if (deactivatedTill.CompareTo(DateTime.Now) <= 0)
                    {
                        deactivated = true;
                    }
                    else
                    {
                        deactivated = false; //maybe its not active! but there is still deac till in db...so security...

                        if (realTimeTimer == null)
                        {
                            //Set real time timer to enable it
                            TimeSpan diff = deactivatedTill - DateTime.Now;
                            // Remaining time in milliseconds. Example: a pause ending in 20
                            // minutes gives 1,200,000 ms.
                            double interval = diff.TotalMilliseconds;
                            // This timer fires once and re-enables protection when the pause ends.
                            realTimeTimer = new System.Timers.Timer(interval);
                            realTimeTimer.AutoReset = false;
                            realTimeTimer.Elapsed += new ElapsedEventHandler(RealTimeTimer_Elapsed);
                            realTimeTimer.Start();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Missing or unreadable data falls back to expecting protection on, so a parse
                // failure never leaves it paused.
                log4.Debug("RAWDATA deactivated till excep");
                //Something went wrong, better activate RealTime guard ( Antivirus shouldn't be 'deactivated' too long...)
                deactivated = true;
            }
            result[0] = deactivated;
            result[1] = deactivatedTill;
            return result;
        }

        /// <summary>
        /// Runs once when the pause ends and switches on-access protection on through a new
        /// wrapper. The stored pause end is left in the database; later checks see it as past and
        /// expect protection on. Failures are only logged.
        /// </summary>
        private void RealTimeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ManagedESET mESET = new ManagedESET();
                mESET.updateComponentState(ESETComponent.OAS_RealTime, true);
            }
            catch (Exception enable)
            {
                log4.Debug("RealTimeGuard , enable Protection failed", enable);
                //can't do anything, engine should try again
            }
        }



        /// <summary>
        /// Returns the blocked-device map from the wrapper. On failure it throws with the same
        /// texts the main check writes into its report.
        /// </summary>
        public Dictionary<string, string> getBlockedDevices()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            ManagedESET mESET = new ManagedESET();
            ESETCommandStatus espInfoRes = mESET.getBlockedDevices();

            if (espInfoRes.State == ESETCmdState.OK)
            {
                result = (Dictionary<string, string>)espInfoRes.Result;
            }
            else
            {
                if (espInfoRes.State == ESETCmdState.RMM_Deactivated)
                {
                    throw new Exception("--ERROR: ESET RMM is deactivated or not properly configured!");
                }
                else
                {
                    throw new Exception("--ERROR: ESET RMM could not execute command properly, error message is: " + espInfoRes.ErrorMsg);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true if either of two registry keys under the product's CurrentVersion branch
        /// exists in HKLM. InstalledVersionInfo is checked first and Info second. For each key the
        /// 32-bit view is tried before the 64-bit view. Any exception leaves the result false.
        /// </summary>
        public bool isEsetInstalled()
        {
            bool result = false;
            RegistryKey localKey32 = null;
            RegistryKey localKey64 = null;

            try
            {


                localKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // The using variable replaces the base key reference with the subkey and disposes
                // it at the end of the block. Null means the key does not exist in this view.
                using (localKey32 = localKey32.OpenSubKey("SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\InstalledVersionInfo"))
                {

                    if (localKey32 == null)
                    {
                        //check the 64 bit registry view
                        localKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        // The 64-bit view is opened only when the 32-bit view lacks the key.
                        localKey64 = localKey64.OpenSubKey("SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\InstalledVersionInfo");
                    }

                    if (localKey32 != null || localKey64 != null)
                    {
                        result = true;
                    }

                }

                // Reached only when neither view has InstalledVersionInfo; the Info key is then
                // tried in the same order.
                if (!result)
                {
                    //check the Info key in the 32 bit registry view
                    localKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    using (localKey32 = localKey32.OpenSubKey("SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\Info"))
                    {
                        if (localKey32 == null)
                        {
                            //check the 64 bit registry view
                            localKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                            localKey64 = localKey64.OpenSubKey("SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\Info");
                        }

                        if (localKey32 != null || localKey64 != null)
                        {
                            result = true;
                        }

                    }
                }

                log4.Debug("installation of ESET detected: " + result.ToString());
            }
            catch (Exception e)
            {
                log4.Debug("exception occured", e);
            }
            finally
            {
                // Whatever keys are still referenced get closed, and errors while closing are
                // ignored, so they never change the returned value.
                try
                {
                    if (localKey32 != null)
                    {
                        localKey32.Close();
                    }
                    if (localKey64 != null)
                    {
                        localKey64.Close();
                    }

                }
                catch (Exception)
                {

                }

            }

            return result;
        }

        /// <summary>
        /// Paths longer than 78 characters become the first 35 characters, then "(..)", then the
        /// last 35, giving 74 characters. Example: a 100-character path becomes 74 characters.
        /// Paths of 78 characters or fewer come back unchanged. A null path throws, and the callers
        /// above catch that and fall back to the raw value.
        /// </summary>
        public string shortenFilePath(string path)
        {
            if (path.Length > 78)
            {

                int toCut = 35;
                string temp = path.Substring(0, toCut);
                string after = path.Substring(path.Length - 35);
                path = temp + "(..)" + after;
            }
            return path;
        }

    }
}
