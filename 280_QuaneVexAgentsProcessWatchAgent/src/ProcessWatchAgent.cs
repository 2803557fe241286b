/*
 * Checks whether a named process is running the expected number of times, optionally under a given
 * account, and reports the outcome. execute reads the string parameters and fills in defaults. It
 * then hands them, together with its Result, to the ProcessWatchFuncs instance held in funcs,
 * which sets the state, the measurement and the message. getRemoteData answers portal requests
 * with an instance count per process name, also taken from that helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.ProcessWatchAgent
{
    [Agent("ProcessWatchAgent", "BB1E7049-C8E7-4293-A833-488013707B23", false, Author = "Example Author", Version = "1.0", CreateDate = "07.08.2008", Category = "Operating System")]
    public class ProcessWatchAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProcessWatchAgent));

        /// <summary>
        /// Implements the ExecuteAgent method. Searches after a process and counts it.
        /// </summary>
        /// <returns>
        /// The Result with the FinalReport, MeasurementValues, State, and Message properties filled.
        /// </returns>
        public override Result execute()
        {
            var result = new Result("main", 100, Guid);

            // Without a "process" parameter nothing is checked: the result comes back Unknown and,
            // unlike the other paths, without a "summary" value.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                var processName = Parameter["process"];
                // -1 means no expected count was given; the helper then checks for at least one
                // instance.
                var procCount = -1;
                bool reverseCheck = false;
                string op = "="; //operator type
                string username = string.Empty;
                var exclusiveUsage = false;

                #region check parameter

                if (!isParameterEmpty("processCount"))
                {
                    // int.TryParse writes 0 for a non-numeric value, so an unparsable count
                    // expects zero instances under the default "=" operator instead of keeping the
                    // -1 default.
                    int.TryParse(Parameter["processCount"], out procCount);
                }

                if (!isParameterEmpty("reverse"))
                {
                    // bool.TryParse leaves false for any text other than true or false, compared
                    // without regard to case.
                    bool.TryParse(Parameter["reverse"], out reverseCheck);
                }

                if (!isParameterEmpty("operator"))
                {
                    // The operator is passed on unchecked; the helper treats any text other than
                    // >, <, <= and >= as an equality check.
                    op = Parameter["operator"];
                }

                try
                {
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }
                }
                catch (Exception)
                {
                    //optional param
                }

                try
                {
                    if (!isParameterEmpty("exclusiveUsage"))
                    {
                        // bool.Parse throws on unrecognised text; the catch below then leaves
                        // exclusiveUsage false.
                        exclusiveUsage = bool.Parse(Parameter["exclusiveUsage"]);
                    }
                }
                catch (Exception)
                {
                    //optional param
                }
                #endregion

                // The helper fills and returns the same Result object, including State and
                // Message.
                result = funcs.getProcessInformation(processName, procCount, op, reverseCheck, username, exclusiveUsage, result);

            }
            catch (Exception e)
            {
                // getProcessInformation catches its own exceptions, so this mainly covers failures
                // while reading the parameters.
                log4.Error("ProcWatch, unknown init", e);
                result.State = ResultState.Error;
                result.Message = "Could not init process watch check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added on both the success and the error path, so the summary mirrors whatever State
            // the result ended with.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// This function is called when a request from the portal is sent.
        /// </summary>
        /// <param name="information"></param>
        public override RemoteData getRemoteData(string information)
        {
            var remoteData = new RemoteData();

            try
            {
                // getProcesses logs and swallows its own exceptions and returns what it had
                // counted, so a failed enumeration can surface here as "No procs found!" rather
                // than in the catch below.
                Dictionary<string, int> procs = funcs.getProcesses();
                if (procs.Count == 0)
                {
                    remoteData.setError("No procs found!");
                }
                else
                {
                    foreach (var keyValuePair in procs)
                    {
                        // Each process name becomes a key with its instance count as text; a name
                        // seen three times yields "3".
                        remoteData.addValue(keyValuePair.Key, keyValuePair.Value.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ProcWatch remoteData", e);
                remoteData.setError("Could not read processes");
            }

            return remoteData;
        }

        private Process[] getProcesses()
        {
            return Process.GetProcesses();
        }

        /// <summary>
        /// Checks the empty argument list.
        /// </summary>
        /// <returns> True if no argument was handed over and false if there was one argument inserted. </returns>
        public bool no_arguments()
        {
            // Only "process" is mandatory; every other parameter has a default in execute.
            if (isParameterEmpty("process"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The helper keeps no per-call state, so one instance serves every execute and
        /// getRemoteData call.
        /// </summary>
        private ProcessWatchFuncs funcs = new ProcessWatchFuncs();

        /// <summary>
        /// This function returns a list with all the configurable parameters.
        /// </summary>
        /// <returns>The list with all configurations.</returns>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            // No configurable entries are declared, so the returned list is always empty.
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            return configurations;
        }
    }
}
