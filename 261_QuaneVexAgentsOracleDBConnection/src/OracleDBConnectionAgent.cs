/*
 * Checks whether an Oracle database can be reached by opening one connection and timing how long
 * the open takes. The agent's execute method checks the required parameters and picks a port, then
 * passes everything to the helper class. The helper builds a descriptor-style connection string,
 * opens the connection, and fills the same Result with a state, named values, a timing measurement
 * and a text report. Errors are caught at two levels: the helper turns its own exceptions into
 * error entries, and execute catches anything that escapes during setup. Except when a required
 * parameter is missing, execute finishes by adding a "summary" value that mirrors the final state.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Data;
using log4net;
using Oracle.ManagedDataAccess.Client;

namespace QuaneVex.Agents.OracleDBConnectionAgent
{
    [QuaneVex.DataTypes.Agents.Agent("OracleDBConnectionAgent", "E40F6551-52B5-48ab-8470-63C69CE94105", true, Author = "Jane Doe", Version = "1.0", CreateDate = "26.08.2008", Category = "Database")]
    public class OracleDBConnectionAgent : GenericAgent
    {
        //Logging
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleDBConnectionAgent));

        /// <summary>
        /// The helper has no instance fields besides its static logger, so one instance can be
        /// reused by every execute call.
        /// </summary>
        private OracleDBConnectionFuncs funcs = new OracleDBConnectionFuncs();

        public override Result execute()
        {
            var result = new Result("main", 100, Guid);
            new MeasurementValues(MeasurementUnit.Milliseconds);

            try
            {
                // If any required parameter is missing, execute returns early with
                // InitializationError and never adds the "summary" value below.
                if (no_arguments())
                {
                    result.State = ResultState.InitializationError;
                    return result;
                }
                // The port falls back to 1521 when the parameter is empty or exactly "0". For
                // example, "0" becomes "1521" and "1600" stays "1600". Any other text goes into
                // the connection string unchecked.
                String port = "1521";
                if (!isParameterEmpty("Port"))
                {
                    port = Parameter["Port"];
                    if (port.Equals("0"))
                        port = "1521";
                }

                String serviceName = Parameter["DatabaseName"];
                String server = Parameter["DBServer"];
                String username = Parameter["Username"];
                String password = Parameter["Password"];

                // The helper returns the same Result object it was given, after setting its state,
                // values and Message.
                result = funcs.getOracleDBConnection(serviceName, server, port, username, password, result);
            }
            catch (Exception ex)
            {
                // The helper catches its own exceptions, so this handler mainly covers reading the
                // parameters; it replaces any Message already set.
                log4.Error("OracleDBConnection execute, init", ex);
                result.Message = "An unknown error has occured during the initialisation of our Oracle DB Connection check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.UnknownError;
                result.addValue("unknowniniterr", new ResultValue(result.State));
            }

            // The summary copies whatever state is final, including UnknownError set by either
            // catch block.
            var summary = new ResultValue(result.State);

            result.addValue("summary", summary);

            return result;
        }

        /// <summary>
        /// Port is optional, so only these four parameters make the check fail.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("DatabaseName") || isParameterEmpty("DBServer") || isParameterEmpty("Username") || isParameterEmpty("Password"))
                return true;
            else
                return false;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    //Funcs
    class OracleDBConnectionFuncs
    {
        //Logging
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleDBConnectionAgent));

        /// <summary>
        /// Every path that reaches the end sets result.Message to the accumulated report, replacing
        /// any earlier message, and returns the result that was passed in.
        /// </summary>
        public Result getOracleDBConnection(String serviceName, String server, String port, String username, String password, Result result)
        {
            var statusbuild = new System.Text.StringBuilder();
            try
            {
                statusbuild.AppendLine("Oracle DB Connect Overview");
                statusbuild.AppendLine("------------------------------------");

                // A fresh MeasurementValues replaces any existing one before "Connection-Time" is
                // recorded.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Milliseconds);

                // The using block disposes the connection even when Open throws. Building the
                // string or constructing the connection happens outside the inner try, so failures
                // there land in the outer catch.
                using (OracleConnection oracleCon = new OracleConnection(GenerateConnectionString(server, port, serviceName, username, password)))
                {
                    TimeSpan data = new TimeSpan();
                    try
                    {
                        // Connect to the database and measure the connection time. 
                        var start = DateTime.Now;

                        oracleCon.Open();

                        // Only Open is timed. For example, a gap of 0.1234567 s gives
                        // TotalMilliseconds 123.4567, which is rounded to 123.457.
                        data = DateTime.Now - start;

                        // Open returned without throwing but the state is not Open, so this is
                        // recorded as "notOpenErr" instead of a timing.
                        if (oracleCon.State != ConnectionState.Open)
                        {
                            result.State = ResultState.UnknownError;
                            result.addValue("notOpenErr", new ResultValue(ResultState.UnknownError));
                            statusbuild.AppendLine("Could not open connection to the database");
                        }
                        else
                        {
                            ResultValue value = new ResultValue(ResultState.Ok);
                            // The same rounded time is reported three ways: as "conTime" inside
                            // "connTimeVal", as the "Connection-Time" measurement, and in the
                            // report text.
                            value.addValue("conTime", Math.Round(data.TotalMilliseconds, 3));
                            result.addValue("connTimeVal", value);

                            result.MeasurementValues.setValue("Connection-Time", Math.Round(data.TotalMilliseconds, 3));

                            statusbuild.AppendLine("Connection was successfull! ( " + Math.Round(data.TotalMilliseconds, 3) + " milliseconds )");
                            try
                            {
                                // Errors from Close are swallowed so a connection that was
                                // measured successfully is not turned into a failure; disposal
                                // still runs at the end of the using block.
                                oracleCon.Close();
                            }
                            catch (Exception)
                            { }
                        }
                    }
                    catch (OracleException oraEx)
                    {
                        // OracleException is caught before the general Exception handler because
                        // it is the more specific type; its message is stored under "connErr".
                        log4.Error("Oracle DB Connection failed", oraEx);
                        statusbuild.AppendLine("No connection to the Oracle DB possible! Reason: " + Environment.NewLine + oraEx.Message);

                        ResultValue error = new ResultValue(ResultState.UnknownError);
                        error.addValue("message", oraEx.Message);
                        result.addValue("connErr", error);
                        result.State = ResultState.UnknownError;
                    }
                    catch (Exception oEx)
                    {
                        log4.Error("Oracle Health Connect failed,normal exception", oEx);
                        statusbuild.AppendLine("No connection to the Oracle DB possible! Reason: " + Environment.NewLine + oEx.Message);
                        // This branch matches a localized message text and, unlike the other
                        // failure paths, adds "versErr" instead of "connErr".
                        if (oEx.Message.ToLower().Contains("erfordert version 8.1.7"))
                        {
                            ResultValue error = new ResultValue(ResultState.UnknownError);
                            statusbuild.AppendLine("Please make sure all the needed Oracle Libs are either installed via the Oracle Server or are added to the QuaneVex directory");
                            result.addValue("versErr", error);
                            result.State = ResultState.UnknownError;
                        }
                        else
                        {
                            // Any other exception is treated like an Oracle failure and stores its
                            // message under "connErr".
                            ResultValue error = new ResultValue(ResultState.UnknownError);
                            error.addValue("message", oEx.Message);
                            result.addValue("connErr", error);
                            result.State = ResultState.UnknownError;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This handler records only "unknownErr" and no exception message, unlike the
                // inner handlers.
                log4.Error("OracleDBConnection, funcs, unknown error", ex);
                statusbuild.AppendLine("An unknown error occured during the execution of our OracleDBConnection check");
                result.addValue("unknownErr", new ResultValue(ResultState.UnknownError));
                result.State = ResultState.UnknownError;
            }
            result.Message = statusbuild.ToString();
                return result;
        }

        /// <summary>
        /// Values are inserted into the descriptor exactly as given. For example, host "db01" and
        /// port "1521" produce "( HOST = db01 )( PORT = 1521 )", with TCP as the protocol and a
        /// dedicated server connection.
        /// </summary>
        private string GenerateConnectionString(String host, String port, String serviceName, String user, String password)
        {
            return "Data Source=" +
                    "( " +
                        "DESCRIPTION = " +
                        "( " +
                            "ADDRESS_LIST = " +
                            "( " +
                                "ADDRESS = " +
                                "( PROTOCOL = TCP )" +
                                "( HOST = " + host + " )" +
                                "( PORT = " + port + " )" +
                            " )" +
                        " )" +
                        "( CONNECT_DATA = " +
                            "( SERVER = DEDICATED )" +
                            "( SERVICE_NAME = " + serviceName + " )" +
                        " )" +
                    " ); " +
                    "User Id= " + user + "; " +
                    "Password = " + password + ";";
        }
    }
}
