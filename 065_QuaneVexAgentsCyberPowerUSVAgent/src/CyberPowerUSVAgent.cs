/*
 * Runs a CyberPower UPS health check as a monitoring agent and offers ready-made configurations
 * for it. execute reads its settings from Parameter and picks one of two paths: a personal-UPS
 * path or an SNMP path that needs "ip". It hands the Result to the matching CyberPowerFuncs method
 * and reports whatever that method returns. getConfigurations builds candidates from the shared
 * SNMP discovery results and falls back to the local host's address when nothing matches and the
 * management suite check succeeds. Optional settings fall back to defaults when they are missing
 * or unparsable.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.CyberPowerUSVAgent
{
    [Agent("CyberPowerUSVAgent", "CB46E4EB-1D28-4327-B9F6-02C1CF4C0B10", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "27.06.2018", Category = "Network")]
    public class CyberPowerUSVAgent : GenericAgent
    {
        /// <summary>
        /// Both execute and getConfigurations go through this one helper instance, so every run of
        /// this agent object shares it.
        /// </summary>
        CyberPowerFuncs funcs = new CyberPowerFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CyberPowerUSVAgent));

        #region QuaneVex Functions

        /// <summary>
        /// So hier ist nun die Methode des QuaneVex Agenten,
        /// welche vom QuaneVexWorker ausgeführt wird.
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            // This object is passed into the helper and then replaced by whatever the helper
            // returns, so values set here last only if the helper keeps them.
            Result returnFirst = new Result("main", 100, Guid);
            bool isThisPersonal = false;
            try
            {
                if (!isParameterEmpty("isPersonal"))
                {
                    // TryParse sets the flag to false on any text it cannot read, so a bad value
                    // selects the SNMP path.
                    bool.TryParse(Parameter["isPersonal"], out isThisPersonal);
                }
            }
            catch (Exception)
            {
            }

            // Only the SNMP path needs "ip". Without it the check fails before any helper call,
            // and no "summary" value is added.
            if (!isThisPersonal && no_arguments())
            {
                returnFirst.State = ResultState.Failure;
                return returnFirst;
            }

            try
            {
                if (isThisPersonal)
                {
                    bool ignoreSelftest = false;
                    if (!isParameterEmpty("ignoreSelftest"))
                    {
                        bool.TryParse(Parameter["ignoreSelftest"], out ignoreSelftest);
                    }
                    // The personal path ignores ip, community and every SNMP setting; it passes on
                    // only ignoreSelftest.
                    returnFirst = funcs.getCyberPowerPersonalUPSStatus(ignoreSelftest, returnFirst);
                }
                else
                {
                    string ip = Parameter["ip"];
                    bool ignoreSelftest = false;
                    if (!isParameterEmpty("ignoreSelftest"))
                    {
                        bool.TryParse(Parameter["ignoreSelftest"], out ignoreSelftest);
                    }

                    string community = "public";
                    try
                    {
                        if (!isParameterEmpty("community"))
                        {
                            community = Parameter["community"];
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // int.Parse throws on non-numeric text, and the empty catch keeps the default,
                    // so "v2" leaves snmpVers at 1.
                    int snmpVers = 1;
                    try
                    {
                        if (!isParameterEmpty("snmpVers"))
                        {
                            snmpVers = int.Parse(Parameter["snmpVers"]);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The port falls back to the standard SNMP port 161 on a missing or unparsable
                    // setting.
                    int snmpPort = 161;
                    try
                    {
                        if (!isParameterEmpty("snmpPort"))
                        {
                            snmpPort = int.Parse(Parameter["snmpPort"]);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The setting is read under the key "timeSpanAlerts", and its text goes to the
                    // helper unchecked.
                    string tresholdAlerts = "-1|MIN";
                    try
                    {
                        if (!isParameterEmpty("timeSpanAlerts"))
                        {
                            tresholdAlerts = Parameter["timeSpanAlerts"];
                        }
                    }
                    catch (Exception)
                    {
                    }

                    bool checkEnvironment = false;
                    try
                    {
                        if (!isParameterEmpty("checkEnvironment"))
                        {
                            bool.TryParse(Parameter["checkEnvironment"], out checkEnvironment);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The Result returned here replaces the one built above and becomes the one
                    // reported.
                    returnFirst = funcs.getCyberPowerUPSStatus(ip, ignoreSelftest, community, snmpVers, snmpPort, tresholdAlerts, checkEnvironment, returnFirst);
                }
            }
            catch (Exception e)
            {
                // Any exception from reading "ip" or from either helper call lands here, sets the
                // state to Error, replaces the message and marks the failure with
                // "unknownInitErr".
                log4.Error("CyberPower in execute", e);
                returnFirst.Message = "An unknown error occured during the initialisation of our CyberPower UPS check!";
                returnFirst.State = ResultState.Error;
                returnFirst.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on every path past the argument check, including errors, and copies the final
            // state.
            returnFirst.addValue("summary", new ResultValue(returnFirst.State));
            log4.Debug("RAW RESULT: " + returnFirst.ToString());
            return returnFirst;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// Hier kann der Agent gefragt werden, welche Konfigurationen für den hostenden System möglich sind.
        /// Das HostSystem zum Beispiel beinhaltet unter diesem Begriff die lokalen Laufwerke.
        /// Man kann aber auch eine gewisse Software inkl. Konfiguration voraussetzen, ein bestimmtes OS... Möglichkeiten sind endlos
        /// Rückgabewert ist ein Array mit AgentConfigurations.
        /// </summary>
        /// <returns> array von AgentConfigurations </returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();
            try
            {
                // Each key serves both as part of the title and as the "ip" setting.
                foreach (KeyValuePair<string, DiscoverInfo> item in SNMPDiscover.getDiscoverResults())
                {
                    // ToLower makes the "cs121" match case-insensitive. An exception here ends the
                    // loop, but the configurations already added are still returned.
                    if (item.Value.Data.ToLower().Contains("cs121"))
                    {
                        string subTitle = item.Key;
                        // Only the title is cut to 15 characters, so a 20-character key shows its
                        // first 15; the "ip" setting keeps the full key.
                        if (subTitle.Length > 15)
                        {
                            subTitle = subTitle.Substring(0, 15);
                        }
                        AgentConfiguration c = new AgentConfiguration(AgentType, "CyperPower UPS Health (" + subTitle + ")", 30);
                        c.addSetting("ip", item.Key);
                        c.addSetting("ignoreSelftest", "false");
                        ret.Add(c);
                    }
                }

                // The local fallback runs only when discovery produced no match.
                if (ret.Count == 0 && funcs.isManagementSuiteInstalled())
                {
                    // Uses the host's first address, whatever its family; an empty address list
                    // throws and is caught below, which leaves the list empty.
                    string ipAdress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
                    AgentConfiguration c = new AgentConfiguration(AgentType, "CyperPower UPS Health (" + ipAdress + ")", 30);
                    c.addSetting("ip", ipAdress);
                    c.addSetting("ignoreSelftest", "false");
                    ret.Add(c);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers get whatever configurations were
                // added before the failure.
                log4.Error("CyberPower Interface isInstallable", e);
            }
            return ret;
        }
        #endregion
    }
}
