/*
 * Runs a performance counter check as an agent. execute reads the category, counter and condition
 * parameters plus the optional instance and useAverage parameters. It passes them to a
 * PerformanceCounterAgentFuncs object, which fills the Result, and then records the final state as
 * a summary value. getRemoteData builds lookup lists for configuration: categories, counters of
 * the configured category, or instances of it, chosen from the text of its argument. The funcs
 * object lives as long as the agent, so its averaging timer and collected samples carry over from
 * one execute call to the next.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using log4net;
using System.Linq;
using System.Diagnostics;

namespace QuaneVex.Agents.PerformanceCounterAgent
{
    [QuaneVex.DataTypes.Agents.Agent("PerformanceCounterAgent", "3D75BE2A-D915-42C1-9751-4731B808AA54", true,
        Author = "Jordan Sample", Version = "1.0", CreateDate = "11.06.2015", Category = "Operating System")]
    public class PerformanceCounterAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PerformanceCounterAgent));
        /// <summary>
        /// Held for the agent's lifetime. Its timer and summed samples persist across execute
        /// calls, and the averaging mode depends on that.
        /// </summary>
        PerformanceCounterAgentFuncs funcs = new PerformanceCounterAgentFuncs();
        const string ERROR_PERFORMANCE_HEAD = "PerformanceCounter Exception: ";
        const string ERROR_IN_REMOTEDATA = "Could not read any data";

        /// <summary>
        /// True when any of the three required parameters is missing or empty. The instance and
        /// useAverage parameters are optional.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("category")
            || isParameterEmpty("counter")
            || isParameterEmpty("condition");
        }

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // Missing required input yields Unknown and returns before the summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string catArg = Parameter["category"];
                string countArg = Parameter["counter"];
                string instanceArg = null;
                string condArg = Parameter["condition"];

                if (!isParameterEmpty("instance"))
                {
                    instanceArg = Parameter["instance"];
                }

                bool useAverageArg = false;

                // TryParse leaves useAverageArg false for text it cannot read, such as "yes". An
                // exception from the parameter lookup is swallowed with the same outcome.
                try
                {
                    if (!isParameterEmpty("useAverage"))
                    {
                        bool.TryParse(Parameter["useAverage"], out useAverageArg);
                    }
                }
                // Well.. Parameter doesn't exist-> no average and it was always false
                catch (Exception) { }

                // funcs writes the state, values and message into result directly, so its return
                // value is not needed here.
                funcs.getPerformanceCounterInfo(result, catArg, countArg, instanceArg, condArg, useAverageArg);
            }
            // General error
            catch (Exception e)
            {
                log4.Error("Unknown Error occured." + Environment.NewLine + e.Message, e);
                result.Message = "Unknown Error occured.";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // Added last so it reflects the state after every check, e.g. Critical if the counter
            // did not exist or the condition failed.
            ResultValue counterSuc = new ResultValue(result.State);
            result.addValue("summary", counterSuc);

            return result;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            
            // no information = category list
            try
            {
                // A null argument throws here and ends in the catch below, which sets an error on
                // data.
                information = information.ToLower();

                // The counter test runs first, so text containing both words gets the counter
                // list.
                if (information.Contains("counter"))
                {
                    if (!isParameterEmpty("category"))
                    {
                        string category = Parameter["category"];

                        foreach (PerformanceCounter counter in funcs.getCounters(category))
                        {
                            data.addValue(counter.CounterName, counter.CounterName);
                        }
                        log4.Debug("Creating counterlist completed");
                    }
                }
                else if (information.Contains("instance"))
                {
                    // Both parameters are required, but the instance list depends only on the
                    // category.
                    if (!isParameterEmpty("counter")
                        && !isParameterEmpty("category"))
                    {
                        string category = Parameter["category"];
                        string counter = Parameter["counter"];

                        foreach (string instance in funcs.getInstances(category))
                        {
                            data.addValue(instance, instance);
                        }
                        log4.Debug("Creating instancelist completed");
                    }
                }
                else
                {
                    // Any text without either keyword, including an empty one, lists every
                    // category sorted by name. A null list from getCategories makes the foreach
                    // throw, which reaches the catch.
                    foreach (PerformanceCounterCategory category in funcs.getCategories())
                    {
                        data.addValue(category.CategoryName, category.CategoryName);
                    }
                    log4.Debug("Creating categorylist completed");
                }
            }
            catch (Exception e)
            {
                log4.Error(ERROR_PERFORMANCE_HEAD + Environment.NewLine + ERROR_IN_REMOTEDATA + Environment.NewLine + e.Message, e);
                // Only the short text goes to the caller; the exception detail stays in the log.
                data.setError(ERROR_IN_REMOTEDATA);
            }

            return data;
        }
    }
}
