/*
 * Checks the health of a local backup installation and reports it through an agent Result. execute
 * reads three parameters and passes them to getNovaStorLocalBackuphealth. That method first
 * confirms the install through the registry (isInstalled) or the service list. It then checks the
 * backup services, parses job logs written in the last 24 hours, checks the age of the newest log
 * and, unless skipped, looks up a maintenance date online using the key from getLicenseKey. Each
 * stage appends to one text report and adds named ResultValues, and isInstalled must run before
 * the log scan because it sets the isPraxis flag that picks the log folder.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Xml;

namespace QuaneVex.Agents.NovaStorLocalBackupAgent
{
    /// <summary>
    /// Holds the check logic; the registry, log and license lookups each come in a standard and a
    /// Praxis form, and each lookup tries one form and falls back to the other.
    /// </summary>
    public class NovaStoreLocalBackupFuncs
    {
        /// <summary>
        /// Logs under the agent class's type, so messages from here and from
        /// NovaStorLocalBackupAgent share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NovaStorLocalBackupAgent));
        /// <summary>
        /// Registry paths under HKEY_LOCAL_MACHINE; the Wow6432Node forms are opened when
        /// OSTools.getArchitecture() returns 64 and the plain forms otherwise, and the Praxis pair
        /// is tried only when the standard key is absent.
        /// </summary>
        private const string REG_KEY = @"SOFTWARE\Wow6432Node\NovaStor\NovaStor NovaBACKUP";
        private const string REG_KEY_32 = @"SOFTWARE\NovaStor\NovaStor NovaBACKUP";
        private const string REG_KEY_PRAXIS = @"SOFTWARE\Wow6432Node\NovaStor\NovaStor NovaBACKUP Praxis";
        private const string REG_KEY_PRAXIS_32 = @"SOFTWARE\NovaStor\NovaStor NovaBACKUP Praxis";
        /// <summary>
        /// Folders under the machine-wide application data directory; the Logs folders hold the job
        /// logs scanned by the health check, and the Profiles folders hold the nsreg.ini read by
        /// getLicenseKey.
        /// </summary>
        private string LOG_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"NovaStor\NovaStor NovaBACKUP\Logs");
        private string LOG_PATH_PRAXIS = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"NovaStor\NovaStor NovaBACKUP Praxis\Logs");
        private string LICENSE_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"NovaStor\NovaStor NovaBACKUP\Profiles");
        private string LICENSE_PATH_PRAXIS = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"NovaStor\NovaStor NovaBACKUP Praxis\Profiles");
        /// <summary>
        /// SERVICE_NAME is listed and counted only when it starts automatically; SERVICE_NAME_CMC
        /// is handled the same way, but any exception while checking it is ignored.
        /// </summary>
        private const string SERVICE_NAME = "nsService";
        private const string SERVICE_NAME_CMC = "Backup Client Agent Service";
        /// <summary>
        /// Set by isInstalled when only the Praxis registry key exists, and read by the log scan to
        /// choose which Logs folder to try first; it stays false until isInstalled has run.
        /// </summary>
        private bool isPraxis = false;

        /// <summary>
        /// Runs every stage of the check into the passed-in result and returns that same object.
        /// The stages after the install check run only if result.State is still Ok at that point.
        /// maxDaysWithoutABackup bounds the age of the newest log, ignoreWarnings keeps jobs with
        /// warnings from failing the check, and ignoreMaintenance skips the online maintenance
        /// lookup.
        /// </summary>
        public Result getNovaStorLocalBackuphealth(double maxDaysWithoutABackup, bool ignoreWarnings, bool ignoreMaintenance, Result result)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("NovaStor Local Backup Overview");
            sb.AppendLine("--------------------------------------");

            try
            {
                // isInstalled comes first in the || and so always runs, which also sets isPraxis
                // for the log scan; the service lookup runs only when the registry check finds
                // nothing.
                if (!(this.isInstalled() || Helpers.ServiceInfo.Services.IsServiceInstalled(SERVICE_NAME)))
                {
                    sb.AppendLine("--ERROR: No installation of NovaBackup has been found!");
                    result.State = ResultState.Failed;
                    result.addValue("noInstall", new ResultValue(ResultState.Failed));
                }
            }
            catch (Exception ex) 
            {
                // An exception from either lookup is treated the same as finding no installation.
                log4.Error("NovaStor NovaBackup, noInstalla", ex);
                sb.AppendLine("--ERROR: No installation of NovaBackup has been found!");
                result.State = ResultState.Failed;
                result.addValue("noInstall", new ResultValue(ResultState.Failed));
            }
            // Everything else is skipped once the install check has failed, so the report then
            // holds just the header and the error line.
            if (result.State == ResultState.Ok)
            {
                ServiceController sc = null;
                List<ResultValue> svcItems = new List<ResultValue>();
                // runCnt counts the listed services that are running; every service added to
                // svcItems is either running or marked Failed, so runCnt equals svcItems.Count
                // exactly when none of them is down.
                int runCnt = 0;
                // If anything in this block throws, the empty catch drops the rest of the service
                // section, so no 'svcInfo' value is added and the state set so far is kept.
                try 
                {
                    sc = new ServiceController(SERVICE_NAME);
                    // Stays null when the service is not set to start automatically, so the
                    // service is then left out of svcItems and of the running count.
                    ResultValue svcOVVal = null;
                    if (sc == null)
                    {
                        sb.AppendLine("--ERROR: NovaStor Backup/Copy Engine service not installed");
                        result.State = ResultState.Failed;
                        svcOVVal.addValue("svcState", "not installed");
                        svcOVVal = new ResultValue(ResultState.Failed);
                    }
                    else if (new ServiceControllerEx(sc.ServiceName).isAutomatic())
                    {
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Failed;
                            svcOVVal = new ResultValue(ResultState.Failed);
                            sb.AppendLine("--ERROR: NovaStor Backup/Copy Engine service is not running!! ( " + sc.Status.ToString() + " )");
                        }
                        else
                        {
                            runCnt++;
                            svcOVVal = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: NovaStor Backup/Copy Engine service is running");
                        }
                        svcOVVal.addValue("svcState", sc.Status.ToString());
                        svcOVVal.addValue("dispName", sc.DisplayName);
                    }
                    if (svcOVVal != null)
                    {
                        svcOVVal.addValue("svcName", SERVICE_NAME);
                        svcItems.Add(svcOVVal);
                    }

                    // test service cmc                        
                    try
                    {
                        // The optional second service reuses sc; any failure here, such as the
                        // service not existing, is swallowed by the catch below and leaves the
                        // check state as it was.
                        sc = new ServiceController(SERVICE_NAME_CMC);
                        if (sc != null)
                        {
                            if (new ServiceControllerEx(SERVICE_NAME_CMC).isAutomatic())
                            {
                                ResultValue item = null;
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    item = new ResultValue(ResultState.Failed);
                                    result.State = ResultState.Failed;
                                    sb.AppendLine("--ERROR: NovaStor Backup Client Agent Service service is not running!! ( " + sc.Status.ToString() + " )");
                                }
                                else
                                {
                                    runCnt++;
                                    item = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("--OK: NovaStor Backup Client Agent Service service is running");
                                }
                                item.addValue("dispName", sc.DisplayName);
                                item.addValue("svcName", sc.ServiceName);
                                item.addValue("svcState", sc.Status.ToString());
                                svcItems.Add(item);
                            }
                        }
                    }
                    catch { //service doesn't exist and this test should not failed the check since Common Client Agent Service not nescessary
                    }
                    finally
                    {
                        try
                        {
                            if (sc != null)
                            {
                                sc.Close();
                            }
                        }
                        catch { }
                    }
                    ResultValue svcOVVal2 = null;
                    // Example: two automatic services listed and one running gives runCnt 1
                    // against Count 2 and a Failed 'svcInfo'; with no automatic service both are
                    // 0, and the summary is Ok with startCnt 0.
                    if (runCnt != svcItems.Count)
                    {
                        result.State = ResultState.Failed;
                        svcOVVal2 = new ResultValue(ResultState.Failed);
                    }
                    else
                    {
                        svcOVVal2 = new ResultValue(ResultState.Ok);
                    }
                    svcOVVal2.addValue("startCnt", runCnt);
                    // Each per-service value is nested under the summary as a repeated 'items'
                    // entry rather than added to the result directly.
                    svcItems.ForEach(delegate(ResultValue item)
                    {
                        svcOVVal2.addValue("items", item);

                    });
                    result.addValue("svcInfo", svcOVVal2);
                }        
                catch (Exception)
                {
                }
                finally
                {
                    try
                    {
                        if (sc != null)
                        {
                            sc.Close();
                        }
                    }
                    catch { }
                }

                try 
                {
                    sb.AppendLine("");
                    sb.AppendLine("Job Information (last 24 hours)");
                    sb.AppendLine("------------------------------------------------");

                    List<NovaLog> jobs = new List<NovaLog>();
                    System.IO.DirectoryInfo directory = null;
                    // Prefers the Logs folder of the variant isInstalled found and falls back to
                    // the other folder when it is missing; if neither exists, GetFiles throws and
                    // this section's catch reports 'unknownErr'.
                    if (isPraxis == false)
                    {
                        if (System.IO.Directory.Exists(LOG_PATH))
                        {
                            directory = new System.IO.DirectoryInfo(LOG_PATH);
                        }
                        else 
                        {
                            directory = new System.IO.DirectoryInfo(LOG_PATH_PRAXIS);
                        }
                    }
                    else if (System.IO.Directory.Exists(LOG_PATH_PRAXIS))
                    {
                        directory = new System.IO.DirectoryInfo(LOG_PATH_PRAXIS);
                    }
                    else
                    {
                        directory = new System.IO.DirectoryInfo(LOG_PATH);
                    }
                    // find correct station file (txt)
                    DateTime lastBackup = DateTime.MinValue;
                    // XML summaries take precedence: text logs are read only when the folder holds
                    // no .xml file at all.
                    System.IO.FileInfo[] xmlFiles = directory.GetFiles("*.xml");                        
                    if (xmlFiles.Length == 0)
                    {
                        System.IO.FileInfo[] files = directory.GetFiles("*.txt");
                        foreach (System.IO.FileInfo file in files) //not all files are station files, just station files are named with a date
                        {
                            // Only files whose name without extension is exactly eight characters
                            // long count; 'errors.txt' gives 'errors', six characters, and is
                            // skipped.
                            if (System.IO.Path.GetFileNameWithoutExtension(file.Name).Length == 8)
                            {
                                // lastBackup tracks the newest write time of every qualifying
                                // file, including files older than 24 hours that are not parsed,
                                // so the age check below sees the latest backup even when no
                                // recent job exists.
                                DateTime lastWriteTime = System.IO.File.GetLastWriteTime(file.FullName);
                                if (lastWriteTime > lastBackup)
                                {
                                    lastBackup = lastWriteTime;
                                }
                                // get changes from last 24 hours
                                if (lastWriteTime > DateTime.Now.AddDays(-1))
                                {
                                    // parse log
                                    string content = string.Empty;
                                    // FileShare.ReadWrite lets the file be opened while another
                                    // process still has it open for writing.
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                                    {
                                        content = reader.ReadToEnd();
                                    }
                                    if (content != String.Empty)
                                    {
                                        // parseLogData returns null when the log lacks a name or
                                        // either count, so such a file adds no job.
                                        NovaLog job = parseLogData(content);
                                        if (job != null)
                                        {
                                            jobs.Add(job);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else 
                    {                          
                        foreach (System.IO.FileInfo file in xmlFiles)
                        {
                            // Matches names like 'job1.summary.xml': the extension is stripped
                            // first, leaving 'job1.summary', which contains '.summary'.
                            if (System.IO.Path.GetFileNameWithoutExtension(file.Name).Contains(".summary"))
                            {
                                DateTime lastWriteTime = System.IO.File.GetLastWriteTime(file.FullName);
                                if (lastWriteTime > lastBackup)
                                {
                                    lastBackup = lastWriteTime;
                                }
                                // get changes from last 24 hours
                                if (lastWriteTime > DateTime.Now.AddDays(-1))
                                {

                                    // parse log
                                    string content = string.Empty;
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                                    {
                                        content = reader.ReadToEnd();
                                    }
                                    if (content != String.Empty)
                                    {
                                        // parseLogDataXML never returns null, so every recent
                                        // summary file adds a job, even one whose XML failed to
                                        // load.
                                        NovaLog job = parseLogDataXML(content);
                                        if (job != null)
                                        {
                                            jobs.Add(job);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Having no recent job only adds a Warning value and does not change
                    // result.State here, though the age check below may still fail the result.
                    if (jobs.Count == 0)
                    {
                        sb.AppendLine("--INFO: No job has been done in the last 24 hours");
                        result.addValue("no24Job", new ResultValue(ResultState.Warning));
                    }
                    else
                    {
                        System.Text.StringBuilder lWorks = new System.Text.StringBuilder();
                        System.Text.StringBuilder lWarnings = new System.Text.StringBuilder();
                        System.Text.StringBuilder lErrors = new System.Text.StringBuilder();
                        int noWorked = 0;
                        int noWarnings = 0;
                        int noErrors = 0;
                        foreach (NovaLog job in jobs)
                        {
                            // Each job's value starts as Warning and gets its real state in
                            // 'jobState'; the branches below put a job in exactly one class, and a
                            // job with errors is an error job even if it also has warnings.
                            ResultValue state = new ResultValue(ResultState.Warning);
                            state.addValue("name", job.Name);
                            // Warnings fail the whole result unless ignoreWarnings is true, in
                            // which case they are listed as info only.
                            if (job.Warnings > 0 && job.Errors <= 0)
                            {
                                noWarnings++;
                                if (ignoreWarnings == false)
                                {
                                    result.State = ResultState.Failed;
                                    state.addValue("jobState", ResultState.Failed);
                                    lWarnings.AppendLine("--Warning: Job " + job.Name + " has finished with " + job.Warnings + " warnings!");

                                }
                                else
                                {
                                    lWarnings.AppendLine(" --Info: Job " + job.Name + " has finished with " + job.Warnings + " warnings!");
                                    state.addValue("jobState", ResultState.Warning);
                                }
                                state.addValue("jobStateStr", "Warning");
                                state.addValue("warnings", job.Warnings);
                            }
                            else if (job.Errors > 0)
                            {
                                noErrors++;
                                result.State = ResultState.Failed;
                                lErrors.AppendLine("--Error: Job " + job.Name + " has finished with " + job.Errors + " errors!");
                                state.addValue("jobStateStr", "Error");
                                state.addValue("jobState", ResultState.Failed);
                                state.addValue("errors", job.Errors);
                            }
                            else
                            {
                                noWorked++;
                                lWorks.AppendLine("--OK: Job " + job.Name + " was successfully finished");
                                state.addValue("jobStateStr", "Successfull");
                                state.addValue("jobState", ResultState.Ok);
                                state.addValue("noErr", -1);
                            }
                            // Message text is filed by its kind, not by the job's class: an error
                            // job may still add warning text to lWarnings, and lWarnings is
                            // printed only when at least one job was classed as a warning job.
                            if (job.ErrorMsg.ToString() != String.Empty)
                            {
                                lErrors.AppendLine("Found error information: ");
                                lErrors.AppendLine(job.ErrorMsg.ToString());
                                lErrors.AppendLine();
                                state.addValue("errMsg", job.ErrorMsg.ToString());
                            }
                            if (job.WarnMsg.ToString() != String.Empty)
                            {
                                lWarnings.AppendLine("Found warning information: ");
                                lWarnings.AppendLine(job.WarnMsg.ToString());
                                lWarnings.AppendLine();
                                state.addValue("warnMsg", job.WarnMsg.ToString());
                            }
                            // 'jobInfo' is added once per job, so the result holds as many
                            // 'jobInfo' values as jobs parsed.
                            result.addValue("jobInfo", state);
                        }

                        ResultValue jobOVVal = null;
                        // The job summary fails on any error job, or on any warning job unless
                        // warnings are ignored; for example, 2 ok jobs and 1 warning job give Ok
                        // only when ignoreWarnings is true.
                        if (noErrors > 0 || (noWarnings > 0 && ignoreWarnings == false))
                        {
                            jobOVVal = new ResultValue(ResultState.Failed);
                        }
                        else
                        {
                            jobOVVal = new ResultValue(ResultState.Ok);
                        }
                        jobOVVal.addValue("success", noWorked);
                        jobOVVal.addValue("warning", noWarnings);
                        jobOVVal.addValue("error", noErrors);
                        result.addValue("jobSum", jobOVVal);
                        sb.AppendLine("  " + noWorked + " successfull jobs ");
                        if (noWorked > 0)
                        {
                            sb.AppendLine(lWorks.ToString());
                        }

                        sb.AppendLine("  " + noWarnings + " warning jobs ");
                        if (noWarnings > 0)
                        {
                            sb.AppendLine(lWarnings.ToString());
                        }

                        sb.AppendLine("  " + noErrors + " error jobs ");
                        if (noErrors > 0)
                        {
                            sb.AppendLine(lErrors.ToString());
                        }
                    }
                    // make sure backup is not too old
                    if (lastBackup < DateTime.Now.AddDays(-maxDaysWithoutABackup))
                    {
                        // With maxDaysWithoutABackup at 8, a newest log written 9 days ago fails.
                        // When no qualifying log was found, lastBackup is still DateTime.MinValue,
                        // so this always fails. A value so large that AddDays leaves the DateTime
                        // range throws and lands in the catch below.
                        result.State = ResultState.Failed;
                        sb.AppendLine("--ERROR: Last backup is older than " + maxDaysWithoutABackup + " days, " + lastBackup);
                        ResultValue item = new ResultValue(ResultState.Failed);
                        item.addValue("date", lastBackup.ToString());
                        item.addValue("days", maxDaysWithoutABackup);
                        result.addValue("lastBkpErr", item);
                    }
                }
                catch (Exception exc) {
                    // Any failure in log scanning or parsing fails the whole check with
                    // 'unknownErr'; values already added for jobs before the failure stay in the
                    // result.
                    log4.Error("NovaStorLocal funcs, jobs", exc);
                    result.State = ResultState.Failed;
                    sb.AppendLine("--ERROR: No job information was available");
                    result.addValue("unknownErr", new ResultValue(ResultState.Failed));
                }
                // get license information
                if (!ignoreMaintenance)
                {
                    try
                    {
                        sb.AppendLine("");
                        sb.AppendLine("Maintenaince Information");
                        sb.AppendLine("-------------------------------------------");

                        // Any failure in the maintenance lookup is swallowed, including a network
                        // error, the request timeout or a date that does not parse. That leaves no
                        // maintenance value and the state unchanged, while the report still shows
                        // the section heading.
                        try
                        {
                            // getLicenseKey returns an empty string on any problem, and that is
                            // reported as a missing key with a Warning value only.
                            string key = this.getLicenseKey();
                            if (key == String.Empty)
                            {
                                sb.AppendLine("--INFO: no key found!");
                                result.addValue("noKey", new ResultValue(ResultState.Warning));
                            }
                            else
                            {

                                //Loads the site programmatically.
                                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://www.novastor.com/de/support/novacare/certificate/view");

                                //Sets post data nessecary and form data should also be in the same format.
                                string postData = "key=" + key;

                                /*Requests are sent thru bytes. So encodes the PostData with UTF8*/
                                byte[] send = Encoding.UTF8.GetBytes(postData);

                                /*Sets the content type of sent data*/
                                req.ContentType = "application/x-www-form-urlencoded;";

                                /*Sets the method of request which is Post*/
                                req.Method = "POST";

                                /*Sets the Expect to false so that the server doesnot return 100 unknown message*/
                                req.ServicePoint.Expect100Continue = false;

                                /*Sets the timeout of request*/
                                req.Timeout = 20000;

                                /*Sets the content length to the length of the data being sent*/

                                req.ContentLength = send.Length;

                                using (System.IO.Stream sout = req.GetRequestStream())
                                {
                                    sout.Write(send, 0, send.Length);
                                }

                                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                                System.IO.StreamReader sr=null;
                                DateTime maintenance = DateTime.MinValue;
                                using (sr = new System.IO.StreamReader(resp.GetResponseStream()))
                                {
                                    string result1 = string.Empty;
                                    // Reads the page line by line. Every line holding the marker
                                    // is stripped of the marker, of '<br />' and of all tabs, then
                                    // parsed with the current culture, so the last such line sets
                                    // the maintenance date.
                                    while ((result1 = sr.ReadLine()) != null)
                                    {
                                        if (result1.Contains("<dt>Support gültig bis</dt><dd>"))
                                        {
                                            result1 = result1.Replace("<dt>Support gültig bis</dt><dd>", "");
                                            result1 = result1.Replace("<br />", "");
                                            for (; result1.Contains("\t"); result1 = result1.Replace("\t", "")) ;
                                            maintenance = DateTime.Parse(result1);
                                        }
                                    }
                                    /*Close the Response*/
                                    sr.Close();
                                }
                                // evaluate maintenance date
                                if (maintenance == DateTime.MinValue)
                                {
                                    // If no marker line was found, the date is still MinValue, and
                                    // this is reported as a Warning value without changing the
                                    // state.
                                    sb.AppendLine("--INFO: no maintenance information!");
                                    result.addValue("noMaint", new ResultValue(ResultState.Warning));
                                }
                                else
                                {
                                    ResultValue resVal = null;
                                    // Example: a date 10 days ahead is later than now but earlier
                                    // than now plus 30 days, so it fails as expiring soon; a date
                                    // 40 days ahead passes.
                                    if (maintenance < DateTime.Now)
                                    {
                                        result.State = ResultState.Failed;
                                        sb.AppendLine("--ERROR: Maintenance expired on " + maintenance.ToShortDateString() + " !");
                                        resVal = new ResultValue(ResultState.Failed);
                                    }
                                    else if (maintenance < DateTime.Now.AddDays(30))
                                    {
                                        result.State = ResultState.Failed;
                                        resVal = new ResultValue(ResultState.Failed);
                                        sb.AppendLine("--ERROR: Maintenance will expire soon on " + maintenance.ToShortDateString() + " !");
                                    }
                                    else
                                    {
                                        sb.AppendLine("--OK: Maintenance expires on " + maintenance.ToShortDateString() + " !");
                                        resVal = new ResultValue(ResultState.Ok);
                                    }
                                    resVal.addValue("mainDate", maintenance.ToShortDateString());
                                    result.addValue("mainInfo", resVal);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            // The report built across all stages becomes the message, also when the install check
            // failed.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Reads nsreg.ini from the standard Profiles folder, or from the Praxis one when the
        /// standard folder is missing. Returns the trimmed value from the last line containing
        /// 'Key=', which also matches a line like 'LicenseKey=x'. For 'Key=abc=def' the value is
        /// 'abc', the text between the first and second '='. Returns an empty string when the file
        /// is absent or anything throws.
        /// </summary>
        private string getLicenseKey()
        {
            string license = string.Empty;
            try
            {
                System.IO.DirectoryInfo directory = null;
                if (System.IO.Directory.Exists(LICENSE_PATH))
                {
                    directory = new System.IO.DirectoryInfo(LICENSE_PATH);
                }
                else
                {
                    directory = new System.IO.DirectoryInfo(LICENSE_PATH_PRAXIS);
                }
                string file = System.IO.Path.Combine(directory.FullName, "nsreg.ini");

                if (System.IO.File.Exists(file))
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.File.Open(file, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite)))
                    {
                        string line = string.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Contains("Key="))
                            {
                                license = line.Split('=')[1].Trim();

                            }
                        }
                    }
                }
            }
            catch (Exception) 
            {
            }
            return license;
        }

        /// <summary>
        /// Builds a job from one summary XML by walking the root element's direct children. The
        /// name source is chosen from the whole text, not per node: if it contains
        /// '&lt;sessionName&gt;', only sessionName nodes set the name; otherwise, if it contains
        /// 'mediaName', only mediaName nodes do; otherwise the jobFile file name without extension
        /// is used. Returns the job even when loading fails, with whatever fields were set before
        /// the exception.
        /// </summary>
        private NovaLog parseLogDataXML(string content) 
        {
            NovaLog job = new NovaLog();
            // parse xml log

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {        
                    if (content.Contains("<sessionName>"))
                    {
                        if (node.Name == "sessionName")
                        {
                            job.Name = node.InnerText;
                        }
                    }
                    else if (content.Contains("mediaName"))
                    {
                        if (node.Name == "mediaName")
                        {
                            job.Name = node.InnerText;
                        }
                    }
                    else if (node.Name == "jobFile")
                    {
                        job.Name = System.IO.Path.GetFileNameWithoutExtension(node.InnerText);
                    }

                    if (node.Name == "error")
                    {                        
                        string errorPattern = string.Empty;
                        string errorMsg = string.Empty;
                        bool errorSave = false;
                        try 
                        {
                            // Errors of type 'exception' are skipped entirely; if the type
                            // attribute is missing, the lookup throws, the catch swallows it and
                            // the error is counted.
                            if (node.Attributes["type"].InnerText == "exception") 
                            {
                                log4.Debug("Skipped error, exception");
                                continue;
                            }
                        }
                        catch (Exception) { }
                        // The count is raised before the children are read and taken back below
                        // for known messages, so an error lacking a time or a message stays
                        // counted but adds no text.
                        job.Errors++;
                        foreach (XmlNode node2 in node.ChildNodes)
                        {

                            if (node2.Name == "time")
                            {
                                errorPattern = node2.InnerText;
                            }
                            if (node2.Name == "message")
                            {
                                errorMsg = node2.InnerText;
                            }
                            
                        }
                        if (errorPattern != string.Empty && errorMsg != string.Empty && !errorSave)
                        {
                            // Errors whose message names the data folder path or either of the two
                            // SQL connect failures are not counted and add no text.
                            if (errorMsg.Contains(@"C:\ProgramData\NovaStor\NovaStor NovaBACKUP\Data") || errorMsg.Contains("SQLBackupRestoreAdapter::Connect failed") || errorMsg.Contains("NovaStor::SQLDMOConnection::Connect failure")) 
                            {
                                job.Errors--;
                            }
                            else 
                            {
                                job.ErrorMsg.AppendLine("Error from " + errorPattern + ", " + errorMsg);
                                errorSave = true;
                            }
                        }
                    }
                    // Every warning node is counted; its text is kept only when both a time child
                    // and a message child are present, in the form 'Warning from <time>,
                    // <message>'.
                    if (node.Name == "warning")
                    {
                        job.Warnings++;
                        string warnPattern = string.Empty;
                        string warnMsg = string.Empty;
                        bool warnSave = false;
                        foreach (XmlNode node2 in node.ChildNodes)
                        {                           
                            if (node2.Name == "time")
                            {
                                warnPattern = node2.InnerText;
                            }
                            if (node2.Name == "message")
                            {
                                warnMsg = node2.InnerText;
                            }
                        }
                        if (warnPattern != string.Empty && warnMsg != string.Empty && !warnSave)
                        {
                            job.WarnMsg.AppendLine("Warning from " + warnPattern + ", " + warnMsg);
                            warnSave = true;
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
            
            }

            

            return job;
        }
         
        /// <summary>
        /// Reads a plain-text log line by line. It takes the name from lines with either of the two
        /// label words and both counts from a comma-separated summary line, and returns null unless
        /// a name and both counts were found. -1 marks a count not yet seen; int.TryParse writes 0
        /// on failure, so an unreadable count becomes 0 rather than leaving the job unfound.
        /// </summary>
        private NovaLog parseLogData(string content)
        {
            NovaLog job = null;
            string line = String.Empty;
            string name = string.Empty;
            int warnings = -1;
            int errors = -1;
            using (System.IO.StringReader reader = new System.IO.StringReader(content))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("Sitzungsname") || line.Contains("Auftragsname"))
                    {
                        //get station name
                        if (line.Contains(":"))
                        {
                            // Takes the text between the first and second colon, so 'Label: job:
                            // part' yields 'job'; later matching lines overwrite earlier ones.
                            name = line.Split(':')[1].Trim();
                        }
                    }
                    if (line.Contains("Warnung(en)") && line.Contains("Fehler") && line.Contains(","))
                    {
                        //get warnings and errors
                        string[] arr = line.Split(',');
                        // Example: ' 2 Warnung(en)' in arr[1] and ' 0 Fehler' in arr[2] give 2
                        // warnings and 0 errors. The counts are taken by position, and a matching
                        // line with fewer than three comma fields throws out of this method into
                        // the caller's 'unknownErr' handling.
                        int.TryParse(arr[1].Replace("Warnung(en)", "").Trim(), out warnings);
                        int.TryParse(arr[2].Replace("Fehler", "").Trim(), out errors);
                    }
                }
            }
            // found file
            if (warnings != -1 && name != String.Empty && errors != -1) {
                job = new NovaLog(name, warnings, errors);                
            }
            return job;
        }

        /// <summary>
        /// Reports whether either the standard or the Praxis registry key exists, choosing the
        /// Wow6432Node path when OSTools.getArchitecture() returns 64, and sets isPraxis to match.
        /// When neither key is found, isPraxis keeps its previous value, and a registry exception
        /// leaves the result false.
        /// </summary>
        public bool isInstalled() 
        {
            RegistryKey regKey = null;
            Boolean installed = false;

            try
            {
                //check if NovaBACKUP is installed
                if (OSTools.getArchitecture() == 64)
                {
                    regKey = Registry.LocalMachine.OpenSubKey(REG_KEY); //64bit
                }
                else
                {
                    regKey = Registry.LocalMachine.OpenSubKey(REG_KEY_32); //32bit
                }
                // found entry
                if (regKey != null)
                {
                    installed = true;
                    isPraxis = false;
                }
                else
                {
                    if (OSTools.getArchitecture() == 64)
                    {
                        regKey = Registry.LocalMachine.OpenSubKey(REG_KEY_PRAXIS); //64bit
                    }
                    else
                    {
                        regKey = Registry.LocalMachine.OpenSubKey(REG_KEY_PRAXIS_32); //32bit
                    }
                    if (regKey != null)
                    {
                        installed = true;
                        isPraxis = true;
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    regKey.Close();
                    regKey = null;
                }
                catch { }
            }
            return installed;
        }
    }

   /// <summary>
   /// Registers this class as an agent through the Agent attribute; execute runs the check, and
   /// getConfigurations offers it only where the registry shows an installation.
   /// </summary>
   [Agent("NovaStorLocalBackupAgent", "BC7F02E4-5951-4882-9206-8134FAE570CC", true, Author = "Alex Sample", Version = "1.0", CreateDate = "1.08.2013", Category = "Backup")]
    public class NovaStorLocalBackupAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NovaStorLocalBackupAgent));
        /// <summary>
        /// One helper instance per agent, so an isPraxis value set by getConfigurations or an
        /// earlier run carries over to later execute calls.
        /// </summary>
        private NovaStoreLocalBackupFuncs funcs = new NovaStoreLocalBackupFuncs();

        /// <summary>
        /// Parses the parameters, runs the check into res and adds a 'summary' value carrying the
        /// final state; if an exception escapes, the message is replaced and the state is set to
        /// Failed.
        /// </summary>
        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);

            try
            {
                res.OnlyMainStateRelevant = true;
                double maxDaysWithoutABackup = 8;
                // A ',' is turned into '.' before parsing with the invariant culture, so "1,5"
                // and "1.5" both parse as 1.5 whatever the current culture's decimal separator.
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string param = Parameter["maxDaysWithoutABackup"];
                    if (param.Contains(","))
                    {
                        param = param.Replace(",", ".");
                    }
                    // The default of 8 holds only when the parameter is empty; double.TryParse
                    // writes 0 when the text does not parse. For example, '1,000.5' becomes
                    // '1.000.5', fails, and means zero days, so any backup older than now fails.
                    double.TryParse(param, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                }
                bool ignoreWarnings = false;
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    // bool.TryParse accepts 'true' or 'false' in any letter case; other text such
                    // as '1' leaves the flag false.
                    bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                }
                bool ignoreMaintenance = false;
                if (!isParameterEmpty("ignoreMaint"))
                {
                    bool.TryParse(Parameter["ignoreMaint"], out ignoreMaintenance);
                }

                res = funcs.getNovaStorLocalBackuphealth(maxDaysWithoutABackup, ignoreWarnings, ignoreMaintenance, res);
            }
            catch (Exception ex)
            {
                log4.Error("NovaStor Local Backup funcs , exec", ex);
                res.Message = "Unknown error occured while initializing our NovaStor Local Backup check!";
                res.State = ResultState.Failed;
                res.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }
            // Added after the catch so it is present on both paths and carries the final state.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
        /// Offers one configuration when the registry shows an installation and none otherwise;
        /// unlike the health check, it does not also accept the service alone as proof.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> lAgentConfigurations = new List<AgentConfiguration>();
            try
            {
                if (funcs.isInstalled())
                {
                    AgentConfiguration lCfg = new AgentConfiguration(this.AgentType, "NovaStor NovaBackup", 30);
                    lAgentConfigurations.Add(lCfg);
                }
            }
            catch (Exception) { }
            return lAgentConfigurations;
        }
    }
}
