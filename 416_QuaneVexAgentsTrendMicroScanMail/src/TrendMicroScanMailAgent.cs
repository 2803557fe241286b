/*
 * Checks the health of Trend Micro ScanMail as a monitoring agent. execute reads two optional
 * integer parameters, passes them with a new result to the helper object, and adds a summary value
 * matching the final state. getConfigurations offers a single configuration only when the helper
 * reports the product installed. Any exception during the check turns the result critical.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.TrendMicroScanMailAgent
{
    [Agent("TrendMicroScanMailAgent", "6808E80B-CF82-4b6c-82B1-512B6C765D23", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = "25.09.2013", Category = "Operating System")]

    public class TrendMicroScanMailAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TrendMicroScanMailAgent));

        private TrendMicroScanMailFuncs funcs = new TrendMicroScanMailFuncs();

        public override Result execute()
        {
            var res = new Result("main", 100, Guid);

            try
            {
                // Stays 1 when the parameter is absent, but a value int.TryParse cannot parse,
                // such as "abc", sets it to 0 rather than keeping the default.
                int unhandledError = 1;
                try
                {
                    if (!isParameterEmpty("unhandledError"))
                        int.TryParse(Parameter["unhandledError"], out unhandledError);
                }
                catch (Exception)
                {
                }

                // The same rule holds here: absent gives 2, unparsable gives 0.
                int daysServer = 2;
                try
                {
                    if (!isParameterEmpty("daysServer"))
                        int.TryParse(Parameter["daysServer"], out daysServer);
                }
                catch (Exception)
                {
                }

                // The helper returns the result it filled, which replaces res.
                res = this.funcs.getTrendMicroScanMailHealth(unhandledError, daysServer, res);
            }
            catch (Exception e)
            {
                log4.Error("Trend Micro ScanMail init", e);
                res.State = ResultState.Critical;
                res.Message = "An unknown error has occured during the initializing of the " +
                              "Trend Micro Scan Mail check!";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Added on both the success and the failure path, so the summary always mirrors the
            // last state set.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        public override List<AgentConfiguration> getConfigurations(List<object> virtualSettings)
        {
            var configurations = new List<AgentConfiguration>();
            try
            {
                // If the install check throws, the exception is swallowed and an empty list is
                // returned, so no configuration is offered.
                if (this.funcs.isInstalled())
                {
                    var configuration = new AgentConfiguration(AgentType, "Trend Micro ScanMail", 60);
                    configurations.Add(configuration);
                }
            }
            catch (Exception)
            {
            }

            return configurations;
        }
    }
}
