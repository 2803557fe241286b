using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Text;

namespace QuaneVex.Agents.PopConHealthAgent
{
    [Agent("PopConHealthAgent", "14AB7F02-B6E9-4401-B9C8-E7C74B686A4A", true, Author = "Jane Doe", Version = "1.0", CreateDate = "12.03.2015", Category = "Email")]
    public class PopConHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PopConHealthAgent));

        /// <summary>
        /// Reads the PopCon log and reports the last 'cycles' mail cycles: general errors and the
        /// state of each mailbox. A "summary" value mirrors the final state.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            StringBuilder oldMessage = new StringBuilder();

            if (no_args())
            {
                result.State = ResultState.NOT_INITIALIZED;
                return result;
            }

            try
            {
                int cycles = int.Parse(Parameter["cycles"]);
                // The optional switches keep the parser's defaults when they are not set.
                bool reportNoLocalReceivers = isParameterEmpty("reportNoLocalReceivers") || bool.Parse(Parameter["reportNoLocalReceivers"]);
                bool ignore500MessageRejected = !isParameterEmpty("ignore500MessageRejected") && bool.Parse(Parameter["ignore500MessageRejected"]);
                bool ignoreSendFilter = !isParameterEmpty("ignoreSendFilter") && bool.Parse(Parameter["ignoreSendFilter"]);
                bool isV4 = !isParameterEmpty("isV4") && bool.Parse(Parameter["isV4"]);

                PopConLog log = new PopConLog(Parameter["logfile"], reportNoLocalReceivers, ignore500MessageRejected, ignoreSendFilter, isV4);
                object[] ret = log.ToStringAdvanced(cycles, oldMessage, result);
                result = (Result)ret[0];
                oldMessage = (StringBuilder)ret[1];

                // General errors set only log.Error, so the state is taken from it as well.
                if (log.Error)
                {
                    result.State = ResultState.ERROR;
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable log file ends up here.
                log4.Error("PopConHealthAgent, execute", e);
                oldMessage.AppendLine("Error while processing the PopCon log file. Please make sure it exists.");
                result.addValue("logErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            result.Message = oldMessage.ToString();
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        private bool no_args()
        {
            return isParameterEmpty("cycles") || isParameterEmpty("logfile");
        }
    }
}
