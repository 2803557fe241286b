/*
 * Runs an Office 365 health check and builds one Result plus a text report from it.
 * getOffice365Health parses the size threshold, then getOffice365InformationFromPowerShell gathers
 * unresolved service events through a REST API and runs an embedded PowerShell script through the
 * container link. From the script's JSON it reads mailbox sizes, archive and litigation hold gaps,
 * password expiry, SKUs and license counts. All report text goes into the shared oldMessage
 * builder, which becomes result.Message at the end. After a timed-out or canceled run,
 * problemCount makes restartHelper kill the shell and run again, up to three runs in all, while
 * eventCookie and emptyCount carry over between checks on the same instance.
 */
using System;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Text;

using RestSharp;

using Newtonsoft.Json.Linq;

using log4net;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.DataTypes.Enums;

using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;

using QuaneVex.Agents.Helpers.OCC;

using QuaneVex.PowerShell.API;

using QuaneVex.Utilities;

using QuaneVex.Agents.PScriptAgent;

namespace QuaneVex.Agents.Office365HealthAgent
{
	/// <summary>
	/// The registration cookie and the empty-result and retry counters live in instance fields, so
	/// they carry over between checks only when the same instance runs them.
	/// </summary>
	public class Office365Funcs
    {
		/// <summary>
		/// The logger is named after the Office365HealthAgent type, so entries from this class
		/// appear under that agent's logger.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger (typeof(Office365HealthAgent));
        /// <summary>
        /// Report text shared by every method here; replaced at the start of each check and before
        /// each retry, then copied into result.Message.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Counts timed-out or canceled script runs in a row. Values 1 and 2 keep restartHelper
        /// looping; a completed run, a DOWN queue or a first empty output set it back to 0.
        /// </summary>
        private int problemCount = 0;
        /// <summary>
        /// Counts empty script outputs in a row, across checks. The first empty output gives
        /// UNKNOWN with no report; the second and later ones go on to getErrorMsg.
        /// </summary>
        private int emptyCount = 0;
        /// <summary>
        /// Registration cookie for the events API. It stays empty until the first getOfficeEvents
        /// call, is then reused, and is replaced when a request fails at transport level.
        /// </summary>
        private string eventCookie = String.Empty;
        /// <summary>
        /// Fills result and returns it. A selectedServiceEventsRAW list containing "NONE" skips the
        /// service events, and a minDaysBeforePWExpire of -1 skips the password check.
        /// </summary>
        public Result getOffice365Health(String username, String password, String maxSize, Boolean useMailBoxQuota, Boolean checkArchive, Boolean checkLitigationHold, Int32 minDaysBeforePWExpire, String selectedServiceEventsRAW, Boolean useOffice365Germany, String agentGuid, IContainerLink link, Result result)
        {
            // A fresh builder per check, so text from an earlier check on this instance does not
            // carry over; the header lines always come first.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Office365 Health Overview");
            oldMessage.AppendLine("-----------------------------------------------");

            // Measurement values are created on demand with the point unit, so the later
            // TotalMBCount setValue has a target.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.POINT);
            }

            // The raw list is parsed into names. "NONE", "ServiceIncidents", "Maintenance" and
            // "MessageCenterComm" are the entries the later methods look for.
            var selectedServiceEvents = OCCRemoteListParser.parseRemoteList(selectedServiceEventsRAW);

