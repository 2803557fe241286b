using log4net;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System;
using log4net.Config;
using QuaneVex.DataTypes.Agents;
using System.Collections.Generic;
using System.ServiceProcess;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.Sensor;
using System.Diagnostics;
using QuaneVex.Agents.Helpers.OCC;
using System.Globalization;

namespace QuaneVex.Agents.VeeamForOffice365Agent
{
    public class Veeam365Funcs
    {
        /// <summary>
        /// The logger is looked up with the agent type rather than this class, so these messages
        /// appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VeeamForOffice365Agent));
        /// <summary>
        /// Cached across calls on the same instance; getVeeamFor365Health replaces it only when it
        /// is null or its ExpiryDate has passed, so one login serves many checks.
        /// </summary>
        private LoginToken token;
        private const string LICENSE_REGISTRY_PATH = "SOFTWARE\\Veeam\\Veeam Backup for Microsoft Office 365\\license";
        /// <summary>
        /// Replaced on every login attempt that gets as far as storing it, and handed to jobRequest
        /// and the session-list request so they send the cookies returned by the token endpoint.
        /// </summary>
        private CookieContainer cookieCont;

        /// <summary>
        /// Checks run only while result.State is still Ok after the initialisation block, so the
        /// caller must pass in a Result whose State is Ok. Every later section can set Failure, but
        /// nothing here sets the state back to Ok. A maxDaysTillLicenseExpiration of -1 turns off
        /// the whole license section, and a maxDayTillSupportExpiration of -1 makes the support
        /// date informational only. The report text is always stored in result.Message, even after
        /// an early failure.
        /// </summary>
        public Result getVeeamFor365Health(string username, string password, string port, string ignoredJobsRAW, double maxDaysSinceLastBackup, bool ignoreWarnings, double maxDaysTillLicenseExpiration, double maxDayTillSupportExpiration, bool checkCopyJobs, Result result)
        {
            StringBuilder resultOutput = new StringBuilder();
            resultOutput.AppendLine("Veeam Backup for Office365 Overview");
            resultOutput.AppendLine("----------------------------------------------------------");


            // Stays empty if the initialisation block throws before the ignore list is parsed, but
            // in that case State is Failure and the job checks never run anyway.
            List<string> ignoredJobs = new List<string>();
            // Set only when the product is found, so the license section is skipped on machines
            // where isInstalled returned false.
            bool checkLicense = false;
            try
            {
                // A missing installation sets Failure but still lets the login attempt below run;
                // because the state is no longer Ok, none of the later sections execute.
                if (!isInstalled())
                {
                    result.State = ResultState.Failure;
                    resultOutput.AppendLine("--Error: Product was not found on the system!");
                    result.addValue("notInstalled", new ResultValue(ResultState.Failure));
                }
                else
                {
                    checkLicense = true;
                }

                bool performLogin = false;
                if (token != null)
                {
                    DateTime currentTime = DateTime.Now;

                    // CompareTo above zero means the current time is strictly after the stored
                    // expiry, so a token is still reused at the exact expiry instant and renewed
                    // from the next tick on.
                    if (currentTime.CompareTo(token.ExpiryDate) > 0)
                    {
                        performLogin = true;
                    }

                }
                else
                {
                    performLogin = true;
                }

                if (performLogin)
                {
                    try
                    {
                        // getLoginToken catches its own request and parsing errors and returns
                        // null, so the null branch is the usual failure path; the catch below only
                        // covers exceptions thrown outside that method.
                        token = getLoginToken(username, password, port);
                        if (token == null)
                        {
                            result.State = ResultState.Failure;
                            result.addValue("credErr", new ResultValue(ResultState.Failure));
                            log4.Debug("Login error occured");
                            resultOutput.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Login error occured", ex);
                        resultOutput.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                        result.State = ResultState.Failure;
                        result.addValue("credErr", new ResultValue(ResultState.Failure));
                    }
                }
                // Parsed after the login, so a malformed ignore list lands in the outer catch and
                // is reported as an initialisation error.
                ignoredJobs = OCCRemoteListParser.parseRemoteList(ignoredJobsRAW);

            }
            catch (Exception ex)
            {
                result.State = ResultState.Failure;
                log4.Error("Veeam365 init failure", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
                resultOutput.AppendLine("--An unknown error occured during the initialisation of our Veeam For Office365 check");
            }

            // Only reached with a clean start: installed, logged in and ignore list parsed. Any
            // earlier failure skips every section and leaves only the init lines in the report.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    resultOutput.AppendLine();
                    resultOutput.AppendLine("Job Overview");
                    resultOutput.AppendLine("-------------------------------------");
                    // includeSessionInfo is true, so every regular job triggers its own session
                    // and log requests; copy jobs are parsed without session data. Errors inside
                    // getVeeamJobs yield an empty list rather than an exception.
                    List<Job> jobList = getVeeamJobs(port, token, true, checkCopyJobs);

                    List<ResultValue> failedJobReValList = new List<ResultValue>();
                    List<ResultValue> succJobReValList = new List<ResultValue>();

                    int successJobs = 0;
                    foreach (Job job in jobList)
                    {
                        // Name matching is exact and case-sensitive through List.Contains. Ignored
                        // or disabled jobs are left out of the report, the counters and the item
                        // lists.
                        if (!ignoredJobs.Contains(job.Name) && job.IsEnabled)
                        {
                            resultOutput.AppendLine("--Check on " + job.Name);
                            ResultValue jobOVVal = new ResultValue(ResultState.Information);
                            bool failedJob = false;
                            jobOVVal.addValue("name", job.Name);
                            // A job whose lastRun field could not be read carries
                            // DateTime.MinValue here unless its latest session supplied an end
                            // time, so the age test sees the oldest possible date.
                            if (!BackupDate.backupValidForTimeSpan(job.LastRuntime, maxDaysSinceLastBackup))
                            {
                                result.State = ResultState.Failure;
                                jobOVVal.addValue("runTimeState", ResultState.Failure);
                                resultOutput.AppendLine("-----ERROR: Last runtime is from " + job.LastRuntime.ToString());
                                failedJob = true;
                            }
                            else
                            {
                                jobOVVal.addValue("runTimeState", ResultState.Ok);
                                resultOutput.AppendLine("-----OK: Last runtime is from " + job.LastRuntime.ToString());
                            }

                            jobOVVal.addValue("runTimeStateStr", job.LastRuntime);
                            // Status strings are compared exactly: Success and Running pass,
                            // Warning becomes Information only when ignoreWarnings is set, and
                            // every other value, including an empty one, fails and attaches the
                            // last log message.
                            if (job.Status != "Success" && job.Status != "Running")
                            {
                                if (job.Status == "Warning" && ignoreWarnings)
                                {
                                    jobOVVal.addValue("jobState", ResultState.Information);
                                    resultOutput.AppendLine("-----INFO: Job state is " + job.Status);
                                }
                                else
                                {
                                    result.State = ResultState.Failure;
                                    jobOVVal.addValue("jobState", ResultState.Failure);
                                    resultOutput.AppendLine("-----ERROR: Job state is " + job.Status);
                                    resultOutput.AppendLine("---------Last known message: " + job.LastLog);
                                    jobOVVal.addValue("msg", job.LastLog);
                                    failedJob = true;
                                }
                            }
                            else
                            {
                                jobOVVal.addValue("jobState", ResultState.Ok);
                                resultOutput.AppendLine("-----OK: Job state is " + job.Status);
                            }
                            jobOVVal.addValue("jobStateStr", job.Status);

                            // A job counts as successful only when both the runtime and the status
                            // checks passed; a warning downgraded to Information still counts as
                            // success.
                            if (!failedJob)
                            {
                                successJobs++;
                                succJobReValList.Add(jobOVVal);
                            }
                            else
                            {
                                failedJobReValList.Add(jobOVVal);
                            }
                        }
                    }

                    // Zero jobs covers an empty API answer, a failed request (getVeeamJobs returns
                    // an empty list on error) and the case where every job was ignored or
                    // disabled; all of them fail the check.
                    if (failedJobReValList.Count + succJobReValList.Count == 0)
                    {
                        result.State = ResultState.Failure;
                        resultOutput.AppendLine("--ERROR: No jobs found!");
                        result.addValue("noJobsFnd", new ResultValue(ResultState.Failure));
                    }
                    else
                    {
                        ResultValue jobOVVal;
                        if (failedJobReValList.Count > 0)
                        {
                            result.State = ResultState.Failure;
                            jobOVVal = new ResultValue(ResultState.Failure);
                        }
                        else
                        {
                            jobOVVal = new ResultValue(ResultState.Ok);
                        }

                        jobOVVal.addValue("succCnt", successJobs);
                        // One counter spans both loops, so at most 30 items are attached and
                        // failed jobs come first. With 25 failed and 10 successful jobs, all 25
                        // failures and the first 5 successes are attached, while succCnt still
                        // reports 10.
                        int outputLimiter = 0;
                        foreach (ResultValue item in failedJobReValList)
                        {
                            if (outputLimiter < 30)
                            {
                                jobOVVal.addValue("items", item);
                            }
                            outputLimiter++;
                        }

                        foreach (ResultValue item in succJobReValList)
                        {
                            if (outputLimiter < 30)
                            {
                                jobOVVal.addValue("items", item);
                            }
                            outputLimiter++;
                        }

                        result.addValue("jobInfo", jobOVVal);
                    }

                    // Errors in the repository section are only logged at debug level here; they
                    // neither change State nor add a result value, so the job and service checks
                    // still stand.
                    try
                    {
                        // token is non-null at this point, because a failed login would have set
                        // Failure and kept this block from running.
                        List<BackupRepository> repoList = getBackupRepositories(port, token.AccessToken);
                        resultOutput.AppendLine();
                        resultOutput.AppendLine("Backup Repository Overview");
                        resultOutput.AppendLine("-------------------------------------------");
                        List<ResultValue> repoRVList = new List<ResultValue>();
                        int goodRepos = 0;
                        // An empty repository list adds no backupRepo value and writes only the
                        // section header.
                        if (repoList.Count > 0)
                        {
                            foreach (BackupRepository repo in repoList)
                            {
                                ResultValue repoVal = null;
                                log4.Debug("check on "+repo.Name + " bool is "+repo.IsOutOfSync.ToString());
                                if (repo.IsOutOfSync)
                                {
                                    repoVal = new ResultValue(ResultState.Failure);
                                    result.State = ResultState.Failure;
                                    resultOutput.AppendLine("--ERROR:  " + repo.Name + " is out of sync");
                                }
                                else
                                {
                                    repoVal = new ResultValue(ResultState.Ok);
                                    resultOutput.AppendLine("--OK:  " + repo.Name + " is synchronized");
                                    goodRepos++;
                                }
                                repoVal.addValue("name", repo.Name);
                                repoRVList.Add(repoVal);
                            }

                            if (repoRVList.Count > 0)
                            {
                                ResultValue repoOVVal = null;

                                // goodRepos differs from the list size exactly when at least one
                                // repository was out of sync; State was already set to Failure in
                                // the loop, and this sets it again for the summary.
                                if (goodRepos != repoRVList.Count)
                                {
                                    result.State = ResultState.Failure;
                                    repoOVVal = new ResultValue(ResultState.Failure);
                                }
                                else
                                {
                                    repoOVVal = new ResultValue(ResultState.Ok);
                                }

                                repoOVVal.addValue("succCnt", goodRepos);

                                // Unlike the job items, repository items are not capped, so every
                                // repository is attached.
                                repoRVList.ForEach(item => repoOVVal.addValue("items", item));

                                result.addValue("backupRepo", repoOVVal);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        log4.Debug("BackupRepos error", ex);
                    }

                    // The three service names are passed to the shared helper; only the
                    // controllers it returns are checked here.
                    List<ServiceController> serviceControllers = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string> { "Veeam.Archiver.RESTful.Service", "Veeam.Archiver.Service", "Veeam.Archiver.Proxy" }, false);
                    List<ResultValue> svcRVList = new List<ResultValue>();
                    int cnt = 0;
                    resultOutput.AppendLine();
                    resultOutput.AppendLine("Service Overview");
                    resultOutput.AppendLine("-------------------------------------------");
                    foreach (ServiceController svc in serviceControllers)
                    {
                        ResultValue svcVal = null;

                        // Any status other than Running, such as StartPending, Stopped or Paused,
                        // counts as a failure for that service.
                        if (svc.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Failure;
                            svcVal = new ResultValue(ResultState.Failure);
                            resultOutput.AppendLine("-ERROR: " + svc.DisplayName + " has a bad state " + svc.Status.ToString());
                        }
                        else
                        {
                            cnt++;
                            svcVal = new ResultValue(ResultState.Ok);
                            resultOutput.AppendLine("-OK: " + svc.DisplayName + " has state " + svc.Status.ToString());
                        }

                        svcVal.addValue("dispName", svc.DisplayName);
                        svcVal.addValue("svcName", svc.ServiceName);
                        svcVal.addValue("svcState", svc.Status.ToString());
                        svcRVList.Add(svcVal);
                    }

                    ResultValue svcOVVal = null;

                    // cnt matches the list size only when every returned service is running; an
                    // empty list gives 0 equal to 0, so the summary is Ok with startCnt 0.
                    if (cnt != svcRVList.Count)
                    {
                        result.State = ResultState.Failure;
                        svcOVVal = new ResultValue(ResultState.Failure);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.Ok);
                    }

                    svcOVVal.addValue("startCnt", cnt);
                    svcRVList.ForEach(item => svcOVVal.addValue("items", item));

                    result.addValue("svcInfo", svcOVVal);

                    // Because this gate wraps the whole section, passing -1 here also skips the
                    // support-date check, whatever maxDayTillSupportExpiration holds.
                    if (maxDaysTillLicenseExpiration != -1)
                    {
                        // license check
                        if (checkLicense)
                        {

                            try
                            {

                                resultOutput.AppendLine("");
                                resultOutput.AppendLine("License Overview");
                                resultOutput.AppendLine("-------------------------------------");
                                bool licCheck = false;

                                // check 64bit registry
                                using (RegistryKey localKeyx64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                                {
                                    using (RegistryKey subKeyx64 = localKeyx64.OpenSubKey(LICENSE_REGISTRY_PATH, false))
                                    {
                                        if (subKeyx64 != null)
                                        {
                                            log4.Debug("found regKey license ");

                                            // The cast expects a binary registry value: a value of
                                            // another type throws and ends up in the catch below
                                            // as no license information, while a missing value
                                            // gives null and skips parsing.
                                            var ut = (byte[])subKeyx64.GetValue("Lic1");
                                            if (ut != null)
                                            {
                                                // The hex round trip turns each byte into one char
                                                // with the same code, so the text is read byte by
                                                // byte with no character encoding applied before the
                                                // XML parse.
                                                string conv_ut = FromHexString(ByteArrayToHexString(ut));
                                                List<VeeamLicense> licenceList = getLicensesFromRegistryData(conv_ut);
                                                if (licenceList.Count > 0)
                                                {
                                                    foreach (VeeamLicense license in licenceList)
                                                    {

                                                        string productName = "Veeam Backup for Microsoft Office 365";
                                                        log4.Debug("lic package:" + license.Package);
                                                        // An entry matches either on its exact product name
                                                        // or on a package string containing the marker;
                                                        // several matching entries are each checked and
                                                        // reported separately.
                                                        if (license.Product ==productName || license.Package.Contains("M365")) 
                                                        {
                                                            log4.Debug("lic entry");
                                                            licCheck = true;
                                                            bool license_err = false;
                                                            // The cast truncates toward zero: an expiry 10.7
                                                            // days ahead gives 10, and an expiry already passed
                                                            // gives a negative count. With a threshold of 14, 10
                                                            // fails.
                                                            int daysLeft = (int)(license.ExpirationDate - DateTime.Now).TotalDays;
                                                            int suppDaysLeft = (int)(license.SupportExpirationDate - DateTime.Now).TotalDays;
                                                            ResultValue licOVVal = null;
                                                            if (maxDaysTillLicenseExpiration != -1)
                                                            {
                                                                // The comparison is strict, so daysLeft equal to the
                                                                // threshold still passes; with a threshold of 30, 30
                                                                // days left is Ok and 29 is Failure.
                                                                if (daysLeft < maxDaysTillLicenseExpiration)
                                                                {
                                                                    licOVVal = new ResultValue(ResultState.Failure);
                                                                    result.State = ResultState.Failure;
                                                                    license_err = true;
                                                                    resultOutput.AppendLine("   --ERROR: License is only for " + daysLeft.ToString() + " days valid.");
                                                                    resultOutput.AppendLine("   -----------Expiry date: " + license.ExpirationDate.ToLocalTime().ToShortDateString());
                                                                }
                                                                else
                                                                {
                                                                    licOVVal = new ResultValue(ResultState.Ok);
                                                                    resultOutput.AppendLine("   --OK: Licence is valid till " + license.ExpirationDate.ToLocalTime().ToShortDateString());
                                                                }
                                                            }
                                                            else
                                                            {
                                                                licOVVal = new ResultValue(ResultState.Information);
                                                                resultOutput.AppendLine("   --INFORMATION: Licence is valid till " + license.ExpirationDate.ToLocalTime().ToShortDateString());
                                                            }

                                                            if (maxDayTillSupportExpiration != -1)
                                                            {
                                                                // Uses the same strict less-than rule as the license
                                                                // date; support dates that were missing from the
                                                                // license text were already set to the expiry date
                                                                // by getLicensesFromRegistryData.
                                                                if (suppDaysLeft < maxDayTillSupportExpiration)
                                                                {
                                                                    result.State = ResultState.Failure;
                                                                    license_err = true;
                                                                    licOVVal.addValue("suppState", ResultState.Failure);
                                                                    resultOutput.AppendLine("   -----------ERROR: Support date: " + license.SupportExpirationDate.ToLocalTime().ToShortDateString());
                                                                }
                                                                else
                                                                {
                                                                    licOVVal.addValue("suppState", ResultState.Ok);
                                                                    resultOutput.AppendLine("   -----------OK: Support date: " + license.SupportExpirationDate.ToLocalTime().ToShortDateString());
                                                                }
                                                            }
                                                            else
                                                            {
                                                                licOVVal.addValue("suppState", ResultState.Information);
                                                                resultOutput.AppendLine("   -----------INFORMATION: Support date: " + license.SupportExpirationDate.ToLocalTime().ToShortDateString());
                                                            }

                                                            // ovState sums up the entry: Failure if either date
                                                            // check failed, otherwise Ok when at least one check
                                                            // was active.
                                                            if (license_err)
                                                            {
                                                                licOVVal.addValue("ovState", ResultState.Failure);
                                                            }
                                                            else if (maxDaysTillLicenseExpiration == -1 && maxDayTillSupportExpiration == -1)
                                                            {
                                                                licOVVal.addValue("ovState", ResultState.Information);
                                                            }
                                                            else
                                                            {
                                                                licOVVal.addValue("ovState", ResultState.Ok);
                                                            }

                                                            licOVVal.addValue("name", license.Product);
                                                            licOVVal.addValue("daysLeft", daysLeft);
                                                            licOVVal.addValue("expiryDate", license.ExpirationDate.ToLocalTime().ToShortDateString().ToString());
                                                            licOVVal.addValue("supportDate", license.SupportExpirationDate.ToLocalTime().ToShortDateString().ToString());

                                                            // Each matching license entry adds its own licInfo
                                                            // value, so several matching entries produce several
                                                            // licInfo values.
                                                            result.addValue("licInfo", licOVVal);

                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // licCheck stays false when the registry key or value is missing,
                                // no entries were parsed, or none matched; this is reported as
                                // Information and does not fail the check.
                                if (!licCheck)
                                {
                                    resultOutput.AppendLine("--INFO: No license information available");
                                    result.addValue("noLicInfo", new ResultValue(ResultState.Information));
                                }

                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Following exception in licence check: ", ex);
                                resultOutput.AppendLine("--INFO: No license information available");
                                result.addValue("noLicInfo", new ResultValue(ResultState.Information));
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    result.State = ResultState.Failure;
                    log4.Error("Veeam365 exec failure", ex);
                    result.addValue("unknownErr", new ResultValue(ResultState.Failure));
                    resultOutput.AppendLine("--An unknown error occured during the execution of our Veeam For Office365 check");
                }
            }

            // Always assigned, so the caller gets the text collected up to the point where the
            // checks stopped.
            result.Message = resultOutput.ToString();

            return result;
        }

        /// <summary>
        /// Check whether Veeam Backup for Microsoft Office 365 is installed
        /// </summary>
        /// <returns></returns>
        public bool isInstalled()
        {
            // Registry errors are swallowed and treated as a missing key, which leaves the service
            // check below as the deciding test.
            bool found = false;
            try
            {
                using (RegistryKey localKeyx64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Only the existence of the key matters; no value under it is read.
                    using (RegistryKey subKeyx64 = localKeyx64.OpenSubKey(@"SOFTWARE\Veeam\Veeam Backup for Microsoft Office 365"))
                    {
                        if (subKeyx64 != null)
                        {
                            found = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // nothing to do - assume not installed
            }

            // The service lookup runs only when the registry test found nothing, so either signal
            // alone is enough to report the product as installed.
            if (!found && Helpers.ServiceInfo.Services.IsServiceInstalled("Veeam.Archiver.Service"))
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Returns null when the service is not installed or when any step throws, for example when
        /// the executable path cannot be read or ProductVersion is not a plain dotted number.
        /// </summary>
        public Version getInstalledVersion()
        {
            Version installedVersion = null;
            try
            {
                if (Helpers.ServiceInfo.Services.IsServiceInstalled("Veeam.Archiver.Service"))
                {
                    ServiceControllerEx Srvc = new ServiceControllerEx("Veeam.Archiver.Service");
                    // The service's executable path has its quotes stripped before the file
                    // version is read, because the service image path can be stored quoted.
                    var fvi = FileVersionInfo.GetVersionInfo(Srvc.PathName.Replace(@"""", string.Empty));
                    installedVersion = new Version(fvi.ProductVersion);
                }
            }
            catch (Exception)
            {
                // nothing to do - assume not installed
            }

            return installedVersion;
        }

        /// <summary>
        /// Defaults to "4" when no version could be detected; it keeps the last detected value
        /// across later logins on the same instance.
        /// </summary>
        private string usedAPIVersion = "4";

        private void DetermineApiVersion(Version installedVersion)
        {
            Version veeam6x3 = new Version("9.6.6.0");
            Version veeam6x4 = new Version("10.0.2.0");
            Version veeam7_0 = new Version("13.0.2.0");
            Version veeam7_0_5 = new Version("13.0.5.0");

            if (installedVersion.CompareTo(veeam7_0) >= 0)
            {
                if (installedVersion.CompareTo(veeam7_0_5) >= 0)
                {
                    usedAPIVersion = "8";
                }
                else
                {
                    usedAPIVersion = "6";
                }
            }
            else if (installedVersion.CompareTo(veeam6x3) >= 0)
            {
                if (installedVersion.CompareTo(veeam6x4) >= 0)
                {
                    usedAPIVersion = "5";
                }
                else
                {
                    usedAPIVersion = "4";
                }
            }
            else
            {
                usedAPIVersion = "3";
            }
        }

        public LoginToken getLoginToken(string username, string password, string port)
        {
            LoginToken result = null;

            // determine the api versoin to use
            Version installedVersion = null;
            // If no version is found, DetermineApiVersion throws on null and the catch keeps
            // usedAPIVersion at its previous value, "4" on a first run.
            try
            {
                installedVersion = getInstalledVersion();
                DetermineApiVersion(installedVersion);
            }
            catch (Exception) { }
            log4.Debug("Detected version: " + usedAPIVersion + "  installed vers " + installedVersion?.ToString());

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/v" + usedAPIVersion + "/Token");
                string postData = "grant_type=password";
                // EscapeDataString percent-encodes the credentials, so an ampersand or equals sign
                // in a username or password cannot split the form body into extra fields.
                postData += "&username=" + Uri.EscapeDataString(username);
                postData += "&password=" + Uri.EscapeDataString(password);
                var data = Encoding.UTF8.GetBytes(postData);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;

                request.ServerCertificateValidationCallback = delegate { return true; };
                // A fresh container collects any cookies set by the token endpoint; it is stored
                // in cookieCont below for later API calls.
                request.CookieContainer = new CookieContainer();
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // response
                string responseString = string.Empty;

                // GetResponse throws on HTTP error statuses such as a rejected login, which the
                // catch below turns into a null token.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var streamIn = new StreamReader(response.GetResponseStream()))
                    responseString = streamIn.ReadToEnd();

                if (!string.IsNullOrEmpty(responseString))
                {
                    JObject jsonResponse = JObject.Parse(responseString);
                    // A missing access_token or .expires field makes the JValue access throw, so a
                    // malformed answer also returns null instead of a half-filled token.
                    string accessToken = ((JValue)jsonResponse["access_token"]).Value.ToString();
                    string expiry = ((JValue)jsonResponse[".expires"]).Value.ToString();

                    // refresh_token is optional and is kept in the Cookie property; nothing else
                    // in this code reads it.
                    string cookie = jsonResponse["refresh_token"]?.ToString();

                    result = new LoginToken();

                    result.AccessToken = accessToken;
                    // DateTime.Parse uses the current culture; if the expiry text cannot be
                    // parsed, the catch discards the token entirely.
                    result.ExpiryDate = DateTime.Parse(expiry);
                    result.Cookie = cookie;
                }
                else
                {
                    log4.Debug("LoginJson:" + responseString);
                }

                // Reached only when no exception occurred earlier, so a failed request leaves the
                // previous container in place.
                cookieCont = request.CookieContainer;

            }
            catch (Exception ex)
            {
                log4.Debug("Veeam, Backup Jobs login ", ex);
            }

            // Logs only whether a token arrived, never the token value.
            log4.Debug("TOKEN: " + (result?.AccessToken != null ? "received" : "none"));

            return result;
        }

        public List<Job> getVeeamJobs(string port, LoginToken tok, bool includeSessionInfo, bool checkCopyJobs)
        {
            List<Job> res = new List<Job>();

            try
            {
                // The limit query asks for up to 200 jobs; no further pages are requested.
                string respJobs = jobRequest(port, tok, "/Jobs?limit=200");
                log4.Debug("Job Output RAW(1): " + respJobs);
                // Only a literal "[]" answer triggers the single retry after 10 seconds; an empty
                // list wrapped in an object with a results field does not match and is parsed as
                // is.
                if (respJobs.Equals("[]"))
                {
                    log4.Debug("Empty Response Found! Retry");
                    System.Threading.Thread.Sleep(10000);
                    respJobs = jobRequest(port, tok, "/Jobs?limit=200");
                    log4.Debug("Job Output RAW(2): " + respJobs);
                }

                if (!string.IsNullOrEmpty(respJobs))
                {
                    res.AddRange(ParseJobsFromJson(respJobs, tok, includeSessionInfo));
                }

                // Copy jobs have their own try block, so a failing copy-job request leaves the
                // regular jobs already collected in the list.
                if (checkCopyJobs)
                {
                    try
                    {
                        string respCopyJobs = jobRequest(port, tok, "/CopyJobs?limit=200");
                        log4.Debug("CopyJob Output RAW: " + respCopyJobs);
                        if (!string.IsNullOrEmpty(respCopyJobs))
                        {
                            res.AddRange(ParseJobsFromJson(respCopyJobs, tok, false));
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("CopyJobs not available (old API version or error): ", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the regular job request ends up here and returns whatever was
                // gathered, usually an empty list, which the caller reports as no jobs found.
                log4.Debug("Veeam Jobs: ", ex);
            }

            return res;
        }

        /// <summary>
        /// Accepts both a bare JSON array and an object holding the array under results. A job
        /// without name, isEnabled or lastStatus throws and stops parsing, and the jobs parsed
        /// before it are still returned.
        /// </summary>
        private List<Job> ParseJobsFromJson(string jsonString, LoginToken tok, bool includeSessionInfo)
        {
            List<Job> result = new List<Job>();
            try
            {
                JArray respJsonArr = null;
                try
                {
                    respJsonArr = JArray.Parse(jsonString);
                }
                catch (Exception)
                {
                    respJsonArr = (JArray)JObject.Parse(jsonString)["results"];
                }

                foreach (JObject respObject in respJsonArr)
                {
                    string name = ((JValue)respObject["name"]).Value.ToString();
                    bool isEnabled = (bool)((JValue)respObject["isEnabled"]).Value;
                    string status = ((JValue)respObject["lastStatus"]).Value.ToString();

                    // DateTime.MinValue marks an unknown runtime; a missing or unparseable lastRun
                    // leaves it in place.
                    DateTime lastRuntime = DateTime.MinValue;
                    string lastLog = string.Empty;
                    try
                    {
                        lastRuntime = DateTime.Parse(((JValue)respObject["lastRun"]).Value.ToString());
                    }
                    catch (Exception) { }

                    if (includeSessionInfo)
                    {
                        try
                        {
                            // The null-conditional chain skips the session lookup for jobs without
                            // a jobsessions link instead of throwing.
                            var sessionLinkToken = respObject["_links"]?["jobsessions"]?["href"];
                            if (sessionLinkToken != null)
                            {
                                string sessionUrl = ((JValue)sessionLinkToken).Value.ToString();
                                JobLog jobLog = getLatestLogForJob(sessionUrl, tok);
                                if (jobLog != null)
                                {
                                    // The session end time replaces the runtime only when lastRun
                                    // was unknown, while the log message is always taken from the
                                    // latest session.
                                    if (lastRuntime == DateTime.MinValue)
                                    {
                                        lastRuntime = jobLog.Date;
                                    }
                                    lastLog = jobLog.Msg;
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    Job j = new Job();
                    j.Name = name;
                    j.IsEnabled = isEnabled;
                    j.LastRuntime = lastRuntime;
                    j.Status = status;
                    j.LastLog = lastLog;
                    result.Add(j);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error parsing jobs from JSON: ", ex);
            }

            return result;
        }

        /// <summary>
        /// Expects the answer to be a bare JSON array. It has no catch, so request, parse and field
        /// errors reach the caller, which only logs them.
        /// </summary>
        private List<BackupRepository> getBackupRepositories(string port, string accessToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/v" + usedAPIVersion + "/BackupRepositories");
            request.Method = "GET";

            request.ServerCertificateValidationCallback = delegate { return true; };

            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + accessToken);
            request.Accept = "application/json";

            List<BackupRepository> result = new List<BackupRepository>();
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var streamInResp = new StreamReader(response.GetResponseStream()))
            {
                JArray respJsonArr = JArray.Parse(streamInResp.ReadToEnd());
                foreach (JObject respObject in respJsonArr)
                {
                    BackupRepository repository = new BackupRepository();
                    repository.Name = ((JValue)respObject["name"]).Value.ToString();

                    // The value is turned into text and parsed, so a JSON boolean true becomes
                    // "True" and is accepted; a missing field throws.
                    repository.IsOutOfSync = bool.Parse(((JValue)respObject["isOutOfSync"]).Value.ToString());
                    result.Add(repository);
                }
            }
            return result;
        }

        private string jobRequest(string port, LoginToken tok, string endpoint)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/v" + usedAPIVersion + endpoint);
            request.Method = "GET";

            request.ServerCertificateValidationCallback = delegate { return true; };

            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + tok.AccessToken);

            request.CookieContainer = cookieCont;

            request.Accept = "application/json";

            string response = string.Empty;
            using (var resp = (HttpWebResponse)request.GetResponse())
            using (var streamInResp = new StreamReader(resp.GetResponseStream()))
            {
                response = streamInResp.ReadToEnd();
            }

            return response;
        }

        /// <summary>
        /// Uses two requests: the session list at sessionUrl, taken as the absolute href the API
        /// returned, and then the log of the session with the latest end time. Returns null when
        /// there are no sessions or when any request or parse step throws.
        /// </summary>
        private JobLog getLatestLogForJob(string sessionUrl, LoginToken token)
        {
            JobLog jobLog = null;
            string logMsg = string.Empty;
            string response = string.Empty;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sessionUrl);
                request.Method = "GET";

                request.ServerCertificateValidationCallback = delegate { return true; };

                request.PreAuthenticate = true;
                request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
                request.Accept = "application/json";

                request.CookieContainer = cookieCont;

                response = string.Empty;
                JobSession jobSess = null;

                using (var resp = (HttpWebResponse)request.GetResponse())
                using (var streamInRef = new StreamReader(resp.GetResponseStream()))
                {
                    response = streamInRef.ReadToEnd();

                    // The session list is accepted either as a bare array or as an object with a
                    // results array, matching the job parsing.
                    JArray respJsonArr = new JArray();
                    JObject temp = new JObject();
                    try
                    {
                        respJsonArr = JArray.Parse(response);
                    }
                    catch (Exception)
                    {
                        respJsonArr = (JArray)JObject.Parse(response)["results"];
                    }

                    // Keeps the session with the latest endTime; on equal end times the first one
                    // seen stays. A session without endTime or a log link throws and the whole
                    // lookup returns null.
                    foreach (JObject respObject in respJsonArr)
                    {
                        DateTime endTime = DateTime.Parse(((JValue)respObject["endTime"]).Value.ToString());
                        string logLink = ((JValue)respObject["_links"]["log"]["href"]).Value.ToString();

                        if (jobSess == null)
                        {
                            jobSess = new JobSession();
                            jobSess.EndTime = endTime;
                            jobSess.LogUrl = logLink;
                        }
                        else
                        {
                            if (endTime.CompareTo(jobSess.EndTime) > 0)
                            {
                                jobSess.EndTime = endTime;
                                jobSess.LogUrl = logLink;
                            }
                        }
                    }
                }

                if (jobSess != null)
                {
                    HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(jobSess.LogUrl);
                    request2.Method = "GET";

                    request2.ServerCertificateValidationCallback = delegate { return true; };

                    request2.PreAuthenticate = true;
                    request2.Headers.Add("Authorization", "Bearer " + token.AccessToken);
                    request2.Accept = "application/json";

                    logMsg = string.Empty;
                    List<string> logLines = new List<string>();

                    using (var resp = (HttpWebResponse)request2.GetResponse())
                    using (var streamInRef = new StreamReader(resp.GetResponseStream()))
                    {
                        response = streamInRef.ReadToEnd();
                        JArray respJsonArr;

                        // The log answer is read as a bare array for API versions below 4 and from
                        // the results field from version 4 on.
                        if (int.Parse(usedAPIVersion) < 4)
                        {
                            respJsonArr = JArray.Parse(response);
                        }
                        else
                        {
                            response = JObject.Parse(response)["results"].ToString();
                            respJsonArr = JArray.Parse(response);
                        }

                        // jobLog is always null at this point, so the log date is the end time of
                        // the chosen session.
                        if (jobLog == null)
                        {
                            jobLog = new JobLog();
                            jobLog.Date = jobSess.EndTime;
                        }

                        foreach (JObject respObject in respJsonArr)
                        {
                            string title = ((JValue)respObject["title"]).Value.ToString();
                            logLines.Add(title);
                        }

                        // Joins the last two log titles with no separator: titles A, B, C give
                        // "BC". A single title leaves Msg null before the append, so the result is
                        // just that title. An empty log leaves Msg unset.
                        if (logLines.Count > 0)
                        {
                            if (logLines.Count > 1)
                            {
                                jobLog.Msg = logLines.ElementAtOrDefault(logLines.Count - 2);
                            }
                            jobLog.Msg += logLines.ElementAtOrDefault(logLines.Count - 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Veeam, Backup Jobs ", ex);
                log4.Debug(ex.Message);
                log4.Debug(ex.StackTrace);
            }

            return jobLog;
        }

        /// <summary>
        /// Returns one VeeamLicense per child of the root Licenses element, each read from
        /// key=value lines in the node text. Any exception stops parsing and returns the entries
        /// added so far, so a bad date in one entry drops it and all later ones.
        /// </summary>
        private List<VeeamLicense> getLicensesFromRegistryData(string licenseXML)
        {
            List<VeeamLicense> result = new List<VeeamLicense>();

            try
            {


                // Drops everything before the XML declaration; if none exists, IndexOf gives -1,
                // Remove throws, and the method returns an empty list.
                licenseXML = licenseXML.Remove(0, licenseXML.IndexOf("<?xml"));

                System.Xml.XmlDocument docXML = new System.Xml.XmlDocument();
                docXML.LoadXml(licenseXML);
                var culture = CultureInfo.InvariantCulture;

                // The indexer returns the root element only when it is named Licenses; otherwise
                // it is null, the loop throws, and the catch returns an empty list.
                foreach (object node in docXML["Licenses"])
                {
                    string licString = ((System.Xml.XmlNode)node).InnerText;

                    string stringReadline = string.Empty;
                    VeeamLicense veeamLicense = new VeeamLicense();
                    using (StringReader stringRead = new StringReader(licString))
                    {
                        while ((stringReadline = stringRead.ReadLine()) != null)
                        {

                            // Each key is a case-sensitive substring test on the whole line, and
                            // the value is the text between the first and second equals sign, so a
                            // value that itself contains an equals sign is cut off there.
                            if (stringReadline.Contains("Product="))
                            {
                                veeamLicense.Product = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                            }
                            if (stringReadline.Contains("Package="))
                            {
                                veeamLicense.Package = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                            }
                            // Both this key and License expires write ExpirationDate, so the later
                            // line in the text wins; Support expiration date does not trigger this
                            // test because of the lowercase e.
                            if (stringReadline.Contains("Expiration date="))
                            {
                                veeamLicense.ExpirationDate = DateTime.Parse(stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim());
                            }
                            if (stringReadline.Contains("License expires="))
                            {
                                // fix culture
                                if (CultureInfo.CurrentCulture.Name != "en-US")
                                {
                                    veeamLicense.ExpirationDate = DateTime.Parse(stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim());
                                }
                                else
                                {
                                    string tstr = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                                    log4.Debug("test date time " + tstr);
                                    veeamLicense.ExpirationDate = DateTime.ParseExact(tstr, "dd/MM/yyyy", culture);
                                }
                            }
                            // Same culture rule as the license expiry; this key and Support
                            // expiration date both set SupportExpirationDate, and the later line
                            // wins.
                            if (stringReadline.Contains("Support expires="))
                            {
                                // fix culture
                                if (CultureInfo.CurrentCulture.Name != "en-US")
                                {
                                    veeamLicense.SupportExpirationDate = DateTime.Parse(stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim());
                                }
                                else
                                {
                                    string tstr = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                                    log4.Debug("test date time " + tstr);
                                    veeamLicense.SupportExpirationDate = DateTime.ParseExact(tstr, "dd/MM/yyyy", culture);
                                }
                            }

                            if (stringReadline.Contains("Support expiration date="))
                            {
                                // fix culture
                                if (CultureInfo.CurrentCulture.Name != "en-US")
                                {
                                    veeamLicense.SupportExpirationDate = DateTime.Parse(stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim());
                                }
                                else
                                {
                                    string tstr = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                                    log4.Debug("test date time " + tstr);
                                    veeamLicense.SupportExpirationDate = DateTime.ParseExact(tstr, "dd/MM/yyyy", culture);
                                }
                            }
                            if (stringReadline.Contains("Edition="))
                            {
                                veeamLicense.Edition = stringReadline.Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                            }
                        }

                        // When no support date was found, it takes the expiry date, so the support
                        // check in getVeeamFor365Health compares the same date again.
                        if (veeamLicense.SupportExpirationDate == DateTime.MinValue)
                        {
                            if (veeamLicense.ExpirationDate != DateTime.MinValue)
                            {
                                veeamLicense.SupportExpirationDate = veeamLicense.ExpirationDate;
                            }
                        }

                        // Entries that name only a package use it as the product, which also gives
                        // the report a name for them.
                        if (string.IsNullOrEmpty(veeamLicense.Product) && !string.IsNullOrEmpty(veeamLicense.Package))
                        {
                            veeamLicense.Product = veeamLicense.Package;
                        }

                    }

                    // Added after the using block, so entries with no recognised lines are still
                    // added with empty fields.
                    result.Add(veeamLicense);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Veeam, reading licenses failed", ex);
            }
            return result;
        }

        /// <summary>
        /// Reads each pair of hex digits as one byte and appends it as the char with that code:
        /// "41" gives "A". Null or odd-length input throws ArgumentException, and non-hex digits
        /// make Convert.ToByte throw a FormatException.
        /// </summary>
        private string FromHexString(string hexString)
        {
            if (hexString == null || (hexString.Length & 1) == 1)
            {
                throw new ArgumentException();
            }
            var sb = new StringBuilder();
            for (int i = 0; i < hexString.Length; i += 2)
            {
                var hexChar = hexString.Substring(i, 2);
                sb.Append((char)Convert.ToByte(hexChar, 16));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes two upper-case hex digits per byte, high nibble first: 0xAF (175) gives 175
        /// &gt;&gt; 4 = 10, which is A, and 175 &amp; 0xF = 15, which is F, so the result is "AF".
        /// </summary>
        private string ByteArrayToHexString(byte[] Bytes)
        {
            StringBuilder Result = new StringBuilder(Bytes.Length * 2);
            string HexAlphabet = "0123456789ABCDEF";

            foreach (byte B in Bytes)
            {
                Result.Append(HexAlphabet[(int)(B >> 4)]);
                Result.Append(HexAlphabet[(int)(B & 0xF)]);
            }
            // The full hex text of the registry value is written to the debug log before it is
            // returned.
            log4.Debug("HexString: " + Result.ToString());
            return Result.ToString();
        }
    }
}
