/*
 * Runs a health check against an Intel modular server named by the "ip" parameter and hands the
 * real SNMP work to IntelModularHealthFunc. execute turns the parameter into an address, builds an
 * optional list of spares to ignore, and lets funcs fill the shared Result it passes in. getList
 * asks funcs for the known spares and formats them as a bracketed list of key/label entries.
 * Failures become an Unknown state or a single placeholder entry instead of escaping to the
 * caller.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.IntelModularHealthAgent
{
    [Agent("IntelModularHealthAgent", "2C7BAFD2-941E-4584-BF02-2C76606544B9", true, Author = "Alex Example", Version = "1.0", CreateDate = "06.03.2012", Category = "Network")]
    public class IntelModularHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IntelModularHealthAgent));
        private IntelModularHealthFunc funcs = new IntelModularHealthFunc();
        private const string SPLIT_STRING = "|,|";

        override public Result execute()
        {
            List<string> usedSpareList = new List<string>();
            Result result = new Result("main", 100, Guid);
            IPAddress ipAddress = null;

            // Without an "ip" value the agent returns Unconfigured at once, so the "summary" value
            // added at the end is never attached.
            if (no_arguments())
            {
                result.State = ResultState.Unconfigured;
                return result;
            }

            try
            {
                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out ipAddress))
                {
                    // A value that does not parse as an address is treated as a host name, and the
                    // first DNS result is used; a failed lookup throws into the outer catch and
                    // yields Unknown.
                    ipAddress = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }

                try
                {
                    // Errors while reading the ignore list are swallowed, so the check still runs
                    // with an empty list.
                    if (!isParameterEmpty("ignoredSpares"))
                    {
                        usedSpareList = getUsedSpareList(Parameter["ignoredSpares"]);
                    }
                }
                catch (Exception)
                {
                    // Spare List not found
                }

                // funcs sets the state, message and values directly on the passed result, so
                // nothing is returned here.
                funcs.getIntelHealth(ipAddress, usedSpareList, result);
            }
            catch (Exception ex)
            {
                log4.Error("IntelServerHealthAgent, main", ex);
                result.State = ResultState.Unknown;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
                result.Message = "Initialisation of IntelServerHealthAgent Check failed!";
            }

            // The summary copies whatever state the result ended with, including Unknown from the
            // catch above.
            var summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);

            log4.Debug("And this is the output-result: " + result.ToString());
            return result;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override string getList(string information)
        {
            try
            {
                if (no_arguments())
                {
                    return "[" + keyLabelToJson("", "Please fill out ip first") + "]";
                }

                Dictionary<string, string> spares = funcs.getSpares(Parameter["ip"]);

                if (spares.Count == 0)
                {
                    return "[" + keyLabelToJson("", "No spares found") + "]";
                }

                // For spares {a:A, b:B} the loop builds "[" + entry(a,A) + "," + entry(b,B) + ","
                // and the trailing comma is then cut before "]" is added.
                string ret = "[";

                foreach (KeyValuePair<string, string> i in spares)
                {
                    ret += keyLabelToJson(i.Key, i.Value);
                    ret += ",";
                }

                if (ret.EndsWith(","))
                {
                    ret = ret.Substring(0, ret.Length - 1);
                }
                ret += "]";

                return ret;

            }
            catch (Exception)
            {
                return "[" + keyLabelToJson("", "Spare info not available") + "]";
            }
        }

        /// <summary>
        /// Extracts the used spare names out of the spare string
        /// </summary>
        /// <param name="spareString">Holds the string of the spares</param>
        /// <returns>List of spare names that were selected</returns>
        private List<string> getUsedSpareList(string spareString)
        {
            string[] splitted;

            // For "x|,|y|,|" the split yields ["x","y"] because empty pieces are dropped; a string
            // without the separator becomes a one-item list as it stands.
            if (spareString.Contains(SPLIT_STRING))
            {
                splitted = spareString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                splitted = new string[] { spareString };
            }

            return new List<string>(splitted);
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            // The agent offers no predefined configurations.
            return new List<QuaneVex.Agent.AgentConfiguration>();
        }
    }
}
