/*
 * Measures how long one read-only query takes on a Microsoft SQL Server database and records the
 * outcome in a Result that the caller supplies. getMSSqlDbQueryDurationInfo first rejects queries
 * that contain write keywords. It then builds an MsSql connection description wrapped in a
 * DatabaseManager, connects, and passes the query and threshold to dbPerformanceTest. Each path
 * writes a readable report into one StringBuilder that becomes result.Message, while ResultValue
 * entries and result.State carry the outcome in a form other code can read. Exceptions are sorted
 * into categories by matching English or German fragments of their lowercased message, and the
 * finally block disconnects any manager that was created.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.MsSqlQueryDurationAgent
{
    class MsSQLQueryDurationsFuncs
    {
        /// <summary>
        /// Keyed to the agent's type rather than this class, so these entries go under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MsSqlQueryDurationAgent));

        /// <summary>
        /// This function connects to our mssql db, executes some performance test functions and disconnects
        /// </summary>
        /// <param name="dbName">the database name</param>
        /// <param name="dbServer">the database dbserver</param>
        /// <param name="portRaw">the database port, no port means no port needed as we are using dynamic connection stuff</param>
        /// <param name="username">username for using db service account</param>
        /// <param name="password">password for using db service account</param>
        /// <param name="useWindowsAuthentication">boolean flag for windows/mssql credentials</param>
        /// <param name="query">the query which should be executed</param>
        /// <param name="maxDuration">threshold für warning</param>
        /// <param name="result">result object</param>
        /// <returns>the result object</returns>
        public Result getMSSqlDbQueryDurationInfo(
            String dbName, String dbServer, String portRaw, String username, String password, Boolean useWindowsAuthentication,
            String query, int maxDuration, Result result) {

            StringBuilder sb = new StringBuilder();
            // 1433 is the usual SQL Server port and is the value used when portRaw is null or
            // empty.
            int port = 1433;
            // Declared outside the try so the finally block can reach it; it stays null when the
            // keyword check rejects the query or an exception occurs before construction.
            DatabaseManager dbmanager = null;

            sb.AppendLine("MS SQL Query Duration Overview");
            sb.AppendLine("------------------------------------");
            // Created before the try so the threshold, in milliseconds, is part of the result on
            // every path, including failures.
            result.MeasurementValues = new MeasurementValues(maxDuration, MeasurementUnit.ms);

            try
            {
                log4.Debug("Query: " + query);
                //check for sql injections
                if (Regex.IsMatch(query, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                {
                    // The match is case-insensitive and bounded by word edges, so "delete" is
                    // caught but "update_time" or "DELETED" is not. On a match no connection is
                    // attempted and dbmanager stays null.
                    sb.AppendLine("--ERROR: The query can only conatin select statements, no update,insert or delete!");
                    result.addValue("selectOnly", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else {
                    if (!String.IsNullOrEmpty(portRaw))
                    {
                        // TryParse writes its out argument even when parsing fails, giving 0 for
                        // text such as "abc", so the 1433 default survives only for null or empty
                        // input.
                        Int32.TryParse(portRaw, out port);
                    }
                    MsSql mssql = new MsSql(dbName, dbServer, port, username, password, useWindowsAuthentication);
                    dbmanager = new DatabaseManager(mssql);

                    // When dbConnect returns false, no value is added and the state is left as it
                    // was, so the message holds only the two header lines.
                    if (dbmanager.dbConnect())
                    {
                        ResultValue returnValue = null;
                        double duration = 0;
                        try
                        {
                            // Only SQLExpressionException is handled here; any other exception
                            // skips to the outer catch and is classified by its message text.
                            duration = dbmanager.dbPerformanceTest(query, maxDuration);
                            returnValue = new ResultValue(ResultState.OK);
                            sb.AppendLine("--OK: Duration for your query was " + duration.ToString() + " ms");
                        }
                        catch (SQLExpressionException innerE)
                        {
                            // The exception's MessageValue is used as the measured duration, so
                            // the failing branch still reports a number, e.g. "--ERROR: Duration
                            // for your query was 7300 ms".
                            duration = innerE.MessageValue;
                            returnValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            sb.AppendLine("--ERROR: Duration for your query was " + duration.ToString() + " ms");
                        }

                        // Runs for both the OK and the Critical branch, so the measurement is
                        // always present once a connection has succeeded.
                        result.MeasurementValues.setValue("Duration MsSql Query", duration);

                        // returnValue cannot be null here, because both the try branch and the
                        // catch branch assign it.
                        returnValue.addValue("query", query);
                        returnValue.addValue("dur", duration);
                        result.addValue("sqlInfo", returnValue);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("MS SQL query duration, query logic", e);

                // Lowercased so that the fragments below match regardless of case. Pairs of
                // fragments cover the English and German server messages.
                String rawErrorMsg = e.Message.ToLower();
                ResultValue rv = new ResultValue(ResultState.Critical);
                // The first matching branch wins, so a message containing several fragments is
                // reported under the earliest one.
                if (rawErrorMsg.Contains("sql injection detected"))
                {
                    sb.AppendLine("An sql injection was detected! Please make sure you just entered a simple select query! " +
                        "We have strict limitations in order to minimize the risk of an sql injected!");
                    rv.addValue("sqlInject", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("incorrect syntax") || rawErrorMsg.Contains("falsche syntax in der nähe"))
                {
                    sb.AppendLine("Your sql query seems to be invalid! Please check your syntax!");
                    // The original message is appended unchanged, so the user sees the exact
                    // position the server reports.
                    sb.AppendLine("---Further help: " + e.Message);
                    rv.addValue("incSyntax", e.Message);
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("cannot open database") || rawErrorMsg.Contains("datenbank kann nicht geöffnet werden"))
                {
                    sb.AppendLine("The entered database could not be accessed! Please make sure that both database name and credentials are correct");
                    rv.addValue("dbNameErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("netzwerkbezogener oder instanzspezifischer") || rawErrorMsg.Contains("network-related or instance-specific"))
                {
                    sb.AppendLine("The entered instance/dbserver combination seems to be invalid! A simple way to check " +
                        "if your instance is correct is by using the SQL Managament Studio and compare if the instance there is listed differently!");
                    rv.addValue("instanceErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("login failed for user") || rawErrorMsg.Contains("fehler bei der anmeldung"))
                {
                    sb.AppendLine("The given user/password combination is invalid!");
                    rv.addValue("credErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("database failed: invalid column name") || rawErrorMsg.Contains("ungültiger spaltenname"))
                {
                    sb.AppendLine("The given column in the query is not valid!");
                    rv.addValue("colErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("invalid table name") || rawErrorMsg.Contains("ungültiger objektname")
                    || rawErrorMsg.Contains("invalid object name"))
                {
                    sb.AppendLine("The given tablename in the query is not valid!");
                    rv.addValue("tabErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else if (rawErrorMsg.Contains("query took too long "))
                {
                    // The lowercased exception text is itself the report line. The fragment ends
                    // with a space, so "query took too long" at the very end of the message does
                    // not match.
                    sb.AppendLine(rawErrorMsg);
                    rv.addValue("qTimeErr", new ResultValue(ResultState.Critical));
                    result.addValue("SQLErr", rv);
                }
                else
                {
                    // Unlike the other branches, this one adds its value directly under
                    // "unknownErr" and does not use the "SQLErr" wrapper.
                    sb.AppendLine("An unknown error occured during the execution of our ms sql connection check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
                // Every exception that reaches this catch leaves the overall state Critical,
                // whichever branch matched.
                result.State = ResultState.Critical;
            }
            finally
            {
                // Wrapped in its own try so that a failed disconnect cannot replace the result
                // that was already built.
                try
                {
                    if (dbmanager != null)
                    {
                        if (dbmanager.IsConnected)
                        {
                            dbmanager.dbDisconnect();
                        }
                        dbmanager = null;
                    }
                }
                catch (Exception)
                { }//no catch as this should not stop our entire execution flow, we already have a result
            }

            // Assigned after the finally block so the message includes every line appended on
            // whichever path ran.
            result.Message = sb.ToString();
            return result;
        }
    }
}
