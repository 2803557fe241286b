/*
 * Runs a user-supplied query against an Oracle service, counts the returned rows and judges that
 * count with an RPN expression in which [v] stands for the count. getOracleQueryInfo passes
 * through a fixed chain of gates: keyword filter, connection open, open-state check, injection
 * check, then query and evaluation. Each gate is guarded by result.State == OK, so the first
 * failure sets ERROR, adds a named ResultValue and skips the rest. All findings accumulate as
 * lines in one StringBuilder that becomes result.Message at the end on every path.
 */
using log4net;
using System;
using System.Text;
using System.Text.RegularExpressions;

using System.Data;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;
using Oracle.ManagedDataAccess.Client;
using System.Collections;
using QuaneVex.Agent.Common.SpecialFunctions;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agent;

namespace QuaneVex.Agents.OracleDBQueryAgent
{
    class OracleDBQueryFuncs
    {
        /// <summary>
        /// Typed with the agent class, so entries appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleDBQueryAgent));

        public OracleDBQueryFuncs()
        {
        }

        //Get overview over Oracle DB Query
        public Result getOracleQueryInfo(string serviceName, string server, string port, string username, string password, string sqlQuery,string expression,Result result)
        {
            // Collects every report line; it is written to result.Message only after all branches,
            // including the outer catch.
            StringBuilder message = new StringBuilder();
            try
            {

                message.AppendLine("Oracle DB Query Overview");
                message.AppendLine("------------------------------------");

                // Replaces the measurement values the agent created, so the "Row Count" set later
                // lands in this fresh instance.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);

                string connectionString=GenerateConnectionString(server,port,serviceName,username,password);

                //check for insert and other illegal commands
                if (Regex.IsMatch(sqlQuery, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                {
                    // The match is whole-word and case-insensitive: "delete from t" matches, while
                    // a table named UPDATES does not, because \b needs a non-word character after
                    // the keyword.
                    message.AppendLine("--Error: Only SELECT Commands are allowed");
                    result.State = ResultState.ERROR;
                    ResultValue NotAllowedRV = new ResultValue(ResultState.ERROR);
                    result.addValue("comNotAllowedVal", NotAllowedRV);
                }

                // Everything below runs only if the incoming result is OK, so a caller passing a
                // non-OK result gets just the header lines.
                if (result.State == ResultState.OK)
                {
                    int rowcount = 0;
                    

                    // The using block disposes the connection even when an exception escapes the
                    // inner handlers.
                    using (OracleConnection con = new OracleConnection(connectionString))
                    {
                        try
                        {
                            con.Open();

                        }
                        catch (OracleException e)
                        {
                            // The driver's message goes both into the text report and into the
                            // connErr value.
                            log4.Error("Oracle DB Query Connect failed", e);

                            message.AppendLine("No connection to the Oracle DB possible! Reason: " + e.Message);
                            ResultValue noConnRV = new ResultValue(ResultState.ERROR);
                            noConnRV.addValue("message", e.Message);
                            result.addValue("connErr", noConnRV);

                            result.State = ResultState.ERROR;

                        }
                        catch (Exception e)
                        {
                            log4.Error("Oracle DB Query Connect failed,normal exception", e);

                            message.AppendLine("No connection to the Oracle DB possible!");
                            // This branch does not set State to ERROR, so control reaches the
                            // open-state check below, which then reports the connection as not
                            // open.
                            if (e.Message.ToLower().Contains("erfordert version 8.1.7"))
                            {
                                ResultValue noConnRVv = new ResultValue(ResultState.ERROR);
                                message.AppendLine("Please make sure all the needed Oracle Libs are either installed via the Oracle Server or are added to the QuaneVex directory");
                                result.addValue("versErr", noConnRVv);

                            }
                            else
                            {
                                ResultValue noConnRVo = new ResultValue(ResultState.ERROR);
                                noConnRVo.addValue("message", e.Message.ToString());
                                result.addValue("connErr", noConnRVo);

                                result.State = ResultState.ERROR;
                            }
                        }

                        if (result.State == ResultState.OK)
                        {
                            //check if connection is open
                            if (con.State != ConnectionState.Open)
                            {
                                // Catches an Open that returned without throwing yet left the
                                // connection unusable, as well as the version branch above.
                                result.State = ResultState.ERROR;
                                result.addValue("notOpenErr", new ResultValue(ResultState.ERROR));
                                message.AppendLine("Could not open connection to the database");

                            }
                            else
                            {

                                try
                                {
                                    try
                                    {
                                        // Any exception thrown here is treated as a rejection, and
                                        // its message is reported under sqlInjErrVal.
                                        DatabaseManager.checkForSQLInjection(sqlQuery);
                                    }
                                    catch (Exception e)
                                    {
                                        message.AppendLine("--Error: " + e.Message.ToString());
                                        ResultValue NotAllowedRV = new ResultValue(ResultState.ERROR);
                                        NotAllowedRV.addValue("message", e.Message.ToString());
                                        result.addValue("sqlInjErrVal", NotAllowedRV);
                                        result.State = ResultState.ERROR;
                                    }

                                    if (result.State == ResultState.OK)
                                    {

                                        OracleCommand myCommand = con.CreateCommand();
                                        myCommand.CommandText = sqlQuery;
                                        // Rows are only counted, never read, but the whole result
                                        // set is still pulled through the reader.
                                        OracleDataReader myReader = myCommand.ExecuteReader();

                                        while (myReader.Read())
                                        {
                                            rowcount++;
                                        }

                                        RPNParser parser = new RPNParser();



                                        // The count is turned into a string and passed through
                                        // formatNumeric so it can be spliced into the expression
                                        // text.
                                        string formatedR = parser.formatNumeric(rowcount.ToString());

                                        //Replace variable with inputs
                                        string formulaR = expression.Replace("[v]", formatedR);


                                        // With 12 rows, and formatNumeric returning "12", "[v] >
                                        // 0" becomes "12 > 0" and is evaluated as Int64. The
                                        // result is parsed as a Boolean, so an expression without
                                        // a true/false outcome throws here and ends up as
                                        // queryErr.
                                        ArrayList postFixNotationR = parser.GetPostFixNotation(formulaR, Type.GetType("System.Int64"), false);
                                        bool eventOccuredR = Boolean.Parse((parser.EvaluateRPN(postFixNotationR, Type.GetType("System.Int64"), ((Hashtable)null)).ToString()));

                                        // The count is recorded whether the expression passes or
                                        // fails.
                                        result.MeasurementValues.setValue("Row Count", rowcount);

                                        // The expression describes the healthy condition; false
                                        // marks the check as failed.
                                        if(!eventOccuredR)
                                        {
                                            ResultValue SQLErrorRV = new ResultValue(ResultState.ERROR);
                                            SQLErrorRV.addValue("rowCount", rowcount);
                                            result.addValue("rowVal", SQLErrorRV);

                                            result.State = ResultState.ERROR;


                                            message.AppendLine("--Error: Row count : " + rowcount.ToString());
                                            
                                        }
                                        else
                                        {
                                            ResultValue OKRV = new ResultValue(ResultState.OK);
                                            OKRV.addValue("rowCount", rowcount);
                                            result.addValue("rowVal", OKRV);
                                            message.AppendLine("--OK: Command Success: Selected " + rowcount.ToString() + " rows!");
                                        }

                                        //close connection
                                        try
                                        {
                                            // Close errors are ignored, since the surrounding
                                            // using still disposes the connection; on exception
                                            // paths only that disposal closes it.
                                            con.Close();
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                catch (OracleException e)
                                {
                                    //Table not existing
                                    if (e.Message.ToLower().Contains("ora-00942"))
                                    {
                                        // Detected by text match on the lower-cased message rather
                                        // than by an error number property.
                                        message.AppendLine("Table not found");

                                        ResultValue TabErrRV = new ResultValue(ResultState.ERROR);
                                        result.addValue("tabErr", TabErrRV);

                                        result.State = ResultState.ERROR;
                                    }
                                    else
                                    {
                                        // Query failures are logged at Debug level, unlike
                                        // connection failures, which use Error.
                                        log4.Debug("Oracle DB Query, query ex", e);

                                        message.AppendLine("--Error: Failed to execute oracle query");

                                        ResultValue NotExecutedRV = new ResultValue(ResultState.ERROR);
                                        result.addValue("queryErr", NotExecutedRV);

                                        result.State = ResultState.ERROR;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Also covers non-Oracle failures after the connection opened,
                                    // such as Boolean.Parse rejecting the expression result.
                                    log4.Debug("Oracle DB Query, query ex", e);

                                    message.AppendLine("--Error: Failed to execute oracle query");

                                    ResultValue NotExecutedRV = new ResultValue(ResultState.ERROR);
                                    result.addValue("queryErr", NotExecutedRV);

                                    result.State = ResultState.ERROR;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything not handled above, for example a null query reaching
                // Regex.IsMatch, which throws ArgumentNullException.
                log4.Error("OracleDBQuery, funcs, unknown error", e);

                message.AppendLine("An unknown error occured during the execution of our Oracle DB Query check");
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));

                result.State = ResultState.ERROR;
            }

            result.Message = message.ToString();
            return result;
        }

        //Generates the ConnectionString
        private string GenerateConnectionString(string host, string port, string serviceName, string user, string password)
        {
            // Builds an inline connect descriptor with a dedicated server connection. For example,
            // host db1, port 1521 and service ORCL give "HOST = db1", "PORT = 1521" and
            // "SERVICE_NAME = ORCL". The user and password are appended to the same string.
            return "Data Source=( DESCRIPTION = ( ADDRESS_LIST = ( ADDRESS = ( PROTOCOL = TCP )( HOST = " + host + " )( PORT = " + port + " ) ) )( CONNECT_DATA = ( SERVER = DEDICATED )( SERVICE_NAME = " + serviceName + " ) ) ); User Id= " + user + "; Password = " + password + ";";
        }
    }
}
