/*
 * Agent entry point that checks an SQL Server query's run time against a threshold. execute reads
 * the connection, credential, query and threshold settings from Parameter, fills in defaults and
 * passes them to MsSQLQueryDurationsFuncs. It then adds a "summary" value that copies the final
 * state. If a required parameter is empty, execute returns Unknown without connecting. Parse
 * failures during setup end as Critical.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.MsSqlQueryDurationAgent;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.MsSqlQueryDurationAgent
{
    /// <summary>
    /// This agent executes a given SQL query and checks the needed time for the query against a given threshold in ms.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("MsSqlQueryDurationAgent", "DECB5FE0-8F17-45c2-9A4D-52D215F16B70", true, 
        Author = "Alex Example", 
        Version = "1.0", 
        CreateDate = "21.08.2008", 
        Category = "Database")]
    public class MsSqlQueryDurationAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MsSqlQueryDurationAgent));
        private MsSQLQueryDurationsFuncs funcs = new MsSQLQueryDurationsFuncs();

        /// <summary>
        /// Constructs a Result object containing the result of a mssql query performance test
        /// </summary>
        /// <returns>the results as Result object</returns>
        public override Result execute()
        {
            // Created before the argument check so the early return and the normal path both
            // return this same object.
            Result result = new Result("main", 100, Guid);

            // Returns Unknown with no message and no "summary" value when any required parameter
            // is empty.
            if(no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            
            try
            {
                string dbName = Parameter["DatabaseName"];
                string dbServer = Parameter["DBServer"];
                // The port stays a string here and is parsed later. An explicit "0" is treated
                // like an empty value and becomes 1433.
                string port = "1433";
                if(!isParameterEmpty("Port"))
                {
                    port = Parameter["Port"];
                    if(port.Equals("0"))
                    {
                        port = "1433";
                    }
                }
                string query = Parameter["Query"];
                // bool.Parse accepts "true" or "false" in any letter case. Any other text throws
                // and is reported by the catch below as Critical.
                bool useWindowsAuthentication = bool.Parse(Parameter["UseWindowsAuthentication"]);
                // Empty strings are passed on when no credentials are given, e.g. when Windows
                // authentication is used.
                string username = string.Empty;
                if(!isParameterEmpty("Username"))
                {
                    username = Parameter["Username"];
                }
                string password = string.Empty;
                if(!isParameterEmpty("Password"))
                {
                    password = Parameter["Password"];
                }
                int maxQueryDuration = 5000;//default value if no other was give, for example if ootb template have not been updated yet
                if(!isParameterEmpty("maxQueryDuration"))
                {
                    string rawMaxDuration = Parameter["maxQueryDuration"];
                    if (rawMaxDuration.Contains(","))
                    {
                        rawMaxDuration = rawMaxDuration.Replace(',', '.');
                    }
                    // int.Parse accepts only whole numbers, so "5000" works but a value such as
                    // "2.5" or "2,5" throws and ends up Critical.
                    maxQueryDuration = int.Parse(rawMaxDuration);
                }

                // The returned object replaces result; every return path of the called method
                // returns the instance passed in.
                result = funcs.getMSSqlDbQueryDurationInfo(
                    dbName, dbServer, port, username, password, useWindowsAuthentication, query, maxQueryDuration, result);
            }
            catch(Exception e)
            {
                log4.Error("MS SQL query duration, execute", e);
                // Replaces the whole message, so none of the report text is kept from this point.
                result.Message = "An unknown error occured during the initalisation of our ms sql query duration check!";
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // Added on every path that passes the argument check, mirroring whatever state the
            // query check or the catch left.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// True when any of the five required parameters is empty. Username, Password and Port are
        /// optional and are not checked.
        /// </summary>
        public bool no_arguments()
        {
            if(isParameterEmpty("DatabaseName") ||
                isParameterEmpty("DBServer") ||
                isParameterEmpty("UseWindowsAuthentication") ||
                isParameterEmpty("Query") ||
                isParameterEmpty("maxQueryDuration"))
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
