/*
 * Checks the health of one wireless device over SNMP and lists its access points, using agent
 * parameters for the address, community string and thresholds. execute fills in defaults for any
 * empty optional parameter and passes everything to UnifyAirmaxFuncs.getUnifyAirmaxStatus, which
 * fills and returns the same Result. After that it adds a "summary" value copying the final state.
 * getRemoteData asks the same helper for the SSID-to-signal map and copies each pair into
 * RemoteData. Both methods stop before any SNMP work when "ip" is empty.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.UnifyAirmaxAgent
{
    [DataTypes.Agents.Agent("UnifyAirmaxAgent", "D4DDA54C-0DF2-4011-BB5F-83F39D6D022F", false,
                    Author = "Alex Sample",
                    Version = "1.0",
                    CreateDate = "15.09.2017",
                    Category = "Network"
        )]
    public class UnifyAirmaxAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UnifyAirmaxAgent));

        /// <summary>
        /// One helper instance is shared by both methods; it keeps no fields of its own, and each
        /// of its calls builds a fresh SNMP client.
        /// </summary>
        private UnifyAirmaxFuncs funcs = new UnifyAirmaxFuncs();

        public override Result execute()
        {
            DataTypes.Agents.Result result = new DataTypes.Agents.Result("main", 1, this.Guid);

            // With no "ip" the method returns at once with TIMEOUT state, so this path adds
            // neither a message nor the "summary" value.
            if (no_arguments())
            {
                result.State = DataTypes.Agents.ResultState.TIMEOUT;
                return result;
            }

            try
            {
                string ip = this.Parameter["ip"];

                string community = "public";
                if (!this.isParameterEmpty("community"))
                {
                    community = this.Parameter["community"];
                }

                // The defaults are 90 percent for both limits. A non-numeric value makes int.Parse
                // throw, which the catch below reports as an initialisation failure.
                int maxCPU = 90;
                int maxRAM = 90;
                if (!this.isParameterEmpty("maxCPU"))
                {
                    maxCPU = int.Parse(this.Parameter["maxCPU"]);
                }
                if (!this.isParameterEmpty("maxRAM"))
                {
                    maxRAM = int.Parse(this.Parameter["maxRAM"]);
                }

                // An empty string leaves the helper without an AP filter, so every WLAN row is
                // checked.
                string selectedAPs = string.Empty;
                if (!this.isParameterEmpty("selectedAPs"))
                {
                    selectedAPs = this.Parameter["selectedAPs"];
                }

                int minCCQ = 70;
                if (!this.isParameterEmpty("minCCQ"))
                {
                    minCCQ = int.Parse(this.Parameter["minCCQ"]);
                }

                // Rows whose signal is strictly below this dBm value fail, so -70 fails and -67
                // passes.
                int minSignal = -67;
                if (!this.isParameterEmpty("minSignalStrength"))
                {
                    minSignal = int.Parse(this.Parameter["minSignalStrength"]);
                }


                // The helper changes this same result object and returns it, so the state it sets
                // is the one summarised below.
                result = funcs.getUnifyAirmaxStatus(ip, community, maxCPU, maxRAM, minSignal, minCCQ, selectedAPs, result);
            }
            catch(Exception ex)
            {
                log4.Debug("UnifyAirmax, init", ex);
                result.State = ResultState.FAILURE;
                result.Message = "An unknown error occured during the initialisation of our Unify Airmax health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }

            // This runs after both the normal path and the catch path, so "summary" always
            // reflects the last state written.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("ip");

        }

        /// <summary>
        /// The information argument is not used.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                if (no_arguments())
                {
                    remoteData.setError("Not all required parameters are entered!");
                    return remoteData;
                }

                string ip = this.Parameter["ip"];

                string community = "public";
                if (!this.isParameterEmpty("community"))
                {
                    community = this.Parameter["community"];
                }

                // Keys are SSIDs and values are signal strengths as strings. The helper catches
                // its own errors and returns whatever it collected, so an SNMP failure usually
                // shows up here as an empty map.
                Dictionary<string, string> aps = funcs.getAccessPoints(ip, community);

                if (aps.Count == 0)
                {
                    remoteData.setError("No APs found!");
                    return remoteData;
                }

                foreach (KeyValuePair<string, string> pair in aps)
                {
                    remoteData.addValue(pair.Key, pair.Value);
                }

            }
            catch (Exception ex)
            {
                log4.Debug("UniFi Airmax, get Access Points", ex);
                remoteData.setError("Error: " + ex.Message);

            }
            return remoteData;
        }
    }
}
