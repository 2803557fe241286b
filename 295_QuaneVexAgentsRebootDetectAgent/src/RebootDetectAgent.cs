/*
 * Runs the reboot-detect check as an agent. execute reads optional settings from Parameter, falls
 * back to defaults, and passes them with a fresh Result to RebootDetectFuncs.getRebootInformation;
 * the Result it returns becomes the answer. An exception on that path turns the result into an
 * error with a fixed message. In every case a "summary" value holding the final state is added
 * before returning, and getConfigurations offers one configuration named "Reboot Detect".
 */
using System;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System.Collections.Generic;
using QuaneVex.Agent;

namespace QuaneVex.Agents.RebootDetectAgent
{
    /// <summary>
    /// Agent that detect that a reboot is pending and who or what trigger it
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("RebootDetectAgent", "802387A2-25B4-464e-888E-F753808A924A", true,
        Author = "Alex Turner", Version = "1.0.511.0", CreateDate = "05.08.2013",
        Category = "Operating System")]
    public class RebootDetectAgent : GenericAgent
    {
        /// <summary>
        /// Same logger name as in ProductDetect, so both classes write under RebootDetectAgent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RebootDetectAgent));

        /// <summary>
        /// Object that contains all required methods for this agent!
        /// </summary>
        private RebootDetectFuncs funcs = new RebootDetectFuncs();
     
        public RebootDetectAgent() { }

 

        public override Result execute() {
            // Created before the try so that the catch and the summary below can still use it if
            // reading parameters fails.
            Result r = new Result("main", 100, Guid);

            try {
                #region Check Parameter
                // Passed on unchanged; "all" is used when the parameter is missing or empty.
                string opt = "all";
                if (!isParameterEmpty("opt")) {
                    opt = Parameter["opt"];
                }

                bool ignoreVirtPrinters = false;
                if (!isParameterEmpty("ignoreVirtPrinters")) {
                    // TryParse sets the flag to false for text other than "true" or "false" in any
                    // letter case, so a value such as "yes" leaves the option off.
                    bool.TryParse(Parameter["ignoreVirtPrinters"], out ignoreVirtPrinters);
                }
                
                bool alertDeleteOperations = false;
                if (!isParameterEmpty("alertDeleteOperations")) {
                    bool.TryParse(Parameter["alertDeleteOperations"], out alertDeleteOperations);
                }

                bool ignoreUnknownProducts = false;
                if (!isParameterEmpty("ignoreUnknownProducts")) {
                    bool.TryParse(Parameter["ignoreUnknownProducts"], out ignoreUnknownProducts);
                }

                bool ignoreTempfolders = false;
                if (!isParameterEmpty("ignoreTempfolders")) {
                    bool.TryParse(Parameter["ignoreTempfolders"], out ignoreTempfolders);
                }

                string ignoredProducts = string.Empty;
                // Errors while reading this parameter are swallowed, leaving the empty string.
                try {
                    if (!isParameterEmpty("ignoredProducts")) {
                        ignoredProducts = Parameter["ignoredProducts"];
                    }
                } catch (Exception) { }                
                #endregion

                // r is replaced by the returned Result. If the call throws, the catch marks the
                // Result created above instead.
                r = funcs.getRebootInformation(opt, ignoreVirtPrinters, alertDeleteOperations, ignoredProducts, ignoreUnknownProducts, ignoreTempfolders, r);
            }catch (Exception ex) {
                log4.Error("RebootDetect main", ex);
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                r.Message = "Unknown error occured during the initialisation of our reboot detect check!";
                r.State = ResultState.Error;
            }

            // Added after both paths, so it carries either the state from getRebootInformation or
            // Error.
            r.addValue("summary", new ResultValue(r.State));
            log4.Debug("RAW REBOOT RESULT: " + r.ToString());

            return r;
        }

        public override List<AgentConfiguration> getConfigurations() {
            List<AgentConfiguration> lConfig = new List<AgentConfiguration>();
            try {
                AgentConfiguration config = new AgentConfiguration(base.AgentType, "Reboot Detect", 120);
                lConfig.Add(config);
            }catch (Exception) {
                log4.Error("RebootDetect, isInstallable");
            }

            return lConfig;
        }
    }
}
