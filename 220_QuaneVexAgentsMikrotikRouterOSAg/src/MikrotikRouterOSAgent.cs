/*
 * Exposes the RouterOS health check to the agent framework through GenericAgent. Both entry points
 * read ip, username, pwd and an optional maxCpu from base.Parameter and hand them to a shared
 * MikrotikFuncs instance. execute uses the Result overload and ends with a summary value that
 * mirrors the final state. action uses the AgentResult overload and reports through a failed or
 * success event carrying the message and measurements.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using System;
using QuaneVex.DataTypes.Events;
using log4net;
using tik4net;

namespace QuaneVex.Agents.MikrotikRouterOSAgent
{
    [AgentAttribute("MikrotikRouterOSAgent", "22ADAC63-80D3-4d97-9618-4011AA288B0F", true, Author = "Jane Doe", Version = "1.0", CreateDate = "25.05.2013", Category = "Network")]
    public class MikrotikRouterOSAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MikrotikRouterOSAgent));

        /// <summary>
        /// One helper per agent instance is reused across calls; it keeps no state between them.
        /// </summary>
        private MikrotikFuncs funcs = new MikrotikFuncs();

        public override Result execute() {
            Result result = new Result("main", 100, base.Guid);

            // If ip, username or pwd is missing, the method returns NotAvailable without
            // connecting and without a summary value.
            if (no_arguments()) {
                result.State = ResultState.NotAvailable;
                return result;
            }

            try {
                string ip = base.Parameter["ip"];
                string username = base.Parameter["username"];
                string pwd = base.Parameter["pwd"];
                // Defaults to 90 percent; a maxCpu value that is not an integer makes int.Parse
                // throw and lands in the catch below.
                int cpuLoad = 90;
                if (!isParameterEmpty("maxCpu")) {
                    cpuLoad = int.Parse(base.Parameter["maxCpu"]);
                }

                result = funcs.getMikrotikHealth(ip, username, pwd, cpuLoad, result);
            }
            catch (Exception ex) {
                log4.Debug("Mikrotik, unknownInit", ex);
                result.Message = "An unknown error has occured during the initialisation of our Mikrotik health check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // The summary copies the final state, including an Error set by the catch above.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override void action()
        {
            AgentResult result = new AgentResult();
            // Starts as an empty percent set, so the fired event carries a measurement object even
            // when the check failed before producing one.
            MeasurementValues mv = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
            try {
                string ip = base.Parameter["ip"];
                string username = base.Parameter["username"];
                string pwd = base.Parameter["pwd"];
                int cpuLoad = 90;
                if (!isParameterEmpty("maxCpu")) {
                    cpuLoad = int.Parse(base.Parameter["maxCpu"]);
                }

                result = funcs.getMikrotikHealth(ip, username, pwd, cpuLoad);
                if(result.MValues != null) {
                    mv = result.MValues;
                }
            }
            catch(Exception ex) {
                log4.Error("Mikrotik main,action", ex);
                result.IsError = true;
                result.Message.AppendLine("Unknown error occured while using Mikrotik API");
            }

            if (result.IsError) {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, "Check on Mikrotik(" + base.Parameter["ip"] + ")" 
                    + Environment.NewLine 
                    + result.Message.ToString(), mv));
            }
            else {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, "Check on Mikrotik(" + base.Parameter["ip"] + ")" 
                    + Environment.NewLine 
                    + result.Message.ToString(), mv));
            }
        }

        /// <summary>
        /// True when any one of the three connection parameters is empty.
        /// </summary>
        public bool no_arguments() {
            return isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("pwd");
        }
    }
}
