/*
 * Checks one Windows scheduled task against configured limits, and lists all scheduled tasks for
 * remote queries, through the Task Scheduler managed wrapper. ScheduledTaskAgent.execute reads the
 * task name, run-time limit, accepted exit codes and allowed idle days from its parameters. It
 * passes them, with its Result, to ScheduledTaskFuncs.getScheduledTaskInfo, which looks the task
 * up, grades it and writes the report into that same Result. getRemoteData instead asks
 * ScheduledTaskFuncs.getTasks for every task path mapped to its next run time. getTasks resets a
 * field and a recursive folder walk fills it.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ScheduledTaskAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ScheduledTaskAgent", "F5EAE631-B7A6-4b0e-AAAC-27E94A1C8F4E", true,
      Author = "Alex Example",
      Version = "1.0",
      CreateDate = "27.02.2009",
      Category = "Operating System"
   )]
    public class ScheduledTaskAgent : GenericAgent
    {
        private readonly static log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ScheduledTaskAgent));
        private ScheduledTaskFuncs funcs = new ScheduledTaskFuncs();
        public ScheduledTaskAgent() : base() { }

        /// <summary>
        /// Returns a Result named "main" whose state is the overall verdict; a "summary" value
        /// mirroring that state is added on every path except the early configuration-problem
        /// return.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // Both Taskname and maxRunTime are required; maxDaysWithoutARun and successCodes are
            // optional.
            if (no_arguments())
            {
                result.State = ResultState.CONFIGURATION_PROBLEM;
                return result;
            }
            try
            {
                // parse parameters
                string task = Parameter["Taskname"];
                double maxRunTime = -1;
                string successCodes = string.Empty;
                double maxDaysWithoutARun = -1;
                string pMaxRunTime = Parameter["maxRunTime"];
                // Commas are turned into dots before parsing, so "1,5" is read as "1.5"; the
                // invariant culture then parses it as 1.5 whatever the current culture.
                if (pMaxRunTime.Contains(",")) { pMaxRunTime = pMaxRunTime.Replace(",", "."); }
                // If the text does not parse, TryParse writes 0 into maxRunTime, so only a
                // successfully parsed "-1" keeps the no-limit meaning that getScheduledTaskInfo
                // checks for.
                double.TryParse(pMaxRunTime, NumberStyles.Float, CultureInfo.InvariantCulture, out maxRunTime);
                if (!isParameterEmpty("successCodes"))
                {
                    successCodes = Parameter["successCodes"];
                }
                // When this parameter is absent, maxDaysWithoutARun stays -1, which
                // getScheduledTaskInfo treats as "report the last run time without judging it".
                // The pMaxRunTime variable is reused here only as a scratch string.
                if (!isParameterEmpty("maxDaysWithoutARun"))
                {
                    pMaxRunTime = Parameter["maxDaysWithoutARun"];
                    if (pMaxRunTime.Contains(",")) { pMaxRunTime = pMaxRunTime.Replace(",", "."); }
                    double.TryParse(pMaxRunTime, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutARun);
                }

                // run function to get an answer
                result = funcs.getScheduledTaskInfo(task, successCodes, maxDaysWithoutARun, maxRunTime, result);
            }
            catch (Exception e)
            {
                log4.Error("ScheduledTask, start", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
                result.Message = "Unknown error occured during the initialisation of our scheduled task check!";
                result.State = ResultState.FAILURE;
            }
            // Added after the try/catch so the summary reflects any FAILURE set either by the
            // check or by the catch above.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);

            return result;
        }
        /// <summary>
        /// Ignores its argument and returns every known task path with its next run time as text,
        /// or an error when the enumeration produced no entries.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                Dictionary<string, string> tasks = funcs.getTasks();
                if (tasks.Count == 0)
                {
                    data.setError("No tasks found!");
                }
                else
                {
                    log4.Debug("received " + tasks.Count + " tasks");
                    foreach (KeyValuePair<string, string> task in tasks)
                    {
                        data.addValue(task.Key, task.Value);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("###Exception while getting tasks: ", e);
                data.setError("Unknown error occured while getting tasks");
            }
            log4.Debug("returned task data");
            return data;
        }
        /// <summary>
        /// True when either required parameter is empty, which makes execute report
        /// CONFIGURATION_PROBLEM without touching the Task Scheduler.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("Taskname") || isParameterEmpty("maxRunTime")) { return true; }
            else { return false; }
        }
    }
    /// <summary>
    /// Holds the actual Task Scheduler queries; the remoteTasks field makes an instance stateful
    /// between getTasks and its helpers.
    /// </summary>
    public class ScheduledTaskFuncs
    {
        // Status_Codes
        const int STATUS_READY = 0x00041300;
        const int STATUS_RUNNING = 0x00041301;
        // Exit_Codes
        const int EX_CODE_SUCCESS = 0;
        // Others
        const string SPLIT_STRING = ",";
        private readonly static log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ScheduledTaskAgent));
        /// <summary>
        /// Filled by ActOnTask during a folder walk and replaced with a fresh dictionary at the
        /// start of each getTasks call.
        /// </summary>
        private Dictionary<string, string> remoteTasks = new Dictionary<string, string>();

        public ScheduledTaskFuncs() { }

        /// <summary>
        /// Grades the named task and adds a "taskInfo" output value to the Result. While running,
        /// it is judged by elapsed hours against maxRuntime; otherwise by its last exit code
        /// against the accepted codes. In both cases it is also judged by how long ago it last ran.
        /// Any failing check sets the Result to FAILURE.
        /// </summary>
        public Result getScheduledTaskInfo(string task, string successCodesRaw, double maxDaysWithoutARun, double maxRuntime, Result result)
        {
            StringBuilder resultMessage = new StringBuilder();
            resultMessage.AppendLine("Scheduled Tasks Overview");
            resultMessage.AppendLine("---------------------------------------------------");

            // get information for the chosen Task (if it exists)
            Microsoft.Win32.TaskScheduler.Task actTask = null;
            // Default accepted exit codes contain only "0"; a non-empty successCodesRaw replaces
            // this list entirely, so 0 is accepted then only if it is listed.
            List<string> usedSuccCodes = new List<string> { "" + EX_CODE_SUCCESS };

            try
            {
                // The measurement is only created when the caller has not already supplied one; it
                // records maxRuntime in hours.
                if (result.MeasurementValues == null) { result.MeasurementValues = new MeasurementValues(maxRuntime, MeasurementUnit.HOURS); }
                TaskService supv = new TaskService();
                actTask = supv.GetTask(task);
                if (actTask == null)
                {
                    resultMessage.AppendLine("--ERROR: The chosen task does not exist!");
                    result.addValue("taskNotEx", new ResultValue(ResultState.FAILURE));
                    result.State = ResultState.FAILURE;
                }
                if (!string.IsNullOrEmpty(successCodesRaw))
                {
                    usedSuccCodes = getUsedSuccessCodes(successCodesRaw);
                }
            }
            catch (Exception e)
            {
                log4.Error("ScheduledTask, execute,init", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
                result.Message = "Unknown error occured during the initialisation of our scheduled task check!";
                result.State = ResultState.FAILURE;
            }

            // The detailed checks run only if the state is still OK, so a missing task or a failed
            // initialisation skips them and leaves actTask unused.
            if (result.State == ResultState.OK)
            {
                try
                {
                    var now = DateTime.Now;
                    // Add Agent-Results
                    ResultValue data = new ResultValue(ResultState.OUTPUT);
                    data.addValue("name", actTask.Name);
                    resultMessage.AppendLine("--Task: " + actTask.Name);
                    resultMessage.AppendLine("-----State: " + actTask.State.ToString());
                    data.addValue("stateStr", actTask.State.ToString());
                    // if the task runs and has no maxRuntime set, make an information
                    // if the task runs and has a maxRuntime, test if it is to long running
                    bool isError = false;
                    if (actTask.State == TaskState.Running)
                    {
                        // Elapsed hours since the current run started, rounded to two places: a
                        // run that began 3 h 20 min ago gives 3.33, which fails when maxRuntime is
                        // 3.
                        double runTime = Math.Round((now - actTask.LastRunTime).TotalHours, 2);
                        if (maxRuntime == -1)
                        {
                            resultMessage.AppendLine("-----INFO: Current Runtime is " + runTime + " hours");
                            data.addValue("runState", ResultState.OUTPUT);
                        }
                        else if (runTime > maxRuntime)
                        {
                            isError = true;
                            result.State = ResultState.FAILURE;
                            resultMessage.AppendLine("-----ERROR: Current Runtime is " + runTime + " hours");
                            data.addValue("runState", ResultState.FAILURE);
                        }
                        else
                        {
                            resultMessage.AppendLine("-----OK: Current runtime is " + runTime + " hours");
                            data.addValue("runState", ResultState.OK);
                        }
                        data.addValue("runStateStr", runTime);
                    }
                    else
                    {
                        // Codes are compared as exact strings against the decimal text of
                        // LastTaskResult, so entries must be written in that form: "1" matches,
                        // while "0x1" or " 1" with a leading space do not.
                        if (usedSuccCodes.Contains(actTask.LastTaskResult.ToString()))
                        {
                            resultMessage.AppendLine("-----OK: Last task result is " + actTask.LastTaskResult.ToString());
                            data.addValue("lResState", ResultState.OK);
                        }
                        else
                        {
                            isError = true;
                            resultMessage.AppendLine("-----ERROR: Last task result is " + actTask.LastTaskResult.ToString());
                            data.addValue("lResState", ResultState.FAILURE);
                            result.State = ResultState.FAILURE;
                        }
                        data.addValue("lResStateStr", actTask.LastTaskResult);
                    }
                    if (maxDaysWithoutARun == -1)
                    {
                        resultMessage.AppendLine("-----INFO: Last runtime was on " + actTask.LastRunTime.ToString());
                        data.addValue("lRuntimeStat", ResultState.OUTPUT);
                        data.addValue("lRuntimeStatStr", actTask.LastRunTime.ToString());
                    }
                    else
                    {
                        // Fails when the last run is older than the allowed window: with
                        // maxDaysWithoutARun = 2, a task last run three days ago fails, one run
                        // yesterday passes.
                        if (actTask.LastRunTime < DateTime.Now.AddDays(-maxDaysWithoutARun))
                        {
                            resultMessage.AppendLine("-----ERROR: Last runtime was on " + actTask.LastRunTime.ToString());
                            data.addValue("lRuntimeStat", ResultState.FAILURE);
                            result.State = ResultState.FAILURE;
                            isError = true;
                        }
                        else
                        {
                            resultMessage.AppendLine("-----OK: Last runtime was on " + actTask.LastRunTime.ToString());
                            data.addValue("lRuntimeStat", ResultState.OK);
                        }
                        data.addValue("lRuntimeStatStr", actTask.LastRunTime.ToString());
                    }

                    // summaryState covers only this task's checks, while result.State carries the
                    // same verdict for the whole Result.
                    if (isError)
                    {
                        data.addValue("summaryState", ResultState.FAILURE);
                    }
                    else
                    {
                        data.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("taskInfo", data);
                }



                catch (Exception e)
                {
                    log4.Error("ScheduledTask, execute", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.FAILURE));
                    result.Message = "Unknown error occured during the execution of our scheduled task check!";
                    result.State = ResultState.FAILURE;
                }
            }
            // Replaces any message set in the catch blocks above with the accumulated report text,
            // so the report is always what callers see.
            result.Message = resultMessage.ToString();
            return result;
        }
        public Dictionary<string, string> getTasks()
        {
            // A new dictionary per call keeps tasks from an earlier enumeration out of this
            // result.
            remoteTasks = new Dictionary<string, string>();
            try
            {
                // The walk runs on a thread-pool task so a slow or hanging Task Scheduler cannot
                // block the caller beyond the wait below.
                System.Threading.Tasks.Task work = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    EnumFolderTasks(TaskService.Instance.RootFolder);
                });
                // After 60 seconds the method returns whatever entries have been collected so far;
                // if the walk threw, Wait rethrows and the catch logs it, still returning the
                // partial map.
                work.Wait(60 * 1000); //wait 1 min
                if (work.IsCompleted)
                { log4.Debug("remote tasks completed"); }
                else { log4.Debug("remote tasks not completed in 60 seconds"); }
            }
            catch (Exception e) { log4.Error("ScheduledTask, getTasks", e); }
            return remoteTasks;
        }
        /// <summary>
        /// Depth-first walk: the tasks of a folder are recorded before its subfolders are entered,
        /// recursively from the root folder.
        /// </summary>
        void EnumFolderTasks(TaskFolder fld)
        {
            foreach (Microsoft.Win32.TaskScheduler.Task task in fld.Tasks) { ActOnTask(task); }
            foreach (TaskFolder sfld in fld.SubFolders) { EnumFolderTasks(sfld); }
        }
        void ActOnTask(Microsoft.Win32.TaskScheduler.Task t)
        {
            // Keys are task paths, so when a path is seen twice the first next-run time is kept
            // and Add cannot throw on a duplicate.
            if (!remoteTasks.ContainsKey(t.Path))
            {
                remoteTasks.Add(t.Path, t.NextRunTime.ToString());
            }
        }
        /// <summary>
        /// Turns a comma-separated list into exact-match strings, dropping empty entries:
        /// "0,1,,267009" gives "0", "1" and "267009"; text without a comma becomes a single entry
        /// as given.
        /// </summary>
        private List<string> getUsedSuccessCodes(string successString)
        {
            string[] success;
            if (successString.Contains(SPLIT_STRING)) { success = successString.Split(new[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries); }
            else { success = new string[] { successString }; }

            return new List<string>(success);
        }

    }

}
