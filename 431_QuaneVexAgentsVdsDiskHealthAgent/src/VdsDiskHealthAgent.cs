/*
 * Agent entry points for the volume health check: execute turns string parameters into typed
 * settings and hands them, with the agent's Interval, to DriveHealthFunctions.getDiskHealthResult.
 * getRemoteData serves drive or partition lists for selection, and getConfigurations proposes one
 * configuration per lettered fixed volume. Parsing errors in single parameters are swallowed so
 * the defaults apply, while a failure of the check itself is logged and reported as unknownError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agent;

namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    //Attributes for Documentation


    [Agent("VdsDiskHealthAgent",
           "A20DD0F3-87C5-4e0e-93E9-2E02EA3CCD69", true,
           Author = "Alex Example",
           Version = "1.0.415.0",
           CreateDate = "23.11.2010",
           Category = "Operating System")]
    public class VdsDiskHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VdsDiskHealthAgent));

        /// <summary>
        /// Keeps no state between calls, so execute and getRemoteData share this one instance.
        /// </summary>
        private DriveHealthFunctions drvFunc = new DriveHealthFunctions();

        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);

            // A missing volume returns checkParameter right away, without a summary value.
            if (no_arguments())
            {
                res.State = ResultState.checkParameter;
                return res; //CHECK PARAMETER
            }


            try
            {

                // Obtain the detection parameters
                string volume = Parameter["volume"] as string;
                // -1 means the latency check stays off when the parameter is empty.
                double maxLatency = -1;

                try
                {
                    if (!isParameterEmpty("maxLatency"))
                    {
                        string latency = Parameter["maxLatency"];

                        // Fix comma/point issue
                        if( latency.Contains(",") )
                            latency = latency.Replace(",", ".");

                        // e.g. "12,5" becomes "12.5" and parses as 12.5 under the invariant
                        // culture.
                        double.TryParse(latency, NumberStyles.Float, CultureInfo.InvariantCulture, out maxLatency);
                    }
                }
                catch (Exception) { }


                bool useLegacyMode = false;

                try
                {
                    if (!isParameterEmpty("useLegacyMode"))
                    {
                        bool.TryParse(Parameter["useLegacyMode"], out useLegacyMode);
                    }
                }
                catch (Exception) { }



                // Starts as true, so without this parameter no event log scan happens.
                bool disableEventCheck = true;

                try
                {
                    if (!isParameterEmpty("disableEventCheck"))
                    {
                        bool.TryParse(Parameter["disableEventCheck"], out disableEventCheck);
                    }
                }
                catch (Exception) { }

                // Empty means no partition excuses an offline disk.
                string ignoreOfflinePartition = string.Empty;
                if( !isParameterEmpty("ignoreOfflinePartition") )
                {
                    ignoreOfflinePartition = Parameter["ignoreOfflinePartition"];
                }


                // The returned result replaces res, which carries the values added by the check.
                res = drvFunc.getDiskHealthResult( volume, maxLatency, useLegacyMode, disableEventCheck, ignoreOfflinePartition, Interval, res );
            }
            catch (Exception e)
            {
                log4.Error("VdsDiskHealthAgent, main", e);
                res.State = ResultState.unknownError;
                res.Message = "Could not obtain drive health";
                res.addValue("unknownInitErr", new ResultValue(ResultState.unknownError));
            }

            // The summary value copies the final state and is added after both the success path
            // and the unknownError path.
            ResultValue id_val = new ResultValue(res.State);
            res.addValue("summary", id_val);

            return res;
        }

        /// <summary>
        /// function is used to get a list of the available disks/partitions so
        /// that the user may select the needed ones
        /// </summary>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {
                bool useLegacyMode = false;
                try
                {
                    if (!isParameterEmpty("useLegacyMode"))
                    {
                        bool.TryParse(Parameter["useLegacyMode"], out useLegacyMode);
                    }
                }
                catch (Exception) { }



                Dictionary<string, DriveObject> drives = new Dictionary<string, DriveObject>();
                Dictionary<string, string> parts = new Dictionary<string, string>();


                // "DISK" maps each volume key to its status, "PARTITION" maps "Disk n Partition m"
                // to text such as "C: (500 GB)", and any other request returns empty data with no
                // error.
                switch (information)
                {
                    case "DISK":
                        drives = drvFunc.getDrives(useLegacyMode);
                        // An empty list is reported as an error rather than as an empty selection.
                        if (drives.Count == 0)
                        {
                            data.setError("Failed to receive drive list");
                            break;
                        }


                        // Fill result object
                        foreach (KeyValuePair<string, DriveObject> drive in drives)
                        {
                            data.addValue(drive.Key, drive.Value.Status);
                        }
                        break;
                    case "PARTITION":
                        parts = drvFunc.getAllPartitions();
                        if (parts.Count == 0)
                        {
                            data.setError("Failed to receive partition list");
                            break;
                        }


                        // Fill result object
                        foreach (KeyValuePair<string, string> part in parts)
                        {
                            data.addValue(part.Key, part.Value);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("DriveHealthAgent, getRemoteData", e);
                data.setError("Failed to receive drive list");
            }


            return data;
        }




        /// <summary>
        /// True when the volume parameter is empty, the one setting execute cannot do without.
        /// </summary>
        public bool no_arguments()
        {
            if( isParameterEmpty("volume") )
                return true;
            else
                return false;
        }



        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Configurations are proposed only on a server OS and a non-virtual machine;
                // otherwise the list stays empty.
                if( OSTools.isServer() )
                {
                    if( !DetectFunctions.isVirtual() )
                    {
                        DriveHealthFunctions dhf = new DriveHealthFunctions();
                        configs = dhf.getConfigs();
                    }
                }
            }
            catch (Exception e)
            {
                // If getConfigs throws, the exception is logged and configs keeps its empty list.
                log4.Error("VDS Health, isInstallable", e);
            }

            return configs;
        }
    }
}
