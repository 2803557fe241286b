/*
 * Checks that the host is a Wortmann/Terra system, then reads the health of one RAID controller
 * family and builds one Result from it, with a readable text report in its Message. Verification
 * comes first. A SensorDB entry younger than 72 hours skips it; otherwise a serial lookup through
 * TerraInfo is used, or a WMI manufacturer/model check when no serial applies, and success is
 * written back to the database. Only if the result state is still OK does the method pick Intel,
 * Adaptec or MegaRaid, either as chosen or by auto-detection in that priority. It then copies that
 * agent's JSON output into named result values. The cached TerraInfo, warranty date and last
 * serial persist across calls on the same instance.
 */
using System;
using System.Management;
using System.Text;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Terra;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.IntelRAIDStatusAgent;
using QuaneVex.Agents.AdaptecRaidControllerAgent;
using QuaneVex.Agents.MegaRaidCLICheckAgent;
using QuaneVex.Agents.Helpers.Sensor;

namespace QuaneVex.Agents.TerraRaidAgent {
    class TerraRaidFuncs {
        /// <summary>
        /// The logger is registered under the TerraRaidAgent type, so entries from this class
        /// appear under that agent's log category.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TerraRaidAgent));

        public const string TERRA_MODEL = "TERRA_SERVER";
        public const string TERRA_MODEL2 = "TERRA_PC";
        public const string MANUFACTURER = "Wortmann_AG";

        /// <summary>
        /// Cached across calls. It is created on the first serial lookup and retried on later calls
        /// until its Detected flag is set.
        /// </summary>
        private Helpers.Terra.TerraInfo info = null;
        /// <summary>
        /// DateTime.MinValue means no warranty date is known, and the warranty info block in the
        /// report is skipped in that case.
        /// </summary>
        private DateTime warrantyDate = DateTime.MinValue;
        /// <summary>
        /// Holds the serial used for the last lookup. It is compared with the incoming serial to
        /// decide between a serial lookup and the WMI check.
        /// </summary>
        private string lastKnownSerial = String.Empty;

        /// <summary>
        /// Each obsolete overload forwards to the next longer one, filling defaults. ignoreFW and
        /// ignoreAdaptecCache default to false, the event report level to "warn", and the SensorDB
        /// to null, which disables cached verification.
        /// </summary>
        [Obsolete("Please use method with 11 parameters!")]
        public Result getTerraRaidInformation(String chosenController, String consolePath, String serial, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, IContainerLink link, Result result) {
            return this.getTerraRaidInformation(chosenController, consolePath, serial, ignoreBattery, ignoreSmart, mediaErrThresh, false, link, result);
        }

        [Obsolete("Please use method with 11 parameters!")]
        public Result getTerraRaidInformation(String chosenController, String consolePath, String serial, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, IContainerLink link, Result result) {
            return this.getTerraRaidInformation(chosenController, consolePath, serial, ignoreBattery, ignoreSmart, mediaErrThresh, ignoreFW, false, link, result);
        }

        [Obsolete("Please use method with 11 parameters!")]
        public Result getTerraRaidInformation(String chosenController, String consolePath, String serial, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, bool ignoreAdaptecCache, IContainerLink link, Result result) {
            return this.getTerraRaidInformation(chosenController, consolePath, serial, ignoreBattery, ignoreSmart, mediaErrThresh, ignoreFW, ignoreAdaptecCache, "warn", link, null, result);
        }

