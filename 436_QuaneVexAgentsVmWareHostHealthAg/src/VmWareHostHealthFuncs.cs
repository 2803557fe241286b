/*
 * Runs an embedded PowerCLI health script for one VMware host through a container link, parses the
 * JSON it returns, and turns each sensor group into Result values plus a readable multi-line
 * report. getHostHealth is the entry point. It resets the report, notes the script policy and
 * calls getDataFromScript; when the result then holds a connection, host-not-found, timeout or
 * PowerShell error key, it kills the PowerCLI shell, waits 30 seconds and tries once more.
 * getDataFromScript queues the script, waits for it, and walks the version, overall, hardware,
 * RAID, CPU, memory, storage, host bus adapter, SCSI LUN and LUN data, raising the state to
 * Warning on any bad entry; failures go to checkRequirements for a diagnosis. Three classifier
 * methods decide which states count as bad, and the getAvailable* methods run separate list
 * scripts to fill name-to-status dictionaries. The report builder and the empty-answer counter are
 * instance fields that carry over between these calls.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.PowerShell.API;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.VmWareHostHealthAgent
{
    /// <summary>
    /// Keeps the report text and the empty-answer counter as instance state, so a single instance
    /// remembers consecutive empty script answers across scheduled checks.
    /// </summary>
    class VmWareHostHealthFuncs
    {
        /// <summary>
        /// Report being built for the current check. getHostHealth replaces it at the start and
        /// again before the retry. getDataFromScript and checkRequirements append to it, and its
        /// final text becomes result.Message. The list methods also overwrite it with the builder
        /// that the error parser hands back.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Counts consecutive empty or not-running answers from the queued script and survives
        /// between calls on this instance. It lets the first one or two such answers return
        /// criticalError without any further diagnosis. Any non-empty script output resets it to
        /// zero.
        /// </summary>
        private int emptyCount = 0;

        /// <summary>
        /// Static logger keyed on the agent type rather than on this helper class, so all instances
        /// write to that one logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareHostHealthAgent));

        public VmWareHostHealthFuncs()
        {
        }

        /*
         * -ignoredDisksRaw added for ignoring disks, for example: disk1234;disk55;diskAbcde
        */
        public Result getHostHealth(string server, string username, string password, string host, bool reportGray, bool ignoreDisabled, string ignoredHostAdaptersRAW, string reportLevel, string guid, int interval, IContainerLink link, string ignoredDisksRaw, Result result)
        {
            // A fresh builder per call keeps text from an earlier check on this instance out of
            // this report.
            oldMessage = new StringBuilder();

            // Ensures there is a measurement container with unit Unit before any values are added;
            // an existing container is left untouched.
            if (result.MeasurementValues == null) result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Unit);

            //OCC parser
            List<string> ignoredDisks = new List<string>();
            // Splits the raw disk setting into names. The list is used only in the storage section
            // to skip entries whose Name matches exactly.
            ignoredDisks = OCCRemoteListParser.parseRemoteList(ignoredDisksRaw);

            // Header lines that every report starts with; the retry path writes the same two lines
            // again after it resets the builder.
            oldMessage.AppendLine("VmWare Host Overview");
            oldMessage.AppendLine("--------------------------------------");


            bool scriptAllowExec = true;
            try
            {
                // A disallowed script policy is only noted as a Notify value and a message line;
                // the check still goes on and tries to run the script. If the policy test itself
                // throws, the exception is only logged.
                if (!PSRequirements.AreScriptsAllowed())
                {

                    oldMessage.AppendLine("It is not allowed to execute scripts on this system, but this is required by our sensor and the PowerCLI");
                    result.addValue("scriPolErr", new ResultValue(ResultState.Notify));
                }
            }
            catch (Exception e)
            {
                log4.Error("VmWare Host scriptAll", e);
            }



            bool importHV = true;

            // Both flags are set to true above and are not changed, so the script is run on every
            // call.
            if (scriptAllowExec && importHV)
            {

                // Host bus adapter entries to skip, matched later against each adapter's Device
                // value, not its Name.
                List<string> ignoredHostbusAdapters = OCCRemoteListParser.parseRemoteList(ignoredHostAdaptersRAW);

                // First attempt. getDataFromScript appends to the oldMessage field directly and
                // may also replace it with a builder returned from the helpers.
                result = getDataFromScript(server, username, password, host, reportGray, ignoreDisabled, ignoredHostbusAdapters, ignoredDisks, reportLevel, interval, link, guid, result);

                // The result is serialized and searched as text for the key names that mark a
                // failed attempt. hostNotFound, timeOutScript and exPSError are written by
                // getDataFromScript; any of the four substrings anywhere in the JSON triggers the
                // retry.
                if (result.toJson().ToString().Contains("pConnErr") || result.toJson().ToString().Contains("hostNotFound") || result.toJson().ToString().Contains("timeOutScript") || result.toJson().ToString().Contains("exPSError"))
                {
                    // The shell to kill is identified by the same server, user name and encrypted
                    // password that were used to queue the script, with shell type PowerCLI.
                    PSInitArgs pSInitArgs = new PSInitArgs();
                    pSInitArgs.Servername = server;
                    pSInitArgs.Username = username;
                    pSInitArgs.Password = PowerShellAPI.Encrypt(password);

                    link.KillPowerShell(pSInitArgs, ShellType.PowerCLI);
                    //Sleep 30 seconds 
                    Thread.Sleep(30000);

                    // Values and text from the failed attempt are dropped, so the retry builds the
                    // report from scratch and the final result shows only its outcome.
                    result.Clear();
                    oldMessage = new StringBuilder();
                    oldMessage.AppendLine("VmWare Host Overview");
                    oldMessage.AppendLine("--------------------------------------");
                    log4.Debug("VMware Host TEST, retry");
                    // Second and last attempt. Whatever it returns, including another error key,
                    // is kept; there is no third try.
                    result = getDataFromScript(server, username, password, host, reportGray, ignoreDisabled, ignoredHostbusAdapters, ignoredDisks, reportLevel, interval, link, guid, result);

                }
            }
            // The report text is copied into the result only here, so the result returned from
            // getDataFromScript carries no message until this point.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Queues the embedded health script for host and blocks until it finishes, times out or is
        /// refused. It then fills result from the JSON and appends matching text to oldMessage.
        /// Only Warning and criticalError are set here, never a return to success, so one bad entry
        /// in any section leaves the whole check at Warning. Every path except the early
        /// criticalError returns and the parsed success path ends in checkRequirements, which adds
        /// a diagnosis block.
        /// </summary>
        private Result getDataFromScript(string server, string username, string password, string host, bool reportGray, bool ignoreDisabled, List<string> ignoredHostBusAdapters, List<string> ignoredDisks, string reportLevel, int interval, IContainerLink link, string guid, 
            Result result)
        {
            try
            {
                // Declare all variables    
                Assembly _assembly;
                _assembly = Assembly.GetExecutingAssembly();
                // The script is read from the assembly's embedded resources on every call. The
                // name must match the embedded resource exactly, since GetManifestResourceStream
                // returns null when no resource has that name.
                byte[] powerShellAsByteArray = StreamTools.convertStreamToByteArray(_assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareHostHealthAgent.VmWareHostHealth.ps1"));
                Dictionary<string, object> powerShellArgs = new Dictionary<string, object>();
                PSInitArgs pSInitArgs = new PSInitArgs();


                // Connection details go through PSInitArgs with the password encrypted; the script
                // itself receives only the host name as its hostname argument.
                pSInitArgs.Servername = server;
                pSInitArgs.Username = username;
                pSInitArgs.Password = PowerShellAPI.Encrypt(password);
                powerShellArgs.Add("hostname", host);

                PSResult pSResult = new PSResult();
                // The caller supplies the event that is signalled when the queued job ends, along
                // with a 3 minute timeout for the job itself.
                pSResult.WaitEvent = new ManualResetEvent(false);
                pSResult.TimeoutInMinutes = 3;

                log4.Debug("VMware Host TEST: before enqueue");
                // The link returns the PSResult to use from here on; its CurrentState shows
                // whether the job was accepted and is running.
                pSResult = link.EnqueuePowerShell(guid, powerShellAsByteArray, powerShellArgs, pSInitArgs, ShellType.PowerCLI, pSResult);

                log4.Debug("VMware Host TEST, current result: " + pSResult.CurrentState.ToString());
                // A forced quit returns criticalError at once, with no values, no report text and
                // no requirement check. The retry in getHostHealth does not react to this case
                // because no error key is added.
                if (pSResult.CurrentState == QueueStatus.ForceQuit)
                {
                  
                    result.State = ResultState.criticalError;

                    return result;
                }

                log4.Debug("VMware Host TEST, current result is not running: " + pSResult.CurrentState.ToString());
                // Only a running job is waited for. Any other state skips to the empty-answer
                // handling at the end of this method.
                if (pSResult.CurrentState == QueueStatus.Running)
                {
                    try
                    {
                        // The logged figure is EstimatedWaitingTime multiplied by 60 (×60000, then
                        // ÷1000.0), rounded to one decimal; for example 2 is logged as 120.0. Any
                        // failure while building the log line is ignored.
                        log4.Debug("Estimated waiting time in minutes is: " + Math.Round((pSResult.EstimatedWaitingTime * 60000) / 1000.0, 1).ToString());
                    }
                    catch (Exception e)
                    {
                        //no need for action
                    }

                    log4.Debug("VMware Host TEST,before wait one: " + pSResult.CurrentState.ToString());

                    // Waits up to 600000 ms, which is 10 minutes, on the job's event. WaitAny
                    // returns WaitTimeout when the event was not signalled in that time, and the
                    // state is then forced to Timeout.
                    if (WaitHandle.WaitAny(new WaitHandle[] { pSResult.WaitEvent }, 600000) == WaitHandle.WaitTimeout)
                    {
                        log4.Debug(" Timeout waitOne");
                        pSResult.CurrentState = QueueStatus.Timeout;
                    }

                    log4.Debug("VmWare QUEUE STATE: " + pSResult.CurrentState.ToString());
                    log4.Debug("VmWare Result: " + pSResult.Result);

                    // A timeout only sets Warning and adds timeOutScript. That key makes
                    // getHostHealth kill the shell and retry.
                    if (pSResult.CurrentState == QueueStatus.Timeout)
                    {
                        result.State = ResultState.Warning;
                        oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        result.addValue("timeOutScript", new ResultValue(ResultState.Warning));
                    }
                    else
                    {
                        log4.Debug("VMware Host TEST,in resulting: " + pSResult.CurrentState.ToString());
                        string psResult = pSResult.Result;

                        // Empty output is tolerated twice in a row. With emptyCount at 0 it
                        // becomes 1 and the check returns criticalError; at 1 it becomes 2 and
                        // returns criticalError again; at 2 it goes on to the error parser. A
                        // later non-empty answer sets the count back to 0.
                        if (String.IsNullOrEmpty(psResult))
                        {
                            if (emptyCount <= 1)
                            {
                                emptyCount++;
                                result.State = ResultState.criticalError;
                                return result;
                            }
                        }
                        else
                        {
                            emptyCount = 0;
                        }


                        // The shared parser returns a two-element array holding the possibly
                        // changed result and report builder. Both are taken back, since either may
                        // be a different instance.
                        object[] psResults = PScriptFuncs.getErrorMsg(psResult, result, oldMessage);
                        result = (Result)psResults[0];
                        oldMessage = (StringBuilder)psResults[1];

                        // Only output the parser left at success is read as data. Any other state
                        // skips straight to the requirement check in the else branch below.
                        if (result.State == ResultState.success)
                        {
                            try
                            {
                                // Turns the script's JSON into an object whose extraData holds the
                                // sensor sections; a null here means there was no usable object.
                                SimplePSObject resultPSObj = PowerShellAPI.convertJSONToSimpleObject(psResult);

                                if (result.State == ResultState.success)
                                {
                                    // Without an object there is nothing to parse, so the check
                                    // reports exPSError as a Warning, which also triggers the
                                    // retry in getHostHealth, and runs the requirement check.
                                    if (resultPSObj == null)
                                    {
                                        log4.Debug("resultPSObk is null");
                                        result.State = ResultState.Warning;
                                        result.addValue("exPSError", new ResultValue(ResultState.Warning));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        object[] objResults = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                        result = (Result)objResults[0];
                                        oldMessage = (StringBuilder)objResults[1];
                                    }
                                    else
                                    {
                                        log4.Debug("resultPSOj, try parsing data");
                                        // Each section below reads a named array from this object.
                                        // A missing key gives null, and calling Count on it
                                        // throws; the catch at the end of this block then stops
                                        // parsing, so later sections are skipped and psProcessErr
                                        // is added.
                                        JObject jObj = JObject.Parse(resultPSObj.extraData.ToJsonString());



                                        //FetchVerisonData
                                        try
                                        {
                                            // Version data is optional. Only the first array
                                            // element is read, and any failure to read it is
                                            // ignored without a message.
                                            JObject verObj = (JObject)((JArray)jObj["version"])[0];

                                            ResultValue resVersion = new ResultValue();
                                            String esxVer = ((JValue)verObj["esx"]).Value.ToString();
                                            String vcVer = ((JValue)verObj["vcenter"]).Value.ToString();

                                            resVersion.addValue("esx", esxVer);
                                            oldMessage.AppendLine("--ESX Version:" + esxVer);
                                            // The vCenter version is added only when it is
                                            // non-empty, so a host reached without one has just
                                            // the esx entry.
                                            if (!string.IsNullOrEmpty(vcVer))
                                            {
                                                resVersion.addValue("vcenter", vcVer);
                                                oldMessage.AppendLine("--VCenter Version:" + vcVer);
                                            }


                                            result.addValue("versionInfo", resVersion);

                                        }
                                        catch (Exception e) { }

                                        // The first overallInfo element must exist; its Name is
                                        // compared with the requested host before any sensor is
                                        // looked at.
                                        JObject overallBase = (JObject)((JArray)jObj["overallInfo"])[0];
                                        String nameHost = ((JValue)overallBase["Name"]).Value.ToString();
                                        oldMessage.AppendLine("--Name:" + nameHost);
                                        log4.Debug("nameHost: " + nameHost + "||host:" + host);
                                        // Plain ordinal equality, so "esx01" and "ESX01" do not
                                        // match. On a mismatch no sensor sections are parsed, and
                                        // the hostNotFound key makes getHostHealth retry once.
                                        if (nameHost != host)
                                        {
                                            oldMessage.AppendLine("No information for the chosen host " + host + " found!");
                                            result.State = ResultState.Warning;
                                            ResultValue hostNameVal = new ResultValue(ResultState.Warning);
                                            hostNameVal.addValue("name", host);
                                            result.addValue("hostNotFound", hostNameVal);
                                        }
                                        else
                                        {
                                            ResultValue resOV = null;
                                            //Overall State
                                            if (isStateReallyAnError(((JValue)overallBase["OverallStatus"]).Value.ToString(), reportLevel, reportGray))
                                            {
                                                oldMessage.AppendLine("--ERROR: Overall status is " + ((JValue)overallBase["OverallStatus"]).Value.ToString());
                                                resOV = new ResultValue(ResultState.Warning);

                                                result.State = ResultState.Warning;
                                            }
                                            else
                                            {
                                                oldMessage.AppendLine("--OK: Overall status is " + ((JValue)overallBase["OverallStatus"]).Value.ToString());
                                                resOV = new ResultValue(ResultState.success);
                                            }

                                            // overall and host are recorded whether the status is
                                            // good or bad; only the state of the value differs.
                                            resOV.addValue("overall", ((JValue)overallBase["OverallStatus"]).Value.ToString());
                                            resOV.addValue("host", ((JValue)overallBase["Name"]).Value.ToString());
                                            result.addValue("overallInfo", resOV);

                                            //Hardware




                                            JArray jArrHard = (JArray)jObj["HardwareSensors"];

                                            // Hardware entries with sensorType "storage" are
                                            // collected here and reported with the storage section
                                            // instead of as hardware.
                                            List<JObject> storageSensorToAddLater = new List<JObject>();

                                            //Hardware
                                            if (jArrHard.Count > 0)
                                            {
                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("Hardware-Sensors");

                                                // stateBad decides whether the one-line hardware OK
                                                // summary is written. RAID entries are set aside and
                                                // reported in their own block after the loop.
                                                bool stateBad = false;
                                                List<JObject> raidSensorBackup = new List<JObject>();
                                                foreach (JObject d in jArrHard)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();
                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String sensorSummary = ((JValue)d["Summary"]).Value.ToString();


                                                    // A case-insensitive match on "raid" anywhere in the
                                                    // name moves the entry to the RAID block. The
                                                    // empty-name test comes first, so an unnamed entry
                                                    // is skipped even though it is never a RAID entry.
                                                    bool isSensorRaid = sensorName.ToLower().Contains("raid");
                                                    if (sensorName == string.Empty)
                                                    {
                                                        continue;
                                                    }
                                                    else if (isSensorRaid)
                                                    {
                                                        //move raid sensors down
                                                        log4.Debug("added hardware raid sensor: " + sensorName + " summ: " + sensorSummary);
                                                        raidSensorBackup.Add(d);
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        //check if exists
                                                        //remove storage module sensor from hardware and add later to storage section
                                                        try
                                                        {
                                                            // sensorType is optional. Entries without it stay in
                                                            // the hardware section, and a failure while reading
                                                            // it is ignored so the entry is still classified as
                                                            // hardware.
                                                            String sensorType = string.Empty;

                                                            if (d.ContainsKey("sensorType"))
                                                            {
                                                                sensorType = ((JValue)d["sensorType"]).Value.ToString();
                                                            }
                                                            if (sensorType == "storage")
                                                            {
                                                                log4.Debug("added hardware storage sensor: " + sensorName + " sum: " + sensorSummary);
                                                                storageSensorToAddLater.Add(d);
                                                                continue;
                                                            }

                                                        }
                                                        catch (Exception e)
                                                        {

                                                        }

                                                        // Only bad hardware sensors are recorded, each under
                                                        // the hardErrList key with name, status and summary.
                                                        // Good ones produce no value and no line.
                                                        if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                        {
                                                            result.State = ResultState.Warning;
                                                            stateBad = true;
                                                            oldMessage.AppendLine("--Sensor: " + sensorName + " has a bad state: " + sensorState);

                                                            if (sensorSummary != string.Empty)
                                                            {
                                                                oldMessage.AppendLine("------Summary: " + sensorSummary);
                                                            }


                                                            ResultValue hSenVal = new ResultValue(ResultState.Warning);

                                                            hSenVal.addValue("name", sensorName);
                                                            hSenVal.addValue("status", sensorState);
                                                            hSenVal.addValue("summary", sensorSummary);

                                                            result.addValue("hardErrList", hSenVal);
                                                        }


                                                    }


                                                }
                                                //Add ok outgoing message
                                                if (!stateBad)
                                                {
                                                    // The count shown is the full length of the hardware
                                                    // array. It includes unnamed entries and those moved
                                                    // to the RAID and storage sections; for example, 10
                                                    // entries with 2 RAID and 1 storage entry still
                                                    // report 10 checked.
                                                    oldMessage.AppendLine("--OK: Hardware sensors  ( " + jArrHard.Count.ToString() + " checked )");

                                                    ResultValue okCheckOut = new ResultValue(ResultState.success);
                                                    okCheckOut.addValue("checked", jArrHard.Count);

                                                    result.addValue("hardwareOK", okCheckOut);

                                                }

                                                try
                                                {

                                                    // Every set-aside RAID entry gets a line and a
                                                    // value, good or bad. Any exception in this block is
                                                    // swallowed, so a RAID entry with a missing field
                                                    // drops the rest of the RAID output without changing
                                                    // the state.
                                                    if (raidSensorBackup.Count > 0)
                                                    {
                                                        List<ResultValue> raidSenList = new List<ResultValue>();

                                                        int okCntRaid = 0;
                                                        StringBuilder raidMsgNew = new StringBuilder();
                                                        foreach (JObject d in raidSensorBackup)
                                                        {
                                                            String sensorName = ((JValue)d["Name"]).Value.ToString();
                                                            String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                            String sensorSummary = ((JValue)d["Summary"]).Value.ToString();

                                                            ResultValue resRaidSense = null;


                                                            if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                            {
                                                                raidMsgNew.AppendLine("--ERROR: " + sensorName + " has a bad state," + sensorState);
                                                                result.State = ResultState.Warning;

                                                                resRaidSense = new ResultValue(ResultState.Warning);

                                                                if (sensorSummary != string.Empty)
                                                                {
                                                                    raidMsgNew.AppendLine("------Summary: " + sensorSummary);
                                                                }


                                                            }
                                                            else
                                                            {
                                                                okCntRaid++;
                                                                raidMsgNew.AppendLine("--OK: " + sensorName + " has state " + sensorState);
                                                                resRaidSense = new ResultValue(ResultState.success);
                                                            }

                                                            resRaidSense.addValue("name", sensorName);
                                                            resRaidSense.addValue("status", sensorState);
                                                            resRaidSense.addValue("summary", sensorSummary);

                                                            raidSenList.Add(resRaidSense);
                                                        }


                                                        // Each RAID entry appends at least one line, so this
                                                        // text is non-empty whenever there was any RAID
                                                        // entry.
                                                        if (raidMsgNew.ToString() != string.Empty)
                                                        {
                                                            oldMessage.AppendLine();
                                                            oldMessage.AppendLine("Raid-Sensors (and Drivers)");
                                                            oldMessage.AppendLine("-----------------");
                                                            oldMessage.AppendLine(raidMsgNew.ToString());

                                                        }

                                                        if (raidSenList.Count > 0)
                                                        {

                                                            ResultValue raidOVVal = null;
                                                            // The group is Warning unless every entry was OK;
                                                            // for example, 3 RAID entries with 1 bad give okCnt
                                                            // 2, which differs from 3, so the group value is
                                                            // Warning.
                                                            if (okCntRaid != raidSenList.Count)
                                                            {
                                                                result.State = ResultState.Warning;
                                                                raidOVVal = new ResultValue(ResultState.Warning);
                                                            }
                                                            else
                                                            {
                                                                raidOVVal = new ResultValue(ResultState.success);
                                                            }

                                                            raidOVVal.addValue("okCnt", okCntRaid);

                                                            // Each entry value is added separately under the
                                                            // same "items" key of the group value, after okCnt.
                                                            raidSenList.ForEach(item => raidOVVal.addValue("items", item));
                                                            result.addValue("raidList", raidOVVal);

                                                        }


                                                    }
                                                    else
                                                    {

                                                        // This note is only written when there are hardware
                                                        // sensors but none has "raid" in its name. With no
                                                        // hardware sensors at all, the branch at the bottom
                                                        // applies instead and no RAID note appears.
                                                        oldMessage.AppendLine();
                                                        oldMessage.AppendLine("Raid-Sensors (and Drivers)");
                                                        oldMessage.AppendLine("-----------------");
                                                        oldMessage.AppendLine("--INFO: No Raid hardware or drivers detected! Please make sure you installed the needed drivers or software from the manufacturer. If you can see the status via the vsphere client, it should be available to PowerCLI too.");
                                                        result.addValue("noRaidInfo", new ResultValue(ResultState.Notify));
                                                    }


                                                }
                                                catch (Exception e)
                                                {
                                                    //not a problem because no raid sensors available
                                                }
                                            }
                                            else
                                            {
                                                // Missing hardware sensors add only a Notify value
                                                // and do not change the result state.
                                                result.addValue("noHardwareFound", new ResultValue(ResultState.Notify));

                                                oldMessage.AppendLine("--INFO: No Hardware Sensors found via PowerCLI. Please make sure that your VmWare environment is properly setup and that you can see the hardware status via the vsphere Client.");
                                            }


                                            //CPU
                                            JArray jArrCPU = (JArray)jObj["CPUSensors"];

                                            // CPU sensors follow the same pattern as RAID: unnamed
                                            // entries are skipped, every named entry gets a line
                                            // and an item value, and the group is Warning unless
                                            // all were OK.
                                            if (jArrCPU.Count > 0)
                                            {
                                                

                                                StringBuilder cpuMsgNew = new StringBuilder();

                                                List<ResultValue> cpuSenList = new List<ResultValue>();

                                                int okCntCPU = 0;


                                                foreach (JObject d in jArrCPU)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();

                                                    if (sensorName == string.Empty)
                                                    {
                                                        continue;
                                                    }


                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String sensorSummary = ((JValue)d["Summary"]).Value.ToString();

                                                    ResultValue resCpu = null;

                                                    // The CPU state is classified like hardware states,
                                                    // so a yellow CPU sensor counts as bad only when
                                                    // reportLevel is exactly "yellow".
                                                    if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                    {

                                                        cpuMsgNew.AppendLine("--ERROR: " + sensorName + " has a bad state," + sensorState);
                                                        result.State = ResultState.Warning;

                                                        resCpu = new ResultValue(ResultState.Warning);
                                                        

                                                        if (sensorSummary != string.Empty)
                                                        {
                                                            cpuMsgNew.AppendLine("------Summary: " + sensorSummary);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        okCntCPU++;
                                                        cpuMsgNew.AppendLine("--OK: " + sensorName + " has state " + sensorState);

                                                        resCpu = new ResultValue(ResultState.success);
                                                    }

                                                    resCpu.addValue("name", sensorName);
                                                    resCpu.addValue("status", sensorState);
                                                    resCpu.addValue("summary", sensorSummary);

                                                    cpuSenList.Add(resCpu);
                                                }

                                                // The header is only written when at least one named
                                                // CPU entry produced a line, so an array holding
                                                // only unnamed entries leaves no CPU block in the
                                                // report.
                                                if (cpuMsgNew.ToString() != string.Empty)
                                                {
                                                    oldMessage.AppendLine();
                                                    oldMessage.AppendLine("CPU-Sensors");
                                                    oldMessage.AppendLine("-----------------");
                                                    oldMessage.AppendLine(cpuMsgNew.ToString());

                                                }

                                                if (cpuSenList.Count > 0)
                                                {

                                                    ResultValue cpuOVVal = null;
                                                    // okCntCPU counts only the good named entries, so
                                                    // any single bad CPU sensor makes the group Warning.
                                                    if (okCntCPU != cpuSenList.Count)
                                                    {
                                                        result.State = ResultState.Warning;
                                                        cpuOVVal = new ResultValue(ResultState.Warning);
                                                    }
                                                    else
                                                    {
                                                        cpuOVVal = new ResultValue(ResultState.success);
                                                    }

                                                    cpuOVVal.addValue("okCnt", okCntCPU);

                                                    cpuSenList.ForEach(item => cpuOVVal.addValue("items", item));
                                                    result.addValue("cpuList", cpuOVVal);

                                                }


                                            }
                                            else
                                            {


                                                // An empty CPU array adds a Notify value and an
                                                // ERROR line but does not lower the result state.
                                                oldMessage.AppendLine();
                                               
                                                oldMessage.AppendLine("CPU-Sensors");
                                                oldMessage.AppendLine("-----------------");
                                                result.addValue("noCpuFound", new ResultValue(ResultState.Notify));

                                                oldMessage.AppendLine("--ERROR: No CPU Sensors found via PowerCLI. Please make sure that your VmWare environment is properly setup and that you can see the hardware status via the vsphere Client.");
                                            }
                                            //Memory

                                            JArray jArrMem = (JArray)jObj["MemorySensors"];

                                            // Memory sensors follow the CPU pattern. There is no
                                            // branch for an empty memory array, so that case adds
                                            // neither a value nor a line.
                                            if (jArrMem.Count > 0)
                                            {

                                               

                                                StringBuilder memMsgNew = new StringBuilder();

                                                List<ResultValue> memSenList = new List<ResultValue>();

                                                int okCntMem = 0;


                                                foreach (JObject d in jArrMem)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();

                                                    if (sensorName == string.Empty)
                                                    {
                                                        continue;

                                                    }

                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String sensorSummary = ((JValue)d["Summary"]).Value.ToString();

                                                    ResultValue resMem = null;

                                                    // Same classifier and same rules as the CPU block;
                                                    // the state is raised to Warning as soon as one
                                                    // memory sensor is bad.
                                                    if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                    {

                                                        memMsgNew.AppendLine("--ERROR: " + sensorName + " has a bad state," + sensorState);
                                                        result.State = ResultState.Warning;

                                                        resMem = new ResultValue(ResultState.Warning);

                                                        if (sensorSummary != string.Empty)
                                                        {
                                                            memMsgNew.AppendLine("------Summary: " + sensorSummary);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        okCntMem++;
                                                        memMsgNew.AppendLine("--OK: " + sensorName + " has state " + sensorState);

                                                        resMem = new ResultValue(ResultState.success);
                                                    }

                                                    resMem.addValue("name", sensorName);
                                                    resMem.addValue("status", sensorState);
                                                    resMem.addValue("summary", sensorSummary);

                                                    memSenList.Add(resMem);
                                                }


                                                if (memMsgNew.ToString() != string.Empty)
                                                {
                                                    oldMessage.AppendLine();
                                                    oldMessage.AppendLine("Memory-Sensors");
                                                    oldMessage.AppendLine("-----------------");
                                                    oldMessage.AppendLine(memMsgNew.ToString());

                                                }

                                                if (memSenList.Count > 0)
                                                {

                                                    ResultValue memOVVal = null;
                                                    // The group state for memory is Warning whenever
                                                    // okCntMem is below the number of named entries
                                                    // added to memSenList.
                                                    if (okCntMem != memSenList.Count)
                                                    {
                                                        result.State = ResultState.Warning;
                                                        memOVVal = new ResultValue(ResultState.Warning);
                                                    }
                                                    else
                                                    {
                                                        memOVVal = new ResultValue(ResultState.success);
                                                    }

                                                    memOVVal.addValue("okCnt", okCntMem);

                                                    memSenList.ForEach(item => memOVVal.addValue("items", item));
                                                    result.addValue("memList", memOVVal);

                                                }

                                            }

                                            //Storage and State
                                            JArray jArrStorage = (JArray)jObj["StorageSensors"];

                                            try
                                            {
                                                // Storage-type hardware entries are appended to the
                                                // storage array here, so the storage loop and the
                                                // ignore list cover them too. Any exception while
                                                // appending is swallowed.
                                                if (storageSensorToAddLater.Count > 0)
                                                {
                                                    foreach (JObject d in storageSensorToAddLater)
                                                    {
                                                        jArrStorage.Add(d);
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {

                                            }

                                            // Storage sensors follow the CPU pattern, with one
                                            // extra rule: names on the ignore list are skipped
                                            // before classification and do not count toward okCnt
                                            // or the item list.
                                            if (jArrStorage.Count > 0)
                                            {
                                               

                                                
                                                StringBuilder storageMsgNew = new StringBuilder();

                                                List<ResultValue> stoSenList = new List<ResultValue>();

                                                int okCntStor = 0;


                                                foreach (JObject d in jArrStorage)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();

                                                    if (sensorName == string.Empty)
                                                    {
                                                        continue;
                                                    }
                                                    else if (ignoredDisks.Contains(sensorName))
                                                    {
                                                        log4.Debug("ignored disk: " + sensorName);
                                                        continue;
                                                    }

                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String sensorSummary = ((JValue)d["Summary"]).Value.ToString();

                                                    ResultValue resSto = null;

                                                    if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                    {


                                                        storageMsgNew.AppendLine("--ERROR: " + sensorName + " has a bad state," + sensorState);
                                                        result.State = ResultState.Warning;

                                                        resSto = new ResultValue(ResultState.Warning);

                                                        if (sensorSummary != string.Empty)
                                                        {
                                                            storageMsgNew.AppendLine("------Summary: " + sensorSummary);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        okCntStor++;
                                                        storageMsgNew.AppendLine("--OK: " + sensorName + " has state " + sensorState);
                                                        resSto = new ResultValue(ResultState.success);
                                                    }

                                                    resSto.addValue("name", sensorName);
                                                    resSto.addValue("status", sensorState);
                                                    resSto.addValue("summary", sensorSummary);

                                                    stoSenList.Add(resSto);
                                                }

                                                if (storageMsgNew.ToString() != string.Empty)
                                                {
                                                    oldMessage.AppendLine();
                                                    oldMessage.AppendLine("Storage-Sensors");
                                                    oldMessage.AppendLine("-----------------");
                                                    oldMessage.AppendLine(storageMsgNew.ToString());

                                                }

                                                if (stoSenList.Count > 0)
                                                {

                                                    ResultValue storOVVal = null;
                                                    // Ignored and unnamed disks are not in stoSenList,
                                                    // so an ignored bad disk cannot turn the storage
                                                    // group into a Warning.
                                                    if (okCntStor != stoSenList.Count)
                                                    {
                                                        result.State = ResultState.Warning;
                                                        storOVVal = new ResultValue(ResultState.Warning);
                                                    }
                                                    else
                                                    {
                                                        storOVVal = new ResultValue(ResultState.success);
                                                    }

                                                    storOVVal.addValue("okCnt", okCntStor);

                                                    stoSenList.ForEach(item => storOVVal.addValue("items", item));
                                                    result.addValue("storList", storOVVal);

                                                }

                                            }

                                            //Hostbusadapter and State
                                            JArray jArrHostbus = (JArray)jObj["HostbusAdapters"];

                                            // The header is written as soon as the array is
                                            // non-empty, even if every adapter turns out to be
                                            // ignored and no line follows it.
                                            if (jArrHostbus.Count > 0)
                                            {
                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("Hostbus Adapter-Sensors");
                                                oldMessage.AppendLine("-----------------");

                                                List<ResultValue> hostBusSenList = new List<ResultValue>();

                                                int okCntHost = 0;
                                                int totalCountHost = 0;

                                                foreach (JObject d in jArrHostbus)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();
                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String device = ((JValue)d["Device"]).Value.ToString();

                                                    // Adapters are ignored by their Device value, the
                                                    // same value that getAvailableHostbusAdapter returns
                                                    // as dictionary keys.
                                                    if (ignoredHostBusAdapters.Contains(device))
                                                    {
                                                        log4.Debug("ignored hostbus: " + device);
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        totalCountHost++;
                                                    }

                                                    ResultValue resHostBus = null;

                                                    if (isStateReallyAnError(sensorState, reportLevel, reportGray))
                                                    {

                                                        // Adapter lines go straight into the report, unlike
                                                        // the CPU, memory and storage blocks, which collect
                                                        // their lines first. No summary text is written for
                                                        // adapters.
                                                        oldMessage.AppendLine("--ERROR: " + sensorName + " (device " + device + " ) has a bad state," + sensorState);
                                                        result.State = ResultState.Warning;

                                                        resHostBus = new ResultValue(ResultState.Warning);


                                                    }
                                                    else
                                                    {
                                                        okCntHost++;
                                                        oldMessage.AppendLine("--OK: " + sensorName + " (device " + device + " ) has state " + sensorState);
                                                        resHostBus = new ResultValue(ResultState.success);
                                                    }

                                                    resHostBus.addValue("name", sensorName);
                                                    resHostBus.addValue("status", sensorState);
                                                    resHostBus.addValue("device", device);

                                                    hostBusSenList.Add(resHostBus);
                                                }

                                                // Only adapters that were not ignored are counted.
                                                // For example, 3 adapters with 1 ignored and 1 bad
                                                // give totalCountHost 2 and okCntHost 1, so the
                                                // group is Warning; with all 3 ignored no
                                                // hostbusList value is added.
                                                if (totalCountHost > 0)
                                                {

                                                    ResultValue hostBusOVVal = null;
                                                    if (okCntHost != totalCountHost)
                                                    {
                                                        result.State = ResultState.Warning;
                                                        hostBusOVVal = new ResultValue(ResultState.Warning);
                                                    }
                                                    else
                                                    {
                                                        hostBusOVVal = new ResultValue(ResultState.success);
                                                    }

                                                    hostBusOVVal.addValue("okCnt", okCntHost);

                                                    hostBusSenList.ForEach(item => hostBusOVVal.addValue("items", item));
                                                    result.addValue("hostbusList", hostBusOVVal);

                                                }

                                            }

                                            //SCSILUN
                                            JArray jArrSCSILUN = (JArray)jObj["SCSILun"];

                                            // SCSI LUNs use their own classifier, which takes
                                            // reportLevel but not reportGray. Only entries that
                                            // classify as bad produce a value.
                                            if (jArrSCSILUN.Count > 0)
                                            {

                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("SCSI LUN-Sensors");
                                                oldMessage.AppendLine("-----------------");
                                                bool stateBad = false;
                                                foreach (JObject d in jArrSCSILUN)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();
                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    if (isScsiLunReallyAnError(sensorState, reportLevel))
                                                    {

                                                        ResultValue resScsi = null;

                                                        // A bad entry whose name contains "CD-ROM"
                                                        // (case-sensitive) is recorded as Notify and leaves
                                                        // both the result state and stateBad unchanged.
                                                        if (!sensorName.Contains("CD-ROM"))
                                                        {
                                                            result.State = ResultState.Warning;
                                                            stateBad = true;
                                                            oldMessage.AppendLine("--Sensor: " + sensorName + " has a bad state: " + sensorState);
                                                            resScsi = new ResultValue(ResultState.Warning);

                                                        }
                                                        else
                                                        {

                                                            resScsi = new ResultValue(ResultState.Notify);
                                                            oldMessage.AppendLine("--Sensor: " + sensorName + " has state: " + sensorState);

                                                        }


                                                        resScsi.addValue("name", sensorName);
                                                        resScsi.addValue("status", sensorState);


                                                        result.addValue("scscilunErrList", resScsi);
                                                    }
                                                }
                                                //Add ok outgoing message
                                                if (!stateBad)
                                                {
                                                    // The summary appears when no non-CD-ROM entry was
                                                    // bad, even if CD-ROM entries were listed above it.
                                                    // The count is the full array length.
                                                    oldMessage.AppendLine("--OK: SCSI LUN sensors  ( " + jArrSCSILUN.Count.ToString() + " checked )");

                                                    ResultValue okCheckOut = new ResultValue(ResultState.success);
                                                    okCheckOut.addValue("checked", jArrSCSILUN.Count);

                                                    result.addValue("scsilunsOK", okCheckOut);

                                                }
                                            }


                                            //LUN
                                            JArray jArrLUN = (JArray)jObj["Lun"];

                                            // LUN states are judged only by ignoreDisabled;
                                            // reportLevel and reportGray play no part here.
                                            if (jArrLUN.Count > 0)
                                            {
                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("LUN-Sensors");
                                                oldMessage.AppendLine("-----------------");
                                                bool stateBad = false;
                                                foreach (JObject d in jArrLUN)
                                                {
                                                    String sensorName = ((JValue)d["Name"]).Value.ToString();
                                                    String sensorState = ((JValue)d["Status"]).Value.ToString();
                                                    String sensorPathState = ((JValue)d["PathState"]).Value.ToString();
                                                    // A bad LUN is recorded with its path state as well,
                                                    // under the lunErrList key, and raises the result to
                                                    // Warning.
                                                    if (isLunReallyAnError(sensorState, ignoreDisabled))
                                                    {
                                                        result.State = ResultState.Warning;
                                                        stateBad = true;
                                                        oldMessage.AppendLine("--Sensor: " + sensorName + " has a bad state: " + sensorState);

                                                        ResultValue resLun = new ResultValue(ResultState.Warning);

                                                        
                                                        resLun.addValue("name", sensorName);
                                                        resLun.addValue("status", sensorState);
                                                        resLun.addValue("pathStatus", sensorPathState);


                                                        result.addValue("lunErrList", resLun);
                                                    }
                                                }
                                                //Add ok outgoing message
                                                if (!stateBad)
                                                {
                                                    // Written only when no LUN was bad; the count
                                                    // includes every entry in the array.
                                                    oldMessage.AppendLine("--OK: LUN sensors  ( " + jArrLUN.Count.ToString() + " checked )");

                                                    ResultValue okCheckOut = new ResultValue(ResultState.success);
                                                    okCheckOut.addValue("checked", jArrLUN.Count);

                                                    result.addValue("lunsOK", okCheckOut);

                                                }
                                            }


                                        }
                                    }

                                }



                            }
                            catch (Exception ee)
                            {
                                // Any exception while reading the parsed data ends up here: a
                                // missing section, a missing field, or a value that is not the
                                // expected JSON type. Sections already written stay in the result
                                // and the report.
                                log4.Error("VmWare Host Health  powershell handle api results", ee);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Warning;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Warning));

                                object[] objResults = checkRequirements(link, guid, server, username, password, result, oldMessage);
                                result = (Result)objResults[0];
                                oldMessage = (StringBuilder)objResults[1];
                            }
                        }
                        else
                        {
                            // The error parser reported a failure in the script output, so the
                            // requirement check runs to find a likely cause. Its state and values
                            // are left as the parser set them.
                            object[] objResults = checkRequirements(link, guid, server, username, password, result, oldMessage);
                            result = (Result)objResults[0];
                            oldMessage = (StringBuilder)objResults[1];
                        }
                    }
                }
                else
                {

                    // A job that was neither running nor force-quit counts as an empty answer. The
                    // first one with the counter at 0 returns criticalError quietly; after that,
                    // exPSError is added, which also triggers the retry in getHostHealth.
                    if (emptyCount == 0)
                    {
                        emptyCount++;
                        result.State = ResultState.criticalError;
                        return result;
                    }

                    result.State = ResultState.Warning;
                    result.addValue("exPSError", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    object[] objResults = checkRequirements(link, guid, server, username, password, result, oldMessage);
                    result = (Result)objResults[0];
                    oldMessage = (StringBuilder)objResults[1];
                }



            }
            catch (Exception e)
            {
                // Any failure outside the parsing block, such as loading the script or queuing it,
                // is reported like an unavailable PowerShell answer, including the exPSError key
                // that triggers the retry.
                log4.Error("VmWareHealth in powerShell funcs", e);
                result.State = ResultState.Warning;
                result.addValue("exPSError", new ResultValue(ResultState.Warning));
                oldMessage.AppendLine("--No information via powershell available!!");
                object[] objResults = checkRequirements(link, guid, server, username, password, result, oldMessage);
                result = (Result)objResults[0];
                oldMessage = (StringBuilder)objResults[1];


            }

            return result;

        }


        /// <summary>
        /// Runs the link's VMware requirement test and writes its findings into result and the
        /// report. It returns the same two objects in a two-element array, result first and builder
        /// second, matching how the callers unpack the error parser. It always adds a reqTestInfo
        /// value, whether the test passed or failed.
        /// </summary>
        private Object[] checkRequirements(IContainerLink link, String agentGuid, String server, String username, String password, Result result, StringBuilder oldMessage)
        {
            Object[] reObj = new Object[2];

            // The requirement test uses the plain password; encryption is applied only where this
            // class builds script or init arguments itself.
            RequirementsResult reqRes = PSRequirements.testForVMwareRequirements(link, agentGuid, server, username, password);

            ResultValue resReqInfo = new ResultValue();

            // A failed test sets Warning and lists every flag that is set, so several causes can
            // appear together in one report.
            if (!reqRes.Fullfilled)
            {
                result.State = ResultState.Warning;
                oldMessage.AppendLine();
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                
                // A script policy problem stays Notify even inside the failed branch; only the
                // other flags are recorded as Warning.
                if (reqRes.ScriptExecutionErr)
                {
                    resReqInfo.addValue("scriptExecErr", new ResultValue(ResultState.Notify));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (reqRes.CredentialErr)
                {
                    resReqInfo.addValue("credErr", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                }

                if (reqRes.RemoteHostNotAvailable)
                {
                    resReqInfo.addValue("hostNotAvail", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! This can be a temporarly issue, but if this problem persists, please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");
                }

                if (reqRes.AddInsNotLoadedOrFound)
                {
                    resReqInfo.addValue("modNotAvail", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: The powercli commands were not available! Please make sure that this sensor is created on an system with powercli installed. Please manually test the PowerCLI with the given Command 'Connect-VIServer IPorHOST -User USERNAME -Password PASSWORD'");

                }

                if (reqRes.CertificateErr)
                {
                    resReqInfo.addValue("certErr", new ResultValue(ResultState.Warning));

                    oldMessage.AppendLine("--ERROR: An connection to the given ESXi was not successfull due to an invalid certificate configuration. Please execute inside of the PowerCLI the following command 'Set-PowerCLIConfiguration -InvalidCertificateAction Ignore -Scope AllUsers'");
                }

                if (reqRes.UnknownError)
                {
                    resReqInfo.addValue("unknown", new ResultValue(ResultState.Warning));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an system with powercli installed. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                // All flag values are nested in one value under reqTestInfo, rather than added to
                // the result directly.
                result.addValue("reqTestInfo", resReqInfo);
            }
            else if (reqRes.ScriptExecutionErr)
            {
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");

                resReqInfo.addValue("scriPolErr", new ResultValue(ResultState.Notify));
                
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                
                result.addValue("reqTestInfo", resReqInfo);
            }
            else
            {
                // All requirements passed, so the earlier failure is put down to a shared
                // connection or a passing issue; the state set by the caller stays as it is.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                resReqInfo.addValue("successfull", new ResultValue(ResultState.Notify));

                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other VMware related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                result.addValue("reqTestInfo", resReqInfo);
            }

            // The same result and builder that came in are returned, after being changed in place.
            reObj[0] = result;
            reObj[1] = oldMessage;

            return reObj;
        }


        //GetDataLists

        public Dictionary<String, String> getAvailableDisks(String server, String username, String password, String guid, String hostname, IContainerLink link)
        {
            // Returns storage sensor names mapped to their status, as read by a separate embedded
            // list script run directly through the link. Credentials are passed as script
            // arguments, with the password encrypted. A null parsed object gives an empty
            // dictionary, an empty array throws, and a repeated sensor name makes Dictionary.Add
            // throw. Every failure is rethrown to the caller.
            Dictionary<string, String> data = new Dictionary<string, String>();
            try
            {
                Dictionary<string, object> powerShellArgs = new Dictionary<string, object>();
                powerShellArgs.Add("server", server);
                powerShellArgs.Add("username", username);
                powerShellArgs.Add("password", PowerShellAPI.Encrypt(password));
                powerShellArgs.Add("hostname", hostname);
                Assembly _assembly;
                _assembly = Assembly.GetExecutingAssembly();

                byte[] powerShellAsByteArray = StreamTools.convertStreamToByteArray(_assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareHostHealthAgent.VmWareStorage_getList.ps1"));

                PSResult powerShellResults = new PSResult();

                powerShellResults = link.DirectPowerShell(guid, powerShellAsByteArray, powerShellArgs, powerShellResults);


                // Only a job that ended in Done is accepted; any other state is logged with the
                // script output and turned into an exception.
                if (powerShellResults.CurrentState != QueueStatus.Done)
                {
                    log4.Error("VmWareHostHealth getRemoteData failed PSResult, " + powerShellResults.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result resultTemp = new Result("", -1, "");
                StringBuilder errorMessage = new StringBuilder();
                // A fresh result and builder are used so the parsed error text belongs to this
                // call alone. The returned builder is then stored in the shared oldMessage field.
                Object[] errorParsed = PScriptFuncs.getErrorMsg(powerShellResults.Result, resultTemp, errorMessage);

                resultTemp = (Result)errorParsed[0];
                oldMessage = (StringBuilder)errorParsed[1];

                // Any error text from the parser is thrown as CustomAttributeFormatException. The
                // handler below rethrows that type without logging, so the caller receives the
                // parser's message as the exception message.
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new CustomAttributeFormatException(oldMessage.ToString());
                }

                log4.Debug("RESULT: " + powerShellResults.Result);

                SimplePSObject resultPSObj = PowerShellAPI.convertJSONToSimpleObject(powerShellResults.Result);

                if (resultPSObj != null)
                {
                    JObject jObj = JObject.Parse(resultPSObj.extraData.ToJsonString());
                    JArray jArrStorage = (JArray)jObj["StorageSensors"];

                    // Throwing on an empty array means the caller never gets an empty dictionary
                    // from a parsed object, only from a null one.
                    if (jArrStorage.Count == 0)
                    {
                        throw new Exception("No Storage Data found!");
                    }
                    foreach (JObject d in jArrStorage)
                    {
                        String sensorName = ((JValue)d["Name"]).Value.ToString();
                        String sensorState = ((JValue)d["Status"]).Value.ToString();

                        // The key is the sensor Name, the same value the health check compares
                        // against the disk ignore list.
                        data.Add(sensorName, sensorState);
                    }
                }
            }
            catch (CustomAttributeFormatException e)
            {
                // This type carries the parser's error text and is passed on without logging; all
                // other exceptions are logged first and then rethrown.
                throw e;
            }
            catch (Exception e)
            {
                log4.Error("VmWareHostHealth in powerShell funcs --list", e);
                throw e;
            }
            return data;
        }

        /// <summary>
        /// Lists the hosts visible to the server as name mapped to overall status, using the same
        /// steps and failure rules as getAvailableDisks but without a hostname argument. The names
        /// are the values that the health check compares exactly with the Name in overallInfo.
        /// </summary>
        public Dictionary<String, String> getAvailableHosts(String server, String username, String password, String guid, IContainerLink link)
        {
            Dictionary<string, String> data = new Dictionary<string, String>();
            try
            {
                Dictionary<string, object> powerShellArgs = new Dictionary<string, object>();
                powerShellArgs.Add("server", server);
                powerShellArgs.Add("username", username);
                powerShellArgs.Add("password", PowerShellAPI.Encrypt(password));
                Assembly _assembly;
                _assembly = Assembly.GetExecutingAssembly();

                byte[] powerShellAsByteArray = StreamTools.convertStreamToByteArray(_assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareHostHealthAgent.VmWareHostHealth_getList.ps1"));

                PSResult powerShellResults = new PSResult();

                powerShellResults = link.DirectPowerShell(guid, powerShellAsByteArray, powerShellArgs, powerShellResults);


                // Same rule as the disk list: anything but Done is logged and turned into an
                // exception.
                if (powerShellResults.CurrentState != QueueStatus.Done)
                {
                    log4.Error("VmWareHostHealth getRemoteData failed PSResult, " + powerShellResults.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result resultTemp = new Result("", -1, "");
                StringBuilder errorMessage = new StringBuilder();
                Object[] errorParsed = PScriptFuncs.getErrorMsg(powerShellResults.Result, resultTemp, errorMessage);

                resultTemp = (Result)errorParsed[0];
                oldMessage = (StringBuilder)errorParsed[1];

                // Error text from the parser is raised as CustomAttributeFormatException so the
                // caller can show it; it is rethrown below without logging.
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new CustomAttributeFormatException(oldMessage.ToString());
                }

                log4.Debug("RESULT: " + powerShellResults.Result);

                SimplePSObject resultPSObj = PowerShellAPI.convertJSONToSimpleObject(powerShellResults.Result);

                if (resultPSObj != null)
                {
                    JObject jObj = JObject.Parse(resultPSObj.extraData.ToJsonString());
                    // The array read here is Hosts, and each entry is keyed by Name with its
                    // OverallStatus as the value; a repeated host name makes Dictionary.Add throw.
                    JArray jArrStorage = (JArray)jObj["Hosts"];

                    if (jArrStorage.Count == 0)
                    {
                        throw new Exception("No Hosts found!");
                    }
                    foreach (JObject d in jArrStorage)
                    {
                        String sensorName = ((JValue)d["Name"]).Value.ToString();
                        String sensorState = ((JValue)d["OverallStatus"]).Value.ToString();

                        data.Add(sensorName, sensorState);
                    }
                }
            }
            catch (CustomAttributeFormatException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                log4.Error("VmWareHostHealth in powerShell funcs --list", e);
                throw e;
            }
            return data;
        }

        /// <summary>
        /// Lists host bus adapters of one host as Device mapped to status, following the same steps
        /// as getAvailableDisks. The keys are the values the health check matches against the
        /// adapter ignore list.
        /// </summary>
        public Dictionary<String, String> getAvailableHostbusAdapter(String server, String username, String password, String hostname, String guid, IContainerLink link)
        {
            Dictionary<string, String> data = new Dictionary<string, String>();
            try
            {
                Dictionary<string, object> powerShellArgs = new Dictionary<string, object>();
                powerShellArgs.Add("server", server);
                powerShellArgs.Add("username", username);
                powerShellArgs.Add("password", PowerShellAPI.Encrypt(password));
                powerShellArgs.Add("hostname", hostname);
                Assembly _assembly;
                _assembly = Assembly.GetExecutingAssembly();

                // The resource name must match the embedded file's name exactly, including every
                // character before the extension.
                byte[] powerShellAsByteArray = StreamTools.convertStreamToByteArray(_assembly.GetManifestResourceStream("QuaneVex.Agents.VmWareHostHealthAgent.VmWareHostbus_getList .ps1"));

                PSResult powerShellResults = new PSResult();

                powerShellResults = link.DirectPowerShell(guid, powerShellAsByteArray, powerShellArgs, powerShellResults);


                if (powerShellResults.CurrentState != QueueStatus.Done)
                {
                    log4.Error("VmWareHostHealth getRemoteData (Hostbus) failed PSResult, " + powerShellResults.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result resultTemp = new Result("", -1, "");
                StringBuilder errorMessage = new StringBuilder();
                Object[] errorParsed = PScriptFuncs.getErrorMsg(powerShellResults.Result, resultTemp, errorMessage);

                resultTemp = (Result)errorParsed[0];
                oldMessage = (StringBuilder)errorParsed[1];

                // As in the other list methods, parser error text surfaces as
                // CustomAttributeFormatException and reaches the caller without logging.
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new CustomAttributeFormatException(oldMessage.ToString());
                }

                log4.Debug("RESULT: " + powerShellResults.Result);

                SimplePSObject resultPSObj = PowerShellAPI.convertJSONToSimpleObject(powerShellResults.Result);

                if (resultPSObj != null)
                {
                    JObject jObj = JObject.Parse(resultPSObj.extraData.ToJsonString());
                    JArray jArrHostBus = (JArray)jObj["HostbusAdapters"];

                    if (jArrHostBus.Count == 0)
                    {
                        throw new Exception("No Hostbusadapters found!");
                    }
                    foreach (JObject d in jArrHostBus)
                    {
                        String device = ((JValue)d["Device"]).Value.ToString();
                        String state = ((JValue)d["Status"]).Value.ToString();
                        // Keyed by Device rather than Name, so two adapters with the same device
                        // value make Dictionary.Add throw.
                        data.Add(device, state);
                    }
                }
            }
            catch (CustomAttributeFormatException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                log4.Error("VmWareHostHealth in powerShell funcs --list hostbus", e);
                throw e;
            }
            return data;
        }

        /// <summary>
        /// Classifies a LUN state case-insensitively. Active, standby and online are good and dead
        /// is bad. Disabled, unknown and any unlisted state are bad unless ignoreDisabled is set;
        /// for example "Unknown" with ignoreDisabled true is treated as good.
        /// </summary>
        private bool isLunReallyAnError(String sensorState, bool ignoreDisabled)
        {
            switch (sensorState.ToLower())
            {
                case "active":
                    return false;
                case "standby":
                    return false;
                case "online":
                    return false;
                // With ignoreDisabled set, a disabled LUN is treated exactly like an active one.
                case "disabled":
                    if (!ignoreDisabled)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case "dead":
                    return true;
                // Unknown shares the default branch, so ignoreDisabled also hides states that this
                // switch does not list.
                case "unknown":
                default:
                    if (!ignoreDisabled)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }


            }
        }

        /// <summary>
        /// Classifies a SCSI LUN state case-insensitively. Ok, unknown, online and any unlisted
        /// state are good; error, off and lostcommunication are always bad. Quiesced and degraded
        /// are bad unless reportLevel is exactly "red", so "Degraded" with reportLevel "yellow"
        /// counts as an error.
        /// </summary>
        private bool isScsiLunReallyAnError(String sensorState, String reportLevel)
        {
            switch (sensorState.ToLower())
            {
                case "ok":
                    return false;
                case "error":
                    return true;
                case "off":
                    return true;
                case "lostcommunication":
                    return true;
                // reportLevel is compared case-sensitively, so only the exact text "red" relaxes
                // quiesced and degraded.
                case "quiesced":
                    if (reportLevel == "red")
                    {
                        return false;
                    }

                    return true;
                case "degraded":
                    if (reportLevel == "red")
                    {
                        return false;
                    }

                    return true;
                case "unknown":
                    return false;
                case "online":
                    return false;

                default:
                    return false;

            }
        }

        /// <summary>
        /// Classifies a health color or online state case-insensitively and is used for overall,
        /// hardware, RAID, CPU, memory, storage and adapter entries. Green and online are good;
        /// red, offline and the empty string are bad. Yellow is bad only when reportLevel is
        /// exactly "yellow", and any other text, such as gray, is bad only when reportGreyError is
        /// set.
        /// </summary>
        private bool isStateReallyAnError(String sensorState, String reportLevel, Boolean reportGreyError)
        {
            switch (sensorState.ToLower())
            {
                case "green":
                    return false;
                // reportLevel is compared case-sensitively, so "Yellow" as the setting would leave
                // yellow states reported as OK.
                case "yellow":
                    if (reportLevel == "yellow")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case "red":
                    return true;
                case "offline":
                    return true;
                case "online":
                    return false;
                // An empty state is always an error, whatever the report level or gray setting.
                case "":
                    return true;

                // Any unlisted state, gray included, falls here; for example "gray" with
                // reportGreyError false is treated as good.
                default:
                    if (reportGreyError)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

            }
        }


    }
}
