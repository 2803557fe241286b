/*
 * Monitors Arcserve UDP data stores as a pluggable agent. execute reads five percentage limits and
 * two ignore lists from its parameters, then hands them with a fresh Result to
 * ArcServeUdpDSFuncs.getArcServeUPDDSStatus, which sets the states, values and message.
 * getConfigurations offers a configuration only when the product's install path is found in the
 * registry. getRemoteData returns every data store name with its deduplication flag. All three use
 * the single funcs instance, which keeps no fields of its own between calls.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ArcServeUDPDatastoreAgent
{
    [Agent("ArcServeUDPDatastoreAgent", "988F35C5-9490-4F6A-B3B4-5A969B3DBA22", true, Author = "Alex Example", Version = "1.0",CreateDate = "25.01.2017", Category = "Backup")]
    public class ArcServeUDPDatastoreAgent : GenericAgent
    {
        ArcServeUdpDSFuncs funcs = new ArcServeUdpDSFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeUDPDatastoreAgent));

        public override Result execute()
        {
            Result result = new Result("main", 101, this.Guid);
            try
            {
                // Every limit defaults to 90 percent, and a parameter overrides it. A limit of 0
                // or below later makes that check informational only: maxUsageRAM=0, for example,
                // still reports RAM usage but never fails on it.
                double maxUsageVol = 90;
                double maxUsageHash = 90;
                double maxUsageIndex = 90;
                double maxUsageData = 90;
                double maxUsageRAM = 90;
                string ignoreDedupliatedDS = String.Empty;
                string ignoredDatastores = String.Empty;

                if (!isParameterEmpty("maxUsageVol"))
                {
                    // If parsing a limit throws, control jumps to the outer catch, so the run
                    // reports unknownInitErr and no data store is checked.
                    maxUsageVol = DoubleParser.parseDouble(Parameter["maxUsageVol"]);
                }

                if (!isParameterEmpty("maxUsageHash"))
                {
                    maxUsageHash = DoubleParser.parseDouble(Parameter["maxUsageHash"]);
                }

                if (!isParameterEmpty("maxUsageIndex"))
                {
                    maxUsageIndex = DoubleParser.parseDouble(Parameter["maxUsageIndex"]);
                }

                if (!isParameterEmpty("maxUsageData"))
                {
                    maxUsageData = DoubleParser.parseDouble(Parameter["maxUsageData"]);
                }

                if (!isParameterEmpty("maxUsageRAM"))
                {
                    maxUsageRAM = DoubleParser.parseDouble(Parameter["maxUsageRAM"]);
                }

                // Each list parameter is read inside its own empty catch, so a failed lookup
                // leaves that list empty and the check still runs.
                try
                {
                    if (!isParameterEmpty("ignoreDeduplicatedDS"))
                    {
                        ignoreDedupliatedDS = Parameter["ignoreDeduplicatedDS"];
                    }
                }
                catch
                {
                }

                try
                {
                    if (!isParameterEmpty("ignoredDatastores"))
                    {
                        ignoredDatastores = Parameter["ignoredDatastores"];
                    }
                }
                catch (Exception)
                {
                }

                // The callee writes the states, values and message into the Result it is given and
                // returns it, replacing the local reference.
                result = funcs.getArcServeUPDDSStatus(maxUsageVol, maxUsageHash, maxUsageIndex, maxUsageData, maxUsageRAM, ignoredDatastores, ignoreDedupliatedDS, result);

            }
            catch (Exception e)
            {
                log4.Debug("ArcServeUDP Datastore Agent", e);
                result.Message = "An unknown error has occured during the initialisation of our ArcServe UDP DS check";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));

            }
            // The summary value is added on every path, including after an initialisation error,
            // so it carries the final state.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("json: " + result);
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                if (funcs.isInstalled())
                {
                    // Offered only when a non-empty install path is found in the registry; a path
                    // pointing to a missing folder still counts as installed here.
                    AgentConfiguration config = new AgentConfiguration(AgentType, "ArcServe UDP DS Status", 60);
                    configurations.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("ArcServeUDP isInstallable", e);
            }
            return configurations;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();
            try
            {
                Dictionary<string, bool> ds = new Dictionary<string, bool>();
                ds = funcs.getDataStores();
                // An empty dictionary comes both from a missing datastore utility and from a
                // listing with no stores, and both are reported with this same error.
                if (ds.Count == 0)
                {
                    rd.setError("No datastores found!");
                    return rd;
                }
                foreach (var item in ds)
                {
                    // Each entry maps the store name to "True" or "False", as bool.ToString()
                    // gives the deduplication flag.
                    rd.addValue(item.Key, item.Value.ToString());
                }
            }
            catch (Exception e)
            {
                // A repeated store name makes Dictionary.Add throw inside getDataStores, and that
                // ends here as the generic failure.
                log4.Error("ArcServeUDPDatastoe, remoteData", e);
                rd.setError("Failure while receving the Arcserve UDP Datastore data");
            }
            return rd;
        }
    }
}
