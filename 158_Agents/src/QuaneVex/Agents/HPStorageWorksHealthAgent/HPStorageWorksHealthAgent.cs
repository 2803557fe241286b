/*
 * Runs a periodic health check of an HP StorageWorks device over SNMP and offers ready-made
 * configurations for devices found by SNMP discovery. The agent's execute reads the ip, community,
 * severity and optional alertDuration parameters and hands them, with a fresh Result, to
 * StorageWorksFuncs.getStorageWorksHealthV2. That method fills in the same Result while building a
 * text report. It first checks that the device answers and that SNMP works, then reads system
 * info, the sensor table, the connection-unit table and the event table. Any bad finding sets the
 * Result state to Critical, and the report text becomes the Result message at the end.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using Agents.HPStorageWorksHealthAgent;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using log4net;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.HPStorageWorksHealthAgent
{
    /// <summary>
    /// Agent entry point: builds a Result, delegates the device check to a StorageWorksFuncs
    /// instance, and appends a summary value that mirrors the final state.
    /// </summary>
    [Agent("HPStorageWorksHealthAgent", "9918F30C-3194-474B-BE10-141917EDDC78",false,Author ="Alex Example",Version ="1.0",CreateDate ="28.07.2014",Category ="Network")]
    public class HPStorageWorksHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Shared by all agent instances; StorageWorksFuncs also logs under this same logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPStorageWorksHealthAgent));
        
        /// <summary>
        /// Returns early with state Unknown, and without a summary value, when a required parameter
        /// is missing. Otherwise any exception from parsing or the check becomes a Critical result
        /// with an unknownInitErr value.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {

            QuaneVex.DataTypes.Agents.Result res = new QuaneVex.DataTypes.Agents.Result("main", (ushort)100, this.Guid);

            if (no_arguments())
            {
                res.State = ResultState.Unknown;
                return res;
            }

            try
            {
                string ip = this.Parameter["ip"];
                string community = this.Parameter["community"];
                string severity = this.Parameter["severity"];
                int alertDuration = 24;
                // alertDuration defaults to 24 hours when not given; a non-numeric value makes
                // int.Parse throw, which lands in the catch below as a Critical init error.
                if(!isParameterEmpty("alertDuration"))
                {
                    alertDuration = int.Parse(this.Parameter["alertDuration"]);
                }
                
                // The helper mutates and returns the Result passed in, so res keeps its name and
                // Guid.
                res = funcs.getStorageWorksHealthV2(ip,community,severity,alertDuration,res);

            }
            catch(Exception ex)
            {
                log4.Error("HP Storage Works execute", ex);
                res.State = ResultState.Critical;
                res.Message = "Could not initialize HP Storage works check. Please contact our support!";
                res.addValue("unknownInitErr",new ResultValue(ResultState.Critical));
            }

            // Added after the try/catch so the summary reflects whatever state the check or the
            // error path left.
            ResultValue resList = new ResultValue(res.State);
            res.addValue("summary", resList);

            return res;
        }


        /// <summary>
        /// returns true if ip, community or severity was not set!
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip") || isParameterEmpty("community") || isParameterEmpty("severity");
        }


        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One helper per agent instance; it holds no state between calls, as all its data is local
        /// to getStorageWorksHealthV2.
        /// </summary>
        private StorageWorksFuncs funcs = new StorageWorksFuncs();

        /// <summary>
        /// Turns SNMP discovery results into one configuration per device whose discovery data
        /// contains the text StorageWorks.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // Each key is used as the device IP, both in the display name and in the ip
                // setting.
                foreach (KeyValuePair<string, DiscoverInfo> info in SNMPDiscover.getDiscoverResults())
                {
                    // string.Contains is an ordinal, case-sensitive match, so a differently cased
                    // product name is not picked up.
                    if (info.Value.Data.Contains("StorageWorks"))
                    {
                        // Only ip and severity are set; the configuration has no community, so
                        // execute reports Unknown until a community is supplied.
                        AgentConfiguration config = new AgentConfiguration(AgentType, "HP Storage (" + info.Key + ")", 30);

                        config.addSetting("ip", info.Key);
                        config.addSetting("severity", "warning");
         
                        configs.Add(config);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during discovery is only logged; configurations collected before
                // the failure are still returned.
                log4.Error("HP Storageworks isInstallable", ex);
            }

            return configs;
        }








    }

    /// <summary>
    /// Holds the SNMP table layouts and status codes used by the check, and the single method that
    /// performs it.
    /// </summary>
    class StorageWorksFuncs
    {

        #region consts
        //SensorTableIDs
        const string SENSOR_TABLE = ".1.3.6.1.3.94.1.8";
        /// <summary>
        /// Column numbers within a table row are 1-based; every lookup subtracts one to index the
        /// 0-based second dimension of the returned Variable[,] array.
        /// </summary>
        const int SENSOR_NAME = 3;
        const int SENSOR_STATUS = 4;
        const int SENSOR_INFO = 5;
        const int SENSOR_MSG = 6;
        const int SENSOR_TYPE = 7;
        /// <summary>
        /// 1: unknown
        /// 2: other
        /// 3: OK
        /// 4: warning
        /// 5: failed
        /// </summary>
        enum SensorStatus
        {
            /// <summary>
            /// Only OK, Other and Unknown count as healthy for individual sensors; the overall-unit
            /// row must be exactly OK.
            /// </summary>
            Unknown = 1,
            Other = 2,
            OK = 3,
            Warning = 4,
            Failed = 5
        }

        const string CONN_UNIT = ".1.3.6.1.3.94.1.6";
        const int CON_TYPE = 3;
        const int CON_STATE = 5;
        const int CON_STATUS = 6;

        const string SYS_DESC = ".1.3.6.1.2.1.1.5.0";
        const string UPTIME = ".1.3.6.1.2.1.1.3.0";

        const string EVENT_TABLE = ".1.3.6.1.3.94.1.11";
        const int EVENT_TIME_STRING = 4;
        const int EVENT_SEVERITY = 6;
        const int EVENT_MSG = 9;

        /// <summary>
        /// Lower numbers are more severe: an event is reported when its value is less than or equal
        /// to the configured threshold.
        /// </summary>
        enum Severity
        {
            Unknown = 1,
            Emergency = 2,
            Alert = 3,
            Critical = 4,
            Error = 5,
            Warning = 6,
            Notify = 7,
            Info = 8,
            Debug = 9,
            Mark = 10
        }

        /// <summary>
        /// Uses the agent's type so these entries appear under the same logger name as the agent's
        /// own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPStorageWorksHealthAgent));


        #endregion




        /// <summary>
        /// Runs the check in phases that share the snmp client, the parsed address and the txt
        /// report. The reachability phase gates everything else: the detail phases run only if the
        /// state is still OK afterwards. Each later phase has its own try/catch, so a failure in
        /// one still lets the following phases run.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getStorageWorksHealthV2(string ip,string community,string severityRaw,int alertDuration,Result result)
        {

            StringBuilder txt = new StringBuilder();

            txt.AppendLine("HP Storageworks Overview");
            txt.AppendLine("-----------------------------------");

            // Always overwritten by the switch below, which maps severityRaw onto a Severity value
            // used as the event threshold.
            int severity = 5;
            System.Net.IPAddress address = null;


QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(2);
snmp.Timeout = 50000;
            // Timeout and retry count are set before the first call so they apply to every request
            // in this run.
            snmp.RetryCount = 4;

            try
            {
                switch (severityRaw)
                {
                    // Any text other than error or critical, including unexpected values, falls
                    // through to the warning threshold of 6.
                    case "warning":
                    default:
                        severity=6;
                        break;
                    case "error":
                        severity=5;
                        break;
                    case "critical":
                        severity = 4;
                        break;
                
                }
                //snmp check
                address = System.Net.IPAddress.Parse(ip);
                // Each failed probe is retried once after a 10-second pause; the SNMP probe is
                // only tried when the first online check succeeded.
                if (!snmp.isDeviceOnline(address))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(address))
                    {
                        txt.AppendLine("Device seems to be offline. (Ping failed twice)");
                        result.State = ResultState.Critical;
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                    }
                }
                else if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        txt.AppendLine("Snmp information was not available from the give device. " + Environment.NewLine +
                            "Possible reason can be " + Environment.NewLine +
                            " snmp is disabled " + Environment.NewLine +
                            " false snmp community " + Environment.NewLine +
                            " temporarely snmp problems");
                        result.State = ResultState.Critical;
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches a malformed ip, since IPAddress.Parse throws FormatException.
                log4.Error("HP Storageworks init", ex);
                txt.AppendLine("--An error occured during the initalisation of our HP Storageworks check..");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }


            // All detail checks are skipped once reachability or init failed, leaving only the
            // failure text in the message.
            if (result.State == ResultState.OK)
            {
                try
                {
                    string sysDesc = snmp.getSNMPValue(address, SYS_DESC, community);
                    // The uptime value is cast to TimeTicks; a different SNMP type throws
                    // InvalidCastException and is reported as snmpErrDev. Total days are rounded
                    // to three decimals.
                    double uptimeRaw = Math.Round(((Lextm.SharpSnmpLib.TimeTicks)snmp.getSNMPValueRAW(address, UPTIME, community)).ToTimeSpan().TotalDays, 3);
                    int uptimeDays = (int)uptimeRaw;
                    // Splits the fractional day into whole hours: 2.5 days gives uptimeDays 2 and
                    // uptimeHours (int)(0.5 * 24) = 12.
                    int uptimeHours = (int)((uptimeRaw - uptimeDays) * 24);


                    txt.AppendLine("--Name   : " + sysDesc);
                    txt.AppendLine("--Uptime : " + uptimeDays + " days, " + uptimeHours + " hours");

                    ResultValue uptimeVal = new ResultValue(ResultState.Info);
                    uptimeVal.addValue("name", sysDesc);
                    uptimeVal.addValue("uptime", uptimeRaw);
                    uptimeVal.addValue("uptimeHours", uptimeHours);
                    result.addValue("sysInfo", uptimeVal);
                }
                catch (Exception ex)
                {
                    log4.Error("StorageWork,funcs,uptime,sysdesc", ex);
                    result.State = ResultState.Critical;
                    txt.AppendLine("--SNMP Information ( deviceName, etc) was not available..");
                    result.addValue("snmpErrDev", new ResultValue(ResultState.Critical));

                }

                try
                {
                    txt.AppendLine("");
                    txt.AppendLine("Sensor-Overview");
                    txt.AppendLine("---------------------------");

                    
                    Lextm.SharpSnmpLib.Variable[,] sensors;
                    try
                    {
                        // Up to three attempts with 10-second pauses; an exception on the third
                        // escapes to the outer catch and becomes snmpSensErr.
                        sensors = snmp.getSNMPTable(address, SENSOR_TABLE, community);
                    }
                    catch (Exception)
                    {
                        log4.Debug("2nd try getting sensor table");
                        System.Threading.Thread.Sleep(10000);
                        try
                        {
                            sensors = snmp.getSNMPTable(address, SENSOR_TABLE, community);
                        }
                        catch (Exception)
                        {
                            log4.Debug("3rd/last try getting sensor table");
                            System.Threading.Thread.Sleep(10000);
                            sensors = snmp.getSNMPTable(address, SENSOR_TABLE, community);
                        }

                    }

                    // Number of rows, one per sensor.
                    int sensorCnt = sensors.GetLength(0);

                    SensorStatus overalStatus = SensorStatus.Unknown;

                    StringBuilder sensorDetails = new StringBuilder();

                    bool overAllfound = false;


                    List<ResultValue> sensorValues = new List<ResultValue>();

                    int sensorSuccCtn = 0;

                    for (int i = 0; i < sensorCnt;i++ )
                    {
                        string sensorName = sensors[i,SENSOR_NAME-1].Data.ToString();
                        // The status is parsed as an int and cast without a range check; a value
                        // outside 1 to 5 is neither OK, Other nor Unknown, so it counts as bad and
                        // prints as its number.
                        SensorStatus sensorStatus = (SensorStatus)(int.Parse(sensors[i, SENSOR_STATUS - 1].Data.ToString()));

                        // This row summarises the whole unit and is judged separately, so it never
                        // adds to sensorValues or the success count.
                        if (sensorName == "Overall Unit Status")
                        {
                            overAllfound = true;
                            overalStatus = sensorStatus;
                        }
                        else
                        {

                            ResultValue sensorStatusVal = new ResultValue(ResultState.Info);

                            // Warning and Failed, and any unlisted code, make the sensor bad and
                            // the whole result Critical.
                            if (sensorStatus!= SensorStatus.OK && sensorStatus != SensorStatus.Other && sensorStatus != SensorStatus.Unknown)
                            {
                                result.State = ResultState.Critical;
                                // Per-sensor lines go to sensorDetails, not txt; they are appended
                                // after the connection-unit section.
                                sensorDetails.AppendLine("--ERROR:    Sensor " + sensorName + " has a bad status: " + sensorStatus.ToString());
                                sensorStatusVal.addValue("sensStat", ResultState.Critical);
                            }
                            else
                            {
                                sensorDetails.AppendLine("--OK:       Sensor " + sensorName + " status is " + sensorStatus.ToString());
                                sensorStatusVal.addValue("sensStat", ResultState.OK);
                                sensorSuccCtn++;
                            }

                            sensorStatusVal.addValue("name", sensorName);
                            sensorStatusVal.addValue("sensStatStr", sensorStatus.ToString());
                            sensorValues.Add(sensorStatusVal);
                        }


                    }


                    if (overAllfound)
                    {

                        ResultValue overAllVal = null;

                        // Any overall status but OK, including Unknown or Other, is Critical,
                        // which is stricter than the per-sensor rule.
                        if (overalStatus != SensorStatus.OK)
                        {
                            result.State = ResultState.Critical;

                            txt.AppendLine("--ERROR:     Overall Status is " + overalStatus.ToString());

                            overAllVal = new ResultValue(ResultState.Critical);
                            
                        }
                        else
                        {
                            txt.AppendLine("--OK:        Overall Status is OK");
                            overAllVal = new ResultValue(ResultState.OK);
                        }
                        overAllVal.addValue("ovStatStr", overalStatus.ToString());

                        result.addValue("overallInfo", overAllVal);
                    }
                    else
                    {
                        // A missing overall row is not an error; only a debug entry is written.
                        log4.Debug("Info: No overallstate available");
                    }


                    if(sensorValues.Count > 0)
                    {

                        ResultValue sensOVVal = null;

                        // Any bad sensor makes the group Critical: for example 5 sensors with 4 OK
                        // give succCnt 4 and state Critical.
                        if(sensorSuccCtn != sensorValues.Count)
                        {
                            result.State = ResultState.Critical;
                            sensOVVal = new ResultValue(ResultState.Critical);
                            
                        }
                        else
                        {
                            sensOVVal = new ResultValue(ResultState.OK);
                        }

                        sensOVVal.addValue("succCnt", sensorSuccCtn);
                        // Each sensor's value is added under the same items key, one call per
                        // sensor.
                        sensorValues.ForEach(item => { sensOVVal.addValue("items", item); });

                        result.addValue("sensInfo", sensOVVal);
                    }
                    else
                    {
                        // An empty sensor table is treated as Critical, because the check cannot
                        // confirm health.
                        result.State = ResultState.Critical;

                        txt.AppendLine("--ERROR: No sensor found");
                        
                        result.addValue("noSens", new ResultValue(ResultState.Critical));
                    }



                    // The connection-unit section reuses the sensors and sensorCnt variables. Any
                    // exception here, including the third failed fetch, is swallowed by the empty
                    // catch and leaves the state and the sensor results unchanged.
                    try
                    {
                        try
                        {
                            sensors = snmp.getSNMPTable(address, CONN_UNIT, community);
                        }
                        catch (Exception)
                        {
                            log4.Debug("2nd try getting conn_unit");
                            System.Threading.Thread.Sleep(10000);
                            try
                            {
                                sensors = snmp.getSNMPTable(address, CONN_UNIT, community);
                            }
                            catch (Exception)
                            {
                                log4.Debug("3rd try getting conn_unit");
                                System.Threading.Thread.Sleep(10000);
                                sensors = snmp.getSNMPTable(address, CONN_UNIT, community);
                            }
                        }



                        sensorCnt = sensors.GetLength(0);

                        // With zero rows the section, and its conInf value, are left out entirely.
                        if (sensorCnt > 0)
                        {
                            txt.AppendLine("");
                            txt.AppendLine("Connection Unit Overview");
                            txt.AppendLine("--------------------------------------");

                            List<ResultValue> connUnitValues = new List<ResultValue>();

                            int successCount = 0;

                            for (int i = 0; i < sensorCnt; i++)
                            {
                                // Despite its name, sensorStatus holds the unit's ConType here.
                                ConType sensorStatus = (ConType)(int.Parse(sensors[i, CON_TYPE-1].Data.ToString()));
                                ConState conState = (ConState)(int.Parse(sensors[i, CON_STATE - 1].Data.ToString()));
                                ConStatus conStatus = (ConStatus)(int.Parse(sensors[i, CON_STATUS - 1].Data.ToString()));

                                ResultValue connVal = new ResultValue(ResultState.Info);

                                txt.AppendLine("-Type: "+sensorStatus.ToString());
                                connVal.addValue("type", sensorStatus.ToString());

                                bool isErr = false;
                                
                                // Only Offline fails the state check; Unknown and Online are
                                // reported as OK.
                                if(conState == ConState.Offline)
                                {
                                    result.State = ResultState.Critical;
                                    connVal.addValue("conState", ResultState.Critical);
                                    txt.AppendLine("----ERROR: State is " + conState.ToString());
                                    isErr = true;
                                }
                                else
                                {
                                    connVal.addValue("conState", ResultState.OK);
                                    txt.AppendLine("----OK: State is " + conState.ToString());
                                }
                                connVal.addValue("conStateStr", conState.ToString());

                                // Failed always counts as an error. Warning counts only under the
                                // warning threshold: with severity error (5) or critical (4), a
                                // Warning status is shown as OK.
                                if (conStatus == ConStatus.Failed || conStatus == ConStatus.Warning)
                                {
                                    if (severity != 6 && conStatus == ConStatus.Warning)
                                    {
                                        connVal.addValue("conStatus", ResultState.OK);
                                        txt.AppendLine("----OK: Status is " + conStatus.ToString());
                                    }
                                    else
                                    {
                                        result.State = ResultState.Critical;
                                        connVal.addValue("conStatus", ResultState.Critical);
                                        txt.AppendLine("----ERROR: Status is " + conStatus.ToString());
                                        isErr = true;
                                    }
                                }
                                else
                                {
                                    connVal.addValue("conStatus", ResultState.OK);
                                    txt.AppendLine("----OK: Status is " + conStatus.ToString());
                                }

                                // A unit counts as successful only if neither its state nor its
                                // status was an error.
                                if (!isErr)
                                {
                                    successCount++;
                                }


                                connVal.addValue("conStatusStr", conStatus.ToString());

                                connUnitValues.Add(connVal);
                                txt.AppendLine();
                            }


                            ResultValue conOVVal = null;

                            // As with sensors, a single failing unit makes the group and the
                            // result Critical.
                            if (successCount != connUnitValues.Count)
                            {
                                result.State = ResultState.Critical;
                                conOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                conOVVal = new ResultValue(ResultState.OK);
                            }

                            conOVVal.addValue("succCnt", successCount);
                            connUnitValues.ForEach(item => { conOVVal.addValue("items", item); });

                            result.addValue("conInf", conOVVal);
                        }
                    }
                    catch(Exception){}


                    // Appended here, so the sensor details follow the overall-status line and the
                    // connection-unit block in the message.
                    txt.AppendLine(sensorDetails.ToString());
                }
                catch (Exception ex)
                {
                    log4.Error("StorageWork,sensors", ex);
                    result.State = ResultState.Critical;
                    txt.AppendLine("--HP Storageworks sensors were not available");
                    result.addValue("snmpSensErr", new ResultValue(ResultState.Critical));
                }





                //EVENT INFO
                try
                {
                    txt.AppendLine("");
                    txt.AppendLine("Event-Information");
                    txt.AppendLine("---------------------------");

                    // Turned off for the event fetch, which is the last SNMP table read in this
                    // run; the event table is fetched once, without the retry loop used for the
                    // other tables.
                    snmp.RetryOnEmptyTableResult = false;

                    Lextm.SharpSnmpLib.Variable[,] events = snmp.getSNMPTable(address, EVENT_TABLE, community);

                    int eventCnt = events.GetLength(0);

                    int osEventErrorCnt = 0;

                    for (int i = 0; i < eventCnt; i++)
                    {
                        // The device may report event times in several text layouts, so they are
                        // tried in turn; a row that fits none throws and ends the whole event
                        // section.
                        string eventDate = events[i, EVENT_TIME_STRING - 1].Data.ToString().Trim();
                        DateTime parsedEventDate = DateTime.MinValue;
                        try
                        {
                            // The bracketed form with a -- separator is parsed exactly as day,
                            // month, year, then time.
                            if (eventDate.Contains("[") && eventDate.Contains("--"))
                            {
                                parsedEventDate = DateTime.ParseExact(eventDate, "[dd,MM,yyyy -- HH:mm:ss]", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (eventDate.Contains("[") && eventDate.Contains("]"))
                            {
                                // Other bracketed forms have the brackets removed and go through
                                // DateTime.Parse, which uses the current culture.
                                eventDate = eventDate.Replace("[","").Replace("]","");
                                parsedEventDate = DateTime.Parse(eventDate);
                            }
                            else
                            {
                                try
                                {
                                    // Day-first is tried before month-first, so a value whose
                                    // first two pairs are both 12 or below is read as day first.
                                    parsedEventDate = DateTime.ParseExact(eventDate, "ddMMyyyy HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (System.FormatException)
                                {
                                    try
                                    {
                                        parsedEventDate = DateTime.ParseExact(eventDate, "MMddyyyy HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    catch (System.FormatException)
                                    {
                                        //maybe another new format?
                                        parsedEventDate = DateTime.Parse(eventDate);
                                    }
                                }
                                

                            }
                        }
                        catch (FormatException ex)
                        {
                            // Logs the raw text and rethrows; the outer catch then marks events as
                            // unavailable with an Info value rather than failing the check.
                            log4.Error("Event Datetime Error: "+Environment.NewLine+eventDate+Environment.NewLine);
                            throw ex;
                        }


                        int eventSeverity = int.Parse(events[i, EVENT_SEVERITY - 1].Data.ToString());
                        string eventMesg = events[i, EVENT_MSG - 1].Data.ToString();

                        // Counts events newer than alertDuration hours whose severity is at or
                        // above the threshold. For example, with 24 hours and threshold 6, an
                        // Error (5) event 3 hours old is counted and makes the result Critical,
                        // while a Notify (7) event is ignored.
                        if (((DateTime.Now - parsedEventDate).TotalHours) < alertDuration && eventSeverity <= severity)
                        {
                            osEventErrorCnt++;
                            result.State = ResultState.Critical;

                            txt.AppendLine("--Event occured with severity '" + ((Severity)eventSeverity).ToString() + "', Message:" + eventMesg);

                            ResultValue eventVal = new ResultValue(ResultState.Critical);
                            eventVal.addValue("sev", ((Severity)eventSeverity).ToString());
                            eventVal.addValue("date", parsedEventDate.ToString());
                            eventVal.addValue("msg", eventMesg);

                            // One eventInfo value is added per matching event.
                            result.addValue("eventInfo", eventVal);
                        }

                    }

                    if (osEventErrorCnt == 0)
                    {
                        txt.AppendLine("No bad events occured in the last "+alertDuration+" hours.");
                        // The key name stays the same whatever alertDuration is; only the message
                        // text shows the actual hours.
                        result.addValue("noEvTwentyFour", new ResultValue(ResultState.OK));
                    }
                }
                catch (Exception ex)
                {
                    // Event failures are logged at debug level only and do not change the result
                    // state.
                    log4.Debug("StorageWork,events", ex);
                    txt.AppendLine("--HP Storageworks event info were not available");
                    result.addValue("snmpEventNa", new ResultValue(ResultState.Info));
                    
                }
            }

            // Set on every path, so even a failed reachability check returns its explanatory text.
            result.Message = txt.ToString();

            return result;
        }



    }

    /// <summary>
    /// 1: unknown
    /// 2: online
    /// 3: offline
    /// </summary>
    public enum ConState
    {
        Unknown = 1,
        Online = 2,
        Offline = 3
    }

    /// <summary>
    /// Connection-unit status codes. Failed is always an error, and Warning is an error only when
    /// the threshold is warning.
    /// </summary>
    public enum ConStatus
    {
        Unknown = 1,
        Unused = 2,
        OK = 3,
        Warning = 4,
        Failed = 5
    }

    /// <summary>
    /// different types of connection units
    /// </summary>
    public enum ConType
    {
        unknown = 1,
        other = 2,
        hub = 3,
        _switch = 4,
        gateway = 5,
        converter = 6,
        hba = 7,
        proxyAgent = 8,
        storageDevice = 9,
        host = 10,
        storageSubsystem = 11,
        module = 12,
        swdriver = 13,
        storageAccessDevice = 14,
        wdm = 15,
        ups = 16
    }
}