        /// <summary>
        /// Fills and returns the caller's result. chosenController is compared literally with
        /// "auto", "intel", "adaptec" and "mega"; any other value leads to the not-found branch.
        /// consolePath is passed to the controller agents, and for Intel it also selects between
        /// event-log and VROC controller output.
        /// </summary>
        public Result getTerraRaidInformation(String chosenController, String consolePath, String serial, bool ignoreBattery, bool ignoreSmart, int mediaErrThresh, bool ignoreFW, bool ignoreAdaptecCache, string reportLevelEventsRaw, IContainerLink link, SensorDB db, Result result) {
            // Replaces any measurement values already on the passed result, and the text report is
            // assembled in sb throughout.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.number);
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Terra Raid Overview");
            sb.AppendLine("------------------------------------");
            try {

                bool verified = false;

                bool mustVerify = true;

                try {
                    // A stored success less than 72 hours old skips verification. For example, a
                    // stamp 48 hours old sets verified and reuses the stored warranty date, while
                    // 80 hours forces a new check.
                    if (db != null) {
                        var lastSuccVer = db.readFromDB("lastSuccessfullVerification");
                        if (!String.IsNullOrEmpty(lastSuccVer)) {
                            var last = DateTime.Parse(lastSuccVer);
                            if ((DateTime.Now - last).TotalHours < 72) {
                                verified = true;
                                mustVerify = false;
                                // verified and mustVerify are set before this parse, so if the
                                // stored warranty string fails to parse, the empty catch keeps the
                                // cached verification and the warranty date keeps its previous
                                // value.
                                warrantyDate = DateTime.Parse(db.readFromDB("WarrantyTime"));
                            }
                        }
                    }
                } catch (Exception) {

                }

                if (mustVerify) {

                    // The serial lookup runs when a serial is given, or when the serial differs
                    // from the last one used. An empty serial on a fresh instance matches the
                    // empty lastKnownSerial and goes to the WMI branch instead.
                    if (!String.IsNullOrEmpty(serial) || this.lastKnownSerial != serial) {

                        if (info == null) {
                            info = new Helpers.Terra.TerraInfo();
                            info.detectInfos(link, serial);
                        } else if (!info.Detected) {
                            // A previous detection on this instance failed, so the thread waits 10
                            // seconds before retrying with the same TerraInfo object.
                            Thread.Sleep(10 * 1000);
                            info.detectInfos(link, serial);
                        }

                        if (info.Detected) {
                            verified = true;
                        }

                        // The warranty date is taken from TerraInfo even when detection failed, so
                        // it reflects whatever the lookup produced.
                        warrantyDate = info.WarrantyDate;

                        log4.Debug("Warranty Date: " + this.warrantyDate.ToString());

                        lastKnownSerial = serial;
                    } else {
                        // detectSystemInfo always returns a two-element array. If WMI returned no
                        // row or failed, an entry is null and the ToLower call throws, which ends
                        // in the outer catch as a verification failure.
                        var si = detectSystemInfo();
                        if (si.Length > 1) {
                            var man = si[0];
                            var mod = si[1];

                            // Either a manufacturer containing "wortmann" or a model containing
                            // "terra", ignoring case, is enough to verify.
                            if (man.ToLower().Contains("wortmann") || mod.ToLower().Contains("terra")) {
                                verified = true;
                            }
                        }
                    }

                    try {
                        // Only successful verifications are stored. Both values use
                        // DateTime.ToString here and DateTime.Parse on reading, so the stored text
                        // follows the current culture.
                        if (db != null && verified) {
                            db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
                            db.saveInDB("WarrantyTime", warrantyDate.ToString());
                        }
                    } catch (Exception) {
                    }
                }

                // A failed verification sets the result to Critical, which later skips every RAID
                // check because that block only runs on an OK state.
                if (verified == false) {
                    var resVal = new ResultValue(ResultState.Critical);
                    result.addValue("terraVerErr", resVal);
                    result.State = ResultState.Critical;
                    sb.AppendLine("No Wortmann/Terra system detected!");
                    if (String.IsNullOrEmpty(serial)) {
                        sb.AppendLine("--You can also add a serial number to this sensor so we can detect the system by its number!");
                    } else {
                        // Reaching this branch means mustVerify was true and the serial path ran,
                        // so info is set here.
                        sb.AppendLine("--Please re-check your serial number! ( " + info.getURL(serial) + " )");
                    }
                } else {
                    sb.AppendLine("--Verified!");
                    // The warranty block appears only when a date is known. It reports whether the
                    // date has passed and attaches an Info value holding short and full local
                    // forms.
                    if (warrantyDate != DateTime.MinValue) {
                        if (warrantyDate < DateTime.Now) {
                            sb.Append("--INFO: Warranty date expired on " + warrantyDate.ToString());
                        } else {
                            sb.Append("--INFO: Warranty date expires on " + warrantyDate.ToString());
                        }

                        sb.AppendLine();

                        var resVal = new ResultValue(ResultState.Info);

                        try {
                            // The short form sits in its own empty catch so a formatting failure
                            // still leaves the full form below.
                            resVal.addValue("warrantyShort", warrantyDate.ToLocalTime().ToShortDateString());
                        } catch (Exception) { }

                        resVal.addValue("warranty", warrantyDate.ToLocalTime().ToString());
                        result.addValue("warrantyInfo", resVal);
                    }
                }
            } catch (Exception e) {
                log4.Error("Terra API failed", e);
                sb.AppendLine("-Verification failed for Wortmann/Terra system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Critical;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Critical));
            }

            // The RAID part runs only if the state is still OK after verification. A caller
            // passing a result that is already non-OK therefore gets no controller data.
            if (result.State == ResultState.OK) {

                try {
                    // Counts installed controller families in auto mode. For example, Intel plus
                    // MegaRaid gives cnt 2, which adds the autoDetIn info value, and the Intel
                    // branch below wins by priority.
                    if (chosenController == "auto") {
                        int cnt = 0;
                        if (DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC()) {
                            cnt++;
                        }

                        if (DetectFunctions.isAdaptecInstalled()) {
                            cnt++;
                        }

                        if (DetectFunctions.isMegaRaidInstalled()) {
                            cnt++;
                        }

                        if (cnt > 1) {
                            result.addValue("autoDetIn", new ResultValue(ResultState.Info));
                        }
                    }
                } catch (Exception) { }

                // Collects the chosen option under "opt" and is added as raidInfo after whichever
                // branch runs.
                var resVal = new ResultValue(ResultState.Info);

                // Intel is tried first. It is used when chosen explicitly, or in auto mode when
                // any Intel RAID, Intel web console or VROC detection succeeds.
                if (chosenController == "intel" || ((DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC()) && chosenController == "auto")) {
                    try {
                        log4.Debug("in intel raid check");
                        IntelRAIDStatusFuncs rv2 = new IntelRAIDStatusFuncs();

                        var resTemp = new Result("", -1, "");
                        // The Intel agent fills a separate temporary result, which is then read
                        // back through its JSON form rather than through its members.
                        resTemp = rv2.getIntelRaidFuncsV2(2, ignoreSmart, reportLevelEventsRaw, consolePath, ignoreBattery, resTemp);
                        sb.AppendLine("--chosenOption: Intel Raid");
                        sb.AppendLine();

                        resVal.addValue("opt", "Intel Raid");

                        // Any non-OK Intel state, including a warning, marks the whole result
                        // Critical.
                        if (resTemp.State != ResultState.OK) {
                            result.State = ResultState.Critical;
                        }

                        JObject jsonIn = resTemp.toJson();
                        var jsonData = jsonIn["data"];
                        // Without a console path the Intel output is read as an event count plus
                        // event list; with a path it is read as VROC controller entries.
                        if (String.IsNullOrEmpty(consolePath)) {

                            var j2 = (JArray)jsonData["eventCnt"];

                            if (j2 == null) {
                                sb.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.Critical;
                                result.addValue("intelRaidErr", new ResultValue(ResultState.Critical));
                                log4.Debug("Terra, Intel json: " + jsonIn.ToString());
                            } else {
                                // Only the first eventCnt entry is read. Its "state" text must
                                // match a ResultState name, or Enum.Parse throws into the Intel
                                // catch.
                                var o2 = (JObject)j2[0];

                                ResultState state = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)o2["state"]).Value.ToString());
                                ResultValue msgBuilder = new ResultValue(state);
                                var hours = ((JValue)o2["hours"]).Value.ToString();
                                try {
                                    var message = ((JValue)o2["count"]).Value.ToString();
                                    msgBuilder.addValue("count", message);
                                } catch (Exception) { }

                                if (state == ResultState.OK) {
                                    sb.AppendLine("--OK: No bad event occured in the last " + hours + " hours");
                                }

                                result.addValue("eventCnt", msgBuilder);

                                var arr = (JArray)jsonData["eventList"];
                                if (arr != null) {
                                    // The header reports the full event count, but only the first
                                    // 10 events are attached and printed. For example, 15 events
                                    // give "15 bad events" with 10 listed.
                                    sb.AppendLine("ERROR: " + arr.Count + " bad events occured in the last " + hours + " hours");
                                    sb.AppendLine();
                                    sb.AppendLine("Event List:");
                                    sb.AppendLine("------------------------------------");
                                   
                                    int cnt = 0;
                                    foreach (JObject jo in arr) {
                                        if (cnt < 10) {
                                            var resV = new ResultValue(ResultState.Info);
                                            var date = ((JValue)jo["date"]).Value.ToString();
                                            var msg = ((JValue)jo["msg"]).Value.ToString();
                                            resV.addValue("date", date);
                                            resV.addValue("msg", msg);
                                            result.addValue("eventList", resV);

                                            sb.AppendLine("--Time written :" + date);
                                            sb.AppendLine("--Message      : " + msg);
                                            sb.AppendLine();
                                        }
                                        cnt++;
                                    }
                                }
                            }
                        } else {
                            // A missing vrocCtrlInfo array sets Critical. The raw data text is
                            // then searched for "vrocDrvErr" to add the driver-incompatibility
                            // message.
                            var ctrls = (JArray)jsonData["vrocCtrlInfo"];
                            if (ctrls == null) {
                                result.State = ResultState.Critical;
                                result.addValue("noCtrlsFnd", new ResultValue(ResultState.OK));
                                sb.AppendLine("--ERROR: No controllers found!");
                                if (jsonData.ToString().Contains("vrocDrvErr")) {
                                    result.State = ResultState.Critical;
                                    sb.AppendLine("--ERROR: CLI is incompatible with the current Intel VROC driver!!");
                                    result.addValue("vrocDrvErr", new ResultValue(ResultState.Critical));
                                }
                            } else {
                                // Each controller object becomes one vrocCtrlInfo value. Its state
                                // comes from "state", and every other scalar property is stored as
                                // a string, while array properties add each element object under
                                // the property name. A non-object array element makes the cast
                                // fail and lands in the Intel catch.
                                foreach (JObject o in ctrls) {
                                    var resV = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)o["state"]).Value.ToString()));

                                    foreach (JProperty jp in ((JToken)o).Children()) {
                                        if (jp.Name == "state") {
                                            continue;
                                        }

                                        if (jp.Value.Type != JTokenType.Array) {
                                            JValue jv = (JValue)jp.Value;
                                            resV.addValue(jp.Name, jv.Value.ToString());
                                        } else {
                                            // logical havet to be an array
                                            JArray jAtt = (JArray)jp.Value;
                                            JObject joAtt = new JObject();

                                            foreach (JObject job in jAtt) {
                                                resV.addValue(jp.Name, job);
                                            }

                                        }
                                    }
                                    result.addValue("vrocCtrlInfo", resV);
                                }
                            }
                        }
                    } catch (Exception e) {
                        // Any exception while reading Intel output reports no data, sets Critical
                        // and adds intelRaidErr.
                        log4.Error("Terra Raid, intel", e);
                        sb.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Critical;
                        result.addValue("intelRaidErr", new ResultValue(ResultState.Critical));
                    }
                }
                //Adaptec
                else if (chosenController == "adaptec" || (DetectFunctions.isAdaptecInstalled() && chosenController == "auto")) {
                    sb.AppendLine("--chosenOption: Adaptec");
                    sb.AppendLine();

                    resVal.addValue("opt", "Adaptec");

                    try {

                        AdaptecRaidFuncs rvA1 = new AdaptecRaidFuncs();
                        var resTemp = new Result("", 1, "");
                        // The -1 and mediaErrThresh are passed straight to the Adaptec agent,
                        // together with the ignore flags and the report level.
                        resTemp = rvA1.getAdaptecRaidHealth(consolePath, ignoreBattery, ignoreSmart, ignoreFW, ignoreAdaptecCache, reportLevelEventsRaw, -1, mediaErrThresh, resTemp);

                        var json2 = resTemp.toJson();
                        log4.Debug("Terra, Adaptec json: " + json2.ToString());
                        var jsonData2 = json2["data"];
                        var j = (JArray)jsonData2["ctrlInfo"];

                        // Unlike the Intel branch, the Adaptec state is copied as is, so a warning
                        // stays a warning here.
                        if (resTemp.State != ResultState.OK) {
                            result.State = resTemp.State;
                        }

                        // A missing ctrlInfo array is reported as no data and Critical. Otherwise
                        // the agent's own message is appended before the per-controller values.
                        if (j == null) {
                            sb.AppendLine("--No data available! Please contact our support team!");
                            result.State = ResultState.Critical;
                            result.addValue("adaptecErr", new ResultValue(ResultState.Critical));
                        } else {
                            sb.AppendLine();
                            sb.AppendLine(resTemp.Message);
                            // Each controller entry is flattened the same way as the VROC entries:
                            // "state" sets the value state, scalars become strings and array
                            // elements are added as objects.
                            foreach (JObject o in j) {
                                var resV = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)o["state"]).Value.ToString()));

                                foreach (JProperty jp in ((JToken)o).Children()) {
                                    if (jp.Name == "state") {
                                        continue;
                                    }

                                    if (jp.Value.Type != JTokenType.Array) {
                                        log4.Debug("json path name: " + jp.Name + " type: " + ((JToken)jp).Type.ToString());
                                        JValue jv = (JValue)jp.Value;
                                        resV.addValue(jp.Name, jv.Value.ToString());
                                    } else {
                                        // logical havet to be an array
                                        JArray jAtt = (JArray)jp.Value;
                                        JObject joAtt = new JObject();

                                        foreach (JObject job in jAtt) {
                                            resV.addValue(jp.Name, job);
                                        }
                                    }
                                }
                                result.addValue("ctrlInfo", resV);
                            }
                        }


                        // Event parsing has its own catch, so missing or malformed event data is
                        // only logged and leaves the controller data and state untouched.
                        try {
                            var eve = (JObject)((JArray)jsonData2["eventCnt"])[0];
                            ResultState state = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)eve["state"]).Value.ToString());
                            ResultValue msgBuilder = new ResultValue(state);
                            try {
                                var message = ((JValue)eve["count"]).Value.ToString();
                                msgBuilder.addValue("count", message);
                            } catch (Exception) { }

                            if (state == ResultState.OK) {
                                sb.AppendLine("--OK: No bad event occured in the last 24 hours");
                            }

                            result.addValue("eventCnt", msgBuilder);

                            var arr = (JArray)jsonData2["eventList"];
                            if (arr != null) {
                                sb.AppendLine("ERROR: " + arr.Count + " bad events occured in the last 24 hours");
                                sb.AppendLine();
                                sb.AppendLine("Event List:");
                                sb.AppendLine("------------------------------------");
                                foreach (JObject jo in arr) {
                                    var date = ((JValue)jo["date"]).Value.ToString();
                                    var msg = ((JValue)jo["msg"]).Value.ToString();

                                    var resV = new ResultValue(ResultState.Info);
                                    resV.addValue("date", date);
                                    resV.addValue("msg", msg);
                                    result.addValue("eventList", resV);

                                    sb.AppendLine("--Time written :" + date);
                                    sb.AppendLine("--Message      : " + msg);
                                    sb.AppendLine();
                                }

                            }
                        } catch (Exception e) {
                            log4.Error("TerraRaid, adaptec events", e);
                        }

                        // When ignoreAdaptecCache is set, ignored events are reported as Info
                        // values under ignEvtList, with their count added as another eventCnt
                        // value.
                        if (ignoreAdaptecCache) {

                            try {
                                var eve = (JObject)((JArray)jsonData2["ignEvents"])[0];

                                ResultValue v = new ResultValue(ResultState.Info);
                                try {
                                    var message = ((JValue)eve["count"]).Value.ToString();
                                    v.addValue("count", message);
                                } catch (Exception) { }

                                result.addValue("eventCnt", v);

                                var arr = (JArray)jsonData2["ignEvtList"];
                                if (arr != null) {
                                    sb.AppendLine();
                                    sb.AppendLine("Information: " + arr.Count + " ignored events (last 24 hours)");

                                    foreach (JObject jo in arr) {
                                        var date = ((JValue)jo["date"]).Value.ToString();
                                        var msg = ((JValue)jo["msg"]).Value.ToString();

                                        ResultValue resV = new ResultValue(ResultState.Info);
                                        resV.addValue("date", date);
                                        resV.addValue("msg", msg);
                                        result.addValue("ignEvtList", resV);

                                        sb.AppendLine("--Time written :" + date);
                                        sb.AppendLine("--Message      : " + msg);
                                        sb.AppendLine();
                                    }
                                }
                            } catch (Exception e) {
                                // Failures while reading ignored events are logged at debug level
                                // only and do not change the state.
                                log4.Debug("Raid, adaptec ignore events", e);
                            }

                        }
                    } catch (Exception e) {
                        log4.Error("Terra Raid, adaptec", e);
                        sb.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Critical;
                        result.addValue("adaptecErr", new ResultValue(ResultState.Critical));
                    }
                }
                //Mega
                else if (chosenController == "mega" || (DetectFunctions.isMegaRaidInstalled() && chosenController == "auto")) {

                    resVal.addValue("opt", "MegaRaid");


                    sb.AppendLine("--chosenOption: MegaRaid");
                    sb.AppendLine();

                    try {
                        MegaRaidFuncs rv3 = new MegaRaidFuncs();
                        var resTemp = new Result("", 1, "");
                        // An empty string is passed as the agent's third argument, and
                        // mediaErrThresh, the report level and -1 are passed on unchanged.
                        resTemp = rv3.getMegaRaidHealth(consolePath, ignoreBattery, String.Empty, mediaErrThresh, reportLevelEventsRaw, -1, resTemp);

                        // As with Adaptec, the agent's non-OK state is copied directly into the
                        // result.
                        if (resTemp.State != ResultState.OK) {
                            result.State = resTemp.State;
                        }

                        JObject jsonIn = resTemp.toJson();
                        var jsonData = (JObject)jsonIn["data"];

                        var noUtilsJ = (JArray)jsonData["utilNotFound"];
                        var noUtilsE = (JArray)jsonData["utilNoExe"];
                        var noCtrlsJ = (JArray)jsonData["unspCtrl"];

                        // A missing or non-executable CLI takes precedence over an unsupported
                        // controller. In both cases no controller or event data is parsed, and the
                        // agent's message is not appended.
                        if (noUtilsJ != null || noUtilsE != null) {
                            result.addValue("utilNotFound", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--Utility not found (megaCLI.exe or megaCLI64.exe). Please visit the LSI download page and search for megacli in the download section of your controller");
                        } else if (noCtrlsJ != null) {
                            result.addValue("unspCtrl", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--No supported controller found ( detected by cli ). Please make sure that you have the correct version of megacli.exe for your controller. Also consider that newer controllers (or firmwares) use storcli.exe as the CLI. In this case please download the latest version and include the path in our sensor.");
                        } else {
                            sb.AppendLine(resTemp.Message);

                            // adaptInfo entries are flattened into values in the same way as the
                            // other controller families. A missing array is reported as Critical
                            // with megaErr.
                            var jsonARR = (JArray)jsonData["adaptInfo"];
                            if (jsonARR == null) {
                                sb.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.Critical;
                                result.addValue("megaErr", new ResultValue(ResultState.Critical));
                            } else {
                                foreach (JObject o in jsonARR) {

                                    var val = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)o["state"]).Value.ToString()));

                                    foreach (JProperty jp in ((JToken)o).Children()) {
                                        if (jp.Name == "state") {
                                            continue;
                                        }

                                        if (jp.Value.Type != JTokenType.Array) {
                                            JValue jv = (JValue)jp.Value;
                                            val.addValue(jp.Name, jv.Value.ToString());
                                        } else {
                                            // logical havet to be an array
                                            JArray jAtt = (JArray)jp.Value;
                                            JObject joAtt = new JObject();

                                            foreach (JObject job in jAtt) {
                                                val.addValue(jp.Name, job);
                                            }

                                        }
                                    }
                                    result.addValue("adaptInfo", val);
                                }
                            }

                            // MegaRaid events are parsed in their own try, so an absent eventCnt
                            // array only produces a log entry.
                            try {

                                var jsonARR2 = (JObject)((JArray)jsonData["eventCnt"])[0];
                                ResultState state = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)jsonARR2["state"]).Value.ToString());
                                ResultValue msgBuilder = new ResultValue(state);

                                try {
                                    var message = ((JValue)jsonARR2["count"]).Value.ToString();
                                    msgBuilder.addValue("count", message);
                                } catch (Exception) { }

                                if (state == ResultState.OK) {
                                    sb.AppendLine("--OK: No bad event occured in the last 24 hours");
                                }

                                result.addValue("eventCnt", msgBuilder);

                                // Unlike the Intel list, every MegaRaid event is attached and
                                // printed, with no limit of 10.
                                var arr = (JArray)jsonData["eventList"];
                                if (arr != null) {
                                    sb.AppendLine("ERROR: " + arr.Count + " bad events occured in the last 24 hours");
                                    sb.AppendLine();
                                    sb.AppendLine("Event List:");
                                    sb.AppendLine("------------------------------------");

                                    foreach (JObject jo in arr) {
                                        var resV = new ResultValue(ResultState.Info);
                                        var date = ((JValue)jo["date"]).Value.ToString();
                                        var msg = ((JValue)jo["msg"]).Value.ToString();
                                        resV.addValue("date", date);
                                        resV.addValue("msg", msg);
                                        result.addValue("eventList", resV);

                                        sb.AppendLine("--Time written :" + date);
                                        sb.AppendLine("--Message      : " + msg);
                                        sb.AppendLine();
                                    }

                                }

                            } catch (Exception e) {
                                log4.Error("TerraRaid, megaraid events", e);
                            }
                        }
                    } catch (Exception e) {
                        // Any other exception in the MegaRaid branch reports no data, sets
                        // Critical and adds megaErr.
                        log4.Error("Terra Raid, megaRaid", e);
                        sb.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Critical;
                        result.addValue("megaErr", new ResultValue(ResultState.Critical));
                    }
                } else {
                    // No family matched. An explicit choice that did not match reports that choice
                    // under selRaidNotFound, while auto mode adds noRaidFound; both set Critical.
                    result.State = ResultState.Critical;
                    if (chosenController != "auto") {
                        ResultValue resV = new ResultValue(ResultState.Critical);
                        resV.addValue("opt", chosenController);
                        result.addValue("selRaidNotFound", resV);
                        sb.AppendLine("--Could not locate the selected ( " + chosenController + " ) Terra Raid adapter");
                    } else {
                        result.addValue("noRaidFound", new ResultValue(ResultState.Critical));
                        sb.AppendLine("--Could not locate any common(Intel,Adapted,LSI/MegaRAID) Terra Raid adapter");
                    }
                }

                // raidInfo is added whenever the RAID part ran. In the not-found branch it carries
                // no "opt" entry.
                result.addValue("raidInfo", resVal);
            }


            // The message is assigned on every path, including verification failure, so the caller
            // always receives the report text.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Queries Win32_ComputerSystem and returns manufacturer and model in slots 0 and 1. With
        /// several rows the last one wins, and on failure or an empty query both slots stay null.
        /// </summary>
        private String[] detectSystemInfo() {
            String[] resArr = new String[2];
            try {
                ManagementObjectCollection collection = new WMI("cimv2").query("select * from Win32_ComputerSystem");
                foreach (ManagementBaseObject mo in collection) {
                    resArr[0] = mo["Manufacturer"].ToString();
                    resArr[1] = mo["Model"].ToString();
                    // Each WMI object and the collection are disposed after reading. If an
                    // exception occurs mid-loop, the catch logs it and the disposal steps after it
                    // are skipped.
                    mo.Dispose();
                }
                collection.Dispose();
            } catch (Exception e) {
                log4.Error("Terra Info auto detect Name", e);
            }

            return resArr;
        }
    }
}
