/*
 * Reads the device address and SNMP credentials from the agent parameters, plus four optional
 * integer thresholds that fall back to defaults, and passes them with the result to the funcs
 * object that runs the status check. An exception raised while reading parameters or during the
 * check is logged and becomes an "unknownInitErr" error value. A "summary" value carrying the
 * final state is then added.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;


namespace QuaneVex.Agents.GigasetDectManagerAgent
{
    [QuaneVex.DataTypes.Agents.Agent("GigasetDectManagerAgent", "DAF93EA5-DD5C-43AF-B8BB-9482E8C28DB3", true, Author = "Jane Doe", Version = "6.0.0.0",
                 CreateDate = "13.09.2021",
                  Category = "Operating System")]
    public class GigasetDectManagerAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GigasetDectManagerAgent));
        private GigasetDectManagerFuncs funcs = new GigasetDectManagerFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);
            try
            {
                string ip = base.Parameter["ip"];
                string snmpPassword = base.Parameter["snmpPassword"];
                string snmpUsername = base.Parameter["snmpUsername"];
                // Defaults apply only when a parameter is empty; the callee fails a counter that
                // is strictly greater, so with maxBusy 5 a count of 5 passes and 6 fails.
                int maxBusy = 5;
                int maxAsync = 1;
                int maxCallAbort = 1;
                int maxConnAbort = 1;
                if (!isParameterEmpty("maxBusy"))
                {
                    // A non-numeric value throws here, skipping the check and ending in the catch
                    // below.
                    maxBusy = int.Parse(base.Parameter["maxBusy"]);
                }
                if (!isParameterEmpty("maxAsync"))
                {
                    maxAsync = int.Parse(base.Parameter["maxAsync"]);
                }
                if (!isParameterEmpty("maxCallAbort"))
                {
                    maxCallAbort = int.Parse(base.Parameter["maxCallAbort"]);
                }
                if (!isParameterEmpty("maxConnAbort"))
                {
                    maxConnAbort = int.Parse(base.Parameter["maxConnAbort"]);
                }
                // The thresholds go in conn-then-call order, matching the callee's parameter
                // order; the callee fills and returns the same result object.
                result = funcs.getGigasetDectManagerStatus(ip, snmpUsername, snmpPassword, maxBusy, maxAsync, maxConnAbort, maxCallAbort, result);
            }
            catch (Exception e)
            {
                log4.Error("Gigaset DectManager, init", e);
                result.Message = "An unknown error occured during the initialisation of our Gigaset DectManager Status check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // This runs on both the success and catch paths, copying whatever state the result
            // holds at this point.
            result.addValue("summary", new ResultValue(result.State));
            return result;

        }
        /// <summary>
        /// Checks if the parameter ip, snmpUsername and snmpPassword are not empty
        /// </summary>
        /// <returns>Returns true if ip, snmpUsername or snmpPassword are empty</returns>
        public bool no_arguments()
        {
            // True means at least one of the three required connection values is missing.
            if (isParameterEmpty("ip") || isParameterEmpty("snmpUsername") || isParameterEmpty("snmpPassword"))
            {
                return true;
            }
            return false;
        }
    }
}
