/*
 * Runs a monitoring check that times an Oracle query against a maximum duration. execute first
 * makes sure every required parameter is set and fills in a default port. It then hands all values
 * and the partly built Result to OracleQueryDurationFuncs, which sets state, values and message.
 * Whatever state comes back is copied into a final "summary" value.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Agents.OracleQueryDurationAgent
{
    /// <summary>
    /// Agent entry point. Besides the helper instance it keeps no state between runs.
    /// </summary>
    [Agent("OracleQueryDurationAgent", "D2C4E9A3-0B01-4629-AFEA-11BDCEBDE3FF", true, Author = "Alex Sample", Version = "1.0", CreateDate = "26.08.2008", Category = "Database")]
    public class OracleQueryDurationAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleQueryDurationAgent));

        private OracleQueryDurationFuncs funcs = new OracleQueryDurationFuncs();

        /// <summary>
        /// Checks the Runtime of The specified Sql-Query
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 1, this.Guid);
            ResultValue resultValue;
            try
            {
                if (!no_arguments())
                {
                    // Port is optional. An empty value or "0" both fall back to 1521, Oracle's
                    // default listener port, and any other text is passed on unchecked.
                    string port = "1521";
                    if (!isParameterEmpty("Port"))
                    {
                        port = Parameter["Port"];
                        if (port.Equals("0"))
                        {
                            port = "1521";
                        }
                    }

                    string db = Parameter["DatabaseName"];
                    string dbserver = Parameter["DBServer"];
                    string username = Parameter["Username"];
                    string pwOpt = Parameter["Password"];
                    string query = Parameter["Query"];
                    string commandoTimeRaw = Parameter["maxQueryDuration"];

                    // The helper changes the Result it receives and returns that same object, now
                    // carrying state, measurement and message.
                    result = funcs.getOracleQueryDuration(db, dbserver, port, username, pwOpt, query, commandoTimeRaw, result);
                }
                else
                {
                    // Returns before the summary step, so a missing parameter yields a result with
                    // no "summary" value.
                    result.State = ResultState.CONFIGURATION_ERROR;
                    return result;
                }
            }
            catch (Exception exc)
            {
                // Anything thrown here, before or inside the helper call, becomes an ERROR with a
                // fixed message and an "unknownIniterr" value. The summary is still added
                // afterwards.
                log4.Error("OracleDBQueryDuration execute, init", exc);
                result.Message = "An unknown error has occured during the initialisation of our Oracle DB Query Duration check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.ERROR;
                result.addValue("unknownIniterr", new ResultValue(result.State));
            }

            resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            return result;
        }

        /// <summary>
        /// True when any of the six required parameters is empty. Port is not among them, so it may
        /// be left out.
        /// </summary>
        public bool no_arguments()
        {
            if (
                isParameterEmpty("DatabaseName")
                || isParameterEmpty("DBServer")
                || isParameterEmpty("Username")
                || isParameterEmpty("Password")
                || isParameterEmpty("Query")
                || isParameterEmpty("maxQueryDuration")
               )
            {
                return true;
            }
            return false;
        }
    }
}
