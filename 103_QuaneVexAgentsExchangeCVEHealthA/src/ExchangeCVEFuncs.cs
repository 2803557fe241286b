/*
 * Runs a scheduled Exchange security check. It validates the given credentials against the domain
 * and looks up the target server's Exchange version in Active Directory. It then downloads a
 * health-check PowerShell script, queues it through the container link, reads the newest text
 * report that script wrote to the data folder and turns each reported CVE line into result values.
 * The instance keeps state between calls: the cached version, a problem counter that drives the
 * retries in restartHelper, and the message builder that every step appends to and that becomes
 * Result.Message. The time of the last successful run is kept in the sensor database, so a new run
 * is only queued once 12 hours have passed since that time.
 */
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.ExchangeCVEHealthAgent {
    public class ExchangeCVEFuncs {
        #region Logger

        /// <summary>
        /// Logs under the agent class's logger rather than this class's own type.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeCVEHealthAgent));
        #endregion

        #region Private Variables
        private const string EXCHANGE_CVE_SCRIPT = "https://github.com/microsoft/CSS-Exchange/releases/latest/download/HealthChecker.ps1";
        /// <summary>
        /// Report text for the current call. It is replaced at the start of getExchangeCVEResult
        /// and again before each retry in restartHelper, and it is copied into Result.Message at
        /// the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Consecutive failure count, kept between calls. Values 1 and 2 keep restartHelper
        /// retrying. A success, a permanent queue failure, a failed download or an exception in the
        /// scan path set it back to 0.
        /// </summary>
        private int problemCount = 0;
        private int executionCycle = 0;
        /// <summary>
        /// Cached result of getExchangeServerVersion. It stays -1 when detection finds no known
        /// version, so detection is attempted again on the next call.
        /// </summary>
        private int exchangeVersion = -1;
        /// <summary>
        /// Sensor database from the latest call, used to read and store the lastCVEScan time. When
        /// it is null, that time is neither loaded nor saved.
        /// </summary>
        private SensorDB db = null;
        #endregion

        #region Public FUTs

        /// <summary>
        /// Entry point for one check cycle. It resets the message with a header, parses the ignore
        /// list and validates the credentials, and only then detects the version and runs the scan.
        /// The scan runs only for the version values 2013 and 2014, and restartHelper runs right
        /// after it so that a failed queue attempt is retried within the same call.
        /// </summary>
        public Result getExchangeCVEResult(
            int interval,
            string guid,
            string username,
            string password,
            string domain,
            string servername,
            string auth,
            string ignoredCVEsRAW,
            IContainerLink link,
            SensorDB db,
            Result result) {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Exchange Security Health");
            oldMessage.AppendLine("--------------------------------");
            if (result.MeasurementValues == null) {
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.None);
            }
            bool isCheckValid = true;
            // The raw setting is turned into a list of CVE ids, which containsIgnoreableCVE
            // compares against each reported line.
            List<string> ignoredCVEsAsList = OCCRemoteListParser.parseRemoteList(ignoredCVEsRAW);
            this.db = db;

            #region Credential test
            // An exception thrown during validation is only logged. isCheckValid stays true, so
            // the check continues as if the credentials were accepted.
            try {
                log4.Debug("domain: " + domain + " , user: " + username);
                if (!SecurityTools.validateCredentials(domain, username, password)) {
                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("credErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    isCheckValid = false;
                }
            } catch (Exception e) {
                log4.Error("Exchange userAuth", e);
            }
            #endregion

            if (isCheckValid) {
                if (exchangeVersion == -1) {
                    exchangeVersion = getExchangeServerVersion(servername);
                }
                // Only the values 2013 and 2014 pass. For example, when AD lookup fails and the
                // fallback string is used, it contains "8.3", maps to 2007, and this check ends in
                // the unsupported-version error.
                if ((exchangeVersion != -1) && (exchangeVersion == 2013 || exchangeVersion == 2014)) {
                    result = getExchangeInformationFromPowerShell(username, password, domain, servername, auth, ignoredCVEsAsList, guid, link, result);
                    // Runs after the first attempt. It loops only while problemCount is 1 or 2, so
                    // a first attempt that succeeds passes through unchanged.
                    result = restartHelper(username, password, domain, servername, auth, ignoredCVEsAsList, link, guid, result);
                } else {
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2013 and above");
                    result.addValue("exNotSuppVers", new ResultValue(ResultState.Error));
                }
            }

            // The message is written once at the end, so every path above only appends to
            // oldMessage or replaces it.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Decides whether a new script run is due, queues it and waits for it, records the success
        /// time, and then parses the newest report file into CVE result values. The report parsing
        /// runs even when no new run was queued, so the report from a run within the last 12 hours
        /// is reused.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(
            string username,
            string password,
            string domain,
            string server,
            string authMethod,
            List<string> ignoredCVEs,
            string guid,
            IContainerLink link,
            Result result) {
            string hostName = "";
            string domainName = "";
            try {
                // Builds a fully qualified local host name by appending the machine's DNS domain
                // when the name does not already contain it. An empty server argument is replaced
                // by this name, and any failure here leaves server unchanged.
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostNameTmp = Dns.GetHostName();
                if (!hostNameTmp.Contains(domainName)) {
                    hostName = hostNameTmp + "." + domainName;
                } else {
                    hostName = hostNameTmp;
                }
                if (server != string.Empty) {
                    hostNameTmp = server;
                } else {
                    server = hostName;
                }

            } catch (Exception) {}
            // MinValue means no successful scan is known. It remains MinValue when there is no
            // database or the stored text fails to parse, which makes the 12-hour test below true.
            var lastScan = DateTime.MinValue;
            try {
                if (db != null) {
                    try {
                        lastScan = DateTime.Parse(db.readFromDB("lastCVEScan"));
                    } catch (Exception) { }
                }
                var timeSpan = DateTime.Now - lastScan;
                // Example: a scan stored 13 hours ago is due for a rerun, while one stored 5 hours
                // ago skips straight to reading the existing report.
                if (timeSpan.TotalHours >= 12) {
                    //download the latest scan from https://aka.ms/ExchangeHealthChecker and runs it with PowerShell
                    byte[] latestGITCVEScan = downloadLatestGITCVEScan(link);
                    // Both download routes failed. The counter is reset so restartHelper does not
                    // loop, and the cycle is reported as an error.
                    if (latestGITCVEScan == null) {
                        problemCount = 0;
                        result.State = DataTypes.Agents.ResultState.Error;
                        result.addValue("downloadFailed", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                        this.oldMessage.AppendLine("---ERROR: Download of latest CVE script hast failed!");
                    } else {
                        var additionalPSParameters = new Dictionary<string, object>();
                        var initArgs = new ExchPSInitArgs();
                        initArgs.AuthenticationMethod = authMethod;
                        // A user name containing $ is sent wrapped in single quotes; other names
                        // are sent unchanged.
                        if (username.Contains("$")) {
                            initArgs.Username = "'" + username + "'";
                        } else {
                            initArgs.Username = username;
                        }
                        initArgs.Domain = domain;
                        initArgs.Password = PowerShellAPI.Encrypt(password);
                        // Appends the local DNS domain unless the server already ends with the
                        // configured domain or the local one. For example, server exch01 with
                        // domain corp.local becomes exch01.corp.local.
                        if (!server.EndsWith("." + domain) && !server.EndsWith(domainName)) {
                            initArgs.Servername = server + "." + domainName;
                        } else {
                            initArgs.Servername = server;
                        }

                        initArgs.UseRemote = 1;
                        initArgs.ExchangeVersion = exchangeVersion;
                        // The script writes its report into the same ExchangeCVE data folder that
                        // getLatestCVEScan reads and cleans up.
                        additionalPSParameters.Add("OutputFilePath", Path.Combine(PathTools.getDataFolder(), "ExchangeCVE"));
                        var psQueueResult = new PSResult();
                        // The wait below blocks on this event, and it starts unsignaled.
                        psQueueResult.WaitEvent = new ManualResetEvent(false);
                        psQueueResult.TimeoutInMinutes = 5;
                        psQueueResult = link.EnqueuePowerShell(guid, latestGITCVEScan, additionalPSParameters, initArgs, ShellType.EXCHANGE, psQueueResult); //here we enqueue the powershell as a byte array
                        log4.Debug("Ex Health: Queue Status: " + psQueueResult.CurrentState.ToString() + ", cycle: " + executionCycle);

                        // A permanent queue failure ends the scan with an Unknown state. Resetting
                        // the counter keeps restartHelper from retrying.
                        if (psQueueResult.CurrentState == QueueStatus.PERMANENT_FAILURE) {
                            result.State = DataTypes.Agents.ResultState.Unknown;
                            problemCount = 0;
                            return result;
                        }
                        if (psQueueResult.CurrentState == QueueStatus.QUEUED) {
                            try {
                                log4.Debug("Estimated waiting time in minutes is: " + psQueueResult.EstimatedWaitingTime.ToString());
                            } catch (Exception) { }

                            // Waits at most 1,200,000 ms, which is 20 minutes. A timeout is
                            // treated the same as a persistent execution failure.
                            if (!psQueueResult.WaitEvent.WaitOne(1200000, true)) { //20 Minutes
                                log4.Debug("ExchangeCVE: Timeout waitOne");
                                psQueueResult.CurrentState = QueueStatus.PERSISTENT_EXEC_FAIL;
                            }
                            if (psQueueResult.CurrentState == QueueStatus.PERSISTENT_EXEC_FAIL || psQueueResult.CurrentState == QueueStatus.TEMPORARY_EXEC_FAIL) {
                                // The error is only reported once two earlier failures have been
                                // counted. Starting from 0: the first failure goes to 1 and the
                                // second to 2, each time with restartHelper retrying. The third
                                // failure reports the timeout and goes to 3, which stops the retry
                                // loop.
                                if (problemCount >= 2) {
                                    result.State = ResultState.Error;
                                    log4.Error("ExchangeCVEAgent, PowerShell result is: " + psQueueResult.CurrentState.ToString());
                                    this.oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                                    result.addValue("timeOutScript", new ResultValue(ResultState.Error));
                                }
                                log4.Debug("counted problemcount because of currentState");
                                problemCount++;
                                
                            } else { //doesnt matter how we got here, the script has been executed sometime
                                // Any non-failure state after the wait counts as a completed run.
                                // Its time is stored so that the next 12 hours skip re-queuing.
                                log4.Debug("Exchange CVE scan, successfully executed and finished (internally)");
                                lastScan = DateTime.Now;
                                problemCount = 0;
                                if (db != null) {
                                    try {
                                        db.saveInDB("lastCVEScan", lastScan.ToString());
                                    } catch (Exception) { }

                                }
                                
                            }
                        } else if (problemCount <= 2) {
                            // The queue returned a state other than QUEUED or permanent failure.
                            // The counter rises to at most 3 with an Unknown state, so
                            // restartHelper retries while it is 1 or 2.
                            log4.Debug("Queue State is: " + psQueueResult.CurrentState.ToString());
                            log4.Debug("counted problemcount because of an queue state problem (other), cycle: " + executionCycle);
                            problemCount++;
                            result.State = ResultState.Unknown;
                        } else {
                            // Reached once problemCount is already above 2. An error with a
                            // requirement test is reported only if no successful scan is known.
                            // Otherwise the stored scan time and report decide the state below.
                            log4.Debug("problemcount: " + problemCount.ToString());
                            log4.Debug("Queue State is: " + psQueueResult.CurrentState.ToString() + ", cycle: " + executionCycle);
                            if (lastScan == DateTime.MinValue) {
                                result.State = ResultState.Error;
                                result.addValue("exPSError", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                                this.oldMessage.AppendLine("--No information via powershell available!!");
                                //lets test the requirements so we can provide a better error message
                                object[] checkReturn = checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                                // checkRequirements returns the updated result and message builder
                                // as a two-element array in that order.
                                result = (Result)checkReturn[0];
                                oldMessage = (StringBuilder)checkReturn[1];
                                
                            }
                        }
                    }
                }
                ResultValue retVal = null;
                // Staleness rule that is independent of this cycle's run. For example, a last scan
                // 30 hours ago is still OK even if today's rerun failed, while a never-set
                // MinValue always gives an error.
                if ((DateTime.Now - lastScan).TotalHours > 48) {
                    retVal = new ResultValue(ResultState.Error);
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("---ERROR: Last successfull CVE scan is from : " + lastScan.ToString());
                } else {
                    retVal = new ResultValue(ResultState.OK);
                    this.oldMessage.AppendLine("---OK: Last successfull CVE scan is from : " + lastScan.ToString());
                }
                // The timestamp is attached only when a real scan time is known.
                if (lastScan != DateTime.MinValue) {
                    retVal.addValue("lastCheck", lastScan.ToString());
                }
                result.addValue("scanSum", retVal);
                
                // Element 0 is the full report text and element 1 is its lines. Both are null when
                // no report could be read, which leads to the scan error branch below.
                Object[] output = getLatestCVEScan();
                if (!string.IsNullOrEmpty((string)output[0])) {
                    string textInput = (string) output[0];
                    Regex _linkParser = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.Compiled | RegexOptions.IgnoreCase); //https://stackoverflow.com/a/9204830

                    // A report without this marker is treated as a failed script run, and the
                    // method returns without parsing any CVEs.
                    if (!textInput.Contains("Security Vulnerability")) {
                        result.State = ResultState.Error;
                        result.addValue("scanErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                        this.oldMessage.AppendLine("--ERROR: Execution of security scan has failed! Please check the log files under C:\\ProgramData\\QuaneVex3\\ExchangeCVE for more details!");
                        return result;
                    }
                    List<ExchangeCVE> cveList = new List<ExchangeCVE>();
                    // The line array is walked in step with the StringReader so that the line
                    // following a CVE line can be picked up as its help text.
                    string[] outputAsArray = (string[])output[1];
                    int outputArrayCounter = 0;
                    using (var sr = new StringReader(textInput)) {
                        string currentLine = string.Empty;
                        while ((currentLine = sr.ReadLine()) != null) {
                            // Only lines with this prefix become CVE entries. A single line can
                            // carry several CVE ids, and it is stored whole in Cves.
                            if (currentLine.Contains("Security Vulnerability: CVE")) {
                                var cve = new ExchangeCVE();
                                cve.Cves = currentLine;
                                // Lines whose CVE ids all appear on the ignore list are left out
                                // of the report.
                                if (containsIgnoreableCVE(ignoredCVEs, currentLine)) {
                                    continue;
                                }                                
                                try {
                                    // The line after the CVE line holds the help text, and the
                                    // first URL in it becomes HelpURL. If there is no next line,
                                    // the exception is swallowed and the entry keeps no help data.
                                    string cveString = outputAsArray[outputArrayCounter+1].Trim();
                                    string url = _linkParser.Match(cveString).Value;
                                    if (!string.IsNullOrEmpty(url)) {
                                        cve.HelpURL = url;
                                    }
                                    cve.HelpText = cveString;
                                    
                                } catch (Exception) { }
                                cveList.Add(cve);
                            }
                            outputArrayCounter++;
                        }
                    }

                    // With no remaining CVEs the state is set to OK. This can overwrite an Error
                    // that an earlier step in this cycle set, such as the 48-hour staleness error.
                    if (cveList.Count == 0) {
                        result.State = ResultState.OK;
                        this.oldMessage.AppendLine("---OK: No security vulnerabilities found!");
                        result.addValue("noCVEs", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK));
                        result.MeasurementValues.setValue("CVE count", 0);

                    } else {
                        result.MeasurementValues.setValue("CVE count", (double) cveList.Count);
                        // Each CVE adds its own cveList value carrying the line, URL and help
                        // text, and the result is marked as an error.
                        foreach (var cve in cveList) {
                            result.State = ResultState.Error;
                            ResultValue retValue = new DataTypes.Agents.ResultValue(ResultState.Error);
                            this.oldMessage.AppendLine("---ERROR: CVE " + cve.Cves + " found!");
                            this.oldMessage.AppendLine("-------Help: " + cve.HelpURL);
                            retValue.addValue("cves", cve.Cves);
                            retValue.addValue("help", cve.HelpURL);
                            retValue.addValue("helpText", cve.HelpText);
                            result.addValue("cveList", retValue);
                        }
                    }
                } else {
                    result.State = ResultState.Error;
                    result.addValue("scanErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    this.oldMessage.AppendLine("--ERROR: Execution of security scan has failed! Please check the log files under C:\\ProgramData\\QuaneVex3\\ExchangeCVE for more details!");
                }

            } catch (Exception e) {
                // Any unexpected failure resets the counter so that restartHelper stops. It is
                // only reported as an error when no successful scan time is known.
                log4.Error("ExchangeCVE in powerShell funcs", e);
                problemCount = 0;
                if (lastScan == DateTime.MinValue) {
                    result.State = ResultState.Error;
                    result.addValue("exPSError", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    this.oldMessage.AppendLine("--No information via powershell available!!");
                }
            }
            return result;
        }

        /// <summary>
        /// Retries the scan while the previous attempt left problemCount at 1 or 2. Each round
        /// waits 60 seconds, kills the remote Exchange shell for these credentials, waits 30 more
        /// seconds and reruns the full scan from a cleared result and an empty message. The header
        /// written by getExchangeCVEResult is therefore not part of the final message after a
        /// retry.
        /// </summary>
        private Result restartHelper(
            string username,
            string password,
            string domain,
            string server,
            string authMethod,
            List<string> ignoredCVEs,
            IContainerLink link,
            string guid,
            Result result) {

            // The loop ends once a run sets the counter to 0 or raises it to 3.
            while (problemCount == 2 || problemCount == 1) {
                var initArgs = new ExchPSInitArgs();
                initArgs.AuthenticationMethod = authMethod;
                initArgs.Domain = domain;
                initArgs.Password = PowerShellAPI.Encrypt(password);
                initArgs.Username = username;

                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!server.EndsWith("." + domain) && !server.EndsWith(domainName)) {
                    log4.Debug(server + "." + domainName);
                    initArgs.Servername = server + "." + domainName;
                } else {
                    initArgs.Servername = server;
                }

                // These sleeps block the calling thread for 90 seconds per retry.
                Thread.Sleep(60000);
                initArgs.UseRemote = 1;
                link.KillPowerShell(initArgs, ShellType.EXCHANGE);
                log4.Debug("Exchange Health is killing the deamon");
                log4.Debug("problemCount is " + problemCount);
                Thread.Sleep(30000);
                // Clearing the result and the message drops the output of the failed attempt, so
                // only the last attempt's output is returned.
                result.Clear();
                this.oldMessage = new StringBuilder();
                result = getExchangeInformationFromPowerShell(username,
                    password,
                    domain,
                    server,
                    authMethod,
                    ignoredCVEs,
                    guid,
                    link,
                    result);
            }
            return result;
        }

        /// <summary>
        /// Download ExchangeHealthChecker Script from https://aka.ms/ExchangeHealthChecker (will redirect to Github). 
        /// we fixed the url to latest release in https://github.com/microsoft/CSS-Exchange/releases/latest/download/HealthChecker.ps1
        /// </summary>
        private byte[] downloadLatestGITCVEScan(IContainerLink link) {
            // Tries the container link first and falls back to a direct request through the system
            // proxy. It returns null only when both routes throw, and
            // getExchangeInformationFromPowerShell reports that as a failed download.
            byte[] retVal = null;
            try {
                //Newest version is using a higher .NET Framework than we have so we have to set the newer Tsl to be able to connect successfully 
                System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

                // The output folder is created here so that it exists before the script writes its
                // report.
                string folder = Path.Combine(PathTools.getDataFolder(), "ExchangeCVE");
                if (!Directory.Exists(folder)) {
                    Directory.CreateDirectory(folder);
                }
                // The response text is re-encoded as UTF-8 bytes, because the script is passed on
                // as a byte array.
                string html = link.sendHttpMessage(new DataTypes.HttpRequest(EXCHANGE_CVE_SCRIPT));
                retVal = Encoding.UTF8.GetBytes(html);
                return retVal;
            } catch (Exception e) {
                log4.Debug("Download of CVE scan failed via OCC conn, now try direct", e);
                //occ direct way failed, so we give it a try over the agents PC
                try {
                    // This direct download is reached only after the link route threw.
                    var request = (HttpWebRequest)WebRequest.Create(EXCHANGE_CVE_SCRIPT);
                    request.Proxy = WebRequest.GetSystemWebProxy();
                    using (var response = request.GetResponse()) 
                    using (var ms = new MemoryStream()){
                        response.GetResponseStream().CopyTo(ms);
                        retVal = ms.ToArray();
                    }
                    return retVal;
                } catch (Exception x) {
                    log4.Debug("Download of CVE scan failed directly", x);
                }
            }
            return retVal;
        }
        
        /// <summary>
        /// Returns the newest .txt report, chosen by last write time, as a two-element array of
        /// full text and lines. It then deletes every file in the folder created more than 24 hours
        /// ago.
        /// </summary>
        private Object[] getLatestCVEScan() {
            Object[] retVal = new Object[2];
            string generatedCVEReportsFolder = Path.Combine(PathTools.getDataFolder(), "ExchangeCVE");
            try {
                if (Directory.Exists(generatedCVEReportsFolder)) {
                    DirectoryInfo directory = new DirectoryInfo(generatedCVEReportsFolder);
                    // First throws on an empty folder. The catch logs it and leaves both elements
                    // null.
                    var file = (from f in directory.GetFiles("*.txt")
                                orderby f.LastWriteTime descending
                                select f).First();
                    if (file != null && File.Exists(file.FullName)) {
                        retVal[0] = FileTools.ReadAllText(file.FullName);
                        retVal[1] = FileTools.ReadAllLines(file.FullName);
                    }
                }
            } catch (Exception e) {
                log4.Debug("Reading of CVE scan failed", e);
            }
            
            try {
                //cleanup old reports older then 24 hours
                if (Directory.Exists(generatedCVEReportsFolder)) {
                    foreach (string fileExisting in Directory.GetFiles(generatedCVEReportsFolder)) {
                        FileInfo fi = new FileInfo(fileExisting);
                        // Cleanup runs after the read, so the report just returned may itself be
                        // deleted if it was created more than 24 hours ago.
                        if (fi.CreationTime < DateTime.Now.AddHours(-24)) {
                            fi.Delete();
                        }
                    }
                }
            } catch (Exception e) {
                log4.Debug("Cleanup failed", e);
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when every CVE id found on the line is in the ignore list. A line with no
        /// matching id gives 0 == 0 and so also returns true.
        /// </summary>
        private bool containsIgnoreableCVE(List<string> ignoredCVEs, string cveLine) {
            bool retVal = false;
            Regex _cveFinder = new Regex(@"CVE-\d{4}-\d{4,7}");
            MatchCollection collection = _cveFinder.Matches(cveLine);
            int ignoredCounter = 0;
            int cveCount = collection.Count;
            foreach (Match m in collection) {
                if (ignoredCVEs.Contains(m.Value)) {
                    ignoredCounter++;
                }
            }
            // Example: a line naming CVE-2021-1234 and CVE-2022-5678 while only the first is
            // ignored counts 1 of 2, so it is kept.
            if (ignoredCounter == cveCount) {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Runs the external requirement test and adds a reqTestInfo value with one entry per
        /// detected problem. It returns the result and the same message builder it was given as a
        /// two-element array.
        /// </summary>
        private object[] checkRequirements(
            IContainerLink link,
            string agentGuid,
            string server,
            string username,
            string password,
            string domain,
            string authMethod,
            Result result,
            StringBuilder oldMessage) {
            object[] retVal = new object[2];
            RequirementsResult checkResult = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);
            ResultValue retValue = null;
            // When the requirements are not met, each set flag adds its own entry and text. A
            // blocked script policy is added only as Info.
            if (!checkResult.Fullfilled) {
                result.State = DataTypes.Agents.ResultState.Error;
                retValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");
                if (checkResult.ScriptExecutionErr) {
                    retValue.addValue("scriptExecErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (checkResult.CredentialErr) {
                    retValue.addValue("credErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }
                if (checkResult.RemoteHostNotAvailable) {
                    retValue.addValue("hostNotAvail", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }
                if (checkResult.AddInsNotLoadedOrFound) {
                    retValue.addValue("modNotAvail", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (checkResult.UnknownError) {
                    retValue.addValue("unknown", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", retValue);
            } else {
                // When the requirements are met, the value stays OK and the text explains either
                // the script policy or that the failure came from elsewhere.
                retValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                if (checkResult.ScriptExecutionErr) {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    retValue.addValue("scriptExecErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", retValue);
                } else {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    retValue.addValue("successfull", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Info));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", retValue);
                }
            }
            log4.Debug("RequirementCheck message: " + oldMessage?.ToString());

            retVal[0] = result;
            retVal[1] = oldMessage;
            return retVal;
        }

        /// <summary>
        /// Finds the server's Exchange version string in the AD configuration partition and maps it
        /// to a year code. It returns -1 when the string matches none of the known prefixes.
        /// </summary>
        public int getExchangeServerVersion(string server) {
            int retVal = -1;
            string msExchVersion = "";
            try {
                string currentDomain = Domain.GetCurrentDomain().ToString(); //e.g. example.com
                // Reads the configuration naming context from rootDSE of the current domain and
                // searches it for Exchange server objects.
                using (DirectoryEntry rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", currentDomain))) {
                    using (DirectoryEntry configurationNamingContext = new DirectoryEntry(string.Format("LDAP://{0}/{1}", currentDomain, rootDSE.Properties["configurationNamingContext"].Value.ToString()))) {
                        using (DirectorySearcher serverSearcher = new DirectorySearcher(configurationNamingContext, "(&(objectClass=msExchExchangeServer))")) {
                            var serverSearchResults = serverSearcher.FindAll();
                            log4.Debug("ad detection results: " + serverSearchResults.Count);
                            foreach (SearchResult AllServersFoundInAD in serverSearchResults) {
                                DirectoryEntry serverList = AllServersFoundInAD.GetDirectoryEntry();
                                if (server != string.Empty) {
                                    // Compares the AD name with the first label of the given
                                    // server. For example, exch01.corp.local matches the AD object
                                    // named exch01. An empty server falls back to the local DNS
                                    // host name.
                                    if (serverList.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower())) {
                                        msExchVersion = serverList.Properties["serialNumber"].Value.ToString();
                                        log4.Debug("versionString bitch: " + msExchVersion);
                                        break;
                                    } else {
                                        continue;
                                    }
                                } else {
                                    if (serverList.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower())) {
                                        msExchVersion = serverList.Properties["serialNumber"].Value.ToString();
                                        log4.Debug("versionString bitch: " + msExchVersion);
                                        break;
                                    } else {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                log4.Error("Exchange Health, server Version detection error :'(", e);
                // A lookup failure falls back to this fixed version string rather than -1.
                msExchVersion = "8.3.083.6";
            }
            //match detection (i know this sucks, but it works...)
            if (string.IsNullOrEmpty(msExchVersion)) {
                // The same fallback string is used when no AD object matched.
                log4.Debug("We could not get any version, so we use 8.3.083.6 as a fallback");
                msExchVersion = "8.3.083.6";
            }
            try {
                try {
                    // Everything from the first parenthesis onward is removed, so build details
                    // cannot trigger the substring checks below.
                    if (msExchVersion.Contains("(")) {
                        msExchVersion = msExchVersion.Remove(msExchVersion.IndexOf("("));
                    }
                } catch (Exception) { }
                // The checks run in order and the first match wins. For example, "Version 15.1 "
                // matches none of the 6.5, 8.x or 14.x tests and maps to 2013, while 16.x maps to
                // 2014.
                if (msExchVersion.Contains("6.5")) {
                    retVal = 2003;
                } else if (msExchVersion.Contains("8.0") || msExchVersion.Contains("8.1") || msExchVersion.Contains("8.2") || msExchVersion.Contains("8.3")) {
                    retVal = 2007;
                } else if (msExchVersion.Contains("14.0") || msExchVersion.Contains("14.1") || msExchVersion.Contains("14.2") || msExchVersion.Contains("14.3")) {
                    retVal = 2010;
                } else if (msExchVersion.Contains("15.0") || msExchVersion.Contains("15.1") || msExchVersion.Contains("15.2") || msExchVersion.Contains("15.3")) {
                    retVal = 2013;
                } else if (msExchVersion.Contains("16.0") || msExchVersion.Contains("16.1") || msExchVersion.Contains("16.2") || msExchVersion.Contains("16.3")) {
                    retVal = 2014;
                } else {
                    retVal = -1;
                }
            } catch (Exception) { }
            return retVal;
        }
        #endregion



    }
}
