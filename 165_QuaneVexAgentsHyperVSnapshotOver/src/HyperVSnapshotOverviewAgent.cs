/*
 * Runs a Hyper-V snapshot check as an agent. execute reads the snapshotMinutes, ignoreVMs and
 * ignoreTypes parameters and passes them, with the container link and Guid, to the shared
 * HyperVSnapshotFuncs instance. It then appends a summary value that carries the final state, on
 * success and on error alike. getRemoteData asks the same helper for a dictionary of VMs and
 * copies each pair into the reply. It reports a failure as an error message on the reply rather
 * than throwing.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;


namespace QuaneVex.Agents.HyperVSnapshotOverviewAgent
{
    [Agent("HyperVSnapshotOverviewAgent", "C6E117DA-F635-495E-ABB5-9445E9D2C4DF", true, Author = "Jane Doe, John Roe",
          Version = "1.0", CreateDate = "19.02.2016", Category = "Operating System")]
    public class HyperVSnapshotOverviewAgent : GenericAgent
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVSnapshotOverviewAgent));

        public HyperVSnapshotFuncs funcs = new HyperVSnapshotFuncs();
        #region Funktionen
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);


            string ignoreTypesBuffer = "Planned|,|Missing";
            try
            {
                int minutesMayExist = 0;
                string ignoreVMBuffer = string.Empty;
                if (!isParameterEmpty("snapshotMinutes"))
                {
                    // If the value does not parse, TryParse writes 0, so minutesMayExist stays 0.
                    int.TryParse(Parameter["snapshotMinutes"], out minutesMayExist);
                }
                if (!isParameterEmpty("ignoreVMs"))
                {
                    ignoreVMBuffer = Parameter["ignoreVMs"];

                }
                // Any failure while reading ignoreTypes is swallowed, so the default ignore list
                // stays in force.
                try
                {
                    if (!isParameterEmpty("ignoreTypes"))
                    {
                        ignoreTypesBuffer = Parameter["ignoreTypes"];
                    }
                }
                catch { }

                result = funcs.getHyperVSnapshots(minutesMayExist, ignoreVMBuffer, ignoreTypesBuffer, ContainerLink, Guid, result);
            }
            catch (Exception ex)
            {
                log4.Error("HyperV Snapshot execute", ex);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initalisation of our Hyper-V Snapshot Overview check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // This runs after the try/catch, so the summary carries either the state set by the
            // helper or Error.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rapiResult = new RemoteData();
            try
            {
                Dictionary<string, string> vms = funcs.getHyperVVms(ContainerLink, Guid);
                foreach (KeyValuePair<string, string> vm in vms)
                {
                    rapiResult.addValue(vm.Key, vm.Value);
                }
            }
            catch (Exception ex)
            {
                log4.Error("HyperV Snapshot getRemoteData", ex);
                // Only the message text is passed on, and entries added before the exception stay
                // in rapiResult.
                rapiResult.setError(ex.Message.ToString());
            }

            return rapiResult;
        }
        #endregion
    }
}
