/*
 * Runs the uptime check as an agent: it reads the maxDaysSinceLastRestart parameter as a number of
 * days, hands it with a new Result to UptimeFuncs, and returns that Result with a summary value
 * that copies its final state.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.UptimeAgent {
    [Agent("UptimeAgent", "FB25F308-EFCF-4B87-A5C0-CC4153FF79D5", true, Author = "Alex Example", Version = "1.0", CreateDate = "26.01.2021", Category = "Operating System")]
    public class UptimeAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UptimeAgent));
        private UptimeFuncs funcs = new UptimeFuncs();

        public override Result execute() {
            Result result = new Result("main", 100, Guid);
            try {
                // double.Parse uses the current culture, and a value it cannot read throws into
                // the catch below, so no uptime data is gathered.
                double maxDaysSinceLastRestart = double.Parse(Parameter["maxDaysSinceLastRestart"]);
                result = funcs.getUpTimeInformation(maxDaysSinceLastRestart, result);
            }
            catch (Exception ex) {
                log4.Error("Uptime action", ex);
                result.State = ResultState.ERROR;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Uptime check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // Added after the try so the summary shows the final state, which is ERROR when either
            // this method or UptimeFuncs failed.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

    }
}
