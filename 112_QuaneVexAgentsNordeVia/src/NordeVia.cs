/*
 * Reads optional agent parameters, each with a default, and passes them with a starting Result to
 * WelreTixuterRaidFuncs.getWelreTixuterRaidInfo, whose returned Result becomes the agent's output.
 * Any exception escaping that work is logged and marks the Result failed with an explanatory
 * message and an "unknownInitErr" value. A "summary" value carrying the final state is then added.
 * getConfigurations offers one configuration only when funcs.isServerWelreTixuter returns true.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Schema;

namespace QuaneVex.Agents.NordeVia
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("NordeVia", "B798F10C-BC38-4D3B-A9D6-3A42C24DBC51", true, Author = "Alex Example",
        Version = "1.0.0.367", CreateDate = "11.09.2014", Category = "Operating System")]
    public class NordeVia : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NordeVia));
        /// <summary>
        /// One helper instance per agent, shared by execute and getConfigurations.
        /// </summary>
        private WelreTixuterRaidFuncs funcs = new WelreTixuterRaidFuncs();
        public NordeVia()
            : base()
        {
        }

        public override Result execute()
        {
            // Used as the output if an exception occurs before the assignment from
            // getWelreTixuterRaidInfo, so the catch block below fills in this object.
            Result result = new Result("main", 101, this.Guid);
            try
            {
                string controller = "auto";
                if (!isParameterEmpty("controller"))
                {
                    controller = Parameter["controller"];
                }
                string toolPath = String.Empty;
                if (!isParameterEmpty("toolPath"))
                {
                    toolPath = Parameter["toolPath"].ToString();
                }
                // bool.TryParse matches "true"/"false" without regard to case and sets the out
                // value to false on failure, so "yes" or "1" yields false; the surrounding catch
                // only guards the parameter lookup.
                bool ignoreBattery = false;
                try {
                    if (!isParameterEmpty("ignoreBattery"))
                    {                    
                            bool.TryParse(Parameter["ignoreBattery"], out ignoreBattery);
                    }
                }catch (Exception) { }

                bool disableSmart = false;
                try
                {
                    if (!isParameterEmpty("disableSmart"))
                    {
                        bool.TryParse(Parameter["disableSmart"], out disableSmart);
                    }
                }
                catch (Exception) { }
                bool ignoreSMART = false;
                try
                {
                    if (!isParameterEmpty("ignoreSMART"))
                    {
                        bool.TryParse(Parameter["ignoreSMART"], out ignoreSMART);
                    }
                }
                catch (Exception) { }

                // int.Parse throws before assigning on bad input, so "abc" or a value beyond int
                // range leaves 5; "12" gives 12, and a negative such as "-1" is passed on
                // unchecked.
                int maxMediaErrors = 5;
                try {
                if (!isParameterEmpty("maxMediaErrors"))
                    {
                        maxMediaErrors = int.Parse(Parameter["maxMediaErrors"]);
                    }
                }catch { }

                bool ignoreFW = false;
                try
                {
                    if (!isParameterEmpty("ignoreFW"))
                    {
                        bool.TryParse(Parameter["ignoreFW"], out ignoreFW);
                    }
                }
                catch (Exception) { }

                bool ignoreCache = false;
                try
                {
                    if (!isParameterEmpty("ignoreCache"))
                    {
                        bool.TryParse(Parameter["ignoreCache"], out ignoreCache);
                    }
                }
                catch (Exception) { }
                // Passed on as the raw string; no check against allowed levels happens here.
                string reportLevelEvents = "Warning";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents"))
                    {
                        reportLevelEvents = Parameter["reportLevelEvents"];
                    }
                }
                catch { }

                // The returned object replaces result, so values added later go onto whatever this
                // call returns.
                result = funcs.getWelreTixuterRaidInfo(controller, toolPath, ignoreBattery, disableSmart,ignoreSMART, maxMediaErrors, ignoreFW, ignoreCache, reportLevelEvents, result);
            }
            catch (Exception ex)
            {
                NordeVia.log4.Error("Extra Computer Raid execute", ex);
                result.Message = String.Format("Unknown error occured while gathering information of your Extra Computer raid!");
                result.State = QuaneVex.DataTypes.Agents.ResultState.Failed;
                result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Failed));
            }
            // Mirrors the final state, whether set by getWelreTixuterRaidInfo or by the catch
            // block above.
            var resultValue = new QuaneVex.DataTypes.Agents.ResultValue(result.State);
            result.addValue("summary", resultValue);
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configuration = new List<AgentConfiguration>();
            try
            {
                // If this returns false or throws, the list stays empty; the exception is only
                // logged at debug level and not rethrown.
                if (funcs.isServerWelreTixuter())
                {
                    AgentConfiguration aConfiguration = new AgentConfiguration(this.AgentType, "Extra Computer Raid Health", 50);
                    configuration.Add(aConfiguration);
                }
            }
            catch (Exception e) {
                NordeVia.log4.Debug("Welretix Raid, isInstallable", e);
            }
            return configuration;
        }


     }
}
