/*
 * Runs a registry watch check as an agent. It reads the path, registrySection and recursive
 * parameters, applies defaults, and hands the work to RegistryWatchFuncs together with a SensorDB
 * bound to this agent. execute returns a Result that compares the key with its stored baseline.
 * getRemoteData stores a fresh snapshot of the same key as JSON under "registryList", the name
 * getRegistry loads its baseline from.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.RegistryWatchAgent
{
    [Agent("RegistryWatchAgent", "749E07C4-1C8A-4CAC-8376-3CACECB2CA76", true,
               Author = "Alex Sample",
               Version = "1.0",
               CreateDate = "05.12.2024",
               Category = "System")]
    public class RegistryWatchAgent : GenericAgent
    {

        static readonly ILog log4 = LogManager.GetLogger(typeof(RegistryWatchAgent));

        /// <summary>
        /// Recreated on every execute and getRemoteData call from the class name and the agent
        /// Guid.
        /// </summary>
        private SensorDB db;

        RegistryWatchFuncs funcs = new RegistryWatchFuncs();

        public RegistryWatchAgent() : base() { }

        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);

            // Only path is required. Without it the agent reports NOT_CONFIGURED before any
            // storage is touched.
            if (no_arguments())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.NOT_CONFIGURED;
                return result;
            }

            db = new SensorDB(this.GetType().Name, base.Guid);

            try
            {
                string path = Parameter["path"];
                // Defaults to the local machine hive. Values must match the lower-case names that
                // RegistryWatchFuncs switches on.
                string registrySection = "localmachine";

                if (!isParameterEmpty("registrySection"))
                {
                    registrySection = Parameter["registrySection"];
                }

                bool recursive = true;

                if (!isParameterEmpty("recursive"))
                {
                    // TryParse sets recursive to false when the text is not a valid boolean, so a
                    // value like "yes" turns recursion off instead of keeping the default of true.
                    bool.TryParse(Parameter["recursive"], out recursive);
                }

                result = funcs.getRegistry(path, recursive, db, registrySection, result);
            }
            catch (Exception ex)
            {
                log4.Error("Ping Agent, main", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
                result.Message = "Initialization of ping check has failed!";
            }

            // Added after the catch, so the summary carries the final state, including ERROR from
            // a failed check.
            ResultValue resultSummary = new ResultValue(result.State);
            result.addValue("summary", resultSummary);

            log4.Debug("summary " + result);
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData ret = new RemoteData();

            db = new SensorDB(this.GetType().Name, base.Guid);


            try
            {
                string path = Parameter["path"];

                bool recursive = true;

                if (!isParameterEmpty("recursive"))
                {
                    bool.TryParse(Parameter["recursive"], out recursive);
                }

                string registrySection = "localmachine";

                if (!isParameterEmpty("registrySection"))
                {
                    registrySection = Parameter["registrySection"];
                }

                // Unlike execute, an unknown registrySection is read from the local machine hive
                // here.
                var records = JsonConvert.SerializeObject(funcs.getRegistryData(path, recursive, registrySection), Newtonsoft.Json.Formatting.Indented);
                db.saveInDB("registryList", records);
            }
            catch (Exception ex)
            {
                log4.Debug("RemoteData, error", ex);
                // On failure nothing is stored and the returned RemoteData carries the error. On
                // success it is returned empty.
                ret.setError("Could not read remote Data");
            }
            return ret;
        }

        public bool no_arguments()
        {
            if (isParameterEmpty("path")) return true;
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
