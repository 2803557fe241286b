/*
 * Agent entry point for the Infratec humidity check. execute makes sure the four required
 * parameters are present, parses them, and hands the work to InfratecHumFuncs.getInfratecHum,
 * which fills in the Result. Parse failures are reported as unknownInitErr. Unless parameters are
 * missing, every run ends with a summary value that mirrors the final state. getConfigurations
 * proposes one configuration per SNMP discovery entry whose data mentions RMS200, pre-filling only
 * its IP address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using log4net;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agent;

namespace QuaneVex.Agents.InfratecHumSensorAgent
{
    /// <summary>
    /// Agent for Infratec humidity device reporting
    /// </summary>
    [AgentAttribute("InfratecHumSensorAgent",
        "E35028B0-C00E-4d3f-8BCE-2317DA84CE5D", true,
        Author = "Sam Sample", Version = "1.0",
        CreateDate = "30.04.2009", Category = "Network")]
    public class InfratecHumSensorAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InfratecHumSensorAgent));

        const string INFRATEC_SYS_DESCR = "";
        const int MAX_SENSOR_COUNT = 4;

        /// <summary>
        /// getInfratecHum keeps no state between calls, so this single helper is reused for every
        /// execute.
        /// </summary>
        private InfratecHumFuncs funcs = new InfratecHumFuncs();
        private SNMP snmpAgent = new SNMP();

        public InfratecHumSensorAgent()
        {
            // Builds the string "3012" and parses it, so UniqueNumber is 3012.
            String st = 3.ToString() + "012";
            this.UniqueNumber = int.Parse(st);
        }

        /// <summary>
        /// Executes the Agent and all his actions. Is Called if new information
        /// have to retrieved from the observed system.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main",
                1, Guid);
            // If one of the required information are missing, break.
            if (this.no_arguments())
            {
                // If any required parameter is empty, execute returns at once with
                // SYSTEM_NOT_INITIALIZED and without the summary value.
                result.State = DataTypes.Agents.ResultState.SYSTEM_NOT_INITIALIZED;
                return result;
            }

            string ipAdress;
            int sensor = 1;
            // This default community stays in use when the optional community parameter cannot be
            // read.
            string community = "public";
            try
            {
                ipAdress = Parameter["IP-Address"];
                // Int32.Parse throws on text such as "2a" or on an out-of-range number. The outer
                // catch turns that into unknownInitErr before the device is ever contacted.
                sensor = Int32.Parse(Parameter["Sensor"]);
                int maxHum = Int32.Parse(Parameter["MaxHum"]);
                int minHum = Int32.Parse(Parameter["MinHum"]);
                try
                {
                    // The community parameter is optional: any exception while reading it is
                    // swallowed, and "public" stays in effect.
                    community = base.Parameter["community"];
                }
                catch
                {
                }

                // getInfratecHum hands back the Result it was given, now carrying state, values
                // and message.
                result = funcs.getInfratecHum(ipAdress, community, sensor, maxHum, minHum, result);
            }
            catch (Exception e)
            {
                // If an error occured...
                log4.Error("Infratec Temp action", e);
                // On this path Message is replaced outright with a fixed text rather than appended
                // to.
                result.Message = "An unknown error occured during the initialisation of our Infratec humidity check!";
                result.addValue("unknownInitErr",
                    new DataTypes.Agents.ResultValue(
                        DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
            }

            // The summary value copies whatever State the result ended with, on success and on
            // error alike.
            ResultValue summaryVal = new ResultValue(result.State);
            result.addValue("summary", summaryVal);

            return result;
        }

        /// <summary>
        /// Method to determine whether all parameters for sucessfull
        /// execution of the agent has been submited.
        /// </summary>
        /// <returns>Boolean.</returns>
        public bool no_arguments()
        {
            // checking for needed parameters
            if (isParameterEmpty("IP-Address")
                || isParameterEmpty("Sensor")
                || isParameterEmpty("MaxHum")
                || isParameterEmpty("MinHum"))
            {
                // There are necessary fields missing so stop here
                return true;
            }
            // all fields are filled go on with the agent
            return false;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> foundPossibleAgents = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Any discovered entry whose Data contains "RMS200" qualifies. The RMS300-series
                // and the other model names are not matched by this test.
                foreach (KeyValuePair<string, DiscoverInfo> kvp in SNMPDiscover.getDiscoverResults())
                {
                    if (kvp.Value.Data.Contains("RMS200"))
                    {
                        // The discovery key is used both as the IP-Address setting and in the
                        // display name. The limits and the sensor number are left for the user to
                        // fill in.
                        QuaneVex.Agent.AgentConfiguration ak = new QuaneVex.Agent.AgentConfiguration(
                            AgentType, "Infratec Humidity (" + kvp.Key + ")", 30);
                        ak.addSetting("IP-Address", kvp.Key);
                        foundPossibleAgents.Add(ak);
                    }
                }
            }
            catch (Exception e)
            {
                // If discovery fails, the error is logged and the configurations gathered before
                // the failure are still returned.
                log4.Error("Infratect Hum isInstallable", e);
            }
            return foundPossibleAgents;
        }
    }
}
