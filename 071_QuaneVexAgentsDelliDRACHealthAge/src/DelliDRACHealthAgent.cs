/*
 * Checks a Dell iDRAC server's health: execute requires an "ip" parameter, fills defaults for SNMP
 * community ("public"), report level ("nonCritical") and ignoreRedundancy (false), then passes
 * them with its result to DelliDRACFuncs.getDelliDRACHealthStatus. Any exception turns the result
 * into an Error with a fixed message. A "summary" value copying the final state is added before
 * returning. The enums hold the numeric state codes.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.DelliDRACHealthAgent
{
    #region " Agent "
    // Agent information
    [Agent("DelliDRACHealthAgent", "5F46C1D9-9818-443F-ACB4-BC5E57B59A5C", true,
        Author = "Alex Miller", Version = "1.0", CreateDate = "10.05.2017",
        Category = "Operating System")]
    public class DelliDRACHealthAgent : GenericAgent
    {
        #region " Fields & Properties "
        // Global
        private DelliDRACFuncs funcs = new DelliDRACFuncs();

        // Logging
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DelliDRACHealthAgent));
        #endregion
        #region " Agent execute "
        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);

            // Returning here skips the "summary" value added below, so a missing ip yields a
            // Failed result with no values.
            if (no_arguments())
            {
                result.State = ResultState.Failed;
                return result;
            }

            try
            {
                // Check server IP address
                string ip = this.Parameter["ip"];

                // Check SNMP community string
                string snmp_community = "public";
                if (!this.isParameterEmpty("community"))
                {
                    snmp_community = this.Parameter["community"];
                }

                // Check alarm level
                string reportLevel = "nonCritical";
                if (!this.isParameterEmpty("reportLevel"))
                {
                    reportLevel = this.Parameter["reportLevel"];
                }

                // Check redundancy
                bool ignoreRedundancy = false;
                if (!this.isParameterEmpty("ignoreRedundancy"))
                {
                    // bool.Parse accepts only "true" or "false", ignoring case; other text throws
                    // FormatException, which the catch reports as Error.
                    ignoreRedundancy = bool.Parse(this.Parameter["ignoreRedundancy"]);
                }

                // The returned result replaces the local one, so the summary below reflects the
                // state the health check set.
                result = funcs.getDelliDRACHealthStatus(ip, snmp_community, reportLevel, ignoreRedundancy, result);
            }
            catch (Exception exc)
            {
                // Exception details reach only the debug log; the caller sees just the generic
                // message.
                log4.Debug("DelliDRACHealthAgent, execute", exc);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initialisation of our Dell iDRAC health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Reached on both the success and the error paths.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool no_arguments()
        {
            // ip is the only required parameter.
            return isParameterEmpty("ip");
        }
        #endregion
        #region " Cyclic Configuration "
        public override List<AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }
        #endregion
    }
    #endregion

    #region " Enumerators "
    public enum GenericState { Other = 1, Unknown, OK, NonCritical, Critical, NonRecoverable }
    /// <summary>
    /// Members run 1 to 6 in order, then Discrete jumps to 16.
    /// </summary>
    public enum CoolDeviceSubType { Other = 1, Unknown, FanThatReadsInRPM, FanReadsONorOFF, PowerSupplyFanThatReadsInRPM, PowerSupplyFanThatReadsONorOFF, Discrete = 16}
    public enum RedundancyStatus { Other = 1, Unknown, Full, Degraded, Lost, NotRedundant, RedundancyOffline }
    public enum PowerStateStatus { Other = 1, Unknown, Off, On }
    public enum StatusProbe { Other = 1, Unknown, OK, nonCriticalUpper, criticalUpper, nonRecoverableUpper, nonCriticalLower, criticalLower, nonRecoverableLower, Failed}
    /// <summary>
    /// Starts at 0, unlike the other enums, which start at 1.
    /// </summary>
    public enum SeverityLevel { NonCritical = 0, Critical }
    #endregion
}
