/*
 * Acts as the entry point of the check. It reads connection settings and limits from Parameter,
 * applies defaults, passes them to SophosUTMPerfFuncs and appends a final summary value. Missing
 * credentials return UNKNOWN without contacting the device, and an exception during set-up marks
 * the result CRITICAL with its own message.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SSHWrapper;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    [AgentAttribute("SophosUTMPerformanceAgent", "5B38A96E-FE3A-4DBC-A36B-906C06B7420F", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "15.05.2017", Category = "Network")]
    public class SophosUTMPerformanceAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SophosUTMPerformanceAgent));

        /// <summary>
        /// A single instance is reused for every execute call, and it keeps its SSH session and
        /// message buffer in fields.
        /// </summary>
        SophosUTMPerfFuncs perfFuncs = new SophosUTMPerfFuncs();
        /// <summary>
        ///     Executes SophosUtmPerformanceAgent and returns the result.
        /// </summary>
        /// <returns>The check result.</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // The early return adds no summary value and leaves no message.
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                string suPW = Parameter["suPW"];
                // Each limit defaults to 90 percent, and a negative value turns off alerting for
                // that check.
                int maxDiskUsage = 90;
                int maxCpuUsage = 90;
                int maxRamUsage = 90;
                int maxInterfaceUsage = 90;
                int maxCompInterfaceUsage = 90;
                // TryParse stores 0 when the text is not a whole number, so a value such as "90%"
                // sets the limit to 0, not 90. The port and the CPU and RAM names are read with
                // the parameter spellings shown here.
                if (!isParameterEmpty("maxDiskUsage")) Int32.TryParse(Parameter["maxDiskUsage"], out maxDiskUsage);
                if (!isParameterEmpty("maxCPUUsage")) Int32.TryParse(Parameter["maxCPUUsage"], out maxCpuUsage);
                if (!isParameterEmpty("maxRAMUsage")) Int32.TryParse(Parameter["maxRAMUsage"], out maxRamUsage);
                if (!isParameterEmpty("maxInterfaceUsage")) Int32.TryParse(Parameter["maxInterfaceUsage"], out maxInterfaceUsage);
                if (!isParameterEmpty("maxCompInterfaceUsage")) Int32.TryParse(Parameter["maxCompInterfaceUsage"], out maxCompInterfaceUsage);
                int port = SSH.SSH_DEFAULT_PORT;
                try
                {
                    if (!isParameterEmpty("port")) Int32.TryParse(Parameter["port"], out port);
                }
                catch (Exception E) { }

                string keyFile = string.Empty;
                try
                {
                    if (!isParameterEmpty("keyFile")) keyFile = Parameter["keyFile"];
                }
                catch (Exception E) { }
                // Returns the same result object, now filled with values, state and message.
                result = perfFuncs.getSophosUTMPerformanceAgent(ip, username, password, suPW, keyFile, port, maxDiskUsage, maxCpuUsage, maxRamUsage, maxInterfaceUsage, maxCompInterfaceUsage, result);
            }
            catch (Exception E)
            {
                log4.Error("Sophos init, execute", E);
                result.State = ResultState.CRITICAL;
                ResultValue rValue = new ResultValue(ResultState.CRITICAL);
                result.addValue("unknownInitErr", rValue);
                // Replaces any message text gathered so far.
                result.Message = "An unknown error occured during the initialisation of our Sophos UTM check has failed";
            }
            // summary mirrors the final state on every path except the early UNKNOWN return.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("Sophos PERFORMANCE RAW: " + result.ToString());
            return result;
        }

        private bool no_arguments()
        {
            // True when any of the four values needed to log in and switch users is empty; the
            // limits, port and keyFile are optional.
            return isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("suPW");
        }
    }
}
