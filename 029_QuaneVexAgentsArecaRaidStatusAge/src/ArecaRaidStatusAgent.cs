/*
 * Runs the Areca command-line utility health check and returns its Result. The utility path comes
 * from the "utilityPath" parameter when that names an existing file, and from the default under
 * Program Files otherwise. The Result is filled by ArecaRaidStatusFunc.checkArecaHealth, and a
 * summary value mirroring the final state is then added. Any exception escaping the check,
 * including the rethrow from its analysis stage, makes the result Critical with a generic message
 * and an unknownInitErr value.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.ArecaRaidStatusAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ArecaRaidStatusAgent", "37EA8B0A-A79A-471f-A91C-42997BD61F1D",true, Author = "Alex Example", Version = "1.0", CreateDate = "31.07.2013", Category = "Network")]
    public class ArecaRaidStatusAgent : QuaneVex.Agent.Generics.GenericAgent
    { 
        /// <summary>
        /// Default utility location, used when no usable utilityPath parameter is given.
        /// </summary>
        private string UTILITYPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Areca Technology Corp\cli\cli.exe");
        /// <summary>
        /// A single helper instance, created with the agent and used by every execute call.
        /// </summary>
        private ArecaRaidStatusFunc funcs = new ArecaRaidStatusFunc();
        private const string RAID_MSG = "Set-Nr: {0} Name: {1} Disks: {2} TotalCapacity: {3} FreeCapacity: {4} State: {5}";

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new Result("main", 100, Guid);
            string path = UTILITYPATH;

            try
            {
                if (!isParameterEmpty("utilityPath"))
                {
                    path = Parameter["utilityPath"];
                    // A parameter naming a missing file is not treated as an error: it is logged
                    // and the default path is used instead.
                    if (!File.Exists(path))
                    {
                        log4.Debug("Path " + path + " not found. ");
                        path = UTILITYPATH;
                        log4.Debug("Using " + path + " instead");
                    }
                    else
                    {
                        log4.Debug("Path " + path + " found. ");
                    }
                }

                // checkArecaHealth fills in the result and returns it, and it throws when building
                // the result values fails.
                result = funcs.checkArecaHealth(path, result);
            }
            catch (Exception ex)
            {
                log4.Error("Areca Health execute", ex);
                result.State = ResultState.Critical;
                result.Message =
                    "Unknown error occured, please contact support under support@monitoring.example and provide us with the agent log files";
                result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
            }

            // The summary carries whatever state the result ended with. It is added after the
            // try/catch, so it is present on both the normal and the failure path.
            QuaneVex.DataTypes.Agents.ResultValue summary = new QuaneVex.DataTypes.Agents.ResultValue(result.State);
            result.addValue("summary", summary);

            log4.Debug("Result JSON: " + result);

            return result;
        }

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ArecaRaidStatusAgent));
    }
}
