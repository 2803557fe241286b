/*
 * Checks the health of a MySQL server and writes a text report plus numeric measurements. The
 * check connects with the given credentials and times the connect. It then looks at local Windows
 * services whose names contain "mysql" and reads SHOW GLOBAL STATUS, open_files_limit and
 * max_connections. From these it derives percentages and compares them with thresholds taken from
 * a Hashtable. getMySqlHealthV2 records each check as a keyed ResultValue on a Result the caller
 * passes in, and sets a ResultState. getMySqlHealth builds a new AgentResult and flags problems
 * only through IsError. In both, a ratio is computed when a particular status row arrives, using
 * values kept from rows read earlier in the same pass, so the order of those rows matters.
 */
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.ServiceProcess;
using System.Text;

using log4net;


namespace QuaneVex.Agents.MySqlHealthAgent
{
    /// <summary>
    /// Has no instance fields. Each call builds its own DatabaseManager, connects, queries and
    /// disconnects, so the two methods share nothing but the static logger.
    /// </summary>
    class MySqlHealthFuncs
    {
        /// <summary>
        /// The logger is keyed to the MySqlHealthAgent type, not to this class, so entries from
        /// both methods appear under that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlHealthAgent));

        /// <summary>
        /// Connects, runs every check, and writes the outcome into the Result it was given, which
        /// it also returns. State only ever moves to Failure here. The checks run only if the
        /// incoming result.State is OK, so a caller passing a Result already in another state gets
        /// just the header and no checks. Each check adds a named ResultValue, such as
        /// "mySQLConState", "svcInfo" and "sqlPerfVal", and most also add a MeasurementValues
        /// entry. The text report is assigned to result.Message on every path.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getMySqlHealthV2(string host, string username, string password, string dbName, int port, Hashtable sqlParams, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("");
            messageBuilder.AppendLine("MySQL Health Summary");
            messageBuilder.AppendLine("------------------------------------");

            DatabaseManager dbMan = null;
            // Gets a value here only because it is read later outside the try; the value that
            // counts is the reset just before dbConnect.
            DateTime connectTimer = DateTime.Now;

            try         
            {
                // The MySQL constructor takes its arguments in the order dbName, host, port,
                // username, password, which is not the order of this method's parameters. Keep
                // that in mind when editing either signature.
                dbMan = new DatabaseManager(new MySQL(dbName, host, port, username, password));

                // Restarting the timer here keeps the construction of the manager out of the
                // measured connect time.
                connectTimer = DateTime.Now;
                dbMan.dbConnect();
            }
            catch (Exception e)
            {
                // The failure is classified by matching substrings of the exception message, which
                // come from the server's error text. Each case adds exactly one key: "credErr",
                // "dbNameErr" or the catch-all "conErr". Only "conErr" carries the host and
                // database name.
                log4.Error("MySqlHealth,funcs,connection", e);
                ResultValue errVal = new ResultValue(ResultState.Failure);

                string errField = string.Empty;

                if (e.Message.Contains("Access denied for user"))
                {
                    messageBuilder.AppendLine("The given user/password combination is invalid!");
                    result.addValue("credErr", errVal);
                }
                else if (e.Message.Contains("Unknown database"))
                {
                    messageBuilder.AppendLine("The entered database name/dbserver combination seems to be invalid! Please make sure that database name, database server and credentials are correct!");
                    result.addValue("dbNameErr", errVal);
                }
                else
                {
                    messageBuilder.AppendLine("Could not connect to " + dbName + " on " + host);
                    errVal.addValue("host", host);
                    errVal.addValue("dbName", dbName);

                    result.addValue("conErr", errVal);
                }

                // Setting Failure here makes the State check below skip every later check. The
                // message built so far, with its header and one error line, is still assigned at
                // the end.
                result.State = ResultState.Failure;
            }


