/*
 * Builds an OKI printer health report for one IP address by running the shared toner check first
 * and then the printer alarm check, and merging both into the caller's Result. The toner result is
 * converted to JSON and its "data" object is read. A ping or SNMP failure stops the report early,
 * an Unknown toner state returns at once, and otherwise the first device entry decides whether the
 * printer counts as OKI. For an OKI printer, each entry of every toner-side array and every
 * alarm-side array is turned into a ResultValue and added under the array's name. A readable
 * summary is collected along the way and becomes the Message at the end; any exception is recorded
 * as "unknownErr".
 */
using Agents.PrinterAlarmStatusAgent;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Printer;
using QuaneVex.Agents.PrinterAlarmStatusAgent;
using QuaneVex.Agents.PrinterTonerAgent;
using QuaneVex.DataTypes.Agents;
using System;
using System.Text;

namespace QuaneVex.Agents.OKIPrinterHealthAgent
{
    /// <summary>
    /// Holds no instance state, only the static logger, so creating a new instance per check costs
    /// nothing and shares nothing between calls.
    /// </summary>
    class OKIPrinterFuncs
    {
        /// <summary>
        /// The logger is requested for the OKIPrinterHealthAgent type rather than for this class,
        /// so entries written here appear under that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OKIPrinterHealthAgent));

