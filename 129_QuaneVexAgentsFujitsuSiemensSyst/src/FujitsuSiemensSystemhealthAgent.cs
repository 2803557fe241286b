/*
 * Runs a health check on a Fujitsu server: it reads the agent's parameters, keeps a default for
 * any that are missing, and passes them all to
 * FujitsuSystemHealthFuncs.getSystemHealthInformation. The Result returned by that call becomes
 * the agent's output. Choosing SNMPv3 needs five credential parameters, which no_argumentsV3
 * checks; if any is empty the check ends early with an Unknown state. getConfigurations offers a
 * configuration only when DetectFunctions reports the ServerView suite as installed.
 */
using System;
using System.Collections.Generic;

using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;

namespace QuaneVex.Agents.FujitsuSiemensSystemhealthAgent
{
    [Agent("FujitsuSiemensSystemhealthAgent", "01FF7736-00D4-4275-94BE-EB2618F4D35B", true,
    Author = "Alex Example", Version = "1.0.0.380", CreateDate = "11.04.2011", Category = "Operating System")]
    public class FujitsuSiemensSystemhealthAgent : GenericAgent
    {
        private static readonly ILog log4 =
                                    LogManager.GetLogger(typeof(FujitsuSiemensSystemhealthAgent));

        /// <summary>
        /// One helper instance is created per agent object and reused on every execute call.
        /// </summary>
        private FujitsuSystemHealthFuncs funcs = new FujitsuSystemHealthFuncs();

        private const string OVERALL_STATUS = ".1.3.6.1.4.1.231.2.10.2.11.2.1.0";

        public override Result execute()
        {
            // This Result is handed to getSystemHealthInformation and replaced by whatever it
            // returns. If an exception escapes before that call completes, the catch block writes
            // the error onto this initial object instead.
            Result result = new Result("main", 100, Guid);
            try
            {
                //if snmp
                bool checkSnmp = false;
                string community = "public";
                //if snmpV3
                string user = String.Empty;
                string authentication = String.Empty;
                string authPhrase = String.Empty;
                string encryption = String.Empty;
                string privPhrase = String.Empty;

                bool isV3 = false;
                /*********
                *  READ INPUT PARAMETERS
                *********/
                // if snmpV3
                try
                {
                    // Any non-empty value turns on SNMPv3, except a value that parses as "false".
                    bool parsedV3;
                    if (!isParameterEmpty("isV3"))
                        isV3 = !Boolean.TryParse(Parameter["isV3"], out parsedV3) || parsedV3;
                }
                catch (Exception) { }

                // Each parameter read sits in its own try block, so a failure reading one leaves
                // only that setting at its default and the later reads still run.
                string ip = String.Empty;
                /* if snmp v1 or v2*/
                try
                {

                    // The checkForUpdates parameter sets checkSnmp. If TryParse fails, checkSnmp
                    // is set to false, so a value such as "yes" turns it off rather than leaving
                    // it unchanged.
                    if (!isParameterEmpty("checkForUpdates"))
                        Boolean.TryParse(Parameter["checkForUpdates"], out checkSnmp);

                    if (!isParameterEmpty("community"))
                        community = Parameter["community"];
                }
                catch (Exception) { }
                try
                {
                    if (!isParameterEmpty("ip"))
                        ip = Parameter["ip"];
                }
                catch (Exception) { }

                String reportLevel = "noLevel";
                //if there was no input, work with default value
                try
                {
                    if (!isParameterEmpty("reportLevel"))
                        reportLevel = Parameter["reportLevel"];
                }
                catch (Exception) { }

                String alertSpan = "24|H";
                //if there was no input, work with default value
                try
                {
                    if (!isParameterEmpty("alertSpan"))
                        alertSpan = Parameter["alertSpan"];
                }
                catch (Exception) { }             

                /* if snmp v3 PLUS ip and reportLevel from above*/
                if (isV3)
                {
                    // This early return skips the summary value added at the end, so an incomplete
                    // v3 setup yields only the Unknown state.
                    if (no_argumentsV3())
                    {
                        result.State = ResultState.Unknown;
                        return result;
                    }
                    // get parameters
                    user = Parameter["snmpUser"];
                    // These indexer reads run only after no_argumentsV3 has confirmed that none of
                    // the five entries is empty.
                    authentication = Parameter["authentication"];
                    authPhrase = Parameter["authPhrase"];
                    encryption = Parameter["encryption"];
                    privPhrase = Parameter["privPhrase"];
                }

                // Every setting is forwarded, whether read or defaulted. When isV3 is false, the
                // five v3 credentials are passed as empty strings.
                result = funcs.getSystemHealthInformation(ip, checkSnmp, community,
                    reportLevel, alertSpan, isV3, user, authentication, authPhrase,
                    encryption, privPhrase, result);
            }
            catch (Exception ex)
            {
                log4.Error("Fujitsu System Health, init", ex);
                result.Message = "An unknown error occured during the initialisation of our Fujitsu System Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // This line runs after a normal call and after an initialisation error, so the summary
            // carries whichever State the result holds at that point.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public Boolean no_argumentsV3()
        {
            // Returns true if at least one of the five is empty. For example, if every value is
            // set except encryption, this returns true and execute reports Unknown.
            if (isParameterEmpty("snmpUser") || isParameterEmpty("authentication")
                || isParameterEmpty("authPhrase") || isParameterEmpty("encryption")
                || isParameterEmpty("privPhrase"))
                return true;
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                /*
                 *  Fujitsu Siemens ServerViewSuite installed? 
                 */
                if (DetectFunctions.hasFujitsuServerViewSuiteInstalled())
                {
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "Fujitsu System Status", 5);
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
                // A detection error is logged and the empty list is returned, so no configuration
                // is offered.
                log4.Error("FujitsuSiemensSystemhealthAgent isInstallable" + e);
            }
            return configurations;
        }
    }
}
