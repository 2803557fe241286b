/*
 * Performs the backup check itself. getBackupInformation first confirms the backup service is
 * installed. It then reads backup outcome events from the Application event log through
 * getEventInformation, judges each job and records counts. Finally it checks the state of the
 * backup service. Findings go into the Result as named values and measurements, while a readable
 * report is built up in the oldMessage field. That field is shared state: getBackupInformation
 * resets it at the start of each run and getEventInformation appends to it, so calling
 * getEventInformation on its own adds to whatever report is already there.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.EventLog;

namespace QuaneVex.Agents.MaxFocusBackupAgent
{
    class MaxFocusBackupFuncs
    {

        /// <summary>
        /// The logger is created under the agent's type, so messages from here appear under the
        /// same logger name as the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MaxFocusBackupAgent));
        private StringBuilder oldMessage = new StringBuilder();
        #region FUNCTIONS
        /// <summary>
        /// Collects the backup job and service information and writes it into the result.
        /// </summary>
        public Result getBackupInformation(double maxDaysWithoutABackup, bool ignoreWarnings, Result result)
        {
            // Starts a fresh report for every run; without this, text from earlier runs would be
            // carried into the new Message.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("MaxFocus Backup Overview");
            oldMessage.AppendLine("---------------------------------------");

            try
            {

                // Created here because the job counters set further down call setValue on it.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Unit);
                }

                // A missing service makes the state Critical, which makes the state test below
                // skip all job and service checks.
                if (!isInstalled())
                {
                    oldMessage.AppendLine("--MaxFocus Backup isn't installed or damaged on this computer.");
                    log4.Debug("MaxFocus Backup isn't installed or damaged on this computer.");
                    result.State = ResultState.Critical;
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception exc)
            {
                log4.Error(nameof(MaxFocusBackupAgent) + " in init process", exc);
                oldMessage.AppendLine("An unknown error has occured during the initialisation of our MaxFocus Backup check");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Job and service checks run only while the state is still OK. After an earlier
            // Critical, only the report text is set on the result.
            if (result.State == ResultState.OK)
            {
                try
                {

                    List<JobInfo> warnings = new List<JobInfo>();
                    // The key is the jobname. Used to prevent multiple listings of one job
                    Dictionary<string, JobInfo> excCount = new Dictionary<string, JobInfo>();
                    var countersuc = 0;
                    var counterwarn = 0;
                    // Holds the first window's length in hours for the report text.
                    double timespan = 24;
                    // The first look-back covers one day, or a fraction of a day when the limit is
                    // below 1. For a limit of 0.5 the window is 24 * 0.5 = 12 hours; for 8 it
                    // stays 24 hours.
                    if (maxDaysWithoutABackup < 1)
                    {
                        timespan = 24 * maxDaysWithoutABackup;
                        excCount = this.getEventInformation(TimeSpan.FromHours(timespan));
                    }
                    else
                    {
                        excCount = this.getEventInformation(TimeSpan.FromDays(1));
                    }

                    // When nothing ran recently, the window widens to the full allowed period;
                    // only if that is still empty is it Critical. Jobs found in the wider window
                    // are listed and counted as well.
                    if (excCount.Count <= 0)
                    {
                        excCount = this.getEventInformation(TimeSpan.FromDays(maxDaysWithoutABackup));
                        if (excCount.Count <= 0)
                        {
                            oldMessage.AppendLine("--" + ResultState.Critical.ToString() + ": "
                                          + "No jobs ran in the last " + maxDaysWithoutABackup.ToString() + "days!");
                            var lastBackupErrVal = new ResultValue(ResultState.Critical);
                            // The configured day limit is stored with the value, so a consumer can
                            // show which limit was missed.
                            lastBackupErrVal.addValue("days", maxDaysWithoutABackup);

                            result.State = ResultState.Critical;
                            result.addValue("lastBackupErr", lastBackupErrVal);
                        }
                    }
                    // Handles jobs from whichever window returned entries; excCount holds one
                    // entry per job name.
                    if (excCount.Count > 0)
                    {
                        oldMessage.AppendLine("Job Overview (detailed)");
                        oldMessage.AppendLine("----------------------------------------------------");

                        foreach (KeyValuePair<string, JobInfo> entry in excCount)
                        {
                            // The job value itself stays Unknown; its verdict is carried in the
                            // jobState entry added below.
                            var rsVal = new ResultValue(ResultState.Unknown);

                            // Failed, Cancelled and Interrupted always count as failures.
                            // Complete_with_Exceptions fails only when ignoreWarnings is false;
                            // otherwise it counts as successful, like Successful. Example: a job
                            // ending with code 108 while ignoreWarnings is true takes the else
                            // branch and raises countersuc.
                            if ((entry.Value.BackupState != BackupState.Successful && entry.Value.BackupState != BackupState.Complete_with_Exceptions)
                                || (entry.Value.BackupState == BackupState.Complete_with_Exceptions && !ignoreWarnings))
                            {
                                counterwarn++;
                                warnings.Add(entry.Value);
                                // A single failed job is enough to make the whole result Critical.
                                result.State = ResultState.Critical;
                                rsVal.addValue("jobState", ResultState.Critical);
                                oldMessage.AppendLine("------" + entry.Value.JobName);
                            } else
                            {
                                countersuc++;
                                rsVal.addValue("jobState", ResultState.OK);
                            }
                            
                            rsVal.addValue("jobName", entry.Value.JobName);
                            rsVal.addValue("jobDate", entry.Value.JobDate.ToString());
                            rsVal.addValue("jobStateStr", entry.Value.BackupState.ToString());
                            rsVal.addValue("msg", entry.Value.Message);
                            // Each job adds its own value under the same jobInfo name.
                            result.addValue("jobInfo", rsVal);
                            if (counterwarn == 0)
                            {
                                oldMessage.AppendLine("--No errors occured in the last" + timespan.ToString() + "!");
                            }
                        }
                    }
                    // Both counters stay 0 when no jobs were found in either window.
                    result.MeasurementValues.setValue("Successfull Jobs", (double)countersuc);
                    result.MeasurementValues.setValue("Failed Jobs", (double)counterwarn);
                    ResultValue globlaOverview = null;
                    // The overview is Critical exactly when at least one job was counted as
                    // failed, and both counts travel with it.
                    if (counterwarn > 0)
                    {
                        globlaOverview = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        globlaOverview = new ResultValue(ResultState.OK);
                    }
                    globlaOverview.addValue("countSucc", countersuc);
                    globlaOverview.addValue("countFailed", counterwarn);
                    result.addValue("overview", globlaOverview);


                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Service Overview");
                    oldMessage.AppendLine("----------------------------------------------------");
                    // Looks up the backup service by its service name. If the returned list is
                    // empty, no service values and no OK line are written.
                    var svcList = Services.getAutomaticServices(new List<string> { "Backup Service Controller" }, false);

                    var issueReceived = false;
                    var resValues = new List<ResultValue>();
                    var countStartedSvc = 0;
                    foreach (ServiceController svcCtl in svcList)
                    {

                        ResultValue svcResValue = null;
                        // Only Running counts as started; Stopped, Paused, StartPending and every
                        // other status is reported as Critical.
                        if (svcCtl.Status == ServiceControllerStatus.Running)
                        {
                            svcResValue = new ResultValue(ResultState.OK);
                            countStartedSvc++;
                        }
                        else
                        {
                            svcResValue = new ResultValue(ResultState.Critical);
                            oldMessage.AppendLine("--Error: Service " + svcCtl.DisplayName + " not running.");
                            issueReceived = true;
                        }

                        svcResValue.addValue("dispName", svcCtl.DisplayName);
                        svcResValue.addValue("svcName", svcCtl.ServiceName);
                        svcResValue.addValue("svcState", svcCtl.Status.ToString());

                        resValues.Add(svcResValue);
                        // Close is called only after the name, display name and status have been
                        // read into the result value.
                        svcCtl.Close();

                    }
                    if (!issueReceived && svcList.Count > 0)
                    {
                        oldMessage.AppendLine("--OK: All services are running");
                    }

                    if (resValues.Count > 0)
                    {
                        ResultValue svcOVVal = null;
                        // The counts differ exactly when some service was not Running. For
                        // example, two services with one stopped gives 1 != 2 and makes the whole
                        // result Critical.
                        if (countStartedSvc != resValues.Count)
                        {
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {

                            svcOVVal = new ResultValue(ResultState.OK);
                        }
                        svcOVVal.addValue("startCnt", countStartedSvc);
                        // Each per-service value is nested under items inside the single svcInfo
                        // value.
                        resValues.ForEach(item => svcOVVal.addValue("items", item));
                        result.addValue("svcInfo", svcOVVal);
                    }

                }//try
                catch (Exception exc)
                {
                    log4.Error(nameof(MaxFocusBackupAgent) + ", funcs, unknown error", exc);
                    oldMessage.AppendLine("An unknown error occured during the execution of our MaxFocus Backup check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }
            // Set on every path, including the not-installed and error paths, so Message always
            // holds the report built so far.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Returns whether the backup service is installed on this computer.
        /// </summary>
        public bool isInstalled()
        {
            // The agent's getConfigurations also uses this to decide whether to offer a
            // configuration.
            return Services.IsServiceInstalled("Backup Service Controller");
        }

        /// <summary>
        /// Returns the latest outcome per job name for events in the given look-back window, keyed
        /// by the trimmed job name; an empty dictionary means no matching events were found.
        /// </summary>
        public Dictionary<string, JobInfo> getEventInformation(TimeSpan timeSpan)
        {
            Dictionary<string, JobInfo> result = new Dictionary<string, JobInfo>();


            // Get all Events from a certain period
            List<EventData> eventlist = EventLog.getEventEntries("Application", "Backup Manager", timeSpan);
            if (eventlist.Count > 0)
            {
                foreach (var e in eventlist)
                {
                    // These five codes are exactly the BackupState values, so the cast below
                    // always yields a named member; other events from the source are skipped.
                    if (e.EventCode == 105 || e.EventCode == 102 || e.EventCode == 103 || e.EventCode == 106 || e.EventCode == 108)
                    {
                        // Events whose text reports aborted sessions are left out even when their
                        // code matches.
                        if (!e.FullMsg.Contains("All current sessions were aborted."))
                        {
                            log4.Debug("eventcode: " + e.EventCode);
                            log4.Debug("msg: " + e.FullMsg);
                            JobInfo jInfo = new JobInfo();
                            jInfo.Message = e.FullMsg;

                            var index = e.FullMsg.IndexOf("data source");
                            // The job name is the text between the end of "data source" (11
                            // characters) and the first "with" in the message. For example, "...
                            // data source Files with ..." gives " Files ", which Trim turns into
                            // "Files". If "with" is missing or comes before the name's start, the
                            // length is negative and Substring throws; the exception reaches the
                            // catch in getBackupInformation.
                            var jobname = e.FullMsg.Substring(index + 11, e.FullMsg.IndexOf("with") - (index + 11));
                            jInfo.JobName = jobname.Trim();
                            jInfo.JobDate = e.EventWritten;
                            jInfo.BackupState = (BackupState)e.EventCode;
                            log4.Debug("BackupState: " + jInfo.BackupState.ToString());
                            //Updates or adds the jobinfo to avoid multiple listings
                            if (result.ContainsKey(jInfo.JobName))
                            {
                                result[jInfo.JobName] = jInfo;
                            }
                            else
                            {
                                result.Add(jInfo.JobName, jInfo);
                            }
                        }
                    }
                }
                // Adds the count line to the shared report. The line is written whenever the log
                // returned events at all, even if none of them matched.
                oldMessage.AppendLine("--" + result.Count.ToString() + " jobs ran in the last 24 hours");
                oldMessage.AppendLine();
            }
            return result;
        }
        #endregion

    }
}
