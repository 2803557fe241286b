/*
 * Runs a UPS health check through a CS121 adapter and suggests check configurations for discovered
 * devices. execute reads the ip, ignoreSelftest, community, snmpVers and port parameters. A
 * missing or unparsable parameter takes its default. It then hands the values and its Result to
 * UPSoverCS121Funcs, which fills in the state, message and values. getConfigurations turns SNMP
 * discovery results into one preset for each matching device.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.UPSoverCS121Agent
{
    [AgentAttribute("UPSoverCS121Agent", "6AE855B2-1624-4a9d-9AB9-96A430642FDA", true, Author = "John Doe", Version = "1.0.511.0", CreateDate = "02.02.2012", Category = "Network")]
    public class UPSoverCS121Agent : GenericAgent
    {
        /// <summary>
        /// Has no per-call state, so one instance serves every execute call.
        /// </summary>
        private UPSoverCS121Funcs funcs = new UPSoverCS121Funcs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPSoverCS121Agent));

        public override Result execute()
        {
            Result r = new Result("main", 100, this.Guid);

            // Without an ip nothing can be queried, so the result returns at once with
            // UnknownParameter and no summary value.
            if (no_arguments())
            {
                r.State = ResultState.UnknownParameter;
                return r;
            }
            try
            {
                string ip = Parameter["ip"];
                bool ignoreSelfTest = false;
                // TryParse leaves ignoreSelfTest false when the text is not a boolean, e.g. "yes".
                if (!isParameterEmpty("ignoreSelftest")) bool.TryParse(Parameter["ignoreSelftest"], out ignoreSelfTest);
                string comm = "public";
                try { if (!isParameterEmpty("community")) comm = Parameter["community"]; }
                catch (Exception)
                { }
                // A missing or non-numeric value keeps SNMP version 2 or port 161, and the parse
                // error is swallowed.
                int snmpVers = 2;
                try { if (!isParameterEmpty("snmpVers")) snmpVers = int.Parse(Parameter["snmpVers"]); }
                catch (Exception)
                { }
                int snmpPort = 161;
                try { if (!isParameterEmpty("port")) snmpPort = int.Parse(Parameter["port"]); }
                catch (Exception)
                { }
                r = funcs.getUPSInfoOverCS121Adapter(ip, ignoreSelfTest, comm, snmpVers, snmpPort, r);
            }
            catch (Exception e1)
            {
                log4.Error("UPS over CS121 in execute", e1);
                r.Message = "An unknown error occured during the initialisation of our UPS over CS121 check!";
                r.State = ResultState.Error;
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the normal and the error path, so summary always mirrors the final
            // state, including Error from the catch above.
            r.addValue("summary", new ResultValue(r.State));
            return r;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                foreach (KeyValuePair<string, QuaneVex.Agents.Helpers.SNMPDiscover.DiscoverInfo> x in QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    // The match ignores case, so CS121 anywhere in the discovery data qualifies.
                    if (x.Value.Data.ToLower().Contains("cs121"))
                    {
                        string name = x.Key;
                        // Only the display name is shortened: a 20-character key keeps its first
                        // 15 characters. The ip setting still gets the full key.
                        if (name.Length > 15) name = name.Substring(0, 15);
                        QuaneVex.Agent.AgentConfiguration configuration = new QuaneVex.Agent.AgentConfiguration(AgentType, "UPS Check (" + name + ")", 30);
                        configuration.addSetting("ip", x.Key);
                        configuration.addSetting("ignoreSelftest", "false");
                        configurations.Add(configuration);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure during discovery is logged, and the configurations gathered so far are
                // returned.
                log4.Error("UPS CS121 Interface isInstallable", e);
            }
            return configurations;
        }
    }
}
