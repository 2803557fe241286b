/*
 * Runs an SNMP-based hard disk check. execute reads ip, community, the SNMP v3 credentials and the
 * ignoreOther flag from the agent's parameters, and keeps a default whenever a value is missing or
 * reading it throws. It then hands them, together with the result object, to the funcs helper,
 * which returns the filled result. Unless it returns early for missing v3 credentials, it appends
 * a summary value that copies the final state. getConfigurations probes one SNMP value on the
 * local address and offers one configuration only if that probe does not throw.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;

using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.HPInsightHardDiskCheckAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("HPInsightHardDiskCheckAgent", "BD160AAF-F961-4527-B299-3A82E7B4A36B", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = ("10.05.2010"), Category = "Operating System")]
    public class HPInsightHardDiskCheckAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightHardDiskCheckAgent));

        //The HP functions
        private HPInsightHDDFuncs funcs = new HPInsightHDDFuncs();
        public override DataTypes.Agents.Result execute()
        {
            // Every path returns this object or the one funcs returns in its place, so state and
            // values set here carry through to the caller.
            Result result = new Result("main", 100, base.Guid);

            try
            {
                string community = "public";
                string ip = "127.0.0.1";

                string snmpUser = string.Empty;
                string authMethod = string.Empty;
                string authpass = string.Empty;
                string privMethod = string.Empty;
                string privpass = string.Empty;
                bool isV3 = false;

                try
                {
                    // Any non-empty "isV3" value switches to v3 except "false"; an absent or
                    // empty value keeps v2.
                    if (!base.isParameterEmpty("isV3"))
                    {
                        bool v3Flag;
                        // For example, "False" parses to false and keeps v2, while "yes" fails to
                        // parse and turns v3 on.
                        isV3 = !Boolean.TryParse(base.Parameter["isV3"], out v3Flag) || v3Flag;
                    }
                }
                catch (Exception)
                {
                    //dont care
                }

                // scan for extended snmpV3 parameters if activated.
                if (isV3)
                {
                    // All five credentials must be present; if any one is empty, the agent stops
                    // here with NotImplemented and no summary value.
                    if (no_argumentsV3())
                    {
                        result.State = ResultState.NotImplemented;
                        return result;
                    }
                    snmpUser = base.Parameter["snmpUser"];
                    authMethod = base.Parameter["authentication"];
                    authpass = base.Parameter["authPhrase"];
                    privMethod = base.Parameter["encryption"];
                    privpass = base.Parameter["privPhrase"];
                }

                try
                {
                    // Each parameter read has its own guard, so one failing read leaves that
                    // default in place without aborting the others.
                    if (!base.isParameterEmpty("ip"))
                    {
                        ip = base.Parameter["ip"];
                    }
                }
                catch (Exception)
                {
                    //don´t care
                }

                try
                {
                    if (!base.isParameterEmpty("community"))
                    {
                        community = base.Parameter["community"];
                    }
                }
                catch (Exception)
                {
                    //don´t care
                }
                bool ignoreOther = false;
                try
                {
                    if (!base.isParameterEmpty("ignoreOther"))
                    {
                        // When the text does not parse, TryParse writes false, so ignoreOther
                        // stays false.
                        bool.TryParse(base.Parameter["ignoreOther"], out ignoreOther);
                    }
                }
                catch
                { }

                //Holds all Results
                result = funcs.getHPInsightHardDiskInfo(ip, community, isV3, snmpUser, authMethod, authpass, privMethod, privpass, ignoreOther, result);
            }
            catch (Exception e)
            {
                // This catches failures from the v3 credential reads and from the funcs call. If
                // funcs throws, the result from before that call is reported.
                log4.Error("HP Insight HDD Health, init", e);
                result.Message = "An unknown error occured during the initialisation of our HP Insight HDD check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // This runs after both success and error, so the summary reflects any state set by
            // funcs or by the error handler.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("the json is  " + result);

            return result;
        }

        /// <summary>
        /// Returns true as soon as any one of the five v3 parameters is empty.
        /// </summary>
        public bool no_argumentsV3()
        {
            return (base.isParameterEmpty("snmpUser") || base.isParameterEmpty("authentication") || base.isParameterEmpty("authPhrase") || base.isParameterEmpty("encryption") || base.isParameterEmpty("privPhrase"));
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(2);
                IPAddress ipAddress = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName("127.0.0.1");
                // The returned value is discarded. Only whether this call throws decides if the
                // configuration is offered.
                snmp.getSNMPValue(ipAddress, ".1.3.6.1.4.1.232.3.1.3.0");
                AgentConfiguration ag = new AgentConfiguration(base.AgentType, "HP Insight HardDisk", 5);
                configs.Add(ag);
            }
            catch (Exception ex)
            {
                // After a failure, the list returned below stays empty, so no configuration is
                // offered.
                log4.Error("HPInsightHardDiskCheckAgent isInstallable" + ex);
            }
            return configs;
        }
    }
}
