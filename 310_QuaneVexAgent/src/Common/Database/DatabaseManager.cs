using QuaneVex.Agent.Common.SpecialFunctions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace QuaneVex.Agent.Common.Database
{
    /// <summary>
    /// Wraps one Database implementation and one open DbConnection; every query method expects
    /// dbConnect to have succeeded first.
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Seconds, copied onto every command this manager creates; 120 means two minutes per
        /// query.
        /// </summary>
        private int commandTimeout = 120;

        /// <summary>
        /// Defines the maximum time to execute a sql command
        /// </summary>
        public int CommandTimeout
        {
            get { return commandTimeout; }
            set { commandTimeout = value; }
        }

        private Database database;

        /// <summary>
        /// Sets the database object to execute the transactions on
        /// </summary>
        public Database Database
        {
            set { database = value; }
        }

        private DbConnection dbConn;
        private bool isConnected = false;

        /// <summary>
        /// Indicates if the database connection could be established and the transactions are ready to be executed
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected; }
        }

        /// <summary>
        /// Initialize the database manager with a specific Database Any of the types from this class could be used
        /// </summary>
        /// <param name="database">Database instance</param>
        public DatabaseManager(Database database)
        {
            // The Firebird client assembly is loaded up front from the Firebird subfolder so the
            // Firebird type can resolve; a missing file is ignored here and only surfaces when a
            // Firebird connection is made.
            this.database = database;
            try
            {
                Assembly.LoadFrom(getAssemblyLocation());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Leaves database null, so the Database setter must be used before dbConnect.
        /// </summary>
        public DatabaseManager()
        {
        }

        /// <summary>
        /// Returns an empty string if the path cannot be built, which makes LoadFrom throw and the
        /// constructor swallow it.
        /// </summary>
        private string getAssemblyLocation()
        {
            string location = string.Empty;
            try
            {
                location = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Firebird\FirebirdSql.Data.FirebirdClient.dll");
            }
            catch (Exception)
            {
            }
            return location;
        }

        /// <summary>
        /// This only checks the sql string for sql injection
        /// </summary>
        /// <param name="sInput">sql query</param>
        public static void checkForSQLInjection(string sInput)
        {
            // Any query without the word select is rejected outright, whatever its case.
            if (!sInput.ToLower().Contains("select"))
            {
                throw new Exception("SQL Injection detected on " + sInput + ", no data was selected");
            }
            string lowerInput = sInput.ToLower();
            // The first select is removed and the rest of the text is scanned, so that leading
            // keyword does not trip the list below; a second select anywhere does.
            sInput = lowerInput.Remove(lowerInput.IndexOf("select"), 6);
            // A listed word counts only where no letter or underscore joins it, so column or table
            // names that merely contain one (for example "table" in "timetable") pass; the other
            // entries match anywhere.
            string[] keywords = new[] { ";", "--", "xp_", "#", "%", "/", "\\", ":", ";", "[", "]", "?", "`", ";--", "@@", "@",
                                          "char", "nchar", "varchar", "nvarchar",
                                          "alter", "begin", "cast", "create", "cursor", "declare",
                                          "delete", "drop", "end", "exec", "execute", "fetch",
                                          "insert", "kill", "open", "select", "sys", "sysobjects",
                                          "syscolumns", "table", "update"
                                        };
            for (int i = 0; i < keywords.Length; i++)
            {
                if (Regex.IsMatch(sInput, keywords[i].All(char.IsLetter) ? "(?<![a-z_])" + keywords[i] + "(?![a-z0-9_])" : Regex.Escape(keywords[i])))
                {
                    throw new Exception("SQL Injection detected on " + sInput);
                }
            }
        }

        /// <summary>
        /// Creates a connection and open a port to the database
        /// </summary>
        /// <returns>true if the connection was established successfully</returns>
        public bool dbConnect()
        {
            try
            {
                // Each call builds a new connection from the Database object; a previous dbConn is
                // replaced without being closed.
                dbConn = database.getConnection();
                dbConn.Open();
            }
            catch (DbException bdex)
            {
                // Provider errors are rethrown as plain Exception with the message and error code;
                // the original type and stack are dropped.
                throw new Exception("Database connect failed: " + bdex.Message + " " + bdex.ErrorCode);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Open normally throws on failure, so this branch is only reached if a provider
            // returns without reaching the Open state.
            if (dbConn.State.Equals(ConnectionState.Open))
            {
                isConnected = true;
                return true;
            }
            else
            {
                throw new Exception("Database connect failed: " + dbConn.State);
            }
        }

        /// <summary>
        /// Runs a stored procedure inside a read-uncommitted transaction and returns its full
        /// result as a DataTable.
        /// </summary>
        public DataTable callStoredProcedure(string procedure, Dictionary<string, string> paramsForProc)
        {
            if (dbConn.State != ConnectionState.Open)
                throw new Exception("Please connect to the database first");
            DbTransaction dbTransaction = null;
            try
            {
                using (DbCommand dbCommand = database.getCommand(procedure))
                {
                    // Read-uncommitted keeps the monitoring read from waiting on locks held by the
                    // customer's writers.
                    using (dbTransaction = dbConn.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.Connection = dbConn;
                        dbCommand.Transaction = dbTransaction;
                        dbCommand.CommandTimeout = commandTimeout;
                        if (dbCommand == null)
                            throw new Exception("Database Error occured(3700)");

                        foreach (KeyValuePair<string, string> param in paramsForProc)
                        {
                            // Parameters are SqlParameter with an "@" prefix, so this path fits
                            // SQL Server commands; values are always passed as strings.
                            dbCommand.Parameters.Add(new SqlParameter("@" + param.Key, param.Value));
                        }
                        DbDataReader dbDataReader = dbCommand.ExecuteReader();
                        if (dbDataReader == null)
                            throw new Exception("Query failed");
                        DataTable dbtableResult = new DataTable();
                        dbtableResult.Load(dbDataReader);
                        dbDataReader.Close();
                        // Commit runs only after the reader is closed; the transaction is
                        // disposed, and so rolled back, if anything above throws.
                        dbTransaction.Commit();
                        return dbtableResult;
                    }
                }
            }
            catch (DbException dbex)
            {
                throw new Exception("Database failed: " + dbex.Message + " " + dbex.ErrorCode);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        ///// <summary>
        ///// This sends a sql command to the active db connection.
        ///// </summary>
        ///// <param name="sqlQuery">The sql query to execute on the db</param>
        ///// <param name="injectionTest">If true the sql query is checked for known sql injection commands, else the query is send as is</param>
        ///// <returns>the datatable the query returned</returns>
        public DataTable sendSqlCommandV2(string sqlQuery, bool injectionTest)
        {
            // Same read-uncommitted pattern as callStoredProcedure, but for plain text commands
            // with an optional keyword check.
            if (dbConn.State != ConnectionState.Open)
                throw new Exception("Please connect to the database first");
            try
            {
                if (injectionTest)
                {
                    checkForSQLInjection(sqlQuery);
                }
                using (DbCommand dbCommand = database.getCommand(sqlQuery))
                {
                    using (DbTransaction dbTransaction = dbConn.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        dbCommand.Connection = dbConn;
                        dbCommand.Transaction = dbTransaction;
                        dbCommand.CommandTimeout = commandTimeout;
                        if (dbCommand == null)
                            throw new Exception("Database Error occured(3700)");
                        DbDataReader dbDataReader = dbCommand.ExecuteReader();
                        if (dbDataReader == null)
                            throw new Exception("Query failed");
                        DataTable dbtableResult = new DataTable();
                        dbtableResult.Load(dbDataReader);
                        dbDataReader.Close();
                        dbTransaction.Commit();
                        return dbtableResult;
                    }
                }
            }
            catch (DbException dbex)
            {
                throw new Exception("Database failed: " + dbex.Message + " " + dbex.ErrorCode);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        ///// <summary>
        ///// This sends a sql command to the active db connection.
        ///// </summary>
        ///// <param name="sqlQuery">The sql query to execute on the db</param>
        ///// <param name="injectionTest">If true the sql query is checked for known sql injection commands, else the query is send as is</param>
        ///// <returns>the DbDataReader the query returned</returns>
        public DbDataReader sendSqlCommand(string sqlQuery, bool injectionTest = true)
        {
            if (dbConn.State != ConnectionState.Open)
                throw new Exception("Please connect to the database first");
            try
            {
                if (injectionTest)
                {
                    checkForSQLInjection(sqlQuery);
                }
                DbCommand dbCommand = null;
                DbDataReader dbdatReader;
                // The command is disposed when this block ends while the returned reader stays
                // open; the caller owns the reader and must close it.
                using (dbCommand = database.getCommand(sqlQuery))
                {
                    dbCommand.Connection = dbConn;
                    dbCommand.CommandTimeout = commandTimeout;
                    if (dbCommand == null)
                        throw new Exception("Database Error occured(3700)");
                    // No transaction is set here, so the query runs under the connection's default
                    // isolation.
                    dbdatReader = dbCommand.ExecuteReader();
                }
                if (dbdatReader == null)
                    throw new Exception("Query failed");

                return dbdatReader;
            }
            catch (DbException dbex)
            {
                throw new Exception("Database failed: " + dbex.Message + " " + dbex.ErrorCode);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// This executes a sql query returning the number of rows
        /// </summary>
        /// <param name="sqlQuery">The sql query to execute on the db</param>
        /// <returns>the number of rows the query returns</returns>
        public int getRowsFromQuery(string sqlQuery)
        {
            try
            {
                // The keyword check is always on for row counting.
                using (DbDataReader dataReader = sendSqlCommand(sqlQuery, true))
                {
                    int rowCount = 0;
                    // An empty result is treated as a failure rather than a count of zero.
                    if (dataReader.HasRows)
                        while (dataReader.Read())
                            rowCount++;
                    else
                    {
                        throw new Exception("Query failed");
                    }
                    return rowCount;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Counts rows, substitutes the count for "[v]" in expression and evaluates it as an Int64
        /// RPN condition; for example "[v] &gt; 5" with 8 rows passes and returns 8.
        /// </summary>
        public int getRowsFromQuery(string sqlQuery, string expression)
        {
            int rowCount = 0;
            bool result = false;
            try
            {
                RPNParser rparser = new RPNParser();
                using (DbDataReader dataReader = sendSqlCommand(sqlQuery, true))
                {
                    // Unlike the single-argument overload, zero rows is a valid count here and goes
                    // into the expression.
                    while (dataReader.Read())
                        rowCount++;
                }
                string sresult = rparser.formatNumeric(rowCount.ToString());
                expression = expression.Replace("[v]", sresult);
                ArrayList al = rparser.GetPostFixNotation(expression, Type.GetType("System.Int64"), false);
                result = bool.Parse(rparser.EvaluateRPN(al, Type.GetType("System.Int64"), null).ToString());
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            if (result)
                return rowCount;
            else
                throw new SQLExpressionException("Error row count : " + rowCount.ToString(), rowCount);
        }

        /// <summary>
        /// Times one query against commandTime in milliseconds and returns the elapsed
        /// milliseconds, despite the local being named seconds.
        /// </summary>
        public double dbPerformanceTest(string sqlQuery, int commandTime)
        {
            DateTime time1, time2;
            TimeSpan subtime;
            double seconds;
            try
            {
                time1 = DateTime.Now;
                DbDataReader dataReader = this.sendSqlCommand(sqlQuery, true);
                // Measures only the time until the reader is returned, not the time to read all
                // rows; the reader is closed without being read.
                subtime = DateTime.Now - time1;
                dataReader.Close();
                if (subtime.TotalMilliseconds > commandTime)
                {
                    throw new SQLExpressionException("Query took too long : " + subtime.TotalMilliseconds.ToString(), subtime.TotalMilliseconds);
                }
                else
                {
                    seconds = subtime.TotalMilliseconds;
                }
            }
            catch (SQLExpressionException e)
            {
                // The limit exception is rebuilt here so the general catch below does not turn it
                // into a plain Exception.
                throw new SQLExpressionException("Query took too long : " + e.MessageValue.ToString(), e.MessageValue);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return seconds;
        }

        /// <summary>
        /// Closes the connection to the database
        /// </summary>
        public void dbDisconnect()
        {
            // Throws NullReferenceException if called after Dispose or before dbConnect, since
            // dbConn is then null.
            if (dbConn.State == ConnectionState.Open)
            {
                isConnected = false;
                dbConn.Close();
            }
            Dispose();
        }
        public void Dispose()
        {
            // Errors during close, including a null dbConn, are swallowed so Dispose can be called
            // more than once.
            try
            {
                dbConn.Close();
                dbConn.Dispose();
                dbConn = null;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Carries the numeric value (row count or milliseconds) that failed a threshold check.
    /// </summary>
    public class SQLExpressionException : Exception
    {
        private double messageValue;

        public double MessageValue
        {
            get { return messageValue; }
            set { messageValue = value; }
        }

        public SQLExpressionException(String message, double mvalue) : base(message)
        {
            this.messageValue = mvalue;
        }
    }
}
