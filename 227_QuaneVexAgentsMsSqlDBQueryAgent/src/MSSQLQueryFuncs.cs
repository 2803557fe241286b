/*
 * Runs a user-supplied row-counting query against a SQL Server database and records the outcome in
 * the Result passed in by the caller. The single method first checks the expression and the query
 * text. Only if both checks pass does it build a DatabaseManager, connect, and fetch a row count,
 * with or without the expression. Any other exception is sorted into a named Critical value by
 * matching its message text, in English or German. The finally block disconnects when a connection
 * is open, and the text gathered in the StringBuilder becomes result.Message on every path.
 */
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.MsSqlDBQueryAgent {
    class MSSQLQueryFuncs {
        /// <summary>
        /// Typed against the agent class, so entries from this helper appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlDBQueryAgent));

        /// <summary>
        /// Returns the query info based on a given query and the correct parameters
        /// </summary>
        /// <param name="dbName">The database name</param>
        /// <param name="dbServer">The database domain/ip/hostname</param>
        /// <param name="portRaw">The dbms port</param>
        /// <param name="username">The checking sql databases user</param>
        /// <param name="password">The dabatases user password</param>
        /// <param name="useWindowsAuthentication">True if windows authentication is used</param>
        /// <param name="query">The query input from the user</param>
        /// <param name="expression">Our sql expression</param>
        /// <param name="result">The result to fill</param>
        /// <returns>Result containing the row count of the query</returns>
        public Result getMSSqlDbQueryInfo(string dbName, string dbServer, string portRaw, string username, string password, bool useWindowsAuthentication, string query, string expression, Result result) {

            StringBuilder messageResult = new StringBuilder();
            // Kept when portRaw is null or empty; a numeric string such as "1500" replaces it.
            int port = 1433;

            // Stays null when either validation branch rejects the input, so the finally block
            // only touches a manager that was actually created.
            DatabaseManager db = null;

            //Our overview statement
            messageResult.AppendLine("MS SQL Query Overview");
            messageResult.AppendLine("------------------------------------");
            // Set up before the try so the row count can be stored under "Row Count" after a
            // successful connect.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Path);

            //Try to execute the query
            try {
                log4.Debug("Query: " + query);

                // A non-empty expression must contain the [v] placeholder, so "[v] > 12" is
                // accepted but "> 12" is rejected before any connection is attempted.
                if (expression != string.Empty && !expression.Contains("[v]")) {
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                    messageResult.AppendLine("--ERROR: The entered expression is not valid. Please make sure that the expression complete. For example:  [v] > 12");
                    result.addValue("exprErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

                else if (Regex.IsMatch(query, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase)) {
                    // The pattern matches INSERT, UPDATE or DELETE as whole words in any case, so
                    // "select * from t where x = 'Delete'" is rejected, while a column named
                    // "updated" passes.
                    messageResult.AppendLine("--ERROR: The query can only contain select statements, no update,insert or delete!");
                    result.addValue("selectOnly", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else {
                    //Invalid port will be default
                    if (!string.IsNullOrEmpty(portRaw)) {
                        Int32.TryParse(portRaw, out port);
                    }


                    // Only builds the manager; the connection is opened by dbConnect below.
                    db = new DatabaseManager(new MsSql(dbName, dbServer, port, username, password, useWindowsAuthentication));


                    // When dbConnect returns false, nothing below runs: no value is added, the
                    // state is left unchanged, and the message holds only the header lines.
                    int rowCount = 0;
                    //Try to connect
                    if (db.dbConnect()) {
                        //The result itself
                        ResultValue rowCntResult = null;

                        //Calls the select statement
                        try {
                            // With an expression, the row count is checked against it. The catch
                            // below treats an SQLExpressionException as "expression not met" and
                            // still carries a count.
                            if (expression != string.Empty) {
                                rowCount = db.getRowsFromQuery(query, expression);
                            }

                            else {
                                rowCount = db.getRowsFromQuery(query);
                            }

                            rowCntResult = new ResultValue(ResultState.OK);
                            messageResult.AppendLine("--OK: Row count from query is " + rowCount.ToString());
                        }
                        catch (SQLExpressionException nonExcEx) {
                            // MessageValue is cast to int and reported as the row count, so a
                            // failed expression still shows the count but turns the result
                            // Critical.
                            rowCount = (int)nonExcEx.MessageValue;
                            rowCntResult = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            messageResult.AppendLine("--ERROR: Row count from query is " + rowCount.ToString());
                        }

                        // Both the try path and the SQLExpressionException path assign
                        // rowCntResult. Any other exception skips to the outer catch before this
                        // line is reached.
                        rowCntResult.addValue("rowCnt", rowCount);
                        result.addValue("sqlInfo", rowCntResult);
                        result.MeasurementValues.setValue("Row Count", rowCount);
                    }

                }

            }
            catch (Exception ex) {
                // The branches below test the lowercased message in order, and the first match
                // wins. For example, "Login failed for user 'sa'." falls through the earlier
                // checks and is recorded as credErr.
                log4.Error("MS SQL query, query logic", ex);
                //For lower case
                string exTempMsg = ex.Message.ToLower();

                // Matches a message containing this phrase, raised before or during query
                // execution.
                if (exTempMsg.Contains("sql injection detected")) {
                    messageResult.AppendLine("An sql injection was detected! Please make sure you just entered a simple select query! We have strict limitations in order to minimize the risk of an sql injected!");
                    result.addValue("sqlInject", new ResultValue(ResultState.Critical));
                }
                else if (exTempMsg.Contains("incorrect syntax") || exTempMsg.Contains("falsche syntax in der nähe")) {
                    messageResult.AppendLine("Your sql query seems to be invalid! Please check your syntax!");
                    // The unmodified exception text is shown to the user here and also stored as
                    // "msg" on the incSyntax value.
                    messageResult.AppendLine("---Further help: " + ex.Message);

                    ResultValue syntaxMsg = new ResultValue(ResultState.Critical);
                    syntaxMsg.addValue("msg", ex.Message);
                    result.addValue("incSyntax", syntaxMsg);
                }
                else if (exTempMsg.Contains("cannot open database") || exTempMsg.Contains("datenbank kann nicht geöffnet werden")) {
                    //Reflects to dbName and user rights entered, includes the login
                    messageResult.AppendLine("The entered database could not be accessed! Please make sure that both database name and credentials are correct");
                    // Covers both a wrong database name and a login that lacks rights on that
                    // database.
                    result.addValue("dbNameErr", new ResultValue(ResultState.Critical));
                }
                else if (exTempMsg.Contains("netzwerkbezogener oder instanzspezifischer") || exTempMsg.Contains("network-related or instance-specific")) {
                    messageResult.AppendLine("The entered instance/dbserver combination seems to be invalid! A simple way to check if your instance is correct is by using the SQL Managament Studio and compare if the instance there is listed differently!");
                    result.addValue("instanceErr", new ResultValue(ResultState.Critical));
                }
                //Invalid login/user combination
                else if (exTempMsg.Contains("login failed for user") || exTempMsg.Contains("fehler bei der anmeldung")) {
                    messageResult.AppendLine("The given user/password combination is invalid!");
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }

                //Column does not exist
                else if (exTempMsg.Contains("database failed: invalid column name") || exTempMsg.Contains("ungültiger spaltenname")) {
                    messageResult.AppendLine("The given column in the query is not valid!");
                    result.addValue("colErr", new ResultValue(ResultState.Critical));
                }
                //Table does not exist
                else if (exTempMsg.Contains("invalid table name") || exTempMsg.Contains("ungültiger objektname") || exTempMsg.Contains("invalid object name")) {
                    // Checked after the column case, so a message naming both an invalid column
                    // and an invalid object is recorded as colErr.
                    messageResult.AppendLine("The given table in the query is not valid!");
                    result.addValue("tabErr", new ResultValue(ResultState.Critical));
                }
                //In all other cases
                else {
                    messageResult.AppendLine("An unknown error occured during the execution of our ms sql connection check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }


                // Every exception that reaches this catch ends the result as Critical, whichever
                // branch matched.
                result.State = ResultState.Critical;
            }
            finally {
                // Disconnect errors are swallowed so they cannot replace the result already built;
                // the message is still written below.
                try {
                    if (db != null) {
                        if (db.IsConnected) {
                            db.dbDisconnect();
                        }

                        db = null;
                    }
                }
                catch (Exception) {
                }

            }
            // Runs after every path, including the early validation errors and a failed connect,
            // so the header lines are always present.
            result.Message = messageResult.ToString();

            return result;
        }




    }
}
