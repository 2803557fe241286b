/*
 * Checks a firewall's alert table over SNMP and turns it into a Result for the agent host. execute
 * reads the ip, community, alertLevel and timeUnit parameters, fills in defaults and hands them to
 * getSecurePointHealth. That method first checks reachability and SNMP access, then walks the
 * table rows, keeps the recent ones and sorts them with isAlertPrio into critical and info groups.
 * A text report is built in the oldMessage field during the call and copied into Result.Message at
 * the end. getConfigurations proposes one configuration for each discovered host whose discovery
 * data names the firewall.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Lextm.SharpSnmpLib;
using System.Diagnostics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common;
using QuaneVex.Agents.Helpers;
using SnmpWrapper = QuaneVex.Agent.Common.SnmpWrapper;
using SecurePointHealthAgent;
using System.Threading;

using log4net;
using System.Security.Policy;

namespace QuaneVex.Agents.SecurePointAlertCenterAgent
{
    public class SecurePointFuncsV2
    {
        /// <summary>
        /// Severity names ranked by number; isAlertPrio compares these numbers, so URGENT_WARNING
        /// ranks the same as WARNING.
        /// </summary>
        enum AlertLevel
        {
            DEBUG = 1,
            INFO = 2,
            NOTICE = 3,
            WARNING = 4,
	        URGENT_WARNING = 4,
            ERROR = 5,
            CRITICAL = 6,
            ALERT = 7,
            EMERGENCY = 8,
            /// <summary>
            /// Value given to any name that fails to parse, ranking above every named level.
            /// </summary>
            UNKNOWN = 0x1F,
        }
        const string ALERT_TABLE = ".1.3.6.1.4.1.28553.2.1.9.1";
        StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// One-based column numbers of the alert table; reads subtract 1 to index the zero-based
        /// array, so column 1 is never read.
        /// </summary>
        int ALERT_SEVERITY = 2;
        int ALERT_DATE = 3;
        int ALERT_COLLECTOR = 4;
        int ALERT_PROGRAM = 5;
        int ALERT_MESSAGE = 6;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurePointAlertCenterAgent));

        /// <summary>
        /// Expects result to arrive in state OK: each later stage runs only while the state is
        /// still OK. Returns the same result object, filled with values and the report text.
        /// </summary>
        public Result getSecurePointHealth(string ip, string community, string alertLevel, string timeSpan ,Result result)
        {
            SnmpWrapper.SNMP snmp = new SnmpWrapper.SNMP(2);
            snmp.Port = 161;
            snmp.Timeout = 25000;

            IPAddress ipAddr = null;
            // IPAddress.Parse throws on a malformed address; it is outside the try, so the
            // exception reaches the handler in execute.
            ipAddr = IPAddress.Parse(ip);

            // Reset on every call so that a reused instance does not carry the previous run's
            // report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Secure Point Alert Center Overview");
            oldMessage.AppendLine("-------------------------------------------------");

            try
            {
                // A failed ping gets one retry after a 10 second pause; only two failures in a row
                // mark the device critical.
                if(!snmp.isDeviceOnline(ipAddr))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddr))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }

                }
                
                // Skipped once the device is already critical; the SNMP probe also gets one retry
                // after 10 seconds.
                if(result.State.Equals(ResultState.OK) && !snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        oldMessage.AppendLine("Standard SNMP call did not work. Please make sure snmp is activated," +
                                                "the snmp community and version is entered correctly and snmp packets (port 161) are not blocked by the firewall!");

                        result.addValue("snmpFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Securepoint Alert Center funcs, initialisation process", e);
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.Message = "Initialisation of our SecurePoint check has failed";
            }

            if (result.State.Equals(ResultState.OK))
            {
                Variable[,] alertTable =  snmp.getSNMPTable(ipAddr, ALERT_TABLE , community);
                // Dimension 0 is the row count, one row per alert.
                int tableLength = alertTable.GetLength(0);  //Zeilen

                // An empty table is ambiguous: a non-empty GETNEXT answer under the table means
                // the device answers SNMP and simply has no alerts, while an empty answer is
                // treated as an SNMP failure.
                if (tableLength == 0)
                {
                    bool onlyGetNext = true;
                    //Test for only GETNEXT case
                    if(String.IsNullOrEmpty(snmp.getNext(ipAddr, ALERT_TABLE, community)))
                    {
                        onlyGetNext = false;
                    }

                    if (!onlyGetNext)
                    {
                        oldMessage.AppendLine("--ERROR: SNMP failed/timeout occurred!");
                        result.addValue("snmpError", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK: No alert found!");
                        result.addValue("noAlert", new ResultValue(ResultState.OK));
                    }
                }
                else
                {
                    List<ResultValue> criticalValue = new List<ResultValue>();
                    List<ResultValue> infoPrioValue = new List<ResultValue>();
                    bool alertCritical = false;

                    for (int i = 0; i < tableLength; i++)
                    {
                        string severity = alertTable[i, ALERT_SEVERITY - 1].Data.ToString();
                        string date = alertTable[i, ALERT_DATE - 1].Data.ToString();
                        string collector = alertTable[i, ALERT_COLLECTOR - 1].Data.ToString();
                        string program = alertTable[i, ALERT_PROGRAM - 1].Data.ToString();
                        string message = alertTable[i, ALERT_MESSAGE - 1].Data.ToString();

                        DateTime currentDate = DateTime.Now;
                        // DateTime.Parse uses the current culture and throws on text it cannot
                        // read; nothing here catches it, so it ends in the handler in execute.
                        DateTime alertDate = DateTime.Parse(date);

                        //Skip alerts older than the configured time span
                        GenericTime periodOfActiveAlertHours = new GenericTime(timeSpan);
                        // Keeps rows whose age is at most the span: with a span of 24 hours, an
                        // alert 30 hours old is skipped and one exactly 24 hours old is kept,
                        // because the test is strictly greater.
                        if(!((currentDate - alertDate).TotalHours > periodOfActiveAlertHours.getAsHours()))
                        {
                            ResultValue value = null;

                            // A severity at or above the configured level makes the row critical
                            // and sets alertCritical, which decides the overall state below.
                            if (isAlertPrio(severity, alertLevel))
                            {
                                value = new ResultValue(ResultState.CRITICAL);
                                oldMessage.AppendLine("--ERROR: Alert with severity " + severity + " received from " + program);
                                alertCritical = true;
                            } 
                            else
                            {
                                value = new ResultValue(ResultState.NONE);
                                oldMessage.AppendLine("--INFO: Alert with severity " + severity + " received from "+ program);
                            }
                            oldMessage.AppendLine("----Message: " + message);
                            value.addValue("severity", severity);
                            value.addValue("program", program);
                            value.addValue("message", message);
                            value.addValue("date", alertDate);
                            value.addValue("coll", collector);

                            if (alertCritical)
                            {
                                criticalValue.Add(value);
                            }
                            else
                            {
                                //We will only accept max. 10 info rated alerts
                                if(infoPrioValue.Count < 10)
                                {
                                    infoPrioValue.Add(value);
                                }
                            }
                        }
                    }

                    // The noAlert branch is also taken when every row was too old or below the
                    // level, leaving only info rows.
                    if (criticalValue.Count > 0)
                    {
                        ResultValue alertOOVal = null;
                        if (alertCritical)
                        {
                            alertOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        } 
                        else
                        {
                            alertOOVal = new ResultValue(ResultState.OK);
                        }
                        
                        // Each collected row is nested under one alerts value with the repeated
                        // key item.
                        criticalValue.ForEach(item => {
                            alertOOVal.addValue("item", item);
                        });

                        result.addValue("alerts", alertOOVal);
                    }
                    else
                    {
                        ResultValue alertOOVal = new ResultValue(ResultState.OK);
                        oldMessage.AppendLine("--OK: No alerts found!");
                        result.addValue("noAlert", alertOOVal);
                    }

                    // Info rows carry state NONE, so they are reported without changing the
                    // overall state.
                    if(infoPrioValue.Count > 0)
                    {
                        ResultValue infoOOVal = new ResultValue(ResultState.NONE);

                        infoPrioValue.ForEach(item => {
                            infoOOVal.addValue("item", item);
                        });

                        result.addValue("infoAlerts", infoOOVal);
                    }
                }
            }
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Returns true when the row's severity ranks at or above the configured threshold; both
        /// names are upper-cased before Enum.Parse, so case does not matter. Example: threshold
        /// Warning (4) with severity error (5) gives true, and severity info (2) gives false.
        /// </summary>
        private bool isAlertPrio(String actualAlertStr, String alertLevel)
        {
            AlertLevel alertLvl;
            AlertLevel actualAlertLevel;

            try
            {
                // A threshold that does not parse becomes UNKNOWN (31), so only severities that
                // also fail to parse reach it. Enum.Parse also accepts numeric text such as "5".
                alertLvl = (AlertLevel)Enum.Parse(typeof(AlertLevel), alertLevel.ToUpper());
            }
            catch (Exception e)
            {
                alertLvl = AlertLevel.UNKNOWN;
                log4.Debug("Catch unknown type ", e);
            }

            try
            {
                // An unreadable severity becomes UNKNOWN and so counts as priority against every
                // named threshold.
                actualAlertLevel = (AlertLevel)Enum.Parse(typeof(AlertLevel), actualAlertStr.ToUpper());
            }
            catch (Exception e)
            {
                actualAlertLevel = AlertLevel.UNKNOWN;
                log4.Debug("Catch unknown type ", e);
            }

            //determine priority - the higher the int the higher the accepted priority!
            if((int)actualAlertLevel >= (int)alertLvl)
            {
                return true;
            } 
            else
            {
                return false;
            }

        }
    }

    [AgentAttribute("SecurePointAlertCenterAgent", "3FC0FAEC-B213-4C33-B0C8-F743524F74E2", true,
    Author = "Alex Example",
    Version = "1.0.0.0",
    CreateDate = "29.08.2021", Category = "Network")]
    public class SecurePointAlertCenterAgent : GenericAgent
    {
        /// <summary>
        /// One checker instance is reused for every execute call, which is why getSecurePointHealth
        /// resets its report field at the start.
        /// </summary>
        private SecurePointFuncsV2 funcs = new SecurePointFuncsV2();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurePointAlertCenterAgent));

        public SecurePointAlertCenterAgent() : base()
        {

        }

        /// <summary>
        /// Without an ip parameter the agent returns UNINITIALIZED at once, without the summary
        /// value added at the end.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            if (no_arguments())
            {
                result.State = ResultState.UNINITIALIZED;
                return result;
            }
            try
            {
                String ip = base.Parameter["ip"];
                // Defaults for empty parameters: community public, level Warning, and span text
                // 24|H, which GenericTime interprets.
                String community = "public";
                String sec = "24|H";
                String alertLevel = "Warning";

                if(!isParameterEmpty("community")) { community = base.Parameter["community"]; }
                if (!isParameterEmpty("alertLevel")) { alertLevel = base.Parameter["alertLevel"]; }
                try
                {
                    if (!isParameterEmpty("timeUnit")) { sec = base.Parameter["timeUnit"]; }
                } catch(Exception)
                {
                    //do not override default value
                }

                // Any exception from the check, including address or date parsing, lands in the
                // catch below and marks the run critical.
                result = funcs.getSecurePointHealth(ip, community, alertLevel, sec, result);
            }
            catch (Exception e)
            {
                log4.Error("Securepoint Alert Center init, execute", e);
                result.State = ResultState.CRITICAL;
                ResultValue unknownInitErr = new ResultValue(ResultState.CRITICAL);
                result.addValue("unknownInitErr", unknownInitErr);
                result.Message = "Initialisation of our SecurePoint alert center check has failed";
            }

            // summary carries the final overall state, whichever path was taken above.
            ResultValue genSummary = new ResultValue(result.State);
            result.addValue("summary", genSummary);

            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> config = new List<AgentConfiguration>();
            try
            {
#region auto discovery
                // Matching ignores case because the data text is lowered first; the dictionary key
                // serves as both the label suffix and the ip setting of the configuration.
                foreach (KeyValuePair<string, Helpers.SNMPDiscover.DiscoverInfo> entry in Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    if (entry.Value.Data.ToLower().Contains("securepoint_firewall"))
                    {
                        AgentConfiguration agentconfig = new AgentConfiguration(this.AgentType, "SecurePoint Alerting Center (" + entry.Key + ")", 30);
                        agentconfig.addSetting("ip", entry.Key);
						config.Add(agentconfig);
                    }
                }
#endregion
            }
            catch (Exception e)
            {
                // A failure during discovery is only logged; the configurations collected before
                // it are still returned.
                log4.Error("Secure Point Alert Center configuration", e);
            }

            return config;
        }
    }
}
