/*
 * Runs one health check against the device named by the "ip" parameter and passes the work to
 * NetmailCSNFuncs. The "community" parameter is optional and defaults to "public". An exception
 * from the check becomes a SCRIPT_ERROR result. Every result that passes the argument check gets a
 * "summary" value copied from its final state.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using System;

namespace QuaneVex.Agents.NetmailCSNAgent
{
    [QuaneVex.DataTypes.Agents.Agent("NetmailCSNAgent", "9A25C92B-2970-473E-81F5-8D760DE2F676", true, Author = "Alex Example", Version = "1.0", CreateDate = "25.04.2014", Category = "Netmail")]
    public class NetmailCSNAgent : GenericAgent
    {
        private NetmailCSNFuncs funcs = new NetmailCSNFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailCSNAgent));

        public override Result execute()
        {
            Result output = new Result("main", 1, this.Guid);

            // When ip is missing, this returns early with WRONG_ARGUMENTS, so that result gets no
            // summary value.
            if (no_arguments())
            {
                output.State = ResultState.WRONG_ARGUMENTS;
                return output;
            }
            try
            {
                string ip = this.Parameter["ip"];
                string community = "public";
                // Any failure while reading the community parameter is discarded, and the default
                // "public" is used.
                try
                {
                    if (!this.isParameterEmpty("community"))
                    {
                        community = this.Parameter["community"];
                    }
                }
                catch (Exception) { }
                output = funcs.getNetmailCSNHealth(ip, community, output);
            }
            catch (Exception e)
            {
                log4.Error("NetMailCSNHealth, action", e);
                output.State = ResultState.SCRIPT_ERROR;
                output.Message = "Unknown error has occured while reading health from Netmail CSN!";
                output.addValue("unknownErr", new ResultValue(ResultState.SCRIPT_ERROR));
            }
            // The summary copies whatever state the check or the catch left behind. For example,
            // it is SCRIPT_ERROR after an invalid address.
            ResultValue summary = new ResultValue(output.State);
            output.addValue("summary", summary);
            log4.Debug("before result: "+output.ToString());

            return output;
        }

        private bool no_arguments()
        {
            return this.isParameterEmpty("ip");
        }
    }
}
