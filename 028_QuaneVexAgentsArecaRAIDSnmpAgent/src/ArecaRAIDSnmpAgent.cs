/*
 * Runs one health check of an Areca RAID controller over SNMP for the agent framework. execute
 * reads the connection and threshold parameters, keeps a default for any that are empty, and
 * passes them with a fresh Result to a shared ArecaRaidFuncs instance, which fills in states,
 * values and the report text. Any exception while reading parameters or checking turns the result
 * into ERROR. A summary value mirroring the final state is added unless the ip parameter is empty,
 * in which case a WARNING result returns at once.
 */
using System;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.ArecaRAIDSnmpAgent
{
    [Agent("ArecaRAIDSnmpAgent", "A5510562-7BC8-4780-95A9-10A7754325EA", true,
        Author = "John Sample", Version = "1.0.0.0", CreateDate = "21.12.2022", Category = "Hardware")]
    public class ArecaRAIDSnmpAgent : GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(ArecaRAIDSnmpAgent));

        /// <summary>
        /// Holds no per-call state, so one instance serves every execute call of this agent.
        /// </summary>
        ArecaRaidFuncs funcs = new ArecaRaidFuncs();

        public override Result execute()

        {
            Result result = new Result("main", 100, Guid);

            // Without an ip nothing can be queried, so the result comes back as WARNING with no
            // values and no summary entry.
            if (no_arguments())
            {
                result.State = ResultState.WARNING;
                return result;
            }

            try
            {

                string ip = Parameter["ip"];

                int port = 161;
                // A non-numeric port makes int.Parse throw, which lands in the outer catch and
                // reports an init error instead of running the check.
                if(!isParameterEmpty("port"))
                {
                    port = int.Parse(Parameter["port"]);
                }

                string community = "public";
                // Any exception while reading the community parameter is swallowed, so the default
                // community stays in use.
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                    //use default community
                }

                // A value of -1 turns off the free-capacity check; the checker then records that
                // state as MISSING for every RAID set.
                int minFree = 20;
                if(!isParameterEmpty("minFreePerc"))
                {
                    minFree = int.Parse(Parameter["minFreePerc"]);
                }

                int maxFanSpeed = 20;
                if (!isParameterEmpty("maxFanSpeed"))
                {
                    maxFanSpeed = int.Parse(Parameter["maxFanSpeed"]);
                }

                int maxTempValue = 60;
                if (!isParameterEmpty("maxTempValue"))
                {
                    maxTempValue = int.Parse(Parameter["maxTempValue"]);
                }

                // bool.Parse accepts only true or false, ignoring case and surrounding spaces;
                // anything else throws and ends in the init error.
                bool alarmZeroFan = false;
                if (!isParameterEmpty("alertZeroFanSpeed"))
                {
                    alarmZeroFan = bool.Parse(Parameter["alertZeroFanSpeed"]);
                }

                // The checker returns the same Result it was given, now carrying per-section
                // values, the overall state and the report text as Message.
                result = funcs.getArecaRaidHealth(ip, port, community, minFree, maxFanSpeed, maxTempValue, alarmZeroFan, result);
            }
            catch (Exception e)
            {
                log4.Error("Areca Raid, execute", e);
                result.State = ResultState.ERROR;
                result.Message = "An unknown error occured during the initialisation of our Areca Raid check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("Result json " + result);
            return result;
        }

        bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// Only checks that ip is set and that port parses; nothing is sent to the device, and the
        /// returned RemoteData carries either nothing or an error message, including the parse
        /// exception's message when port is empty or not a number.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                if (no_arguments())
                {
                    remoteData.setError("Please fill out ip,username and password first!");
                }
                else
                {
                    string tmp_ip = Parameter["ip"];
                    int tmp_port = int.Parse(Parameter["port"]);
                }

            }
            catch (Exception e)
            {
                log4.Debug("Areca Raid Remote Data error",e);
                remoteData.setError(e.Message);
            }
            return remoteData;
        }
    }
}
