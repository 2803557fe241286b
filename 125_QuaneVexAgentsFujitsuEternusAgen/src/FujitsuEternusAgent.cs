/*
 * Runs a health check of a Fujitsu Eternus device over SNMP and offers ready-made configurations
 * for devices found by SNMP discovery. execute reads the ip, community, eternusVersion and
 * minHealth parameters, filling in defaults where they are missing. It passes them to the helper's
 * getEternusStatus, which returns the filled result, and then appends a "summary" value copying
 * the final state. getConfigurations turns matching discovery results into one configuration per
 * address.
 */
using System;
using System.Collections.Generic;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.FujitsuEternusAgent
{
    [AgentAttribute("FujitsuEternusAgent", "0F456AC6-0A53-4273-BFCE-2DD5F2D3AEFC", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "06.08.2013", Category = "Network")]
    public class FujitsuEternusAgent : GenericAgent
    {
        public override Result execute()
        {
            // Created before the parameter check so that even the UNKNOWN early return carries
            // this agent's Guid.
            Result result = new Result("main", 102, this.Guid);

            // Without the "ip" parameter the check is reported as UNKNOWN and no summary value is
            // added.
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                string community = "public";
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                int version = 100;
                // A non-numeric eternusVersion such as "abc" makes int.Parse throw; the empty
                // catch keeps the default of 100 instead of failing the check.
                try 
                {
                    if (!isParameterEmpty("eternusVersion"))
                    {
                        version = int.Parse(Parameter["eternusVersion"]);
                    }
                }
                catch (Exception ex)
                {                    
                }

                int minHealth = 70;
                // minHealth follows the same pattern: it defaults to 70 and stays 70 when parsing
                // fails.
                try
                {
                    if (!isParameterEmpty("minHealth"))
                    {
                        minHealth = int.Parse(Parameter["minHealth"]);
                    }
                }
                catch (Exception ex)
                {
                }

                // RESULT
                result = funcs.getEternusStatus(result, ip, community, version, minHealth);
            }
            catch (Exception e)
            {
                // Reached if reading parameters or getEternusStatus throws; result still holds the
                // object created at the start, and its state is overwritten to CRITICAL.
                log4.Error("Could not initialize", e);
                result.Message = "An unknown error occured during the initialisation of our Fujitsu Eternus check!";
                result.State = ResultState.CRITICAL;

                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // Added on every path except the UNKNOWN early return, so it mirrors whatever state
            // getEternusStatus or the catch block left.
            ResultValue summary = new ResultValue(result.State);

            result.addValue("summary", summary);

            log4.Debug("result: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Only "ip" is required here; an empty "community" uses the "public" fallback applied
        /// later in execute().
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Each discovery key is an address that becomes both the "ip" setting and the
                // suffix of the display name.
                foreach (KeyValuePair<string, DiscoverInfo> di in SNMPDiscover.getDiscoverResults())
                {
                    // String.Contains is an ordinal, case-sensitive substring test, so only data
                    // containing exactly "Eternus" matches.
                    if (di.Value.Data.Contains("Eternus"))
                    {
                        AgentConfiguration nC = new AgentConfiguration(this.AgentType, "Fujitsu Eternus (" + di.Key + ")", 30);
                        nC.addSetting("ip", di.Key);
                        configs.Add(nC);
                    }
                }
            }
            catch (Exception e)
            {
                // If discovery throws partway through, the error is logged and the configurations
                // collected so far are still returned.
                log4.Error("Fujitsu Eternus isInstallable", e);
            }
            return configs;
        }

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FujitsuEternusAgent));
        private FujitsuEternusFuncs funcs = new FujitsuEternusFuncs();
    }


}
