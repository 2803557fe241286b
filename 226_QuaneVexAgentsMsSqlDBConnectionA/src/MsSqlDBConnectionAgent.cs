/*
 * Agent entry point that reads the MS SQL connection settings from its Parameter collection and
 * hands them to MsSqlDBConnFuncs for the actual check. execute creates the Result first, rejects
 * runs missing a required parameter through no_arguments, fills in defaults for port, username and
 * password, and finally attaches a summary value mirroring the final state.
 */
using QuaneVex.Agent.Generics;
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common;
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agent;

namespace QuaneVex.Agents.MsSqlDBConnectionAgent
{
    [AgentAttribute("MsSqlDBConnectionAgent", "B0588CB0-F551-40c7-B8F4-646143767E06", true, Author = "Alex Example", Version = "1.0", CreateDate = "19.08.2008", Category = "Database")]
    public class MsSqlDBConnectionAgent : GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlDBConnectionAgent));

        /// <summary>
        /// MsSqlDBConnFuncs has no instance fields, so this one instance carries nothing from one
        /// execute call to the next.
        /// </summary>
        private MsSqlDBConnFuncs funcs = new MsSqlDBConnFuncs();

        /// <summary>
        /// Execute MS SQL DB connection check
        /// </summary>
        public override Result execute()
        {
            //create result now so we always got one in case of an error
            Result result = new Result("main", 100, this.Guid);
            // A missing required parameter returns an error state at once, with no message and
            // without the summary value added at the end.
            if (no_arguments())
            {
                result.State = ResultState.error;
                return result;
            }

            try
            {
                string databaseName = this.Parameter["DatabaseName"];
                string dbServer = this.Parameter["DBServer"];
                // Port falls back to 1433 when the parameter is empty or exactly "0"; any other
                // text is passed on unchanged and parsed by MsSqlDBConnFuncs.
                string port = "1433";
                if (!isParameterEmpty("Port"))
                {
                    port = this.Parameter["Port"];
                    if (port.Equals("0"))
                    {
                        //A port of 0 is invalid and indicates the user did not enter a proper value!
                        port = "1433";
                    }
                }

                // bool.Parse accepts only "true" or "false", ignoring case; any other text throws
                // and ends in the catch below as a critical init error.
                bool useWindowsAuthentication = bool.Parse(this.Parameter["UseWindowsAuthentication"]);
                string username = string.Empty;
                if (!isParameterEmpty("Username"))
                {
                    username = this.Parameter["Username"];
                }
                string password = string.Empty;
                if (!isParameterEmpty("Password"))
                {
                    password = this.Parameter["Password"];
                }

                // The same Result is passed in and returned, so the object created above is the
                // one that gets filled.
                result = funcs.getMSSqlConnectionInfo(databaseName, dbServer, port, username, password, useWindowsAuthentication, result);
            }
            catch (Exception ex)
            {
                log4.Error("MS SQL Conn, execute", ex);
                // This catch handles failures while reading the parameters, such as a failing
                // bool.Parse, because the connection check catches its own exceptions.
                result.Message = "An unknown error occured during the initalisation of our ms sql connection check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.critical));
                result.State = ResultState.critical;
            }

            // Added on every path except the early return, so the summary state is ok, critical,
            // or whatever state the check left unchanged.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// User supplied improper values to be checked
        /// </summary>
        public bool no_arguments()
        {
            // Only these three parameters are required; Port, Username and Password are optional
            // and receive defaults in execute.
            if (isParameterEmpty("DatabaseName") || isParameterEmpty("DBServer") || isParameterEmpty("UseWindowsAuthentication"))
            {
                return true;
            }
            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new NotImplementedException();
        }
    }
}
