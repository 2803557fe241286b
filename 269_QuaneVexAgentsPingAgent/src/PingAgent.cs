/*
 * Monitoring agent that pings the host named by its "ip" parameter and reports the outcome as a
 * Result. execute first checks that the parameter is present. It then hands the address and a
 * fresh Result to PingFuncs.getPingResult, which fills in the measurements, values and message.
 * Last, it appends a "summary" value that mirrors the final result state. Any exception that
 * escapes that call is logged and turned into an UnknowMonitorError result with its own message.
 */
using log4net;
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.PingAgent
{
    [QuaneVex.DataTypes.Agents.Agent("PingAgent",
             "20E56376-BEA7-443e-82FA-E21765F7D640",
            true,
            Category = "Network",
            OS = OS.Windows | OS.Linux,
            CreateDate = "04.04.2008",
            Author = "Jane Example",
            Version = "1.0"
            )]
    public class PingAgent : GenericAgent
    {
        #region Ping Logger
        
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(PingAgent));

        #endregion

        PingFuncs funcs = new PingFuncs();

        public PingAgent()
        {
            // This is string concatenation, not arithmetic: "3" plus "021" gives "3021", so
            // UniqueNumber becomes 3021.
            string buildNumber = 3.ToString();
            buildNumber += "021";

            UniqueNumber = int.Parse(buildNumber);
        }

        #region Agentexecution

        public override Result execute()
        {
            Result result = new Result("main",100,Guid);
           
             // A missing or empty "ip" returns ConfigurationError at once, and the result carries
             // no "summary" value because the return comes before that step.
             if (this.no_arguments())
            {
                result.State = ResultState.ConfigurationError;
                return result;
            }

             try
             {
                
                 string ip = Parameter["ip"];
                 // getPingResult returns the same Result object it was given, filled in, so this
                 // reassignment keeps one result throughout.
                 result = funcs.getPingResult(ip, result);
                 
             }

             catch (Exception ex)
             {
                 log4.Error("Ping Agent, main", ex);
                 result.addValue("unknownInitErr", new ResultValue(ResultState.UnknowMonitorError));
                 result.State = ResultState.UnknowMonitorError;
                 result.Message = "Initialization of ping check has failed!";
             }
             // The summary is added after the try/catch so it reflects whichever state, success or
             // failure, ended up on the result.
             ResultValue value = new ResultValue(result.State);
            result.addValue("summary", value);
            return result;
           
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        //ParameterTest
        public bool no_arguments()
        {
            if (isParameterEmpty("ip"))
            {
                return true;
            }

            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
