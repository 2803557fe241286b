/*
 * Measures how long one read query takes on a MySQL server and grades it against a millisecond
 * threshold. The agent's execute reads the connection settings, query and threshold from its
 * parameters, rejects the run as Invalid when a required one is blank, resolves the port, and
 * hands everything to MySqlQueryDurationFuncs.getMySQLDuration with the Result it created. That
 * method runs a chain of gates in order: threshold parsing, a keyword check, a library injection
 * check, then connect and timed execution. Each gate runs only while the Result's State is still
 * Ok, so the first failure decides the outcome. It writes per-step ResultValues and a text
 * overview into the Result, after which execute appends a summary value.
 */
namespace QuaneVex.Agents.MySqlQueryDurationAgent
{
    using System;
    using System.Linq;
    using DataTypes.Agents;
    using DataTypes.Enums;
    using Agent.Common.Database;
    using log4net;
    using System.Diagnostics;
    using Agent.Generics;
    using System.Text;
    using System.Text.RegularExpressions;

    [Agent("MySqlQueryDurationAgent", "0C44721E-BF57-4c39-AE00-8A8744A3DBAF", true
        , Author = "Jane Developer", Version = "1.0", CreateDate = "21.08.2008", Category = "Database")]
    public class MySqlQueryDurationAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlQueryDurationAgent));
        // Function class which executes the database query
        private MySqlQueryDurationFuncs funcs = new MySqlQueryDurationFuncs();

        /// <summary>
        /// Returns Invalid without a summary value when a required parameter is blank. Otherwise
        /// the Result passed through getMySQLDuration gets a "summary" value mirroring its final
        /// State, including after an exception caught here.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                // get parameters from configration
                if (!no_arguments())
                {
                    string databaseName = Parameter["DatabaseName"];
                    string server = Parameter["DBServer"];
                    string username = Parameter["Username"];
                    string password = Parameter["Password"];
                    string sqlQuery = Parameter["Query"];
                    string maxQueryDurationRaw = Parameter["maxQueryDuration"];

                    //if there is a port parameter
                    //Port empty? Use standard port for mysql
                    //No port set in agent values? Use standard port for mysql
                    string port = "3306";
                    // Port is optional: blank or "0" both fall back to 3306, so Port=0 connects on
                    // 3306. Any other text is passed on unchecked and is only parsed as a number
                    // when the connection is built.
                    if (!isParameterEmpty("Port"))
                    {
                        port = Parameter["Port"];
                        if (port.Equals("0"))
                        {
                            port = "3306";
                        }
                    }

                    // getMySQLDuration fills in and returns the same Result object and wraps its
                    // work in its own catch-all, so the catch below mainly covers reading the
                    // parameters.
                    result = funcs.getMySQLDuration(databaseName, server, port, username,
                    password, sqlQuery, maxQueryDurationRaw, result);
                }
                else
                {
                    result.State = ResultState.Invalid;
                    return result;
                }
            }
            catch (System.Exception e)
            {
                // Adds an extra unknwownInitErr value; the summary added after the try block then
                // carries the same Error state.
                log4.Error("MySQLQueryDuration execute, init", e);
                result.Message = "An unknown error has occured during the initialisation of our MySQL Query Duration check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.Error;
                result.addValue("unknwownInitErr", new ResultValue(result.State));
            }

            ResultValue returnVal = new ResultValue(result.State);
            result.addValue("summary", returnVal);

            return result;
        }

        //Returns true, if one used parameter is empty
        //Returns false, if each parameter contains a value
        public bool no_arguments()
        {
            // Port is left out here because execute supplies a default for it.
            if (isParameterEmpty("DatabaseName") || isParameterEmpty("DBServer") ||
                isParameterEmpty("Username") || isParameterEmpty("Password") ||
                isParameterEmpty("Query") || isParameterEmpty("maxQueryDuration"))
            {
                return true;
            }
            return false;
        }
    }

    /* Executes the agent functions */
    internal class MySqlQueryDurationFuncs
    {
        // Logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlQueryDurationAgent));
        //MySQL connection
        private MySQL mySql;

        //executes the database querys
        public Result getMySQLDuration(string databaseName, string server, string port, string username,
            string password, string sqlQuery, string maxQueryDurationRaw, Result result)
        {
            //Overview of the selected values
            StringBuilder overview = new StringBuilder();
            //Duration, how long the queries should take at maximum
            int maxQueryDuration = 0;

            // Every step below appends to overview, which becomes result.Message at the end on
            // every path, so these header lines appear even when a check fails.
            try
            {
                overview.AppendLine("MySQL-Query Duration Overview");
                overview.AppendLine("------------------------------------");

                //Convert maxQueryDuration to int. Causes an error if the vaule isn't valid
                try
                {
                    // A comma is turned into a dot before parsing. int.Parse accepts only whole
                    // numbers, so "500" gives 500, while text that fails to parse lands in the
                    // catch below and sets Error.
                    if (maxQueryDurationRaw.Contains(','))
                    {
                        maxQueryDurationRaw = maxQueryDurationRaw.Replace(',', '.');
                    }
                    maxQueryDuration = int.Parse(maxQueryDurationRaw);
                }
                catch (Exception e)
                {
                    log4.Error("MySQL-Query Duration, funcs, duration error", e);
                    overview.AppendLine("--Error: Please check the entered maximum duration");
                    ResultValue errDurVal = new ResultValue(ResultState.Error);
                    // The entered text, after any comma replacement, is stored as errVal so the
                    // report shows what was supplied.
                    errDurVal.addValue("errVal", maxQueryDurationRaw);
                    result.addValue("convertErr", errDurVal);
                    result.State = ResultState.Error;
                }

                // Stop if there was an error during thresholdconvertation
                if (result.State == ResultState.Ok)
                {
                    // MeasurementValues is created only once the threshold has parsed, and every
                    // later write to it happens inside this branch, so those writes never find it
                    // unset.
                    result.MeasurementValues = new MeasurementValues(maxQueryDuration, MeasurementUnit.MilliSeconds);
                    //set an error if someone tried to enter an insert, update, delete command
                    //Because this is a potential sql injection
                    if (Regex.IsMatch(sqlQuery, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                    {
                        // The pattern matches INSERT, UPDATE or DELETE as whole words in any case.
                        // So "delete from t" is rejected, while a column named "updated_at" is
                        // not, because \b needs a word boundary right after the keyword.
                        overview.AppendLine("--Error: Only SELECT Commands are allowed");
                        result.State = ResultState.Error;
                        ResultValue comNotAllowedVal = new ResultValue(ResultState.Error);
                        result.addValue("comNotAllowedVal", comNotAllowedVal);
                    }

                    // Stop if there was an error during the sql statement checking
                    if (result.State == ResultState.Ok)
                    {
                        try
                        {
                            // checkForSQLInjection signals a problem by throwing; its message is
                            // shown in the overview and kept in the sqlInjErrVal entry.
                            DatabaseManager.checkForSQLInjection(sqlQuery);
                        }
                        catch (Exception e)
                        {
                            overview.AppendLine("--Error: " + e.Message.ToString());
                            ResultValue sqlInjErrVal = new ResultValue(ResultState.Error);
                            sqlInjErrVal.addValue("message", e.Message.ToString());
                            result.addValue("sqlInjErrVal", sqlInjErrVal);
                            result.State = ResultState.Error;
                        }

                        // Stop if there was an error during the sql injection check
                        if (result.State == ResultState.Ok)
                        {
                            // A DatabaseManager without a connection is created up front, so the
                            // finally block below always has an object to disconnect and dispose,
                            // even if building the MySQL connection throws first.
                            DatabaseManager dbManager = new DatabaseManager();
                            Stopwatch stopWatch = new Stopwatch();

                            //Database connect
                            try
                            {
                                // int.Parse on the port runs inside this try, so a non-numeric
                                // port is handled by the general catch below rather than escaping.
                                mySql = new MySQL(databaseName, server, int.Parse(port), username, password);
                                dbManager = new DatabaseManager(mySql);

                                if (dbManager.dbConnect())
                                {
                                    // The stopwatch wraps only sendSqlCommand, so connection time
                                    // is excluded from the measured duration.
                                    stopWatch.Start();
                                    dbManager.sendSqlCommand(sqlQuery, true);
                                    stopWatch.Stop();

                                    TimeSpan ts = stopWatch.Elapsed;

                                    // The stored and reported duration is rounded to one decimal,
                                    // so 12.345 ms becomes 12.3. The threshold comparison uses the
                                    // unrounded value and is strict, so a run exactly equal to the
                                    // threshold counts as OK.
                                    result.MeasurementValues.setValue("Duration MySql Query", Math.Round(ts.TotalMilliseconds, 1));

                                    if (ts.TotalMilliseconds > maxQueryDuration)
                                    {
                                        ResultValue durVal = new ResultValue(ResultState.Error);
                                        durVal.addValue("duration", Math.Round(ts.TotalMilliseconds, 1));
                                        result.addValue("durVal", durVal);
                                        result.State = ResultState.Error;
                                        overview.AppendLine("--Error: Duration too high: " + Math.Round(ts.TotalMilliseconds, 1) + " ms (Threshold: " + maxQueryDuration + " ms)");
                                    }
                                    else
                                    {
                                        ResultValue durVal = new ResultValue(ResultState.Ok);
                                        durVal.addValue("duration", Math.Round(ts.TotalMilliseconds, 1));
                                        result.addValue("durVal", durVal);
                                        overview.AppendLine("--OK: Duration: " + Math.Round(ts.TotalMilliseconds, 1) + " ms (Threshold: " + maxQueryDuration + " ms)");
                                    }
                                }
                                else
                                {
                                    // dbConnect returning false, rather than throwing, is reported
                                    // as notOpenErr and no duration is measured.
                                    result.State = ResultState.Error;
                                    result.addValue("notOpenErr", new ResultValue(result.State));
                                    overview.AppendLine("Could not open connection to the database");
                                }
                            }
                            catch (SQLExpressionException e)
                            {
                                // This handler must come before the general catch below, which
                                // would otherwise take SQLExpressionException too. It records the
                                // exception's MessageValue as the duration measurement.
                                log4.Debug("saving measurements for mysql duration agent in sql exception, Row Count is " + e.MessageValue);
                                result.MeasurementValues.setValue("Duration MySql Query", e.MessageValue);
                                log4.Debug("saved in sql exception");

                                ResultValue queryErrVal = new ResultValue(ResultState.Error);
                                result.addValue("queryErr", queryErrVal);
                                result.State = ResultState.Error;
                            }
                            catch (Exception e)
                            {
                                log4.Debug("MySQL Query Duration, query ex", e);
                                overview.AppendLine("--Error: Failed to execute MySQL Query Duration");

                                //Saving Row count measurement
                                result.MeasurementValues.setValue("Row Count", 0d);

                                //getting error message from exception
                                string exMessage = e.Message.ToLower();
                                // Lower-casing lets the substring tests below match whatever
                                // capitalisation the driver uses. Only the first matching reason
                                // is recorded, and any other message falls through to queryErr.
                                log4.Debug("Message in lower case: " + exMessage);

                                //checking if it's one of the common errors
                                if (exMessage.Contains("access denied for user"))
                                {
                                    ResultValue accessErrVal = new ResultValue(ResultState.Error);
                                    overview.AppendLine("--Reason: Access denied");
                                    result.addValue("accessErr", accessErrVal);
                                }
                                else if (exMessage.Contains("unknown database"))
                                {
                                    ResultValue unknownDBErrVal = new ResultValue(ResultState.Error);
                                    overview.AppendLine("--Reason: Unknown database");
                                    result.addValue("unknownDBErr", unknownDBErrVal);
                                }
                                else if (exMessage.Contains("unable to connect to any of the specified mysql hosts"))
                                {
                                    ResultValue hostErrVal = new ResultValue(ResultState.Error);
                                    overview.AppendLine("--Reason: Unable to connect");
                                    result.addValue("hostErr", hostErrVal);
                                }
                                else if (exMessage.Contains("table") && exMessage.Contains("exist -2147467259"))
                                {
                                    // Needs both "table" and the fixed "exist" text with its code
                                    // in the message; a message with only one of them falls
                                    // through to the unknown reason.
                                    ResultValue tableErrVal = new ResultValue(ResultState.Error);
                                    overview.AppendLine("--Reason: Table doesn't exist");
                                    result.addValue("tableErr", tableErrVal);
                                }
                                else
                                {
                                    ResultValue queryErrVal = new ResultValue(ResultState.Error);
                                    overview.AppendLine("--Reason: Unknown error");
                                    result.addValue("queryErr", queryErrVal);
                                }

                                // State is set once after the branches because every reason above
                                // is an error.
                                result.State = ResultState.Error;
                            }
                            finally
                            {
                                //Ensures duration check cancelation during database connect state
                                try
                                {
                                    // If sendSqlCommand threw, the stopwatch is still running when
                                    // control reaches here, so it is stopped before cleanup.
                                    if (stopWatch.IsRunning)
                                    {
                                        stopWatch.Stop();
                                    }
                                }
                                catch (Exception)
                                {
                                    //unknown error during cancelation. Ignore it
                                }
                                //Database disconnect and dispose
                                dbManager.dbDisconnect();
                                // Disconnect and dispose run on every path through the connect
                                // step, including a failed connect and a thrown query.
                                dbManager.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catch-all for anything the inner handlers miss; it adds unknownErr without
                // removing values added earlier.
                log4.Error("MySQL-Query Duration, funcs, unknown error", e);
                overview.AppendLine("An unknown error occured during the execution of our MySQL-Query Duration check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Message is overwritten with the overview on every path here, so nothing set on
            // result.Message before this call survives.
            result.Message = overview.ToString();
            return result;
        }
    }
}
