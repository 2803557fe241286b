/*
 * Plugs a RAID health check into the agent framework as a GenericAgent. getConfigurations decides,
 * from the system manufacturer and the OS edition, whether the check is offered at all. execute
 * reads the check's optional parameters, applies defaults, and passes them with the container link
 * to a shared TaltevelRaidFuncs instance. Whatever Result that instance returns becomes the
 * reported result. A bad parameter value mostly falls back to a default instead of failing the
 * run, while any other exception is turned into a WARNING result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Utilities;
using log4net;

namespace QuaneVex.Agents.WelnoMex
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("WelnoMex",
                                               "334F69EB-94A9-4494-9BCC-C37E74CF88A6", true,
                                               Author = "Alex Example",
                                               Version = "1.0.0.367",
                                               CreateDate = "09.01.2013",
                                               Category = "Operating System")]
    public class WelnoMex : GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(WelnoMex));
        /// <summary>
        /// One instance per agent, reused by every execute call.
        /// </summary>
        private TaltevelRaidFuncs tfuncs = new TaltevelRaidFuncs();

        private const string TALTEVEL_REQ = "http://www.vendor-service.example/_php/webservices/status_server.php?sn={0}&timestamp={1}&cwnsel={2}&extended=1";
        private const string SHARED_KEY = "SHARED_KEY_PLACEHOLDER";

        /// <summary>
        /// Runs one check. With no serial number it returns SENSOR_ERROR at once. Otherwise it
        /// reads the optional settings with their defaults, hands the RAID checks to
        /// TaltevelRaidFuncs, and always ends by adding a "summary" value that mirrors the final
        /// state.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // This object is passed into getTaltevelRaidInformation and replaced by what it
            // returns.
            Result result = new Result("main", 101, this.Guid);
            
            // Only serialnumber is required; every other parameter has a default.
            if (no_arguments())
            {
                result.State = ResultState.SENSOR_ERROR;
                return result;
            }
            
            string sn = string.Empty;
            ResultValue summaryValue;
            try
            {
                // Always true here, since no_arguments just confirmed serialnumber is present.
                if (!isParameterEmpty("serialnumber"))
                {
                    sn = Parameter["serialnumber"];
                }

                // default minLicenseLeft = 30
                int niMinLicenseLeft = 30;
                if (!isParameterEmpty("minLicenseLeft"))
                {
                    // TryParse writes 0 when it fails, so a value such as "abc" yields 0 rather
                    // than the default of 30.
                    int.TryParse(Parameter["minLicenseLeft"], out niMinLicenseLeft);
                }

                string controller = "auto";
                if (!isParameterEmpty("controller"))
                {
                    controller = Parameter["controller"];
                }

                string toolPath = string.Empty;
                if (!isParameterEmpty("toolPath"))
                {
                    toolPath = Parameter["toolPath"].ToString();
                }

                bool ignoreBattery = false;
                try
                {
                    if (!isParameterEmpty("ignoreBattery"))
                    {
                        // TryParse accepts "true" or "false" in any letter case; anything else
                        // leaves false, which matches the default.
                        bool.TryParse(Parameter["ignoreBattery"], out ignoreBattery);
                    }
                }
                catch (Exception) { }

                bool ignoreSmart = false;
                try
                {
                    if (!isParameterEmpty("ignoreSmart"))
                    {
                        bool.TryParse(Parameter["ignoreSmart"], out ignoreSmart);
                    }
                }
                catch (Exception) { }

                int niMaxMediaErrors = 5;
                try
                {
                    if (!isParameterEmpty("maxMediaErrors"))
                    {
                        // Unlike minLicenseLeft, a bad value such as "five" throws before the
                        // assignment, so the catch keeps the default of 5.
                        niMaxMediaErrors = int.Parse(Parameter["maxMediaErrors"]);
                    }
                }
                catch { }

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

                string strLogLevel = "Warning";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents"))
                    {
                        // The level text is passed on as given, without being checked against any
                        // list of levels.
                        strLogLevel = Parameter["reportLevelEvents"];
                    }
                }
                catch { }

                // The four ignore flags are all bool and positional, so swapping two of them would
                // still compile but change which check is skipped.
                result = tfuncs.getTaltevelRaidInformation(
                                                        sn,
                                                        niMinLicenseLeft,
                                                        controller,
                                                        toolPath,
                                                        ignoreBattery,
                                                        ignoreSmart,
                                                        niMaxMediaErrors,
                                                        ignoreFW,
                                                        ignoreCache,
                                                        this.ContainerLink,
                                                        strLogLevel,
                                                         result);
            }
            catch (Exception instanceException)
            {
                // If the helper threw, result is still the object created at the start, so only
                // the fields set here describe the failure.
                log4.Error("Taltevel Raid execute", instanceException);
                result.Message = "Unknown error occured while gathering information of your taltevel raid!";
                result.State = ResultState.WARNING;
                // The WARNING state and the "unknownInitErr" value let a run that broke on
                // unexpected input be told apart from a real RAID finding.
                result.addValue("unknownInitErr", new ResultValue(ResultState.WARNING));
            }

            summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }

        /// <summary>
        /// Offers the "Raid Health for Taltevel" configuration only when the manufacturer string
        /// contains "taltevel" in any letter case and the OS is a server edition. Any exception
        /// yields an empty list, so the agent is simply not offered.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<QuaneVex.Agent.AgentConfiguration>();
            
            try
            {
                string[] system_String = Helpers.Windows.SystemInfo.detectSystemManufacturer();
                // Fewer than two entries means no configuration is offered.
                if (system_String.Length > 1)
                {
                    string vendorId = system_String[0];
                    string subsysvendorId = system_String[0];

                    // Name of a manufacturer or its internal label
                    if ((vendorId.ToLower().Contains("taltevel")) || (subsysvendorId.ToLower().Contains("taltevel")))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            // The string is the configuration's display label.
                            AgentConfiguration conf2 = new AgentConfiguration(this.AgentType, "Raid Health for Taltevel", 15);
                            configs.Add(conf2);
                        }
                    }
                }
            }
            catch (Exception) { }

            return configs;
        }

        /// <summary>
        /// Public so callers can test for the required serial number without running the check.
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("serialnumber");
        }

        /// <summary>
        /// Listing is not offered by this agent, so any caller gets NotSupportedException.
        /// </summary>
        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

    }
}
