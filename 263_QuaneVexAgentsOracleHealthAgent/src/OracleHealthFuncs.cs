/*
 * Checks the health of a local Oracle installation and the database it serves, and fills a
 * caller-supplied Result with a state, a text report and measurement values. getOracleHealth runs
 * its steps in a fixed order. First it checks the services returned by a helper. Then it runs
 * tnsping through getTnsPing, and the host and service name parsed from that output replace the
 * given ones. Last, it opens one connection and runs the SQL text fields in turn through one
 * shared command and reader. The Result's State is only ever set to Critical, never back to OK,
 * and the queries run only while it is still OK after the connection attempt. getServiceNames is a
 * separate lookup that maps each OracleService-prefixed service to its status.
 */
using Oracle.ManagedDataAccess.Client;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text;

namespace QuaneVex.Agents.OracleHealthAgent
{
    /// <summary>
    /// Instances hold no mutable state: the SQL texts are read-only fields and the logger is
    /// static, so each call writes only into the Result it is given.
    /// </summary>
    public class OracleHealthFuncs
    {



        /// <summary>
        /// Gets all services, which names start with OracleService.
        /// </summary>
        /// <returns> Dictionary of the services: key: the sid, value: the status of the service</returns>
        public Dictionary<string, string> getServiceNames()
        {
            // Keyed by the service name with the prefix removed, and valued with the
            // ServiceControllerStatus name, for example 'Running' or 'Stopped'.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                // GetServices lists the services of the local machine; if it throws, the catch
                // below returns the dictionary still empty.
                List<ServiceController> list = new List<ServiceController>(ServiceController.GetServices());
                foreach (ServiceController sc in list)
                {
                    // StartsWith with a string argument is case-sensitive and culture-aware, so
                    // only names that begin with exactly this casing are taken.
                    if (sc.ServiceName.StartsWith("OracleService"))
                    {
                        // Replace removes every occurrence of the text, not only the leading one;
                        // for 'OracleServiceORCL' the key becomes 'ORCL'.
                        string removedServicename = sc.ServiceName.Replace("OracleService", "");
                        // Dictionary.Add throws on a repeated key, so this check keeps the first
                        // status seen for a key and skips later ones.
                        if (!dictionary.ContainsKey(removedServicename))
                        {
                            dictionary.Add(removedServicename, sc.Status.ToString());
                        }
                    }
                    // Runs for matched and unmatched controllers alike, and releases each one once
                    // its name and status have been read.
                    sc.Close();
                }
            }
            catch (Exception)
            {
            }

            // An exception part-way through the loop is swallowed, so callers can receive a partly
            // filled dictionary with no sign of the failure.
            return dictionary;
        }