            // Runs only when connecting did not throw and the caller handed in an OK result.
            if (result.State == ResultState.OK)
            {
                try
                {
                    StringBuilder tempBuilder = new StringBuilder();

                    // Collects the outcome of the threshold checks in the performance section and
                    // later becomes the "sumStat" of "sqlPerfVal". isConSuccess does the same for
                    // the connection section.
                    Boolean sumCheck = true;

                    // The timer was started right before dbConnect above.

                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.count);
                   
                    // dbConnect's return value is ignored above, so a connect that neither throws
                    // nor succeeds is caught here and handled in the else branch further down.
                    if (dbMan.IsConnected)
                    {
                        TimeSpan dtDiff = DateTime.Now - connectTimer;
                        // The elapsed time includes everything between the timer reset and this
                        // line, rounded to two decimals. For example, 4.004 s rounds to 4.0, which
                        // is not over 4, so it passes; 4.01 fails.
                        Double connectTime = Math.Round(dtDiff.TotalSeconds, 2);

                        ResultValue conVal = new ResultValue();

                        bool isConSuccess = true;

                        //Trigger a warning if connection takes longer than 4 seconds
                        if (connectTime > 4)
                        {
                            result.State = ResultState.Failure;

                            conVal = new ResultValue(ResultState.Failure);
                            conVal.addValue("conSec", connectTime);

                            messageBuilder.AppendLine("--Error: Connect-time is " + connectTime + " seconds");

                            isConSuccess = false;
                        }
                        else
                        {
                           
                            messageBuilder.AppendLine("--OK: Connect-time is " + connectTime + " seconds");

                            conVal = new ResultValue(ResultState.OK);

                            conVal.addValue("conSec", connectTime);
                        }

                        //Service state check
                        bool stateIsNotOk = false;

                        // Counts every matching service, including ones not set to start
                        // automatically. It decides only whether the service check is reported as
                        // skipped.
                        int serviceCount = 0;


                        messageBuilder.AppendLine("");
                        messageBuilder.AppendLine("MySQL Services");
                        messageBuilder.AppendLine("------------------------------------");

                        // Holds one entry per automatic-start service; manual or disabled matches
                        // are counted but not recorded.
                        List<ResultValue> svcRes = new List<ResultValue>();

                        int startCnt = 0;
                        // ServiceController.GetServices() with no machine name lists services on
                        // the machine running this agent, not on the host parameter, so a remote
                        // database server's services are not seen.
                        foreach (ServiceController sc in ServiceController.GetServices())
                        {
                            // Lowercasing makes the match case-insensitive, so "MySQL57" and
                            // "mysql" both match; any service whose name merely contains the text
                            // is included.
                            if (sc.ServiceName.ToLower().Contains("mysql"))
                            {
                                ResultValue svcVal = null;

                                ServiceControllerEx scE = new ServiceControllerEx(sc.ServiceName);

                                serviceCount++;
                                // Only services set to start automatically are judged; a stopped
                                // manual service neither fails the check nor appears in the
                                // results.
                                if (scE.isAutomatic())
                                {
                                    if (sc.Status != ServiceControllerStatus.Running)
                                    {
                                        svcVal = new ResultValue(ResultState.Failure);

                                        result.State = ResultState.Failure;
                                        messageBuilder.AppendLine("--ERROR: Service " + sc.DisplayName + " has a bad state: " + sc.Status.ToString());
                                        stateIsNotOk = true;
                                    }
                                    else
                                    {
                                        svcVal = new ResultValue(ResultState.OK);
                                        startCnt += 1;
                                    }

                                    svcVal.addValue("svcState", sc.Status.ToString());
                                    svcVal.addValue("svcName", sc.ServiceName);
                                    svcVal.addValue("dispName", sc.DisplayName);

                                    svcRes.Add(svcVal);
                                }
                            }

                            // Every enumerated service is closed, matching or not, to release its
                            // handle.
                            sc.Close();
                        }

                        ResultValue svcOVVal = null;

                        // svcRes holds every automatic service and startCnt only the running ones,
                        // so any difference means at least one is down. For example, 3 automatic
                        // services with 2 running gives 2 != 3 and Failure. With no automatic
                        // matches, both are 0 and this overview entry is OK.
                        if (startCnt != svcRes.Count)
                        {
                            result.State = ResultState.Failure;
                            svcOVVal = new ResultValue(ResultState.Failure);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.OK);
                        }

                        svcOVVal.addValue("startCnt", startCnt);

                        // Every per-service value is attached to the overview entry under the same
                        // key "items".
                        svcRes.ForEach((ResultValue item) => {
                            svcOVVal.addValue("items", item);
                        });

                        result.addValue("svcInfo", svcOVVal);


                        // With no matching service at all, the check is reported as skipped rather
                        // than passed; a failure was already recorded per service above.
                        if (serviceCount > 0)
                        {
                            if (!stateIsNotOk)
                            {
                                messageBuilder.AppendLine("--Service-Check: All running");
                            }
                            else
                            {
                                result.State = ResultState.Failure;
                            }
                        }
                        else
                        {
                            messageBuilder.AppendLine("--Service-Check: skipped");
                        }
                        

                        //Create object
                        DbDataReader reader = null;

                        // Everything from the status query to the last ratio is in one try, so one
                        // parse or query error ends all remaining performance checks and jumps to
                        // the catch below.
                        try
                        {
                            //Send Sql-Query
                            reader = dbMan.sendSqlCommand("SHOW GLOBAL STATUS");

                            //Init values
                            double abC = -1.0,
                                    csPm = -1.0,
                                    qCHits = -1.0,
                                    qCInserts = -1.0,
                                    inoDbReads = -1.0,
                                    inoDbReadReqs = -1.0,
                                    threadsCreated = -1.0,
                                    threadsConnected = -1.0,
                                    openTables = -1.0,
                                    opendTables = -1.0,
                                    tempTables = -1.0,
                                    tempDiskTables = -1.0,
                                    maxUsedCons = -1.0,
                                    conLimit = -1.0,
                                    openFilesRows = -1.0,
                                    hdRndCount = -1.0,
                                    hdRdFir = -1.0,
                                    hdRdNext = -1.0,
                                    hdRdKey = -1.0,
                                    hdRdPrev = -1.0;

                            // Gathers the connection-related lines (aborted ratio, uptime, threads
                            // connected), which are printed under "MySQL Connection State".
                            // tempBuilder collects the "Performance" lines.
                            StringBuilder sbStatCons = new StringBuilder();

                            // The container itself is created with state Job. Each check's own
                            // state is stored as a value inside it, and its "sumStat" is added
                            // only once the max_connections row has been read.
                            ResultValue mySqlConState = new ResultValue(ResultState.Job);


                            //Read entries
                            while (reader.Read())
                            {
                                // Both columns are read as strings for every row. varValue is used
                                // directly only by the Uptime and Threads_connected cases; the
                                // others read the column again.
                                string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                                string varValue = reader.GetString(reader.GetOrdinal("Value"));

                                switch (varName)
                                {
                                    // Only stored here. It is used when the Connections row
                                    // arrives, which it has to precede; if it never appears, abC
                                    // stays at -1.0.
                                    case "Aborted_connects":
                                        abC = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Connections":
                                        csPm = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        // Aborted connects as a percentage of all connection
                                        // attempts, rounded to one decimal. For example, 30 of
                                        // 1000 gives 3.0 (OK) and 50 of 1000 gives 5.0 (fails).
                                        // The limit of 4 is fixed and not read from sqlParams.
                                        Double abTotalRatio = Math.Round(((abC / csPm) * 100), 1);

                                        if (abTotalRatio > 4)
                                        {
                                            result.State = ResultState.Failure;
                                            sbStatCons.AppendLine("--Error: Aborted-Connect-Ratio is  " + abTotalRatio +" % ( " + abC + " of " + csPm + " )");
                                            // A failing aborted ratio also clears isConSuccess, so
                                            // the connection section's "sumStat" becomes Failure
                                            // even when the connect time was fine.
                                            conVal.addValue("acrState", ResultState.Failure);
                                            isConSuccess = false;
                                        }
                                        else
                                        {
                                            sbStatCons.AppendLine("--OK: Aborted-Connect-Ratio is  " + abTotalRatio + " % ( aborted: " + abC + " )");
                                            conVal.addValue("acrState", ResultState.OK);
                                        }
                                        conVal.addValue("percAbort", abTotalRatio);
                                        conVal.addValue("conAbort", abC);
                                        conVal.addValue("conTotal", csPm);


                                        result.MeasurementValues.setValue("Aborted Connect Ratio", abTotalRatio);
                                        break;
                                    case "Max_used_connections":
                                        maxUsedCons = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_first":
                                        hdRdFir = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_key":
                                        hdRdKey = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_next":
                                        hdRdNext = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_prev":
                                        hdRdPrev = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_rnd":
                                        hdRndCount = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Handler_read_rnd_next":
                                        // Triggers the full-scan figure, so it relies on the other
                                        // five handler counters having been read earlier in the
                                        // pass; any that were not are still -1.0 and distort the
                                        // sum.
                                        Double hdRndNext = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        Double rdXtime = hdRndNext + hdRndCount;
                                        Double rdYtime = hdRndNext + hdRndCount + hdRdPrev + hdRdNext + hdRdKey + hdRdFir;

                                      
                                        // Share of handler reads that are random or sequential row
                                        // reads. For example, rnd_next 900 and rnd 100 against a
                                        // total of 2000 gives 1000 / 2000 = 50.0. It is reported
                                        // as information with state Job and is not compared with
                                        // any threshold.
                                        Double rdPerc = Math.Round(rdXtime / rdYtime * 100, 1);

                                        tempBuilder.AppendLine("--INFO: Full Table Scans is " + rdPerc.ToString() + "%");


                                        mySqlConState.addValue("fullTableState", ResultState.Job);
                                        mySqlConState.addValue("fullTabScanPerc", rdPerc);

                                        result.MeasurementValues.setValue("Full Table Scans", rdPerc);
                                        break;
                                    case "Uptime":
                                        Double upTimeDays = 0.0;
                                        Double upTimeHours = 0.0;
                                        Double upTimeMinutes = 0.0;

                                        Double mI = 60.0;

                                        Double hI = 60.0 * mI;

                                        Double dI = 24.0 * hI;

                                        // Uptime arrives in seconds and is split into whole days,
                                        // hours and minutes; leftover seconds are dropped. For
                                        // example, 93784 gives 1 day (86400), 2 hours (7384 /
                                        // 3600) and 3 minutes (93784 % 3600 = 184, / 60).
                                        Double upTimeSecs = Double.Parse(varValue);


                                        upTimeDays = Math.Floor(upTimeSecs / dI);
                                        upTimeHours = Math.Floor((upTimeSecs % dI) / hI);
                                        upTimeMinutes = Math.Floor((upTimeSecs % hI) / mI);

                                        sbStatCons.AppendLine(String.Format("--Uptime is {0} days {1} hours and {2} minutes", upTimeDays, upTimeHours, upTimeMinutes));

                                        conVal.addValue("upDays", upTimeDays);
                                        conVal.addValue("upHours", upTimeHours);
                                        conVal.addValue("upMin", upTimeMinutes);
                                        break;
                                    case "Threads_created":
                                        threadsCreated = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                   

                                        //Check for Threads cache
                                        if (sqlParams.ContainsKey("threadCacheHitRate"))
                                        {
                                            // Thresholds are stored as objects and parsed via
                                            // ToString with Double.Parse, which uses the current
                                            // culture, so a value such as "99.5" depends on the
                                            // decimal separator in effect.
                                            Double tCacheVal = Double.Parse(sqlParams["threadCacheHitRate"].ToString());

                                            // A missing or zero Connections count becomes 1 to
                                            // keep the division finite. This overwrites csPm
                                            // itself, which matters only if csPm is read again
                                            // later.
                                            if (csPm <= 0)
                                            {
                                                csPm = 1;
                                            }

                                            // Share of connections served without creating a new
                                            // thread. For example, 50 threads created over 1000
                                            // connections gives 100 - 5.0 = 95.0. It fails only
                                            // when strictly below the threshold, so equality
                                            // passes.
                                            Double tCacheRatio = Math.Round(100 - (threadsCreated / csPm * 100), 1);

                                            if (tCacheRatio < tCacheVal)
                                            {
                                                result.State = ResultState.Failure;
                                                tempBuilder.AppendLine("--Error: Thread-Cache-Hit-Ratio is " + tCacheRatio + " % ( must be over " + tCacheVal + " )");
                                                mySqlConState.addValue("tchrState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: Thread-Cache-Hit-Ratio is " + tCacheRatio + " %");
                                                mySqlConState.addValue("tchrState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("threadCache", tCacheRatio);
                                            result.MeasurementValues.setValue("Thread Cache Hit Ratio", tCacheRatio);
                                        }

                                        break;
                                    case "Threads_connected":
                                        // Kept for the max_connections ratio computed from a later
                                        // query. It is also shown as information with state Job.
                                        threadsConnected = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        sbStatCons.AppendLine("--INFO: Threads connected: " + varValue);
                                        conVal.addValue("threadsCon", varValue);
                                        conVal.addValue("threadConState", ResultState.Job);
                                        break;
                                    case "Qcache_hits":
                                        qCHits = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Qcache_inserts":
                                        // Triggers the query cache check, so Qcache_hits must have
                                        // been read earlier in the pass. If the server reports no
                                        // Qcache rows, this case never runs and no query cache
                                        // result appears.
                                        qCInserts = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        if (sqlParams.ContainsKey("queryCacheHitRate"))
                                        {
                                            //Query-Cache-Hit-Ratio
                                            //     Formula:  qCHits / (qCHits + qCInserts) * 100 = Ratio %
                                            Double qCAll = qCInserts + qCHits;

                                            // When both counters are zero, a note is written and
                                            // the marker "queryCHR" is set to 1. The break then
                                            // leaves the switch, so no ratio, state or measurement
                                            // is recorded.
                                            if (qCInserts == 0 && qCHits == 0)
                                            {
                                                tempBuilder.AppendLine("--Query-Cache-Hit-Ratio: query_cache_limit is not configured or a non standard setting for query_cache_type is used");
                                                mySqlConState.addValue("queryCHR", 1);
                                                break;
                                            }

                                            // Reached only when the sum is negative, for instance
                                            // when Qcache_hits was never read and stayed -1.0
                                            // while inserts is 0. It is forced to 1 so the
                                            // division stays finite.
                                            if (qCAll <= 0)
                                            {
                                                qCAll = 1;
                                            }

                                            // Hits as a share of hits plus inserts. For example,
                                            // 800 hits and 200 inserts gives 800 / 1000 = 80.0.
                                            Double qChRatio = Math.Round((qCHits / qCAll * 100), 1);

                                            Double qcHitRateAstring = Double.Parse(sqlParams["queryCacheHitRate"].ToString());

                                           

                                            if (qChRatio < qcHitRateAstring)
                                            {
                                                result.State = ResultState.Failure;
                                                tempBuilder.AppendLine("--Error: Query-Cache-Hit-Ratio is " + qChRatio + " % ( must be over " + qcHitRateAstring + " )");
                                                mySqlConState.addValue("qchrState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: Query-Cache-Hit-Ratio is " + qChRatio + " %");
                                                mySqlConState.addValue("qchrState", ResultState.OK);
                                            }
                                            mySqlConState.addValue("queryCacheHR", qChRatio);
                                            result.MeasurementValues.setValue("Query Cache Hit Ratio", qChRatio);

                                        }

                                        break;
                                    case "Innodb_buffer_pool_read_requests":
                                        inoDbReadReqs = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Innodb_buffer_pool_reads":
                                        // Triggers the InnoDB check, so the read-request count
                                        // must have come first. A missing or zero request count is
                                        // forced to 1 below.
                                        inoDbReads = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        if (sqlParams.ContainsKey("innoHitRate"))
                                        {
                                            if (inoDbReadReqs <= 0)
                                            {
                                                inoDbReadReqs = 1;
                                            }

                                            //Innodb-Buffer-Hit-Ratio
                                            double inoHitRatioFormat = Double.Parse(sqlParams["innoHitRate"].ToString());
                                            // Share of buffer pool requests served without a disk
                                            // read. For example, 10 reads out of 10000 requests
                                            // gives (1 - 0.001) * 100 = 99.9.
                                            Double inoHitRatio = Math.Round(((1 - (inoDbReads / inoDbReadReqs)) * 100), 1);

                                            

                                            if (inoHitRatio < inoHitRatioFormat)
                                            {
                                                result.State = ResultState.Failure;

                                                tempBuilder.AppendLine("--Error: InnoDB-Buffer-Pool-Ratio is " + inoHitRatio + " % ( must be over " + inoHitRatioFormat + " )");
                                                mySqlConState.addValue("innoBufState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: InnoDB-Buffer-Pool-Ratio is " + inoHitRatio + " %");
                                                mySqlConState.addValue("innoBufState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("innoHitRate", inoHitRatio);
                                            result.MeasurementValues.setValue("InnoDB Buffer Pool Ratio", inoHitRatio);
                                        }

                                        break;
                                    case "Key_read_requests":
                                        // Reuses the InnoDB variables. The Key rows come after the
                                        // Innodb rows in the pass, so they overwrite the values
                                        // the InnoDB check has already used.
                                        inoDbReadReqs = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Key_reads":
                                        inoDbReads = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        if (sqlParams.ContainsKey("isamHitRate"))
                                        {
                                            //key_buffer_size Hit-Ratio
                                            double inoIsamRatioFormat = Double.Parse(sqlParams["isamHitRate"].ToString());
                                            // Same formula as the InnoDB ratio, applied to the
                                            // MyISAM key cache counters. For example, 5 key reads
                                            // out of 1000 requests gives 99.5.
                                            Double inoIsamRatio = Math.Round(((1 - (inoDbReads / inoDbReadReqs)) * 100), 1);

                                            

                                            if (inoIsamRatio < inoIsamRatioFormat)
                                            {
                                                result.State = ResultState.Failure;
                                                tempBuilder.AppendLine("--Error: MyISAM-Key-Buffer-Hit-Ratio is " + inoIsamRatio + " % ( must be over " + inoIsamRatioFormat + " )");
                                                mySqlConState.addValue("myIsamState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: MyISAM-Key-Buffer-Hit-Ratio is " + inoIsamRatio + " %");
                                                mySqlConState.addValue("myIsamState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("isamHitRate", inoIsamRatio);
                                            result.MeasurementValues.setValue("MyISAM Key Buffer Hit Ratio", inoIsamRatio);
                                        }

                                        break;
                                    case "Open_tables":
                                        openTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Opened_tables":
                                        // Triggers the table check, so Open_tables must have been
                                        // read before it, which would otherwise stay -1.0.
                                        opendTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        if (sqlParams.ContainsKey("tableHitRatio"))
                                        {
                                            // The table hit ratio is currently open tables over
                                            // tables ever opened. For example, 400 open against
                                            // 500 opened gives 80.0, and a value below the
                                            // threshold fails.
                                            double tableHitRatioFromDb = Double.Parse(sqlParams["tableHitRatio"].ToString());

                                            //Table-Hit-Ratio
                                            Double tabelHitRatio = Math.Round(((openTables / opendTables) * 100), 1);

                                           

                                            if (tabelHitRatio < tableHitRatioFromDb)
                                            {
                                                result.State = ResultState.Failure;

                                                tempBuilder.AppendLine("--Error: Table-Hit-Ratio is " + tabelHitRatio + " % ( must be over " + tableHitRatioFromDb + " )");
                                                mySqlConState.addValue("tableHitState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: Table-Hit-Ratio is " + tabelHitRatio + " %");
                                                mySqlConState.addValue("tableHitState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("tableHitRatio", tabelHitRatio);
                                            result.MeasurementValues.setValue("Table Hit Ratio", tabelHitRatio);
                                        }

                                        
                                        break;
                                    case "Created_tmp_disk_tables":
                                        tempDiskTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                        break;
                                    case "Created_tmp_tables":
                                        // Triggers the temp table check, so
                                        // Created_tmp_disk_tables must already have been read.
                                        tempTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        //Temp-Table-Usage
                                        if (sqlParams.ContainsKey("tempTableUsage"))
                                        {
                                            double tReadValF = Double.Parse(sqlParams["tempTableUsage"].ToString());
                                            // Share of temporary tables that went to disk. For
                                            // example, 30 on disk out of 300 created gives 10.0.
                                            // Unlike the hit ratios, this check fails when the
                                            // value is strictly above the threshold.
                                            Double tabelTempUsage = Math.Round((tempDiskTables / tempTables) * 100, 1);

                                      

                                            if (tabelTempUsage > tReadValF)
                                            {
                                                result.State = ResultState.Failure;
                                                tempBuilder.AppendLine("--Error: Temp-Table-Usage is " + tabelTempUsage + " % ( must be under " + tReadValF + " )");
                                                mySqlConState.addValue("tempState", ResultState.Failure);
                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: Temp-Table-Usage is " + tabelTempUsage + " %");
                                                mySqlConState.addValue("tempState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("tempTable", tabelTempUsage);
                                            result.MeasurementValues.setValue("Temp Table Usage", tabelTempUsage);
                                        }

                                        break;
                                    case "Open_files":
                                        // Only stored; it becomes the numerator of the open-files
                                        // ratio once open_files_limit is read by the next query.
                                        openFilesRows = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        break;
                                    default:
                                        break;
                                }
                            }

                            // The connection section is written only after the whole status pass,
                            // because its lines are gathered in sbStatCons while the rows are
                            // read.
                            messageBuilder.AppendLine("");
                            messageBuilder.AppendLine("MySQL Connection State");
                            messageBuilder.AppendLine("------------------------------------");
                            messageBuilder.AppendLine(sbStatCons.ToString());

                            // Combines the connect-time result and the aborted-connect result;
                            // neither uptime nor threads connected affects it.
                            if (isConSuccess)
                            {
                                conVal.addValue("sumStat", ResultState.OK);
                            }
                            else
                            {
                                conVal.addValue("sumStat", ResultState.Failure);
                            }

                            result.addValue("mySQLConState", conVal);

                            // The reader is closed before sendSqlCommand is called again, so the
                            // earlier result set is not left open when the variable is reassigned.
                            reader.Close();

                            //Testing open_files_limit
                            reader = dbMan.sendSqlCommand("SHOW VARIABLES LIKE 'open_files_limit'");

                            while (reader.Read())
                            {
                                string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                                string varValue = reader.GetString(reader.GetOrdinal("Value"));

                                switch (varName)
                                {
                                    case "open_files_limit":
                                        // The status value read earlier serves as the numerator.
                                        // For example, 500 open files against a limit of 5000
                                        // gives 10.0. This check fails when the value is strictly
                                        // above the threshold.
                                        Double oFilesLim = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        if (sqlParams.ContainsKey("openFilesUsage"))
                                        {
                                            double fRVal = Double.Parse(sqlParams["openFilesUsage"].ToString());
                                            Double oFilesRatio = Math.Round(((openFilesRows / oFilesLim) * 100), 1);

                                      

                                            if (oFilesRatio > fRVal)
                                            {
                                                result.State = ResultState.Failure;
                                                tempBuilder.AppendLine("--Error: Open-File-Ratio is " + oFilesRatio + " % ( must be " + fRVal + " or less )");
                                                mySqlConState.addValue("openFileState", ResultState.Failure);

                                                sumCheck = false;
                                            }
                                            else
                                            {
                                                tempBuilder.AppendLine("--OK: Open-File-Ratio is " + oFilesRatio + " %");
                                                mySqlConState.addValue("openFileState", ResultState.OK);
                                            }

                                            mySqlConState.addValue("openFileRt", oFilesRatio);
                                            result.MeasurementValues.setValue("Open File Ratio", oFilesRatio);
                                        }
                                        break;
                                    default:
                                        break;

                                }
                            }

                            reader.Close();

                            //Testing Connection Limit
                            reader = dbMan.sendSqlCommand("SHOW GLOBAL VARIABLES LIKE 'max_connections'");

                            // The connection-limit check uses threadsConnected from the status
                            // pass, so it has to follow that pass.
                            while (reader.Read())
                            {
                                string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                                string varValue = reader.GetString(reader.GetOrdinal("Value"));

                                switch (varName)
                                {
                                    case "max_connections":
                                        conLimit = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                        // Current connections as a share of max_connections. For
                                        // example, 95 of 100 gives 95.0, which is over the fixed
                                        // limit of 90 and fails.
                                        Double conCheck = Math.Round(((threadsConnected / conLimit) * 100), 1);

                                        if (conCheck > 90)
                                        {
                                            result.State = ResultState.Failure;
                                            // The failure text prints Max_used_connections as the
                                            // count, while the percentage itself comes from
                                            // Threads_connected; the OK text prints
                                            // Threads_connected.
                                            tempBuilder.AppendLine("--Error: Connection-Limit is " + conCheck + " % ( over 90%, soon your limit is reached! " + maxUsedCons + " of " + conLimit + "  )");
                                            mySqlConState.addValue("conLimitState", ResultState.Failure);

                                            sumCheck = false;
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("--OK: Connection-Limit is " + conCheck + " % ( " + threadsConnected + " of " + conLimit + " )");
                                            mySqlConState.addValue("conLimitState", ResultState.OK);
                                        }
                                        mySqlConState.addValue("connLimit", conCheck);
                                        result.MeasurementValues.setValue("Connection Limit", conCheck);
                                        break;
                                    default:
                                        break;
                                }

                                // The summary and the "sqlPerfVal" entry are added inside this
                                // loop. If the query returns no row, the performance container is
                                // never attached to the result, although its measurements are
                                // still set.
                                if (sumCheck)
                                {
                                    mySqlConState.addValue("sumStat", ResultState.OK);
                                }
                                else
                                {
                                    mySqlConState.addValue("sumStat", ResultState.Failure);
                                }

                                result.addValue("sqlPerfVal", mySqlConState);
                            }

                            // The performance text goes into the message only after every query
                            // succeeded. When the catch runs, lines already in tempBuilder are
                            // dropped.
                            reader.Close();


                            messageBuilder.AppendLine("");
                            messageBuilder.AppendLine("Performance");
                            messageBuilder.AppendLine("------------------------------------");
                            messageBuilder.AppendLine(tempBuilder.ToString());
                        }
                        catch (Exception e)
                        {
                            // Catches query, column-lookup and parse failures alike, for example a
                            // FormatException from Double.Parse on a non-numeric Value. Entries
                            // added before the failure stay on the result.
                            log4.Error("MySqlHealth,funcs,status global", e);

                            messageBuilder.AppendLine("No performance check was possible");
                            result.addValue("noPerfChkErr", new ResultValue(ResultState.Failure));

                            result.State = ResultState.Failure;
                        }

                        try
                        {
                            // Disconnect errors are swallowed so they cannot change a result that
                            // is already complete; the disconnect is reached only through this
                            // connected branch.
                            if (dbMan.IsConnected)
                            {
                                dbMan.dbDisconnect();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                    else
                    {
                        // Covers a dbConnect that returned without throwing but left the manager
                        // unconnected.
                        result.State = ResultState.Failure;
                        result.addValue("noConn", new ResultValue(ResultState.Failure));

                        messageBuilder.AppendLine("No connection to the database was possible");
                    }
                }
                catch (Exception e)
                {
                    // Catches anything not handled by the inner blocks, such as a failure while
                    // enumerating services, and records it as "unknownErr".
                    log4.Error("MySQL Health, funcs, unknown error", e);

                    messageBuilder.AppendLine("An unknown error occured during the execution of our MySQL Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Failure));

                    result.State = ResultState.Failure;
                }

                
            }

            // The message is always assigned, including after a connection failure, so callers
            // always get at least the summary header.
            result.Message = messageBuilder.ToString();

            return result;
        }

        /// <summary>
        /// Performs the same checks as getMySqlHealthV2 but records them only as text lines,
        /// MValues measurements and the IsError flag. Once set, IsError is never cleared, and
        /// nothing per check is recorded beyond text and numbers. Any exception not caught by the
        /// inner blocks, including connection errors, ends in the outer catch, which writes the
        /// exception's own message.
        /// </summary>
        public AgentResult getMySqlHealth(string host, string username, string password, string dbName, int port, Hashtable sqlParams)
        {
            AgentResult result = new AgentResult();
            DatabaseManager dbMan = null;

            try
            {
                //String for monitoring 
                result.MValues = new MeasurementValues(MeasurementUnit.count);

                // The connection arguments are passed in the same order as in getMySqlHealthV2,
                // which differs from this method's parameter order.
                dbMan = new DatabaseManager(new MySQL(dbName, host, port, username, password));

                result.Message.AppendLine("MySQL Health Summary");
                result.Message.AppendLine("------------------------------------");

                // The timer starts after the manager is built and the header is written, so the
                // measured time covers only dbConnect.
                DateTime connectTimer = DateTime.Now;


                // Unlike getMySqlHealthV2, this uses dbConnect's return value directly. A false
                // return goes to the "No connection" branch, while an exception goes to the outer
                // catch.
                if (dbMan.dbConnect())
                {
                    TimeSpan dtDiff = DateTime.Now - connectTimer;
                    // Rounded to two decimals and compared with a fixed 4-second limit, as in
                    // getMySqlHealthV2.
                    Double connectTime = Math.Round(dtDiff.TotalSeconds, 2);


                    //Trigger a warning if connection takes longer than 4 seconds
                    if (connectTime > 4)
                    {
                        result.IsError = true;

                        result.Message.AppendLine("BAD: Connect-time is " + connectTime + " seconds");
                    }
                    else
                    {
                        result.Message.AppendLine("OK: Connect-time is " + connectTime + " seconds");
                    }


                    //Service state check
                    bool stateIsNotOk = false;

                    int serviceCount = 0;

                    // Lists services on the local machine regardless of host, and matches names
                    // case-insensitively. Only automatic services that are not running produce a
                    // message; nothing per service is stored.
                    foreach (ServiceController sc in ServiceController.GetServices())
                    {
                        if (sc.ServiceName.ToLower().Contains("mysql"))
                        {
                            ServiceControllerEx scE = new ServiceControllerEx(sc.ServiceName);

                            serviceCount++;
                            if (scE.isAutomatic())
                            {
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    result.Message.AppendLine("Service " + sc.DisplayName + " has a bad state: " + sc.Status.ToString());
                                    stateIsNotOk = true;
                                }
                            }
                        }

                        sc.Close();
                    }

                    if (serviceCount > 0)
                    {
                        if (!stateIsNotOk)
                        {
                            result.Message.AppendLine("Service-Check: All running");
                        }
                        else
                        {
                            result.IsError = true;
                        }
                    }
                    else
                    {
                        result.Message.AppendLine("Service-Check: skipped");
                    }


                    //Create object
                    DbDataReader reader = null;

                    try
                    {
                        //Send Sql-Query
                        reader = dbMan.sendSqlCommand("SHOW GLOBAL STATUS");

                        //Init values
                        double abC = -1.0,
                                csPm = -1.0,
                                qCHits = -1.0,
                                qCInserts = -1.0,
                                inoDbReads = -1.0,
                                inoDbReadReqs = -1.0,
                                threadsCreated = -1.0,
                                threadsConnected = -1.0,
                                openTables = -1.0,
                                opendTables = -1.0,
                                tempTables = -1.0,
                                tempDiskTables = -1.0,
                                maxUsedCons = -1.0,
                                conLimit = -1.0,
                                openFilesRows = -1.0,
                                hdRndCount = -1.0,
                                hdRdFir = -1.0,
                                hdRdNext = -1.0,
                                hdRdKey = -1.0,
                                hdRdPrev = -1.0;

                        // The Performance lines are gathered here, while the uptime and
                        // threads-connected lines go straight into result.Message, so they appear
                        // above the Performance header.
                        StringBuilder tempBuilder = new StringBuilder();

                        //Read entries
                        while (reader.Read())
                        {
                            string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                            string varValue = reader.GetString(reader.GetOrdinal("Value"));

                            switch (varName)
                            {
                                case "Aborted_connects":
                                    abC = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Connections":
                                    csPm = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    // Same aborted ratio as in getMySqlHealthV2, relying on
                                    // Aborted_connects having been read first. For example, 20 of
                                    // 1000 gives 2.0, which is under the fixed limit of 4.
                                    Double abTotalRatio = Math.Round(((abC / csPm) * 100), 1);

                                    if (abTotalRatio > 4)
                                    {
                                        result.IsError = true;

                                        tempBuilder.AppendLine("BAD: Aborted-Connect-Ratio is  " + abTotalRatio + " % ( " + abC + " of " + csPm + " )");

                                    }
                                    else
                                    {
                                        tempBuilder.AppendLine("OK: Aborted-Connect-Ratio is  " + abTotalRatio + " % ( aborted: " + abC + " )");
                                    }

                                    result.MValues.setValue("Aborted Connect Ratio", abTotalRatio);
                                    break;
                                case "Max_used_connections":
                                    maxUsedCons = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_first":
                                    hdRdFir = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_key":
                                    hdRdKey = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_next":
                                    hdRdNext = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_prev":
                                    hdRdPrev = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_rnd":
                                    hdRndCount = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Handler_read_rnd_next":
                                    Double hdRndNext = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    Double rdXtime = hdRndNext + hdRndCount;
                                    Double rdYtime = hdRndNext + hdRndCount + hdRdPrev + hdRdNext + hdRdKey + hdRdFir;
                                    // Random plus sequential row reads over all six handler
                                    // counters, reported without a threshold. For example, 300 of
                                    // 1200 gives 25.0.
                                    Double rdPerc = Math.Round((rdXtime / rdYtime) * 100, 1);

                                    tempBuilder.AppendLine("--INFO: Full Table Scans is " + rdPerc.ToString() + "%");

                                    result.MValues.setValue("Full Table Scans", rdPerc);
                                    break;
                                case "Uptime":
                                    Double upTimeDays = 0.0;
                                    Double upTimeHours = 0.0;
                                    Double upTimeMinutes = 0.0;

                                    Double mI = 60.0;

                                    Double hI = 60.0 * mI;

                                    Double dI = 24.0 * hI;

                                    Double upTimeSecs = Double.Parse(varValue);


                                    upTimeDays = Math.Floor((upTimeSecs / dI));
                                    upTimeHours = Math.Floor((upTimeSecs % dI) / hI);
                                    upTimeMinutes = Math.Floor((upTimeSecs % hI) / mI);

                                    // Written directly to the message, not to tempBuilder. 3700
                                    // seconds, for example, reads as 0 days 1 hours and 1 minutes.
                                    result.Message.AppendLine(String.Format("Uptime is {0} days {1} hours and {2} minutes", upTimeDays, upTimeHours, upTimeMinutes));
                                    break;
                                case "Threads_created":
                                    threadsCreated = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    //Threads-Cache-Hit-Ratio
                                    //(100 – (Threads_created/Threads_connections)*100 = Ratio %

                                    //Check for Threads cache
                                    if (sqlParams.ContainsKey("threadCacheHitRate"))
                                    {
                                        Double tCacheVal = Double.Parse(sqlParams["threadCacheHitRate"].ToString());

                                        if (csPm <= 0)
                                        {
                                            csPm = 1;
                                        }

                                        // csPm has just been forced to at least 1. For example, 10
                                        // threads created over 200 connections gives 100 - 5.0 =
                                        // 95.0.
                                        Double tCacheRatio = Math.Round((100 - ((threadsCreated / csPm) * 100)), 1);

                                        if (tCacheRatio < tCacheVal)
                                        {
                                            result.IsError = true;
                                            tempBuilder.AppendLine("BAD: Thread-Cache-Hit-Ratio is " + tCacheRatio + " % ( must be over " + tCacheVal + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: Thread-Cache-Hit-Ratio is " + tCacheRatio + " %");
                                        }

                                        result.MValues.setValue("Thread Cache Hit Ratio", tCacheRatio);
                                    }

                                    break;
                                case "Threads_connected":
                                    threadsConnected = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    result.Message.AppendLine("Threads connected: " + varValue);
                                    break;
                                case "Qcache_hits":
                                    qCHits = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Qcache_inserts":
                                    qCInserts = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    if (sqlParams.ContainsKey("queryCacheHitRate"))
                                    {
                                        //Query-Cache-Hit-Ratio
                                        //     Formula:  qCHits / (qCHits + qCInserts) * 100 = Ratio %
                                        Double qCAll = qCInserts + qCHits;

                                        if (qCInserts == 0 && qCHits == 0)
                                        {
                                            tempBuilder.AppendLine("Query-Cache-Hit-Ratio: query_cache_limit is not configured or a non standard setting for query_cache_type is used");
                                            // Leaves the switch with only the explanatory line; no
                                            // ratio or measurement is recorded for an unused query
                                            // cache.
                                            break;
                                        }

                                        if (qCAll <= 0)
                                        {
                                            qCAll = 1;
                                        }

                                        Double qChRatio = Math.Round(((qCHits / qCAll) * 100), 1);

                                        Double qcHitRateAstring = Double.Parse(sqlParams["queryCacheHitRate"].ToString());

                                        if (qChRatio < qcHitRateAstring)
                                        {
                                            result.IsError = true;
                                            tempBuilder.AppendLine("BAD: Query-Cache-Hit-Ratio is " + qChRatio + " % ( must be over " + qcHitRateAstring + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: Query-Cache-Hit-Ratio is " + qChRatio + " %");
                                        }

                                        result.MValues.setValue("Query Cache Hit Ratio", qChRatio);
                                    }

                                    break;
                                case "Innodb_buffer_pool_read_requests":
                                    inoDbReadReqs = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Innodb_buffer_pool_reads":
                                    inoDbReads = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    if (sqlParams.ContainsKey("innoHitRate"))
                                    {
                                        // A missing or zero request count becomes 1 so that the
                                        // InnoDB ratio stays finite.
                                        if (inoDbReadReqs <= 0)
                                        {
                                            inoDbReadReqs = 1;
                                        }

                                        //Innodb-Buffer-Hit-Ratio
                                        double inoHitRatioFormat = Double.Parse(sqlParams["innoHitRate"].ToString());
                                        Double inoHitRatio = Math.Round(((1 - (inoDbReads / inoDbReadReqs)) * 100), 1);

                                        if (inoHitRatio < inoHitRatioFormat)
                                        {
                                            result.IsError = true;

                                            tempBuilder.AppendLine("BAD: InnoDB-Buffer-Pool-Ratio is " + inoHitRatio + " % ( must be over " + inoHitRatioFormat + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: InnoDB-Buffer-Pool-Ratio is " + inoHitRatio + " %");
                                        }

                                        result.MValues.setValue("InnoDB Buffer Pool Ratio", inoHitRatio);
                                    }

                                    break;
                                case "Key_read_requests":
                                    // Overwrites the InnoDB request count, which is no longer
                                    // needed because the InnoDB check ran on an earlier row.
                                    inoDbReadReqs = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Key_reads":
                                    inoDbReads = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    if (sqlParams.ContainsKey("isamHitRate"))
                                    {
                                        //key_buffer_size Hit-Ratio
                                        double inoIsamRatioFormat = Double.Parse(sqlParams["isamHitRate"].ToString());
                                        // For example, 2 key reads out of 400 requests gives (1 -
                                        // 0.005) * 100 = 99.5.
                                        Double inoIsamRatio = Math.Round(((1 - (inoDbReads / inoDbReadReqs)) * 100), 1);

                                        if (inoIsamRatio < inoIsamRatioFormat)
                                        {
                                            result.IsError = true;
                                            tempBuilder.AppendLine("BAD: MyISAM-Key-Buffer-Hit-Ratio is " + inoIsamRatio + " % ( must be over " + inoIsamRatioFormat + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: MyISAM-Key-Buffer-Hit-Ratio is " + inoIsamRatio + " %");
                                        }

                                        result.MValues.setValue("MyISAM Key Buffer Hit Ratio", inoIsamRatio);
                                    }

                                    break;
                                case "Open_tables":
                                    openTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Opened_tables":
                                    opendTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    if (sqlParams.ContainsKey("tableHitRatio"))
                                    {
                                        double tableHitRatioFromDb = Double.Parse(sqlParams["tableHitRatio"].ToString());

                                        //Table-Hit-Ratio
                                        Double tabelHitRatio = Math.Round(((openTables / opendTables) * 100), 1);

                                        if (tabelHitRatio < tableHitRatioFromDb)
                                        {
                                            result.IsError = true;

                                            tempBuilder.AppendLine("BAD: Table-Hit-Ratio is " + tabelHitRatio + " % ( must be over " + tableHitRatioFromDb + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: Table-Hit-Ratio is " + tabelHitRatio + " %");
                                        }

                                        result.MValues.setValue("Table Hit Ratio", tabelHitRatio);
                                    }

                                    break;
                                case "Created_tmp_disk_tables":
                                    tempDiskTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));
                                    break;
                                case "Created_tmp_tables":
                                    tempTables = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    //Temp-Table-Usage
                                    if (sqlParams.ContainsKey("tempTableUsage"))
                                    {
                                        double tReadVal = Double.Parse(sqlParams["tempTableUsage"].ToString());
                                        // Fails when above the threshold. For example, 5 disk
                                        // tables out of 50 gives 10.0.
                                        Double tabelTempUsage = Math.Round((tempDiskTables / tempTables) * 100, 1);

                                        if (tabelTempUsage > tReadVal)
                                        {
                                            result.IsError = true;
                                            tempBuilder.AppendLine("BAD: Temp-Table-Usage is " + tabelTempUsage + " % ( must be under " + tReadVal + " )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: Temp-Table-Usage is " + tabelTempUsage + " %");
                                        }

                                        result.MValues.setValue("Temp Table Usage", tabelTempUsage);
                                    }

                                    break;
                                case "Open_files":
                                    openFilesRows = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    break;
                                default:
                                    break;
                            }
                        }

                        // Closed before the next command so that the previous result set is not
                        // left open when the variable is reused.
                        reader.Close();

                        //Testing open_files_limit
                        reader = dbMan.sendSqlCommand("SHOW VARIABLES LIKE 'open_files_limit'");

                        while (reader.Read())
                        {
                            string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                            string varValue = reader.GetString(reader.GetOrdinal("Value"));

                            switch (varName)
                            {
                                case "open_files_limit":
                                    Double oFilesLim = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    if (sqlParams.ContainsKey("openFilesUsage"))
                                    {
                                        Double oFilesRatio = Math.Round(((openFilesRows / oFilesLim) * 100), 1);

                                        // The threshold string is parsed again for the failure
                                        // message; both parses read the same Hashtable entry.
                                        if (oFilesRatio > Double.Parse(sqlParams["openFilesUsage"].ToString()))
                                        {
                                            result.IsError = true;
                                            tempBuilder.AppendLine("BAD: Open-File-Ratio is " + oFilesRatio + " % ( must be " + Double.Parse(sqlParams["openFilesUsage"].ToString()) + " or less )");
                                        }
                                        else
                                        {
                                            tempBuilder.AppendLine("OK: Open-File-Ratio is " + oFilesRatio + " %");
                                        }

                                        result.MValues.setValue("Open File Ratio", oFilesRatio);
                                    }
                                    break;
                                default:
                                    break;

                            }
                        }

                        reader.Close();

                        //Testing Connection Limit
                        reader = dbMan.sendSqlCommand("SHOW GLOBAL VARIABLES LIKE 'max_connections'");

                        while (reader.Read())
                        {
                            string varName = reader.GetString(reader.GetOrdinal("Variable_name"));
                            string varValue = reader.GetString(reader.GetOrdinal("Value"));

                            switch (varName)
                            {
                                case "max_connections":
                                    conLimit = Double.Parse(reader.GetString(reader.GetOrdinal("Value")));

                                    // Uses the Threads_connected value from the status pass. If
                                    // that row never arrived, it is -1.0 and the percentage is
                                    // negative, so it passes.
                                    Double conCheck = Math.Round(((threadsConnected / conLimit) * 100), 1);

                                    if (conCheck > 90)
                                    {
                                        result.IsError = true;
                                        // The count shown is Max_used_connections even though the
                                        // percentage comes from Threads_connected.
                                        tempBuilder.AppendLine("BAD: Connection-Limit is " + conCheck + " % ( over 90%, soon your limit is reached! " + maxUsedCons + " of " + conLimit + "  )");
                                    }
                                    else
                                    {
                                        tempBuilder.AppendLine("OK: Connection-Limit is " + conCheck + " % ( " + threadsConnected + " of " + conLimit + " )");
                                    }

                                    result.MValues.setValue("Connection Limit", conCheck);
                                    break;
                                default:
                                    break;
                            }
                        }

                        reader.Close();

                        // The performance block is appended only after all three queries
                        // succeeded; on an exception the collected lines are discarded and a
                        // single notice is written instead.
                        result.Message.AppendLine("");
                        result.Message.AppendLine("Performance");
                        result.Message.AppendLine("------------------------------------");
                        result.Message.AppendLine(tempBuilder.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("MySqlHealth,funcs,status global", e);

                        // Any exception during the queries or parsing sets the flag, and the
                        // checks that follow the failing row do not run.
                        result.IsError = true;
                        
                        result.Message.AppendLine("No performance check was possible");
                    }

                    try
                    {
                        // Disconnect failures are ignored, so they never change IsError or the
                        // message.
                        if (dbMan.IsConnected)
                        {
                            dbMan.dbDisconnect();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    // dbConnect returned false without throwing.
                    result.IsError = true;

                    result.Message.AppendLine("No connection to the database was possible");
                }
            }
            catch (Exception e)
            {
                log4.Error("MySqlHealth,funcs,main", e);

                result.IsError = true;

                // Unlike getMySqlHealthV2, the exception's message text is put into the report, so
                // connection errors such as wrong credentials show up here verbatim.
                result.Message.AppendLine("No performance check was possible, Reason: " + e.Message.ToString());
            }

            // The same AgentResult is returned on every path, with IsError true if any check or
            // step failed.
            return result;
        }
    }
}
