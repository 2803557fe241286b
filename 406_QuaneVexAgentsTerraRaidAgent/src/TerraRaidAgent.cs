/*
 * Runs a RAID health check on a server by reading optional agent parameters, falling back to
 * defaults, and passing them to a helper that fills in the result. execute builds the starting
 * Result, reads each parameter, then hands everything to funcs.getTerraRaidInformation together
 * with a SensorDB and ContainerLink. It always appends a "summary" value holding the final state.
 * getConfigurations offers the check only when the detected manufacturer or model matches and the
 * OS is a server edition.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.TerraRaidAgent
{
    [Agent(
        "TerraRaidAgent",
        "7EDDB225-6D85-4269-9CF7-C189FAE143BD",
        true,
        Author = "Jane Doe",
        Version = "1.0.0.367",
        CreateDate = "11.09.2014",
        Category = "Operating System")]
    public class TerraRaidAgent : GenericAgent
    {
        /// <summary>
        /// Used only by the catch in execute.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraRaidAgent));

        public override Result execute()
        {
            // Created before the try so that the catch and the summary step always have a Result
            // to update, even if the helper call never runs.
            Result res = new Result("main", 101, Guid);
            try
            {
                // Keyed by the runtime type name and the agent Guid, and handed to the helper.
                SensorDB sensorDB = new SensorDB(base.GetType().Name, Guid);

                // Kept as "auto" when the "controller" parameter is empty.
                string controllerType = "auto";

                if (!isParameterEmpty("controller"))
                {
                    controllerType = Parameter["controller"];
                }

                string toolPath = string.Empty;
                if (!isParameterEmpty("toolPath"))
                {
                    toolPath = Parameter["toolPath"].ToString();
                }

                string serialReason = string.Empty;
                try
                {
                    if (!isParameterEmpty("serial"))
                    {
                        serialReason = Parameter["serial"];
                    }
                }
                catch (Exception) { }

                bool ignoreBattery = false;
                try
                {
                    if (!isParameterEmpty("ignoreBattery"))
                    {
                        // bool.TryParse writes false on unparsable text, so "yes" turns the flag
                        // off, which is the same as the default.
                        bool.TryParse(Parameter["ignoreBattery"], out ignoreBattery);
                    }
                }
                catch (Exception) { }

                bool ignoreSMART = false;
                try
                {
                    if (!isParameterEmpty("ignoreSmart"))
                    {
                        bool.TryParse(Parameter["ignoreSmart"], out ignoreSMART);
                    }
                }
                catch (Exception) { }

                int maxMediaErrors = 5;
                try
                {
                    if (!isParameterEmpty("maxMediaErrors"))
                    {
                        // Int32.Parse throws on text such as "abc" or on overflow, and the empty
                        // catch leaves the default of 5 in place.
                        maxMediaErrors = Int32.Parse(Parameter["maxMediaErrors"]);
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

                string reportLevelEvents = "Warning";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents"))
                    {
                        reportLevelEvents = Parameter["reportLevelEvents"];
                    }
                }
                catch { }

                // The helper's return value replaces res, so whatever it sets becomes the agent's
                // result.
                res = funcs.getTerraRaidInformation(
                    controllerType, toolPath, serialReason,
                    ignoreBattery, ignoreSMART, maxMediaErrors,
                    ignoreFW, ignoreCache, reportLevelEvents,
                    ContainerLink, sensorDB, res);
            }

            catch (Exception e)
            {
                // Any exception from the parameter reads or the helper ends up here. The result is
                // marked critical and gets an "unknownInitErr" value.
                log4.Error("Terra Raid execute", e);
                res.Message = "Unknown error occured while gathering information of your Terra raid!";
                res.State = ResultState.critical;
                res.addValue("unknownInitErr", new ResultValue(ResultState.critical));
            }

            // Copies the final state, whether success or failure, into a "summary" value.
            ResultValue val = new ResultValue(res.State);
            res.addValue("summary", val);

            return res;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            try
            {
                // Index 0 is read as the manufacturer and index 1 as the model. With fewer than
                // two entries, no configuration is offered.
                string[] manu = SystemInfo.detectSystemManufacturer();

                if (manu.Length > 1)
                {
                    string manufacturer = manu[0];
                    string model = manu[1];

                    // Lower-casing both strings makes this a case-insensitive substring match.
                    // Either string matching is enough.
                    if (manufacturer.ToLower().Contains("wortmann") || model.ToLower().Contains("terra"))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            AgentConfiguration configCheckRaidHealth = new AgentConfiguration(this.AgentType, "Raid Health for Terra", 15);
                            list.Add(configCheckRaidHealth);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // If detection throws, the empty catch means the list is returned empty.
            return list;
        }

        /// <summary>
        /// Created once per agent instance and reused by every execute call.
        /// </summary>
        private TerraRaidFuncs funcs = new TerraRaidFuncs();
    }
}
