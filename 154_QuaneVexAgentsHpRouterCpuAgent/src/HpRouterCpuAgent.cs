/*
 * Monitoring agent that checks the CPU load of an HP switch or router over SNMP and raises an
 * error when the load exceeds a configured limit. The agent's execute reads the ip, cpuLoad and
 * optional community parameters and passes them, along with its Result, to
 * HPRouterCpuFuncs.getHPRouterCPUInfo. That method checks reachability and SNMP access, then reads
 * the CPU value and fills in the result's values, state and message. getConfigurations separately
 * builds one default configuration for each discovered device that looks like an HP switch.
 */
using System;
using System.Net;
using System.Diagnostics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agent.Common;
using SnmpWrapper = QuaneVex.Agent.Common.SnmpWrapper;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using log4net;

namespace QuaneVex.Agents.HpRouterCpuAgent {
    [QuaneVex.DataTypes.Agents.AgentAttribute("HpRouterCpuAgent", "F3FE60FE-14A6-417e-A1C2-A8FBF02FF733", true, Author = "Alex Example", Version = "1.0",
    CreateDate = "18.11.2010", Category = "Network")]
    public class HpRouterCpuAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HpRouterCpuAgent));
        HPRouterCpuFuncs funcs = new HPRouterCpuFuncs();

        /// <summary>
        /// Returns ARGUMENT_MISSING without a summary value when ip or cpuLoad is empty. Every
        /// other path, errors included, ends with a summary value that mirrors the final state.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute() {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);


            if (noArgs()) {
                result.State = ResultState.ARGUMENT_MISSING;
                return result;
            }
            try {
                String IP = Parameter["ip"];
                // A non-numeric cpuLoad makes int.Parse throw here, which the outer catch turns
                // into an ERROR result.
                int maxCPU = int.Parse(Parameter["cpuLoad"]);
                String community = "public";



                // Any failure while reading the optional community setting is swallowed, so the
                // query falls back to "public".
                try {
                    if (!isParameterEmpty("community")) {
                        community = Parameter["community"];
                    }
                } catch (Exception) {
                }

                // The same Result object is passed in and handed back, so values added by the
                // worker stay on it.
                result = funcs.getHPRouterCPUInfo(IP, community, maxCPU, result);



            } catch (Exception ex) {
                log4.Error("HP Router CPU, funcs, unknown init error", ex);
                result.Message = "An unknown error occured during the initialisation of our HP Switch/Router cpu check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private Boolean noArgs() {
            return isParameterEmpty("ip") || isParameterEmpty("cpuLoad");
        }

        /// <summary>
        /// A device matches when its discovery data, compared in lower case, contains "procurve",
        /// or contains both "hp" and "switch". Each match gets a default limit of 90 percent, with
        /// the discovered key used as the ip. Any exception ends the loop silently and returns
        /// whatever configurations were built before it.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations() {
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<QuaneVex.Agent.AgentConfiguration>();

            // Discover all HP Switch and Router
            try {
                foreach (var snmpSys in SNMPDiscover.getDiscoverResults()) {
                    if (snmpSys.Value.Data.ToLower().Contains("procurve") || (snmpSys.Value.Data.ToLower().Contains("hp") && snmpSys.Value.Data.ToLower().Contains("switch"))) {
                        QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(Guid, "HP Switch CPU (" + snmpSys.Key + ")", 30);
                        config.addSetting("ip", snmpSys.Key);
                        config.addSetting("cpuLoad", "90");
                        configs.Add(config);
                    }
                }
            } catch (Exception) {
            }

            return configs;
        }
    }

    public class HPRouterCpuFuncs {
        /// <summary>
        /// Logs under the agent's type, so both classes write to the same logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HpRouterCpuAgent));
        private const String HP_CPU_OID = ".1.3.6.1.4.1.11.2.14.11.5.1.9.6.1.0";
        private const String HP_SWITCH_OID = ".1.3.6.1.4.1.25506.2.6.1.1.1.1.6.8";
        private const string HP_BLADE_CPU = ".1.3.6.1.4.1.11.2.3.7.11.33.1.2.1.2.2.3";

        /// <summary>
        /// The limit is inclusive. With maxCPU 90, a reading of 90 is OK and 91 is ERROR.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getHPRouterCPUInfo(String ip, String community, int maxCPU, QuaneVex.DataTypes.Agents.Result result) {
            System.Text.StringBuilder message = new System.Text.StringBuilder();

            message.AppendLine("HP Switch/Router CPU Overview");
            message.AppendLine("----------------------------------------------------");

            SnmpWrapper.SNMP snmp = new SnmpWrapper.SNMP(2);
            snmp.Timeout = 15000; //HP Switches often take longer than 5s to respond
            // Resolved outside the try, so anything this throws reaches the catch in execute
            // instead of the one below.
            IPAddress IP = SnmpWrapper.SNMP.getIPFromHostName(ip);

            try {
                // Sets up the measurement series with the limit as its reference value. The
                // reading is stored under "CPU usage" further down.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(maxCPU, DataTypes.Enums.MeasurementUnit.Percentile);

                // Each failed check waits 10 seconds and tries once more before it counts as a
                // failure. A failed ping does not skip the SNMP check, so both errors can be
                // recorded.
                if (!snmp.isDeviceOnline(ip)) {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip)) {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
                if (!snmp.isPossible(ip, community)) { // are snmp requests possible?
                    System.Threading.Thread.Sleep(10000); //try again!
                    if (!snmp.isPossible(ip, community)) {
                        message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
            } catch (Exception e) {
                log4.Error("HP Router CPU, funcs, unknown init error", e);
                message.AppendLine("An unknown error occured during the initialisation of our HP Switch/Router cpu check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }
            // The CPU query runs only while the state is still OK. Any failure above leaves just
            // the message and the error values.
            if (result.State == ResultState.OK) {
                try {

                    // -1 marks that no query succeeded. A failed SNMP read and a non-numeric reply
                    // are treated the same.
                    int cpu = -1;
                    // Three OIDs are tried in a fixed order, and the next one is tried only when
                    // the one before it throws. The order differs from the order of the constant
                    // declarations.
                    try {
                        cpu = int.Parse(snmp.getSNMPValue(IP, HP_CPU_OID, community));
                    } catch (Exception) {
                        try {
                            cpu = int.Parse(snmp.getSNMPValue(IP, HP_BLADE_CPU, community));
                        } catch (Exception) {
                            try {
                                cpu = int.Parse(snmp.getSNMPValue(IP, HP_SWITCH_OID, community));
                            } catch (Exception) {
                            }
                        }
                    }

                    if (cpu == -1) {
                        result.State = ResultState.ERROR;
                        message.AppendLine("--ERROR: No cpu monitoring supported! (If there should be, please provide the QuaneVex support with an snmp walk of your device)");
                        result.addValue("noCPU", new ResultValue(ResultState.ERROR));
                    } else {
                        ResultValue cpuResult = null;
                        // A reading above the limit adds an ERROR cpuInfo value and an ERROR
                        // message line, but it does not change result.State.
                        if (cpu > maxCPU) {
                            cpuResult = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR);
                            message.AppendLine("--ERROR: CPU usage is " + cpu + "%");
                        } else {
                            cpuResult = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OK);
                            message.AppendLine("--OK: CPU usage is " + cpu + "%");
                        }
                        cpuResult.addValue("usage", cpu);
                        result.addValue("cpuInfo", cpuResult);
                        result.MeasurementValues.setValue("CPU usage", cpu);
                    }
                } catch (Exception e) {
                    log4.Error("HP Router CPU, funcs, unknown error", e);
                    message.AppendLine("An unknown error occured during the execution of our HP Switch/Router cpu check");
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
            }
            // The message is always written, so its header and any error lines appear even when
            // the check failed early.
            result.Message = message.ToString();
            return (result);
        }
    }
}
