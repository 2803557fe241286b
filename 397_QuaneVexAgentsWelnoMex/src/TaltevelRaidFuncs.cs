/*
 * Builds one RAID health report by handing the work to a single vendor check: Intel (including
 * VROC), Adaptec or MegaRAID. The vendor is either named by the caller or found by detection. The
 * older overloads fill in defaults and forward to the twelve-parameter method, which does all the
 * work. That method turns the vendor's Result into JSON and reads its "data" section. It copies
 * controller records, event counts and event lists into the caller's Result as named values, and
 * writes a readable report into Message. Exceptions inside a vendor branch are logged and become
 * an error state plus a vendor-specific marker; they are not rethrown.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.AdaptecRaidControllerAgent;
using QuaneVex.Agents.IntelRAIDStatusAgent;
using QuaneVex.Agents.MegaRaidCLICheckAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Text;

namespace QuaneVex.Agents.WelnoMex
{
    class TaltevelRaidFuncs
    {

        /// <summary>
        /// The logger is keyed to the WelnoMex type rather than this class, so these entries are
        /// filed under that logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WelnoMex));

        private const string TALTEVEL_REQ = "http://www.vendorshop.example/_php/webservices/monitor_server.php?sn={0}&timestamp={1}&cwnsel={2}&extended=1";
        private const string SHARED_KEY = "SHARED_KEY_PLACEHOLDER";
        private TaltevelInformation info;

        /// <summary>
        /// get the taltevel raid overview (with default ignoreFW = false)
        /// </summary>
        [Obsolete("Please use method with 12 parameters!")]
        public Result getTaltevelRaidInformation(string serial, int minLicenseLeft, string chosenController, string consolePath, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // Passes ignoreFW = false and forwards to the eleven-parameter overload, which in turn
            // supplies the event report level, so every legacy call ends in the twelve-parameter
            // method.
            return getTaltevelRaidInformation(serial, minLicenseLeft, chosenController, consolePath, ignoreBattery, ignoreSmart, mediaErrThresh, false, link, result);
        }

        /// <summary>
        /// get the taltevel raid overview (with default ignoreAdaptecCache = false)
        /// </summary>
        [Obsolete("Please use method with 12 parameters!")]
        public Result getTaltevelRaidInformation(string serial, int minLicenseLeft, string chosenController, string consolePath, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // Passes ignoreAdaptecCache = false. Only the Adaptec branch of the full method reads
            // that flag.
            return getTaltevelRaidInformation(serial, minLicenseLeft, chosenController, consolePath, ignoreBattery, ignoreSmart, mediaErrThresh, ignoreFW, false, link, result);
        }

        /// <summary>
        /// get the taltevel raid overview (default report level event "warn")
        /// </summary>
        [Obsolete("Please use method with 12 parameters!")]
        public Result getTaltevelRaidInformation(string serial, int minLicenseLeft, string chosenController, string consolePath, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, bool ignoreAdaptecCache, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // The raw report level "warn" is forwarded unchanged to whichever vendor check runs;
            // this class never parses it.
            return getTaltevelRaidInformation(serial, minLicenseLeft, chosenController, consolePath, ignoreBattery, ignoreSmart, mediaErrThresh, ignoreFW, ignoreAdaptecCache, link, "warn", result);
        }

        /// <summary>
        /// get the taltevel raid overview
        /// </summary>
        public Result getTaltevelRaidInformation(string serial, int minLicenseLeft, string chosenController, string consolePath, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, bool ignoreAdaptecCache, QuaneVex.Agent.ContainerLink.IContainerLink link, string reportLevelEventsRaw, Result result)
        {
            // Replaces any measurement values the caller's Result already held, on every call,
            // including calls where the checks are then skipped.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.single);
            StringBuilder strBuild = new StringBuilder();

            // The header is written on every call, so Message is never empty even when no check
            // runs.
            strBuild.AppendLine("Taltevel Raid Overview");
            strBuild.AppendLine("------------------------------------");
            // Checks run only when the incoming Result is already ok. In any other state, Message
            // is set to just the two header lines and the state is left as it was.
            if (result.State == ResultState.ok)
            {


                // Detection failures are swallowed here, so a failed count never stops the check.
                // The same detection calls run again below to pick the branch.
                try
                {
                    // The controller count only matters in auto mode. An explicit choice never
                    // produces the "autoDetIn" marker.
                    if (chosenController == "auto")
                    {
                        int controlercount = 0;

                        // The three Intel probes count as one controller, so the count can be at
                        // most 3.
                        if (DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC()) controlercount++;
                        if (DetectFunctions.isAdaptecInstalled()) controlercount++;
                        if (DetectFunctions.isMegaRaidInstalled()) controlercount++;

                        // With more than one controller family installed, auto mode still checks
                        // only one, in the order Intel, Adaptec, MegaRAID. The info marker records
                        // that others were present. Example: Intel and MegaRAID both detected
                        // gives a count of 2; the marker is added and only Intel is reported.
                        if (controlercount > 1)
                        {
                            result.addValue("autoDetIn", new ResultValue(ResultState.info));
                        }
                    }

                }
                catch (Exception)
                {

                }


                // Summary value added at the end as "raidInfo". Its only field is "opt", the name
                // of the branch taken; in the not-found branch "opt" stays unset.
                ResultValue raidValue = new ResultValue(ResultState.info);

                // An explicit "intel" enters this branch even if no Intel software is detected.
                // Comparisons are case-sensitive, so "Intel" matches no branch and ends in
                // "selRaidNotFound".
                if (chosenController == "intel" || ((DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC()) && chosenController == "auto"))
                {

                    try
                    {
                        log4.Debug("in intel raid check");
                        IntelRAIDStatusFuncs irs = new IntelRAIDStatusFuncs();

                        // A fresh Result is seeded for the vendor check, so the caller's own
                        // values are not touched by it. Only the returned object is read
                        // afterwards.
                        Result intelResult = new Result("", -1, "");

                        intelResult = irs.getIntelRaidFuncsV2(2, ignoreSmart, reportLevelEventsRaw, consolePath, ignoreBattery, intelResult);


                        strBuild.AppendLine("--chosenOption: Intel Raid");
                        raidValue.addValue("opt", "Intel Raid");
                        // Any non-ok Intel state, warning included, is collapsed to error here.
                        // The Adaptec and MegaRAID branches copy the vendor state instead.
                        if (intelResult.State != ResultState.ok)
                        {
                            result.State = ResultState.error;
                        }


                        // The vendor Result is read back through its JSON form. Every lookup below
                        // depends on the key names that toJson writes under "data". If "data" is
                        // missing, evtData is null and the next index throws into the branch
                        // catch.
                        JObject steStorEvt = intelResult.toJson();
                        JToken evtData = steStorEvt["data"];

                        // With no console path, the Intel data carries event counts and lists.
                        // With a path, it carries VROC controller records instead, so the two
                        // cases read different keys.
                        if (String.IsNullOrEmpty(consolePath))
                        {
                            // The cast throws if "eventCnt" exists but is not an array. That
                            // exception lands in the branch catch, giving the same "intelRaidErr"
                            // outcome as a missing key.
                            JArray cntArr = (JArray)evtData["eventCnt"];
                            if (cntArr == null)
                            {
                                strBuild.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.error;
                                result.addValue("intelRaidErr", new ResultValue(ResultState.error));
                                log4.Debug("Taltevel, Intel json: " + steStorEvt.ToString());
                            }
                            else
                            {

                                // Only the first element of "eventCnt" is used. An empty array
                                // throws here and is handled by the branch catch.
                                JObject evtObj = (JObject)cntArr[0];
                                // Enum.Parse is case-sensitive, so the JSON "state" text must
                                // match a ResultState member name exactly. Anything else throws
                                // into the branch catch.
                                ResultState evtState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)evtObj["state"]).Value.ToString());
                                ResultValue evtCntVal = new ResultValue(evtState);
                                // A JSON null in "hours" gives a null Value, so ToString throws
                                // into the branch catch. The same holds for every
                                // ((JValue)x).Value.ToString() read in this method.
                                string hours = ((JValue)evtObj["hours"]).Value.ToString();
                                // "count" is optional. A missing or null count only leaves the
                                // count field off the event value, and the rest of the branch
                                // continues.
                                try
                                {
                                    string count = ((JValue)evtObj["count"]).Value.ToString();
                                    evtCntVal.addValue("count", count);
                                }
                                catch (Exception)
                                {
                                }

                                if (evtState == ResultState.ok)
                                {
                                    strBuild.AppendLine("--OK: No bad event occured in the last " + hours + " hours");
                                }

                                result.addValue("eventCnt", evtCntVal);

                                // The list is printed whenever the "eventList" key is present,
                                // independent of evtState.
                                JArray evtLst = (JArray)evtData["eventList"];

                                if (evtLst != null)
                                {
                                    // The header gives the full list length, but only the first 10
                                    // events are stored and printed. Example: 15 events print
                                    // "ERROR: 15 bad events…" followed by 10 entries.
                                    strBuild.AppendLine("ERROR: " + evtLst.Count + " bad events occured in the last " + hours + " hours");
                                    strBuild.AppendLine();
                                    strBuild.AppendLine("Event List:");
                                    strBuild.AppendLine("------------------------------------");
                                    int cnt = 0;
                                    // Each list element must be a JSON object, or the foreach cast
                                    // throws into the branch catch.
                                    foreach (JObject evt in evtLst)
                                    {
                                        // cnt keeps counting past 10 only to skip the rest; it
                                        // affects nothing after the loop.
                                        if (cnt < 10)
                                        {
                                            ResultValue evtVal = new ResultValue(ResultState.info);
                                            string eventDate = ((JValue)evt["date"]).Value.ToString();
                                            string msg = ((JValue)evt["msg"]).Value.ToString();
                                            evtVal.addValue("date", eventDate);
                                            evtVal.addValue("msg", msg);
                                            // Every event goes under the same "eventList" key,
                                            // once per event.
                                            result.addValue("eventList", evtVal);
                                            strBuild.AppendLine("--Time written :" + eventDate);
                                            strBuild.AppendLine("--Message      : " + msg);
                                            strBuild.AppendLine();
                                        }
                                        cnt++;
                                    }

                                }
                            }

                        }
                        else
                        {
                            // A console path means VROC mode: controller records come from
                            // "vrocCtrlInfo" instead of the event data.
                            JArray ctrlInfoArr = (JArray)evtData["vrocCtrlInfo"];
                            if (ctrlInfoArr == null)
                            {
                                result.State = ResultState.error;
                                result.addValue("noCtrlsFnd", new ResultValue(ResultState.ok));
                                strBuild.AppendLine("--ERROR: No controllers found!");
                                // The driver-error check is a substring search over the whole
                                // serialized data. It matches the text "vrocDrvErr" whether it
                                // appears as a key or inside a value.
                                if (evtData.ToString().Contains("vrocDrvErr"))
                                {
                                    result.State = ResultState.error;

                                    strBuild.AppendLine("--ERROR: CLI is incompatible with the current Intel VROC driver!!");

                                    result.addValue("vrocDrvErr", new ResultValue(ResultState.error));
                                }
                            }
                            else
                            {

                                // Each controller object becomes one ResultValue whose state comes
                                // from its own "state" field.
                                foreach (JObject jCtrlInfo in ctrlInfoArr)
                                {

                                    ResultState eventState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)jCtrlInfo["state"]).Value.ToString());

                                    ResultValue ctrlInfo = new ResultValue(eventState);

                                    // Flattens the controller object. Scalar properties are stored
                                    // as strings. Each object inside an array property is added
                                    // under that property's name. A nested object property, or a
                                    // non-object array element, fails its cast and throws into the
                                    // branch catch.
                                    foreach (JProperty p in ((JToken)jCtrlInfo).Children())
                                    {

                                        // The state was already taken as the ResultValue's own
                                        // state, so it is not copied again as a field.
                                        if (p.Name == "state") continue;

                                        if (p.Value.Type != JTokenType.Array)
                                        {
                                            JValue jv = (JValue)p.Value;
                                            ctrlInfo.addValue(p.Name, ((JValue)p.Value).Value.ToString());
                                        }
                                        else
                                        {
                                            JArray array = (JArray)p.Value;

                                            foreach (JObject al in array)
                                            {
                                                ctrlInfo.addValue(p.Name, al);
                                            }
                                        }
                                    }

                                    // One "vrocCtrlInfo" entry is added per controller, in array
                                    // order.
                                    result.addValue("vrocCtrlInfo", ctrlInfo);

                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in the Intel branch ends here: the exception is logged and
                        // the result becomes error with "intelRaidErr". Values already added
                        // before the failure stay in the result.
                        log4.Error("Taltevel Raid, intel", e);
                        strBuild.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.error;
                        result.addValue("intelRaidErr", new ResultValue(ResultState.error));
                    }

                }
                else if (chosenController == "adaptec" || (DetectFunctions.isAdaptecInstalled() && chosenController == "auto"))
                {

                    strBuild.AppendLine("--chosenOption: Adaptec");
                    raidValue.addValue("opt", "Adaptec");
                    try
                    {
                        AdaptecRaidFuncs irs = new AdaptecRaidFuncs();
                        // Fresh Result for the Adaptec check; only its returned copy is read.
                        Result adaptecRes = new Result("", 1, "");
                        // Arguments pass straight through, with -1 in the position before
                        // mediaErrThresh. This class gives that value no meaning of its own.
                        adaptecRes = irs.getAdaptecRaidHealth(consolePath, ignoreBattery, ignoreSmart, ignoreFW, ignoreAdaptecCache, reportLevelEventsRaw, -1, mediaErrThresh, adaptecRes);

                        // The Adaptec JSON is logged at debug level on every run, before any
                        // parsing, so it is available even when parsing fails.
                        JObject steStorEvt = adaptecRes.toJson();
                        log4.Debug("Taltevel, Adaptec json: " + steStorEvt.ToString());
                        JToken evtData = steStorEvt["data"];

                        JArray cntArr = (JArray)evtData["ctrlInfo"];

                        // The vendor state is copied as it is, so a warning stays a warning here,
                        // unlike in the Intel branch.
                        if (adaptecRes.State != ResultState.ok)
                        {
                            result.State = adaptecRes.State;
                        };

                        // A missing "ctrlInfo" array marks the run as error, but the event section
                        // below still runs.
                        if (cntArr == null)
                        {
                            strBuild.AppendLine("--No data available! Please contact our support team!");
                            result.State = ResultState.error;
                            result.addValue("adaptecErr", new ResultValue(ResultState.error));
                        }
                        else
                        {

                            strBuild.AppendLine();
                            // The Adaptec check's own text message is embedded in the report ahead
                            // of the event lines.
                            strBuild.AppendLine(adaptecRes.Message);

                            foreach (JObject jCtrlInfo in cntArr)
                            {

                                ResultState eventState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)jCtrlInfo["state"]).Value.ToString());

                                ResultValue ctrlInfo = new ResultValue(eventState);



                                // Same flattening as the VROC records: scalars become strings, and
                                // each object in an array is added under the array's name.
                                foreach (JProperty p in ((JToken)jCtrlInfo).Children())
                                {

                                    if (p.Name == "state") continue;

                                    if (p.Value.Type != JTokenType.Array)
                                    {
                                        log4.Debug("json path name: " + p.Name + " type: " + ((JToken)p).Type.ToString());
                                        JValue jv = (JValue)p.Value;
                                        ctrlInfo.addValue(p.Name, ((JValue)p.Value).Value.ToString());
                                    }
                                    else
                                    {
                                        JArray array = (JArray)p.Value;

                                        foreach (JObject al in array)
                                        {
                                            ctrlInfo.addValue(p.Name, al);
                                        }
                                    }
                                }
                                result.addValue("ctrlInfo", ctrlInfo);
                            }
                        }
                        // The event section has its own catch. A failure here is only logged: the
                        // state is not changed and no error marker is added, so controller data
                        // already added stays valid.
                        try
                        {

                            // Only the first "eventCnt" element is read. A missing key, an empty
                            // array or a non-array value throws into the local catch.
                            JObject evtObj = (JObject)((JArray)evtData["eventCnt"])[0];
                            ResultState evtState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)evtObj["state"]).Value.ToString());
                            ResultValue evtVal = new ResultValue(evtState);

                            try
                            {
                                string count = ((JValue)evtObj["count"]).Value.ToString();
                                evtVal.addValue("count", count);
                            }
                            catch (Exception)
                            {

                            }

                            if (evtState == ResultState.ok)
                            {
                                // The Adaptec and MegaRAID texts always say 24 hours; unlike the
                                // Intel branch, they do not read an hours value from the data.
                                strBuild.AppendLine("--OK: No bad event occured in the last 24 hours");
                            }
                            result.addValue("eventCnt", evtVal);

                            JArray evtLst = (JArray)evtData["eventList"];

                            if (evtLst != null)
                            {
                                // Unlike the Intel branch, all events are stored and printed, with
                                // no cap at 10.
                                strBuild.AppendLine("ERROR: " + evtLst.Count + " bad events occured in the last 24 hours");
                                strBuild.AppendLine();
                                strBuild.AppendLine("Event List:");
                                strBuild.AppendLine("------------------------------------");
                                foreach (JObject evt in evtLst)
                                {
                                    ResultValue evtLstVal = new ResultValue(ResultState.info);
                                    string eventDate = ((JValue)evt["date"]).Value.ToString();
                                    string msg = ((JValue)evt["msg"]).Value.ToString();
                                    evtLstVal.addValue("date", eventDate);
                                    evtLstVal.addValue("msg", msg);
                                    result.addValue("eventList", evtLstVal);
                                    strBuild.AppendLine("--Time written :" + eventDate);
                                    strBuild.AppendLine("--Message      : " + msg);
                                    strBuild.AppendLine();
                                }

                            }

                        }
                        catch (Exception evtE)
                        {
                            log4.Error("TaltevelRaid, adaptec events", evtE);
                        }

                        // The ignored-events section runs only when the caller asked to ignore
                        // Adaptec cache events. It reads "ignEvents" and "ignEvtList" from the
                        // same data.
                        if (ignoreAdaptecCache)
                        {
                            try
                            {

                                // Only the first "ignEvents" element is read. A missing or empty
                                // array throws into the local catch, which logs at debug level
                                // only.
                                JObject evtObj = (JObject)((JArray)evtData["ignEvents"])[0];

                                ResultValue evtVal = new ResultValue(ResultState.info);

                                try
                                {
                                    string count = ((JValue)evtObj["count"]).Value.ToString();
                                    evtVal.addValue("count", count);
                                }
                                catch (Exception)
                                {
                                }


                                // The ignored count is passed to addValue under the same
                                // "eventCnt" key as the counted bad events above, with info state.
                                result.addValue("eventCnt", evtVal);


                                JArray evtLst = (JArray)evtData["ignEvtList"];

                                if (evtLst != null)
                                {
                                    strBuild.AppendLine();
                                    // Ignored events go into the text as information under their
                                    // own "ignEvtList" key, so they are kept apart from the bad
                                    // events.
                                    strBuild.AppendLine("Information: " + evtLst.Count + " ignored events (last 24 hours)");
                                    foreach (JObject evt in evtLst)
                                    {
                                        ResultValue evtLstVal = new ResultValue(ResultState.info);
                                        string eventDate = ((JValue)evt["date"]).Value.ToString();
                                        string msg = ((JValue)evt["msg"]).Value.ToString();
                                        evtLstVal.addValue("date", eventDate);
                                        evtLstVal.addValue("msg", msg);
                                        result.addValue("ignEvtList", evtLstVal);
                                        strBuild.AppendLine("--Time written :" + eventDate);
                                        strBuild.AppendLine("--Message      : " + msg);
                                        strBuild.AppendLine();
                                    }

                                }
                            }
                            catch (Exception evtE)
                            {
                                log4.Debug("Raid, adaptec ignore events", evtE);
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure outside the two inner catches ends the Adaptec branch with
                        // error state and "adaptecErr". Values and text added before the failure
                        // stay.
                        log4.Error("Taltevel Raid, adaptec", e);
                        strBuild.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.error;
                        result.addValue("adaptecErr", new ResultValue(ResultState.error));
                    }

                }
                else if (chosenController == "mega" || (DetectFunctions.isMegaRaidInstalled() && chosenController == "auto"))
                {
                    strBuild.AppendLine("--chosenOption: MegaRaid");
                    raidValue.addValue("opt", "MegaRaid");
                    try
                    {
                        Result megaRes = new Result("", 1, "");
                        MegaRaidFuncs irs = new MegaRaidFuncs();
                        // Passes String.Empty as the third argument and -1 before the result, and
                        // forwards the threshold and report level. Adaptec-only flags (firmware,
                        // cache, SMART) are not passed on.
                        megaRes = irs.getMegaRaidHealth(consolePath, ignoreBattery, String.Empty, mediaErrThresh, reportLevelEventsRaw, -1, megaRes);
                        // The state is copied before any parsing, so a non-ok vendor state holds
                        // even if the JSON checks below fail.
                        if (megaRes.State != ResultState.ok)
                        {
                            result.State = megaRes.State;
                        }
                        JObject steStorEvt = megaRes.toJson();
                        log4.Debug("MegaRaid JSON: " + steStorEvt);
                        JToken evtData = ((JObject)steStorEvt["data"]);

                        // These three arrays are checked only for presence; their contents are
                        // never read.
                        JArray utilNotFoundArr = (JArray)evtData["utilNotFound"];
                        JArray utilNoExeArr = (JArray)evtData["utilNoExe"];
                        JArray unspCtrlArr = (JArray)evtData["unspCtrl"];

                        // Either utility problem gives the same "utilNotFound" marker. This path
                        // adds no values and does not set the state itself; the state is error
                        // only if the vendor state already was.
                        if (utilNotFoundArr != null || utilNoExeArr != null)
                        {
                            result.addValue("utilNotFound", new ResultValue(ResultState.error));
                            strBuild.AppendLine("--Utility not found (megaCLI.exe or megaCLI64.exe). Please visit the LSI download page and search for megacli in the download section of your controller");
                        }
                        else if (unspCtrlArr != null)
                        {
                            result.addValue("unspCtrl", new ResultValue(ResultState.error));
                            strBuild.AppendLine("--No supported controller found ( detected by cli ). Please make sure that you have the correct version of megacli.exe for your controller. Also consider that newer controllers (or firmwares) use storcli.exe as the CLI. In this case please download the latest version and include the path in our sensor.");
                        }
                        else
                        {
                            strBuild.AppendLine(megaRes.Message);

                            // The controller records for MegaRAID are read from the "adaptInfo"
                            // key.
                            JArray cntArr = (JArray)evtData["adaptInfo"];
                            if (cntArr == null)
                            {
                                strBuild.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.error;
                                result.addValue("megaErr", new ResultValue(ResultState.error));
                            }
                            else
                            {
                                // Same flattening rules as the other branches: scalars become
                                // strings, and each array object is added under the array's name.
                                foreach (JObject jCtrlInfo in cntArr)
                                {

                                    ResultState eventState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)jCtrlInfo["state"]).Value.ToString());

                                    ResultValue ctrlInfo = new ResultValue(eventState);



                                    foreach (JProperty p in ((JToken)jCtrlInfo).Children())
                                    {
                                        if (p.Name == "state") continue;

                                        if (p.Value.Type != JTokenType.Array)
                                        {
                                            log4.Debug("json path name: " + p.Name + " type: " + ((JToken)p).Type.ToString());
                                            JValue jv = (JValue)p.Value;
                                            ctrlInfo.addValue(p.Name, ((JValue)p.Value).Value.ToString());
                                        }
                                        else
                                        {
                                            JArray array = (JArray)p.Value;

                                            foreach (JObject al in array)
                                            {
                                                ctrlInfo.addValue(p.Name, al);
                                            }
                                        }
                                    }
                                    result.addValue("adaptInfo", ctrlInfo);
                                }

                            }
                            // The event section is guarded locally. A failure only logs; it does
                            // not change the state.
                            try
                            {

                                // Only the first "eventCnt" element is used. A missing or empty
                                // array throws into the local catch.
                                JObject evtObj = (JObject)((JArray)evtData["eventCnt"])[0];
                                ResultState evtState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)evtObj["state"]).Value.ToString());
                                ResultValue evtVal = new ResultValue(evtState);

                                try
                                {
                                    string count = ((JValue)evtObj["count"]).Value.ToString();
                                    evtVal.addValue("count", count);
                                }
                                catch (Exception)
                                {

                                }

                                if (evtState == ResultState.ok)
                                {
                                    strBuild.AppendLine("--OK: No bad event occured in the last 24 hours");
                                }

                                result.addValue("eventCnt", evtVal);

                                JArray evtLst = (JArray)evtData["eventList"];

                                if (evtLst != null)
                                {
                                    // The full event list is printed and stored, with no cap.
                                    strBuild.AppendLine("ERROR: " + evtLst.Count + " bad events occured in the last 24 hours");
                                    strBuild.AppendLine();
                                    strBuild.AppendLine("Event List:");
                                    strBuild.AppendLine("------------------------------------");
                                    foreach (JObject evt in evtLst)
                                    {
                                        ResultValue evtLstVal = new ResultValue(ResultState.info);
                                        string eventDate = ((JValue)evt["date"]).Value.ToString();
                                        string msg = ((JValue)evt["msg"]).Value.ToString();
                                        evtLstVal.addValue("date", eventDate);
                                        evtLstVal.addValue("msg", msg);
                                        result.addValue("eventList", evtLstVal);
                                        strBuild.AppendLine("--Time written :" + eventDate);
                                        strBuild.AppendLine("--Message      : " + msg);
                                        strBuild.AppendLine();
                                    }

                                }

                            }
                            catch (Exception evtE)
                            {
                                log4.Error("TaltevelRaid, megaraid events", evtE);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure outside the event section ends the MegaRAID branch with
                        // error and "megaErr". Earlier values stay in the result.
                        log4.Error("Taltevel Raid, megaRaid", e);
                        strBuild.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.error;
                        result.addValue("megaErr", new ResultValue(ResultState.error));
                    }
                }
                else
                {
                    // No vendor branch matched, so the result is error whatever the cause.
                    result.State = ResultState.error;
                    // Only a controller name other than intel, adaptec, mega or auto reaches this
                    // test as non-auto, because those three names always enter their own branch.
                    // Example: "foo" gives "selRaidNotFound" with opt = "foo".
                    if (chosenController != "auto")
                    {
                        ResultValue raidNotFoundValue = new ResultValue(ResultState.error);
                        raidNotFoundValue.addValue("opt", chosenController);
                        result.addValue("selRaidNotFound", raidNotFoundValue);
                        strBuild.AppendLine("--Could not locate the selected ( " + chosenController + " ) Taltevel Raid adapter");
                    }
                    else
                    {
                        // Auto mode with none of the three families detected.
                        result.addValue("noRaidFound", new ResultValue(ResultState.error));
                        strBuild.AppendLine("--Could not locate any common(Intel,Adapted,LSI/MegaRAID) Taltevel Raid adapter");
                    }
                }
                // Added on every run that passed the entry state check, including the not-found
                // case, where "opt" stays unset.
                result.addValue("raidInfo", raidValue);

            }
            // Message is replaced with the built text in every case, overwriting whatever the
            // caller's Result held.
            result.Message = strBuild.ToString();
            return result;
        }
    }

}
