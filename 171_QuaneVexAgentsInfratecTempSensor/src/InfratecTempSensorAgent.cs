using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.InfratecTempSensorAgent
{
    using log4net;
    using QuaneVex.Agent;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// This agent can monitor the temperature of a sensor connected to an infratec sensor.
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("InfratecTempSensorAgent", "6077264E-C88F-42bb-A361-E9BF4DD740C2", true,
        Author = "Jane Doe, John Roe", Version = "1.0", CreateDate = "09.10.2008", Category = "Network")]
    public class InfratecTempSensorAgent : GenericAgent
    {
        /// <summary>
        /// A single helper instance is kept and reused by every execute call on this agent.
        /// </summary>
        private InfratecTempFuncs funcs = new InfratecTempFuncs();

        /// <summary>
        /// executes the infratceck agent
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            //The result which will be returned by the method, content willbe changed according to the outcome.
            Result result = new Result("main", 100, this.Guid);

            //Check if one of the required parameters is empty.
            if (no_arguments())
            {
                // Missing required input yields Unknown rather than Critical. Because of the early
                // return, no message and no summary value are added.
                result.State = ResultState.Unknown;
                return result;
            }
            else
            {
                //Variables for input value parsing
                int sensor = 1;
                string ipAddress = String.Empty;
                double maxTemp;
                double minTemp;
                String community = "public";

                try
                {
                    //Load values the user has entered into the variables
                    ipAddress = Parameter["IP-Address"];
                    // int.Parse and parseDouble throw on malformed input. That is reported below
                    // as an initialisation error, separate from the check's own errors.
                    sensor = int.Parse(Parameter["Sensor"]);
                    maxTemp = DoubleParser.parseDouble(Parameter["MaxTemp"]);
                    minTemp = DoubleParser.parseDouble(Parameter["MinTemp"]);

                    try
                    {
                        // The community is optional. If reading it throws, the default "public"
                        // stays in place.
                        community = Parameter["community"];
                    }
                    catch
                    {
                    }

                    // getInfratecTemp catches its own exceptions, so the catch below only sees
                    // failures that happen before this call.
                    result = funcs.getInfratecTemp(ipAddress, community, sensor, maxTemp, minTemp, result);
                }
                catch (Exception e)
                {
                    log4.Error("Infratec Temp action", e);
                    result.Message =
                        "An unknown error occured during the initialisation of our Infratec Temperature check!";
                    result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            // The summary value mirrors the final state on every path except the early return for
            // missing arguments.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        /// <summary>
        /// Checks whether any of the required data is null or empty
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            if (isParameterEmpty("IP-Address") || isParameterEmpty("Sensor") ||
                isParameterEmpty("MaxTemp") || isParameterEmpty("MinTemp"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// required method
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override string getList(string information)
        {
            // This method always throws.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// id method is overwritten to check if you are able to install this agent on your computer
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                foreach (var discoveredDevice in SNMPDiscover.getDiscoverResults())
                {
                    // Only devices whose discovery data contains "RMS200" are offered a
                    // configuration. Each gets its IP address as the only setting, together with
                    // the value 30 passed to the configuration.
                    if (discoveredDevice.Value.Data.Contains("RMS200"))
                    {
                        AgentConfiguration configuration = new AgentConfiguration(AgentType,
                            "Infratec Temp (" + discoveredDevice.Key + ")", 30);

                        //Add setting for the ip address
                        configuration.addSetting("IP-Address", discoveredDevice.Key);
                        configurations.Add(configuration);
                    }
                }
            }
            catch (Exception e)
            {
                // On any discovery error the error is logged, and the configurations collected up
                // to that point are still returned.
                log4.Error("Infratect Remp isInstallable", e);
            }

            return configurations;
        }

        // Create the logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InfratecTempSensorAgent));
    }
}
