/*
 * Exposes the Iperius Backup check to the agent host through three overrides. execute reads the
 * job filter, mode, age limit and warning flag from Parameter and hands them, with a new Result,
 * to IperiusBackupFuncs. getRemoteData lists the jobs it finds for the configuration UI.
 * getConfigurations offers one check, and only when the product's registry install path is found.
 * The single IperiusBackupFuncs instance serves all three calls.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using Result = QuaneVex.DataTypes.Agents.Result;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.Windows;
using Microsoft.Win32;
using System.Diagnostics;

namespace QuaneVex.Agents.IperiusBackupAgent
{
    /// <summary>
    /// Job outcome as parsed by Job. Unknown covers malformed lines and unrecognised codes, and the
    /// check scores it like Error, since only OK passes and only Warning can be downgraded.
    /// </summary>
    public enum Status
    {
        OK = 0,
        Warning = 1,
        Error = 2,
        Unknown = 100
    }

    //
    // Summary: 
    //     Main class of the plugin
    public class IperiusBackupAgent : GenericAgent
    {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(IperiusBackupAgent));

        private IperiusBackupFuncs funcs = new IperiusBackupFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                //parameters 
                string jobSelectionRaw = string.Empty; 
                string jobMode = string.Empty;
                // Default age limit when the parameter is absent. A value of -1 turns off the
                // last-backup date check in getIperiusBackupStatus.
                double maxDaysWithoutABackup = 8;
                bool ignoreWarnings = false; 

                //get parameters
                if (!isParameterEmpty("selectedJobs"))
                {
                    jobSelectionRaw = Parameter["selectedJobs"];
                }

                if (!isParameterEmpty("jobMode"))
                {
                    jobMode = Parameter["jobMode"];
                }

                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                }

                if (!isParameterEmpty("ignoreWarnings"))
                {
                    // bool.Parse accepts only true or false, in any case. Any other text throws
                    // into the catch below, which marks the whole result Unknown.
                    ignoreWarnings = bool.Parse(Parameter["ignoreWarnings"]);
                }

                result = funcs.getIperiusBackupStatus(jobSelectionRaw, jobMode, maxDaysWithoutABackup, ignoreWarnings, result);
            }
            catch (Exception e)
            {
                result.State = ResultState.Unknown;
                log4.Error("Iperius Backup exec failure", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
                result.Message = "--An unknown error occured during the initialisation of our Iperius Backup check";
            }
            // Added after the try/catch, so the summary reflects the final state whether the check
            // ran or initialisation failed.
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("JSON: " + result.ToString());

            return result;
        }

        //
        // Summary: 
        //     This method gets some remote data for the configuration UI of the plug-in.
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {

                Dictionary<string, string> remoteData = funcs.getRemoteData();

                // An empty dictionary means the status log gave no readable job lines. An
                // exception instead is only logged, and data comes back with neither values nor an
                // error set.
                if (remoteData.Count == 0)
                {
                    data.setError("No jobs found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> item in remoteData)
                    {
                        data.addValue(item.Key, item.Value);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("IperiusBackup,getRemoteData failed", e);
            }
            return data;
        }


        //
        // Summary: 
        //     This method returns a list of all configurations that are needed to monitor the workload.
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                // Without the registry install path the list comes back empty, so no check is
                // offered.
                if (funcs.isInstalled())
                {
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "Iperius Backup Status", 60);
                    list.Add(configuration);
                }
            }
            catch (Exception e)
            {
                log4.Debug("IperiusBackup, get config failed", e);
            }
            return list;
        }

    }

}
