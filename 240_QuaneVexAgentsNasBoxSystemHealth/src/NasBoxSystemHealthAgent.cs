/*
 * Checks the health of a NAS box through a NasBoxSystemFuncs helper, reading ip and password from
 * the agent's parameters. execute builds a Result, passes it to the helper along with optional
 * maxcpu and negativeEvents settings, and then appends a summary value that mirrors the result's
 * final state. getRemoteData lists the latest log entries, and getConfigurations proposes one
 * configuration for each SNMP-discovered device whose data contains RACKNAS. Each entry point logs
 * its exceptions through one static logger and turns them into error output instead of throwing.
 */
#region

using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;

#endregion

namespace QuaneVex.Agents.NasBoxSystemHealthAgent
{
    [Agent("NasBoxSystemHealthAgent", "3CE03F3D-2B2B-42f0-95BC-5EB11628E46A", true,
        Author = "Alex Example", Version = "1.0.0.367", CreateDate = "12.07.2012", Category = "Network")]
    public class NasBoxSystemHealthAgent : GenericAgent
    {
        /// <summary>
        /// A single helper instance is created with the agent and serves every call on it.
        /// </summary>
        private readonly NasBoxSystemFuncs funcs = new NasBoxSystemFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override Result execute()
        {
            var r = new Result("main", 100, Guid);
            // A missing ip or password returns an Error result at once, without the summary value
            // added below.
            if (no_arguments())
            {
                r.State = ResultState.Error;
                return r;
            }

            try
            {
                var ip = Parameter["ip"];
                var pass = Parameter["password"];
                var maxcpu = 10;
                // TryParse writes its out argument even when parsing fails, so an unparsable
                // maxcpu yields 0 rather than the default 10.
                if (!isParameterEmpty("maxcpu")) int.TryParse(Parameter["maxcpu"], out maxcpu);
                var negativeEvents = string.Empty;
                if (!isParameterEmpty("negativeEvents")) negativeEvents = Parameter["negativeEvents"];
                // The helper receives r and returns the result to use; if it throws, r remains the
                // object created above.
                r = funcs.getSystemHealthInformationV2(ip, pass, maxcpu, negativeEvents, r);
            }
            catch (Exception ex)
            {
                log4.Error("Nasbox Agent execute", ex);
                var rvError = new ResultValue(ResultState.Unknown);
                r.addValue("unknownInitError", rvError);
                r.Message = "Unknown error occured during the initialisation of our Nasbox check";
            }

            // Reached on both the success and the exception path, so the summary carries whatever
            // state r holds here.
            var rvx = new ResultValue(r.State);
            r.addValue("summary", rvx);
            return r;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("password") || isParameterEmpty("ip");
        }

        public override RemoteData getRemoteData(string information)
        {
            var rd = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    rd.setError("Please fill out ip and password first!");
                    return rd;
                }

                var ip = Parameter["ip"];
                var pass = Parameter["password"];
                var entries = funcs.getLatestLogEntries(ip, pass);
                // An empty list becomes an error message rather than an empty RemoteData.
                if (entries.Count == 0)
                    rd.setError("No log entries found!");
                else
                    foreach (var element in entries)
                        rd.addValue(element.Title, element.Status.ToString());
            }
            catch (Exception ex)
            {
                log4.Error("Nasbox getRemoteData error", ex);
                rd.setError("Could not read log entries!");
            }

            return rd;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            var configs = new List<AgentConfiguration>();
            try
            {
                var discoverInfo = SNMPDiscover.getDiscoverResults();
                foreach (var nasBox in discoverInfo)
                {
                    // Contains is ordinal and case-sensitive, so only data holding the exact
                    // upper-case marker qualifies.
                    if (!nasBox.Value
                        .Data
                        .Contains("RACKNAS")) continue;

                    var config = new AgentConfiguration(AgentType,
                        $"Terra Nas System ({nasBox.Key})", 30);
                    // The discovery key becomes the ip setting, which no_arguments later requires
                    // together with a password.
                    config.addSetting("ip", nasBox.Key);
                    configs.Add(config);
                }
            }
            catch (Exception ex)
            {
                // A failure mid-loop still returns the configurations collected before it.
                log4.Error("Nasbox System isInstallable", ex);
            }

            return configs;
        }
    }
}
