/*
 * Runs a RAID health check as an agent derived from GenericAgent. In execute, the check reads
 * optional parameters, keeps defaults for any that are missing or fail to parse, and hands them to
 * MegaRaidFuncs.getMegaRaidHealth, which returns the filled result. A summary value that carries
 * the final state is then appended. In getRemoteData, the adapters reported by funcs.getAdapters
 * are listed. In getConfigurations, one configuration is offered only when
 * DetectFunctions.isMegaRaidInstalled reports true. The single funcs instance is shared by all of
 * these calls.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Linq;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.DetectFunctions;


using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;

using log4net;
using log4net.Config;

using System.IO;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.MegaRaidCLICheckAgent
{
    [Agent("MegaRaidCLICheckAgent",
        "DE0EB305-C1E5-44e9-8683-7D750AA86CAC",
        true,
        Author = "Jane Doe",
        Version = "1.0.511.0",
        CreateDate = "17.06.2011",
        Category = "Operating System")]

    public class MegaRaidCLICheckAgent : GenericAgent
    {
        /// <summary>
        /// Built once per instance from the Program Files folder, and used by getUtilityPath as the
        /// first place to look.
        /// </summary>
        string UTILITYPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"@Mega");

        /// <summary>
        /// These argument strings are kept as constants and are not passed anywhere in the shown
        /// methods.
        /// </summary>
        private const string PD_ARGS = "-PDList -aAll ";
        private const string LD_ARGS = "-LDInfo -LALL -aAll ";
        private const string AD_ARGS = "-AdpAllInfo -aAll ";
        private const string BAT_ARGS = "AdpBbuCmd - aALL ";
        private String fullDebugInfo = String.Empty;

        private MegaRaidFuncs funcs = new MegaRaidFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MegaRaidCLICheckAgent));

        /// <summary>
        /// A private holder for an error flag, a message builder and measurement values in percent.
        /// </summary>
        private class ResultObject
        {
            public bool error = false;
            public StringBuilder message = new StringBuilder();
            public MeasurementValues mValues = new MeasurementValues(MeasurementUnit.Percent);

        }

        /// <summary>
        /// Diese Methode wird von QuaneVex aufgerufen, sobald der Check ausgeführt wird.
        /// Sie gibt das Ergebnis des Checks in Form eines Result-Objektes zurück
        /// </summary>
        public override Result execute()
        {
            // If initialisation fails, the catch block below still works on this starting result.
            Result result = new Result("main", 101, Guid);

            string utilityPath = string.Empty;
            bool ignoreMissingBattery = false;
            string selectedAdapter = string.Empty;
            int maxMediaErrors = 5;

            try
            {
                // bool.Parse throws on text other than true or false, and no inner try surrounds
                // it. A bad value therefore reaches the outer catch and marks the whole check as
                // failed.
                if (!isParameterEmpty("ignoreMissingBattery")) { ignoreMissingBattery = bool.Parse(Parameter["ignoreMissingBattery"]); }
                if (!isParameterEmpty("utilityPath")) { utilityPath = Parameter["utilityPath"]; }
                if (!isParameterEmpty("selectedAdp")) { selectedAdapter = Parameter["selectedAdp"]; }
                // maxMediaErrors, reportLevelEvents and maxHDDTemp each have their own empty
                // catch, so a bad value leaves the default (5, "Warning", -1) and the check still
                // runs.
                try
                {
                    if (!isParameterEmpty("maxMediaErrors")) { maxMediaErrors = int.Parse(Parameter["maxMediaErrors"]); }
                }
                catch { }

                string maxSeverity = "Warning";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents")) { maxSeverity = Parameter["reportLevelEvents"]; }
                }
                catch { }
                int maxHddTemp = -1;
                try
                {
                    if (!isParameterEmpty("maxHDDTemp")) { maxHddTemp = int.Parse(Parameter["maxHDDTemp"]); }
                }
                catch { }

                // The returned object replaces result, so the summary added below reflects the
                // state that getMegaRaidHealth chose.
                result = funcs.getMegaRaidHealth(utilityPath, ignoreMissingBattery, selectedAdapter, maxMediaErrors, maxSeverity, maxHddTemp, result);
            }
            catch(Exception e)
            {
                log4.Error(" MegaRaid execute", e);
                result.State = ResultState.Failed;
                result.Message = "No MegaRaid check could be made. Initialisation failed!";
                // The unknownInitErr value is added only on this failure path.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));  
            }

            // Added on both the success and the failure path, so every returned result carries a
            // summary with its final state.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }


        /// <summary>
        /// The outer if has no braces. Its body is the whole if/else-if/else chain, and the final
        /// else belongs to the outer test. If a file exists at UTILITYPATH, that path wins.
        /// Otherwise an empty path or a missing file fires ExecuteFailedEvent and returns an empty
        /// string, and an existing file returns the configured utilityPath parameter.
        /// </summary>
        private string getUtilityPath(string path)
        {
            //General folder giving more correct error messages when empty or wrong
            if (!File.Exists(UTILITYPATH))

                if (path == String.Empty)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Please specify the utilityPath for the LSI Mega CLI (MegaCli.exe or MegaCli64.exe) "));
                    return String.Empty;
                }
                else if (!File.Exists(path))
                {
                    //File does not exist
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Specified path is wrong. Could not locate Megacli.exe or MegaCli64.exe"));
                    return String.Empty;
                }
                else
                {
                    //File found at specific path
                    return Parameter["utilityPath"];
                }
            else
            {
                //File found at standard path
                return UTILITYPATH;
            }
        }

        #region configuration
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                string utilityPath = string.Empty;
                if (!isParameterEmpty("utilityPath")) { utilityPath = Parameter["utilityPath"]; }
                // Each adapter is passed on with its key and value unchanged. For example, two
                // entries from getAdapters become two values in data.
                Dictionary<string, string> adaps = funcs.getAdapters(utilityPath);
                // An empty dictionary is reported as an error rather than as an empty answer.
                if (adaps.Count == 0)
                {
                    data.setError("No adapters found! Please make sure you entered a valid cli path!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> value in adaps)
                    {
                        data.addValue(value.Key, value.Value);
                    }
                }
            }
            catch (Exception)
            {
                data.setError("Could not get adapters from cli!");
            }
            return data;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            // creates a list containing the default agent configuration and returns it
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {

                // The configuration is offered only when detection succeeds. If detection throws,
                // the error is logged and an empty list is returned.
                if (DetectFunctions.isMegaRaidInstalled())
                {
                    //agent is installable, create configuration
                    AgentConfiguration megaRaidConfiguration = new AgentConfiguration(AgentType, "MegaRaid CLI Check", 5);
                    configurations.Add(megaRaidConfiguration);
                }
            }
            catch (Exception e)
            {
                log4.Error("MegaRaidCLICheckAgent isInstallable" + e?.ToString());
            }
            return configurations;

        }
        #endregion configuration
    }
}
