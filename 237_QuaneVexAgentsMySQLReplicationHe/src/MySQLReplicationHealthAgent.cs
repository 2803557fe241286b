/*
 * Runs a MySQL replication health check as an agent, and offers itself for setup on machines that
 * have a MySQL service. execute checks the required parameters and reads the optional port and lag
 * threshold. It passes them to a MySqlReplicationFuncs instance kept for the agent's lifetime,
 * then appends a summary value that copies whatever state comes back. getConfigurations scans
 * local services and proposes one configuration if a service name mentions mysql.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace QuaneVex.Agents.MySQLReplicationHealthAgent
{
    [Agent("MySQLReplicationHealthAgent", "6D9BF1D1-5D00-43AF-ABBE-E00B0A13991D", true, Author = "Jordan Sample",
          Version = "1.0", CreateDate = "07.10.2014", Category = "Database")]
    public class MySQLReplicationHealthAgent : GenericAgent
    {
        private MySqlReplicationFuncs funcs = new MySqlReplicationFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(MySQLReplicationHealthAgent));

        public override Result execute()
        {
            var result = new Result("main", 1, this.Guid);

            // DBServer, Username, Password and secondsBehind must all be non-empty; otherwise the
            // result returns as MissingParameters with no summary value, because the early return
            // skips it.
            if (no_arguments())
            {
                result.State = ResultState.MissingParameters;
                return result;
            }
            try
            {
                string dbServer = Parameter["DBServer"];
                string dbName = Parameter["DatabaseName"];
                string username = Parameter["Username"];
                string password = Parameter["Password"];
                // 3306 is the standard MySQL port; if the given port text is not a number,
                // TryParse writes 0 into port instead of keeping 3306.
                int port = 3306;
                if (!isParameterEmpty("port"))
                {
                    int.TryParse(Parameter["port"], out port);
                }
                int secondsBehind = 300;
                if (!isParameterEmpty("secondsBehind"))
                {
                    int.TryParse(Parameter["secondsBehind"], out secondsBehind);
                }
                // The helper fills in and returns the same Result, so state, values, measurement
                // and message all come from it unless it throws.
                result = funcs.getReplicationHealth(dbServer, username, password, dbName, port, secondsBehind, result);
            }
            catch (Exception e)
            {
                log4.Error("MySQL Replication execute, fail", e);
                result.Message = "Could not initialsize Replication Health.";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Every path past the parameter check reaches here, so the summary mirrors the final
            // state, whether it was set by the helper or by the catch above.
            var summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        private bool no_arguments()
        {
            return (isParameterEmpty("DBServer") || isParameterEmpty("Username") || isParameterEmpty("Password") || isParameterEmpty("secondsBehind"));

        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var configurations = new List<AgentConfiguration>();

            try
            {
                var serviceControllers =
                    ServiceController.GetServices();

                foreach (var serviceController in serviceControllers)
                {
                    try
                    {
                        // ToLower makes the match case-insensitive, so a service named MySQL or
                        // mysqld qualifies; the break stops at the first match, so at most one
                        // configuration is returned.
                        if(serviceController.ServiceName.ToLower().Contains("mysql"))
                        {
                            var configuration = new AgentConfiguration(AgentType, "MySQL Health", 10);
                            configurations.Add(configuration);
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The finally also runs on the break path, so the matched controller is
                        // closed too; errors on a single service are swallowed so the scan can go
                        // on.
                        try
                        {
                            serviceController.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("MySql Health isInstallable" + e);
            }

            return configurations;
        }
    }
}
