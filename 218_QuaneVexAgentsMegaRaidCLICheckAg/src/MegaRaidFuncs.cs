/*
 * Checks RAID controller health for a monitoring agent. It runs an external command-line utility,
 * parses the output into Adapter, LogicalDevice, PhysicalDevice, Battery, CacheVault and
 * EnergyPack objects, and grades them into a Result. getMegaRaidHealth finds the executable
 * through getUtilityPath. It then uses the JSON parser checkLSIHealthViaStorCLI when the path
 * contains "storcli", and the line-based parser checkLSIHealthV2 otherwise or as a fallback; both
 * launch the utility through startUtility, which trims or filters its output. checkResultV2 turns
 * the adapters into result values and a state, and the last day of controller events comes from
 * the Windows event log or WMI, minus battery warnings that checkForRelearn places inside a
 * relearn window. The report text builds up in the instance field oldMessage, which
 * getMegaRaidHealth resets and checkResultV2 appends to, so grading only makes sense inside a
 * getMegaRaidHealth call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.MegaRaidCLICheckAgent
{
    /// <summary>
    /// Holds the whole check pipeline. Besides the constants, its instance state is the default
    /// utility path and the oldMessage report buffer, so one instance builds one report at a time.
    /// </summary>
    public class MegaRaidFuncs
    {
         /// <summary>
         /// Default utility location: the Program Files folder joined with the fixed name shown.
         /// Whenever a file exists at this spot, getUtilityPath returns it instead of the caller's
         /// path, so it takes precedence over any configured path.
         /// </summary>
         private string UTILITYPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "@Mega");
        private string fullDebugInfo = string.Empty;
       
        /// <summary>
        /// Argument strings for the text-output utility. startUtility compares its param with these
        /// four constants using Equals to decide which lines to keep. A changed value must stay
        /// identical to what checkLSIHealthV2 passes, or the filtered output comes back empty.
        /// </summary>
        private const string PD_ARGS = "-PDList -aAll ";
        private const string LD_ARGS = "-LDInfo -LALL -aAll ";
        private const string AD_ARGS = "-AdpAllInfo -aAll ";
        private const string BAT_ARGS = "-AdpBbuCmd -aALL ";

        /// <summary>
        /// Arguments for the JSON-output utility. Every reply is read with JObject.Parse through
        /// its "Controllers" array, and the parsers index that array by controller id.
        /// </summary>
        private const string AD_ARGS_ALL_STORCLI = "/call show all J";
        /// <summary>
        /// Short overview query, used only by getAdaptersViaStorCLI to list controllers without the
        /// full detail.
        /// </summary>
        private const string AD_ARGS_SIMPLE_STORCLI = "show J";
        private const string PD_ARGS_ALL_STORCLI = "/call /eall /sall show all J";
        /// <summary>
        /// Drive query addressed to controller 0 directly. checkLSIHealthViaStorCLI reads its reply
        /// only when the drive detail cannot be found in the regular drive reply.
        /// </summary>
        private const string PD_ARGS_ALL_STORCLI_ALTERNATIVE = "/c0 /sall show all J";
        /// <summary>
        /// Backup hardware queries. The adapter reply decides which one is read: Cachevault_Info
        /// present means the cache-vault reply, otherwise the energy-pack reply, falling back to
        /// the battery reply when that lists no packs.
        /// </summary>
        private const string BAT_ARGS_ALL_STORCLI = "/call/bbu show all J";
        private const string CV_ARGS_ALL_STORCLI = "/call/cv show all J";
        private const string CX_ARGS_ALL_STORCLI = "/call/ep show all J";

        /// <summary>
        /// Report text shared across methods. getMegaRaidHealth replaces it at the start of each
        /// call and copies it into result.Message at the end, and checkResultV2 appends adapter
        /// lines in between.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Logger keyed to the MegaRaidCLICheckAgent type, so this class logs under the agent's
        /// logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MegaRaidCLICheckAgent));



        /// <summary>
        /// Legacy overload that fixes the media-error threshold at 5 and forwards to the next
        /// overload.
        /// </summary>
        [Obsolete("Please use method with 5 parameters")]
        public Result getMegaRaidHealth(string cmd,bool ignoreBattery,string selectedAdapter, Result result)
        {
            return getMegaRaidHealth(cmd,ignoreBattery,selectedAdapter,5,result);
        }

        /// <summary>
        /// Legacy overload that keeps warning events ("Warning") and passes -1 as the maximum drive
        /// temperature, which checkResultV2 treats as no temperature limit.
        /// </summary>
        [Obsolete("Please use method with 5 parameters")]
        public Result getMegaRaidHealth(string cmd, bool ignoreBattery, string selectedAdapter, int mediaErrorsThresh, Result result)
        {
            return getMegaRaidHealth(cmd, ignoreBattery, selectedAdapter, mediaErrorsThresh, "Warning",-1, result);
        }

        /// <summary>
        /// Main entry point. It finds the utility, reads the adapters, grades them, then scans the
        /// past day of controller events, and it returns the Result it was given with Message set
        /// to the report. Failures in the wrapped steps don't propagate. Instead they set State to
        /// UNKNOWN and add a result value naming the failure: utilNoExe, utilNotFound, utilErr,
        /// unspCtrl or cliParsErr.
        /// </summary>
        public Result getMegaRaidHealth(string cmd, bool ignoreBattery, string selectedAdapter, int mediaErrorsThresh, string reportLevelEventsRaw,int maxHDDTemp, Result result)
        {
            // checkResultV2 writes performance values through result.MeasurementValues, so a
            // result arriving without them gets a count-unit container here first.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.count);
                
            }
            
            // Warning events are kept only when the level text contains "warning" in any case. Any
            // other text, for example "Critical", makes reportOnlyCrits true, and the event
            // readers then drop warnings.
            bool reportOnlyCrits = false;
            if (!reportLevelEventsRaw.ToLower().Contains("warning"))
            {
                reportOnlyCrits = true;
            }

            
            // A fresh buffer per call, so a reused instance doesn't carry the previous run's
            // report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("MegaRaid Health Overview");
            oldMessage.AppendLine("------------------------------------");

          
            string path = string.Empty;

            // getUtilityPath reports problems by throwing fixed message texts, not by returning a
            // code. The catch below classifies the failure by searching those texts, so editing
            // the messages there changes which result value appears here.
            try {
                path = getUtilityPath(cmd);  
            }
            catch (Exception ex) {
                log4.Error("MegaRaid, get Utility", ex);
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                oldMessage.AppendLine("--Failed to get utility");
                oldMessage.AppendLine("--Internal message: " + ex.Message);
                // Both path-related messages from getUtilityPath match here. The no-.exe message
                // also begins with "Specified path", so only the inner check on "contains no .exe
                // file" separates utilNoExe from utilNotFound. Any other exception text becomes
                // utilErr carrying the message.
                if (ex.Message.Contains("Please specify") || ex.Message.Contains("Specified path"))
                {
                    if (ex.Message.Contains("contains no .exe file"))
                    {
                        result.addValue("utilNoExe", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                    }
                    else
                    {
                        result.addValue("utilNotFound", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                    }
                    
                }
                else
                {
                    ResultValue utilErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                    utilErr.addValue("msg", ex.Message);
                    result.addValue("utilErr", utilErr);
                }
            }
            
            // path stays empty when the lookup failed, which skips parsing, grading and event
            // scanning. The method then returns with only the failure lines in the message.
            if(path != string.Empty)
            {
                // Stays empty if the parsers throw; grading is then skipped by the state check
                // further down.
                List<Adapter> adapters = new List<Adapter>();
                try
                {
                    // The substring test on the lower-cased path is the only switch between the
                    // JSON and text parsers. Any exception from the JSON route, including one
                    // rethrown from its battery section, retries the whole read with the text
                    // parser, so a failure seen below on this branch comes from the text route.
                    if (path.ToLower().Contains("storcli"))
                    {
                        try
                        {
                            adapters = checkLSIHealthViaStorCLI(path,ignoreBattery);
                        }
                        catch(Exception er)
                        {
                            log4.Debug("try the old way",er);
                            adapters = checkLSIHealthV2(path, ignoreBattery);
                        }
                    }
                    else
                    {
                        // Paths without "storcli" use only the text parser and get no second
                        // attempt.
                        adapters = checkLSIHealthV2(path, ignoreBattery);
                    }
                }                         
                catch (Exception ex)
                {
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;

                    // checkLSIHealthV2 throws this text when the adapter output shows exit code
                    // 0x01. It is thrown outside that method's wrapping catch blocks, so the
                    // message arrives intact and maps to unspCtrl rather than the generic
                    // cliParsErr.
                    if (ex.Message.Contains("MegaCLI reported 0x01"))
                    {
                        result.addValue("unspCtrl", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                        oldMessage.AppendLine("No supported controller found ( detected by cli ). Please make sure that you have the correct version of megacli.exe for your controller. Also consider that newer controllers (or firmwares) use storcli.exe as the CLI. In this case please download the latest version and include the path in our sensor.");
                        
                    }
                    else
                    {
                        log4.Error("MegaRaid CLI check", ex);
                        oldMessage.AppendLine("--Unknown error occured, could not read MegaRaid health");
                        oldMessage.AppendLine("--Internal Message: " + ex.Message);
                        ResultValue cliErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                        cliErr.addValue("msg", ex.Message);
                        result.addValue("cliParsErr", cliErr);
                        
            }
                }
                // Grading and event scanning run only while State is still OK. Any failure above,
                // or a Result handed in with another state, skips both.
                if (result.State == DataTypes.Agents.ResultState.OK)
                {
                    // checkResultV2 returns the same result object after adding adapter values and
                    // possibly lowering State. An exception here becomes cliParsErr with UNKNOWN,
                    // yet the event scan below still runs.
                    try {
                       result = checkResultV2(adapters,ignoreBattery,selectedAdapter,mediaErrorsThresh,maxHDDTemp, result);
                    }
                    catch (Exception ex) {
                        log4.Error("MegaRaid CLI analyze", ex);
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        oldMessage.AppendLine("--Unknown error occured, could not analyze MegaRaid CLI results");
                        result.addValue("cliParsErr", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                    }
                    try {
                        // isOldOS picks the event source: the wevtutil query on newer systems, WMI
                        // otherwise. The choice also matters to checkForRelearn, because the two
                        // sources number severities differently.
                        OSInformation osInfo = new OSInformation();
                        List<EventData> events = new List<EventData>();
                        List<EventData> correctEvents = new List<EventData>();

                        if (!osInfo.isOldOS())
                        {
                            events = getErrorsFromEventLogV2(ignoreBattery, reportOnlyCrits);
                        }
                        else
                        {
                            // The WMI reader has no try of its own, so its errors land in the
                            // catch at the end of this block.
                            events = getErrorsFromWMIV2(ignoreBattery, reportOnlyCrits);
                        }

                        try
                        {
                            
                            log4.Debug("event before cnt: "+events.Count.ToString());
                            // checkForRelearn returns a new list, so comparing the two counts
                            // below shows whether a battery warning was filtered.
                            correctEvents = checkForRelearn(events, osInfo.isOldOS());
                            log4.Debug("event cnt: "+correctEvents.Count.ToString());
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MegaRaid Error relearn", ex);
                            // If the relearn lookup throws, every event is kept and the count
                            // comparison below finds no difference.
                            correctEvents = events; //relearn check failed take all events
                        }


                        // A shorter list means at least one battery warning fell inside the
                        // relearn window. relarnFilt is added with MAINTENANCE as a note and does
                        // not change State.
                        if (correctEvents.Count != events.Count)
                        {
                            oldMessage.AppendLine("--Info: Some events are not displayed (ignored) because of a relearn process of the BBU");
                            result.addValue("relarnFilt",new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE));
                        }

                        // With no remaining events, State stays as grading left it and eventCnt is
                        // added with OK.
                        if (correctEvents.Count == 0)
                        {
                            oldMessage.AppendLine("OK: No bad event occured in the last 24 hours");

                            ResultValue eventcnt = new ResultValue(DataTypes.Agents.ResultState.OK);
                            result.addValue("eventCnt", eventcnt);
                        }
                        else
                        {
                            // Any remaining event, whatever its severity, makes the overall state
                            // UNKNOWN, and the count value carries how many were found.
                            oldMessage.AppendLine("ERROR: " + correctEvents.Count.ToString() + " bad events occured in the last 24 hours");
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;

                            ResultValue eventcnt = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                            eventcnt.addValue("count", correctEvents.Count);
                            result.addValue("eventCnt", eventcnt);


                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Event List");
                            oldMessage.AppendLine("------------------------------------");


                            // Only the first ten events get an eventList entry and a report block,
                            // while eventCnt counts all of them. For example, 14 events give count
                            // 14 and ten listed entries, in the order the event reader returned
                            // them.
                            int i = 0;
                            foreach (EventData msg in correctEvents)
                            {
                                if (i < 10)
                                {
                                    ResultValue evt = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                                    evt.addValue("date", msg.EventWritten.ToLocalTime().ToString());
                                    evt.addValue("msg", msg.FullMsg);

                                    oldMessage.AppendLine("--Time written :" + msg.EventWritten.ToLocalTime().ToString());
                                    oldMessage.AppendLine("--Message      : " + msg.FullMsg);
                                    oldMessage.AppendLine();
                                    result.addValue("eventList", evt);
                                }
                                i++;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // Event-reading failures are only logged. The result keeps the state and
                        // values from grading, and no eventCnt is added.
                        log4.Error("Mega Raid get Events", ex);
                    }
                    
                }
            }
            // Message is set on every path that reaches here, early failures included, so callers
            // always get the report text.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Lists controllers as id text mapped to product name. It uses the JSON overview query
        /// when the path names that utility and the text adapter parser otherwise. Failures are
        /// logged and yield an empty or partial dictionary instead of an exception.
        /// </summary>
        public Dictionary<string,string> getAdapters(string cmd)
        {
            Dictionary<string, string> rslt = new Dictionary<string, string>();

            try { 
            string path = string.Empty;
            // A failed lookup is only logged and leaves path empty. The empty path then goes to
            // checkLSIHealthV2, whose startUtility call fails and is caught below, giving an empty
            // dictionary.
            try
            {
                    path = getUtilityPath(cmd);
            }
            catch (Exception ex)
            {            
                log4.Debug("MegaRaid util check in getAdapters", ex);
            }

            List<Adapter> adapters = new List<Adapter>();
            if (path.ToLower().Contains("storcli"))
            {
                try
                {                    
                    // Uses only the short overview query. If it throws, the text parser is tried
                    // with the same path, and an exception from that fallback reaches the outer
                    // catch.
                    adapters = getAdaptersViaStorCLI(path);
                }
                catch (Exception er)
                {
                    log4.Debug("try the old way", er);
                    adapters = checkLSIHealthV2(path, false);
                }
            }
            else
            {
                try
                {
                    adapters = checkLSIHealthV2(path, false);
                }
                catch (Exception ex)
                {
                    log4.Error("MegaRaid CLI check in getAdapters", ex);                    
                }
            }

            foreach(Adapter adapter in adapters)
                {
                    // The overview parser can return the same controller more than once. The first
                    // name seen for an id wins, and later duplicates are skipped.
                    if (!rslt.ContainsKey(adapter.Id.ToString()))
                    {
                        rslt.Add(adapter.Id.ToString(), adapter.ProductName);
                    }
                }
            }            
            catch (Exception ex)
            {
                log4.Error("MegaRaid, get adapters fail", ex);                
            }


            return rslt;
        }

        
        /// <summary>
        /// Removes battery warnings that fall inside the most recent relearn window of the BBU. The
        /// window starts at the newest MR_Monitor event 151 and ends at the older of the newest 153
        /// and 154 events that follow it. Returns a new list, so a shorter result tells the caller
        /// that something was filtered.
        /// </summary>
        private List<EventData> checkForRelearn(List<EventData> events, bool oldOs)
        {
            // A new list is built so the caller can compare counts, leaving the input list
            // untouched.
            List<EventData> correctEvents = new List<EventData>();

            // MinValue marks that no relearn start event was found. The window test below requires
            // start to differ from MinValue, so without a start event nothing is filtered.
            // MaxValue as the finish means the window is still open.
            DateTime start = DateTime.MinValue;
            DateTime finished = DateTime.MaxValue;

            // Reads a single event with id 151 from the Application log through the helper, and
            // likewise 153 and 154 below. Their times define the window, and a missing event keeps
            // the default above.
            Helpers.EventLog.EventData relearn = Helpers.EventLog.EventLog.getSingleEvent("Application", "MR_Monitor", 151,false);

            if (relearn != null)
            {
                start = relearn.EventWritten;
            }

            Helpers.EventLog.EventData relearnOk = Helpers.EventLog.EventLog.getSingleEvent("Application", "MR_Monitor", 153,false);
            Helpers.EventLog.EventData relearnOk2 = Helpers.EventLog.EventLog.getSingleEvent("Application", "MR_Monitor", 154,false);
            
            if (relearnOk != null)
            {
                log4.Debug("entered first relearn finished with " + relearnOk.EventWritten.ToString());
                finished = relearnOk.EventWritten;
            }

            if (relearnOk2 != null)
            {
                log4.Debug("entered seceond relearn finished with " + relearnOk2.EventWritten.ToString());

                // When both finish events follow the start, the earlier one closes the window,
                // which keeps the filter as narrow as possible. A finish event older than the
                // start belongs to an earlier relearn and gives way to one that follows it.
                if (relearnOk2.EventWritten >= start && (relearnOk2.EventWritten < finished || finished < start))
                {
                    log4.Debug("overwritten ");
                    finished = relearnOk2.EventWritten;
                }
            }

            // A finish older than the start belongs to an earlier relearn, so the window stays
            // open until now. Example: start 10:00, 153 at 09:00 and no 154 gives finished 09:00,
            // which is reset to MaxValue. With 153 at 09:00 and 154 at 11:00, the 154 check takes
            // 11:00, because the current finish precedes the start.
            if (finished < start)
            {
                finished = DateTime.MaxValue;
            }
            log4.Debug("Relearn started: " + start.ToString());
            log4.Debug("Relearn finished: " + finished.ToString());

            

            foreach (EventData evt in events)
            {
                // Bounds are inclusive on both ends. Only messages containing "BBU" or "Battery"
                // at warning severity are dropped; errors and critical events inside the window
                // are kept.
                bool add = true;
                //check if between:                
                if (evt.EventWritten >= start && evt.EventWritten <= finished && start != DateTime.MinValue)
                {
                    //check if battery error and add if not
                    if (evt.FullMsg.Contains("BBU") || evt.FullMsg.Contains("Battery"))
                    {
                        //check if critical or warning
                        if((oldOs && evt.Severity == 2) || (!oldOs && evt.Severity == 3)) //2 = Warning on oldOS, 3= Warning on modern OS
                        {
                            // Warning is 2 in WMI's EventType numbering and 3 in the event-log
                            // Level numbering. oldOs must therefore match the reader that produced
                            // the events.
                            add = false;
                        }                        
                    }                    
                }
                if (add)
                {
                    // Events that pass keep their input order.
                    correctEvents.Add(evt);
                }
            }

            return correctEvents;
            
        }


        /// <summary>
        /// Reads every controller through the JSON utility and builds one Adapter for each
        /// controller that reports "Controller Status". Errors outside the inner try blocks are
        /// logged and rethrown wrapped as "Failure while executing utility", and so is a battery
        /// error when batteries are not ignored. The wrapped exception makes getMegaRaidHealth fall
        /// back to the text parser.
        /// </summary>
        private List<Adapter> checkLSIHealthViaStorCLI(string path,bool ignoreBat)
        {
            List<Adapter> adaptersFin = new List<Adapter>();
            string adaptersStr = string.Empty;
            string pdStr = string.Empty;
            string batStr = string.Empty;
            string cvStr = string.Empty;
            string cxStr = string.Empty;
            string altPdStr = string.Empty;
            //Storcli Adapter information
            try
            {
                // All six queries run before any parsing, because the detail replies are looked up
                // per controller later. The alternative drive reply is read only by the fallback
                // path.
                adaptersStr = startUtility(path,AD_ARGS_ALL_STORCLI);                
                pdStr = startUtility(path,PD_ARGS_ALL_STORCLI);
                batStr = startUtility(path, BAT_ARGS_ALL_STORCLI);
                cvStr = startUtility(path, CV_ARGS_ALL_STORCLI);
                cxStr = startUtility(path, CX_ARGS_ALL_STORCLI);
                altPdStr = startUtility(path, PD_ARGS_ALL_STORCLI_ALTERNATIVE);

                // If the adapter reply says no controller was found or the controller is busy, the
                // first four queries are repeated once after 15 seconds.
                if (adaptersStr.Contains("No Controller found") || adaptersStr.Contains("Controller is busy, try after some time"))
                {
                    log4.Debug("CLI Error, retry");
                    System.Threading.Thread.Sleep(15000); 
                    adaptersStr = startUtility(path, AD_ARGS_ALL_STORCLI);
                    pdStr = startUtility(path, PD_ARGS_ALL_STORCLI);
                    batStr = startUtility(path, BAT_ARGS_ALL_STORCLI);
                    cvStr = startUtility(path, CV_ARGS_ALL_STORCLI);
                }                
                
                // A reply without "Controllers" yields null here. The loop then throws, which ends
                // in the outer catch.
                JArray arrCtrls = (JArray)JObject.Parse(adaptersStr)["Controllers"];
                foreach (JObject x in arrCtrls)
                {                    
                    JObject basics = (JObject)x["Response Data"]["Basics"];
                    Adapter adapFin = new Adapter();
                    // Newer output carries the id in Basics; otherwise it comes from Command
                    // Status. int.Parse throws on a non-number, which aborts the whole JSON route.
                    if (basics.ContainsKey("Controller"))
                    {
                        adapFin.Id = int.Parse(((JValue)basics["Controller"]).Value.ToString());
                    }
                    else
                    {
                        JObject commandStatus = (JObject)x["Command Status"];
                        adapFin.Id = int.Parse(((JValue)commandStatus["Controller"]).Value.ToString());
                    }

                    // Adapters with neither field keep an empty ProductName. That empty name then
                    // shows in report lines and in measurement names.
                    if (basics.ContainsKey("Model"))
                    {
                        adapFin.ProductName = ((JValue)basics["Model"]).Value.ToString();
                    }else if (basics.ContainsKey("Product Name")){
                        //Since V016.00
                        adapFin.ProductName = ((JValue)basics["Product Name"]).Value.ToString();
                    }

                    JObject status = (JObject)x["Response Data"]["Status"];
                    // Only controllers whose Status block has "Controller Status" are parsed
                    // further and added to the result. The two memory error fields are then
                    // required, and a missing or non-numeric value aborts the JSON route.
                    if (status.ContainsKey("Controller Status"))
                    {
                        adapFin.Status = ((JValue)status["Controller Status"]).Value.ToString();
                        adapFin.UncorrectableMemoryErrors = int.Parse(((JValue)status["Memory Uncorrectable Errors"]).Value.ToString());
                        adapFin.CorrectableMemoryErrors = int.Parse(((JValue)status["Memory Correctable Errors"]).Value.ToString());

                        

                        JObject hwCfg = (JObject)x["Response Data"]["HwCfg"];
                        // "Absent" is kept when HwCfg has neither key or the read fails. A
                        // controller whose reply names no backup unit therefore counts as a failed
                        // BBU unless batteries are ignored; any other text counts as present.
                        string batType = "Absent"; //for BBU ("Battery") BackupBattery etc
                        try {
                            //v20 storcli
                            if (hwCfg.ContainsKey("BBU"))                            
                            {
                                batType = ((JValue)hwCfg["BBU"]).Value.ToString();
                            }//v23 storcli
                            else if (hwCfg.ContainsKey("NVRAM")) {
                                batType = ((JValue)hwCfg["NVRAM"]).Value.ToString();
                            }
                        }catch(Exception) { }

                        if(batType == "Absent" && ignoreBat == false)
                        {                            
                            adapFin.BbuFailed = true;                            
                        }
                        // The JSON output has no drive counters, so -1 is stored. checkResultV2
                        // omits the OK/UNKNOWN state entry for a counter of -1 and reports only
                        // the raw number.
                        adapFin.FailedCount = -1; //no information about physical drive counters with stor cli
                        adapFin.DegradedCount = -1;
                        adapFin.CriticalCount = -1;
                        adapFin.OfflineCount = -1;




                        // The virtual drive list is optional. Each row becomes a LogicalDevice
                        // with its short state mapped to the long form, so "Optl" becomes
                        // "Optimal", the only state checkResultV2 accepts.
                        JArray vdListRaw = (JArray)x["Response Data"]["VD LIST"];
                        if(vdListRaw != null)
                        {
                            foreach (JObject vdrow in vdListRaw)                            
                            {                                
                                LogicalDevice ld = new LogicalDevice();
                                ld.DeviceID = ((JValue)vdrow["DG/VD"]).Value.ToString();
                                ld.State = translateShortStateToReadableState(((JValue)vdrow["State"]).Value.ToString());
                                // A missing or unreadable Size leaves "N/A" instead of failing the
                                // drive.
                                try
                                {
                                    //storcli v20 uses Size and v11 only uses Size(TB)
                                    ld.Size = ((JValue)vdrow["Size"]).Value.ToString();
                                }catch(Exception) { ld.Size = "N/A"; }
                                adapFin.LgDevices.Add(ld);
                            }
                        }
                        
                        log4.Debug("pdetailRAW "+pdStr);
                        // isCommandSuccess returns false only for an explicit non-success status
                        // at this adapter's index. Unparseable output counts as success, and
                        // JObject.Parse below then throws into the outer catch.
                        if (isCommandSuccess(pdStr, adapFin.Id))
                        {
                            JObject pdDetailResult = JObject.Parse(pdStr);
                            // The drive rows come from the adapter reply itself; pdStr supplies
                            // only the per-drive details.
                            JArray pdListRaw = (JArray)x["Response Data"]["PD LIST"];

                            if (pdListRaw != null)
                            {
                                foreach (JObject pdRow in pdListRaw)
                                {
                                    PhysicalDevice pd = new PhysicalDevice();                                    
                                    // DID is preferred, then PID; with neither the id is -1.
                                    if (pdRow.ContainsKey("DID"))
                                    {
                                        pd.DevID = int.Parse(((JValue)pdRow["DID"]).Value.ToString());
                                    }
                                    else if (pdRow.ContainsKey("PID"))
                                    {
                                        pd.DevID = int.Parse(((JValue)pdRow["PID"]).Value.ToString());
                                    }
                                    else
                                    {
                                        pd.DevID = -1;
                                    }

                                    // Status is read for the older layout and State for the newer
                                    // one. A row with neither throws at the cast and leaves the
                                    // JSON route.
                                    if (pdRow.ContainsKey("Status"))
                                    {
                                        //v20
                                        pd.FirmwareState = translateShortStateToReadableState(((JValue)pdRow["Status"]).Value.ToString());
                                    }
                                    else
                                    {
                                        //v23                                        
                                        pd.FirmwareState = translateShortStateToReadableState(((JValue)pdRow["State"]).Value.ToString());
                                    }
                                    //we need this to lookup detail information
                                    string eidSlot = ((JValue)pdRow["EID:Slt"]).Value.ToString();
                                    //string structure : xx:D (ControllerID:Adapter)
                                    string[] controllerAdapter = eidSlot.Split(new string[] { ":" }, StringSplitOptions.None);
                                    // EID:Slt holds enclosure and slot separated by a colon. For
                                    // example, "32:4" on controller 0 gives the keys "Drive
                                    // /c0/e32/s4 - Detailed Information" and "Drive /c0/e32/s4
                                    // State". A value without a colon makes controllerAdapter[1]
                                    // throw, which leaves the JSON route.
                                    string ctrlId = adapFin.Id.ToString();
                                    string newDetailHeaderROW = "Drive /c" + ctrlId + "/e" + controllerAdapter[0] + "/s" + controllerAdapter[1] + " - Detailed Information";
                                    string newStateHeaderRow = "Drive /c" + ctrlId + "/e" + controllerAdapter[0] + "/s" + controllerAdapter[1] + " State";

                                    // The detail reply's Controllers array is indexed by the
                                    // adapter id. This assumes ids match array positions
                                    // (controller 0 at index 0 and so on); otherwise it reads
                                    // another controller's data or throws.
                                    JObject pdResOnCtrl = (JObject)((JObject)((JArray)pdDetailResult["Controllers"])[adapFin.Id])["Response Data"];                                    
                                    JObject pdDetailRaw = null;
                                    // Newer layout: the detailed block sits directly under the
                                    // drive key and holds a nested State block with the error
                                    // counters, the temperature text and the SMART flag.
                                    if (pdResOnCtrl.ContainsKey(newDetailHeaderROW))
                                    {
                                        //v23
                                        pdDetailRaw = (JObject)pdResOnCtrl[newDetailHeaderROW];

                                        JObject pdNewStateObject = (JObject)pdDetailRaw[newStateHeaderRow];
                                        pd.MediaErrorCount = TryParseInt(pdNewStateObject, "Media Error Count");
                                        pd.OtherErrorCount = TryParseInt(pdNewStateObject, "Other Error Count");
                                        pd.ShieldCounter = TryParseInt(pdNewStateObject, "Shield Counter");                                        
                                        // ParseTemperature returns -1 when the field is missing or
                                        // has no number before "C".
                                        pd.Temperature = ParseTemperature(pdNewStateObject["Drive Temperature"]?.ToString());
                                        // Only the exact text "No" clears the flag (0). Any other
                                        // value sets 1, which checkResultV2 reports as a SMART
                                        // error.
                                        pd.SmartAlertFlagged = pdNewStateObject["S.M.A.R.T alert flagged by drive"]?.ToString() == "No" ? 0 : 1;
                                    }
                                    else
                                    {
                                        //v20                                                                            
                                        try
                                        {
                                            // Older layout: the drive is searched by EID:Slt in
                                            // "Drives List". If that list is missing, the search
                                            // throws and the alternative query is tried. If the
                                            // list exists but lacks the slot, pdDetailRaw stays
                                            // null and the drive is added with its counters at
                                            // their defaults.
                                            pdDetailRaw = findPDObjByEIDSlot((JArray)pdResOnCtrl["Drives List"], eidSlot);
                                        }
                                        catch
                                        {
                                            //below workaround is for storcli64 v016.06-14.08.2019 --> alternative way for reading pd detail , changed controller ActiveOnly =True -> False and parsed /C0/E0/S1-7 -> Devices: 8 Physical Drives
                                            try
                                            {
                                                //for SSG-1029P, backplane connected to onboard ctrl                                                
                                                log4.Debug("Doing alternative way");
                                                
                                                // Reparses the alternative reply, again indexing
                                                // Controllers by adapter id. The key uses the slot
                                                // text with its colon replaced by a space, so "32:4"
                                                // gives "Drive /c0/s32 4 - Detailed Information".
                                                // Any failure in this fallback skips the drive
                                                // through continue, so it never reaches PdDevices.
                                                pdResOnCtrl = (JObject)((JObject)((JArray)JObject.Parse(altPdStr)["Controllers"])[adapFin.Id])["Response Data"];
                                                string driveKey = eidSlot.Replace(':', ' ').Trim();                                                
                                                string newDetailHeaderRow = "Drive /c0/s" + driveKey + " - Detailed Information";
                                                if (pdResOnCtrl.ContainsKey(newDetailHeaderRow))
                                                {
                                                    JObject newDetailedInfo = (JObject)pdResOnCtrl[newDetailHeaderRow];
                                                    // Two spellings of the properties block are
                                                    // accepted. If neither exists, TryParseInt gets null
                                                    // and returns 0 for both counters.
                                                    string newLUHeadder = newDetailedInfo.ContainsKey("LU/NS 0/- Properties") == true ? "LU/NS 0/- Properties" : "LU/NS Properties";
                                                    pd.MediaErrorCount = TryParseInt(newDetailedInfo[newLUHeadder], "Media Error Count");
                                                    pd.OtherErrorCount = TryParseInt(newDetailedInfo[newLUHeadder], "Other Error Count");
                                                    string newStateHeader = "Drive /c0/s" + driveKey + " State";

                                                    pd.ShieldCounter = TryParseInt(newDetailedInfo[newStateHeader], "Shield Counter");
                                                    pd.Temperature = ParseTemperature(newDetailedInfo[newStateHeader]?["Drive Temperature"]?.ToString());
                                                    pd.SmartAlertFlagged = 0; //default fallback PROBABLY without warning --> smart ok 
                                                }
                                                else
                                                {                                                    
                                                    // Without a detail block the drive is still added
                                                    // below, with its state and the counters left at -1.
                                                    log4.Debug("No detail info found for slot " + eidSlot);
                                                }
                                            }catch { log4.Debug("Couldn't parse for detailed drive information"); continue; }
                                        }

                                        // The alternative path leaves pdDetailRaw null, so this
                                        // block runs only for a drive found in "Drives List".
                                        if (pdDetailRaw != null && pdDetailRaw.ContainsKey("Drive Detailed Information"))
                                        {
                                            //is v20
                                            JObject pdDetailInfo = (JObject)pdDetailRaw["Drive Detailed Information"];
                                            string infoHeader = pdDetailInfo.ContainsKey("LU/NS 0/- Properties") == true ? "LU/NS 0/- Properties" : "LU/NS Properties";
                                            pd.MediaErrorCount = TryParseInt(pdDetailInfo[infoHeader], "Media Error Count");
                                            pd.OtherErrorCount = TryParseInt(pdDetailInfo[infoHeader], "Other Error Count");                                
                                            pd.ShieldCounter = TryParseInt(pdDetailInfo, "Shield Counter");
                                            // TryParseInt returns 0 for a missing Temperature(C).
                                            // checkResultV2 treats 0 as no reading and skips the
                                            // temperature limit.
                                            pd.Temperature = TryParseInt(pdDetailInfo, "Temperature(C)");
                                            pd.SmartAlertFlagged = 0; //default fallback PROBABLY without warning --> smart ok 
                                        }
                                    }
                                    // Every drive that gets here is added, whether or not details
                                    // were found.
                                    adapFin.PdDevices.Add(pd);
                                }
                            }
                            else
                            {
                                // Without PD LIST, drives are read from the older "Physical Device
                                // Information" object, which holds one property per drive plus
                                // separate detailed-information properties. Any failure in this
                                // block continues the outer controller loop, so the adapter is
                                // skipped before it is added.
                                try
                                {
                                    //v11
                                    JObject physDev = (JObject)x["Response Data"]["Physical Device Information"];
                                    if(physDev != null)
                                    {
                                        foreach (JProperty token in physDev.Children())
                                        {
                                            // Detailed-information properties are skipped. For
                                            // each other property, token.First is its value array
                                            // and .First the drive row inside it.
                                            if (!token.Name.Contains("Detailed Information"))
                                            {
                                                //Enclosure /c0/e32 Drive /c0/s0 - 11gen storcli00    
                                                //Enclosure /c0/e32 Drive /c0/s0 - 2043 storecli01
                                                JObject driveObj = (JObject)token.First.First;

                                                PhysicalDevice pd = new PhysicalDevice();
                                                // A missing or non-numeric DID gives 0 from
                                                // TryParseInt, not the -1 default used elsewhere.
                                                pd.DevID = TryParseInt(driveObj, "DID");
                                                pd.FirmwareState = translateShortStateToReadableState(driveObj["State"]?.ToString());
                                                string eidSlot = driveObj["EID:Slt"]?.ToString();                                            
                                                string[] controllerAdapter = eidSlot.Split(new string[] { ":" }, StringSplitOptions.None);
                                                // old: Drive /c0/s0 - Detailed Information  --> Device /c0/s0 -Detailed Information => we can try to adapt for version in the future
                                                string newDetailHeaderRow = $"Drive /c{adapFin.Id}/e{controllerAdapter[0]}/s{controllerAdapter[1]} - Detailed Information";
                                                string newDetailStatusRow = $"Drive /c{adapFin.Id}/e{controllerAdapter[0]}/s{controllerAdapter[1]} State";

                                                // Chained lookup through the parsed drive reply,
                                                // with Controllers indexed by adapter id. A missing
                                                // key yields null, and the cast chain throws into
                                                // the catch below.
                                                JObject detailsBlock = (JObject)((JObject)((JObject)((JObject)((JArray)JObject.Parse(pdStr)["Controllers"])[adapFin.Id])["Response Data"])[newDetailHeaderRow])[newDetailStatusRow];
                                                pd.MediaErrorCount = TryParseInt(detailsBlock, "Media Error Count");
                                                pd.OtherErrorCount = TryParseInt(detailsBlock, "Other Error Count");
                                                pd.ShieldCounter = TryParseInt(detailsBlock, "Shield Counter");
                                                pd.Temperature = ParseTemperature(detailsBlock["Drive Temperature"]?.ToString());
                                                string smartFlaggedText = detailsBlock["S.M.A.R.T alert flagged by drive"]?.ToString();
                                                // Here both "No" and "N/A" clear the flag; any other
                                                // text sets it.
                                                pd.SmartAlertFlagged = smartFlaggedText == "No" || smartFlaggedText == "N/A" ? 0 : 1;

                                                adapFin.PdDevices.Add(pd);
                                            }
                                        }
                                        
                                    }
                                }catch(Exception) { continue; }
                            }
                        }

                        try
                        {
                            // Battery hardware is read only when the adapter was not already
                            // marked BbuFailed. Adapter replies without Cachevault_Info are read
                            // as energy-pack or BBU hardware, and those with it go to the
                            // cache-vault branch.
                            if (!adapFin.BbuFailed)
                            {
                                //From v20 -23
                                if (x["Response Data"]["Cachevault_Info"] == null)
                                {
                                    //Energy Pack v20
                                    JArray energyBatC = (JArray)((JObject)((JArray)JObject.Parse(cxStr)["Controllers"])[adapFin.Id]["Response Data"])["Energy Pack Info"];
                                    // Packs come from the energy-pack reply indexed by adapter id.
                                    // A reply without "Energy Pack Info" falls through to the
                                    // battery reply.
                                    if (energyBatC != null)
                                    {
                                        foreach (JObject ep in energyBatC)
                                        {
                                            EnergyPack epFin = new EnergyPack();
                                            epFin.Status = ((JValue)ep["Status"]).Value.ToString();
                                            // Status and a numeric Temperature(C) are required per
                                            // pack. A missing or non-numeric value throws into the
                                            // battery catch, which rethrows unless batteries are
                                            // ignored.
                                            epFin.Temperature = int.Parse(((JValue)ep["Temperature(C)"]).Value.ToString());
                                            adapFin.EnergyPacks.Add(epFin);
                                        }
                                    }
                                    else
                                    {
                                        //(Cache -) Battery from v20
                                        JObject batResult = (JObject)((JArray)JObject.Parse(batStr)["Controllers"])[adapFin.Id]["Response Data"];
                                        //check if battery is missing
                                        //if are no data given to be checked we will ignore it. it would produce a false alert obvsly
                                        //REPLACEMENT NEED is an info and is OPTIMAL
                                        //{ "Property": "Battery Pack Missing", "Value": "Yes" },
                                        //{ "Property": "Replacement required", "Value": "Yes" },
                                        //{ "Property": "Charging Status", "Value": "Complete" },

                                        Battery bat = new Battery();
                                        // Battery sections are read property by property through
                                        // switch statements, and properties not listed are
                                        // ignored.
                                        try
                                        {
                                            // A missing section is skipped, and its fields keep
                                            // their defaults. A missing property in a section still
                                            // drops the whole battery silently.
                                            foreach (JObject batRestObj in (JArray)batResult["BBU_Info"] ?? new JArray())
                                            {
                                                string prop = ((JValue)batRestObj["Property"]).Value.ToString();
                                                switch (prop)
                                                {
                                                    case "Battery State":
                                                        bat.Status = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Temperature":
                                                        int curTemp = -1;
                                                        string tempVal = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        // The temperature text is cut at the first "C", so
                                                        // "27C" gives 27. A failed TryParse stores 0 rather
                                                        // than the -1 start value. Text without "C" makes
                                                        // Remove throw, which drops this battery in the
                                                        // catch below.
                                                        Int32.TryParse(tempVal.Remove(tempVal.IndexOf("C")), out curTemp);
                                                        bat.Temperature = curTemp;
                                                        break;
                                                }
                                            }

                                            // Firmware-status properties are stored as raw text,
                                            // which checkResultV2 later compares with "OK" and
                                            // "Yes".
                                            foreach (JObject batRestObj in (JArray)batResult["BBU_Firmware_Status"] ?? new JArray())
                                            {
                                                string prop = ((JValue)batRestObj["Property"]).Value.ToString();
                                                switch (prop)
                                                {
                                                    case "Charging Status":
                                                        bat.ChargeState = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Temperature":
                                                        //OK or Bad
                                                        bat.TempState = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Learn Cycle Status":
                                                        bat.LearnCycleState = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Battery Pack Missing":
                                                        bat.BatteryMissing = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Replacement required":
                                                        bat.BatteryReplaceNeeded = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                }
                                            }

                                            //only in 11s and higher

                                            foreach (JObject batRestObj in (JArray)batResult["GasGaugeStatus"] ?? new JArray())
                                            {
                                                // Gas-gauge properties are stored as raw text,
                                                // except the relative charge, which is parsed as a
                                                // number.
                                                switch (((JValue)batRestObj["Property"]).Value.ToString())
                                                {
                                                    case "Fully Discharged":
                                                        bat.FullyDischarged = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Fully Charged":
                                                        bat.FullyCharged = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Over Temperature":
                                                        bat.OverTemp = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Over Charged":
                                                        bat.OverCharged = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        break;
                                                    case "Relative State of Charge":
                                                        int curCharge = -1;
                                                        string chargeValue = ((JValue)batRestObj["Value"]).Value.ToString();
                                                        // A trailing percent sign is cut off when present,
                                                        // so "87%" gives 87. An unparseable value stores 0.
                                                        if (chargeValue.Contains("%"))
                                                        {
                                                            chargeValue = chargeValue.Remove(chargeValue.IndexOf("%"));
                                                        }
                                                        Int32.TryParse(chargeValue, out curCharge);
                                                        bat.RelativeCharge = curCharge;
                                                        break;
                                                }
                                            }

                                            // The battery is added only after all three sections
                                            // were read without an exception. Any failure in them
                                            // is swallowed, and no battery is added.
                                            adapFin.Batteries.Add(bat);
                                        }
                                        catch (Exception) {
                                        }
                                    }
                                }
                                else //cache vault
                                {
                                    // The cache-vault reply is indexed by adapter id.
                                    // Cachevault_Info and Firmware_Status are both required
                                    // arrays; if one is missing the loop throws, the error is
                                    // logged, and the adapter gets no CacheVault.
                                    try
                                    {
                                        JObject cacheResult = (JObject)((JArray)JObject.Parse(cvStr)["Controllers"])[adapFin.Id]["Response Data"];
                                        CacheVault cv = new CacheVault();
                                        //Check for Temperature & State                                                                    
                                        foreach (JObject batRestObj in (JArray)cacheResult["Cachevault_Info"])
                                        {
                                            string prop = ((JValue)batRestObj["Property"]).Value.ToString();
                                            switch (prop)
                                            {
                                                case "Temperature":
                                                    int curTemp = -1;
                                                    string tempVal = ((JValue)batRestObj["Value"]).Value.ToString();
                                                    // Same cut at "C" as for batteries, so "30C" gives
                                                    // 30.
                                                    Int32.TryParse(tempVal.Remove(tempVal.IndexOf("C")), out curTemp);
                                                    cv.Temperature = curTemp;
                                                    break;
                                                case "State":
                                                    cv.Status = ((JValue)batRestObj["Value"]).Value.ToString();
                                                    break;
                                            }
                                        }

                                        foreach (JObject batRestObj in (JArray)cacheResult["Firmware_Status"])
                                        {
                                            string prop = ((JValue)batRestObj["Property"]).Value.ToString();
                                            // Only the replacement flag is taken from the firmware
                                            // status.
                                            if (prop == "Replacement required")
                                            {
                                                cv.BatteryReplaceNeeded = ((JValue)batRestObj["Value"]).Value.ToString();
                                            }
                                        }
                                        adapFin.CacheVaults.Add(cv);
                                    }
                                    catch (Exception er)
                                    {
                                        log4.Debug("CacheVault parsErr", er);
                                    }
                                }
                            }
                        }
                        catch (Exception er)
                        {
                            //check if this is needed [ ignoreBattery = <boolean,container> ]              
                            if (ignoreBat == false)
                            {
                                // When batteries are checked, a battery parse failure is rethrown.
                                // That aborts the JSON route and sends getMegaRaidHealth to the
                                // text parser. When batteries are ignored, the adapter is kept
                                // without battery data.
                                log4.Debug("Exception in battery segment:", er);
                                log4.Debug("RAW Output: " + batStr);
                                throw er;
                            }
                            else
                            {
                                log4.Debug("Exception in battery segment, user ignores this. ");
                            }                                                                 
                        }
                        // Adapters are added in controller order, after their batteries were read.
                        adaptersFin.Add(adapFin);
                    }
                }
                
            }
            catch(Exception er)
            {
                log4.Error("MegaCLI v2, storCLI json",er);
                log4.Debug("JSON Output: " + adaptersStr);
                // Every failure leaves here with the same wrapper message, with the cause kept as
                // the inner exception.
                throw new Exception("Failure while executing utility", er);
            }
            


            return adaptersFin;
        }

        /// <summary>
        /// Extracts id and name from the short overview reply. Each controller gets three
        /// independent attempts: the first row of "System Overview", the first row of "IT System
        /// Overview" and the last row of "System Overview". Each attempt silently skips on any
        /// error, and when "System Overview" has a single row, first and last are the same row, so
        /// that controller is added twice; getAdapters removes the duplicate.
        /// </summary>
        private List<Adapter> getAdaptersViaStorCLI(string path)
        {
            List<Adapter> adaptersFin = new List<Adapter>();
            string adaptersStr = string.Empty;
            
            //Storcli Adapter information
            try
            {
                adaptersStr = startUtility(path, AD_ARGS_SIMPLE_STORCLI);
                
                // Only a failure to run the utility or parse the reply is fatal here, and it is
                // wrapped the same way as in the full query.
                JArray arrCtrls = (JArray)JObject.Parse(adaptersStr)["Controllers"];
                foreach (JObject x in arrCtrls)
                {
                    try
                    {
                        JObject overviewObject = (JObject)x["Response Data"]["System Overview"].First;
                        Adapter adap = new Adapter();
                        
                        // "Ctl", or "Ctrl" in newer output, carries the id; "Model", or "Product
                        // Name", carries the name. A row with neither id key throws, and the
                        // attempt adds nothing.
                        if (overviewObject.ContainsKey("Ctl"))
                        {
                            adap.Id = int.Parse(((JValue)overviewObject["Ctl"]).Value.ToString());                            
                        }
                        else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.Id = int.Parse(((JValue)overviewObject["Ctrl"]).Value.ToString());
                        }

                        if (overviewObject.ContainsKey("Model"))                        
                        {
                            adap.ProductName = ((JValue)overviewObject["Model"]).Value.ToString();
                        }else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.ProductName = ((JValue)overviewObject["Product Name"]).Value.ToString();
                        }                        
                        
                        
                        adaptersFin.Add(adap);
                    }
                    catch (Exception)
                    {
                        //this is normal beaviour
                    }

                    try
                    {
                        // IT-mode controllers report under a separate key. For a controller
                        // without it, the lookup throws and nothing is added.
                        JObject itOverviewObject = (JObject)x["Response Data"]["IT System Overview"].First;
                        Adapter adap = new Adapter();
                            
                        if (itOverviewObject.ContainsKey("Ctl"))
                        {
                            adap.Id = int.Parse(((JValue)itOverviewObject["Ctl"]).Value.ToString());                            
                        }
                        else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.Id = int.Parse(((JValue)itOverviewObject["Ctrl"]).Value.ToString());
                        }

                        if (itOverviewObject.ContainsKey("Model"))
                        {
                            adap.ProductName = ((JValue)itOverviewObject["Model"]).Value.ToString();
                        }
                        else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.ProductName = ((JValue)itOverviewObject["Product Name"]).Value.ToString();
                        }

                        
                        adaptersFin.Add(adap);
                    }
                    catch (Exception)
                    {
                        //this is normal beaviour
                    }

                    try
                    {
                        // The last row of "System Overview" is read as a separate entry, which
                        // covers overview tables with more than one row.
                        JObject storMgr = (JObject)x["Response Data"]["System Overview"].Last;
                        Adapter adap = new Adapter();
                                                
                        if (storMgr.ContainsKey("Ctl"))
                        {
                            adap.Id = int.Parse(((JValue)storMgr["Ctl"]).Value.ToString());                            
                        }
                        else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.Id = int.Parse(((JValue)storMgr["Ctrl"]).Value.ToString());
                        }

                        if (storMgr.ContainsKey("Model"))
                        {
                            adap.ProductName = ((JValue)storMgr["Model"]).Value.ToString();
                        }
                        else
                        {
                            //Since V016 (storcli64 Ver 1.17.52 Oct 17, 2021 ) Linux...)
                            adap.ProductName = ((JValue)storMgr["Product Name"]).Value.ToString();
                        }
                        

                        adaptersFin.Add(adap);
                    }
                    catch (Exception)
                    {
                        //this is normal behavior
                    }


                }
            }
            catch (Exception er)
            {
                log4.Error("MegaCLI v2, storCLI json", er);
                log4.Debug("JSON Output: " + adaptersStr);
                throw new Exception("Failure while executing utility", er);
            }



            return adaptersFin;
        }
        //the responseData object in v11 storcli is: Response Data -> PD_Listing#N -> <entry>
        private JObject findPDObjByEIDSlot(JArray currentPDArr,string eidSlot)
        {
            JObject result = null;
            // Linear search of the older drive list by exact EID:Slt text, returning the first
            // match or null. An entry without "Drive Information" throws, which the caller handles
            // by trying the alternative query.
            foreach(JObject driveListEntry in currentPDArr)
            {
                string driveListEidSlot = ((JValue)((JObject)driveListEntry["Drive Information"])["EID:Slt"]).Value.ToString();
                if(eidSlot == driveListEidSlot)
                {
                    result = driveListEntry;
                    break;
                }
            }
            return result;
        }

        private JObject findPDObjByEIDSlot(JObject responseData, string eidSlot)
        {
            foreach (var driveListItem in responseData.Properties())
            {
                if (driveListItem.Name.StartsWith("Drive /c0/s"))
                {
                    JArray itemArr = driveListItem.Value as JArray;
                    if (itemArr != null)
                    {
                        foreach (JObject driveListEntry in itemArr)
                        {
                            string driveListEidSlot = driveListEntry["EID:Slt"]?.ToString()?.Trim();
                            if (driveListEidSlot == eidSlot.Trim())
                            {
                                return driveListEntry;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Text-utility parser. It runs four commands in order (adapter info, logical drives,
        /// physical drives, batteries) and assigns lines to adapters by counting adapter headers.
        /// Adapters are created only from the first command; the later commands attach devices and
        /// batteries by position, and anything whose adapter index has no Adapter is dropped. Each
        /// failing step is logged and rethrown as "Failure while executing utility".
        /// </summary>
        private List<Adapter> checkLSIHealthV2(string path,bool ignoreBattery)
        {
            string lineAdp = string.Empty;
            string lineData = string.Empty;
            

            
            

            try
            {
                lineAdp = startUtility(path, AD_ARGS);
            }
            catch (Exception er)
            {
                log4.Error("MegaCLI v2,checkHealth 1.Block", er);
                throw new Exception("Failure while executing utility", er);
            }

            // Checked before any parsing. getMegaRaidHealth matches this message to report an
            // unsupported controller, and since it is thrown outside the try blocks it is not
            // rewrapped.
            if (lineAdp.Contains("Exit Code: 0x01"))
            {
                log4.Debug("Exit Code: 0x01 detected! ");
                throw new Exception("MegaCLI reported 0x01. Are you sure an megacli controller is used? If so, please make sure you are using an version of megacli that supports your controller");
            }


            //Adapter information
            StringReader textReader = new StringReader(lineAdp);
            List<Adapter> adapters = new List<Adapter>();
            // adpCnt numbers adapters in header order. The later sections reset it to -1 and count
            // their own headers, which relies on the same adapter order in every command's output.
            int adpCnt = 0;
            Adapter adap;

            

            try {
                 // adap stays null until the first "Adapter #" line, so lines before it are
                 // ignored.
                 adap = null;
                while ((lineData = textReader.ReadLine()) != null)
                {


                    // Ids come from header order (0 for the first adapter, 1 for the second), not
                    // from the number printed in the header.
                    if (lineData.Contains("Adapter #"))
                    {
                        adap = new Adapter();
                        adap.Id = adpCnt;
                        adpCnt++;
                    }
                    else if (adap != null)
                    {
                        // Takes the text between the first and second colon. The value keeps its
                        // leading space, and anything after a further colon is cut off.
                        if (lineData.Contains("Product Name") && lineData.Contains(":"))
                        {
                            adap.ProductName = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }

                        // Each counter line is matched by substring and the number after the colon
                        // is parsed, with a failed parse storing 0. For example, "Degraded
                        // : 1" sets DegradedCount to 1.
                        if (lineData.Contains("Degraded"))
                        {
                            int degraded = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out degraded);
                            adap.DegradedCount = degraded;

                        }

                        if (lineData.Contains("Failed"))
                        {
                            int failed = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out failed);
                            adap.FailedCount = failed;

                        }

                        if (lineData.Contains("Offline"))
                        {
                            int offlnCnt = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out offlnCnt);
                            adap.OfflineCount = offlnCnt;

                        }

                        if (lineData.Contains("Critical"))
                        {
                            int critCnt = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out critCnt);
                            adap.CriticalCount = critCnt;

                        }

                        // The uncorrectable line does not contain this text, because
                        // "Uncorrectable" follows "Memory ", so each line sets only one of the two
                        // counters.
                        if (lineData.Contains("Memory Correctable Errors"))
                        {
                            int certCnt = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out certCnt);
                            adap.CorrectableMemoryErrors = certCnt;

                        }

                        // The uncorrectable-errors line closes an adapter's block. Only here is
                        // the adapter added, so an adapter whose block lacks this line never
                        // enters the list.
                        if (lineData.Contains("Memory Uncorrectable Errors"))
                        {
                            int unCertCnt = 0;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1], out unCertCnt);
                            adap.UncorrectableMemoryErrors = unCertCnt;

                            adapters.Add(adap);

                        }
                    }

                }

            }catch(Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 2.Block", er);
                throw new Exception("Failure while executing utility", er);
            }

            


            //Logical Device Information
            try
            {
                lineAdp = startUtility(path, LD_ARGS);
            }
            catch (Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 3.Block",er);
                throw new Exception("Failure while executing utility", er);
            }
            
            textReader = new StringReader(lineAdp);

            // Starts at -1 so the first "Adapter " line selects index 0.
            adpCnt = -1;
            try {

                // ld is the drive being read. It stays null until the first drive header, so state
                // lines before it are ignored.
                LogicalDevice ld = null;
                while ((lineData = textReader.ReadLine()) != null)
                {

                    // Any line containing "Adapter " advances the index. The output must therefore
                    // have one such line per adapter for drives to land on the right one.
                    if (lineData.Contains("Adapter "))
                    {
                        adpCnt++;
                    }
                    else if (lineData.Contains("Virtual Drive:") || lineData.Contains("Virtual Disk:"))
                    {
                        //Virtual drive: 0 (Target Id: 0)
                        // ->0
                        int drvId = -1;
                        lineData = lineData.Trim();
                        // Takes the text between the first colon and the last "(", so "Virtual
                        // Drive: 0 (Target Id: 0)" gives 0. A parse failure keeps -1 as the device
                        // id.
                        int.TryParse(lineData.Substring(lineData.IndexOf(":") + 1, lineData.LastIndexOf("(") - (lineData.IndexOf(":") + 1)).Trim(), out drvId);

                        ld = new LogicalDevice();
                        ld.DeviceID = drvId.ToString();

                    }
                    else if (ld != null)
                    {
                        // Strip, sector and parity sizes are excluded so that only the drive size
                        // fills Size. For example, "Size                :199.497 TB" gives
                        // "199.497 TB" after trimming.
                        if(lineData.Contains("Size") && !lineData.Contains("Strip") && !lineData.Contains("Sector") && !lineData.Contains("Parity"))
                        {
                            //Size                :199.497 TB
                            string[] split = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            ld.Size = split[1].Trim();
                        }

                        // The state line completes the logical drive, which is attached to the
                        // adapter at the current index. The object is shared, so a size line read
                        // after it still updates the attached drive.
                        if (lineData.Contains("State"))
                        {
                            ld.State = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                            log4.Debug("state reached of logical drive, current adapter count is " + adapters.Count.ToString() + " , i value is " + adpCnt.ToString());
                            // The count check leaves out drives for adapter indexes that the
                            // adapter section did not produce.
                            if(adapters.Count >= (adpCnt + 1))
                            {
                                adapters[adpCnt].LgDevices.Add(ld);
                            }                            
                        }
                    }
                }
            }
            catch(Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 4.Block",er);
                throw new Exception("Failure while executing utility", er);
            }




            //Physical Device infos
            try
            {
                lineAdp = startUtility(path, PD_ARGS);
            }
            catch (Exception er)
            {
                log4.Error("Mega CLI,v2checkHealth 5.Block", er);
                throw new Exception("Failure while executing utility", er);
            }

            textReader = new StringReader(lineAdp);

            // Resets the index for the drive listing, which counts "Adapter #" headers.
            adpCnt = -1;
            try
            {
                // pd is the drive being read, replaced at each device id line.
                PhysicalDevice pd = null;
                bool readOutTempFirst = false;
                // If the drive output contains any temperature text, drives are attached when
                // their temperature line is read; otherwise they are attached on their
                // firmware-state line. Either way a drive is attached only at the last field the
                // parser expects for it.
                if (lineAdp.Contains("Temperature"))
                {
                    readOutTempFirst = false;
                }
                else
                {
                    readOutTempFirst = true;
                }

                while ((lineData = textReader.ReadLine()) != null)
                {

                    if (lineData.Contains("Adapter #"))
                    {
                        adpCnt++;
                    }
                    else if (lineData.Contains("Device Id:") || lineData.Contains("Device ID:"))
                    {
                        // Enclosure id lines also contain "Device ID:" and are skipped, so they
                        // don't start a new drive.
                        if (!lineData.Contains("Enclosure Device ID:"))
                        {
                            pd = new PhysicalDevice();
                            int physId = -1;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim(), out physId);
                            pd.DevID = physId;
                        }

                    }
                    else if (pd != null)
                    {
                        // A failed parse stores 0, since TryParse overwrites the -1 start value;
                        // the other counters below behave the same.
                        if (lineData.Contains("Media Error"))
                        {
                            int medErr = -1;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim(), out medErr);
                            pd.MediaErrorCount = medErr;
                        }

                        if (lineData.Contains("Other Error"))
                        {
                            int othErr = -1;
                            int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim(), out othErr);
                            pd.OtherErrorCount = othErr;
                        }
                        if (lineData.Contains("Shield Counter:"))
                        {
                            try
                            {
                                int shieldCount = -1;
                                int.TryParse(lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim(), out shieldCount);
                                pd.ShieldCounter = shieldCount;
                            }catch(Exception er) { log4.Debug("MegaRaid, shield counter pars err", er); }
                        }

                        if (lineData.Contains("Firmware state"))
                        {
                            pd.FirmwareState = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                            // The firmware-state line sets temperature to -1. A drive without a
                            // temperature line ends with -1, which checkResultV2 still shows and
                            // compares, since only 0 means no reading there.
                            pd.Temperature = -1; //default Temp is 0 so we set to -1 to ignore it
                            if (readOutTempFirst == true)
                            {
                                // With no temperature text in the output, this is where the drive
                                // is attached, provided its adapter exists.
                                if (adapters.Count >= (adpCnt + 1)) {
                                    adapters[adpCnt].PdDevices.Add(pd);
                                } 
                            }
                            
                        }

                        if (lineData.Contains("Temperature"))
                        {
                            int pdTemp = -1;
                            string rawTemp = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                            // Example: "Drive Temperature :38C (100.40 F)" gives "38C (100.40 F)"
                            // after the colon. Cutting after the first "C" leaves "38C", and
                            // removing the "C" gives 38. Without a "C", Remove(0) leaves an empty
                            // string and the temperature is 0.
                            int.TryParse(rawTemp.Remove(rawTemp.IndexOf("C") + 1).Replace("C", ""), out pdTemp);
                            pd.Temperature = pdTemp;
                            if (readOutTempFirst == false)
                            {
                                if (adapters.Count >= (adpCnt + 1))
                                {
                                    adapters[adpCnt].PdDevices.Add(pd);
                                }
                            }
                        }
                        
                    }
                }
            }
            catch(Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 5.Block", er);
                throw new Exception("Failure while executing utility", er);
            }




            //Battery infos
            try
            {
                lineAdp = startUtility(path, BAT_ARGS);
                try //Check if the battery command contains no active battery (and therefore throws)
                {
                    // A failed BBU status marks only the last adapter in the list, and only when
                    // batteries are not ignored.
                    if (lineAdp.Contains("Get BBU Status Failed"))
                    {
                        log4.Debug("bbu failed detected, adaptercount: " + adapters.Count.ToString());
                        if(adapters.Count > 0)
                        {
                            // The flag is what checkResultV2 reports as a missing battery.
                            if (ignoreBattery == false)
                            {
                                adapters[(adapters.Count - 1)].BbuFailed = true;
                            }                                
                        }                        
                    }
                }catch(Exception er) { log4.Error("BBU MegaCLI error", er); }
            }
            catch (Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 6.Block", er);
                throw new Exception("Failure while executing utility", er);
            }

            

            textReader = new StringReader(lineAdp);

            // Each line with both "Adapter:" and "BBU status" starts a new battery for the next
            // adapter index.
            adpCnt = -1;
            try {

                // bat stays null until the first battery header, so earlier lines are ignored.
                Battery bat = null;
                while ((lineData = textReader.ReadLine()) != null)
                {

                    //Adapter: 0: Get BBU Status Failed.

                    if (lineData.Contains("Adapter:") && lineData.Contains("BBU status"))
                    {
                        adpCnt++;
                        bat = new Battery();
                    }
                    else if (bat != null)
                    {
                        // Temperature lines with a "C" carry the reading, and those without one
                        // carry the state text. "Over Temperature" lines are excluded from both.
                        if (lineData.Contains("Temperature") && !lineData.Contains("Over") && lineData.Contains("C"))
                        {
                            int curTemp = -1;
                            string tempVal = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                            // For example, a value of "27 C" is cut at the "C" to "27 " and parses
                            // as 27.
                            Int32.TryParse(tempVal.Remove(tempVal.IndexOf("C")), out curTemp);

                            bat.Temperature = curTemp;
                        }

                        if (lineData.Contains("Charging Status"))
                        {
                            bat.ChargeState = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }
                        if (lineData.Contains("Temperature") && !lineData.Contains("Over") && !lineData.Contains("C"))
                        {
                            bat.TempState = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Fully Discharged"))
                        {
                            bat.FullyDischarged = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Fully Charged"))
                        {
                            bat.FullyCharged = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Learn Cycle Status"))
                        {
                            bat.LearnCycleState = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Over Temperature"))
                        {
                            bat.OverTemp = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Over Charged"))
                        {
                            bat.OverCharged = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }

                        if (lineData.Contains("Battery Pack Missing"))
                        {
                            bat.BatteryMissing = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }
                        if (lineData.Contains("Battery Replacement required"))
                        {
                            bat.BatteryReplaceNeeded = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        }
                        if (lineData.Contains("Relative State of Charge"))
                        {
                            int curCharge = -1;
                            string chargeValue = lineData.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                            // "95 %" gives "95 " before the percent sign, which Int32.TryParse
                            // accepts with its trailing space, so the charge is 95. A value
                            // without "%" makes Remove throw, which ends the parse with the
                            // wrapped exception.
                            Int32.TryParse(chargeValue.Remove(chargeValue.IndexOf("%")), out curCharge);

                            bat.RelativeCharge = curCharge;

                            //Needs to be the last checks, after all information was set.
                            if(adapters.Count >= (adpCnt + 1))
                            {
                                // The Contains check keeps a second charge line from adding the
                                // same battery twice.
                                if (!(adapters[adpCnt].Batteries.Contains(bat)))
                                {
                                    adapters[adpCnt].Batteries.Add(bat);
                                }
                            } 
                        }
                    }
                }

            }
            catch(Exception er)
            {
                log4.Error("Mega CLI,v2 checkHealth 7.Block", er);
                throw new Exception("Failure while executing utility", er);
            }               

            return adapters;
        }

        /// <summary>
        /// Grades each selected adapter with its logical drives, physical drives, batteries, cache
        /// vaults and energy packs, setting result.State to UNKNOWN for problems and building one
        /// ResultValue per adapter. The local adapterok becomes true once any problem is seen on an
        /// adapter. Adapters where it stays false are counted in succCnt, and all adapter values go
        /// into one "adaptInfo" entry that is OK only when every checked adapter had no problem.
        /// </summary>
        private Result checkResultV2(List<Adapter> adapters,bool ignoreBattery, string selectedAdapter, int mediaErrorsThres, int maxHDDTemp, Result result)
        {

            //vals for auto enable
            int adapIndex = 0;
            bool adapterFound = false;
            List<ResultValue> adaptValues = new List<ResultValue>();
            int adapSuccCnt = 0;

            foreach (Adapter adapter in adapters)
            {
                // An empty selection checks all adapters. Otherwise only the adapter whose id text
                // equals the selection, for example "1", is checked.
                if (!String.IsNullOrEmpty(selectedAdapter))
                {
                    if (adapter.Id.ToString() != selectedAdapter)
                    {
                        continue;
                    }

                }
                // Records that at least one adapter matched. Without a match, the method reports
                // noCheckDone instead of adapter data.
                adapterFound = true;


                bool adapterok = false;
                oldMessage.AppendLine("--Check on adapter " + adapter.ProductName);
                // Each check below adds its own state entry to adapVal; adapVal's MAINTENANCE
                // state is only the container state.
                ResultValue adapVal = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                //Status
                if (!String.IsNullOrEmpty(adapter.Status))
                {
                    // Status stays empty for adapters from the text parser, which skips this
                    // check. "Optimal" and "OK" pass, and any other text is an error.
                    if (adapter.Status != "Optimal" && adapter.Status != "OK")
                    {
                        //ERROR                        
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        adapVal.addValue("ctrlState", DataTypes.Agents.ResultState.UNKNOWN);                        
                        oldMessage.AppendLine("---ERROR: Status is " + adapter.Status);
                        adapterok = true;
                    }
                    else
                    {
                        //OK
                        //hier set value with correct ok status
                        adapVal.addValue("ctrlState", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("---OK: Status is " + adapter.Status);
                    }
                    adapVal.addValue("ctrlStateStr", adapter.Status);
                }

                //hier ctrlState values & string

                if (adapter.DegradedCount > 0)
                {
                    // For the four counters, any value above 0 is an error and 0 is OK. A value of
                    // -1, meaning the parser had no counter, adds no state entry.
                    adapVal.addValue("degrSt", DataTypes.Agents.ResultState.UNKNOWN);                    
                    adapterok = true;
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                }else if(adapter.DegradedCount != -1)
                {
                    adapVal.addValue("degrSt", DataTypes.Agents.ResultState.OK);                    
                }
                // The raw count is added in every case, including -1.
                adapVal.addValue("degraded", adapter.DegradedCount);

                if (adapter.OfflineCount > 0)
                {
                    adapVal.addValue("offSt", DataTypes.Agents.ResultState.UNKNOWN);
                    
                    adapterok = true;
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                }else if (adapter.OfflineCount != -1)
                {
                    adapVal.addValue("offSt", DataTypes.Agents.ResultState.OK);                    
                }
                adapVal.addValue("offline", adapter.OfflineCount);

                if (adapter.FailedCount > 0)
                {
                    adapVal.addValue("failSt", DataTypes.Agents.ResultState.UNKNOWN);
                    adapterok = true;
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                }
                else if (adapter.FailedCount != -1)
                {
                    adapVal.addValue("failSt", DataTypes.Agents.ResultState.OK);
                   
                }
                adapVal.addValue("failed", adapter.FailedCount);

                if (adapter.CriticalCount > 0)
                {
                    adapVal.addValue("critSt", DataTypes.Agents.ResultState.UNKNOWN);
                    
                    adapterok = true;
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                }else if (adapter.CriticalCount != -1)
                {
                    adapVal.addValue("critSt", DataTypes.Agents.ResultState.OK);
                    
                }
                adapVal.addValue("critical", adapter.CriticalCount);

                if (adapter.UncorrectableMemoryErrors > 0)
                {
                    // Uncorrectable memory errors have no -1 case, and the default of 0 counts as
                    // OK.
                    adapVal.addValue("unCorrSt", DataTypes.Agents.ResultState.UNKNOWN);
                    
                    adapterok = true;
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                }
                else
                {
                    adapVal.addValue("unCorrSt", DataTypes.Agents.ResultState.OK);
                    
                }

                
                // A BBU failure is an error only when batteries are checked. When they are
                // ignored, it still shows as a MAINTENANCE entry.
                if (ignoreBattery == false)
                {
                    if (adapter.BbuFailed == true)
                    {
                        adapterok = true;
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;                        
                        adapVal.addValue("bbuError", DataTypes.Agents.ResultState.UNKNOWN);
                    }
                }else if (adapter.BbuFailed == true)
                    {
                        adapVal.addValue("bbuError", DataTypes.Agents.ResultState.MAINTENANCE);
                    }
                       

                

                adapVal.addValue("uncorrectable", adapter.UncorrectableMemoryErrors);
                adapVal.addValue("correctable", adapter.CorrectableMemoryErrors);
                adapVal.addValue("name", adapter.ProductName);




                // Report lines show -1 for counters the parser could not read.
                oldMessage.AppendLine("Failed(Physical): " + adapter.FailedCount.ToString() + " Critical(Physical): " + adapter.CriticalCount.ToString());
                oldMessage.AppendLine("Degraded(Virtual): " + adapter.DegradedCount.ToString() + " Offline(Virtual): " + adapter.OfflineCount.ToString());
                oldMessage.AppendLine("Uncorrectable/correctable memory errors: " + adapter.UncorrectableMemoryErrors.ToString() + "/" + adapter.CorrectableMemoryErrors.ToString());
                if (ignoreBattery == false)
                {
                    if (adapter.BbuFailed == true)
                    {
                        oldMessage.AppendLine("ERROR: Missing battery detected (BBU Command failed..)");
                        
                    }
                }
                //performace data
                result.MeasurementValues.setValue(adapter.ProductName + "(" + adapIndex.ToString() + ") Uncorrectable", adapter.UncorrectableMemoryErrors);


                //let's check ld

                foreach (LogicalDevice logdev in adapter.LgDevices)
                {
                    ResultValue logValue = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                    // Logical drives pass only with the exact state "Optimal", so an unmapped
                    // short state, which becomes "Unknown", fails.
                    if (logdev.State != "Optimal")
                    {
                        adapterok = true;
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        
                        logValue.addValue("logStat", DataTypes.Agents.ResultState.UNKNOWN);
                        oldMessage.AppendLine("Logical Device " + logdev.DeviceID + " has a bad state:  " + logdev.State + " Size: "+logdev.Size);
                    }
                    else
                    {                      
                        logValue.addValue("logStat", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("Logical Device " + logdev.DeviceID + " state: " + logdev.State);
                    }
                    logValue.addValue("logStatStr", logdev.State);
                    logValue.addValue("logDev", logdev.DeviceID);
                    logValue.addValue("logSize", logdev.Size);
                    adapVal.addValue("logDrvs", logValue);
                }


                //let's check hdd

                foreach (PhysicalDevice physdrv in adapter.PdDevices)
                {
                    ResultValue physValue = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                    // A drive passes when its state contains any of the listed words. "Dedicated
                    // Hostpare" from the state mapping passes through "Hostpare", while "Unknown"
                    // fails.
                    if (!(physdrv.FirmwareState.Contains("Online") || physdrv.FirmwareState.Contains("Hotspare") || physdrv.FirmwareState.Contains("Hostpare")
                        || physdrv.FirmwareState.Contains("Good") || physdrv.FirmwareState.Contains("Unconfigured Good") || physdrv.FirmwareState.Contains("(good)") 
                        || physdrv.FirmwareState.Contains("JBOD")))
                    {
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        adapterok = true;
                       
                        physValue.addValue("pdStat", DataTypes.Agents.ResultState.UNKNOWN);
                        oldMessage.AppendLine("Physical Device " + physdrv.DevID.ToString() + " has a bad state: " + physdrv.FirmwareState.ToString());
                        oldMessage.AppendLine("Media errors: " + physdrv.MediaErrorCount.ToString() + " otherErrors: " + physdrv.OtherErrorCount.ToString() + " Temperature: " + physdrv.Temperature.ToString() + "C");
                    }
                    else
                    {                        
                        physValue.addValue("pdStat", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("Physical Device " + physdrv.DevID.ToString() + " state: " + physdrv.FirmwareState);
                    }
                    // -1 means the counter was not read and nothing is shown. A JSON drive whose
                    // detail block lacked the counter has 0 from TryParseInt and is shown.
                    if (physdrv.ShieldCounter != -1)
                    {
                        oldMessage.AppendLine("--Shield counter: " + physdrv.ShieldCounter.ToString());
                        physValue.addValue("shieldCnt", physdrv.ShieldCounter);
                    }
                    physValue.addValue("pdStatStr", physdrv.FirmwareState);
                    physValue.addValue("pdDev", physdrv.DevID);

                    //Wishlist: When maximum hdd temp is reached, we could show the affected hdd as warning. So 'the user' sees and hwere the problem is !                    
                    if (physdrv.Temperature != 0)
                    {
                        // Temperature 0 means no reading and skips the limit, and a limit of -1
                        // disables the check. With a limit of 50, a drive at 55 is an error and
                        // one at 50 passes.
                        if (maxHDDTemp != -1)
                        {
                            if (physdrv.Temperature > maxHDDTemp)
                            {
                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                adapterok = true;
                                physValue.addValue("tempState", DataTypes.Agents.ResultState.UNKNOWN);
                            }
                            else
                            {
                                physValue.addValue("tempState", DataTypes.Agents.ResultState.OK);
                            }
                            
                        }else
                        {                            
                            physValue.addValue("tempState", DataTypes.Agents.ResultState.MAINTENANCE);
                        }
                        physValue.addValue("pdTemp", physdrv.Temperature);
                    }
                    else //usually older cap, protected age is 0 -> ERROR RS2028! we may remove the temp check of mega raid in the future at all? [ctrlState]
                    {                        
                        physValue.addValue("tempState", DataTypes.Agents.ResultState.MAINTENANCE);
                    }

                    //Wishlist: Media error count must be compared with user threshold (probably as third drive's value)                                              
                    //from 07.07.2019 medErrCount is always shown, also blow threshold
                    physValue.addValue("medErr", physdrv.MediaErrorCount);
                    // Above the threshold is an error, and a count from 1 up to below the
                    // threshold is reported as OK. 0, or -1 when not read, gives MAINTENANCE. With
                    // threshold 5: 6 is an error, 3 is OK and 0 is MAINTENANCE.
                    if (physdrv.MediaErrorCount > mediaErrorsThres)
                    {
                        adapterok = true;
                        physValue.addValue("medErrState", DataTypes.Agents.ResultState.UNKNOWN);
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        oldMessage.AppendLine("ERROR: Media Errors: " + physdrv.MediaErrorCount.ToString() + " (Threshold: " + mediaErrorsThres + ")");
                    }
                    else if (physdrv.MediaErrorCount < mediaErrorsThres && physdrv.MediaErrorCount > 0)
                    {                        
                        physValue.addValue("medErrState", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("OK: Media Errors: " + physdrv.MediaErrorCount.ToString() + " (Threshold: " + mediaErrorsThres + ")");
                    }
                    else
                    {                        
                        physValue.addValue("medErrState", DataTypes.Agents.ResultState.MAINTENANCE);
                    }

                    //Wish: Verify if SMART alert flag is set -> can't be easily thresholded in megaRaid..                    
                    if(physdrv.SmartAlertFlagged != -1)
                    {
                        // SmartAlertFlagged is -1 when never read (text parser, or JSON drives
                        // without details), 1 when flagged and 0 otherwise.
                        if(physdrv.SmartAlertFlagged == 1)
                        {
                            adapterok = true;
                            oldMessage.AppendLine("ERROR: SMART alert flag is set!");
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                            physValue.addValue("smartState", DataTypes.Agents.ResultState.UNKNOWN);
                            physValue.addValue("smartFlag", 1);
                        }
                        else
                        {
                            physValue.addValue("smartState", DataTypes.Agents.ResultState.OK);
                            oldMessage.AppendLine("OK: SMART alert flag is not set!");
                        }
                    }
                    else
                    {
                        physValue.addValue("smartState", DataTypes.Agents.ResultState.MAINTENANCE);
                        physValue.addValue("smartNoInfo", DataTypes.Agents.ResultState.MAINTENANCE);
                        oldMessage.AppendLine("INFO: No SMART alert info available!");
                    }

                    
                    physValue.addValue("othErr", physdrv.OtherErrorCount);
                    // Drive temperatures are recorded under "PD" plus the device id, without the
                    // adapter index.
                    result.MeasurementValues.setValue("PD " + physdrv.DevID.ToString(), physdrv.Temperature);
                    adapVal.addValue("pdDrvs", physValue);
                }

                foreach (Battery battery in adapter.Batteries)
                {
                    ResultValue batValue = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                    bool adapBatOk = false;
                    // With batteries ignored, these anomalies only set State to MAINTENANCE and
                    // don't mark the adapter. RelativeCharge stays -1 when no charge was read, and
                    // -1 is below 50.
                    if (ignoreBattery == true)
                    {
                        //only for information
                        if (battery.TempState != "OK" && battery.TempState != null ||
                            (battery.LearnCycleState != "OK" && battery.LearnCycleState != null) ||
                            battery.BatteryReplaceNeeded == "Yes" ||
                            battery.RelativeCharge < 50)
                        {
                           
                            result.State = DataTypes.Agents.ResultState.MAINTENANCE;
                        }
                    }
                    else
                    {
                        //make it bad, battery selected
                        if (battery.TempState != "OK" && battery.TempState != null ||
                          (battery.LearnCycleState != "OK" && battery.TempState != null) ||
                          battery.BatteryMissing == "Yes" ||
                          battery.BatteryReplaceNeeded == "Yes" ||
                         battery.RelativeCharge < 50)
                        {
                            // With batteries checked, any anomaly, including a missing pack, marks
                            // both the adapter and the overall state.
                            adapBatOk = true;
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                            adapterok = true;

                        }
                    }

                    log4.Debug("Battery TempState: " + battery.TempState +
                        "Overtemp: " + battery.OverTemp +
                        " OverCharged: " + battery.OverCharged +
                        " LearnCycleState: " + battery.LearnCycleState
                        + " Missing: " + battery.BatteryMissing +
                        "Replace: " + battery.BatteryReplaceNeeded +
                        "fully charged: " + battery.FullyCharged +
                        " discharged: " + battery.FullyDischarged +
                        " charge: " + battery.RelativeCharge.ToString()
                        );

                    // Battery report lines name the adapter by adapIndex, its position among
                    // checked adapters, not by controller id.
                    oldMessage.AppendLine("Check on battery on adapter " + adapIndex.ToString());
                    if (!String.IsNullOrEmpty(battery.Status))
                    {                        
                        // With a Status present, any status other than "Optimal" is an error, and
                        // so are over-temperature, a missing pack or a needed replacement.
                        if (battery.Status != "Optimal" || battery.OverTemp == "Yes" || battery.BatteryMissing == "Yes" || battery.BatteryReplaceNeeded == "Yes")
                        {
                            if (ignoreBattery == false)
                            {
                                adapBatOk = true;
                                adapterok = true;
                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                batValue.addValue("batState", DataTypes.Agents.ResultState.UNKNOWN);
                                oldMessage.AppendLine("Battery State error: " + battery.Status);
                            }
                            else
                            {
                                batValue.addValue("batState", DataTypes.Agents.ResultState.MAINTENANCE);
                                oldMessage.AppendLine("Battery State information: " + battery.Status);
                            }
                            
                        }
                        else
                        {
                            batValue.addValue("batState", DataTypes.Agents.ResultState.OK);
                        }
                        batValue.addValue("batStateStr", battery.Status);
                    }
                    else
                    {
                        // Batteries from the text parser have no Status, so only the three flags
                        // decide, and the state text is shown as N/A.
                        if(battery.OverTemp == "Yes" || battery.BatteryMissing == "Yes" || battery.BatteryReplaceNeeded == "Yes")
                        {
                            if (ignoreBattery == false)
                            {
                                adapBatOk = true;
                                adapterok = true;
                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                batValue.addValue("batState", DataTypes.Agents.ResultState.UNKNOWN);
                                oldMessage.AppendLine("Battery State error: " + battery.Status);
                            }
                            else
                            {
                                batValue.addValue("batState", DataTypes.Agents.ResultState.MAINTENANCE);
                                oldMessage.AppendLine("Battery State information: " + battery.Status);
                            }
                            
                        }
                        else
                        {
                            batValue.addValue("batState", DataTypes.Agents.ResultState.OK);
                        }
                        batValue.addValue("batStateStr", "N/A");
                    }

                    // A temperature state other than "OK" is reported as an error, or as
                    // information when batteries are ignored. Only non-null texts count.
                    if (battery.TempState != "OK" && battery.TempState != null)
                    {
                        if (ignoreBattery == false)
                        {
                            adapterok = true;
                            batValue.addValue("tempStat", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("Battery temp error, Temperature : " + battery.Temperature.ToString() + " C TempState: "+battery.TempState+ " OverTemp: "+battery.OverTemp);
                        }
                        else
                        {
                            batValue.addValue("tempStat", DataTypes.Agents.ResultState.MAINTENANCE);
                            oldMessage.AppendLine("Battery temp info, Temperature : " + battery.Temperature.ToString() + " C TempState: " + battery.TempState + " OverTemp: " + battery.OverTemp);
                        }
                        
                    }
                    else
                    {
                        batValue.addValue("tempStat", DataTypes.Agents.ResultState.OK);
                    }
                    if (String.IsNullOrEmpty(battery.TempState)){
                        batValue.addValue("tempStatStr", "Unknown");
                    }else {
                        batValue.addValue("tempStatStr", battery.TempState);
                    }
                    // Raw temperature as parsed; a battery whose temperature was never read shows
                    // 0.
                    batValue.addValue("temp", battery.Temperature);
                    if (!string.IsNullOrEmpty(battery.OverTemp) && battery.OverTemp == "Yes")
                    {
                        batValue.addValue("overTemp", battery.OverTemp);
                    }

                    // This entry reports the learn cycle state only; its effect on adapterok and
                    // State came from the combined check above.
                    if (battery.LearnCycleState != "OK" && battery.LearnCycleState != null)
                    {
                        if (ignoreBattery == false)
                        {
                            batValue.addValue("leanStat", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("Battery learn cycle state error : " + battery.LearnCycleState);
                        }
                        else
                        {
                            batValue.addValue("leanStat", DataTypes.Agents.ResultState.MAINTENANCE);
                            oldMessage.AppendLine("Battery learn cycle state info : " + battery.LearnCycleState);
                        }                            
                        
                    }
                    else
                    {
                        batValue.addValue("leanStat", DataTypes.Agents.ResultState.OK);
                    }
                    if (String.IsNullOrEmpty(battery.LearnCycleState))
                    {
                        batValue.addValue("leanStatStr", "Unknown");
                    }else
                    {
                        batValue.addValue("leanStatStr", battery.LearnCycleState);
                    }


                    // The missing-pack and replacement flags add their own entries, and their
                    // effect on the state also came from the checks above.
                    if (battery.BatteryMissing == "Yes")
                    {
                        if (ignoreBattery == false)
                        {
                            batValue.addValue("packMiss", DataTypes.Agents.ResultState.UNKNOWN);
                        }
                        else
                        {
                            batValue.addValue("packMiss", DataTypes.Agents.ResultState.MAINTENANCE);
                        }

                        oldMessage.AppendLine("Battery pack is missing");
                    }

                    if (battery.BatteryReplaceNeeded == "Yes")
                    {
                        if (ignoreBattery == false)
                        {
                            batValue.addValue("batReplNeed", DataTypes.Agents.ResultState.UNKNOWN);
                        }
                        else
                        {
                            batValue.addValue("batReplNeed", DataTypes.Agents.ResultState.MAINTENANCE);
                        }
                        oldMessage.AppendLine("Battery needs to be replaced");
                    }


                    // With batteries checked, a charge below 50 percent is an error entry: 45
                    // gives UNKNOWN and 50 gives OK.
                    if (ignoreBattery == false)
                    {
                        if (battery.RelativeCharge < 50)
                        {
                            batValue.addValue("chargStat", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("Battery charge is lower than 50 %, Charge : " + battery.RelativeCharge.ToString());
                        }
                        else
                        {
                            batValue.addValue("chargStat", DataTypes.Agents.ResultState.OK);
                        }
                            
                    }
                    else
                    {
                        //for information purpose only
                        batValue.addValue("chargStat", DataTypes.Agents.ResultState.MAINTENANCE);
                    }
                    //charge value should are anaway in batValue
                    

                    batValue.addValue("charge", battery.RelativeCharge);
                    batValue.addValue("index", adapIndex.ToString());
                    // adapBatOk is true once a battery problem was counted, so "--Status OK"
                    // appears only for batteries without one.
                    if (adapBatOk == false)
                    {
                        oldMessage.AppendLine("--Status OK");
                    }

                    //performace data
                    result.MeasurementValues.setValue("Battery charge on adapter " + adapIndex.ToString(), battery.RelativeCharge);
                    // Like the charge value, the temperature is keyed by adapIndex. Several
                    // batteries on one adapter, or a cache vault below, write the same name.
                    result.MeasurementValues.setValue("Battery temperature on adapter " + adapIndex.ToString(), battery.Temperature);
                    adapVal.addValue("bat", batValue);
                }

                //check on hardware with new interface
                foreach(CacheVault cvlt in adapter.CacheVaults)
                {
                    ResultValue cvVal = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                    oldMessage.AppendLine("Check on cache vault on adapter " + adapIndex.ToString());
                    // Cache vaults pass only with "Optimal". With batteries ignored, a bad state
                    // is recorded as information.
                    if (cvlt.Status != "Optimal")
                    {
                        if (ignoreBattery == false)
                        {
                            adapterok = true;
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                            cvVal.addValue("cvState", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("--ERROR: Status is " + cvlt.Status);
                        }
                        else
                        {
                            cvVal.addValue("cvState", DataTypes.Agents.ResultState.MAINTENANCE);
                            oldMessage.AppendLine("--INFORMATION: Status is " + cvlt.Status);
                        }

                        
                    }
                    else
                    {
                        cvVal.addValue("cvState", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("--OK: Status is " + cvlt.Status);
                    }

                    

                    // A needed replacement marks the adapter when batteries are checked, but does
                    // not set State by itself.
                    if (cvlt.BatteryReplaceNeeded == "Yes")
                    {
                        if (ignoreBattery == false)
                        {
                            adapterok = true;
                            cvVal.addValue("replState", DataTypes.Agents.ResultState.UNKNOWN);
                            cvVal.addValue("needReplacement", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("Battery needs to be replaced");
                        }else
                        {
                            cvVal.addValue("replState", DataTypes.Agents.ResultState.MAINTENANCE);
                            cvVal.addValue("needReplacement", DataTypes.Agents.ResultState.MAINTENANCE);
                            oldMessage.AppendLine("Battery needs to be replaced");
                        }
                        
                    }
                    else
                    {
                        cvVal.addValue("replState", DataTypes.Agents.ResultState.OK);
                    }

                    oldMessage.AppendLine("Temperature: " + cvlt.Temperature.ToString());
                    cvVal.addValue("temp", cvlt.Temperature);
                    cvVal.addValue("cvStateStr", cvlt.Status);

                    // Uses the same measurement name as the battery temperature for this adapter
                    // index.
                    result.MeasurementValues.setValue("Battery temperature on adapter " + adapIndex.ToString(), cvlt.Temperature);
                    adapVal.addValue("cacheVault", cvVal);
                }
                
                foreach(EnergyPack ep in adapter.EnergyPacks)
                {
                    ResultValue epVal = new ResultValue(DataTypes.Agents.ResultState.MAINTENANCE);
                    oldMessage.AppendLine("Check on enery pack on adapter " + adapIndex.ToString());
                    // Same rule as for cache vaults: only "Optimal" passes.
                    if (ep.Status != "Optimal")
                    {
                        if (ignoreBattery == false)
                        {
                            adapterok = true;
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                            epVal.addValue("epState", DataTypes.Agents.ResultState.UNKNOWN);
                            oldMessage.AppendLine("--ERROR: Status is " + ep.Status);
                        }
                        else
                        {
                            epVal.addValue("epState", DataTypes.Agents.ResultState.MAINTENANCE);
                            oldMessage.AppendLine("--INFORMATION: Status is " + ep.Status);
                        }

                        
                    }
                    else
                    {
                        epVal.addValue("epState", DataTypes.Agents.ResultState.OK);
                        oldMessage.AppendLine("--OK: Status is " + ep.Status);
                    }

                    epVal.addValue("epStateStr", ep.Status);
                    oldMessage.AppendLine("--INFO: Temperature: " + ep.Temperature.ToString() + "C");
                    epVal.addValue("temp", ep.Temperature);
                    result.MeasurementValues.setValue("Energy pack temperature on adapter " + adapIndex.ToString(), ep.Temperature);
                    adapVal.addValue("energyPack", epVal);

                    
                }


                
                // adapIndex counts checked adapters only, so a single selected adapter always gets
                // index 0, whatever its controller id.
                adapIndex++;
                // adapterok false means no problem was found on this adapter.
                if(adapterok == false)
                {
                    adapSuccCnt++;
                }

                adaptValues.Add(adapVal);

            }


            // No matching adapter gives noCheckDone with UNKNOWN. This happens with an empty
            // adapter list or a selection such as "2" when only ids 0 and 1 exist.
            if (adapterFound == false)
            {
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("noCheckDone",new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));          
                oldMessage.AppendLine("--Error: No check done! Please make sure your adapter selection is still valid!!");                               
            }
            else
            {
                ResultValue adaptOVVal = null; 
                // One problem adapter out of two gives succCnt 1 and an UNKNOWN overview entry;
                // all adapters clean gives OK.
                if (adapSuccCnt != adaptValues.Count)
                {
                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                    adaptOVVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                }else
                {
                    adaptOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                }
                
                adaptOVVal.addValue("succCnt", adapSuccCnt);
                // Each adapter value is added under the same "items" key.
                adaptValues.ForEach(delegate (ResultValue item) {
                    adaptOVVal.addValue("items", item);
                });

                result.addValue("adaptInfo", adaptOVVal);                                
            }            

            return result;
        }

        /// <summary>
        /// This method is a small helper to shorten the common token parsing operations.
        /// </summary>
        private int TryParseInt(JToken token, string key)
        {
            // Returns 0 for a null token, a non-object token, a missing key or an unparseable
            // value. Callers therefore cannot tell a missing counter from a zero.
            if (token != null && token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;
                if (obj.ContainsKey(key))
                {
                    if (int.TryParse(obj[key]?.ToString(), out int result))
                    {
                        return result;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the number before the first "C", so "39 C (102 F)" gives 39. Empty text, text
        /// without "C", a "C" in first position or a non-number before it gives -1.
        /// </summary>
        private int ParseTemperature(string raw)
        {
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // "39 C (102 F)"
                int index = raw.IndexOf("C");
                if (index > 0 && int.TryParse(raw.Substring(0, index).Trim(), out int temp))
                {
                    return temp;
                }
            }
            return -1;
        }
        /// <summary>
        /// Starts the utility without a window, reads all of its standard output and returns it.
        /// JSON output comes back after trimming anything before the first brace. Text output is
        /// reduced to the lines the text parser needs for the given command. Any exception is
        /// logged and rethrown wrapped.
        /// </summary>
        private string startUtility(string path, string param)
        {


            ProcessStartInfo startInfo;
            string outLinequery = string.Empty;
            string lineData = string.Empty;

            try
            {
                // The process is started but not awaited; ReadToEnd below returns once the utility
                // closes its output.
                Process process = new Process();

                startInfo = new ProcessStartInfo(path, param);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;

                process.Start();

                //Read Data bad code .. needs refactoring if statement. now for legacy:

                string SOresult = process.StandardOutput.ReadToEnd();

                

                // Leading text printed before a JSON reply is dropped, so "note\n{...}" becomes
                // "{...}". Output without any brace is left unchanged. This runs for both
                // utilities.
                if (!SOresult.StartsWith("{"))
                {
                    string charsAwayCleanup = SOresult;
                    if (SOresult.Contains("{"))
                    {
                        SOresult = SOresult.Substring(SOresult.IndexOf('{'));
                        log4.Debug("Had to cleanup some things: ");
                        try
                        {
                            charsAwayCleanup = charsAwayCleanup.Substring(0, charsAwayCleanup.IndexOf('{'));
                            log4.Debug(charsAwayCleanup);

                        }
                        catch { log4.Debug("Cleaned up mess not available, it's ok..."); }
                    }
                    
                }
                    
                StringBuilder sb = new StringBuilder();
                StringReader textReader = new StringReader(SOresult);

                StringWriter sr = new StringWriter(sb);
                // exit, Error with 01 if no given Controler pressent.

                //The parsing of JSON is only produced for byte code 02 (useless data). the cleanup should be a secondary option                              
                if (!path.ToLower().Contains("storcli"))
                {
                    // Text output is filtered with lower-cased keywords per command. A param
                    // matching none of the four text constants writes nothing and returns an empty
                    // string.
                    while ((lineData = textReader.ReadLine()) != null)
                    {

                        if (param.Equals(PD_ARGS))
                        {
                            // Keeps the lines the drive parser reads: ids, states, temperatures,
                            // error and shield counter lines, and the adapter headers that drive
                            // its index.
                            if (lineData.ToLower().Contains("state") || lineData.ToLower().Contains("device") || lineData.ToLower().Contains("id")
                                || lineData.ToLower().Contains("adapter") || lineData.ToLower().Contains("temperature") || lineData.ToLower().Contains("error")
                                || lineData.ToLower().Contains("shield counter"))
                            {
                                //Device Id:, Enclosure Device ID:, Enclosure position:, Slot Number:, Drive's position:, -sh-   

                                sr.WriteLine(lineData);
                            }

                        }

                        if (param.Equals(LD_ARGS))
                        {
                            // Keeps adapter headers, drive or disk headers, and state and size
                            // lines for the logical-drive parser.
                            if (lineData.ToLower().Contains("state") || lineData.ToLower().Contains("adapter") || lineData.ToLower().Contains("drive")
                                || lineData.ToLower().Contains("disk") || lineData.ToLower().Contains("size"))
                            {
                                sr.WriteLine(lineData);
                            }

                        }

                        if (param.Equals(AD_ARGS))
                        {
                            // Keeps the adapter fields the adapter parser reads, including the
                            // "Adapter #" headers and the memory error lines that close each
                            // block.
                            if (lineData.ToLower().Contains("product") || lineData.ToLower().Contains("adapter") || lineData.ToLower().Contains("degraded")
                                || lineData.ToLower().Contains("offline") || lineData.ToLower().Contains("critical") || lineData.ToLower().Contains("failed") ||
                                lineData.ToLower().Contains("correctable") || lineData.ToLower().Contains("uncorrectable"))
                            {
                                sr.WriteLine(lineData);
                            }
                        }

                        if (param.Equals(BAT_ARGS))
                        {

                            // Keeps battery lines, including the "Get BBU Status Failed" line,
                            // which matches on "status" and which checkLSIHealthV2 searches for.
                            if (lineData.ToLower().Contains("state") || lineData.ToLower().Contains("adapter") || lineData.ToLower().Contains("temperature")
                                || lineData.ToLower().Contains("status") || lineData.ToLower().Contains("battery") || lineData.ToLower().Contains("charge"))
                            {
                                //Temperature, status, battery type etc..                            
                                sr.WriteLine(lineData);
                            }

                        }
                    }

                    outLinequery = sb.ToString();

                }
                else
                {
                    // JSON output passes through unfiltered.
                    outLinequery = SOresult;
                }

                

            }
            catch (Exception er)
            {
                log4.Error("LSI CLI start Utility", er);
                throw new Exception("Failure while executing utility", er);
            }
            return outLinequery;
        }

        /// <summary>
        /// Returns false only when the reply parses and the Command Status at index adpId has a
        /// Status without "success" in any case, for example "Failure". Parse errors, a missing
        /// index or a missing field all return true.
        /// </summary>
        private bool isCommandSuccess(string commandOutput, int adpId)
        {
            bool result = true;
            try
            {
                JObject jObject = JObject.Parse(commandOutput);

                JArray jControllerArr = (JArray)jObject["Controllers"];
                
                // An out-of-range adapter index throws here, and the catch below counts that as
                // success.
                JObject parsedObj = (JObject)jControllerArr[adpId];
                JObject commandStatusObj = (JObject)parsedObj["Command Status"];

                string status = ((JValue)commandStatusObj["Status"]).Value.ToString();
                if (!status.ToLower().Contains("success"))
                {
                    result = false;
                }
               

            }catch(Exception) { }

            return result;
        }

        /// <summary>
        /// Reads MR_Monitor entries from the Application log for the past 24 hours through WMI and
        /// applies the same filters as the event-log reader. Severity is WMI's EventType: 1 error,
        /// 2 warning, 3 information, 4 and 5 audit. Errors are not caught here, so
        /// getMegaRaidHealth logs them and skips the event section.
        /// </summary>
        private List<EventData> getErrorsFromWMIV2(bool ignoreBattery,bool ignoreWarnings)
        {


            List<EventData> events = new List<EventData>();

            // Connects to the local root\cimv2 namespace, and a connection failure propagates to
            // the caller.
            ManagementScope scope = new ManagementScope(@"\root\cimv2");
            scope.Connect();
            // WMI compares TimeGenerated as DMTF text, so the cutoff (now minus one day) is
            // converted to that format.
            string wmidate = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1));

            ObjectQuery query;

            



            query = new ObjectQuery("SELECT EventCode,EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND SourceName ='MR_Monitor' AND TimeGenerated > '" + wmidate + "'");


            
            
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject mObject in searcher.Get())
                {
                    // Times are converted from DMTF text to DateTime for checkForRelearn and the
                    // report.
                    DateTime written = ManagementDateTimeConverter.ToDateTime(mObject["TimeGenerated"].ToString());
                    string msg = Convert.ToString(mObject["Message"]); //load full message here

                    // int.Parse on EventCode and EventType throws on unexpected values, which ends
                    // the whole read in the caller's catch.
                    int eventId = int.Parse(mObject["EventCode"].ToString());
                    int severity = int.Parse(mObject["EventType"].ToString());


                    // Event 445 at warning level is skipped outright.
                    if (eventId != 445 || severity != 2) // Exclude Information Check
                    { 
                        // With only critical events requested, every warning is dropped.
                        if (ignoreWarnings == true && severity == 2)
                        {
                            log4.Debug("Ignored warning");                            
                        }
                        else
                        {
                            // Event 228 with a temperature-sensor differential message is dropped.
                            if (msg.Contains("Temperature sensor") && msg.Contains("differential detected") && eventId == 228)
                            {
                                //ignore, to spammy
                            }
                            else if (ignoreBattery == true && isBatteryEvent(eventId) == true)
                            {
                                //ignore, we should ignore also relearn/calibrate messages
                            }
                            else
                            {
                                // Information and success-audit entries are dropped, so errors,
                                // warnings and failure audits remain.
                                if (severity != 3 && severity != 4) // Exclude Information Check, Audit
                                {
                                    EventData evnt = new EventData();
                                    evnt.EventWritten = written;
                                    evnt.FullMsg = msg;
                                    evnt.Severity = severity;
                                    events.Add(evnt);
                                }

                                try
                                {
                                    // Dispose is reached only on this branch, and errors from it
                                    // are ignored.
                                    mObject.Dispose();
                                }
                                catch (Exception) { }
                            }
                        }

                        

                    }
                }
            }




            return events;
        }

        /// <summary>
        /// Queries the Application log with wevtutil for MR_Monitor events of the last 24 hours
        /// (86400000 ms) and walks the rendered XML with an XPath navigator. Severity is the event
        /// Level: 1 critical, 2 error, 3 warning. Any exception is logged, and the events read so
        /// far are returned.
        /// </summary>
        private List<EventData> getErrorsFromEventLogV2(bool ignoreBattery,bool ignoreWarningEvents)
        {
            List<EventData> events = new List<EventData>();

            try { 
            
            String nameSpace = "http://schemas.microsoft.com/win/2004/08/events/event";
            // Level 3 (warning) is included unless only critical events were requested. /e:Log
            // wraps all events in one Log root so the output parses as one XML document, and
            // /l:de-DE selects the language of the rendered messages.
            string queryEventLogs = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='MR_Monitor'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";


                if (ignoreWarningEvents == true)
                {
                    queryEventLogs = "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='MR_Monitor'] and (Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]\"";

                }

            ProcessStartInfo pStart = new ProcessStartInfo("Wevtutil",queryEventLogs);

            pStart.CreateNoWindow = true;
            pStart.UseShellExecute = false;
            pStart.RedirectStandardOutput = true;

            Process p = new Process { StartInfo = pStart };
            p.Start();
            // Waits at most two seconds, then reads the rest of standard output, which blocks
            // until the process closes it.
            p.WaitForExit(2000);


            string output = p.StandardOutput.ReadToEnd();



            System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
            // The whole output is loaded at once. Non-XML output throws, and the method returns an
            // empty list.
            xdoc.LoadXml(output);

            System.Xml.XPath.XPathNodeIterator nodes = xdoc.CreateNavigator().Select("/Log");
            while (nodes.MoveNext())
            {
                System.Xml.XPath.XPathNavigator node = nodes.Current;
                // No child under Log means no events.
                if (!node.MoveToFirstChild()) break;
                do
                {
                    // Moves from an Event element into System/TimeCreated and reads its first
                    // attribute as the time, then climbs back to System for EventID and Level.
                    node.MoveToChild("System", nameSpace);
                    node.MoveToChild("TimeCreated", nameSpace);
                    node.MoveToFirstAttribute();
                    // The time is converted to local time before it is stored.
                    DateTime dt = node.ValueAsDateTime;
                    dt = dt.ToLocalTime();
                    while (node.Name != "System") node.MoveToParent();
                    node.MoveToChild("EventID", nameSpace);
                    log4.Debug("Event-ID: " + node.InnerXml);
                    // EventID and Level are parsed with int.Parse, and non-numeric content throws
                    // and ends the read.
                    int e = int.Parse(node.InnerXml);
                    node.MoveToParent();
                    node.MoveToChild("Level", nameSpace);
                    log4.Debug("Level: " + node.InnerXml);
                    int l = int.Parse(node.InnerXml);
                    // see https://msdn.microsoft.com/en-us/library/windows/desktop/dd996910(v=vs.85).aspx

                    if (e == 445 && l == 3)
                    {
                        // Event 445 at warning level is skipped, as in the WMI reader. Every
                        // branch climbs back to the Event element, so the loop's MoveToNext
                        // reaches the next event rather than a sibling of a child.
                        while (node.Name != "Event")
                            node.MoveToParent();

                    }
                    else
                    {
                        // Battery events are skipped when batteries are ignored, using the same id
                        // range as the WMI reader.
                        if(ignoreBattery == true && isBatteryEvent(e)==true)
                        {
                            while (node.Name != "Event")
                                node.MoveToParent();
                        }
                        else
                        {
                            while (node.Name != "Event") node.MoveToParent();
// The message text comes from RenderingInfo/Message.
String text = string.Empty;
node.MoveToChild("RenderingInfo", nameSpace);
                            node.MoveToChild("Message", nameSpace);
                            text = node.Value;
                            while (node.Name != "Event") node.MoveToParent();

                            // When there is no rendered message, the first EventData/Data value is
                            // used instead.
                            if (text == string.Empty)
                            {
                                //new code for unknown event messages ...
                                node.MoveToChild("EventData", nameSpace);
                                node.MoveToChild("Data", nameSpace);
                                text = node.Value;
                                
                            }

                            while (node.Name != "Event") node.MoveToParent();

                            

                            // Same event-228 temperature-differential filter as the WMI reader.
                            if (!(text.Contains("Temperature sensor") && text.Contains("differential detected") && e == 228))
                            {

                                EventData evnt = new EventData();
                                evnt.EventWritten = dt;
                                evnt.FullMsg = text;
                                evnt.Severity = l;
                                events.Add(evnt);
                            }
                               
                        }
                            
                    }


                } while (node.MoveToNext());
            }
            }catch(Exception er)
            {
                log4.Error("Mega Raid funcs, eventLog", er);
            }
            return events;
        }
        /// <summary>
        /// Treats ids 142 to 162 inclusive, and 195, as battery events. So 142 and 162 are battery
        /// events, while 141 and 163 are not.
        /// </summary>
        private bool isBatteryEvent(int id)
        {
            if(id > 141 && id < 163)
            {
                return true;
            }
            if(id == 195)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the default UTILITYPATH when a file exists there; otherwise the caller's path
        /// must name an existing file. Failures throw texts that getMegaRaidHealth matches. An
        /// empty path asks for one, a missing path ending in ".exe" is called wrong, and any other
        /// missing path is said to contain no .exe file.
        /// </summary>
        private string getUtilityPath(string path)
        {
            if (!File.Exists(UTILITYPATH))
            {
                if(path == string.Empty)
                {
                    throw new Exception("Please specify the utilityPath for the LSI Mega CLI (MegaCli.exe or MegaCli64.exe) ");
                }
                else
                {
                    if (!File.Exists(path))
                    {
                        if (path.EndsWith(".exe"))
                        {
                            throw new Exception("Specified path is wrong. Could not locate Megacli.exe or MegaCli64.exe");
                        }
                        else
                        {
                            throw new Exception("Specified path is contains no .exe file. Could not locate Megacli.exe or MegaCli64.exe");
                        }
                        
                    }
                    else
                    {
                        return path;
                    }


                }
            }else
            {
                return UTILITYPATH;
            }
        }

        /// <summary>
        /// Maps short and long state texts from the JSON output to the long names checkResultV2
        /// tests. Case matters, and anything unlisted, including null, returns "Unknown", which
        /// fails both the logical-drive and the physical-drive checks.
        /// </summary>
        private string translateShortStateToReadableState(string shortState)
        {
            //Attention: 99,42% sure that is no a full list
            string result = "Unknown"; 
            switch (shortState)
            {
                case "Optl":case "Optimal":
                    result = "Optimal";
                    break;
                case "Good":
                    result = "Good";
                    break;
                case "Onln":case "Online":
                    result = "Online";
                    break;
                case "Rbld":case "Rebuild":
                    result = "Rebuild";
                    break;
                case "Dgrd":case "Degraded":
                    result = "Degraded";
                    break;
                case "Pdgdg":case "Partially degraded":
                    result = "Partially degraded";
                    break;
                case "OfLn":case "Offline":case "Offln":
                    result = "Offline";
                    break;
                case "Msng":case "Missing":
                    result = "Missing";
                    break;
                case "UGood":case "Unconfigured Good":
                    result = "Unconfigured Good";
                    break;
                case "UBad":case "Unconfigured Bad":
                    result = "Unconfigured Bad";
                    break;
                case "UGUnsp": case "Unconfigured-Unsupported":
                    result = "Unconfigured-Unsupported";
                    break;
                case "UGShld": case "Unconfigured shielded":
                    result = "Unconfigured shielded";
                    break;
                case "HSPShld": case "Hotspare shielded":
                    result = "Hotspare shielded";
                    break;
                case "CFShld": case "Configured shielded":
                        result = "Configured shielded";
                    break;
                case "CBShld": case "Copyback Shielded":
                    result = "Copyback Shielded";
                    break;
                case "Cpybck": case "CopyBack":
                    result = "CopyBack";
                    break;
                case "GHS": case "Global Hotspare":
                    result = "Global Hotspare";
                    break;
                // "DHS" maps to "Dedicated Hostpare", which the physical-drive check accepts
                // through its "Hostpare" test.
                case "Dedicated Hostspare": case "DHS":
                    result = "Dedicated Hostpare";
                    break;
                case "JBOD":
                    result = "JBOD";
                    break;
                default:
                    break;
            }

            return result;
        }

    }
    /// <summary>
    /// One drive's values. -1 in an int field means the parser never set it. checkResultV2 treats
    /// SmartAlertFlagged -1 as no information and Temperature 0 as no reading.
    /// </summary>
    public class PhysicalDevice
    {
        int devID = -1;
        int mediaErrorCount = -1;
        int otherErrorCount = -1;
        string firmwareState = string.Empty;
        int temperature = -1;
        int shieldCounter = -1;
        int smartAlertFlagged = -1;


        public int DevID
        {
            get
            {
                return devID;
            }

            set
            {
                devID = value;
            }
        }

        public int MediaErrorCount
        {
            get
            {
                return mediaErrorCount;
            }

            set
            {
                mediaErrorCount = value;
            }
        }

        public int OtherErrorCount
        {
            get
            {
                return otherErrorCount;
            }

            set
            {
                otherErrorCount = value;
            }
        }

        public string FirmwareState
        {
            get
            {
                return firmwareState;
            }

            set
            {
                firmwareState = value;
            }
        }

        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public int ShieldCounter { get => shieldCounter; set => shieldCounter = value; }
        public int SmartAlertFlagged { get => smartAlertFlagged; set => smartAlertFlagged = value; }
    }
    /// <summary>
    /// One controller with its drives and backup hardware. The four drive counters start at -1,
    /// meaning not reported, while the memory error counts start at 0. The lists start empty and
    /// are filled by the parsers.
    /// </summary>
    public class Adapter
    {
        int id = -1;
        string productName = string.Empty;
        List<PhysicalDevice> pdDevices = new List<PhysicalDevice>();
        List<LogicalDevice> lgDevices = new List<LogicalDevice>();
        List<Battery> batteries = new List<Battery>();
        int failedCount = -1;
        int degradedCount = -1;
        int criticalCount = -1;
        int offlineCount = -1;
        int uncorrectableErrorCount = 0;
        int correctableErrorCount = 0;
        string status = string.Empty;
        /// <summary>
        /// Set by the parsers when no backup unit was reported or its status query failed, unless
        /// batteries are ignored.
        /// </summary>
        bool bbuFailed = false;
        List<CacheVault> cacheVaults = new List<CacheVault>();
        List<EnergyPack> energyPacks = new List<EnergyPack>();

        public int Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }

        public string ProductName
        {
            get
            {
                return productName;
            }

            set
            {
                productName = value;
            }
        }

        public int FailedCount
        {
            get
            {
                return failedCount;
            }

            set
            {
                failedCount = value;
            }
        }

        public int DegradedCount
        {
            get
            {
                return degradedCount;
            }

            set
            {
                degradedCount = value;
            }
        }

        public int CriticalCount
        {
            get
            {
                return criticalCount;
            }

            set
            {
                criticalCount = value;
            }
        }

        public int OfflineCount
        {
            get
            {
                return offlineCount;
            }

            set
            {
                offlineCount = value;
            }
        }

        public int UncorrectableMemoryErrors
        {
            get
            {
                return uncorrectableErrorCount;
            }

            set
            {
                uncorrectableErrorCount = value;
            }
        }

        public int CorrectableMemoryErrors
        {
            get
            {
                return correctableErrorCount;
            }

            set
            {
                correctableErrorCount = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        public List<PhysicalDevice> PdDevices
        {
            get
            {
                return pdDevices;
            }

            set
            {
                pdDevices = value;
            }
        }

        public List<LogicalDevice> LgDevices
        {
            get
            {
                return lgDevices;
            }

            set
            {
                lgDevices = value;
            }
        }

        public List<Battery> Batteries
        {
            get
            {
                return batteries;
            }

            set
            {
                batteries = value;
            }
        }

        public bool BbuFailed
        {
            get
            {
                return bbuFailed;
            }

            set
            {
                bbuFailed = value;
            }
        }

        public List<CacheVault> CacheVaults
        {
            get
            {
                return cacheVaults;
            }

            set
            {
                cacheVaults = value;
            }
        }

        public List<EnergyPack> EnergyPacks
        {
            get
            {
                return energyPacks;
            }

            set
            {
                energyPacks = value;
            }
        }
    }
    /// <summary>
    /// One backup battery's raw texts as reported, which checkResultV2 compares with "OK", "Yes"
    /// and "Optimal". RelativeCharge starts at -1 and Temperature at 0.
    /// </summary>
    public class Battery
    {
        string chargeState = string.Empty;
        string tempState = string.Empty;
        string fullyDischarged = string.Empty;
        string fullyCharged = string.Empty;
        string learnCycleState = string.Empty;
        string overTemp = string.Empty;
        string overCharged = string.Empty;
        string batteryMissing = string.Empty;
        string batteryReplaceNeeded = string.Empty;
        int relativeCharge = -1;
        int temperature;
        string status =string.Empty;

        public string ChargeState
        {
            get
            {
                return chargeState;
            }

            set
            {
                chargeState = value;
            }
        }

        public string TempState
        {
            get
            {
                return tempState;
            }

            set
            {
                tempState = value;
            }
        }

        public string FullyDischarged
        {
            get
            {
                return fullyDischarged;
            }

            set
            {
                fullyDischarged = value;
            }
        }

        public string FullyCharged
        {
            get
            {
                return fullyCharged;
            }

            set
            {
                fullyCharged = value;
            }
        }

        public string LearnCycleState
        {
            get
            {
                return learnCycleState;
            }

            set
            {
                learnCycleState = value;
            }
        }

        public string OverTemp
        {
            get
            {
                return overTemp;
            }

            set
            {
                overTemp = value;
            }
        }

        public string OverCharged
        {
            get
            {
                return overCharged;
            }

            set
            {
                overCharged = value;
            }
        }

        public string BatteryMissing
        {
            get
            {
                return batteryMissing;
            }

            set
            {
                batteryMissing = value;
            }
        }

        public string BatteryReplaceNeeded
        {
            get
            {
                return batteryReplaceNeeded;
            }

            set
            {
                batteryReplaceNeeded = value;
            }
        }

        public int RelativeCharge
        {
            get
            {
                return relativeCharge;
            }

            set
            {
                relativeCharge = value;
            }
        }

        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }
    }
    /// <summary>
    /// One virtual drive: its id text, its state (mapped from short form by the JSON parser, raw
    /// text from the text parser) and its size text.
    /// </summary>
    public class LogicalDevice
    {
        string deviceID = string.Empty;
        string state = string.Empty;
        string size = string.Empty;

        public string DeviceID
        {
            get
            {
                return deviceID;
            }

            set
            {
                deviceID = value;
            }
        }

        public string State
        {
            get
            {
                return state;
            }

            set
            {
                state = value;
            }
        }

        public string Size
        {
            get
            {
                return size;
            }

            set
            {
                size = value;
            }
        }
    }
    /// <summary>
    /// One log entry passed from the event readers to checkForRelearn and the report. Severity
    /// keeps the numbering of its source: WMI EventType or event-log Level.
    /// </summary>
    public class EventData{
        private DateTime eventWritten;
        private string fullMsg;
        private int severity;



        public DateTime EventWritten
        {
            get
            {
                return eventWritten;
            }

            set
            {
                eventWritten = value;
            }
        }

        public string FullMsg
        {
            get
            {
                return fullMsg;
            }

            set
            {
                fullMsg = value;
            }
        }

        public int Severity
        {
            get
            {
                return severity;
            }

            set
            {
                severity = value;
            }
        }
    }

    /// <summary>
    /// Cache-vault status, temperature (-1 until read) and replacement flag text.
    /// </summary>
    public class CacheVault
    {
        int temperature = -1;
        string status = string.Empty;
        string batteryReplaceNeeded = string.Empty;
        
        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        public string BatteryReplaceNeeded
        {
            get
            {
                return batteryReplaceNeeded;
            }

            set
            {
                batteryReplaceNeeded = value;
            }
        }
    }
    /// <summary>
    /// Energy-pack status and temperature (-1 until read).
    /// </summary>
    public class EnergyPack
    {
        int temperature = -1;
        string status = string.Empty;
        

        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }        
    }
}
