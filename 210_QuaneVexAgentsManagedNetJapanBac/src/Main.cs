/*
 * Runs a health check for a backup product that is driven through a command-line wrapper. When the
 * product's service is absent it installs the product; otherwise it reports on the license,
 * pending reboots, services and backup jobs. The agent's execute reads the parameters, fills in
 * defaults and hands them to checkManagedNetJapanHealth on a long-lived helper instance. That
 * method fills the shared Result with keyed values and builds a text report that becomes the
 * Result message. The helper remembers the last username, password, target and time it applied, so
 * profiles are rebuilt only when one of them changes, and no path resets an Error state once set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Client.MAB.NetJapan;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.ManagedNetJapanBackupAgent
{
    public class ManagedBackupFuncs
    {
        /// <summary>
        /// Path of the setup log whose last line is reported after a failed install; it is read
        /// only when the file exists and an installer event was found.
        /// </summary>
        private const string SETUP_LOG = "C:\\Windows\\aipinstalllog.log";

        /// <summary>
        /// The logger is keyed by the agent type, so both classes in this file write to the same
        /// log category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedNetJapanBackupAgent));

        /// <summary>
        /// Concatenation of the username, password, target and time last passed to
        /// createSchedulesAndProfiles. It starts empty, so with a non-empty target the first check
        /// on an installed system rebuilds the profiles once for this instance.
        /// </summary>
        private string lastTargetCombination = string.Empty;

        /// <summary>
        /// Either installs the product or checks it, never both in one call. After a successful
        /// install the state is Parameter, and the product, service and job checks wait for the
        /// next run. The result passed in is modified and returned, and its Message is replaced by
        /// the report built in sb.
        /// </summary>
        public Result checkManagedNetJapanHealth(string licenseKey, string username, string password, string backupTarget,
            string backupTime, double maxDaysWithoutABackup, int minDaysBeforeLicenseExpires, IContainerLink link, Result result)
        {
            // Collects the human-readable report; the product, service and backup sections are
            // written only on the check path.
            var sb = new System.Text.StringBuilder();
            //StandardOut
            sb.AppendLine("Managed NetJapan Overview");
            sb.AppendLine("----------------------------------------");

            ManagedNetJapan mngdNetJapn = new ManagedNetJapan();

            try
            {
                // Presence is decided only by whether isInstalled can query the product's service.
                if (!this.isInstalled())
                {
                    // The license key and container link go to the installer; any non-zero return
                    // value is handled as a failed install.
                    int retVal = mngdNetJapn.install(licenseKey, link);
                    if (retVal != 0)
                    {
                        result.State = ResultState.Error;
                        // Install error details are attached only when the Application log has an
                        // event with ID 10005 from source MsiInstaller and the setup log exists;
                        // otherwise only the exit code is recorded.
                        EventData msiEvt = EventLog.getSingleEvent("Application", "MsiInstaller", 10005, false);
                        ResultValue installError = new ResultValue(ResultState.Error);
                        sb.AppendLine("--ERROR: Installation failed with exit code " + retVal);
                        if (msiEvt != null && File.Exists(SETUP_LOG))
                        {
                            // Reads the whole setup log but keeps only its final line as the
                            // message.
                            string lastErrorMsg = FileTools.ReadAllLines(SETUP_LOG).Last();
                            installError.addValue("msiEvtMsg", lastErrorMsg);
                            sb.AppendLine("---Last known msi error: " + lastErrorMsg);
                        }

                        installError.addValue("errCode", retVal);
                        result.addValue("installErr", installError);
                    }
                    else
                    {
                        //to let the platform collect the schedules correctly we  give the setup a little time
                        Thread.Sleep(30000);

                        // The callee takes the backup time before the target, unlike the parameter
                        // order of this method.
                        mngdNetJapn.createSchedulesAndProfiles(username, password, backupTime, backupTarget);
                        this.lastTargetCombination = username
                                                     + password
                                                     + backupTarget
                                                     + backupTime;
                        // Parameter rather than OK marks this run as setup only; no product data
                        // has been collected yet.
                        result.State = ResultState.Parameter;
                    }
                }
                else
                {
                    // The plain concatenation is compared, so a change in any of the four values
                    // rebuilds the schedules and profiles before the checks run.
                    if (username
                        + password
                        + backupTarget
                        + backupTime != this.lastTargetCombination)
                    {
                        log4.Debug("updated profiles");
                        mngdNetJapn.createSchedulesAndProfiles(username, password, backupTime, backupTarget);
                        this.lastTargetCombination = username
                                                     + password
                                                     + backupTarget
                                                     + backupTime;
                    }

                    NetJapanProduct prod = null;
                    try
                    {
                        // A failure of the command-line tool surfaces as the CLIException handled
                        // below.
                        prod = mngdNetJapn.getProductInfo();

                        ResultValue productInfo = new ResultValue(ResultState.Normal);
                        var n = prod.ProductName;
                        sb.AppendLine("--Product: " + prod.ProductName);
                        sb.AppendLine("--Version: " + prod.Version);

                        productInfo.addValue("name", prod.ProductName);
                        productInfo.addValue("version", prod.Version);

                        // A day count of zero or less is treated as an unlimited license. With the
                        // default threshold of 30, 45 days is OK, 20 days is Error, and 0 goes to
                        // the unlimited branch.
                        if (prod.RemainingLicenseInDays > 0)
                        {
                            if (prod.RemainingLicenseInDays < minDaysBeforeLicenseExpires)
                            {
                                result.State = ResultState.Error;
                                productInfo.addValue("licState", ResultState.Error);
                                sb.AppendLine("--ERROR: License expires in " + prod.RemainingLicenseInDays + " days");
                            }
                            else
                            {
                                productInfo.addValue("licState", ResultState.OK);
                                sb.AppendLine("--OK: License expires in " + prod.RemainingLicenseInDays + " days");
                            }

                            productInfo.addValue("licDays", prod.RemainingLicenseInDays);
                        }
                        else
                        {
                            productInfo.addValue("licState", ResultState.OK);
                            sb.AppendLine("--OK: License is not limited.");
                            productInfo.addValue("licDays", "unlimited");
                        }

                        // A pending rename of the product's activation or driver-check DLL means a
                        // restart is outstanding; this sets Error, but the remaining checks still
                        // run.
                        if (this.detectRebootRequired())
                        {
                            result.State = ResultState.Error;
                            sb.AppendLine("--ERROR: An reboot is required! Till then no backups are made!");
                            productInfo.addValue("rebootReq", 1);
                        }

                        result.addValue("productInfo", productInfo);
                    }
                    catch (CLIException cliEx) { 
                        ResultValue cliProdError = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                        cliProdError.addValue("msg", cliEx.CliMessage);
                        result.addValue("cliProdErr", cliProdError);
                        sb.AppendLine("--ERROR: We could not execute the CLI for product info!");
                        sb.AppendLine("-------Output from CLI: " + cliEx.CliMessage);       
                    }

                    sb.AppendLine();
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("----------------------------------------------------");
                    List<string> searchFor = new List<string>();
                    searchFor.Add("ActiveImage Protector");
                    // Lists the automatic-start services matched by the "ActiveImage Protector"
                    // filter through the Services helper; each one becomes a "svcList" entry.
                    List<ServiceController> list = Services.getAutomaticServices(searchFor, false);
                    foreach (ServiceController c in list)
                    {
                        ResultValue svcInfo = null;
                        // Any status other than Running, including a pending start, counts as an
                        // error.
                        if (c.Status != ServiceControllerStatus.Running)
                        {
                            sb.AppendLine("---ERROR: " + c.DisplayName + " has a bad state: " + c.Status);
                            result.State = ResultState.Error;
                            svcInfo = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            sb.AppendLine("---OK: " + c.DisplayName + " is running");
                            svcInfo = new ResultValue(ResultState.OK);
                        }

                        svcInfo.addValue("name", c.ServiceName);
                        svcInfo.addValue("dispName", c.DisplayName);
                        svcInfo.addValue("svcState", c.Status.ToString());
                        result.addValue("svcList", svcInfo);
                    }

                    sb.AppendLine();
                    sb.AppendLine("Backup Overview");
                    sb.AppendLine("------------------------------------");
                    int enabledJobs = 0;
                    // Each job adds one "jobInfo" value; the enabled, last-result and age checks
                    // each set Error on their own.
                    foreach (BackupJob job in prod.Jobs)
                    {
                        enabledJobs++;
                        ResultValue backupJobInfo = new ResultValue(ResultState.Normal);
                        
                        sb.AppendLine("--Name: " + job.Name);

                        backupJobInfo.addValue("name", job.Name);
                        
                        if (!job.IsEnabled)
                        {
                            result.State = ResultState.Error;
                            backupJobInfo.addValue("enableState", ResultState.Error);
                            sb.AppendLine("--ERROR: is not enabled!");
                        }
                        else
                        {
                            backupJobInfo.addValue("enableState", ResultState.OK);
                            sb.AppendLine("--OK: is enabled!");
                            backupJobInfo.addValue("isEnabled", 1);
                        }

                        // Only BackupState.Success counts as OK; for any other result the job's
                        // last status message is attached.
                        if (job.LastResult != BackupState.Success)
                        {
                            result.State = ResultState.Error;
                            backupJobInfo.addValue("jobState", ResultState.Error);
                            sb.AppendLine("--ERROR: Job status is " + job.LastResult);
                            sb.AppendLine("-----Message: " + job.LastStatusMessage);
                            backupJobInfo.addValue("errMsg", job.LastStatusMessage);
                        }
                        else
                        {
                            backupJobInfo.addValue("jobState", ResultState.OK);
                            sb.AppendLine("--OK: Job status is " + job.LastResult);
                        }

                        backupJobInfo.addValue("jobStateStr", job.LastResult.ToString());

                        // Stays -1 for a job whose LastRunTime is DateTime.MinValue, which is also
                        // flagged with "noBkpRun". Otherwise the age is rounded to one decimal, so
                        // a run 3 days 12 hours ago gives 3.5.
                        double lastBkupInDays = -1;
                        if (job.LastRunTime != DateTime.MinValue)
                        {
                            lastBkupInDays = Math.Round((DateTime.Now - job.LastRunTime).TotalDays, 1);
                        }
                        else
                        {
                            backupJobInfo.addValue("noBkpRun", 1);
                        }

                        log4.Debug("lastBkupInDays: " + lastBkupInDays);

                        // A negative maximum turns the age check off and reports the date only as
                        // information. With the default of 8, a job last run 9.5 days ago is Error
                        // and one from 3.5 days ago is OK.
                        if (maxDaysWithoutABackup >= 0)
                        {
                            if (lastBkupInDays > maxDaysWithoutABackup)
                            {
                                result.State = ResultState.Error;
                                backupJobInfo.addValue("lastRunTimeState", ResultState.Error);
                                sb.AppendLine("--ERROR: Last backup is from " + job.LastRunTime);
                            }
                            else
                            {
                                backupJobInfo.addValue("lastRunTimeState", ResultState.OK);
                                sb.AppendLine("--OK: Last backup is from " + job.LastRunTime);
                            }
                        }
                        else
                        {
                            backupJobInfo.addValue("lastRunTimeState", ResultState.Normal);
                            sb.AppendLine("--Information: Last backup is from " + job.LastRunTime);
                        }

                        // The run time is stored in its string form even for a job that never ran.
                        backupJobInfo.addValue("lastRunTime", job.LastRunTime.ToString());
                        backupJobInfo.addValue("lastRunTimeInDays", lastBkupInDays);

                        result.addValue("jobInfo", backupJobInfo);
                    }

                    // Adds a single "noBkupFound" error entry when the product reports no jobs.
                    if (prod.Jobs.Count == 0 || enabledJobs == 0)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noBkupFound", new ResultValue(ResultState.Error));
                        sb.AppendLine("--ERROR: No (active) backup jobs found!!");
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception from install, profile setup or the checks ends here. Details go
                // only to the debug log, the result gets a generic "unknownErr" entry, and report
                // text written so far is kept.
                log4.Debug("ManagedNetJapan, execute", e);
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                sb.AppendLine("--ERROR: An unknown error has occured during the execution of the ManagedNetJapan check");
            }

            // The report always replaces the message, including after an install or a caught
            // error.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// The product counts as installed when a ServiceControllerEx for the AipService service
        /// can be built and its PathName read; any exception means not installed.
        /// </summary>
        public bool isInstalled()
        {
            bool isInstalled = false;
            try
            {
                string aipPath = new ServiceControllerEx("AipService").PathName;
                isInstalled = true;
            }
            catch (Exception)
            {
            }

            log4.Debug("isInstalled: " + isInstalled);
            return isInstalled;
        }

        /// <summary>
        /// Scans the PendingFileRenameOperations multi-string value under Session Manager. Any
        /// exception, such as a missing key or a value that is not a string array, leaves the
        /// answer false.
        /// </summary>
        private bool detectRebootRequired()
        {
            bool required = false;
            try
            {
                using (RegistryKey subkey =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    foreach (string val in (string[])subkey.GetValue("PendingFileRenameOperations", ""))
                    {
                        if (val.Contains("AipActivation.dll") || val.Contains("CheckAIPDriver.dll"))
                        {
                            required = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            
            return required;
        }
    }

    /// <summary>
    /// AgentAttribute gives the agent its name, identifier and category metadata.
    /// </summary>
    [AgentAttribute("ManagedNetJapanBackupAgent",
        "C3D3EFDA-A2C8-4AA6-BF8C-B991B41F353B", true, Author = "Alex Sample",
        Version = "1.0", CreateDate = "16.03.2018", Category = "backup")]
    public class ManagedNetJapanBackupAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedNetJapanBackupAgent));

        /// <summary>
        /// One helper per agent instance, so its stored profile combination lasts across execute
        /// calls on the same agent.
        /// </summary>
        private ManagedBackupFuncs funcs = new ManagedBackupFuncs();

        /// <summary>
        /// Returns early with state Parameter and no summary when the license key or backup target
        /// is missing. Otherwise optional values fall back to defaults: empty credentials, 8 days
        /// without a backup, 30 license days and a 20:00 backup time.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 1, Guid);
            if (this.no_arguments())
            {
                result.State = ResultState.Parameter;
                return result;
            }

            try
            {
                string licenseKey = this.Parameter["licenseKey"];
                string backupTarget = this.Parameter["backupTarget"];

                string username = string.Empty;
                string password = string.Empty;
                if (!this.isParameterEmpty("username"))
                {
                    username = this.Parameter["username"];
                }

                if (!this.isParameterEmpty("password"))
                {
                    password = this.Parameter["password"];
                }

                double maxDaysWithoutABackup = 8;
                if (!this.isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string maxDaysStr = this.Parameter["maxDaysWithoutABackup"];
                    // A comma is swapped for a dot and the value is parsed with the invariant
                    // culture, so "1.5" and "1,5" both parse to 1.5 on any machine. If TryParse
                    // fails it sets the value to 0, which replaces the default of 8 and marks
                    // every job older than 0 days as an error.
                    if (maxDaysStr.Contains(","))
                    {
                        maxDaysStr = maxDaysStr.Replace(",", ".");
                    }

                    double.TryParse(maxDaysStr, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                }

                int minDaysLicenseDaysLeft = 30;
                try
                {
                    if (!this.isParameterEmpty("minDaysLicenseDaysLeft"))
                    {
                        string minDaysStr = this.Parameter["minDaysLicenseDaysLeft"];
                        // A dot becomes a comma. For an int, "7.0" becomes "7,0", which does not
                        // parse, so the threshold becomes 0 and the license never counts as
                        // expiring soon.
                        if (minDaysStr.Contains("."))
                        {
                            minDaysStr = minDaysStr.Replace(".", ",");
                        }

                        int.TryParse(minDaysStr, out minDaysLicenseDaysLeft);
                    }
                }
                catch (Exception) { }

                // The time string is passed on as given, with no format check here.
                string backupTime = "20:00";
                try
                {
                    if (!this.isParameterEmpty("backupTime"))
                    {
                        backupTime = this.Parameter["backupTime"];
                    }
                }
                catch (Exception) { }

                // The helper returns the result it received, now filled; the summary below is
                // added afterwards.
                result = this.funcs.checkManagedNetJapanHealth(licenseKey, username, password, backupTarget, backupTime,
                    maxDaysWithoutABackup,
                    minDaysLicenseDaysLeft, this.ContainerLink, result);
            }
            catch (Exception e)
            {
                // Reached when a required parameter lookup or the helper throws outside its own
                // catch; the message is replaced by a fixed text.
                log4.Error("NetJapan Managed Backup unknownInit", e);
                result.Message = "Unknown error occured while initialisating the Managed NetJapan Backup check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary copies the final state, so it is Error if any check failed.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        /// <summary>
        /// True when either required parameter is empty; username and password stay optional.
        /// </summary>
        public bool no_arguments()
        {
            return this.isParameterEmpty("licenseKey") || this.isParameterEmpty("backupTarget");
        }
    }
}
