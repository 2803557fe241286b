/*
 * Exposes a hardware health check over SNMP as a plugin agent and hands all SNMP work to a
 * SuperMicroHealthFuncs instance. execute reads ip, community, snmpVers and monitoredObjects from
 * the Parameter collection, runs the health check and then stamps a summary value carrying the
 * final state. getRemoteData and getList both list the sensors found on the device: the first
 * returns name/value pairs and the second a JSON array string. Both turn failures into error text
 * rather than throwing. getConfigurations offers a default local configuration when the detection
 * helper reports the hardware is in use.
 */
using System;
using System.Collections.Generic;
using log4net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.SuperMicroHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SuperMicroHealthAgent", "DC41DBA5-5E94-4c8d-9FD4-256C06DB9018", false, Author = "Alex Sample", Version = "1.0", CreateDate = "08.12.2011", Category = "Operating System")]
    public class SuperMicroHealthAgent : GenericAgent {
        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// One helper per agent instance, reused by every call; its fields are only read, so calls
        /// share no state through it.
        /// </summary>
        private SuperMicroHealthFuncs funcs = new SuperMicroHealthFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SuperMicroHealthAgent));

        /// <summary>
        /// Without an ip the result comes back NOT_CONFIGURED and without the summary value.
        /// Otherwise the optional parameters fall back to community "public" and SNMP version 1
        /// before the check runs.
        /// </summary>
        public override Result execute() {
            Result result = new Result("main", 100, Guid);
            if (no_arguments()) {
                result.State = ResultState.NOT_CONFIGURED;
                return result;
            }
            try {           // loading parameters 
                string moModuleString = string.Empty;
                string ip = Parameter["ip"];
                            
                string community = "public";
                int snmpVers = 1;

                if (!isParameterEmpty("monitoredObjects")) {
                    moModuleString = Parameter["monitoredObjects"];
                }
                try {
                    if (!isParameterEmpty("community")) {
                        community = Parameter["community"];                        
                    }
                } catch {
                }
                try {
                    if (!isParameterEmpty("snmpVers")) {
                        // If snmpVers is not an integer, int.Parse throws before the assignment,
                        // the empty catch swallows it and version 1 is kept; e.g. "2" gives 2,
                        // while "v2" leaves 1.
                        snmpVers = int.Parse(Parameter["snmpVers"]);
                    }
                } catch {
                }

                // The helper fills and returns the same Result, setting State, Message and the
                // per-sensor values; exceptions it does not catch itself land in the handler
                // below.
                result = funcs.getSuperMicroHealth(ip, community, moModuleString, snmpVers, result);
            } catch (Exception e) {
                log4.Error("SuperMicro Health execute init", e);
                result.State = ResultState.ERROR;
                result.Message = "An unknown error occured during the initialisation of our SuperMicro Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // Added on every configured path, including after an initialisation error, so the
            // summary always mirrors the final State.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }


        public bool no_arguments() {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// Every failure path, including exceptions from address parsing, ping, SNMP probing or the
        /// table walk, ends as an error on the returned RemoteData instead of propagating.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            RemoteData RD = new RemoteData();
            try
            {
                if (isParameterEmpty("ip"))
                {
                    RD.setError("Please enter an ip address first!");
                }
                else
                {                    
                    string community = "public";
                    int snmpVers = 1;
                    try {
                        if (!isParameterEmpty("community")) {
                            community = Parameter["community"];
                        }
                    } catch {
                    }
                    
                    try {
                        if (!isParameterEmpty("snmpVers")) {
                            snmpVers = int.Parse(Parameter["snmpVers"]);
                        }
                    } catch {
                    }

                    // Keys are sensor names and values are current readings as text, or "N/A" for
                    // a fan reading zero.
                    Dictionary<string, string> monitorItems = funcs.getMonitorObjects(Parameter["ip"], community, snmpVers);

                    if (monitorItems.Count == 0)
                    {
                        RD.setError("No sensors found!");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> item in monitorItems)
                        {
                            RD.addValue(item.Key, item.Value);
                        }
                    }
                }
            }
            catch (Exception)
            {
                RD.setError("Could not read supermicro information!");
            }
            return RD;
        }

        /// <summary>
        /// Returns a JSON array string; errors become a single entry with an empty key and the
        /// message as its label. It calls the one-argument overload, which queries with community
        /// "public" and SNMP version 1.
        /// </summary>
        public override string getList(string information)
        {
            if (isParameterEmpty("ip"))
            {
                return "[" + keyLabelToJson("", "Please enter an ip address first!") + "]";
            }

            try
            {
                Dictionary<string, string> monitorItems = funcs.getMonitorObjects(Parameter["ip"]);

                if (monitorItems.Count == 0)
                {
                    return "[" + keyLabelToJson("", "No items found on SuperMicro Board!") + "]";
                }
                else
                {
                    string listJson= "[";
                    foreach (KeyValuePair<string, string> item in monitorItems)
                    {
                        listJson += keyLabelToJson(item.Key, item.Value);
                        listJson += ",";
                    }
                    // The loop leaves a trailing comma, which is cut here. The empty case has
                    // already returned, so there is always one comma to remove; e.g. two items
                    // give "[A,B]" rather than "[A,B,]".
                    listJson = listJson.Substring(0, listJson.Length - 1);
                    listJson += "]";
                    return listJson;
                }
            }
            catch (Exception E)
            {
                return "[" + keyLabelToJson("", E.ToString()) + "]";
            }
        }

        /// <summary>
        /// Yields at most one configuration, pointing the check at the local machine; a detection
        /// failure is logged and an empty list is returned.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                if (QuaneVex.Agent.Common.DetectFunctions.DetectFunctions.isSuperMicroUsed())
                {
                    QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "SuperMicro Health", 30);
                    config.addSetting("ip", "127.0.0.1");
                    configurations.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("SuperMicro Health isInstallable", e);
            }

            return configurations;
        }
    }
}
