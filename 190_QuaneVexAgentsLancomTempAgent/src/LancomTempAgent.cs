/*
 * Runs a temperature check against a network device and returns the outcome as a Result. execute
 * first requires the "ip" and "temp" parameters, then reads the temperature limit and the SNMP
 * community and passes a prepared Result to getLancomTempInformation, which fills in the state,
 * values and message. Any exception during that setup or call turns the result Critical. Every
 * returned result except the early Unknown one gets a "summary" value that mirrors its final
 * state.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.LancomTempAgent
{
    using log4net;

    /// <summary>
    /// The LancomTempAgent used to check the temperature of lancom devices.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("LancomTempAgent", "CE2C34F2-CAED-4bf0-BD4A-38045FEB3ECF", true, Author = "Jordan Doe", Version = "1.0", CreateDate = "13.11.2008", Category = "Network")]
    public class LancomTempAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomTempAgent));

        /// <summary>
        /// Our main function to give feedback to our server.
        /// </summary>
        /// <returns></returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            var result = new Result("main", 100, Guid);

            // A missing ip or temp returns Unknown at once, without a summary value and without
            // contacting the device.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            // Default limit in degrees Celsius, kept when "temp" does not parse as a whole number;
            // for example "45.5" fails TryParse, so the limit stays 50.
            var maxTemp = 50;

            try
            {
                int parsedTemp;
                if (int.TryParse(Parameter["temp"], out parsedTemp))
                {
                    maxTemp = parsedTemp;
                }
                string host = Parameter["ip"];
                // Used unless a non-empty community parameter is supplied; an exception while
                // reading that parameter is swallowed, so this default stays.
                string community = "public";

                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception ex)
                {

                }

                // The helper mutates the same Result instance it is given and returns it, so the
                // assignment keeps any values already added.
                result = funcs.getLancomTempInformation(host, maxTemp, community, result);
            }
            catch (Exception e)
            {
                log4.Error("Lancom Temp , execute ", e);
                result.Message = "An unknown error occured during the initialisation of our Lancom Temp check.";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Added after both paths so the summary carries the state as finally set, including
            // Critical from the catch above.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        /// <summary>
        /// Checks whether a required input parameter is missing.
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // True when either required parameter is empty; execute then reports Unknown instead
            // of running the check.
            if (isParameterEmpty("ip") || isParameterEmpty("temp"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method added to satisfy the GenericAgent.
        /// </summary>
        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Method added to satisfy the GenericAgent.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shared by every execute call on this agent; LancomTempFuncs has only static fields, so
        /// no per-device state carries over between runs.
        /// </summary>
        private LancomTempFuncs funcs = new LancomTempFuncs();
    }
}
