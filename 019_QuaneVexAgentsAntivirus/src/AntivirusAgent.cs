/*
 * Checks and configures an Avira antivirus product each time execute runs. It validates required
 * parameters, reads product version, last update age and reboot state through AviraInfo, and
 * starts initializing the IVirusManagement object on a thread-pool thread while the calling thread
 * waits for notifications. Once the manager is initialized, it pushes every non-empty config
 * parameter and schedules one scan job and one update job. Notifications drained from the manager
 * become ResultValue entries, and serious ones raise result.State. The static isWorking flag,
 * lastResult, oldValues and randomUpdateTime carry state between execute calls, and getRemoteData
 * starts an on-demand scan.
 */
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Extension;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.Notifications.Avira;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.Antivirus
{
    [QuaneVex.DataTypes.Agents.Agent("AntivirusAgent", "72AC0BFD-0B0C-450C-92EB-354334B4DAAB", true, Category = "Operating System", Author = "Alex Sample", Version = "1.0", CreateDate = "07.10.2015")]
    public class AntivirusAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(AntivirusAgent));

        /// <summary>
        /// Shared by every instance of the agent; guards isWorking so that at most one background
        /// initialization is queued at a time.
        /// </summary>
        private static volatile object workingSync = new object();
        /// <summary>
        /// Set to true when the initialization work item is queued and reset to false only when
        /// that work item throws, so a failed initialization is queued again on a later execute
        /// call while a successful one is never repeated.
        /// </summary>
        private static volatile bool isWorking = false;

        /// <summary>
        /// Holds the last "not initialized" result that carried notifications; while initialization
        /// is still pending, a call that finds no new notifications returns this instead, so
        /// earlier notifications keep being reported.
        /// </summary>
        private Result lastResult;

        /// <summary>
        /// Target of initialization, configuration, job scheduling and scans; also used as the lock
        /// object for the double-checked initialization in execute.
        /// </summary>
        private IVirusManagement av;
        /// <summary>
        /// Chosen once from the operating system type and passed to Initialize.
        /// </summary>
        SEContainerType containerType;

        private List<string> lastErrors;

        public AntivirusAgent()
        {
            av = QuaneVexExtensionFactory.GetAviraManagement();
            oldValues = new Dictionary<AviraConfigKeys, string>();
            containerType = OsInformation.Instance.IsServer ? SEContainerType.Server : SEContainerType.Workstation;
            // Draws one random byte and rejects values above 59, so the minute is uniform over 0
            // to 59; for example a draw of 200 is discarded and a draw of 17 gives minute 17.
            byte[] randomByte = new byte[1];
            do
            rngCsp.GetBytes(randomByte);
            while (randomByte[0] > 59);
            // Start time for the update job: today's date and the current hour with the random
            // minute, fixed for the lifetime of this instance so repeated execute calls schedule
            // the same start.
            randomUpdateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, (int)randomByte[0], 0);

            lastErrors = new List<string>();
        }

        /// <summary>
        /// Last value sent to SetConfig per key; read only for the debug log line, where a key not
        /// yet seen is logged as changing from an empty string.
        /// </summary>
        private Dictionary<AviraConfigKeys, string> oldValues;
        private static RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();

        private DateTime randomUpdateTime;

        /// <summary>
        /// Builds the Result message in oldMessage; early returns give Warning for missing
        /// parameters and Critical for an unparsable scan hour or license interval.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            log4.Debug("execute called");
            QuaneVex.DataTypes.Agents.Result result = new Result("main", QuaneVex.DataTypes.Agents.ResultState.Ok, Guid);
            StringBuilder oldMessage = new StringBuilder();
            oldMessage.AppendLine("Antivirus Overview");
            oldMessage.AppendLine("------------------------");

            // Any missing required parameter stops the run before anything is sent to the
            // antivirus manager.
            if (no_arguments())
            {
                result.State = ResultState.Warning;
                oldMessage.AppendLine("Some settings are missing.");
                result.Message = oldMessage.ToString();
                return result;
            }

            int scanStartHour;
            try
            {
                // int.Parse throws on null or non-numeric text, which is caught below; the value
                // must also lie in 0 to 23, because building the scan start time later fails
                // otherwise.
                scanStartHour = int.Parse(Parameter["ScanStartHour"]);
            }
            catch (Exception e)
            {
                log4.ErrorFormat("Could not parse '{0}' into a int (scanStartHour).", e);
                result.State = ResultState.Critical;
                result.addValue("parseError", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("Could not parse scanStartHour");
                result.Message = oldMessage.ToString();
                return result;
            }

            int licenseCheckInterval;
            try
            {
                // Interval in hours; it becomes a TimeSpan of that many hours for both Initialize
                // and Update.
                licenseCheckInterval = int.Parse(Parameter["licenseCheckInterval"]);
            }
            catch (Exception e)
            {
                log4.ErrorFormat("Could not parse '{0}' into an int (licenseCheckInterval).", e);
                result.State = ResultState.Critical;
                result.addValue("parseError", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("Could not parse StartTime");
                result.Message = oldMessage.ToString();
                return result;
            }

            int cacheSetupFor;
            try
            {
                // Optional value: any failure, including a missing value, falls back to 24 hours.
                cacheSetupFor = int.Parse(Parameter["cacheSetupFor"]);
            }
            catch (Exception)
            {
                log4.Debug("Could not parse cacheSetupFor parameter");
                cacheSetupFor = 24;
            }

            // only delay reboot msg if we param says so
            bool delayRebootMsg = false;
            // Missing or unparsable values leave delayRebootMsg false; TryParse accepts only
            // "true" or "false" in any letter case.
            try
            {
                if (!isParameterEmpty("delayRebootMsg"))
                {
                    Boolean.TryParse(Parameter["delayRebootMsg"], out delayRebootMsg);
                }
            }
            catch (Exception) { }

            // Runs before the initialization check, so version, update age and reboot state are
            // reported even while the manager is still initializing.
            getProductInfo(delayRebootMsg, result, oldMessage);

            // Double-checked locking: the unlocked test skips the lock once initialized, and the
            // test repeated inside lock(av) lets only one caller at a time choose a path.
            if (!av.Initialized)
            {
                lock (av)
                {
                    if (!av.Initialized)
                    {
                        // Same double check on isWorking under workingSync, so concurrent calls
                        // queue at most one initialization work item.
                        if (isWorking == false)
                        {
                            lock (workingSync)
                            {
                                if (isWorking == false)
                                {
                                    isWorking = true;
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        try
                                        {
                                            // Proxy settings come from the container link as JSON;
                                            // if parsing throws, the IE5 default with empty host
                                            // and port 0 is kept.
                                            string proxyData = ContainerLink.getProxyData();
                                            ProxyConfig proxyConfig = new ProxyConfig(ProxyType.IE5, string.Empty, 0);
                                            try
                                            {
                                                proxyConfig = ProxyConfig.fromJsonString(proxyData);
                                            }
                                            catch (Exception) { }

                                            // Built-in default pattern, replaced by the
                                            // licenseOwnerRegex parameter when that parameter is
                                            // set.
                                            string licenseOwnerRegex = "contoso(.+)ltd";
                                            try
                                            {
                                                if (!isParameterEmpty("licenseOwnerRegex"))
                                                    licenseOwnerRegex = Parameter["licenseOwnerRegex"];
                                            }
                                            catch (Exception) { }
                                            // Both parameter intervals are hours, and the last
                                            // argument is a fixed one-hour span; any exception
                                            // here, including a failed parameter lookup, resets
                                            // isWorking in the catch below.
                                            av.Initialize(ContainerId, Parameter["accessToken"], containerType, Parameter["iasUrl"], Parameter["workstationSetupUrl"], Parameter["serverSetupUrl"],
                                                Parameter["definitionsUpdateUrl"], new TimeSpan(licenseCheckInterval, 0, 0),
                                                Parameter["contextPath"], licenseOwnerRegex, ContainerLink, new TimeSpan(cacheSetupFor, 0, 0), new TimeSpan(1, 0, 0));

                                            // The proxy is assigned only after Initialize returns
                                            // without throwing.
                                            av.Proxy = proxyConfig;
                                        }
                                        catch (Exception e)
                                        {
                                            log4.Error("AV initialize failed", e);
                                            lock (workingSync)
                                            {
                                                isWorking = false;
                                            }
                                        }
                                    });

                                    // Waits 20 seconds so notifications raised early by the
                                    // background initialization can go into this result; both
                                    // locks stay held meanwhile, so concurrent execute calls block
                                    // until the wait ends. Without notifications the result is Ok
                                    // with "Still initializing...".
                                    Thread.Sleep(20000);
                                    if (!popNotifies(result, oldMessage))
                                    {
                                        result.State = QuaneVex.DataTypes.Agents.ResultState.Ok;
                                        result.addValue("isInit", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok));
                                        oldMessage.AppendLine("Still initializing...");
                                    }
                                    result.Message = oldMessage.ToString();
                                    return result;
                                }
                            }
                        }
                        else
                        {
                            // Reached when an initialization was queued earlier and has not
                            // finished; the result is Critical unless replaced below.
                            result.addValue("noInit", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("Still not initialized.");
                            result.Message = oldMessage.ToString();
                            // New notifications are reported and cached in lastResult; with none,
                            // the cached result from an earlier call is returned instead, or this
                            // bare Critical result if nothing has been cached yet.
                            if (popNotifies(result, oldMessage))
                            {
                                result.Message = oldMessage.ToString();
                                lastResult = result;
                            }
                            else if (lastResult != null)
                            {
                                result = lastResult;
                            }
                            return result;
                        }
                    }
                    else
                    {
                        // Reached only when another caller finished initialization between the
                        // unlocked check and taking the lock; the current parameters are then
                        // passed to Update, with the same default pattern rule as above.
                        string licenseOwnerRegex = "contoso(.+)ltd";
                        try
                        {
                            if (!isParameterEmpty("licenseOwnerRegex"))
                                licenseOwnerRegex = Parameter["licenseOwnerRegex"];
                        }
                        catch (Exception) { }
                        av.Update(Parameter["accessToken"], Parameter["iasUrl"], Parameter["workstationSetupUrl"], Parameter["serverSetupUrl"],
                                  Parameter["definitionsUpdateUrl"], new TimeSpan(licenseCheckInterval, 0, 0),
                                    Parameter["contextPath"], licenseOwnerRegex);
                    }
                }
            }
            // Reached only when av reports itself initialized, since every uninitialized path
            // above returns.
            applyIfChanged();

            AviraJob s_job = new AviraJob();
            // ScanOnDays and ScanMode are parsed leniently: unknown text yields no days or
            // Mode.None rather than an error.
            s_job.DaysOfWeek = parseScanOnDays(Parameter["ScanOnDays"]);
            s_job.GuiMode = GuiMode.Minimized;
            s_job.Mode = parseScanMode(Parameter["ScanMode"]);
            s_job.JobEnabled = true;
            s_job.JobName = "Scheduled scan";
            s_job.JobType = JobType.Scan;
            // Today's date at scanStartHour:00; a scanStartHour outside 0 to 23 makes this
            // constructor throw.
            DateTime StartTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, scanStartHour, 0, 0);
            s_job.StartTime = StartTime;
            s_job.StartMissedJob = false;

            // Counted in minutes: an updateInterval parameter of 3 (hours) gives 180, and a
            // missing or unparsable value keeps 60.
            int i_Interval = 60; //one hour
            try
            {
                if (!isParameterEmpty("updateInterval"))
                    i_Interval = int.Parse(Parameter["updateInterval"]) * 60;
            }
            catch (Exception) { }
            AviraJob i_job = new AviraJob();
            i_job.JobEnabled = true;
            i_job.JobName = "Update";
            i_job.JobDescription = "Update";
            i_job.JobType = JobType.Update;
            i_job.Mode = Mode.Interval;
            i_job.Interval = i_Interval.ToString();
            i_job.GuiMode = GuiMode.Minimized;
            // Uses the random minute fixed in the constructor rather than the scan hour.
            i_job.StartTime = randomUpdateTime;
            i_job.StartMissedJob = true;

            // Both jobs are sent on every execute call, each time with today's date in their start
            // times.
            av.ScheduleJobs(new AviraJob[] { s_job, i_job });
            // Any notifications queued since the last drain are appended; a serious one raises the
            // state even though the rest of the run went through.
            popNotifies(result, oldMessage);
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Product data older than the allowed age or a pending reboot makes the result Critical.
        /// If AviraInfo could not read WMI, its ProductInfo stays null, so the first access throws,
        /// lands in the catch and triggers the WMI re-registration.
        /// </summary>
        private static void getProductInfo(bool delayRebootMessage, Result result, StringBuilder oldMessage)
        {
            try
            {
                AviraInfo i = new AviraInfo();
                i.RebootMessageDelayed = delayRebootMessage;

                ResultValue upInfo = new ResultValue(ResultState.Info);
                upInfo.addValue("version", i.ProductInfo.ProductVersion);
                DateTime tmpLastUpdate = i.ProductInfo.LastUpdatePerformed;
                double days = (DateTime.Now - tmpLastUpdate).TotalDays;
                // Age limit is 4 days when OSTools.isClient returns true, else 2; for example a
                // last update 3 days ago is Ok on a client and Critical otherwise.
                double max_days = 2;
                if (OSTools.isClient())
                    max_days = 4;
                if (days > max_days)
                {
                    upInfo.addValue("lastUpdateState", ResultState.Critical);
                    result.State = ResultState.Critical;
                }
                else
                {
                    upInfo.addValue("lastUpdateState", ResultState.Ok);
                }
                upInfo.addValue("lastUpdate", tmpLastUpdate.ToString(System.Globalization.CultureInfo.CurrentCulture));
                if (i.ProductInfo.IsUpdateRequired)
                    upInfo.addValue("updateRequired", "true");
                result.addValue("productVersion", upInfo);

                // RebootPending reports only a marker file older than 24 hours.
                if (i.RebootPending)
                {
                    result.State = ResultState.Critical;
                    ResultValue pendingReboot = new ResultValue(ResultState.Critical);
                    pendingReboot.addValue("rebootPending", "true");
                    result.addValue("reboot", pendingReboot);
                    oldMessage.Append("A restart is required to finish a product update.");
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not get Avira info", e);
                reRegisterWMI(result, oldMessage);
            }
        }

        /// <summary>
        /// Re-registers the Avira WMI provider DLL silently through both the System32 and the
        /// SysWOW64 regsvr32, each followed by a 2-second pause; failures are only logged, and the
        /// result and message are left untouched.
        /// </summary>
        private static void reRegisterWMI(Result result, StringBuilder oldMessage)
        {
            // try to fix it this time, so only log to the logfile
            log4.Info("trying to re-register Avira WMI (default)");
            try
            {
                ProcessTools.startProcess("C:\\Windows\\System32\\regsvr32.exe", "/s \"C:\\Program Files\\Avira\\Antivirus\\avwmi.dll\"", null);
            }
            catch (Exception e)
            {
                log4.Error("could not register Avira WMI (default)", e);
            }
            Thread.Sleep(2000);

            log4.Info("trying to re-register Avira WMI (win32)");
            try
            {
                ProcessTools.startProcess("C:\\Windows\\SysWOW64\\regsvr32.exe", "/s \"C:\\Program Files\\Avira\\Antivirus\\avwmi.dll\"", null);
            }
            catch (Exception e)
            {
                log4.Error("could not register Avira WMI (win32)", e);
            }
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Drains the manager's pending notifications, adds one ResultValue per notification under
        /// a key naming its kind, appends its text to the message and returns whether there was at
        /// least one.
        /// </summary>
        private bool popNotifies(Result result, StringBuilder oldMessage)
        {
            bool hasnotifys = false;

            foreach (QuaneVex.Extension.Notifications.Notification n in av.PopAllNotifications())
            {
                ResultValue rV;
                string command;

                // Type tests run in order and the first match wins; anything unmatched is reported
                // as Info under "other".
                if (n is InstallationError)
                {
                    rV = proccessNotify((InstallationError)n);
                    command = "install";
                }
                else if (n is AviraScanStarted)
                {
                    rV = proccessNotify((AviraScanStarted)n);
                    command = "other";
                }
                else if (n is ErrorNotification)
                {
                    rV = proccessNotify((ErrorNotification)n);
                    command = "error";
                }
                else if (n is SetConfigNotification)
                {
                    rV = proccessNotify((SetConfigNotification)n);
                    command = "config";
                }
                else if (n is Event_Notification)
                {
                    rV = proccessNotify((Event_Notification)n);
                    command = "event";
                }
                else
                {
                    rV = proccessNotify(n);
                    command = "other";
                }

                result.addValue(command, rV);
                // Only these four states overwrite result.State; Ok, Info and the rest leave it
                // unchanged, so a later serious notification replaces the state set by an earlier
                // one.
                if (rV.State == ResultState.Critical || rV.State == ResultState.Error || rV.State == ResultState.Disastrous || rV.State == ResultState.Failure)
                {
                    result.State = rV.State;
                }
                oldMessage.AppendLine(n.ToString());
                log4.DebugFormat("Avira message: {0}", n.ToString());
                hasnotifys = true;
            }
            return hasnotifys;
        }

        /// <summary>
        /// Ok only for InstallationSucceeded, otherwise Critical; error type and message are read
        /// through the ErrorNotification cast.
        /// </summary>
        ResultValue proccessNotify(InstallationError installError)
        {
            log4.Debug("InstallationState: " + installError.State);
            ResultValue res = null;
            if ((installError).State == InstallationState.InstallationSucceeded)
                res = new ResultValue(ResultState.Ok);
            else
                res = new ResultValue(ResultState.Critical);
            res.addValue("errorType", ((ErrorNotification)installError).ErrorType.ToString());
            res.addValue("msg", ((ErrorNotification)installError).Message);
            res.addValue("installState", installError.State.ToString());
            return res;
        }

        ResultValue proccessNotify(AviraScanStarted avScan)
        {
            ResultValue res = new ResultValue(ResultState.Info);
            res.addValue("msg", avScan.ToString());
            return res;
        }

        /// <summary>
        /// FIREWALL events are Critical, with detail fields copied from positional P values whose
        /// meaning depends on the module: Scanner and Guard take the source from P2 and the action
        /// from P4, WebGuard from P4 and P5. NetSecurity and unknown modules keep only the message.
        /// </summary>
        ResultValue proccessNotify(Event_Notification n)
        {
            ResultValue res;
            switch (n.Event_Type)
            {
                case EventType.FIREWALL:
                    res = new ResultValue(ResultState.Critical);
                    switch (n.Module_ID)
                    {
                        case Module.NetSecurity:
                            break;
                        case Module.MailGuard:
                            res.addValue("module", "MailGuard");
                            res.addValue("virusName", n.P1);
                            res.addValue("virusCategory", n.P2);
                            res.addValue("virusSource", n.P3);
                            res.addValue("virusRecipient", n.P4);
                            res.addValue("virusSubject", n.P5);
                            res.addValue("guardAction", n.P6);
                            break;
                        case Module.Guard:
                        case Module.Scanner:
                            res.addValue("module", "Scanner");
                            res.addValue("virusName", n.P1);
                            res.addValue("virusSource", n.P2);
                            res.addValue("virusCategory", n.P3);
                            res.addValue("guardAction", n.P4);
                            break;
                        case Module.WebGuard:
                            res.addValue("module", "WebGuard");
                            res.addValue("virusName", n.P1);
                            res.addValue("virusSource", n.P4);
                            res.addValue("virusCategory", n.P2);
                            res.addValue("guardAction", n.P5);
                            break;
                        default:
                            // do nothing
                            break;
                    }
                    break;

                case EventType.ERROR:
                    // ERROR events whose text contains the update-failed marker are downgraded to
                    // Info; other errors are Critical, with text and code taken from P1 and P2.
                    if (n.ToString().Contains("A:12-The update failed"))
                        res = new ResultValue(ResultState.Info); //this is ok...
                    else
                    {
                        res = new ResultValue(ResultState.Critical);
                        res.addValue("module", "Error");
                        res.addValue("errText", n.P1);
                        res.addValue("errCode", n.P2);
                    }
                    break;

                case EventType.SCANNER_AUTOMATIC_START:
                    res = new ResultValue(ResultState.Info);
                    break;

                default:
                    res = new ResultValue(ResultState.Info);
                    break;
            }
            // Every branch assigns res, so the full notification text is always attached under
            // "msg".
            res.addValue("msg", n.ToString());
            return res;
        }

        ResultValue proccessNotify(ErrorNotification er)
        {
            ResultValue res = new ResultValue(ResultState.Critical);
            res.addValue("errorType", er.ErrorType.ToString());
            res.addValue("msg", er.Message);
            return res;
        }


        /// <summary>
        /// Ok when the setting took effect, otherwise Critical; both the requested and the active
        /// value are recorded so they can be compared.
        /// </summary>
        ResultValue proccessNotify(SetConfigNotification n)
        {
            ResultValue res;
            if (n.Success)
                res = new ResultValue(ResultState.Ok);
            else
                res = new ResultValue(ResultState.Critical);
            res.addValue("confKey", n.Key.ToString());
            res.addValue("confSetValue", n.TargetValue);
            res.addValue("confCurValue", n.ActiveValue);
            res.addValue("msg", n.ToString());
            return res;
        }


        ResultValue proccessNotify(Notification n)
        {
            ResultValue res = new ResultValue(ResultState.Info);
            res.addValue("msg", n.ToString());
            return res;
        }

        /// <summary>
        /// Sends each AviraConfigKeys value whose parameter is set to the manager on every run;
        /// values are not compared with oldValues, which only feeds the log line.
        /// </summary>
        private void applyIfChanged()
        {
            foreach (AviraConfigKeys key in Enum.GetValues(typeof(AviraConfigKeys)))
            {
                string parameter = Enum.GetName(typeof(AviraConfigKeys), key);
                // dirty hack for others protocol
                if (key == AviraConfigKeys.RESTRICT_OTHERS_PROTOCOL)
                {
                    // RESTRICT_OTHERS_PROTOCOL reads the BLOCK_OTHERS_PROTOCOL parameter, so both
                    // keys receive the same text.
                    parameter = Enum.GetName(typeof(AviraConfigKeys), AviraConfigKeys.BLOCK_OTHERS_PROTOCOL);
                }

                if (isParameterEmpty(parameter))
                    continue;

                string paramValue = Parameter[parameter];
                // manufacturer mapping
                if (key == AviraConfigKeys.IS_GUARD_ENABLED
                || key == AviraConfigKeys.IS_WEBGUARD_ENABLED
                || key == AviraConfigKeys.IS_PERIODIC_SCAN_DISABLED
                || key == AviraConfigKeys.IS_QUARANTAINE_DISABLED)
                {
                    // Boolean keys become "1" or "0": "True" in any letter case gives "1", and
                    // anything else, such as "yes" or "on", gives "0".
                    if (paramValue != null && paramValue.ToLower().Equals("true"))
                        paramValue = "1";
                    else paramValue = "0";
                }
                else if (key == AviraConfigKeys.BLOCKED_URLS
                || key == AviraConfigKeys.RESTRICT_OTHERS_PROTOCOL
                || key == AviraConfigKeys.BLOCK_OTHERS_PROTOCOL
                || key == AviraConfigKeys.GUARD_EXCLUSION_DIRECTORIES)
                {
                    // List keys arrive with "|,|" as separator; for example "a|,|b" becomes "a,b".
                    paramValue = paramValue.Replace("|,|", ",");
                }

                // Double-checked add under lock(oldValues), so the key exists before the indexer
                // below reads it.
                if (!oldValues.ContainsKey(key))
                {
                    lock (oldValues)
                    {
                        if (!oldValues.ContainsKey(key))
                            oldValues.Add(key, string.Empty);
                    }
                }

                string logOldVal;
                string logVal;
                // The proxy password is masked only in the log; the real value still goes to
                // SetConfig and oldValues.
                if (key == AviraConfigKeys.PROXY_PASS)
                {
                    logVal = "****";
                    logOldVal = "****";
                }
                else
                {
                    logOldVal = oldValues[key];
                    logVal = paramValue;
                }
                log4.DebugFormat("Setting '{0}' from '{1}' to '{2}'", Enum.GetName(typeof(AviraConfigKeys), key), logOldVal, logVal);
                av.SetConfig(key, paramValue);
                oldValues[key] = paramValue;
            }
        }

        /// <summary>
        /// Only "scanNow" is handled, starting a scan with the sysscan.avp profile; any other
        /// request returns an "error" entry and starts nothing.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData eim = new RemoteData();
            if (information == "scanNow")
            {
                eim.addValue("antivir", "Scan triggered.");
                av.StartScan("sysscan.avp");
            }
            else
            {
                eim.addValue("error", "unkown information");
            }

            return eim;
        }

        /// <summary>
        /// Checks every required name instead of stopping at the first, so each missing one gets
        /// its own log line; returns true if any is missing.
        /// </summary>
        public bool no_arguments()
        {
            List<string> needed_arguments = new List<string> {
                "GuardEnabled", "MailGuardEnabled", "WebGuardEnabled",
                 "UpdateInternetPriorityUrl", "ScanMode", "iasUrl", "accessToken", "workstationSetupUrl", "serverSetupUrl", "definitionsUpdateUrl", "contextPath", "licenseOwner", "licenseCheckInterval" };
            bool ret = false;

            foreach (string s in needed_arguments)
            {
                if (isParameterEmpty(s))
                {
                    ret = true;
                    log4.ErrorFormat("Parameter {0} is null or empty.", s);
                }
            }
            return ret;
        }

        /// <summary>
        /// Case-insensitive substring match tried in the order daily, weekly, once, atintervals, so
        /// "daily or weekly" gives Daily; null or unmatched text gives Mode.None, and Interval is
        /// returned but logged as unsupported.
        /// </summary>
        private Extension.Avira.Mode parseScanMode(string mode)
        {
            if (mode == null) mode = "";
            mode = mode.ToLowerInvariant();
            if (mode.Contains("daily"))
                return Extension.Avira.Mode.Daily;
            if (mode.Contains("weekly"))
                return Extension.Avira.Mode.Weekly;
            if (mode.Contains("once"))
                return Extension.Avira.Mode.Once;
            if (mode.Contains("atintervals"))
            {
                log4.ErrorFormat("The scan schedule at intervals is not supported");
                return QuaneVex.Extension.Avira.Mode.Interval;
            }
            return Extension.Avira.Mode.None;
        }

        /// <summary>
        /// Days are found by two-letter substrings in any case: "mo,we" sets Monday and Wednesday,
        /// and a full name such as "SUNDAY" sets Sunday; null or empty text sets no day.
        /// </summary>
        private DaysOfWeek parseScanOnDays(string days)
        {
            DaysOfWeek dow = new DaysOfWeek();

            if (string.IsNullOrEmpty(days)) days = "";
            days = days.ToUpperInvariant();
            dow.Monday = days.Contains("MO");
            dow.Tuesday = days.Contains("TU");
            dow.Wednesday = days.Contains("WE");
            dow.Thursday = days.Contains("TH");
            dow.Friday = days.Contains("FR");
            dow.Saturday = days.Contains("SA");
            dow.Sunday = days.Contains("SU");
            return dow;
        }

    }
}
