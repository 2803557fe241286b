/*
 * Agent entry point for the D-Link health check. It reads and defaults the user parameters and
 * delegates the SNMP work to one shared DLinkRouterFuncs instance. It then appends a summary value
 * that mirrors the final result state.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;


namespace Quanevex.Agents.DLinkRouterHealthAgent
{
    /// <summary>
    /// Registered through AgentAttribute with a fixed name and GUID. The host calls execute for
    /// each check run.
    /// </summary>
    [AgentAttribute("DLinkRouterHealthAgent",
                    "C471AFBA-C434-48B9-B31C-0AA47BF7242E",
                    true,
                    Author = "Jordan Avery",
                    Version = "1.0",
                    CreateDate = "24.04.2021",
                    Category = "Network"
                    )]
    public class DLinkRouterHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DLinkRouterHealthAgent));

        /// <summary>
        /// A single helper instance serves every execute call. Its report buffer is reset at the
        /// start of each run.
        /// </summary>
        DLinkRouterFuncs funcs = new DLinkRouterFuncs();

        /// <summary>
        /// Defines the main information and functionality of this Agent
        /// </summary>
        public override Result execute()
        {
            //Result Init
            Result result = new Result("main", 100, this.Guid);

            try
            {
                //All the necessary params here
                //Check if they are empty, if so -> error : missing args

                bool bolbad = no_args();

                // Missing ip or model returns straight away with MISSING_ARGS. This early return
                // skips the summary value added at the end of execute.
                if (bolbad)
                {
                    result.State = ResultState.MISSING_ARGS;
                    return result;
                }

                string ip = Parameter["ip"];
               

                // "public" is the fallback community when none is configured.
                string community = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception comex) { }

                string model = String.Empty;
                try
                {
                    if (!isParameterEmpty("model"))
                    {
                        model = Parameter["model"];
                    }
                }
                catch (Exception mex) { }

                // If int.TryParse fails it sets the value to 0, so a non-numeric cpuLoadMax or
                // maxMem makes every reading critical. The same applies to maxTemp, where any
                // reading above 0 fails.
                int cpuLoadMax = 80;
                if (!isParameterEmpty("cpuLoadMax"))
                {
                    int.TryParse(Parameter["cpuLoadMax"], out cpuLoadMax);
                }

                int memMax = 80;
                if (!isParameterEmpty("maxMem"))
                {
                    int.TryParse(Parameter["maxMem"], out memMax);
                }

                // -1 is the value that turns off the temperature limit in getDLinkRouterInfo.
                int maxTemp = -1;
                if (!isParameterEmpty("maxTemp"))
                {
                    int.TryParse(Parameter["maxTemp"], out maxTemp);
                }

                // The same Result object goes in and comes back out, with sections, measurements
                // and message added.
                result = funcs.getDLinkRouterInfo(ip, model, cpuLoadMax, memMax, maxTemp, community, result);

            }
            catch (Exception ex)
            {
                // This handler replaces the whole message, so any report text is lost on this
                // path.
                log4.Error("DLinkRouterHealth execute", ex);
                result.State = ResultState.CRITICAL;
                result.Message = "An unknown error occured during the initialisation of the dlink router health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }

            log4.Debug("result json" + result.ToString());
            // Added last, so the summary reflects the final state after all sections were
            // evaluated.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        /// <summary>
        /// Checks if the user hasn't given enough information
        /// </summary>
        /// <returns></returns>
        private bool no_args()
        {
            // Both ip and model must be set; a missing model also counts as missing arguments.
            if (isParameterEmpty("ip")
                || isParameterEmpty("model"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Here additional Configurations can be defined
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // This agent defines no extra configurations.
            return new List<AgentConfiguration>();
        }

        /// <summary>
        /// Here the data, which can be received remotely, is defined.
        /// </summary>
        /// <param name="information">Not used</param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                // Reports an error when ip or model is missing. Otherwise remoteData is returned
                // without data or error set.
                if (no_args())
                { remoteData.setError("Please fill out the ip address first!"); }
                else
                {
                    int snmpVersion = 2;
                    if (!isParameterEmpty("snmpVersion"))
                    {
                        int.TryParse(Parameter["snmpVersion"], out snmpVersion);
                    }

                    string comm = "public";
                    if (!isParameterEmpty("community"))
                    {
                        comm = Parameter["community"];
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SNMP Interface, getRemoteData", ex);
                remoteData.setError("Unknown error while receiving port list!");
            }

            return remoteData;
        }
    }
}
