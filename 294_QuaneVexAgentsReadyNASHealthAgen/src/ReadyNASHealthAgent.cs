/*
 * Checks a ReadyNAS device's disks and space use, reports its temperatures, and finds candidate
 * devices on the network. execute and getRemoteData read the same "ip" and "community" parameters
 * and pass them to one shared ReadyNASHealthFuncs instance. Only "ip" is required.
 * getConfigurations builds one configuration per matching discovery result and stores the address
 * under "ip", so each configuration already holds the parameter the other two methods need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.ReadyNASHealthAgent
{
    [Agent("ReadyNASHealthAgent", "B57D8F46-7B2F-4146-B797-9128502A45B4", 
        true, Author = "Jane Example", Version = "1.0", CreateDate = "01.05.2016", 
        Category = "Network")]
    public class ReadyNASHealthAgent : GenericAgent
    {
        /// <summary>
        /// Shared by execute and getRemoteData, so both calls go through the same helper instance
        /// for as long as the agent lives.
        /// </summary>
        private ReadyNASHealthFuncs funcs = new ReadyNASHealthFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReadyNASHealthAgent));

        /// <summary>
        /// fuehrt den Agenten aus und stellt fest, ob Festplatten einen Fehler haben
        /// oder die Speicherplatznutzung hoch ist
        /// </summary>
        public override Result execute()
        {
            Result returnValue = new Result("main", 100, Guid);
            string ip = string.Empty;
            // Defaults that apply when the matching parameter is empty: community "public" and
            // minPercent 10.
            string community = "public";
            int minPercent = 10;

            // Without "ip" the result is returned as Unknown before the try block runs, so it gets
            // no "summary" value.
            if (no_arguments())
            {
                returnValue.State = ResultState.Unknown;
                return returnValue;
            }

            ResultValue returnValue1;

            try
            {
                ip = Parameter["ip"];
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                if (!isParameterEmpty("minPercent"))
                {
                    // TryParse writes 0 to minPercent when parsing fails, so a value such as "abc"
                    // gives 0 rather than the default 10.
                    int.TryParse(Parameter["minPercent"], out minPercent);
                }

                // Passed through as an empty string when not set; how it is read is left to
                // getReadyNasData.
                string ignoreTemp = string.Empty;
                if (!isParameterEmpty("ignoreTemp"))
                {
                    ignoreTemp = Parameter["ignoreTemp"];
                }
                // The returned object replaces returnValue, and the summary below is added to that
                // returned object.
                returnValue = funcs.getReadyNasData(ip, community, minPercent, ignoreTemp, returnValue);
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the result is marked Error with an "unknownInitErr"
                // value and a fixed message. If the exception came before the assignment above,
                // this is still the original result object.
                log4.Error("ReadyNAS main", ex);
                returnValue.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                returnValue.Message = "Unknown error occured during the initialisation of our ReadyNAS check!";
                returnValue.State = ResultState.Error;
            }

            // The summary repeats the final overall state on both the success and error paths.
            returnValue1 = new ResultValue(returnValue.State);
            returnValue.addValue("summary", returnValue1);
            return returnValue;
        }

        /// <summary>
        /// verifiziert die Parameter
        /// </summary>
        /// <returns>false wenn alle Parameter gesetzt sind</returns>
        public bool no_arguments()
        {
            // Only "ip" is required; "community" and the other parameters fall back to defaults.
            if (isParameterEmpty("ip"))
            {
                return true;
            }
            return false;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData returnValue = new RemoteData();
            string ip = string.Empty;
            string community = "public";
            // A missing "ip" returns RemoteData with only an error set and no values.
            if (no_arguments())
            {
                returnValue.setError("Not all required parameters are filled!");
            }
            else
            {
                try
                {
                    ip = Parameter["ip"];
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                    // Each temperature entry is copied as a key/value pair; an empty dictionary
                    // becomes the "No temperature found!" error.
                    Dictionary<string, string> temps = funcs.getTemperature(ip, community);
                    if (temps.Count == 0)
                    {
                        returnValue.setError("No temperature found!");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> temp in temps)
                        {
                            returnValue.addValue(temp.Key, temp.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is only logged. The returned RemoteData has no error set here,
                    // and any values added before the failure stay in it.
                    log4.Error("ReadyNas getRemote", ex);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// sucht im Netzwerk nach installierbaren ReadyNAS Geräten
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> acList = new List<AgentConfiguration>();
            try
            {
                // Results are keyed by address. The match ignores case, so Data containing
                // "ReadyNas" or "READYNAS" both qualify.
                foreach (KeyValuePair<String, DiscoverInfo> kvp in SNMPDiscover.getDiscoverResults())
                {
                    if (kvp.Value.Data.ToLower().Contains("readynas"))
                    {
                        // Each match gets its own configuration, named with its address. Only "ip"
                        // is stored, so community falls back to "public" when the agent runs.
                        AgentConfiguration ac = new AgentConfiguration(this.AgentType, "ReadyNAS Health (" + kvp.Key + ")", 30);
                        ac.addSetting("ip", kvp.Key);
                        acList.Add(ac);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, any configurations already collected are still returned.
                log4.Error("ReadyNAS isInstallable", ex);
            }
            return acList;
        }
    }
}
