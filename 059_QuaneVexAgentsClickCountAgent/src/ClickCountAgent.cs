/*
 * Checks click counts on a network device for the agent host. execute reads the device address and
 * the optional report, offline-timer, variant and community parameters, and passes them with a
 * per-agent sensor store to ClickCountFuncs. When the returned result carries a report mail entry,
 * it raises a forced-failure event with that entry's header and the result message. A summary
 * value mirroring the final state is added before returning. getConfigurations proposes one
 * configuration for each SNMP-discovered printer.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.Threading;

namespace QuaneVex.Agents.ClickCountAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ClickCountAgent", "9E118CFE-7B8B-48ba-BD66-08D1FCA12682", true, Author = "John Sample", Version = "1.0.511.0", CreateDate = "23.03.2010", Category = "Network")]
    public class ClickCountAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ClickCountAgent));

        /// <summary>
        /// One helper instance per agent, reused on every execute call.
        /// </summary>
        private ClickCountFuncs funcs = new ClickCountFuncs();

        #region Agent
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // Without an ip parameter the result returns as not configured and, unlike the other
            // paths, gets no summary value.
            if (no_arguments())
            {
                result.State = ResultState.WrongOrNoConfigured;
                return result;
            }
            try
            {
                string reportMode = string.Empty;
                QuaneVex.Agents.Helpers.Sensor.SensorDB sensorDB = new Agents.Helpers.Sensor.SensorDB(GetType().Name, this.Guid);
                if (!isParameterEmpty("reportOption"))
                    reportMode = Parameter["reportOption"];

                bool reporttimer = true;
                // bool.TryParse sets reporttimer to false for text that is not a boolean, so a
                // value such as "yes" turns the timer off; only an empty parameter keeps the
                // default true.
                if (!isParameterEmpty("offlineTimer"))
                    bool.TryParse(Parameter["offlineTimer"], out reporttimer);

                bool okivariation = false;
                try
                {
                    // Any non-empty okiVersion value, even "false", turns the variation on.
                    if (!isParameterEmpty("okiVersion"))
                        okivariation = true;
                }
                catch (Exception) { }

                string scommunity = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                        scommunity = Parameter["community"];
                }
                catch (Exception) { }

                // The ip parameter is known to be non-empty here because of the earlier check.
                result = funcs.getClickCountInfo
                    (Parameter["ip"], reportMode, reporttimer, okivariation, scommunity, sensorDB, result);

                try
                {
                    Newtonsoft.Json.Linq.JObject js = result.toJson();
                    // If the result JSON has no data.reportMail array, this indexing throws; the
                    // inner catch logs it, no event fires and the result stays as returned.
                    js = (Newtonsoft.Json.Linq.JObject)js["data"]["reportMail"][0];

                    if (js != null)
                    {
                        string header = ((Newtonsoft.Json.Linq.JValue)js["header"]).Value.ToString();

                        FireExecuteForceFailedEvent(this, new ExecuteEventArgs(0, Guid, header + Environment.NewLine + result.Message.ToString(), result.MeasurementValues));
                        // Blocks the calling thread for 15 seconds after each fired event.
                        Thread.Sleep(15000);
                    }
                }
                catch (Exception e) { log4.Error("Click, report error", e); }
            }
            catch (Exception e)
            {
                // Any error outside the report step marks the result failed with a generic message
                // and an extra failed value.
                log4.Error("Clickcount execute", e);
                result.Message = "Unknown error occured during the initialisation of our click count check";
                result.State = ResultState.Failed;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }

            // The summary mirrors whatever state the result ended with, including failure.
            ResultValue value = new ResultValue(result.State);
            result.addValue("summary", value);
            return result;
        }

        public override string getList(string information)
        {
            // Always throws, whatever the argument.
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

#region Auxiliar methods
        public bool no_arguments()
        {
            return isParameterEmpty("ip");
        }
#endregion

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> acs = new List<AgentConfiguration>();
            try
            {
                IEnumerable<KeyValuePair<string, DiscoverInfo>> dict = SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> kvp in dict)
                {
                    if (SNMPDiscover.isPrinter(kvp.Value.Data))
                    {
                        string name = kvp.Key;
                        // Labels keep only the first 15 characters of the key, so a 20-character
                        // key loses its last 5, while the ip setting stores the full key.
                        if (name.Length > 15)
                            name = name.Substring(0, 15);
                        AgentConfiguration ac = new AgentConfiguration(AgentType, "Click Count (" + name + ")", 30);
                        ac.addSetting("ip", kvp.Key);
                        acs.Add(ac);
                    }
                }
            }
            catch (Exception e)
            {
                // A discovery error is logged, and the configurations collected before it are
                // still returned.
                log4.Error("ClickCount isInstallable", e);
            }
            return acs;
        }
    }
}
