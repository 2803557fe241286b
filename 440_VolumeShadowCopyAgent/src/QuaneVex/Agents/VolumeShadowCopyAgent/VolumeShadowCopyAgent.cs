/*
 * Runs the Volume Shadow Copy check for the agent framework. execute turns the ignoredVolumes and
 * minBackupDays parameters into arguments for VolumeShadowCopyAgentFuncs.getVSSHealth.
 * getConfigurations offers the check only where shadow copies exist, and getRemoteData publishes
 * drive letters with their device IDs. Each method catches exceptions from these helper calls and
 * reports them through its return value.
 */
using log4net;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.VolumeShadowCopyAgent
{
    [Agent("VolumeShadowCopyAgent", "C3A1066F-BF73-463F-90AF-CCC6C9E80B4E", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "16.06.2020", Category = "Network")]
    public class VolumeShadowCopyAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VolumeShadowCopyAgent));

        private VolumeShadowCopyAgentFuncs funcs = new VolumeShadowCopyAgentFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Raw list text; getVSSHealth parses it and skips volumes whose drive letter appears
            // in it.
            string ignored_volumes = String.Empty;
            if (!this.isParameterEmpty("ignoredVolumes"))
            {
                ignored_volumes = this.Parameter["ignoredVolumes"];
            }

            // Defaults to 3 days; a non-numeric minBackupDays is caught below as an init error.
            int minDays = 3;

            try
            {
                // A negative value is accepted, and it makes every shadow count as too old because
                // the age threshold then lies in the future.
                if (!this.isParameterEmpty("minBackupDays"))
                {
                    minDays = int.Parse(this.Parameter["minBackupDays"]);
                }
                result = funcs.getVSSHealth(ignored_volumes, minDays, result);
            }
            catch (Exception ex)
            {
                log4.Debug("Volume Shadow Copy - inititialisation failed", ex);
                // Also reached when getVSSHealth's list parse throws, since that parse runs
                // outside its own try. This message replaces any message already on result.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Volume Shadow Copy check!";
            }

            // Added on every path, so consumers get one value carrying the final state.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();

            try
            {
                // Offered with value 30 only when at least one shadow copy exists. A failed WMI
                // query is logged and leaves the list empty.
                if (funcs.checkShadowCopyExist())
                {
                    AgentConfiguration vss = new AgentConfiguration(this.AgentType, "Volume Shadow Copy", 30);
                    ret.Add(vss);
                }
            }
            catch (Exception e)
            {
                log4.Error("Qnap QES configuration", e);
            }

            return ret;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remotedata = new RemoteData();
            try
            {
                Dictionary<string, string> writerList = new Dictionary<string, string>();
                writerList = funcs.getRemoteWriters();

                // An empty map is reported as an error, including one left empty because
                // getRemoteWriters swallowed a WMI failure.
                if (writerList.Count == 0)
                {
                    remotedata.setError("No entries found!");
                }
                else
                {
                    foreach (var writer in writerList)
                    {
                        remotedata.addValue(writer.Key, writer.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("volume Shadow copy Agent Remote Data error", ex);
                remotedata.setError(ex.Message);
            }
            return remotedata;
        }
    }
}
