/*
 * Runs one pass of PostgreSQL health checks against a server and records every finding in a Result
 * that the caller passes in. getPostgreSQLHealth first parses the two size limits, then connects
 * and times the connection. Only while the result state is still OK, it checks over one
 * connection, in this order: version, per-database connection counts, database sizes, WAL segment
 * count, relation sizes and long-running transactions. It then drops that connection and tries a
 * second one to a database named pgbouncer to read pool statistics. Each check adds ResultValue
 * entries and report lines, any breach sets the overall state to UNKNOWN, and the report text
 * becomes the Result message before returning.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.PostgreSQLHealthAgent
{
    /// <summary>
    /// Holds no instance state besides the static logger; each call builds its own connections, so
    /// one instance can serve repeated runs.
    /// </summary>
    class PostgreSQLFuncs
    {

        //=====================================================
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PostgreSQLHealthAgent));
        //=====================================================

        private const string BACKEND_MAX_CONS = @"SELECT setting FROM pg_settings WHERE name = 'max_connections'";
        /// <summary>
        /// The LEFT JOIN keeps databases with no sessions, and COUNT(datid) counts only matched
        /// activity rows, so such a database reports 0; the unnamed count column comes back as
        /// count, which the loop reads.
        /// </summary>
        private const string BACKEND_CURR_CONS = @"SELECT COUNT(datid),  d.datname FROM pg_database d LEFT JOIN pg_stat_activity s ON (s.datid = d.oid) GROUP BY d.datname ORDER BY d.datname";
        private const string DATABASE_SIZE = @"SELECT pg_database_size(d.oid) AS dbSize, pg_size_pretty(pg_database_size(d.oid)) as dbSizePretty, datname, usename FROM pg_database d JOIN pg_user u ON (u.usesysid=d.datdba)";
        /// <summary>
        /// Counts directory entries whose names are exactly 24 uppercase hex characters; this
        /// variant lists pg_xlog and the next one pg_wal, chosen by server version at the WAL step.
        /// </summary>
        private const string WAL_SIZE = @"SELECT count(*) as counts FROM pg_ls_dir('pg_xlog') WHERE pg_ls_dir ~ E'^[0-9A-F]{24}$'";
        private const string WAL_SIZE_V10 = @"SELECT count(*) as counts FROM pg_ls_dir('pg_wal') WHERE pg_ls_dir ~ E'^[0-9A-F]{24}$'";
        private const string RELATION_SIZE = @"SELECT pg_relation_size(c.oid) as relSize, pg_size_pretty(pg_relation_size(c.oid)) as relSizePretty, relkind, relname, nspname FROM pg_class c, pg_namespace n WHERE (relkind = 'relation_size') AND n.oid = c.relnamespace";
        /// <summary>
        /// Only sessions with an open transaction are returned; seconds is the rounded age of that
        /// transaction, 0 when it cannot be computed, and is the only column compared against the
        /// limit.
        /// </summary>
        private const string TXN_TIME = @"SELECT datname, datid,  pid, usename, client_addr,  query, '' AS state,CASE WHEN client_port < 0 THEN 0 ELSE client_port END AS client_port, COALESCE(ROUND(EXTRACT(epoch FROM now()- xact_start)),0) AS seconds FROM pg_stat_activity WHERE (xact_start IS NOT NULL) ORDER BY xact_start, query_start, pid DESC";
        /// <summary>
        /// SHOW POOLS is sent only over the second connection, the one to the pgbouncer database.
        /// </summary>
        private const string PGB_POOLS = @"SHOW POOLS";
        /// <summary>
        /// SHOW SERVER_VERSION yields one row with a server_version column that is parsed into a
        /// Version for choosing the WAL query; version() gives the full text, used only for
        /// logging.
        /// </summary>
        private const string GET_VERSION = @"SHOW SERVER_VERSION";
        private const string GET_LONGVERSION = @"SELECT version()";
        /// <summary>
        /// Checks the Postgre SQL DB OnPrem or On-Premise
        /// </summary>
        /// <param name="dbserver"></param>
        /// <param name="database"></param>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        /// <param name="useWinAuth"></param>
        /// <param name="port"></param>
        /// <param name="maxSvActive"></param>
        /// <param name="maxSvIdle"></param>
        /// <param name="maxSvUsed"></param>
        /// <param name="maxDbSizeRAW"></param>
        /// <param name="maxWalFiles"></param>
        /// <param name="maxRelSizeRAW"></param>
        /// <param name="maxTransLength"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getPostgreSQLHealth(string dbserver, string database, string user, string pass, bool useWinAuth, int port, int maxSvActive, int maxSvIdle, int maxSvUsed, string maxDbSizeRAW, int maxWalFiles, string maxRelSizeRAW, int maxTransLength, Result result)
        {
            // Collects the human-readable report; it is assigned to result.Message at the end on
            // every path, including failures.
            StringBuilder debug = new StringBuilder();
            debug.AppendLine("PostgreSQL Health");
            debug.AppendLine("-----------------------------------------------------");
            DatabaseManager dbm = null;
            GenericUnit maxDbSize = null;
            GenericUnit maxRelSize = null;
            // Size limits arrive as text such as the agent defaults 5|GB and 100|MB; if either
            // fails to parse, the state becomes UNKNOWN here and the OK gate below skips every
            // query after connecting.
            try
            {
                maxDbSize = new GenericUnit(maxDbSizeRAW);
                maxRelSize = new GenericUnit(maxRelSizeRAW);
            }
            catch (Exception e)
            {
                log4.Error("PostgreSQL init funcs", e);
                debug.AppendLine("Could not initalise PostgreSQL check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
                result.State = ResultState.UNKNOWN;
            }
            try
            {
                // dbm is reassigned later for pgbouncer, and the finally block disconnects
                // whichever manager is current at that point.
                dbm = new DatabaseManager(new PostgreSql(database, dbserver, port, user, pass, useWinAuth));
                // Taken before dbConnect, so the time measured below includes opening the
                // connection.
                DateTime refDate = DateTime.Now;
                try
                {
                    // A false return and a thrown exception both record conErr and set UNKNOWN,
                    // which keeps the OK gate below from running any query.
                    if (!dbm.dbConnect())                   
                    {
                        result.State = ResultState.UNKNOWN;
                        result.addValue("conErr", new ResultValue(ResultState.UNKNOWN));
                        debug.AppendLine("--ERROR: Connection was not possible. Please check all your settings!");
                    }
                }
                catch (Exception e)
                {
                    result.State = ResultState.UNKNOWN;
                    new ResultValue(ResultState.UNKNOWN).addValue("msg", e.Message);
                    result.addValue("conErr", new ResultValue(ResultState.UNKNOWN));
                    debug.AppendLine("--ERROR: Connection was not possible. Please check all your settings!");
                    debug.AppendLine("------MSG: " + e.Message);
                }
                // All query-based checks run only when no earlier step moved the state off OK, for
                // example a failed size parse or a failed connect.
                if (result.State == ResultState.OK)
                {
                    TimeSpan diff = DateTime.Now - refDate;
                    double seconds = Math.Round(diff.TotalSeconds, 2);
                    ResultValue conInfo = null;
                    // The time is rounded to two decimals before comparing: 4.004 s becomes 4.0
                    // and passes, 4.26 s marks the connection UNKNOWN. The later checks still run
                    // either way, because this block has already been entered.
                    if (seconds > 4)
                    {
                        result.State = ResultState.UNKNOWN;
                        debug.AppendLine("--ERROR: Connect-time is " + seconds.ToString() + " seconds");
                        conInfo = new ResultValue(ResultState.UNKNOWN);
                    }
                    else
                    {
                        debug.AppendLine("--OK: Connect-time is " + seconds.ToString() + " seconds");
                        conInfo = new ResultValue(ResultState.OK);
                    }
                    conInfo.addValue("sec", seconds);
                    result.addValue("conInfo", conInfo);
                    //-----------------------------------------
                    //
                    //  Version info
                    //
                    //-----------------------------------------
                    Version serverVersion = null;
                    // sVersion keeps the last row's text, and serverVersion stays null if no row
                    // parses.
                    string sVersion = string.Empty;
                    string longVersion = "unknown";

                    try
                    {
                        var versionTable = dbm.sendSqlCommandV2(GET_VERSION, false);
                        foreach (DataRow row in versionTable.Rows)
                        {
                            sVersion = row["server_version"].ToString();
                            log4.Debug("Version (before cleanup): " + sVersion);
                            try
                            {
                                // A value like 9.6.3 (build info) is cut at the first space to
                                // 9.6.3. Without brackets the whole text goes to Version.Parse,
                                // which needs two to four dotted numbers, so a bare 10 or 13beta1
                                // throws and is only logged.
                                if (sVersion.ToString().Contains("(") && sVersion.ToString().Contains(")"))
                                {
                                    // If the version string contains any brackets, we have a long string to trim down
                                    log4.Debug("Brackets found, cleaning up");
                                    serverVersion = new Version(sVersion.ToString().Split(' ')[0]);
                                    log4.Debug("Cleaned short version: " + serverVersion.ToString());
                                }
                                else
                                {
                                    serverVersion = Version.Parse(sVersion);
                                }

                            }
                            catch (Exception e)
                            {
                                log4.Debug("Could not parse version ", e);
                            }
                        }                      
                        // If nothing parsed, serverVersion is null and this line throws, so the
                        // long version and versionInfo are skipped and the catch below only logs
                        // the error.
                        log4.Debug("Version: " + serverVersion.ToString());

                        // Get long version information
                        var versionTab = dbm.sendSqlCommandV2(GET_LONGVERSION, false);
                        foreach(DataRow vrow in versionTab.Rows)
                        {
                            longVersion = vrow["version"].ToString();
                        }
                        log4.Debug("Version (Detailed): " + longVersion.ToString());

                        debug.AppendLine("");
                        debug.AppendLine("PostgreSQL Version");
                        debug.AppendLine("----------------------------------");
                        debug.AppendLine("--Server version " + serverVersion);

                        // Write infos
                        var vInfo = new ResultValue(ResultState.WARNING);
                        // versionInfo always carries WARNING as its own state; it reports the
                        // version text but leaves result.State unchanged.
                        vInfo.addValue("version", serverVersion.ToString());

                        result.addValue("versionInfo", vInfo);
                    }
                    catch (Exception e)
                    {
                        log4.Error("Could not determine postgres version - using 8 for internal use, not showing!", e);
                    }

                    // Stays -1 if the WAL query returns no rows, which then passes any limit of -1
                    // or more.
                    int currentWalFiles = -1;

                    //-----------------------------------------
                    //
                    //  BackEnd Section
                    //
                    //-----------------------------------------
                    int maxCons = -1;
                    debug.AppendLine();
                    debug.AppendLine("Back-End Overview");
                    debug.AppendLine("--------------------------------------");
                    // Read max cons
                    var table = dbm.sendSqlCommandV2(BACKEND_MAX_CONS, false);
                    foreach (DataRow row in table.Rows)
                    {
                        // The last row wins; a non-numeric setting makes int.Parse throw into the
                        // outer catch, which ends all remaining checks with unknownErr.
                        maxCons = int.Parse(row["setting"].ToString());
                    }
                    // Check current length
                    table = dbm.sendSqlCommandV2(BACKEND_CURR_CONS, false);
                    foreach (DataRow row in table.Rows)
                    {
                        // Each database's count is compared with the server-wide max_connections,
                        // not a share of it. If that setting was not read, maxCons stays -1 and
                        // every database, even one with 0 connections, is flagged.
                        Int32 currCons = Int32.Parse(row["count"].ToString());
                        // Lookup of a DataRow column by name is case-insensitive, so datName
                        // matches the datname column.
                        string dbname = row["datName"].ToString();
                        ResultValue rVal = null;
                        if (currCons > maxCons)
                        {
                            rVal = new ResultValue(ResultState.UNKNOWN);
                            result.State = ResultState.UNKNOWN;
                            debug.AppendLine("---ERROR: DB " + dbname + " has to many connections ( " + currCons + " )");
                        }
                        else
                        {
                            rVal = new ResultValue(ResultState.OK);
                            debug.AppendLine("---OK: DB " + dbname + " connections ( " + currCons + " )");
                        }
                        rVal.addValue("conn", currCons);
                        rVal.addValue("maxVal", maxCons);
                        rVal.addValue("db", dbname);
                        result.addValue("backEnd", rVal);
                    }
                    //-----------------------------------------
                    //
                    //  DB Size
                    //
                    //-----------------------------------------
                    debug.AppendLine();
                    debug.AppendLine("Database Size Overview");
                    debug.AppendLine("-------------------------------------------");
                    table = dbm.sendSqlCommandV2(DATABASE_SIZE, false);
                    bool allDBSizesOK = false;
                    foreach (DataRow row in table.Rows)
                    {
                        string dbName = row["datName"].ToString();
                        // Column 0 is the byte count and column 1 the pg_size_pretty text; the
                        // size and the limit are compared in bytes through GenericUnit.
                        GenericUnit dbSize = new GenericUnit(Int64.Parse(row[0].ToString()), MeasurementUnit.BYTE);
                        string dbSizePretty = row[1].ToString();
                        ResultValue rVal = null;
                        if (dbSize.getAsByte() > maxDbSize.getAsByte())
                        {
                            rVal = new ResultValue(ResultState.UNKNOWN);
                            result.State = ResultState.UNKNOWN;
                            debug.AppendLine("---ERROR: DB " + dbName + " size is " + dbSizePretty);
                            // Set true once any database is over the limit, and the all-OK line
                            // below is written only while it stays false. Databases within the
                            // limit add a dbSizeInfo value but no report line.
                            allDBSizesOK = true;
                        }
                        else
                        {
                            rVal = new ResultValue(ResultState.OK);
                        }
                        rVal.addValue("name", dbName);
                        rVal.addValue("size", dbSizePretty);
                        result.addValue("dbSizeInfo", rVal);
                    }
                    if (!allDBSizesOK)
                    {
                        debug.AppendLine("---OK: All database sizes are in their thressholds");
                    }
                    //-----------------------------------------
                    //
                    //  WAL Size
                    //
                    //-----------------------------------------
                    debug.AppendLine();
                    debug.AppendLine("WAL FILE Overview");
                    debug.AppendLine("-------------------------------------------");
                    //Get pg version into usable parameter
                    Version pivotVersion = new Version(10, 0);
                    try
                    {
                        if (serverVersion.CompareTo(pivotVersion) < 0)
                        {
                            // Version smaller than 10, lower version code
                            table = dbm.sendSqlCommandV2(WAL_SIZE, false);
                            log4.Debug("Version < 10");
                        }else if(serverVersion.CompareTo(pivotVersion) > 0)
                        {
                            // Version 10 or newer
                            table = dbm.sendSqlCommandV2(WAL_SIZE_V10, false);
                            log4.Debug("Version 10 or newer");
                        }
                        else
                        {
                            // version 10, used for pivot if problems arise
                            table = dbm.sendSqlCommandV2(WAL_SIZE_V10, false);
                            log4.Debug("Version 10.0 found (Pivot)");
                        }
                        // A single count row is expected; with no rows the count stays -1.
                        foreach (DataRow row in table.Rows)
                        {
                            currentWalFiles = int.Parse(row["counts"].ToString());
                        }
                        ResultValue wValue = null;
                        // With the agent default of 15, 16 segment files mark walInfo and the
                        // overall state UNKNOWN, while 15 files pass.
                        if (currentWalFiles > maxWalFiles)
                        {
                            // Too many files
                            log4.Debug("Files: " + currentWalFiles.ToString() + ", set threshold: " + maxWalFiles.ToString());
                            wValue = new ResultValue(ResultState.UNKNOWN);
                            result.State = ResultState.UNKNOWN;
                            debug.AppendLine("---ERROR: Wal file count is " + currentWalFiles);
                        }
                        else
                        {
                            wValue = new ResultValue(ResultState.OK);
                            debug.AppendLine("---OK: Wal file count is " + currentWalFiles);
                        }
                        wValue.addValue("files", currentWalFiles);
                        result.addValue("walInfo", wValue);
                    }
                    catch (Exception e)
                    {
                        // Any failure in this step is reported as walErr and sets UNKNOWN, but the
                        // relation and transaction checks after it still run.
                        log4.Debug("WAL not available! ", e);
                        result.addValue("walErr", new ResultValue(ResultState.UNKNOWN));
                        result.State = ResultState.UNKNOWN;
                        debug.AppendLine("---ERROR: Write ahead logging (WAL) files not available!");
                    }
                    //-----------------------------------------
                    //
                    //  Relation Size
                    //
                    //-----------------------------------------
                    debug.AppendLine();
                    debug.AppendLine("Relation Size Overview");
                    debug.AppendLine("-------------------------------------------");
                    // Rows are read the same way as database sizes: column 0 is the byte count,
                    // column 1 the pretty text, and the comparison is in bytes.
                    table = dbm.sendSqlCommandV2(RELATION_SIZE, false);
                    // Like the database flag, this becomes true once any relation is too large and
                    // suppresses the all-OK line.
                    bool allGood = false;
                    // Counts only relations within the limit. Oversized relations are always
                    // added, the first ten OK ones are added too, the eleventh adds one
                    // moreRelations marker, and any further OK ones appear only in the report
                    // text. For example, 25 OK relations give 10 relSizeInfo entries plus one
                    // marker.
                    int counter = 0;
                    foreach (DataRow row in table.Rows)
                    {
                        string relName = row["relName"].ToString();
                        GenericUnit relSize = new GenericUnit(Int64.Parse(row[0].ToString()), MeasurementUnit.BYTE);
                        string relSizePretty = row[1].ToString();
                        ResultValue rVal = null;
                        if (relSize.getAsByte() > maxRelSize.getAsByte())
                        {
                            rVal = new ResultValue(ResultState.UNKNOWN);
                            result.State = ResultState.UNKNOWN;
                            debug.AppendLine("---ERROR: Relation " + relName + " size is " + relSizePretty);
                            rVal.addValue("name", relName);
                            rVal.addValue("size", relSizePretty);
                            result.addValue("relSizeInfo", rVal);
                            allGood = true;
                        }
                        else
                        {
                            rVal = new ResultValue(ResultState.OK);
                            debug.AppendLine("---OK: Relation " + relName + " size is " + relSizePretty);
                            if (counter < 10)
                            {
                                rVal.addValue("name", relName);
                                rVal.addValue("size", relSizePretty);
                                result.addValue("relSizeInfo", rVal);
                            }
                            else if (counter == 10)
                            {
                                result.addValue("moreRelations", new ResultValue(ResultState.WARNING));
                            }
                            counter++;
                        }
                    }
                    if (!allGood)
                    {
                        debug.AppendLine("---OK: All relation sizes are in their thressholds");
                    }
                    //-----------------------------------------
                    //
                    //  Transaction duration
                    //
                    //-----------------------------------------
                    debug.AppendLine();
                    debug.AppendLine("Transaction Duration Overview");
                    debug.AppendLine("-------------------------------------------");
                    table = dbm.sendSqlCommandV2(TXN_TIME, false);

                    bool transDurGood = true;

                    foreach (DataRow row in table.Rows)
                    {
                        string dbname = row["datName"].ToString();
                        string pid = row["pid"].ToString();
                        // With the agent default of 15000, a transaction open for 15001 seconds
                        // adds a transDurErr entry with db, pid and duration; each offending
                        // session gets its own entry.
                        int txnSeconds = int.Parse(row["seconds"].ToString());
                        if (txnSeconds > maxTransLength)
                        {
                            debug.AppendLine("---ERROR: Query on db " + dbname + " with id " + pid + " is active since " + txnSeconds + " seconds");
                            result.State = ResultState.UNKNOWN;
                            ResultValue rVal = new ResultValue(ResultState.UNKNOWN);
                            rVal.addValue("db", dbname);
                            rVal.addValue("pid", pid);
                            rVal.addValue("dur", txnSeconds);
                            result.addValue("transDurErr", rVal);
                            transDurGood = false;
                        }
                    }

                    // transDurOK is added only when no session exceeded the limit, which includes
                    // the case where no transaction was open at all.
                    if (transDurGood)
                    {
                        if (transDurGood)
                        {
                            debug.AppendLine("---OK: All transaction execution times are good!");
                            result.addValue("transDurOK", new ResultValue(ResultState.OK));                            
                        }
                    }

                    //-----------------------------------------
                    //
                    //  Connection pools PGB
                    //
                    //-----------------------------------------
                    bool pgb = false;
                    try
                    {
                        // The main connection is closed before switching. After a two-second pause
                        // the same server, port and credentials are used against a database named
                        // pgbouncer, and pgb is set whenever neither the constructor nor dbConnect
                        // throws.
                        dbm.dbDisconnect();
                        Thread.Sleep(2000);
                        dbm = new DatabaseManager(new PostgreSql("pgbouncer", dbserver, port, user, pass, useWinAuth));
                        dbm.dbConnect();
                        pgb = true;
                    }
                    catch (Exception)
                    {
                        // No PGB connect possible. Might be not installed, cannot check
                        // Do not throw a error at this point. This is optional and not a must
                        // have check
                    }

                    if (pgb)
                    {
                        debug.AppendLine();
                        debug.AppendLine("PGBouncer Pools");
                        debug.AppendLine("--------------------------------------------");
                        // This query runs outside the try that guards the optional connection, so
                        // an error here reaches the outer catch as unknownErr.
                        table = dbm.sendSqlCommandV2(PGB_POOLS, false);
                        int svActive = -1;
                        int svIdle = -1;
                        int svUsed = -1;

                        foreach (DataRow row in table.Rows)
                        {
                            // Only the largest value of each column across all pools is checked,
                            // not a sum.
                            svActive = Math.Max(svActive, int.Parse(row["sv_active"].ToString()));
                            svIdle = Math.Max(svIdle, int.Parse(row["sv_idle"].ToString()));
                            svUsed = Math.Max(svUsed, int.Parse(row["sv_used"].ToString()));
                        }
                        // A count of -1 means the SHOW POOLS output had no rows. Otherwise each
                        // value is the highest found across all pool rows.
                        if (svActive == -1 || svIdle == -1 || svUsed == -1)
                        {
                            result.State = ResultState.UNKNOWN;
                            result.addValue("noPools", new ResultValue(ResultState.UNKNOWN));
                            debug.AppendLine("--ERROR: No pg bouncer pool statistics found!");
                        }
                        else
                        {
                            // Values validation
                            ResultValue rVal = new ResultValue(ResultState.WARNING);
                            if (svActive > maxSvActive)
                            {
                                result.State = ResultState.UNKNOWN;
                                rVal.addValue("svActState", ResultState.UNKNOWN);
                                debug.AppendLine("--ERROR: Active connections of " + svActive);
                            }
                            else
                            {
                                rVal.addValue("svActState", ResultState.OK);
                                debug.AppendLine("--OK: Active connections of " + svActive);
                            }
                            rVal.addValue("svActStateStr", svActive);
                            if (svIdle > maxSvIdle)
                            {
                                result.State = ResultState.UNKNOWN;
                                rVal.addValue("svIdlState", ResultState.UNKNOWN);
                                debug.AppendLine("--ERROR: Idle connections of " + svIdle);
                            }
                            else
                            {
                                rVal.addValue("svIdlState", ResultState.OK);
                                debug.AppendLine("--OK: Idle connections of " + svIdle);
                            }
                            rVal.addValue("svIdlStateStr", svIdle);
                            if (svUsed > maxSvUsed)
                            {
                                result.State = ResultState.UNKNOWN;
                                rVal.addValue("svUsedState", ResultState.UNKNOWN);
                                debug.AppendLine("--ERROR: Used connections of " + svUsed);
                            }
                            else
                            {
                                rVal.addValue("svUsedState", ResultState.OK);
                                debug.AppendLine("--OK: Used connections of " + svUsed);
                            }
                            rVal.addValue("svUsedStateStr", svUsed);
                            result.addValue("poolInfo", rVal);


                        }
                    }
                    else
                    {
                        // An unreachable pgbouncer only adds a WARNING marker and leaves
                        // result.State unchanged.
                        result.addValue("noPgInfo", new ResultValue(ResultState.WARNING));
                    }
                }               
            }
            catch (Exception e)
            {
                // Reached by any query or parse failure above that no inner catch handles, so the
                // checks after the failing one do not run; report text written so far is kept.
                log4.Error("PostgreSQL, init", e);
                result.State = ResultState.UNKNOWN;
                debug.AppendLine("Could not execute postgre sql check");
                result.addValue("unknownErr", new ResultValue(ResultState.UNKNOWN));
            }
            finally
            {
                // Disconnects whichever manager is current, which is the pgbouncer one if the
                // switch happened, and swallows any error so the report is still returned.
                try
                {
                    if (dbm != null)
                    {
                        if (dbm.IsConnected)
                        {
                            dbm.dbDisconnect();
                        }
                        dbm = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            // result is the same object passed in; it is modified in place and returned.
            result.Message = debug.ToString();
            return result;
        }
    }
}
