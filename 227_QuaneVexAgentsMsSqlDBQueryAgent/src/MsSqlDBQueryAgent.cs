using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using MeasurementUnit = QuaneVex.DataTypes.Enums.MeasurementUnit;
using ResultState = QuaneVex.DataTypes.Agents.ResultState;
using ResultValue = QuaneVex.DataTypes.Agents.ResultValue;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.MsSqlDBQueryAgent
{
    /// <summary>
    /// This agent has the task to query a specific entry from a ms sql database. This enables
    /// the task to proof various various values.
    /// </summary>
    [AgentAttribute("MsSqlDBQueryAgent", "A11FB75B-D7F5-4941-9A68-DE27AE5E153C", true,
       Author = "Jane Doe",
       Version = "1.0",
       CreateDate = "21.08.2008",
       Category = "Database")]
    public class MsSqlDBQueryAgent : GenericAgent
    {
        /// <summary>
        /// Helper class for our ms sql query agent
        /// </summary>
        MSSQLQueryFuncs funcs = new MSSQLQueryFuncs();

        /// <summary>
        /// The logger is static and shared by all instances of this agent.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlDBQueryAgent));

        /// <summary>
        /// Executes the agent with the parameters of the task
        /// </summary>
        /// <returns>The result of the agents operation</returns>
        public override Result execute()
        {
            //Holds our result data
            Result result = new Result("main", 100, base.Guid);

            //If this is true we Are not able to create the result xml
            if (no_arguments())
            {
                //  Then return  the result with the state unknown
                result.State = ResultState.Unknown;
                // The result is returned before "summary" is added, so a missing required
                // parameter yields only the Unknown state with no values and no message.
                return result;
            }

            //Tryes to create the result xml
            try
            {
                #region params
                //------------------------Required------------------------------
                //The name of our db
                string dbName = base.Parameter["DatabaseName"];

                //The name of our db server
                string dbServer = base.Parameter["DBServer"];
                //----------------------------------------------------------------
                //-------------------------not required---------------------------
                //The default port of ms sql: 1433
                string port = "1433";

                //We got a port
                if (!isParameterEmpty("Port"))
                {                    
                    port = base.Parameter["Port"];
                    //The port is not allowed otherwise we try to connect to above 65.000 and even this does
                    //not make any sense. SQL Server Always listen on this port.
                    if (port.Equals("0"))
                    {
                        // A port of "0" falls back to 1433; any other text is passed on unchanged
                        // and only parsed later in MSSQLQueryFuncs.
                        port = "1433";
                    }
                }
                //The sql query
                string query = base.Parameter["Query"];

                // bool.Parse accepts only "true" or "false" (any case); any other text throws and
                // lands in the catch below as a Critical init error.
                bool useWindowsAuthentication = bool.Parse(base.Parameter["UseWindowsAuthentication"]);


                //Our user
                string username = string.Empty;

                if (!isParameterEmpty("Username"))
                {
                    username = base.Parameter["Username"];
                }

                //Our password
                string password = string.Empty;

                if (!isParameterEmpty("Password"))
                {
                    password = base.Parameter["Password"];
                }


                //Our expression which can be used to get a state OK, CRITICAL or UNKNOWN based on
                //the output of the query.
                string expression = string.Empty;

                if (!isParameterEmpty("expression"))
                {
                    expression = Parameter["expression"];
                }
                #endregion
                // The helper fills and returns the same Result, so the state it sets is what the
                // summary value below reports.
                result = funcs.getMSSqlDbQueryInfo(dbName, dbServer, port, username, password, useWindowsAuthentication, query, expression, result);
            }
            catch (Exception ex)
            {
                log4.Error("MS SQL query, execute", ex);
                // Reached when a parameter lookup or bool.Parse fails before the query helper
                // runs; errors inside the helper are caught there instead.
                result.Message = "An unknown error occured during the initalisation of our ms sql query check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            //Add the summary values
            result.addValue("summary", new ResultValue(result.State));

            // "summary" is added on both the success and init-error paths, always mirroring the
            // final state.
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true if one of our required parameter is empty
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // Username and Password are not required here even without Windows authentication;
            // empty values are passed on as empty strings.
            if (isParameterEmpty("DatabaseName") ||
                isParameterEmpty("DBServer") ||
                isParameterEmpty("UseWindowsAuthentication") ||
                isParameterEmpty("Query"))
            {
                return true;
            }

            return false;
        }


        public override List<AgentConfiguration> getConfigurations()
        {
            throw new NotImplementedException();
        }
    }
}
