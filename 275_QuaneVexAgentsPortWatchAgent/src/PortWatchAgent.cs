namespace QuaneVex.Agents.PortWatchAgent
{
    using System;
    using System.Collections.Generic;
    using QuaneVex.Agent;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;

    /// <summary>
    ///  Port Watch Agent, Scans for a given port!
    /// </summary>
    /// <Version>1</Version>
    /// <CreateDate>12.06.2008</CreateDate>
    /// <QuaneVexMinVersion>2.0.0.0</QuaneVexMinVersion>
    /// <Category>Network</Category>
    [Agent("PortWatchAgent", "A36B0916-B3D5-4045-9F14-64985D8907F5", true, Author = "Sam Sample", Version = "1.0", CreateDate = "12.06.2008", Category = "Network")]
    public class PortWatchAgent : GenericAgent
    {
        /// <summary>
        ///  logging object, used to debug and monitor program execution
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PortWatchAgent));

        /// <summary>
        /// PortWatchFuncs instance, allows access to auxiliary functions for agent execution
        /// </summary>
        private PortWatchFuncs funcs = new PortWatchFuncs();
        
        /// <summary>
        ///  Immediately terminate agent execution if Port Watch is not provided correct parameters
        /// </summary>
        /// <returns> An unknown result if Port Watch is missing parameters,
        /// otherwise, port checking methods are called for a result</returns>
        public override Result execute()
        {
            // The result is created before the parameter check so that the early return and the
            // catch block below both have an object to fill in.
            Result result = new Result("main", 100, Guid);
            // If any of ip, port or open is empty, no check is attempted and the state is Unknown.
            // The "summary" value is not added on this path.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            try
            {           
                string ip = Parameter["ip"];
                // int.Parse and bool.Parse throw on malformed text, for example port "80a" or open
                // "yes". The catch below reports that as Critical with "unknownInitErr".
                // bool.Parse accepts only "true" or "false", in any letter case.
                int port = int.Parse(Parameter["port"]);
                bool open = bool.Parse(Parameter["open"]);

                // getPortInfo catches its own errors and returns the same result object after
                // filling it in.
                result = funcs.getPortInfo(ip, port, open, result);
            }
            catch (Exception exc)
            {
                log4.Error("PortWatch, unknown init ", exc);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "An unknown error occured during the initialisation of our Port check!";
            }

            // This runs on every path past the parameter check, so "summary" always mirrors the
            // final State, including after an init error.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        ///  Checks whether any required parameter is missing
        /// </summary>
        /// <returns> False if the Port Watch is provided an ip, port and open parameter, otherwise returns True</returns>
        public bool no_arguments()
        {
            // Missing ip, port or open each count as missing; the order of the checks does not
            // change the outcome.
            if ( isParameterEmpty("open") || isParameterEmpty("port")  || isParameterEmpty("ip") )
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
