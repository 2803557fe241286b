/*
 * Runs one read-only MySQL query and turns it into a monitoring result. First it screens the query
 * text, then it opens a connection and counts the returned rows, optionally sampling up to 25
 * first-column values. Finally it checks the count against a user expression evaluated by
 * RPNParser. Each stage runs only while the passed-in result is still Successful. Every failure
 * adds a named ResultValue, sets the state to Failure and appends a line to a text report, which
 * becomes the result's message at the end. The row count is also stored as the "Row Count"
 * measurement.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.Database;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using QuaneVex.Agent.Common.SpecialFunctions;

using log4net;

namespace QuaneVex.Agents.MySqlDBQueryAgent
{
    class MySqlDBQueryFuncs
    {
        #region # private objects #
        /// <summary>
        /// Uses the agent's type as the logger key, so these messages appear under the agent's
        /// logger and not under this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlDBQueryAgent));

        /// <summary>
        /// Replaced with a new connection object on each call that gets past the query screening.
        /// </summary>
        private MySQL mySql;
        #endregion

        /// <summary>
        /// Modifies and returns the same Result instance it receives. The caller's state before the
        /// call acts as the gate for all of the work.
        /// </summary>
        public Result getMySQLQueryCheck(string databaseName, string server, string port, string username, string password, string sqlQuery, string expression, bool showQueryDetails, Result result)
        {
            #region init variables
            StringBuilder resMessage = new StringBuilder();
            // Measurement values are recreated on each call, so values from an earlier run do not
            // carry over.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Absolut);
            #endregion
            try
            {
                // This parameterless manager stays in place if building the MySQL object throws,
                // for example on a non-numeric port. The finally block then still has an object to
                // call dbDisconnect on.
                DatabaseManager dbManager = new DatabaseManager();

                resMessage.AppendLine("MySQL-Query Overview");
                resMessage.AppendLine("------------------------------------");

                // If the incoming state is not Successful, nothing runs and the message holds only
                // the two header lines.
                if (result.State == ResultState.Successful)
                {
                    #region check sql injection
                    try
                    {
                        // A rejection is signalled by an exception, and its message is copied into
                        // the report and into "sqlInjErr".
                        DatabaseManager.checkForSQLInjection(sqlQuery);
                    }
                    catch (Exception e)
                    {
                        resMessage.AppendLine("--Error: " + e.Message.ToString());
                        ResultValue sqlInjVal = new ResultValue(ResultState.Failure);
                        sqlInjVal.addValue("message", e.Message.ToString());
                        result.addValue("sqlInjErr", sqlInjVal);
                        result.State = ResultState.Failure;
                    }
                    #endregion
                    if (result.State == ResultState.Successful)
                    {
                        #region check command type
                        // Only whole words count, so a SELECT naming a column like "UPDATED_AT"
                        // passes.
                        if (Regex.IsMatch(sqlQuery, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                        {
                            // Rejected statements never reach the database, and the row count
                            // measurement is not set.
                            resMessage.AppendLine("--Error: Only SELECT Commands are allowed");
                            result.State = ResultState.Failure;
                            ResultValue comNotAllowedVal = new ResultValue(ResultState.Failure);
                            result.addValue("comNotAllowedVal", comNotAllowedVal);
                        }
                        #endregion
                        if (result.State == ResultState.Successful)
                        {
                            try
                            {
                                #region open connection
                                // int.Parse throws on non-numeric port text, which lands in the
                                // general catch below with a reason chosen from the message text.
                                mySql = new MySQL(databaseName, server, int.Parse(port), username, password);
                                dbManager = new DatabaseManager(mySql);
                                // Counts every row read, not only the sampled ones.
                                int rowCount = 0;
                                List<ResultValue> queryValues = new List<ResultValue>();

                                if (dbManager.dbConnect())
                                {
                                    #region read query

                                    // The using block disposes the reader before the explicit
                                    // disconnect below.
                                    using (DbDataReader reader = dbManager.sendSqlCommand(sqlQuery, false))
                                    {
                                        if (reader.HasRows)
                                        {
                                            while (reader.Read())
                                            {
                                                rowCount++;
                                                // Only the first 25 rows are sampled, but reading
                                                // continues so that the count stays complete. For
                                                // example, 40 rows give rowCount 40 and at most 25
                                                // samples.
                                                if (rowCount <= 25)
                                                {
                                                    if (showQueryDetails)
                                                    {
                                                        // Only integer, decimal, date and String first columns
                                                        // are sampled; any other type fails the check and stops
                                                        // reading at the first row, leaving rowCount at 1.
                                                        if (reader.GetFieldType(0) == typeof(Int32) || reader.GetFieldType(0) == typeof(String)
                                                            || reader.GetFieldType(0) == typeof(Int64) || reader.GetFieldType(0) == typeof(UInt64)
                                                            || reader.GetFieldType(0) == typeof(Decimal) || reader.GetFieldType(0) == typeof(DateTime))
                                                        {
                                                            ResultValue queryVal = new ResultValue();
                                                            string readVal = string.Empty;
                                                            try
                                                            {
                                                                // A database NULL becomes DBNull, whose ToString is
                                                                // empty, so it is reported as "N/A". A read that
                                                                // throws also falls through to "N/A".
                                                                readVal = reader[0].ToString();
                                                            }
                                                            catch { }
                                                            if (string.IsNullOrEmpty(readVal))
                                                                readVal = "N/A";
                                                            // Each sample is cut to at most 256 characters.
                                                            readVal = readVal.Length > 256 ? readVal.Substring(0, 256) : readVal;
                                                            queryVal.addValue("queryValue", readVal);
                                                            queryValues.Add(queryVal);
                                                        }
                                                        else
                                                        {
                                                            result.State = ResultState.Failure;
                                                            ResultValue typeVal = new ResultValue(ResultState.Failure);
                                                            result.addValue("typeErr", typeVal);
                                                            resMessage.AppendLine("--ReadQuery: the value is of an unknown type: " + reader.GetFieldType(0).ToString());
                                                            log4.Debug("the value is of an unknown type: " + reader.GetFieldType(0).ToString());
                                                            break;
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }

                                    // Reported even when the reader had no rows, giving "Row Count
                                    // 0".
                                    resMessage.AppendLine("--ReadQuery: Row Count " + rowCount.ToString());


                                    #endregion
                                    // Disconnects right after reading, before the expression is
                                    // evaluated. The finally block calls dbDisconnect again, and
                                    // any exception from that call is swallowed there.
                                    dbManager.dbDisconnect();
                                    #region save measurement
                                    // If the evaluation below throws, this value is overwritten
                                    // with 0 by the general catch, or with MessageValue by the
                                    // SQLExpressionException catch.
                                    result.MeasurementValues.setValue("Row Count", (double)rowCount);
                                    #endregion

                                    #region parse expression
                                    RPNParser rpn = new RPNParser();
                                    string rowCountStr = rpn.formatNumeric(rowCount.ToString());
                                    // Every "[v]" in the expression becomes the formatted row
                                    // count. For example, "[v] > 0" turns into a comparison of the
                                    // actual count with zero.
                                    string parsedExpr = expression.Replace("[v]", rowCountStr);
                                    ArrayList postFix = rpn.GetPostFixNotation(parsedExpr, System.Type.GetType("System.Int64"), false);
                                    // Evaluates in Int64 and parses the outcome with bool.Parse.
                                    // An expression whose result is not "True" or "False"
                                    // therefore throws and is handled by the general catch.
                                    bool checkSuccess = bool.Parse(rpn.EvaluateRPN(postFix, System.Type.GetType("System.Int64"), null).ToString());
                                    // A false outcome fails the check but still records the count
                                    // under "rowVal".
                                    if (!checkSuccess)
                                    {
                                        ResultValue rowVal = new ResultValue(ResultState.Failure);
                                        rowVal.addValue("rowCount", rowCount);
                                        result.addValue("rowVal", rowVal);
                                        result.State = ResultState.Failure;
                                        resMessage.AppendLine("--Error: Row count : " + rowCount.ToString());
                                    }
                                    else
                                    {
                                        ResultValue rowVal = new ResultValue(ResultState.Successful);
                                        rowVal.addValue("rowCount", rowCount);
                                        result.addValue("rowVal", rowVal);
                                        resMessage.AppendLine("--OK: Command Success: Selected " + rowCount.ToString() + " rows!");
                                    }
                                    #endregion

                                    // Samples are attached with Warning state under "queryList",
                                    // each one as an "items" entry.
                                    if (showQueryDetails)
                                    {
                                        if (queryValues.Count > 0)
                                        {
                                            ResultValue queryVal = null;
                                            queryVal = new ResultValue(ResultState.Warning);
                                            queryValues.ForEach(delegate(ResultValue item)
                                            {
                                                queryVal.addValue("items", item);
                                            }
                                            );
                                            result.addValue("queryList", queryVal);
                                        }
                                        else
                                        {
                                            // Reached when the query returned no rows, or when the
                                            // type check stopped reading before any sample was
                                            // added.
                                            result.addValue("noQueryList", new ResultValue(ResultState.Warning));
                                            resMessage.AppendLine("---ERROR: No query details available!");
                                        }
                                    }
                                }
                                else
                                {
                                    // dbConnect reports failure through its return value, not an
                                    // exception. That case is recorded as "notOpenErr" and no
                                    // measurement is set.
                                    result.State = ResultState.Failure;
                                    result.addValue("notOpenErr", new ResultValue(ResultState.Failure));
                                    resMessage.AppendLine("Could not open connection to the database");
                                }

                                #endregion
                            }
                            catch (SQLExpressionException qe)
                            {
                                // This exception carries a MessageValue, which is logged and then
                                // stored both as the measurement and as the reported row count.
                                log4.Debug("saving measurements for sql agent in sql exception, Row Count is " + qe.MessageValue.ToString());
                                result.MeasurementValues.setValue("Row Count", qe.MessageValue);
                                log4.Debug("saved in sql exception");
                                ResultValue rowVal = new ResultValue(ResultState.Failure);
                                rowVal.addValue("rowCount", qe.MessageValue);
                                result.addValue("rowVal", rowVal);
                                result.State = ResultState.Failure;
                                resMessage.AppendLine("--Error: Row count : " + qe.MessageValue.ToString());
                            }
                            catch (Exception e)
                            {
                                log4.Debug("MySQL Query, query ex", e);
                                resMessage.AppendLine("--Error: Failed to execute MySQL Query");
                                result.MeasurementValues.setValue("Row Count", (double)0);

                                // The reason is picked by matching substrings of the lower-cased
                                // message. The first branch that matches wins, so the order of the
                                // checks matters.
                                string mess = e.Message.ToLower();
                                log4.Debug("Message in lower case: " + mess);
                                if (mess.Contains("access denied for user"))
                                {
                                    ResultValue accessErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Access denied");
                                    result.addValue("accessErr", accessErrVal);
                                }
                                else if (mess.Contains("unknown database"))
                                {
                                    ResultValue unknownDBErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Unknown database");
                                    result.addValue("unknownDBErr", unknownDBErrVal);
                                }
                                else if (mess.Contains("unable to connect to any of the specified mysql hosts"))
                                {
                                    ResultValue hostErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Unable to connect");
                                    result.addValue("hostErr", hostErrVal);
                                }
                                else if (mess.Contains("table") && mess.Contains("exist -2147467259"))
                                {
                                    ResultValue tableErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Table doesn't exist");
                                    result.addValue("tableErr", tableErrVal);
                                }
                                else if (mess.Contains("timeout expired"))
                                {
                                    ResultValue timeoutErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Timeout expired");
                                    result.addValue("timeoutErr", timeoutErrVal);
                                }
                                else
                                {
                                    // A catch-all for anything unmatched, including a bad port or
                                    // an expression that does not parse.
                                    ResultValue queryErrVal = new ResultValue(ResultState.Failure);
                                    resMessage.AppendLine("--Reason: Unknown error");
                                    result.addValue("queryErr", queryErrVal);
                                }
                                // Set after the reason is chosen, so every exception path here
                                // ends in Failure.
                                result.State = ResultState.Failure;
                            }
                            finally
                            {
                                try
                                {
                                    // Runs on every exit from the query block, including after the
                                    // normal disconnect. Swallowing exceptions here keeps the
                                    // cleanup from replacing the recorded outcome.
                                    dbManager.dbDisconnect();
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers exceptions outside the inner query block, such as those in the header or
                // command-type stages. These are logged at Error level, whereas the query block
                // logs at Debug level.
                log4.Error("MySQL-Query Check, funcs, unknown error", e);
                resMessage.AppendLine("An unknown error occured during the execution of our MySQL-Query Duration check");
                result.addValue("unknownErr", new ResultValue(ResultState.Failure));
                result.State = ResultState.Failure;
            }
        
            // Assigned on every path, which replaces any message the result already carried.
            result.Message = resMessage.ToString();
            return result;
        }
    }
}
