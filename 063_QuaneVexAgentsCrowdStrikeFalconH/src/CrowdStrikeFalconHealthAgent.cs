/*
 * Agent entry point that reads its settings, fills in defaults and passes them to a single
 * CrowdStrikeFalconAPIFuncs instance, which performs the login and the checks. execute produces
 * the health result and then adds a summary value that copies the final state. getRemoteData uses
 * the same credentials to list each device with its last-seen time. Both stop early when the API
 * URL, client ID or client secret is empty.
 */
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using System;
using QuaneVex.Agent.Generics;
using System.Net.Http;
using System.Collections.Generic;
using log4net;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    /// <summary>
    /// Queries device health and detections from a CrowdStrike Falcon API.
    /// The threshold value for clients refers to the percentage of all clients that are out of date.
    /// </summary>
    [Agent("CrowdStrikeFalconHealthAgent", "CDBC8D87-549C-4EFE-8938-CE0407125F4D",true,
            Author = "Alex Example",
            Version = "1.0",
            CreateDate = "09.01.2024",
            Category = "Operating System"
            )]
    public class CrowdStrikeFalconHealthAgent : GenericAgent
    {
       private static readonly ILog log4 = LogManager.GetLogger(typeof(CrowdStrikeFalconHealthAgent)); 
       /// <summary>
       /// One instance is kept for the agent's lifetime, so its login token field is shared by
       /// execute and getRemoteData.
       /// </summary>
       private CrowdStrikeFalconAPIFuncs funcs = new CrowdStrikeFalconAPIFuncs();

        
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Without all three credentials the check reports informational and returns without
            // contacting the API.
            if (no_arguments())
            {
                result.State = ResultState.informational;
                return result;
            }

            try
            {
                string url = Parameter["apiURL"];
                string clientID = Parameter["clientID"];
                string clientSecret = Parameter["clientSecret"];
                // Defaults for empty settings. int.TryParse sets its output to 0 when the text
                // cannot be parsed, so a value like "two" gives a limit of 0 days, and then every
                // device counts as out of date.
                int daysServer = 2;
                int daysClient = 4;
                
                if(!isParameterEmpty("daysServer"))
                {
                    int.TryParse(Parameter["daysServer"], out daysServer);
                }

                if (!isParameterEmpty("daysClient"))
                {
                    int.TryParse(Parameter["daysClient"], out daysClient);
                }

                // Same TryParse behaviour: unparsable text gives 0.0, so a single out-of-date
                // client makes the result critical.
                double maxPercentageClients = 20.0;
                if(!isParameterEmpty("maxPercentageFailedClients"))
                { 
                    double.TryParse(Parameter["maxPercentageFailedClients"], out maxPercentageClients);
                }

                string ignoredEndpoints = string.Empty;
                if (!isParameterEmpty("ignoredEndpoints"))
                {
                    ignoredEndpoints = Parameter["ignoredEndpoints"];
                }

                // Compared against the level names Informational, Low, Medium, High and Critical;
                // any other text causes every detection to be ignored.
                string reportLevel = "Medium";
                if(!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }

                bool ignoreAutomatedLead = false;
                if (!isParameterEmpty("ignoreAutomatedLead"))
                {
                    // bool.Parse accepts only true or false, in any letter case; other text throws
                    // and reaches the catch below as an init error.
                    ignoreAutomatedLead = bool.Parse(Parameter["ignoreAutomatedLead"]);
                }

                // Stays -1 when the setting is empty; unparsable text gives 0 instead.
                int delayedAlarm = -1;
                if(!isParameterEmpty("delayedAlarm"))
                {
                    int.TryParse(Parameter["delayedAlarm"], out delayedAlarm);
                }

                // Returns the same result object it was given, now filled with state, values and
                // message.
                result = funcs.getCrowdstrikeFalconAPIHealth(url, clientID, clientSecret, daysServer, daysClient, maxPercentageClients, ignoredEndpoints, reportLevel, ignoreAutomatedLead, delayedAlarm, result);
            }
            catch(Exception ex)
            {
                result.State = ResultState.critical;
                log4.Error("Crowdstrike init failure", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.critical));
                // Replaces any message already present with a fixed init error text.
                result.Message = "--An unknown error occured during the initialisation of our Crowdstrike check";
            }

            //summary field for better filtering
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("Crowdstrike JSON: " + result.ToString());
            return result;
        }

        private bool no_arguments()
        {
            // True when any one of the three required settings is empty.
            return (isParameterEmpty("apiURL")) || (isParameterEmpty("clientID")) || (isParameterEmpty("clientSecret"));
        }

        /// <summary>
        /// Maps each device name to its last-seen time as text. An empty list, which getDevices
        /// also returns on a failed login or an error, is reported as "No devices found!".
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                if (no_arguments())
                {
                    remoteData.setError("Not all arguments are filled out!");
                }
                else
                {
                    string url = Parameter["apiURL"];
                    string clientID = Parameter["clientID"];
                    string clientSecret = Parameter["clientSecret"];
                    List<Device> devices = funcs.getDevices(url, clientID, clientSecret);
                    if (devices.Count == 0)
                    {
                        remoteData.setError("No devices found!");
                    }
                    else
                    {
                        foreach (Device device in devices)
                        {
                            remoteData.addValue(device.Name, device.LastSeen.ToString());
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                remoteData.setError("Could not receive remote data");
                log4.Error("Remote Data error", ex);
            }

            return remoteData;
        }

        public override List<AgentConfiguration> getConfigurations()
        {

            // No configurations of its own; the base class supplies them.
            return base.getConfigurations();
        }

    }
}
