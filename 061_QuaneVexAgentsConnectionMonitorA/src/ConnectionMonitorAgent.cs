/*
 * Runs a network check that counts active TCP connections on the local host and compares the total
 * with a configured limit. execute first requires the maxAllowedTCPConnections parameter, parses
 * it as an integer and passes it with a fresh Result to ConnectionMonitorFuncs, which fills in
 * state, measurements and message. Any exception on that path becomes a Critical result. The
 * settings-taking getConfigurations offers one checked configuration with a default limit of 100.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.ConnectionMonitorAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("ConnectionMonitorAgent", "17ED47A5-8CC6-49c9-9C1E-2B613144F1F0", false, Author = "Alex Example", Version = "1.0", CreateDate = "11.03.2009", Category="Network")]
    public class ConnectionMonitorAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ConnectionMonitorAgent));

        private ConnectionMonitorFuncs funcs = new ConnectionMonitorFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // Without the limit parameter the check cannot run, so the result comes back Unknown
            // and carries no summary value.
            if (no_arguments())
            {
                result.State = DataTypes.Agents.ResultState.Unknown;
                return result;
            }
            try
            {
                // int.Parse throws on text such as "abc" or a number beyond int range; the catch
                // below turns that into a Critical result.
                int maxUsersAllowedConnections = int.Parse(this.Parameter["maxAllowedTCPConnections"]);
                result = funcs.getConnectionHealth(maxUsersAllowedConnections, result);
            }
            catch (Exception e)
            {
                log4.Error("Connection Monitor, execute. ", e);
                result.Message = "An unknown error occured during the initalization of our Connection Monitor check.";
                result.State = DataTypes.Agents.ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
            }

            // Added after both the normal and the catch path, so the summary always mirrors the
            // final state.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<AgentConfiguration> getConfigurations(List<object> virtualSettings)
        {
            List<AgentConfiguration> acList = new List<AgentConfiguration>();
            AgentConfiguration ac = new AgentConfiguration("ConnectionMonitor", "TCP Monitor",1);
            ac.addSetting("maxAllowedTCPConnections", "100");
            ac.isChecked = true;
            acList.Add(ac);

            return acList;
        }

        /// <summary>
        /// execute calls this before parsing the limit.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("maxAllowedTCPConnections"))
            {
                return true;
            }
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
