/*
 * Defines an agent that reports the health of HP Insight power supplies over SNMP, and offers
 * itself for setup only when a local SNMP probe answers. execute reads the optional ip and
 * community parameters, falling back to the loopback address and "public". It hands them, with its
 * Result, to a HPInsightPowerSupplyFuncs instance kept for the agent's lifetime, then appends a
 * summary value that carries the final state. The enums below name the integer codes that instance
 * reads from the SNMP table.
 */
using System;
using System.Collections.Generic;

using log4net;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.HPInsightPowerSupplyCheckAgent
{
    [QuaneVex.DataTypes.Agents.Agent("HPInsightPowerSupplyCheckAgent", "6AD4BB2E-6738-440e-9169-187E078D329A", true, Author = "Jane Example", Version = "1.0", CreateDate = "10.05.2010", Category = "Operating System")]
    public class HPInsightPowerSupplyCheckAgent : GenericAgent
    {
        /// <summary>
        /// Kept for the agent's lifetime, so state held inside it, such as its SNMP success flag,
        /// carries from one execute call to the next.
        /// </summary>
        private HPInsightPowerSupplyFuncs funcs = new HPInsightPowerSupplyFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPInsightPowerSupplyCheckAgent));

        public override Result execute()
        {
            Result res = new Result("main", 100, this.Guid);

            try
            {
                string community = "public", ipString = "127.0.0.1";

                // Each parameter read has its own catch, so a failing lookup keeps that default
                // and does not stop the other read or the check itself.
                try
                {
                   if(!isParameterEmpty("ip"))
                    {
                        ipString = this.Parameter["ip"];
                    }
                }
                catch (Exception){}

                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = this.Parameter["community"];
                    }

                }
                catch (Exception){}

                res = funcs.getHPInsightPowerSupplyInfo(ipString, community, res);

               }
            catch (Exception exc)
            {
                log4.Error("HP Insight PS Health, init", exc);
                res.Message = "An unknown error occured during the initialisation of our HP Insight PS check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
            }

            // Added on every path, including after the catch above, so summary reflects whatever
            // state the checks left behind.
            res.addValue("summary", new ResultValue(res.State));

            
            return res;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>(); ;

            try
            {
                // If the probe below throws, the catch leaves the list empty, so no configuration
                // is offered; a successful read adds exactly one.
                SNMP snmp = new SNMP(2);

                //check for systemip
                System.Net.IPAddress addr = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName("127.0.0.1");

                //throws a exception if snmp agents or BIOS Support where not installed
                snmp.getSNMPValue(addr,".1.3.6.1.4.1.232.6.2.9.1.0");

                AgentConfiguration conf = new AgentConfiguration(this.AgentType, "HP Insight Power Supply", 5);

                configurations.Add(conf);
            }
            catch (Exception ex)
            {
                log4.Error("HPInsightPowerSupplyCheckAgent isInstallable" + ex);
            }

            return configurations;
        }
    }

    //enum for common state
    public enum CommonStatus
    {
        /// <summary>
        /// Integers read over SNMP are cast straight to these enums, so a code not listed here
        /// still casts and prints as its number.
        /// </summary>
        UNKNOWN = 1,
        OK = 2,
        DEGRADED = 3,
        FAILED = 4
    }

    //enum for power supply failures
    public enum PowerSupplyStatus
    {
        NO_ERROR = 1,
        GENERAL_FAILURE = 2,
        BIST_FAILURE = 3,
        FAN_FAILURE = 4,
        TEMP_FAILURE = 5,
        INTERLOCK_FAILURE = 6,
        EPROM_FAILED = 7,
        VREF_FAILED = 8,
        DAC_FAILED = 9,
        RAMTEST_FAILED = 10,
        VOLTAGE_CHANNEL_FAILED = 11,
        ORRING_DIODE_FAILED = 12,
        BROWN_OUT = 13,
        GIVE_UP_ON_STARTUP = 14,
        NVRAM_INVALID = 15,
        CALIBRATION_TABLE_INVALID = 16,
        NO_POWER_INPUT = 17
    }

    /// <summary>
    /// Only present, code 3, is acted on: the table loop compares the raw column value with the
    /// literal 3.
    /// </summary>
    public enum PSPresent
    {
        other = 1,
        absent = 2,
        present = 3
    }
}
