/*
 * Agent entry point that reads the ip, community, maxTemp and minFanSpeed parameters, passes them
 * to NetgearSwitchFuncs.getNetgearSwitchInfo and appends a summary value holding the final state.
 * A missing ip or maxTemp returns an Unknown result without contacting the device.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Enums;

namespace Quanevex.Agents.NetgearSwitchHealthAgent
{
    [AgentAttribute("NetgearSwitchHealthAgent", "3A2E04D8-D76F-477F-8223-B513D4D095A3", true,
       Author = "Example Author",
       Version = "1.0",
       CreateDate = "19.04.2021",
       Category = "Network")]
    public class NetgearSwitchHealthAgent : GenericAgent
    {
        private static readonly ILog log4 =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One instance per agent; its report buffer is reset at the start of each check.
        /// </summary>
        private NetgearSwitchFuncs funcs = new NetgearSwitchFuncs();

        public override Result execute()
        {
            var result = new Result("main", 100, this.Guid);

            try
            {
                // This early return skips the summary value added at the end.
                if (no_args())
                {
                    result.State = ResultState.Unknown;
                    return result;
                }

                string ip = base.Parameter["ip"];
                // Falls back to the public community when the parameter is empty; an exception
                // from the lookup is ignored and also keeps this default.
                string comm = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        comm = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                //default
                int maxTemp1 = 80; 
                int.TryParse(Parameter["maxTemp"], out maxTemp1);

                // A parsed -1 turns the fan speed check into information only.
                int minFanSpeed1 = -1;
                int.TryParse(Parameter["minFanSpeed"], out minFanSpeed1);

                result = funcs.getNetgearSwitchInfo(ip, maxTemp1, minFanSpeed1, comm, result);
                
                
            }
            catch (Exception e)
            {
                log4.Error("NetgearSwitchHealth execute", e);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initialisation of the netgear switch healche check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }


            // Added on both the normal and the error path, carrying whatever State the check left.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            return result;
        }

        private bool no_args()
        {
            if (isParameterEmpty("ip") || isParameterEmpty("maxTemp"))
            {
                return true;
            }           
            return false;
        }

        /// <summary>
        /// No configurations are offered; the list is always empty.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();
            return list;
        }
    }
}