        /// <summary>
        /// Sends a "tnsping" to the Oracle-instance with the given sid.
        /// </summary>
        /// <param name="sid">the sid of the Oracle-instance</param>
        /// <returns>the result of the "tnsping". Result without entries, if "tnsping" isn't callable</returns>
        private TnsPingResult getTnsPing(string sid)
        {
            // Created before the try, so a default TnsPingResult, with no Host, ServiceName,
            // Status or Msg set by this method, is returned whenever starting or parsing fails.
            TnsPingResult result = new TnsPingResult();
            try
            {
                Process process = new Process();
                // Starts the tnsping executable found through the search path and passes the given
                // name as its only argument. Shell execution must be off for standard output to be
                // redirected, and CreateNoWindow keeps a console window from appearing.
                ProcessStartInfo startInfo = new ProcessStartInfo("tnsping", sid);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                // If no tnsping executable can be found, Start throws, and the outer catch logs it
                // at Debug level and returns the empty result.
                process.Start();

                // ReadToEnd blocks until the child closes its standard output, which normally
                // happens when it exits, so all the output is in msg before parsing starts.
                String msg = (process.StandardOutput.ReadToEnd());
                try
                {
                    // The process is killed only if it is still running after its output ended.
                    // Errors from Kill or Close are ignored so that the captured text is still
                    // parsed.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.Close();
                        process = null;
                    }
                }
                catch (Exception ex)
                {

                }

                // Defaults for output with no recognised line: latency -1 and an empty status,
                // which getOracleHealth reports as missing listener information.
                int time = -1;
                String status = String.Empty;
                using (StringReader reader = new StringReader(msg))
                {
                    string line = string.Empty;
                    // Scans the output line by line. Host and ServiceName take the value from the
                    // last matching line read, and the scan stops early at the first outcome line.
                    do
                    {
                        line = reader.ReadLine();
                        if (line != null)
                        {
                            // Extracts the HOST value from a connect descriptor. For '...(HOST =
                            // db01)(PORT = 1))', Remove drops everything before '(HOST = ',
                            // Substring cuts at the first ')' to give '(HOST = db01', and Replace
                            // plus Trim leave 'db01'.
                            if (line.Contains("(HOST = "))
                            {
                                string tmpHost = line;
                                tmpHost = tmpHost.Remove(0, tmpHost.IndexOf("(HOST = "));
                                tmpHost = tmpHost.Substring(0, tmpHost.IndexOf(")"));
                                tmpHost = tmpHost.Replace("(HOST = ", "");
                                result.Host = tmpHost.Trim();
                            }
                            // Applies the same three-step cut as for the host to the SERVICE_NAME
                            // entry of the descriptor.
                            if (line.Contains("(SERVICE_NAME = "))
                            {
                                string tmpService = line;
                                tmpService = tmpService.Remove(0, tmpService.IndexOf("(SERVICE_NAME = "));
                                tmpService = tmpService.Substring(0, tmpService.IndexOf(")"));
                                tmpService = tmpService.Replace("(SERVICE_NAME = ", "");
                                result.ServiceName = tmpService.Trim();
                            }
                            // Treats a line holding both 'OK' and 'ms', or an ORA-01017 reply, as
                            // the outcome. For 'OK (20 msec)', the text between '(' and the first
                            // 'ms' is '20 ', which parses to 20, and the text before '(' gives
                            // status 'OK'. A matching line without '(' or without digits in that
                            // place makes Substring or Parse throw. The outer catch then leaves
                            // Msg, Status and Milliseconds unset, while a Host or ServiceName
                            // already found stays set.
                            if ((line.Contains("OK") && line.Contains("ms")) || line.Contains("ORA-01017"))
                            {
                                // The utility's banner line is kept out of the outcome test even
                                // when it contains 'OK' and 'ms'.
                                if (!line.Contains("TNS Ping Utility"))
                                {
                                    time = Int32.Parse(line.Substring(line.IndexOf("(") + 1, line.IndexOf("ms") - line.IndexOf("(") - 1).Trim());
                                    status = line.Substring(0, line.IndexOf("(")).Trim();
                                    break;
                                }
                            }
                            // Any other line containing 'TNS', such as a TNS error, becomes the
                            // status with latency -1, and each such line overwrites the one
                            // before. The banner line also matches here, so a status is set
                            // whenever the banner is printed, even if no outcome line follows.
                            if (line.Contains("TNS"))
                            {
                                status = line;
                                time = -1;
                            }
                        }
                    } while (line != null);
                }

                // Stored only after the whole scan, so an exception during parsing leaves all
                // three at their defaults.
                result.Msg = msg;
                result.Status = status;
                result.Milliseconds = time;
            }
            catch (Exception ex)
            {
                // Failures here are logged only at Debug level; the caller detects them through
                // the empty Status.
                log4.Debug("Error while reading \"tnsping\": " + ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Static logger named after the OracleHealthAgent type, so these messages share that
        /// logger's name and configuration.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(OracleHealthAgent));




        /// <summary>
        /// Returns one row that pairs the 'sorts (disk)' and 'sorts (memory)' counters from
        /// v$sysstat. The disk sort ratio is computed in C# as disk sorts divided by memory sorts.
        /// </summary>
        private readonly string DISK = "SELECT " +
"disk.value AS diskValue " +
",mem.value AS memValue " +
" FROM v$sysstat disk," +
"v$sysstat mem " +
"WHERE " +
" disk.name = 'sorts (disk)' " +
"AND mem.name  = 'sorts (memory)'";

        /// <summary>
        /// Totals over all rows of v$rollstat; the caller divides Waits by Gets to get the rollback
        /// segment wait percentage.
        /// </summary>
        private readonly string WAITS = "SELECT SUM(waits) AS Waits ,  SUM(gets) AS Gets  FROM   v$rollstat";

        /// <summary>
        /// Share of latch gets that were not misses, as a percentage; for 2 misses in 1000 gets it
        /// gives (1 - 0.002) * 100 = 99.8.
        /// </summary>
        private readonly string LATCH = "SELECT ((1 - (SUM(misses) / SUM(gets))) * 100) AS LatchHitRatio FROM v$latch";

        /// <summary>
        /// Percentage of logical reads served without a physical read. For example, 50 physical
        /// reads against 600 db block gets and 400 consistent gets give (1 - 50/1000) * 100 = 95.
        /// </summary>
        private readonly string BLOCK = "SELECT ((1 - (phys.value / (db.value + cons.value))) * 100) AS BlockBufferHitRatio " +
"FROM v$sysstat phys," +
"v$sysstat db," +
"v$sysstat cons " +
"WHERE " +
" phys.name  = 'physical reads' " +
"AND db.name = 'db block gets' " +
"AND cons.name  = 'consistent gets'";

        /// <summary>
        /// Turns the share of reloads in pins plus reloads into a hit percentage: 5 reloads and 95
        /// pins give (1 - 5/100) * 100 = 95.
        /// </summary>
        private readonly string LIB = "SELECT ((1 -(SUM(reloads)/(SUM(pins) + SUM(reloads)))) * 100 ) AS LibraryCacheHitRatio FROM   v$librarycache";

        /// <summary>
        /// Dictionary cache hit percentage over all v$rowcache rows: 10 getmisses and 90 gets give
        /// (1 - 10/100) * 100 = 90.
        /// </summary>
        private readonly string DICT = "SELECT ((1 - (SUM(getmisses)/(SUM(gets) + SUM(getmisses)))) * 100) AS DictionaryCacheHitRatio FROM v$rowcache";

        /// <summary>
        /// One row per datafile with its name and AVGTIME. The DECODE yields the text 'No phyrds'
        /// for a file with no physical reads, and otherwise round(READTIM / phyrds * 10), so a
        /// READTIM of 30 over 100 reads gives 3.
        /// </summary>
        private readonly string READ = "SELECT name , DECODE(phyrds,0,'No phyrds', " +
"round(READTIM/phyrds * 10)) AS AVGTIME " +
"FROM v$datafile df, v$filestat fs " +
"WHERE df.file# = fs.file#";

        /// <summary>
        /// One row per tablespace and AUTOEXTENSIBLE value, joined to the free-space totals. A
        /// tablespace missing from dba_free_space yields no row, and one with both kinds of file
        /// can yield two. usage_pct is the used share of allocated bytes, so 1000 allocated and 250
        /// free give (1000 - 250) / 1000 * 100 = 75. max_pct relates the same used bytes to
        /// MAXBYTES, which sums MAXBYTES for autoextensible files and BYTES otherwise. One fixed
        /// MAXBYTES value maps max_pct to 0.
        /// </summary>
        private readonly string SPACE = "SELECT\t" +
"df.TABLESPACE_NAME," +
"ROUND(((df.BYTES - fs.BYTES) / df.BYTES) * 100) usage_pct," +
"round(decode(df.MAXBYTES, 34359721984, 0, (df.BYTES - fs.BYTES) / df.MAXBYTES * 100)) max_pct," +
"df.AUTOEXTENSIBLE " +
"FROM" +
"(SELECT \t" +
"TABLESPACE_NAME," +
"SUM(BYTES) BYTES," +
"AUTOEXTENSIBLE," +
"decode(AUTOEXTENSIBLE, 'YES', SUM(MAXBYTES), SUM(BYTES)) MAXBYTES " +
"FROM \t" +
"dba_data_files GROUP BY TABLESPACE_NAME, AUTOEXTENSIBLE)df," +
"(SELECT \t" +
"TABLESPACE_NAME," +
"SUM(BYTES) BYTES FROM dba_free_space GROUP BY TABLESPACE_NAME) fs " +
"WHERE df.TABLESPACE_NAME=fs.TABLESPACE_NAME ORDER BY df.TABLESPACE_NAME ASC";


        /// <summary>
        /// checks the given Oracle-database for status informations
        /// </summary>
        /// <param name="host">address of the monitored Oracle-database</param>
        /// <param name="port">the used port for the instance</param>
        /// <param name="serviceName">Service name of Oracle instance</param>
        /// <param name="user">desired username</param>
        /// <param name="password">corresponding password</param>
        /// <param name="maxReadTime">maximum read time threshold</param>
        /// <param name="maxTableSpaceUsage">maximum space usage threshold</param>
        /// <param name="minBufferHitRatio">Block Buffer Hit Ratio threshold</param>
        /// <returns>A <see cref="DataTypes.Agents.Result"/></returns>
        public Result getOracleHealth(string host, string port, string serviceName, string user, string password, int maxReadTime,
            bool checkAutoExt, int maxTableSpaceUsage, int minBufferHitRatio, Result result)
        {
            // Collects the readable report. Every section appends to it, and it becomes
            // result.Message at the end, even after an unexpected exception.
            StringBuilder sb = new StringBuilder();

            // A container supplied by the caller is kept with its existing values, which count
            // toward the limit of 12 checked before the read-time and tablespace measurements.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Single);
            }

            sb.AppendLine("Orcale Health Check");
            sb.AppendLine("---------------------------");

            try
            {
                //  Check if needed services are running
                List<ServiceController> services = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string>() { "Oracle", "DBConsole", "JobScheduler" }, true);
                // Set once any automatic service is running. It only decides whether the 'All
                // needed services are running' line is written, so that line can appear next to
                // Critical lines for other services.
                bool oneSvcIsRunning = false;
                sb.AppendLine();

                try
                {
                    // An empty service list counts as Critical. A null list instead throws inside
                    // this try, and the catch below records the same noSvcInfo entry.
                    if (services.Count == 0)
                    {
                        sb.AppendLine("--Error: No Services found.");
                        log4.Error("No Services found.");
                        result.State = ResultState.Critical;
                        result.addValue("noSvcInfo", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        // items collects each reported service and successCount counts the running
                        // ones; the two are compared after the loop.
                        List<ResultValue> items = new List<ResultValue>();
                        int successCount = 0;
                        foreach (var service in services)
                        {
                            ResultValue item = new ResultValue(ResultState.OK);
                            // The startup type is read again through ServiceControllerEx and
                            // compared case-insensitively with 'automatic'. Services with any
                            // other startup type add no item and are only closed.
                            ServiceControllerEx tmpSvcEx = new ServiceControllerEx(service.ServiceName);

                            if (tmpSvcEx.StartupType.ToLower() == "automatic")
                            {
                                // Any status other than Running, including pending states such as
                                // StartPending, marks both the service item and the whole result
                                // Critical.
                                if (service.Status != ServiceControllerStatus.Running)
                                {
                                    result.State = ResultState.Critical;
                                    item = new ResultValue(ResultState.Critical);
                                    sb.AppendLine("--" + ResultState.Critical.ToString() + ": " + service.DisplayName + " has a bad state: " + service.Status.ToString());
                                }
                                else
                                {
                                    item = new ResultValue(ResultState.OK);
                                    successCount++;
                                    oneSvcIsRunning = true;
                                }
                                // Each reported service item carries its status name, service name
                                // and display name.
                                item.addValue("svcState", service.Status.ToString());
                                item.addValue("svcName", service.ServiceName);
                                item.addValue("dispName", service.DisplayName);
                                items.Add(item);
                            }
                            // Closed and disposed whether or not it was reported, so the
                            // controller's resources are released in both cases.
                            service.Close();
                            service.Dispose();
                        }

                        // The overview value holds the running count and all per-service items.
                        // For 3 automatic services with 2 running, startCnt is 2, which differs
                        // from 3, so both the overview and the result are Critical. With no
                        // automatic service at all, nothing is added.
                        if (items.Count > 0)
                        {
                            ResultValue svcOVVal = null;
                            if (successCount != items.Count)
                            {
                                result.State = ResultState.Critical;
                                svcOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                svcOVVal = new ResultValue(ResultState.OK);
                            }

                            svcOVVal.addValue("startCnt", successCount);
                            items.ForEach(item => svcOVVal.addValue("items", item));
                            result.addValue("svcInfo", svcOVVal);
                        }

                        // Written when at least one automatic service runs, not only when all of
                        // them do.
                        if (oneSvcIsRunning)
                        {
                            sb.AppendLine("--" + ResultState.OK.ToString() + ": All needed services are running!");
                        }
                        sb.AppendLine();
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Oracle Health, serviceInfo: ", ex);
                    sb.AppendLine("--Error: no service Information available.");
                    result.State = ResultState.Critical;
                    result.addValue("noSvcInfo", new ResultValue(ResultState.Critical));
                }

                //  Check tnsping
                try
                {
                    // A failure in this section does not stop the connection attempt, but the
                    // Critical state it sets makes the database queries further down be skipped.
                    sb.AppendLine("Ping Overview");
                    sb.AppendLine("---------------------------");
                    sb.AppendLine();

                    // tnsping receives the configured service name. Its parsed output can replace
                    // host and serviceName before they go into the connection string.
                    TnsPingResult tnsPing = getTnsPing(serviceName);

                    ResultValue pingVal = new ResultValue(ResultState.OK);

                    // A host found in the tnsping output takes precedence over the host argument;
                    // an empty one keeps the argument.
                    if (!String.IsNullOrEmpty(tnsPing.Host))
                    {
                        host = tnsPing.Host;
                    }
                    log4.Debug("service name from tnsPing: " + tnsPing.ServiceName);
                    // The service name follows the same precedence rule. The Debug messages around
                    // it show the parsed value and the value finally used.
                    if (!String.IsNullOrEmpty(tnsPing.ServiceName))
                    {
                        serviceName = tnsPing.ServiceName;
                    }
                    log4.Debug("service name from setting: " + serviceName);
                    // An empty status means no recognised line was found or getTnsPing failed. Msg
                    // may then be null, which string concatenation prints as nothing.
                    if (String.IsNullOrEmpty(tnsPing.Status))
                    {
                        sb.AppendLine("--Error: No status information of Oracle Listener was available. Output of tnsping is : " + tnsPing.Msg);
                        result.State = ResultState.Critical;
                        pingVal = new ResultValue(ResultState.Critical);
                    }
                    else if (tnsPing.Status.Contains("OK") || tnsPing.Status.Contains("ORA-01017")) //  solved ORA-01017: invalid username/password; logon denied (bug #3293)
                    {
                        // Milliseconds is -1 here when the status came from a line matched only on
                        // 'TNS' and not from a parsed latency line.
                        sb.AppendLine("--OK: Oracle Listener status is " + tnsPing.Status + ", Latency is " + tnsPing.Milliseconds.ToString() + " ms");
                    }
                    else
                    {
                        // Any other status is Critical, and the full tnsping output is kept in the
                        // value for inspection.
                        result.State = ResultState.Critical;
                        pingVal = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--Error: Oracle Listener status is " + tnsPing.Status);
                        pingVal.addValue("output", tnsPing.Msg);
                    }
                    // Status and latency are recorded in all three branches; latency stays -1
                    // whenever no time was parsed.
                    pingVal.addValue("status", tnsPing.Status);
                    pingVal.addValue("latency", tnsPing.Milliseconds);
                    result.addValue("pingInfo", pingVal);
                }
                catch (Exception ex)
                {
                    // Reached when building the ping value throws. Errors inside getTnsPing's try
                    // block are caught there and show up here as an empty Status instead.
                    log4.Error("Oracle Health, ping error: ", ex);
                    sb.AppendLine("--Error: Could not recieve host information!");
                    result.addValue("noPingInfo", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

                //  Querys
                using (OracleConnection connection = new OracleConnection(GenerateConnectionString(host, port, serviceName, user, password)))
                {
                    // The connection string uses host and serviceName after any replacement from
                    // tnsping. The using block disposes the connection after the queries, whether
                    // or not Open succeeded.
                    try
                    {
                        //  Open connection to Oracle DB
                        connection.Open();
                    }
                    catch (OracleException ex)
                    {
                        // Oracle errors and other errors are recorded the same way, as a Critical
                        // connErr value with the message. This also makes the State check below
                        // skip the queries.
                        ResultValue connErrVal = new ResultValue(ResultState.Critical);
                        log4.Error("Oracle Health, connection failed, oracle Ex: ", ex);
                        sb.AppendLine("--Error: Could not connect to the Oracle Database: " + ex.Message);
                        connErrVal.addValue("message", ex.Message);
                        result.addValue("connErr", connErrVal);
                        result.State = ResultState.Critical;
                    }
                    catch (Exception ex)
                    {
                        ResultValue connErrVal = new ResultValue(ResultState.Critical);
                        log4.Error("Oracle Health, connection failed: ", ex);
                        sb.AppendLine("--Error: Could not connect to the Oracle Database: " + ex.Message);
                        connErrVal.addValue("message", ex.Message);
                        result.addValue("connErr", connErrVal);
                        result.State = ResultState.Critical;
                    }

                    // Queries run only while no earlier step has set Critical. Nothing in this
                    // method sets State back to OK, so any of these skips all queries and adds no
                    // perfInfo: a failed service, ping or connection step, or a non-OK State
                    // passed in by the caller.
                    if (result.State == ResultState.OK)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Performance Overview");
                        sb.AppendLine("---------------------------");
                        sb.AppendLine();

                        // Covers the case where State is OK but the connection is not open;
                        // nothing more is reported then.
                        if (connection.State == ConnectionState.Open)
                        {
                            // One command is reused for every query by replacing CommandText, and
                            // each reader is closed in a finally block before the next
                            // ExecuteReader.
                            OracleCommand command = connection.CreateCommand();

                            command.CommandText = DISK + Environment.NewLine;

                            OracleDataReader reader = null;

                            // Collects the per-metric states and values of the performance
                            // queries. It is created as Unknown, and summaryState, added at the
                            // end, carries the overall verdict.
                            ResultValue perfVal = new ResultValue(ResultState.Unknown);

                            // Set when a performance ratio or a tablespace crosses its threshold.
                            // Read-time breaches and queries that fail with an exception do not
                            // set it.
                            bool isError = false;

                            // Disk sort Ratio
                            try
                            {
                                // Each metric section has its own try, so a failing query is
                                // recorded and the following ones still run.
                                reader = command.ExecuteReader();

                                ResultValue isTableErrVal = new ResultValue(ResultState.OK);

                                while (reader.Read())
                                {
                                    // Stays -1 only until one of the two reads below succeeds. If
                                    // the decimal read also fails, the exception leaves the loop
                                    // and the section's catch handles it.
                                    double diskPercent = -1;
                                    try
                                    {
                                        // An InvalidCastException from GetInt32 is handled below
                                        // by reading both values again with GetDecimal. For disk
                                        // 12 and mem 1000 the ratio is 12 / 1000 * 100 = 1.2,
                                        // rounded to three decimals.
                                        int disk = reader.GetInt32(reader.GetOrdinal("diskValue"));
                                        int mem = reader.GetInt32(reader.GetOrdinal("memValue"));
                                        diskPercent = Math.Round((((double)disk / (double)mem)) * 100, 3);
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        log4.Debug("Ole Int32-way is not working, using decimal type. ");
                                        decimal disk = (decimal)reader.GetDecimal(reader.GetOrdinal("diskValue"));
                                        decimal mem = (decimal)reader.GetDecimal(reader.GetOrdinal("memValue"));
                                        diskPercent = Math.Round((((double)disk / (double)mem)) * 100, 3);
                                    }

                                    // Fixed limit: above 5 percent is Critical and exactly 5 is
                                    // OK, so the 1.2 from the example above is OK.
                                    if (diskPercent > 5)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Disk Sort Ratio too high: " + diskPercent.ToString() + "%. Must be less than 5 %!");
                                        perfVal.addValue("diskRatioState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Disk Sort Ratio is " + diskPercent.ToString() + "% ( < 5 % )");
                                        perfVal.addValue("diskRatioState", ResultState.OK);
                                    }

                                    // The rounded ratio goes into perfVal and, under a fixed name,
                                    // into the measurement values.
                                    perfVal.addValue("diskRatio", diskPercent);
                                    // one value
                                    result.MeasurementValues.setValue("Disk Sort Ratio", diskPercent);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, disk sort ratio: ", ex);
                                sb.AppendLine("--Error: Could not read 'Disk sort ratio'!");
                                result.addValue("diskErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                // ExecuteReader may have thrown and left reader null. The empty
                                // catch absorbs the exception from Close, so the next section
                                // still runs.
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Rollback Seg. Waits
                            try
                            {
                                // Reuses the command for the rollback segment totals. For 3 waits
                                // in 1000 gets the percentage is 0.3, rounded to one decimal.
                                command.CommandText = WAITS;

                                reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    double waitPercent = -1;
                                    try
                                    {
                                        double waits = reader.GetInt32(reader.GetOrdinal("Waits"));
                                        double gets = reader.GetInt32(reader.GetOrdinal("Gets"));
                                        waitPercent = Math.Round((waits / gets) * 100, 1);
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        decimal waits = reader.GetDecimal(reader.GetOrdinal("Waits"));
                                        decimal gets = reader.GetDecimal(reader.GetOrdinal("Gets"));
                                        waitPercent = Math.Round((((double)waits / (double)gets)) * 100, 1);
                                    }

                                    // Uses the same 5 percent limit as the disk sort ratio, with a
                                    // strict greater-than test.
                                    if (waitPercent > 5)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Too many Rollback Segment Waits ( " + waitPercent.ToString() + " % ). Must be less than 5 %");
                                        perfVal.addValue("overallState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Rollback Segment Waits are " + waitPercent.ToString() + " % ( < 5 %)");
                                        perfVal.addValue("overallState", ResultState.OK);
                                    }

                                    perfVal.addValue("overall", waitPercent);
                                    // one value
                                    result.MeasurementValues.setValue("Rollback Segment Waits", waitPercent);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, rollback segment waits: ", ex);
                                sb.AppendLine("--Error: Could not read 'rollback segment waits'!");
                                result.addValue("waitsErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Latch Hit Ratio
                            try
                            {
                                // The latch hit ratio is held as an int. The decimal fallback
                                // casts with truncation, so 97.9 becomes 97 and counts as too low.
                                command.CommandText = LATCH;

                                reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    int ratio = -1;
                                    try
                                    {
                                        ratio = reader.GetInt32(reader.GetOrdinal("LatchHitRatio"));
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        ratio = (int)reader.GetDecimal(reader.GetOrdinal("LatchHitRatio"));
                                    }

                                    // Below 98 is Critical; exactly 98 passes.
                                    if (ratio < 98)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Latch Hit Ratio is too low ( " + ratio.ToString() + " % ). Must be more than 98 %");
                                        perfVal.addValue("latchState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Latch Hit Ratio is " + ratio.ToString() + "% ( > 98 % )");
                                        perfVal.addValue("latchState", ResultState.OK);
                                    }

                                    perfVal.addValue("latchRatio", ratio);
                                    // one value
                                    result.MeasurementValues.setValue("Latch Hit Ratio", ratio);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Latch Hit Ratio: ", ex);
                                sb.AppendLine("--Error: Could not read 'Latch Hit Ratio'!");
                                result.addValue("latchRatioErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Buffer Hit Ratio
                            try
                            {
                                command.CommandText = BLOCK;

                                reader = command.ExecuteReader();

                                // Declared outside the loop, and set from each row read before it
                                // is compared with the caller's minBufferHitRatio.
                                int ratio = -1;

                                while (reader.Read())
                                {
                                    try
                                    {
                                        ratio = reader.GetInt32(reader.GetOrdinal("BlockBufferHitRatio"));
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        ratio = (int)reader.GetDecimal(reader.GetOrdinal("BlockBufferHitRatio"));
                                    }
                                    // The threshold comes from the minBufferHitRatio argument, and
                                    // a ratio equal to it passes. With a limit of 90, the 95 from
                                    // the BLOCK example is OK.
                                    if (ratio < minBufferHitRatio)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Block Buffer Hit Ratio is too low ( " + ratio.ToString() + " % ). Must be more than " + minBufferHitRatio.ToString() + " %");
                                        perfVal.addValue("dbBlockState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Block Buffer Ratio is " + ratio.ToString() + "% ( > " + minBufferHitRatio.ToString() + " % )");
                                        perfVal.addValue("blockBufState", ResultState.OK);
                                    }

                                    perfVal.addValue("blockBuf", ratio);
                                    // one value
                                    result.MeasurementValues.setValue("Block Buffer Hit Ratio", ratio);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Block Buffer Hit Ratio: ", ex);
                                sb.AppendLine("--Error: Could not read 'Block Buffer Hit Ratio'!");
                                result.addValue("blockBufErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Library Cache Hit Ratio
                            try
                            {
                                // Library cache hit ratio, truncated to int on the decimal path
                                // like the other ratios.
                                command.CommandText = LIB;

                                reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    int ratio = -1;
                                    try
                                    {
                                        ratio = reader.GetInt32(reader.GetOrdinal("LibraryCacheHitRatio"));
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        ratio = (int)reader.GetDecimal(reader.GetOrdinal("LibraryCacheHitRatio"));
                                    }

                                    // Fixed limit of 85: 84 is Critical and 85 passes.
                                    if (ratio < 85)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Library Cache Hit Ratio is too low ( " + ratio.ToString() + " % ). Must be more than 85 %");
                                        perfVal.addValue("libCacheState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Library Cache Hit Ratio is " + ratio.ToString() + "% ( > 85 % )");
                                        perfVal.addValue("libCacheState", ResultState.OK);
                                    }

                                    perfVal.addValue("libCache", ratio);
                                    // one value
                                    result.MeasurementValues.setValue("Library Cache Hit Ratio", ratio);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Library Cache Hit Ratio: ", ex);
                                sb.AppendLine("--Error: Could not read 'Library Cache Hit Ratio'!");
                                result.addValue("libCacheErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            //  Dictionary Cache Hit Ratio
                            try
                            {
                                // Dictionary cache hit ratio, read with the same int-then-decimal
                                // fallback as the ratios above.
                                command.CommandText = DICT;

                                reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    int ratio = -1;
                                    try
                                    {
                                        ratio = reader.GetInt32(reader.GetOrdinal("DictionaryCacheHitRatio"));
                                    }
                                    catch (InvalidCastException ice)
                                    {
                                        ratio = (int)reader.GetDecimal(reader.GetOrdinal("DictionaryCacheHitRatio"));
                                    }
                                    // Below 90 is Critical. The 90 from the DICT example sits
                                    // exactly on the limit and passes, while a computed 89.99
                                    // truncates to 89 and fails.
                                    if (ratio < 90)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Dictionary Cache Hit Ratio is too low ( " + ratio.ToString() + " % ). Must be more than 90 %");
                                        perfVal.addValue("dictCacheState", ResultState.Critical);
                                        isError = true;
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Dictionary Cache Hit Ratio is " + ratio.ToString() + "% ( > 90 % )");
                                        perfVal.addValue("dictCacheState", ResultState.OK);
                                    }
                                    perfVal.addValue("dictCache", ratio);
                                    // one values
                                    result.MeasurementValues.setValue("Dictionary Cache Hit Ratio", ratio);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Dictionary Cache Hit Ratio: ", ex);
                                sb.AppendLine("--Error: Could not read 'Dictionary Cache Hit Ratio'!");
                                result.addValue("dictCacheErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Read Time
                            try
                            {
                                // Read-time rows are checked against the caller's maxReadTime, and
                                // this section writes its own heading into the report.
                                command.CommandText = READ;

                                reader = command.ExecuteReader();

                                sb.AppendLine();
                                sb.AppendLine("Read Time Overview");
                                sb.AppendLine("---------------------------");
                                sb.AppendLine();

                                // Both hold the values of the last row that parsed, and after the
                                // loop only that row becomes a measurement.
                                String file = String.Empty;
                                int tmpTimeRead = 0;
                                // Per-file items are gathered first, so the overview value can be
                                // marked Critical before they are attached.
                                List<ResultValue> items = new List<ResultValue>();

                                int successCount = 0;
                                while (reader.Read())
                                {
                                    // Starts as OK and is replaced with a Critical value when the
                                    // file's time exceeds the limit.
                                    ResultValue item = new ResultValue(ResultState.OK);

                                    // AVGTIME arrives as text because of the DECODE above. A 'No
                                    // phyrds' row has no read time and is skipped.
                                    int parsedTimeRead;
                                    if (!Int32.TryParse(reader.GetString(reader.GetOrdinal("AVGTIME")), out parsedTimeRead))
                                    {
                                        continue;
                                    }
                                    // Only rows that parsed reach this point, so a skipped row
                                    // leaves the previous file's values in place.
                                    tmpTimeRead = parsedTimeRead;
                                    string tmpName = reader.GetString(reader.GetOrdinal("name"));
                                    // A value equal to maxReadTime passes; with a limit of 20, a
                                    // file at 25 is Critical and one at 20 is OK.
                                    if (tmpTimeRead > maxReadTime)
                                    {
                                        result.State = ResultState.Critical;
                                        sb.AppendLine("--" + ResultState.Critical.ToString() + ": Read Time of" + tmpName + " is too high, " + tmpTimeRead.ToString() +
                                            " ms. Must be less than" + maxReadTime.ToString());
                                        item = new ResultValue(ResultState.Critical);
                                    }
                                    else
                                    {
                                        sb.AppendLine("--" + ResultState.OK.ToString() + ": Read Time of " + tmpName + "is " + tmpTimeRead.ToString() +
                                            "ms ( < " + maxReadTime.ToString() + " ms )");
                                        successCount++;
                                    }
                                    // Only the file-name part of the datafile name is stored in
                                    // the item, while the report line above uses the full name.
                                    file = Path.GetFileName(tmpName);
                                    item.addValue("avgReadName", file);
                                    item.addValue("avgReadTime", tmpTimeRead);
                                    item.addValue("maxReadTime", maxReadTime);
                                    items.Add(item);
                                }

                                // one value when maximum number of metrices not reached
                                if (result.MeasurementValues.Values.Count < 12)
                                {
                                    // Only the last parsed file's time is recorded, under a key
                                    // that ends with its file name. With no parsed rows, the key
                                    // ends in an empty name and the value is 0. The count already
                                    // includes up to six performance measurements plus any the
                                    // caller supplied.
                                    result.MeasurementValues.setValue("Read Time of " + file, tmpTimeRead);
                                }

                                // Overview for all files. For 4 parsed files with 3 within the
                                // limit, succCnt is 3, and both the overview and the result are
                                // Critical. With no parsed rows, nothing is added.
                                if (items.Count > 0)
                                {
                                    ResultValue readOVVal = null;
                                    if (successCount != items.Count)
                                    {
                                        result.State = ResultState.Critical;
                                        readOVVal = new ResultValue(ResultState.Critical);
                                    }
                                    else
                                    {
                                        readOVVal = new ResultValue(ResultState.OK);
                                    }

                                    readOVVal.addValue("succCnt", successCount);
                                    items.ForEach(item => readOVVal.addValue("items", item));
                                    result.addValue("readInfo", readOVVal);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Read Time: ", ex);
                                sb.AppendLine("--Error: Could not read 'Read Time'!");
                                result.addValue("readTimeErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // Tablespace Overview
                            try
                            {
                                // Tablespace rows; which percentage is compared depends on
                                // checkAutoExt.
                                command.CommandText = SPACE;

                                reader = command.ExecuteReader();

                                sb.AppendLine();
                                sb.AppendLine("Tablespace Overview");
                                sb.AppendLine("---------------------------");
                                sb.AppendLine();

                                // As in the read-time section, these keep the last row's values
                                // for the single measurement added after the loop.
                                int tmpTableSize = 0;
                                string tableName = String.Empty;
                                List<ResultValue> items = new List<ResultValue>();
                                int successCount = 0;

                                while (reader.Read())
                                {
                                    ResultValue item = new ResultValue(ResultState.OK);

                                    string tmpTableFile = reader.GetString(reader.GetOrdinal("TABLESPACE_NAME"));
                                    // With checkAutoExt set, usage is compared against the
                                    // autoextend maximum (MAX_PCT) instead of the allocated size
                                    // (USAGE_PCT). The unquoted aliases in SPACE are reported by
                                    // Oracle in upper case, matching these names.
                                    if (checkAutoExt)
                                    {
                                        try
                                        {
                                            tmpTableSize = reader.GetInt32(reader.GetOrdinal("MAX_PCT"));
                                        }
                                        catch (InvalidCastException ice)
                                        {
                                            tmpTableSize = (int)reader.GetDecimal(reader.GetOrdinal("MAX_PCT"));
                                        }

                                        item.addValue("autoExtension", "true");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            tmpTableSize = reader.GetInt32(reader.GetOrdinal("USAGE_PCT"));
                                        }
                                        catch (InvalidCastException ice)
                                        {
                                            tmpTableSize = (int)reader.GetDecimal(reader.GetOrdinal("USAGE_PCT"));
                                        }
                                    }

                                    // Strictly greater than maxTableSpaceUsage is Critical; with a
                                    // limit of 80, the 75 from the SPACE example passes. Unlike a
                                    // read-time breach, a breach here also sets isError and so
                                    // affects the performance summaryState.
                                    if (tmpTableSize > maxTableSpaceUsage)
                                    {
                                        result.State = ResultState.Critical;
                                        item = new ResultValue(ResultState.Critical);
                                        isError = true;
                                        if (!checkAutoExt)
                                        {
                                            sb.AppendLine("--" + ResultState.Critical.ToString() + ": Tablespace" + tmpTableFile + " usage is too high, " + tmpTableSize.ToString() +
                                                 " %. Must be less than" + maxTableSpaceUsage.ToString() + " %");
                                        }
                                        else
                                        {
                                            sb.AppendLine("--" + ResultState.Critical.ToString() + ": Tablespace" + tmpTableFile + " auto extension usage is too high, " + tmpTableSize.ToString() +
                                                 " %. Must be less than" + maxTableSpaceUsage.ToString() + " %");
                                        }

                                    }
                                    else
                                    {
                                        successCount++;
                                        if (!checkAutoExt)
                                        {
                                            sb.AppendLine("--" + ResultState.OK.ToString() + ": Tablespace" + tmpTableFile + " usage is " + tmpTableSize.ToString() + " %");
                                        }
                                        else
                                        {
                                            sb.AppendLine("--" + ResultState.OK.ToString() + ": Tablespace" + tmpTableFile + " auto extension usage is " + tmpTableSize.ToString() + " %");
                                        }
                                    }
                                    // Path.GetFileName returns a tablespace name that has no path
                                    // separators unchanged.
                                    tableName = Path.GetFileName(tmpTableFile);

                                    item.addValue("tableName", tableName);
                                    item.addValue("spaceUsage", tmpTableSize);
                                    item.addValue("maxUsage", maxTableSpaceUsage);
                                    items.Add(item);
                                }

                                // one value when maximum number of metrices not reached
                                if (result.MeasurementValues.Values.Count < 12)
                                {
                                    // Records only the last row's percentage, keyed by that
                                    // tablespace name. The count checked may already include the
                                    // read-time measurement added just before.
                                    result.MeasurementValues.setValue("Tablespace Usage " + tableName, tmpTableSize);
                                }

                                // The overview is built the same way as for read times, with
                                // succCnt counting the tablespaces within the limit.
                                if (items.Count > 0)
                                {
                                    ResultValue tableOVVal = null;
                                    if (successCount != items.Count)
                                    {
                                        result.State = ResultState.Critical;
                                        tableOVVal = new ResultValue(ResultState.Critical);
                                    }
                                    else
                                    {
                                        tableOVVal = new ResultValue(ResultState.OK);
                                    }

                                    tableOVVal.addValue("succCnt", successCount);
                                    items.ForEach(item => tableOVVal.addValue("items", item));
                                    result.addValue("tableInfo", tableOVVal);
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Oracle Health, Table Space: ", ex);
                                sb.AppendLine("--Error: Could not read 'TableSpaceUsage'!");
                                result.addValue("tableSpaceErr", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                            finally
                            {
                                try
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                            // summary state
                            if (isError)
                            {
                                // Critical when any performance ratio or tablespace exceeded its
                                // limit. Sections that failed with an exception are reported
                                // through their own error entries instead.
                                perfVal.addValue("summaryState", ResultState.Critical);
                            }
                            else
                            {
                                perfVal.addValue("summaryState", ResultState.OK);
                            }

                            // perfInfo is added whenever the queries ran, even if every query
                            // section failed.
                            result.addValue("perfInfo", perfVal);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner sections do not handle, such as an exception from the
                // service lookup helper or from creating the connection, and still lets the report
                // be stored below.
                log4.Error("Oracle Health, funcs, unknown error", ex);
                sb.AppendLine("An unknown error occured during the execution of our Oracle Health check");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // Assigned after the outer try, so the report holds the headings and whatever sections
            // completed, even when an unexpected exception cut the check short.
            result.Message = sb.ToString();

            return result;
        }



        /// <summary>
        /// Builds a connect descriptor for a dedicated-server TCP connection to the given host,
        /// port and service name, followed by the credentials; every value is inserted into the
        /// text as given, with no quoting.
        /// </summary>
        private string GenerateConnectionString(string host, string port, string serviceName, string user, string password)
        {
            // use space to increase readability
            return "Data Source=( DESCRIPTION = " +
                     "( ADDRESS_LIST = " +
                       "( ADDRESS = ( PROTOCOL = TCP )( HOST = " + host + " )( PORT = " + port + " ) ) " +
                     ")" +
                     "( CONNECT_DATA = " +
                         "( SERVER = DEDICATED )" +
                         "( SERVICE_NAME = " + serviceName + " ) " +
                     ") ); " +
                   "User Id= " + user + "; Password = " + password + ";";
        }
    }
}
