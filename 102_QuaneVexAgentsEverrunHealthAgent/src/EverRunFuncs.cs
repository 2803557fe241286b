using System;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using System.Threading;

namespace QuaneVex.Agents.EverrunHealthAgent
{
    /// <summary>
    /// this holds the functions to query an EverRun server via snmp
    /// </summary>
    class EverRunFuncs
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EverrunHealthAgent));

        private static String STORAGE_TOT = ".1.3.6.1.4.1.458.115.1.5.0";
        /// <summary>
        /// OID for STORAGE_FREE
        /// </summary>
        private static String STORAGE_FREE = ".1.3.6.1.4.1.458.115.1.7.0";
        /// <summary>
        /// OID for NODE_STATE
        /// </summary>
        private static String NODE_STATE = ".1.3.6.1.4.1.458.103.4.0";
        /// <summary>
        /// OID for current system alerts
        /// </summary>
        private static String ALERT_TABLE = ".1.3.6.1.4.1.458.115.1.10";

        private const int ALERT_SEVERITY = 2;
        private const int ALERT_TYPE = 3;
        private const int ALERT_SOURCE = 4;
        private const int ALERT_DATE = 5;
        private const int ALERT_MSG = 9;
        private const String MSG_FORMAT = "Date {0} on machine {1} , Status is {2}, Alert Message: {3}, Alert Type: {4}";

        /// <summary>
        /// this method requests information from the server and saves it to the given result.
        /// This information contains:
        /// i.    Overall information (e.g. Status, Storage information)
        /// ii.   Current system Alerts (have to be higher than given severity)
        /// </summary>
        /// <param name="ip">IP Adress of the machine (has to be FQDN or ip adress)</param>
        /// <param name="community">Community string to access the snmp interface of the machine</param>
        /// <param name="severity">Severity to handle errors</param>
        /// <param name="result">Result object the information is added to</param>
        /// <returns>Result object containing the whole information of the ERROR</returns>
        public Result getEverRunHealthInformation(String ip, String community, String severity, Result result)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("EverRun Health");
            sb.AppendLine("-----------------------");

            //check if hostname was given and convert to IP if necessary
            IPAddress ipadd = null;
            SNMP snmp = null;
            AlertSeverity severe = AlertSeverity.minor;
            
            try
            {
                if (!IPAddress.TryParse(ip, out ipadd))
                {
                    // Only the first address DNS returns is used. An unknown host throws, which
                    // drops into the catch below and skips both SNMP sections.
                    ipadd = Dns.GetHostAddresses(ip)[0];
                }

                snmp = new SNMP();
                snmp.Timeout = 20000;

                // Each reachability check gets a second try after a ten-second pause, so a single
                // dropped ping or SNMP reply does not raise an error. A failed ping still goes on
                // to the SNMP probe, and both failures can be reported.
                if (!snmp.isDeviceOnline(ipadd))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipadd)) {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.error));

                        result.State = ResultState.error;
                    }
                }

                // This probe is passed the original host string, not the resolved address used by
                // every other call.
                if (!snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.error));
                        result.State = ResultState.error;
                    }
                }

                // Any value other than these four, including null or a different letter case,
                // falls back to minor, the widest filter.
                switch (severity)
                {
                    case "minor":
                        severe = AlertSeverity.minor;
                        break;
                    case "major":
                        severe = AlertSeverity.major;
                        break;
                    case "critical":
                        severe = AlertSeverity.critical;
                        break;
                    case "serious":
                        severe = AlertSeverity.serious;
                        break;
                    default:
                        severe = AlertSeverity.minor;
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Error("EverRun execute", ex);

                result.State = ResultState.error;
                result.addValue("unknownErr", new ResultValue(ResultState.error));
                result.Message = "Unknown error occured during the initialisation of our EverRun check";

            }

            // The queries below run only while the state is still notice. An error from the ping,
            // SNMP probe or setup skips them, and only the header lines reach the message. Any
            // other starting state also skips them.
            if (result.State == ResultState.notice)
            {
                try
                {
                    // The raw integer is cast to NodeState without a range check. A value outside
                    // the enum still counts as a fault and prints as its number.
                    NodeState nodeState = (NodeState) Int32.Parse(snmp.getSNMPValue(ipadd, NODE_STATE, community));
                    ResultValue overallInfo = new ResultValue(ResultState.info);

                    //check node state
                    if (nodeState != NodeState.noFaults) { 
                        overallInfo.addValue("ovState", ResultState.error);
                        result.State = ResultState.error;
                        sb.AppendLine("--Error: Overall Status is " + nodeState.ToString());
                    } else
                    {
                        overallInfo.addValue("ovState", ResultState.notice);
                        sb.AppendLine("--OK: Overall Status is " + nodeState.ToString());
                    }

                    //add the string value to the result, so the user can acess it
                    overallInfo.addValue("ovStateStr", nodeState.ToString());

                    // Both values are parsed as Int32, so a reading above Int32.MaxValue or a
                    // non-numeric reply throws and is reported as overall information missing.
                    double totalStorage = Int32.Parse(snmp.getSNMPValue(ipadd, STORAGE_TOT, community));
                    double freeStorage = Int32.Parse(snmp.getSNMPValue(ipadd, STORAGE_FREE, community));

                    // The percentage is taken before the units change, so it is not affected by
                    // the rounding below. For example, 51200 free of 409600 total gives 12.5 %,
                    // then 50 / 400 GB. A total of zero gives Infinity or NaN rather than
                    // throwing, and NaN is not below 10, so it is reported as OK.
                    double remaining = Math.Round(((freeStorage / totalStorage) * 100),1);
                    //get the size in GB
                    totalStorage = Math.Round(totalStorage / 1024, 1);
                    freeStorage = Math.Round(freeStorage / 1024, 1);

                    //too less storage
                    if (remaining < 10)
                    {
                        sb.AppendLine("--Error: Storage is to low, only " + remaining.ToString() + " % free ( " + freeStorage.ToString() + "  / " + totalStorage.ToString() + " GB )");
                        result.State = ResultState.error;
                        overallInfo.addValue("storStat", ResultState.error);
                    }
                    else  
                    {
                        sb.AppendLine("--OK: Storage has still " + remaining.ToString() + " % free ( " + freeStorage.ToString() + "  / " + totalStorage.ToString() + " GB )");
                        overallInfo.addValue("storStat", ResultState.notice);
                    }

                    overallInfo.addValue("storFree", freeStorage);
                    overallInfo.addValue("storTot", totalStorage);
                    overallInfo.addValue("storPerc", remaining);

                    //save in result
                    result.addValue("overallInfo", overallInfo);
                }
                catch (Exception ex)
                {
                    log4.Error("EverRun overall Information", ex);

                    result.State = ResultState.error;
                    sb.AppendLine("--Error: Overall Information not available!!");
                    result.addValue("overallFail", new ResultValue(ResultState.error));
                }

                //get alert information
                try
                {
                    sb.AppendLine();
                    sb.AppendLine("Alert information");
                    sb.AppendLine("------------------------------");

                    // Rows are alerts and columns are the table's columns in OID order. Column n
                    // sits at index n-1, which is why each ALERT_* constant below has 1
                    // subtracted.
                    Lextm.SharpSnmpLib.Variable[,] alerts = snmp.getSNMPTable(ipadd, ALERT_TABLE, community);
                    // If a row is shorter than column 9, it throws and fails the whole alert
                    // section.
                    int entryCount = alerts.GetLength(0);

                    if (entryCount == 0)
                    {
                        sb.AppendLine("No alerts available");
                        result.addValue("noAlerts", new ResultValue(ResultState.notice));
                    }
                    else
                    {
                        int foundAlerts = 0;
                        for (int i = 0; i < entryCount; i++)
                        {
                            //get entries
                            String type = alerts[i, ALERT_TYPE - 1].Data.ToString();
                            String source = alerts[i, ALERT_SOURCE - 1].Data.ToString();
                            String date = alerts[i, ALERT_DATE - 1].Data.ToString();
                            String message = alerts[i, ALERT_MSG - 1].Data.ToString();
                            // A severity code that is not in AlertSeverity is cast without a
                            // check. isAlarmRelevent treats it as relevant unless it equals one of
                            // the named levels that rank below the chosen one.
                            AlertSeverity sev = (AlertSeverity)Int32.Parse(alerts[i, ALERT_SEVERITY - 1].Data.ToString());

                            //eliminate alert-types without use (clear or info)
                            if (sev != AlertSeverity.clear && sev != AlertSeverity.info) {

                                //check if the alert is big enought to matter
                                if (isAlarmRelevent(sev, severe)) {
                                    //Add information to result
                                    ResultValue current = new ResultValue(ResultState.info);

                                    // A single relevant alert turns the whole check into an error,
                                    // even when node state and storage are fine.
                                    result.State = ResultState.error;

                                    current.addValue("type", type);
                                    current.addValue("source", source);
                                    current.addValue("date", date);
                                    current.addValue("severity", sev.ToString());
                                    current.addValue("msg", message);

                                    //apped to result
                                    result.addValue("alertInfo", current);

                                    //add to string builder for our message
                                    sb.AppendLine(String.Format(MSG_FORMAT, date, source, sev.ToString(), message, type));
                                    foundAlerts++;
                                }
                            }
                        }

                        // This is reached when alerts exist but were all clear, info or below the
                        // chosen severity.
                        if (foundAlerts == 0)
                        {

                            sb.AppendLine("No unhandled alerts available (regarding your selection)");
                            result.addValue("noUnhAlerts", new ResultValue(ResultState.notice));

                        }
                    }
                }
                catch (Exception ise)
                {
                    log4.Error("EverRun alert Information", ise);

                    result.State = ResultState.error;
                    sb.AppendLine("--Error: Alert Information not available!!");
                    result.addValue("alertFail", new ResultValue(ResultState.error));
                }
            }

            // This replaces the message that the setup catch block set, so the header text is what
            // is returned in that case.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// this method uses the given Alert severity and chekc if it is relevant to the given Severity (as is or higher)
        /// </summary>
        /// <param name="currentSev">the current Severity from given alert</param>
        /// <param name="compSev">the severity we are interested in</param>
        /// <returns>true if the alert is relevant</returns>
        private bool isAlarmRelevent(AlertSeverity currentSev, AlertSeverity compSev) {
            
            //no use for clear or info
            if (currentSev == AlertSeverity.clear || currentSev == AlertSeverity.info) {
                return false;
            }

            // The rank order used here is minor < major < critical < serious. That differs from
            // the numeric enum order, where critical is 5 and serious is 4. For example, with
            // compSev critical, a serious alert is still relevant.
            switch (compSev) {
                case AlertSeverity.minor:
                    return true;
                case AlertSeverity.major:
                    if (currentSev == AlertSeverity.minor) {
                        return false;
                    }
                    break;
                case AlertSeverity.critical:
                    if (currentSev == AlertSeverity.minor || currentSev == AlertSeverity.major)
                    {
                        return false;
                    }
                    break;
                case AlertSeverity.serious:
                    if (currentSev == AlertSeverity.minor || currentSev == AlertSeverity.major || 
                        currentSev == AlertSeverity.critical)
                    {
                        return false;
                    }
                    break;
                // This branch is reached only for clear, info or an undefined compSev.
                // getEverRunHealthInformation never passes those.
                default:
                    return false;
            }
        
            return true;
        }
    }

}