        /// <summary>
        /// Fills the passed-in result and returns that same instance. This method only ever sets
        /// the state to Error or Unknown, never to Success, so a run with no problems keeps
        /// whatever state the caller put into result. minTonerLevel and ignoreList go to the toner
        /// check only, while offlineDeviceIsError goes to both the toner and the alarm check.
        /// </summary>
        public Result getOKIPrinterInfo(string ip, int minTonerLevel, bool offlineDeviceIsError, string ignoreList, Result result)
        {
            // The summary lines are added in the order the checks run. They reach result only at
            // the very end, so any path that returns before then loses them.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OKI Printer Health Overview");
            sb.AppendLine("------------------------------------");

            try
            {
                // The toner check gets its own fresh Result, so its state and values stay apart
                // from the caller's; only chosen parts are copied across below.
                PrinterTonerFuncs printerTonerFuncs = new PrinterTonerFuncs();
                Result resultToner = new Result("", -1, "");

                // The call receives the caller's ip, threshold, offline flag and ignore list, and
                // its returned Result replaces the placeholder created just above.
                resultToner = printerTonerFuncs.getPrinterTonerAgent(ip, minTonerLevel, offlineDeviceIsError, false, ignoreList, resultToner);

                // Any toner state other than Success marks the whole health check as Error. The
                // Unknown branch further down overrides this again.
                if (!resultToner.State.Equals(ResultState.Success))
                    result.State = ResultState.Error;

                // Only the "data" object of the serialized toner result is used from here on; it
                // holds named arrays such as pingFail, devInfo and tonerList. If "data" is absent,
                // the cast yields null and the next indexer throws, which ends in the outer catch.
                JObject resultTonerJson = resultToner.toJson();
                resultTonerJson = (JObject)resultTonerJson["data"];

                // The JToken indexer returns null for an absent key, so these failures are
                // signalled by the arrays being present, not by what they contain; even an empty
                // pingFail array counts as offline.
                JArray pingFail = (JArray)resultTonerJson["pingFail"];
                JArray snmpErr = (JArray)resultTonerJson["snmpErr"];
                // A ping failure takes precedence: when both arrays exist, only pingFail is
                // reported. In either case no device, toner or alarm data is read afterwards.
                if (pingFail != null || snmpErr != null)
                {
                    if (pingFail != null)
                    {
                        // This offline branch always ends in Error here, whatever
                        // offlineDeviceIsError was set to.
                        sb.AppendLine("Device seems to be offline ( ping failed twiced )");
                        result.State = ResultState.Error;
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        // This branch is reached only when ping succeeded but SNMP data was
                        // missing, and it is recorded under "snmpErr".
                        sb.AppendLine("--No snmp system information available. Please make sure that your device supports snmp and its activated and functional!");
                        result.addValue("snmpErr", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                else
                {

                    // An Unknown toner state replaces the Error that may have been set above.
                    // Because the method returns before the final Message assignment, the summary
                    // collected so far is dropped and result's Message stays as the caller left
                    // it.
                    if (resultToner.State == ResultState.Unknown)
                    {
                        result.State = ResultState.Unknown;
                        //no need to parse because of unknown devices
                        return result;
                    }

                    //Extract device info -> get the first element
                    //If we error hier its an unknown error!
                    JObject devInfo = null;
                    // Only the first devInfo entry is taken, and only to identify the device. A
                    // missing key, an empty array or a first element that is not an object throws
                    // here; the exception is logged at debug level only, and devInfo stays null.
                    try
                    {
                        devInfo = (JObject)((JArray)resultTonerJson["devInfo"])[0];
                    }
                    catch (Exception ex)
                    {
                        // When devInfo is still null, the printer lookup that follows dereferences
                        // it and throws, so the outer catch records unknownErr. These two debug
                        // lines keep the raw toner JSON for tracing that case.
                        log4.Debug("OKI devInfo error", ex);
                        log4.Debug("JSON from toner sensor: " + resultTonerJson.ToString());
                    }

                    //Printer needs to be an OKI printer
                    Printer okiPrinter = new Printer(((JValue)devInfo["sysName"]).Value.ToString(), ((JValue)devInfo["devName"]).Value.ToString());
                    // The OKI test works on the sysName and devName strings of that first entry. A
                    // missing or JSON-null value in either one throws before the test is reached.
                    if (!okiPrinter.isOKI())
                    {
                        // A device that is not OKI skips every toner and alarm detail; only noOKI
                        // and the message are recorded.
                        result.State = ResultState.Error;
                        result.addValue("noOKI", new ResultValue(ResultState.Error));
                        sb.AppendLine("--No OKI printer detected!! This sensor can only be used with OKI printers");
                    }
                    else
                    {
                        // Everything below belongs to the verified-OKI branch. The alarm check
                        // further down runs even if the toner data turns out to be missing.
                        sb.AppendLine("--Verified!!");
                        sb.AppendLine();



                        // tonerList is required and noToner marks a failure. If tonerList is
                        // absent or noToner is present, the code goes to okiTonErr and skips every
                        // toner-side array, including the toner's lastInf.
                        JArray tonerList = (JArray)resultTonerJson["tonerList"];
                        JArray noToner = (JArray)resultTonerJson["noToner"];
                        if (tonerList == null || noToner != null)
                        {
                            // In this case the toner check's message and measurement values are
                            // not carried into result.
                            sb.AppendLine("--No toner data available! Please contact our support team!");
                            result.State = ResultState.Error;
                            result.addValue("okiTonErr", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            //Measurement values
                            result.MeasurementValues = resultToner.MeasurementValues;
                            // The toner check's measurement values have just been assigned to
                            // result. The alarm check's measurement values are never copied, so
                            // result's measurements come from the toner check alone.
                            sb.AppendLine(resultToner.Message.ToString());

                            // The guard tests the single entry taken earlier rather than this
                            // array. devInfo is non-null only when the array had an object at
                            // index 0, so the array is always non-null whenever the loop runs.
                            JArray lDevInfo = (JArray)resultTonerJson["devInfo"];
                            if (devInfo != null)
                            {
                                foreach (JObject item in lDevInfo)
                                {
                                    // Each entry's "state" text must name a ResultState member,
                                    // because Enum.Parse matches it case-sensitively; a missing or
                                    // unmatched state throws and ends in unknownErr. For example,
                                    // {"state":"Error","name":"X","parts":[{...},{...}]} gives a
                                    // ResultValue in the Error state with one value "name" = "X"
                                    // and two values named "parts", one for each object.
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    // Every property except "state" is copied. A scalar becomes a
                                    // string, and an array is split into one value per element
                                    // under the same property name. A nested object that is not an
                                    // array fails the JValue cast, and a JSON null fails on
                                    // ToString; both end in the outer catch.
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                // JValue.Value holds the raw number, bool or string,
                                                // so its ToString gives the plain text, for example
                                                // the number 42 becomes "42".
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                // The foreach cast requires every array element to
                                                // be an object; an array of plain numbers or strings
                                                // throws here.
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    // Each entry is added under the same "devInfo" key, so several
                                    // entries give several values with that one key; how repeats
                                    // are stored is decided by Result.addValue.
                                    result.addValue("devInfo", rVal);
                                }
                            }

                            //Toner information
                            foreach (JObject item in tonerList)
                            {
                                // The same per-entry conversion as for devInfo. tonerList is known
                                // to be non-null here, so no guard is needed; each entry's own
                                // parsed state is kept for its ResultValue.
                                ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                foreach (JProperty prop in item.Children())
                                {
                                    if (prop.Name != "state")
                                    {
                                        if (prop.Value.Type != JTokenType.Array)
                                        {
                                            JValue jElement = (JValue)prop.Value;
                                            rVal.addValue(prop.Name, jElement.Value.ToString());
                                        }
                                        else
                                        {
                                            JArray jArray = (JArray)prop.Value;
                                            foreach (JObject jObj in jArray)
                                            {
                                                rVal.addValue(prop.Name, jObj);
                                            }
                                        }
                                    }
                                }

                                // All toner entries are added under "tonerList", one addValue per
                                // cartridge entry in the order the toner check returned them.
                                result.addValue("tonerList", rVal);
                            }

                            // The consumable arrays from here down are optional. A missing key
                            // gives null and its section is skipped, while an empty array simply
                            // adds nothing.
                            JArray drumList = (JArray)resultTonerJson["drumList"];
                            JArray fuserList = (JArray)resultTonerJson["fuserList"];
                            JArray wasteList = (JArray)resultTonerJson["wasteList"];
                            JArray beltList = (JArray)resultTonerJson["beltList"];
                            // This is the list of ignored items that the toner check reports back,
                            // which is separate from the ignoreList string parameter that was
                            // passed in.
                            JArray ignoreListResult = (JArray)resultTonerJson["ignoreList"];

                            //Drum information
                            if (drumList != null)
                            {
                                // Drum entries use the same state parse and property copy, so a
                                // malformed drum entry aborts the remaining sections through the
                                // outer catch.
                                foreach (JObject item in drumList)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    // Drum values keep their own per-entry state; this method does
                                    // not change result.State based on them.
                                    result.addValue("drumList", rVal);
                                }
                            }

                            //Fuser unit inforamtion
                            if (fuserList != null)
                            {
                                // Fuser entries are converted like the drum entries and are added
                                // under "fuserList".
                                foreach (JObject item in fuserList)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    // Values that were already added stay in result even if a
                                    // later section throws.
                                    result.addValue("fuserList", rVal);
                                }
                            }

                            //Waste toner box information
                            if (wasteList != null)
                            {
                                // Waste toner box entries follow the same rules and go under
                                // "wasteList".
                                foreach (JObject item in wasteList)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("wasteList", rVal);
                                }
                            }

                            //Transfer belt information
                            if (beltList != null)
                            {
                                // Transfer belt entries follow the same rules and go under
                                // "beltList".
                                foreach (JObject item in beltList)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("beltList", rVal);
                                }
                            }

                            //Ignored sensors
                            if (ignoreListResult != null)
                            {
                                // Ignored entries are copied with their own reported state, so a
                                // caller can see what was skipped. Their state has no effect on
                                // result.State here.
                                foreach (JObject item in ignoreListResult)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    // Stored as "ignoreList", which is the same name as the
                                    // incoming parameter but holds the toner check's reported
                                    // entries.
                                    result.addValue("ignoreList", rVal);
                                }
                            }

                            //Last information
                            JArray lastInfo = (JArray)resultTonerJson["lastInf"];
                            if (lastInfo != null)
                            {
                                // This is the last-information section from the toner data. It is
                                // stored as "lastInf", separate from the alarm data's section of
                                // the same name further down.
                                foreach (JObject item in lastInfo)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    //Add result
                                    result.addValue("lastInf", rVal);
                                }
                            }
                        }



                        //Printer Error
                        //device alert information
                        //No training level set -> Warning and above
                        PrinterAlarmFuncs printerAlarmFuncs = new PrinterAlarmFuncs();
                        // The alarm check also gets its own fresh Result, so its state and values
                        // are merged selectively, just like the toner check's.
                        Result resultAlarm = new Result("", -1, "");

                        // The training level is passed as text, the enum member's name taken from
                        // ToString. The same ip and offline flag are reused, so a device that went
                        // offline between the two checks is judged by the alarm check itself.
                        resultAlarm = printerAlarmFuncs.getPrinterAlarmInfo(ip, true, AlertTrainingLevel.warning.ToString(), offlineDeviceIsError, resultAlarm);


                        // Any alarm state other than Success marks the whole report as Error.
                        // Unlike the toner result, an Unknown state is not handled separately
                        // here.
                        if (!resultAlarm.State.Equals(ResultState.Success))
                            result.State = ResultState.Error;

                        // The variable that held the toner data is reused for the alarm data's
                        // "data" object. None of the toner arrays are read after this point.
                        resultTonerJson = resultAlarm.toJson();
                        resultTonerJson = (JObject)resultTonerJson["data"];


                        //add devInfo
                        sb.AppendLine();

                        // devStatus is required. If it is missing, okiDevStateErr is recorded and
                        // the alarm detail arrays are skipped, but the alarm data's lastInf below
                        // is still read.
                        JArray devInfoList = (JArray)resultTonerJson["devStatus"];
                        if (devInfoList == null)
                        {
                            sb.AppendLine("--No device status info available! Please contact our support team!");
                            result.State = ResultState.Error;
                            result.addValue("okiDevStateErr", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            // The alarm check's message is appended after a blank line, below the
                            // toner message.
                            sb.AppendLine(resultAlarm.Message.ToString());

                            //devInfo information
                            foreach (JObject item in devInfoList)
                            {
                                // Device status entries use the same state parse and property copy
                                // as the toner sections and are added under "devStatus".
                                ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                foreach (JProperty prop in item.Children())
                                {
                                    if (prop.Name != "state")
                                    {
                                        if (prop.Value.Type != JTokenType.Array)
                                        {
                                            JValue jElement = (JValue)prop.Value;
                                            rVal.addValue(prop.Name, jElement.Value.ToString());
                                        }
                                        else
                                        {
                                            JArray jArray = (JArray)prop.Value;
                                            foreach (JObject jObj in jArray)
                                            {
                                                rVal.addValue(prop.Name, jObj);
                                            }
                                        }
                                    }
                                }

                                result.addValue("devStatus", rVal);
                            }

                            // The remaining alarm arrays are optional, and a missing key skips its
                            // section. noAlerts is copied as entries like the others, not treated
                            // as a flag.
                            JArray deviceInfoList = (JArray)resultTonerJson["devErrInfo"];
                            JArray coverInfo = (JArray)resultTonerJson["coverInfo"];
                            JArray alertsInfo = (JArray)resultTonerJson["alerts"];
                            JArray ignoredAlerts = (JArray)resultTonerJson["ignoredAlerts"];
                            JArray noAlerts = (JArray)resultTonerJson["noAlerts"];

                            if (deviceInfoList != null)
                            {
                                // Device error entries are copied with their own state and go
                                // under "devErrInfo".
                                foreach (JObject item in deviceInfoList)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("devErrInfo", rVal);
                                }
                            }

                            if (coverInfo != null)
                            {
                                // Cover entries follow the same conversion and go under
                                // "coverInfo".
                                foreach (JObject item in coverInfo)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("coverInfo", rVal);
                                }
                            }

                            if (alertsInfo != null)
                            {
                                // Active alert entries go under "alerts". Their individual states
                                // are kept per value, while result.State reflects only the overall
                                // alarm state checked above.
                                foreach (JObject item in alertsInfo)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("alerts", rVal);
                                }
                            }

                            if (ignoredAlerts != null)
                            {
                                // Alerts the alarm check chose to ignore are still recorded, each
                                // with its own parsed state.
                                foreach (JObject item in ignoredAlerts)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("ignoredAlerts", rVal);
                                }
                            }

