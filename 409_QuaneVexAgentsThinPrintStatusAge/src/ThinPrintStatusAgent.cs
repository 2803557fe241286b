/*
 * Agent entry point: it reads host, password and two optional thresholds from its parameters and
 * hands the ThinPrint health check to a ThinPrintFuncs instance. It returns Unknown when host or
 * password is missing. If reading the parameters or running the check throws, it returns Error
 * with a fixed message. On every path except the missing-argument one, it adds a summary value
 * that mirrors the final state.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ThinPrintStatusAgent {
    [AgentAttribute("ThinPrintStatusAgent", "3C4E9B6A-351E-4FFF-BE64-BDAE182EC26D", true, Author = "Jane Doe", Version = "6.0.0.0", CreateDate = "16.03.2021", Category = "Network")]
    public class ThinPrintStatusAgent : GenericAgent {

        /// <summary>
        /// One instance serves the agent; its per-check fields are reset inside getThinHealth.
        /// </summary>
        private ThinPrintFuncs funcs = new ThinPrintFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ThinPrintStatusAgent));

        public override Result execute() {

            Result returner = new Result("main", 100, Guid);

            if (no_arguments()) {
                returner.State = ResultState.Unknown;
                return returner;
            }

            try {
                string host = Parameter["host"];
                string password = Parameter["password"];

                // Defaults to 5 when the parameter is empty, and -1 disables the comparison.
                // Non-numeric text makes int.Parse throw into the catch below.
                int con_interval = 5;
                if (!isParameterEmpty("conInterval")) {
                    con_interval = int.Parse(Parameter["conInterval"]);
                }

                int csPreForkThresh = 5;
                if (!isParameterEmpty("csPreForkThresh")) {
                    csPreForkThresh = int.Parse(Parameter["csPreForkThresh"]);
                }

                // getThinHealth fills in and returns the same Result it receives.
                returner = funcs.getThinHealth(host, password, con_interval, csPreForkThresh, returner);
            }
            catch (Exception e) {
                log4.Debug("Thin Print - inititialisation failed", e);
                returner.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                returner.State = ResultState.Error;
                returner.Message = "--Error: An unknown error has occured during the initialisation of our Thin Print Health check!";
            }

            returner.addValue("summary", new ResultValue(returner.State));
            log4.Debug("JSON: " + returner.ToString());
            return returner;
        }

        public bool no_arguments() {
            return
                isParameterEmpty("host") ||
                isParameterEmpty("password");
        }

        public override List<AgentConfiguration> getConfigurations() {
            return new List<AgentConfiguration>();
        }
    }
}
