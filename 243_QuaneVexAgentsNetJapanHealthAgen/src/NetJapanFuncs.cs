/*
 * Builds health reports for three backup installations by filling a caller-supplied Result with a
 * state, structured values and a multi-line text message. Each public check first calls
 * getInstallationInfo, which finds the installation and can store the command-line tool path in
 * the detectedCLIPath field. getProductInfo and getBackupJobs then run that tool through
 * getOutputFromAIP and parse its JSON, so the install lookup with setCLIPath true must come before
 * them. The checks rate license days, required Windows services and scheduled jobs, and any
 * failure sets the Result to error, which nothing here sets back. When getNetJapanHealth has no
 * tool path it rates Application event-log entries instead, with formatErrorMsg turning codes in
 * their text into words; convertExitCodeToStatusMessage does the same for job exit codes.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Client.MAB.NetJapan;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.NetJapanHealthAgent
{
    /// <summary>
    /// One field of state, the tool path found by getInstallationInfo, ties the install lookup to
    /// the CLI queries that follow it. The lookup and the queries must therefore run on the same
    /// instance. A new instance starts with an empty path, and each public check begins with its
    /// own install lookup before it queries the tool.
    /// </summary>
    public class NetJapanFuncs

    {
        /// <summary>
        /// Event source read by getNetJapanHealth when no tool path is known. Both the 24-hour
        /// query that rates backups and the 30-day query that finds the last backup time use it.
        /// </summary>
        const string EVENT_SOURCE = "Aip";

        /// <summary>
        /// Full path of the command-line tool, empty until getInstallationInfo runs with setCLIPath
        /// true and finds one. getOutputFromAIP starts this file, and getNetJapanHealth picks
        /// between the CLI job check and the event-log check by whether it is empty. A later lookup
        /// that finds no tool does not clear it, so an earlier value stays in place on a reused
        /// instance.
        /// </summary>
        private string detectedCLIPath = string.Empty;

        /// <summary>
        /// The logger is keyed on the NetJapanHealthAgent type, not on this class, so entries from
        /// here appear under that agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NetJapanHealthAgent));

        /// <summary>
        /// Rates the installation reached through the ICService service: install state, license
        /// days, the ICService and ICNotify services and the scheduled jobs, writing text to msg
        /// and values to result. All work after the install check runs only while result.State is
        /// ok, so a Result passed in with another state gets just the header back. A negative
        /// maxDaysWithoutABackup turns the age limit into information only. jobMode "positive"
        /// rates only the listed jobs; any other value rates all but the listed ones.
        /// </summary>
        public Result getNetJapanImageCenterLEHealth(double maxDaysWithoutABackup, int maxDaysLeftBeforeLicExpires, string selectedBackupsRAW, string jobMode, Result result)
        {
            StringBuilder msg = new StringBuilder();

            msg.AppendLine("NetJapan ImageCenter LE Overview");
            msg.AppendLine("----------------------------------------------------");

            // An empty list means no selection, so every reported job is rated and no missing or
            // ignored report is made.
            List<string> selectedBackupsAsList = new List<string>();

            try
            {

                // If the parser throws, the catch below records unknownInitErr and the install
                // lookup never runs. The lookup with setCLIPath true stores the tool path found
                // next to the ICService binary. getProductInfo and getBackupJobs below start that
                // path, so this order must be kept.
                selectedBackupsAsList = OCCRemoteListParser.parseRemoteList(selectedBackupsRAW);

                //Check Product
                if (!this.getInstallationInfo("imageCenterLE", true).Installed)
                {

                    msg.AppendLine("--No product found!");
                    // Setting error here skips the whole product, service and job analysis,
                    // because that block runs only when the state is ok.
                    result.State = ResultState.error;
                    result.addValue("notInstalled", new ResultValue(ResultState.error));

                }

            }
            catch (Exception initEx)
            {
                // Any throw from the parser or the install lookup ends here. Because it sets
                // error, the analysis below is skipped and result.Message holds only the header
                // and this line.
                log4.Error("NetJapan imageCenter LE, init", initEx);
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
                result.State = ResultState.error;
                msg.AppendLine("--Unknown error occured during the initialisation of our NetJapan ImageCenter LE check");
            }

            //Starting product & job analysis

            if (result.State == ResultState.ok)
            {
                // The outer try turns any exception other than CLIException into unknownErr and
                // stops the remaining sections. A CLIException from the product or job query is
                // handled locally, so the sections after it still run.
                try
                {

                    NetJapanProduct productInfo = null;

                    //Product Info & License
                    try
                    {
                        // The value starts as information; the licState entry inside it carries
                        // the actual verdict for the license.
                        ResultValue productOVVal = new ResultValue(ResultState.information);
                        // A JSON parse failure arrives as CLIException and is reported below. A
                        // null return makes the next line throw NullReferenceException, and only
                        // the outer catch handles that type.
                        productInfo = getProductInfo();
                        string productName = productInfo.ProductName;
                        msg.AppendLine("--Product: " + productInfo.ProductName);
                        msg.AppendLine("--Version: " + productInfo.Version);
                        // A time_limit of zero or below is reported as an unlimited license.
                        // Example: with maxDaysLeftBeforeLicExpires 45, 30 days left gives error,
                        // 60 gives ok and 0 gives unlimited.
                        if (productInfo.RemainingLicenseInDays > 0)
                        {
                            // The test is strictly less-than, so with a threshold of 30 a license
                            // with exactly 30 days left is still ok.
                            if (productInfo.RemainingLicenseInDays < maxDaysLeftBeforeLicExpires)
                            {
                                result.State = ResultState.error;
                                productOVVal.addValue("licState", ResultState.error);
                                msg.AppendLine("--ERROR: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                            }
                            else
                            {
                                productOVVal.addValue("licState", ResultState.ok);
                                msg.AppendLine("--OK: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                            }

                            // licDays is stored as a number here but as the string unlimited in
                            // the other branch, so readers of this value must accept both types.
                            productOVVal.addValue("licDays", productInfo.RemainingLicenseInDays);

                        }
                        else
                        {
                            productOVVal.addValue("licState", ResultState.ok);
                            msg.AppendLine("--OK: License is not limited.");
                            productOVVal.addValue("licDays", "unlimited");
                        }


                        productOVVal.addValue("name", productName);
                        productOVVal.addValue("version", productInfo.Version);
                        // serial is written as an empty string on every path that reaches here.
                        productOVVal.addValue("serial", "");

                        // productInfo is added only when the query succeeded. On a CLIException
                        // the Result gets cliProdErr instead and no productInfo entry.
                        result.addValue("productInfo", productOVVal);

                    }
                    catch (CLIException cliExProd)
                    {
                        // The tool output carried by the exception goes into both the structured
                        // value and the text, so the raw output can be seen in either form.
                        ResultValue cliProdExVal = new ResultValue(ResultState.error);


                        // Only the state and text change here; the service and job sections below
                        // still run after this failure.
                        result.State = ResultState.error;
                        cliProdExVal.addValue("msg", cliExProd.CliMessage);
                        result.addValue("cliProdErr", cliProdExVal);


                        msg.AppendLine("--ERROR: We could not execute the CLI for product info!");
                        msg.AppendLine("-------Output from CLI: " + cliExProd.CliMessage);

                    }

                    //Services Info
                    msg.AppendLine();
                    msg.AppendLine("Service Overview");
                    msg.AppendLine("----------------------------------------------------");
                    // getAutomaticServices receives both service names and false, and the list it
                    // returns drives the rating. An empty list gives startCnt 0 and an ok service
                    // summary, since 0 equals 0 in the comparison below.
                    List<ServiceController> aipServices = Services.getAutomaticServices(new List<string>() { "ICService", "ICNotify" }, false);

                    List<ResultValue> svcOVList = new List<ResultValue>();
                    int svcStartedCnt = 0;
                    foreach (ServiceController ctrl in aipServices)
                    {
                        ResultValue svcSub = null;
                        // Any state other than Running counts as a failure, including
                        // StartPending, StopPending and Paused.
                        if (ctrl.Status != ServiceControllerStatus.Running)
                        {
                            msg.AppendLine("---ERROR: " + ctrl.DisplayName + " has a bad state: " + ctrl.Status.ToString());
                            result.State = ResultState.error;
                            svcSub = new ResultValue(ResultState.error);
                        }
                        else
                        {
                            msg.AppendLine("---OK: " + ctrl.DisplayName + " is running");
                            svcSub = new ResultValue(ResultState.ok);
                            // Counts only running services; after the loop it is compared with the
                            // number of services rated.
                            svcStartedCnt++;
                        }
                        svcSub.addValue("svcName", ctrl.ServiceName);
                        svcSub.addValue("dispName", ctrl.DisplayName);
                        svcSub.addValue("svcState", ctrl.Status.ToString());
                        svcOVList.Add(svcSub);

                    }

                    ResultValue svcOVVal = null;
                    // The summary is ok only when every returned service was running. Example: two
                    // services with one running gives startCnt 1 against 2 and an error summary.
                    if (svcStartedCnt != svcOVList.Count)
                    {
                        result.State = ResultState.error;
                        svcOVVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.ok);
                    }

                    svcOVVal.addValue("startCnt", svcStartedCnt);
                    // Each per-service value is added under the same items key, one call per
                    // service, in the order of the returned list.
                    svcOVList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);

                    //ActiveImage Info
                    msg.AppendLine();
                    msg.AppendLine("Backup Overview");
                    msg.AppendLine("------------------------------------");
                    List<BackupJob> jobs = null;
                    try
                    {
                        // getBackupJobs throws CLIException for any unreadable output, and the
                        // catch at the end of this try reports it as cliBkupErr. An empty tool
                        // output gives an empty list and the noBkupFound error below.
                        jobs = getBackupJobs();
                        int jobsCnt = 0;
                        // Distinct names of every job the tool reported, selected or not; after
                        // the loop they are used to find missing and ignored jobs.
                        List<string> availableJobNames = new List<string>();
                        List<ResultValue> jobOVList = new List<ResultValue>();
                        int jobSuccessCnt = 0;
                        foreach (BackupJob job in jobs)
                        {


                            // The name is recorded before the selection filter so that jobs the
                            // filter skips can still be listed as ignored.
                            if (!availableJobNames.Contains(job.Name))
                            {
                                availableJobNames.Add(job.Name);
                            }

                            // Selection filter. In positive mode only listed names pass; in any
                            // other mode listed names are dropped. Example: jobs A, B and C with
                            // list [B]: positive rates only B, other modes rate A and C.
                            if (selectedBackupsAsList.Count > 0)
                            {
                                if (jobMode == "positive")
                                {
                                    if (!selectedBackupsAsList.Contains(job.Name))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (selectedBackupsAsList.Contains(job.Name))
                                    {
                                        continue;
                                    }
                                }

                            }


                            // customError collects the three per-job checks; the job counts as a
                            // success only if none of them fails.
                            bool customError = false;
                            // Counts every job that passed the filter, duplicate names included.
                            // In positive mode this count is compared with the length of the
                            // selection list.
                            jobsCnt++;



                            // The per-job value starts as information; its enableState, jobState
                            // and lastRunTimeState entries carry the verdicts.
                            ResultValue jobOVVal = new ResultValue(ResultState.information);
                            msg.AppendLine("--Name: " + job.Name);
                            jobOVVal.addValue("name", job.Name);

                            //checkForBackupState
                            if (!job.IsEnabled)
                            {
                                result.State = ResultState.error;
                                jobOVVal.addValue("enableState", ResultState.error);
                                msg.AppendLine("--ERROR: is not enabled!");
                                customError = true;
                            }
                            else
                            {
                                jobOVVal.addValue("enableState", ResultState.ok);
                                msg.AppendLine("--OK: is enabled!");
                                // isEnabled is written only for enabled jobs; a disabled job
                                // carries just enableState error.
                                jobOVVal.addValue("isEnabled", 1);
                            }

                            // getBackupJobs sets LastResult to OK only for exit code 0.
                            // LastStatusMessage is the text that convertExitCodeToStatusMessage
                            // gives for that code.
                            if (job.LastResult != BackupState.OK)
                            {
                                result.State = ResultState.error;
                                jobOVVal.addValue("jobState", ResultState.error);
                                msg.AppendLine("--ERROR: Job status is " + job.LastResult.ToString());
                                customError = true;
                                msg.AppendLine("-----Message: " + job.LastStatusMessage);
                                jobOVVal.addValue("errMsg", job.LastStatusMessage);
                            }
                            else
                            {
                                jobOVVal.addValue("jobState", ResultState.ok);
                                msg.AppendLine("--OK: Job status is " + job.LastResult.ToString());
                            }

                            // jobStateStr holds the enum name, whatever the verdict.
                            jobOVVal.addValue("jobStateStr", job.LastResult.ToString());

                            //checkForLastRunTime
                            double lastBackupInDays = Math.Round((DateTime.Now - job.LastRunTime).TotalDays, 1);
                            // lastBackupInDays is the age in days rounded to one decimal. Example:
                            // a run 2.46 days ago gives 2.5, which with maxDaysWithoutABackup 2.5
                            // is not greater and stays ok; 2.56 days gives 2.6 and an error.
                            log4.Debug("lastBkupInDays: " + lastBackupInDays.ToString());
                            // A negative maxDaysWithoutABackup disables the age limit. The run
                            // time is then reported as information and does not set customError.
                            if (maxDaysWithoutABackup >= 0)
                            {
                                if (lastBackupInDays > maxDaysWithoutABackup)
                                {
                                    customError = true;
                                    result.State = ResultState.error;
                                    jobOVVal.addValue("lastRunTimeState", ResultState.error);
                                    msg.AppendLine("--ERROR: Last backup is from " + job.LastRunTime.ToString());
                                }
                                else
                                {
                                    jobOVVal.addValue("lastRunTimeState", ResultState.ok);
                                    msg.AppendLine("--OK: Last backup is from " + job.LastRunTime.ToString());
                                }
                            }
                            else
                            {
                                jobOVVal.addValue("lastRunTimeState", ResultState.information);
                                msg.AppendLine("--Information: Last backup is from " + job.LastRunTime.ToString());

                            }

                            // jobSuccessCnt ends equal to the number of rated jobs only when every
                            // rated job passed all three checks.
                            if (!customError)
                            {
                                jobSuccessCnt++;
                            }

                            // LastRunTime is written with the default DateTime format of the
                            // current culture, and its age in days is added next to it.
                            jobOVVal.addValue("lastRunTime", job.LastRunTime.ToString());
                            jobOVVal.addValue("lastRunTimeInDays", lastBackupInDays);
                            jobOVList.Add(jobOVVal);

                        }

                        // Covers both an empty job list and a selection that filtered out every
                        // job. In either case no jobInfo value is added.
                        if (jobs.Count == 0 || jobsCnt == 0)
                        {
                            result.State = ResultState.error;
                            result.addValue("noBkupFound", new ResultValue(ResultState.error));
                            msg.AppendLine("--ERROR: No (active) backup jobs found!!");
                        }
                        else
                        {
                            ResultValue jobOVVal = null;
                            // jobOVList holds one entry per rated job, so this compares passes
                            // with jobs rated. Example: three rated jobs with one disabled gives
                            // succCnt 2 and an error summary.
                            if (jobSuccessCnt != jobOVList.Count)
                            {
                                result.State = ResultState.error;
                                jobOVVal = new ResultValue(ResultState.error);
                            }
                            else
                            {
                                jobOVVal = new ResultValue(ResultState.ok);
                            }

                            // The summary holds the success count followed by one items entry per
                            // rated job, all under the same key.
                            jobOVVal.addValue("succCnt", jobSuccessCnt);
                            jobOVList.ForEach(item =>
                            {
                                jobOVVal.addValue("items", item);
                            });

                            result.addValue("jobInfo", jobOVVal);
                        }

                        // The selection report runs only when a selection was given.
                        if (selectedBackupsAsList.Count > 0)
                        {

                            // Only positive mode checks for missing jobs. Example: list [A, X]
                            // with only A reported rates one job, so 1 differs from 2, the state
                            // becomes error and X is listed below.
                            if (jobMode == "positive" && jobsCnt != selectedBackupsAsList.Count)
                            {
                                result.State = ResultState.error;
                                msg.AppendLine("");
                                msg.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                                foreach (string selectjobName in selectedBackupsAsList)
                                {
                                    // A name counts as missing only when no reported job has it.
                                    // If the counts differ for another reason, such as two jobs
                                    // both named A, the state is still error but no name is
                                    // listed.
                                    if (!availableJobNames.Contains(selectjobName))
                                    {
                                        msg.AppendLine("-----------Job: " + selectjobName);
                                        ResultValue missJobInfo = new ResultValue(ResultState.error);
                                        missJobInfo.addValue("name", selectjobName);
                                        // missJobInfo is added once per missing name, always under
                                        // the same key.
                                        result.addValue("missJobInfo", missJobInfo);
                                    }
                                }
                            }
                            // Collects jobs the filter left out. The condition below is the loop's
                            // filter with the result reversed, so each name listed is one the loop
                            // skipped.
                            StringBuilder ignJobs = new StringBuilder();
                            foreach (string iJob in availableJobNames)
                            {
                                if ((!selectedBackupsAsList.Contains(iJob) && jobMode == "positive") || (selectedBackupsAsList.Contains(iJob) && jobMode != "positive"))
                                {
                                    ignJobs.AppendLine("-----------Job: " + iJob);
                                    // Each ignored job gets its own ignJobInfo entry: an
                                    // error-state value holding the job's name.
                                    ResultValue ignnJobInfo = new ResultValue(ResultState.error);
                                    ignnJobInfo.addValue("name", iJob);
                                    result.addValue("ignJobInfo", ignnJobInfo);
                                }
                            }

                            try
                            {
                                // The ignored block, with its heading, is appended only when at
                                // least one job was skipped.
                                if (!string.IsNullOrEmpty(ignJobs.ToString()))
                                {
                                    msg.AppendLine();
                                    msg.AppendLine("--Info: jobs that are ignored due to your selection");
                                    msg.AppendLine(ignJobs.ToString());
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                    catch (CLIException cliExBkup)
                    {
                        // Reached when getBackupJobs throws, before any job was rated. The product
                        // and service values already added stay in the Result.
                        ResultValue cliBkupExVal = new ResultValue(ResultState.error);


                        result.State = ResultState.error;
                        msg.AppendLine("--ERROR: We could not execute the CLI for backup info!");
                        msg.AppendLine("-------Output from CLI: " + cliExBkup.CliMessage);
                        cliBkupExVal.addValue("msg", cliExBkup.CliMessage);
                        result.addValue("cliBkupErr", cliBkupExVal);


                    }






                }
                catch (Exception err)
                {
                    // Catches anything not handled above, such as a throw from the service query
                    // or a null product. Sections added before the throw stay in result, and the
                    // text ends with this line.
                    log4.Error("NetJapan ImageCenter LE, backup info", err);
                    result.addValue("unknownErr", new ResultValue(ResultState.error));
                    result.State = ResultState.error;
                    msg.AppendLine("--Unknown error occured during the execution of our NetJapan check");
                }
            }

            // The message is written on every path, so the caller always gets the text gathered up
            // to the point of any failure.
            result.Message = msg.ToString();

            return result;
        }

        /// <summary>
        /// Same flow as getNetJapanImageCenterLEHealth, with three differences. The install lookup
        /// reads the SbyAipService service. The service check watches a single service name and
        /// passes true to getAutomaticServices. The text headers differ. The license, job, age and
        /// selection rules are the same, and so are the keys written into result.
        /// </summary>
        public Result getNetJapanvStandbyHealth(double maxDaysWithoutABackup, int maxDaysLeftBeforeLicExpires, string selectedBackupsRAW, string jobMode, Result result)
        {
            StringBuilder msg = new StringBuilder();

            msg.AppendLine("NetJapan vStandby Overview");
            msg.AppendLine("----------------------------------------------------");

            // Empty means no selection, so every job the tool reports is rated.
            List<string> selectedBackupsAsList = new List<string>();

            try
            {

                // The install lookup with setCLIPath true stores the tool path found next to the
                // SbyAipService binary. The getProductInfo and getBackupJobs calls below depend on
                // that path.
                selectedBackupsAsList = OCCRemoteListParser.parseRemoteList(selectedBackupsRAW);

                //Check Product
                if (!this.getInstallationInfo("vStandby", true).Installed)
                {

                    msg.AppendLine("--No product found!");
                    // An uninstalled product leaves the state at error, so the analysis block
                    // below does not run and only this line follows the header.
                    result.State = ResultState.error;
                    result.addValue("notInstalled", new ResultValue(ResultState.error));

                }

            }
            catch (Exception initEx)
            {
                // A throw from the selection parser or the install lookup ends here with
                // unknownInitErr and an error state.
                log4.Error("NetJapan vStandby, init", initEx);
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
                result.State = ResultState.error;
                msg.AppendLine("--Unknown error occured during the initialisation of our NetJapan vStandby check");
            }

            //Starting product & job analysis

            if (result.State == ResultState.ok)
            {
                // A CLIException from either CLI query is handled inside. Any other exception ends
                // the whole analysis through the catch at the bottom.
                try
                {

                    NetJapanProduct productInfo = null;

                    //Product Info & License
                    try
                    {
                        ResultValue productOVVal = new ResultValue(ResultState.information);
                        // Returns null when the tool prints nothing. The property read on the next
                        // line then throws, and only the outer catch handles that.
                        productInfo = getProductInfo();
                        string productName = productInfo.ProductName;
                        msg.AppendLine("--Product: " + productInfo.ProductName);
                        msg.AppendLine("--Version: " + productInfo.Version);
                        // A positive day count is compared with the threshold; zero or below means
                        // no limit. Example: with threshold 14, 10 days left gives error and 20
                        // gives ok.
                        if (productInfo.RemainingLicenseInDays > 0)
                        {
                            if (productInfo.RemainingLicenseInDays < maxDaysLeftBeforeLicExpires)
                            {
                                result.State = ResultState.error;
                                productOVVal.addValue("licState", ResultState.error);
                                msg.AppendLine("--ERROR: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                            }
                            else
                            {
                                productOVVal.addValue("licState", ResultState.ok);
                                msg.AppendLine("--OK: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                            }

                            productOVVal.addValue("licDays", productInfo.RemainingLicenseInDays);

                        }
                        else
                        {
                            productOVVal.addValue("licState", ResultState.ok);
                            msg.AppendLine("--OK: License is not limited.");
                            // licDays holds the string unlimited here and an int in the other
                            // branch.
                            productOVVal.addValue("licDays", "unlimited");

                        }

                        productOVVal.addValue("name", productName);
                        productOVVal.addValue("version", productInfo.Version);
                        productOVVal.addValue("serial", "");
                        // The productInfo value is added only on success; a CLI failure records
                        // cliProdErr instead.
                        result.addValue("productInfo", productOVVal);

                    }
                    catch (CLIException cliExProd)
                    {
                        ResultValue cliProdExVal = new ResultValue(ResultState.error);


                        // The service and job sections still run after this failure, since only
                        // the state, a value and the text change.
                        result.State = ResultState.error;
                        cliProdExVal.addValue("msg", cliExProd.CliMessage);
                        result.addValue("cliProdErr", cliProdExVal);


                        msg.AppendLine("--ERROR: We could not execute the CLI for product info!");
                        msg.AppendLine("-------Output from CLI: " + cliExProd.CliMessage);

                    }

                    //Services Info
                    msg.AppendLine();
                    msg.AppendLine("Service Overview");
                    msg.AppendLine("----------------------------------------------------");
                    // One service name is passed with true. The returned list decides the service
                    // summary, and an empty list counts as all running.
                    List<ServiceController> aipServices = Services.getAutomaticServices(new List<string>() { "vStandby AIP" }, true);

                    List<ResultValue> svcOVList = new List<ResultValue>();
                    int svcStartedCnt = 0;
                    foreach (ServiceController ctrl in aipServices)
                    {
                        ResultValue svcSub = null;
                        // Anything but Running is an error, and the state is written as the enum
                        // name in both the text and svcState.
                        if (ctrl.Status != ServiceControllerStatus.Running)
                        {
                            msg.AppendLine("---ERROR: " + ctrl.DisplayName + " has a bad state: " + ctrl.Status.ToString());
                            result.State = ResultState.error;
                            svcSub = new ResultValue(ResultState.error);
                        }
                        else
                        {
                            msg.AppendLine("---OK: " + ctrl.DisplayName + " is running");
                            svcSub = new ResultValue(ResultState.ok);
                            svcStartedCnt++;
                        }
                        svcSub.addValue("svcName", ctrl.ServiceName);
                        svcSub.addValue("dispName", ctrl.DisplayName);
                        svcSub.addValue("svcState", ctrl.Status.ToString());
                        svcOVList.Add(svcSub);

                    }

                    ResultValue svcOVVal = null;
                    // The summary is error unless every returned service counted as running.
                    // Example: one service, stopped, gives startCnt 0 against 1.
                    if (svcStartedCnt != svcOVList.Count)
                    {
                        result.State = ResultState.error;
                        svcOVVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.ok);
                    }

                    svcOVVal.addValue("startCnt", svcStartedCnt);
                    // Each service entry is added under the items key, one call per service.
                    svcOVList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);

                    //ActiveImage Info
                    msg.AppendLine();
                    msg.AppendLine("Backup Overview");
                    msg.AppendLine("------------------------------------");
                    List<BackupJob> jobs = null;
                    try
                    {
                        // getBackupJobs runs the tool with the schedules query. A CLIException
                        // from it is reported at the end of this try.
                        jobs = getBackupJobs();
                        int jobsCnt = 0;
                        List<string> availableJobNames = new List<string>();
                        List<ResultValue> jobOVList = new List<ResultValue>();
                        int jobSuccessCnt = 0;
                        foreach (BackupJob job in jobs)
                        {

                            // Every reported name is kept before filtering, for the missing and
                            // ignored reports after the loop.
                            if (!availableJobNames.Contains(job.Name))
                            {
                                availableJobNames.Add(job.Name);
                            }

                            // In positive mode a job must be on the list; in any other mode it
                            // must not be. An empty list skips the filter entirely.
                            if (selectedBackupsAsList.Count > 0)
                            {
                                if (jobMode == "positive")
                                {
                                    if (!selectedBackupsAsList.Contains(job.Name))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (selectedBackupsAsList.Contains(job.Name))
                                    {
                                        continue;
                                    }
                                }

                            }


                            // Set by any failing check; a job with none counts toward
                            // jobSuccessCnt.
                            bool customError = false;
                            // Counts rated jobs only; skipped ones were already passed over by
                            // continue.
                            jobsCnt++;



                            ResultValue jobOVVal = new ResultValue(ResultState.information);
                            msg.AppendLine("--Name: " + job.Name);
                            jobOVVal.addValue("name", job.Name);

                            //checkForBackupState
                            if (!job.IsEnabled)
                            {
                                // A disabled job is an error for the whole Result, even when its
                                // last run succeeded.
                                result.State = ResultState.error;
                                jobOVVal.addValue("enableState", ResultState.error);
                                msg.AppendLine("--ERROR: is not enabled!");
                                customError = true;
                            }
                            else
                            {
                                jobOVVal.addValue("enableState", ResultState.ok);
                                msg.AppendLine("--OK: is enabled!");
                                jobOVVal.addValue("isEnabled", 1);
                            }

                            // Any nonzero exit code in the schedule makes LastResult Failed, and
                            // the message printed with it comes from the exit-code table.
                            if (job.LastResult != BackupState.OK)
                            {
                                result.State = ResultState.error;
                                jobOVVal.addValue("jobState", ResultState.error);
                                msg.AppendLine("--ERROR: Job status is " + job.LastResult.ToString());
                                customError = true;
                                msg.AppendLine("-----Message: " + job.LastStatusMessage);
                                jobOVVal.addValue("errMsg", job.LastStatusMessage);
                            }
                            else
                            {
                                jobOVVal.addValue("jobState", ResultState.ok);
                                msg.AppendLine("--OK: Job status is " + job.LastResult.ToString());
                            }

                            jobOVVal.addValue("jobStateStr", job.LastResult.ToString());

                            //checkForLastRunTime
                            double lastBackupInDays = Math.Round((DateTime.Now - job.LastRunTime).TotalDays, 1);
                            // The age is rounded to one decimal before the comparison below, so
                            // the limit applies to the rounded value.
                            log4.Debug("lastBkupInDays: " + lastBackupInDays.ToString());

                            // A negative limit only reports the age. Example: with limit 1, a run
                            // 1.04 days ago rounds to 1.0, which is not greater than 1, so it is
                            // ok.
                            if (maxDaysWithoutABackup >= 0)
                            {
                                if (lastBackupInDays > maxDaysWithoutABackup)
                                {
                                    result.State = ResultState.error;
                                    jobOVVal.addValue("lastRunTimeState", ResultState.error);
                                    msg.AppendLine("--ERROR: Last backup is from " + job.LastRunTime.ToString());
                                    customError = true;
                                }
                                else
                                {
                                    jobOVVal.addValue("lastRunTimeState", ResultState.ok);
                                    msg.AppendLine("--OK: Last backup is from " + job.LastRunTime.ToString());
                                }
                            }
                            else
                            {
                                jobOVVal.addValue("lastRunTimeState", ResultState.information);
                                msg.AppendLine("--Information: Last backup is from " + job.LastRunTime.ToString());
                            }


                            // Counts the job as a success only if enable, result and age checks
                            // all passed.
                            if (!customError)
                            {
                                jobSuccessCnt++;
                            }

                            jobOVVal.addValue("lastRunTime", job.LastRunTime.ToString());
                            jobOVVal.addValue("lastRunTimeInDays", lastBackupInDays);
                            // Each rated job adds exactly one entry, which the summary check below
                            // depends on.
                            jobOVList.Add(jobOVVal);

                        }

                        // No jobs at all, or none left after filtering, is an error and adds
                        // noBkupFound instead of jobInfo.
                        if (jobs.Count == 0 || jobsCnt == 0)
                        {
                            result.State = ResultState.error;
                            result.addValue("noBkupFound", new ResultValue(ResultState.error));
                            msg.AppendLine("--ERROR: No (active) backup jobs found!!");
                        }
                        else
                        {
                            ResultValue jobOVVal = null;
                            // Equal counts mean every rated job passed its enable, result and age
                            // checks.
                            if (jobSuccessCnt != jobOVList.Count)
                            {
                                result.State = ResultState.error;
                                jobOVVal = new ResultValue(ResultState.error);
                            }
                            else
                            {
                                jobOVVal = new ResultValue(ResultState.ok);
                            }

                            jobOVVal.addValue("succCnt", jobSuccessCnt);
                            jobOVList.ForEach(item =>
                            {
                                jobOVVal.addValue("items", item);
                            });

                            result.addValue("jobInfo", jobOVVal);
                        }

                        if (selectedBackupsAsList.Count > 0)
                        {

                            // Example: selection [A, B] in positive mode with only A reported
                            // rates one job, so 1 differs from 2 and B is listed as missing.
                            if (jobMode == "positive" && jobsCnt != selectedBackupsAsList.Count)
                            {
                                result.State = ResultState.error;
                                msg.AppendLine("");
                                msg.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                                foreach (string selectjobName in selectedBackupsAsList)
                                {
                                    // Only names absent from the reported jobs are listed; names
                                    // present but counted differently are not.
                                    if (!availableJobNames.Contains(selectjobName))
                                    {
                                        msg.AppendLine("-----------Job: " + selectjobName);
                                        ResultValue missJobInfo = new ResultValue(ResultState.error);
                                        missJobInfo.addValue("name", selectjobName);
                                        result.addValue("missJobInfo", missJobInfo);
                                    }
                                }
                            }
                            StringBuilder ignJobs = new StringBuilder();
                            foreach (string iJob in availableJobNames)
                            {
                                // The reverse of the loop filter: a job counts as ignored exactly
                                // when the loop skipped it.
                                if ((!selectedBackupsAsList.Contains(iJob) && jobMode == "positive") || (selectedBackupsAsList.Contains(iJob) && jobMode != "positive"))
                                {
                                    ignJobs.AppendLine("-----------Job: " + iJob);
                                    ResultValue ignnJobInfo = new ResultValue(ResultState.error);
                                    ignnJobInfo.addValue("name", iJob);
                                    result.addValue("ignJobInfo", ignnJobInfo);
                                }
                            }

                            try
                            {
                                // The ignored block is added only when the builder holds at least
                                // one line.
                                if (!string.IsNullOrEmpty(ignJobs.ToString()))
                                {
                                    msg.AppendLine();
                                    msg.AppendLine("--Info: jobs that are ignored due to your selection");
                                    msg.AppendLine(ignJobs.ToString());
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                    catch (CLIException cliExBkup)
                    {
                        // Reached when the job query fails. The product and service parts stay in
                        // the Result, and the CLI output is kept in cliBkupErr.
                        ResultValue cliBkupExVal = new ResultValue(ResultState.error);


                        result.State = ResultState.error;
                        msg.AppendLine("--ERROR: We could not execute the CLI for backup info!");
                        msg.AppendLine("-------Output from CLI: " + cliExBkup.CliMessage);
                        cliBkupExVal.addValue("msg", cliExBkup.CliMessage);
                        result.addValue("cliBkupErr", cliBkupExVal);


                    }


                }
                catch (Exception err)
                {
                    // Any exception other than CLIException ends the analysis here. What was added
                    // before it stays, and unknownErr marks the Result.
                    log4.Error("NetJapan vStandby, backup info", err);
                    result.addValue("unknownErr", new ResultValue(ResultState.error));
                    result.State = ResultState.error;
                    msg.AppendLine("--Unknown error occured during the execution of our NetJapan check");
                }
            }

            // The text is always written back, whatever path was taken.
            result.Message = msg.ToString();

            return result;
        }

        /// <summary>
        /// Rates the installation found through the installed-programs list or the AipService
        /// registry entry. When getInstallationInfo leaves a tool path, license and scheduled jobs
        /// come from the CLI as in the other two checks, with BackupDate.backupValidForTimeSpan
        /// deciding job age. Without a tool path, backup outcomes come from Application event-log
        /// entries of the last 24 hours. OnlyMainStateRelevant is set false or true according to
        /// which path applies, and the analysis runs only while result.State is ok.
        /// </summary>
        public Result getNetJapanHealth(double maxDaysWithoutABackup, int maxDaysLeftBeforeLicExpires, string selectedBackupsRAW, string jobMode, Result result)
        {
            StringBuilder msg = new StringBuilder();

            msg.AppendLine("NetJapan ActiveImage Overview");
            msg.AppendLine("----------------------------------------------------");

            List<string> selectedBackupsAsList = new List<string>();

            // Stays null if the lookup throws. The state test below then keeps it from being read,
            // because the catch sets error.
            InstallInfo aipInstallInfo = null;
            //Check AIP
            try
            {

                // A throw from the selection parser skips the install lookup and is recorded as
                // unknownInitErr below.
                selectedBackupsAsList = OCCRemoteListParser.parseRemoteList(selectedBackupsRAW);

                //Check Product
                aipInstallInfo = getInstallationInfo("backup", true);
                // The lookup sets the tool path only for versions above 5.0.0.4353 or through the
                // registry fallback. Version.Parse on a null or unreadable version string throws
                // inside it, and that throw is reported below as unknownInitErr.
                if (!aipInstallInfo.Installed)
                {

                    msg.AppendLine("--No product found!");
                    result.State = ResultState.error;
                    result.addValue("notInstalled", new ResultValue(ResultState.error));

                }


            }
            catch (Exception initEx)
            {
                // A throw here leaves aipInstallInfo null or partly set, and the error state stops
                // the analysis below from reading it.
                log4.Error("NetJapan ActiveImage, init", initEx);
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
                result.State = ResultState.error;
                msg.AppendLine("--Unknown error occured during the initialisation of our NetJapan check");
            }

            //Starting product & job analysis
            try
            {
                // Unlike the other two checks, this state test sits inside the try, so the final
                // catch covers the install-information reads as well.
                if (result.State == ResultState.ok)
                {
                    // The install-list display name is the default product name; a successful CLI
                    // query replaces it.
                    string productName = aipInstallInfo.CmpProdInfo.DisplayName;

                    ResultValue productOVVal = new ResultValue(ResultState.information);

                    // Set when the install information carries a version. That version then
                    // supplies the Product and Version lines, and the CLI's copy is not printed
                    // again. The registry fallback in getInstallationInfo sets no version of its
                    // own.
                    bool cLiAvailable = false;
                    if (!string.IsNullOrEmpty(aipInstallInfo.CmpProdInfo.VersionInfo))
                    {
                        msg.AppendLine("--Product: " + productName);
                        msg.AppendLine("--Version: " + aipInstallInfo.CmpProdInfo.VersionInfo);
                        cLiAvailable = true;
                    }

                    //Only able if command-line is available
                    if (!string.IsNullOrEmpty(this.detectedCLIPath))
                    {


                        NetJapanProduct productInfo = null;
                        // Set to false when the CLI path is used and to true in the else branch
                        // below; the Result carries this flag to the caller.
                        result.OnlyMainStateRelevant = false;

                        //Product Info & License
                        try
                        {
                            // Only JSON parse failures come back as CLIException here. Other
                            // throws from getProductInfo, or a null result, reach the outer catch.
                            productInfo = getProductInfo();
                            productName = productInfo.ProductName;
                            // Printed from the CLI only when the install information had no
                            // version, so the lines appear once.
                            if (!cLiAvailable)
                            {
                                msg.AppendLine("--Product: " + productInfo.ProductName);
                                msg.AppendLine("--Version: " + productInfo.Version);
                            }
                            // The same license rule as the other checks: a positive day count
                            // below maxDaysLeftBeforeLicExpires is an error, and zero or below is
                            // unlimited.
                            if (productInfo.RemainingLicenseInDays > 0)
                            {
                                if (productInfo.RemainingLicenseInDays < maxDaysLeftBeforeLicExpires)
                                {
                                    result.State = ResultState.error;
                                    productOVVal.addValue("licState", ResultState.error);
                                    msg.AppendLine("--ERROR: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                                }
                                else
                                {
                                    productOVVal.addValue("licState", ResultState.ok);
                                    msg.AppendLine("--OK: License expires in " + productInfo.RemainingLicenseInDays.ToString() + " days");
                                }

                                productOVVal.addValue("licDays", productInfo.RemainingLicenseInDays);

                            }
                            else
                            {
                                productOVVal.addValue("licState", ResultState.ok);
                                msg.AppendLine("--OK: License is not limited.");
                                productOVVal.addValue("licDays", "unlimited");
                            }

                        }
                        catch (CLIException cliExProd)
                        {
                            ResultValue cliProdExVal = new ResultValue(ResultState.error);


                            // A CLI failure here still lets the service and backup sections run.
                            result.State = ResultState.error;
                            cliProdExVal.addValue("msg", cliExProd.CliMessage);
                            result.addValue("cliProdErr", cliProdExVal);


                            msg.AppendLine("--ERROR: We could not execute the CLI for product info!");
                            msg.AppendLine("-------Output from CLI: " + cliExProd.CliMessage);

                        }

                    }
                    else
                    {
                        // Without the CLI there is no license data, so licState is only
                        // information and no licDays entry is written.
                        result.OnlyMainStateRelevant = true;
                        productOVVal.addValue("licState", ResultState.information);
                    }

                    productOVVal.addValue("name", productName);
                    // version comes from the install information even when the CLI reported its
                    // own, so it can be empty when the CLI supplied the printed version.
                    productOVVal.addValue("version", aipInstallInfo.CmpProdInfo.VersionInfo);
                    productOVVal.addValue("serial", "");

                    result.addValue("productInfo", productOVVal);

                    //Services Info
                    msg.AppendLine();
                    msg.AppendLine("Service Overview");
                    msg.AppendLine("----------------------------------------------------");
                    // One service name is passed with false, and the returned list is rated as in
                    // the other checks.
                    List<ServiceController> aipServices = Services.getAutomaticServices(new List<string>() { "ActiveImage Protector" }, false);

                    List<ResultValue> svcOVList = new List<ResultValue>();
                    int svcStartedCnt = 0;
                    foreach (ServiceController ctrl in aipServices)
                    {
                        ResultValue svcSub = null;
                        // Any state but Running is an error for the whole Result.
                        if (ctrl.Status != ServiceControllerStatus.Running)
                        {
                            msg.AppendLine("---ERROR: " + ctrl.DisplayName + " has a bad state: " + ctrl.Status.ToString());
                            result.State = ResultState.error;
                            svcSub = new ResultValue(ResultState.error);
                        }
                        else
                        {
                            msg.AppendLine("---OK: " + ctrl.DisplayName + " is running");
                            svcSub = new ResultValue(ResultState.ok);
                            svcStartedCnt++;
                        }
                        svcSub.addValue("svcName", ctrl.ServiceName);
                        svcSub.addValue("dispName", ctrl.DisplayName);
                        svcSub.addValue("svcState", ctrl.Status.ToString());
                        svcOVList.Add(svcSub);

                    }

                    ResultValue svcOVVal = null;
                    // The service summary is ok only when every returned service was running; an
                    // empty list counts as ok.
                    if (svcStartedCnt != svcOVList.Count)
                    {
                        result.State = ResultState.error;
                        svcOVVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.ok);
                    }

                    svcOVVal.addValue("startCnt", svcStartedCnt);
                    // Each service entry is added under the items key, in list order.
                    svcOVList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);


                    //ActiveImage Info
                    if (string.IsNullOrEmpty(this.detectedCLIPath))
                    {
                        // The event-log path runs whenever no tool path is known. It reads
                        // Application entries for EVENT_SOURCE with a 24-hour span.
                        List<EventData> eventData = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", EVENT_SOURCE, new TimeSpan(0, 24, 0, 0));

                        // No events in the 24-hour window is itself rated ok. The newest event
                        // within 30 days then stands in for the last backup time.
                        if (eventData.Count == 0)
                        {
                            msg.AppendLine("OK: No backup related events occured in the last 24 hours");

                            ResultValue noBackEvntRes = new ResultValue(ResultState.ok);
                            result.addValue("noBackEvnt", noBackEvntRes);


                            // The second query uses the same source with a 30-day span, only to
                            // find the latest event time.
                            List<EventData> eventDataLong = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", EVENT_SOURCE, new TimeSpan(30, 0, 0, 0));

                            // MinValue marks that nothing has been seen yet. The loop leaves the
                            // newest EventWritten, and an empty 30-day result leaves MinValue.
                            DateTime lastBackupTimeStamp = DateTime.MinValue;
                            foreach (EventData evnt in eventDataLong)
                            {
                                if (lastBackupTimeStamp == DateTime.MinValue)
                                {
                                    lastBackupTimeStamp = evnt.EventWritten;
                                }
                                else
                                {
                                    if (lastBackupTimeStamp < evnt.EventWritten)
                                    {
                                        lastBackupTimeStamp = evnt.EventWritten;
                                    }
                                }
                            }

                            double DaysAgo = -1;
                            // DaysAgo is only logged. The age check below passes the raw timestamp
                            // to BackupDate.backupValidForTimeSpan instead.
                            DaysAgo = Math.Round((DateTime.Now - lastBackupTimeStamp).TotalDays, 1);

                            log4.Debug("Date Now: " + DateTime.Now.ToString());
                            log4.Debug("Last Backup: " + lastBackupTimeStamp.ToString());
                            log4.Debug("Days Ago RAW: " + DateTime.Now.ToString());
                            log4.Debug("DaysAgo: " + DaysAgo.ToString());


                            // A negative limit skips the age check. A passing check adds nothing
                            // beyond noBackEvnt; only a failing one adds lastBackupErr and sets
                            // error.
                            if (maxDaysWithoutABackup >= 0)
                            {
                                if (BackupDate.backupValidForTimeSpan(lastBackupTimeStamp, maxDaysWithoutABackup) == false)
                                {
                                    msg.AppendLine();
                                    msg.AppendLine("Last known backup is older than " + maxDaysWithoutABackup.ToString() + " days!!");

                                    // lastBackupErr records the limit in days that was exceeded,
                                    // not the age found.
                                    ResultValue lbkpErr = new ResultValue(ResultState.error);
                                    lbkpErr.addValue("days", maxDaysWithoutABackup);
                                    result.addValue("lastBackupErr", lbkpErr);
                                    result.State = ResultState.error;
                                }

                            }
                        }
                        else
                        {
                            // Counts outcomes across the 24-hour events. The bkupOv summary is
                            // error if any warning or failure was counted.
                            int successCnt = 0;
                            int failedCnt = 0;
                            int warningCnt = 0;

                            msg.AppendLine();
                            msg.AppendLine("Backup Overview (last 24 hours)");
                            msg.AppendLine("------------------------------------");
                            // Event details are collected separately and appended after the
                            // counts, so the counts print first.
                            StringBuilder evntMsg = new StringBuilder();
                            foreach (EventData data in eventData)
                            {

                                // Code mapping used here: 1101 is counted as success, 1201 as
                                // warning with an error state, and 1301 as failed. 1001 is neither
                                // counted nor listed, and any other code counts as failed with the
                                // text Unknown.
                                ResultValue evnt1Val = new ResultValue(ResultState.information);
                                if (data.EventCode == 1101)
                                {
                                    successCnt++;
                                    evnt1Val.addValue("codeState", ResultState.ok);
                                    evntMsg.AppendLine("--OK: Backup Status: Success!");
                                }
                                if (data.EventCode == 1201)
                                {
                                    warningCnt++;
                                    // A warning event marks the whole Result as error, not only
                                    // the event entry.
                                    result.State = ResultState.error;
                                    evnt1Val.addValue("codeState", ResultState.error);
                                    evntMsg.AppendLine("--ERROR: Backup Status: Warning!");
                                }
                                if (data.EventCode == 1301)
                                {
                                    result.State = ResultState.error;

                                    failedCnt++;
                                    evnt1Val.addValue("codeState", ResultState.unknown);
                                    evntMsg.AppendLine("--ERROR: Backup Status: Failed!");
                                }
                                // Every event except 1001, successes included, gets a detail entry
                                // and a block in the text.
                                if (data.EventCode != 1001)
                                {
                                    // Codes outside the three known ones add to failedCnt and mark
                                    // the Result as error.
                                    if (data.EventCode != 1101 && data.EventCode != 1201 && data.EventCode != 1301)
                                    {
                                        result.State = ResultState.error;

                                        failedCnt++;
                                        evnt1Val.addValue("codeState", ResultState.error);
                                        evntMsg.AppendLine("--ERROR: Backup Status: Unknown!");
                                    }

                                    // formatErrorMsg replaces code numbers in the event text. A
                                    // null FullMsg makes it throw, and the outer catch reports
                                    // that.
                                    string formattedErrMsg = formatErrorMsg(data.FullMsg);
                                    evnt1Val.addValue("code", data.EventCode);
                                    // The time is converted with ToLocalTime and written in the
                                    // yyyy-MM-dd HH:mm:ss pattern, in both the value and the text.
                                    evnt1Val.addValue("date", (data.EventWritten).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                                    evnt1Val.addValue("msg", formattedErrMsg);
                                    evntMsg.AppendLine("-----Time written :" + (data.EventWritten).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                                    evntMsg.AppendLine("-----Message      : " + formattedErrMsg);
                                    evntMsg.AppendLine();
                                    // eventList gets one entry per listed event, always under the
                                    // same key.
                                    result.addValue("eventList", evnt1Val);
                                }
                            }

                            ResultValue bkupOv = null;
                            // Example: 3 successes, 0 warnings and 1 failure give an error summary
                            // with success 3, warning 0 and failed 1.
                            if (failedCnt > 0 || warningCnt > 0)
                            {
                                bkupOv = new ResultValue(ResultState.error);
                            }
                            else
                            {
                                bkupOv = new ResultValue(ResultState.ok);

                            }

                            bkupOv.addValue("success", successCnt);
                            bkupOv.addValue("warning", warningCnt);
                            bkupOv.addValue("failed", failedCnt);
                            result.addValue("bkupOv", bkupOv);
                            // The three counts are printed before the event details gathered in
                            // evntMsg.
                            msg.AppendLine("-- " + successCnt.ToString() + " successfull");
                            msg.AppendLine("-- " + warningCnt.ToString() + " warnings");
                            msg.AppendLine("-- " + failedCnt.ToString() + " failed");
                            msg.AppendLine();
                            msg.AppendLine(evntMsg.ToString());

                        }
                    }
                    else
                    {

                        //ActiveImage Info
                        msg.AppendLine();
                        // With a tool path, jobs are rated from the schedule list rather than from
                        // events.
                        msg.AppendLine("Backup Overview");
                        msg.AppendLine("------------------------------------");
                        List<BackupJob> jobs = null;
                        try
                        {
                            // The same job query and selection rules as the other two checks; a
                            // CLIException goes to the catch at the end of this try.
                            jobs = getBackupJobs();

                            int jobsCnt = 0;
                            List<string> availableJobNames = new List<string>();
                            List<ResultValue> jobOVList = new List<ResultValue>();
                            int jobSuccessCnt = 0;
                            foreach (BackupJob job in jobs)
                            {

                                // Names are kept before filtering so that skipped jobs can be
                                // reported as ignored.
                                if (!availableJobNames.Contains(job.Name))
                                {
                                    availableJobNames.Add(job.Name);
                                }

                                // In positive mode only listed jobs are rated; in any other mode
                                // listed jobs are skipped. An empty list rates all of them.
                                if (selectedBackupsAsList.Count > 0)
                                {
                                    if (jobMode == "positive")
                                    {
                                        if (!selectedBackupsAsList.Contains(job.Name))
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (selectedBackupsAsList.Contains(job.Name))
                                        {
                                            continue;
                                        }
                                    }

                                }


                                bool customError = false;
                                // Counts rated jobs, duplicates included, for the positive-mode
                                // selection check.
                                jobsCnt++;



                                ResultValue jobOVVal = new ResultValue(ResultState.information);
                                msg.AppendLine("--Name: " + job.Name);
                                jobOVVal.addValue("name", job.Name);

                                //checkForBackupState
                                if (!job.IsEnabled)
                                {
                                    // A disabled job sets error and customError, whatever its last
                                    // result.
                                    result.State = ResultState.error;
                                    jobOVVal.addValue("enableState", ResultState.error);
                                    msg.AppendLine("--ERROR: is not enabled!");
                                    customError = true;
                                }
                                else
                                {
                                    jobOVVal.addValue("enableState", ResultState.ok);
                                    msg.AppendLine("--OK: is enabled!");
                                    jobOVVal.addValue("isEnabled", 1);
                                }

                                // Any nonzero exit code became Failed in getBackupJobs; its text
                                // is printed with the status.
                                if (job.LastResult != BackupState.OK)
                                {
                                    customError = true;
                                    result.State = ResultState.error;
                                    jobOVVal.addValue("jobState", ResultState.error);
                                    msg.AppendLine("--ERROR: Job status is " + job.LastResult.ToString());
                                    msg.AppendLine("-----Message: " + job.LastStatusMessage);
                                    jobOVVal.addValue("errMsg", job.LastStatusMessage);
                                }
                                else
                                {
                                    jobOVVal.addValue("jobState", ResultState.ok);
                                    msg.AppendLine("--OK: Job status is " + job.LastResult.ToString());
                                }

                                jobOVVal.addValue("jobStateStr", job.LastResult.ToString());

                                //checkForLastRunTime
                                double lastBackupInDays = Math.Round((DateTime.Now - job.LastRunTime).TotalDays, 1);
                                // lastBackupInDays is logged and reported but not compared here.
                                log4.Debug("lastBkupInDays: " + lastBackupInDays.ToString());
                                // A negative limit reports the age only. Otherwise the decision
                                // comes from BackupDate.backupValidForTimeSpan on the raw
                                // LastRunTime, not from the rounded day count.
                                if (maxDaysWithoutABackup >= 0)
                                {
                                    if (BackupDate.backupValidForTimeSpan(job.LastRunTime, maxDaysWithoutABackup) == false)
                                    {
                                        customError = true;
                                        result.State = ResultState.error;
                                        jobOVVal.addValue("lastRunTimeState", ResultState.error);
                                        msg.AppendLine("--ERROR: Last backup is from " + job.LastRunTime.ToString());
                                    }
                                    else
                                    {
                                        jobOVVal.addValue("lastRunTimeState", ResultState.ok);
                                        msg.AppendLine("--OK: Last backup is from " + job.LastRunTime.ToString());
                                    }
                                }
                                else
                                {
                                    jobOVVal.addValue("lastRunTimeState", ResultState.information);
                                    msg.AppendLine("--Information: Last backup is from " + job.LastRunTime.ToString());

                                }

                                // The job counts as a success only if no check set customError.
                                if (!customError)
                                {
                                    jobSuccessCnt++;
                                }

                                jobOVVal.addValue("lastRunTime", job.LastRunTime.ToString());
                                jobOVVal.addValue("lastRunTimeInDays", lastBackupInDays);
                                jobOVList.Add(jobOVVal);

                            }

                            // No reported jobs, or none left after filtering, is an error and adds
                            // noBkupFound instead of jobInfo.
                            if (jobs.Count == 0 || jobsCnt == 0)
                            {
                                result.State = ResultState.error;
                                result.addValue("noBkupFound", new ResultValue(ResultState.error));
                                msg.AppendLine("--ERROR: No (active) backup jobs found!!");
                            }
                            else
                            {
                                ResultValue jobOVVal = null;
                                // Equal counts mean every rated job passed. Example: four rated
                                // jobs with one failed result gives succCnt 3 and an error
                                // summary.
                                if (jobSuccessCnt != jobOVList.Count)
                                {
                                    result.State = ResultState.error;
                                    jobOVVal = new ResultValue(ResultState.error);
                                }
                                else
                                {
                                    jobOVVal = new ResultValue(ResultState.ok);
                                }

                                jobOVVal.addValue("succCnt", jobSuccessCnt);
                                jobOVList.ForEach(item =>
                                {
                                    jobOVVal.addValue("items", item);
                                });

                                result.addValue("jobInfo", jobOVVal);
                            }

                            if (selectedBackupsAsList.Count > 0)
                            {

                                // Only positive mode compares the rated count with the list
                                // length, and a mismatch lists each selected name that no job
                                // carries.
                                if (jobMode == "positive" && jobsCnt != selectedBackupsAsList.Count)
                                {
                                    result.State = ResultState.error;
                                    msg.AppendLine("");
                                    msg.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                                    foreach (string selectjobName in selectedBackupsAsList)
                                    {
                                        if (!availableJobNames.Contains(selectjobName))
                                        {
                                            msg.AppendLine("-----------Job: " + selectjobName);
                                            ResultValue missJobInfo = new ResultValue(ResultState.error);
                                            missJobInfo.addValue("name", selectjobName);
                                            result.addValue("missJobInfo", missJobInfo);
                                        }
                                    }
                                }
                                StringBuilder ignJobs = new StringBuilder();
                                foreach (string iJob in availableJobNames)
                                {
                                    // The reverse of the loop filter, so each job named here was
                                    // skipped during rating.
                                    if ((!selectedBackupsAsList.Contains(iJob) && jobMode == "positive") || (selectedBackupsAsList.Contains(iJob) && jobMode != "positive"))
                                    {
                                        ignJobs.AppendLine("-----------Job: " + iJob);
                                        ResultValue ignnJobInfo = new ResultValue(ResultState.error);
                                        ignnJobInfo.addValue("name", iJob);
                                        result.addValue("ignJobInfo", ignnJobInfo);
                                    }
                                }

                                try
                                {
                                    // The ignored block is appended only when at least one job was
                                    // skipped.
                                    if (!string.IsNullOrEmpty(ignJobs.ToString()))
                                    {
                                        msg.AppendLine();
                                        msg.AppendLine("--Info: jobs that are ignored due to your selection");
                                        msg.AppendLine(ignJobs.ToString());
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                        }
                        catch (CLIException cliExBkup)
                        {
                            // The tool output carried by the exception is kept in cliBkupErr and
                            // echoed in the text.
                            ResultValue cliBkupExVal = new ResultValue(ResultState.error);


                            result.State = ResultState.error;
                            msg.AppendLine("--ERROR: We could not execute the CLI for backup info!");
                            msg.AppendLine("-------Output from CLI: " + cliExBkup.CliMessage);
                            cliBkupExVal.addValue("msg", cliExBkup.CliMessage);
                            result.addValue("cliBkupErr", cliBkupExVal);


                        }





                    }

                }

            }
            catch (Exception err)
            {
                // Covers the whole analysis, including event-log reads and formatErrorMsg. Values
                // added before the throw remain in result.
                log4.Error("NetJapan ActiveImage, backup info", err);
                result.addValue("unknownErr", new ResultValue(ResultState.error));
                result.State = ResultState.error;
                msg.AppendLine("--Unknown error occured during the execution of our NetJapan check (reading event infos)");
            }

            // The text is written back on every path.
            result.Message = msg.ToString();

            return result;
        }

        /// <summary>
        /// Runs the tool with serviceinfo_json and reads product_name, version and time_limit from
        /// its serviceinfo object. Returns null when the tool prints nothing. A parse failure
        /// becomes a CLIException carrying the raw output, while a missing key or a non-numeric
        /// time_limit throws another exception type, which the callers treat as an unknown error.
        /// </summary>
        private NetJapanProduct getProductInfo()
        {

            NetJapanProduct product = null;

            // getOutputFromAIP has already dropped any text before the first brace, so leading
            // lines from the tool do not stop the parse.
            string productJSON = getOutputFromAIP("serviceinfo_json");

            if (!string.IsNullOrEmpty(productJSON))
            {
                product = new NetJapanProduct();

                log4.Debug("JSON Product: " + productJSON);
                JObject json = null;
                try
                {
                    json = JObject.Parse(productJSON);
                }
                catch (Exception)
                {
                    // The raw output goes into the exception so the callers can show it as the CLI
                    // output.
                    throw new CLIException("CLI error on serviceinfo_json", productJSON);
                }
                // A missing serviceinfo key gives null here, and the reads below then throw
                // NullReferenceException rather than CLIException.
                JObject service_info = (JObject)json["serviceinfo"];

                product.ProductName = ((JValue)service_info["product_name"]).Value.ToString();
                product.Version = ((JValue)service_info["version"]).Value.ToString();
                // time_limit is trimmed before int.Parse, and callers treat zero or below as no
                // limit. Example: " 30 " gives 30.
                product.RemainingLicenseInDays = int.Parse(((JValue)service_info["time_limit"]).Value.ToString().Trim());


            }

            return product;
        }

        /// <summary>
        /// Runs the tool with schedules_json and turns each element of the schedules array into a
        /// BackupJob. Every exception inside the try, including the CLIException from a parse
        /// failure, is replaced by a new CLIException carrying the raw output, so callers see one
        /// exception type for any bad output. Empty output returns an empty list.
        /// </summary>
        public List<BackupJob> getBackupJobs()
        {
            List<BackupJob> bkJobResultList = new List<BackupJob>();

            string backupJobsJSON = getOutputFromAIP("schedules_json");

            // The raw output is logged before parsing, so the debug log keeps it even when parsing
            // fails.
            log4.Debug("RAW schedules_json: " + backupJobsJSON);

            try
            {
                if (!string.IsNullOrEmpty(backupJobsJSON))
                {
                    JObject json = null;
                    try
                    {
                        json = JObject.Parse(backupJobsJSON);
                    }
                    catch (Exception)
                    {
                        throw new CLIException("CLI error on schedules_json", backupJobsJSON);
                    }
                    JArray schedules = (JArray)json["schedules"];

                    // A missing schedules key makes the cast yield null, and foreach then throws;
                    // a non-object element fails the cast. Both are rewritten as CLIException
                    // below.
                    foreach (JObject jJobSchedule in schedules)
                    {

                        BackupJob bkResult = new BackupJob();
                        bkResult.Name = ((JValue)jJobSchedule["name"]).Value.ToString();

                        string lastRun = ((JValue)jJobSchedule["last_run"]).Value.ToString();

                        // A last_run of 0 leaves LastRunTime at the value BackupJob starts with.
                        // Any other value is converted by DateTools.UnixTimeStampToDateTime and
                        // shifted to local time.
                        if (lastRun != "0")
                        {

                            bkResult.LastRunTime = DateTools.UnixTimeStampToDateTime(long.Parse(lastRun)).ToLocalTime();
                        }
                        // Only the exact string 1 marks a job enabled; any other value leaves
                        // IsEnabled as BackupJob set it.
                        if (((JValue)jJobSchedule["enabled"]).Value.ToString() == "1")
                        {
                            bkResult.IsEnabled = true;
                        }
                        // Exit code 0 gives OK and every other value gives Failed; the same code
                        // selects the status text. Example: a code not in the table gives Failed
                        // with Unknown status.
                        int exitCode = int.Parse(((JValue)jJobSchedule["last_result"]).Value.ToString());
                        if (exitCode == 0)
                        {
                            bkResult.LastResult = BackupState.OK;
                        }
                        else
                        {
                            bkResult.LastResult = BackupState.Failed;
                        }
                        bkResult.LastStatusMessage = this.convertExitCodeToStatusMessage(exitCode);
                        bkJobResultList.Add(bkResult);

                    }
                }

            }
            catch (Exception runtimeError)
            {

                // The stack trace and raw output are logged at debug level only before the
                // exception is replaced.
                log4.Debug("Exception Stacktrace: ", runtimeError);
                log4.Debug("Exception, RAW OUTPUT: " + backupJobsJSON);
                throw new CLIException("Error schedules_json", backupJobsJSON);
            }

            return bkJobResultList;

        }

        /// <summary>
        /// Starts the file in detectedCLIPath with the command as its argument, reads all standard
        /// output and returns it from the first { onward. Any failure to start or read is logged
        /// and yields an empty string, not an exception. Output without a brace is returned whole,
        /// so the caller's JSON parse fails and reports it.
        /// </summary>
        private string getOutputFromAIP(string command)
        {


            Process process = null;

            string result = string.Empty;

            log4.Debug("DetectedCLIPath: " + this.detectedCLIPath);


            try
            {


                process = new Process();
                // With an empty detectedCLIPath, Process.Start throws, the catch logs it and the
                // method returns empty output.
                ProcessStartInfo utilStartArgs = new ProcessStartInfo(this.detectedCLIPath, command);

                // UseShellExecute must be false for RedirectStandardOutput to work; CreateNoWindow
                // keeps a console window from opening.
                utilStartArgs.UseShellExecute = false;
                utilStartArgs.CreateNoWindow = true;
                utilStartArgs.RedirectStandardOutput = true;
                process.StartInfo = utilStartArgs;
                process.Start();
                // ReadToEnd returns only once the tool closes its output stream.
                result = process.StandardOutput.ReadToEnd();
                if (result.Contains("{"))
                {
                    // Example: output of 'banner{"schedules":[]}' becomes '{"schedules":[]}'.
                    result = result.Remove(0, result.IndexOf("{"));
                }
            }
            catch (Exception cliErr)
            {
                log4.Error("AIPControl.exe startUtility with args " + command, cliErr);
            }
            finally
            {
                // Close releases the process resources. A throw from it is swallowed so that it
                // cannot replace the output read.
                try
                {
                    if (process != null)
                    {
                        process.Close();

                    }
                }
                catch (Exception)
                {

                }
            }

            return result;

        }

        /// <summary>
        /// Finds whether the product is installed and where its command-line tool lives, storing
        /// that path in detectedCLIPath when setCLIPath is true. vStandby and imageCenterLE take
        /// the directory of their service binary. Any other product string goes to the
        /// installed-programs list and then to the AipService registry entry. Failures in the two
        /// named branches and in the registry fallback give Installed false, but Version.Parse in
        /// the default branch can throw to the caller.
        /// </summary>
        public InstallInfo getInstallationInfo(string product, bool setCLIPath)
        {

            InstallInfo info = new InstallInfo();

            log4.Debug("Used product: " + product.ToString());

            switch (product)
            {
                case "vStandby":
                    try
                    {
                        ServiceControllerEx svc = new ServiceControllerEx("SbyAipService");
                        // Quotes are stripped from the service's PathName before taking its
                        // directory, and the tool is expected there. Installed is set from finding
                        // the service alone.
                        string path = Path.GetDirectoryName(svc.PathName.Replace("\"", ""));
                        info.DetectedCLI = Path.Combine(path, "AIPControl.exe");
                        info.Installed = true;
                        if (setCLIPath)
                        {
                            this.detectedCLIPath = info.DetectedCLI;
                        }

                    }
                    catch (Exception validateSvcException)
                    {
                        // Any failure to open the service or read its path means not installed,
                        // and the tool path is left unchanged.
                        log4.Debug("Possibly corrupted installation found.", validateSvcException);
                        info.Installed = false;

                    }
                    break;
                case "imageCenterLE":
                    try
                    {
                        ServiceControllerEx svc = new ServiceControllerEx("ICService");
                        // The same lookup as the vStandby branch, using the ICService service.
                        string path = Path.GetDirectoryName(svc.PathName.Replace("\"", ""));
                        info.DetectedCLI = Path.Combine(path, "AIPControl.exe");
                        info.Installed = true;
                        if (setCLIPath)
                        {
                            this.detectedCLIPath = info.DetectedCLI;
                        }

                    }
                    catch (Exception validateSvcException)
                    {
                        log4.Debug("Possibly corrupted installation found.", validateSvcException);
                        info.Installed = false;

                    }
                    break;
                default:

                    // When nothing matches, getInstalledProductName returns the ProductInfo it
                    // created empty, so InstallLocation decides which branch follows.
                    ProductInfo prodInfo = this.getInstalledProductName();

                    info.CmpProdInfo = prodInfo;


                    if (!string.IsNullOrEmpty(prodInfo.InstallLocation))
                    {
                        info.Installed = true;


                        // The tool path is set only when the installed version is strictly greater
                        // than 5.0.0.4353. That version or a lower one leaves Installed true with
                        // no tool path, and getNetJapanHealth then uses the event log.
                        Version minVersion = new Version(5, 0, 0, 4353);
                        // Version.Parse throws on a null or unreadable version string, and nothing
                        // in this method catches that.
                        Version currentVersion = Version.Parse(prodInfo.VersionInfo);

                        log4.Debug("Version: " + currentVersion.ToString());

                        if (currentVersion > minVersion)
                        {
                            info.DetectedCLI = Path.Combine(prodInfo.InstallLocation, "AipControl.exe");
                            if (setCLIPath)
                            {
                                this.detectedCLIPath = info.DetectedCLI;
                            }

                        }

                    }
                    else
                    {

                        // Fallback when the installed-programs entry has no install location: the
                        // AipService service key under HKLM supplies the binary path and the
                        // display name.
                        string regPath = "SYSTEM\\CurrentControlSet\\services\\AipService";
                        Microsoft.Win32.RegistryKey aipKey = null;

                        string aipPath = string.Empty;
                        string aipProduct = string.Empty;

                        try
                        {
                            aipKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                            // A missing key or value makes these calls throw, and the catch below
                            // turns that into Installed false.
                            aipPath = aipKey.GetValue("ImagePath").ToString();
                            aipProduct = aipKey.GetValue("DisplayName").ToString();

                            log4.Debug("Using fallback..." + aipPath + " for " + aipProduct);
                            // ImagePath is used with its quotes removed, and it must name an
                            // existing file for the product to count as installed.
                            aipPath = aipPath.Replace("\"", "");

                            if (File.Exists(aipPath))
                            {
                                info.Installed = true;
                                // InstallLocation and DisplayName are filled in from the service
                                // entry, since the installed-programs lookup gave neither.
                                prodInfo.InstallLocation = Path.GetDirectoryName(aipPath);
                                prodInfo.DisplayName = aipProduct;
                                info.DetectedCLI = Path.Combine(prodInfo.InstallLocation, "AipControl.exe");
                                log4.Debug("Detected path: " + info.DetectedCLI);
                                if (setCLIPath)
                                {
                                    this.detectedCLIPath = info.DetectedCLI;
                                }

                            }
                            else

                            {
                                info.Installed = false;
                            }

                        }
                        catch (Exception checkServiceRegisteryError)
                        {
                            info.Installed = false;
                            log4.Debug("Possibly corrupted installation found.", checkServiceRegisteryError);
                        }
                        finally
                        {
                            // The key is closed in every case, and a failure to close is only
                            // logged.
                            try
                            {
                                if (aipKey != null)
                                {
                                    aipKey.Close();
                                    aipKey = null;
                                }

                            }
                            catch (Exception closeKeyHandleException)
                            {
                                log4.Debug("Error while finally closing registry-handles for services", closeKeyHandleException);
                            }
                        }

                    }

                    break;
            }

            return info;
        }

        /// <summary>
        /// Maps an exit code from the schedule list to its text; any code not listed gives Unknown
        /// status. getBackupJobs stores the text as LastStatusMessage, which the checks print for
        /// failed jobs.
        /// </summary>
        private string convertExitCodeToStatusMessage(int code)
        {
            string retMsg = "Unknown status";
            switch (code)
            {

                // 0 is the only code that getBackupJobs rates as OK.
                case 0:
                    retMsg = "No error";
                    break;
                case 1:
                    retMsg = "Data did not all fit in the pipe";
                    break;
                case -1:
                    retMsg = "Operation cancelled by user";
                    break;

                case -2:
                    retMsg = "partial success";
                    break;
                case -3:
                    retMsg = "Task skipped ";
                    break;
                case -99:
                    retMsg = "Invalid command to service";
                    break;
                case -101:
                    retMsg = "Bad parameter(s) to the Service";
                    break;
                case -103:
                    retMsg = "Service not installed or enabled";
                    break;
                case -105:
                    retMsg = "All pipes are busy";
                    break;
                case -107:
                    retMsg = "Error reading pipe";
                    break;
                case -111:
                    retMsg = "Service disabled";
                    break;
                case -115:
                    retMsg = "Access denied to service";
                    break;
                case -117:
                    retMsg = "Buffer was too small to hold data";
                    break;
                case -121:
                    retMsg = "Copy Engine failed to start";
                    break;
                case -131:
                    retMsg = "No such AIP.ini configuration parameter";
                    break;
                case -133:
                    retMsg = "Invalid configuration value";
                    break;
                case -135:
                    retMsg = "Can't write to AIP.ini";
                    break;
                case -137:
                    retMsg = "AIP.ini configuration parameter is empty";
                    break;
                case -141:
                    retMsg = "No matching schedule found";
                    break;
                case -150:
                    retMsg = "Windows update is running";
                    break;
                case -151:
                    retMsg = "USB HDD destination unplugged";
                    break;
                case -161:
                    retMsg = "Task not found";
                    break;
                case -162:
                    retMsg = "Task is pending";
                    break;
                case -201:
                    retMsg = "No drive found";
                    break;
                case -203:
                    retMsg = "Removable drive found";
                    break;
                case -205:
                    retMsg = "Unsupported drive found";
                    break;
                case -211:
                    retMsg = "No volume mounted on device";
                    break;
                case -213:
                    retMsg = "Device has volume mounted";
                    break;
                case -215:
                    retMsg = "Volume already mounted";
                    break;
                case -217:
                    retMsg = "Volume in-use - cannot lock";
                    break;
                case -231:
                    retMsg = "Error getting or setting drive partition";
                    break;
                case -233:
                    retMsg = "Error no partition in drive layout";
                    break;
                case -235:
                    retMsg = "Error no extended partition in drive layout";
                    break;
                case -237:
                    retMsg = "Error no logical partitions in drive layout";
                    break;
                case -239:
                    retMsg = "Error delete a system partition.";
                    break;
                case -241:
                    retMsg = "Many partitions on a disk";
                    break;
                case -243:
                    retMsg = "Many disks on a system";
                    break;
                case -245:
                    retMsg = "Invalid disk info";
                    break;
                case -301:
                    retMsg = "Invalid Profile";
                    break;
                case -303:
                    retMsg = "Profile file not found";
                    break;
                case -305:
                    retMsg = "Profile string too long";
                    break;
                case -307:
                    retMsg = "Can't write to profile";
                    break;
                case -309:
                    retMsg = "Invalid profile name";
                    break;
                case -311:
                    retMsg = "Could not start VSS";
                    break;
                case -312:
                    retMsg = "snapshot not found";
                    break;
                case -321:
                    retMsg = "Error running script";
                    break;
                case -330:
                    retMsg = "launch a program but failed";
                    break;
                case -331:
                    retMsg = "(unsupported client version)";
                    break;
                case -340:
                    retMsg = "Do replication error";
                    break;
                case -341:
                    retMsg = "No enough free space on target";
                    break;
                case -401:
                    retMsg = "Image file not found";
                    break;
                case -403:
                    retMsg = "Path to image file not found";
                    break;
                case -405:
                    retMsg = "Access denied to image file";
                    break;
                case -407:
                    retMsg = "Image chunk not found";
                    break;
                case -409:
                    retMsg = "Image file version unsupported";
                    break;
                case -411:
                    retMsg = "Bad magic in image file -probably not an image file";
                    break;
                case -413:
                    retMsg = "Image corrupt or truncated";
                    break;
                case -415:
                    retMsg = "Image password is not correct";
                    break;
                case -417:
                    retMsg = "Image name is invalid";
                    break;
                case -419:
                    retMsg = "Device not found.Is aip.sys installed?";
                    break;
                case -421:
                    retMsg = "Mount attempted on existing drive";
                    break;
                case -423:
                    retMsg = "Mount failed";
                    break;
                case -425:
                    retMsg = "All devices in use";
                    break;
                case -427:
                    retMsg = "Restore target volume not found";
                    break;
                case -429:
                    retMsg = "Restore source volume in image not found";
                    break;
                case -431:
                    retMsg = "Restore target volume too small";
                    break;
                case -433:
                    retMsg = "Restore target volume wrong size";
                    break;
                case -435:
                    retMsg = "The base image of a differential has been modified";
                    break;
                case -437:
                    retMsg = "The image could not be mounted writable because it has dependent images";
                    break;
                case -438:
                    retMsg = "The image is used";
                    break;
                case -439:
                    retMsg = "A dependent incremental image is missing or inaccessible";
                    break;
                case -441:
                    retMsg = "Could not assign a drive letter to a volume";
                    break;
                case -443:
                    retMsg = "Error creating new target volume";
                    break;
                case -445:
                    retMsg = "Cannot use Restore Disk to restore a Dynamic Disk";
                    break;
                case -447:
                    retMsg = "Source volume must be NTFS to restore to a Dynamic Disk";
                    break;
                case -449:
                    retMsg = "The size of volume has changed since base image was created";
                    break;
                case -451:
                    retMsg = "The source for an Incremental or Differential image does not match the base image.";
                    break;
                case -452:
                    retMsg = "$AIPMAP missing.";
                    break;
                case -455:
                    retMsg = "Create source volume or disk in computer not found";
                    break;
                case -456:
                    retMsg = "Unsupportted image filesystem";
                    break;
                case -457:
                    retMsg = "The remote path is not a directory";
                    break;
                case -459:
                    retMsg = "Connection to remote path refused";
                    break;
                case -461:
                    retMsg = "directory not empty";
                    break;
                case -463:
                    retMsg = "copy process failed";
                    break;
                case -465:
                    retMsg = "copy folder to sub folder(dead loop)";
                    break;
                case -501:
                    retMsg = "Schedule file not found";
                    break;
                case -503:
                    retMsg = "Invalid schedule name";
                    break;
                case -505:
                    retMsg = "Schedule corrupt";
                    break;
                case -507:
                    retMsg = "Can't write to schedule";
                    break;
                case -509:
                    retMsg = "Invalid schedule parameter";
                    break;
                case -521:
                    retMsg = "Dedup error";
                    break;
                case -551:
                    retMsg = "File not found";
                    break;
                case -552:
                    retMsg = "file path name too long";
                    break;
                case -553:
                    retMsg = "No open file";
                    break;
                case -555:
                    retMsg = "File already open";
                    break;
                case -557:
                    retMsg = "End of file";
                    break;
                case -559:
                    retMsg = "Error writing to file";
                    break;
                case -571:
                    retMsg = "Socket error";
                    break;
                case -572:
                    retMsg = "Communication data from wire is not as suppose";
                    break;
                case -573:
                    retMsg = "wrong password for remote control";
                    break;
                case -574:
                    retMsg = "(remote user priviledge)";
                    break;
                case -575:
                    retMsg = "communication data from wire is not as suppose";
                    break;
                case -581:
                    retMsg = "Error connecting to remote computer";
                    break;
                case -583:
                    retMsg = "Error logging on a remote user";
                    break;
                case -585:
                    retMsg = "User is not an admin of remote computer";
                    break;
                case -587:
                    retMsg = "WebDAV error";
                    break;
                case -588:
                    retMsg = "FTP error";
                    break;
                case -591:
                    retMsg = "Error logging on as network user";
                    break;
                case -593:
                    retMsg = "Password is incorrect";
                    break;
                case -594:
                    retMsg = "Error in response from the HTTP server";
                    break;
                case -601:
                    retMsg = "Sector Tracking driver not installed";
                    break;
                case -603:
                    retMsg = "Source volume is not being tracked";
                    break;
                case -605:
                    retMsg = "Tracking was started using a different base image";
                    break;
                case -611:
                    retMsg = "E-mail not configured";
                    break;
                case -612:
                    retMsg = "E-mail Server return an error";
                    break;
                case -701:
                    retMsg = "(Pipeline Error)";
                    break;
                case -702:
                    retMsg = "Disk full";
                    break;
                case -704:
                    retMsg = "missing the file 'rfehelper.exe'";
                    break;
                case -705:
                    retMsg = "invalid username&password for local pc";
                    break;
                case -706:
                    retMsg = "empty username for remote pc";
                    break;
                case -707:
                    retMsg = "invalid username &password for remote pc";
                    break;
                case -708:
                    retMsg = "Target path is not directory";
                    break;
                case -709:
                    retMsg = "Connection failed";
                    break;
                case -710:
                    retMsg = "Same Name error for file / folder copy and rename";
                    break;
                case -711:
                    retMsg = "Connection timeout";
                    break;
                case -712:
                    retMsg = "Connection refused";
                    break;
                case -713:
                    retMsg = "Path not found";
                    break;
                case -714:
                    retMsg = "Open directory failed";
                    break;
                case -720:
                    retMsg = "MySQL is not running";
                    break;
                case -730:
                    retMsg = "Error connecting to MySQL";
                    break;
                case -740:
                    retMsg = "No new updates are available";
                    break;
                case -741:
                    retMsg = "Error occured in the HTTP/ HTTPS request";
                    break;
                case -742:
                    retMsg = "HTTP lib is not initalized";
                    break;
                case -750:
                    retMsg = "(AU None)";
                    break;
                case -800:
                    retMsg = "Virtual disk partition layout couldn't be read.";
                    break;
                case -901:
                    retMsg = "No Protection";
                    break;
                case -902:
                    retMsg = "License or evaluation term has expired";
                    break;
                case -903:
                    retMsg = "License is already activated.";
                    break;
                case -904:
                    retMsg = "Serial number or activation key is invalid.";
                    break;
                case -905:
                    retMsg = "The activation is success.";
                    break;
                case -906:
                    retMsg = "License term has expired for the IT Pro edition";
                    break;
                case -910:
                    retMsg = "Common license error";
                    break;
                case -911:
                    retMsg = "Product key missing in registry";
                    break;
                case -912:
                    retMsg = "Product key tampered in registry";
                    break;
                case -913:
                    retMsg = "Product key not support";
                    break;
                case -914:
                    retMsg = "Invalid license key";
                    break;
                case -915:
                    retMsg = "Error during run online activation";
                    break;
                case -920:
                    retMsg = "Drive to map is invalid or in use";
                    break;
                case -930:
                    retMsg = "Get Adapters info failed";
                    break;
                // -930 and -931 give the same text.
                case -931:
                    retMsg = "Get Adapters info failed";
                    break;
                case -932:
                    retMsg = "Set ip failed";
                    break;
                case -933:
                    retMsg = "Set dns failed";
                    break;
                case -934:
                    retMsg = "IP already used";
                    break;
                case -935:
                    retMsg = "Write registry failed";
                    break;
                case -936:
                    retMsg = "Release IP failed";
                    break;
                case -937:
                    retMsg = "Renew IP failed";
                    break;
                case -938:
                    retMsg = "Load Adapter interface info failed";
                    break;
                case -950:
                    retMsg = "Dll not found";
                    break;
                case -951:
                    retMsg = "Function in Dll not found";
                    break;
                case -990:
                    retMsg = "Time out error";
                    break;
                case -999:
                    retMsg = "Some unexpected Windows error";
                    break;
            }

            return retMsg;
        }

        /// <summary>
        /// Replaces error codes found anywhere in the event text with readable text. Each check is
        /// a substring match on the whole message; -1, -2 and -99 match only where no digit
        /// follows.
        /// </summary>
        private string formatErrorMsg(string msg)
        {
            // msg must not be null, because the first Contains throws on null. Example: "code -1"
            // becomes "code Operation cancelled by user", while "code -101" is left for its own
            // replacement below.
            if (msg.Contains("-1"))
            {
                msg = Regex.Replace(msg, @"-1(?!\d)", "Operation cancelled by user");
            }
            if (msg.Contains("-2"))
            {
                msg = Regex.Replace(msg, @"-2(?!\d)", "partial success");
            }
            if (msg.Contains("-99"))
            {
                msg = Regex.Replace(msg, @"-99(?!\d)", "Invalid command to service");
            }
            // From here on plain string Replace is used, and each Contains test only skips a
            // Replace that would find nothing. No replacement text holds a minus sign followed by
            // a digit, so an earlier replacement cannot create a code that a later test would
            // match.
            if (msg.Contains("-101"))
            {
                msg = msg.Replace("-101", "Bad parameter(s) to the Service");
            }
            if (msg.Contains("-103"))
            {
                msg = msg.Replace("-103", "Service not installed or enabled");
            }
            if (msg.Contains("-105"))
            {
                msg = msg.Replace("-105", "All pipes are busy");
            }
            if (msg.Contains("-107"))
            {
                msg = msg.Replace("-107", "Error reading pipe");
            }
            if (msg.Contains("-111"))
            {
                msg = msg.Replace("-111", "Service disabled");
            }
            if (msg.Contains("-115"))
            {
                msg = msg.Replace("-115", "Access denied to service");
            }
            if (msg.Contains("-117"))
            {
                msg = msg.Replace("-117", "Buffer was too small to hold data");
            }
            if (msg.Contains("-121"))
            {
                msg = msg.Replace("-121", "Copy Engine failed to start");
            }
            if (msg.Contains("-131"))
            {
                msg = msg.Replace("-131", "Invalid configuration value");
            }
            if (msg.Contains("-135"))
            {
                msg = msg.Replace("-135", "Can't write to AIP.ini");
            }
            if (msg.Contains("-141"))
            {
                msg = msg.Replace("-141", "No matching scheduled found");
            }
            if (msg.Contains("-161"))
            {
                msg = msg.Replace("-161", "Task not found");
            }
            if (msg.Contains("-162"))
            {
                msg = msg.Replace("-162", "Task is pending");
            }
            if (msg.Contains("-201"))
            {
                msg = msg.Replace("-201", "No drive found");
            }
            if (msg.Contains("-203"))
            {
                msg = msg.Replace("-203", "Removable drive found");
            }
            if (msg.Contains("-205"))
            {
                msg = msg.Replace("-205", "Unsupported drive found");
            }
            if (msg.Contains("-211"))
            {
                msg = msg.Replace("-211", "No volume mounted on device");
            }
            if (msg.Contains("-213"))
            {
                msg = msg.Replace("-213", "Device has volume mounted");
            }
            if (msg.Contains("-215"))
            {
                msg = msg.Replace("-215", "Volume already monted");
            }
            if (msg.Contains("-217"))
            {
                msg = msg.Replace("-217", "Volume in-use - cannot lock");
            }
            if (msg.Contains("-231"))
            {
                msg = msg.Replace("-231", "Error getting or setting drive partition");
            }
            if (msg.Contains("-233"))
            {
                msg = msg.Replace("-233", "Error no partition in drive layout");
            }
            if (msg.Contains("-235"))
            {
                msg = msg.Replace("-235", "Error no extended partitions in drive layout");
            }
            if (msg.Contains("-237"))
            {
                msg = msg.Replace("-237", "Error no logical partitions in drive layout");
            }
            if (msg.Contains("-239"))
            {
                msg = msg.Replace("-239", "Error delete a system partition");
            }
            if (msg.Contains("-241"))
            {
                msg = msg.Replace("-241", "Many partitions on a disk");
            }
            if (msg.Contains("-243"))
            {
                msg = msg.Replace("-243", "Many disks on a system");
            }
            if (msg.Contains("-245"))
            {
                msg = msg.Replace("-245", "Invalid disk info");
            }
            if (msg.Contains("-301"))
            {
                msg = msg.Replace("-301", "Invalid Profile");
            }
            if (msg.Contains("-303"))
            {
                msg = msg.Replace("-303", "Profile file not found");
            }
            if (msg.Contains("-305"))
            {
                msg = msg.Replace("-305", "Profile string too long");
            }
            if (msg.Contains("-307"))
            {
                msg = msg.Replace("-307", "Can't write to profile");
            }
            if (msg.Contains("-309"))
            {
                msg = msg.Replace("-309", "Invalid profile name");
            }
            if (msg.Contains("-311"))
            {
                msg = msg.Replace("-311", "Could not start VSS");
            }
            if (msg.Contains("-312"))
            {
                msg = msg.Replace("-312", "snapshot found");
            }
            if (msg.Contains("-321"))
            {
                msg = msg.Replace("-321", "Error running script");
            }
            if (msg.Contains("-330"))
            {
                msg = msg.Replace("-330", "launch a program but failed");
            }
            if (msg.Contains("-331"))
            {
                msg = msg.Replace("-331", "Unsupported client version");
            }
            if (msg.Contains("-340"))
            {
                msg = msg.Replace("-340", "Do replication error");
            }
            if (msg.Contains("-341"))
            {
                msg = msg.Replace("-341", "No enough free space on target");
            }
            if (msg.Contains("-401"))
            {
                msg = msg.Replace("-401", "Image file not found");
            }
            if (msg.Contains("-403"))
            {
                msg = msg.Replace("-403", "Path to image file not found");
            }
            if (msg.Contains("-405"))
            {
                msg = msg.Replace("-405", "Access denied to image file");
            }
            if (msg.Contains("-407"))
            {
                msg = msg.Replace("-407", "Image chunk not found");
            }
            if (msg.Contains("-409"))
            {
                msg = msg.Replace("-409", "Image file version unsupported");
            }
            if (msg.Contains("-411"))
            {
                msg = msg.Replace("-411", "Bad magic in image file - probably not an image file");
            }
            if (msg.Contains("-413"))
            {
                msg = msg.Replace("-413", "Image corrupt or truncated");
            }
            if (msg.Contains("-415"))
            {
                msg = msg.Replace("-415", "Image password is not correct");
            }
            if (msg.Contains("-417"))
            {
                msg = msg.Replace("-417", "Image name is invalid");
            }
            if (msg.Contains("-419"))
            {
                msg = msg.Replace("-419", "Device not found. Is aip.sys installed?");
            }
            if (msg.Contains("-421"))
            {
                msg = msg.Replace("-421", "Mount attempted on existing drive");
            }
            if (msg.Contains("-423"))
            {
                msg = msg.Replace("-423", "Mount failed");
            }
            if (msg.Contains("-425"))
            {
                msg = msg.Replace("-425", "All devices in use");
            }
            if (msg.Contains("-427"))
            {
                msg = msg.Replace("-427", "Restore target volume not found");
            }
            if (msg.Contains("-429"))
            {
                msg = msg.Replace("-429", "Restore source volume in image not found");
            }
            if (msg.Contains("-431"))
            {
                msg = msg.Replace("-431", "Restore target volume too small");
            }
            if (msg.Contains("-433"))
            {
                msg = msg.Replace("-433", "Restore target volume wrong size");
            }
            if (msg.Contains("-433"))
            {
                msg = msg.Replace("-433", "Restore target volume wrong size");
            }
            if (msg.Contains("-433"))
            {
                msg = msg.Replace("-433", "Restore target volume wrong size");
            }
            if (msg.Contains("-435"))
            {
                msg = msg.Replace("-435", "The base image of a differential has been modified");
            }
            if (msg.Contains("-437"))
            {
                msg = msg.Replace("-437", "The image could not be mounted writable because it has dependent images");
            }
            if (msg.Contains("-438"))
            {
                msg = msg.Replace("-438", "The image is used");
            }
            if (msg.Contains("-439"))
            {
                msg = msg.Replace("-439", "A dependent incremential image is missing or inaccessible");
            }
            if (msg.Contains("-441"))
            {
                msg = msg.Replace("-441", "Could not assign a drive letter to a volume");
            }
            if (msg.Contains("-443"))
            {
                msg = msg.Replace("-443", "Error creating new target volume");
            }
            if (msg.Contains("-445"))
            {
                msg = msg.Replace("-445", "Cannot use Restore Disk to restore a Dynamic Disk");
            }
            if (msg.Contains("-447"))
            {
                msg = msg.Replace("-447", "Source volume must be NTFS to restore a Dynamic Disk");
            }
            if (msg.Contains("-449"))
            {
                msg = msg.Replace("-449", "The size of the volume has changed since base image was created");
            }
            if (msg.Contains("-451"))
            {
                msg = msg.Replace("-451", "The source for an Incremental or Differntial image does not match with the base image");
            }
            if (msg.Contains("-452"))
            {
                msg = msg.Replace("-452", "AIP IMAP missing");
            }
            if (msg.Contains("-455"))
            {
                msg = msg.Replace("-455", "Create source volume or disk in computer not found");
            }
            if (msg.Contains("-501"))
            {
                msg = msg.Replace("-501", "Schedule file not found");
            }
            if (msg.Contains("-503"))
            {
                msg = msg.Replace("-503", "Invalid schedule name");
            }
            if (msg.Contains("-505"))
            {
                msg = msg.Replace("-505", "Schedule corrupt");
            }
            if (msg.Contains("-507"))
            {
                msg = msg.Replace("-507", "Can't write to schedule");
            }
            if (msg.Contains("-509"))
            {
                msg = msg.Replace("-509", "Invalid schedule parameter");
            }
            if (msg.Contains("-551"))
            {
                msg = msg.Replace("-551", "File not found");
            }
            if (msg.Contains("-552"))
            {
                msg = msg.Replace("-552", "File path name too long");
            }
            if (msg.Contains("-553"))
            {
                msg = msg.Replace("-553", "No open file");
            }
            if (msg.Contains("-555"))
            {
                msg = msg.Replace("-555", "File already open");
            }
            if (msg.Contains("-557"))
            {
                msg = msg.Replace("-557", "End of file");
            }
            if (msg.Contains("-559"))
            {
                msg = msg.Replace("-559", "Error writing to file");
            }
            if (msg.Contains("-571"))
            {
                msg = msg.Replace("-571", "Socket error");
            }
            if (msg.Contains("-572"))
            {
                msg = msg.Replace("-572", "Communication data from wire is not as supposed");
            }
            if (msg.Contains("-573"))
            {
                msg = msg.Replace("-573", "wrong password for remote control");
            }
            if (msg.Contains("-574"))
            {
                msg = msg.Replace("-574", "Remote user privilegde problems");
            }
            if (msg.Contains("-575"))
            {
                msg = msg.Replace("-575", "communication data from wire is not as supposed");
            }
            if (msg.Contains("-581"))
            {
                msg = msg.Replace("-581", "Error connecting to remote computer");
            }
            if (msg.Contains("-58"))
            {
                msg = msg.Replace("-583", "Error logging on a remote user");
            }
            if (msg.Contains("-585"))
            {
                msg = msg.Replace("-585", "User is not an admin of remote computer");
            }
            if (msg.Contains("-587"))
            {
                msg = msg.Replace("-587", "WebDAV error");
            }
            if (msg.Contains("-588"))
            {
                msg = msg.Replace("-588", "FTP error");
            }
            if (msg.Contains("-591"))
            {
                msg = msg.Replace("-591", "Error logging on as network user");
            }
            if (msg.Contains("-593"))
            {
                msg = msg.Replace("-593", "Password is incorrect");
            }
            if (msg.Contains("-601"))
            {
                msg = msg.Replace("-601", "Sector Tracking was started using a different base image");
            }
            if (msg.Contains("-603"))
            {
                msg = msg.Replace("-603", "Source volume is not being tracked");
            }
            if (msg.Contains("-605"))
            {
                msg = msg.Replace("-605", "Tracking was started using a different base image");
            }
            if (msg.Contains("-611"))
            {
                msg = msg.Replace("-611", "E-Mail not configured");
            }
            if (msg.Contains("-612"))
            {
                msg = msg.Replace("-612", "E-Mail Server return an error");
            }
            if (msg.Contains("-701"))
            {
                msg = msg.Replace("-701", "Pipeline error");
            }
            if (msg.Contains("-702"))
            {
                msg = msg.Replace("-702", "Disk is full");
            }
            if (msg.Contains("-710"))
            {
                msg = msg.Replace("-710", "Same Name error to file/folder copy and rename");
            }
            if (msg.Contains("-800"))
            {
                msg = msg.Replace("-800", "Virtual disk partition layout couldn't be read");
            }
            if (msg.Contains("-901"))
            {
                msg = msg.Replace("-901", "No Protection");
            }
            if (msg.Contains("-902"))
            {
                msg = msg.Replace("-902", "License or evaluation term has expired");
            }
            if (msg.Contains("-903"))
            {
                msg = msg.Replace("-903", "License is already activated");
            }
            if (msg.Contains("-904"))
            {
                msg = msg.Replace("-904", "Serial number or activation key is invalid");
            }
            if (msg.Contains("-905"))
            {
                msg = msg.Replace("-905", "The activation was successfully");
            }
            if (msg.Contains("-906"))
            {
                msg = msg.Replace("-906", "License term has expired for the IT Pro edition");
            }
            if (msg.Contains("-990"))
            {
                msg = msg.Replace("-990", "Time out error");
            }
            if (msg.Contains("-999"))
            {
                msg = msg.Replace("-999", "Some unexpected Windows error");
            }


            // A message with none of the listed codes is returned unchanged.
            return msg;


        }

        /// <summary>
        /// Searches the installed-programs list, first with false and then with true as the
        /// argument, for a key holding the product name but not Creator. When several keys match,
        /// the last one in the dictionary's enumeration order wins. The second search runs only if
        /// the first left DisplayName empty. Errors are logged, and the ProductInfo found so far is
        /// returned, which may be the empty one created at the start.
        /// </summary>
        public ProductInfo getInstalledProductName()
        {
            ProductInfo prInfo = new ProductInfo();
            try
            {
                //x64

                Dictionary<string, ProductInfo> installedApps = InstalledPrograms.GetInstalledPrograms(false);
                foreach (string currApp in installedApps.Keys)
                {
                    // Any key containing Creator is excluded, which already covers the longer
                    // Creator name tested first.
                    if (currApp.Contains("ActiveImage Protector") && !currApp.Contains("ActiveImage Protector IT Pro Edition Creator") && !currApp.Contains("Creator"))
                    {
                        prInfo = installedApps[currApp];
                    }
                }

                // The second list is searched only when the first gave no match with a display
                // name.
                if (string.IsNullOrEmpty(prInfo.DisplayName))
                {
                    //x32
                    Dictionary<string, ProductInfo> installedAppsX86 = InstalledPrograms.GetInstalledPrograms(true);
                    foreach (string currApp in installedAppsX86.Keys)
                    {
                        if (!currApp.Contains("ActiveImage Protector IT Pro Edition Creator") && !currApp.Contains("Creator") && currApp.Contains("ActiveImage Protector"))
                        {
                            prInfo = installedAppsX86[currApp];
                        }
                    }
                }

            }
            catch (Exception wmiEx)
            {
                // Errors from either search are logged. The method then returns whatever prInfo
                // holds at that point.
                log4.Error("NetJapan ActiveImage, check Install", wmiEx);
            }

            return prInfo;
        }
    }
}