                            if (noAlerts != null)
                            {
                                // noAlerts entries are stored like any other section, so a caller
                                // sees them as values under "noAlerts".
                                foreach (JObject item in noAlerts)
                                {
                                    ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                    foreach (JProperty prop in item.Children())
                                    {
                                        if (prop.Name != "state")
                                        {
                                            if (prop.Value.Type != JTokenType.Array)
                                            {
                                                JValue jElement = (JValue)prop.Value;
                                                rVal.addValue(prop.Name, jElement.Value.ToString());
                                            }
                                            else
                                            {
                                                JArray jArray = (JArray)prop.Value;
                                                foreach (JObject jObj in jArray)
                                                {
                                                    rVal.addValue(prop.Name, jObj);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("noAlerts", rVal);
                                }
                            }
                        }

                        //add last information
                        JArray confInfoElement = (JArray)resultTonerJson["lastInf"];

                        // This last-information section comes from the alarm data and is stored as
                        // "lastInfAl", so it does not merge with the toner's "lastInf" values. It
                        // is read whether or not devStatus was present.
                        if (confInfoElement != null)
                        {
                            foreach (JObject item in confInfoElement)
                            {
                                ResultValue rVal = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)item["state"]).Value.ToString()));
                                foreach (JProperty prop in item.Children())
                                {
                                    if (prop.Name != "state")
                                    {
                                        if (prop.Value.Type != JTokenType.Array)
                                        {
                                            JValue jElement = (JValue)prop.Value;
                                            rVal.addValue(prop.Name, jElement.Value.ToString());
                                        }
                                        else
                                        {
                                            JArray jArray = (JArray)prop.Value;
                                            foreach (JObject jObj in jArray)
                                            {
                                                rVal.addValue(prop.Name, jObj);
                                            }
                                        }
                                    }
                                }

                                result.addValue("lastInfAl", rVal);
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try lands here, including failures in the parse
                // and cast steps of the loops. Values added before the failure remain in result,
                // and the summary keeps the lines written so far plus this one.
                log4.Error("OKI Printer Health, execute logic", ex);
                sb.AppendLine("An unknown error has occured during the gathering of the OKI health information!");
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // The summary replaces the Message on every path except the Unknown early return.
            result.Message = sb.ToString();
            return result;
        }
    }
}
