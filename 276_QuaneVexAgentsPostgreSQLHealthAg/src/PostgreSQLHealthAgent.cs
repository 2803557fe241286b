/*
 * Agent entry point that reads the check's settings from its parameter map, fills in defaults and
 * hands them to PostgreSQLFuncs for one health run. execute first rejects runs that lack required
 * parameters, using no_arguments, then parses the optional values. Except on that early exit, it
 * ends by adding a summary value that carries the final state.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Agents.PostgreSQLHealthAgent
{
    [Agent("PostgreSQLHealthAgent", "4A9E701F-8187-4F08-B937-5165D95BB5BC", true, Author = "Alex Sample", Version = "1.0", CreateDate = "18.05.2015", Category = "Database")]
    public class PostgreSQLHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PostgreSQLHealthAgent));

        PostgreSQLFuncs funcs = new PostgreSQLFuncs();

        public override Result execute()
        {
            Result res = new Result("main", 1, Guid);

            // Error handling improvement
            if (no_arguments())
            {
                res.State = ResultState.PARAMETER_ERROR;
                return res;
            }
            try
            {
                // In these defaults, 5432 is the standard PostgreSQL port, sizes use the
                // value|unit text that GenericUnit parses, and transaction length is in seconds.
                // Pool limits of -1 make any reported pgbouncer count exceed them unless maxAct,
                // maxIdle and maxUsed are set.
                int port        = 5432;
                string user     = string.Empty;
                string pass     = string.Empty;
                int maxSvAct    = -1;
                int maxSvIdle   = -1;
                int maxSvUsed   = -1;
                string maxDbSize = "5|GB";
                int maxWalFiles = 15;
                string maxRelSize = "100|MB";
                int maxTransLen = 15000;
                string server       = Parameter["dbServer"];
                string database     = Parameter["db"];
                // Empty or invalid text means false, as in no_arguments.
                bool useWindowsAuth = false;
                if (!isParameterEmpty("useWindowsAuth"))
                    bool.TryParse(Parameter["useWindowsAuth"], out useWindowsAuth);

                // int.TryParse sets its target to 0 when parsing fails, so invalid text such as
                // port=abc replaces the default 5432 with 0 instead of keeping it. The threshold
                // parameters below behave the same way.
                if (!isParameterEmpty("port"))
                    int.TryParse(Parameter["port"], out port);
                if (!isParameterEmpty("username"))
                    user        = Parameter["username"];
                if (!isParameterEmpty("password"))
                    pass        = Parameter["password"];
                if (!isParameterEmpty("maxAct"))
                    int.TryParse(Parameter["maxAct"], out maxSvAct);
                if (!isParameterEmpty("maxIdle"))
                    int.TryParse(Parameter["maxIdle"], out maxSvIdle);
                if (!isParameterEmpty("maxUsed"))
                    int.TryParse(Parameter["maxUsed"], out maxSvUsed);
                if (!isParameterEmpty("maxSize"))
                    maxDbSize   = Parameter["maxSize"];
                if (!isParameterEmpty("maxRelSize"))
                    maxRelSize  = Parameter["maxRelSize"];
                if (!isParameterEmpty("maxWals"))
                    int.TryParse(Parameter["maxWals"], out maxWalFiles);
                if (!isParameterEmpty("maxTransLength"))
                    int.TryParse(Parameter["maxTransLength"], out maxTransLen);

                res = funcs.getPostgreSQLHealth(server, database, user, pass, useWindowsAuth, port, maxSvAct, maxSvIdle, maxSvUsed, maxDbSize, maxWalFiles, maxRelSize, maxTransLen, res);
            }
            catch (Exception e)
            {
                log4.Error("PostgreSQL execute", e);
                res.Message = "Could not initalise PostgreSQL check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
                res.State = ResultState.UNKNOWN;
            }
            // Added after both the success path and the exception path, so consumers can read the
            // final state as one value.
            res.addValue("summary", new ResultValue(res.State));
            log4.Debug("RAW Result: " + (res).ToString());
            return res;
        }

        /// <summary>
        /// With Windows authentication only dbServer, db and port are required; otherwise username
        /// and password are required too. port is required even though execute has a default for
        /// it.
        /// </summary>
        public bool no_arguments()
        {
            bool useWinAuth = false;

            if (!isParameterEmpty("useWindowsAuth"))
                bool.TryParse(Parameter["useWindowsAuth"], out useWinAuth);


            if (useWinAuth == true)
            {
                // Windows useage
                return (isParameterEmpty("dbServer")
                       || isParameterEmpty("db")
                       || isParameterEmpty("port"));
            }
            else { return (isParameterEmpty("dbServer")
                       || isParameterEmpty("db")
                       || isParameterEmpty("port")
                       || isParameterEmpty("username")
                       || isParameterEmpty("password"));
            }
        }

    }
}
