/*
 * Implements a monitoring agent that checks its required parameters, resolves the Oracle listener
 * port and hands the connection details, query and expression to OracleDBQueryFuncs, which fills
 * in and returns the Result. Except on an argument error, which returns early, a "summary" value
 * carrying the final state is attached before returning.
 */
using log4net;
using System;
using System.Collections.Generic;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;
using Oracle.ManagedDataAccess.Client;
using QuaneVex.Agent.Common.SpecialFunctions;
using QuaneVex.Agent;

namespace QuaneVex.Agents.OracleDBQueryAgent
{
    [Agent("OracleDBQueryAgent", "B6C6CED5-B5D2-4822-9561-F0B0CB00D524", true, Author = "Jane Doe", Version = "1.0", CreateDate = "26.08.2008", Category = "Database")]
    public class OracleDBQueryAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleDBQueryAgent));

        /// <summary>
        /// Holds no fields of its own, so one instance is reused across every execute call without
        /// carrying anything between them.
        /// </summary>
        private OracleDBQueryFuncs funcs = new OracleDBQueryFuncs();

        public override Result execute()
        {
            // The measurement values set here are replaced inside getOracleQueryInfo once the
            // check actually runs.
            Result result = new Result("main", 1, base.Guid);
            result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Number);
            try
            {
                //check if arguments are set
                if (no_arguments())
                {
                    // Returns before the summary value is added, so an argument error yields only
                    // the state.
                    result.State = ResultState.ArgumentError;
                    return result;
                }

                // Port is optional: empty or "0" falls back to 1521, so "0" gives "1521" and
                // "1600" stays "1600".
                string port = "1521";

                if (!isParameterEmpty("Port"))
                {
                    port = Parameter["Port"];

                    if (port.Equals("0"))
                    {
                        port = "1521";
                    }
                }

                string database = Parameter["DatabaseName"];
                string server = Parameter["DBServer"];
                string username = Parameter["Username"];
                string password = Parameter["Password"];
                string query = Parameter["Query"];
                string expression = Parameter["expression"];
                
                // The same Result goes in and comes back; the funcs call overwrites its Message
                // and may change its State.
                result = funcs.getOracleQueryInfo(database, server, port, username, password, query,expression, result);
            }
            catch (Exception e)
            {
                // Reached by failures reading parameters or anything escaping getOracleQueryInfo,
                // which has its own catch-all.
                log4.Error("OracleDBQuery execute, init", e);

                result.Message = "An unknown error has occured during the initialisation of our Oracle DB Query check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.ERROR;
                result.addValue("unknowniniterr", new ResultValue(result.State));
            }

            ResultValue ges = new ResultValue(result.State);
            result.addValue("summary", ges);
            return result;
        }

        /// <summary>
        /// True when any of the six required parameters is empty; Port is deliberately not checked.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("DatabaseName") || 
                isParameterEmpty("DBServer") ||
                isParameterEmpty("Username") ||
                isParameterEmpty("Password") ||
                isParameterEmpty("Query") ||
                isParameterEmpty("expression")
                )
            {
                return true;
            }

            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

    }
}
