/*
 * Queries a MySQL replica's slave status and turns it into a health Result with a readable report.
 * getReplicationHealth records the lag threshold as the measurement and connects. Only if the
 * state is still Ok does it read the status rows, close the reader, grade the SQL thread, IO
 * thread and lag, and disconnect. Each step appends a line to a StringBuilder that becomes the
 * result's message at the end. A failing check sets the state to Error, and nothing in this code
 * sets it back to Ok.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using System;
using System.Data.Common;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.MySQLReplicationHealthAgent
{
    internal class MySqlReplicationFuncs
    {
        /// <summary>
        /// Held as a field but rebuilt at the start of each call, so report text never carries over
        /// from an earlier check.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Logs under the agent's type, so entries from this helper appear under the agent's
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySQLReplicationHealthAgent));

        private const string REP_INFO = "show slave status";

        public Result getReplicationHealth(string host, string username, string password, string dbName, int port, int secondsBehind, Result result)
        {
            DatabaseManager databaseManager = null;
            oldMessage = new StringBuilder();

            oldMessage.AppendLine("MySqlReplication Health");
            oldMessage.AppendLine("-----------------------------------");
            try
            {
                // The threshold is recorded first so the measurement exists even when connecting
                // fails; the real lag is set on it further down.
                result.MeasurementValues = new MeasurementValues(secondsBehind, MeasurementUnit.Seconds);
                databaseManager = new DatabaseManager(new MySQL(dbName, host, port, username, password));
                databaseManager.dbConnect();
            }
            catch (Exception e)
            {
                log4.Error("MySqlReplication Health connect", e);
                // connErr marks a connection failure, separate from the unknownErr value added
                // when querying fails.
                result.addValue("connErr", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--Connection error occured. Please make sure that all data you have entered is correct");
                result.State = ResultState.Error;
                
            }
            // Querying runs only while the state is Ok; a connection failure above has already set
            // Error, so the method goes straight to building the message.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    if (databaseManager != null && databaseManager.IsConnected)
                    {
                        DbDataReader dataReader = databaseManager.sendSqlCommand(REP_INFO, false);
                        string ioRunning = string.Empty;
                        string sqlRunning = string.Empty;
                        string master = string.Empty;
                        // -1 marks that no non-null lag was read; Seconds_Behind_Master can be
                        // NULL, and then the value stays -1.
                        int secondsBehindMaster = -1;

                        // With several status rows, each variable keeps the last non-null value
                        // read, so later rows override earlier ones. GetOrdinal throws if a column
                        // is absent, and that lands in the catch below as unknownErr.
                        while (dataReader.Read())
                        {
                            if (!dataReader.IsDBNull(dataReader.GetOrdinal("Slave_IO_Running")))
                            {
                                log4.Debug("found ioRunning");
                                ioRunning = dataReader.GetString(dataReader.GetOrdinal("Slave_IO_Running"));
                            }
                            if (!dataReader.IsDBNull(dataReader.GetOrdinal("Slave_SQL_Running")))
                            {
                                log4.Debug("found sql running");
                                sqlRunning = dataReader.GetString(dataReader.GetOrdinal("Slave_SQL_Running")).ToString();                                
                            }
                            if (!dataReader.IsDBNull(dataReader.GetOrdinal("Master_Host")))
                            {
                                log4.Debug("found master host");
                                master = dataReader.GetString(dataReader.GetOrdinal("Master_Host")).ToString();                                
                            }                         
                            if (!dataReader.IsDBNull(dataReader.GetOrdinal("Seconds_Behind_Master")))
                            {
                                log4.Debug("found seconds behind Masters");
                                secondsBehindMaster = dataReader.GetInt32(dataReader.GetOrdinal("Seconds_Behind_Master"));
                            }
                        }
                        // The reader is closed before grading; a failure to close is ignored, so
                        // the values already read are still graded.
                        try
                        {
                            dataReader.Close();
                            dataReader = null;
                        }
                        catch (Exception)
                        {
                        }
                       
                        // Empty strings mean the query gave no rows or only NULLs in these
                        // columns, as on a server that is not a replica or for a user without
                        // rights. Then only noRepInfo is added, and no lag is set on the
                        // measurement.
                        if (string.IsNullOrEmpty(ioRunning) || string.IsNullOrEmpty(sqlRunning) || string.IsNullOrEmpty(master))
                        {
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("--We could not find all the replication info we need! Please make sure that this mysql server is used in an replication process and that the entered user has the sufficent rights to access this information");
                            result.addValue("noRepInfo", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            // Per-check outcomes go into this nested value, which is attached as
                            // repInfo only after all three checks. Both thread checks compare
                            // against the exact text Yes, so No, Connecting or any other value
                            // counts as Error.
                            ResultValue inner = new ResultValue(ResultState.Critical);
                            //sql running status
                            if (sqlRunning != "Yes")
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--ERROR: Slave-SQL-Running state is " + sqlRunning);
                                inner.addValue("slSQLRunStat", ResultState.Error);
                            }
                            else
                            {
                                oldMessage.AppendLine("--OK: Slave-SQL-Running state is " + sqlRunning);
                                inner.addValue("slSQLRunStat", ResultState.Ok);
                            }
                            inner.addValue("slSQLRunStatStr", sqlRunning);

                            //io running status
                            if (ioRunning != "Yes")
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--ERROR: Slave-IO-Running state is " + ioRunning);
                                inner.addValue("slIOStat", ResultState.Error);
                            }
                            else
                            {
                                oldMessage.AppendLine("--OK: Slave-IO-Running state is " + ioRunning);
                                inner.addValue("slIOStat", ResultState.Ok);
                            }

                            inner.addValue("slIOStatStr", ioRunning);
                            //seconds behind master
                            if (secondsBehindMaster == -1)
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--ERROR: No seconds behind Master ( " + master + " ) data availabe!");                                
                                inner.addValue("secsBehindStatStr", ResultState.Error);
                                inner.addValue("noSecsBehindInfo", 1);
                            }
                            else if (secondsBehindMaster > secondsBehind)
                            {
                                // The comparison is strict: with a threshold of 300, a lag of 300
                                // is Ok and 301 is Error.
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--ERROR: " + secondsBehindMaster.ToString() + " seconds behind Master ( " + master + " )");                                
                                inner.addValue("secsBehindStatStr", ResultState.Error);
                            }
                            else
                            {
                                oldMessage.AppendLine("--OK: " + secondsBehindMaster.ToString() + " seconds behind Master ( " + master + " )");                                
                                inner.addValue("secsBehindStatStr", ResultState.Ok);
                            }
                            inner.addValue("secsBehind", secondsBehindMaster);
                            result.MeasurementValues.setValue("seconds behind Master", secondsBehindMaster);
                            inner.addValue("master", master);
                            result.addValue("repInfo", inner);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("MySqlReplicationHealth logic", e);
                    // This message is overwritten at the end by the collected text; only the
                    // state and unknownErr value show the failure.
                    result.Message = "Could not execute Replication Health.";
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
                finally
                {
                    try
                    {
                        // Disconnecting happens only on the path that reached the query, whether
                        // it succeeded or threw; disconnect errors are ignored so the report is
                        // still returned.
                        if (databaseManager != null)
                        {
                            databaseManager.dbDisconnect();
                            databaseManager = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // For a healthy replica, the message is the two header lines followed by OK lines for
            // the SQL thread, the IO thread and the lag.
            result.Message = oldMessage.ToString();
            return result;
        }
    }
}
