/*
 * Agent entry point that reads the community and ip parameters, defaulting to "public" and an
 * empty host, runs the fan check through one FujitsuFanFuncs instance, and appends a summary value
 * that mirrors the final state. getConfigurations offers one configuration only when ServerView
 * suite detection succeeds, and getList always throws.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.FujitsuSiemensFanAgent
{
    /// <summary>
    /// FujitsuSiemensFanAgent :)
    /// </summary>
    [AgentAttribute("FujitsuSiemensFanAgent", "1F0315AE-5C61-4b7c-8B8F-EA07BAB32426", true,
        Author = "John Sample", Version = "1.0", CreateDate = "17.10.2011", Category = "Operating System")]
    public class FujitsuSiemensFanAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 =
            log4net.LogManager.GetLogger(typeof (FujitsuSiemensFanAgent));

        /// <summary>
        /// Kept per agent instance, so its snmpSuccessfull flag carries over between execute calls.
        /// </summary>
        FujitsuFanFuncs funcs = new FujitsuFanFuncs();
        public override Result execute()
        {
            // Created before the try so the catch below can still fill it if parameter handling or
            // the check throws.
            Result result = new Result("main", 100, Guid);

            try
            {
                string community = "public";
                String hostname = String.Empty;

                // Any failure while reading a parameter is ignored and the default stays in place.
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    if (!isParameterEmpty("ip"))
                    {
                        // An empty hostname makes the check target the local machine and run its
                        // probe.
                        hostname = Parameter["ip"];
                    }
                }
                catch (Exception ex)
                {
                }

                result = funcs.getFujitsuFanInformation(hostname, community, result);
            }

            catch (Exception ex)
            {
                log4.Error("Fujitsu Fan Health,  init", ex);
                result.Message = "An unknown error occured during the initialisation of our Fujitsu FAN Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }



            // Added after every path, so summary reflects the final state, including any error set
            // above.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

     

        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configList = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                if (DetectFunctions.hasFujitsuServerViewSuiteInstalled())
                {
                    QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Fujitsu Fan", 5);
                    configList.Add(config);
                }
            }
            catch (Exception ex)
            {
                // A detection error is logged and the list is returned empty, so no configuration
                // is offered.
                log4.Error("FujitsuSiemensFanAgent isInstallable" + ex);
            }

            return configList;
        }
    }
}
