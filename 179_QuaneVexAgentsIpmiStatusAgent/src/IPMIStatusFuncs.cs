/*
 * Reads a server's management controller through the bundled ipmiutil executable and turns its
 * pipe-separated text output into a Result, with both structured values and a readable message.
 * getIPMIResultsV2 runs three stages in order: "health -c", then "sensor -c" (optionally through
 * an SDR cache file in the temp folder), then optionally "sel -e -c". Each later stage runs only
 * while result.State is still Ok. Every tool call goes through getIPMIResponse, which reads the
 * usedTool and drvType fields, so the public entry points overwrite those fields first. The
 * OK_VALUES lists and ignoreCases decide what counts as a problem, and discovery and getSensorDict
 * reuse the same runner and parsers.
 */
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.IpmiStatusAgent
{
    /// <summary>
    /// Instances carry state between calls: usedTool and drvType are overwritten by each public
    /// entry point, and deleteSDRCache turns false after the first successful cache deletion. A
    /// single instance therefore rebuilds an existing SDR cache file once and reuses it on later
    /// calls.
    /// </summary>
    public class IPMIStatusFuncs
    {     

        /// <summary>
        /// Resolved against the application base directory, so the tool must sit in an "ipmi"
        /// subfolder next to the running assembly.
        /// </summary>
        private string IPMI_TOOL_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipmi\\ipmiutil.exe");
        /// <summary>
        /// Chosen by getIPMIResponse only when usedTool is "legacy" and this file exists; otherwise
        /// the path above is used.
        /// </summary>
        private string IPMI_TOOL_PATH_LEGACY = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipmi\\legacy\\ipmiutil.exe");

        /// <summary>
        /// isHealthDataError treats a health value as OK when it contains any of these entries as a
        /// case-sensitive substring, so "powered on" passes through "on".
        /// </summary>
        private List<string> OK_VALUES_CHASSIS = new List<string>() { "stay_off", "inactive", "on", "false", "allowed, button enabled", "working","OK" };
        /// <summary>
        /// isSensorDataError uses the same case-sensitive substring test against the sensor status
        /// value; the repeated entries only add extra loop passes.
        /// </summary>
        private List<string> OK_VALUES_SENSORS = new List<string>() { "LanLeashLost", "Enabled","Absent","Init", "ProcPresent","OK","Redundant","Unused","Present","Unknown","NotAvailable","Ready","Asserted","Disabled","Working","Sleeping","On","Activated","ProcPresent","TermPresent","Un-configured","NoRaid","HotSpare","AllLogDisab","MemLogDisab","TypLogDisab","LogCleared","AllLogDisab","Low","Normal","na","DiscreteUnit","Transition to Running" };
        /// <summary>
        /// Chassis detail keys listed here get no element and no evaluation at all, so they never
        /// raise or lower the health state.
        /// </summary>
        private List<string> IGNORE_KEYS_CHASSIS = new List<string>() { "Chan 1 AuthTypes","Chan 1 Status","BMC LAN Channels","Power On Hours","pwr_restore_policy" };
        /// <summary>
        /// Folder in which the SDR cache files named "&lt;ip&gt;.sdr" are written and read with the
        /// tool's -d and -j options.
        /// </summary>
        private readonly string SDR_DUMP = Path.GetTempPath();
        /// <summary>
        /// Logger named after the IpmiStatusAgent type, so these messages appear under that agent's
        /// category.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(IpmiStatusAgent));

        // ipmiutil tool to use. Allows "latest" or "legacy"
        private string usedTool = "latest";
        /// <summary>
        /// Text the tool prints after writing an SDR dump; a missing match is only logged and does
        /// not stop the sensor read that follows.
        /// </summary>
        private const string SUCCESS_MSG = "completed successfully";
        /// <summary>
        /// "auto" means getIPMIResponse adds no -F argument; any other value is passed quoted as
        /// the driver type.
        /// </summary>
        private string drvType = "auto";
        /// <summary>
        /// Starts true so the first cached run on this instance deletes a leftover dump and writes
        /// a fresh one; it is set false only after File.Delete succeeds.
        /// </summary>
        private bool deleteSDRCache = true;
        /// <summary>
        /// Set by getSensorDict when any sensor Type contains "OEM("; nothing in this class resets
        /// it.
        /// </summary>
        private bool containsOEMSensors = false;

        /// <summary>
        /// Callers fill this before evaluation; it switches per-server exemptions on in the health
        /// loop, in isSensorDataError and in the fan absence checks.
        /// </summary>
        public List<IgnoreCases> ignoreCases = new List<IgnoreCases>();


        /// <summary>
        /// Same check with alertInitError off, so sensors in "Init" state are judged only against
        /// OK_VALUES_SENSORS.
        /// </summary>
        public Result getIPMIResultsV2(string ip, string username, string password, bool highDetail, string measurementType, string drvType, string ignoreSensors, bool ignoreWarnings, bool noCacheFile,
            bool ignoreChassisInHealth, string ipmiSelSeverity, string ipmitool, Result result)
        {
            return getIPMIResultsV2(ip, username, password, highDetail, measurementType, drvType, ignoreSensors, ignoreWarnings, noCacheFile, ignoreChassisInHealth, ipmiSelSeverity, ipmitool, false, result);
        }

        /// <summary>
        /// Gets the important ipmi values for the server components (Requires root/SYSTEM rights!)
        /// </summary>
        /// <param name="ipmitool">Supported: latest and legacy. Legacy is only used if it exists, otherwise latest is used</param>
        /// <returns></returns>
        public Result getIPMIResultsV2(string ip, string username, string password, bool highDetail, string measurementType, string drvType, string ignoreSensors, bool ignoreWarnings, bool noCacheFile,
            bool ignoreChassisInHealth, string ipmiSelSeverity, string ipmitool, bool alertInitError, Result result)
        {
            // Entries can name a sensor as "InternalId|,|SensorName" or by plain name, matching
            // the key format built in getSensorDict.
            List<string> sensorsToIgnore = OCCRemoteListParser.parseRemoteList(ignoreSensors);
            this.usedTool = ipmitool;
            bool ignoreCh = false;

            // Naming any of these three sensors in the ignore list also stops chassis_intrusion
            // from raising health problems; it is then reported as Info.
            if (sensorsToIgnore.Contains("Physical Scrty") || sensorsToIgnore.Contains("Housing Open") || sensorsToIgnore.Contains("Housing open"))
            {
                ignoreCh = true;
                log4.Debug("Ignoring chassis state");
            }

            // Stored in the field because getIPMIResponse reads it; it stays in effect for later
            // calls on this instance, including discovery.
            this.drvType = drvType;
            bool chassisInfoInactive = false;
            bool healthProbs = false;
            bool sensorProbs = false;

            // Only filled when the caller passes no MeasurementValues; "Temperature" selects
            // Celsius, and every other measurementType, "Fan" included, gets Volt.
            if(result.MeasurementValues == null)
            {
                switch (measurementType)
                {
                    case "Temperature":
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Temperatur_Grad_Celsius);
                        break;
                    case "Voltage":
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Volt);
                        break;
                    case "Fan":
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Volt);
                        break;
                    default:
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Volt);
                        break;
                }
            }

            // Collects the readable report that is assigned to result.Message once all stages have
            // finished.
            StringBuilder sb = new StringBuilder();

            #region Kill idle ipmi processes

            // Reports whether any ipmiutil process was killed, so the user can be told to restart
            // the service with administrator rights.
            bool killedIpmi;
            try
            {
                killedIpmi = false;

                try
                {
                    // Four processes are treated as normal when SDR caching is on, so only a fifth
                    // one triggers the cleanup. Reading MainModule can throw for processes the
                    // service cannot inspect; the empty catch then ends the loop for every
                    // remaining process.
                    var processes = Process.GetProcessesByName("ipmiutil");
                    if (processes.Length > 4)
                    {
                        //ipmi tool has an error which causes idle ipmi processes. Therefore normally we get 4 processes (if sdr caching is enabled)
                        foreach (var process in processes)
                        {
                            // The second path check also requires the process to have started
                            // more than 10 minutes ago.
                            if (process.MainModule.FileName.Contains("QuaneVex") || (process.MainModule.FileName.Contains("Teltanex IT Solutions GmbH") && process.StartTime <= DateTime.Now.AddMinutes(-10)))
                            {
                                // Set before Kill, so a kill that throws still produces the info
                                // message below.
                                killedIpmi = true;
                                process.Kill();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (killedIpmi)
                {
                    sb.AppendLine("---INFO: We detected idle ipmi processes. This can happen due to rights problems. Please restart the Sensorhub service with administrator rights! If this does not solve this issue contact us. ");
                    // Adds an Info value only; result.State is not changed by this notice.
                    result.addValue("idleIpmi", new ResultValue(ResultState.Info));
                }

                #endregion Kill idle ipmi processes

                sb.AppendLine("IPMI Health Data");
                sb.AppendLine("----------------------------------");

                // Stays an empty instance unless the health output is parsed below, which happens
                // only when no tool error text was found.
                IPMIHealthData healthInf = new IPMIHealthData();
                //read ipmi health information
                var healthInfo = getIPMIResponse(ip, username, password, "health -c");

                // One retry after 30 seconds when the BMC did not answer. Each call can wait up to
                // 30 seconds, so the worst case is about 30 + 30 + 30 = 90 seconds before this
                // stage gives up.
                if (healthInfo.Contains("ipmilan receive from BMC failed"))
                {
                    Thread.Sleep(30000);
                    healthInfo = getIPMIResponse(ip, username, password, "health -c");
                    log4.Debug("result second try..:" + healthInfo);
                }

                // These checks are independent; several can match the same output, and each one
                // sets Warning and adds its own key.
                if (healthInfo.Contains("ipmilan receive from BMC failed"))
                {
                    result.State = ResultState.Warning;
                    sb.AppendLine("No information was available via IPMI, but IPMI driver was found. Please make sure that IPMI is actived on the BMC. If you entered an remote Host please make sure that IPMI is supported and activated and the firewall allows ipmi packets");
                    result.addValue("noIpmiRem", new ResultValue(ResultState.Warning));
                }

                if ((healthInfo.Contains("Cannot open an IPMI driver")) || (healthInfo.Contains("ipmiutil health, cannot open IPMI driver")))
                {
                    result.State = ResultState.Warning;
                    sb.AppendLine("No information was available via IPMI, no driver was found! Please make sure that the IPMI driver is installed and activated.");
                    result.addValue("noIpmiDrv", new ResultValue(ResultState.Warning));
                }

                if (healthInfo.Contains("Invalid user name"))
                {
                    result.State = ResultState.Warning;
                    sb.AppendLine("No information was available via IPMI, invalid username. Please check the username or remove this username");
                    result.addValue("invalidUserErr", new ResultValue(ResultState.Warning));
                }

                // A Warning set by any error check above, or a state that was not Ok on entry,
                // skips health parsing; it also skips the whole sensor stage later.
                if (result.State == ResultState.Ok)
                {
                    ResultValue overview = new ResultValue(ResultState.Info);
                    healthInf = parseHealthDataFromRawResult(healthInfo);

                    // StatusInformation is filled only from pipe lines outside the chassis block.
                    // When it is empty, nothing about health is reported, not even the chassis
                    // status.
                    if (healthInf.StatusInformation.Count > 0)
                    {
                        // Substring test: any chassis status containing "on" counts as OK.
                        // Otherwise ignoreChassisInHealth decides between a Warning that marks
                        // health problems and a plain Info.
                        if (!healthInf.ChassisStatus.Status.Contains("on"))
                        {
                            if (!ignoreChassisInHealth)
                            {
                                overview.addValue("chassState", ResultState.Warning);
                                healthProbs = true;
                                sb.AppendLine("Chassis Status is BAD: " + healthInf.ChassisStatus.Status);
                            }
                            else
                            {
                                overview.addValue("chassState", ResultState.Info);
                                sb.AppendLine("Chassis Status is INFO: " + healthInf.ChassisStatus.Status);
                            }
                        }
                        else
                        {
                            overview.addValue("chassState", ResultState.Ok);
                            if (highDetail) sb.AppendLine("Chassis Status is OK (RAW:" + healthInf.ChassisStatus.Status + ")");
                        }

                        // The raw chassis status text is stored whatever the evaluation above
                        // decided.
                        overview.addValue("chassStateStr", healthInf.ChassisStatus.Status);

                        foreach (KeyValuePair<string, string> data in healthInf.ChassisStatus.DetailedStatus)
                        {
                            ResultValue resultValue = new ResultValue(ResultState.Info);
                            // Keys containing "last_power_event" or listed in IGNORE_KEYS_CHASSIS
                            // are dropped entirely, with no element added for them.
                            if (!data.Key.Contains("last_power_event") && !IGNORE_KEYS_CHASSIS.Contains(data.Key))
                            {
                                if (data.Key == "chassis_intrusion" && data.Value == "inactive")
                                {
                                   // Remembered for the sensor stage, where it is passed to
                                   // isSensorDataError as the chassis intrusion flag.
                                   chassisInfoInactive = true;
                                }

                                log4.Debug("ignoreCases contains  MiniServer " + ignoreCases.Contains(IgnoreCases.WortmannMiniServerG2));

                                // For either of these two ignore cases, cooling_fan_fault is
                                // skipped before any element is built; the fan absence checks
                                // further down evaluate those fans instead.
                                if ((ignoreCases.Contains(IgnoreCases.WortmannMiniServerG2) || ignoreCases.Contains(IgnoreCases.ASUSServer)) && data.Key == "cooling_fan_fault")
                                {
                                    continue;
                                }

                                // Every detail except chassis_intrusion is judged with
                                // isHealthDataError. front_panel_lockout is always reported as
                                // Info and never sets healthProbs.
                                if (data.Key != "chassis_intrusion")
                                {
                                    if (isHealthDataError(data.Value))
                                    {
                                        log4.Debug("key:" + data.Key + "||" + data.Value);
                                        log4.Debug("bool: " + IGNORE_KEYS_CHASSIS.Contains(data.Key));

                                        if (data.Key == "front_panel_lockout")
                                        {
                                            sb.AppendLine(data.Key + " Status is INFO: " + data.Value);
                                            resultValue.addValue("elState", ResultState.Info);
                                        }
                                        else
                                        {
                                            sb.AppendLine(data.Key + " Status is BAD: " + data.Value);
                                            healthProbs = true;
                                            resultValue.addValue("elState", ResultState.Warning);
                                        }
                                    }
                                    else
                                    {
                                        if (data.Key == "front_panel_lockout")
                                        {
                                            resultValue.addValue("elState", ResultState.Info);

                                            if (highDetail)
                                            {
                                                sb.AppendLine(data.Key + " Status is INFO (RAW: " + data.Value + ")");
                                            }
                                        }
                                        else
                                        {
                                            resultValue.addValue("elState", ResultState.Ok);
                                            if (highDetail) sb.AppendLine(data.Key + " Status is OK (RAW: " + data.Value + ")");
                                        }
                                    }
                                }
                                else
                                {

                                    // chassis_intrusion is evaluated only when the ignore list did
                                    // not name an intrusion sensor; otherwise it is kept as an
                                    // Info element.
                                    if (!ignoreCh)
                                    {
                                        if (isHealthDataError(data.Value))
                                        {
                                            healthProbs = true;
                                            log4.Debug("Chassis 1");
                                            log4.Debug("key:" + data.Key + "||" + data.Value);
                                            log4.Debug("bool: " + IGNORE_KEYS_CHASSIS.Contains(data.Key));
                                            sb.AppendLine(data.Key + " Status is BAD: " + data.Value);
                                            resultValue.addValue("elState", ResultState.Warning);
                                        }
                                        else
                                        {
                                            log4.Debug("Chassis 2");
                                            resultValue.addValue("elState", ResultState.Ok);
                                            log4.Debug("key:" + data.Key + "||" + data.Value);
                                            log4.Debug("bool: " + IGNORE_KEYS_CHASSIS.Contains(data.Key));
                                            if (highDetail) sb.AppendLine(data.Key + " Status is OK (RAW: " + data.Value + ")");
                                        }
                                    }
                                    else
                                    {
                                        log4.Debug("Chassis 3");
                                        resultValue.addValue("elState", ResultState.Info);
                                        log4.Debug("key:" + data.Key + "||" + data.Value);
                                        log4.Debug("bool: " + IGNORE_KEYS_CHASSIS.Contains(data.Key));
                                        if (highDetail) sb.AppendLine(data.Key + " Status is INFO (RAW: " + data.Value + ")");
                                    }
                                }

                                // Every evaluated detail ends up as an element carrying its name,
                                // its raw value and the elState chosen above.
                                resultValue.addValue("elStateStr", data.Value);
                                resultValue.addValue("elName", data.Key);

                                overview.addValue("elements", resultValue);
                            }
                        }

                        // Three outcomes. Problems add the overview with Warning. No problems at
                        // low detail add only "noHProbs". No problems at high detail add the
                        // overview with Ok. result.State stays Ok here, so the sensor stage still
                        // runs, and the final check turns sensorProbs into Warning.
                        if (healthProbs)
                        {
                            overview.addValue("summaryState", ResultState.Warning);
                            result.addValue("overviewDetail", overview);
                            sensorProbs = true;
                        }
                        else if (!highDetail)
                        {
                            sb.AppendLine("No problems found!");
                            result.addValue("noHProbs", new ResultValue(ResultState.Ok));
                        }
                        else
                        {
                            overview.addValue("summaryState", ResultState.Ok);
                            result.addValue("overviewDetail", overview);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the health stage, including a parse failure, sets Warning,
                // which also skips the sensor and SEL stages.
                log4.Error("IpmiStatusAgent funcsV2, getIPMIResponse call", ex);
                result.State = ResultState.Warning;
                sb.AppendLine("Could not read results from ipmi tool (health test), Please contact support under support@vendor.example");
                result.addValue("unknownHErr", new ResultValue(ResultState.Warning));
            }


            // Health problems found above leave result.State at Ok, so sensors are still read;
            // only tool or parse failures stop here.
            if (result.State == ResultState.Ok)
            {
                IPMISensorHealth sensorInfos = new IPMISensorHealth();

                try
                {
                    sb.AppendLine("");
                    sb.AppendLine("IPMI Sensor Data");
                    sb.AppendLine("----------------------------------");

                    // One cache file per target address string in the temp folder, shared by every
                    // instance that polls the same address.
                    string dumpFile = Path.Combine(SDR_DUMP, ip.ToString() + ".sdr");
                    string sensorInfo = string.Empty;

                    if (!noCacheFile)
                    {
                        // Deletes a stale dump once per instance; a failed delete keeps
                        // deleteSDRCache true, so the next call tries again.
                        if (File.Exists(dumpFile) && deleteSDRCache)
                        {
                            try
                            {
                                File.Delete(dumpFile);
                                deleteSDRCache = false;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // "-d" writes the SDR dump. When the file exists from an earlier call, the
                        // dump is skipped and the cached records are reused.
                        if (!File.Exists(dumpFile))
                        {
                            sensorInfo = getIPMIResponse(ip, username, password, "sensor -c -d \"" + dumpFile + "\"");

                            if (!sensorInfo.Contains(SUCCESS_MSG))
                            {
                                log4.Debug("IPMI, dump failed.." + sensorInfo);
                            }
                        }

                        // Sensor values are always read with "-j" against the dump file, even when
                        // writing the dump failed; a bad or missing dump then usually shows up as
                        // zero parsed sensors.
                        sensorInfo = getIPMIResponse(ip, username, password, "sensor -c -j \"" + dumpFile + "\"");
                    }
                    else
                    {
                        // Uncached path: the tool reads the SDR records itself on every call. A
                        // failure here is only logged, and the empty output parses to zero
                        // sensors.
                        try
                        {
                            sensorInfo = getIPMIResponse(ip, username, password, "sensor -c");
                        }
                        catch (Exception)
                        {
                            log4.Debug("IPMI without caching data failed! " + sensorInfo);
                        }
                    }

                    sensorInfos = parseSensorDataFromRawResult(sensorInfo);

                    // Becomes true when either of the two named sensors reports "BelowCrit"; the
                    // sensors are then read once more after a 30 second pause and the first
                    // reading is discarded.
                    bool cpuMTT = false;

                    try
                    {
                        // Guarded by its own empty catch, so an odd sensor entry only skips the
                        // BelowCrit check and the first reading is kept.
                        foreach (IPMISensor sensor in sensorInfos.IpmiSensors)
                        {
                            if (sensor.SensorName == "P1 MTT" || sensor.SensorName == "P2 MTT")
                            {
                                log4.Debug("p1/2 MTT value is: " + sensor.DetailedStatus.Value);

                                if (sensor.DetailedStatus.Value == "BelowCrit")
                                {
                                    cpuMTT = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (cpuMTT)
                    {
                        Thread.Sleep(30000);

                        // Repeats the read with the same cache rules but without the deletion
                        // step, so the dump written moments earlier is reused.
                        if (!noCacheFile)
                        {
                            if (!File.Exists(dumpFile))
                            {
                                sensorInfo = getIPMIResponse(ip, username, password, "sensor -c -d \"" + dumpFile + "\"");

                                if (!sensorInfo.Contains(SUCCESS_MSG))
                                {
                                    log4.Debug("IPMI, dump failed.." + sensorInfo);
                                }
                            }

                            sensorInfo = getIPMIResponse(ip, username, password, "sensor -c -j \"" + dumpFile + "\"");
                        }
                        else
                        {
                            try
                            {
                                sensorInfo = getIPMIResponse(ip, username, password, "sensor -c");
                            }
                            catch (Exception)
                            {
                                log4.Debug("IPMI without caching data failed! (restart) " + sensorInfo);
                            }
                        }

                        // Replaces the first parse completely; only the second reading is
                        // evaluated.
                        sensorInfos = parseSensorDataFromRawResult(sensorInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors, such as a sensor line with too few columns, land here and set
                    // Warning, which skips evaluation and SEL.
                    log4.Error("IpmiStatusAgent funcsV2, getIPMI call", ex);
                    result.State = ResultState.Warning;
                    sb.AppendLine("Could not read results from ipmi tool (sensor test), Please contact support under support@vendor.example");
                    result.addValue("unknownSensErr", new ResultValue(ResultState.Warning));
                }

                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // Zero sensors is reported as a warning, but the SEL section after this
                        // if/else still runs inside the same try.
                        if (sensorInfos.IpmiSensors.Count == 0)
                        {
                            sb.AppendLine("No IPMI sensors found!");
                            result.State = ResultState.Warning;
                            sensorProbs = true;
                            result.addValue("noSens", new ResultValue(ResultState.Warning));
                        }
                        else
                        {
                            bool foundError = false;

                            // Grouping lists for the absence checks below; they receive only
                            // sensors that are not ignored.
                            List<IPMISensor> cpusFans = new List<IPMISensor>();
                            List<IPMISensor> frontFans = new List<IPMISensor>();
                            List<IPMISensor> powSupp = new List<IPMISensor>();

                            // Holds every failing sensor, plus the passing ones when highDetail is
                            // set; it feeds "sensOverview".
                            List<ResultValue> sensorItems = new List<ResultValue>();

                            // Counts sensors judged OK; it is reported as "succCnt" only at high
                            // detail.
                            int succSensor = 0;

                            bool allInitError = false;

                            //enables INIT error and alert if all sensors are in INIT error status
                            if (alertInitError)
                            {
                                // Checked over all sensors, ignored ones included, so a single
                                // non-Init sensor anywhere keeps this false.
                                allInitError = checkAllInitError(sensorInfos.IpmiSensors);
                            }

                            foreach (IPMISensor sensor in sensorInfos.IpmiSensors)
                            {
                                ResultValue sensVal = new ResultValue(ResultState.Info);

                                // A sensor is skipped when its "id|,|name" key or its name is in
                                // the ignore list, or its Type is exactly "ME". Skipped sensors
                                // are counted neither as OK nor as errors.
                                if (!sensorsToIgnore.Contains(sensor.InternalId + "|,|" + sensor.SensorName) && !sensorsToIgnore.Contains(sensor.SensorName) && sensor.Type != "ME")
                                {
                                    #region find cpu fans

                                    //search for cpu fans
                                    try
                                    {
                                        // Prefix matches on the trimmed name and type; an
                                        // exception inside this try only stops the grouping for
                                        // the current sensor.
                                        if (sensor.SensorName.StartsWith("CPU_FAN")) cpusFans.Add(sensor);

                                        if (sensor.SensorName.StartsWith("FRNT_FAN")) frontFans.Add(sensor);

                                        //search for powers supp
                                        if (sensor.Type.StartsWith("Power Supply")) powSupp.Add(sensor);
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    #endregion find cpu fans

                                    sensVal.addValue("sensName", sensor.SensorName);
                                    sensVal.addValue("sensID", sensor.InternalId);

                                    //Measurements
                                    if (sensor.Type.ToLower().Trim() == "temperature" && measurementType == "Temperature")
                                    {
                                        // Type is compared lowercased and trimmed, and only
                                        // sensors whose type matches measurementType are recorded,
                                        // keyed by sensor name.
                                        result.MeasurementValues.setValue(sensor.SensorName,sensor.MeasurementData.Key);
                                    }
                                    if (sensor.Type.ToLower().Trim() == "fan" && measurementType == "Fan")
                                    {
                                        result.MeasurementValues.setValue(sensor.SensorName, sensor.MeasurementData.Key);
                                    }
                                    if (sensor.Type.ToLower().Trim() == "voltage" && measurementType == "Voltage")
                                    {
                                        result.MeasurementValues.setValue(sensor.SensorName, sensor.MeasurementData.Key);
                                    }

                                    // Ignored warnings, the ignore cases and the all-Init flag are
                                    // all decided inside isSensorDataError, not here.
                                    if (isSensorDataError(sensor.SensorName, sensor.DetailedStatus.Value, chassisInfoInactive, ignoreWarnings, allInitError))
                                    {
                                        foundError = true;

                                        sensVal.addValue("sensState", ResultState.Warning);

                                        // "NoName" comes from the parser when the status column
                                        // had no "name=" part, so only the value is shown, for
                                        // example "Absent" instead of "name,Absent".
                                        if (sensor.DetailedStatus.Key != "NoName")
                                        {
                                            sensVal.addValue("sensStateStr", sensor.DetailedStatus.Key + "," + sensor.DetailedStatus.Value);
                                            sb.AppendLine(sensor.SensorName + " Status is BAD: " + sensor.DetailedStatus.Key + "," + sensor.DetailedStatus.Value);
                                        }
                                        else
                                        {
                                            sensVal.addValue("sensStateStr", sensor.DetailedStatus.Value);
                                            sb.AppendLine(sensor.SensorName + " Status is BAD: " + sensor.DetailedStatus.Value);
                                        }

                                        sensorItems.Add(sensVal);
                                    }
                                    else
                                    {
                                        succSensor += 1;

                                        // Passing sensors appear in the output only at high
                                        // detail, together with a formatted reading such as "42
                                        // C".
                                        if (highDetail)
                                        {
                                            sensVal.addValue("sensStateStr", sensor.DetailedStatus.Value);
                                            sensVal.addValue("sensState", ResultState.Ok); // declare ok lines for stateful / stateless agents
                                            sensVal.addValue("sensMeas", returnStringForMeasurement(sensor.Type, sensor.MeasurementData.Key));
                                            sb.AppendLine(sensor.SensorName + " Status is OK (RAW:" + sensor.DetailedStatus.Value + ") " + returnStringForMeasurement(sensor.Type, sensor.MeasurementData.Key));
                                            sensorItems.Add(sensVal);
                                        }
                                    }
                                }
                            }

                            ResultValue sensOVVal = null;

                            // A single failing sensor turns the whole result to Warning right
                            // away, not only through sensorProbs.
                            if (foundError)
                            {
                                sensOVVal = new ResultValue(ResultState.Warning);
                                result.State = ResultState.Warning;
                            }
                            else
                            {
                                sensOVVal = new ResultValue(ResultState.Ok);

                                if (!highDetail)
                                {
                                    sb.AppendLine("All sensors are OK");
                                    result.addValue("sensAllOK", new ResultValue(ResultState.Ok));
                                }
                            }

                            // The sensor overview is attached only when something was collected.
                            // At low detail with no errors it stays empty, and only "sensAllOK" is
                            // reported.
                            if (sensorItems.Count > 0)
                            {
                                if (highDetail) sensOVVal.addValue("succCnt", succSensor);
                                // Each item is added under the same "items" key of the overview
                                // value.
                                sensorItems.ForEach(item =>
                                {
                                    sensOVVal.addValue("items", item);
                                });
                                result.addValue("sensOverview", sensOVVal);
                            }

                            #region check for cpu and frnt fan errors!

                            try
                            {
                                // Fan absence is checked only for these two ignore cases, the same
                                // ones that skip cooling_fan_fault in the health stage.
                                if (ignoreCases.Contains(IgnoreCases.ASUSServer) || ignoreCases.Contains(IgnoreCases.WortmannMiniServerG2))
                                {
                                    int allAbsentA = 0;
                                    int allAbsentB = 0;

                                    log4.Debug("cpusFans count: " + cpusFans.Count);

                                    foreach (IPMISensor sensor in cpusFans)
                                    {
                                        log4.Debug("cpusFan value:" + sensor.SensorValue);
                                        if (sensor.DetailedStatus.Value == "Absent")
                                        {
                                            allAbsentA++;
                                        }
                                    }

                                    foreach (IPMISensor sensor in frontFans)
                                    {
                                        if (sensor.DetailedStatus.Value == "Absent")
                                        {
                                            allAbsentB++;
                                        }
                                    }

                                    // Count > 0 keeps an empty group from matching 0 == 0. With
                                    // two CPU fans both "Absent", 2 == 2 raises the warning; with
                                    // one "Absent" and one "OK", 1 != 2 does not.
                                    if (cpusFans.Count > 0 && allAbsentA == cpusFans.Count)
                                    {
                                        result.State = ResultState.Warning;
                                        sensorProbs = true;
                                        result.addValue("cpuFanAbsErr", new ResultValue(ResultState.Warning));
                                        sb.AppendLine("ERROR: All CPU fans are reported as absent. Please check the fans immediately");
                                    }

                                    if (frontFans.Count > 0 && allAbsentB == frontFans.Count)
                                    {
                                        result.State = ResultState.Warning;
                                        sensorProbs = true;
                                        result.addValue("frntFanAbsErr", new ResultValue(ResultState.Warning));
                                        sb.AppendLine("ERROR: All front fans are reported as absent. Please check the fans immediately");
                                    }
                                }
                                // Power supply absence is checked for every server, using sensors
                                // whose Type starts with "Power Supply".
                                int allPowAbsent = 0;

                                foreach (IPMISensor sensor in powSupp)
                                {
                                    if (sensor.DetailedStatus.Value == "Absent")
                                    {
                                        allPowAbsent++;
                                    }
                                }

                                // Same rule as the fan groups: warn only when at least one supply
                                // exists and every one of them reports "Absent".
                                if (powSupp.Count > 0 && allPowAbsent == powSupp.Count)
                                {
                                    result.State = ResultState.Warning;
                                    sensorProbs = true;
                                    result.addValue("powSuppAbsErr", new ResultValue(ResultState.Warning));
                                    sb.AppendLine("ERROR: All Power Supply are reported as absent. Please check the Power Supply immediately");
                                }
                            }
                            catch (Exception)
                            {
                            }

                            #endregion check for cpu and frnt fan errors!
                        }

                        #region IPMI SEL logs

                        // SEL is read only when a severity is configured and it is not "noCheck";
                        // it runs even after the zero-sensor warning.
                        if (!string.IsNullOrEmpty(ipmiSelSeverity) && ipmiSelSeverity != "noCheck")
                        {
                            string ipmiSelResponse = getIPMIResponse(ip, username, password, "sel -e -c");

                            // A SEL line with fewer than seven non-empty columns throws inside the
                            // parser, and the catch below turns that into "unknownSensErr".
                            List<IPMISelEntry> selEntries = parseIPMISelRAWData(ipmiSelResponse);

                            var probCounter = 0;

                            sb.AppendLine();
                            sb.AppendLine("IPMI SEL Overview (24 hours)");
                            sb.AppendLine("--------------------------------------");

                            foreach (IPMISelEntry entry in selEntries)
                            {
                                // Only entries from the last 24 hours count. An entry whose date
                                // failed to parse keeps DateTime's default value and is therefore
                                // always older.
                                if (entry.RecDate.CompareTo(DateTime.Now.AddDays(-1)) >= 0) //No older than 24h
                                {
                                    // With "Major", entries of severity "MIN" are dropped. "INF"
                                    // is always dropped, and any other severity string counts as a
                                    // problem that sets Warning.
                                    if (!(entry.Severity == "MIN" && ipmiSelSeverity == "Major"))
                                    {
                                        if (!(entry.Severity == "INF"))
                                        {
                                            probCounter++;

                                            result.State = ResultState.Warning;

                                            ResultValue resVal = new ResultValue(ResultState.Warning);
                                            resVal.addValue("date", entry.RecDate);
                                            resVal.addValue("sev", entry.Severity);
                                            resVal.addValue("sensor", entry.Sensor);
                                            resVal.addValue("detail", entry.Detail);

                                            // Each event is added under the same "ipmiSelEvts"
                                            // key, carrying date, severity, sensor and detail.
                                            result.addValue("ipmiSelEvts", resVal);

                                            sb.AppendLine("--ERROR: " + entry.RecDate + " with severity " + entry.Severity);
                                            sb.AppendLine("---------Sensor: " + entry.Sensor);
                                            sb.AppendLine("---------Detail: " + entry.Detail);
                                            sb.AppendLine();
                                        }
                                    }
                                }
                            }

                            if (probCounter == 0)
                            {
                                sb.AppendLine("--OK: No events found (matching your criteria)");
                                result.addValue("noIpmiSelEvts", new ResultValue(ResultState.Ok));
                            }
                        }

                        #endregion IPMI SEL logs
                    }
                    catch (Exception ex)
                    {
                        // Any exception while evaluating sensors or reading SEL sets Warning and
                        // uses the same key as a sensor read failure.
                        log4.Error("IpmiStatusAgent funcs, examine resultsV2", ex);
                        result.State = ResultState.Warning;
                        sb.AppendLine("Could not read results from ipmi tool (sensor test), Please contact support under support@vendor.example");
                        result.addValue("unknownSensErr", new ResultValue(ResultState.Warning));
                    }
                }
            }

            // Merges the flags raised earlier. Health problems, for example, leave result.State at
            // Ok during the run and only turn it into Warning here.
            if (healthProbs || sensorProbs)
            {
                result.State = ResultState.Warning;
            }
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Checks if all sensors are in init error
        /// </summary>
        /// <param name="ipmiSensors"></param>
        /// <returns>True if all sensors have the status init error</returns>
        private bool checkAllInitError(List<IPMISensor> ipmiSensors)
        {
            // "Init" is matched as a substring of the status value. An empty list returns true
            // because 0 == 0, but the caller never reaches this with zero sensors.
            int initErrors = 0;

            foreach (IPMISensor sensor in ipmiSensors)
            {
                if (sensor.DetailedStatus.Value.Contains("Init")) initErrors++;
            }

            if (initErrors == ipmiSensors.Count)
            {
                return true;
            }
            return false;
        }

        private string returnStringForMeasurement(string type, double measurement)
        {
            // -1 is treated as "no reading" and produces no text.
            if (measurement == -1)
            {
                return string.Empty;
            }

            // Type must match exactly, including case; a reading of 42.5 on a "Temperature" sensor
            // gives "42.5 C", formatted with the current culture.
            switch (type)
            {
                case "Temperature":
                    return measurement.ToString() + " C";

                case "Voltage":
                    return measurement.ToString() + " V";

                case "Fan":
                    return measurement.ToString() + " RPM";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Checks if health data value is an error
        /// </summary>
        /// <param name="value">Value from ipmiutil health</param>
        /// <returns>true/false depending on error status</returns>
        private bool isHealthDataError(string value)
        {
            // Returns at the first OK entry contained in the value. An empty value matches none of
            // them and counts as an error.
            foreach (string str in OK_VALUES_CHASSIS)
            {
                if (value.Contains(str))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Checks if sensor data value is an error
        /// </summary>
        /// <param name="key">Sensor identifier</param>
        /// <param name="value">Value from ipmiutil sensor</param>
        /// <param name="isChasisInstruInactive">Chassis intrusion is reported as inactive</param>
        /// <returns>true/false depending on error status</returns>
        private bool isSensorDataError(string key, string value, bool isChasisInstruInactive, bool ignoreWarnings, bool allInitError)
        {
            // Every check except the final Contains is independent of str, so the exemptions are
            // decided on the first pass. The loop then only walks OK_VALUES_SENSORS for a
            // substring match. When allInitError is set, every sensor not exempted above is
            // reported as an error, even one with status "OK". "Absent" matches the OK list, so
            // absent fans are caught by the group checks instead.
            foreach (string str in OK_VALUES_SENSORS)
            {
                if (key == "ChassisIntrusion" && value == "ChassisIntrus" && ignoreCases.Contains(IgnoreCases.WortmannMiniServerG2)) //instru OK
                {
                    return false;
                }
                // A bare "_" status after trimming means the tool printed no state, which is
                // treated as not an error.
                if (value.Trim() == "_")
                {
                    return false;
                }
                // "warn-lo" is matched case-insensitively, so "Warn-Lo" and "WARN-LO" are both
                // exempt when warnings are ignored.
                if (value.ToLower().Contains("warn-lo") & ignoreWarnings) //ignores "Warn-Lo" warnings
                {
                    return false;
                }
                if (value.ToLower().Contains("warn-lo") && ignoreCases.Contains(IgnoreCases.SuperMicroWarnLo))
                {
                    return false;
                }
                // Both spellings of the power-state sensor name are accepted as OK when the value
                // is exactly "Off".
                if (key == "SysACPIPowerState" && value == "Off")
                {
                    return false;
                }
                if (key == "SysACPIPowerStat" && value == "Off")
                {
                    return false;
                }
                if (allInitError)
                {
                    return true;
                }
                if (value.Contains(str))
                {
                    return false;
                }
            }

            return true;
        }

        #region IPMI C Executable Handling

        /// <summary>
        /// Runs the ipmi tool with the given command and returns its output
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private string getIPMIResponse(string ip, string username, string password, string cmd)
        {
            // Stays empty when the tool times out or anything throws, so callers receive an empty
            // string rather than an exception.
            string ipmiOutput = string.Empty;

            // An empty ip, or one that matches a local address, means the local driver is used and
            // no -N is added.
            if (ip != string.Empty && !isIPLocal(ip))
            {
                cmd += " -N " + quoteArgument(ip);
            }

            if (drvType != "auto") //10.12.2013 bugfix because of this: http://www.ipmi.org/Error_Messages/Driver_Errors#Cannot_open_IPMI_Device_when_using_VMware
                cmd += " -F " + quoteArgument(drvType);

            // Credentials are added only when both are non-empty; a username without a password is
            // sent without either.
            if (username != string.Empty && password != string.Empty)
            {
                cmd += " -U " + quoteArgument(username) + " -P " + quoteArgument(password);
            }

            Process p = new Process();

            try
            {
                // usedTool is set by the public entry points; "legacy" falls back to the latest
                // tool when the legacy file is missing.
                string path = IPMI_TOOL_PATH;
                //fallback legacy
                if (usedTool == "legacy" && File.Exists(IPMI_TOOL_PATH_LEGACY))
                {
                    path = IPMI_TOOL_PATH_LEGACY;
                }

                // Only stdout is redirected; anything the tool writes to stderr is not part of the
                // returned text that the callers search.
                var startInfo = new ProcessStartInfo(path, cmd)
                {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                p.StartInfo = startInfo;

                p.Start();

                // Waits at most 30 seconds. Only stdout is redirected, and it is read while
                // waiting, so a full pipe cannot stall the tool; a tool still running after the
                // wait gives no output.
                var outputTask = p.StandardOutput.ReadToEndAsync();
                if (p.WaitForExit(30000))
                {
                    // Reading Result after exit waits for the asynchronous read to reach the end
                    // of the stream.
                    ipmiOutput = outputTask.Result;
                }

                // kill process after WaitForExit timed out.. wtf
                if (!cmd.Contains("sel -e")) log4.Debug("IPMI Sensor result:" + ipmiOutput);

                try
                {
                    // Reached after a timeout: the still-running tool is killed and its handle
                    // closed, and no output is returned.
                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.Close();

                        p = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Also covers a process that never started, where HasExited throws; the inner
                // catch absorbs that.
                log4.Error("IpmiStatusAgent funcs, getIPMIResponse inMethod", ex);

                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                }
                catch (Exception)
                {
                }
            }

            return ipmiOutput;
        }

        /// <summary>
        /// Quotes a single command line argument so that it cannot be split into further arguments
        /// </summary>
        /// <param name="value"></param>
        /// <returns>quoted argument</returns>
        private static string quoteArgument(string value)
        {
            // Builds a single argument following the Windows command-line parsing rules.
            // Backslashes are doubled only before a quote or the closing quote. C:\dir\ becomes
            // "C:\dir\\": the inner backslash is copied once before d, and the trailing one is
            // doubled. a"b becomes "a\"b". A null value gives "".
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;

            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    // Doubles the pending backslashes and adds one more to escape the quote: one
                    // backslash before a quote becomes three.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }

                backslashes = 0;
                quoted.Append(ch);
            }

            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private bool isIPLocal(string ip)
        {
            try
            {
                // Compared as strings, so "localhost" or a differently written address counts as
                // remote and gets -N.
                if (ip == "127.0.0.1") return true;

                // Any DNS failure falls through to false, which sends the address to the tool as a
                // remote host.
                foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (a.ToString() == ip) return true;
                }

                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }

        private IPMIHealthData parseHealthDataFromRawResult(string information)
        {
            IPMIHealthData healthInfo = new IPMIHealthData();

            // Expects "name | value" lines. Column 1 must exist after a split, otherwise the
            // IndexOutOfRangeException reaches the caller's catch.
            using (StringReader reader = new StringReader(information))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("BMC manufacturer")) //manufacturer and version
                    {
                        var subLine = line.Split(new string[] { "|" }, StringSplitOptions.None);

                        healthInfo.BmcManufacturer = subLine[1].Trim();

                        // A third column is taken as the version; without one the version is
                        // recorded as "Unknown".
                        if (subLine.Length > 2)
                        {
                            healthInfo.IRMCVersion = subLine[2].Trim();
                        }
                        else
                        {
                            healthInfo.IRMCVersion = "Unknown";
                        }
                    }
                    else if (line.Contains("Chassis Status")) //Chassis status first!
                    {
                        var subLine = line.Split(new string[] { "|" }, StringSplitOptions.None);

                        // Detail lines of the chassis block are tab-indented "key | value" pairs
                        // read by the loop below. The first line without a tab ends the block, and
                        // it is then parsed as ordinary status information if it contains a pipe.
                        healthInfo.ChassisStatus.Status = subLine[1].Trim();

                        //get detailed chassis status
                        do
                        {
                            // If the output ends inside the block, ReadLine returns null and the
                            // Contains call throws, which the caller reports as "unknownHErr".
                            line = reader.ReadLine();

                            if (line.Contains("|") && line.Contains("\t"))
                            {
                                string[] detailedStateLine = line.Split(new string[] { "|" }, StringSplitOptions.None);
                                healthInfo.ChassisStatus.DetailedStatus.Add(detailedStateLine[0].Replace("\t", "").Trim(), detailedStateLine[1].Trim());
                            }
                        } while (line.Contains("\t")); //We are in cas status further status data is split by tabs!

                        //parse following health data
                        if (line.Contains("|"))
                        {
                            var healtText = line.Split(new string[] { "|" }, StringSplitOptions.None);
                            healthInfo.StatusInformation.Add(healtText[0].Trim(), healtText[1].Trim());
                        }
                    }
                    else if (line.Contains("|"))
                    {
                        var healtText = line.Split(new string[] { "|" }, StringSplitOptions.None);
                        healthInfo.StatusInformation.Add(healtText[0].Trim(), healtText[1].Trim());
                    }
                }
                return healthInfo;
            }
        }

        public IPMISensorHealth parseSensorDataFromRawResult(string information)
        {
            IPMISensorHealth healthInfo = new IPMISensorHealth();

            using (StringReader reader = new StringReader(information))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("|") && !((line.Contains("SDRType"))))
                    {
                        // RemoveEmptyEntries drops empty columns, so an empty column shifts every
                        // later index. A line needs at least six non-empty columns, or indexing
                        // throws to the caller. Column 1 is not used.
                        string[] sensorInfo = line.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                        IPMISensor sensor = new IPMISensor();

                        sensor.InternalId = sensorInfo[0].Trim(); //sesor id
                        sensor.Type = sensorInfo[2].Trim(); //type
                        sensor.InternalNumber = sensorInfo[3].Trim();
                        sensor.SensorName = sensorInfo[4].Trim();

                        // A status such as "x = y" is split into name "x" and value "y"; an empty
                        // side falls back to "NoName" or "NoStatus".
                        if (sensorInfo[5].Contains("=")) //information about it
                        {
                            string[] detailedSensorInfo = sensorInfo[5].Split(new string[] { "=" }, StringSplitOptions.None);

                            string name = "NoName"; //name
                            string value = "NoStatus";

                            if (detailedSensorInfo[0].Trim() != string.Empty)
                            {
                                name = detailedSensorInfo[0].Trim();
                            }
                            if (detailedSensorInfo[1].Trim() != string.Empty)
                            {
                                value = detailedSensorInfo[1].Trim();
                            }
                            sensor.DetailedStatus = new KeyValuePair<string, string>(name, value);
                        }
                        else //for example errors
                        {
                            string name = "NoName"; //name
                            string value = sensorInfo[5].Trim();

                            sensor.DetailedStatus = new KeyValuePair<string, string>(name, value);
                        }

                        // The reading in column 6 is parsed only when that column exists and the
                        // status is not exactly "Init".
                        if (sensorInfo.Length > 6)
                        {
                            if (sensor.DetailedStatus.Value != "Init")
                            {
                                sensor.SensorValue = sensorInfo[6];

                                string valStr = sensorInfo[6];

                                //Workaround for IPMI tool output - measurement value can be combined with units
                                if (valStr.Contains("degrees C"))
                                {
                                    string val = string.Empty;

                                    try
                                    {
                                        val = valStr.Substring(0, valStr.IndexOf("degrees C")).Trim();
                                        double value = DoubleParser.parseDouble(val);
                                        sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(value, MeasurementUnit.Temperatur_Grad_Celsius);
                                    }
                                    catch (FormatException)
                                    {
                                        log4.Error("IPMI measurement, temp degree, Parsing error: " + val);
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("IPMI measurement, temp degree", ex);
                                    }
                                }

                                // For "45 degrees C" this block cuts at the final C, leaving "45
                                // degrees", which fails to parse and is only logged; the value
                                // from the block above stays.
                                if (valStr.Contains("C"))
                                {
                                    string val = string.Empty;
                                    try
                                    {
                                        val = valStr.Substring(0, valStr.IndexOf("C")).Trim();
                                        double value = DoubleParser.parseDouble(val);
                                        sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(value, MeasurementUnit.Temperatur_Grad_Celsius);
                                    }
                                    catch (FormatException)
                                    {
                                        log4.Error("IPMI measurement, temp c, Parsing error: " + val);
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("IPMI measurement, temp c", ex);
                                    }
                                }

                                if (valStr.Contains("Volts"))
                                {
                                    string val = string.Empty;
                                    try
                                    {
                                        val = valStr.Substring(0, valStr.IndexOf("Volts")).Trim();
                                        double value = DoubleParser.parseDouble(val);
                                        sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(value, MeasurementUnit.Volt);
                                    }
                                    catch (FormatException)
                                    {
                                        log4.Error("IPMI measurement,volts, Parsing error: " + val);
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("IPMI measurement,volts", ex);
                                    }
                                }

                                if (valStr.Contains("V"))
                                {
                                    string val = string.Empty;
                                    try
                                    {
                                        val = valStr.Substring(0, valStr.IndexOf("V")).Trim();
                                        double value = DoubleParser.parseDouble(val);
                                        sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(value, MeasurementUnit.Volt);
                                    }
                                    catch (FormatException)
                                    {
                                        log4.Error("IPMI measurement, V, Parsing error: " + val);
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("IPMI measurement, V", ex);
                                    }
                                }

                                if (valStr.Contains("RPM"))
                                {
                                    string val = string.Empty;
                                    try
                                    {
                                        val = valStr.Substring(0, valStr.IndexOf("RPM")).Trim();
                                        double value = DoubleParser.parseDouble(val);
                                        sensor.MeasurementData = new KeyValuePair<double, MeasurementUnit>(value, MeasurementUnit.Volt);
                                    }
                                    catch (FormatException)
                                    {
                                        log4.Error("IPMI measurement, RPM, Parsing error: " + val);
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("IPMI measurement, RPM", ex);
                                    }
                                }
                            }
                        }

                        // Every line that passes the pipe and header test becomes a sensor, even
                        // when no reading could be parsed.
                        healthInfo.IpmiSensors.Add(sensor);
                    }
                }
            }

            return healthInfo;
        }

        private List<IPMISelEntry> parseIPMISelRAWData(string rawData)
        {
            List<IPMISelEntry> entryList = new List<IPMISelEntry>();

            using (StringReader reader = new StringReader(rawData))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    // Header lines containing "Evt_detail" are skipped. RemoveEmptyEntries means
                    // every entry needs at least seven non-empty columns.
                    if (line.Contains("|") && !(line.Contains("Evt_detail")))
                    {
                        string[] infoLine = line.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                        IPMISelEntry selEntry = new IPMISelEntry();

                        try
                        {
                            // Dates are read as month/day/two-digit year with the invariant
                            // culture. A failure leaves RecDate at its default, which the 24-hour
                            // filter excludes.
                            selEntry.RecDate = DateTime.ParseExact(infoLine[1].Trim(), "MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                        }

                        selEntry.Severity = infoLine[2].Trim();
                        selEntry.Source = infoLine[3].Trim();
                        selEntry.Type = infoLine[4].Trim();
                        selEntry.Sensor = infoLine[5].Trim();

                        selEntry.Detail = infoLine[6].Trim();

                        entryList.Add(selEntry);
                    }
                }
            }

            return entryList;
        }

        #endregion IPMI C Executable Handling

        #region IPMI Discovery

        public List<IPAddress> getIPMIDevicesFromRange(string ipA, string ipB)
        {
            List<IPAddress> ipList = new List<IPAddress>();

            try
            {
                // Empty ip and credentials mean no -N, -U or -P is added, but a non-"auto" drvType
                // from an earlier call still adds -F.
                string discoverResult = getIPMIResponse(string.Empty, string.Empty, string.Empty, "discover -b " + quoteArgument(ipA) + " -e " + quoteArgument(ipB));

                // ipList is assigned only after parsing finishes, so any failure returns an empty
                // list rather than a partial one.
                ipList = parseIPAdressesFromIPMIResult(discoverResult);
            }
            catch (Exception ex)
            {
                log4.Error("IpmiStatusAgent funcs, getIPMI getDevicesFromNetwork", ex);
            }
            return ipList;
        }

        /// <summary>
        /// Parses the IPMI discovery result
        /// </summary>
        /// <param name="information"></param>
        /// <returns>ip list</returns>
        private List<IPAddress> parseIPAdressesFromIPMIResult(string information)
        {
            List<IPAddress> ipList = new List<IPAddress>();

            using (StringReader reader = new StringReader(information))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    // Lines without a pipe are skipped; the address comes from the third column
                    // when at least three columns exist.
                    if (line.Contains("|"))
                    {
                        string[] lineBreak = line.Split(new string[] { "|" }, StringSplitOptions.None);

                        if (lineBreak.Length > 2)
                        {
                            // A non-address value in that column makes IPAddress.Parse throw, and
                            // the caller then returns an empty list.
                            ipList.Add(IPAddress.Parse(lineBreak[2].Trim()));
                        }
                    }
                }
            }

            return ipList;
        }

        #endregion IPMI Discovery

        public Dictionary<string, IPMISensor> getSensorDict(string ip, string username, string password, string drvType, string ipmitool)
        {
            // Both fields are set before the call because getIPMIResponse reads them, and they
            // remain set for later calls on this instance.
            this.drvType = drvType;

            string ipmiOutput = string.Empty;

            this.usedTool = ipmitool;
            Dictionary<string, IPMISensor> ipmiSensors = new Dictionary<string, IPMISensor>();

            // Always reads sensors without the SDR cache file, and it has no exception handling,
            // so parse failures reach the caller.
            ipmiOutput = getIPMIResponse(ip, username, password, "sensor -c");

            IPMISensorHealth ipmiRawRes = parseSensorDataFromRawResult(ipmiOutput);

            foreach (IPMISensor sensor in ipmiRawRes.IpmiSensors)
            {
                if (sensor.Type.Contains("OEM("))
                {
                    containsOEMSensors = true;
                }

                // Keys use the "InternalId|,|SensorName" format that the ignore list in
                // getIPMIResultsV2 accepts. When two sensors share a key, the first one is kept.
                if (!ipmiSensors.ContainsKey(sensor.InternalId + "|,|" + sensor.SensorName))
                {
                    try
                    {
                        ipmiSensors.Add(sensor.InternalId + "|,|" + sensor.SensorName, sensor);
                    }
                    catch (ArgumentException)
                    {
                        log4.Debug("Adding FAILED: " + sensor.InternalId + "|,|" + sensor.SensorName + ", value " + sensor);
                    }
                }
            }

            return ipmiSensors;
        }

        public Dictionary<string, IPMISensor> getSensorDict(string ip, string username, string password, string drvType)
        {
            // Also resets usedTool to "latest" for this instance.
            return getSensorDict(ip, username, password, drvType, "latest");
        }
    }
}
