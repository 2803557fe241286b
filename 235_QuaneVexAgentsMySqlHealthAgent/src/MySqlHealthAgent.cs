/*
 * Runs a MySQL health check from agent parameters, and offers a configuration when a MySQL service
 * is found. execute checks that the connection and threshold parameters are present and gathers
 * the thresholds into a table keyed by parameter name. It then hands them, with the port and the
 * same Result, to MySqlHealthFuncs.getMySqlHealthV2, which fills in the Result. A "summary" value
 * carrying the final state is added at the end, except on the early Unknown return.
 * getConfigurations scans the installed services for one whose name contains "mysql".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.MySqlHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent(
        "MySqlHealthAgent", 
        "3F9503A1-91AA-4aa9-990D-23CBD1005DB6", 
        true, 
        Author = "Alex Example", 
        Version = "1.0.511.0", 
        CreateDate = "21.08.2008",
        Category = "Database"
        )]
    public class MySqlHealthAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance per agent does the actual MySQL querying and scoring.
        /// </summary>
        private MySqlHealthFuncs funcs = new MySqlHealthFuncs();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MySqlHealthAgent));
 
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);
            ResultValue resultValue;
            
            try
            {
                // Any missing connection or threshold parameter ends the run as Unknown, and no
                // "summary" value is added on this path.
                if (no_arguments())
                {
                    result.State = ResultState.Unknown;
                    return result;
                }
                //Hostname                 
                string hostName = Parameter["DBServer"];
                string dbname = Parameter["DatabaseName"];
                string userName = Parameter["Username"];
                string password = Parameter["Password"];
                // Keys match the parameter names. no_arguments has already required the six
                // thresholds below, so each one is added here.
                Hashtable limitHash = new Hashtable();
                if (!isParameterEmpty("threadCacheHitRate"))
                {
                    limitHash.Add("threadCacheHitRate", Parameter["threadCacheHitRate"]);
                }

                if (!isParameterEmpty("queryCacheHitRate"))
                {
                    limitHash.Add("queryCacheHitRate", Parameter["queryCacheHitRate"]);
                }

                if (!isParameterEmpty("innoHitRate"))
                {
                    limitHash.Add("innoHitRate", Parameter["innoHitRate"]);
                }

                if (!isParameterEmpty("isamHitRate"))
                {
                    limitHash.Add("isamHitRate", Parameter["isamHitRate"]);
                }

                if (!isParameterEmpty("tableHitRatio"))
                {
                    limitHash.Add("tableHitRatio", Parameter["tableHitRatio"]);
                }

                if (!isParameterEmpty("tempTableUsage"))
                {
                    limitHash.Add("tempTableUsage", Parameter["tempTableUsage"]);
                }

                try
                {
                    // openFilesUsage is not checked by no_arguments, so it is optional. Any
                    // exception while reading it is swallowed and the run continues without that
                    // limit.
                    if (!isParameterEmpty("openFilesUsage"))
                    {
                        limitHash.Add("openFilesUsage", Parameter["openFilesUsage"]);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                int port = 3306;
                // TryParse writes 0 to port on failure, so the default has to be set again. A
                // missing or non-numeric Port such as "abc" gives 3306.
                if (!int.TryParse(Parameter["Port"], out port))
                {
                    port = 3306;
                }
                // The helper receives the existing Result and its return value replaces it, so it
                // must keep the values set so far.
                result = funcs.getMySqlHealthV2(hostName,userName,password,dbname,port,limitHash,result);
            }
            catch (Exception errorRun)
            {
                // Any failure during setup or the check turns the whole run into Error, with an
                // "unknownInitErr" value as a marker.
                log4.Error("MySQL Health action", errorRun);
                result.Message = "An unknown error occured during the initialisation of our MySQL Health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // Runs after both success and error, so "summary" always mirrors the final
            // result.State.
            resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            log4.Debug("MySQL json: " + result);
            return result;
        }

        private bool no_arguments()
        {
            // Short-circuits on the first empty parameter. All ten must be set for the check to
            // run.
            return isParameterEmpty("DBServer") ||
                   isParameterEmpty("Username") ||
                   isParameterEmpty("Password") ||
                   isParameterEmpty("DatabaseName") ||
                   isParameterEmpty("threadCacheHitRate") ||
                   isParameterEmpty("queryCacheHitRate") ||
                   isParameterEmpty("innoHitRate") ||
                   isParameterEmpty("isamHitRate") ||
                   isParameterEmpty("tableHitRatio") ||
                   isParameterEmpty("tempTableUsage");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            try
            {
				// Lists the Windows services on the local machine. A failure to list them is
				// caught below and leaves the list empty.
				foreach (System.ServiceProcess.ServiceController service in System.ServiceProcess.ServiceController.GetServices())
                {
                    try
                    {
                        // ToLower makes the match case-insensitive, so "MySQL80" counts as a
                        // match.
                        if (service.ServiceName.ToLower().Contains("mysql"))
                        {
							AgentConfiguration config = new AgentConfiguration(this.AgentType, "MySQL Health", 10);
                            list.Add(config);
                            // Stops at the first match, so the list holds at most one
                            // configuration.
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    finally
                    {
                        try
                        {
                            // Runs for every service visited, including the matching one that
                            // breaks the loop. Close errors are ignored.
                            service.Close();
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only logged. The caller still gets the list, which may be empty.
                log4.Error("MySql Health isInstallable" + e);
            }

            return list;
        }
    }
}
