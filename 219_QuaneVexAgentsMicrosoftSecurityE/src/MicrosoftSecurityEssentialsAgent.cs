/*
 * Agent entry point that the host framework runs for the Microsoft Security Essentials check: it
 * reads the optional updateWarn parameter, hands all inspection to a MicrosoftSecEssFuncs instance
 * and tags the outcome with a summary value. It also offers a configuration only when the product
 * is detected on the machine.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;

namespace QuaneVex.Agents.MicrosoftSecurityEssentialsAgent
{
    [AgentAttribute
        ("MicrosoftSecurityEssentialsAgent", "4B6335DD-DDA0-45cc-AC68-437E4C9C96F1",
        true, Author = "Jane Doe", Version = "1.0",
        CreateDate = "12.08.2013", Category = "Network")]
    public class MicrosoftSecurityEssentialsAgent : GenericAgent
    {
        /// <summary>
        /// creates the log4net log for this class
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MicrosoftSecurityEssentialsAgent));

        private MicrosoftSecEssFuncs funcs = new MicrosoftSecEssFuncs();

        /// <summary>
        /// Execute the agent
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                int warnUpdate = 7;
                if (!isParameterEmpty("updateWarn"))
                {
                    // TryParse sets warnUpdate to 0 when the text is not a number, replacing the
                    // default of 7, so any signature dated before the current moment then counts
                    // as stale.
                    Int32.TryParse(Parameter["updateWarn"], out warnUpdate);
                }

                result = funcs.getMicrosoftSecHealth(warnUpdate, result);
            }
            catch (Exception e)
            {
                log4.Error("Microsoft Security Essentials, execute. ", e);

                result.Message = "An unknown error occured during the initalization of our Microsoft Security Essentials check.";
                result.State = ResultState.failure;
                result.addValue("unknownInitErr", new ResultValue(ResultState.failure));
            }

            // Added after both the normal and the error path, so "summary" always mirrors the
            // final state.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            try
            {
                // Returns an empty list when the product is absent or detection throws, so the
                // agent offers nothing to configure on such machines.
                if (funcs.isInstalled())
                {
                    AgentConfiguration config =
                        new AgentConfiguration(this.AgentType, "Microsoft Security Essentials Check", 60);
                    list.Add(config);
                }
            }
            catch (Exception exc)
            {
                log4.Error("Microsoft Security Essentials, isInstallable", exc);
            }

            return list;
        }
    }
}
