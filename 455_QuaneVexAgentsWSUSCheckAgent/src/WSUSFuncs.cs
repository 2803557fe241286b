/*
 * Checks the health of a WSUS server and turns the findings into a Result with measurement
 * channels, per-item detail entries and a text message. getWSUSHealthNew runs an embedded
 * PowerShell script through the container link and reads counts and detail rows from its JSON
 * output. getWSUSHealth talks to the WSUS administration API directly and hands each requested
 * test to executeOldTest. Both paths first reset the shared builders oldMessage and updateMsg and
 * the per-test counters, then let each test add its count to globalErrorCount. In the usual flow
 * that total is compared with the allowed errorCount to set the final state and build an updSum
 * entry, and the test sections in updateMsg are appended after the overview text.
 */
using log4net;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.WSUSCheckAgent
{
    /// <summary>
    /// WSUSFuncs provides all necessary functions to check a WSUS Server instance for 
    /// various statuses, outdated agents, missing updates etc. It has two main methods, executed
    /// based on which OS inside a container is running. In case of an old WindowsServer, where the new
    /// WSUS-API does not work anymore, we use the PowerShell approach, where the PowerShell from the active OS
    /// is used to execute all of the tests.
    /// </summary>
    internal class WSUSFuncs
    {

        #region private vars

        /// <summary>
        /// The logger is keyed to the WSUSCheckAgent type rather than to this class, so entries
        /// written here appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WSUSCheckAgent));
        /// <summary>
        /// globalErrorCount is the sum of the counts of every test run in the current call and is
        /// reset at the start of both public methods. emptyCount holds the number of consecutive
        /// empty script results; it is changed only in getWSUSHealthNew and is never reset by a new
        /// call, so it persists across calls on one instance.
        /// </summary>
        private int globalErrorCount, emptyCount;
        /// <summary>
        /// Maps the test ids "0" to "5", the same ids getWSUSHealthNew looks for with
        /// tests.Contains, to readable names. It is filled once by initServiceNames from the
        /// constructor.
        /// </summary>
        private Dictionary<string, string> services = new Dictionary<string, string>();

        /// <summary>
        /// Collects the whole text that ends up in result.Message: the header, error notes, the
        /// summary line and finally the test sections. Because both public methods replace and fill
        /// this field and the counters, two overlapping calls on one instance would write into the
        /// same builders.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Collects one section per executed test. It is appended to oldMessage only after the
        /// summary line, so the detail sections follow the overview in the final message.
        /// </summary>
        private StringBuilder updateMsg = new StringBuilder();

        //returnVals for summary
        private int criticalNotApprCnt = -1, missCompCnt = -1, failComCnt = -1,
            rebCompCnt = -1, notInstallCnt = -1, unassCompCnt = -1;

        /// <summary>
        /// Format strings for the detail lines. {0} and {1} take either an update title and state
        /// or a host name and IP, and the two three-slot variants add a per-computer failure or
        /// pending-reboot count. MISSING_COMPUTERS is reused for unassigned computers, and
        /// UPDATE_APPROVED for not installed updates.
        /// </summary>
        private const string UPDATE_APPROVED = "Update :{0} , State:{1}";
        private const string MISSING_COMPUTERS = "Host: {0} , IP:{1}";
        private const string FAILED_COMPUTERS = "Host: {0}, IP:{1} , Failed Count: {2}";
        private const string REBOOT_COMPUTERS = "Host: {0}, IP:{1} , Reboot Count: {2}";

        #endregion


        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so initServiceNames may run only once per
        /// instance; calling it from the constructor guarantees that.
        /// </summary>
        public WSUSFuncs()
        {
            initServiceNames();
        }


        /// <summary>
        /// Runs the embedded WSUS script through the container link and converts its JSON output
        /// into measurement values, detail entries and message text. tests holds the ids "0" to "5"
        /// of the checks to evaluate, detailed switches on the per-item lists, and errorCount is
        /// the threshold the summed counts are compared with. The method can return early with
        /// TASK_RUNNING when the queued run was disposed or its first output is empty; otherwise
        /// the state ends as OK or ERROR and the message is filled.
        /// </summary>
        public Result getWSUSHealthNew(List<string> tests, bool detailed, int errorCount, IContainerLink link, string guid, Result result)
        {
            // The measurement container is created only when the incoming Result has none, seeded
            // with errorCount as its value; a Result reused across calls keeps its container and
            // setValue overwrites the named channels.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues((double)errorCount, DataTypes.Enums.MeasurementUnit.Num);

            // for message
            oldMessage = new StringBuilder();
            // Both builders are replaced with new objects rather than cleared, so text from an
            // earlier call on this instance cannot appear in the new message.
            updateMsg = new StringBuilder();
            oldMessage.AppendLine("WSUS Overview");
            oldMessage.AppendLine("----------------------------");

            // The total starts at 0 for this call, and each counter is set back to -1, meaning the
            // test has not run. The summary reports only counters a test has overwritten with a
            // real count, so a test left out of tests produces no entry in updSum.
            globalErrorCount = 0;
            criticalNotApprCnt = -1;
            missCompCnt = -1;
            failComCnt = -1;
            rebCompCnt = -1;
            notInstallCnt = -1;
            unassCompCnt = -1;

            // Stays null unless the script output is converted below; a null after conversion is
            // reported as missing PowerShell data.
            SimplePSObject psObj = null;

            try
            {
                // The script is read from a resource embedded in this assembly, so the manifest
                // resource name must match exactly, including its namespace prefix.
                byte[] wsusScript = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.WSUSCheckAgent.WSUSCheckAgent.ps1"));
                // The script is enqueued with an empty parameter set and default PSInitArgs.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                PSInitArgs args = new PSInitArgs();

                PSResult psResult = new PSResult();
                // WaitOne below blocks on this event, which starts unsignalled, until it is set or
                // the 20-minute limit passes.
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;
                // The returned PSResult replaces the local one, so the state, result text and wait
                // event checked below are those the link handed back.
                psResult = link.EnqueuePowerShell(guid, wsusScript, parameters, args, ShellType.NATIVE_UNCERTIFIED_POWERSHELL, psResult);
                // DISPOSED means the queued run was dropped. The method returns TASK_RUNNING at
                // once, without adding any message text or summary, so the check is repeated on
                // the next run.
                if (psResult.CurrentState == DataTypes.PowerShell.QueueStatus.DISPOSED)
                {
                    //terminate, check will be repeated 
                    result.State = DataTypes.Agents.ResultState.TASK_RUNNING;
                    return result;
                }

                // Only an IN_QUEUE state leads to waiting and parsing. Any other state skips
                // straight to the summary with globalErrorCount still 0, so the verdict then
                // depends only on errorCount.
                if (psResult.CurrentState == DataTypes.PowerShell.QueueStatus.IN_QUEUE)
                {
                    // 60000 * 20 ms is 1,200,000 ms, a 20-minute wait with exitContext set to
                    // true. A false return means the event was not set in time, and the state is
                    // forced to TIMEOUT so the branch below reports it.
                    if (!psResult.WaitEvent.WaitOne(60000 * 20, true))
                    {
                        log4.Debug("Timeout waitOne");
                        psResult.CurrentState = DataTypes.PowerShell.QueueStatus.TIMEOUT;
                    }

                    // A TIMEOUT can come from the wait above or already be set on psResult by the
                    // link; either way no output is parsed, and a timeOutScript entry plus an
                    // explanatory line are added.
                    if (psResult.CurrentState == DataTypes.PowerShell.QueueStatus.TIMEOUT)
                    {
                        result.State = ResultState.ERROR;
                        log4.Error("WSUS V2, PowerShell result is: " + psResult.CurrentState.ToString());
                        oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        // After a timeout the summary still runs with a total of 0, but the ERROR
                        // state set here stays, because the summary never sets the state back to
                        // OK.
                        result.addValue("timeOutScript", new ResultValue(ResultState.ERROR));
                    }
                    else
                    {
                        // The raw script output, expected to be a JSON document; it is checked for
                        // emptiness before any parsing.
                        string rawResult = psResult.Result;

                        if (string.IsNullOrEmpty(rawResult))
                        {
                            // An empty script result while emptyCount is zero raises it and returns
                            // TASK_RUNNING at once, before any parsing; the next empty result in a
                            // row is parsed and reported. A non-empty result resets emptyCount to
                            // 0. emptyCount is an instance field, so its value carries over
                            // between calls on the same object.
                            if (emptyCount == 0)
                            {
                                emptyCount++;
                                result.State = ResultState.TASK_RUNNING;
                                return result;
                            }
                            else
                                emptyCount++;
                        }
                        else
                        {
                            emptyCount = 0;
                        }

                        // getErrorMsg returns a two-element array with the possibly updated Result
                        // at index 0 and the message builder at index 1. Both are taken back
                        // because the helper may change the state and the text. Only when the
                        // state is still OK afterwards is the JSON evaluated.
                        var retVal = PScriptFuncs.getErrorMsg(rawResult, result, oldMessage);
                        result = (Result)retVal[0];
                        oldMessage = (StringBuilder)retVal[1];

                        if (result.State == ResultState.OK)
                        {
                            try
                            {
                                // Converts the raw script JSON into a SimplePSObject whose
                                // extraData carries the per-test arrays read below.
                                psObj = PowerShellAPI.convertJSONToSimpleObject(rawResult);

                                if (result.State == ResultState.OK)
                                {
                                    // A null object after conversion is reported like a PowerShell
                                    // failure, with an exPSError entry, and none of the tests are
                                    // evaluated.
                                    if (psObj == null)
                                    {
                                        result.State = ResultState.ERROR;
                                        result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                    }
                                    else
                                    {

                                        // extraData is serialised and parsed again into a JObject
                                        // so the test keys can be read by name. Each count key
                                        // holds an array whose first object has a Count field; for
                                        // example critNotAppCnt: [{ "Count": 3 }] yields 3.
                                        JObject rawData = JObject.Parse(psObj.extraData.ToJsonString());


                                        // Test 0, critical updates not approved. Any exception in
                                        // a test block is logged and rethrown to the handler that
                                        // adds psProcessErr; tests evaluated before the failing
                                        // one keep their counters and their share of
                                        // globalErrorCount.
                                        if (tests.Contains("0"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Critical Updates not approved");
                                                updateMsg.AppendLine("----------------------------");
                                                // get critcal not approved
                                                int cnt = 0;
                                                try
                                                {
                                                    // The Count value is converted to a string and
                                                    // parsed, so a numeric or a string Count both work.
                                                    // A missing key, an empty array or a non-numeric
                                                    // value throws here and is logged together with the
                                                    // whole raw data before being rethrown.
                                                    cnt = int.Parse(((JValue)((JObject)((JArray)rawData["critNotAppCnt"])[0])["Count"]).Value.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    log4.Debug("Parsing critNotAppCnt not possible!; Rawdata:  "+rawData);

                                                    log4.Debug("Stacktrace: ",e);
                                                    throw e;
                                                }

                                                // The count goes to its named measurement channel,
                                                // is added to the total compared with errorCount,
                                                // and is kept in criticalNotApprCnt for updSum.
                                                // Example: a count of 3 with errorCount 5 and no
                                                // other tests gives a total of 3, below the limit.
                                                result.MeasurementValues.setValue("Missing Critical", cnt);
                                                globalErrorCount += cnt;

                                                criticalNotApprCnt = cnt;
                                                // A count of zero or below is reported as all
                                                // approved; only a positive count leads to the
                                                // detail list.
                                                if (cnt <= 0)
                                                {
                                                    updateMsg.AppendLine("---All critical updates approved!");
                                                }
                                                else
                                                {
                                                    if (cnt > 0)
                                                    {
                                                        updateMsg.AppendLine("---" + cnt.ToString() + " missing critical update found (not approved)" + Environment.NewLine);
                                                    }
                                                    if (detailed == true)
                                                    {



                                                        // critNotAppDat holds one object per update with
                                                        // Title and State fields. Only the first 15 rows
                                                        // become critUpdMissInfo entries and message lines;
                                                        // i still counts the remaining rows, so the list is
                                                        // cut short while cnt keeps the full number. The
                                                        // other tests stop at 8 rows.
                                                        JArray fdata = (JArray)rawData["critNotAppDat"];
                                                        int i = 0;
                                                        foreach (JToken t1 in fdata)
                                                        {
                                                            JObject critVals1 = (JObject)t1;

                                                            if (i < 15)
                                                            {
                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                string cV1 = ((JValue)critVals1["Title"]).Value.ToString();
                                                                string cV2 = ((JValue)critVals1["State"]).Value.ToString();
                                                                rv.addValue("title", cV1);
                                                                rv.addValue("uState", cV2);
                                                                result.addValue("critUpdMissInfo", rv);
                                                                updateMsg.AppendLine("---" + string.Format(UPDATE_APPROVED, cV1, cV2));

                                                            }



                                                            i++;
                                                        }
                                                    }
                                                }
                                                // A blank line closes every test section so the next
                                                // section starts on its own block.
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error critical updates approved", e);
                                                throw e;
                                            }

                                        }

                                        // Test 1, computers the script lists as missing; read from
                                        // missCompCnt and from missCompDat, whose rows carry
                                        // fulldom and ip.
                                        if (tests.Contains("1"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Missing computers");
                                                updateMsg.AppendLine("----------------------------");
                                                // compute missing

                                                int cnt2 = int.Parse(((JValue)((JObject)((JArray)rawData["missCompCnt"])[0])["Count"]).Value.ToString());
                                                // Unlike tests 0, 3 and 5, the count parse for this
                                                // test has no inner logging handler; a failure goes
                                                // straight to this block's catch.
                                                result.MeasurementValues.setValue("Missing Computers", cnt2);
                                                globalErrorCount += cnt2;
                                                missCompCnt = cnt2;
                                                if (cnt2 <= 0)
                                                {
                                                    updateMsg.AppendLine("---No missing computers found");
                                                }
                                                else
                                                {
                                                    updateMsg.AppendLine("---" + cnt2.ToString() + " missing computer(s) found");
                                                    if (detailed == true)
                                                    {
                                                        // At most 8 rows become missCompList entries and
                                                        // message lines; later rows are skipped.
                                                        JArray ja2 = (JArray)rawData["missCompDat"];
                                                        int i = 0;
                                                        foreach (JToken t1 in ja2)
                                                        {

                                                            JObject jo1 = (JObject)t1;
                                                            if (i < 8)
                                                            {
                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                string cV1 = ((JValue)jo1["fulldom"]).Value.ToString();
                                                                string cV2 = ((JValue)jo1["ip"]).Value.ToString();
                                                                rv.addValue("fulldom", cV1);
                                                                rv.addValue("ip", cV2);
                                                                result.addValue("missCompList", rv);
                                                                updateMsg.AppendLine("---" + string.Format(MISSING_COMPUTERS, cV1, cV2));
                                                            }

                                                            i++;
                                                        }
                                                    }
                                                }
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error missing computers", e);
                                                throw e;
                                            }
                                        }

                                        // Test 2, computers with failed installations; each detail
                                        // row also carries failCnt, stored as fcount.
                                        if (tests.Contains("2"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Failed computers");
                                                updateMsg.AppendLine("----------------------------");
                                                // failed computers

                                                int cnt = int.Parse(((JValue)((JObject)((JArray)rawData["failCompCnt"])[0])["Count"]).Value.ToString());
                                                result.MeasurementValues.setValue("Failed Computers", cnt);
                                                globalErrorCount += cnt;
                                                failComCnt = cnt;
                                                if (cnt <= 0)
                                                {
                                                    updateMsg.AppendLine("---No failed computers found");
                                                }
                                                else
                                                {
                                                    updateMsg.AppendLine("---" + cnt.ToString() + " failed computer(s) found");
                                                    if (detailed == true)
                                                    {
                                                        // As in test 1, only the first 8 rows of failCompDat
                                                        // become failCompList entries.
                                                        JArray ja2 = (JArray)rawData["failCompDat"];
                                                        int i = 0;
                                                        foreach (JToken t1 in ja2)
                                                        {

                                                            JObject jo1 = (JObject)t1;
                                                            if (i < 8)
                                                            {

                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                string cV1 = ((JValue)jo1["fulldom"]).Value.ToString();
                                                                string cV2 = ((JValue)jo1["ip"]).Value.ToString();
                                                                string cV3 = ((JValue)jo1["failCnt"]).Value.ToString();
                                                                rv.addValue("fulldom", cV1);
                                                                rv.addValue("ip", cV2);
                                                                rv.addValue("fcount", cV3);
                                                                result.addValue("failCompList", rv);
                                                                updateMsg.AppendLine("---" + string.Format(FAILED_COMPUTERS, cV1, cV2, cV3));
                                                            }

                                                            i++;
                                                        }
                                                    }
                                                }
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error failed computers", e);
                                                throw e;
                                            }
                                        }

                                        // Test 3, computers with pending reboots; detail rows
                                        // carry pCount, stored under rCount.
                                        if (tests.Contains("3"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Pending reboot computers");
                                                updateMsg.AppendLine("----------------------------");
                                                // reboot pending computers
                                                int cnt = 0;
                                                try
                                                {
                                                    cnt = int.Parse(((JValue)((JObject)((JArray)rawData["rebootCompCnt"])[0])["Count"]).Value.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    log4.Debug("Parsing rebootCompCnt not possible!; Rawdata:  " + rawData);

                                                    log4.Debug("Stacktrace: ", e);
                                                    throw e;
                                                }

                                                result.MeasurementValues.setValue("Pending reboots", cnt);
                                                globalErrorCount += cnt;
                                                rebCompCnt = cnt;
                                                if (cnt <= 0)
                                                {
                                                    updateMsg.AppendLine("---No pending reboots found");
                                                }
                                                else
                                                {
                                                    // This count line is written without the --- prefix
                                                    // used by tests 0 to 2.
                                                    updateMsg.AppendLine(cnt.ToString() + " reboot pendings found");
                                                    if (detailed == true)
                                                    {
                                                        // Only the first 8 rows of rebCompDat become
                                                        // rebootCompInfo entries.
                                                        JArray ja2 = (JArray)rawData["rebCompDat"];
                                                        int i = 0;
                                                        foreach (JToken t1 in ja2)
                                                        {

                                                            JObject jo1 = (JObject)t1;
                                                            if (i < 8)
                                                            {
                                                                string cV1 = ((JValue)jo1["fulldom"]).Value.ToString();
                                                                string cV2 = ((JValue)jo1["ip"]).Value.ToString();
                                                                string cV3 = ((JValue)jo1["pCount"]).Value.ToString();

                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                rv.addValue("fulldom", cV1);
                                                                rv.addValue("ip", cV2);
                                                                rv.addValue("rCount", cV3);
                                                                result.addValue("rebootCompInfo", rv);
                                                                updateMsg.AppendLine("---" + string.Format(REBOOT_COMPUTERS, cV1, cV2, cV3));
                                                            }

                                                            i++;
                                                        }
                                                    }
                                                }
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error reboot computers", e);
                                                throw e;
                                            }
                                        }

                                        // Test 4, critical updates not installed; the count goes
                                        // to the Not installed critical channel and is also logged
                                        // at debug level.
                                        if (tests.Contains("4"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Not installed updates");
                                                updateMsg.AppendLine("----------------------------");
                                                //intalled 
                                                int cnt = int.Parse(((JValue)((JObject)((JArray)rawData["notInstalCnt"])[0])["Count"]).Value.ToString());
                                                log4.Debug("not installed count: " + cnt);
                                                notInstallCnt = cnt;
                                                result.MeasurementValues.setValue("Not installed critical", cnt);
                                                globalErrorCount += cnt;

                                                if (cnt <= 0)
                                                {
                                                    updateMsg.AppendLine("---All critical updates from WSUS Server installed");
                                                }
                                                else
                                                {
                                                    if (cnt > 0)
                                                    {
                                                        updateMsg.AppendLine("---" + cnt.ToString() + " critical update(s) not installed" + Environment.NewLine);
                                                    }
                                                    if (detailed == true)
                                                    {


                                                        // Rows use the same Title and State fields and line
                                                        // format as test 0, but only the first 8 are kept,
                                                        // as notInstInfo entries.
                                                        JArray ja = (JArray)rawData["notInstallDat"];
                                                        int i = 0;
                                                        foreach (JToken t1 in ja)
                                                        {

                                                            JObject critVals1 = (JObject)t1;

                                                            if (i < 8)
                                                            {
                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                string cV1 = ((JValue)critVals1["Title"]).Value.ToString();
                                                                string cV2 = ((JValue)critVals1["State"]).Value.ToString();
                                                                rv.addValue("title", cV1);
                                                                rv.addValue("uState", cV2);
                                                                result.addValue("notInstInfo", rv);
                                                                updateMsg.AppendLine("---" + string.Format(UPDATE_APPROVED, cV1, cV2));

                                                            }

                                                            i++;
                                                        }
                                                    }
                                                }
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error critical not installed", e);
                                                throw e;
                                            }
                                        }

                                        // Test 5, unassigned computers; detail lines reuse the
                                        // MISSING_COMPUTERS format.
                                        if (tests.Contains("5"))
                                        {
                                            try
                                            {
                                                updateMsg.AppendLine("Test, Unassigned computers");
                                                updateMsg.AppendLine("----------------------------");
                                                int cnt = 0;
                                                // unassigned
                                                try
                                                {
                                                    cnt = int.Parse(((JValue)((JObject)((JArray)rawData["unassCompCnt"])[0])["Count"]).Value.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    log4.Debug("Parsing unassCompCnt not possible!; Rawdata:  " + rawData);

                                                    log4.Debug("Stacktrace: ", e);
                                                    throw e;
                                                }
                                                result.MeasurementValues.setValue("Unassigned Computers", cnt);
                                                globalErrorCount += cnt;
                                                unassCompCnt = cnt;
                                                if (cnt <= 0)
                                                {
                                                    updateMsg.AppendLine("---No unassigned computers found");
                                                }
                                                else
                                                {
                                                    updateMsg.AppendLine(cnt.ToString() + " unassigned computer(s) found");
                                                    if (detailed == true)
                                                    {
                                                        // Only the first 8 rows of unassCompDat become
                                                        // unassCompInfo entries.
                                                        JArray ja2 = (JArray)rawData["unassCompDat"];
                                                        int i = 0;

                                                        foreach (JToken t1 in ja2)
                                                        {

                                                            JObject critVals1 = (JObject)t1;
                                                            if (i < 8)
                                                            {

                                                                string cV1 = ((JValue)critVals1["fulldom"]).Value.ToString();
                                                                string cV2 = ((JValue)critVals1["ip"]).Value.ToString();
                                                                ResultValue rv = new ResultValue(ResultState.OK);
                                                                rv.addValue("fulldom", cV1);
                                                                rv.addValue("ip", cV2);
                                                                result.addValue("unassCompInfo", rv);
                                                                updateMsg.AppendLine("---" + string.Format(MISSING_COMPUTERS, cV1, cV2));
                                                            }

                                                            i++;

                                                        }
                                                    }
                                                }
                                                updateMsg.AppendLine();
                                            }
                                            catch (Exception e)
                                            {
                                                log4.Error("WSUS test error unassigned comps", e);
                                                throw e;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Catches any exception from the conversion or from a rethrowing
                                // test. The state becomes ERROR with a psProcessErr entry, and the
                                // summary below still runs with whatever counts were collected
                                // before the failure.
                                log4.Error("WSUS V2  powershell handle api results", e);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.ERROR;
                                result.addValue("psProcessErr", new ResultValue(ResultState.ERROR));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures outside the JSON processing, such as reading the script resource
                // or enqueueing it; they are reported as exPSError, the same entry used for a null
                // conversion result.
                log4.Error("WSus2012 in powerShell funcs", e);
                result.State = ResultState.ERROR;
                result.addValue("exPSError", new ResultValue(ResultState.ERROR));
                oldMessage.AppendLine("--No information via powershell available!!");
            }


            //summary line
            try
            {
                ResultValue wsusOverview = null;
                // The verdict is ERROR when the total reaches the threshold, not only when it
                // exceeds it. With errorCount 0 even a total of 0 is an error; with errorCount 3 a
                // total of 2 is OK and 3 is an error. An ERROR state set earlier is never changed
                // back to OK here; only the overview entry gets the OK state.
                if (globalErrorCount >= errorCount) // even if it's empty
                {
                    oldMessage.AppendLine("Error: " + globalErrorCount.ToString() + " update errors found (for your criteria)");
                    //when at least one error has been handled
                    result.State = ResultState.ERROR;
                    wsusOverview = new ResultValue(ResultState.ERROR);
                }
                else
                {
                    wsusOverview = new ResultValue(ResultState.OK);
                    oldMessage.AppendLine("OK: " + globalErrorCount.ToString() + " update errors found (for your criteria)");
                }

                oldMessage.AppendLine();

                // updSum always carries globalCnt; each per-test count is added only when its
                // counter has left -1, meaning the test got far enough to store a value.
                wsusOverview.addValue("globalCnt", globalErrorCount);
                if (failComCnt != -1)
                    wsusOverview.addValue("failCnt", failComCnt);
                if (missCompCnt != -1)
                    wsusOverview.addValue("missCnt", missCompCnt);
                if (notInstallCnt != -1)
                    wsusOverview.addValue("nInstCnt", notInstallCnt);
                if (criticalNotApprCnt != -1)
                    wsusOverview.addValue("crNoAppCnt", criticalNotApprCnt);
                if (rebCompCnt != -1)
                    wsusOverview.addValue("rebCnt", rebCompCnt);
                if (unassCompCnt != -1)
                    wsusOverview.addValue("unassCnt", unassCompCnt);

                result.addValue("updSum", wsusOverview);

                // updateMsg is empty when no test started, so no empty block is appended in that
                // case.
                if (updateMsg.ToString() != string.Empty)
                    oldMessage.AppendLine(updateMsg.ToString());
            }
            catch (Exception)
            {

            }

            // Any exception while building the summary is swallowed, so the message is assigned on
            // every path that reaches this point, even when updSum was not added.
            result.Message = oldMessage.ToString();
            return result;
        }


        /// <summary>
        /// The getWSUSHealth method is the main method to check a WSUS server. First it is checked if the WSUS API availalbe.
        /// The in a running loop all active tests are executed and results are added to the result. 
        /// </summary>
        /// <param name="tests">Tests which should be executed</param>
        /// <param name="detailed">Should the result be detailed</param>
        /// <param name="errorCount">how many errors are allowed</param>
        /// <param name="result">the result transferred from the agent!</param>
        /// <returns></returns>
        public Result getWSUSHealth(List<string> tests, bool detailed, int errorCount, Result result)
        {
            // As in getWSUSHealthNew, the measurement container is created only when the incoming
            // Result has none, seeded with errorCount.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues((double)errorCount, DataTypes.Enums.MeasurementUnit.Num);

            // Stays null when the server cannot be reached; the test loop is then skipped because
            // the state is set to ERROR.
            IUpdateServer wsusServ = null;

            // for message
            oldMessage = new StringBuilder();
            updateMsg = new StringBuilder();
            oldMessage.AppendLine("WSUS Overview");
            oldMessage.AppendLine("----------------------------");

            //vars
            globalErrorCount = 0;
            // Same reset as in getWSUSHealthNew: -1 marks a test as not run so it is left out of
            // updSum.
            criticalNotApprCnt = -1;
            missCompCnt = -1;
            failComCnt = -1;
            rebCompCnt = -1;
            notInstallCnt = -1;
            unassCompCnt = -1;

            try //try get wsus server;
            {
                // AdminProxy.GetUpdateServer without arguments connects to the WSUS server on the
                // local machine, so this path only works where WSUS itself is installed.
                wsusServ = AdminProxy.GetUpdateServer();
            }
            catch (Exception e)
            {
                log4.Error("WSUSCheck Unknown udpate server", e);
                oldMessage.AppendLine("Failed to initalize WSUS server. Is WSUS installed on this server?");
                result.addValue("wsusInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            // Tests run only while the state is OK. That is false after a failed connection, and
            // also when the caller passes in a Result that already holds another state.
            if (result.State == ResultState.OK)
            {

                try
                {

                    // Each id is parsed, cast to Category and run in list order, so the detail
                    // sections appear in that order. A non-numeric id makes int.Parse throw, which
                    // ends the loop and is reported as unknownErr; a number with no matching case
                    // is only logged by executeOldTest.
                    foreach (string s in tests)
                    {
                        Category cat = (Category)int.Parse(s);
                        // executeOldTest appends to updateMsg, records measurements and adds to
                        // globalErrorCount; it returns the same Result object it was given.
                        result = executeOldTest(wsusServ, cat, detailed, result);
                    }

                    ResultValue wsusOverview = null;

                    // Same threshold rule as the PowerShell path: a total equal to errorCount
                    // already counts as an error, and a state that is already ERROR is not reset
                    // to OK.
                    if (globalErrorCount >= errorCount) // even if it's empty
                    {
                        oldMessage.AppendLine("Error: " + globalErrorCount.ToString() + " update errors found (for your criteria)");

                        //when at least one error has been handled
                        result.State = ResultState.ERROR;
                        wsusOverview = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK: " + globalErrorCount.ToString() + " update errors found (for your criteria)");
                        wsusOverview = new ResultValue(ResultState.OK);
                    }

                    // globalCnt is always present; each per-test counter appears only when its
                    // test stored a value.
                    wsusOverview.addValue("globalCnt", globalErrorCount);
                    if (failComCnt != -1)
                        wsusOverview.addValue("failCnt", failComCnt);
                    if (missCompCnt != -1)
                        wsusOverview.addValue("missCnt", missCompCnt);
                    if (notInstallCnt != -1)
                        wsusOverview.addValue("nInstCnt", notInstallCnt);
                    if (criticalNotApprCnt != -1)
                        wsusOverview.addValue("crNoAppCnt", criticalNotApprCnt);
                    if (rebCompCnt != -1)
                        wsusOverview.addValue("rebCnt", rebCompCnt);
                    if (unassCompCnt != -1)
                        wsusOverview.addValue("unassCnt", unassCompCnt);

                    result.addValue("updSum", wsusOverview);


                    oldMessage.AppendLine();
                    // Unlike the PowerShell path, the test sections are appended even when
                    // updateMsg is empty.
                    oldMessage.AppendLine(updateMsg.ToString());

                }
                catch (Exception e)
                {
                    // Any exception from a test, including the rethrows in executeOldTest, lands
                    // here; updSum is then not added, so counts collected before the failure are
                    // not reported.
                    log4.Error("WSUSCheck testError", e);
                    oldMessage.AppendLine("Failed to read information from WSUS Server!");
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
            }
            result.Message = oldMessage.ToString();
            return result;
        }



        #region OLD WSUS

        /// <summary>
        /// executeOldTest executes all the tests for the old WSUS API based. Therefore some params are necessary. 
        /// </summary>
        /// <param name="server">The WSUS API Server</param>
        /// <param name="category">the category which should be checked</param>
        /// <param name="detailed">should detail be computed</param>
        /// <param name="result">the result object</param>
        /// <returns></returns>
        private Result executeOldTest(IUpdateServer server, Category category, bool detailed, Result result)
        {
            // Each category builds only the scope it needs; the other one stays null.
            UpdateScope uScopepat = null;
            ComputerTargetScope ctScopepat = null;
            // The count this call adds to globalErrorCount at the end; it stays 0 for an unknown
            // category and when a query returns nothing.
            int errorCntOfCheck = 0;

            switch (category)
            {
                case Category.CRITICAL_UPDATES_NOT_APPROVED:
                    try
                    {
                        updateMsg.AppendLine("Test, Critical Updates not approved");
                        updateMsg.AppendLine("----------------------------");
                        // Classifications are matched by their exact English titles, so only
                        // Critical Updates and Security Updates are added to the scope; on a
                        // server whose titles differ no classification is added.
                        UpdateClassificationCollection uclasses = server.GetUpdateClassifications();
                        uScopepat = new UpdateScope();
                        foreach (IUpdateClassification u in uclasses)
                        {
                            if (u.Title == "Critical Updates" || u.Title == "Security Updates")
                                uScopepat.Classifications.Add(u);
                        }


                        // The scope selects updates by ApprovedStates.NotApproved and
                        // excludes optional updates. The count below is filtered further in the
                        // loop, so the reported number can be lower than nonApprUpdates.Count.
                        uScopepat.ApprovedStates = ApprovedStates.NotApproved;
                        uScopepat.ExcludeOptionalUpdates = true;
                        UpdateCollection nonApprUpdates = server.GetUpdates(uScopepat);

                        if (nonApprUpdates.Count <= 0)
                        {
                            updateMsg.AppendLine("---All critical updates approved!");
                            result.MeasurementValues.setValue("Missing Critical", 0);
                            criticalNotApprCnt = 0;
                        }
                        else
                        {
                            // cCount keeps only updates that are neither installed nor expired.
                            // Example: 6 not approved updates, 2 of them expired and 1 installed,
                            // give cCount 3.
                            int cCount = 0;
                            // Detail lines go into a separate builder first so they can be
                            // appended after the count line.
                            StringBuilder rv = new StringBuilder();
                            int i = 0;
                            foreach (IUpdate u in nonApprUpdates)
                            {

                                if (u.State != UpdateState.Installed && u.PublicationState != PublicationState.Expired)
                                {
                                    if (detailed == true)
                                    {
                                        // Only the first 8 matching updates become critUpdMissInfo
                                        // entries; i advances only in detailed mode and only for
                                        // updates that pass the filter.
                                        if (i < 8)
                                        {
                                            ResultValue rv2 = new ResultValue(ResultState.OK);
                                            rv2.addValue("title", u.Title);
                                            rv2.addValue("uState", u.State.ToString());
                                            result.addValue("critUpdMissInfo", rv2);
                                            rv.AppendLine("---" + string.Format(UPDATE_APPROVED, u.Title, u.State.ToString()));

                                        }

                                        i++;
                                    }
                                    cCount++;
                                }
                            }
                            errorCntOfCheck = cCount;

                            criticalNotApprCnt = cCount;
                            // The measurement holds the filtered count, not the number of updates
                            // the query returned.
                            result.MeasurementValues.setValue("Missing Critical", cCount);

                            if (cCount > 0)
                            {
                                updateMsg.AppendLine("---" + cCount.ToString() + " missing critical update found (not approved)" + System.Environment.NewLine);
                            }
                            else
                            {
                                // Reached when every returned update was installed or expired; the
                                // number shown is the count of updates excluded by the filter.
                                updateMsg.AppendLine("---No missing critical updates found, (" + nonApprUpdates.Count.ToString() + " excluded due state)");
                            }
                            if (rv.ToString() != string.Empty)
                            {
                                updateMsg.Append(rv.ToString());
                            }
                        }

                        updateMsg.AppendLine();

                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, not approved", e);
                        throw e;
                    }
                    break;

                case Category.FAILED_COMPUTERS:
                    try
                    {
                        updateMsg.AppendLine("Test, Failed computers");
                        updateMsg.AppendLine("----------------------------");
                        ctScopepat = new ComputerTargetScope();
                        // Selects computers that have update installations in the Failed state;
                        // the collection count is the test result.
                        ctScopepat.IncludedInstallationStates = UpdateInstallationStates.Failed;
                        ComputerTargetCollection failedComps = server.GetComputerTargets(ctScopepat);
                        result.MeasurementValues.setValue("Failed Computers", failedComps.Count);
                        errorCntOfCheck = failedComps.Count;
                        failComCnt = failedComps.Count;

                        if (failedComps.Count <= 0)
                        {
                            updateMsg.AppendLine("---No failed computers found");
                        }
                        else
                        {
                            updateMsg.AppendLine("---" + failedComps.Count.ToString() + " failed computer(s) found");
                            if (detailed == true)
                            {
                                int i = 0;
                                foreach (IComputerTarget comp in failedComps)
                                {
                                    if (i < 8)
                                    {
                                        ResultValue rv = new ResultValue(ResultState.OK);
                                        rv.addValue("fulldom", comp.FullDomainName);
                                        rv.addValue("ip", comp.IPAddress.ToString());
                                        // The installation summary is queried per listed computer,
                                        // and only for the first 8 thanks to the i < 8 check.
                                        IUpdateSummary updSum = comp.GetUpdateInstallationSummary();
                                        rv.addValue("fcount", updSum.FailedCount);
                                        result.addValue("failCompList", rv);
                                        updateMsg.AppendLine("---" + string.Format(FAILED_COMPUTERS, comp.FullDomainName, comp.IPAddress, updSum.FailedCount));
                                    }
                                    i++;
                                }
                            }
                        }
                        updateMsg.AppendLine();
                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, failed computers", e);
                        throw e;
                    }
                    break;

                case Category.MISSING_COMPUTERS:
                    try
                    {
                        updateMsg.AppendLine("Test, Missing computers");
                        updateMsg.AppendLine("----------------------------");
                        // Computers count as missing when their last status report is no later
                        // than 30 days before now, in local time. The empty collection created
                        // next is replaced by the query result.
                        DateTime dt = DateTime.Now.AddDays(-30);
                        ComputerTargetCollection missingComps = new ComputerTargetCollection();
                        ctScopepat = new ComputerTargetScope();
                        // All installation states are included so the time bound alone decides
                        // which computers are returned.
                        ctScopepat.IncludedInstallationStates = UpdateInstallationStates.All;
                        ctScopepat.ToLastReportedStatusTime = dt;
                        missingComps = server.GetComputerTargets(ctScopepat);

                        result.MeasurementValues.setValue("Missing Computers", missingComps.Count);
                        errorCntOfCheck = missingComps.Count;
                        missCompCnt = missingComps.Count;

                        if (missingComps.Count <= 0)
                        {
                            updateMsg.AppendLine("---No missing computers found");
                        }
                        else
                        {
                            updateMsg.AppendLine("---" + missingComps.Count.ToString() + " missing computer(s) found");
                            if (detailed == true)
                            {
                                int i = 0;
                                foreach (IComputerTarget comp in missingComps)
                                {

                                    if (i < 8)
                                    {
                                        ResultValue rv = new ResultValue(ResultState.OK);

                                        rv.addValue("fulldom", comp.FullDomainName);
                                        rv.addValue("ip", comp.IPAddress.ToString());
                                        result.addValue("missCompList", rv);
                                        updateMsg.AppendLine("---" + string.Format(MISSING_COMPUTERS, comp.FullDomainName, comp.IPAddress));

                                    }
                                    i++;
                                }
                            }
                        }
                        updateMsg.AppendLine();
                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, missing computers", e);
                        throw e;
                    }
                    break;

                case Category.NOT_INSTALLED:
                    try
                    {
                        updateMsg.AppendLine("Test, Not installed updates");
                        updateMsg.AppendLine("----------------------------");
                        UpdateClassificationCollection uclasses = server.GetUpdateClassifications();
                        uScopepat = new UpdateScope();
                        foreach (IUpdateClassification u in uclasses)
                        {
                            if (u.Title == "Critical Updates" || u.Title == "Security Updates")
                                uScopepat.Classifications.Add(u);
                        }


                        // Unlike test 0, this scope filters by installation state instead of
                        // approval state; the loop below also drops updates whose own State is
                        // Installed.
                        uScopepat.IncludedInstallationStates = UpdateInstallationStates.NotInstalled;
                        uScopepat.ExcludeOptionalUpdates = true;

                        UpdateCollection notInstalledUpdates = server.GetUpdates(uScopepat);

                        // When the query returns nothing the counter is set to 0 without a count
                        // line; only the blank separator follows.
                        if (notInstalledUpdates.Count <= 0)
                        {
                            result.MeasurementValues.setValue("Not installed critical", 0);
                            notInstallCnt = 0;
                        }
                        else
                        {
                            int cCount = 0;
                            StringBuilder rv = new StringBuilder();
                            int i = 0;
                            foreach (IUpdate u in notInstalledUpdates)
                            {
                                if (u.State != UpdateState.Installed)
                                {
                                    if (detailed == true)
                                    {
                                        if (i < 8)
                                        {
                                            ResultValue rv2 = new ResultValue(ResultState.OK);
                                            rv2.addValue("title", u.Title);
                                            rv2.addValue("uState", u.State.ToString());
                                            result.addValue("notInstInfo", rv2);
                                            rv.AppendLine("---" + string.Format(UPDATE_APPROVED, u.Title, u.State));
                                        }
                                        i++;
                                    }

                                    cCount++;
                                }
                            }
                            // The filtered count is both the test result and the value added to
                            // the global total.
                            errorCntOfCheck = cCount;
                            result.MeasurementValues.setValue("Not installed critical", cCount);
                            notInstallCnt = cCount;

                            if (cCount > 0)
                            {
                                updateMsg.AppendLine("---" + cCount.ToString() + " critical update(s) not installed" + System.Environment.NewLine);
                            }
                            else
                            {
                                // Reached when every returned update reports an Installed state;
                                // the number shown is the count of updates excluded by that check.
                                updateMsg.AppendLine("---All critical updates from WSUS Server installed, (" + notInstalledUpdates.Count.ToString() + " excluded due state)");
                            }
                            if (rv.ToString() != string.Empty)
                            {
                                updateMsg.Append(rv.ToString());
                            }
                        }
                        updateMsg.AppendLine();
                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, not installed", e);
                        throw e;
                    }
                    break;

                case Category.REBOOT_PENDINGS:
                    try
                    {
                        updateMsg.AppendLine("Test, Pending reboot computers");
                        updateMsg.AppendLine("----------------------------");
                        ctScopepat = new ComputerTargetScope();
                        // Selects computers that have updates installed but still waiting for a
                        // reboot.
                        ctScopepat.IncludedInstallationStates = UpdateInstallationStates.InstalledPendingReboot;
                        ComputerTargetCollection rebootComps = server.GetComputerTargets(ctScopepat);
                        result.MeasurementValues.setValue("Pending reboots", rebootComps.Count);
                        errorCntOfCheck = rebootComps.Count;
                        rebCompCnt = rebootComps.Count;

                        if (rebootComps.Count <= 0)
                        {
                            updateMsg.AppendLine("---No pending reboots found");
                        }
                        else
                        {
                            // As in the PowerShell path, this count line has no --- prefix.
                            updateMsg.AppendLine(rebootComps.Count.ToString() + " reboot pendings found");
                            if (detailed == true)
                            {
                                // Unlike the other computer lists, every pending-reboot computer
                                // is listed without an 8-item cap, and each one needs its own
                                // installation summary query for InstalledPendingRebootCount.
                                foreach (IComputerTarget comp in rebootComps)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    rv.addValue("fulldom", comp.FullDomainName);
                                    rv.addValue("ip", comp.IPAddress.ToString());
                                    int count = comp.GetUpdateInstallationSummary().InstalledPendingRebootCount;
                                    rv.addValue("rCount", count);
                                    result.addValue("rebootCompInfo", rv);
                                    updateMsg.AppendLine("---" + string.Format(REBOOT_COMPUTERS, comp.FullDomainName, comp.IPAddress, count));
                                }
                            }
                        }
                        updateMsg.AppendLine();
                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, reboot pendings", e);
                        throw e;
                    }
                    break;

                case Category.UNASSIGNED_COMPUTERS:
                    try
                    {
                        updateMsg.AppendLine("Test, Unassigned computers");
                        updateMsg.AppendLine("----------------------------");
                        // Reads the built-in Unassigned Computers target group by its fixed id and
                        // counts its members.
                        IComputerTargetGroup uncompgroup = server.GetComputerTargetGroup(ComputerTargetGroupId.UnassignedComputers);
                        ComputerTargetCollection unassComps = uncompgroup.GetComputerTargets();
                        result.MeasurementValues.setValue("Unassigned Computers", unassComps.Count);
                        errorCntOfCheck = unassComps.Count;
                        unassCompCnt = unassComps.Count;

                        if (unassComps.Count <= 0)
                        {
                            updateMsg.AppendLine("---No unassigned computers found");
                        }
                        else
                        {
                            updateMsg.AppendLine(unassComps.Count.ToString() + " unassigned computer(s) found");
                            if (detailed == true)
                            {
                                // All members are listed here without a cap, as in the
                                // pending-reboot case.
                                foreach (IComputerTarget comp in unassComps)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);

                                    rv.addValue("fulldom", comp.FullDomainName);
                                    rv.addValue("ip", comp.IPAddress.ToString());
                                    result.addValue("unassCompInfo", rv);
                                    updateMsg.AppendLine("---" + string.Format(MISSING_COMPUTERS, comp.FullDomainName, comp.IPAddress));

                                }
                            }
                        }
                        updateMsg.AppendLine();
                    }
                    catch (Exception e)
                    {
                        log4.Error("WSUSCheck checkCategory, not installed", e);
                        // This case wraps the exception in a new one with the original as inner
                        // exception, while the other cases rethrow it unchanged.
                        throw new Exception("Could not check for not installed updates", e);
                    }
                    break;

                default:
                    // An id with no matching Category case adds nothing to the total and produces
                    // no section in updateMsg.
                    log4.Debug("WSUS...unexpected test cat " + category.ToString());
                    break;
            }

            // Only reached when the case did not throw, so a failed test contributes nothing to
            // globalErrorCount.
            globalErrorCount += errorCntOfCheck;//add all errors
            return result;

        }


        #endregion

        #region HELPER
        /// <summary>
        /// Builds the id-to-name map with six fixed entries, one for each test id "0" to "5".
        /// </summary>
        private void initServiceNames()
        {
            services.Add("0", "Not approved critical Updates");
            services.Add("1", "Missing computers");
            services.Add("2", "Failed computers");
            services.Add("3", "Pending reboots");
            services.Add("4", "Not installed critical updates");
            services.Add("5", "Unassigned computers");
        }
        #endregion

    }
}
