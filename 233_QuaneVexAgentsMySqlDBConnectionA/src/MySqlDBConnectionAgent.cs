/*
 * Runs a MySQL connectivity check as an agent. execute checks the required connection parameters
 * and uses port 3306 when none is given. It then passes them, with a fresh Result, to
 * MySqlDBConnectionFuncs, which fills in the state, values and message. Missing parameters end the
 * run early as Malformed with no summary; every other outcome gets a "summary" value copying the
 * final state.
 */
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;


namespace QuaneVex.Agents.MySqlDBConnectionAgent
{
    [QuaneVex.DataTypes.Agents.Agent("MySqlDBConnectionAgent", "228C3BBA-1121-430f-B7D1-8BA6346CBEA9", true,
         Author = "Alex Example", Version = "1.0", CreateDate = "19.08.2008", Category = "Database")]
    public class MySqlDBConnectionAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySqlDBConnectionAgent));
        MySqlDBConnectionFuncs funcs = new MySqlDBConnectionFuncs();

        /// <summary>
        /// Executes main agent functionality.
        /// </summary>
        /// <returns>
        /// Agents <see cref="T:QuaneVex.DataTypes.Agents.Result"/>.
        /// </returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, base.Guid);
            MeasurementValues measurementValues = new MeasurementValues(MeasurementUnit.Number);
            ResultValue summaryMessage;

            try
            {
                // ---- Testing Arguments ----
                if (no_arguments())
                {
                    // Returning here skips the summary value added at the end, so a malformed run
                    // carries only this state.
                    result.State = ResultState.Malformed;
                    return result;
                }

                // Port stays a string here and is parsed to an integer only inside
                // getMySqlConnection, so a non-numeric value fails there rather than here.
                string Port = "3306";
                if (!isParameterEmpty("Port"))
                {
                    Port = base.Parameter["Port"];
                }

                string DatabaseName = base.Parameter["DatabaseName"];
                string DBServer = base.Parameter["DBServer"];
                string UserName = base.Parameter["Username"];
                string Password = base.Parameter["Password"];

                // ---- Main MySQLConnection run ----
                result = funcs.getMySqlConnection(DatabaseName, DBServer, Port, UserName, Password, result);
            }
            catch (Exception ex)
            {
                log4.Error("MySQLDBConnection execute, init", ex);
                result.Message = "An unknown error has occured during the initialisation of our MySQL Connection check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.Critical;
              
                result.addValue("unknwownInitErr", new ResultValue(result.State));
            }

            // On this path the summary holds Critical after an init failure, or otherwise whatever
            // state the helper left.
            summaryMessage = new ResultValue(result.State);
            result.addValue("summary", summaryMessage);

            return result;
        }

        /// <summary>
        /// Tests if some arguments are empty. Returns true if so
        /// </summary>
        /// <returns>
        /// Returns <see cref="System.Boolean"/>.
        /// </returns>
        public bool no_arguments()
        {
            // Evaluation stops at the first empty parameter; the result is true if any of the four
            // is empty.
            return isParameterEmpty("DatabaseName") ||
                   isParameterEmpty("DBServer") ||
                   isParameterEmpty("Username") ||
                   isParameterEmpty("Password");
        }
    }
}
