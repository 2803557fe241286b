/*
 * Performs the MySQL connection test and records the outcome on the caller's Result. It builds a
 * MySQL object and a DatabaseManager from the parameters and times dbConnect with a stopwatch. The
 * outcome is stored as a "MySQL Connect" measurement of 1 or 0 plus a named ResultValue.
 * Exceptions are sorted by phrases found in their lowercased message. A text report is built up on
 * every path and becomes the Result's message, and the finally block stops the timer and
 * disconnects whatever the outcome.
 */
using System;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Common.Database;
using System.Diagnostics;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.MySqlDBConnectionAgent
{
    internal class MySqlDBConnectionFuncs
    {
        /// <summary>
        /// This field is replaced at the start of every getMySqlConnection call, so it only ever
        /// reflects the most recent check.
        /// </summary>
        MySQL mySql = new MySQL();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlDBConnectionAgent));

        /// <summary>
        /// Public function - name is self explaining
        /// </summary>
        public Result getMySqlConnection(string databaseName, string server, string port, string username, string password, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MySQL Connect Overview");
            sb.AppendLine("------------------------------------");
            // This object is created up front so the finally block has a manager to disconnect
            // even if building the MySQL object throws.
            DatabaseManager dbManager = new DatabaseManager();

            Stopwatch swDurationInterruption = new Stopwatch();

            try
            {
                // int.Parse throws on a non-numeric port. The exception matches none of the known
                // phrases below, so it is reported as unknownErr.
                mySql = new MySQL(databaseName, server, int.Parse(port), username, password);
                // Starting new DatabaseManager
                dbManager = new DatabaseManager(mySql);
                // This replaces any measurement values already on the result, leaving only the
                // connect flag set below.
                result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Number);

                // Connecting to database.
                swDurationInterruption.Start();
                // The stopwatch covers only dbConnect. For a 42 ms connect, the report line ends
                // in "42" with no unit and conTime holds 42.
                if (dbManager.dbConnect())
                {
                    swDurationInterruption.Stop();

                    // Starting main code
                    result.MeasurementValues.setValue("MySQL Connect", 1);
                    sb.AppendLine("Connecting to MySQL database successfull in " + swDurationInterruption.ElapsedMilliseconds );

                    ResultValue successVal = new ResultValue(ResultState.Ok);
                    successVal.addValue("conTime", swDurationInterruption.ElapsedMilliseconds);

                    result.addValue("successVal", successVal);


                }
                else
                {
                    swDurationInterruption.Stop();
                    result.MeasurementValues.setValue("MySQL Connect", 0);
                    log4.Error("MySQLConnection, funcs, Could not connect");
                    sb.AppendLine("Could not connect to MySQL database");
                    result.addValue("failErr", new ResultValue(ResultState.Critical));
                    // Only failure paths set State; on success it is left as the caller provided
                    // it.
                    result.State = ResultState.Critical;


                }
            }
            catch (Exception ex)
            {
                log4.Debug("MySQL Connection, ex", ex);
                sb.AppendLine("--Error: Failed to execute MySQL Connection Check");
                result.State = ResultState.Critical;
                
                // Lowercasing makes the checks case-insensitive. The branches are tested in order
                // and only the first match adds a value, so a message containing both "access
                // denied for user" and "unknown database" yields accessErr only.
                string exTmpMsg = ex.Message.ToLower();
                log4.Debug("Message in lower case: " + exTmpMsg);
                if (exTmpMsg.Contains("access denied for user"))
                {
                    ResultValue ex1ResultValueAcessErr = new ResultValue(ResultState.Critical);
                    sb.AppendLine("--Reason: Access denied");
                    result.addValue("accessErr", ex1ResultValueAcessErr);
                }
                else if (exTmpMsg.Contains("unknown database"))
                {
                    ResultValue ex2ResultValueUnknwonDBErr = new ResultValue(ResultState.Critical);
                    sb.AppendLine("--Reason: Unknown database");
                    result.addValue("unknownDBErr", ex2ResultValueUnknwonDBErr);
                }
                else if (exTmpMsg.Contains("unable to connect to any of the specified mysql hosts"))
                {
                    ResultValue ex3ResultValueHostErr = new ResultValue(ResultState.Critical);
                    sb.AppendLine("--Reason: Unable to connect");
                    result.addValue("hostErr", ex3ResultValueHostErr);
                }
                else if (exTmpMsg.Contains("table") && exTmpMsg.Contains("exist -2147467259")) //docs: table 'todos' does not exist -2147467259
                {
                    ResultValue resultTableErr = new ResultValue(ResultState.Critical);
                    sb.AppendLine("--Reason: Table doesn't exist");
                    result.addValue("tableErr", resultTableErr);
                }
                else
                {
                    ResultValue resultUnknownErr = new ResultValue(ResultState.Critical);
                    sb.AppendLine("An unknown error occured during the execution of our MySQLConnection check");
                    sb.AppendLine("--Reason: Unknown error");
                    result.addValue("unknownErr", resultUnknownErr);
                }
            }
            finally
            {
                try
                {
                    if (swDurationInterruption.IsRunning)
                    {
                        swDurationInterruption.Stop();
                    }
                }
                catch (Exception) { }
                // Disconnect errors are swallowed so the method still reaches the message
                // assignment and returns the result.
                try
                {
                    dbManager.dbDisconnect();
                    dbManager = null;
                }
                catch {}
            }
            // This overwrites any earlier message with the full report, on success and failure
            // alike.
            result.Message = sb.ToString();
            return result;
        }
    }
}
