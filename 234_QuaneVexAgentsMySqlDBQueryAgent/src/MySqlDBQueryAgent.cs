/*
 * Reads the connection settings, query and check expression from the agent's parameters and passes
 * them to MySqlDBQueryFuncs, which runs the query and fills in the result. If any required
 * parameter is missing, the database is never touched and the state becomes Unknown. An exception
 * while reading the parameters becomes a Failure with "unknownInitErr". On every path, a "summary"
 * value holding the final state is added before the result is returned.
 */
using System;
using System.Reflection;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.Database;

namespace QuaneVex.Agents.MySqlDBQueryAgent
{
    [Agent("MySqlDBQueryAgent", "A0532437-518A-4e1e-8FC8-CF1BD2633EE9", true, Author = "Alex Miller", Version = "1.0", CreateDate = "21.08.2008", Category = "Database")]
    public class MySqlDBQueryAgent : GenericAgent
    {
        private MySqlDBQueryFuncs funcs = new MySqlDBQueryFuncs();
            
        private static readonly ILog log4 = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public override Result execute()
        {
            // MySqlDBQueryFuncs only runs the query while the state is Successful, so the state
            // this constructor sets decides whether the query runs at all.
            Result result = new Result("main", 101, this.Guid);

            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            else
            {
                try
                {
                    string databaseName = Parameter["DatabaseName"];
                    string server = Parameter["DBServer"];
                    // An empty Port or a Port of "0" falls back to 3306. Any other text is passed
                    // on as it is and parsed later by int.Parse in the funcs.
                    string port = "3306";
                    if (!isParameterEmpty("Port"))
                    {
                        port = Parameter["Port"];
                        if (port.Equals("0"))
                            port = "3306";
                    }
                    string username = Parameter["Username"];
                    string password = Parameter["Password"];
                    string sqlQuery = Parameter["Query"];
                    string expression = Parameter["expression"];
                    bool showQueryDetails = false;
                    if (!isParameterEmpty("showQueryDetails"))
                    {
                        // TryParse leaves the flag false for text it cannot parse, for example
                        // "yes". Both "true" and "True" give true.
                        bool.TryParse(Parameter["showQueryDetails"], out showQueryDetails);
                    }

                    result = funcs.getMySQLQueryCheck(databaseName, server, port, username, password, sqlQuery, expression, showQueryDetails, result);
                }
                catch (Exception e)
                {
                    log4.Error("MySQL Query execute, init", e);
                    result.Message = "An unknown error has occured during the initialisation of our MySQL Query check! Please zip the QuaneVex log files and send them to our support";
                    result.State = ResultState.Failure;
                    result.addValue("unknownInitErr", new ResultValue(result.State));
                }
            }

            // This runs after both branches, so the summary reflects the final state, including
            // Unknown from the missing-argument path.
            ResultValue resultState = new ResultValue(result.State);
            result.addValue("summary", resultState);
            return result;
        }

        /// <summary>
        /// Returns true if any of the four required parameters is empty. Port, Password, expression
        /// and showQueryDetails are not checked here.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("DatabaseName") ||
                    isParameterEmpty("DBServer") ||
                    isParameterEmpty("Username") ||
                    isParameterEmpty("Query"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
