/*
 * Runs a series of health checks on an installation and returns them in two forms: a readable
 * report built in a StringBuilder, and structured values added to the caller's Result. The
 * location, database credentials, scheduled-task name and service names all come in as parameters.
 * getTanssHealth first opens a MySQL connection and confirms that a non-null api.key row exists.
 * Only when that passes does it go on to the process, service, backup, disk-space and time
 * sections, each in its own try/catch, so one failing section marks the result ERROR and the next
 * still runs. Within this class Result.State is only ever set to ERROR, never back to OK, so the
 * caller's initial state survives only if every check passes. Private helpers map a service to its
 * executable name, probe an HTTP endpoint for a version field, and load a query into a DataTable.
 */
using log4net;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.CPUProcessAgent;
using QuaneVex.Agents.DirectorySizeAgent;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.ScheduledTaskAgent;
using QuaneVex.Agents.TimeServiceAgent;
using QuaneVex.Agents.UltimateLogSensorAgent;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.TanssHealthAgent
{
    /// <summary>
    /// Keeps its CPU, directory-size and time helpers as instance fields, so repeated
    /// getTanssHealth calls on one object reuse the same helper instances and whatever state they
    /// hold between calls.
    /// </summary>
    public class TannsHealthFuncs {

        /// <summary>
        /// The logger is obtained under the TanssHealthAgent type, so every message here appears
        /// under that logger's name rather than under this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TanssHealthAgent));

        /// <summary>
        /// Only the row count matters: any returned row means the installation counts as verified,
        /// and the value itself is never read. A row whose value is NULL is filtered out by the
        /// query and so counts as missing.
        /// </summary>
        private const string TANNS_VERF_QUERY = "Select value FROM system WHERE ID = 'api.key' and value is not null";
        /// <summary>
        /// Only the first returned row is used. A status of 0 means the last backup succeeded; any
        /// other number is a failure, and lastErrorMsg is then added to the report. If the table
        /// has no row for this service, Rows[0] throws and the backup section's catch reports it.
        /// </summary>
        private const string TANSS_BACKUP_STATE = "SELECT lastErrorMsg,status FROM system_status WHERE service = 1";
        /// <summary>
        /// The stored value is a base URL to which "version/" is appended before probing. A missing
        /// row makes Rows[0] throw inside the backend try, which reports noBckEndDataErr.
        /// </summary>
        private const string TANSS_UPDATER = "SELECT cfgWert FROM config WHERE cfgName = 'api.backend.updater_url'";
        /// <summary>
        /// Read and handled exactly like the updater URL. The same path variable is reused, so this
        /// query must run after the updater probe has finished with it.
        /// </summary>
        private const string TANSS_API = "SELECT cfgWert FROM config WHERE cfgName = 'api.backend.url'";

        /// <summary>
        /// The web and database processes each get their own monitor instance. The follow-up query
        /// after a "monStarted" answer therefore goes to the same object that gave the first
        /// answer, and to no other process's monitor.
        /// </summary>
        CPUProcFuncs cpuProcTanssWeb = new CPUProcFuncs();
        CPUProcFuncs cpuProcTanssDb = new CPUProcFuncs();
        CPUProcFuncs cpuProcTanssApi = new CPUProcFuncs();
        UltimateLoggerFuncs logDbBackup = new UltimateLoggerFuncs();
        /// <summary>
        /// Used only by the disk-space section to measure the log directory.
        /// </summary>
        DirectorySizeFuncs logSize = new DirectorySizeFuncs();
        /// <summary>
        /// A single agent instance whose Parameter dictionary is replaced with a fresh one before
        /// every run of the time section.
        /// </summary>
        TimeServiceAgent.TimeServiceAgent timeAgent = new TimeServiceAgent.TimeServiceAgent();

        /// <summary>
        /// Host, user, password and database build the connection string. pathToTanss supplies the
        /// drive letter, the my.ini location and the log directory. taskName is the scheduled
        /// backup task, and the four service names select which Windows services are checked. The
        /// same result object that was passed in is returned, with State possibly lowered to ERROR,
        /// values added per section, and Message replaced by the full report.
        /// </summary>
        public Result getTanssHealth(string dbHost, string user, string pw, string dbName, string pathToTanss, string taskName, string svcNameSckt,
             string svcNameTkt, string svcNameTanssAPI, string svcWeb, Result result)
        {
            // The report starts with a fixed header; every section appends its own title and lines
            // below it in the order the checks run.
            StringBuilder output = new StringBuilder();
            output.AppendLine("TANSS Health Overview");
            output.AppendLine("------------------------------------------------");

            string connStr = null;

            // The placeholders are not in argument order: {3} takes pw and {2} takes dbName. For
            // example, host "db1", user "u", dbName "d" and pw "p" give "Server=db1;User
            // ID=u;Password=p;Database=d;". The same string is used again later to open the backup
            // connection.
            connStr = connStr = string.Format("Server={0};User ID={1};Password={3};Database={2};",dbHost, user, dbName, pw);

            // Set when verification fails or the first connection throws. While it is true, every
            // later section is skipped and the report holds only the header and one error line.
            bool abortFurther = false;
            // Created before the try so the finally block can check its state and close it
            // whichever branch ran.
            MySqlConnection conn = new MySqlConnection(connStr);
            try
            {
                // Starts as true and is cleared only when the verification query returns at least
                // one row.
                bool isVerMissing = true;

                // Failures to open, such as an unreachable host or wrong credentials, go to the
                // outer catch. That catch reports an unknown verification failure instead of the
                // "not found" message.
                conn.Open();

                try
                {
                    // Sets the session character set. A failure is only logged at debug level and
                    // the checks go on with the server's default encoding.
                    using (var multiCmd = new MySqlCommand("SET NAMES utf8mb4;", conn))
                    {
                        multiCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("Query failed to set UTF_8");
                }

                // sqlCommandHelper loads all matching rows, so Count > 0 means a non-null api.key
                // value exists.
                if (sqlCommandHelper(conn, TANNS_VERF_QUERY).Rows.Count > 0)
                    isVerMissing = false;

                if (isVerMissing)
                {
                    // Stops all later sections, because without a verified installation the
                    // service and path parameters are not considered meaningful.
                    abortFurther = true;
                    result.State = ResultState.ERROR;
                    result.addValue("verFailed", new ResultValue(ResultState.ERROR));
                    output.AppendLine("--ERROR: TANSS verification failed! No TANSS found on this system or database information are incorrect!");
                }
                else
                {
                    // The backend checks have their own try, so a missing config row or a failed
                    // probe records an error without setting abortFurther. The process and later
                    // sections still run.
                    try {
                        // Collects the updater and API states plus a summary, and is attached to
                        // result only if both probes complete without throwing.
                        ResultValue resBackEnd = new ResultValue(ResultState.OK);
                        bool raiseError = false;

                        string path = sqlCommandHelper(conn, TANSS_UPDATER).Rows[0]["cfgWert"].ToString();

                        if (!path.EndsWith("/"))
                        {
                            path += "/";
                        }

                        path += "version/";

                        log4.Debug("URL: " + path);

                        // The probe counts as OK only when the response body contains the literal
                        // text "version": with quotes and colon. Unreachable hosts, non-success
                        // HTTP codes and bodies without that text all fall to the ERROR branch.
                        if (urlContainsVersionProperty(path))
                        {
                            output.AppendLine("------OK: TANSS Updater has the state OK");
                            resBackEnd.addValue("updState", ResultState.OK);
                        }
                        else
                        {
                            result.State = ResultState.ERROR;
                            output.AppendLine("------ERROR: TANSS Updater has the state ERROR");
                            raiseError = true;
                            resBackEnd.addValue("updState", ResultState.ERROR);
                        }

                        // The path variable is overwritten with the API base URL and gets the same
                        // slash and "version/" handling as the updater URL.
                        path = sqlCommandHelper(conn, TANSS_API).Rows[0]["cfgWert"].ToString();

                        if (!path.EndsWith("/"))
                        {
                            path += "/";
                        }

                        path += "version/";

                        log4.Debug("URL API: " + path);

                        // A bad API URL format throws from WebRequest.Create outside the helper's
                        // try. That exception lands in the backend catch below, and the backend
                        // value is then never added.
                        if (urlContainsVersionProperty(path))
                        {
                            output.AppendLine("------OK: TANSS API has the state OK");
                            resBackEnd.addValue("apiState", ResultState.OK);
                        }
                        else
                        {
                            result.State = ResultState.ERROR;
                            output.AppendLine("------ERROR: TANSS API has the state ERROR");
                            raiseError = true;
                            resBackEnd.addValue("apiState", ResultState.ERROR);
                        }
                        // The summary is ERROR if either probe failed, and OK only when both found
                        // the version text.
                        if (raiseError)
                        {
                            resBackEnd.addValue("summaryState", ResultState.ERROR);
                        }
                        else
                        {
                            resBackEnd.addValue("summaryState", ResultState.OK);
                        }

                        // Reached only when both config queries and both probes returned, so the
                        // catch below and this value never both appear for the same run.
                        result.addValue("backend", resBackEnd);
                        
                    }

                    catch (Exception e)
                    {
                        // Any throw in the backend block, including an empty config row or a
                        // malformed URL, ends up here.
                        log4.Debug("Unknown Backend error", e);
                        result.State = ResultState.ERROR;
                        result.addValue("noBckEndDataErr", new ResultValue(ResultState.ERROR));
                        output.AppendLine("------ERROR: Backend information not available!");
                    }
                }
            }
            catch (Exception e)
            {
                // Catches connection and verification errors, so the later sections are skipped
                // just as they are when the api.key row is missing.
                abortFurther = true;
                log4.Debug("TanssHealth, verf error", e);
                result.State = ResultState.ERROR;
                result.addValue("unkwnVerErr", new ResultValue(ResultState.ERROR));
                output.AppendLine("--ERROR: TANSS verification failed for unknown reasons. Please contact our support team!");
            }
            finally
            {
                // Closes the first connection no matter how verification ended. conn is set to
                // null only when it was open, and the backup section later assigns a new
                // connection to the same variable.
                try
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn = null;
                    }
                }
                catch (Exception e)
                {
                    //swallow
                }
            }

            // The sections below run in a fixed order: processes, services, backup, disk space,
            // then system time. Each catches its own exceptions, so one failure does not stop the
            // ones after it.
            if (!abortFurther)
            {
                {
                    {

                        {
                            {

                                try
                                {
                                    output.AppendLine();
                                    output.AppendLine("Process Information");
                                    output.AppendLine("----------------------------------");

                                    // Gathers running flags, CPU and RAM values and their states
                                    // for the web server and database processes, and is added to
                                    // result as perfInfo.
                                    ResultValue processRes = new ResultValue(ResultState.OK);
                                    bool raiseError = false;

                                    // Defaults to an empty array so that, when no process name can
                                    // be derived from the web service, the check falls through to
                                    // the "not running" branch.
                                    Process[] procWeb = new Process[0];

                                    
                                    // The database process is found by the fixed image name
                                    // mysqld, whatever database service names are configured.
                                    Process[] procDB = Process.GetProcessesByName("mysqld");
                                    string webProcName = string.Empty;

                                    // Derives the process name from the web service's executable
                                    // path; an empty or unknown service name yields an empty
                                    // string and no process lookup.
                                    webProcName = getProcessNameForService(svcWeb);

                                    log4.Debug("ProcName WEB: "+ webProcName);

                                    if (!string.IsNullOrEmpty(webProcName))
                                    {
                                        procWeb = Process.GetProcessesByName(webProcName);
                                    }

                                    // The web server counts as running if at least one process
                                    // with the derived name exists.
                                    if (procWeb.Length > 0)
                                    {
                                        processRes.addValue("webRun", 1);
                                        processRes.addValue("webRunState", ResultState.OK);
                                        output.AppendLine("---OK: TANSS Webserver is running!");

                                        Result processResCPUWeb = new Result("", 1, "");

                                        // The CPU query always asks for "httpd" with both
                                        // thresholds at 90, whatever process name was derived
                                        // above. The returned result's state decides whether CPU
                                        // is OK.
                                        processResCPUWeb = cpuProcTanssWeb.getCPUProcessInfo("httpd", 90, 90, true, processResCPUWeb);
                                        // A result text containing "monStarted" is treated as a
                                        // first call with no reading yet. The thread then sleeps
                                        // 20 seconds and asks the same instance again with a fresh
                                        // Result. Together with the database check, this can block
                                        // the caller for up to 40 seconds.
                                        if (processResCPUWeb.ToString().Contains("monStarted"))
                                        {
                                            log4.Debug("waiting 20000 httpd");
                                            Thread.Sleep(20000);
                                            processResCPUWeb = new Result("", 1, "");
                                            processResCPUWeb = cpuProcTanssWeb.getCPUProcessInfo("httpd", 90, 90, true, processResCPUWeb);
                                        }
                                        // Reads the data.totCpu array from the helper's JSON. If
                                        // it is absent, webCPU keeps the -1 marker, and only
                                        // element 0's cpu value is ever read.
                                        JArray jArrProc1 = (JArray)((JObject)processResCPUWeb.toJson()["data"])["totCpu"];
                                        double webCPU = -1;

                                        if (jArrProc1 != null)
                                        {
                                            webCPU = DoubleParser.parseDouble(((JValue)jArrProc1[0]["cpu"]).Value.ToString());
                                        }

                                        // -1 is only the marker set when no totCpu array came
                                        // back. A parsed reading is reported through the helper's
                                        // state instead.
                                        if (webCPU == -1)
                                        {
                                            raiseError = true;
                                            result.State = ResultState.ERROR;
                                            processRes.addValue("webNoCpu", 1);
                                            processRes.addValue("webCpuState", ResultState.ERROR);
                                            output.AppendLine("------ERROR: No cpu usage availabe!");
                                        }
                                        else
                                        {
                                            processRes.addValue("webCpu", webCPU);
                                            // The CPU state comes straight from the helper's
                                            // result rather than from any comparison made here, so
                                            // the 90 threshold is applied inside that helper.
                                            processRes.addValue("webCpuState", processResCPUWeb.State);
                                            if (processResCPUWeb.State == ResultState.ERROR)
                                            {
                                                raiseError = true;
                                                result.State = ResultState.ERROR;
                                                output.AppendLine("------ERROR: CPU usage is " + webCPU.ToString() + " %");
                                            }
                                            else
                                            {
                                                output.AppendLine("------OK: CPU usage is " + webCPU.ToString() + " %");
                                            }
                                        }

                                        GenericUnit totalWebRAM = new GenericUnit(0, MeasurementUnit.B);
                                        RAMData totalRAM = SystemInfo.getCurrentRamUsageInfo();
                                        double webRAMPerc = 0;
                                        // Sums the working sets of all processes with the derived
                                        // name and recomputes the percentage on each pass, so the
                                        // value left after the loop uses the full sum. Example: 1
                                        // GiB plus 0.5 GiB on 8 GiB of physical memory gives
                                        // 1.5/8*100 = 18.75, rounded to 18.8.
                                        foreach (Process p in procWeb)
                                        {
                                            GenericUnit tmp1 = new GenericUnit(p.WorkingSet64, MeasurementUnit.B);
                                            totalWebRAM = new GenericUnit(totalWebRAM.getAsByte() + tmp1.getAsByte(), MeasurementUnit.B);
                                            webRAMPerc = Math.Round(((double)totalWebRAM.getAsByte() / (double)totalRAM.TotalPhysicalMemory) * 100, 1);
                                        }

                                        // The web server has a fixed 50 percent limit of physical
                                        // memory, and only a value strictly above it is an error.
                                        if (webRAMPerc > 50)
                                        {
                                            raiseError = true;
                                            result.State = ResultState.ERROR;
                                            processRes.addValue("webRamState", ResultState.ERROR);
                                            output.AppendLine("------ERROR: RAM usage is " + totalWebRAM.getAsMByte() + " MB");
                                        }
                                        else
                                        {
                                            processRes.addValue("webRamState", ResultState.OK);
                                            output.AppendLine("------OK: RAM usage is " + totalWebRAM.getAsMByte() + " MB");
                                        }
                                        // The memory size and the percentage are stored whichever
                                        // state was chosen, so consumers always get both numbers
                                        // when the process is running.
                                        processRes.addValue("webRam", totalWebRAM.getAsMByte());
                                        processRes.addValue("webRamPerc", webRAMPerc);
                                    }
                                    else
                                    {
                                        raiseError = true;
                                        result.State = ResultState.ERROR;
                                        processRes.addValue("webRunState", ResultState.ERROR);
                                        output.AppendLine("---ERROR: TANSS Webserver is not running!");
                                    }

                                    // The database counts as running if any mysqld process exists.
                                    if (procDB.Length > 0)
                                    {
                                        processRes.addValue("dbRun", 1);
                                        processRes.addValue("dbRunState", ResultState.OK);
                                        output.AppendLine("---OK: TANSS Database is running!");

                                        Result processResCPU = new Result("", 1, "");
                                        // Same two-step CPU query as for the web server, but for
                                        // "mysqld" with both thresholds at 75, on the database's
                                        // own monitor instance.
                                        processResCPU = cpuProcTanssDb.getCPUProcessInfo("mysqld", 75, 75, true, processResCPU);
                                        if (processResCPU.ToString().Contains("monStarted"))
                                        {
                                            log4.Debug("waiting 20000 mysqld");
                                            Thread.Sleep(20000);
                                            processResCPU = new Result("", 1, "");
                                            processResCPU = cpuProcTanssDb.getCPUProcessInfo("mysqld", 75, 75, true, processResCPU);
                                        }
                                        // Same missing-array handling as above: without
                                        // data.totCpu, dbCPU stays -1 and the no-CPU error is
                                        // recorded.
                                        JArray jArrProc = (JArray)((JObject)processResCPU.toJson()["data"])["totCpu"];
                                        double dbCPU = -1;

                                        if (jArrProc != null)
                                        {
                                            dbCPU = DoubleParser.parseDouble(((JValue)jArrProc[0]["cpu"]).Value.ToString());
                                        }

                                        if (dbCPU == -1)
                                        {
                                            raiseError = true;
                                            result.State = ResultState.ERROR;
                                            processRes.addValue("dbNoCpu", 1);
                                            processRes.addValue("dbCpuState", ResultState.ERROR);
                                            output.AppendLine("------ERROR: No cpu usage availabe!");
                                        }
                                        else
                                        {
                                            processRes.addValue("dbCpu", dbCPU);
                                            processRes.addValue("dbCpuState", processResCPU.State);
                                            if (processResCPU.State == ResultState.ERROR)
                                            {
                                                raiseError = true;
                                                result.State = ResultState.ERROR;
                                                output.AppendLine("------ERROR: CPU usage is " + dbCPU.ToString() + " %");
                                            }
                                            else
                                            {
                                                output.AppendLine("------OK: CPU usage is " + dbCPU.ToString() + " %");
                                            }
                                        }

                                        GenericUnit totalDBRAM = new GenericUnit(0, MeasurementUnit.B);
                                        RAMData totalRAM = SystemInfo.getCurrentRamUsageInfo();
                                        double dbRAMPerc = 0;
                                        // Default limit of 50 percent, kept when my.ini cannot be
                                        // opened, has no buffer pool line, or fails to parse.
                                        double maxRAMDB = 50;

                                        // The config file is expected at
                                        // pathToTanss\MariaDB\data\my.ini.
                                        string myIniPath = Path.Combine(pathToTanss, "MariaDB\\data\\my.ini");

                                        try
                                        {
                                            StreamReader sr = new StreamReader(myIniPath);
                                            while (!sr.EndOfStream)
                                            {
                                                string line = sr.ReadLine();

                                                // Every line containing the setting name is parsed,
                                                // and the last match sets the limit.
                                                if (line.Contains("innodb_buffer_pool_size"))
                                                {
                                                    // Takes the text after the first '=', strips "G" and
                                                    // treats the number as gigabytes. Example:
                                                    // "innodb_buffer_pool_size=4G" gives 4*1024^3 =
                                                    // 4294967296 bytes. A value with another suffix,
                                                    // such as "512M", fails double.Parse and the catch
                                                    // resets the limit to 50.
                                                    double bPSize = double.Parse(line.Remove(0,line.IndexOf("=")+1).Replace("G", "")) * 1024 * 1024 * 1024;
                                                    double totRamSize = 0;
                                                    totRamSize = totalRAM.TotalPhysicalMemory;
                                                    // The limit is the buffer pool plus 15 percent, as a
                                                    // share of physical memory, rounded to two decimals.
                                                    // Example: 4 GiB on 16 GiB gives 4*1.15/16*100 =
                                                    // 28.75, so the database is an error above 28.75
                                                    // percent.
                                                    maxRAMDB = Math.Round((bPSize * 1.15 / totRamSize) * 100, 2);
                                                }
                                            }

                                        } catch (Exception e)
                                        {
                                            // Any read or parse failure sets the fixed 50 percent
                                            // limit again, even if an earlier line had already
                                            // changed it.
                                            maxRAMDB = 50;
                                        }

                                        // Sums every mysqld working set, with the percentage
                                        // recomputed each pass exactly as for the web processes.
                                        foreach (Process p in procDB)
                                        {
                                            GenericUnit tmp1 = new GenericUnit(p.WorkingSet64, MeasurementUnit.B);
                                            totalDBRAM = new GenericUnit(totalDBRAM.getAsByte() + tmp1.getAsByte(), MeasurementUnit.B);
                                            dbRAMPerc = Math.Round(((double)totalDBRAM.getAsByte() / (double)totalRAM.TotalPhysicalMemory) * 100, 1);
                                        }

                                        // Only usage strictly above the limit, whether taken from
                                        // my.ini or the 50 percent default, counts as an error.
                                        if (dbRAMPerc > maxRAMDB)
                                        {
                                            raiseError = true;
                                            result.State = ResultState.ERROR;
                                            processRes.addValue("dbRamState", ResultState.ERROR);
                                            output.AppendLine("------ERROR: RAM usage is " + totalDBRAM.getAsMByte() + " MB");
                                        }
                                        else
                                        {
                                            processRes.addValue("dbRamState", ResultState.OK);
                                            output.AppendLine("------OK: RAM usage is " + totalDBRAM.getAsMByte() + " MB");
                                        }
                                        processRes.addValue("dbRam", totalDBRAM.getAsMByte());
                                        processRes.addValue("dbRamPerc", dbRAMPerc);
                                    }
                                    else
                                    {
                                        raiseError = true;
                                        result.State = ResultState.ERROR;
                                        processRes.addValue("dbRunState", ResultState.ERROR);
                                        output.AppendLine("---ERROR: TANSS Database is not running!");
                                    }

                                    // The process summary is ERROR if anything was missing, over
                                    // its limit or without a CPU reading, and OK otherwise.
                                    if (raiseError)
                                    {
                                        processRes.addValue("summaryState", ResultState.ERROR);
                                    }
                                    else
                                    {
                                        processRes.addValue("summaryState", ResultState.OK);
                                    }

                                    result.addValue("perfInfo", processRes);
                                }
                                catch (Exception e)
                                {
                                    // A throw anywhere in the process section is recorded only as
                                    // unknownPerfErr; unlike the other sections, no report line is
                                    // added.
                                    log4.Debug("TanssHealth, unknown performance error", e);
                                    result.State = ResultState.ERROR;
                                    result.addValue("unknownPerfErr", new ResultValue(ResultState.ERROR));
                                }
                                {

                                    //Service status
                                    {
                                        try
                                        {
                                            output.AppendLine();
                                            output.AppendLine("Service Overview");
                                            output.AppendLine("----------------------------------");

                                            // Shared across the checks below and reassigned by
                                            // each one before it is added to svcOv.
                                            ResultValue svc = null;
                                            int startedSvcCnt = 0;

                                            //Checking all services
                                            List<ResultValue> svcOv = new List<ResultValue>();

                                            // The first named service is checked only when a name
                                            // is given. A name that does not exist is reported as
                                            // not installed rather than skipped.
                                            if (!string.IsNullOrEmpty(svcNameSckt))
                                            {
                                                // The ServiceController constructor does not query
                                                // the service. Reading Status throws for a service
                                                // that does not exist, and the catch records that as
                                                // "Not installed".
                                                ServiceController svcSckt = new ServiceController(svcNameSckt);
                                                try
                                                {
                                                    if (svcSckt.Status == ServiceControllerStatus.Running)
                                                    {

                                                        startedSvcCnt += 1;
                                                        svc = new ResultValue(ResultState.OK);
                                                        output.AppendLine("--OK: Service " + svcSckt.DisplayName + " is  running");
                                                    }
                                                    else
                                                    {
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        result.State = ResultState.ERROR;
                                                        output.AppendLine("--ERROR: Service " + svcSckt.DisplayName + " is not running");
                                                    }

                                                    svc.addValue("svcName", svcSckt.ServiceName);
                                                    svc.addValue("dispName", svcSckt.DisplayName);
                                                    svc.addValue("svcState", svcSckt.Status.ToString());
                                                }
                                                catch (Exception e)
                                                {

                                                    output.AppendLine("--ERROR: Service " + svcNameSckt + " is not installed on this system");
                                                    svc = new ResultValue(ResultState.ERROR);
                                                    svc.addValue("svcState", "Not installed");
                                                    result.State = ResultState.ERROR;
                                                    svc.addValue("svcName", svcNameSckt);
                                                }

                                                svcOv.Add(svc);
                                            }

                                            // Cleared so the next check starts without the
                                            // previous service's value.
                                            svc = null;

                                            // Handled like the first named service: a given but
                                            // missing service is recorded as not installed.
                                            if (!string.IsNullOrEmpty(svcNameTkt))
                                            {
                                                ServiceController svcTkt = new ServiceController(svcNameTkt);

                                                try
                                                {
                                                    if (svcTkt.Status == ServiceControllerStatus.Running)
                                                    {
                                                        startedSvcCnt += 1;
                                                        svc = new ResultValue(ResultState.OK);
                                                        output.AppendLine("--OK: Service " + svcTkt.DisplayName + " is running");
                                                    }
                                                    else
                                                    {
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        result.State = ResultState.ERROR;
                                                        output.AppendLine("--ERROR: Service " + svcTkt.DisplayName + " is not running");
                                                    }
                                                    svc.addValue("svcName", svcTkt.ServiceName);
                                                    svc.addValue("dispName", svcTkt.DisplayName);
                                                    svc.addValue("svcState", svcTkt.Status.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    output.AppendLine("--ERROR: Service " + svcNameTkt + " is not installed on this system");
                                                    svc = new ResultValue(ResultState.ERROR);
                                                    svc.addValue("svcState", "Not installed");
                                                    result.State = ResultState.ERROR;
                                                    svc.addValue("svcName", svcNameTkt);
                                                }

                                                svcOv.Add(svc);
                                            }

                                            // At most one database service is checked: MariaDB is
                                            // preferred, and MySQL57 is looked at only when
                                            // MariaDB is absent. If neither is installed, no entry
                                            // is added and no error is raised.
                                            if (Helpers.ServiceInfo.Services.IsServiceInstalled("MariaDB"))
                                            {
                                                ServiceController svcMgr = new ServiceController("MariaDB");
                                                try
                                                {
                                                    if (svcMgr.Status == ServiceControllerStatus.Running)
                                                    {
                                                        startedSvcCnt += 1;
                                                        svc = new ResultValue(ResultState.OK);
                                                        output.AppendLine("--OK: Service " + svcMgr.DisplayName + " is running");
                                                    }
                                                    else
                                                    {
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        result.State = ResultState.ERROR;
                                                        output.AppendLine("--ERROR: Service " + svcMgr.DisplayName + " is not running");
                                                    }

                                                    svc.addValue("svcName", svcMgr.ServiceName);
                                                    svc.addValue("dispName", svcMgr.DisplayName);
                                                    svc.addValue("svcState", svcMgr.Status.ToString());
                                                }
                                                catch (Exception e)
                                                {

                                                    // This not-installed entry is labelled with
                                                    // svcNameTkt, not with the database service name.
                                                    output.AppendLine("--ERROR: Service " + svcNameTkt + " is not installed on this system");
                                                    svc = new ResultValue(ResultState.ERROR);
                                                    svc.addValue("svcState", "Not installed");
                                                    result.State = ResultState.ERROR;
                                                    svc.addValue("svcName", svcNameTkt);
                                                }

                                                svcOv.Add(svc);

                                            }
                                            else if (Helpers.ServiceInfo.Services.IsServiceInstalled("MySQL57"))
                                            {
                                                ServiceController svcMgr = new ServiceController("MySQL57");
                                                try
                                                {
                                                    if (svcMgr.Status == ServiceControllerStatus.Running)
                                                    {
                                                        startedSvcCnt += 1;
                                                        svc = new ResultValue(ResultState.OK);
                                                        output.AppendLine("--OK: Service " + svcMgr.DisplayName + " is running");
                                                    }
                                                    else
                                                    {
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        result.State = ResultState.ERROR;
                                                        output.AppendLine("--ERROR: Service " + svcMgr.DisplayName + " is not running");
                                                    }

                                                    svc.addValue("svcName", svcMgr.ServiceName);
                                                    svc.addValue("dispName", svcMgr.DisplayName);
                                                    svc.addValue("svcState", svcMgr.Status.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    output.AppendLine("--ERROR: Service " + svcNameTkt + " is not installed on this system");
                                                    svc = new ResultValue(ResultState.ERROR);
                                                    svc.addValue("svcState", "Not installed");
                                                    result.State = ResultState.ERROR;
                                                    svc.addValue("svcName", svcNameTkt);
                                                }

                                                svcOv.Add(svc);

                                            }

                                            // The web service is checked only if installed, so a
                                            // missing one is left out silently. That differs from
                                            // the first two named services, which report "not
                                            // installed".
                                            if (Helpers.ServiceInfo.Services.IsServiceInstalled(svcWeb))
                                            {
                                                ServiceController svcPhp = new ServiceController(svcWeb);

                                                try
                                                {
                                                    if (svcPhp.Status == ServiceControllerStatus.Running)
                                                    {
                                                        startedSvcCnt += 1;
                                                        svc = new ResultValue(ResultState.OK);
                                                        output.AppendLine("--OK: Service " + svcPhp.DisplayName + " is running");
                                                    }
                                                    else
                                                    {
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        result.State = ResultState.ERROR;
                                                        output.AppendLine("--ERROR: Service " + svcPhp.DisplayName + " is not running");
                                                    }

                                                    svc.addValue("svcName", svcPhp.ServiceName);
                                                    svc.addValue("dispName", svcPhp.DisplayName);
                                                    svc.addValue("svcState", svcPhp.Status.ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    output.AppendLine("--ERROR: Service " + svcNameTkt + " is not installed on this system");
                                                    svc = new ResultValue(ResultState.ERROR);
                                                    svc.addValue("svcState", "Not installed");
                                                    result.State = ResultState.ERROR;
                                                    svc.addValue("svcName", svcNameTkt);
                                                }

                                                svcOv.Add(svc);
                                            }

                                            // The API service needs both a non-empty name and an
                                            // installed service before it is checked; otherwise
                                            // nothing is added.
                                            if (!string.IsNullOrEmpty(svcNameTanssAPI))
                                            {
                                                if (Helpers.ServiceInfo.Services.IsServiceInstalled(svcNameTanssAPI))
                                                {
                                                    ServiceController svcPhp = new ServiceController(svcNameTanssAPI);

                                                    try
                                                    {
                                                        if (svcPhp.Status == ServiceControllerStatus.Running)
                                                        {
                                                            startedSvcCnt += 1;
                                                            svc = new ResultValue(ResultState.OK);
                                                            output.AppendLine("--OK: Service " + svcPhp.DisplayName + " is running");
                                                        }
                                                        else
                                                        {
                                                            svc = new ResultValue(ResultState.ERROR);
                                                            result.State = ResultState.ERROR;
                                                            output.AppendLine("--ERROR: Service " + svcPhp.DisplayName + " is not running");
                                                        }

                                                        svc.addValue("svcName", svcPhp.ServiceName);
                                                        svc.addValue("dispName", svcPhp.DisplayName);
                                                        svc.addValue("svcState", svcPhp.Status.ToString());
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        output.AppendLine("--ERROR: Service " + svcNameTkt + " is not installed on this system");
                                                        svc = new ResultValue(ResultState.ERROR);
                                                        svc.addValue("svcState", "Not installed");
                                                        result.State = ResultState.ERROR;
                                                        svc.addValue("svcName", svcNameTkt);
                                                    }

                                                    svcOv.Add(svc);
                                                }
                                            }

                                            // The overview is added only when at least one service
                                            // was checked. Example: four checked and three running
                                            // gives ERROR with startCnt 3.
                                            if (svcOv.Count > 0)
                                            {
                                                ResultValue svcOVVal = null;

                                                if (startedSvcCnt != svcOv.Count)
                                                {
                                                    result.State = ResultState.ERROR;
                                                    svcOVVal = new ResultValue(ResultState.ERROR);
                                                }
                                                else
                                                {
                                                    svcOVVal = new ResultValue(ResultState.OK);
                                                }

                                                svcOVVal.addValue("startCnt", startedSvcCnt);
                                                // Each collected service value is added under the
                                                // same "items" key, in the order the checks ran.
                                                svcOv.ForEach(delegate (ResultValue item)
                                                {
                                                    svcOVVal.addValue("items", item);
                                                });
                                                result.addValue("svcInfo", svcOVVal);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Reached only by throws outside the per-service try
                                            // blocks, for example from IsServiceInstalled.
                                            log4.Debug("TanssHealth, unknown service error", e);
                                            result.State = ResultState.ERROR;
                                            result.addValue("unknownSvcErr", new ResultValue(ResultState.ERROR));
                                            output.AppendLine("---ERROR: No service information available!");
                                        }

                                        {
                                           
                                            // The backup section combines the scheduled task's
                                            // details with the last backup status row. Its catch
                                            // also covers opening the second connection.
                                            try
                                            {
                                                //Backup infos
                                                output.AppendLine();
                                                output.AppendLine("Backup Overview");
                                                output.AppendLine("----------------------------------");
                                                ResultValue backup = new ResultValue(ResultState.OK);
                                                bool raiseError = false;

                                                Result taskRes = new Result("", 1, "");

                                                // The task helper fills taskRes. Only its
                                                // data.taskInfo array, state and message are used
                                                // afterwards.
                                                taskRes = new ScheduledTaskFuncs().getScheduledTaskInfo(taskName, "0", 1, 3, taskRes);

                                                log4.Debug("Output TaskJSON: " + taskRes.toJson().ToString());
                                                // A missing taskInfo array means the task was not
                                                // found. The database status is still queried
                                                // afterwards.
                                                JArray jArrTask = (JArray)((JObject)taskRes.toJson()["data"])["taskInfo"];

                                                if (jArrTask == null)
                                                {
                                                    raiseError = true;
                                                    result.State = ResultState.ERROR;
                                                    backup.addValue("noTask", new ResultValue(ResultState.ERROR));
                                                    output.AppendLine("--ERROR: Backup task not found!");
                                                }
                                                else
                                                {
                                                    log4.Debug("taskInfo is not null, proceed");
                                                    foreach (JObject taskInf in jArrTask)
                                                    {
                                                        // Each task entry's "state" text is parsed into a
                                                        // ResultState. A name not in the enum throws, and
                                                        // the section's catch records unknownLogErr.
                                                        ResultState resType = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)taskInf["state"]).Value.ToString());

                                                        log4.Debug("now enumerating properties");
                                                        ResultValue tInfo = new ResultValue(resType);

                                                        // Copies every property except state: scalar values
                                                        // as strings, and array elements one by one under
                                                        // the property's name. Array elements must be JSON
                                                        // objects, or the cast throws into the section
                                                        // catch.
                                                        foreach (JProperty jprop in taskInf.Children())
                                                        {
                                                            log4.Debug("name: " + jprop.Name);
                                                            if (jprop.Name != "state")
                                                            {
                                                                if (jprop.Value.Type != JTokenType.Array)
                                                                {
                                                                    JValue item = (JValue)jprop.Value;
                                                                    tInfo.addValue(jprop.Name, item.Value.ToString());
                                                                }
                                                                else
                                                                {
                                                                    JArray  jArrRuns = (JArray)jprop.Value;
                                                                    JObject jObjRun = new JObject();
                                                                    foreach (JObject jRun in jArrRuns)
                                                                    {
                                                                        tInfo.addValue(jprop.Name, jRun);
                                                                    }
                                                                }

                                                            }
                                                        }
                                                        log4.Debug("added taskInfo to backup");
                                                        backup.addValue("taskInfo", tInfo);
                                                    }

                                                    // The helper's own state can mark the overall result
                                                    // ERROR, but it does not set raiseError, so it does
                                                    // not change the backup summary.
                                                    if (taskRes.State == ResultState.ERROR)
                                                    {
                                                        log4.Debug("TastRes Resultstate Error");
                                                        result.State = ResultState.ERROR;
                                                    }
                                                    output.AppendLine();
                                                    // The helper's message is appended to the report as
                                                    // it comes.
                                                    output.AppendLine(taskRes.Message);
                                                }

                                                // A fresh connection is opened with the same
                                                // connection string because the first one was closed
                                                // after verification. If this fails, the task
                                                // details collected above are lost, since backup is
                                                // added to result only further down.
                                                conn = new MySqlConnection(connStr);
                                                conn.Open();

                                                if (conn.State == ConnectionState.Open)
                                                {
                                                    // Rows[0] throws if system_status has no row for
                                                    // this service, and that lands in the section catch.
                                                    DataRow rw = sqlCommandHelper(conn, TANSS_BACKUP_STATE).Rows[0];
                                                    // int.Parse throws on a null or non-numeric status,
                                                    // which is also reported through the section catch.
                                                    int lastBackup = int.Parse(rw["status"].ToString());

                                                    log4.Debug("LastBackup: " + lastBackup.ToString());

                                                    // 0 is the only status treated as success; any other
                                                    // value takes the failure branch.
                                                    if (lastBackup == 0)
                                                    {
                                                        backup.addValue("bkupState", ResultState.OK);
                                                        output.AppendLine("---OK: Last backup state is OK");
                                                        backup.addValue("isSucc", 1);
                                                    }
                                                    else
                                                    {
                                                        string lastError = string.Empty;
                                                        // A NULL column gives an empty string from ToString,
                                                        // so no message line is added in that case.
                                                        try
                                                        {
                                                            lastError = rw["lastErrorMsg"].ToString();
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            //swallow
                                                        }
                                                        result.State = ResultState.ERROR;
                                                        raiseError = true;
                                                        backup.addValue("bkupState", ResultState.ERROR);
                                                        output.AppendLine("---Error: Last backup state is failed");
                                                        if (!string.IsNullOrEmpty(lastError))
                                                        {
                                                            backup.addValue("bkupErrMsg", lastError);
                                                            output.AppendLine("---------Msg: " + lastError);
                                                        }
                                                    }
                                                    // raiseError is also true when the task was not
                                                    // found, so a missing task alone makes the backup
                                                    // summary ERROR.
                                                    if (raiseError)
                                                    {
                                                        backup.addValue("summaryState", ResultState.ERROR);
                                                    }
                                                    else
                                                    {
                                                        backup.addValue("summaryState", ResultState.OK);
                                                    }
                                                    result.addValue("bkupInfo", backup);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // The report text speaks of dump files, but this
                                                // catch covers the task lookup, the connection, the
                                                // query and the parsing alike.
                                                log4.Debug("TanssHealth, unknown log error", e);
                                                result.State = ResultState.ERROR;
                                                output.AppendLine("--ERROR: We could not find/parse the backup dump files");
                                                result.addValue("unknownLogErr", new ResultValue(ResultState.ERROR));
                                            }
                                            finally
                                            {
                                                // conn is still null here when the first connection
                                                // was closed and this section threw before assigning
                                                // a new one. Reading State then throws, and the
                                                // empty catch below absorbs it.
                                                try
                                                {
                                                    if (conn.State == ConnectionState.Open)
                                                    {
                                                        conn.Close();
                                                        conn = null;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    //swallow
                                                }
                                            }

                                            try
                                            {
                                                //Discspace
                                                output.AppendLine();
                                                output.AppendLine("Disk Space Overview");
                                                output.AppendLine("----------------------------------");
                                                // The drive is the first character of pathToTanss;
                                                // for example "D:\App" gives "D". An empty path
                                                // throws here and is recorded as unknownSpaceErr.
                                                string baseDrive = pathToTanss.Substring(0, 1);
                                                DriveInfo info = new DriveInfo(baseDrive);

                                                
                                                // AvailableFreeSpace is the space available to the
                                                // current user, which can be less than the drive's
                                                // total free space when disk quotas apply.
                                                GenericUnit totDriveSpace = new GenericUnit(info.AvailableFreeSpace, MeasurementUnit.B);

                                                // Free space strictly below this 5 GB figure is an
                                                // error; exactly 5 GB still counts as OK.
                                                GenericUnit reqDriveSpace = new GenericUnit(5, MeasurementUnit.GB);

                                                ResultValue spaceVal = new ResultValue();
                                                bool raiseError = false;

                                                spaceVal.addValue("drvLetter", baseDrive);

                                                if (totDriveSpace.getAsByte() < reqDriveSpace.getAsByte())
                                                {
                                                    raiseError = true;
                                                    result.State = ResultState.ERROR;
                                                    spaceVal.addValue("drvSpaceState", ResultState.ERROR);
                                                    output.AppendLine("--ERROR: Drive " + baseDrive + " has only " + totDriveSpace.getAsMByte() + " MB free");
                                                }
                                                else
                                                {
                                                    spaceVal.addValue("drvSpaceState", ResultState.OK);
                                                    output.AppendLine("--OK: Drive " + baseDrive + " has still " + totDriveSpace.getAsMByte() + " MB free");
                                                }
                                                spaceVal.addValue("freeMB", totDriveSpace.getAsMByte());

                                                // Tries tanss_logs, then tanss-logs. If neither
                                                // exists, storage/logs is used without checking, and
                                                // the size helper then deals with it.
                                                string tannsLog = Path.Combine(pathToTanss, "tanss_logs");

                                                if (!Directory.Exists(tannsLog))
                                                {
                                                    tannsLog = Path.Combine(pathToTanss, "tanss-logs");
                                                    if (!Directory.Exists(tannsLog))
                                                    {
                                                        tannsLog = Path.Combine(pathToTanss, "storage/logs");                                                    
                                                    }
                                                }

                                                Result logRes = new Result("", 1, "");

                                                // Fixed threshold strings "5|GB", "100|MB" and "0|B"
                                                // are passed through, and the helper's state decides
                                                // whether the log directory is over its limit.
                                                logRes = logSize.getDirectorySizeInfo(tannsLog, true, "false", "5|GB", "100|MB", "0|B", string.Empty, string.Empty, string.Empty, logRes);

                                                // Without a data.dirInfo array the directory is
                                                // reported as unavailable. The helper's state and
                                                // message are still checked below.
                                                JArray jArrLogSize = (JArray)((JObject)logRes.toJson()["data"])["dirInfo"];

                                                if (jArrLogSize == null)
                                                {
                                                    raiseError = true;
                                                    result.State = ResultState.ERROR;
                                                    spaceVal.addValue("noLogDir", new ResultValue(ResultState.ERROR));
                                                    output.AppendLine("--ERROR: No log directory information available!");
                                                }
                                                else
                                                {
                                                    foreach (JObject jobjLogSize in jArrLogSize)
                                                    {
                                                        // Each dirInfo entry becomes a value whose state is
                                                        // parsed from its "state" text. Its other properties
                                                        // are copied with the same scalar and array handling
                                                        // as the task entries.
                                                        ResultValue logRv = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)jobjLogSize["state"]).Value.ToString()));

                                                        foreach (JProperty jprop in jobjLogSize.Children())
                                                        {
                                                            if (jprop.Name != "state")
                                                            {
                                                                if (jprop.Value.Type != JTokenType.Array)
                                                                {
                                                                    JValue item = (JValue)jprop.Value;
                                                                    logRv.addValue(jprop.Name, item.Value.ToString());
                                                                }
                                                                else
                                                                {
                                                                    JArray jArrRuns = (JArray)jprop.Value;
                                                                    JObject jObjRun = new JObject();
                                                                    foreach (JObject jRun in jArrRuns)
                                                                    {
                                                                        logRv.addValue(jprop.Name, jRun);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        spaceVal.addValue("dirInfo", logRv);
                                                    }
                                                }

                                                // The helper's ERROR state sets both the overall
                                                // state and the disk summary, unlike the backup task
                                                // check, which leaves its summary alone.
                                                if (logRes.State == ResultState.ERROR)
                                                {
                                                    raiseError = true;
                                                    result.State = ResultState.ERROR;
                                                }
                                                output.AppendLine();
                                                // The helper's message is appended even when no
                                                // dirInfo array came back.
                                                output.AppendLine(logRes.Message);

                                                if (raiseError)
                                                {
                                                    // The disk summary is ERROR for low free space, a
                                                    // missing directory array, or an ERROR from the size
                                                    // helper.
                                                    spaceVal.addValue("summaryState", ResultState.ERROR);
                                                }
                                                else
                                                {
                                                    spaceVal.addValue("summaryState", ResultState.OK);
                                                }

                                                result.addValue("spaceInfo", spaceVal);
                                            }
                                            catch (Exception e)
                                            {
                                                // Like the process section, a throw here adds only
                                                // unknownSpaceErr and no report line.
                                                log4.Debug("TanssHealth, unknown disk space error", e);
                                                result.State = ResultState.ERROR;
                                                result.addValue("unknownSpaceErr", new ResultValue(ResultState.ERROR));
                                            }

                                            try
                                            {
                                                //Timeservice
                                                output.AppendLine();
                                                output.AppendLine("System Time Overview");
                                                output.AppendLine("----------------------------------");

                                                // The dictionary is replaced on every call because
                                                // Dictionary.Add throws on a duplicate key. Reusing
                                                // the old one would make a second getTanssHealth
                                                // call on this instance fail.
                                                timeAgent.Parameter = new Dictionary<string, string>();
                                                // All four parameters are passed as strings, and the
                                                // time agent interprets them.
                                                timeAgent.Parameter.Add("timeServer", "de.pool.ntp.org");
                                                timeAgent.Parameter.Add("timeUnit", "Seconds");
                                                timeAgent.Parameter.Add("compareValue", "10");
                                                timeAgent.Parameter.Add("noCorrection", "true");
                                           
                                                
                                                // The agent runs synchronously, and its JSON
                                                // data.timeinfo array is read below.
                                                Result timeRes = timeAgent.execute();
                                                JArray jArrTime = (JArray)((JObject)timeRes.toJson()["data"])["timeinfo"];

                                                if (jArrTime == null)
                                                {
                                                    result.State = ResultState.ERROR;
                                                    result.addValue("noTimeInfo", new ResultValue(ResultState.ERROR));
                                                    output.AppendLine("--ERROR: No system time information available!");
                                                }
                                                else
                                                {
                                                    // Each time entry is added straight into result
                                                    // under "timeinfo", not wrapped in a section value
                                                    // with its own summary as the other sections are.
                                                    foreach (JObject taskInf in jArrTime)
                                                    {
                                                        ResultValue tInfo = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)taskInf["state"]).Value.ToString()));

                                                        foreach (JProperty jprop in taskInf.Children())
                                                        {
                                                            if (jprop.Name != "state")
                                                            {
                                                                if (jprop.Value.Type != JTokenType.Array)
                                                                {
                                                                    JValue item = (JValue)jprop.Value;
                                                                    tInfo.addValue(jprop.Name, item.Value.ToString());
                                                                }
                                                                else
                                                                {
                                                                    JArray jArrRuns = (JArray)jprop.Value;
                                                                    JObject jObjRun = new JObject();
                                                                    foreach (JObject jRun in jArrRuns)
                                                                    {
                                                                        tInfo.addValue(jprop.Name, jRun);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        result.addValue("timeinfo", tInfo);
                                                    }

                                                    // Only the agent's own state can mark the time check
                                                    // as failed; the entry states are stored but not
                                                    // checked here.
                                                    if (timeRes.State == ResultState.ERROR)
                                                    {
                                                        log4.Debug("timeRes Error");
                                                        result.State = ResultState.ERROR;
                                                    }
                                                    // The agent's message is appended only when the
                                                    // timeinfo array exists.
                                                    output.AppendLine(timeRes.Message);
                                                }

                                            }
                                            catch (Exception e)
                                            {
                                                // Any throw from the agent or the JSON handling is
                                                // recorded as unknownTimeSvcCheck, with no report
                                                // line.
                                                log4.Debug("TanssHealth, unknown time service error", e);
                                                result.State = ResultState.ERROR;
                                                result.addValue("unknownTimeSvcCheck", new ResultValue(ResultState.ERROR));
                                            }
                                        }

                                    }
                                   
                                }
                            }
                        }
                    }
                }
            }

            // The report replaces any earlier message on the result, including when abortFurther
            // cut the checks short after the header and one error line.
            result.Message = output.ToString();

            return result;
        }

        /// <summary>
        /// Returns an empty string for an empty name or a service that is not installed. Otherwise
        /// it takes the service's PathName, cuts everything from the first "--", removes quotes and
        /// keeps the file name without extension. Example: "\"C:\\srv\\svc.exe\" --opt x" becomes
        /// "C:\\srv\\svc.exe " and then "svc".
        /// </summary>
        private string getProcessNameForService(string svc)
        {
            string processName = string.Empty;

            if (!string.IsNullOrEmpty(svc))
            {
                if (Helpers.ServiceInfo.Services.IsServiceInstalled(svc))
                {
                    ServiceControllerEx scv = new ServiceControllerEx(svc);
                    string path = scv.PathName;
                    // Everything from the first "--" is dropped, so command-line options do not
                    // become part of the file name.
                    if (path.Contains("--"))
                    {
                        path = path.Substring(0, path.IndexOf("--"));
                    }
                    // Quotes are removed before the file name is taken, because a quoted path
                    // would otherwise end in a stray quote.
                    processName = Path.GetFileNameWithoutExtension(path.Replace("\"", ""));
                }
            }

            return processName;
        }

        /// <summary>
        /// Returns true only if a GET to the URL succeeds and the raw body contains the text
        /// "version":. This is a plain substring check with no JSON parsing. Connection errors and
        /// non-success status codes throw WebException inside the try, are logged, and give false.
        /// </summary>
        private bool urlContainsVersionProperty(string url)
        {
            bool retVal = false;

            HttpWebRequest h2;

            // Created outside the try, so a malformed or null URL throws to the caller, where the
            // backend catch in getTanssHealth handles it.
            h2 = (HttpWebRequest)WebRequest.Create(url);

            try
            {
                // ORing in TLS 1.2 keeps any protocols already enabled. The setting applies to the
                // whole process, so later requests from any code are affected too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (HttpWebResponse response = (HttpWebResponse)h2.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        if (sr.ReadToEnd().Contains("\"version\":"))
                        {
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("URL check for url: " + url, e);
            }

            return retVal;
        }

        /// <summary>
        /// Runs a query on an already open connection and loads the whole result into a DataTable.
        /// The command and reader are disposed on return, but the connection stays open for the
        /// caller. Callers that index Rows[0] get an exception when no row comes back.
        /// </summary>
        private DataTable sqlCommandHelper(MySqlConnection conn, string query)
        {
            DataTable dt = new DataTable();
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    dt.Load(rdr);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Finds a backup directory from the named scheduled task. It prefers the first action's
        /// working directory if that exists, and otherwise the directory of the action's executable
        /// if that exists. When the task exists but neither directory does, it returns an empty
        /// string. Only a missing task falls back to tanss_sql_sicherung under the base path.
        /// </summary>
        private string findBackupDir(string taskName, string tanssBasePath)
        {
            string bkupDir = string.Empty;
            // GetTask returns null when no task with that name exists, which selects the default
            // branch below.
            Task bkupTask = new TaskService().GetTask(taskName);
            if (bkupTask != null)
            {
                log4.Debug("checked task not null");
                // Only the first action is looked at. It must be an executable action, or the cast
                // throws to the caller.
                ExecAction fileAction = (ExecAction)bkupTask.Definition.Actions[0];
                string execPath = fileAction.Path;

                string temp = Path.GetDirectoryName(execPath);

                log4.Debug("Exec Path: " + execPath);
                log4.Debug("base Path: " + temp);

                string args = string.Empty;
                try
                {
                    // A null working directory makes Trim throw, and the empty catch leaves args
                    // empty so the executable's directory is tried next.
                    args = fileAction.WorkingDirectory.Trim();
                }
                catch (Exception e)
                {
                    //swallow
                }

                log4.Debug("args: " + args);
                if (!string.IsNullOrEmpty(args) && Directory.Exists(args))
                {
                    log4.Debug("Args dir exists setting bkupDir");
                    bkupDir = args;
                }
                // Used only when the working directory gave nothing; an empty result means neither
                // candidate directory exists.
                if (string.IsNullOrEmpty(bkupDir) && Directory.Exists(temp))
                {
                    log4.Debug("Setting baseDir as bkupDir");
                    bkupDir = temp;
                }
            }
            else
            {
                log4.Debug("going for default");
                bkupDir = Path.Combine(tanssBasePath, "tanss_sql_sicherung");
            }
            return bkupDir;
        }
    }
}
