/*
 * Reads Iperius Backup's own files to judge backup health. getIperiusBackupStatus finds the
 * executable path in the 64-bit registry view and reads its file version. It then walks every job
 * line of the shared JobLastLogInfo.log, filters the jobs by the selected names and mode, and
 * scores each one on its status and last end time. For warning or error jobs it pulls the last
 * coloured lines out of the job's LogFile.htm. Every failure path sets the Result state to Unknown
 * and appends to a plain-text message, which replaces Result.Message at the end. getRemoteData and
 * isInstalled reuse the same job and registry readers for the configuration side.
 */
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.IperiusBackupAgent
{
    public class IperiusBackupFuncs
    {

        #region variables

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(IperiusBackupAgent));

        //product
        private const string REG_PATH = @"SOFTWARE\Iperius Backup";

        //logging infos
        private readonly string DATA_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IperiusBackup\Logs\");
        /// <summary>
        /// Lives in DATA_FOLDER. Each line containing a pipe is one job, parsed by Job.
        /// </summary>
        private const string LAST_LOG_STATUS_FILE = "JobLastLogInfo.log";
        #endregion

        /// <summary>
        /// Builds the outcome onto the passed Result and returns that same object. When
        /// selectedJobs is empty, every job is checked whatever jobMode says.
        /// </summary>
        public Result getIperiusBackupStatus(string jobSelectionRaw, string jobMode, double maxDaysWithoutABackup, bool ignoreWarnings, Result result)
        {
            StringBuilder message = new StringBuilder();

            message.AppendLine("Iperius Backup Overview");
            message.AppendLine("---------------------------------------------");

            //product install location
            string installPath = string.Empty;

            //parse jobs
            List<string> selectedJobs = OCCRemoteListParser.parseRemoteList(jobSelectionRaw);



            // Any exception in here, including one from a job line, marks the result Unknown and
            // adds unknownErr. The message text built so far is still kept.
            try
            {
                //check install
                installPath = getInstallPath();


                // getInstallPath returns empty both when the key or value is missing and when the
                // registry read throws.
                if (string.IsNullOrEmpty(installPath))
                {
                    result.State = ResultState.Unknown;
                    ResultValue installValue = new ResultValue(ResultState.Unknown);
                    result.addValue("notInstalled", installValue);
                    message.AppendLine("--ERROR: The product was not found on the system!");
                }


                // The rest runs only if the state is still Ok here. The not-installed branch above
                // sets Unknown, so nothing else runs in that case.
                if (result.State == ResultState.Ok)
                {

                    //get version
                    string version = getVersion(installPath);
                    message.AppendLine("---Version: " + version);


                    ResultValue releaseInfo = new ResultValue();
                    releaseInfo.addValue("vers", version);
                    result.addValue("versionInfo", releaseInfo);

                    message.AppendLine();

                    message.AppendLine("Job Overview");
                    message.AppendLine("-----------------------------------");

                    StringBuilder ignoredJobOverall = new StringBuilder();

                    List<ResultValue> jobs = new List<ResultValue>();

                    List<string> allJobNames = new List<string>();

                    int succCnt = 0;
                    int checkedCount = 0;
                    // getJobs returns an empty list if the status file can't be read, which leads
                    // to the noJobs error below.
                    foreach (Job job in this.getJobs())
                    {

                        // Filled before filtering, so it holds every distinct logged name. After
                        // the loop it is used to report missing and ignored selections.
                        if (!allJobNames.Contains(job.Name))
                        {
                            //adds all jobs found, for validation checks later on
                            allJobNames.Add(job.Name);
                        }

                        //parsing the job selection
                        //if the job mode is postive => only jobs in list are checked for
                        if (selectedJobs.Count > 0)
                        {

                            // Only the exact string positive selects inclusion. Any other jobMode,
                            // empty included, excludes the listed names instead.
                            if (jobMode == "positive")
                            {
                                if (!selectedJobs.Contains(job.Name))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (selectedJobs.Contains(job.Name))
                                {
                                    continue;
                                }
                            }

                        }

                        // Counts job lines that pass the filter, so a name repeated in the log is
                        // counted each time.
                        checkedCount++;

                        bool errAdded = false;

                        ResultValue jobResult = new ResultValue();


                        message.AppendLine("---Check on job " + job.Name);

                        if (job.JobStatus == Status.OK)
                        {
                            message.AppendLine("-----OK: Status is " + job.JobStatus.ToString());
                            jobResult.addValue("jobState", ResultState.Ok);
                        }
                        else
                        {

                            // With ignoreWarnings, a Warning job is downgraded to Info and can
                            // still count as a success. Error and Unknown statuses always fail the
                            // job.
                            if (ignoreWarnings && job.JobStatus == Status.Warning)
                            {
                                message.AppendLine("-----INFO: Status is " + job.JobStatus.ToString());
                                jobResult.addValue("jobState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Unknown;
                                message.AppendLine("-----ERROR: Status is " + job.JobStatus.ToString());
                                jobResult.addValue("jobState", ResultState.Unknown);
                                errAdded = true;
                            }

                            if (job.JobStatus == Status.Warning)
                            {

                                List<string> warnings = getJobWarnings(job.Id);

                                if (warnings.Count > 0)
                                {

                                    string errMsg = string.Empty;

                                    string[] warningArray = warnings.ToArray();
                                    // Keeps only the last two matching lines of the job log. For
                                    // warnings a, b and c the message becomes b and c on two
                                    // lines. A single warning is used as is, and none adds no
                                    // errorMsg.
                                    if (warnings.Count >= 2)
                                    {
                                        errMsg = warningArray[(warnings.Count - 2)] + Environment.NewLine + warningArray[(warnings.Count - 1)];
                                    }
                                    else
                                    {
                                        errMsg = warningArray[(warnings.Count - 1)];
                                    }

                                    jobResult.addValue("errorMsg", errMsg);
                                }
                            }


                            // Same last-two-lines rule as for warnings, but using the
                            // error-coloured lines of the same LogFile.htm.
                            if (job.JobStatus == Status.Error)
                            {
                                List<string> errors = getJobErrors(job.Id);

                                if (errors.Count > 0)
                                {
                                    
                                    string errMsg = string.Empty;

                                    string[] errorArray = errors.ToArray();
                                    if (errors.Count >= 2)
                                    {
                                        errMsg = errorArray[(errors.Count - 2)] + Environment.NewLine + errorArray[(errors.Count - 1)];
                                    }
                                    else
                                    {
                                        errMsg = errorArray[(errors.Count - 1)];
                                    }

                                    jobResult.addValue("errorMsg", errMsg);
                                }
                            }


                        }

                        jobResult.addValue("jobStateStr", job.JobStatus.ToString());

                        //if -1 is given, no check should be done on the last job execution, eg. monthly job etc.
                        if (maxDaysWithoutABackup != -1)
                        {

                            // Jobs from lines without eight fields arrive here with
                            // DateTime.MinValue as EndTime.
                            if (BackupDate.backupValidForTimeSpan(job.EndTime, maxDaysWithoutABackup))
                            {
                                message.AppendLine("-----OK: Last backup was on " + job.EndTime.ToString());
                                jobResult.addValue("jobDateState", ResultState.Ok);
                            }
                            else
                            {
                                result.State = ResultState.Unknown;
                                message.AppendLine("-----ERROR: Last backup was on " + job.EndTime.ToString());
                                jobResult.addValue("jobDateState", ResultState.Unknown);
                                errAdded = true;
                            }
                        }
                        else
                        {
                            // With -1 the date is still reported, but only as Info, so it never
                            // fails the job.
                            message.AppendLine("-----INFO: Last backup was on " + job.EndTime.ToString());
                            jobResult.addValue("jobDateState", ResultState.Info);
                        }

                        jobResult.addValue("jobDate", job.EndTime.ToString());
                        jobResult.addValue("name", job.Name);

                        // A job succeeds only if neither the status check nor the date check set
                        // errAdded.
                        if (!errAdded)
                        {
                            succCnt++;
                        }

                        jobs.Add(jobResult);

                    }

                    //checks if selectedJobs are actually existing
                    if (checkedCount == 0)
                    {

                        // Either no job lines were read, or the filter removed all of them.
                        result.State = ResultState.Unknown;
                        message.AppendLine("--ERROR: No jobs found! (based on your criteria)");
                        result.addValue("noJobs", new ResultValue(ResultState.Unknown));

                    }
                    else if (jobs.Count > 0)
                    {

                        ResultValue jobOverview = null;
                        // Any failed job turns the overall jobs value Unknown. For example, 3
                        // checked jobs with succCnt 2 give Unknown.
                        if (succCnt != jobs.Count)
                        {
                            result.State = ResultState.Unknown;
                            jobOverview = new ResultValue(ResultState.Unknown);
                        }
                        else
                        {
                            jobOverview = new ResultValue(ResultState.Ok);
                        }


                        jobOverview.addValue("succCnt", succCnt);

                        // Each job result is added under the same key, items, with one call per
                        // job.
                        jobs.ForEach(item =>
                        {
                            jobOverview.addValue("items", item);
                        });


                        result.addValue("jobs", jobOverview);
                    }


                    //perform selection checks
                    if (selectedJobs.Count > 0)
                    {

                        // Compares the number of checked lines with the number of selected names.
                        // Selecting A, B and C when the log holds only A and B gives 2 against 3,
                        // so C is listed as missing below.
                        if (jobMode == "positive" && checkedCount != selectedJobs.Count)
                        {
                            result.State = ResultState.Unknown;
                            message.AppendLine("");
                            message.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            ResultValue selMissValErr = new ResultValue(ResultState.Unknown);
                            result.addValue("missJobHead", selMissValErr);
                            foreach (string job in selectedJobs)
                            {
                                if (!allJobNames.Contains(job))
                                {
                                    ResultValue selMissVal = new ResultValue(ResultState.Unknown);
                                    selMissVal.addValue("name", job);
                                    result.addValue("missJobInfo", selMissVal);
                                    message.AppendLine("-----------Job: " + job);
                                }

                            }
                        }

                        // In both modes, every logged job the filter skipped is reported as an
                        // Info entry. These entries never change the state.
                        foreach (string job in allJobNames)
                        {
                            if (
                                //negative is the reverse of positive .. only jobs NOT listed are checked
                                (!selectedJobs.Contains(job) && jobMode == "positive") ||
                                (selectedJobs.Contains(job) && jobMode != "positive"))
                            {
                                ResultValue ignVal = new ResultValue(ResultState.Info);
                                ignVal.addValue("name", job);
                                result.addValue("ignJobInfo", ignVal);
                                ignoredJobOverall.AppendLine("-----------Job: " + job);
                            }
                        }

                        if (!string.IsNullOrEmpty(ignoredJobOverall.ToString()))
                        {
                            message.AppendLine();
                            message.AppendLine("--Info: jobs that are ignored due to your selection");
                            message.AppendLine(ignoredJobOverall.ToString());
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Values added before the failure stay in place.
                result.State = ResultState.Unknown;
                log4.Error("Iperius Backup exec failure", e);
                ResultValue unknownErrVal = new ResultValue(ResultState.Unknown);
                result.addValue("unknownErr", unknownErrVal);
                message.AppendLine("--An unknown error occured during the execution of our Iperius Backup check");
            }




            // Written only here, so Message holds the full text on the not-installed and exception
            // paths too.
            result.Message = message.ToString();


            return result;
        }


        /// <summary>
        /// Maps job name to status text for the configuration UI. For a name logged twice, the
        /// first line's status wins, because later duplicates are skipped rather than overwritten.
        /// </summary>
        public Dictionary<string, string> getRemoteData()
        {
            Dictionary<string, string> vals = new Dictionary<string, string>();

            foreach (Job job in this.getJobs())
            {
                if (!vals.ContainsKey(job.Name))
                {
                    vals.Add(job.Name, job.JobStatus.ToString());
                }
            }

            return vals;
        }


        /// <summary>
        /// Returns jobs in file order, skipping lines without a pipe. A line whose date or file
        /// count fails to parse throws out of the loop, and the catch then returns only the jobs
        /// read before it.
        /// </summary>
        private List<Job> getJobs()
        {
            List<Job> jobs = new List<Job>();

            try
            {
                string[] lines = FileTools.ReadAllLines(System.IO.Path.Combine(DATA_FOLDER, LAST_LOG_STATUS_FILE));

                foreach (string line in lines)
                {

                    if (line.Contains("|"))
                    {
                        Job job = new Job(line);
                        jobs.Add(job);
                    }
                }



            }
            catch (Exception e)
            {
                log4.Error("Iperius Backup, getJobs", e);
            }


            return jobs;
        }





        /// <summary>
        /// Warning lines are those carrying the purple span in LogFile.htm inside the folder named
        /// by the job's Id. A missing file or a read error gives an empty list.
        /// </summary>
        private List<string> getJobWarnings(string jobID)
        {
            List<string> warnings = new List<string>();


            try
            {

                string jobFolderPath = Path.Combine(DATA_FOLDER, jobID + "\\LogFile.htm");

                if (File.Exists(jobFolderPath))
                {
                    string[] lines = FileTools.ReadAllLines(jobFolderPath);

                    foreach (string line in lines)
                    {



                        if (line.Contains("<span style=\"color:purple\">"))
                        {
                            string cleanline = stripHTML(line);

                            warnings.Add(cleanline);

                        }
                    }

                }


            }
            catch (Exception e)
            {
                log4.Debug("Iperius Backup, warnings", e);
            }

            return warnings;
        }

        /// <summary>
        /// Mirrors getJobWarnings, but matches the #F00000 span used for errors.
        /// </summary>
        private List<string> getJobErrors(string jobID)
        {
            List<string> errors = new List<string>();


            try
            {

                string jobFolderPath = Path.Combine(DATA_FOLDER, jobID + "\\LogFile.htm");

                if (File.Exists(jobFolderPath))
                {
                    string[] lines = FileTools.ReadAllLines(jobFolderPath);

                    foreach (string line in lines)
                    {

                        if (line.Contains("<span style=\"color:#F00000\">"))
                        {
                            string cleanline = stripHTML(line);


                            errors.Add(cleanline);

                        }
                    }

                }


            }
            catch (Exception e)
            {
                log4.Debug("Iperius Backup, warnings", e);
            }

            return errors;
        }


        /// <summary>
        /// Removes each tag with a non-greedy match, so &lt;span style=...&gt;Disk
        /// full&lt;/span&gt; becomes Disk full. HTML entities are left as they are.
        /// </summary>
        private string stripHTML(string input)
        {
            return Regex.Replace(input, "<.*?>", string.Empty);
        }


        public static string getVersion(string installPath)
        {

            string version = "0.0.0.0";

            try
            {
                if (File.Exists(installPath))
                {
                    version = FileVersionInfo.GetVersionInfo(installPath).FileVersion;
                }
                else
                {
                    log4.Debug("File: " + installPath + " not found!");
                }
            }
            catch (Exception e)
            {
                log4.Debug("Iperius version number", e);
            }

            return version;

        }

        /// <summary>
        /// Reads ExePath under SOFTWARE\Iperius Backup in the 64-bit view of HKLM. If the key is
        /// absent, OpenSubKey returns null and the chained call throws, so the catch leaves path
        /// empty. A missing value gives the empty default.
        /// </summary>
        static string getInstallPath()
        {

            string path = string.Empty;

            try
            {

                //note: this fetches all 64bit programs on a 64bit windows, and this program is 64bit and thus fetches all locations of 64bit
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    path = key.OpenSubKey(REG_PATH).GetValue("ExePath", string.Empty).ToString();

                }


            }
            catch (Exception e)
            {
                log4.Debug("Iperius Backup registry access", e);
            }

            return path;

        }


        /// <summary>
        /// True when the registry lookup yields a non-empty path. The path is not checked to exist
        /// on disk.
        /// </summary>
        public bool isInstalled()
        {
            bool isInstalled = false;

            if (!string.IsNullOrEmpty(getInstallPath()))
            {
                isInstalled = true;
            }

            return isInstalled;
        }

    }


}
