namespace QuaneVex.Agents.CiscoRouterCpuAgent
{
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;
    using System;
    using System.Text;

    /// <summary>
    /// CiscoRouterCPUAgent is a agent for checking the CPU usage of a
    /// cisco router.
    /// </summary>
    /// Version 1.0
    [DataTypes.Agents.AgentAttribute("CiscoRouterCpuAgent",  // Name of the process
        "3251EC27-EB86-4a98-8E2C-F7F1BA629645", // ID of the process
        true, // Is the process monitored
        Author = "Alex Sample",
        Version = "1.0",
        CreateDate = "18.11.2010",
        Category = "Network")]
    public class CiscoRouterCpuAgent : GenericAgent
    {

        /// <summary>
        /// represents log4net. Using for logging
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(CiscoRouterCpuAgent));

        /// <summary>
        /// reference to the CiscoRouterFuncs class, 
        /// which is implemented in this namespace
        /// </summary>
        private CiscoRouterFuncs funcs = new CiscoRouterFuncs();

        /// <summary>
        /// checks if all parameter needed are present
        /// </summary>
        /// <returns> true or false</returns>
        bool noArgs()
        {
            // Despite the name, this returns true only when both "ip" and "cpuLoad" are set; false
            // means at least one is missing.
            bool temp = true;
            if (isParameterEmpty("ip"))
            {
                temp = false;
            }
            if (isParameterEmpty("cpuLoad"))
            {
                temp = false;
            }
            return temp;
        }

        /// <summary>
        /// this methods does your main work and actually
        /// executes the check, which the agent was programmed for
        /// </summary>
        /// <returns>result</returns>
        public override DataTypes.Agents.Result execute()
        {
            DataTypes.Agents.Result result = new DataTypes.Agents.Result("main", 100, Guid);
            StringBuilder sb = new StringBuilder();
            try
            {
                // preparing the input
                if (!noArgs())
                {
                    // Missing settings are reported as Critical, whereas read failures further
                    // down are reported as Unknown.
                    result.State = ResultState.Critical;
                    sb.AppendLine("Some settings are missing.");
                    result.Message = sb.ToString();

                    return result;
                }
                string ip = Parameter["ip"];
                string maxCPU = Parameter["cpuLoad"];

                string snmpCommunity = "public";

                try
                {
                    // If the lookup throws, for example because no "community" entry exists, the
                    // agent keeps using the default community.
                    snmpCommunity = Parameter["community"];
                }
                catch { }

                // getHealth overwrites State and Message on the same result object, so anything
                // set before this call may be replaced.
                result = funcs.getHealth(ip, maxCPU, snmpCommunity, result);
            }
            catch (Exception ex)
            {
                // this rarely occurs, because all methods should return
                // error codes instead of exceptions, but you should
                // always log unknown problems
                log4.Error("Cisco Router, action", ex);

                // if something went wrong, the result will be unknown
                result.State = ResultState.Unknown;
                // This replaces any message getHealth may already have set, so the per-processor
                // lines are lost when an exception reaches this point.
                result.Message = "Failed to initialize cisco router agent!";

                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            // The summary is added on every path that reaches here, including the exception path,
            // and it copies whatever state the result ended with.
            ResultValue summaryResult = new ResultValue(result.State);

            result.addValue("summary", summaryResult);
            return result;
        }
    }
}
