/*
 * Checks the health of an Eaton UPS through its local UPSCompanion software and reports it as an
 * agent Result. execute hands a fresh Result to EatonUPSFuncs.getEatonHealth, which first looks
 * for a registry key and a running service. Only when neither of those checks set the state to
 * Error does it POST to the companion's local web endpoint and parse the JSON reply. The reply
 * fills model, UPS status, battery and event values and a multi-line text message. Any failing
 * step marks the Result as Error and adds a named error value, and detectError supplies a device
 * message where the JSON holds one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using QuaneVex.Agent;
using System.IO;
using System.Net;
using log4net;
using QuaneVex.DataTypes.Agents;
using Microsoft.Win32;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.EatonEllipsolmeDor {
    [Agent("EatonEllipsolmeDor", "1FF8F17E-80EE-4198-A082-AB9F9BCC42F2", true, Author = "Alex Example", Version = "1.0", CreateDate = "31.07.2013", Category = "Operating System")]
    public class EatonEllipsolmeDor : GenericAgent {
        /// <summary>
        /// Keyed to the agent type; EatonUPSFuncs uses the same type, so both classes log under one
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EatonEllipsolmeDor));
        private EatonUPSFuncs funcs = new EatonUPSFuncs();

        /// <summary>
        /// getEatonHealth returns the same Result it is given, so the catch below still reports on
        /// that object when the check throws outside its own handlers.
        /// </summary>
        public override Result execute() {
            Result result = new Result("main", 100, this.Guid);
            try {
                result = funcs.getEatonHealth(result);
            } catch (Exception e) {
                log4.Error(" Eaton Ellipse execute", e);
                result.State = ResultState.Error;
                result.Message = "No Eaton Ellipse check could be made. Initialisation failed!";
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Added after both the normal and the failure path, so "summary" always mirrors the
            // final result state, whichever step set it.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);

            return result;
        }

        public override string getList(string information) {
            throw new NotImplementedException();
        }

        public override RemoteData getRemoteData(string information, string messageId) {
            return new RemoteData(35000);
        }
    }

    /// <summary>
    /// Does all the checking for the agent; its only state is the logger and the service name, so
    /// one instance can be reused across execute calls.
    /// </summary>
    class EatonUPSFuncs {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EatonEllipsolmeDor));
        private string EATON_SERVICE = "Eaton UPSCompanion";


        /// <summary>
        /// Builds the report message step by step and sets Error on the first problem; later blocks
        /// check that state to decide whether to go on.
        /// </summary>
        public Result getEatonHealth(Result result) {
            StringBuilder message = new StringBuilder();
            // Battery capacity is the only value set on this percentage measurement set, further
            // down.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percentage);

            // Is Eaton UPS Companion Service running?
            try {
                message.AppendLine("Eaton Health Overview");
                message.AppendLine("------------------------------------------------");

                if (!isInstalled()) {
                    result.State = ResultState.Error;
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    message.AppendLine("Only Eaton products that works with the UPSCompanion software are supported");
                } else {
                    // The service is looked up by its display or service name; a stopped, paused
                    // or pending service all count as errors and the reported status text names
                    // which one.
                    using (ServiceController sc = new ServiceController(EATON_SERVICE)) {
                        if (sc.Status != ServiceControllerStatus.Running) {
                            result.State = ResultState.Error;
                            result.addValue("notInstalled", new ResultValue(ResultState.Error));
                            message.AppendLine("ERROR: Eaton UPS Companion service is " + sc.Status.ToString());
                        }
                    }
                }

            } catch (Exception) { }

            if (result.State != ResultState.Error) {
                string ret = string.Empty;
                try {
                    StringBuilder data = new StringBuilder();
                    // The body is a single form field holding the current time in milliseconds,
                    // converted by JavaTimestampFromDateTime and URL-encoded.
                    data.Append("fromDate=" + HttpUtility.UrlEncode(JavaTimestampFromDateTime(DateTime.Now).ToString()));
                    byte[] bytes = new ASCIIEncoding().GetBytes(data.ToString());
                    HttpWebRequest request;
                    try {
                        request = (HttpWebRequest)WebRequest.Create("http://localhost:4679/server/data_srv.js?action=getData&from=webUI");
                    } catch (UriFormatException) {
                        request = null;
                    }
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    // ContentLength must equal the encoded byte count and be set before the body
                    // stream is opened; the body is written before GetResponse is called.
                    request.ContentLength = bytes.Length;
                    request.GetRequestStream().Write(bytes, 0, bytes.Length);

                    StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
                    ret = reader.ReadToEnd();
                } catch (Exception e) {
                    log4.Error("Eaton UPS read website", e);
                    result.State = ResultState.Error;
                    result.addValue("webErr", new ResultValue(ResultState.Error));

                    message.AppendLine("Error: Information could not be obtained from the UPSCompanion software. Please contact our support under support@vendor.example and provide us with a zipped based version of the QuaneVex log files on the server");
                }

                // ret is also empty when the endpoint answers with an empty body, which then
                // produces no parsed values and no extra error.
                if (ret != string.Empty) {
                    try {
                        DateTime dt = DateTime.MinValue;
                        string version = string.Empty;

                        log4.Debug("JSON: " + ret);
                        JObject o = JObject.Parse(ret);
                        // lastDate is read as milliseconds since the epoch and shown in local
                        // time.
                        string timeStampStr = o["lastDate"].ToString();
                        dt = this.JavaTimeStampToDateTime(long.Parse(timeStampStr));

                        // Modell
                        JObject data = (JObject)o["data"];
                        // Product and model are joined with a space into the display name, for
                        // example "Ellipse" and "1600" give "Ellipse 1600".
                        version = data["product"].ToString() + " " + data["model"].ToString();


                        ResultValue modelInfo = new ResultValue(ResultState.Neutral);
                        modelInfo.addValue("name", version);
                        modelInfo.addValue("update", dt);

                        message.AppendLine("Model: " + version);
                        message.AppendLine("Last Update: " + dt.ToString());
                        message.AppendLine("OK: Eaton UPS Companion service is running");

                        // Check Software Version
                        try {

                            JArray jsonArray = (JArray)o["cmd"];
                            foreach (JToken element in jsonArray) {
                                JObject rec = (JObject)element;
                                string val = rec["id"].ToString();
                                // Only entries whose id is softwareUpgradeMessage are examined;
                                // their text is treated as OK only when it contains the fixed
                                // German phrase, and any other text is reported as an error.
                                if (val == "softwareUpgradeMessage") {
                                    string someMessage = rec["msg"].ToString();
                                    if (someMessage.Contains("Keine Aktualisierung verfügbar")) {
                                        message.AppendLine("OK: Keine Aktualisierung verfügbar");
                                        modelInfo.addValue("checkStat", ResultState.Positive);
                                    } else {
                                        message.AppendLine("ERROR: " + someMessage);
                                        modelInfo.addValue("checkStat", ResultState.Error);
                                    }
                                }
                            }

                        } catch (Exception) { }
                        // Added before the status fields are read, so it survives in the result
                        // even if a later field is missing and the outer catch runs.
                        result.addValue("modelInfo", modelInfo);

                        message.AppendLine("");
                        message.AppendLine("USV-Information");
                        message.AppendLine("------------------------------------------------");
                        // is everything fine?
                        string activeStat = data["activeState"].ToString();
                        string runningStatImg = data["runningStatusImage"].ToString();
                        int loadlevel = int.Parse(data["loadLevel"].ToString());
                        ResultValue usvValue = new ResultValue(ResultState.Neutral);
                        bool ups_state = true;
                        // The health decision uses the status image name; the activeState text is
                        // only reported, not tested.
                        if (runningStatImg.Contains("critical") || runningStatImg.Contains("warning")) {
                            result.State = ResultState.Error;

                            ups_state = false;
                            usvValue.addValue("activeState", ResultState.Error);
                            message.AppendLine("ERROR: Active status is " + activeStat);
                        } else {
                            message.AppendLine("OK: Active status is " + activeStat);
                            usvValue.addValue("activeState", ResultState.Positive);
                        }
                        usvValue.addValue("activeStateStr", activeStat);
                        // The limit is exclusive: a load of 80 is OK, 81 is an error.
                        if (loadlevel > 80) {
                            result.State = ResultState.Error;

                            ups_state = false;
                            usvValue.addValue("loadlevelState", ResultState.Error);
                            message.AppendLine("ERROR: Load is " + loadlevel.ToString() + "(over 80%)");
                        } else {
                            usvValue.addValue("loadlevelState", ResultState.Positive);
                            message.AppendLine("OK: Load is " + loadlevel.ToString());
                        }
                        usvValue.addValue("loadlevel", loadlevel);

                        // Battery Information
                        message.AppendLine("");
                        // Any running status that does not contain RunningStatusOnUtility counts
                        // as an error, and the raw status string is reported.
                        string runningStatStr = data["runningStatus"].ToString();
                        if (runningStatStr.Contains("RunningStatusOnUtility")) {
                            message.AppendLine("OK: Normal operating");
                            usvValue.addValue("runningState", ResultState.Positive);
                        } else {
                            result.State = ResultState.Error;

                            ups_state = false;
                            usvValue.addValue("runningState", ResultState.Error);
                            message.AppendLine("ERROR: " + runningStatStr);
                        }
                        usvValue.addValue("runningStateStr", runningStatStr);

                        // sometimes batteryCap: "28 %"
                        string battCapStr = data["batteryCap"].ToString();
                        message.AppendLine("Capacity: " + battCapStr);
                        try {
                            if (battCapStr.Contains("%")) {
                                int batterCap = int.Parse(battCapStr.Substring(0, battCapStr.IndexOf("%")).Replace("\"", "").Trim());
                                result.MeasurementValues.setValue("Battery Capacity %", batterCap);
                                usvValue.addValue("batt", batterCap);
                            }
                        } catch (Exception) { }

                        string battRunTimeStr = data["batteryRunTime"].ToString();
                        usvValue.addValue("battRunTime", battRunTimeStr);
                        message.AppendLine("Runtime: " + battRunTimeStr);

                        // sumState combines the status image, load and running status checks;
                        // battery capacity and runtime never change it.
                        if (ups_state) {
                            usvValue.addValue("sumState", ResultState.Positive);
                        } else {
                            usvValue.addValue("sumState", ResultState.Error);
                        }

                        result.addValue("usv", usvValue);

                        // EventList
                        message.AppendLine("");
                        message.AppendLine("Event-Information");
                        message.AppendLine("------------------------------------------------");

                        // If notificationLevel is missing or not a number the level stays 0 and
                        // the no-events branch is taken.
                        int noteLev = 0;
                        try {
                            noteLev = int.Parse(data["notificationLevel"].ToString());
                        } catch (Exception) { }

                        // Levels 0 and 1 count as no bad events; anything higher sets Error even
                        // when no event entries follow.
                        if (noteLev > 1) {
                            result.State = ResultState.Error;
                            List<ResultValue> items = new List<ResultValue>();

                            int intEvntCount = int.Parse(data["eventCount"].ToString());
                            for (int i = 0; i < intEvntCount; i++) {
                                ResultValue item = new ResultValue(ResultState.Error);

                                // Events are stored as separate keys "eventList#0" up to
                                // "eventList#" plus eventCount minus one inside the data object.
                                JObject evntValue = (JObject)data["eventList#" + i.ToString()];

                                string date = evntValue["date"].ToString();
                                string evntText = evntValue["event"].ToString();

                                // Keeps the text between the first ">" and the last "<"; for
                                // "<b>Low battery</b>" IndexOf(">") is 2 and LastIndexOf("<") is
                                // 14, so Substring(3, 11) gives "Low battery".
                                if (evntText.Contains("<") && evntText.Contains(">")) {
                                    evntText = evntText.Substring(evntText.IndexOf(">") + 1, (evntText.LastIndexOf("<") - evntText.IndexOf(">")) - 1);
                                }

                                item.addValue("date", date);
                                item.addValue("event", evntText);
                                items.Add(item);

                                message.AppendLine("Event from " + date + ", Msg: " + evntText);
                            } // end for

                            // With an eventCount of 0 no "events" value is added, although the
                            // state was already set to Error.
                            if (items.Count > 0) {
                                ResultValue evntOOVal = new ResultValue(ResultState.Error);
                                items.ForEach(delegate(ResultValue items1) {
                                    evntOOVal.addValue("items", items1);
                                });
                                result.addValue("events", evntOOVal);
                            }

                        } else {
                            result.addValue("noEvnt", new ResultValue(ResultState.Positive));
                            message.AppendLine("No bad events found!");
                        }

                    } catch (Exception e) {
                        string error = string.Empty;
                        error = detectError(ret);
                        if (!string.IsNullOrEmpty(error)) {
                            log4.Error("Eaton UPS parse Json contains errors", e);
                            result.State = ResultState.Error;
                            ResultValue errorVal = new ResultValue(ResultState.Error);
                            errorVal.addValue("errMsg", error);
                            result.addValue("ErrWithMsgErr", errorVal);
                            message.AppendLine("Error: Agent could not read complete response from device. ");
                            message.AppendLine("--     Following message found: " + error);
                        } else {
                            log4.Error("Eaton UPS parse Json", e);
                            result.State = ResultState.Error;
                            result.addValue("unknownErr", new ResultValue(ResultState.Error));

                            message.AppendLine("Error: Information could not be obtained from the UPSCompanion software. Please contact our support under support@vendor.example and provide us with a zipped based version of the QuaneVex log files on the server");
                        }
                    }
                } // if (ret != string.Empty)
            } // if (result.State != ResultState.Error)

            // The message is written on every path, including the early installation or service
            // failures.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// On a 64-bit system the key is looked for under the 32-bit registry view (Wow6432Node);
        /// any exception while opening counts as not installed.
        /// </summary>
        private bool isInstalled() {
            RegistryKey key = null;
            try {
                if (OSTools.getArchitecture() == 64) {
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Eaton\UPSCompanion");
                } else {
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Eaton\UPSCompanion");
                }

                if (key != null)
                    return true;
            } catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Subtracts the epoch converted to local time, so the result is in seconds with fractions.
        /// </summary>
        private double DateTimeToUnixTimestamp(DateTime dateTime) {
            return (dateTime - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds;
        }

        /// <summary>
        /// Unix Timestamp in Sekunden
        /// </summary>
        public long UnixTimestampFromDateTime(DateTime date) {
            // Ticks are subtracted without a time zone conversion, so a local time such as
            // DateTime.Now is counted as if it were UTC; integer division drops partial seconds,
            // so 1970-01-01 00:00:01.9 gives 1.
            long unixTimestamp = (date.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
            return unixTimestamp;
        }

        public long JavaTimestampFromDateTime(DateTime date) {
            // Whole seconds times 1000, so the milliseconds part is always 000.
            long javaTimeStamp = UnixTimestampFromDateTime(date) * 1000;
            return javaTimeStamp;
        }

        /// <summary>
        /// The epoch value has unspecified kind, which ToLocalTime treats as UTC before shifting it
        /// to the local zone.
        /// </summary>
        public DateTime JavaTimeStampToDateTime(double javaTimeStamp) {
            // Java timestamp is millisecods past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Math.Round rounds halves to even, so 1500 ms becomes 2 seconds and 2500 ms also
            // becomes 2 seconds.
            dtDateTime = dtDateTime.AddSeconds(Math.Round(javaTimeStamp / 1000d)).ToLocalTime();
            return dtDateTime;
        }

        /// <summary>
        /// Returns the device's unreachable message from data.unreachableMessage, or an empty
        /// string when the JSON does not parse or holds no such text.
        /// </summary>
        public string detectError(string json) {
            string errMsg = string.Empty;

            try {


                JObject o = JObject.Parse(json);
                // The raw text is searched first, so the field is read only when the word appears
                // somewhere in the reply; a missing field then yields null, which the caller
                // treats like empty.
                if (json.Contains("unreachableMessage")) {
                    errMsg = (string)o["data"]["unreachableMessage"];
                } else {
                    log4.Debug("Could not detect any known errors...");
                }
            } catch {
                log4.Debug("Could not detect any errors...");
                errMsg = string.Empty;
            }

            return errMsg;
        }
    }
}
