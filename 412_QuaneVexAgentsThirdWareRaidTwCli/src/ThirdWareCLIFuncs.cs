/*
 * Checks the health of 3ware RAID controllers by running the tw_cli.exe command line tool and
 * scanning the Windows event log, and fills a Result with controller, unit and port states plus a
 * readable text report. getThirdWareCLIHealth first resolves the tool path. It then calls
 * getControllers to parse the controller list from "show", and fillUpControllerInfo to run
 * "/<name> show" for each selected controller and attach its units and ports. After that it reads
 * error and critical events from the last day and replaces the AEN codes in their text with names
 * from AEN_MESSAGE. The report builds up in the oldMessage field, which each call rebuilds, and is
 * copied to Result.Message at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.ThirdWareRaidTwCliAgent
{
    /// <summary>
    /// This class is supposed to hold the "worker-method" (if exists) of the Agent ThirdwareRaidTwCliAgent. Should 
    /// just be called from within the Agent class. This should keep the agent class clean for an easy overview.
    /// </summary>
    public class ThirdWareCLIFuncs
    {

        /// <summary>
        /// The logger is keyed to the agent type rather than to this class, so entries written here
        /// appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ThirdWareRaidTwCliAgent));

        /// <summary>
        /// Default install location, probed first. Whenever this file or the alternative exists,
        /// any path the user configured is ignored.
        /// </summary>
        private string UTILITYPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"3ware\CLI\tw_cli.exe");
        /// <summary>
        /// Second default location, used only when the file at UTILITYPATH is absent.
        /// </summary>
        private string UTILITYPATH_ALT = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"amcc\CLI\tw_cli.exe");

        private const string SOURCE_NAME = "3wareDrv";      //event eventsource in eventviewer
        private const string SOURCE_NAME_SEC = "3wDrv";      //event eventsource in eventviewer but with (ServerSite EventLog = max. 8 chars)

        /// <summary>
        /// Report text built during getThirdWareCLIHealth and copied to Result.Message at its end.
        /// It is instance state, so it lives on between calls on the same object.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();


        /// <summary>
        /// this is the main function of the Agent
        /// It is called by execute of ThirdWareRaidTwCliAgent
        /// </summary>
        /// <param name="cliPath">The path to the tw_cli.exe</param>
        /// <param name="usedController">The controller selected by the user</param>
        /// <param name="result">result</param>
        /// <returns>the result with filled values (containing everything we need to send or just an error message)</returns>
        public Result getThirdWareCLIHealth(string cliPath, string usedController, Result result)
        {
            // Recreated here so that a second call on the same instance does not append to the
            // previous run's report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("3ware Raid Overview");
            oldMessage.AppendLine("---------------------------------------------");
            #region Init

            try
            {
                // Path resolution order: the defaults win, and the user path is consulted only
                // when neither default file exists. If that user path exists, cliPath is left
                // unchanged and used as given.
                if (!File.Exists(UTILITYPATH) && !File.Exists(UTILITYPATH_ALT))
                {
                    // A null or empty user path with no default tool present sets Error. Because
                    // the main block below runs only on Success, the report then holds just the
                    // header and this line.
                    if (string.IsNullOrEmpty(cliPath))
                    {
                        oldMessage.AppendLine("---ERROR: Please specify the utilityPath for the 3Ware Command Line Interface (tw_cli.exe)");
                        result.addValue("cliPathMiss", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                    else if (!File.Exists(cliPath))
                    {
                        oldMessage.AppendLine("---ERROR: The specified path is not correct. Please include the full path (with .exe)");
                        result.addValue("wrongPath", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }

                }
                else
                {
                    if (File.Exists(UTILITYPATH))
                        cliPath = UTILITYPATH;
                    else
                        cliPath = UTILITYPATH_ALT;
                }
            }
            catch (Exception ex)
            {
                // Unexpected init failures are logged and add an "unknownInitErr" value, but
                // result.State is left as it was.
                log4.Error("ThirdWareCLI in funcs, init cli", ex);
                this.oldMessage.AppendLine("An unknown error occured during the initialisation of our 3ware cli check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            #endregion


            #region main

            // The CLI and event-log checks run only while the state is still Success, so either
            // path error above ends the method with the init message alone.
            if (result.State == ResultState.Success)
            {

                try
                {
                    //Get all Controllers
                    var controllers = new List<Controller>();
                    // getControllers logs and rethrows its exceptions. They land in the catch
                    // below, which skips the controller summary but still lets the separate
                    // event-log block run.
                    controllers = getControllers(cliPath);

                    //fill up every controller
                    controllers = fillUpControllerInfo(cliPath, usedController, controllers);

                    List<ResultValue> ctrlVals = new List<ResultValue>();
                    // Counts controllers with no failing unit or port. It is compared with the
                    // controller total after the loop.
                    int successCount = 0;
                    //interpret controller information
                    foreach (Controller ctrl in controllers)
                    {
                        // The label prints the controller's own name.
                        oldMessage.AppendLine("--Check on ctrl " + ctrl.Name);
                        oldMessage.AppendLine("-------Model: " + ctrl.Model);

                        var controllerState = new ResultValue(ResultState.Info);
                        controllerState.addValue("name", ctrl.Name);
                        controllerState.addValue("model", ctrl.Model);
                        // Set to true when any unit or port of this controller fails. A controller
                        // with no units, such as one skipped by usedController, keeps false and
                        // counts as a success.
                        bool hasController = false;
                        foreach (Unit unit in ctrl.Units)
                        {
                            ResultValue unitState = null;
                            // A unit is healthy only when its status is exactly "OK" or
                            // "VERIFYING" (case-sensitive). Any other text marks the unit, and the
                            // whole result, as Error.
                            if ((!unit.Status.Equals("OK")) && (!unit.Status.Equals("VERIFYING")))
                            {
                                hasController = true;
                                result.State = ResultState.Error;
                                unitState = new ResultValue(ResultState.Error);
                                oldMessage.AppendLine("---ERROR: Unit :" + unit.Nr + " Type: " + unit.Type1 + " Status: " + unit.Status);
                            }
                            else
                            {
                                unitState = new ResultValue(ResultState.Success);
                                oldMessage.AppendLine("---OK: Unit :" + unit.Nr + " Type: " + unit.Type1 + " Status: " + unit.Status);

                            }

                            unitState.addValue("nr", unit.Nr);
                            unitState.addValue("type", unit.Type1);
                            unitState.addValue("stateStr", unit.Status);
                            // Ports are nested under their unit's ResultValue. A failing port sets
                            // hasController and the result to Error, while the unit's own value
                            // can still be Success.
                            foreach (Ports port in unit.Ports)
                            {
                                ResultValue portState = null;
                                // Ports accept only "OK", which is stricter than the unit check
                                // above.
                                if (!port.Status.Equals("OK"))
                                {
                                    hasController = true;
                                    result.State = ResultState.Error;
                                    portState = new ResultValue(ResultState.Error);
                                    oldMessage.AppendLine("-------ERROR: Port: " + port.Port + " Status : " + port.Status);
                                }
                                else
                                {
                                    portState = new ResultValue(ResultState.Success);
                                    oldMessage.AppendLine("-------OK: Port: " + port.Port + " Status : " + port.Status);
                                }
                                portState.addValue("port", port.Port);
                                portState.addValue("statusStr", port.Status);
                                unitState.addValue("ports", portState);
                            }
                            controllerState.addValue("units", unitState);
                        }
                        if (hasController == false)
                        {
                            successCount++;
                        }
                        oldMessage.AppendLine();
                        ctrlVals.Add(controllerState);
                    }
                    // The summary is added only when at least one controller was found. With none,
                    // no "ctrlInfo" entry exists and this block leaves the state untouched.
                    if (ctrlVals.Count > 0)
                    {
                        ResultValue ctrlOVVal = null;
                        // Example: 3 controllers where one has a failing port gives successCount
                        // 2, which is not 3, so the overview value and the result become Error.
                        if (successCount != ctrlVals.Count)
                        {
                            result.State = ResultState.Error;
                            ctrlOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                            ctrlOVVal = new ResultValue(ResultState.Success);

                        ctrlOVVal.addValue("succCnt", successCount);
                        ctrlVals.ForEach(item => ctrlOVVal.addValue("items", item));
                        result.addValue("ctrlInfo", ctrlOVVal);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("3ware CLI funcs, in CLI execution", ex);
                    this.oldMessage.AppendLine("An unknown error occured during the execution of our 3ware CLI check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
                // The event-log section has its own try, so it still runs after the CLI section
                // has failed.
                try
                {
                    #region event log

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Event Overview");
                    oldMessage.AppendLine("----------------------------------------");

                    var events = new List<EventData>();
                    // The full source name is used if it is registered on this machine. Otherwise
                    // the short name is queried without checking it. Each lookup covers the last
                    // day only.
                    if (System.Diagnostics.EventLog.SourceExists(SOURCE_NAME))
                    {
                        events = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", SOURCE_NAME, TimeSpan.FromDays(1));
                    }
                    else
                    {
                        events = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", SOURCE_NAME_SEC, TimeSpan.FromDays(1));
                    }
                    // The System log is read only when the Application log returned no events. Any
                    // exception from this second lookup is swallowed, and events keeps the
                    // Application result.
                    try
                    {
                        if (events.Count == 0)
                        {
                            log4.Debug("Eventlog \"Application\" has no events, checking \"System\" now.");

                            if (System.Diagnostics.EventLog.SourceExists(SOURCE_NAME))
                            {
                                events = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("System", SOURCE_NAME, TimeSpan.FromDays(1));
                            }
                            else
                            {
                                events = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("System", SOURCE_NAME_SEC, TimeSpan.FromDays(1));
                            }
                        }

                    }
                    catch { }

                    StringBuilder eventString = new StringBuilder();
                    foreach (EventData e in events)
                    {
                        // Only Critical and Error levels are considered. Warnings and
                        // informational entries never reach the report.
                        if (e.EventLevel == (int)EventLevel.Critical || e.EventLevel == (int)EventLevel.Error)
                        {
                            string msg = e.FullMsg;
                            // An event counts only when its text contains "AEN" and none of the
                            // three excluded fragments. Every event that passes turns the whole
                            // result to Error.
                            if ((!msg.Contains("0x10D")) && (!msg.Contains("Failed sending request sense for AEN")) && (msg.Contains("AEN")) && (!msg.Contains("MODE_SENSE6")))
                            {
                                var val = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                // The timestamp is converted to local time and formatted with the
                                // current culture's default format.
                                val.addValue("date", e.EventWritten.ToLocalTime().ToString());
                                val.addValue("level", ((EventLevel)e.EventLevel).ToString());
                                // If code extraction or parsing throws, msg is reset to the
                                // unmodified event text, so the event is still reported.
                                try
                                {
                                    if (msg.Contains("AEN"))
                                    {
                                        // id is the text between "AEN" and the first colon in the
                                        // message. Example: "xx AEN 0x0002: yy" gives id "
                                        // 0x0002". If the first colon comes before "AEN", the
                                        // length is negative, Substring throws, and the catch
                                        // below applies.
                                        string id = msg.Substring(msg.IndexOf("AEN") + 3, (msg.IndexOf(":") - (msg.IndexOf("AEN") + 3)));
                                        // Continuing the example: Remove(0,3) drops the leading
                                        // space and "0x", leaving "0002", which is parsed as hex
                                        // to 2 (Degraded_unit). Replace then yields "xx AEN
                                        // Degraded_unit: yy". A number with no enum member stays
                                        // numeric in the text.
                                        msg = msg.Replace(id, " " + (AEN_MESSAGE)int.Parse(id.Remove(0, 3), System.Globalization.NumberStyles.AllowHexSpecifier));

                                    }

                                }
                                catch (Exception exc) { log4.Debug("3wareRaid aen parse error", exc); msg = e.FullMsg; }
                                val.addValue("msg", msg);
                                eventString.AppendLine("----Event occured from " + e.EventWritten.ToLocalTime().ToString() + " with level " + ((EventLevel)e.EventLevel).ToString());
                                eventString.AppendLine("---------Full msg:" + msg);
                                result.addValue("events", val);
                            }
                        }
                    }
                    // An empty builder means no event passed the filter, so a Success "noEvt"
                    // value is added instead.
                    if (eventString.ToString() == string.Empty)
                    {
                        result.addValue("noEvt", new ResultValue(ResultState.Success));
                        oldMessage.AppendLine("--No bad events found in the last 24 hours");
                    }
                    else
                    {
                        oldMessage.AppendLine(eventString.ToString());
                    }

                    #endregion

                }
                catch (Exception ex)
                {
                    // Event-log failures are logged and add an "unknownErr" value without changing
                    // result.State.
                    log4.Error("3ware CLI funcs, in eventlog execution", ex);
                    this.oldMessage.AppendLine("An unknown error occured during the execution of our 3ware CLI check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }

                #endregion
            }
            // The message is assigned on every path, including init failure, so the caller always
            // gets the text built so far.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Runs "/&lt;name&gt; show" for each selected controller and parses the output into units
        /// and ports. It mutates the given Controller objects and returns the same list. An empty
        /// usedController selects all controllers; otherwise only an exact, case-sensitive name
        /// match is queried.
        /// </summary>
        private List<Controller> fillUpControllerInfo(string path, string usedController, List<Controller> ctrls)
        {
            foreach (var ctrl in ctrls)
            {
                if (string.IsNullOrEmpty(usedController) || ctrl.Name.Equals(usedController))
                {
                    System.Diagnostics.Process p = new Process();
                    // For a controller named "c0", the arguments become "/c0  show".
                    ProcessStartInfo psi = new ProcessStartInfo(path, "/" + ctrl.Name + "  show");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.RedirectStandardOutput = true;
                    p.StartInfo = psi;
                    // Standard output is read to the end, which blocks until the tool closes its
                    // output. Standard error is not redirected.
                    p.Start();
                    var str = new StringReader(p.StandardOutput.ReadToEnd());
                    string line = string.Empty;
                    // Parsing is positional: rows before the port header line are unit rows and
                    // rows after it are port rows, so the order of the tables in the output
                    // matters.
                    bool hitPort = false;
                    while ((line = str.ReadLine()) != null)
                    {

                        // Skips the unit table header, identified by containing both "Unit" and
                        // "UnitType". Lines containing "--" are treated as separators and skipped
                        // as well.
                        if (!line.Contains("Unit") || !line.Contains("UnitType"))
                        {
                            if (!line.Contains("--"))
                            {
                                if (line.Contains("Port") && line.Contains("Status"))
                                {
                                    hitPort = true;
                                }
                                else if (!hitPort)
                                {
                                    string[] split = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                    // Unit row columns: token 0 is the unit number, 1 the type and
                                    // 2 the status. Rows with fewer than 3 tokens, such as blank
                                    // lines, are ignored. Example: "u0 RAID-1 OK ..." gives Nr
                                    // "u0", Type1 "RAID-1", Status "OK".
                                    if (split.Length >= 3)
                                    {
                                        Unit u = new Unit();
                                        u.Nr = split[0].Trim();
                                        u.Status = split[2].Trim();
                                        u.Type1 = split[1].Trim();
                                        ctrl.Units.Add(u);
                                    }
                                }
                                else
                                {
                                    string[] split = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                    Ports p1 = new Ports();
                                    // Port row columns: token 0 is the port, 1 the status, 2 the
                                    // unit number and 5 the serial. A row with fewer than 6 tokens
                                    // leaves every field null, so UnitNr matches no unit and the
                                    // port is dropped.
                                    if (split.Length >= 6)
                                    {
                                        p1.Port = split[0].Trim();
                                        p1.Serial = split[5].Trim();
                                        p1.Status = split[1].Trim();
                                        p1.UnitNr = split[2].Trim();
                                    }
                                    // The port is attached to every unit whose Nr equals the unit
                                    // column. A value naming no listed unit discards the port, so
                                    // it is never checked.
                                    foreach (Unit un in ctrl.Units)
                                    {
                                        if (un.Nr.Equals(p1.UnitNr))
                                        {
                                            un.Ports.Add(p1);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return ctrls;
        }

        /// <summary>
        /// Runs the tool with "show" and returns one Controller, with name and model, per data row.
        /// Empty output gives an empty list, and exceptions are logged and rethrown to the caller.
        /// </summary>
        public List<Controller> getControllers(string path)
        {
            string s = string.Empty;
            var list = new List<Controller>();
            try
            {
                log4.Debug("3ware tool Path: " + path);
                System.Diagnostics.Process p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo(path, "show");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                p.StartInfo = psi;
                p.Start();
                s = p.StandardOutput.ReadToEnd();
                log4.Debug("3ware status Text: " + s);
                // Empty output is only logged. The loop below then produces an empty list, which
                // getRemoteData reports as "No controllers found".
                if (string.IsNullOrEmpty(s))
                {
                    log4.Debug("Status Text is empty, on 2003 try to start the Sensorhub service as Dom-Admin");
                }

                var str = new StringReader(s);
                string line = string.Empty;
                while ((line = str.ReadLine()) != null)
                {
                    // Skips the header line, which contains both "Ctl" and "Model", and any
                    // separator line containing "--".
                    if (!line.Contains("Ctl") || !line.Contains("Model"))
                    {
                        if (!line.Contains("--"))
                        {
                            string[] split = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            var c = new Controller();
                            // A row needs at least 3 tokens. Token 0 becomes Name (for example
                            // "c0") and token 1 becomes Model. Name is later used to build the
                            // "/<Name> show" command.
                            if (split.Length > 2)
                            {
                                c.Name = split[0].Trim();
                                c.Model = split[1].Trim();
                                list.Add(c);
                                log4.Debug("added controller ");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("ThirdWareRaidTwCliAgent getControllers", ex);
                // Rethrown so that getThirdWareCLIHealth and getRemoteData report the failure
                // through their own catch blocks.
                throw ex;
            }
            return list;
        }

        /// <summary>
        /// Uses the same resolution order as the init block of getThirdWareCLIHealth, but reports
        /// problems by throwing. getRemoteData shows the exception message to the user and skips
        /// the controller query when the path stays empty.
        /// </summary>
        public string getUtilityPath(string path)
        {
            string realPath = string.Empty;
            if (!File.Exists(UTILITYPATH) && !File.Exists(UTILITYPATH_ALT))
            {
                if (string.IsNullOrEmpty(path))
                {
                    // Thrown only when neither default file exists and no path was configured.
                    throw new Exception("Please enter the path to the tw_cli.exe first");
                }
                else if (!File.Exists(path))
                {
                    // Thrown when the configured path does not point to an existing file. A folder
                    // path without the file name lands here.
                    throw new Exception("The path to the tw_cli.exe is not correct!");
                }
                else
                    realPath = path;
            }
            else
            {
                if (File.Exists(UTILITYPATH))
                    realPath = UTILITYPATH;
                else
                    realPath = UTILITYPATH_ALT;
            }
            return realPath;
        }
    }

    /// <summary>
    /// Names for the numeric codes parsed from event text. Casting a parsed value and calling
    /// ToString gives the member name, which replaces the code in the reported message.
    /// </summary>
    public enum AEN_MESSAGE
    {
        /// <summary>
        /// Zero is also default(AEN_MESSAGE), so a parsed code of 0 prints as queue_empty.
        /// </summary>
        queue_empty = 0x00,
        Controller_reset_occurred = 0x01,

        // Unit or disk degraded messages 
        Degraded_unit = 0x02,

        // Controller and unit error messages 
        Controller_error_occurred = 0x03,
        Rebuild_failed = 0x04,
        Rebuild_completed = 0x05,
        Incomplete_unit_detected = 0x06,
        Initialize_completed = 0x07,
        Unclean_shutdown_detected = 0x08,

        // Drive error messages 
        Drive_timeout_detected = 0x09,
        Drive_error_detected = 0x0A,

        // Rebuild/Verify failed messages 
        Rebuild_started = 0x0B,

        // Remove drive messages 
        Initialize_started = 0x0C,
        Unit_deleted = 0x0D,
        Initialize_failed = 0x0E,
        SMART_threshold_exceeded = 0x0F,

        // Power supply messages 
        Power_supply_reported_AC_under_range = 0x10,
        Power_supply_reported_DC_out_of_range = 0x11,
        Power_supply_reported_a_malfunction = 0x12,
        Power_supply_predicted_malfunction = 0x13,

        // ACPI event and failure messages 
        Battery_charge_below_threshold = 0x14,
        Fan_speed_below_threshold = 0x15,
        Temperature_sensor_above_threshold = 0x16,
        Power_supply_removed = 0x17,

        // Inserted messages 
        Power_supply_inserted = 0x18,
        Drive_removed = 0x19,
        Drive_inserted = 0x1A,

        // Enclosure management messages 
        Drive_bay_cover_door_was_opened = 0x1B,
        Drive_bay_cover_door_was_closed = 0x1C,
        Product_case_was_opened = 0x1D,

        // Device availability messages 
        Unit_inoperable = 0x1E,
        Unit_operational = 0x1F,
        Prepare_for_shutdown_power_off = 0x20,

        Downgrade_UDMA_mode = 0x21,

        Upgrade_UDMA_mode = 0x22,
        Sector_repair_completed = 0x23,

        Buffer_integrity_test_failed = 0x24,
        Cache_flush_failed_some_data_lost = 0x25,
        Drive_ECC_error_reported = 0x26,

        // DCB messages 
        DCB_checksum_error_detected = 0x27,
        DCB_version_unsupported = 0x28,

        Verify_started = 0x29,
        Verify_failed = 0x2A,
        Verify_completed = 0x2B,
        Source_drive_ECC_error_overwritten = 0x2C,
        Source_drive_error_occurred = 0x2D,
        Replacement_drive_capacity_too_small = 0x2E,
        Verify_not_started_unit_never_initialized = 0x2F,

        Drive_not_supported = 0x30,

        Synchronize_host_or_controller_time = 0x31,
        Spare_capacity_too_small_for_some_units = 0x32,
        Migration_started = 0x33,
        Migration_failed = 0x34,
        Migration_completed = 0x35,
        Verify_fixed_data_or_parity_mismatch = 0x36,
        SODIMM_not_compatible = 0x37,
        SODIMM_not_detected = 0x38,
        Buffer_ECC_error_corrected = 0x39,
        Drive_power_on_reset_detected = 0x3A,
        Rebuild_paused = 0x3B,
        Initialize_paused = 0x3C,
        Verify_paused = 0x3D,
        Migration_paused = 0x3E,
        Flash_file_system_error_detected = 0x3F,
        Flash_file_system_repaired = 0x40,
        Unit_number_assignments_lost = 0x41,
        Primary_DCB_read_error_occurred = 0x42,
        Backup_DCB_read_error_detected = 0x43,
        Battery_voltage_is_normal = 0x44,
        Battery_voltage_is_low = 0x45,
        Battery_voltage_is_high = 0x46,
        Battery_voltage_is_too_low = 0x47,
        Battery_voltage_is_too_high = 0x48,
        Battery_temperature_is_normal = 0x49,
        Battery_temperature_is_low = 0x4A,
        Battery_temperature_is_high = 0x4B,
        Battery_temperature_is_too_low = 0x4C,
        Battery_temperature_is_too_high = 0x4D,
        Battery_capacity_test_started = 0x4E,
        Cache_synchronization_skipped = 0x4F,
        Battery_capacity_test_completed = 0x50,
        Battery_health_check_started = 0x51,
        Battery_health_check_completed = 0x52,
        Battery_capacity_test_is_overdue = 0x53,
        Charge_termination_voltage_is_at_high_level = 0x54,
        Battery_charging_started = 0x55,
        Battery_charging_completed = 0x56,
        Battery_charging_fault = 0x57,
        Battery_capacity_is_below_warning_level = 0x58,

        Battery_capacity_is_below_error_level = 0x59,

        Battery_is_present = 0x5A,
        Battery_is_not_present = 0x5B,
        Battery_is_weak = 0x5C,
        Battery_health_check_failed = 0x5D,
        Cache_synchronization_completed = 0x5E,
        Cache_synchronization_failed_some_data_lost = 0x5F,
        Redundancy_level_decreased = 0x60,
        Redundancy_level_increased = 0x61,
        NVRAM_data_preserved_over_power_fail = 0x62,
        NVRAM_data_not_preserved_over_power_fail = 0x63,
        Drive_Write_Fault = 0x64,
        /// <summary>
        /// No members exist from 0x65 to 0xF6, so codes in that range keep their numeric form after
        /// the cast.
        /// </summary>
        Bad_cache_metadata_checksum = 0xF7,
        Bad_cache_metadata_signature = 0xF8,
        Cache_metadata_restore_failed = 0xF9,
        BBU_not_found_after_power_fail = 0xFA,
        BBU_and_HBA_state_out_of_sync = 0xFB,
        Recovered_or_finished_array_membership_update = 0xFC,
        Handler_lockup = 0xFD,
        Retrying_PCI_transfer = 0xFE,
        queue_is_full = 0xFF,
        /// <summary>
        /// The hex digits "100" parse to 256 and map here. This is the highest value before the
        /// error-status group.
        /// </summary>
        Error_occurred_during_device_discovery = 0x100,



        #region Error statuses

        //Degrade errors
        Double_degrade = 0x120,
        /// <summary>
        /// The error-status group starts at 0x120. These codes go through the same hex parse and
        /// name replacement as the ones above.
        /// </summary>
        Drive_not_degraded = 0x121,
        Reconstruct_error = 0x122,
        Replace_not_accepted = 0x123,
        Drive_capacity_too_small = 0x124,
        Sector_count_not_allowed = 0x125,
        No_spares_left = 0x126,
        /// <summary>
        /// Names ending in _ALT appear with that suffix in the rewritten event text, because
        /// ToString prints member names as written.
        /// </summary>
        Reconstruct_Error_ALT = 0x127,
        Unit_offline = 0x128,
        Cannot_update_status_to_DCB = 0x129,
        Invalid_configuration_for_split = 0x12A,
        Invalid_configuration_for_join = 0x12B,
        No_migration_recovery = 0x12C,
        No_SATA_spares = 0x12D,
        No_SAS_spares = 0x12E,
        Mixed_SAS_SATA_not_allowed_in_same_unit = 0x12F,

        /// <summary>
        /// Drive, bus and firmware error codes start here at 0x200, and the values run continuously
        /// up to 0x24F.
        /// </summary>
        Drive_CRC_error = 0x200,
        Internal_bus_CRC_error = 0x201,
        Drive_ECC_Medium_error = 0x202,
        Drive_TFR_readback_error = 0x203,
        Drive_timeout = 0x204,
        Drive_power_on_reset = 0x205,
        ADP_level_2_error = 0x206,
        Drive_soft_reset_failed = 0x207,
        Drive_not_ready = 0x208,
        Unclassified_drive_error = 0x209,
        Drive_aborted_command = 0x20A,
        Drive_not_ready_require_Spinup = 0x20B,
        Port_link_error_detected = 0x20C,
        Port_internal_error_detected = 0x20D,
        Internal_Bus_CRC_error_ALT = 0x20E,
        PCI_bus_abort_error = 0x20F,

        PCI_bus_parity_error = 0x210,
        Port_handler_error = 0x211,
        Token_interrupt_count_error = 0x212,
        PCI_bus_timeout = 0x213,
        Buffer_ECC_Error_Corrected_ALT = 0x214,
        Buffer_ECC_error_not_corrected = 0x215,
        Xop_pool_parity_error = 0x216,
        Unsupported_command_during_flash_recovery = 0x217,
        Next_image_buffer_expected = 0x218,
        Binary_image_architecture_ID_incompatible = 0x219,
        Binary_image_no_signature_detected = 0x21A,
        Binary_image_checksum_error_detected = 0x21B,
        Binary_image_buffer_overflow_detected = 0x21C,
        Binary_image_SRL_incompatible = 0x21D,
        I2C_device_not_detected = 0x21E,
        I2C_transaction_aborted = 0x21F,
        SODIMM_parameter_s_incompatible_using_defaults = 0x220,
        SODIMM_unsupported = 0x221,
        I2C_clock_is_held_low_transfer_aborted = 0x222,
        I2C_data_is_held_low_transfer_aborted = 0x223,
        I2C_slave_device_NACKed_the_transfer = 0x224,
        I2C_buffer_in_sufficient = 0x225,
        SPI_transfer_status_error = 0x226,
        I2C_interface_is_active = 0x227,

        Lost_arbitration = 0x228,
        I2C_transfer_error = 0x229,
        Unit_descriptor_size_invalid = 0x22A,
        Unit_descriptor_size_exceeds_data_buffer = 0x22B,
        Invalid_value_in_unit_descriptor = 0x22C,
        Inadequate_disk_space_to_support_descriptor = 0x22D,
        Unable_to_create_data_channel_for_this_unit_descriptor = 0x22E,
        Unit_descriptor_specifies_a_drive_already_in_use = 0x22F,
        Unable_to_write_configuration_to_all_disks = 0x230,
        Unit_descriptor_version_not_supported = 0x231,
        Invalid_subunit_for_RAID_0_or_5 = 0x232,
        Too_many_unit_descriptorsMRR = 0x233,
        Invalid_configuration_in_unit_descriptor = 0x234,
        Invalid_LBA_offset_in_unit_descriptor = 0x235,
        Invalid_stripelet_size_in_unit_descriptor = 0x236,
        JBOD_unit_is_not_allowed = 0x237,
        Operation_not_allowed_retained_cache_data = 0x238,
        Exceeded_maximum_number_of_active_drives = 0x239,
        Maximum_number_of_units_reached = 0x23A,
        Smart_threshold_exceeded_ALT = 0x23B,
        Unit_not_in_NORMAL_state = 0x23C,
        Invalid_drive_members = 0x23D,
        Converted_unit_not_supported = 0x23E,
        ResponseIU_status_code_EC_STATUS_BUSY = 0x23F,
        ResponseIU_status_code_EC_STATUS_QUEUE_FULL = 0x240,

        ResponseIU_status_code_EC_STATUS_UNEXPECTED = 0x241,
        IO_Hold_Error = 0x242,
        No_Sense_Info_EC_SK_NO_SENSE_INFO = 0x243,
        Recovered_Error_EC_SK_RECOVERED_ERROR = 0x244,
        Hardware_Error_EC_SK_HARDWARE_ERROR = 0x245,
        Hardware_ECC_Error_EC_SK_HARDWARE_ECC = 0x246,
        Illegal_Req_EC_SK_ILLEGAL_REQ = 0x247,
        Unit_Attention_EC_SK_UNIT_ATTENTION = 0x248,
        Unit_Attention_Reset_EC_SK_UNIT_ATTENTION = 0x249,
        Aborted_Cmd_EC_SK_ABORTED_CMD = 0x24A,
        Sense_Keys_Unexpected_EC_SK_UNEXPECTED = 0x24B,
        Unit_Attention_Mode_Page_Changed_EC_SK_UNIT_ATTENTION = 0x24C,
        Current_command_Write_Fault = 0x24D,
        Deferred_Drive_Write_Fault = 0x24E,
        /// <summary>
        /// Last member. Parsed codes above 0x24F have no name and stay numeric in the report.
        /// </summary>
        Lba_Out_Of_Range = 0x24F,

        #endregion

    }
}
