/*
 * Runs a storage health check as an agent and answers lookups for its configuration lists. Both
 * execute and getRemoteData first call no_arguments to confirm the five required connection
 * parameters are present. execute then reads optional thresholds and filters, using defaults for
 * any left empty, and passes everything with its Result to the shared DatacoreFuncs instance,
 * which decides the health state. getRemoteData uses the same connection values to return
 * monitors, virtual disks or ports as key/value pairs. In both methods an exception is caught and
 * becomes an Unknown state or an error, never a thrown error.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.DatacoreHealthAgent
{
    [Agent("DatacoreHealthAgent", "A97CE3DA-27F0-4B80-8502-613F2AC9C8EE", true, Author = "Jane Doe", Version = "6.0.0.0", CreateDate = "07.01.2019", Category = "Network")]
    public class DatacoreHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DatacoreHealthAgent));

        /// <summary>
        /// One instance serves both execute and getRemoteData, so every health check and every list
        /// lookup goes through it.
        /// </summary>
        DatacoreFuncs funcs = new DatacoreFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);

            // The run stops here before any remote call. Because this return comes before the
            // summary step, a NotConfigured result carries no "summary" value.
            if (no_arguments())
            {
                result.State = ResultState.NotConfigured;
                return result;
            }

            try
            {
                string host = Parameter["host"];          //some host needs to be set
                string username = Parameter["username"];
                string password = Parameter["password"];
                // bool.Parse accepts only true or false, in any letter case. Text such as "yes"
                // throws, which sends control to the catch below and gives an Unknown result.
                bool useHTTPs = bool.Parse(Parameter["useHTTPs"]);
                string restHost = Parameter["restHost"];  //some host needs to be set

                //optional stuff
                double maxUsage = 90;
                // If maxUsage is left empty, the default of 90 stands.
                if (!isParameterEmpty("maxUsage"))
                {
                    maxUsage = DoubleParser.parseDouble(Parameter["maxUsage"]);
                }
                string ignoredPorts = string.Empty;
                if (!isParameterEmpty("ignoredPorts"))
                {
                    ignoredPorts = Parameter["ignoredPorts"];
                }
                string reportLevel = "warning";
                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }
                string ignoredMonitors = string.Empty;
                if (!isParameterEmpty("ignoredMonitors"))
                {
                    ignoredMonitors = Parameter["ignoredMonitors"];
                }
                string ignoredVDisks = string.Empty;
                if (!isParameterEmpty("ignoredVDisks"))
                {
                    ignoredVDisks = Parameter["ignoredVDisks"];
                }
                bool ignoreRedundancy = false;
                if (!isParameterEmpty("ignoreRedundancy"))
                {
                    // Unlike useHTTPs, a value TryParse can't read sets the flag to false, so for
                    // example "yes" just leaves the option off instead of failing the run.
                    bool.TryParse(Parameter["ignoreRedundancy"], out ignoreRedundancy);
                }
                bool ignoreOptimizations = false;
                if (!isParameterEmpty("ignoreOptimizations"))
                {
                    bool.TryParse(Parameter["ignoreOptimizations"], out ignoreOptimizations);
                }

                // The health check receives the result and returns the one to keep. Reassigning it
                // means the summary below shows whatever state the check set.
                result = funcs.getDatacoreHealth(host, username, password, useHTTPs, restHost, maxUsage, ignoredPorts, ignoredMonitors, ignoredVDisks, ignoreRedundancy, reportLevel, ignoreOptimizations, result);
            }
            catch (Exception ex)
            {
                log4.Debug("Datacore Health - inititialisation failed", ex);
                // The marker value, the Unknown state and the message replace whatever the result
                // held. The exception itself reaches only the debug log.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
                result.State = ResultState.Unknown;
                result.Message = "--Error: An unknown error has occured during the initialisation of our DataCore Health check!";
            }

            // The summary mirrors the final state on both paths, whether it was set by the health
            // check or by the catch.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("DatacoreRaw: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Returns true when any one of host, username, password, restHost or useHTTPs is empty.
        /// Both entry points treat that as "not configured".
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("host") ||
                   isParameterEmpty("username") ||
                   isParameterEmpty("password") ||
                   isParameterEmpty("restHost") ||
                   isParameterEmpty("useHTTPs");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    result.setError("Not all required parameters are set!");
                    return result;
                }

                //required stuff
                string host = Parameter["host"];          //some host needs to be set
                string username = Parameter["username"];
                string password = Parameter["password"];
                string restHost = Parameter["restHost"];  //some host needs to be set
                bool useHTTPs = bool.Parse(Parameter["useHTTPs"]);

                // Only "monitors" and "vDisks" are matched. Any other value, including an
                // unrecognised one, returns the port list.
                switch (information)
                {
                    case "monitors":
                        Dictionary<string, string> monitors = funcs.getMonitors(host, username, password, useHTTPs, restHost);
                        // An empty list is reported as an error rather than as empty data.
                        if (monitors.Count == 0)
                        {
                            result.setError("No monitors found!");
                            return result;
                        }
                        foreach (KeyValuePair<string, string> entry in monitors)
                        {
                            result.addValue(entry.Key, entry.Value);
                        }
                        break;
                    case "vDisks":
                        Dictionary<string, string> vDisks = funcs.getVDisks(host, username, password, useHTTPs, restHost);
                        if (vDisks.Count == 0)
                        {
                            result.setError("No virtual disks found!");
                            return result;
                        }
                        foreach (KeyValuePair<string, string> entry in vDisks)
                        {
                            result.addValue(entry.Key, entry.Value);
                        }
                        break;
                    default:
                        Dictionary<string, string> ports = funcs.getPorts(host, username, password, useHTTPs, restHost);
                        if (ports.Count == 0)
                        {
                            result.setError("No ports found!");
                            return result;
                        }
                        foreach (KeyValuePair<string, string> entry in ports)
                        {
                            result.addValue(entry.Key, entry.Value);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("RemoteData, error", ex);
                // Every failure, including a bad useHTTPs value, gives the same generic error,
                // with details only in the debug log.
                result.setError("Remote data not available");
            }
            return result;
        }
    }
}
