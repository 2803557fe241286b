/*
 * Checks an ArcServe Backup installation through its SQL Server databases and turns the findings
 * into a Result with a text report. getArcServeSQLHealth first confirms the product's registry key
 * with isInstalled, falls back to getDBInstance for the server instance when none is given, and
 * test-connects to the aslog database. Only if the result is still ok does it query asdb for jobs
 * that ended within the last day, classify each by status, and pull error log lines for bad ones
 * through getLogErrorForJobId. Report lines from every stage collect in one StringBuilder that
 * becomes result.Message at the end.
 */
using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;

using log4net;

namespace QuaneVex.Agents.ArcServeSQLHealthAgent
{
    class ArcServeSQLFuncs
    {
        /// <summary>
        /// Logs under the agent class's type, so entries from these helpers share the agent's
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeSQLHealthAgent));

        public ArcServeSQLFuncs()
        {
        }

        /// <summary>
        /// Selects jobs whose end time is later than one day before the current UTC time, leaving
        /// out job types 18 and 7; in SQL Server, subtracting 1 from a datetime subtracts one day.
        /// </summary>
        private const string TWENTY_FOUR_JOBS = "SELECT [id] ,[comment],[type],[status],[starttime],[endtime] "+
                                                "FROM [asdb].[dbo].[asjob] "+
                                                "where  (endtime > GETUTCDATE() - 1) and type != 18 and type != 7";
        
        /// <summary>
        /// Selects the job rows whose end time equals the latest end time among jobs not of type 18
        /// or 7; if several rows tie on that time, all of them are returned.
        /// </summary>
        private const string GET_LAST_JOB = "SELECT [id] ,[comment],[type],[status],[starttime],[endtime] "+
                                            "FROM [asdb].[dbo].[asjob] "+
                                            "where  endtime =( "+
                                            "    SELECT MAX([endtime]) "+
                                            "    FROM [asdb].[dbo].[asjob] "+
                                            "    where [type] != 18 and type != 7)";

        /// <summary>
        /// A format template: getLogErrorForJobId replaces {0} with the job id only after
        /// long.TryParse succeeds, so the inserted text is always an integer literal. Rows with
        /// severity 18 are excluded.
        /// </summary>
        private const string GET_ERROR_LOG = "SELECT  [id],[jobid],[logtime],[msgtext] FROM [aslog].[dbo].[aslogw] where jobid = {0} and severity != 18";

        /// <summary>
        /// Runs the whole check and returns the Result it was given, with State, values,
        /// measurement counts and Message filled in. sqlString names the SQL Server instance and is
        /// looked up in the registry when empty. maxDays is consulted only when no job ended in the
        /// last day. reportLevel "Warning" makes status-2 jobs count as bad. The query phase runs
        /// only while result.State is still ok after setup, so any setup failure, which sets
        /// criticalError, skips it.
        /// </summary>
        public Result getArcServeSQLHealth(string sqlString, double maxDays, string reportLevel, Result result)
        {
            // Creates a COUNT measurement holder only when none exists, so the success and bad
            // counts set later have a target.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.COUNT);
            }

            StringBuilder msg = new StringBuilder();
            
            msg.AppendLine("Arcserv Health Overview");
            msg.AppendLine("-----------------------------");

            try
            {
                // Without the product's registry key the check stops here, with no instance lookup
                // and no database work.
                if (!isInstalled())
                {
                    msg.AppendLine("No Arcserve Backup software found");
                    result.State = ResultState.criticalError;
                    result.addValue("notInstalled", new ResultValue(ResultState.criticalError));
                }
                else
                {
                    // Only the empty string triggers auto-detection; String.Equals returns false
                    // for a null sqlString, so null is not looked up. getDBInstance returns
                    // host\instance, or an empty string when nothing matches.
                    if(String.Equals(sqlString, String.Empty))
                    {
                        sqlString = getDBInstance();
                    }

                    if (String.Equals(sqlString,String.Empty))
                    {
                        msg.AppendLine("ArcServe SQL configuration could not be found. This sensor only works with an used sql database for arc serve. If this is correct please fill out the database instance setting!");
                        result.State = ResultState.criticalError;
                        result.addValue("instMiss", new ResultValue(ResultState.criticalError));
                    }
                    else
                    {
                        try
                        {
                            // Opens aslog, the database that is later read for per-job error logs,
                            // as a reachability test before any queries run.
                            DatabaseManager dbManager = new DatabaseManager(new MsSql("aslog", sqlString, 0, String.Empty, string.Empty, true));
                            // A false return and a thrown exception both end in criticalError,
                            // which keeps the query phase below from running.
                            if (!dbManager.dbConnect())
                            {
                                result.addValue("dbConnErr", new ResultValue(ResultState.criticalError));
                                ResultValue resValue = new ResultValue(ResultState.criticalError);
                                resValue.addValue("reason", "Unknown");
                                result.addValue("dbConnErr", resValue);
                                result.State = ResultState.criticalError;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception message is kept both as the reason value and in the
                            // report text.
                            log4.Error("ArcServSQL db conn", ex);
                            ResultValue resValue = new ResultValue(ResultState.criticalError);
                            resValue.addValue("reason", ex.Message.ToString());
                            result.addValue("dbConnErr", resValue);
                            msg.AppendLine("The connection to the ArcServ database was not possible! Reason: " + ex.Message.ToString());
                            result.State = ResultState.criticalError;
                        }                        
                    }
                }

            }
            catch (Exception x)
            {
                // Catches failures outside the inner connection try, so setup problems still
                // produce a criticalError result instead of leaving the method.
                log4.Error("ArcServSQL init sql", x);
                result.addValue("unknownErr", new ResultValue(ResultState.criticalError));
                msg.AppendLine("An unknown error has occured during the initalisation of our ArcServe check!");
                result.State = ResultState.criticalError;
            }

            // Reached only when no setup step moved the state away from ok.
            if (result.State == ResultState.ok)
            {
                DatabaseManager dbManager = null;
                try
                {                    
                    // Job history is read from asdb, while the per-job error log comes from aslog,
                    // so each database gets its own manager.
                    dbManager = new DatabaseManager(new MsSql("asdb", sqlString, 0, String.Empty, string.Empty, true));
                    dbManager.dbConnect();
                    DataTable table = dbManager.sendSqlCommandV2(TWENTY_FOUR_JOBS, false);

                    // Having no recent jobs only warns at first; the state becomes critical only
                    // if the newest job overall is older than maxDays.
                    if (table.Rows.Count == 0)
                    {
                        //no backup in twenty four hours
                        msg.AppendLine("No backup done in the last 24 hours");
                        result.addValue("noBackTwentyFour", new ResultValue(ResultState.warning));
                        result.State = ResultState.warning;

                        DataTable tableLastJob = dbManager.sendSqlCommandV2(GET_LAST_JOB, false);
                        // MinValue remains when GET_LAST_JOB returns no rows, and it falls below
                        // the threshold for any ordinary maxDays, giving criticalError. When
                        // several rows tie, the loop keeps the last one. A DBNull endtime makes
                        // the cast throw, which is handled by the outer catch.
                        DateTime endTime = DateTime.MinValue;
                        foreach (DataRow row in tableLastJob.Rows)
                        {
                            endTime = (DateTime)row["endtime"];
                        }
                        // Example: with maxDays 8 and a last end time ten days ago, endTime is
                        // earlier than now minus eight days, so the state is raised from warning
                        // to criticalError.
                        if (endTime < DateTime.Now.AddDays(-maxDays))
                        {
                            result.State = ResultState.criticalError;
                            msg.AppendLine("--Error: Last backup is older than " + maxDays.ToString() + " days!! Last backup was done at "+endTime.ToString());
                            ResultValue rValue = new ResultValue(ResultState.criticalError);
                            rValue.addValue("date", endTime.ToString());
                            rValue.addValue("tresh", maxDays);
                            result.addValue("lastBackErr", rValue);
                        }
                    }
                    else
                    {
                        //last twenty four hours...
                        msg.AppendLine(table.Rows.Count.ToString() + " backups done in the last 24 hours");
                        // Counters for jobs judged bad and jobs judged ok; they become the bad and
                        // success measurement values and part of the backTwentyFour summary.
                        int badState = 0;
                        int successState = 0;
                        // Collects per-job error log text so it can be printed as its own section
                        // after all the job lines.
                        StringBuilder msgErr = new StringBuilder();
                        msg.AppendLine("");
                        foreach (DataRow row in table.Rows)
                        {
                            string name = row["comment"].ToString().Trim();
                            string id = row["id"].ToString();
                            string date = ((DateTime)row["endtime"]).ToString();
                            // Going through ToString accepts any numeric column type. A
                            // non-number, or a value outside the short range, throws and ends the
                            // run in the outer catch.
                            short state = short.Parse(row["status"].ToString());
                            string statestr = "Unknown";
                            bool isInWarnTresh = false;
                            // Status 1 is ok. Status 2 is bad only when reportLevel is exactly
                            // "Warning", compared case-sensitively. Statuses 3, 4 and any unlisted
                            // code are always bad, and unlisted codes keep the text Unknown.
                            // Example: with any other reportLevel, a status-2 job counts as a
                            // success listed as Warning.
                            switch (state)
                            {
                                case 1:
                                    statestr = "Successfull";
                                    break;
                                case 2:
                                    statestr = "Warning";
                                    if (String.Equals(reportLevel,"Warning"))
                                        isInWarnTresh = true;
                                    break;
                                case 3:
                                    statestr = "Failed";
                                    isInWarnTresh = true;
                                    break;
                                case 4:
                                    statestr = "Uncomplete";
                                    isInWarnTresh = true;
                                    break;
                                default:
                                    isInWarnTresh = true;
                                    log4.Debug("Unrecognized code: " + state);
                                    break;
                            }

                            ResultValue jobResValue = null;

                            // A bad job makes the whole result critical. Besides its jobList
                            // entry, it adds a jobErrTable entry, itself marked warning, that
                            // carries the job's log text.
                            if (isInWarnTresh)
                            {
                                badState++;
                                jobResValue = new ResultValue(ResultState.criticalError);
                                // Runs one aslog query per bad job. It returns an empty string
                                // when the id is not numeric or the query fails.
                                string logErr = getLogErrorForJobId(id, sqlString);
                                ResultValue erroTable = new ResultValue(ResultState.warning);

                                erroTable.addValue("id", id);
                                erroTable.addValue("name", name);
                                erroTable.addValue("msg", logErr);
                                result.addValue("jobErrTable", erroTable);

                                result.State = ResultState.criticalError;
                                msg.AppendLine("Error: Job ( " + id + ", " + name + " ) has a bad state: " + statestr);
                                msgErr.AppendLine("Job ( " + id + ", " + name + " )");
                                msgErr.AppendLine("--Error-Log: " + logErr);
                            }
                            else
                            {
                                successState++;
                                jobResValue = new ResultValue(ResultState.ok);
                                msg.AppendLine("OK: Job ( " + id + ", " + name + " ) has state: " + statestr);
                            }
                            // Both branches then share the execution time line and the jobList
                            // entry fields.
                            msg.AppendLine("--------Executed at: " + date);
                            jobResValue.addValue("id", id);
                            jobResValue.addValue("name", name);
                            jobResValue.addValue("date", date.ToString());
                            jobResValue.addValue("stateStr", statestr);
                            result.addValue("jobList", jobResValue);
                        }

                        // Set only in this branch; when no job ended in the last day, these counts
                        // are not set.
                        result.MeasurementValues.setValue("success", successState);
                        result.MeasurementValues.setValue("bad", badState);

                        // The section is appended only when at least one job was bad, because
                        // msgErr receives two lines for each bad job and nothing otherwise.
                        if (!String.Equals(msgErr.ToString(), String.Empty))
                        {
                            msg.AppendLine();
                            msg.AppendLine("Job Error Information");
                            msg.AppendLine("-----------------------------");
                            msg.AppendLine(msgErr.ToString());
                        }

                        ResultValue resValue = null;
                        // Example: 5 jobs with 1 bad give backTwentyFour as criticalError with
                        // count 5 and succCnt 4.
                        if (badState > 0)
                        {
                            resValue = new ResultValue(ResultState.criticalError);
                        }
                        else
                        {
                            resValue = new ResultValue(ResultState.ok);
                        }
                        resValue.addValue("count", table.Rows.Count);
                        resValue.addValue("succCnt", successState);
                        result.addValue("backTwentyFour", resValue);
                    }
                }
                catch (Exception x)
                {
                    // A failure during the query phase keeps whatever job values were already
                    // added and marks the whole result critical.
                    log4.Error("ArcServSQL main code sql", x);
                    result.addValue("unknownErr", new ResultValue(ResultState.criticalError));
                    msg.AppendLine("An unknown error has occured during the execution of our ArcServe check!");
                    result.State = ResultState.criticalError;
                }
                finally
                {
                    // Errors during disconnect are swallowed, so cleanup cannot replace the real
                    // outcome or throw out of the method.
                    try
                    {
                        if (dbManager != null)
                        {
                            if (dbManager.IsConnected)
                            {
                                dbManager.dbDisconnect();
                            }
                            dbManager = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            
            // Every path, including not-installed and connection failures, falls through to here,
            // so Message is always set.
            result.Message = msg.ToString();
            return result;
        }

        /// <summary>
        /// Builds one line per log row: the log time in local format, then "||", then the message
        /// text. It returns an empty string for a non-numeric id, for no rows, or for any
        /// exception, so callers never receive an error from it.
        /// </summary>
        private string getLogErrorForJobId(string id, string sqlStr)
        {
            DatabaseManager dbManager = null;
            StringBuilder list = new StringBuilder();
            try
            {
                long jobId;
                // Only a value that parses as a long reaches the SQL text; String.Format then
                // writes it back as plain digits.
                if (long.TryParse(id, out jobId))
                {
                    dbManager = new DatabaseManager(new MsSql("aslog", sqlStr, 0, String.Empty, string.Empty, true));
                    string statement = String.Format(GET_ERROR_LOG, jobId);
                    DataTable table = dbManager.sendSqlCommandV2(statement, false);
                    foreach (DataRow row in table.Rows)
                    {
                        DateTime logtime = (DateTime)row["logtime"];
                        string msgText = row["msgText"].ToString();
                        list.AppendLine(logtime.ToString() + "||" + msgText);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (dbManager != null)
                    {
                        if (dbManager.IsConnected)
                        {
                            dbManager.dbDisconnect();
                        }
                        dbManager = null;
                    }
                }
                catch (Exception)
                {
                }
            }

            return list.ToString();
        }

       /// <summary>
       /// Finds the SQL instance ArcServe uses by scanning the subkeys of its SQLPAAdp\Instances
       /// registry key. When a subkey named dbasql@ARCSERVE_DB exists, it searches for names
       /// containing that text; otherwise it searches for names containing dbasql@. The first match
       /// in GetSubKeyNames order wins. Example: dbasql@ARCSERVE_DB on host SRV1 yields
       /// SRV1\ARCSERVE_DB. It returns an empty string when the key is missing, nothing matches, or
       /// any error occurs.
       /// </summary>
       public string getDBInstance()
        {
            RegistryKey regKey = null;
            string dbInst = string.Empty;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ComputerAssociates\CA ARCServe Backup\SQLPAAdp\Instances");
                if (regKey != null)
                {
                    string tinstDbEntry = "dbasql@ARCSERVE_DB";
                    List<String> instanceNamesList = new List<string>(regKey.GetSubKeyNames());

                    if (!instanceNamesList.Contains(tinstDbEntry))
                    {
                        tinstDbEntry = "dbasql@";
                    }

                    foreach (String instanceName in instanceNamesList)
                    {
                        if (instanceName.Contains(tinstDbEntry))
                        {
                            // Drops everything before the @ and then the @ itself, leaving the
                            // instance part. Prefixing the local host name makes the result always
                            // name an instance on this machine.
                            dbInst = instanceName.Remove(0, instanceName.IndexOf("@"));
                            dbInst = dbInst.Replace("@", "");
                            dbInst = Dns.GetHostName() + "\\" + dbInst;
                            log4.Debug("instance found: " + dbInst);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (regKey != null)
                    {
                        regKey.Close();
                        regKey = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            return dbInst;
        }

        /// <summary>
        /// Returns true when the ArcServe Backup key exists under HKLM; a missing key or any access
        /// error gives false.
        /// </summary>
        public static bool isInstalled()
        {
            RegistryKey regKey = null;
            bool returnValue = false;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ComputerAssociates\CA ARCServe Backup");
                if (regKey != null)
                {
                    returnValue = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (regKey != null)
                    {
                        regKey.Close();
                        regKey = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            return returnValue;
        }
    }
}
