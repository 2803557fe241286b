/*
 * Checks whether a Microsoft SQL Server database can be opened with the given server, port, name
 * and credentials, and writes the outcome into the caller's Result. The single method wraps an
 * MsSql settings object in a DatabaseManager, times dbConnect, and on success records a seconds
 * measurement plus an ok value. Any exception is sorted by its message text into one critical
 * value and an explanation line. The connection is closed before the collected report text is
 * stored in Result.Message.
 */
using log4net;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.MsSqlDBConnectionAgent
{
    internal class MsSqlDBConnFuncs
    {
        /// <summary>
        /// Uses the agent class as logger type, so entries from both files appear under the same
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlDBConnectionAgent));

        /// <summary>
        /// MS SQL DB connection check
        /// </summary>
        public Result getMSSqlConnectionInfo(string dbName, string dbServer, string portRaw, string username, string password, bool useWindowsAuthentication, Result result)
        {
            // The port stays 1433 when portRaw is null or empty; the agent itself already passes
            // "1433" when no port is configured.
            int port = 1433; //default port for mssql
            DatabaseManager dbManager = null;
            StringBuilder text = new StringBuilder();
            text.AppendLine("MS SQL Connection Overview");
            text.AppendLine("------------------------------------");
            // Created before the try so a Seconds measurement object exists on the result even
            // when connecting fails.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Seconds);
            try
            {
                if (!string.IsNullOrEmpty(portRaw))
                {
                    int.TryParse(portRaw, out port);
                }
                dbManager = new DatabaseManager(new MsSql(dbName, dbServer, port, username, password, useWindowsAuthentication));

                //get the time we are connect to have 
                //better feedback of how long the connect takes (not other initiations)
                DateTime dStartTime = DateTime.Now;
                // Timing starts only after DatabaseManager and MsSql are built, so the interval
                // covers dbConnect alone. When dbConnect returns false without throwing, no value
                // or text line is added here and result.State is left unchanged.
                if (dbManager.dbConnect())
                {
                    ResultValue resVale = new ResultValue(ResultState.ok);
                    // Elapsed time is rounded to one decimal, e.g. 1.26 s becomes 1.3, and that
                    // one number feeds the measurement, the "sec" value and the message.
                    double connectionTime = Math.Round((DateTime.Now - dStartTime).TotalSeconds, 1);
                    result.MeasurementValues.setValue("Connection time", connectionTime);
                    resVale.addValue("sec", connectionTime);
                    text.AppendLine("--OK: Connected successfully in " + connectionTime.ToString() + " seconds!");
                    result.addValue("conInfo", resVale);
                }
            }
            catch (Exception ex)
            {
                log4.Error("MS SQL connection check, query logic", ex);
                // Matching runs on the lowercased message and accepts English or German wording,
                // so the phrases tested below must stay lowercase. The first branch that matches
                // wins and adds exactly one critical value under its own key.
                string lowerMsg = ex.Message.ToLower();
                if (lowerMsg.Contains("sql injection detected"))
                {
                    text.AppendLine("An sql injection was detected! Please make sure you just entered a simple select query! We have strict limitations in order to minimize the risk of an sql injected!");
                    result.addValue("sqlInject", new ResultValue(ResultState.critical));
                }
                else if (lowerMsg.Contains("incorrect syntax") || lowerMsg.Contains("falsche syntax in der nähe"))
                {
                    text.AppendLine("Your sql query seems to be invalid! Please check your syntax!");
                    // Only this branch passes the raw exception message into the report text and
                    // into a "msg" value.
                    text.AppendLine("---Further help: " + ex.Message);
                    ResultValue errVal = new ResultValue(ResultState.critical);
                    errVal.addValue("msg", ex.Message);
                    result.addValue("incSyntax", errVal);
                }
                else if (lowerMsg.Contains("cannot open database") || lowerMsg.Contains("datenbank kann nicht geöffnet werden"))
                {
                    text.AppendLine("The entered database could not be accessed! Please make sure that both database name and credentials are correct");
                    result.addValue("dbNameErr", new ResultValue(ResultState.critical));
                }
                else if (lowerMsg.Contains("netzwerkbezogener oder instanzspezifischer") || lowerMsg.Contains("network-related or instance-specific"))
                {
                    text.AppendLine("The entered instance/dbserver combination seems to be invalid! A simple way to check if your instance is correct is by using the SQL Managament Studio and compare if the instance there is listed differently!");
                    result.addValue("instanceErr", new ResultValue(ResultState.critical));
                }
                else if (lowerMsg.Contains("login failed for user") || lowerMsg.Contains("fehler bei der anmeldung"))
                {
                    text.AppendLine("The given user/password combination is invalid!");
                    result.addValue("credErr", new ResultValue(ResultState.critical));
                }
                else
                {
                    text.AppendLine("An unknown error occured during the execution of our ms sql connection check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.critical));
                }
                // Every caught exception, whichever branch matched, makes the whole result
                // critical.
                result.State = ResultState.critical;
            }
            finally
            {
                // Disconnect errors are swallowed so cleanup cannot replace the outcome already
                // recorded above.
                try
                {
                    if (dbManager != null)
                    {
                        if (dbManager.IsConnected)
                        {
                            dbManager.dbDisconnect();
                        }
                        dbManager = null;
                    }
                }
                catch (Exception)
                { }
            }

            // Runs after the finally block on both the success and failure paths, so the report
            // text replaces any earlier Message.
            result.Message = text.ToString();
            return result;
        }
    }
}
