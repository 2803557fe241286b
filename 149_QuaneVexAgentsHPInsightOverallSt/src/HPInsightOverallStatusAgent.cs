/*
 * Runs a health check over SNMP by reading the agent's parameters and passing them to a helper
 * object that queries the target and fills in the result. execute reads the parameters, falling
 * back to defaults for any that are missing or malformed. It then hands everything, including the
 * result it created, to getHPInsightOverallInfo and adds a summary value that mirrors the final
 * state. getConfigurations decides whether the agent is offered at all, by probing the local host
 * over SNMP.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.HPInsightOverallStatusAgent
{
    [QuaneVex.DataTypes.Agents.Agent("HPInsightOverallStatusAgent", "F3CF39CC-8F9F-4eed-BF7A-0C601313011F", true, Author = "Alex Sample", Version = "1.1", CreateDate = "10.05.2010", Category = "Operating System")]
    public class HPInsightOverallStatusAgent : GenericAgent
    {
        /// <summary>
        /// Each agent instance holds its own helper; execute passes the result into it and takes
        /// back whatever result it returns.
        /// </summary>
        private HPInsightOverallFuncs funcs = new HPInsightOverallFuncs();

        //overwrite the standart agent results
        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);
            try
            {
                // Defaults used when a parameter is empty or fails to parse; the target is the
                // local host with community "public" and SNMP v3 turned off.
                bool isBlade = false;
                string community = "public";
                string ip = "127.0.0.1";
                bool fallback = false;
                bool ignoreIML = false;
                string reportLevel = "warning";
                string username = string.Empty;
                string authentication = string.Empty;
                string authPhrase = string.Empty;
                string encryption = string.Empty;
                string privPhrase = string.Empty;
                bool useSNMPv3 = false;

                try
                {
                    try
                    {
                        if (!isParameterEmpty("isV3"))
                        {
                            bool v3Flag;
                            // A value that does not parse as a boolean turns v3 on. For example,
                            // "yes" fails TryParse and gives true, "False" gives false, and "TRUE"
                            // gives true.
                            useSNMPv3 = !Boolean.TryParse(base.Parameter["isV3"], out v3Flag) || v3Flag;
                        }
                    }
                    catch (Exception) { }

                    if (useSNMPv3)
                    {
                        // With v3 on, all five credential parameters are required. If any is
                        // empty, the agent returns Error straight away, and the summary value
                        // added at the end of execute is skipped.
                        if (no_argumentsV3())
                        {
                            result.State = ResultState.Error;
                            return result;
                        }
                        username = base.Parameter["snmpUser"];
                        authentication = base.Parameter["authentication"];
                        authPhrase = base.Parameter["authPhrase"];
                        encryption = base.Parameter["encryption"];
                        privPhrase = base.Parameter["privPhrase"];
                    }

                    try
                    {
                        if (!isParameterEmpty("ip"))
                        {
                            ip = base.Parameter["ip"];
                        }
                    }
                    catch (Exception) { }

                    if (!isParameterEmpty("isBlade"))
                    {
                        // TryParse sets isBlade to false when parsing fails, so a malformed value
                        // means not a blade.
                        Boolean.TryParse(Parameter["isBlade"], out isBlade);
                    }
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }

                    try
                    {
                        if (!isParameterEmpty("fallback"))
                        {
                            // Boolean.Parse throws on a malformed value; the catch keeps the
                            // default of false.
                            fallback = Boolean.Parse(Parameter["fallback"]);
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        if (!isParameterEmpty("ignoreIML"))
                        {
                            ignoreIML = Boolean.Parse(Parameter["ignoreIML"]);
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        if (!isParameterEmpty("reportLevel"))
                        {
                            reportLevel = Parameter["reportLevel"];
                        }
                    }
                    catch (Exception) { }

                }
                catch (Exception) { }

                // Any exception from the parameter block above is swallowed first, so the query
                // still runs. Parameters not yet read by then keep their defaults.
                result = funcs.getHPInsightOverallInfo(ip, community, isBlade, fallback, ignoreIML, reportLevel, useSNMPv3, username, authentication, authPhrase, encryption, privPhrase, result);
                
            }
            catch (Exception e)
            {
                log4.Error("HP Insight Health, init", e);
                result.Message = "An unknown error occured during the initialisation of our HP Insight  Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }

            // The summary is added after every other path except the early v3 return, so it
            // reflects the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Returns true when at least one v3 credential parameter is empty.
        /// </summary>
        public bool no_argumentsV3()
        {
            return isParameterEmpty("snmpUser") || isParameterEmpty("authentication") || isParameterEmpty("authPhrase") ||
                isParameterEmpty("encryption") || isParameterEmpty("privPhrase");
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                // A probe read from the local host. If it throws, the catch logs the error and the
                // returned list stays empty, so no configuration is offered.
                QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new SNMP(2);
                IPAddress ip;
                if (!IPAddress.TryParse("127.0.0.1", out ip))
                    ip = Dns.GetHostEntry("127.0.0.1").AddressList[0];
                snmp.getSNMPValue(ip, ".1.3.6.1.4.1.232.11.2.10.1.0");

                AgentConfiguration HPInsightOverallStatusAgent = new AgentConfiguration(this.AgentType, "HP Insight Overall", 5);
                configurations.Add(HPInsightOverallStatusAgent);
            }
            catch (Exception e)
            {
                HPInsightOverallStatusAgent.log4.Error("HPInsightOverallStatusAgent isInstallable" + e);
            }

            return configurations;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightOverallStatusAgent));
    }

    /// <summary>
    /// Explicit values start at 1, so casting 0 to this enum gives no named member.
    /// </summary>
    public enum CommonStatus
    {
        UNKNOWN = 1,
        OK = 2,
        DEGRADED = 3,
        FAILED = 4
    }
}
