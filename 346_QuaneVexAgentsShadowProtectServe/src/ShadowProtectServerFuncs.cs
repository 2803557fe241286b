/*
 * Collects the health of ShadowProtect Server into one Result in stages that share a single
 * message builder. First it checks that the ShadowProtectSvc service is installed. Next it reads
 * the last 24 hours of Application event log entries from that source, and then it checks the
 * automatic services that match. Each event that is kept is split by readEventEntry into German or
 * English labelled pairs and becomes a jobInfo value; failed jobs also get recent lines from their
 * log file through getLastLogInformation. The later stages run only while State is still OK after
 * the install check, and any failure sets State to Critical.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.ServiceInfo;
using log4net;
using System.IO;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.ShadowProtectServerAgent
{
    class ShadowProtectServerFuncs
    {
        private const string MAIN_SVC = "ShadowProtectSvc";
        /// <summary>
        /// The logger is typed with the agent class, so entries from both classes share one logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ShadowProtectServerAgent));

        /// <summary>
        /// The maxDaysWithoutABackup argument is used only when the 24-hour window returns no
        /// events.
        /// </summary>
        public Result getShadowProtectServerInfo(double maxDaysWithoutABackup, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ShadowProtect Overview");
            sb.AppendLine("--------------------------------------");

            try
            {
                // Created here if missing because the job counters are written into it further
                // down.
                if (result.MeasurementValues == null) { result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Count); }

                // A missing installation sets State to Critical, and this also skips the whole
                // event and service stage below.
                if (!isInstalled())
                {
                    sb.AppendLine("--Software not found (Shadow Protect Server)");
                    result.State = ResultState.Critical;
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception exc)
            {
                log4.Error("ShadowProtect Server in funcs init", exc);
                result.Message = "Unknown error occured while initialisating the ShadowProtect Server check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            try
            {
                //Software installed...
                if (result.State == ResultState.OK)
                {
                    // The window is one day back from now, since the TimeSpan arguments are days,
                    // hours, minutes and seconds.
                    List<EventData> list = EventLog.getEventEntries("Application", MAIN_SVC, new TimeSpan(1, 0, 0, 0));
                    // These counters cover only events that reach the parsing branch; skipped
                    // codes and code 1155 count toward neither.
                    int cCountSuccessful = 0;
                    int cCountFailed = 0;
                    StringBuilder jobs = new StringBuilder();

                    foreach (EventData data in list)
                    {
                        //Ignore all start/stop/unimportant jobs.
                        if (data.EventCode != 1001 &&
                            data.EventCode != 1002 &&
                            data.EventCode != 1007 &&
                            data.EventCode != 1152 &&
                            data.EventCode != 1106)
                        {
                            // Events with code 1155 are only written to the debug log and produce
                            // no jobInfo value.
                            if (data.EventCode == 1155) 
                            {
                                log4.Debug("Unknown Event " + data.EventCode + " occured. ");
                                if(!string.IsNullOrEmpty(data.FullMsg))
                                    log4.Debug("Message: |" + data.FullMsg + "|");
                                else
                                    log4.Debug("No message available.");
                            }
                            else 
                            {
                                DateTime eventTime = data.EventWritten;

                                string jobName = "Unknown Job";
                                string state = "Unknown state";
                                string logFile = string.Empty;
                                string timeStarted = string.Empty;
                                string message = string.Empty;
                                // It stays MinValue when the start time is missing or cannot be
                                // parsed, which makes the computed runtime span very large.
                                DateTime timeSDate = DateTime.MinValue;

                                Dictionary<string, string> pairs = readEventEntry(data.FullMsg);
                                foreach (KeyValuePair<string, string> tmp in pairs)
                                {
                                    // Labels must match exactly in either language, except the
                                    // message label, which also matches any key that contains the
                                    // lowercase word message.
                                    if (tmp.Key == "Backup Status" || tmp.Key == "Backup status")
                                        state = tmp.Value;

                                    // Only the file name part of the image path is kept, so
                                    // C:\img\a.spi gives a.spi; if Path rejects the value, the raw
                                    // value is used.
                                    if (tmp.Key == "Image Datei" || tmp.Key == "Image file")
                                        try { jobName = System.IO.Path.GetFileName(tmp.Value); }
                                        catch (Exception exc) { jobName = tmp.Value; log4.Debug("Image Name error: " + tmp.Value, exc); }

                                    if (tmp.Key == "Log Datei" || tmp.Key == "Log file")
                                        logFile = tmp.Value;

                                    if (tmp.Key == "Startzeit" || tmp.Key == "Start time")
                                        timeStarted = tmp.Value;

                                    if (tmp.Key == "Nachricht" || tmp.Key.Contains("message"))
                                        message = tmp.Value;
                                }

                                // Parsed with the current culture; on failure the exception is
                                // only debug-logged and timeSDate keeps MinValue.
                                try { timeSDate = DateTime.Parse(timeStarted); }
                                catch (Exception exc) { log4.Debug("Error converting \"timeStarted\". Raw-Output: " + timeStarted, exc); }

                                TimeSpan buTime = data.EventWritten - timeSDate;
                                // Only the Hours, Minutes and Seconds components are printed, so
                                // whole days are dropped: a span of 1 day 2h 3m 4s prints
                                // 02h03m04s.
                                string time = string.Format("{0:D2}h{1:D2}m{2:D2}s", buTime.Hours, buTime.Minutes, buTime.Seconds);
                                ResultValue job = null;

                                // Only the exact lowercase value completed counts as success; any
                                // other text, including the default Unknown state, counts as a
                                // failure and sets the overall State to Critical.
                                if (state == "completed")
                                {
                                    cCountSuccessful++;
                                    job = new ResultValue(ResultState.OK);
                                }
                                else
                                {
                                    job = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    cCountFailed++;

                                    //Try to get further Informations from the logfile
                                    string logInfo = getLastLogInformation(logFile, timeSDate.ToString("dd-MMM-yyyy"));

                                    //If nothing found in the logfile, use the message from the eventlog
                                    if (string.IsNullOrEmpty(logInfo))
                                        logInfo = message + Environment.NewLine + " Logfile: " + logFile;

                                    // Failure lines are collected separately and are copied into
                                    // the message only when at least one job failed.
                                    jobs.AppendLine("--Job " + jobName + " has a bad state (" + state + "). Runtime was " + time + Environment.NewLine + "LogInfo: " + logInfo.Trim());

                                    job.addValue("msg", logInfo.Trim());
                                }


                                // Every parsed job, successful or failed, is added under the same
                                // key jobInfo, so the result holds one such value per parsed
                                // event.
                                job.addValue("name", jobName);
                                job.addValue("jobState", state);
                                job.addValue("runtime", time);
                                job.addValue("eventtime", eventTime.ToString("dd-MMM-yyyy"));
                                result.addValue("jobInfo", job);
                            }
                        }
                    }

                    // The number printed is list.Count, which counts every returned entry,
                    // including the skipped codes and 1155, not just the parsed jobs.
                    sb.AppendLine("-- " + list.Count + " jobs ran in the last 24 hours");
                    sb.AppendLine();

                    if (list.Count > 0)
                    {
                        sb.AppendLine("Job Overview (detailed)");
                        sb.AppendLine("----------------------------------------------------");
                        if (cCountFailed == 0)
                        { sb.AppendLine("No errors occured in the last 24 hours!"); }
                        else
                        { sb.AppendLine(jobs.ToString()); }
                    }
                    else
                    {
                        //Check if job ran in the last x days
                        list = EventLog.getEventEntries("Application", MAIN_SVC, TimeSpan.FromDays(maxDaysWithoutABackup));
                        // Only whether a job exists matters, so the loop stops at the first entry
                        // whose code is not in the skipped set; code 1155 counts as a job here.
                        int jobFound = 0;

                        foreach (EventData data in list)
                        {
                            if (data.EventCode != 1001 &&
                                data.EventCode != 1002 &&
                                data.EventCode != 1007 &&
                                data.EventCode != 1152 &&
                                data.EventCode != 1106)
                            { jobFound++; break; }
                        }

                        if (jobFound == 0)
                        {
                            // The day count is printed as the double value, for example 8 or 7.5.
                            sb.AppendLine("--" + ResultState.Critical.ToString() + ": No jobs ran in the last " + maxDaysWithoutABackup + "days!");

                            ResultValue tmpVal = new ResultValue(ResultState.Critical);
                            tmpVal.addValue("days", maxDaysWithoutABackup);

                            result.State = ResultState.Critical;
                            result.addValue("lastBackupErr", tmpVal);
                        }
                    }

                    // Both counters are written even when they are zero, including on the path
                    // where the wider window was checked.
                    result.MeasurementValues.setValue("Successfull Jobs", cCountSuccessful);
                    result.MeasurementValues.setValue("Failed Jobs", cCountFailed);

                    ResultValue engine = null;
                    // The state of this overview depends only on failed jobs, so a lastBackupErr
                    // raises the overall State but leaves this value OK.
                    if (cCountFailed > 0)
                    { engine = new ResultValue(ResultState.Critical); }
                    else
                    { engine = new ResultValue(ResultState.OK); }

                    engine.addValue("countSucc", cCountSuccessful);
                    engine.addValue("countFailed", cCountFailed);
                    result.addValue("overview", engine);

                    //Services...
                    sb.AppendLine();
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("----------------------------------------------------");

                    List<string> synSearch = new List<string> { MAIN_SVC };
                    var services = Services.getAutomaticServices(synSearch, false);
                    bool cError5 = false;
                    List<ResultValue> rvSvcList = new List<ResultValue>();
                    int cCountStartedSvc = 0;

                    foreach (var service in services)
                    {
                        ResultValue tmp = null;
                        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            tmp = new ResultValue(ResultState.OK);
                            cCountStartedSvc++;
                        }
                        else
                        {
                            tmp = new ResultValue(ResultState.Critical);
                            sb.AppendLine("--Error: Service " + service.DisplayName + " not running.");
                            cError5 = true;
                        }
                        tmp.addValue("dispName", service.DisplayName);
                        tmp.addValue("svcName", service.ServiceName);
                        tmp.addValue("svcState", service.Status.ToString());

                        rvSvcList.Add(tmp);
                        // Each controller is closed once its name and status have been read;
                        // nothing reads it after that point.
                        service.Close();
                    }
                    // When no matching service is returned, this section holds only its heading.
                    if (!cError5 && services.Count > 0) { sb.AppendLine("--OK: All services are running"); }

                    ResultValue svcOVVal = null;
                    // This compares the running count with the number of services listed, so with
                    // an empty list both are 0 and the service overview is OK.
                    if (cCountStartedSvc != rvSvcList.Count)
                    {
                        result.State = ResultState.Critical;
                        svcOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.OK);
                    }

                    svcOVVal.addValue("startCnt", cCountStartedSvc);
                    // Each service value is added under the repeated key items, after the started
                    // count.
                    rvSvcList.ForEach(item => { svcOVVal.addValue("items", item); });

                    result.addValue("svcInfo", svcOVVal);
                }
            }
            catch (Exception exc)
            {
                log4.Error("ShadowProtect Server in funcs process", exc);
                result.Message = "Unknown error occured while executing the ShadowProtect Server check!";
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            // Message is overwritten with the built text on every path, so the error messages set
            // in the catch blocks are replaced, while the unknownErr and unknownInitErr values
            // stay in the result.
            result.Message = sb.ToString();

            return result;
        }       

        /// <summary>
        /// Returns the last four lines of logPath that contain searchDate, one per line, or an
        /// empty string when the file is missing or any read error occurs. The file is opened with
        /// FileShare.ReadWrite, so it can be read while another process still has it open for
        /// writing.
        /// </summary>
        private string getLastLogInformation(string logPath, string searchDate)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                if (File.Exists(logPath))
                {
                    List<string> logEntries = new List<string>();

                    using (var fs = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        string line = string.Empty;
                        while ((line = fs.ReadLine()) != null)
                        {
                            if (line.Contains(searchDate)) { logEntries.Add(line); }
                        }
                    }

                    // This keeps only the last lines: 10 matches give offset 6, which removes the
                    // first 6 and leaves 4, while 3 matches give -1, which is clamped to 0, so all
                    // 3 stay.
                    int offset = logEntries.Count - 4;
                    if (offset < 0) { offset = 0; }
                    if (offset != 0) { logEntries.RemoveRange(0, offset); }

                    foreach (var entry in logEntries)
                    {
                        sb.AppendLine(entry);
                    }
                }
            }
            catch (Exception) { }

            return sb.ToString();
        }

        /// <summary>
        /// Splits the message into lines and each line at its first colon, so "Start time:
        /// 10:30:00" gives key Start time and value 10:30:00; lines without a colon are ignored.
        /// </summary>
        private Dictionary<string, string> readEventEntry(string message)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            try
            {
                string[] split = message.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string value in split)
                {
                    if (value.Contains(":"))
                    {
                        string key = value.Substring(0, value.IndexOf(":"));
                        string pair = value.Substring(value.IndexOf(":") + 1);
                        // Add throws on a repeated key, and the catch then returns the pairs
                        // gathered so far; a null message ends in the same catch and gives an
                        // empty dictionary.
                        dict.Add(key.Trim(), pair.Trim());
                    }
                }
            }
            catch (Exception exc)
            {
                log4.Error("ShadowProtectAgent readEvent", exc);
            }

            return dict;
        }

        /// <summary>
        /// Any exception from the service lookup is swallowed and reported as not installed.
        /// </summary>
        public bool isInstalled()
        {
            bool installed = false;
            try
            {
                installed = Services.IsServiceInstalled(MAIN_SVC);
            }
            catch (Exception)
            {
            }

            return installed;
        }

    }
}
