/*
 * Runs the Eaton UPS health check. execute reads the agent parameters and uses defaults for any
 * optional ones that are missing or invalid. It then passes them with a new Result to
 * EatonUSVHealthFuncs.getEatonUSVHealth, which fills in the state, the values and the message
 * text. If ip is missing, the run stops at once with NoArguments. Otherwise a final summary value
 * that mirrors the result's state is attached before returning.
 */
using QuaneVex.DataTypes.Agents;
using System;
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.ComponentModel.DataAnnotations;

namespace QuaneVex.Agents.EatonUPSHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("EatonUPSHealthAgent", "C28F98F7-C361-4df9-BD06-0E66E7813EF2", true, Author = "Jane Doe", Version = "1.0", CreateDate = "06.03.2012", Category = "Network")]
    public class EatonUPSHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        //LOGGER
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EatonUPSHealthAgent));

        //MEMBER
        private EatonUSVHealthFuncs funcs = new EatonUSVHealthFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // This early return adds no summary value, unlike every other path through execute.
            if (this.no_arguments())
            {
                result.State = ResultState.NoArguments;
                return result;
            }

            try
            {
                //Mandatory
                string ip = this.Parameter["ip"];

                //Optional
                int snmpVersion = 1;
                // Each optional parameter is parsed in its own try, so a bad value resets only
                // that one setting. For example, snmpVersion "v2" makes Int32.Parse throw and the
                // default 1 is kept.
                try
                {
                    if(!isParameterEmpty("snmpVersion"))
                        snmpVersion = Int32.Parse(this.Parameter["snmpVersion"]);
                }
                catch (Exception) { }

                bool ignoreSelftest = false;
                // Boolean.Parse accepts only "true" or "false", ignoring case. Any other text
                // leaves the self test included.
                try
                {
                    if (!isParameterEmpty("ignoreSelftest"))
                        ignoreSelftest = Boolean.Parse(this.Parameter["ignoreSelftest"]);

                }
                catch (Exception) { }

                string community = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                        community = this.Parameter["community"];
                }
                catch (Exception) { }

                int batThresh = 80;
                // batThresh is the lowest acceptable charge percentage. The health call treats 0
                // or below as no threshold and reports the charge as information only.
                try
                {
                    if (!isParameterEmpty("batThresh"))
                        batThresh = Int32.Parse(this.Parameter["batThresh"]);
                }
                catch (Exception) { }

                // The returned Result replaces the local one, so all state and values set inside
                // the health call are kept.
                result = funcs.getEatonUSVHealth(ip, snmpVersion, community, ignoreSelftest, batThresh, result);

            }
            catch (Exception ex)
            {
                // Reached when reading ip or the health call throws past the health call's own
                // handlers.
                log4.Error("Eaton USV , execute ", ex);
                result.Message = "An unknown error occured during the initialisation of our Eaton USV check.";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Added after every state change, so it carries the final state of the check.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool no_arguments()
        {
            return this.isParameterEmpty("ip");
        }
    }
}
