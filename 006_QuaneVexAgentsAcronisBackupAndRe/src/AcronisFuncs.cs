/*
 * Checks the health of Acronis backup plans and their tasks, and writes the outcome into a
 * monitoring Result. getAcronisHealth sets up an Acronis client and fetches its plans. It then
 * parses the user's selection string into AcronisSettingItem entries and judges each selected plan
 * and task by status, time since its last run and current runtime. Per-item ResultValues are
 * grouped into planInfo and taskInfo summaries. Selections that match no plan are reported as
 * missing, and plans or tasks left out of the selection are reported as ignored. Each failed check
 * sets the overall state to Critical and adds a line to a text report that becomes result.Message.
 */
using log4net;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml.Xsl;
using ResultValue = QuaneVex.DataTypes.Agents.ResultValue;

namespace QuaneVex.Agents.AcronisBackupAndRecoveryAgent
{
    /// <summary>
    /// AcronisResult.OverviewState uses this type; its members are numbered 0 to 3 in declaration
    /// order.
    /// </summary>
    public enum AcronisOverviewState
    {
        /// <summary>
        /// Zero is the default for an enum field, so an AcronisResult whose OverviewState was never
        /// set reads as Healthy.
        /// </summary>
        Healthy = 0,
        PlanHasNotRunSinceThresh = 1,
        BadStatus = 2,
        RuntimeExceeded = 3

    }
    /// <summary>
    /// Last backup result
    /// </summary>
    public enum LastResult
    {
        /// <summary>
        /// In progress - no backup finished
        /// </summary>
        None = 1,
        /// <summary>
        /// Backup Success
        /// </summary>
        Succeeded = 2,
        /// <summary>
        /// Backup Success but with Warnings
        /// </summary>
        Succeeded_with_Warnings = 4,
        /// <summary>
        /// Backup Failed
        /// </summary>
        Failed = 8,
        /// <summary>
        /// Backup Aborted
        /// </summary>
        Stopped = 16
    }

