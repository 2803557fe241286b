/*
 * Checks the health of the local Active Directory domain controller and writes every outcome into
 * one Result with a state, named values and a text message. getActiveDirectoryHealth drives the
 * run. After a one-time tool probe it builds the test list and runs each test through startADTest,
 * which parses dcdiag or netdiag output and stores error excerpts in testErrors. It then checks
 * DFSR connections, NTFRS events, services, replication neighbors, functional levels and counter
 * averages. A timer started by the first call samples the counters between calls, so counters,
 * testErrors and the probe flags carry over while the same instance is reused.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Timers;

namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    /// <summary>
    /// Keeps state that lasts between health checks: the sampling timer, the counter list, captured
    /// test error text and the one-time tool probes. Averages and caches only build up if the same
    /// instance is reused across calls.
    /// </summary>
    public class ActiveDirectoryFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActiveDirectoryCheckAgent));

        /// <summary>
        /// netdiag argument template where {0} is the test's CmdArg; for example 'dns' gives
        /// '/test:dns'.
        /// </summary>
        private const string NETDIAG_PARAM = @"/test:{0}";

        /// <summary>
        /// dcdiag argument template with the server in {1} and the test in {0}. For CmdArg
        /// 'services' and host DC1 it yields '/s:DC1 /test:services'.
        /// </summary>
        private const string DCDIAG_PARAM = @"/s:{1} /test:{0}";

        private const string NETDIAG = "netdiag.exe";
        private const string DCDIAG = "dcdiag.exe";

        private const int MAX_REP_FAILURES = 2;

        /// <summary>
        /// Created on the first health call and never replaced afterwards. Its Elapsed handler adds
        /// samples to counters every 5 seconds, and later health calls read averages from those
        /// samples.
        /// </summary>
        private System.Timers.Timer performanceCheck = null;

        private List<string> neededServices = new List<string>();

        /// <summary>
        /// Filled once by the constructor. If creating a counter throws, the counters added before
        /// it stay in the list and the rest are missing.
        /// </summary>
        private List<PerformanceContainer> counters = new List<PerformanceContainer>();

        /// <summary>
        /// Maps a test name to the output excerpt captured when that test failed. An entry is added
        /// only if the name is absent, so the first captured text for a test is the text later runs
        /// report.
        /// </summary>
        private Dictionary<string, string> testErrors = new Dictionary<string, string>();

        /// <summary>
        /// Stays true until a tool probe succeeds, so AreADToolsInstalled runs again on every call
        /// until dcdiag or netdiag can be started.
        /// </summary>
        private bool firstStart = true;

        /// <summary>
        /// Cached probe result for dfsrdiag: -1 means not yet probed, 0 means it could not be
        /// started and 1 means it started. Only the first DFSR connection check runs the probe.
        /// </summary>
        private int dfsrDiagExists = -1;

        /// <summary>
        /// When username, password and domain are all non-empty, startADTest runs the tools through
        /// ProgramStarter with these credentials instead of starting them as the current process.
        /// </summary>
        public string username = string.Empty;

        public string password = string.Empty;

        public string domain = string.Empty;

        public ActiveDirectoryFuncs()
        {
            // These services must be Running for the service section to pass. 'kdc' is left out of
            // that check when Kerberos is skipped.
            this.neededServices.Add("kdc");
            this.neededServices.Add("DNS");
            this.neededServices.Add("NTDS");
            this.neededServices.Add("ADWS");
            this.neededServices.Add("NetLogon");
            try
            {
                // Counters are created only for categories that exist on this machine. A host
                // without NTDS therefore reports fewer averages rather than an error.
                if (System.Diagnostics.PerformanceCounterCategory.Exists("NTDS"))
                {
                    PerformanceCounterCategory category = new PerformanceCounterCategory("NTDS");

                    PerformanceCounter counter = new System.Diagnostics.PerformanceCounter("NTDS", "DRA Inbound Properties Total/sec");
                    counters.Add(new PerformanceContainer(counter));

                    counter = new System.Diagnostics.PerformanceCounter("NTDS", "DRA Inbound Object Updates Remaining in Packet");
                    counters.Add(new PerformanceContainer(counter));

                    counter = new System.Diagnostics.PerformanceCounter("NTDS", "LDAP Searches/sec");
                    counters.Add(new PerformanceContainer(counter));

                    counter = new System.Diagnostics.PerformanceCounter("NTDS", "LDAP Client Sessions");
                    counters.Add(new PerformanceContainer(counter));

                    counter = new System.Diagnostics.PerformanceCounter("NTDS", "LDAP Bind Time");
                    counters.Add(new PerformanceContainer(counter));

                    counter = new System.Diagnostics.PerformanceCounter("NTDS", "NTLM Binds/sec");
                    counters.Add(new PerformanceContainer(counter));
                }
                if (System.Diagnostics.PerformanceCounterCategory.Exists("Database"))
                {   
                    PerformanceCounterCategory category = new PerformanceCounterCategory("Database");

                    // Only the 'lsass' and 'ntfrs' database instances are sampled, with three
                    // counters each. Their averages are later reported under keys such as '(lsass)
                    // Database Cache % Hit'.
                    foreach (string name in category.GetInstanceNames())
                    {
                        if (name.Equals("lsass") || name.Equals("ntfrs"))
                        {
                            PerformanceCounter counter = new System.Diagnostics.PerformanceCounter("Database", "Database Cache % Hit", name);
                            counters.Add(new PerformanceContainer(counter));

                            counter = new System.Diagnostics.PerformanceCounter("Database", "Database Page Faults/sec", name);
                            counters.Add(new PerformanceContainer(counter));

                            counter = new System.Diagnostics.PerformanceCounter("Database", "Log Threads Waiting", name);
                            counters.Add(new PerformanceContainer(counter));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged. The instance stays usable, and the health check
                // reports whatever counters reached the list.
                log4.Error("ActiveDirectory new performance checks, init", ex);
            }
        }

        /// <summary>
        /// Runs the selected checks and returns the same Result it was given, filled with values
        /// and a message. The skip flags prune the test list, the kdc service check, the
        /// replication query, the DFSR connection check and the level check. db holds the first
        /// DFSR failure time between calls, and guid names the SYSVOL probe file.
        /// </summary>
        public Result getActiveDirectoryHealth(bool skipDomainCheck, bool skipKerberos, bool skipEventLog, bool skipServiceTest, bool skipReplicationTest, bool skipExtendedDFRSCheck, bool skipDomainLevelCheck, SensorDB db, string guid, Result result)
        {
            string machineName = string.Empty;
            List<ADTest> testList = new List<ADTest>();
            StringBuilder mess = new StringBuilder();
            bool isReadOnlyDC = false;
            try
            {
                // MeasurementValues is replaced on every call, so only the averages set further
                // down in this call are reported.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.none);
                // The tool probe starts real processes, so it is skipped once it has succeeded. A
                // failed probe marks the result critical, and that also skips every later section,
                // because they run only while State is ok.
                if (firstStart)
                {
                    if (!AreADToolsInstalled())
                    {
                        mess.AppendLine("No AD tools have been found. Please make sure dcdiag is installed (and netdiag under older systems like 2003 Server");
                        result.addValue("noAdTools", new ResultValue(ResultState.critical));
                        result.State = ResultState.critical;
                    }
                    else
                    {
                        firstStart = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // AreADToolsInstalled lets exceptions other than Win32Exception escape. They
                // arrive here and are reported the same way as missing tools.
                log4.Error("Active Directory funcs detection", ex);
                mess.AppendLine("No AD tools have been found. Please make sure dcdiag is installed (and netdiag under older systems like 2003 Server");
                result.addValue("noAdTools", new ResultValue(ResultState.critical));
                result.State = ResultState.critical;
            }
           
            // Everything below runs only if the incoming state is still ok after the tool probe.
            // Otherwise only the message is set.
            if (result.State == ResultState.ok)
            {
                try
                {
                    // The host name is passed to dcdiag as the /s: server and to isRODC, which
                    // uses it for logging.
                    machineName = System.Net.Dns.GetHostName();
                    try
                    {
                        // isReadOnlyDC is passed to defineTests as its skipRidManagerTest
                        // argument, so a read-only DC gets no RID Manager test. A failed RODC
                        // probe is treated as a writable DC.
                        isReadOnlyDC = isRODC(machineName);   
                    }
                    catch (Exception rodcEx)
                    {
                        log4.Debug("Could not initialize RODC Check ", rodcEx);
                        isReadOnlyDC = false;

                    }
                    testList = defineTests(skipEventLog, skipKerberos, skipDomainCheck, skipServiceTest, skipReplicationTest, isReadOnlyDC);
                }
                catch (Exception ex)
                {
                    // If defineTests throws, testList keeps its empty initial list, so the test
                    // loop below runs zero times.
                    if (ex.InnerException != null)
                    {
                        log4.Error("Active Directory funcs testList", ex.InnerException);
                    }
                    result.State = ResultState.critical;
                    log4.Debug("Init Exception (out)", ex);
                    mess.AppendLine("Initialization of active directory checks has failed!");
                    result.addValue("unknownErr", new ResultValue(ResultState.critical));
                }

                // Tests start on netdiag and switch to dcdiag at the first dcdiag test. On older
                // systems defineTests puts the netdiag tests first, so they run with netdiag and
                // all later tests run with dcdiag.
                string commandRun = NETDIAG;

                //start ad-tests
                StringBuilder netdiagInfo = new StringBuilder();
                try
                {
                    bool set = false;
                    mess.AppendLine("Active Directory Test Overview");
                    bool hasMissingRights = false;

                    List<ResultValue> testsStateList = new List<ResultValue>();
                    int testsSuccessCounter = 0;
                    foreach (ADTest test in testList)
                    {
                        // The first dcdiag test depends on which leading tests were skipped. With
                        // skipServiceTest set it is Replication, or Advertising when replication
                        // is skipped too; for example skipServiceTest=true with
                        // skipReplicationTest=false switches tools at 'Replication'.
                        string testStartName = "Services";
                        if (skipServiceTest)
                        {
                            if (skipReplicationTest)
                            {
                                testStartName = "Advertising";
                            }
                            else
                            {
                                testStartName = "Replication";
                            }
                        }
                        // Nothing in the loop resets set once it is true, so every test after the
                        // start name also goes to dcdiag.
                        if (test.TestName == testStartName)
                        {
                            commandRun = DCDIAG;
                            set = true;
                        }
                        // Returns the pair (test name, outcome), where the outcome is 'passed',
                        // 'failed', 'failed (missing rights)', 'no check done' or a start or parse
                        // failure text. Any outcome other than 'passed' or 'passed_with_exception'
                        // counts as a failure below.
                        KeyValuePair<string, string> testResult = startADTest(commandRun, test, set, machineName, skipServiceTest, skipReplicationTest);
                        
                        ResultValue stateVal = null;

                        // DFSR Event failures get a grace period. The first failure time is stored
                        // in db under 'DFSRLastError'. Failures within 24 hours of it become
                        // 'passed_with_exception', later ones set longBreak, and a pass deletes
                        // the stored time. For example, with the time stored at T, a failure at
                        // T+5h gives diffHours 5 and is excused, while one at T+30h gives 30 and
                        // sets longBreak.
                        if (test.TestName == "DFSR Event") //need for exception by DFSR Connection Check
                        {
                            bool longBreak = false;
                            try
                            {
                                // Without db there is no stored time, so a failing test keeps its
                                // failed value and the connection check below decides.
                                if (db != null)
                                {
                                    if (testResult.Value != "passed")
                                    {
                                        string lastDateRAW = db.readFromDB("DFSRLastError");
                                        double diffHours = -1;
                                        log4.Debug("LastDateRAW: " + lastDateRAW);
                                        if (!string.IsNullOrEmpty(lastDateRAW))
                                        {
                                            DateTime lastDateTime = DateTime.Parse(lastDateRAW);
                                            // A stored year of 9999 sets longBreak directly. Such
                                            // a time also gives a negative diffHours, so the
                                            // result is excused and the connection check still
                                            // runs.
                                            if (lastDateTime.Year == 9999)
                                            {
                                                longBreak = true;
                                            }
                                            diffHours = (DateTime.Now - lastDateTime).TotalHours;
                                        }
                                        else
                                        {
                                            // On the first failure the current time is recorded
                                            // and treated as 0 hours old, so this run is excused.
                                            diffHours = 0;
                                            db.saveInDB("DFSRLastError", DateTime.Now.ToString());
                                        }
                                        log4.Debug("DFSR error in hours: " + diffHours.ToString());
                                        if (diffHours < 24)
                                        {
                                            testResult = new KeyValuePair<string, string>(testResult.Key, "passed_with_exception");
                                        }
                                        else
                                        {
                                            longBreak = true;
                                        }
                                    }
                                    else
                                    {
                                        db.deleteFromDB("DFSRLastError");
                                    }
                                }
                            }
                            catch (Exception)
                            {
                        
                                //error was not syncable, so there will be a recheck
                            }

                            // Because && binds tighter than ||, this reads (!skipExtendedDFRSCheck
                            // && still failing) || (longBreak && !skipExtendedDFRSCheck). The
                            // connection check therefore runs when the test still fails after the
                            // grace logic, which includes a null db or an exception swallowed by
                            // the empty catch, or when the grace period has run out.
                            if (!skipExtendedDFRSCheck && (testResult.Value != "passed" && testResult.Value != "passed_with_exception") || (longBreak && !skipExtendedDFRSCheck))
                            {
                                // The list is empty when dfsrdiag, the SYSVOL path or the WMI
                                // query is unavailable. In that case nothing is added here and
                                // testResult stays as it is.
                                List<DFSRConnection> connections = getDFSRConnections(guid);
                                if (connections.Count > 0)
                                {
                                    netdiagInfo.AppendLine("DFRS Connection Overview");
                                    netdiagInfo.AppendLine("---------------------------------");
                                    bool checkPass = true;

                                    List<ResultValue> conValues = new List<ResultValue>();
                                    int successConnectionCounter = 0;
                                    foreach (DFSRConnection connection in connections)
                                    {
                                        ResultValue connResult = null;
                                        log4.Debug("ConnName: " + connection.Member + " ,LastSync:" + connection.LastSuccessfullSync.ToString());
                                        // A connection is bad when its last successful sync is
                                        // more than 6 hours old or has year 9999. For example, at
                                        // 14:00 a sync at 07:30 is older than the 08:00 cutoff,
                                        // which marks both the connection and the whole result
                                        // critical.
                                        if (connection.LastSuccessfullSync < DateTime.Now.AddHours(-6) || connection.LastSuccessfullSync.Year == 9999)
                                        {
                                            connResult = new ResultValue(ResultState.critical);
                                            checkPass = false;
                                            result.State = ResultState.critical;
                                            netdiagInfo.AppendLine("---ERROR: Connection " + connection.Member + " to " + connection.Partner + ", Last successful sync is from: " + connection.LastSuccessfullSync.ToString());
                                            netdiagInfo.AppendLine("----------Last known error is " + connection.LastErrorMessageID.ToString());
                                            connResult.addValue("lastError", connection.LastErrorMessageID.ToString());
                                        }
                                        else
                                        {
                                            successConnectionCounter++;
                                            connResult = new ResultValue(ResultState.ok);
                                            netdiagInfo.AppendLine("---OK: Connection " + connection.Member + " to " + connection.Partner + ", Last successful sync is from: " + connection.LastSuccessfullSync.ToString());
                                        }
                                        connResult.addValue("member", connection.Member);
                                        connResult.addValue("partner", connection.Partner);
                                        connResult.addValue("lastSuccSync", connection.LastSuccessfullSync.ToString());

                                        conValues.Add(connResult);
                                    }
                                    // When every inbound connection has synced recently, a failing
                                    // DFSR Event test is excused as 'passed_with_exception', even
                                    // after the grace period has run out.
                                    if (testResult.Value != "passed" & checkPass) //if default, dfsrevent test has failed, but due to consitency sync, there will be a exception
                                    {
                                        testResult = new KeyValuePair<string, string>(testResult.Key, "passed_with_exception");
                                    }

                                    if (conValues.Count > 0)
                                    {
                                        ResultValue dfsrVal = null;
                                        // dfsrCons is ok only if every connection passed.
                                        // successCnt and the per-connection items are attached for
                                        // display.
                                        if (successConnectionCounter == conValues.Count)
                                        {
                                            dfsrVal = new ResultValue(ResultState.ok);
                                        }
                                        else
                                        {
                                            dfsrVal = new ResultValue(ResultState.critical);
                                        }
                                        dfsrVal.addValue("successCnt", successConnectionCounter);
                                        conValues.ForEach(item => dfsrVal.addValue("items", item));

                                        result.addValue("dfsrCons", dfsrVal);
                                    }
                                }
                            }
                        }

                        if (testResult.Value != "passed" && testResult.Value != "passed_with_exception")
                        {
                            result.State = ResultState.critical;
                            stateVal = new ResultValue(ResultState.critical);

                            mess.AppendLine("--ERROR, Test: " + testResult.Key + " , Result: " + testResult.Value);
                            try
                            {
                                // startADTest fills testErrors only when the output lacked the
                                // search string or the test failed. A test without an entry
                                // reports just its outcome.
                                if (testErrors.ContainsKey(testResult.Key))
                                {
                                    stateVal.addValue("errMsg", testErrors[testResult.Key]);
                                    mess.AppendLine("Error: " + testErrors[testResult.Key]);
                                    mess.AppendLine();
                                }
                            }
                            catch (Exception adTestEx)
                            {
                                log4.Error("AD test error msg", adTestEx);
                            }
                            // startADTest reports the German 'NT-Autorität' ERROR_NO_SUCH_DOMAIN
                            // output as 'failed (missing rights)'. That outcome triggers the
                            // rights hint after the loop.
                            if (testResult.Value.Contains("missing rights"))
                            {
                                hasMissingRights = true;
                            }
                        }
                        else
                        {
                            testsSuccessCounter++;
                            stateVal = new ResultValue(ResultState.ok);
                            mess.AppendLine("--OK, Test: " + testResult.Key + " , Result: " + testResult.Value);
                            // Only the DFSR Event path produces 'passed_with_exception'. It counts
                            // as a success in testsSuccessCounter but still attaches any captured
                            // error text.
                            if (testResult.Value == "passed_with_exception") //dfsr special case for DFSR Connection Check
                            {
                                try
                                {
                                    if (testErrors.ContainsKey(testResult.Key))
                                    {
                                        stateVal.addValue("errMsg", testErrors[testResult.Key]);
                                        mess.AppendLine("Error: " + testErrors[testResult.Key]);
                                        mess.AppendLine();
                                    }
                                }
                                catch (Exception adTestEx)
                                {
                                    log4.Error("AD test error msg", adTestEx);
                                }
                            }
                        }

                        stateVal.addValue("name", testResult.Key);
                        stateVal.addValue("testResult", testResult.Value);
                        testsStateList.Add(stateVal);
                    }
                    ResultValue testVal = null;
                    // The table is ok only when every test succeeded. With an empty test list, for
                    // example skipDomainCheck on a newer system, 0 equals 0 and the table is ok.
                    if (testsSuccessCounter == testList.Count)
                    {
                        testVal = new ResultValue(ResultState.ok);
                    }
                    else
                    {
                        testVal = new ResultValue(ResultState.critical);
                    }
                    testVal.addValue("successCnt", testsSuccessCounter);
                    testsStateList.ForEach(item => testVal.addValue("items", item));
                    result.addValue("testTable", testVal);

                    if (hasMissingRights)
                    {
                        mess.AppendLine();
                        mess.AppendLine("---Some tests had problems with missing rights. Please start the sensorhub service of QuaneVex with dom-admin rights to resolve this issue!");
                        result.addValue("missRights", new ResultValue(ResultState.critical));
                        result.State = ResultState.critical;
                    }

                    // netdiagInfo holds only the DFSR connection overview, which is appended after
                    // the test lines.
                    if (!string.IsNullOrEmpty(netdiagInfo.ToString()))
                    {
                        mess.AppendLine();
                        mess.AppendLine(netdiagInfo.ToString());
                    }
                }
                catch (Win32Exception winexNetDiag)
                {
                    //file not found netdiag/dcdiag
                    log4.Error("Active Directory testExecution", winexNetDiag);
                    // A Win32Exception is reported as missing tools and any other exception as an
                    // unknown test error. In both cases the sections below still run.
                    result.State = ResultState.critical;
                    mess.AppendLine("Process netdiag or dcdiag not found but are needed for the test");
                    result.addValue("noAdTools", new ResultValue(ResultState.critical));
                }
                catch (Exception ex)
                {
                    log4.Debug("ActiveDirectory, testEx", ex);
                    if (ex.InnerException != null)
                    {
                        log4.Error("Active Directory testExecution", ex.InnerException);
                    }
                    result.State = ResultState.critical;
                    mess.AppendLine("Failed to read Information");
                    result.addValue("unknownTestErr", new ResultValue(ResultState.critical));
                }

                //get eventlog info, NTFRS destablized
                try
                {
                    
                    // Reads NTFRS entries from the Application log for the last 24 hours, filtered
                    // to the two listed event codes. Each entry found makes the result critical
                    // and adds its own 'ntfrsEvents' value. A failure reading the log is only
                    // logged at debug level.
                    List<EventData> eventData = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", "NTFRS", new TimeSpan(24, 0, 0), new List<EventLevel>(), new List<int>() { 13568, 13508 });
                    if (eventData.Count > 0)
                    {
                        mess.AppendLine("");
                        mess.AppendLine("NTFRS Event Overview");
                        mess.AppendLine("----------------------------------------");
                        foreach (EventData evnt in eventData)
                        {

                            result.State = ResultState.critical;
                            ResultValue eventVal = new ResultValue(ResultState.critical);
                            mess.AppendLine("---ERROR: Event with id " + evnt.EventCode.ToString() + " occured at " + evnt.EventWritten.ToString());
                            mess.AppendLine("----------MSG: " + evnt.FullMsg);
                            eventVal.addValue("id", evnt.EventCode);
                            eventVal.addValue("date", evnt.EventWritten.ToString());
                            eventVal.addValue("msg", evnt.FullMsg);
                            result.addValue("ntfrsEvents", eventVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Active Directory, ntfrs events", ex);
                }

                //test service status code
                try
                {
                    List<ResultValue> svcValues = new List<ResultValue>();
                    int successSvcCounter = 0;
                    bool checkPass = true;
                    // Each service gets one ResultValue. Any service that is not running sets
                    // checkPass to false and makes the result critical.
                    foreach (string svcName in neededServices)
                    {
                        if (svcName == "kdc" && skipKerberos)
                        {
                            continue;
                        }
                        // ServiceController does not check at construction that the service
                        // exists. Reading Status for a missing service throws, and the inner catch
                        // turns that into a skip, so such a service is neither counted nor
                        // failing.
                        using (ServiceController sc = new ServiceController(svcName))
                        {
                            try
                            {
                                if (sc != null)
                                {
                                    try
                                    {
                                        ResultValue svcResultVal = null;
                                        if (sc.Status != ServiceControllerStatus.Running)
                                        {
                                            result.State = ResultState.critical;
                                            checkPass = false;
                                            svcResultVal = new ResultValue(ResultState.critical);
                                            mess.AppendLine("Needed service " + sc.ServiceName + " has a bad state: " + sc.Status.ToString());
                                        }
                                        else
                                        {
                                            svcResultVal = new ResultValue(ResultState.ok);
                                            successSvcCounter++;
                                        }
                                        svcResultVal.addValue("svcName", sc.ServiceName);
                                        svcResultVal.addValue("dispName", sc.DisplayName);
                                        svcResultVal.addValue("svcState", sc.Status.ToString());
                                        svcValues.Add(svcResultVal);

                                    }
                                    catch (Exception ex)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            finally
                            {
                                try
                                {
                                    sc.Close();
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                    ResultValue svcVal = null;
                    // checkPass stays true when every queried service is running, including when
                    // some services were skipped by the exception path. startCnt counts only the
                    // running services.
                    if (checkPass)
                    {
                        mess.AppendLine("All needed services are running");
                        svcVal = new ResultValue(ResultState.ok);
                    }
                    else
                    {
                        svcVal = new ResultValue(ResultState.critical);
                    }
                    svcVal.addValue("startCnt", successSvcCounter);
                    svcValues.ForEach(item => svcVal.addValue("items", item));
                    result.addValue("svcInfo", svcVal);

                }
                catch (Exception ex)
                {
                    log4.Error("Active Directory new service check failed", ex);
                }

                //check replications state
                bool repState = true;
                // Queries MSAD_ReplNeighbor for every neighbor and naming context, and reports
                // each one with a nonzero LastSyncResult. An entry is critical only after more
                // than 2 consecutive failures; otherwise it is a warning with state ok.
                if (!skipReplicationTest)
                {
                    try
                    {
                        ManagementScope msMgtScope = new ManagementScope(@"Root\MicrosoftActiveDirectory");
                        ObjectQuery ObjQuery = new ObjectQuery("Select SourceDsaCN, NamingContextDN, LastSyncResult, NumConsecutiveSyncFailures, TimeOfLastSyncAttempt from MSAD_ReplNeighbor");
                        using (ManagementObjectSearcher Search = new ManagementObjectSearcher(msMgtScope, ObjQuery))
                        {
                            foreach (ManagementObject queryObj in Search.Get())
                            {
                                int lastReplRes = int.Parse(queryObj.GetPropertyValue("LastSyncResult").ToString());
                                if (lastReplRes != 0)
                                {
                                    string partition = queryObj.GetPropertyValue("NamingContextDN").ToString();
                                    string destination = queryObj.GetPropertyValue("SourceDsaCN").ToString();
                                    int repFail = int.Parse(queryObj.GetPropertyValue("NumConsecutiveSyncFailures").ToString());
                                    // ManagementDateTimeConverter turns the CIM datetime into
                                    // local time. If that lands in the future, the digits before
                                    // the '.' are parsed again with 'yyyyMMddhhmmss' and no offset
                                    // adjustment.
                                    DateTime lastRepCheck = ManagementDateTimeConverter.ToDateTime(queryObj.GetPropertyValue("TimeOfLastSyncAttempt").ToString());
                                    DateTime now = DateTime.Now;
                                    if (lastRepCheck > now)
                                    {
                                        string convFormatLrc = queryObj.GetPropertyValue("TimeOfLastSyncAttempt").ToString();
                                        lastRepCheck = DateTime.ParseExact(convFormatLrc.Remove(convFormatLrc.IndexOf(".")), "yyyyMMddhhmmss", null);
                                    }

                                    log4.Debug("before exception check");
                                    ResultValue repVal = null;
                                    // For example, NumConsecutiveSyncFailures of 3 is critical,
                                    // while 1 or 2 only add a warning line. In both cases repState
                                    // becomes false, so 'repOK' is not added.
                                    if (repFail > 2)
                                    {
                                        result.State = ResultState.critical;
                                        repVal = new ResultValue(ResultState.critical);
                                    }
                                    else
                                    {
                                        mess.AppendLine("WARNING from Replication");
                                        repVal = new ResultValue(ResultState.ok);
                                    }

                                    repState = false;
                                    mess.AppendLine("Replication state from partition " + partition + " to the neighbor " + destination + " has a bad state: " + lastReplRes.ToString() + "). Last check was done at " + lastRepCheck.ToString() + ". Consequtive failures are " + repFail.ToString());
                                    repVal.addValue("source", partition);
                                    repVal.addValue("neigbor", destination);
                                    repVal.addValue("lastRes", lastReplRes.ToString());
                                    repVal.addValue("lastDateAttempt", lastRepCheck.ToString());
                                    // The post-increment passes the value as read to addValue.
                                    repVal.addValue("conseqFailures", repFail++);
                                    result.addValue("repResults", repVal);
                                }
                                queryObj.Dispose();
                            }
                        }
                        // repOK is added only when no neighbor had a failing last sync. A WMI
                        // error jumps to the catch before this point and adds neither repOK nor
                        // repResults.
                        if (repState)
                        {
                            result.addValue("repOK", new ResultValue(ResultState.ok));
                            mess.AppendLine("Replication state with neigbors are OK");
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Active Directory neigbors check failed", ex);
                    }
                }

                //check domain level
                try
                {
                    if (!skipDomainLevelCheck)
                    {
                        log4.Debug("in Domain Check");
                        // Returns the lowest level among the known DCs, or -1 when none of them is
                        // in the OS version list, which skips this whole section.
                        int ownLevel = getLowestDCLevel();

                        log4.Debug("ownLevel detected: " + ownLevel.ToString());
                        if (ownLevel != -1)
                        {
                            mess.AppendLine();
                            mess.AppendLine("Functional Level Overview");
                            mess.AppendLine("----------------------------------------");
                            FunctionalLevel oSLevel = (FunctionalLevel)ownLevel;
                            mess.AppendLine("--OS Level is: " + oSLevel.ToString());
                            using (DirectoryEntry rootDSE = new DirectoryEntry(@"LDAP://RootDSE"))
                            {
                                // RootDSE publishes the domain and forest functional levels as
                                // integers that are compared with the FunctionalLevel values.
                                int domainLevel = int.Parse(rootDSE.Properties["domainFunctionality"].Value.ToString());
                                int forestLevel = int.Parse(rootDSE.Properties["forestFunctionality"].Value.ToString());
                                // A level is too low when the lowest DC OS level is more than one
                                // step above it. For example, ownLevel 7 with domainLevel 5 gives
                                // diffDomain 2 and is critical, while domainLevel 6 gives 1 and is
                                // ok.
                                int diffDomain = ownLevel - domainLevel;
                                int diffForest = ownLevel - forestLevel;
                                log4.Debug("ownLevel: " + ownLevel.ToString());
                                log4.Debug("domainLevel: " + domainLevel.ToString());
                                log4.Debug("diffDomain: " + diffDomain.ToString());
                                FunctionalLevel dl = (FunctionalLevel)domainLevel;
                                FunctionalLevel fl = (FunctionalLevel)forestLevel;
                                ResultValue levelVal = null;
                                // levelVal is critical if either difference exceeds 1. Domain and
                                // forest each also get their own state entry below.
                                if (diffDomain > 1 || diffForest > 1)
                                {
                                    levelVal = new ResultValue(ResultState.critical);
                                }
                                else
                                {
                                    levelVal = new ResultValue(ResultState.ok);
                                }
                                levelVal.addValue("osLevel", oSLevel.ToString());
                                if (diffDomain > 1)
                                {
                                    result.State = ResultState.critical;
                                    mess.AppendLine("--ERROR: Domain Level ( " + dl.ToString() + " ) is too low");
                                    levelVal.addValue("domainLvlState", ResultState.critical);
                                }
                                else
                                {
                                    mess.AppendLine("--OK: Domain Level ( " + dl.ToString() + " ) is OK");
                                    levelVal.addValue("domainLvlState", ResultState.ok);
                                }
                                levelVal.addValue("domainLvl", dl.ToString());
                                if (diffForest > 1)
                                {
                                    result.State = ResultState.critical;
                                    mess.AppendLine("--ERROR: Forest Level ( " + fl.ToString() + " ) is too low");
                                    levelVal.addValue("forestLvlState", ResultState.critical);
                                }
                                else
                                {
                                    mess.AppendLine("--OK: Forest Level ( " + fl.ToString() + " ) is OK");
                                    levelVal.addValue("forestLvlState", ResultState.ok);
                                }
                                levelVal.addValue("forestLvl", fl.ToString());
                                result.addValue("domainLvlInfo", levelVal);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Active Directory domain level check error", ex);
                }

                //check performance data
                try
                {
                    // The first call only starts the 5-second timer, so no averages appear until a
                    // later call.
                    if (performanceCheck == null)
                    {
                        performanceCheck = new System.Timers.Timer();
                        performanceCheck.Interval = 5000;
                        performanceCheck.Elapsed += new ElapsedEventHandler(performanceCheck_Elapsed);
                        performanceCheck.Enabled = true;
                        performanceCheck.Start();
                    }
                    else
                    {
                        // Stopping the timer keeps new Elapsed events from being raised while the
                        // sums are read. The timer restarts after the loop.
                        performanceCheck.Stop();
                        log4.Debug("Entered counter check, counters count: " + counters.Count.ToString());
                        foreach (PerformanceContainer cont in counters)
                        {
                            if (cont.ChecksDone > 0)
                            {

                                log4.Debug("counter has  " + cont.ChecksDone.ToString() + " checks done");
                                // The average covers every sample since the timer started, because
                                // SumValue and ChecksDone are not reset here. Math.Round to 0
                                // digits rounds halves to even: SumValue 250 over ChecksDone 4 is
                                // 62.5 and reports 62.
                                double calcAVG = Math.Round((double)((double)cont.SumValue / cont.ChecksDone), 0);
                                // Instance counters are keyed as '(instance) name', for example
                                // '(ntfrs) Log Threads Waiting'. NTDS counters have an empty
                                // instance name and use the counter name alone.
                                if (cont.Counter.InstanceName != string.Empty)
                                {
                                    result.MeasurementValues.setValue("(" + cont.Counter.InstanceName + ") " + cont.Counter.CounterName, calcAVG);
                                }
                                else
                                {
                                    result.MeasurementValues.setValue(cont.Counter.CounterName, calcAVG);
                                }
                            }
                        }
                        performanceCheck.Start();
                    }
                }
                catch (Exception pex)
                {
                    log4.Error("Active Directory new performance check failed", pex);
                }
            }
            // The message is assembled even when earlier steps failed, so it includes everything
            // collected up to this point.
            result.Message = mess.ToString();
            return result;
        }

        /// <summary>
        /// Finds the lowest FunctionalLevel among the domain controllers whose OS version appears
        /// in the ActiveDirectory version list, by mapping each version string to a level. For DCs
        /// with '6.1' and '10.0 (17763...)' it returns the smaller of Windows2008R2 and
        /// Windows2016. DCs missing from the list are ignored, and -1 means none were found.
        /// </summary>
        private int getLowestDCLevel()
        {
            int dcLevel = -1;
            List<string> dcList = DetectFunctions.getDomainControllers();
            log4.Debug("DC Count: " + dcList.Count.ToString());
            Dictionary<string, string> dic = ActiveDirectory.Instance.ComputerOSVersionList;
            foreach (string item in dcList)
            {
                if (dic.ContainsKey(item))
                {
                    string osVers = dic[item];
                    log4.Debug("osVers: " + osVers);
                    int levelVal = -1;
                    // Exact strings are matched first; other values fall through to prefix tests.
                    // There, the build number in parentheses picks the level, and '10.0' with no
                    // listed build falls back to Windows2016. An unmatched string leaves levelVal
                    // at -1.
                    switch (osVers)
                    {
                        case "5.2":
                        case "5.2.3":
                            levelVal = (int)FunctionalLevel.Windows2003;
                            break;

                        case "6.0":
                            levelVal = (int)FunctionalLevel.Windows2008;
                            break;

                        case "6.1":
                            levelVal = (int)FunctionalLevel.Windows2008R2;
                            break;

                        case "6.2":
                            levelVal = (int)FunctionalLevel.Windows2012;
                            break;
                        default:
                            
                            if (osVers.StartsWith("6.0"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2008;
                            }
                            if (osVers.StartsWith("6.1"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2008R2;
                            }
                            if (osVers.StartsWith("6.3"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2012R2;
                            }
                            // The '10.0 (26' test must come before the plain '10.0' test, which
                            // matches every 10.0 string. A string such as '10.0 (14393)' reaches
                            // the last branch.
                            if (osVers.StartsWith("10.0 (26"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2025;
                            }
                            else if (osVers.StartsWith("10.0 (20348"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2016;
                            }
                            else if (osVers.StartsWith("10.0 (17763"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2016;
                            }
                            else if (osVers.StartsWith("10.0"))
                            {
                                levelVal = (int)FunctionalLevel.Windows2016;
                            }
                            break;
                    }
                    log4.Debug("dcLevel: " + levelVal.ToString());
                    // dcLevel -1 means no value yet, so the first mapped DC sets it. After that,
                    // only a smaller level replaces it.
                    if (dcLevel == -1 || levelVal < dcLevel)
                    {
                        dcLevel = levelVal;
                    }
                }
            }
            return dcLevel;
        }

        /// <summary>
        /// Treats a tool as installed if its process can be started. netdiag is tried only on older
        /// systems and dcdiag is always tried; each started process is killed right away. Returns
        /// true when either tool started, and lets exceptions other than Win32Exception reach the
        /// caller.
        /// </summary>
        private bool AreADToolsInstalled()
        {
            OSInformation info = new OSInformation();

            bool dcDiagAvailable = false;
            bool netDiagAvailable = false;
            Process dcDiagProc = null;
            Process netDiagProc = null;
            if (info.isOldOS())
            {
                try
                {
                    ProcessStartInfo testInfo = new ProcessStartInfo(NETDIAG);
                    netDiagProc = new Process();
                    netDiagProc.StartInfo = testInfo;
                    netDiagProc.Start();
                    netDiagAvailable = true;
                }
                catch(System.ComponentModel.Win32Exception)
                {
                    netDiagAvailable = false;
                }
                finally
                {
                    try
                    {
                        // Kill failures, such as when the process has already exited, are ignored.
                        netDiagProc?.Kill();
                    }
                    catch (Exception)
                    {
                        
                    }
                    
                }
            }
            
            try
            {
                ProcessStartInfo testInfo = new ProcessStartInfo(DCDIAG);
                dcDiagProc = new Process();
                dcDiagProc.StartInfo = testInfo;
                dcDiagProc.Start();
                dcDiagAvailable = true;
            }
            catch(System.ComponentModel.Win32Exception)
            {
                dcDiagAvailable = false;
            }
            finally
            {
                try
                {
                    dcDiagProc?.Kill();
                }
                catch (Exception)
                {

                }
            }
            if(!dcDiagAvailable && !netDiagAvailable)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on a timer thread every 5 seconds. Each counter is read twice 100 ms apart, because
        /// the first NextValue of a rate counter has no earlier sample to compare with. Only the
        /// second value is added to SumValue, and ChecksDone grows by one per tick.
        /// </summary>
        private void performanceCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (PerformanceContainer cont in counters)
            {
                double val = cont.Counter.NextValue();
                System.Threading.Thread.Sleep(100);
                val = cont.Counter.NextValue();
                cont.SumValue = cont.SumValue + val;
                cont.ChecksDone = cont.ChecksDone + 1;
            }
        }

        /// <summary>
        /// Runs one test through netdiag or dcdiag and decides its outcome from the captured text.
        /// Arguments come from the NETDIAG_PARAM or DCDIAG_PARAM template, and the output is
        /// checked for the test's SearchString. Failing runs store an excerpt from findErrorLines
        /// in testErrors for the caller to show.
        /// </summary>
        private KeyValuePair<string, string> startADTest(string cmd_name, ADTest test, bool dcdiag, string domainController, bool skipServiceTest, bool skipReplicationTest)
        {
            
            Process proc = null;
            bool started = false;
            string arguments = string.Empty;
            KeyValuePair<string, string> result = new KeyValuePair<string, string>();
            if (dcdiag)
            {
                arguments = string.Format(DCDIAG_PARAM, test.CmdArg, domainController);
            }
            else
            {
                arguments = string.Format(NETDIAG_PARAM, test.CmdArg);
            }
            string message = string.Empty;
            // With all three credential fields set, the tool runs through ProgramStarter and
            // element [1] of its return value is used as the output. No local process object is
            // created on that path.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(domain))
            {
                message = ProgramStarter.startAndGetStandardOut(username, domain, password, cmd_name, arguments, Environment.CurrentDirectory)[1].ToString();
            }
            else
            {
                try
                {
                    proc = new Process();
                    ProcessStartInfo info = new ProcessStartInfo(cmd_name, arguments);
                    // UseShellExecute must be false to redirect standard output. The output is
                    // read to the end before WaitForExit runs in finally, so a full output pipe
                    // cannot stall the child.
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.RedirectStandardOutput = true;
                    proc.StartInfo = info;
                    proc.Start();
                    started = true;
                    message = proc.StandardOutput.ReadToEnd();
                    if (test.TestName == "Services")
                    {
                        log4.Debug("Nachricht: " + message.ToLower());
                        log4.Debug("Searchstring: " + test.TestName.ToLower());
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Active Directory " + cmd_name + " starting", ex);
                    result = new KeyValuePair<string, string>(cmd_name, "failed starting the test");
                }
                finally
                {
                    if (proc != null)
                    {
                        if (started)
                        {
                            proc.WaitForExit();
                        }
                        proc.Close();
                    }
                }
            }

                try
                {
                    StringReader strReader = new StringReader(message);
                    string line = string.Empty;
                    // Output without the search string is reported as 'no check done', and
                    // findErrorLines then searches the whole output for an excerpt.
                    if (!message.ToLower().Contains(test.SearchString.ToLower()))
                    {
                        result = new KeyValuePair<string, string>(test.TestName, "no check done");
                        log4.Debug("message: " + message);
                        try
                        {
                             string error = findErrorLines(test.SearchString, message);
                            if (!string.IsNullOrEmpty(error))
                            {
                                if (!testErrors.ContainsKey(test.TestName))
                                {
                                    testErrors.Add(test.TestName, error);
                                }
                                //add error to list
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("AD test get error lines", ex);
                        }
                    }
                    else
                    {
                        // dcdiag output is cut to the part starting at the search string, for
                        // example 'starting test: services' onward. The test passes if that part
                        // contains 'passed', or the German 'bestanden' without 'nicht bestanden'.
                        if (dcdiag)
                        {
                            string fullResult = strReader.ReadToEnd().ToLower();
                            try
                            {
                                // The substring runs from the first match to the end of the
                                // output. IndexOf cannot return -1 here, because the lowered
                                // message was just found to contain the lowered search string.
                                fullResult = fullResult.Substring(fullResult.IndexOf(test.SearchString.ToLower()), fullResult.Length - fullResult.IndexOf(test.SearchString.ToLower()));
                            }
                            catch (Exception exSub)
                            {
                                log4.Debug("Content: " + fullResult, exSub);
                            }
                            if (fullResult.Contains("passed") || (fullResult.Contains("bestanden") && !(fullResult.Contains("nicht bestanden"))))
                            {
                                    result = new KeyValuePair<string, string>(test.TestName, "passed");
                                
                            }
                            else
                            {
                                log4.Debug("Test check for " + test.TestName + " Full Result: " + fullResult);
                                // The German 'NT-Autorität' text with ERROR_NO_SUCH_DOMAIN is
                                // reported as 'failed (missing rights)', which
                                // getActiveDirectoryHealth turns into the dom-admin hint.
                                if (fullResult.Contains("'nt-autorität'. [error_no_such_domain]"))
                                {
                                    result = new KeyValuePair<string, string>(test.TestName, "failed (missing rights)");
                                }
                                else
                                {
                                    result = new KeyValuePair<string, string>(test.TestName, "failed");
                                }

                                try
                                {
                                    string error = findErrorLines(test.SearchString, message);
                                    if (!string.IsNullOrEmpty(error))
                                    {
                                        if (!testErrors.ContainsKey(test.TestName))
                                        {
                                            testErrors.Add(test.TestName, error);
                                        }
                                        //add error to list
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("AD test get error lines", ex);
                                }
                            }
                        }
                        else
                        {
                            // netdiag output is scanned line by line. A line with the search
                            // string and 'passed' or 'bestanden' passes; otherwise the next four
                            // lines are joined and checked for the same words. A later matching
                            // line can overwrite an earlier outcome.
                            string fullResult = strReader.ReadToEnd().ToLower();
                            using (System.IO.StringReader reader = new StringReader(fullResult))
                            {
                                while ((line = reader.ReadLine()) != null)
                                {
                                    if (line.ToLower().Contains(test.SearchString.ToLower()))
                                    {
                                        log4.Debug("Line: " + line);
                                        if ((line.ToLower().Contains("passed") || line.ToLower().Contains("bestanden")))
                                        {
                                            result = new KeyValuePair<string, string>(test.TestName, "passed");
                                            log4.Debug("passed!");
                                        }
                                        else
                                        {
                                            // ReadLine returns null at the end of the text, and
                                            // concatenating null adds nothing. Fewer than four
                                            // remaining lines therefore still give a string to
                                            // test.
                                            line = reader.ReadLine();
                                            line += reader.ReadLine();
                                            line += reader.ReadLine();
                                            line += reader.ReadLine();
                                            log4.Debug("Line second: " + line);
                                            if (line.ToLower().Contains("passed") || line.ToLower().Contains("bestanden"))
                                            {
                                                result = new KeyValuePair<string, string>(test.TestName, "passed");
                                            }
                                            else
                                            {
                                                log4.Debug("Test check for " + test.TestName + " Full Result: " + message);
                                                if (fullResult.Contains("'nt-autorität'. [error_no_such_domain]"))
                                                {
                                                    result = new KeyValuePair<string, string>(test.TestName, "failed (missing rights)");
                                                }
                                                else
                                                {
                                                    result = new KeyValuePair<string, string>(test.TestName, "failed");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Active Directory " + cmd_name + "  test reading", ex);
                    // A parse failure is keyed by the tool name rather than the test name.
                    result = new KeyValuePair<string, string>(cmd_name, "failed to parse result");
                }   
            return result;
        }

        /// <summary>
        /// Builds the ordered test list. On older systems five netdiag tests come first, plus
        /// Kerberos unless it is skipped. Then, unless skipDomainCheck is set, come the dcdiag
        /// tests led by Services, Replication or Advertising. getActiveDirectoryHealth relies on
        /// this order to switch tools. Each ADTest gets a name, a tool argument and the text
        /// searched for in the output.
        /// </summary>
        private List<ADTest> defineTests(bool skipEvent, bool skipKerberos, bool skipDomainCheck, bool skipServiceTest, bool skipReplicationTest, bool skipRidManagerTest)
        {
            List<ADTest> tests = new List<ADTest>();
            OSInformation info = new OSInformation();
            try
            {
                if (info.isOldOS())
                {
                    log4.Debug("older OS found: " + info.getOSVersionString(false) + "Enum: " + "Windows Server 2008");
                    tests.Add(new ADTest("Domain membership", "member", "Domain membership test"));
                    tests.Add(new ADTest("NetBT transport", "netbt", "NetBT transports test"));
                    tests.Add(new ADTest("DC Discovery", "dsgetdc", "DC discovery test"));
                    tests.Add(new ADTest("DNS", "dns", "DNS test"));
                    tests.Add(new ADTest("LDAP", "ldap", "LDAP test"));
                    if (!skipKerberos)
                    {
                        tests.Add(new ADTest("Kerberos", "kerberos", "Kerberos test"));
                    }
                }
                if (!skipDomainCheck)
                {
                    if (!skipServiceTest)
                    {
                        tests.Add(new ADTest("Services", "services", "Starting test: Services"));
                    }
                    if (!skipReplicationTest)
                    {
                        tests.Add(new ADTest("Replication", "replications", "Starting test: Replications"));
                    }
                    tests.Add(new ADTest("Advertising", "advertising", "Starting test: Advertising"));
                    tests.Add(new ADTest("FSMO Check", "FsmoCheck", "Starting test: FsmoCheck"));
                    if (!skipRidManagerTest)
                    {
                        tests.Add(new ADTest("RID Manager", "ridmanager", "Starting test: RidManager"));
                    }
                    tests.Add(new ADTest("Machine Account", "machineaccount", "Starting test: MachineAccount"));
                    tests.Add(new ADTest("NetLogons", "netlogons", "Starting test: NetLogons"));
                    if (!skipEvent)
                    {
                        tests.Add(new ADTest("FRS Event", "frsevent", "Starting test: frsevent"));
                        tests.Add(new ADTest("KCC Event", "kccevent", "Starting test: kccevent"));
                    }
                    string archVersion = info.getOSVersionString(false);
                    // sysvolcheck, and dfsrevent unless events are skipped, are added only for the
                    // listed OS strings or strings starting with '10.0'. Other versions get
                    // neither test.
                    if (archVersion.Equals("Windows Server 2008 R2") || archVersion.Equals("Windows Server 2008") || archVersion.Equals("Windows Server 2012") || archVersion.Equals("Windows Server 2016") || archVersion.StartsWith("10.0"))
                    {
                        tests.Add(new ADTest("Sys VolCheck", "sysvolcheck", "Starting test: sysvolcheck"));
                        if (!skipEvent)
                        {
                            tests.Add(new ADTest("DFSR Event", "dfsrevent", "Starting test: dfsrevent"));
                        }
                    }

                    //add frs always 
                    tests.Add(new ADTest("FRS Sysvol", "frssysvol", "Starting test: frssysvol")); 

                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from OSInformation, is wrapped and rethrown.
                // getActiveDirectoryHealth catches it and reports 'unknownErr'.
                throw new Exception("Failed to gain information", ex);
            }
            return tests;
        }

        public string findErrorLines(string pattern, string searchObject)
        {
            string line = null;
            string description = null;
            try
            {
                
                string adtestBegin = "Starting test: Connectivity";
                line = null;
                bool found = false;
                bool foundBreak = false;
                int countLoop = 0;
                // Six lines is the cap for each excerpt, and all three passes use the same limit.
                int max = 6;
                StringBuilder mails = new StringBuilder();
                pattern = pattern.ToLower();
                using (System.IO.StringReader reader = new StringReader(searchObject))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        line = line.ToLower();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // The matching line is the first line captured. Once found is set,
                            // every following non-empty line is taken until six are collected.
                            if (line.Contains(pattern))
                            {
                                found = true;
                            }
                            if (found && countLoop < max)
                            {
                                mails.AppendLine(line);
                                countLoop++;
                            }
                            if (countLoop >= max)
                            {
                                break;
                            }
                        }
                    }
                }
                // Pass two runs only if pass one found nothing, so mails is still empty at this
                // point.
                if (!found)
                {
                    countLoop = 0;
                    using (System.IO.StringReader reader = new StringReader(searchObject))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            line = line.ToLower();
                            if (!string.IsNullOrEmpty(line))
                            {
                                if (line.Contains(adtestBegin.ToLower()))
                                {
                                    foundBreak = true;
                                }
                                if (foundBreak && countLoop < max)
                                {
                                    mails.AppendLine(line);
                                    countLoop++;
                                }
                                if (countLoop >= max)
                                {
                                    break;
                                }

                            }
                        }
                    }
                }
                // Pass three takes the start of the output as a last resort, so any non-empty
                // output yields some excerpt.
                if (!found && !foundBreak)
                {
                    countLoop = 0;
                    using (System.IO.StringReader reader = new StringReader(searchObject))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            line = line.ToLower();
                            if (!string.IsNullOrEmpty(line))
                            {
                                if (countLoop < max)
                                {
                                    mails.AppendLine(line);
                                    countLoop++;
                                }
                                if (countLoop >= max)
                                {
                                    break;
                                }

                            }
                        }
                    }
                }
                description = mails.ToString();
            }
            catch (Exception)
            {
                return null;
            }
            return description;
        }

        /// <summary>
        /// Collects inbound DFSR connections of the 'Domain System Volume' group from WMI. Before
        /// querying, it writes the current time to a per-guid file under the SYSVOL domain folder
        /// and runs 'dfsrdiag pollad'. If dfsrdiag cannot start, the SYSVOL path is missing or one
        /// of these steps fails, it returns an empty list.
        /// </summary>
        private List<DFSRConnection> getDFSRConnections(string guid)
        {
            List<DFSRConnection> result = new List<DFSRConnection>();
            bool sourceFound = false;
            // The first call probes dfsrdiag by running it. The outcome is cached in
            // dfsrDiagExists, so later calls skip the probe, and a 0 is never retried.
            if (dfsrDiagExists == -1)
            {
                try
                {
                    Process dfsrProc = System.Diagnostics.Process.Start("dfsrdiag", "pollad");
                    dfsrProc.WaitForExit();
                    log4.Debug("go for dfsr connection check, pollad init check");
                    dfsrDiagExists = 1;
                }
                catch (Exception ex)
                {
                    log4.Debug("dfsrdiag, pollad, command not found, init check");
                    dfsrDiagExists = 0;
                }
            }
            if (dfsrDiagExists == 1)
            {
                try
                {
                    string sysvolSource = string.Empty;
                    // get path to sysvol filesystem
                    using (RegistryKey pathKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters"))
                    {
                        // The SysVol value under the Netlogon parameters key gives the SYSVOL
                        // root; a missing value gives an empty string and skips the rest. If the
                        // key itself is missing, pathKey is null and the catch sets sourceFound to
                        // false.
                        sysvolSource = pathKey.GetValue("SysVol", string.Empty).ToString();
                    }
                    if (!string.IsNullOrEmpty(sysvolSource))
                    {
                        log4.Debug("found sysvol key");
                        string domain = this.getMyDomain();
                        // For example, SysVol S, domain D and guid G give
                        // S\D\QuaneVexDFSRTest\G.txt. The folder is created if needed, and the
                        // file holds one timestamp line that is rewritten on each run.
                        string fulllpathToCreate = System.IO.Path.Combine(sysvolSource, domain + @"\QuaneVexDFSRTest\" + guid + ".txt");
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(fulllpathToCreate)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fulllpathToCreate));
                        }
                        // Truncate is used for an existing file and Create otherwise. ReadWrite
                        // sharing lets other processes keep the file open while it is written.
                        FileMode mode = System.IO.FileMode.Create;
                        if (System.IO.File.Exists(fulllpathToCreate))
                        {
                            mode = System.IO.FileMode.Truncate;
                        }
                        using (System.IO.StreamWriter sw = new StreamWriter(System.IO.File.Open(fulllpathToCreate, mode, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite)))
                        {
                            sw.WriteLine(DateTime.Now);
                        }
                        sourceFound = true;
                    }
                    else
                    {
                        log4.Debug("sysvol key not found");
                        sourceFound = false;
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("sysvol key error");
                    sourceFound = false;
                }
                if (sourceFound)
                {
                    try
                    {
                        // pollad runs again after the write, and the code waits for dfsrdiag to
                        // exit before the WMI query.
                        Process dfsrProc = System.Diagnostics.Process.Start("dfsrdiag", "pollad");
                        dfsrProc.WaitForExit();
                        log4.Debug("go for dfsr connection check, pollad");
                        sourceFound = true;
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("dfsrdiag, pollad, command not found");
                        sourceFound = false;
                    }
                }
            }
            if (sourceFound)
            {
                try
                {
                    log4.Debug("execute dfsrConnectionInfo check");
                    // Each row's LastSuccessfulSyncTime is a CIM datetime converted to local time,
                    // and LastErrorMessageId is cast to ErrorID. A row with a missing property
                    // throws, and the catch keeps the connections read so far.
                    ManagementObjectCollection oReturn = new WMI("MicrosoftDFS").query("select * from DfsrConnectionInfo where Inbound = True and ReplicationGroupName = 'Domain System Volume'");
                    foreach (ManagementBaseObject obj in oReturn)
                    {
                        DFSRConnection test = new DFSRConnection();
                        test.Member = obj["MemberName"].ToString();
                        test.Partner = obj["PartnerName"].ToString();
                        test.LastSuccessfullSync = ManagementDateTimeConverter.ToDateTime(obj["LastSuccessfulSyncTime"].ToString());
                        test.LastErrorMessageID = (ErrorID)int.Parse(obj["LastErrorMessageId"].ToString());
                        result.Add(test);
                        obj.Dispose();
                    }
                    oReturn.Dispose();
                }
                catch (Exception ex)
                {
                    log4.Debug("Active Directory, get dfsr via wmi ", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the Domain property of the first Win32_ComputerSystem instance, or an empty
        /// string when the query yields none. Errors are rethrown to getDFSRConnections, whose
        /// catch then skips the connection check.
        /// </summary>
        private string getMyDomain()
        {
            string dom = string.Empty;
            try
            {
                using (ManagementObjectSearcher oMCs = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject oMC in oMCs.Get())
                    {
                        dom = oMC["Domain"].ToString();
                        try
                        {
                            oMC.Dispose();
                            break;
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dom;
        }

        /// <summary>
        /// Decides whether this host is a read-only DC from the output of 'nltest /dclist:' with
        /// the USERDOMAIN value. The line mentioning the COMPUTERNAME value decides: '[RODC]' on
        /// that line returns true and its absence returns false. No such line also returns false.
        /// netdom output only changes the log text, and domainString appears only in log messages.
        /// </summary>
        private bool isRODC(string domainString)
        {
            string insider = Environment.GetEnvironmentVariable("userdomain");
            string computerInner = Environment.GetEnvironmentVariable("computername");
            string resultDomNetDom = "Nothing";
            string resultDom = "Nothing";
            try
            {
                // netdom output is optional, because only the debug messages below depend on it.
                resultDomNetDom = callCMD("netdom", "query dc");
            }
            catch (Exception ex)
            {
                log4.Debug("Not critical error in calling netdom, will use nltest alone", ex);
            }
            #region newnltest
            try
            {
                resultDom = callCMD("nltest", "/dclist:" + insider);
            }
            catch (Exception ex)
            {
                log4.Error("Critical error in calling nltest, will abort", ex);
                return false;
            }
            StringReader strReader = new StringReader(resultDom);
            string lineDom = string.Empty;
            while ((lineDom = strReader.ReadLine()) != null)
            {

                // nltest header and footer lines in English and German are skipped, so only DC
                // entries are parsed.
                if (!string.IsNullOrEmpty(lineDom.Trim()) && !lineDom.Contains("Liste der") && !lineDom.Contains("Get list of") && !lineDom.Contains("Der Befehl wurde") && !lineDom.Contains("The command completed"))
                {
                    string computername = string.Empty;
                    try
                    {
                        // A line such as 'NAME.sub.dom [RODC] ...' gives 'NAME'. A line without a
                        // dot makes Substring throw, and the COMPUTERNAME value is used instead.
                        computername = lineDom.Substring(0, lineDom.IndexOf('.'));
                        computername = computername.Trim();
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Could not read computername, using other name", ex);
                        log4.Debug("Logging line: " + lineDom);
                        log4.Debug("ComputerInner: " + computerInner);
                        computername = computerInner;
                    }
                    // The match is a case-insensitive substring test, and the first line that
                    // contains this host's name decides the result.
                    if (lineDom.ToLower().Contains(computerInner.ToLower()))
                    {
                        if (lineDom.Contains("[RODC]"))
                        {
                            if (resultDomNetDom.ToLower().Contains(computername.ToLower()))
                            {
                                log4.Debug(computername + " clearly identified as RODC! (domainstring: " + domainString + ", ComputernameInner: " + computername);
                                return true;
                            }
                            else
                            {
                                log4.Debug(computername + " not clearly identified as RODC, no netdomcheck (domainstring: " + domainString + ", ComputernameInner: " + computername);
                                return true;
                            }
                        }
                        else
                        {
                            log4.Debug("Nope, no RODC (domainstring: " + domainString + ", ComputernameInner: " + computername);
                            return false;
                        }
                    }

                }

            }
            #endregion

            log4.Debug("Last Escape in RODC-Check");
            return false;
        }

        /// <summary>
        /// Runs a command with no window and redirected streams, and returns its standard output.
        /// Output is read to the end before waiting up to 25 seconds for the process to exit. If
        /// anything throws, it waits 25 seconds, kills the child if it is still running and returns
        /// what was read, rather than rethrowing.
        /// </summary>
        public static string callCMD(string cmd, string arguments)
        {
            string result = string.Empty;
            ProcessStartInfo oPsi = new ProcessStartInfo(cmd, arguments);
            oPsi.CreateNoWindow = true;
            oPsi.UseShellExecute = false;
            oPsi.RedirectStandardInput = true;
            oPsi.RedirectStandardOutput = true;
            oPsi.RedirectStandardError = true;
            Process child = null;
            try
            {
                using (child = new Process())
                {
                    child.StartInfo = oPsi;
                    child.Start();
                    // ReadToEnd returns only when the child closes its output, so the 25-second
                    // WaitForExit limits only the time after that.
                    result = child.StandardOutput.ReadToEnd();
                    child.WaitForExit(25000);
                }
            }
            catch (Exception ex)
            {
                System.Threading.Thread.Sleep(25000);
                if (child != null)
                {
                    if (!child.HasExited)
                    {
                        child.Kill();
                    }

                    if (child != null)
                    {
                        child.Dispose();
                    }
                }
            }
            return result;
        }
    }
}
