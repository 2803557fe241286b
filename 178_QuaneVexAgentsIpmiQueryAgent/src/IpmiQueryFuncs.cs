/*
 * Reads IPMI sensors by running the bundled ipmiutil tool as a child process, turns its
 * pipe-separated sensor lines into IPMISensor objects, and fills a Result with states, values and
 * a readable message. getIPMIQueryResult drives each run: it may kill lingering ipmiutil
 * processes, builds or reuses an SDR cache file, and scans the tool output for known error texts.
 * It then checks the selected sensors, swaps bracketed sensor keys in an expression for readings
 * and evaluates it with RpnParser. Each stage runs only while result.State is still OK. Each call
 * resets the message builder, missing-sensor list and tool choice, which the helpers then fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.RpnParser;
using System.Text.RegularExpressions;
using QuaneVex.Agents.Helpers.OCC;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.IpmiQueryAgent
{
    class IpmiQueryFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IpmiQueryFuncs));

        /// <summary>
        /// Default tool below the application base directory; getIPMIResponse uses it unless the
        /// legacy tool is requested and present.
        /// </summary>
        private string IPMI_TOOL_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipmi\\ipmiutil.exe");
        /// <summary>
        /// Chosen only when usedTool is "legacy" and this file exists; when the file is absent the
        /// call falls back to the default path without any message.
        /// </summary>
        private string IPMI_TOOL_PATH_LEGACY = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipmi\\legacy\\ipmiutil.exe");
        /// <summary>
        /// Temp folder that holds one SDR cache file per queried host, named after the ip argument.
        /// </summary>
        private readonly string SDR_DUMP = Path.GetTempPath();
        /// <summary>
        /// Filled by concisionExpression with expression keys that match no parsed sensor;
        /// missingSensorFound is set alongside it, and getIPMIQueryResult resets both at the start
        /// of each query.
        /// </summary>
        private List<string> missingSensors = new List<string>();
        private bool missingSensorFound = false;

        /// <summary>
        /// Status texts that isSensorDataError counts as healthy. Matching is by case-sensitive
        /// substring, so a status such as "Device Present" is healthy because it contains
        /// "Present". Adding an entry here stops every status containing it from turning a sensor
        /// critical.
        /// </summary>
        private List<string> okValuesSensors = new List<string>()
        {"LanLeashLost", "Enabled", "Absent", "Init", "ProcPresent", "OK" ,"Redundant", "Unused", "Present",
         "Unknown", "NotAvailable", "Ready", "Asserted", "Disabled", "Working", "Sleeping", "On", "Activated",
        "ProcPresent", "TermPresent", "Un-configured", "NoRaid", "HotSpare", "AllLogDisab", "MemLogDisab", "TypLogDisab", "LogCleared", "AllLogDisab", "_" ,"Low", "Normal", "na", "DiscreteUnit", "Transition to Running"}; 

        private List<string> sensors = new List<string>();

        /// <summary>
        /// Accumulates the human-readable report; it is rebuilt at the start of each query and
        /// copied to result.Message at the end, on success and failure alike.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Stays true until a cache file is actually deleted. The first query on this instance that
        /// finds an existing file removes it and forces a fresh SDR dump; after that, cache files
        /// are reused for every host.
        /// </summary>
        private bool deleteSDRCache = true;
        /// <summary>
        /// Read by getIPMIResponse to pick the executable; "legacy" selects the legacy path, any
        /// other value the default one.
        /// </summary>
        private string usedTool = "latest";

        /// <summary>
        /// Convenience overload that uses the SDR cache file and the default tool.
        /// </summary>
        public Result getIPMIQueryResult(string ip, string username, string password, string expression, string sensorList, string drvType, Result result)
        {
            return this.getIPMIQueryResult(ip, username, password, expression, sensorList, drvType, false, "latest", result);
        }

        /// <summary>
        /// Runs one complete query and returns the same Result it was given. The caller must pass a
        /// result whose State is OK, because sensor parsing, sensor selection and the expression
        /// check each run only while State is OK. Every failure sets State to Critical and adds a
        /// keyed ResultValue. With noCacheFile true, the tool is called once without an SDR file
        /// and that output is parsed directly.
        /// </summary>
        public Result getIPMIQueryResult(string ip, string username, string password, string expression, string sensorList, string drvType, bool noCacheFile, string ipmiTool, Result result)
        {
            // Stays empty when a health error stops the run before parsing. Later steps treat an
            // empty dictionary as no sensors found.
            Dictionary<string, IPMISensor> sensorDict = new Dictionary<string, IPMISensor>();
            this.missingSensors = new List<string>();
            List<string> list_of_missed_sensors = new List<string>();
            this.missingSensorFound = false;

            // Stored in a field because getIPMIResponse, not this method, picks the executable for
            // every tool call of this query.
            usedTool = ipmiTool;

            oldMessage = new StringBuilder();


            sensors = new List<string>();
       

            List<string> sensorList_parse = new List<string>();
            this.oldMessage.AppendLine("IPMI Query Overview");
            this.oldMessage.AppendLine("------------------------------------");

            try
            {
                // Set when at least one lingering ipmiutil process was killed, so a warning can be
                // reported below.
                bool idleIpmiFound = false; 
                try
                {
                    Process[] ipmiPr = Process.GetProcessesByName("ipmiutil");
                    // Cleanup only starts once more than four ipmiutil processes exist; with four
                    // or fewer, none are touched.
                    if (ipmiPr.Length > 4)
                    {
                        foreach (Process pr in ipmiPr)
                        {
                            // A process is killed if its path contains the first fragment.
                            // Otherwise it is killed only if its path contains the second fragment
                            // and it started more than ten minutes ago. All other ipmiutil
                            // processes are left alone.
                            if (!pr.MainModule.FileName.Contains("QuaneVex"))
                            {
                                if(!pr.MainModule.FileName.Contains("Teltanex IT Solutions GmbH"))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (pr.StartTime > DateTime.Now.AddMinutes(-10))
                                    {
                                        continue;
                                    }
                                }
                            }

                            idleIpmiFound = true; 
                            // An exception from any process, such as one raised while reading
                            // MainModule, leaves the loop and is only logged, so the remaining
                            // processes are not checked.
                            pr.Kill();
                        }
                    }
                }catch(Exception ex)
                {
                    log4.Error("IpmiQueryAgent funcs, getProcessesByName call", ex);
                }

                if (idleIpmiFound)
                {
                    oldMessage.AppendLine("---INFO: We detected idle ipmi processes. This can happen due to rights problems. Please restart the Sensorhub service with administrator rights! If this does not solve this issue contact us. ");
                    // The warning value is added without changing result.State, so the query goes
                    // on.
                    result.addValue("idleIpmi", new ResultValue(ResultState.Warning));
                }

                // One cache file per host: for ip "host01" this is host01.sdr in the temp folder;
                // an empty ip gives the name ".sdr".
                string sdrFile = Path.Combine(this.SDR_DUMP, ip + ".sdr");
                try
                {
                    
                    // A failed delete is swallowed and deleteSDRCache stays true, so the next
                    // query tries again.
                    if (File.Exists(sdrFile) && deleteSDRCache)
                    {
                        //delete current cache 
                        try
                        {
                            File.Delete(sdrFile);
                            deleteSDRCache = false; //only delete once per session
                        }
                        catch (Exception) { }
                    }

                    // Stays empty when the cache file already exists. The error checks below then
                    // find nothing, and the sensor read goes ahead using the existing file.
                    string result_of_healt_check = String.Empty;
                    if (!noCacheFile)
                    {
                        if (!File.Exists(sdrFile))
                        {
                            // Creates the SDR cache file only when it is missing; the tool output
                            // is kept for the error checks below.
                            result_of_healt_check = this.getIPMIResponse(ip, username, password, drvType, "sensor -c -d \"" + sdrFile + "\"");
                        }
                        log4.Debug("ipmi out: " + result_of_healt_check);

                        // One retry after a 30-second pause that blocks this thread; a second
                        // failure is left for the checks below to report.
                        if (result_of_healt_check.Contains("ipmilan receive from BMC failed"))
                        {
                            System.Threading.Thread.Sleep(30000);
                            result_of_healt_check = this.getIPMIResponse(ip, username, password, drvType, "sensor -c -d \"" + sdrFile + "\"");

                            log4.Debug("result second try..:" + result_of_healt_check);
                        }
                    }
                    else
                    {
                        // Without a cache file, this single call both checks the BMC and supplies
                        // the sensor lines parsed later.
                        result_of_healt_check = this.getIPMIResponse(ip, username, password, drvType, "sensor -c");
                    }


                    // The three error checks are independent, so one output can add more than one
                    // critical value and message line.
                    if (result_of_healt_check.Contains("ipmilan receive from BMC failed"))
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("No information was available via IPMI, but IPMI driver was found. Please make sure that IPMI is actived on the BMC. If you entered an remote Host please make sure that IPMI is supported and activated and the firewall allows ipmi packets");
                        result.addValue("noIpmiRem", new ResultValue(ResultState.Critical));
                    }

                    if (result_of_healt_check.Contains("cannot open IPMI driver") || result_of_healt_check.Contains("ipmiutil health, cannot open IPMI driver"))
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("No information was available via IPMI, no driver was found! Please make sure that the IPMI driver is installed and activated.");
                        result.addValue("noIpmiDrv", new ResultValue(ResultState.Critical));
                    }

                    if (result_of_healt_check.Contains("Invalid user name"))
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("No information was available via IPMI, invalid username. Please check the username or remove this username");
                        result.addValue("invalidUserErr", new ResultValue(ResultState.Critical));
                    }

                    //get sensor values 
                    if (result.State == ResultState.OK)
                    {
                        //get sensor information and fail even if expression is wrong
                        string result_of_sensor_check = result_of_healt_check; 
                        if (!noCacheFile)
                        {
                            log4.Debug("before ipmi sensor jumpstart...");
                            // Reads the sensors through the cache file. With noCacheFile, the
                            // health output from above is parsed instead.
                            result_of_sensor_check = this.getIPMIResponse(ip, username, password, drvType, "sensor -c -j \"" + sdrFile + "\"");
                        }

                        log4.Debug("ipmi sensor result..: " + result_of_sensor_check);

                        // A line with too few fields, or a second line with the same number and
                        // name key, throws here and is handled by the catch below as
                        // unknownSensErr.
                        sensorDict = this.parseSensorDataFromRawResult(result_of_sensor_check);
                    }
                }catch (Exception ex)
                {
                    // Failures from tool calls or parsing end up here; the outer catch only sees
                    // errors raised outside this block.
                    log4.Error("IpmiQueryAgent, getIPMI call", ex);
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("--Error: Could not read results from ipmi tool (sensor test), Please contact support under support@monitoring.example");
                    result.addValue("unknownSensErr", new ResultValue(ResultState.Critical));
                }


                if (result.State == ResultState.OK)
                {
                    //get list of sensor values an compare them with list of wanted sensor from user 
                    if (String.IsNullOrEmpty(sensorList))
                    {
                        // With no selection, no sensor states are reported, but the expression
                        // step below can still run on the parsed sensors.
                        oldMessage.AppendLine("--Info: No IPMI sensors selected!");
                        log4.Debug("Info: No IPMI sensors selected by user. ");
                    }
                    else
                    {
                        // Selected names must use the parser's key form, number then "|-|" then
                        // name, or they are reported as missing.
                        sensorList_parse = OCCRemoteListParser.parseRemoteList(sensorList);

                        // Sensors were selected but none were parsed, for example when the tool
                        // printed no sensor lines.
                        if (sensorDict.Count == 0)
                        {
                            log4.Debug("sensorDict is empty!");

                            oldMessage.AppendLine("--Error: No IPMI sensors found!");
                            result.State = ResultState.Critical;
                            result.addValue("noSens", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            //parse selected sensors and check availablility
                            foreach (string selected_sensor in sensorList_parse)
                            {


                                // Names are compared with the exact dictionary keys, so case and
                                // spacing must match the parsed output.
                                if (!sensorDict.ContainsKey(selected_sensor))
                                {
                                    log4.Debug("Selected Sensor does not exist: " + selected_sensor);
                                    list_of_missed_sensors.Add(selected_sensor);
                                }
                            }

                            if (list_of_missed_sensors.Any())
                            {
                                this.oldMessage.AppendLine("--Error: The following selected sensors were not found: ");
                                // Each missing name is dropped from the selection and reported as
                                // its own critical missSelSensInfo value; result.State is not
                                // changed by this step.
                                foreach (string item in list_of_missed_sensors)
                                {
                                    //dump sensor from list of sensors that needs to be parsed 
                                    sensorList_parse.Remove(item);

                                    ResultValue value = new ResultValue(ResultState.Critical);
                                    value.addValue("missSens", item);

                                    this.oldMessage.AppendLine("---- " + item);
                                    result.addValue("missSelSensInfo", value);
                                }
                            }

                            // If every selected sensor was missing, the list is now empty and no
                            // sensOverview value is added.
                            if (sensorList_parse.Any())
                            {

                                //parse selected sensors 
                                bool isError_Sensors = false;

                                //List of sensor readings

                                List<ResultValue> sensor_read_list = new List<ResultValue>();
                                // Counts only selected sensors whose status passed
                                // isSensorDataError.
                                int count_succ_sensors = 0;

                                // Walks the parsed sensors rather than the selection, so the
                                // overview follows the dictionary's order and each sensor appears
                                // once even if it was selected twice.
                                foreach (KeyValuePair<string, IPMISensor> entry in sensorDict)
                                {
                                    if (sensorList_parse.Contains(entry.Key))
                                    {
                                        // Starts as Warning; the per-sensor state that matters is
                                        // stored in the sensState entry below.
                                        ResultValue sensReadVal = new ResultValue(ResultState.Warning);
                                        sensReadVal.addValue("sensName", entry.Value.SensorName);
                                        // Formatted reading such as "45 C", or empty when no
                                        // numeric reading was parsed.
                                        sensReadVal.addValue("sensMeas", this.returnStringForMeasurement(entry.Value.Type, entry.Value.MeasurementData.Key));

                                        //exclude ME for now 
                                        if (entry.Value.Type != "ME")
                                        {

                                            // Only temperature, fan and voltage types write to
                                            // result.MeasurementValues; other types, such as "%",
                                            // appear only in the overview.
                                            if (entry.Value.Type.ToLower() == "temperature")
                                            {
                                                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Celsius);
                                                result.MeasurementValues.setValue(entry.Value.SensorName, entry.Value.MeasurementData.Key);
                                            }

                                            if (entry.Value.Type.ToLower() == "fan")
                                            {
                                                result.MeasurementValues = new MeasurementValues(MeasurementUnit.RotationalVelocity);
                                                result.MeasurementValues.setValue(entry.Value.SensorName, entry.Value.MeasurementData.Key);
                                            }

                                            if (entry.Value.Type.ToLower() == "voltage")
                                            {
                                                result.MeasurementValues = new MeasurementValues(MeasurementUnit.RotationalVelocity);
                                                result.MeasurementValues.setValue(entry.Value.SensorName, entry.Value.MeasurementData.Key);
                                            }



                                            //check detailed state
                                            if (this.isSensorDataError(entry.Value.SensorName, entry.Value.DetailedStatus.Value))
                                            {
                                                // A critical sensor marks the whole run critical
                                                // after the loop, via isError_Sensors.
                                                sensReadVal.addValue("sensState", ResultState.Critical);

                                                isError_Sensors = true;

                                                // NoName is the parser's marker for a status without
                                                // an entity name. Only real names are prefixed,
                                                // giving for example "DIMM1,Failed".
                                                if (entry.Value.DetailedStatus.Key != "NoName")
                                                {
                                                    //with key (associated entity name)
                                                    sensReadVal.addValue("sensStateStr", entry.Value.DetailedStatus.Key + "," + entry.Value.DetailedStatus.Value);

                                                    //full message 
                                                    oldMessage.AppendLine(ResultState.Critical.ToString() + ": " + entry.Value.SensorName + " Status is BAD: " + entry.Value.DetailedStatus.Key + "," + entry.Value.DetailedStatus.Value);
                                                }
                                                else
                                                {
                                                    //without key (associated entity name)
                                                    sensReadVal.addValue("sensStateStr", entry.Value.DetailedStatus.Value);

                                                    //full message 
                                                    oldMessage.AppendLine(ResultState.Critical.ToString() + ": " + entry.Value.SensorName + " Status is BAD: " + entry.Value.DetailedStatus.Value);
                                                }
                                            }
                                            else
                                            {
                                                sensReadVal.addValue("sensStateStr", entry.Value.DetailedStatus.Value);
                                                sensReadVal.addValue("sensState", ResultState.OK);


                                                // The OK message shows the raw status and, when one
                                                // was parsed, the formatted reading.
                                                count_succ_sensors++;


                                                //full message 
                                                oldMessage.AppendLine(ResultState.OK.ToString() + ": " + entry.Value.SensorName + " Status is OK (RAW:" + entry.Value.DetailedStatus.Value + ") " + this.returnStringForMeasurement(entry.Value.Type, entry.Value.MeasurementData.Key));
                                            }

                                            sensor_read_list.Add(sensReadVal);
                                        }
                                    }
                                }

                                ResultValue sensOVVal = null;

                                // One critical sensor is enough to make both the overview value
                                // and the whole result critical.
                                if (isError_Sensors)
                                {
                                    //set result critical 
                                    result.State = ResultState.Critical;
                                    sensOVVal = new ResultValue(ResultState.Critical);

                                }
                                else
                                {
                                    sensOVVal = new ResultValue(ResultState.OK);
                                }

                                // The overview carries the OK count and every selected sensor's
                                // value as repeated items entries.
                                sensOVVal.addValue("succCnt", count_succ_sensors);
                                sensor_read_list.ForEach(delegate (ResultValue item)
                                {
                                    sensOVVal.addValue("items", item);
                                });

                                result.addValue("sensOverview", sensOVVal);


                            }//sensorList_parse empty 
                        }//if Dict empty
                    }//if String empty
                }//result OK 

                // The expression is evaluated only when every earlier step, including the selected
                // sensor states, left the result OK.
                if (result.State == ResultState.OK)
                {
                    //check expression
                    if (!String.IsNullOrEmpty(expression))
                    {
                        //first step: concision expression (replace string between brackets with the associated measurement in the sensorDict)
                        Dictionary<string, string> value_sensor_dict = this.concisionExpression(expression, sensorDict);

                        // Any bracketed key without a matching sensor skips evaluation entirely.
                        // Each missing key gets a critical value, while result.State is left as it
                        // is.
                        if (this.missingSensorFound)
                        {
                            //Missing sensors found
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("Missing sensors found: ");
                            this.oldMessage.AppendLine("------------------------------------");
                            this.oldMessage.AppendLine("--Error: At least one element of the expression was not found: ");
                            this.oldMessage.AppendLine("----Expression:" + expression);
                            this.oldMessage.AppendLine("----Sensors: ");

                            log4.Debug("----Expression:" + expression);
                            log4.Debug("----Sensors: ");
                            foreach (string item in missingSensors)
                            {
                                log4.Debug("------" + item);

                                ResultValue resultValue = new ResultValue(ResultState.Critical);
                                resultValue.addValue("name", item);
                                result.addValue("missSensorsInfo", resultValue);
                                this.oldMessage.AppendLine("------" + item);
                            }
                        }
                        else
                        {
                            this.oldMessage.AppendLine("");
                            this.oldMessage.AppendLine("Expression Overview");
                            this.oldMessage.AppendLine("------------------------------------");

                            //second step: eval expression
                            string replacedValues = expression;

                            //replace brackets with measurement
                            foreach (KeyValuePair<string, string> entry in value_sensor_dict)
                            {
                                // Keys are replaced as plain text: "[30|-|CPU Temp] < 80" becomes
                                // "[45] < 80" when that sensor reads 45, and the bracket removal
                                // below leaves "45 < 80".
                                replacedValues = replacedValues.Replace(entry.Key, (entry.Value));
                            }

                            //remove left behind brackets
                            replacedValues = replacedValues.Replace("[", "").Replace("]", "");

                            // Starts OK and is replaced by a critical value when the parser
                            // reports an error or the condition is false.
                            ResultValue expressionResultValue = new ResultValue(ResultState.OK);

                            // The parser receives the expression with all sensor values already
                            // substituted and all brackets removed.
                            QuaneVex.Agents.Helpers.RpnParser.RpnParser parser = new QuaneVex.Agents.Helpers.RpnParser.RpnParser(replacedValues);
                            bool condition_state = Convert.ToBoolean(parser.getConditionValue());

                            // A parser error takes precedence in the message. A plain false
                            // condition reports the substituted expression with expressFalse set
                            // to -1.
                            if (parser.getErrorMessage() != null || !condition_state)
                            {
                                //Set result to Critical if rpn parser reports Error or the expression does not match 
                                result.State = ResultState.Critical;
                                expressionResultValue = new ResultValue(ResultState.Critical);

                                if (parser.getErrorMessage() != null)
                                {
                                    log4.Error("rpn parsing error:" + parser.getErrorMessage());
                                    this.oldMessage.AppendLine("An error has occured. Please check your expression, if the used operators are supported or a character is missing");
                                    result.addValue("rpnParsingErr", new ResultValue(ResultState.Critical));
                                }
                                else
                                {
                                    expressionResultValue.addValue("expressFalse", -1);
                                    expressionResultValue.addValue("condition", replacedValues);
                                    this.oldMessage.AppendLine("--Error: Expression " + replacedValues + " does not match");
                                }
                            }
                            else
                            {
                                //Set ResultValue OK
                                expressionResultValue.addValue("expressTrue", 1);
                                expressionResultValue.addValue("condition", replacedValues);
                                this.oldMessage.AppendLine("--OK: Condition " + replacedValues + " is true");
                            }


                            // Added for the true, false and parser-error cases alike.
                            result.addValue("expressionInfo", expressionResultValue);
                        }
                    }//if empty expression
                }//if IPMI query Success 
                }//IPMI query fail 
            catch (Exception ex)
            {
                // Reached by errors outside the tool-call block, such as those from parsing the
                // selection or evaluating the expression; it sets Critical and adds unknownErr.
                log4.Error("IpmiQueryAgent funcs call", ex);
                result.State = ResultState.Critical;
                oldMessage.AppendLine("--Error: Could not read results from ipmi tool (health test), Please contact support under support@monitoring.example");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

                // The message is written on every path, including after failures.
                result.Message = this.oldMessage.ToString();

                return result;
        }


#region concisionExpression
        /// <summary>
        /// Replaces strings within brackets with the value from the sensor dictionary
        /// </summary>
        /// <param name="expression">Expression String</param>
        /// <param name="sensorDict">Dictionary of IPMI sensors</param>
        /// <returns></returns>
        private Dictionary<string, string> concisionExpression(string expression, Dictionary<string, IPMISensor> sensorDict)
        {
            // Maps each bracketed key found in the expression, without its brackets, to the text
            // that replaces it; unknown keys go to missingSensors instead.
            Dictionary<string, string> value_sensor_list = new Dictionary<string, string>();
            // Null when the expression has no brackets, so nothing is mapped and no sensor counts
            // as missing.
            string[] stringsArray = this.parseStringsWithinBrackets(expression);

            if (stringsArray != null)
            {
                foreach (String value in stringsArray)
                {
                    // Trim drops only the outer brackets, so "[30|-|CPU Temp]" becomes "30|-|CPU
                    // Temp".
                    string toSearch = value.Trim(new char[] { '[', ']' });
                    sensors.Add(toSearch);

                    if (sensorDict.Any(s => s.Key.Equals(toSearch)))
                    {
                        // Uses the numeric reading, formatted by double.ToString with the current
                        // culture.
                        string measurementValue = (from kvp in sensorDict
                                                   where kvp.Key.Equals(toSearch)
                                                   select kvp.Value.MeasurementData.Key.ToString()).FirstOrDefault();

                        // A reading whose text contains "-1", as the default does, is replaced by
                        // the quoted status, so an unparsed sensor compares as text: status OK
                        // becomes the string "OK" in quotes.
                        if (measurementValue.Contains("-1"))
                        {
                            measurementValue = (from kvp in sensorDict
                                                where kvp.Key.Equals(toSearch)
                                                select kvp.Value.DetailedStatus.Value).FirstOrDefault();

                            measurementValue = String.Format("\"{0}\"", measurementValue);
                        }

                        // A key repeated in the expression is mapped once; its later occurrences
                        // are still replaced, because replacement is by text.
                        if (!value_sensor_list.Any(s => s.Key.Equals(toSearch)))
                            value_sensor_list.Add(toSearch, measurementValue);
                    }
                    else
                    {
                        // Recorded but not thrown; getIPMIQueryResult checks the flag after this
                        // call returns.
                        this.missingSensors.Add(toSearch);
                        this.missingSensorFound = true;
                    }
                }//foreach
            }

            return value_sensor_list;
        }

        /// <summary>
        /// Parse String within brackets using regex expression
        /// </summary>
        /// <param name="expression">Input expression string</param>
        /// <returns></returns>
        private string[] parseStringsWithinBrackets(string expression)
        {
            // Lazy match, so "[a] > [b]" yields the two matches "[a]" and "[b]" rather than one
            // spanning both; each match keeps its brackets.
            string pattern = @"\[(.*?)\]";
            string[] values = null;

            if (Regex.IsMatch(expression, pattern))
            {
                Regex myRegularExpression = new Regex(pattern);
                values = myRegularExpression.Matches(expression).Cast<System.Text.RegularExpressions.Match>().Select(p => p.Value).ToArray();
            }

            return values;
        }
        #endregion

        #region getIPMISensorInformation
        /// <summary>
        /// Returns true, meaning error, unless the status contains one of okValuesSensors as a
        /// case-sensitive substring; "Failed" gives true, "Redundant" gives false.
        /// </summary>
        private bool isSensorDataError(string key, string value)
        {
            foreach (string item in okValuesSensors)
            {
                if (value.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Formats a reading with a unit suffix chosen by exact Type text: ("Fan", 3600) gives
        /// "3600 RPM", while -1 or an unlisted type gives an empty string.
        /// </summary>
        private string returnStringForMeasurement(string type, double measurement)
        {
            
            
            // -1 is the default reading of a new IPMISensor, kept when no unit text was parsed.
            if (measurement == -1)
            {
                return String.Empty;
            }

            switch (type)
            {
                case "Temperature":
                    return measurement.ToString() + " C";

                case "Voltage":
                    return measurement.ToString() + " V";

                case "Fan":
                    return measurement.ToString() + " RPM";

                case "%":
                    return measurement.ToString() + " %";

                default:
                    return String.Empty;
            }
        }
        #endregion
        #region getIPMIResponse
        /// <summary>
        /// Runs ipmiutil with cmd plus options built from the arguments and returns its standard
        /// output. On timeout or failure it returns an empty string; exceptions are logged, not
        /// thrown.
        /// </summary>
        public string getIPMIResponse(string ip, string username, string password, string drvType, string cmd)
        {
            string response = string.Empty;

            // An empty or local ip gets no -N option, so the tool is run against the local
            // machine.
            if (ip != string.Empty && (!isIPLocal(ip)))
            {
                cmd += " -N " + quoteArgument(ip);
            }

            // -F is added for any driver type except "auto".
            if (drvType != "auto")
            {
                cmd += " -F " + quoteArgument(drvType); 
            }

            // The log copy is taken before credentials are added, so the password is logged as
            // ****.
            string logCmd = cmd;

            // Credentials are passed only when both username and password are non-empty.
            if (username != string.Empty && password != string.Empty)
            {
                cmd = cmd + " -U " + quoteArgument(username) + " -P " + quoteArgument(password);
                logCmd = logCmd + " -U " + quoteArgument(username) + " -P ****";
            }

            log4.Debug("calling CMD: |" + logCmd + "|");

            Process proc = new System.Diagnostics.Process();
            try
            {
                // The path is chosen on each call from usedTool, which callers set before calling.
                string toolPath = this.IPMI_TOOL_PATH;

                if (usedTool == "legacy" && File.Exists(this.IPMI_TOOL_PATH_LEGACY))
                {
                    //use legacy ipmiutil 
                    toolPath = this.IPMI_TOOL_PATH_LEGACY; 

                }

                ProcessStartInfo startInfo = new ProcessStartInfo(toolPath, cmd);

                // Redirecting standard output requires UseShellExecute to be off; no console
                // window is shown.
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;

                proc.StartInfo = startInfo;
                proc.Start();

                // Output is read while waiting, so a full pipe cannot stall the tool. The wait is
                // capped at 30 seconds, and a tool still running after it gives an empty response.
                Task<string> outputTask = proc.StandardOutput.ReadToEndAsync();
                if (proc.WaitForExit(30000))
                {
                    // The task is read only after the exit, so this does not block beyond the
                    // wait.
                    response = outputTask.Result;
                }

                log4.Debug("IPMI Sensor result:" + response);

                // Ensure we close the process if it still runs
                try
                {
                    // Reached after a timeout: the tool is still running, so it is killed and the
                    // empty response is returned.
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                        proc.Close();
                        proc = null;
                    }
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                log4.Error("IpmiQueryAgent funcs, getIPMIResponse inMethod", ex);

                // Ensure we close the process if it still runs
                try
                {
                    // Failures while killing are swallowed, so the method still returns the empty
                    // response.
                    if (!proc.HasExited)
                    {    
                        proc.Kill();
                    }

                }catch(Exception) { }
            }

            return response;
        }
        #endregion

        #region helperMethods

        /// <summary>
        /// Wraps a value in quotes so it is passed to the tool as a single argument
        /// </summary>
        /// <param name="value">Argument value</param>
        /// <returns></returns>
        private static string quoteArgument(string value)
        {
            // Produces one argument under the Windows command-line parsing rules: backslashes are
            // literal unless they precede a quote or the closing quote, where they must be
            // doubled.
            if (value == null)
            {
                return "\"\"";
            }

            StringBuilder quoted = new StringBuilder("\"");
            // Backslashes are held back until the next character shows whether they need doubling.
            int backslashes = 0;

            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote, so
                    // a\"b becomes a\\\"b inside the quotes.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }

                quoted.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private bool isIPLocal(string ip)
        {
            try
            {
                if (ip == "127.0.0.1")
                {
                    return true;
                }

                foreach (IPAddress hostAddress in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (hostAddress.ToString() == ip)
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        //SENSOR THINGS 
        /// <summary>
        /// Parses the raw sensor output of the IPMI tool into a dictionary of sensors
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public Dictionary<string, IPMISensor> parseSensorDataFromRawResult(string information)
        {
            // Builds a dictionary keyed by number and name from each line that contains a pipe and
            // is not the SDRType header line.
            Dictionary<string, IPMISensor> sensorDictToReturn = new Dictionary<string, IPMISensor>();
            using (StringReader reader = new StringReader(information))
            {
                string line = string.Empty;

                do
                {
                    line = reader.ReadLine();

                    if (line != null)
                    {
                        // Splitting drops empty fields, so an empty column shifts later indices,
                        // and a line with fewer than six fields throws an exception to the caller.
                        if (line.Contains("|") && !line.Contains("SDRType"))
                        {
                            //Better: Get output with specific format to avoid any parsing problems 

                            string[] res = line.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                            //exclude management engine (ME) for now 
                            if(!(res[2].Trim() == "ME")){
                                
                            // ME sensors are skipped before any field past the type is read.
                            IPMISensor sensor = new IPMISensor();

                            sensor.InternalId = res[0].Trim();
                            sensor.Type = res[2].Trim();
                            sensor.InternalNumber = res[3].Trim();
                            sensor.SensorName = res[4].Trim();

                            // Number 30 and name CPU Temp give the key "30|-|CPU Temp"; a second
                            // line with the same key makes the Add below throw.
                            string sensorDictKey = (sensor.InternalNumber + "|-|" + sensor.SensorName);

                            //Detailed State State (sometimes  there's information about the assoziated entity)

                            if (res[5].Contains("="))
                            {
                                // An entity = status field is split at "=": "DIMM1 = OK" gives
                                // ("DIMM1", "OK"); empty sides fall back to NoName and NoStatus,
                                // and any text after a second "=" is ignored.
                                string[] detStates = res[5].Split(new string[] { "=" }, StringSplitOptions.None);

                                //default value
                                string firstVal = "NoName";
                                string secondVAl = "NoStatus";

                                if (detStates[0].Trim() != string.Empty)
                                {
                                    firstVal = detStates[0].Trim();
                                }

                                if (detStates[1].Trim() != string.Empty)
                                {
                                    secondVAl = detStates[1].Trim(); 
                                }

                                sensor.DetailedStatus = new KeyValuePair<string, string>(firstVal, secondVAl);
                            }
                            else
                            {
                                //no names
                                string firstVal = "NoName";
                                // Without "=", the whole trimmed field is the status, for example
                                // ("NoName", "OK").
                                string secondVal = res[5].Trim();

                                sensor.DetailedStatus = new KeyValuePair<string, string>(firstVal, secondVal);
                            }

                            // A reading is parsed only when a seventh field exists and the status
                            // is not Init; otherwise SensorValue stays empty and the reading stays
                            // -1.
                            if (res.Length > 6)
                            {
                                 //default string is "" if not string is present 
                                if(sensor.DetailedStatus.Value != "Init")
                                {
                                    //SENSOR VALUE
                                    sensor.SensorValue = res[6];

                                    // The unit checks below run in order and are not exclusive.
                                    // Each branch that parses overwrites MeasurementData; a failed
                                    // parse is only logged and keeps the earlier value.
                                    string measurementRAW = res[6];

                                    //DEGREES C
                                    if (measurementRAW.Contains("degrees C"))
                                    {
                                        try
                                        {
                                            //extract values
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            // Takes the number before the unit text, parsed with a
                                            // dot as decimal separator, so "45.5 degrees C" gives
                                            // 45.5.
                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("degrees C")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.Celsius);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement, temp degree", ex); }
                                    }

                                    //Degrees
                                    if (measurementRAW.Contains("C"))
                                    {
                                        try
                                        {
                                            //extract values
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            // Also matches readings with a bare C; for "45 C" this
                                            // branch alone yields 45.
                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("C")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.Celsius);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement, temp c", ex); }
                                    }

                                    //Volts
                                    if (measurementRAW.Contains("Volts"))
                                    {
                                        try
                                        {
                                            //extract values
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("Volts")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.RotationalVelocity);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement,volts", ex); }
                                    }

                                    //V
                                    if (measurementRAW.Contains("V"))
                                    {
                                        try
                                        {
                                            //extract values
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            // Matches both "Volts" and bare "V" readings; "12.10
                                            // V" gives 12.1.
                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("V")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.RotationalVelocity);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement, V", ex); }
                                    }

                                    //RPM
                                    if (measurementRAW.Contains("RPM"))
                                    {
                                        try
                                        {
                                            //extract values
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("RPM")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.RotationalVelocity);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement, RPM", ex); }
                                    }

                                    //Measure CPU/FAN (%)
                                    if (measurementRAW.Contains("%"))
                                    {
                                        try
                                        {
                                            //type is percentage - faking fan here uups 
                                            log4.Debug("measurementRAW: " + measurementRAW);

                                            // A percentage reading changes Type to "%", which
                                            // returnStringForMeasurement formats with a % suffix.
                                            sensor.Type = "%";

                                            double measurement_val = System.Double.Parse(measurementRAW.Substring(0, measurementRAW.IndexOf("%")).Trim(), CultureInfo.InvariantCulture);

                                            sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(measurement_val, MeasurementUnit.RotationalVelocity);

                                        }
                                        catch (Exception ex) { log4.Error("IPMI measurement, %", ex); }
                                    }
                                }
                            }

                            // Only sensors that passed the ME check are added, whether or not a
                            // reading was parsed.
                            sensorDictToReturn.Add(sensorDictKey, sensor);
                        }//exclude ME sensors 
                    }
                    }
                }//do
                while (line != null);
            }//using 
            // Empty when the output had no sensor lines, including the empty response left by a
            // tool timeout.
            return sensorDictToReturn;
        }



         /// <summary>
         /// Parse information from IPMI query
         /// </summary>
         /// <param name="ip"></param>
         /// <param name="username"></param>
         /// <param name="password"></param>
         /// <param name="drvType"></param>
         /// <returns></returns>
         public Dictionary<string, IPMISensor> getSensorDict(string ip, string username, string password, string drvType, string ipmiTool)
         {
             string information = string.Empty;
             // The tool choice is stored in the field, so it also applies to later calls on this
             // instance.
             this.usedTool = ipmiTool;

             Dictionary<string, IPMISensor> sensorDict = new Dictionary<string, IPMISensor>();
 
            // Single call without an SDR cache file. Unlike getIPMIQueryResult, nothing catches a
            // parse exception here, so it reaches the caller.
            information = this.getIPMIResponse(ip, username, password, drvType, "sensor -c");
            sensorDict = this.parseSensorDataFromRawResult(information);

            return sensorDict;
         }

        #endregion
    }
}