    /// <summary>
    /// Backupstatus
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Alles gut
        /// </summary>
        Ok = 1,
        /// <summary>
        /// Backup Succeeded but with warnings
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Ein Fehler wurde gefunden.
        /// </summary>
        Error = 3
    }
    /// <summary>
    /// Current and last execution/plan state
    /// </summary>
    public enum ExecutionState
    {
        Idle = 1,
        Waiting = 2,
        Need_Interaction = 3,
        Running = 4,
        Stopping = 5,
        /// <summary>
        /// Two interaction members with different spellings carry different values, 3 above and 8
        /// here, so converting text by name only matches the exact spelling.
        /// </summary>
        NeedInteraction = 8
    }
    /// <summary>
    /// AcronisFuncs
    /// </summary>
    public class AcronisFuncs
    {

        /// <summary>
        /// Maps a plan name, with the "|=|GVS-MODE" marker removed, to true for every plan selected
        /// in GVS mode. It is filled while the selection string is parsed and read when each
        /// fetched plan is evaluated.
        /// </summary>
        private Dictionary<string, bool> planGVSModeInfo = new Dictionary<string, bool>();
        /// <summary>
        /// AcronisFuncs Constructor
        /// </summary>
        public AcronisFuncs() { }
        /// <summary>
        /// The logger is keyed to the agent type rather than to this class, so these entries appear
        /// under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisBackupAndRecoveryAgent));

        /// <summary>
        /// Main Sensor function for Acronis Sensor
        /// </summary>
        /// <param name="host">Target Aronis Server name</param>
        /// <param name="username">Username for acronis server</param>
        /// <param name="password">Password for acronis server</param>
        public QuaneVex.DataTypes.Agents.Result getAcronisHealth(double maxDaysWithoutBackup, int maxRuntime, string chosenOp, bool useAWS, bool ignoreWarnings, string host, string username, string password, string procUser, string procPW, QuaneVex.DataTypes.Agents.Result result)
        {
            // A threshold below -1 is made positive, so -3 becomes 3. Exactly -1 is left alone
            // because the age checks below treat it as "report the date but do not fail".
            if (maxDaysWithoutBackup < -1)
            {
                maxDaysWithoutBackup = Math.Abs(maxDaysWithoutBackup);

            }
            log4.Debug("maxDaysWithoutBackup: " + maxDaysWithoutBackup.ToString());
            // Stays null if construction throws; the caught exception sets the state to Critical,
            // so the evaluation block that uses this object is skipped.
            Acronis acronis = null;
            StringBuilder acroMessage = new StringBuilder();
            // The measurement unit is a count; each evaluated task later stores its Progress here
            // under its own name.
            result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(MeasurementUnit.count);
            acroMessage.AppendLine("Acronis Backup Overview");
            acroMessage.AppendLine("----------------------------------------");
            try
            {
                // Construction or property setup may throw. An AcronisException is sorted by its
                // message text: a missing command line tool gives missCLI, and anything else gives
                // acroInitPathsErr, as does any other exception type.
                acronis = new Acronis();
                acronis.UseAMS = useAWS;
                acronis.Host = host;
                acronis.Username = username;
                acronis.Password = password;
                acronis.IgnoreWarnings = ignoreWarnings;
                acronis.ProcPass = procPW;
                acronis.ProcUser = procUser;
            }
            catch (AcronisException aex)
            {
                log4.Error("AcronisBackup create Acronis", aex);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                if (aex.Message.Contains("Could not locate Acronis Command Line Interface"))
                {
                    acroMessage.AppendLine("Acronis Command Line Tool could not be found! Please manually install the latest CLI version from the Acronis Setup!");
                    result.addValue("missCLI", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                }
                else
                {
                    acroMessage.AppendLine("Acronis Check could not be initalized because not all necessary information was found. Is Acronis Backup and Recovery installed?");
                    result.addValue("acroInitPathsErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                }
            }
            catch (Exception ex)
            {
                log4.Error("AcronisBackup create Acronis, normal exception", ex);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                acroMessage.AppendLine("Acronis Check could not be initalized because not all necessary information was found. Is Acronis Backup and Recovery installed?");
                result.addValue("acroInitPathsErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
            }

            // Evaluation runs only while the result is still Ok. It is skipped after a setup
            // failure, and also when the caller passes in a result that is already not Ok.
            if (result.State == QuaneVex.DataTypes.Agents.ResultState.Ok)
            {
                // Acronis objects whose Is2011 is false are rejected with oldVersNotSupp before
                // any plan is read.
                if (!acronis.Is2011)
                {
                    acroMessage.AppendLine("--Error: Older version of Acronis than V11 are not supported!");
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                    result.addValue("oldVersNotSupp", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                }
                else
                {
                    List<AcronisPlan> acronisPlans = null;
                    bool acError = false;
                    List<String> completeItemList = new List<String>();
                    StringBuilder ignoredPlans = new StringBuilder();
                    //Get all plans
                    try
                    {
                        // A failure here sets acError so that no selection parsing or evaluation
                        // follows.
                        acronisPlans = acronis.getAcronisPlans(false);
                    }
                    catch (Exception ex)
                    {
                        acError = true;
                        log4.Error("AcronisBackup getBackupPlans v11", ex);
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                        // The exception message is matched as text: the dom-admin hint gives
                        // missRights, and any other error gives acAccPlans.
                        if (ex.Message.Contains("Please start the QuaneVex services as dom-admin"))
                        {
                            acroMessage.AppendLine("Acronis CLI reports different versions between agent and console! In most cases this can be resolved by starting the sensorhub services with dom-admin rights!");
                            result.addValue("missRights", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                        }
                        else
                        {
                            acroMessage.AppendLine("There has been an error during the access of the Acronis task information");
                            result.addValue("acAccPlans", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                        }
                    }
                    if (!acError)
                    {
                        try
                        {
                            //First setting handling
                            List<AcronisSettingItem> settItemList = new List<AcronisSettingItem>();
                            String[] setItemArr = null;

                            // The selection string holds entries separated by "|,|". Each entry is
                            // either "plan" or "plan||task", and a plan-only entry may end in
                            // "|=|GVS-MODE". For example,
                            // "Daily|,|Weekly||Full|,|Archive|=|GVS-MODE" gives the items (Daily,
                            // ""), (Weekly, Full) and (Archive|=|GVS-MODE, ""), and records
                            // Archive as a GVS plan.
                            if (chosenOp.Contains("|,|"))
                            {
                                setItemArr = chosenOp.Split(new string[] { "|,|" }, StringSplitOptions.None);
                            }
                            else
                            {
                                setItemArr = new String[] { chosenOp };
                            }
                            foreach (String setItem in setItemArr)
                            {
                                String planSet = String.Empty;
                                String taskSet = String.Empty;
                                // Only the first two parts of a "||" split are used, so text after
                                // a second "||" is dropped. The GVS marker is looked for only on
                                // plan-only entries.
                                if (setItem.Contains("||"))
                                {
                                    String[] planTaskSet = setItem.Split(new string[] { "||" }, StringSplitOptions.None);
                                    planSet = planTaskSet[0];
                                    taskSet = planTaskSet[1];
                                    settItemList.Add(new AcronisSettingItem(planSet, taskSet));
                                }
                                else
                                {
                                    planSet = setItem;

                                    settItemList.Add(new AcronisSettingItem(planSet, ""));
                                    if (planSet.Contains("|=|GVS-MODE"))
                                    {
                                        // The key is the plan name without the marker, so it can
                                        // be looked up directly by the plan names Acronis returns.
                                        planGVSModeInfo.Add(planSet.Replace("|=|GVS-MODE", ""), true);
                                    }
                                }
                            }

                            int overallPlanItems = 0;
                            int overallPlanSuccsItems = 0;

                            // Plan-level and task-level ResultValues are collected separately and
                            // later become the planInfo and taskInfo summaries.
                            List<ResultValue> planResultList = new List<ResultValue>();
                            List<ResultValue> taskResultList = new List<ResultValue>();

                            int overallTaskSuccsItems = 0;



                            //2. Now we send the result           

                            foreach (AcronisPlan cPlan in acronisPlans)
                            {
                                // Every plan returned by Acronis is recorded here, and every task
                                // as "plan||task", whether or not it is selected. The missing and
                                // ignored checks at the end compare the selection against this
                                // list.
                                if (!completeItemList.Contains(cPlan.Name))
                                {
                                    completeItemList.Add(cPlan.Name);
                                }

                                String planAppliedName = cPlan.Name;
                                bool gvsPlan = false;
                                // For a GVS plan, the task age check below flags only the task
                                // with the newest LastFinish.
                                if (planGVSModeInfo.ContainsKey(cPlan.Name))
                                {
                                    gvsPlan = true;
                                    planAppliedName = planAppliedName.Replace("|=|GVS-MODE", "");
                                }


                                // The plan is looked up in the selection both by its bare name and
                                // with the GVS marker appended, because plan-only entries keep the
                                // marker in ChosenPlan. Plans matched by neither lookup are not
                                // evaluated and are later listed as ignored.
                                if (AcronisSettingItem.isItemFoundInSetting(settItemList, cPlan.Name) || AcronisSettingItem.isItemFoundInSetting(settItemList, cPlan.Name + "|=|GVS-MODE"))
                                {
                                    //We got a setting for the task
                                    List<String> foundTaskSetRules = AcronisSettingItem.getTaskItemsForPlan(settItemList, cPlan.Name);

                                    // When the selection names no tasks for this plan, the plan
                                    // itself becomes an item with its own status and start-date
                                    // check, and all its tasks are evaluated below.
                                    if (foundTaskSetRules.Count == 0)
                                    {
                                        overallPlanItems++;
                                        bool statusBad = false;
                                        bool timeBad = false;
                                        ResultValue retValInner = null;
                                        // The suffix makes the status fail the check below even
                                        // when it was fine: "ok" becomes "ok(needs interaction)",
                                        // which is neither "ok", "idle" nor "unknown", so the plan
                                        // turns Critical.
                                        if (cPlan.State == "need_interaction")
                                        {
                                            cPlan.Status = cPlan.Status + "(needs interaction)";
                                        }

                                        // Only "ok", "idle" and "unknown" pass. A status of
                                        // "warning" (in any case) is tolerated when ignoreWarnings
                                        // is set and is rewritten to "warning (ignored)" for the
                                        // report; every other status makes the plan and the
                                        // overall result Critical.
                                        if (cPlan.Status != "ok" && cPlan.Status != "idle" && cPlan.Status != "unknown")
                                        {
                                            if (cPlan.Status.ToLower() == "warning" && ignoreWarnings)
                                            {
                                                acroMessage.AppendLine("Check on Plan " + cPlan.Name + ", Status : " + cPlan.Status + " (ignored due setting)");
                                                cPlan.Status = "warning (ignored)";
                                            }
                                            else
                                            {
                                                acroMessage.AppendLine("Check on Plan " + cPlan.Name + ", Bad Status : " + cPlan.Status);
                                                result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                                statusBad = true;
                                            }
                                        }
                                        else
                                        {
                                            acroMessage.AppendLine("Check on Plan " + cPlan.Name + ", Status is " + cPlan.Status);
                                        }

                                        // The plan's own LastStart is checked for age only when it
                                        // has no tasks; otherwise age is judged per task through
                                        // LastFinish. With a threshold of -1, an out-of-range date
                                        // is only reported as INFO.
                                        if (cPlan.Backups.Count == 0)
                                        {
                                            if (!BackupDate.backupValidForTimeSpan(cPlan.LastStart, maxDaysWithoutBackup))
                                            {
                                                if (maxDaysWithoutBackup != -1)
                                                {
                                                    timeBad = true;
                                                    acroMessage.AppendLine("---ERROR: Start date is " + cPlan.LastStart.ToString());
                                                }
                                                else
                                                {
                                                    acroMessage.AppendLine("---INFO: Start date is " + cPlan.LastStart.ToString());
                                                }

                                            }

                                        }
                                        // A plan item counts as a success only when both its
                                        // status and its start-date checks passed;
                                        // overallPlanSuccsItems is compared with the item count in
                                        // the summary.
                                        if (timeBad || statusBad)
                                        {
                                            retValInner = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical);
                                        }
                                        else
                                        {
                                            overallPlanSuccsItems++;
                                            retValInner = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }

                                        // Each plan item carries its name, last start, the state
                                        // of each check and the raw status text, under fixed keys.
                                        retValInner.addValue("name", cPlan.Name);
                                        retValInner.addValue("planLastStart", cPlan.LastStart.ToString());
                                        if (timeBad)
                                        {
                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                            retValInner.addValue("startState", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                        }
                                        else
                                        {
                                            retValInner.addValue("startState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }
                                        if (statusBad)
                                        {
                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                            retValInner.addValue("planStatusInfo", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                        }
                                        else
                                        {
                                            retValInner.addValue("planStatusInfo", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }
                                        retValInner.addValue("planState", cPlan.Status);
                                        planResultList.Add(retValInner);

                                    }
                                    

                                    // DateTime.MinValue marks "no task seen yet". The loop leaves
                                    // the newest LastFinish among the plan's tasks, so a plan
                                    // whose tasks finished 10 and 2 days ago keeps the 2-day
                                    // value.
                                    DateTime latestBackupInGVS = DateTime.MinValue;
                                    if (gvsPlan)
                                    {
                                        foreach (AcronisBackupTask loopBackTask in cPlan.Backups)
                                        {
                                            if (latestBackupInGVS == DateTime.MinValue)
                                            {
                                                latestBackupInGVS = loopBackTask.LastFinish;
                                            }
                                            else if (loopBackTask.LastFinish > latestBackupInGVS)
                                            {
                                                latestBackupInGVS = loopBackTask.LastFinish;

                                            }
                                        }
                                    }
                                    // Every task of a selected plan is recorded in
                                    // completeItemList. It is evaluated only if the plan has no
                                    // task rules or this task is itself selected.
                                    foreach (AcronisBackupTask cTask in cPlan.Backups)
                                    {
                                        if (!completeItemList.Contains(cPlan.Name + "||" + cTask.Name))
                                        {
                                            completeItemList.Add(cPlan.Name + "||" + cTask.Name);
                                        }
                                        if ((foundTaskSetRules.Count == 0 || (AcronisSettingItem.isItemFoundInSetting(settItemList, cPlan.Name, cTask.Name))))
                                        {
                                            acroMessage.AppendLine("");
                                            overallPlanItems++;
                                            ResultValue resultVal = null;
                                            Boolean statusBad = false;
                                            bool timeBadFinish = false;
                                            bool timeBadRuntime = false;

                                            bool needsInteraction = false;
                                            // The state is trimmed and lower-cased before the
                                            // compare. The appended suffix then makes even a
                                            // "succeeded" status fail the check below, and it also
                                            // stops a warning from being ignored, because
                                            // "warning(need interaction)" no longer equals
                                            // "warning".
                                            if (cTask.State.ToLower().Trim() == "need interaction")
                                            {
                                                cTask.Status = cTask.Status + "(need interaction)";
                                            }
                                            // "succeeded" and "not_run_yet" pass; a "warning"
                                            // passes only with ignoreWarnings and is rewritten as
                                            // ignored. Every other status makes the task Critical,
                                            // and its LastError goes into the report.
                                            if (cTask.Status != "succeeded" && cTask.Status != "not_run_yet")
                                            {
                                                if ((cTask.Status == "warning" && ignoreWarnings))
                                                {
                                                    acroMessage.AppendLine("Task " + cTask.Name + "  ( of plan " + cPlan.Name + ") has a warning status : " + cTask.Status + " (ignored due setting)");
                                                    cTask.Status = "warning (ignored)";
                                                }
                                                else
                                                {
                                                    acroMessage.AppendLine("Task " + cTask.Name + " ( of plan " + cPlan.Name + ") has a bad status : " + cTask.Status + " Last Error: " + cTask.LastError);
                                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                                    statusBad = true;
                                                }
                                            }
                                            else
                                            {
                                                acroMessage.AppendLine("Task " + cTask.Name + " ( of plan " + cPlan.Name + ") has a positive status: " + cTask.Status);
                                            }
                                            // -1 stays in both values unless the runtime threshold
                                            // is exceeded; they are only reported in that case.
                                            double rTime = -1;
                                            double rTimeMins = -1;
                                            // Runtime is measured only for running tasks. It
                                            // counts from the task's LastRunTime, or from the
                                            // plan's LastStart when the task has none, and that
                                            // start is then copied into LastRunTime so the report
                                            // shows it. maxRuntime is in hours: a run of 5 h 30
                                            // min against 4 gives rTime 5.5 and rTimeMins 30,
                                            // reported as "5.5:30".
                                            if (cTask.State == "running")
                                            {
                                                TimeSpan tsRuntime = TimeSpan.MinValue;
                                                if (cTask.LastRunTime == DateTime.MinValue)
                                                {
                                                    tsRuntime = DateTime.Now - cPlan.LastStart;
                                                    cTask.LastRunTime = cPlan.LastStart;
                                                }
                                                else
                                                {
                                                    tsRuntime = DateTime.Now - cTask.LastRunTime;
                                                }
                                                if (tsRuntime.TotalHours > maxRuntime)
                                                {
                                                    timeBadRuntime = true;
                                                    rTime = Math.Round(tsRuntime.TotalHours, 1);
                                                    rTimeMins = tsRuntime.Minutes;
                                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                                    acroMessage.AppendLine("Runtime is longer than your defined treshold, Current runtime is " + rTime.ToString() + " hours and " + rTimeMins.ToString() + " minutes");

                                                }
                                            }

                                            // A task that never finished (LastFinish is MinValue)
                                            // is not flagged for age. In GVS mode only the task
                                            // holding the plan's newest finish can be flagged, so
                                            // with finishes 10 and 2 days ago and a 7-day
                                            // threshold, the 10-day task is never reported. With a
                                            // threshold of -1, the date is only reported.
                                            if (!BackupDate.backupValidForTimeSpan(cTask.LastFinish, maxDaysWithoutBackup))
                                            {
                                                if (cTask.LastFinish != DateTime.MinValue)
                                                {
                                                    if (!gvsPlan || (gvsPlan && cTask.LastFinish == latestBackupInGVS))
                                                    {
                                                        log4.Debug("latestBackupInGVS: " + latestBackupInGVS.ToString());
                                                        if (maxDaysWithoutBackup != -1)
                                                        {
                                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                                            timeBadFinish = true;
                                                            acroMessage.AppendLine("This task has not been executed for over " + maxDaysWithoutBackup.ToString() + " days, last finish time was at " + cTask.LastFinish.ToString());
                                                        }
                                                        else
                                                        {
                                                            acroMessage.AppendLine("This task last finish time was at " + cTask.LastFinish.ToString());
                                                        }
                                                    }
                                                }


                                            }

                                            String runTime = String.Empty;
                                            String finishTime = String.Empty;

                                            // MinValue dates are replaced by placeholder text for
                                            // the report and the result keys.
                                            if (cTask.LastRunTime == DateTime.MinValue)
                                            {
                                                log4.Debug("Last Runtime set to min value for task: " + cTask.LastRunTime.ToString());
                                                runTime = "not date so far";
                                            }
                                            else
                                            {
                                                runTime = cTask.LastRunTime.ToString();
                                            }

                                            if (cTask.LastFinish == DateTime.MinValue)
                                            {
                                                finishTime = "no date so far";
                                            }
                                            else
                                            {
                                                finishTime = cTask.LastFinish.ToString();
                                            }



                                            // A task succeeds only when none of the finish-age,
                                            // runtime, status or interaction flags is set, and
                                            // only then is overallTaskSuccsItems incremented.
                                            if (timeBadFinish || timeBadRuntime || statusBad || needsInteraction)
                                            {
                                                resultVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical);
                                            }
                                            else
                                            {
                                                resultVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                                overallTaskSuccsItems++;
                                            }

                                            acroMessage.AppendLine("LastRuntime: " + runTime + " LastFinishTime:" + finishTime);
                                            // Progress is stored by task name alone, so tasks with
                                            // the same name in different plans write to the same
                                            // measurement key.
                                            result.MeasurementValues.setValue(cTask.Name, cTask.Progress);
                                            resultVal.addValue("name", cTask.Name);
                                            resultVal.addValue("lastruntime", runTime);
                                            resultVal.addValue("lastfinishtime", finishTime);
                                            // Each task item carries its raw state and status
                                            // texts next to the Ok or Critical state of each
                                            // check, so a consumer can show both.
                                            resultVal.addValue("plan", cPlan.Name);
                                            if (timeBadFinish)
                                            {
                                                resultVal.addValue("lastFinishState", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                            }
                                            else
                                            {
                                                resultVal.addValue("lastFinishState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                            }
                                            resultVal.addValue("executionStatus", cTask.State);
                                            if (needsInteraction)
                                            {
                                                resultVal.addValue("executionState", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                            }
                                            else
                                            {
                                                resultVal.addValue("executionState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                            }
                                            resultVal.addValue("lastresult", cTask.Status);
                                            if (statusBad)
                                            {
                                                resultVal.addValue("lastResultState", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                            }
                                            else
                                            {
                                                resultVal.addValue("lastResultState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                            }
                                            if (timeBadRuntime)
                                            {
                                                resultVal.addValue("lastRuntimeState", QuaneVex.DataTypes.Agents.ResultState.Critical);
                                                resultVal.addValue("currentRuntime", rTime.ToString() + ":" + rTimeMins.ToString());


                                            }
                                            else
                                            {
                                                resultVal.addValue("lastRuntimeState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                            }
                                            taskResultList.Add(resultVal);
                                        }
                                    }
                                }
                            }

                            // The plan summary is Critical when any plan item failed; succCnt
                            // holds the number of passing items, and every item is nested under
                            // "items".
                            ResultValue planOVVal = null;
                            if (planResultList.Count > 0)
                            {
                                if (overallPlanSuccsItems != planResultList.Count)
                                {
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                    planOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical);

                                }
                                else
                                {
                                    planOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                }
                                planOVVal.addValue("succCnt", overallPlanSuccsItems);
                                planResultList.ForEach(delegate (ResultValue item)
                                {
                                    planOVVal.addValue("items", item);
                                });
                                result.addValue("planInfo", planOVVal);
                            }
                            // The task summary follows the same rule as the plan summary, using
                            // the task counters.
                            ResultValue taskOVVal = null;
                            if (taskResultList.Count > 0)
                            {
                                if (overallTaskSuccsItems != taskResultList.Count)
                                {
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                    taskOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical);

                                }
                                else
                                {
                                    taskOVVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                }
                                taskOVVal.addValue("succCnt", overallTaskSuccsItems);
                                taskResultList.ForEach(delegate (ResultValue item)
                                {
                                    taskOVVal.addValue("items", item);
                                });
                                result.addValue("taskInfo", taskOVVal);
                            }

                            //Output info messages about selected but not found jobs 
                            if (settItemList.Count > 0)
                            {
                                bool hasMissItem = false;
                                StringBuilder missItemList = new StringBuilder();
                                // Each selection entry is rebuilt as "plan" or "plan||task" with
                                // the GVS marker removed and looked up in completeItemList. An
                                // entry that matches nothing Acronis returned, such as a renamed
                                // plan, adds a Critical missJobInfo value and makes the whole
                                // result Critical.
                                foreach (AcronisSettingItem item in settItemList)
                                {
                                    String chosenObj = item.ChosenPlan;
                                    if (!String.IsNullOrEmpty(item.ChosenTask))
                                    {
                                        chosenObj = chosenObj + "||" + item.ChosenTask;
                                    }
                                    log4.Debug("chosen Object: " + chosenObj);
                                    if (chosenObj.Contains("|=|GVS-MODE"))
                                    {
                                        chosenObj = chosenObj.Replace("|=|GVS-MODE", "");
                                    }
                                    if (!completeItemList.Contains(chosenObj))
                                    {
                                        result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                                        missItemList.AppendLine("-----------Job: " + chosenObj);
                                        ResultValue missJobVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical);
                                        missJobVal.addValue("name", chosenObj);
                                        result.addValue("missJobInfo", missJobVal);
                                        hasMissItem = true;
                                    }
                                }
                                if (hasMissItem)
                                {
                                    acroMessage.AppendLine("");
                                    acroMessage.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: " + missItemList.ToString());

                                }

                                // Each fetched plan or task that the selection does not cover is
                                // listed as ignored. A task is covered when its plan is selected
                                // without a task, or when "plan||task" matches exactly. For
                                // example, with the selection "Weekly||Full" and tasks Full and
                                // Diff, "Weekly" matches the chosen plan, "Weekly||Full" matches
                                // exactly, and only "Weekly||Diff" is ignored.
                                foreach (String completeItem in completeItemList)
                                {
                                    bool completeItemFound = false;
                                    foreach (AcronisSettingItem item in settItemList)
                                    {
                                        if ((completeItem == item.ChosenPlan) || (completeItem == item.ChosenPlan.Replace("|=|GVS-MODE", "")))
                                        {
                                            completeItemFound = true;
                                            break;
                                        }
                                        else
                                        {
                                            if (completeItem.Contains("||"))
                                            {
                                                if (item.ChosenTask == String.Empty)
                                                {
                                                    if (item.ChosenPlan == completeItem.Split(new string[] { "||" }, StringSplitOptions.None)[0])
                                                    {
                                                        completeItemFound = true;
                                                        break;
                                                    }
                                                    else if (item.ChosenPlan.Replace("|=|GVS-MODE", "") == completeItem.Split(new string[] { "||" }, StringSplitOptions.None)[0])
                                                    {
                                                        completeItemFound = true;
                                                        break;
                                                    }
                                                }
                                                else if (item.ChosenPlan + "||" + item.ChosenTask == (completeItem))
                                                {
                                                    completeItemFound = true;
                                                }
                                            }
                                        }
                                    }

                                    if (!completeItemFound)
                                    {
                                        ignoredPlans.AppendLine("-----------Job: " + completeItem);
                                        // Ignored items are reported at Warning level but leave
                                        // result.State unchanged.
                                        ResultValue ignoreJobVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Warning);
                                        ignoreJobVal.addValue("name", completeItem);
                                        result.addValue("ignJobInfo", ignoreJobVal);
                                    }
                                }

                            }
                            //Output info messages about ignored jobs
                            try
                            {
                                // The ignored list is added to the report only when at least one
                                // item was ignored.
                                if (!String.IsNullOrEmpty(ignoredPlans.ToString()))
                                {
                                    acroMessage.AppendLine();
                                    acroMessage.AppendLine("--Info: jobs that are ignored due to your selection");
                                    acroMessage.AppendLine(ignoredPlans.ToString());
                                }

                            }
                            catch (Exception)
                            { }
                        }
                        catch (Exception ex)
                        {
                            // Any exception thrown while parsing the selection or evaluating plans
                            // makes the result Critical with unknownErr. Report lines written
                            // before the failure are kept.
                            log4.Error("AcronisBackup get Status v11", ex);
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                            acroMessage.AppendLine("An unknown error has occured during the execution of our Acronis backup check!");
                            result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                        }
                    }

                }

            }
            // The report text is assigned on every path, including setup and fetch failures, so
            // the message always explains the final state.
            result.Message = acroMessage.ToString();
            return result;
        }

    }
}
