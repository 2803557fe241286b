/*
 * Runs the VSS writer health check as an agent and reports each writer's state for remote queries,
 * with the checking and parsing done by the shared VSSAdminFuncs instance. Any failure that
 * escapes the helper becomes an error result rather than an exception.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.VSSAdminAgent
{
    [QuaneVex.DataTypes.Agents.Agent("VSSAdminAgent", "3AFE09BE-FC65-4426-A3A0-8F69ED2BAB41", true, Author = "Alex Sample", Version = "6.0.0.0", CreateDate = "16.06.2020", Category = "Network")]
    public class VSSAdminAgent : GenericAgent
    {
        private VSSAdminFuncs funcs = new VSSAdminFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VSSAdminAgent));

        /// <summary>
        /// Builds the result in place: the helper receives the starting result, sets its State only
        /// to Error, and returns it. Afterwards the final State is copied into a "summary" value,
        /// so a failed run still reports one.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Stays empty when the parameter is missing, and the helper parses that as its ignore
            // list.
            string ignoredIds = string.Empty;
            if (!isParameterEmpty("ignoredVSSListeners"))
            {
                ignoredIds = Parameter["ignoredVSSListeners"];
            }

            try
            {
                result = funcs.getVSSHealth(ignoredIds, result);
            }
            catch (Exception ex)
            {
                log4.Debug("VSS Admin - inititialisation failed", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error has occured during the initialisation of our VSS Admin check!";
            }

            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Lists every parsed writer's name with its state text. When no writer was parsed, or the
        /// helper threw, the returned data carries an error message instead.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            var remote = new RemoteData();

            try
            {
                Dictionary<string, string> writers = new Dictionary<string, string>();
                writers = funcs.getRemoteWriters();
                // The helper swallows its own exceptions and returns whatever it had collected, so
                // a failed listing usually arrives here as an empty dictionary.
                if (writers.Count == 0)
                {
                    remote.setError("No entries found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> entry in writers)
                    {
                        remote.addValue(entry.Key, entry.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SOphos XG Remote Data error", ex);
                remote.setError(ex.Message);
            }
            return remote;
        }
    }
}
