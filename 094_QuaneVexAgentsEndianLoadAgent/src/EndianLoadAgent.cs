using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.EndianLoadAgent
{
    /// <summary>
    /// Agent entry point. It checks a firewall appliance for ping and SNMP reachability and
    /// compares its system load with the configured maxLoad.
    /// </summary>
    [Agent("EndianLoadAgent", "02076F54-37E8-4c7e-BABA-9858BFFF46D1", false,
         Author = "Alex Example", Version = "1.0",
         CreateDate = "27.10.2009", Category = "Network")]
    public class EndianLoadAgent : GenericAgent
    {
        private EndianLoadFuncs funcs = new EndianLoadFuncs();

        /// <summary>
        /// The method is called to execute the agent.
        /// </summary>
        /// <returns>
        /// Returns a result from the agent.
        /// </returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // A missing ip or maxLoad gives state check and returns before any network access. No
            // summary value is added in that case.
            if(this.notAllArgs())
            {
                result.State = ResultState.check;
                return result;
            }

            try
            {
                string ip = this.Parameter["ip"].ToString();
                double maxLoad = NumberTools.convert(this.Parameter["maxLoad"]);
                IPAddress ipTmp;
                // A host name that is not an IP literal is resolved through DNS, and only the
                // first returned address is used. If the lookup throws, or returns no address, the
                // catch below handles it.
                if (!IPAddress.TryParse(ip, out ipTmp))
                {
                    ipTmp = Dns.GetHostAddresses(ip)[0];
                }
                // The interval picks which load average is read (1, 5 or 15 minutes). The returned
                // result replaces the local one.
                result = this.funcs.getEndianLoadInformation(ipTmp, maxLoad, Interval, result);
            }
            catch(Exception ex)
            {
                log4.Error("Endian Load execute", ex);
                result.State = ResultState.error;
                result.addValue("unknownInitErr",
                            new ResultValue(ResultState.error));
                result.Message = "Initialisation of endian Load failed!";
            }

            // The summary always mirrors the final state, whether it was set by the check or by
            // the catch.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        /// <summary>
        ///  Checks whether all required arguments are present.
        /// </summary>
        /// <returns>True if not all arguments are present.</returns>
        private bool notAllArgs()
        {
            return base.isParameterEmpty("ip") || base.isParameterEmpty("maxLoad");
        }

        /// <summary>
        /// The method is called to get the agent list.
        /// </summary>
        /// <param name="information">
        /// Include Configuration.
        /// </param>
        /// <returns>
        /// The agent list with parameters.
        /// </returns>
        public override string getList(string information)
        {
            // Throws on every call. Callers must not depend on this agent for a list.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The method is called to set the agent configurations.
        /// </summary>
        /// <returns>
        /// The agent configurations.
        /// </returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // Throws on every call. No configurations are provided here.
            throw new Exception("The method or operation is not implemented.");
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianLoadAgent));
    }
}
