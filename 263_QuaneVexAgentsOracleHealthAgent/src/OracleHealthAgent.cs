using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using QuaneVex.Utilities;
using System.Net.Sockets;


namespace QuaneVex.Agents.OracleHealthAgent
{
    /// <summary>
    /// OracleAgent
    /// 
    /// For checking the health of any Oracle Database.
    /// 
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("OracleHealthAgent", "E68D88FE-C836-4950-A099-447083D2CFF2",
       true,
       Author = "Alex Example",
       Version = "1.0",
       CreateDate = "23.08.2012",
       Category = "Network")]
    public class OracleHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OracleHealthAgent));
        private OracleHealthFuncs funcs = new OracleHealthFuncs();

        #region Agent implementation

        /// <summary>
        /// Check Oracle Health
        /// </summary>
        /// <returns>an agent result object, containing all neccessary values for the Eye-Client</returns>
        public override Result execute()
        {
            Result return_result = new Result("main", 100, Guid);
            
            // check if the given Parameters are usable.
            if (no_arguments())       // important arguments are missing
            {
                // Without SID, user or password no connection is attempted and no summary value is
                // added.
                return_result.State = ResultState.NoInformation;
                return return_result;
            }

            try
            {
                String server = String.Empty;
                // An empty server is passed on as an empty string rather than null.
                if(!isParameterEmpty("server")) 
                {
                    server = Parameter["server"];
                }

                String SID = Parameter["SID"];        // user Oracle SID

                String user = Parameter["user"];      // username
                String password = Parameter["password"];  // password

                String Port = "1521";                    // standard port
                if (!isParameterEmpty("Port"))
                {
                    Port = Parameter["Port"];
                    // A port of "0" is treated like an empty one and falls back to the default
                    // 1521; any other value is passed through unchecked as text.
                    if (Port.Equals("0")) { Port = "1521"; }
                }

                // Maximum Read-Time for Table and Index Scans
                int maxReadTime = 20;
                if (!isParameterEmpty("maxReadTime"))
                {
                    // If the value does not parse, TryParse sets maxReadTime to 0 rather than
                    // keeping the default of 20, so a typo yields a zero limit.
                    int.TryParse(Parameter["maxReadTime"], out maxReadTime);
                }

                // check autoextend status of datafiles?
                bool checkAutoExt = false;
                if (!isParameterEmpty("checkAutoExt"))
                {
                    // An unparsable value sets checkAutoExt to false, which matches the default,
                    // so bad input just disables the check.
                    bool.TryParse(Parameter["checkAutoExt"], out checkAutoExt);
                }

                // maximum tablespace usage
                int maxTableSpaceUsage = 95;
                if (!isParameterEmpty("maxTableSpaceUsage"))
                {
                    // An unparsable value sets the limit to 0, not 95.
                    int.TryParse(Parameter["maxTableSpaceUsage"], out maxTableSpaceUsage);
                }

                // minimum buffer hit ratio
                int minBufferHitRatio = 85;
                try
                {
                    if (!isParameterEmpty("minBufferHitRatio"))
                    {
                        // An unparsable value sets the ratio to 0, not 85.
                        int.TryParse(Parameter["minBufferHitRatio"], out minBufferHitRatio);
                    }
                }
                catch { }

                // We now get the health state of the database
                return_result = funcs.getOracleHealth(server, Port, SID, user, password, maxReadTime, checkAutoExt,
                    maxTableSpaceUsage, minBufferHitRatio, return_result);

            }
            catch (Exception e)
            {
                log4.Error("Oracle Health Agent execute", e);
                // In case Agent Completely Fails unexpectedly, We need to do this:
                return_result.Message = "An unknown error has occured during the initialisation of our Oracle Health check! " +
                    "Please zip the QuaneVex log files and send them to our support" + Environment.NewLine;
                // The extra value marks this result as an initialisation failure, distinct from a
                // database that was reached but found unhealthy.
                return_result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                return_result.State = ResultState.Critical;
            }

            // The summary is added on every path that gets this far, including after the catch,
            // and mirrors the overall state; the early return for missing arguments never adds it.
            ResultValue retVal = new ResultValue(return_result.State);
            return_result.addValue("summary", retVal);

            // return result
            return return_result;
        }

        /// <summary>
        /// Gets the Remote Objects for the configuration
        /// 
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData ret = new RemoteData();
            
            try
            {
                Dictionary<string, string> SIDList = funcs.getServiceNames();

                // An empty list is reported as an error so the configuration side is told no
                // services were found, not shown an empty choice.
                if (SIDList.Count > 0)
                {
                    foreach (KeyValuePair<string, string> Entry in SIDList)
                    {
                        ret.addValue(Entry.Key, Entry.Value);
                    }
                }
                else
                {
                    log4.Debug("No services found. SidList is empty");
                    ret.setError("No services found");
                }
                    
            }
            catch
            {
                log4.Debug("No services found");
                ret.setError("No services found");
            }

            return ret;
        }

        #endregion

        /// <summary>
        /// Validate arguments.
        /// </summary>
        /// <returns>true if one or more arguments are invalid.</returns>
        private bool no_arguments()
        {
            if (isParameterEmpty("SID") || isParameterEmpty("user") || isParameterEmpty("password"))
                return true;
            return false;
        }

        /// <summary>
        /// Gets a List of the Config Names. Override one Single Agent
        /// </summary>
        /// <returns>List with AgentConfiguration Objects</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // This agent offers no named configurations.
            return new List<AgentConfiguration>();    // Empty List
        }

    }
}
