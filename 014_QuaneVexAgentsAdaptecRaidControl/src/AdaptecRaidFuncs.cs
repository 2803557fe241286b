/*
 * Checks the health of RAID controllers by running a vendor command-line utility and scanning the
 * Windows Application event log, then writes the findings into a caller-supplied Result as
 * readable text and as structured values. The full entry point resolves the utility path, asks
 * GETVERSION for the controller count, runs GETCONFIG once per controller and parses the text into
 * ControllerInformation objects. It then grades controller, battery, ZMM, logical and physical
 * device data against fixed state lists and caller thresholds. Finally it collects the last day's
 * storage-agent events through wevtutil or, on older systems, WMI. Each problem sets result.State
 * to warning, and nothing sets it back to ok.
 */
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    /// <summary>
    /// Keeps no per-call data in fields: besides the verbose switch it holds only constants,
    /// DEFAULT_PATH and the two state lists, and each call to the full overload builds its own
    /// message and lists.
    /// </summary>
    public class AdaptecRaidFuncs
    {
        /***********************/
        /*Agent Specific Fields*/
        /***********************/

        //Adaptec Utilities
        private const string UTILITY = "arcconf.exe";
        private const string UTILITY_HOST = "hrconf.exe";

        /// <summary>
        /// Matched against the lowercased GETVERSION output in getControllers, so this literal must
        /// stay lowercase; the text after the first colon of the matching line is parsed as the
        /// controller count.
        /// </summary>
        private const string CONTROLLER_NR = "controllers found:";

        //Result Messages
        private const string CONTROLLER_MSG = "Check on Controller {0} SN:{1}";
        /// <summary>
        /// {0} receives the name parsed from the utility's 'logical device name' line, which may be
        /// empty if that line never appeared for the device.
        /// </summary>
        private const string LOGICAL_MESSAGE = "Check on Logical Device {0}";
        /// <summary>
        /// {0} is the 1-based position of the device in parse order, not a number reported by the
        /// utility.
        /// </summary>
        private const string PHYSICAL_MESSAGE = "Check on Physical Device Nr.{0}";

        //Result values
        private const string SUCCESS_STATE = "optimal"; // for controller, battery and logical device
        /// <summary>
        /// Checked with Contains against the lowercased controller status, and only when ignoreFW
        /// is true, so that such a status is logged as a hint instead of counting as a controller
        /// error.
        /// </summary>
        private const string DRIVER_UPDATE_REQUIRED = "driver update required";
        /// <summary>
        /// The three hot-spare constants are compared with Equals against the lowercased physical
        /// device state, so they must equal the whole state text, in lowercase, for the device to
        /// count as healthy.
        /// </summary>
        private const string HOT_SPARE_OK = "dedicated hot-spare";
        private const string HOT_SPARE_OK_SEC = "global hot-spare";
        private const string HOT_SPARE_AUTOREPLACE = "auto replace hot-spare";

        /// <summary>
        /// Used once in getControllers and once per controller in getRAIDStatus, so each blank
        /// utility response delays the whole check by this much before the single retry.
        /// </summary>
        private const int RETRYTIMER = 35000; // waits 35 s before retry.

        /**********/
        /*Instance*/
        /**********/

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AdaptecRaidControllerAgent));

        /// <summary>
        /// Only location probed by determineUtilityPath before it falls back to the registry; it is
        /// joined with UTILITY to form the full executable path.
        /// </summary>
        private String DEFAULT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adaptec Storage Manager");

        /// <summary>
        /// When true, getControllers and getRAIDStatus log the complete raw utility output and
        /// every parsed line at debug level; when false, the main check logs a hint about this
        /// switch instead.
        /// </summary>
        public bool verbose;
        //"suboptimal, fault tolerant" is an allowed state by the spec of arcconf, but is reported as a warning.
        // "auto replace hotspare" is treated as ok.
        private readonly List<string> additionalNegativeStates = new List<String>() { "suboptimal, fault tolerant" };
        /// <summary>
        /// Both lists hold lowercase text and are compared with the whole lowercased logical device
        /// status; an entry in the negative list overrides a status that contains 'optimal', and an
        /// entry in the positive list accepts a status that does not.
        /// </summary>
        private readonly List<string> additionalPositiveStates = new List<String>() { "auto replace hotspare" };
        /*********/
        /*Methods*/
        /*********/

        /// <summary>
        /// Checks the Adaptec Raid Controller. Make sure the  Storage Manager from Adaptec is installed on the test device.
        /// </summary>
        /// <param name="utilityPath">
        /// if the storage manager was not installed into C:\Program Files (x86)\Adaptec Storage Manager\ by the installer. 
        /// You can set an dynamic path to the utilities directory, otherwise use an empty string. It will be determined from the default path or the registry settings instead. 
        /// </param>
        /// <param name="ignoreZMMBat">Ignore ZMM (docking modul with flash-backed writech) and Battery state</param>
        /// <param name="ignoreSMART">Ignore SMART(hard drive hardware failure warning) information</param>
        [Obsolete("Please use the new method with 9 parameters!")]
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART, Result result)
        {
            // Forwards with ignoreFW set to false; the remaining settings are filled in by the
            // overloads further down the chain.
            return getAdaptecRaidHealth(utilityPath, ignoreZMMBat, ignoreSMART, false,result);
        }
        [Obsolete("Please use the new method with 9 parameters!")]
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART, bool ignoreFW, Result result)
        {
            // Passes false for both ignoreFW and ignoreCache, whatever values the caller supplied,
            // and moves one step down the chain.
            return getAdaptecRaidHealth(utilityPath, ignoreZMMBat, ignoreSMART,false,false, result);
        }
        [Obsolete("Please use the new method with 9 parameters!")]
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART,bool ignoreFW,bool ignoreCache,Result result)
        {
            // Supplies the defaults used by the older overloads: warning-level events are
            // reported, the drive temperature limit is off (-1) and more than 5 media errors on a
            // drive raise a warning.
            return getAdaptecRaidHealth(utilityPath, ignoreZMMBat, ignoreSMART, false, false,"Warning",-1,5,result);
        }
        [Obsolete("Please use the new method with 9 parameters!")]
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART, bool ignoreFW, bool ignoreCache, String reportLevelEventsRaw,Result result)
        {
            // Same defaults as the previous overload, but the caller's event report level is kept.
            return getAdaptecRaidHealth(utilityPath, ignoreZMMBat, ignoreSMART, false, false, reportLevelEventsRaw, -1, 5, result);
        }
        [Obsolete("Please use the new method with 9 parameters!")]
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART, bool ignoreFW, bool ignoreCache,String reportLevelEventsRaw,int maxHDDTemp, int maxMediaErrors,Result result)
        {
            // Adds a limit of 1 aborted command per drive, so a drive with two or more aborted
            // commands raises a warning.
            return getAdaptecRaidHealth(utilityPath, ignoreZMMBat, ignoreSMART, ignoreFW, ignoreCache, reportLevelEventsRaw, maxHDDTemp, maxMediaErrors,1, result);
        }


        /// <summary>
        /// Runs the check in stages that each catch their own exceptions: path resolution,
        /// controller count, per-controller parsing, grading and events. The controller and event
        /// stages run only if result.State is still ok after path resolution, so a Result that
        /// arrives already in warning gets only the header and path text. Values are added under
        /// short keys, several of them repeated once per item.
        /// </summary>
        public Result getAdaptecRaidHealth(String utilityPath, bool ignoreZMMBat, bool ignoreSMART, bool ignoreFW, bool ignoreCache, String reportLevelEventsRaw, int maxHDDTemp, int maxMediaErrors, int maxAbortedCommands, Result result)
        {
            // MeasurementValues later receives controller temperature, battery capacity and
            // per-drive SMART warning counts, so it must exist before grading starts.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.undefined);
            }
            // contains the message that goes into the result
            StringBuilder outputMessage = new StringBuilder();
            // list of registered controller
            List<ControllerInformation> controllerInfo = new List<ControllerInformation>();
            // event filter logic
            bool filterToOnlyErrors = false;
            // Report level text containing 'warning' in any case keeps warning-level events; any
            // other text limits the wevtutil query to the two highest severity levels. The WMI
            // path does not take this setting.
            if (!reportLevelEventsRaw.ToLower().Contains("warning"))
            {
                filterToOnlyErrors = true;
            }
                
            outputMessage.AppendLine("Adaptec Raid Health Overview");
            outputMessage.AppendLine("------------------------------------");
            if (!verbose)
            {
                log.Debug("INFO: To enable detailled logging set \"verbose\" on true");
            }
            try
            {
                // An empty path triggers the lookup; a non-empty one is only checked for existence
                // and is never searched further. Neither branch throws for a missing tool: each
                // records a warning value, which also makes the state gate below skip the later
                // stages.
                if (utilityPath.Equals(string.Empty))
                {
                    log.Debug("entered path ..");
                    utilityPath = determineUtilityPath();
                    log.Debug("after determine ..");
                    
                    // determineUtilityPath returns a registry-based path without checking that the
                    // file exists, so only a fully failed lookup arrives here; a registry path to
                    // a missing file fails later, when the process is started.
                    if (utilityPath.Equals(string.Empty))
                    {
                        outputMessage.AppendLine("Utility not found. Please specify path to the adaptec storage manager");
                        result.State = ResultState.warning;
                        result.addValue("utNotFnd", new ResultValue(ResultState.warning));
                    }

                }
                else
                {
                    // The two messages differ only by whether the supplied text ends in .exe: a
                    // missing full executable path gives pathWrong, while a folder path gives
                    // pathWrongEx.
                    if (!File.Exists(utilityPath))
                    {
                        if (utilityPath.EndsWith(".exe"))
                        {
                            outputMessage.AppendLine("--Specified path to utility is wrong. Utility arcconf could not been found");
                            result.State = ResultState.warning;
                            result.addValue("pathWrong", new ResultValue(ResultState.warning));
                        }
                        else
                        {
                            outputMessage.AppendLine("--Specified path contains no .exe file. Please enter the full path including the .exe file!");
                            result.State = ResultState.warning;
                            result.addValue("pathWrongEx", new ResultValue(ResultState.warning));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                log.Error("Adaptec Raid determineUtility",e);
                outputMessage.AppendLine("--Failed to determine utility path");
                result.State = ResultState.warning;
                result.addValue("utilErr", new ResultValue(ResultState.warning));
            }

         // Gate for every remaining stage, including the event scan; any warning from the path
         // checks above ends the check here with only the header and that message.
         if (result.State == ResultState.ok){

                try
                {
                    // Stays 0 if getControllers throws, so the per-controller stages below are
                    // skipped without recording a second error.
                    int controllerCount = 0;
                    try
                    {
                        controllerCount = getControllers(utilityPath);
                        if (controllerCount.Equals(0))
                        {
                            outputMessage.AppendLine("--No controllers have been found");
                            result.State = ResultState.warning;
                            result.addValue("ctrlNotFnd", new ResultValue(ResultState.warning));

                            result.State = ResultState.warning;
                        }
                    }
                    catch(Exception e)
                    {
                        log.Error("Adaptec Raid getControllers", e);
                        outputMessage.AppendLine("--Failed to read controller information");
                        result.State = ResultState.warning;
                        result.addValue("ctrErr", new ResultValue(ResultState.warning));
                    }

                    // Controllers are queried by 1-based number passed as text, e.g. a count of 2
                    // produces 'GETCONFIG 1' and 'GETCONFIG 2'. An exception on one controller
                    // ends the loop, so controllers parsed before it are still graded and the
                    // later ones are not queried.
                    if (controllerCount > 0)
                    {
                        try
                        {
                            for (int i = 1; i <= controllerCount; i++)
                            {
                                controllerInfo.Add(getRAIDStatus(utilityPath, i.ToString()));
                            }
                        }
                        catch(Exception e)
                        {
                            // The exception message, usually the wrapped text from getRAIDStatus
                            // or startUtility, goes into both the readable text and the msg entry
                            // of raidErr.
                            log.Error("Adaptec Raid getRAID Information", e);
                            outputMessage.AppendLine("--" + e.Message);
                            ResultValue rVal = new ResultValue(ResultState.warning);
                            rVal.addValue("msg", e.Message);
                            result.addValue("raidErr", rVal);
                            result.State = ResultState.warning;
                        }
                       
                        try
                        {
                            // ctrlVals collects one ResultValue per parsed controller;
                            // successfulControllersCount counts controllers where no check in the
                            // controller, battery, ZMM or device sections set errorInGroup.
                            List<ResultValue> ctrlVals = new List<ResultValue>();
                            int successfulControllersCount = 0;
                            foreach (ControllerInformation ctrlInfo in controllerInfo)
                            {
                                bool controllerError = false;
                                bool batteryError = false;
                                bool errorInGroup = false;
                                // Only a null model triggers the placeholder header text; the
                                // structured model and serial values further down use
                                // IsNullOrEmpty and their own placeholders.
                                if (ctrlInfo.Model == null)
                                {
                                    outputMessage.AppendLine(string.Format(CONTROLLER_MSG, "Unnamed", "No Serial information"));
                                }
                                else
                                {
                                    outputMessage.AppendLine(string.Format(CONTROLLER_MSG, ctrlInfo.Model, ctrlInfo.Serial));
                                }

                                outputMessage.AppendLine("Status: " + ctrlInfo.ControllerStatus);
                                // A status passes if it contains 'optimal' in any case or equals
                                // 'ok' or 'okay'. Example: 'Optimal' passes; 'Driver update
                                // required' is a controller error unless ignoreFW is set, in which
                                // case it is only logged.
                                if (!(ctrlInfo.ControllerStatus.ToLower().Contains(SUCCESS_STATE) || ctrlInfo.ControllerStatus.ToLower() == "ok" || ctrlInfo.ControllerStatus.ToLower() == "okay"))
                                {
                                    // driver update hint
                                    if(ignoreFW && ctrlInfo.ControllerStatus.ToLower().Contains(DRIVER_UPDATE_REQUIRED))
                                    {
                                        log.Debug("Please consider updating your drivers!");
                                    }
                                    else
                                    {
                                        controllerError = true;
                                    }
                                }
                                // -1 marks a controller temperature that is not available,
                                // including one reset by a failed temperature parse in
                                // getRAIDStatus; such controllers get no temperature measurement,
                                // text or temp value.
                                if (ctrlInfo.Temperature != -1)
                                {
                                    // The measurement name includes the model so that readings
                                    // from different controller models stay apart.
                                    result.MeasurementValues.setValue("Temperature(" + ctrlInfo.Model + ")", Convert.ToDouble(ctrlInfo.Temperature));
                                    outputMessage.AppendLine("Temperature: " + ctrlInfo.Temperature.ToString() + "C");
                                }


                                // Battery data is shown only when a battery status was parsed and
                                // ZMM/battery checks are not ignored. The warning test needs all
                                // three at once: no 'optimal' in the status, a status equal to
                                // 'charging' and capacity under 70. Example: 'Charging' at 65
                                // percent sets batteryError, while 'Charging' at 80 percent does
                                // not.
                                if (!ignoreZMMBat && !ctrlInfo.BatteryStatus.Equals(string.Empty))
                                {
                                    outputMessage.AppendLine("Battery Status: " + ctrlInfo.BatteryStatus);
                                    outputMessage.AppendLine("Battery Capacity: " + ctrlInfo.BatteryCapacity.ToString() + "%");
                                    if (!ctrlInfo.BatteryStatus.ToLower().Contains(SUCCESS_STATE) && ctrlInfo.BatteryStatus.ToLower() == "charging" && ctrlInfo.BatteryCapacity < 70)
                                    {
                                        batteryError = true;
                                    }
                                    result.MeasurementValues.setValue("Battery Capcity in percent (" + ctrlInfo.Model + ")", Convert.ToDouble(ctrlInfo.BatteryCapacity));
                                }

                                outputMessage.AppendLine();
                                ResultValue ctrlVal = null;
                                // controllerError and batteryError decide the state of ctrlVal
                                // itself; ZMM and device problems found later only mark their own
                                // sub-values and errorInGroup, leaving ctrlVal's state as it is
                                // set here.
                                if(controllerError| batteryError)
                                {
                                    result.State = ResultState.warning;
                                    ctrlVal = new ResultValue(ResultState.warning);
                                    errorInGroup = true;
                                }
                                else
                                {
                                    ctrlVal = new ResultValue(ResultState.ok);
                                }
                                if (controllerError)
                                {
                                    result.State = ResultState.warning;
                                    ctrlVal.addValue("ctrlStat", ResultState.warning);
                                    errorInGroup = true;
                                }
                                else
                                {
                                    ctrlVal.addValue("ctrlStat", ResultState.ok);
                                }
                                ctrlVal.addValue("ctrlStatStri", ctrlInfo.ControllerStatus);

                                if (!ignoreZMMBat && !string.IsNullOrEmpty(ctrlInfo.BatteryStatus))
                                {
                                    ctrlVal.addValue("batStatStr", ctrlInfo.BatteryStatus);
                                    ctrlVal.addValue("batCap", ctrlInfo.BatteryCapacity);

                                    if (batteryError)
                                    {
                                        result.State = ResultState.warning;
                                        ctrlVal.addValue("batStat", ResultState.warning);
                                        errorInGroup = true;
                                    }
                                    else
                                    {
                                        ctrlVal.addValue("batStat", ResultState.ok);
                                    }
                                }
                                // ZMM data is skipped when empty, 'zmm not installed' or 'not
                                // present'; of the remaining values only 'zmm optimal', 'zmm
                                // charging / not ready' and 'ready' count as healthy, each
                                // compared case-insensitively as the whole string.
                                if (!ignoreZMMBat && !string.IsNullOrEmpty(ctrlInfo.ZmmStatus) && !(ctrlInfo.ZmmStatus.ToLower() == "zmm not installed") && !(ctrlInfo.ZmmStatus.ToLower() == "not present"))
                                {
                                    if (ctrlInfo.ZmmStatus.ToLower() == "zmm optimal" || ctrlInfo.ZmmStatus.ToLower() == "zmm charging / not ready" || ctrlInfo.ZmmStatus.ToLower() == "ready")
                                    {
                                        outputMessage.AppendLine("ZMM Status: " + ctrlInfo.ZmmStatus);
                                        ctrlVal.addValue("zmmState", ResultState.ok);
                                    }
                                    else
                                    {
                                        outputMessage.AppendLine("ZMM Status: " + ctrlInfo.ZmmStatus);
                                        ctrlVal.addValue("zmmState", ResultState.warning);
                                        result.State = ResultState.warning;
                                        errorInGroup = true;
                                    }
                                    ctrlVal.addValue("zmmStatStr", ctrlInfo.ZmmStatus);

                                    
                                }

                                // The structured model and serial entries are always written, with
                                // fixed placeholder text when the utility reported nothing.
                                if (string.IsNullOrEmpty(ctrlInfo.Model))
                                {
                                    ctrlVal.addValue("model", "Unknown");
                                }
                                else
                                {
                                    ctrlVal.addValue("model", ctrlInfo.Model);
                                }
                                if (string.IsNullOrEmpty(ctrlInfo.Serial))
                                {
                                    ctrlVal.addValue("serial", "no information");
                                }
                                else
                                {
                                    ctrlVal.addValue("serial", ctrlInfo.Serial);
                                }
                                if (ctrlInfo.Temperature != -1)
                                {
                                    ctrlVal.addValue("temp", ctrlInfo.Temperature);
                                }
                                // Each logical device becomes one logDrvs entry under the
                                // controller, added under the same key once per device.
                                foreach (LogicalDevice logDev in ctrlInfo.LogDevices)
                                {
                                    ResultValue logDevVal = new ResultValue();
                                    outputMessage.AppendLine(string.Format(LOGICAL_MESSAGE, logDev.DeviceName));
                                    outputMessage.AppendLine("Logical Device Status : " + logDev.Status);
                                    // Healthy means the lowercased status contains 'optimal' and
                                    // is not in additionalNegativeStates, or the status is in
                                    // additionalPositiveStates. Example: 'Suboptimal, Fault
                                    // Tolerant' contains 'optimal' but is listed as negative, so
                                    // it warns; 'Optimal' passes; 'Degraded' warns.
                                    if (!((logDev.Status.ToLower().Contains(SUCCESS_STATE)) && !additionalNegativeStates.Contains(logDev.Status.ToLower()) || additionalPositiveStates.Contains(logDev.Status.ToLower())))
                                    {
                                        logDevVal.addValue("lState", ResultState.warning);
                                        result.State = ResultState.warning;
                                        errorInGroup = true;
                                    }
                                    else
                                    {
                                        logDevVal.addValue("lState", ResultState.ok);
                                    }

                                    logDevVal.addValue("lStateStr", logDev.Status);
                                    outputMessage.AppendLine();
                                    logDevVal.addValue("name", logDev.DeviceName);
                                    ctrlVal.addValue("logDrvs", logDevVal);
                                }
                                outputMessage.AppendLine();
                                // Numbers devices from 1 in parse order; the number feeds the id
                                // value, the text header and the SMART measurement name.
                                int physicalDevCounter = 1;
                                foreach (PhysicalDevice phyDev in ctrlInfo.PhyDevices)
                                {
                                    ResultValue phyDevVal = new ResultValue();
                                    phyDevVal.addValue("id", physicalDevCounter.ToString());
                                    phyDevVal.addValue("pStateStr", phyDev.state);
                                    String s = phyDev.state.ToLower();
                                    outputMessage.AppendLine(string.Format(PHYSICAL_MESSAGE, physicalDevCounter));
                                    // A state passes if it contains 'online', 'raw' or 'through',
                                    // or equals 'ready' or one of the hot-spare states; 'failed'
                                    // always warns. Example: 'Online', 'Raw (Pass Through)' and
                                    // 'Hot Spare' pass, 'Rebuilding' warns.
                                    if ((!(s.Contains("online") || s.Equals("hot spare") || s.Equals("pooled hot-spare") || s.Equals(HOT_SPARE_OK) || s.Equals(HOT_SPARE_OK_SEC) || s.Equals(HOT_SPARE_AUTOREPLACE) || s.Contains("raw") || s.Contains("through") || s.Equals("ready"))) || s.Equals("failed"))
                                    {
                                        phyDevVal.addValue("pState", ResultState.warning);
                                        result.State = ResultState.warning;
                                        log.Debug("state of phy dev is causing error");
                                        errorInGroup = true;
                                    }
                                    else
                                    {
                                        phyDevVal.addValue("pState", ResultState.ok);
                                    }
                                    outputMessage.AppendLine("Physical Device Status : " + phyDev.state);
                                    // Location, vendor, model and serial number are written to the
                                    // result and text only when the parsed value is non-empty.
                                    if (!phyDev.reportedLocation.Equals(string.Empty))
                                    {
                                        phyDevVal.addValue("loc", phyDev.reportedLocation);
                                        outputMessage.AppendLine("Location: " + phyDev.reportedLocation);
                                    }
                                    // -1 means no SMART warnings line was parsed for the device.
                                    // With ignoreSMART, warnState is forced to ok but the count,
                                    // the error flag and the measurement are still recorded;
                                    // otherwise a count above 0 or a set error flag warns.
                                    if (!phyDev.smartWarnings.Equals(-1))
                                    {
                                        if(!ignoreSMART)
                                        {
                                            if (phyDev.smartWarnings > 0 || phyDev.smartErrorFlag)
                                            {
                                                phyDevVal.addValue("warnState", ResultState.warning);
                                                result.State = ResultState.warning;
                                                errorInGroup = true;
                                            }
                                            else
                                            {
                                                phyDevVal.addValue("warnState", ResultState.ok);
                                            }
                                        }
                                        else
                                        {
                                            phyDevVal.addValue("warnState", ResultState.ok);
                                        }
                                        
                                        if(phyDev.smartErrorFlag)
                                        {
                                            phyDevVal.addValue("smartErrFlag", 1);
                                        }
                                        phyDevVal.addValue("smartWarns", phyDev.smartWarnings);
                                            outputMessage.AppendLine("S.M.A.R.T warnings: " + phyDev.smartWarnings.ToString());
                                        result.MeasurementValues.setValue("Smart warnings on device " + physicalDevCounter.ToString(), Convert.ToDouble(phyDev.smartWarnings));
                                    }
                                    // Temperature, media errors and aborted commands share one
                                    // pattern: -1 as the device value means not reported and
                                    // yields undefined, -1 as the limit turns grading off and also
                                    // yields undefined, and otherwise only a value strictly above
                                    // the limit warns. Example: limit 45, a drive at 46 warns and
                                    // a drive at 45 passes.
                                    if (!phyDev.temp.Equals(-1))
                                    {
                                        if (!maxHDDTemp.Equals(-1))
                                        {
                                            if(phyDev.temp > maxHDDTemp)
                                            {
                                                result.State = ResultState.warning;
                                                phyDevVal.addValue("tempState", ResultState.warning);
                                                errorInGroup = true;
                                            }
                                            else
                                            {
                                                phyDevVal.addValue("tempState", ResultState.ok);
                                            }
                                        }
                                        else
                                        {
                                            phyDevVal.addValue("tempState", ResultState.undefined);
                                        }
                                        phyDevVal.addValue("temp", phyDev.temp);

                                        outputMessage.AppendLine("Temperature: " + phyDev.temp.ToString() + "C");
                                    }
                                    else
                                    {
                                        phyDevVal.addValue("tempState", ResultState.undefined);
                                    }
                                    if (!phyDev.mediaErrors.Equals(-1))
                                    {
                                        if (!maxMediaErrors.Equals(-1))
                                        {
                                            if(phyDev.mediaErrors > maxMediaErrors)
                                            {
                                                result.State = ResultState.warning;
                                                phyDevVal.addValue("mediaState", ResultState.warning);
                                                errorInGroup = true;
                                            }
                                            else
                                            {
                                                phyDevVal.addValue("mediaState", ResultState.ok);
                                            }
                                        }
                                        else
                                        {
                                            phyDevVal.addValue("mediaState", ResultState.undefined);
                                        }
                                        phyDevVal.addValue("mediaErrors", phyDev.mediaErrors);
                                        outputMessage.AppendLine("MediaErrors: " + phyDev.mediaErrors.ToString());
                                    }
                                    else
                                    {
                                        phyDevVal.addValue("mediaState", ResultState.undefined);
                                        // The mediaErrors entry then holds this text instead of a
                                        // number, so consumers see either a count or this marker
                                        // under the same key; abortedCmds below follows the same
                                        // rule.
                                        phyDevVal.addValue("mediaErrors", "N//A");
                                    }

                                    if (!phyDev.abortedCommands.Equals(-1))
                                    {
                                        if (!maxAbortedCommands.Equals(-1))
                                        {
                                            if (phyDev.abortedCommands > maxAbortedCommands)
                                            {
                                                result.State = ResultState.warning;
                                                phyDevVal.addValue("abortedCmdState", ResultState.warning);
                                                errorInGroup = true;
                                            }
                                            else
                                            {
                                                phyDevVal.addValue("abortedCmdState", ResultState.ok);
                                            }
                                        }
                                        else
                                        {
                                            phyDevVal.addValue("abortedCmdState", ResultState.undefined);
                                        }
                                        phyDevVal.addValue("abortedCmds", phyDev.abortedCommands);
                                        outputMessage.AppendLine("abortedCmds: " + phyDev.abortedCommands.ToString());
                                    }
                                    else
                                    {
                                        phyDevVal.addValue("abortedCmdState", ResultState.undefined);
                                        phyDevVal.addValue("abortedCmds", "N//A");
                                    }
                                    if (!phyDev.vendor.Equals(string.Empty))
                                    {
                                        phyDevVal.addValue("vendor", phyDev.vendor);
                                        outputMessage.AppendLine("Vendor: " + phyDev.vendor);
                                    }
                                    if (!phyDev.model.Equals(string.Empty))
                                    {
                                        phyDevVal.addValue("model", phyDev.model);
                                        outputMessage.AppendLine("Model: " + phyDev.model);
                                    }
                                    if (!phyDev.serialNumber.Equals(string.Empty))
                                    {
                                        phyDevVal.addValue("serialNumber", phyDev.serialNumber);
                                        outputMessage.AppendLine("Serial Number: " + phyDev.serialNumber);
                                    }
                                    // ssd comes from the 'SSD' line through bool.TryParse, so only
                                    // text reading 'true' in any case gives SSD; any other value,
                                    // such as 'No', is reported as HDD.
                                    string hallo = phyDev.ssd == true ? "SSD" : "HDD";
                                    phyDevVal.addValue("type", hallo);
                                    outputMessage.AppendLine("Type: " + hallo);
                                    ctrlVal.addValue("pDrvs", phyDevVal);
                                    physicalDevCounter++;
                                    outputMessage.AppendLine();
                                    log.Debug("PD data: " + phyDev.ToString());
                                }
                                outputMessage.AppendLine();
                                // A controller counts as successful only if none of its checks,
                                // including those of its logical and physical devices, set
                                // errorInGroup.
                                if (!errorInGroup)
                                {
                                    successfulControllersCount++;
                                }  
                                ctrlVals.Add(ctrlVal);
                            }
                            // All controller entries are nested under one ctrlInfo value whose
                            // state is warning when any controller failed; e.g. 2 controllers with
                            // 1 successful gives succCnt 1 and a warning overview. With no parsed
                            // controllers no ctrlInfo value is written.
                            if (ctrlVals.Count > 0)
                            {
                                ResultValue ctrlOVVal = null;
                                if(successfulControllersCount != ctrlVals.Count)
                                {
                                    result.State = ResultState.warning;
                                    ctrlOVVal = new ResultValue(ResultState.warning);
                                }
                                else
                                {
                                    ctrlOVVal = new ResultValue(ResultState.ok);
                                }
                                ctrlOVVal.addValue("succCnt", successfulControllersCount);
                                ctrlVals.ForEach(item =>
                                {
                                    ctrlOVVal.addValue("items", item);
                                });
                                result.addValue("ctrlInfo", ctrlOVVal);
                            }

                        }
                        catch(Exception e)
                        {
                            log.Error("Adaptec Raid getRAID Output", e);
                            outputMessage.AppendLine("--Could not read raid information");
                            result.State = ResultState.warning;
                            result.addValue("raidParsErr", new ResultValue(ResultState.warning));
                        }
                        
                    }
                }
                catch (Exception e)
                {
                    log.Error(" Adaptec Raid funcs, in check", e);
                    result.State = ResultState.warning;
                    result.Message = "No Adaptec Raid check could be made. Processing console output failed!";
                    result.addValue("unknownErr2", new ResultValue(ResultState.warning));
                }

                   // Event collection runs even when the controller stages warned, as long as the
                   // path stage passed; an exception here is only logged and adds no value to the
                   // result.
                   try
                {
                    OSInformation osinfo = new OSInformation();
                    List<EventData> eventList = new List<EventData>();
                    List<EventData> ignoredEvents = new List<EventData>();

                    // isOldOS selects the WMI query instead of wevtutil; only the wevtutil branch
                    // receives filterToOnlyErrors.
                    if (!osinfo.isOldOS())
                    {
                        eventList = getErrorsFromEventLogV2(filterToOnlyErrors);
                    }
                    else
                    {
                        eventList = getErrorsFromWMIV2();
                    }

                    // Iterates over an array copy so that matching entries can be removed from
                    // eventList inside the loop. Ignored cache events do not count toward eventCnt
                    // and are reported separately under ignEvtList.
                    if (ignoreCache)
                    {
                        foreach (EventData data in eventList.ToArray())
                        {
                            if (data.IsCacheError)
                            {
                                ignoredEvents.Add(data);
                                eventList.Remove(data);
                            }
                        }
                    }

                    // Any remaining event, of whatever level the query returned, makes the result
                    // a warning; the count goes under eventCnt and each event's local time and
                    // message under repeated eventList keys.
                    if (eventList.Count == 0)
                    {
                        outputMessage.AppendLine("OK: No bad event occured in the last 24 hours");
                        ResultValue opVal = new ResultValue(ResultState.ok);
                        result.addValue("eventCnt", opVal);
                        log.Debug("eventCnt OK added");
                    }
                    else
                    {
                        outputMessage.AppendLine("ERROR: " + eventList.Count.ToString() + " bad events occured in the last 24 hours");
                        result.State = ResultState.warning;
                        ResultValue opVal = new ResultValue(ResultState.warning);
                        opVal.addValue("count",eventList.Count);
                        result.addValue("eventCnt", opVal);
                        outputMessage.AppendLine();
                        outputMessage.AppendLine("Event List");
                        outputMessage.AppendLine("------------------------------------");
                        foreach (EventData data in eventList)
                        {
                            ResultValue aData = new ResultValue(ResultState.undefined);
                            aData.addValue("date", data.EventWritten.ToLocalTime().ToString());
                            aData.addValue("msg", data.FullMsg);
                            outputMessage.AppendLine("--Time written :" + data.EventWritten.ToLocalTime().ToString());
                            outputMessage.AppendLine("--Message      : " + data.FullMsg);
                            outputMessage.AppendLine();
                            result.addValue("eventList", aData);
                            log.Debug("eventCnt added");
                        }
                    }

                    // ignEvents is written in every case, with count 0 when nothing was ignored or
                    // ignoreCache is off, so consumers can always read that key.
                    if (ignoredEvents.Count > 0)
                    {
                        ResultValue ops = new ResultValue(ResultState.undefined);
                        ops.addValue("count", ignoredEvents.Count);
                        result.addValue("ignEvents", ops);
                        outputMessage.AppendLine();
                        outputMessage.AppendLine("Information: " + ignoredEvents.Count.ToString() + " ignored events (last 24 hours)");
                        foreach (EventData data in ignoredEvents)
                        {
                            ResultValue aData = new ResultValue(ResultState.undefined);
                            aData.addValue("date", data.EventWritten.ToLocalTime().ToString());
                            aData.addValue("msg", data.FullMsg);
                            outputMessage.AppendLine("--Time written :" + data.EventWritten.ToLocalTime().ToString());
                            outputMessage.AppendLine("--Message      : " + data.FullMsg);
                            outputMessage.AppendLine();
                            result.addValue("ignEvtList", aData);
                            log.Debug("ignored events added");
                        }
                    }
                    else
                    {
                        ResultValue ops = new ResultValue(ResultState.undefined);
                        ops.addValue("count", 0);
                        result.addValue("ignEvents", ops);
                        log.Debug("ignored events OK added");
                    }
                }
                catch(Exception e)
                {
                    log.Error("Adaptec Raid get Events",e);
                }
            }
            // The accumulated text becomes result.Message; this assignment replaces any message
            // set earlier in the call.
            result.Message = outputMessage.ToString();
            return result;
        }

        /// <summary>
        /// Returns DEFAULT_PATH joined with UTILITY when that file exists; otherwise the TOP_PATH
        /// value from the vendor registry key joined with UTILITY, or an empty string when the key
        /// is absent or reading it fails. The registry path is returned without checking that the
        /// file exists.
        /// </summary>
        private string determineUtilityPath()
        {
            String utilPath = string.Empty;
            if (!File.Exists(Path.Combine(DEFAULT_PATH, UTILITY)))
            {
                Microsoft.Win32.RegistryKey store = null;
                try
                {
                    // A missing key gives null and an empty result; a key without TOP_PATH makes
                    // GetValue return null, ToString then throws, and the catch leaves utilPath
                    // empty.
                    store = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adaptec\RAIDController\AAC\");
                    if (store != null)
                    {
                        utilPath = Path.Combine(store.GetValue("TOP_PATH").ToString(), UTILITY);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Adeptec Raid registry", e);
                }
                finally
                {
                    // Closing the key is wrapped on its own, so an exception while closing is
                    // swallowed and the path already found is still returned.
                    try
                    {
                        if(store != null)
                        {
                            store.Close();
                        }
                    }
                    catch(Exception)
                    {

                    }
                }
            }
            else
            {
                log.Debug( "returned  " + Path.Combine(DEFAULT_PATH, UTILITY));
                return Path.Combine(DEFAULT_PATH, UTILITY);
            }
            log.Debug("returned  " + utilPath);
            return utilPath;
        }

        /// <summary>
        /// Runs the utility with GETVERSION and reads the controller count from the first line
        /// containing CONTROLLER_NR. Blank output gets one retry after RETRYTIMER; output that is
        /// still blank or lacks that line returns 0, which the caller reports as no controllers.
        /// Example: 'Controllers found: 2' leaves ' 2' after the first colon, which is trimmed and
        /// parsed to 2.
        /// </summary>
        private int getControllers(String path)
        {
            string rawConsoleOutput = string.Empty;
            int numberControllers = 0;
            try
            {
                log.Debug("PFAD: " + path);
                rawConsoleOutput = startUtility(path, "GETVERSION");
                // Trim makes whitespace-only output count as empty, so it also gets the retry.
                if (string.IsNullOrEmpty(rawConsoleOutput.Trim()))
                {
                    log.Debug("Empty response, try again... ");
                    System.Threading.Thread.Sleep(RETRYTIMER);
                    rawConsoleOutput = startUtility(path, "GETVERSION");
                }
                log.Debug("GETVERSION RAW: " + rawConsoleOutput);

            }
            catch(Exception e)
            {
                log.Error("Adaptec Raid getControllers ", e);
                // Rethrown so that the caller's catch records ctrErr; startUtility has already
                // wrapped the underlying cause.
                throw e;
            }
            if(verbose)
            {
                log.Debug("Adaptec output GETVERSION: " + rawConsoleOutput.ToString());
            }
          
            if (!rawConsoleOutput.Equals(String.Empty))
            {
                StringReader strreader = new StringReader(rawConsoleOutput);
                string line = string.Empty;
                while ((line = strreader.ReadLine()) != null)
                {
                    if (line.ToLower().Contains(CONTROLLER_NR))
                    {
                        try
                        {
                            // A non-numeric count is logged and leaves numberControllers at 0, so
                            // the caller treats it like no controllers found.
                            numberControllers = int.Parse(line.Substring(line.IndexOf(":") + 1).Trim());
                        }
                        catch(Exception e)
                        {
                            log.Error("Adaptect Raid getControllers", e);
                        }
                        // Stops at the first matching line even when parsing failed, so later
                        // lines are never considered.
                        break;
                    }
                }

            }

            return numberControllers;
        }

        /// <summary>
        /// Runs GETCONFIG for one controller and parses the text line by line into one
        /// ControllerInformation. Every test is a separate if on the same line, so one line can
        /// fill several fields, and several branches read extra lines ahead, so the parser depends
        /// on the utility's line layout. Parsing ends at the end of the output or at the first
        /// 'enclosure services device' line, and any parse exception is rethrown wrapped.
        /// </summary>
        private ControllerInformation getRAIDStatus(String path, String args)
        {
            string rawConsoleOutput = string.Empty;
            ControllerInformation tmpControllerInformation = new ControllerInformation();
            try
            {
                rawConsoleOutput = startUtility(path, "GETCONFIG " + args);
                // Same single retry after RETRYTIMER as in getControllers; if the second response
                // is still blank, no fields or devices are parsed and an otherwise empty
                // ControllerInformation is returned.
                if (string.IsNullOrEmpty(rawConsoleOutput.Trim()))
                {
                    System.Threading.Thread.Sleep(RETRYTIMER);
                    rawConsoleOutput = startUtility(path, "GETCONFIG " + args);
                }
                log.Debug("GETCONFIG "+args + " RAW: " + rawConsoleOutput);
            }
            catch(Exception e)
            {
                log.Error("Adaptec Raid getRAIDStatus ", e);
                throw e;
            }
            log.Debug("Arguments for GETCONFIG: GETCONFIG " + args);
            if (verbose)
            {
                log.Debug("GETCONFIG in Adaptec Raid: " + rawConsoleOutput);
            }
            if (!rawConsoleOutput.Equals(String.Empty))
            {
                StringReader strreader = new StringReader(rawConsoleOutput);
                string line = string.Empty;
                // Fields parsed before the first logical or physical device header go into these
                // placeholder objects; each new header replaces the current one.
                LogicalDevice tmpLogicalDevice = new LogicalDevice();
                PhysicalDevice tmpPhysicalDevice = new PhysicalDevice();
                try
                {
                    // tempSet makes the first parsed temperature the controller's;
                    // logOrPhyDevSpecified, set by any logical or physical device header, lets
                    // later temperatures go to the current physical device.
                    bool tempSet = false;
                    bool logOrPhyDevSpecified = false;
                    while ((line = strreader.ReadLine()) != null)
                    {
                        String lowerCase = line.ToLower();
                        String[] splittedLine;
                        // Each field takes the second colon-separated part, trimmed; e.g.
                        // 'Controller Status : Optimal' gives 'Optimal'.
                        if (lowerCase.Contains("controller status"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpControllerInformation.ControllerStatus = splittedLine[1].Trim();
                        }
                        if (lowerCase.Contains("controller model"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpControllerInformation.Model = splittedLine[1].Trim();
                        }
                        // A plain 'serial number' line fills the controller serial only while it
                        // is still empty, so the first serial seen is kept unless an explicit
                        // 'controller serial number' line comes later and overwrites it.
                        if (lowerCase.Contains("controller serial number") || (lowerCase.Contains("serial number") && string.IsNullOrEmpty(tmpControllerInformation.Serial)))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpControllerInformation.Serial = splittedLine[1].Trim();
                        }
                        if (verbose)
                        {
                            log.Debug("cur line: " + line);
                        }
                        // Temperature lines that mention threshold, maximum, life-time or 'not
                        // supported', or that hold no digit, are skipped. The value is the text
                        // before the character preceding the first uppercase 'C'. Example:
                        // 'Temperature : 38 C/ 100 F' gives ' 38 C/ 100 F', with 'C' at index 4,
                        // so the substring of length 3, ' 38', parses to 38.
                        if ((lowerCase.Contains("temperature") && !lowerCase.Contains("threshold") && !lowerCase.Contains("maximum") && !lowerCase.Contains("life-time")) && !lowerCase.Contains("not supported"))
                        {

                            try
                            {
                                splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                if (System.Text.RegularExpressions.Regex.IsMatch(line, "\\d"))
                                {

                                    string val = splittedLine[1].Substring(0, splittedLine[1].IndexOf("C") - 1).Trim();
                                    int value = 0;
                                    string displayName = splittedLine[0].Trim();
                                    // Handles values written with 'deg': ' 38 deg C' is cut to '38
                                    // deg' and then becomes '38 ', which TryParse accepts; a
                                    // failed parse leaves value at 0.
                                    if (val.Contains("deg"))
                                    {
                                        val = val.Replace("deg", "");
                                    }
                                    int.TryParse(val, out value);
                                    if (!tempSet)
                                    {
                                        tmpControllerInformation.Temperature = value;
                                        tempSet = true;
                                    }
                                    else if (logOrPhyDevSpecified && (tmpPhysicalDevice.temp == -1))
                                    {
                                        // Device temperature lines whose label is longer than 12
                                        // characters are used only if the label contains
                                        // 'current'; shorter labels such as 'Temperature' (11
                                        // characters) are taken directly. Only the first accepted
                                        // value per device is kept, because temp must still be -1.
                                        if (displayName.Length > 12)
                                        {
                                            if (displayName.ToLower().Contains("current"))
                                            {
                                                tmpPhysicalDevice.temp = value;
                                            }
                                        }
                                        else
                                        {
                                            tmpPhysicalDevice.temp = value;
                                        }
                                    }
                                }

                            }
                            catch (Exception)
                            {
                                log.Debug("Temp exc");
                                // A temperature value without an uppercase 'C' makes Substring
                                // receive a negative length and lands here; the controller
                                // temperature is reset to -1 even when the line belonged to a
                                // device.
                                tmpControllerInformation.Temperature = -1;
                            }
                        }

                        // Reads a fixed layout after the header: skip a line, read the status
                        // line, skip a line, read the capacity line. Example: ' 99 percent' has
                        // 'percent' at index 4, so ' 99' parses to 99. The tests later in this
                        // pass run on the last line read here, and if the output ends inside the
                        // block, line is null and the whole controller fails.
                        if (lowerCase.Contains("controller battery information"))
                        {
                            strreader.ReadLine();
                            line = strreader.ReadLine();
                            lowerCase = line.ToLower();
                            if (lowerCase.Contains("status"))
                            {
                                splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                tmpControllerInformation.BatteryStatus = splittedLine[1].Trim();
                            }
                            strreader.ReadLine();
                            line = strreader.ReadLine();
                            lowerCase = line.ToLower();
                            if (lowerCase.Contains("capacity remaining"))
                            {
                                splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                string val = splittedLine[1].Substring(0, splittedLine[1].IndexOf("percent") - 1).Trim();
                                int value = 0;
                                int.TryParse(val, out value);
                                tmpControllerInformation.BatteryCapacity = value;
                            }
                        }
                        // Skips one line and takes the status from the line after it; 'overall
                        // backup unit status' below fills the same ZmmStatus field, so whichever
                        // of the two appears last is kept.
                        if (lowerCase.Contains("controller zmm information"))
                        {
                            strreader.ReadLine();
                            line = strreader.ReadLine();
                            lowerCase = line.ToLower();
                            if (lowerCase.Contains("status"))
                            {
                                splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                tmpControllerInformation.ZmmStatus = splittedLine[1].Trim();
                            }

                        }

                        if (lowerCase.Contains("overall backup unit status"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpControllerInformation.ZmmStatus = splittedLine[1].Trim();
                        }

                        // A logical device is added only when its 'status of logical device' line
                        // is seen, so its name must appear before its status to be reported.
                        if (lowerCase.Contains("logical device number"))
                        {
                            logOrPhyDevSpecified = true;
                            tmpLogicalDevice = new LogicalDevice();
                        }
                        if (lowerCase.Contains("logical device name"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpLogicalDevice.DeviceName = splittedLine[1].Trim();
                        }
                        if (lowerCase.Contains("status of logical device"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpLogicalDevice.Status = splittedLine[1].Trim();
                            tmpControllerInformation.LogDevices.Add(tmpLogicalDevice);
                        }

                        // A 'device #' line opens a new physical device whose state is read from
                        // the second line after the header; the tests later in this pass see that
                        // state line, not the header.
                        if (lowerCase.Contains("device #") )
                        {
                            logOrPhyDevSpecified = true;
                            tmpPhysicalDevice = new PhysicalDevice();
                            strreader.ReadLine();
                            line = strreader.ReadLine();
                            lowerCase = line.ToLower();
                            if (lowerCase.Contains("state"))
                            {
                                splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                tmpPhysicalDevice.state = splittedLine[1].Trim();
                            }
                        }
                        if(lowerCase.Contains("medium error count"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            // int.Parse is used here, so a non-numeric count throws and fails the
                            // whole controller through the catch below; the aborted command count
                            // follows the same rule.
                            tmpPhysicalDevice.mediaErrors = int.Parse(splittedLine[1].Trim());
                        }
                        if (lowerCase.Contains("aborted command count"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpPhysicalDevice.abortedCommands = int.Parse(splittedLine[1].Trim());
                        }
                        if (lowerCase.Contains("reported location"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpPhysicalDevice.reportedLocation = splittedLine[1].Trim();
                        }
                        // The vendor, model and serial number tests match any line containing
                        // those words, so controller lines such as 'Controller Model' also write
                        // into the current physical device object.
                        if (lowerCase.Contains("vendor"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpPhysicalDevice.vendor = splittedLine[1].Trim();
                        }
                        if (lowerCase.Contains("model"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpPhysicalDevice.model = splittedLine[1].Trim();
                        }
                        if (lowerCase.Contains("serial number"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            tmpPhysicalDevice.serialNumber = splittedLine[1].Trim();
                        }
                        // The SMART status line sets the error flag to false for 'No' and to true
                        // for any other value except 'Supported' and 'Not Supported', which are
                        // ignored; the comparisons are case-sensitive.
                        if (lowerCase.Contains("s.m.a.r.t.") && !lowerCase.Contains("warnings"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            //if not supported or not defined, ignore value
                            if (!splittedLine[1].Trim().Equals("Supported") && !splittedLine[1].Trim().Equals("Not Supported"))
                            {
                                if (splittedLine[1].Trim().Equals("No"))
                                {
                                    tmpPhysicalDevice.smartErrorFlag = false;
                                }
                                else
                                {
                                    tmpPhysicalDevice.smartErrorFlag = true;
                                }

                            }
                        }
                        // The warnings line takes 'No' or 'Yes' as 0 or 1 warning and sets the
                        // error flag to match; any other text is parsed as a count, and unparsable
                        // text gives 0.
                        if(lowerCase.Contains("s.m.a.r.t.") && lowerCase.Contains("warnings"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            int smartWarnings = 0;
                            if (splittedLine[1].Trim().Equals("No")|| splittedLine[1].Trim().Equals("Yes"))
                            {
                                if (splittedLine[1].Trim().Equals("No"))
                                {
                                    smartWarnings = 0;
                                    tmpPhysicalDevice.smartErrorFlag = false;
                                }
                                else
                                {
                                    smartWarnings = 1;
                                    tmpPhysicalDevice.smartErrorFlag = true;
                                }
                            }
                            else
                            {
                                int.TryParse(splittedLine[1].Trim(),out smartWarnings);
                            }
                           
                            tmpPhysicalDevice.smartWarnings = smartWarnings;
                        }
                        // A physical device joins the controller's list only when its 'SSD' line
                        // is reached, so that line closes each device record; lines after it still
                        // update the same object until the next 'device #' header replaces it.
                        if(lowerCase.Contains("ssd"))
                        {
                            splittedLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if(splittedLine[0].Trim().Equals("SSD"))
                            {
                                bool.TryParse(splittedLine[1].Trim(),out tmpPhysicalDevice.ssd);
                                tmpControllerInformation.PhyDevices.Add(tmpPhysicalDevice);
                            }
                        }

                        // Parsing stops at the first such line, so any devices listed after it are
                        // not read.
                        if (lowerCase.Contains("enclosure services device"))
                        {
                            break;
                        }
                    }
                }
                catch(Exception e)
                {
                    log.Error("Adaptect Raid readConsoleOutput", e);
                    // The wrapped message is what the caller copies into its raidErr value and
                    // readable text.
                    throw new Exception("Failed to handle controller result. Check quanevex log file for more information",e);
                }
            }
            log.Debug("finished controller data");
            return tmpControllerInformation;
        }

        /// <summary>
        /// Queries the Application log through wevtutil for storage-agent events from the last
        /// 86400000 ms (24 hours), rendered as XML inside a Log root, and turns each Event into
        /// EventData. With ignoreWarnings the levels are narrowed to 1 and 2, otherwise 1 to 3. Any
        /// failure, including unparsable output, is logged and the events collected so far are
        /// returned.
        /// </summary>
        private List<EventData> getErrorsFromEventLogV2(bool ignoreWarnings)
        {
            List<EventData> eventList = new List<EventData>();
            try
            {
                String validSchema = "http://schemas.microsoft.com/win/2004/08/events/event";
                // This first value is always replaced by one of the four branches below.
                String logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='Adaptec Storage Manager Agent'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                if (ignoreWarnings)
                {
                    // The alternative agent source name is queried whenever EventLog reports that
                    // source as registered; otherwise the original source name is used.
                    if (EventLog.SourceExists("maxView Storage Manager Agent"))
                    {
                        logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='maxView Storage Manager Agent'] and (Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                    }
                    else
                    {
                        logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='Adaptec Storage Manager Agent'] and (Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                    }
                }
                else
                {
                    if (EventLog.SourceExists("maxView Storage Manager Agent"))
                    {
                        logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='maxView Storage Manager Agent'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                    }
                    else
                    {
                        logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='Adaptec Storage Manager Agent'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                    }
                }
                var startInfo = new ProcessStartInfo("Wevtutil", logCommand);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                var proc = new Process { StartInfo = startInfo };
                proc.Start();
                // Waits at most 2000 ms, but ReadToEnd then blocks until the tool closes its
                // output, so the read decides when this returns.
                proc.WaitForExit(2000);
                string s = proc.StandardOutput.ReadToEnd();

                XmlDocument xmlDoc = new XmlDocument();
                // With /e:Log the output is one XML document whose Log root holds the events; with
                // no events the root has no children and the loop ends.
                xmlDoc.LoadXml(s);
                XPathNavigator nav = xmlDoc.CreateNavigator();
                XPathNodeIterator iter = nav.Select("/Log");
                while (iter.MoveNext())
                {
                    XPathNavigator nav2 = iter.Current;
                    if (!nav2.MoveToFirstChild())
                        break; // No events found.
                    do
                    {
                        // Navigate the whole XML. Couldn't determine why XPath is not working :| As I only need 
                        // Time created and the Description, I'll move to the nodes that describe them. In the case that 
                        // the description is empty, there is a second node type with the description. 
                        nav2.MoveToChild("System", validSchema);
                        // The navigator is moved down System/TimeCreated to its first attribute
                        // for the timestamp, then climbed back until it stands on the Event
                        // element, so that the sibling move at the end of the loop reaches the
                        // next event.
                        nav2.MoveToChild("TimeCreated", validSchema);
                        nav2.MoveToFirstAttribute();
                        DateTime ts_DateTime = nav2.ValueAsDateTime;
                        while (nav2.Name != "Event") { nav2.MoveToParent(); }
                        nav2.MoveToChild("RenderingInfo", validSchema);
                        nav2.MoveToChild("Message", validSchema);
                        string message = nav2.Value;
                        while (nav2.Name != "Event") { nav2.MoveToParent(); }

                        // Events with an empty rendered message fall back to the first
                        // EventData/Data value.
                        if (message == string.Empty)
                        {
                            nav2.MoveToChild("EventData", validSchema);
                            nav2.MoveToChild("Data", validSchema);
                            message = nav2.Value;
                            while (nav2.Name != "Event") { nav2.MoveToParent(); }
                        }
                        // Messages saying the write cache was restored are dropped entirely;
                        // messages saying it was disabled dynamically are kept but flagged, so the
                        // caller can set them aside when ignoreCache is on.
                        if (!message.ToLower().Contains("write cache is restored to original status dynamically on"))
                        {
                            EventData data = new EventData();
                            data.EventWritten = ts_DateTime;
                            data.FullMsg = message;
                            if(message.ToLower().Contains("write cache disabled dynamically"))
                            {
                                data.IsCacheError = true;
                            }
                            eventList.Add(data);
                        }
                    } while (nav2.MoveToNext()); // Move to the next Event
                }
            }
            catch(Exception e)
            {
                log.Error("Adaptec Raid funcs, eventLog", e);
            }
            return eventList;
        }
        /// <summary>
        /// Earlier text-producing form of the event query: it uses the same wevtutil command for
        /// the original source name and returns one formatted line per event written in the last
        /// day instead of EventData.
        /// </summary>
        [Obsolete("No longer in use")]
        private String getErrorsFromEventLog()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                String validSchema = "http://schemas.microsoft.com/win/2004/08/events/event";
                String logCommand = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='Adaptec Storage Manager Agent'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";
                var startInfo = new ProcessStartInfo("Wevtutil", logCommand);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                var proc = new Process { StartInfo = startInfo };
                proc.Start();
                proc.WaitForExit(2000);
                string s = proc.StandardOutput.ReadToEnd();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(s);
                XPathNavigator nav = xmlDoc.CreateNavigator();
                XPathNodeIterator iter = nav.Select("/Log");
                while (iter.MoveNext())
                {
                    XPathNavigator nav2 = iter.Current;
                    if (!nav2.MoveToFirstChild())
                        break; // No events found.
                    do
                    {
                        // Navigate the whole XML. Couldn't determine why XPath is not working :| As I only need 
                        // Time created and the Description, I'll move to the nodes that describe them.
                        nav2.MoveToChild("System", validSchema);
                        nav2.MoveToChild("TimeCreated", validSchema);
                        nav2.MoveToFirstAttribute();
                        DateTime ts_DateTime = nav2.ValueAsDateTime;
                        while (nav2.Name != "Event") { nav2.MoveToParent(); }
                        nav2.MoveToChild("RenderingInfo", validSchema);
                        nav2.MoveToChild("Message", validSchema);
                        string message = nav2.Value;
                        while (nav2.Name != "RenderingInfo") { nav2.MoveToParent(); }

                        if (ts_DateTime > DateTime.Now.AddDays(-1))
                        {
                            sb.AppendLine("Message from Adaptec Raid Controller, On " + ts_DateTime.ToString() + " : " + message);
                        }
                    } while (nav.MoveToNext()); // Move to the next Event
                }
            }
            catch(Exception e)
            {
                log.Error("Adaptec Raid funcs, eventLog", e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// WMI alternative used when isOldOS is true: it selects Win32_NTLogEvent rows from the
        /// local Application log for the agent source written within the last day, drops
        /// restored-cache messages and event types 3 and 4, and flags disabled-cache messages.
        /// Connection and query exceptions reach the caller, whose catch only logs them.
        /// </summary>
        private List<EventData> getErrorsFromWMIV2()
        {
            List<EventData> eventList = new List<EventData>();
            ManagementScope connectionScope = new ManagementScope();
            connectionScope.Path = new ManagementPath(@"\root\cimv2");

            connectionScope.Connect();

            // The lower time bound is converted with ManagementDateTimeConverter so that WMI can
            // compare it as a DMTF timestamp.
            using (ManagementObjectSearcher result = new ManagementObjectSearcher(connectionScope, new ObjectQuery("SELECT EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND SourceName ='Adaptec Storage Manager Agent' AND TimeGenerated > '" + ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1)) + "'")))
            {
                // The query is replaced before Get runs, so the alternative source name is
                // searched instead of the original whenever that source is registered.
                if (EventLog.SourceExists("maxView Storage Manager Agent"))
                {
                    result.Query = new ObjectQuery("SELECT EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND SourceName ='maxView Storage Manager Agent' AND TimeGenerated > '" + ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1)) + "'");
                }
                foreach (ManagementObject eventLog in result.Get())
                {
                    DateTime timestamp = ManagementDateTimeConverter.ToDateTime(eventLog["TimeGenerated"].ToString());
                    String msg = Convert.ToString(eventLog["Message"]);
                    if (!msg.ToLower().Contains("write cache is restored to original status dynamically on"))
                    {
                        int eventLogEventType = int.Parse(eventLog["EventType"].ToString());

                        if (eventLogEventType != 3
                                 && eventLogEventType != 4)
                        {
                            EventData data = new EventData();
                            data.EventWritten = timestamp;
                            data.FullMsg = msg;
                            if (msg.ToLower().Contains("write cache disabled dynamically"))
                            {
                                data.IsCacheError = true;
                            }
                            eventList.Add(data);
                            
                        }

                        try
                        {
                            // Each result object is disposed after it is read, and exceptions from
                            // disposing are ignored.
                            eventLog.Dispose();
                        }
                        catch (Exception)
                        {
                            // We don't care about this anyway... it is already cleaned up
                        }
                    }
                }
            }


            return eventList;
        }

        /// <summary>
        /// Text-producing form of the WMI query for the original source only: each event whose type
        /// is neither 3 nor 4 becomes one line with its local timestamp and message.
        /// </summary>
        private String getErrorsFromWMI()
        {
            StringBuilder sb = new StringBuilder();
            ManagementScope connectionScope = new ManagementScope();
            connectionScope.Path = new ManagementPath(@"\root\cimv2");

            connectionScope.Connect();

            using (ManagementObjectSearcher result = new ManagementObjectSearcher(connectionScope, new ObjectQuery("SELECT EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND SourceName ='Adaptec Storage Manager Agent' AND TimeGenerated > '" + ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1)) + "'")))
            {
                foreach (ManagementObject eventLog in result.Get())
                {
                    DateTime timestamp = ManagementDateTimeConverter.ToDateTime(eventLog["TimeGenerated"].ToString());
                    String msg = Convert.ToString(eventLog["Message"]);

                    int eventLogEventType = int.Parse(eventLog["EventType"].ToString());

                    if (eventLogEventType != 3
                             && eventLogEventType != 4)
                    {
                        sb.AppendLine("Message from Adaptec Raid Controller, On " + timestamp.ToString() + " : " + msg);
                    }

                    try
                    {
                        eventLog.Dispose();
                    }
                    catch (Exception)
                    {
                        // We don't care about this anyway... it is already cleaned up
                    }
                }
            }


            return sb.ToString();
        }

        /// <summary>
        /// Starts the utility with the given arguments, no window and redirected standard output,
        /// and returns everything it writes there. ReadToEnd blocks until the process closes its
        /// output, with no timeout. Any failure, such as a wrong path, is logged and rethrown
        /// wrapped, and the process handle is released in finally.
        /// </summary>
        private string startUtility(String path, String args)
        {
            Process utilityProcess = null;
            string utilityOutput = string.Empty;
            try
            {
                utilityProcess = new Process();

                ProcessStartInfo start = new ProcessStartInfo(path, args);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                // The folder of the executable becomes the working directory, so relative files
                // the tool opens are resolved next to it.
                start.WorkingDirectory = Path.GetDirectoryName(path);
                utilityProcess.StartInfo = start;
                utilityProcess.Start();
                utilityOutput = utilityProcess.StandardOutput.ReadToEnd();
            }
            catch (Exception e)
            {
                log.Error("Adaptec Raid startUtility with args " + args, e);
                throw new Exception("Failed ro read controller information", e);
            }
            finally
            {
                if (utilityProcess != null)
                {
                    utilityProcess.Close();
                }
            }
            return utilityOutput;
        }
    }
}
