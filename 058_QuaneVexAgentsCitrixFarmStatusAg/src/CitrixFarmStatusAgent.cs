/*
 * Runs a Citrix farm load check as a QuaneVex agent and supplies the list of farms for remote
 * selection. execute reads the maxUsage and ignoredFarms parameters and passes them, with a new
 * Result, to the shared CitrixFarmStatusFuncs instance. It then adds a summary value that mirrors
 * the final state. getRemoteData copies the farm names and loads found by that same helper into a
 * RemoteData, or reports an error when none come back.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using System;
using System.Collections.Generic;
using log4net;
using System.Diagnostics;
using System.IO.Compression;

namespace QuaneVex.Agents.CitrixFarmStatusAgent
{
    [Agent("CitrixFarmStatusAgent", "D743395F-0418-4BAB-93BC-6B00FE4F55F8", false,
           Author = "John Example", Version = "1.0", CreateDate = "09.10.2013",
           Category = "Hardware")]
    public class CitrixFarmStatusAgent : GenericAgent
    {
        #region multiencoding
        private const string SPLIT_STRING = "|,|";
        #endregion

        private static readonly ILog log4 = LogManager.GetLogger(typeof(CitrixFarmStatusAgent));

        CitrixFarmStatusFuncs funcs = new CitrixFarmStatusFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            MeasurementValues mv = new MeasurementValues(MeasurementUnit.Number);

            try
            {
                // Default threshold of 500, also kept for a non-numeric maxUsage.
                int maxUsage = 500;

                if (!isParameterEmpty("maxUsage"))
                {
                    // TryParse sets maxUsage to 0 when it fails, so the default is restored here;
                    // "abc" ends as 500, while "800" gives 800.
                    if (!Int32.TryParse(Parameter["maxUsage"], out maxUsage))
                    {
                        maxUsage = 500;
                    }
                }

                string ignoredFarms = string.Empty;

                if (!isParameterEmpty("ignoredFarms"))
                {
                    ignoredFarms = Parameter["ignoredFarms"];
                }

                // The helper fills and returns the same Result and writes its own Message, so only
                // failures before this call, such as reading parameters, reach the catch below.
                result = funcs.getCitrixFarmStatusV2(maxUsage, ignoredFarms, result);
            }
            catch (Exception e)
            {
                log4.Error("CitrixFarmAgent execute, init", e);
                result.Message = "An unknown error has occured during the initialisation of our Citrix Farm check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // This runs after the try/catch, so the summary carries whichever state was reached,
            // including Error from the init failure.
            ResultValue sumOKVal = new ResultValue(result.State);
            result.addValue("summary", sumOKVal);

            return result;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();

            try
            {
                Dictionary<string, string> d = funcs.getFarms();

                // getFarms logs its own failures and returns whatever it gathered, so an empty
                // dictionary here also covers a qfarm that could not run.
                if (d.Count != 0)
                {
                    foreach (var item in d)
                    {
                        rd.addValue(item.Key, item.Value);
                    }
                }
                else
                {
                    rd.setError("No farms found");
                }
            }
            catch (Exception)
            {
                log4.Debug("No farms found");
                rd.setError("No farms found");
            }

            return rd;
        }
    }
}
