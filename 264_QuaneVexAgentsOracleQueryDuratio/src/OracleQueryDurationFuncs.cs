/*
 * Measures how long one SQL query takes on an Oracle database and grades it against a threshold in
 * milliseconds. getOracleQueryDuration runs a fixed chain of stages: parse the threshold, open a
 * connection, reject INSERT/UPDATE/DELETE, run the injection check, then time the query. Each
 * stage runs only while the shared Result's State is still OK, so the first failure sets ERROR,
 * adds a named value and skips the rest. Every stage appends a line to a StringBuilder that
 * becomes Result.Message at the end, whatever the outcome. GenerateConnectionString supplies the
 * connect descriptor for the connection.
 */
using log4net;
using Oracle.ManagedDataAccess.Client;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.OracleQueryDurationAgent
{
    class OracleQueryDurationFuncs
    {
        /// <summary>
        /// The logger is keyed on the agent type, so entries from this helper appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleQueryDurationAgent));

        /// <summary>
        /// serviceName goes into SERVICE_NAME, and commandoTimeRaw is the threshold in milliseconds
        /// as text. The passed Result is changed in place and returned. Its State must start as OK,
        /// since every stage is gated on that value.
        /// </summary>
        public Result getOracleQueryDuration(string serviceName, string server, string port, string username, string password, string sqlQuery, string commandoTimeRaw, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();

            // Stays 0 if parsing fails, and that 0 is then reported as the threshold in
            // MeasurementValues.
            int commandoTime = 0;

            try
            {
                messageBuilder.AppendLine("Oracle DB Query Overview");
                messageBuilder.AppendLine("------------------------------------");

                try
                {
                    // Only whole numbers parse here. "500" yields 500, while text such as "abc" or
                    // a decimal throws and lands in the catch below.
                    if (commandoTimeRaw.Contains(','))
                    {
                        commandoTimeRaw = commandoTimeRaw.Replace(',', '.');
                    }
                    commandoTime = int.Parse(commandoTimeRaw);
                }
                catch (Exception exc)
                {
                    // A failed parse records the offending text under "convertErr" and sets ERROR,
                    // which skips the connection entirely.
                    log4.Error("OracleDBQueryDuration, funcs, duration error", exc);
                    messageBuilder.AppendLine("--Error: Please check the entered maximum duration");
                    ResultValue errorval = new ResultValue(ResultState.ERROR);
                    errorval.addValue("errVal", commandoTimeRaw);
                    result.addValue("convertErr", errorval);
                    result.State = ResultState.ERROR;
                }

                // Set before the State check, so even failed runs carry the threshold in
                // milliseconds. A successful run later adds a "Duration" value to it.
                result.MeasurementValues = new MeasurementValues(commandoTime, MeasurementUnit.milliseconds);

                if (result.State == ResultState.OK)
                {
                    // The connection string is built only once the threshold has parsed.
                    string connStr = GenerateConnectionString(server, port, serviceName, username, password);

                    // The using block disposes the connection on every path out of it, including
                    // the error branches that never reach the explicit Close.
                    using (OracleConnection conn = new OracleConnection(connStr))
                    {
                        // An OracleException raised while opening is logged and stored with its
                        // message under "connErr", and the state becomes ERROR.
                        try
                        {
                            conn.Open();
                        }
                        catch (OracleException oEx)
                        {
                            log4.Error("Oracle Query Duration Check failed", oEx);
                            messageBuilder.AppendLine("No connection to the Oracle DB possible! Reason: " + oEx.Message);
                            ResultValue connErr = new ResultValue(ResultState.ERROR);
                            connErr.addValue("message", oEx.Message);
                            result.addValue("connErr", connErr);
                            result.State = ResultState.ERROR;
                        }
                        catch (Exception exc)
                        {
                            log4.Error("Oracle Query Duration Check failed,normal exception", exc);
                            messageBuilder.AppendLine("No connection to the Oracle DB possible!");
                            if (exc.Message.ToLower().Contains("erfordert Version 8.1.7"))
                            {
                                ResultValue connErr = new ResultValue(ResultState.ERROR);
                                messageBuilder.AppendLine("Please make sure all the needed Oracle Libs are either installed via the Oracle Server or are added to the QuaneVex directory");
                                result.addValue("versErr", connErr);
                            }
                            else
                            {
                                // Exceptions of other types are stored the same way, with their
                                // message under "connErr".
                                ResultValue connErr = new ResultValue(ResultState.ERROR);
                                connErr.addValue("message", exc.Message.ToString());
                                result.addValue("connErr", connErr);
                                result.State = ResultState.ERROR;
                            }
                        }

                        // The keyword check runs only after a connection has opened, so an
                        // unreachable database is reported before a forbidden statement.
                        if (result.State == ResultState.OK)
                        {
                            // The words count only where they stand alone, so a column named
                            // UPDATED_AT passes.
                            if (Regex.IsMatch(sqlQuery, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                            {
                                messageBuilder.AppendLine("--Error: Only SELECT Commands are allowed");
                                result.State = ResultState.ERROR;
                                ResultValue comNotAllowedVal = new ResultValue(ResultState.ERROR);
                                result.addValue("comNotAllowedVal", comNotAllowedVal);
                            }

                            if (result.State == ResultState.OK)
                            {
                                // Keeps the query from running on a connection whose state is
                                // anything other than Open.
                                if (conn.State != System.Data.ConnectionState.Open)
                                {
                                    result.State = ResultState.ERROR;
                                    result.addValue("notOpenErr", new ResultValue(ResultState.ERROR));
                                    messageBuilder.AppendLine("Could not open connection to the database");
                                }
                                else
                                {
                                    try
                                    {
                                        // DatabaseManager.checkForSQLInjection signals a problem
                                        // by throwing. Its message is shown in the output and
                                        // stored under "sqlInjErrVal", and the query is not run.
                                        try
                                        {
                                            DatabaseManager.checkForSQLInjection(sqlQuery);
                                        }
                                        catch (Exception exc)
                                        {
                                            messageBuilder.AppendLine("--Error: " + exc.Message.ToString());
                                            ResultValue requestVal = new ResultValue(ResultState.ERROR);
                                            requestVal.addValue("message", exc.Message.ToString());
                                            result.addValue("sqlInjErrVal", requestVal);
                                            result.State = ResultState.ERROR;
                                        }

                                        if (result.State == ResultState.OK)
                                        {
                                            OracleCommand cmd = conn.CreateCommand();

                                            cmd.CommandText = sqlQuery;

                                            // The stopwatch wraps only the ExecuteReader call. The
                                            // returned reader is never read, so fetching rows is
                                            // not part of the measured time.
                                            Stopwatch stopWatch = new Stopwatch();
                                            stopWatch.Start();
                                            cmd.ExecuteReader();
                                            stopWatch.Stop();
                                            TimeSpan ts = stopWatch.Elapsed;

                                            // The stored duration is rounded to one decimal place.
                                            result.MeasurementValues.setValue("Duration", Math.Round(ts.TotalMilliseconds, 1));
                                            // The comparison uses the unrounded time and is
                                            // strictly greater. With a 500 ms threshold, 500.04 ms
                                            // fails even though it is shown as 500.0 ms, while
                                            // exactly 500 ms passes.
                                            if (ts.TotalMilliseconds > commandoTime)
                                            {
                                                ResultValue dur = new ResultValue(ResultState.ERROR);
                                                dur.addValue("duration", Math.Round(ts.TotalMilliseconds, 1));
                                                result.addValue("durVal", dur);
                                                result.State = ResultState.ERROR;
                                                messageBuilder.AppendLine("--Error: Duration too high: " + Math.Round(ts.TotalMilliseconds, 1).ToString() + " ms (Threshold: " + commandoTime.ToString() + " ms)");
                                            }
                                            else
                                            {
                                                ResultValue dur = new ResultValue(ResultState.OK);
                                                dur.addValue("duration", Math.Round(ts.TotalMilliseconds, 1));
                                                result.addValue("durVal", dur);
                                                messageBuilder.AppendLine("--OK: Duration: " + Math.Round(ts.TotalMilliseconds, 1).ToString() + " ms (Threshold: " + commandoTime.ToString() + " ms)");
                                            }


                                            //close connection
                                            try
                                            {
                                                // Errors from Close are swallowed so they cannot
                                                // overturn the state already decided. The using
                                                // block disposes the connection anyway.
                                                conn.Close();
                                            }
                                            catch (Exception)
                                            {

                                            }

                                        }
                                    }
                                    catch (OracleException oEx)
                                    {
                                        // ORA-00942 is Oracle's "table or view does not exist"
                                        // error. The lowercased message is searched, so the code
                                        // matches in either case. Other Oracle errors are logged
                                        // at Debug level only and reported as a generic query
                                        // failure under "queryErr".
                                        if (oEx.Message.ToLower().Contains("ora-00942"))
                                        {
                                            messageBuilder.AppendLine("Table not found");
                                            ResultValue tableErr = new ResultValue(ResultState.ERROR);
                                            result.addValue("tabErr", tableErr);
                                            result.State = ResultState.ERROR;
                                        }
                                        else
                                        {
                                            log4.Debug("Oracle DB Query, query ex", oEx);
                                            messageBuilder.AppendLine("--Error: Failed to execute oracle query");
                                            ResultValue queryErr = new ResultValue(ResultState.ERROR);
                                            result.addValue("queryErr", queryErr);
                                            result.State = ResultState.ERROR;
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        // Non-Oracle failures while the query runs get the same
                                        // generic "queryErr" report.
                                        log4.Debug("Oracle DB Query, query ex", exc);
                                        messageBuilder.AppendLine("--Error: Failed to execute oracle query");
                                        ResultValue queryErr = new ResultValue(ResultState.ERROR);
                                        result.addValue("queryErr", queryErr);
                                        result.State = ResultState.ERROR;
                                    }
                                }
                            }
                        }
                    }
                }

            }

            catch (Exception exc)
            {
                // Last-resort handler for anything the inner catches miss. Execution still falls
                // through, so the lines built so far, plus this one, become the message.
                log4.Error("OracleDBQueryDuration, funcs, unknown error", exc);
                messageBuilder.AppendLine("An unknown error occured during the execution of our Oracle DB Query Duration check");
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            result.Message = messageBuilder.ToString();
            return result;
        }

        #region DB-Connection

        /// <summary>
        /// Builds a full connect descriptor with a TCP address, dedicated server mode and the
        /// service name, followed by user and password. All values are inserted into the string
        /// exactly as given.
        /// </summary>
        private string GenerateConnectionString(string host, string port, string serviceName, string user, string password)
        {

            return "Data Source=( DESCRIPTION = ( ADDRESS_LIST = ( ADDRESS = ( PROTOCOL = TCP )( HOST = " + host + " )( PORT = " + port + " ) ) )( CONNECT_DATA = ( SERVER = DEDICATED )( SERVICE_NAME = " + serviceName + " ) ) ); User Id= " + user + "; Password = " + password + ";";
        }
        #endregion
    }
}
