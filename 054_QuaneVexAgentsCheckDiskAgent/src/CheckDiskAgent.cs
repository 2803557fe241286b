/*
 * Runs a scheduled, read-only disk check on one drive letter and turns its outcome into an agent
 * result. CheckDiskAgent.execute reads the "device" and optional "date" parameters and opens a
 * SensorDB for the agent. It passes both to CheckDiskFuncs.getCheckDiskHealthV2, which decides
 * whether a check is due and runs chkdsk through the console or WMI. That method stores a
 * CheckDiskResult as JSON under "chkdskData" and maps it to result values and a text report. The
 * agent keeps one CheckDiskFuncs instance, so its running, once-per-day and first-run flags
 * survive between calls, while getConfigurations and getRemoteData list fixed, ready drives for
 * setup and remote display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.CheckDiskAgent
{
    [QuaneVex.DataTypes.Agents.Agent("CheckDiskAgent", "2843078F-527B-472f-A2F3-416E4939F6D3", true, Author = "John Example", Version = "1.0", CreateDate = "19.12.2010", Category = "Operating System" )]
    public class CheckDiskAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(global::QuaneVex.Agents.CheckDiskAgent.CheckDiskAgent));

        #region variables

        /// <summary>
        /// Lives as long as the agent, so the scheduling flags held inside it carry over from one
        /// execute call to the next.
        /// </summary>
        private CheckDiskFuncs funcs = new CheckDiskFuncs();
        /// <summary>
        /// Rebuilt on every execute call before funcs is called, so in this agent funcs always
        /// takes its database-backed path rather than the in-memory once-per-day path.
        /// </summary>
        private QuaneVex.Agents.Helpers.Sensor.SensorDB db;

        #endregion variables

        #region methods

        /// <summary>
        /// Validates parameters, builds the database, delegates the check to funcs and adds a
        /// "summary" value that mirrors the final state. Any exception from that work becomes an
        /// Error result with an "unknownInitErr" value.
        /// </summary>
        public override DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // Without a "device" parameter there is nothing to check, so the result goes back as
            // Unknown with no summary value.
            if (no_Args())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            try
            {
                this.db = new QuaneVex.Agents.Helpers.Sensor.SensorDB(this.GetType().Name, this.Guid);
                
                // Default schedule when "date" is missing or unparsable: a 1901 date is always
                // earlier than now, so the check counts as due on every call. It still runs only
                // when no stored result exists and no run is in progress.
                DateTime today = new DateTime(1901, 1, 1, 22, 0, 0);
                if (!isParameterEmpty("date"))
                {
                    try
                    {
                        // The setting is written as a short time string only, and DateTime.Parse
                        // fills in today's date. For example, "23:00" becomes today at 23:00. A
                        // parse failure is logged and the 1901 default is kept.
                        today = DateTime.Parse(Parameter["date"]);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("CheckDisk, date parsing", ex);
                    }
                }
                string drive = string.Empty;
                drive = Parameter["device"];

                // funcs may return a different Result instance, so the returned reference replaces
                // the local one.
                result = this.funcs.getCheckDiskHealthV2(drive, today, this.db, result);
                // Matches the text anywhere in the serialized result. A hit forces Unknown and
                // returns before the "summary" value is added.
                if (result.toJson().ToString().Contains("noCheck"))
                {
                    result.State = ResultState.Unknown;
                    return result;
                }
                
            }
            catch (Exception ex)
            {
                log4.Error("CHKDSK execute", ex);
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error has occureding during the initialisation of our CheckDisk check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Built from the state as it stands after the check or the error handling, so the
            // summary always matches result.State.
            var rdRes = new ResultValue(result.State);
            result.addValue("summary", rdRes);

            return result;
        }

        /// <summary>
        /// Lists fixed, ready drives keyed by drive letter, with a label and size text for each. No
        /// drives, or any exception, yields an error entry instead of values.
        /// </summary>
        public override DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            var rd = new RemoteData();
            try
            {
                var drives = funcs.getDrives();

                if (drives.Count == 0)
                {
                    rd.setError("No drives found");
                }
                else
                {
                    foreach (System.IO.DriveInfo drive in drives)
                    {
                        var units = new QuaneVex.DataTypes.GenericUnit( drive.TotalSize,  DataTypes.Enums.MeasurementUnit.Byte );
                        // The size is shown in kilobytes. A drive labelled "Data" gives "Data -
                        // <size>", and an empty label gives the size text alone.
                        var  txt = (drive.VolumeLabel == string.Empty) ? units.ToString( DataTypes.Enums.MeasurementUnit.KiloByte ) : drive.VolumeLabel + " - " + units.ToString( DataTypes.Enums.MeasurementUnit.KiloByte );
                        // The key is the first character of the root name, so "C:\" is stored as
                        // "C". That matches the form the "device" setting uses.
                        rd.addValue(drive.Name[0].ToString(), txt);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("CHKDSK, getRemoteData", ex);
                rd.setError("Failed to receive drive list!");
            }

            return rd;
        }

        /// <summary>
        /// The "device" parameter is the only required input; "date" is optional.
        /// </summary>
        private bool no_Args()
        {
            return this.isParameterEmpty("device");
        }

        /// <summary>
        /// Builds one seldom-run configuration per fixed, ready drive. Each configuration gets a
        /// staggered start time, so drives are not checked at the same hour.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // The start time is 22:00 and each further drive is one hour later. With three
                // drives, C gets 22:00, D gets 23:00 and E gets 00:00, because only the time part
                // is written out.
                DateTime buffTime = new DateTime(1999, 1, 1, 22, 0, 0);
                foreach (System.IO.DriveInfo driveInfo in System.IO.DriveInfo.GetDrives())
                {
                    if (driveInfo.DriveType == System.IO.DriveType.Fixed && driveInfo.IsReady)
                    {
                        var config = new QuaneVex.Agent.AgentConfiguration( this.AgentType, "Checkdisk " + driveInfo.Name,  DataTypes.Enums.Interval.Seldom );
                        config.addSetting("device", driveInfo.Name[0].ToString());
                        // Only the time of day is stored. execute parses it back as that time on
                        // the current day.
                        config.addSetting("date", buffTime.ToShortTimeString());
                        list.Add(config);
                        buffTime = buffTime.AddHours(1);

                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("CheckDisk isInstallable" + ex);
            }
            return list;
        }

        #endregion
    }

    /// <summary>
    /// Holds the scheduling state and the chkdsk logic. It logs under the agent's logger and is
    /// shared by every execute call of the owning agent.
    /// </summary>
    public class CheckDiskFuncs
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(global::QuaneVex.Agents.CheckDiskAgent.CheckDiskAgent));

        #region variables

        /// <summary>
        /// Replaced on every getCheckDiskHealthV2 call. When it is null, the helpers skip storage
        /// and the class falls back to its in-memory flags.
        /// </summary>
        private QuaneVex.Agents.Helpers.Sensor.SensorDB db;
        private DateTime buffTime = new DateTime(1901, 1, 1, 22, 0, 0);
        /// <summary>
        /// Text report rebuilt on each check call. validateResult appends to it, and it finally
        /// becomes result.Message.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Set when the "scheduled at" notice has been sent. With a database it is read back from
        /// the SensorDB flag on each call.
        /// </summary>
        private bool alreadyRan = false;
        /// <summary>
        /// Used only without a database. It allows one run per day and is cleared by
        /// resetCurrentResult when the day of month changes from lastDay.
        /// </summary>
        private bool handledToday = false;
        private int lastDay = -1;
        /// <summary>
        /// Guarded by lockObj. It stops a second overlapping call from starting another chkdsk
        /// while one is running.
        /// </summary>
        private bool isCurrentlyRunning = false;
        private object lockObj = false;

        #endregion variables

        #region methods

        /// <summary>
        /// Runs the check when the scheduled time has passed and none is stored or running, then
        /// reports the stored or fresh result. Before the scheduled time it reports once when the
        /// check will happen, and Unknown after that until a result exists. With a database, a
        /// fresh run is saved first and then reported through the load at the end, so a successful
        /// run is reported in the same call.
        /// </summary>
        public Result getCheckDiskHealthV2(string device, DateTime date, QuaneVex.Agents.Helpers.Sensor.SensorDB db, Result result)
        {
            CheckDiskResult chkDskRes = new CheckDiskResult();
            // The drive letter becomes the "X:" form that the console and WMI paths expect; for
            // example, "c" becomes "C:".
            device = device.ToUpper() + ":";
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("CHKDSK Overview");
            oldMessage.AppendLine("-----------------------------------");
            
            System.Management.ManagementObject driveObj = null;
            bool setRunning = false;
            try
            {
                this.db = db;
                // Has to run before the checks below, so a stale stored result is cleared and the
                // check can become due again.
                this.resetCurrentResult(date);

                if (this.db != null)
                    this.alreadyRan = this.db.checkIfSensorAlreadyRan();

                DateTime now = DateTime.Now;
                // The check is due only after the scheduled moment. With the 1901 default this is
                // always true.
                if (now > date)
                {
                    bool runCheckDisk = false;
                    // With a database, the check runs only when no result is stored for the
                    // current period and no other call is running it.
                    if (this.db != null)
                    {
                        if (!doesSaveGameExists())
                        {
                            lock (this.lockObj)
                            {
                                if (!this.isCurrentlyRunning)
                                    runCheckDisk = true;
                            }
                        }
                    }
                    else
                    {
                        // Without a database, the in-memory daily flag alone decides whether the
                        // check runs.
                        if (!this.handledToday)
                            runCheckDisk = true;
                    }

                    if (runCheckDisk)
                    {
                        // setRunning records that this call owns the running flag, so the finally
                        // block clears it even if the check throws.
                        lock (this.lockObj)
                        {
                            this.isCurrentlyRunning = true;
                            setRunning = true;
                        }
                        lastDay = now.Day;
                        this.handledToday = true;

                        // Newer systems use chkdsk.exe directly, and older ones try WMI first.
                        if (!(new QuaneVex.Agent.Common.OSInformation.OSInformation()).isOldOS())
                        {
                            chkDskRes.ReturnValue = checkDiskViaConsole(device);
                            if (chkDskRes.ReturnValue != 0)
                            {
                                // A non-zero exit code gets one retry after a 50-second wait, and
                                // the second exit code is kept.
                                System.Threading.Thread.Sleep(50000);
                                chkDskRes.ReturnValue = checkDiskViaConsole(device);
                                
                            }
                        }
                        else
                        {
                            try
                            {
                                // WMI's Win32_LogicalDisk.Chkdsk is called with repairs, boot-time
                                // scheduling and dismount all turned off, so the check only reads.
                                driveObj = new System.Management.ManagementObject("//localhost\\root\\cimv2:Win32_LogicalDisk.DeviceID='" + device + "'");

                                System.Management.ManagementBaseObject inParams = driveObj.GetMethodParameters("Chkdsk");

                                inParams["FixErrors"] = false;
                                inParams["OKToRunAtBootUp"] = false;
                                inParams["ForceDismount"] = false;
                                inParams["RecoverBadSectors"] = false;
                                inParams["SkipFolderCycle"] = true;
                                inParams["VigorousIndexCheck"] = true;

                                System.Management.ManagementBaseObject outParams = driveObj.InvokeMethod("Chkdsk", inParams, null);

                                // The WMI return value is stored in the same field as the console
                                // exit code, and validateResult maps either one.
                                chkDskRes.ReturnValue = (int)Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);

                                System.Management.ConnectionOptions prop = new System.Management.ConnectionOptions();
                                prop.Impersonation = System.Management.ImpersonationLevel.Impersonate;

                                // Searches local disks with DriveType 3 to read the VolumeDirty
                                // flag for the checked drive only.
                                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(new
                                System.Management.ManagementScope(@"\\localhost\Root\cimv2", prop), new System.Management.ObjectQuery(
                                "Select * from Win32_LogicalDisk Where DriveType = 3"));

                                System.Management.ManagementObjectCollection moReturn = searcher.Get();

                                foreach (System.Management.ManagementObject mo in moReturn)
                                {

                                    if (mo["DeviceID"].ToString() == device)
                                        chkDskRes.IsDirtyBit = bool.Parse(mo["VolumeDirty"].ToString());
                                    try { mo.Dispose(); }
                                    catch (Exception) { }
                                }
                                try
                                {
                                    searcher.Dispose();
                                    moReturn.Dispose();
                                    prop = null;
                                }
                                catch (Exception) { }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("CHDKSK, wmi fail, plan b console tool", ex);
                                // Any WMI failure falls back to the console tool, with the same
                                // single retry after 50 seconds.
                                chkDskRes.ReturnValue = checkDiskViaConsole(device);
                                if (chkDskRes.ReturnValue != 0)
                                {
                                    System.Threading.Thread.Sleep(50000);
                                    chkDskRes.ReturnValue = checkDiskViaConsole(device);
                                    
                                }
                            }
                        }

                        // The newest matching Application log entry is attached as detail text for
                        // error reports.
                        chkDskRes.Data = getErrorFromEventLog();
                        chkDskRes.Timestamp = DateTime.Now;
                        this.saveCurrentResult(chkDskRes);

                        lock (this.lockObj)
                        {
                            this.isCurrentlyRunning = false;
                        }
                        // Without a database nothing is loaded later, so the fresh result is
                        // validated straight away.
                        if (this.db == null)
                            result = validateResult(device, chkDskRes, result);
                    }
                }
                else
                {
                    // On the first call before the scheduled time, reports "monStarted" with the
                    // time of day and marks the notice as sent. With a database the mark is stored
                    // in the SensorDB; without one it is kept in alreadyRan.
                    if (this.alreadyRan == false)
                    {
                        ResultValue rsval0 = new ResultValue(ResultState.Info);
                        rsval0.addValue("time", date.ToShortTimeString());
                        result.addValue("monStarted", rsval0);
                        this.oldMessage.AppendLine("Check will be done at " + date.ToShortTimeString() + " each day");
                        this.buffTime = date;

                        if (this.db != null)
                            this.db.setAlreadyRanFlag();
                        else
                            alreadyRan = true;
                    }
                    else if (!doesSaveGameExists())
                    {
                        // The notice was already sent and no stored result exists yet, so the
                        // state is Unknown until the check has run.
                        result.State = ResultState.Unknown;
                        log4.Debug("send param missing because already ran and no result yet available!");
                    }                    
               
                }
                // Reports any stored result, whether saved just now or by an earlier run in the
                // same period.
                if (this.db != null && doesSaveGameExists())
                {
                    chkDskRes = this.loadCurrentResult();
                    result = validateResult(device, chkDskRes , result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("CHKDSK execution error", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error occured while executing our CheckDisk check!";

            }
            finally
            {
               
                // Clears the running flag only if this call set it. Otherwise a call that skipped
                // the check could release another call's run.
                if (setRunning)
                {
                    lock (this.lockObj)
                    {
                        this.isCurrentlyRunning = false;
                    }
                }
                if (driveObj != null)
                {
                    try { driveObj.Dispose(); }
                    catch (Exception) { }
                }
            }
            // The built report replaces any message set earlier in this method.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        

        /// <summary>
        /// Lists drives that are fixed and ready, which skips removable, network and empty drives.
        /// </summary>
        public List<System.IO.DriveInfo> getDrives()
        {
            List<System.IO.DriveInfo> devices = new List<System.IO.DriveInfo>();
            foreach (System.IO.DriveInfo driveInfo in System.IO.DriveInfo.GetDrives())
            {
                if (driveInfo.DriveType == System.IO.DriveType.Fixed && driveInfo.IsReady)
                {
                    devices.Add(driveInfo);
                }
            }
            return devices;
        }

        /// <summary>
        /// A stored result counts as present only when a database exists and "chkdskData" reads
        /// back as non-empty.
        /// </summary>
        public bool doesSaveGameExists()
        {
            bool exists = false;

            if (this.db != null && !string.IsNullOrEmpty(this.db.readFromDB("chkdskData")))
                exists = true;

            return exists;
        }

        /// <summary>
        /// Stores the result as JSON under "chkdskData". Failures are only logged, so the check is
        /// retried on a later call.
        /// </summary>
        public void saveCurrentResult(CheckDiskResult chkDskRes)
        {
            try
            {
                string chkDskString = Newtonsoft.Json.JsonConvert.SerializeObject(chkDskRes);
                
                if (this.db != null)
                    this.db.saveInDB("chkdskData", chkDskString);
            }
            catch (Exception ex)
            {
                log4.Debug("CHKDSK, saving result failed", ex);
            }
        }

        /// <summary>
        /// Returns null when there is no database or when reading or deserializing fails.
        /// </summary>
        public CheckDiskResult loadCurrentResult()
        {
            CheckDiskResult chkDskRes = null;
            
            try
            {
                if (this.db != null)
                {
                    chkDskRes = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckDiskResult>(this.db.readFromDB("chkdskData"));
                    
                }
            }
            catch (Exception ex)
            {
                log4.Debug("CHKDSK, saving result failed", ex);
            }
            return chkDskRes;
        }

        /// <summary>
        /// Drops a stored result once it is more than one day older than its scheduled time. This
        /// lets the check become due again the next day. Without a database, it clears handledToday
        /// when the day of month has changed.
        /// </summary>
        public void resetCurrentResult(DateTime date)
        {
            if (this.db != null)
            {
                string data = this.db.readFromDB("chkdskData");
                if (!string.IsNullOrEmpty(data))
                {
                    CheckDiskResult chkDskRes = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckDiskResult>(data);
                    // Builds the reference time from the stored result's calendar day and the
                    // scheduled time of day. A result timestamped at 22:40 with a 22:00 schedule
                    // is aged from 22:00 that day.
                    date = new DateTime(chkDskRes.Timestamp.Year, chkDskRes.Timestamp.Month, chkDskRes.Timestamp.Day, date.Hour, date.Minute, date.Second);

                    // Rounded to two decimals. From 22:00 on the stored day, 21:00 the next day
                    // gives 0.96 and keeps the result, while 23:00 gives 1.04 and deletes it.
                    double daysOld = Math.Round((DateTime.Now - date).TotalDays, 2);

                    if (daysOld > 1)
                    {
                        log4.Debug("DaysOld: " + daysOld.ToString());
                        this.db.deleteFromDB("chkdskData");
                        // Tries the delete once more after five seconds if the entry still reads
                        // back.
                        if (!String.IsNullOrEmpty(this.db.readFromDB("chkdskData")))
                        {
                            System.Threading.Thread.Sleep(5000);
                            this.db.deleteFromDB("chkdskData");
                        }
                    }
                }
            }
            else
            {
                // lastDay is -1 until the first run, so the flag is left alone before any check
                // has happened.
                if (lastDay != -1)
                {
                    if (DateTime.Now.Day != lastDay)
                        this.handledToday = false;
                }

            }
        }

        /// <summary>
        /// Maps the return code to a "chkdskInfo" value with the drive and the time of the last
        /// check. It adds a "dirtyBit" error when the dirty bit is set and, for error states,
        /// attaches the event log detail.
        /// </summary>
        private Result validateResult(string dev, CheckDiskResult chkdRes, Result result)
        {
            ResultValue resVal = null;

            switch (chkdRes.ReturnValue)
            {
                // Code 0 adds an Okay value but leaves result.State unchanged. Codes 1 to 3 and
                // any other value, including -1 from a rejected drive, set the state to Error.
                case 0:
                    oldMessage.AppendLine("No errors were found.");
                    resVal = new ResultValue(ResultState.Okay);
                    resVal.addValue("noErr", "0");
                    break;
                case 1:
                    this.oldMessage.AppendLine("Errors were found and fixed.");
                    this.oldMessage.AppendLine("For more details please check the 'CHKDSK' Event Source in the Application Log, which contains an full execution protocol");
                    result.State = DataTypes.Agents.ResultState.Error;

                    resVal = new ResultValue(ResultState.Error);
                    resVal.addValue("foundFixed", "1");
                    break;
                case 2:
                    this.oldMessage.AppendLine("Disk cleanup, such as garbage collection, was performed, or cleanup was not performed because /f was not specified.Please execute CheckDisk with the f paramter to fix these errors");
                    this.oldMessage.AppendLine("For more details please check the 'CHKDSK' Event Source in the Application Log, which contains an full execution protocol");
                    result.State = DataTypes.Agents.ResultState.Error;
                    resVal = new ResultValue(ResultState.Error);
                    resVal.addValue("cleanup", "2");
                    break;
                case 3:
                    this.oldMessage.AppendLine("Errors in the filesystem has been found. Please execute CheckDisk with the f paramter to fix these errors");
                    this.oldMessage.AppendLine("For more details please check the 'CHKDSK' Event Source in the Application Log, which contains an full execution protocol");
                    result.State = DataTypes.Agents.ResultState.Error;
                    resVal = new ResultValue(ResultState.Error);
                    resVal.addValue("errFound", "3");
                    break;
                default:
                    this.oldMessage.AppendLine("Unknown CHKDSK result " + chkdRes.ReturnValue);
                    this.oldMessage.AppendLine("For more details please check the 'CHKDSK' Event Source in the Application Log, which contains an full execution protocol");
                    result.State = DataTypes.Agents.ResultState.Error;
                    resVal = new ResultValue(ResultState.Error);
                    resVal.addValue("unknown", chkdRes.ReturnValue);
                    break;
            }

            resVal.addValue("drive", dev);
            resVal.addValue("lastCheck", chkdRes.Timestamp);

            result.addValue("chkdskInfo", resVal);

            // A set dirty bit forces Error even when the return code was 0. Only the WMI path ever
            // sets this flag.
            if (chkdRes.IsDirtyBit)
            {
                this.oldMessage.AppendLine("--ERROR: Dirty bit has been set. Please execute CheckDsk to fix errors.");
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("dirtyBit", new ResultValue(ResultState.Error));
            }
            try
            {
                // The detail block is added only for error states and only when an event entry was
                // found. Any exception while formatting it is ignored.
                if (result.State == ResultState.Error && chkdRes.Data != null)
                {
                    this.oldMessage.AppendLine("");
                    this.oldMessage.AppendLine("Detailed CHKDSK Output");
                    this.oldMessage.AppendLine("---------------------------");
                    var eventRes = new ResultValue(DataTypes.Agents.ResultState.Info);
                    eventRes.addValue("date", chkdRes.Data.EventWritten.ToLocalTime().ToString());
                    eventRes.addValue("msg", chkdRes.Data.FullMsg);
                    this.oldMessage.AppendLine("--Time finished :" + chkdRes.Data.EventWritten.ToLocalTime().ToString());
                    this.oldMessage.AppendLine("--Result        : " + Environment.NewLine + chkdRes.Data.FullMsg);
                    this.oldMessage.AppendLine();

                    result.addValue("eventList", eventRes);
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Fetches one Application log entry from the "Chkdsk" source with the given event id.
        /// </summary>
        private QuaneVex.Agents.Helpers.EventLog.EventData getErrorFromEventLog()
        {
            return QuaneVex.Agents.Helpers.EventLog.EventLog.getSingleEvent("Application", "Chkdsk", 26212, false);
        }
        
        /// <summary>
        /// Splits the text into lines. Text of 21 lines or fewer comes back unchanged.
        /// </summary>
        private string cleanupMessage(string fullMsgBuffer)
        {
            List<string> unwanted = new List<string>();
            string strBuff = string.Empty;
            using (System.IO.StringReader reader = new System.IO.StringReader(fullMsgBuffer))
            {
                while ((strBuff = reader.ReadLine()) != null)
                {
                    unwanted.Add(strBuff);
                }
            }
            if (unwanted.Count > 21)
            {
                #region cleanupMesseage
                List<string> cleanLog = new List<string>();

                for (int i = unwanted.Count; i > 0; i--)
                {
                    if (i > unwanted.Count - 16 || i <= 5)
                    {
                        try
                        {
                            string line = unwanted[i].ToString();
                            cleanLog.Add(line.Trim());
                        }
                        catch { }
                    }
                    if (i == unwanted.Count - 17)
                    {
                        cleanLog.Add(Environment.NewLine + "[...]" + Environment.NewLine);
                    }
                }
                cleanLog.Reverse();
                
                fullMsgBuffer = string.Join(Environment.NewLine, cleanLog.ToArray());
                #endregion cleanupMesseage
            }

            return fullMsgBuffer;
        }

        private int checkDiskViaConsole(string drive)
        {
            // Accepts only a single letter followed by a colon, such as "C:". Anything else
            // returns -1 without starting a process.
            if (drive == null || !System.Text.RegularExpressions.Regex.IsMatch(drive, "^[A-Za-z]:$"))
                return -1;

            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // Runs chkdsk.exe with only the drive as its argument, hidden and without a shell. The
            // call then blocks until the process exits, and its exit code is returned.
            p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chkdsk.exe", drive)
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            p.WaitForExit();
            int exitCode = p.ExitCode;
            if (p != null)
            {
                try { p.Kill(); }
                catch (Exception) { }
            }

            return exitCode;
        }

        #endregion methods
    }

    /// <summary>
    /// The stored check outcome, serialized to JSON through its public properties. Timestamp starts
    /// at MinValue, ReturnValue at -1 and IsDirtyBit at false until a check fills them in.
    /// </summary>
    public class CheckDiskResult
    {
        #region variables

        private DateTime timestamp = DateTime.MinValue;
        private int returnValue = -1;
        private bool isDirtyBit = false;
        private QuaneVex.Agents.Helpers.EventLog.EventData data;

        #endregion variables

        #region properties

        public DateTime Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public int ReturnValue
        {
            get { return returnValue; }
            set { returnValue = value; }
        }

        public QuaneVex.Agents.Helpers.EventLog.EventData Data
        {
            get { return data; }
            set { data = value; }
        }

        public bool IsDirtyBit
        {
            get { return isDirtyBit; }
            set { isDirtyBit = value; }
        }

        #endregion properties

    }
}
