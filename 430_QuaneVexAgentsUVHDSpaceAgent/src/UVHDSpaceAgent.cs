/*
 * Connects the UVHD free-space check to the agent framework through three GenericAgent overrides.
 * execute reads the check's parameters, hands them to a shared UVHDSpaceFuncs instance, and then
 * adds a summary value that mirrors the final state. getRemoteData lists each found volume's free
 * space in gigabytes. getConfigurations proposes a default 10 percent threshold, but only when at
 * least one volume is found. All three query the volumes anew through the funcs object, which
 * keeps no state between calls.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.UVHDSpaceAgent
{
    [AgentAttribute("UVHDSpaceAgent", "7A209D2F-75BB-4046-9B8D-64FE482A6E30", true,
        Author = "Alex Sample",
        Version = "1.0",
        CreateDate = "31.08.2020",
        Category = "Operating System")]
    public class UVHDSpaceAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UVHDSpaceAgent));
        /// <summary>
        /// This instance is reused across calls because it carries only a logger and the query
        /// text.
        /// </summary>
        private UVHDSpaceFuncs funcs = new UVHDSpaceFuncs();


        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // minFreeSpace is the only required parameter. Without it the check reports Unknown
            // and never queries WMI.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string minFreeSpace = Parameter["minFreeSpace"];
                string selUVHDs = string.Empty;
                bool notifyZeroUVHD = true;
                if (!isParameterEmpty("selectedUVHDs"))
                {
                    selUVHDs = Parameter["selectedUVHDs"];
                }
                // An unset or unrecognised mode acts as an exclusion list, because
                // getUVHDSpaceInfo treats anything other than exactly "positive" that way.
                string mode = "negative";
                if (!isParameterEmpty("uvhdSelMode"))
                {
                    mode = Parameter["uvhdSelMode"];
                }
                if (!isParameterEmpty("notifyZeroUVHD"))
                {
                    // A value that fails to parse sets notifyZeroUVHD to false, because TryParse
                    // writes false on failure. Only an absent parameter keeps the default of true.
                    bool.TryParse(Parameter["notifyZeroUVHD"], out notifyZeroUVHD);
                }

                // The same Result object comes back with its message, values and state filled in.
                result = this.funcs.getUVHDSpaceInfo(selUVHDs, mode, minFreeSpace, notifyZeroUVHD, result);
                
            }
            catch (Exception ex)
            {
                // This mostly catches errors from reading parameters or parsing the selection
                // list, since getUVHDSpaceInfo catches errors inside its own try block.
                log4.Error("UVHD Space, unknown init error", ex);
                result.Message = "An unknown error occured during the initialisation of our UVHD Space check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
                result.State = ResultState.Failed;
            }

            // This is added after both paths, so the summary carries the final state whether the
            // check or the catch block set it.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public bool no_arguments()
        {
            return (isParameterEmpty("minFreeSpace")) ? true : false;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rspdata = new RemoteData();
            bool filterFSLogixNativeApps = false;


            if (!isParameterEmpty("fslogix"))
            {
                bool.TryParse(Parameter["fslogix"], out filterFSLogixNativeApps);
            }

            try
            {
                // getUVHDs only logs WMI errors and returns an empty list, so a failed query shows
                // as "No UVHDs found" here instead of reaching the catch.
                List<UVHD> list = funcs.getUVHDs();
                if (list.Count == 0)
                {
                    rspdata.setError("No UVHDs found!");
                }
                else
                {
                    foreach (UVHD item in list)
                    {
                        // Free space is cast from ulong to long and converted from bytes; capacity
                        // is not reported in the remote data.
                        GenericUnit itemFreeSpace = new GenericUnit((long)item.FreeSpace, MeasurementUnit.Byte);

                        rspdata.addValue(item.Name, itemFreeSpace.getAsGByte().ToString() + " GBytes");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("UVHD, remote data", ex);

                rspdata.setError(ex.Message);
            }

            return rspdata;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<Agent.AgentConfiguration>();
            try
            {
                // A default configuration is offered only when at least one matching volume
                // exists. A failed query also returns an empty list, so no configuration is
                // offered in that case either.
                if (funcs.getUVHDs().Count > 0)
                {
                    QuaneVex.Agent.AgentConfiguration config = new Agent.AgentConfiguration(base.AgentType, "UVHD space check", 60);
                    // The default "10|%" enters percentage mode in getUVHDSpaceInfo, which reads
                    // the number before the pipe, so the threshold becomes 10 percent.
                    config.Settings.Add("minFreeSpace", "10|%");
                    configs.Add(config);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged at debug level only, and an empty list is returned.
                log4.Debug("UVHD getConfigurations", ex);
            }
            return configs;
        }
    }

}