            try
            {
                GenericUnit maxUsed = null;
                // Only a value containing "|" goes to GenericUnit. Anything else, an empty string
                // included, gives -1 bytes, which the mailbox loop reads as no fixed limit.
                if (maxSize.Contains("|"))
                {
                    maxUsed = new GenericUnit(maxSize);
                } else
                {
                    log4.Debug("use the 1 byte");
                    maxUsed = new GenericUnit(-1, MeasurementUnit.B);
                }
                // First run; its returned Result replaces the local variable before the retry
                // check.
                result = getOffice365InformationFromPowerShell(username, password, maxUsed, useMailBoxQuota, checkArchive, checkLitigationHold, minDaysBeforePWExpire, selectedServiceEvents, useOffice365Germany, agentGuid, link, ShellType.USER, result);
                // Does work only when the first run left problemCount at 1 or 2, i.e. after a
                // timeout or cancel. Its return value is not assigned here, so only changes made
                // to the passed object show up in what is returned below.
                restartHelper(username, password, ShellType.USER, link, maxUsed, useMailBoxQuota, checkArchive, checkLitigationHold, minDaysBeforePWExpire, selectedServiceEvents, useOffice365Germany, agentGuid, result);

            }
            catch (Exception ex)
            {
                // Any exception that escapes the setup or the runs, for example from GenericUnit
                // parsing or from restartHelper, marks the whole check ERROR with an
                // unknownInitErr entry.
                log4.Error("Office365, main error", ex);
                oldMessage.AppendLine("An unknown error occured while executing our Office365 health check!");
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // oldMessage may have been replaced by restartHelper. After a retry it holds only the
            // last run's text, without the header lines.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Reruns the check while the last run timed out or was canceled. Trace: first timeout,
        /// problemCount 0 to 1 with no error text; the loop waits, kills the shell, waits, clears
        /// and reruns. Second timeout reports an error, 1 to 2, and the loop goes again. Third
        /// timeout reports, 2 to 3, and the loop ends. A completed run sets 0 and also ends it.
        /// </summary>
        private Result restartHelper(String username, String password, ShellType shellType, IContainerLink link, GenericUnit maxUsed, Boolean useMailBoxQuota, Boolean checkArchive, Boolean checkLitigationHold, Int32 minDaysBeforePWExpire, List<String> selectedServiceEvts, Boolean useOffice365Germany, String guid, Result result)
        {
            // Value 0 (nothing to retry) and values of 3 or more leave the loop, which caps the
            // runs at three.
            while (problemCount == 1 || problemCount == 2)
            {
                // The kill request names the shell by user and encrypted password, the same way
                // the init args identify it when the script is enqueued.
                PSInitArgs psP = new PSInitArgs();

                psP.Username = username;
                psP.Password = PowerShellAPI.Encrypt(password);

                var props = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                String domain = props.DomainName;

                // Thread.Sleep blocks the calling thread for 60 s here and 30 s after the kill, so
                // two retries add at least three minutes on top of the script waits.
                Thread.Sleep(60000);

                link.KillPowerShell(psP, shellType);

                Thread.Sleep(30000);

                // Values from the failed run are dropped so the rerun starts from an empty result;
                // the new builder likewise drops all earlier text, the header included.
                result.Clear();

                oldMessage = new StringBuilder();

                result = getOffice365InformationFromPowerShell(username, password, maxUsed, useMailBoxQuota, checkArchive, checkLitigationHold, minDaysBeforePWExpire, selectedServiceEvts, useOffice365Germany, guid, link, shellType, result);
            }

            return result;
        }

        /// <summary>
        /// Two independent parts, each in its own try: service events first, then the PowerShell
        /// script. A failure in the events part is only logged, and the script part still runs. The
        /// returned Result may be the object handed back by getErrorMsg rather than the one passed
        /// in.
        /// </summary>
        private Result getOffice365InformationFromPowerShell(String username, String password, GenericUnit maxUsed, Boolean useMailBoxQuota, Boolean checkArchive, Boolean checkLitigationHold, Int32 minDaysBeforePWExpire, List<String> selectedServiceEvts, Boolean useOffice365Germany, String guid, IContainerLink link, ShellType type, Result result)
        {

            try
            {
                // "NONE" anywhere in the list skips the events API entirely; otherwise
                // getOfficeEvents picks event types from the other names.
                if (selectedServiceEvts.Contains("NONE") == false)
                {
                    List<Office365Event> evtList = getOfficeEvents(username, password, selectedServiceEvts);
                    // getOfficeEvents also returns an empty list when its request or parsing
                    // fails, so an unreachable API is reported here as OK.
                    if (evtList.Count == 0)
                    {
                        result.addValue("noEvtsFnd", new ResultValue(ResultState.OKAY));
                        oldMessage.AppendLine("---OK: No unresolved service events found!");
                    } else
                    {
                        // Events with index 0 to 5 get entries, so at most six appear in the
                        // result and report, while any number of events sets ERROR.
                        Int32 evtCnt = 0;
                        
                        // One unresolved event is enough to make the whole result ERROR.
                        result.State = ResultState.ERROR;
                        foreach (var evt in evtList)
                        {
                            if (evtCnt <= 5)
                            {
                                ResultValue evtVal = new ResultValue(ResultState.ERROR);
                                evtVal.addValue("title", evt.Title);
                                evtVal.addValue("evtStatus", evt.Status);
                                evtVal.addValue("affectedCnt", evt.AffectedTenantCount);
                                evtVal.addValue("startTime", evt.StartTime.ToString());
                                evtVal.addValue("lastUpdate", evt.LastUpdate.ToString());
                                // An EndTime still at DateTime.MinValue counts as unset, so the
                                // endTime value is added only for a real end time.
                                if (evt.EndTime != DateTime.MinValue)
                                {
                                    evtVal.addValue("endTime", evt.EndTime.ToString());
                                }
                                oldMessage.AppendLine("----ERROR: Event " + evt.Title + " from date " + evt.EndTime.ToString());
                                oldMessage.AppendLine("-----------Report Date: " + evt.StartTime.ToString());
                                oldMessage.AppendLine("-----------Last update: " + evt.LastUpdate.ToString());
                                oldMessage.AppendLine("-----------Status: " + evt.Status);
                                oldMessage.AppendLine("-----------Affected tenants: " + evt.AffectedTenantCount.ToString());
                                // Both the result value and the report get at most 300 characters;
                                // a 450-character message keeps its first 300.
                                var temp = evt.Message;
                                if (temp.Length > 300)
                                {
                                    temp = temp.Substring(0, 300);
                                }
                                evtVal.addValue("msg", temp);
                                oldMessage.AppendLine("-----------Message: " + temp);
                                // Each affected service becomes its own nested value added under
                                // "svcs", so one event can carry several svcs entries.
                                foreach (var srvc in evt.Services)
                                {
                                    ResultValue srvVal = new ResultValue();
                                    oldMessage.AppendLine("-----------Service " + srvc.Name);
                                    oldMessage.AppendLine("-----------Status: " + srvc.Status.ToString());
                                    srvVal.addValue("svc", srvc.Name);
                                    srvVal.addValue("svcState", srvc.Status.ToString());
                                    evtVal.addValue("svcs", srvVal);
                                }
                                result.addValue("events", evtVal);
                            }
                            evtCnt++;
                        }
                    }
                }
            } catch (Exception ex)
            {
                // Failures while building event entries are logged at debug level only; entries
                // added before the failure stay in result.
                log4.Debug("Office365 service information", ex);
            }


            try
            {
                // The script comes from an embedded resource, looked up by its full manifest name,
                // which must match the resource's namespace and file name.
                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.Office365HealthAgent.Office365HealthScript.ps1"));

                // The script gets no arguments; credentials and the region flag travel in the init
                // args instead.
                Dictionary<String, Object> pScriptArgumentList = new Dictionary<String, Object>();

                Office365InitArgs initArgs = new Office365InitArgs();
                initArgs.Username = username;
                initArgs.Password = PowerShellAPI.Encrypt(password);

                // The region choice goes to the script as the integer 1 or 0, not as a boolean.
                if (useOffice365Germany)
                {
                    initArgs.UseOffice365Germany = 1;
                } else
                {
                    initArgs.UseOffice365Germany = 0;
                }

                // The PSResult carries a 6-minute timeout and an unsignaled ManualResetEvent that
                // this method waits on below.
                PSResult evtResult = new PSResult();
                evtResult.WaitEvent = new ManualResetEvent(false);
                evtResult.TimeoutInMinutes = 6;

                // The returned PSResult replaces the local one. States other than DOWN and
                // ENQUEUED pass both checks below and return result as it stands.
                evtResult = link.EnqueuePowerShell(guid, script, pScriptArgumentList, initArgs, type, evtResult);

                // A queue that is down gives UNKNOWN with no message text, and no retry follows
                // because problemCount is reset.
                if (evtResult.CurrentState == QueueStatus.DOWN)
                {
                    result.State = ResultState.UNKNOWN;
                    problemCount = 0;
                    return result;
                }

                if (evtResult.CurrentState == QueueStatus.ENQUEUED)
                {
                    // WaitAny on one handle returns 0 when it is signaled, or WaitTimeout after
                    // 600000 ms (10 minutes); a timeout is then recorded as the TIMEDOUT state.
                    int index = WaitHandle.WaitAny(new WaitHandle[] { evtResult.WaitEvent }, 600000);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        evtResult.CurrentState = QueueStatus.TIMEDOUT;
                    }

                    if (evtResult.CurrentState == QueueStatus.TIMEDOUT || evtResult.CurrentState == QueueStatus.CANCELED)
                    {
                        // The first failure in a row adds no error, which leaves room for
                        // restartHelper's retry; the second and third each add the timeout text
                        // and a timeOutScript entry.
                        if (problemCount >= 1)
                        {
                            result.State = ResultState.ERROR;
                            log4.Error("Office365 resource, PowerShell result is: " + evtResult.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.ERROR));
                        }
						// Incremented after the check, so 0 becomes 1 on a silent first failure
						// and 1 becomes 2 on the first reported one.
						problemCount++;
                        
                    }
                    else
                    {
                        // Raw JSON text produced by the script; getErrorMsg and the converter
                        // below both read it.
                        var psResult = evtResult.Result;
                        log4.Debug("FULL Result: " + psResult);
                        // An empty result with emptyCount at 0 raises it, returns UNKNOWN at once
                        // and resets problemCount. The next empty result in a row goes on to
                        // getErrorMsg, which reports it.
                        if (String.IsNullOrEmpty(psResult))
                        {
                            if (emptyCount == 0)
                            {
                                emptyCount++;
                                result.State = ResultState.UNKNOWN;
                                problemCount = 0;
                                return result;
                            }
                            else
                            {
                                emptyCount++;
                            }
                        }
                        else
                        {
                            // Any non-empty output resets the counter, so the next empty output is
                            // again answered with UNKNOWN only.
                            emptyCount = 0;
                        }
                        // A run that produced output clears the retry counter, which ends
                        // restartHelper's loop.
                        problemCount = 0; 

                        // getErrorMsg gets result and builder and returns them in an object array,
                        // the Result at index 0 and the StringBuilder at index 1; both replace the
                        // local references.
                        var currentState = result.State;
                        object[] data = PScriptFuncs.getErrorMsg(psResult, result, oldMessage);
                        result = (Result)data[0];
                        oldMessage = (StringBuilder)data[1];

                        // Detailed parsing runs only when getErrorMsg left the state as it was.
                        // Only the state is compared: if events already set ERROR, an ERROR from
                        // getErrorMsg leaves it equal and parsing still runs.
                        if (currentState == result.State)
                        {

                            try
                            {
                                // A null conversion result means the output held no usable object;
                                // it is reported as ERROR with an exPSError entry.
                                var psObject = PowerShellAPI.convertJSONToSimpleObject(psResult);
                                if (psObject == null)
                                {
                                    result.State = ResultState.ERROR;
                                    result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                                    oldMessage.AppendLine("--No information via powershell available!!");
                                }
                                else
                                {
                                    
                                    oldMessage.AppendLine("");
                                    oldMessage.AppendLine("Mailbox Status");
                                    oldMessage.AppendLine("------------------------------------------------");
                                    
                                    // extraData is turned back into JSON and parsed. The sections
                                    // below read its mbFullData, mbMissArch, mbMissLitigation,
                                    // userInfo, skuInfo and licUserInfo keys.
                                    var jObject = JObject.Parse(psObject.extraData.ToJsonString());

                                    // Sorted largest first by TotalItemSize in bytes, so the ten
                                    // detail entries per list are the largest mailboxes; a size
                                    // that fails to parse becomes -1 and sorts last.
                                    JArray jObjArray = new JArray(((JArray)jObject["mbFullData"]).OrderByDescending<JToken, Double>(obj =>
                                    {
                                        return translateQuotaStringToDouble(((String)obj["TotalItemSize"]));
                                    }));

                                    var mbValue = new ResultValue(ResultState.INFO);
                                    mbValue.addValue("count", jObjArray.Count.ToString());
                                    result.addValue("mbInfo", mbValue);

                                    // Text lists for the report; each holds only the mailboxes
                                    // that got detail entries, at most ten.
                                    StringBuilder overSizeMBList = new StringBuilder();
                                    StringBuilder underSizeMBList = new StringBuilder();

                                    Int32 overSizeCnt = 0;
                                    Int32 underSizeCnt = 0;

                                    try
                                    {
                                        // A failure to set the metric is ignored, so the mailbox
                                        // report still runs.
                                        result.MeasurementValues.setValue("TotalMBCount", jObjArray.Count);
                                    } catch (Exception ex)
                                    {

                                    }

                                    foreach (var onePS in jObjArray)
                                    {
                                        // DisplayName, SamAccountName, lastlogon,
                                        // StorageLimitStatus and TotalItemSize must be present; a
                                        // missing key throws and is handled by the psProcessErr
                                        // catch below.
                                        var oneMB = (JObject)onePS;
                                        String DisplayName = ((JValue)oneMB["DisplayName"]).Value.ToString();
                                        String SamAccountName = ((JValue)oneMB["SamAccountName"]).Value.ToString();
                                        String LastLogon = ((JValue)oneMB["lastlogon"]).Value.ToString();
                                        String StorageLimitStatus = ((JValue)oneMB["StorageLimitStatus"]).Value.ToString();
                                        String TotalItemSizeString = ((JValue)oneMB["TotalItemSize"]).Value.ToString();
                                        String DatabaseName = "N/A";
                                        // Database is optional; when the key is missing the access
                                        // throws and the name stays "N/A".
                                        try
                                        {
                                            DatabaseName = ((JValue)oneMB["Database"]).Value.ToString();
                                        } catch (Exception ex)
                                        {
                                            
                                        }
                                        
                                        Double  TotalItemSize = translateQuotaStringToDouble(TotalItemSizeString);
                                        // -1 marks no limit both for the fixed threshold and for
                                        // the per-mailbox quota.
                                        double mbCurrentMaxsize = -1;
                                        double warnQuota = -1;
                                        // A threshold of -1 bytes means no size limit was set (see
                                        // getOffice365Health). The compare value then stays -1,
                                        // and no mailbox counts as over.
                                        if (maxUsed.getAsByte() != -1)
                                        {
                                            mbCurrentMaxsize = maxUsed.getAsByte();
                                        }

                                        ResultValue mbVal = null;


                                        // With the quota option on, each mailbox's own
                                        // IssueWarningQuota replaces the fixed limit. An
                                        // "unlimited" quota parses to -1, so that mailbox is
                                        // never counted as over.
                                        if (useMailBoxQuota)
                                        {
                                            String warnQuotaString = ((JValue)oneMB["IssueWarningQuota"]).Value.ToString();
                                            warnQuota = translateQuotaStringToDouble(warnQuotaString);
                                            log4.Debug("Warning Quota size: " + warnQuota.ToString());
                                            mbCurrentMaxsize = warnQuota;
                                        }

                                        // The comparison is strict, so a mailbox exactly at the
                                        // limit counts as under; with no limit (-1) every mailbox
                                        // goes to the under branch.
                                        if (mbCurrentMaxsize != -1 && TotalItemSize > mbCurrentMaxsize)
                                        {
                                            overSizeCnt++;
                                            mbVal = new ResultValue(ResultState.ERROR);
                                            // Counting goes on past ten so the summary has the
                                            // full count, while only the first ten get entries and
                                            // report lines.
                                            if (overSizeCnt <= 10)
                                            {
                                                mbVal.addValue("accName", SamAccountName);
                                                mbVal.addValue("dispName", DisplayName);
                                                mbVal.addValue("database", DatabaseName);
                                                // Bytes are divided by 1024 twice for MB and three
                                                // times for GB, rounded to one decimal: 53150220288
                                                // bytes gives 50688 MB and 49.5 GB.
                                                mbVal.addValue("sizeinMB", Math.Round((double)TotalItemSize / 1024 / 1024, 1));
                                                mbVal.addValue("sizeinGB", Math.Round(((double)TotalItemSize) / 1024 / 1024 / 1024, 1));
                                                try
                                                {
                                                    if (warnQuota != -1)
                                                    {
                                                        // The quota in GB is added only in quota mode, when
                                                        // a value was parsed from IssueWarningQuota.
                                                        mbVal.addValue("warnQuota", Math.Round(((double)warnQuota) / 1024 / 1024 / 1024, 1));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                                mbVal.addValue("logon", LastLogon);

                                                result.addValue("failListMB", mbVal);
                                                overSizeMBList.AppendLine("    Mailbox " + DisplayName + " Size: " + Math.Round((double)TotalItemSize / 1024 / 1024, 1).ToString() + " MB");
                                            }
                                        } else
                                        {
                                            // Under-limit mailboxes get OKAY entries under
                                            // succListMB, again only for the first ten.
                                            underSizeCnt++;

                                            mbVal = new ResultValue(ResultState.OKAY);
                                            if (underSizeCnt <= 10)
                                            {
                                                mbVal.addValue("accName", SamAccountName);
                                                mbVal.addValue("dispName", DisplayName);
                                                mbVal.addValue("database", DatabaseName);
                                                mbVal.addValue("sizeinMB", Math.Round((double)TotalItemSize / 1024 / 1024, 1));
                                                mbVal.addValue("sizeinGB", Math.Round(((double)TotalItemSize) / 1024 / 1024 / 1024, 1));
                                                try
                                                {
                                                    if (warnQuota != -1)
                                                    {
                                                        mbVal.addValue("warnQuota", Math.Round(((double)warnQuota) / 1024 / 1024 / 1024, 1));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                                mbVal.addValue("logon", LastLogon);

                                                result.addValue("succListMB", mbVal);
                                                underSizeMBList.AppendLine("    Mailbox " + DisplayName + " Size: " + Math.Round((double)TotalItemSize / 1024 / 1024, 1).ToString() + " MB");
                                            }
                                        }

                                        
                                    }

                                    // Any oversized mailbox makes the result ERROR. mbUnitString
                                    // is added only for the fixed threshold, but the report line
                                    // always prints maxUsed, even in quota mode.
                                    if (overSizeCnt > 0)
                                    {
                                        result.State = ResultState.ERROR;
                                        ResultValue sumVal = new ResultValue(ResultState.ERROR);
                                        sumVal.addValue("mailboxOverSize", overSizeCnt);
                                        if (!useMailBoxQuota)
                                        {
                                            sumVal.addValue("mbUnitString", maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString);
                                        }
                                        sumVal.addValue("total", jObjArray.Count);
                                        result.addValue("mbOverviewOwn", sumVal);
                                        oldMessage.AppendLine("ERROR: " + overSizeCnt.ToString() + " mailboxes over your threshhold ( " + maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString + " )");
                                        oldMessage.AppendLine(overSizeMBList.ToString());
                                        oldMessage.AppendLine("Other mailboxes:");
                                        oldMessage.AppendLine(underSizeMBList.ToString());
                                    }
                                    else
                                    {
                                        ResultValue sumVal = new ResultValue(ResultState.OKAY);
                                        sumVal.addValue("mailboxOverSize", overSizeCnt);
                                        if (!useMailBoxQuota)
                                        {
                                            sumVal.addValue("mbUnitString", maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString);
                                        }
                                        sumVal.addValue("total", jObjArray.Count);
                                        result.addValue("mbOverviewOwn", sumVal);
                                        oldMessage.AppendLine("OK: " + overSizeCnt.ToString() + " mailboxes over your threshhold ( " + maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString + " )");
                                        oldMessage.AppendLine(underSizeMBList.ToString());
                                    }

                                    // When the mbMissArch array is missing, reading Count throws,
                                    // the count stays 0 and all mailboxes are reported as OK.
                                    if (checkArchive)
                                    {
                                        
                                        var archiveFails = (JArray)jObject["mbMissArch"];
                                        Int32 missArchCnt = 0;
                                        try
                                        {
                                            missArchCnt = archiveFails.Count;
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("Mailboxes with Archive Problems");
                                        oldMessage.AppendLine("---------------------------------------------------------");

                                        if (missArchCnt == 0)
                                        {
                                            oldMessage.AppendLine("---OK: All mailboxes have a positive archive status!");
                                            result.addValue("allArchOK", new ResultValue(ResultState.OKAY));
                                        } else
                                        {
                                            // Each mailbox without an archive adds an ERROR entry
                                            // under missArchs holding its display name.
                                            result.State = ResultState.ERROR;
                                            foreach (var mbMissArch in archiveFails)
                                            {
                                                var oneMB = (JObject)mbMissArch;
                                                String DisplayName = ((JValue)oneMB["DisplayName"]).Value.ToString();
                                                String SamAccountName = ((JValue)oneMB["SamAccountName"]).Value.ToString();
                                                oldMessage.AppendLine("---ERROR: Mailbox " + DisplayName + " has no archive!");
                                                ResultValue archVal = new ResultValue(ResultState.ERROR);
                                                archVal.addValue("name", DisplayName);
                                                result.addValue("missArchs", archVal);
                                            }
                                        }
                                    }

                                    // Same handling as the archive check: a missing
                                    // mbMissLitigation array counts as zero failures.
                                    if (checkLitigationHold)
                                    {
                                        var litiFails = (JArray)jObject["mbMissLitigation"];
                                        Int32 missLitiCnt = 0;
                                        try
                                        {
                                            missLitiCnt = litiFails.Count;
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("Mailboxes with Litigation Problems");
                                        oldMessage.AppendLine("---------------------------------------------------------");

                                        if (missLitiCnt == 0)
                                        {
                                            oldMessage.AppendLine("---OK: All mailboxes have an enabled litigation hold!");
                                            result.addValue("allLitiOK", new ResultValue(ResultState.OKAY));
                                        } else
                                        {
                                            result.State = ResultState.ERROR;
                                            foreach (var mbMissArch in litiFails)
                                            {
                                                var oneMB = (JObject)mbMissArch;
                                                String DisplayName = ((JValue)oneMB["DisplayName"]).Value.ToString();
                                                String SamAccountName = ((JValue)oneMB["SamAccountName"]).Value.ToString();
                                                oldMessage.AppendLine("---ERROR: Mailbox " + DisplayName + " has a disabled litigation hold!");
                                                ResultValue litiVal = new ResultValue(ResultState.ERROR);
                                                litiVal.addValue("name", DisplayName);
                                                result.addValue("missLiti", litiVal);
                                            }
                                        }
                                    }


                                    // -1 disables the password check, so the userInfo key is not
                                    // read at all.
                                    if (minDaysBeforePWExpire != -1)
                                    {

                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("User Status");
                                        oldMessage.AppendLine("------------------------------------------------");

                                        var userInforArray = (JArray)jObject["userInfo"];
                                        List<ResultValue> userOverview = new List<ResultValue>();

                                        Int32 successUserValueCnt = 0;

                                        foreach (var userInfoObj in userInforArray)
                                        {
                                            var userInfo = (JObject)userInfoObj;
                                            String userName = ((JValue)userInfo["Name"]).Value.ToString();
                                            String principleName = ((JValue)userInfo["principle"]).Value.ToString();
                                            // DaysToExpiry must parse as an Int32; otherwise the
                                            // FormatException goes to the psProcessErr catch, and
                                            // the SKU and license sections do not run.
                                            Int32 daysLeft = Int32.Parse(((JValue)userInfo["DaysToExpiry"]).Value.ToString());
                                            String lastPWChange = ((JValue)userInfo["lastChangeTimeStamp"]).Value.ToString();
                                            ResultValue userVal = null;
                                            Boolean skip = false;

                                            // The comparison is strict: with a minimum of 7, a
                                            // user with 7 days left is OK and one with 6 is ERROR.
                                            if (daysLeft < minDaysBeforePWExpire)
                                            {
                                                result.State = ResultState.ERROR;
                                                userVal = new ResultValue(ResultState.ERROR);
                                                oldMessage.AppendLine("--ERROR: User " + userName + "(" + principleName + ") last password change was on " + lastPWChange);
                                            } else
                                            {
                                                // skip is decided before the increment, so OK users
                                                // from the eleventh on are counted and written to
                                                // the report but get no entry; failing users are
                                                // never skipped.
                                                if (successUserValueCnt >= 10)
                                                {
                                                    skip = true;
                                                }
                                                successUserValueCnt++;
                                                userVal = new ResultValue(ResultState.OKAY);
                                                oldMessage.AppendLine("--OK: User " + userName + "(" + principleName + ") last password change was on " + lastPWChange);
                                            }
                                            if (!skip)
                                            {
                                                userVal.addValue("name", userName);
                                                userVal.addValue("pName", principleName);
                                                userVal.addValue("daysBeforeExp", daysLeft);
                                                userVal.addValue("lastChange", lastPWChange);
                                                userOverview.Add(userVal);
                                            }
                                        }

                                        // Example: 15 OK users and 2 failing ones give 12 items,
                                        // succCnt 15 and total 17, so the overview is ERROR. With
                                        // no users at all, no userInfo entry is added.
                                        if (userOverview.Count > 0)
                                        {
                                            ResultValue userOVVal = null;
                                            // Any failing user makes the OK count differ from the
                                            // total, which sets the overview to ERROR.
                                            if (successUserValueCnt != userInforArray.Count)
                                            {
                                                result.State = ResultState.ERROR;
                                                userOVVal = new ResultValue(ResultState.ERROR);
                                            }
                                            else
                                            {
                                                userOVVal = new ResultValue(ResultState.OKAY);
                                            }

                                            userOVVal.addValue("succCnt", successUserValueCnt);
                                            userOVVal.addValue("total", userInforArray.Count);

                                            userOverview.ForEach(item => userOVVal.addValue("items", item));
                                            result.addValue("userInfo", userOVVal);
                                        }


                                    }



                                    // SKU and license data have their own try: a failure is logged
                                    // at debug level only, and the entries already added stay.
                                    try
                                    {
                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("SKU Overview");
                                        oldMessage.AppendLine("------------------------------------------------");
                                        var skuArray = (JArray)jObject["skuInfo"];
                                        // Every SKU adds an INFO entry under skuInfo; each of id,
                                        // active, warning and consumed must be present.
                                        foreach (var skuObj in skuArray)
                                        {
                                            var sku = (JObject)skuObj;
                                            ResultValue skuVal = new ResultValue(ResultState.INFO);
                                            String skuID = ((JValue)sku["id"]).Value.ToString();

                                            String skuActive = ((JValue)sku["active"]).Value.ToString();

                                            String skuWarning = ((JValue)sku["warning"]).Value.ToString();

                                            String skuConsumed = ((JValue)sku["consumed"]).Value.ToString();

                                            oldMessage.AppendLine("--Name: " + skuID);
                                            oldMessage.AppendLine("-----Active: " + skuActive);
                                            oldMessage.AppendLine("-----Warnings: " + skuWarning);
                                            oldMessage.AppendLine("-----Consumed: " + skuConsumed);
                                            skuVal.addValue("skuId", skuID);
                                            skuVal.addValue("active", skuActive);
                                            skuVal.addValue("warnings", skuWarning);
                                            skuVal.addValue("consumed", skuConsumed);
                                            result.addValue("skuInfo", skuVal);
                                            oldMessage.AppendLine();

                                        }

                                        oldMessage.AppendLine();
                                        oldMessage.AppendLine("License Overview");
                                        oldMessage.AppendLine("------------------------------------------------");
                                        var licArray = (JArray)jObject["licUserInfo"];
                                        // Each licUserInfo element adds its own licInfo entry;
                                        // both counts must parse as Int32.
                                        foreach (var licObj in licArray)
                                        {

                                            var lic = (JObject)licObj;
                                            Int32 unlicensedCnt = Int32.Parse(((JValue)lic["unLicCnt"]).Value.ToString());

                                            Int32 licCnt = Int32.Parse(((JValue)lic["licCnt"]).Value.ToString());
                                            oldMessage.AppendLine("--Licensed users: " + licCnt.ToString());
                                            oldMessage.AppendLine("--Unlicensed users: " + unlicensedCnt.ToString());
                                            ResultValue licVal = new ResultValue();
                                            licVal.addValue("licCnt", licCnt);
                                            licVal.addValue("unlicCnt", unlicensedCnt);
                                            result.addValue("licInfo", licVal);
                                        }
                                    } catch (Exception ex)
                                    {
                                        log4.Debug("SKU License information error", ex);
                                    }

                                }

                            }
                            catch (Exception ex)
                            {
                                // Any error while reading the parsed data marks the result ERROR
                                // with a psProcessErr entry; entries added before the error
                                // remain.
                                log4.Error("Office365  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.ERROR;
                                result.addValue("psProcessErr", new ResultValue(ResultState.ERROR));
                            }
                        }
                    }
                }

            } catch (Exception ex)
            {
                // Errors from loading the script, enqueueing, waiting or getErrorMsg end up here
                // as an ERROR with an exPSError entry.
                log4.Debug("Office365 powershell generic error", ex);
                result.State = ResultState.ERROR;
                result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                oldMessage.AppendLine("--No information via powershell available!!");
            }
            return result;
        }

        /// <summary>
        /// Turns a size string into bytes, or -1. "49.5 GB (53,150,220,288 bytes)" takes the text
        /// between the parentheses, drops "bytes" and the commas, and gives 53150220288. "1024B"
        /// gives 1024. "unlimited", a value without either form, and any parse failure give -1.
        /// </summary>
        private Double translateQuotaStringToDouble(String quotaVal)
        {
            Double translatedValue = -1;
            try
            {
                // This branch expects a ")" after the "("; without one, Substring gets a bad
                // length, throws, and the value stays -1.
                if ((quotaVal != "unlimited") && (quotaVal.Contains("(")))
                {
                    quotaVal = quotaVal.Substring(quotaVal.IndexOf("(") + 1, quotaVal.IndexOf(")") - quotaVal.IndexOf("(") - 1);
                    quotaVal = quotaVal.Replace("bytes", "").Trim();
                    // Replace removes every comma, so the loop ends after one pass.
                    while (quotaVal.Contains(","))
                    {
                        quotaVal = quotaVal.Replace(",", "");
                    }
                    translatedValue = Double.Parse(quotaVal);
                }  else if (quotaVal.EndsWith("B"))
                {
                    // The short form is the number followed by a single "B"; a null input throws
                    // earlier, inside the try, and also yields -1.
                    translatedValue = Double.Parse(quotaVal.Substring(0, quotaVal.Length - 1));
                }
            } catch (Exception ex)
            {
                // Parse failures are logged with the raw value and return -1, which callers read
                // as no limit or as the smallest size.
                log4.Debug("Error during parsing", ex);
                log4.Debug("Raw value is: " + quotaVal);
            }
            return translatedValue;
        }

        /// <summary>
        /// Registers for a cookie if none is held, posts a GetEvents request with the cookie,
        /// locale and selected type codes, and retries once after re-registering on a transport
        /// error. It keeps events with no end time whose status is not "False positive" or "Service
        /// restored". Any exception stops the loop, and the events collected so far are returned.
        /// </summary>
        private List<Office365Event> getOfficeEvents(String username, String password, List<String> selectedServiceEvts)
        {
            List<Office365Event> offEvtList = new List<Office365Event>();

            RestClient client = null;
            JObject suppInfo = new JObject();
            RestRequest request = null;
            IRestResponse response = null;
            String jsonContent = String.Empty;

            try
            {
                // Registration happens only while the cookie is empty; if it throws, the catch
                // below logs the error and an empty list is returned.
                if (eventCookie == String.Empty)
                {
                    initEventCookie(username, password);
                }

                client = new RestClient("https://api.admin.microsoftonline.com/shdtenantcommunications.svc");

                request = new RestRequest("GetEvents", RestSharp.Method.POST);
                JArray preferedEventTypes = new JArray();

                // The selected names map to the codes "0", "1" and "2" in that order; with none
                // selected, an empty array is sent.
                if (selectedServiceEvts.Contains("ServiceIncidents"))
                {
                    preferedEventTypes.Add("0");
                }

                if (selectedServiceEvts.Contains("Maintenance"))
                {
                    preferedEventTypes.Add("1");
                }

                if (selectedServiceEvts.Contains("MessageCenterComm"))
                {
                    preferedEventTypes.Add("2");
                }

                JObject evtReqInfo = new JObject();
                evtReqInfo.Add("lastCookie", eventCookie);
                evtReqInfo.Add("locale", "en-US");
                evtReqInfo.Add("preferredEventTypes", preferedEventTypes);

                jsonContent = evtReqInfo.ToString();
                request.AddParameter("application/json", jsonContent, ParameterType.RequestBody);
                response = client.Execute(request);

                // Only a transport-level error triggers re-registration and the single retry. An
                // HTTP error status still counts as a completed response, and its content goes
                // straight to JObject.Parse.
                if (response.ResponseStatus == ResponseStatus.Error)
                {
                    initEventCookie(username, password);

                    request = new RestRequest("GetEvents", RestSharp.Method.POST);

                    JObject evtReqInfoRE = new JObject();
                    evtReqInfoRE.Add("lastCookie", eventCookie);
                    evtReqInfoRE.Add("locale", "en-US");
                    evtReqInfoRE.Add("preferredEventTypes", preferedEventTypes);

                    jsonContent = evtReqInfoRE.ToString();
                    request.AddParameter("application/json", jsonContent, ParameterType.RequestBody);
                    response = client.Execute(request);
                }

                // A response without an "Events" array, or with content that is not JSON, throws
                // here and ends in the catch.
                suppInfo = JObject.Parse(response.Content);
                JArray secondEvts = (JArray)suppInfo["Events"];
                foreach (var tehEvt in secondEvts)
                {
                    
                    var secondEvt = (JObject)tehEvt;

                    DateTime endTime = DateTime.MinValue;
                    // An EndTime that is missing or does not parse leaves DateTime.MinValue, which
                    // marks the event as still open.
                    try
                    {
                        endTime = DateTime.Parse(((JValue)secondEvt["EndTime"]).Value.ToString());
                    } catch (Exception ex)
                    {

                    }
                    if (endTime == DateTime.MinValue)
                    {
                        Office365Event evt = new Office365Event();
                        evt.StartTime = DateTime.Parse(((JValue)secondEvt["StartTime"]).Value.ToString());
                        evt.LastUpdate = DateTime.Parse(((JValue)secondEvt["LastUpdatedTime"]).Value.ToString());
                        evt.Title = ((JValue)secondEvt["Title"]).Value.ToString();
                        evt.Status = ((JValue)secondEvt["Status"]).Value.ToString();
                        evt.AffectedTenantCount = Int32.Parse(((JValue)secondEvt["AffectedTenantCount"]).Value.ToString());
                        // The event's message is the text of the last entry in its Messages array.
                        evt.Message = ((JValue)secondEvt["Messages"].Last["MessageText"]).Value.ToString();
                        JArray affectedServices = (JArray)secondEvt["AffectedServiceHealthStatus"];
                        foreach (var tehAffService in affectedServices)
                        {
                            var affectedService = (JObject)tehAffService;
                            Office365Service service = new Office365Service();
                            service.Name = ((JValue)affectedService["ServiceName"]).Value.ToString();
                            // The numeric service status is cast straight to the enum; any integer
                            // that parses is accepted.
                            service.Status = (Office365ServiceStatus)Int32.Parse(((JValue)affectedService["Status"]).Value.ToString());
                            evt.Services.Add(service);
                        }

                        // Only these two exact status strings are dropped; every other status of
                        // an open event is reported.
                        if (evt.Status != "False positive" && evt.Status != "Service restored")
                        {
                            offEvtList.Add(evt);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Office365, getting Event information from Communication API v1", ex);
                // The response body, when there is one, is logged to help trace parse failures.
                if (response != null && !String.IsNullOrEmpty(response.Content))
                {
                    log4.Debug("Response contents: " + response.Content);
                } else
                {
                    log4.Debug("No response contents available");
                }
            }


            return offEvtList;
        }

        /// <summary>
        /// Posts the username and password as a JSON body to the Register endpoint and stores the
        /// returned RegistrationCookie in eventCookie. The cookie then travels in request bodies as
        /// lastCookie. Exceptions from an empty or unexpected response are not caught here; they go
        /// to getOfficeEvents.
        /// </summary>
        private void initEventCookie(String username, String password)
        {
            RestClient client = new RestClient("https://api.admin.microsoftonline.com/shdtenantcommunications.svc");
            client.CookieContainer = new CookieContainer();

            JObject auth = new JObject();

            auth.Add("userName", username);
            auth.Add("password", password);

            var jsonContent = auth.ToString();
            RestRequest request = new RestRequest("Register", Method.POST);
            request.AddParameter("application/json", jsonContent, ParameterType.RequestBody);
            var response = client.Execute(request);

            var evtCoo = JObject.Parse(response.Content);
            eventCookie = ((JValue)evtCoo["RegistrationCookie"]).Value.ToString();
        }

	}



   

}
