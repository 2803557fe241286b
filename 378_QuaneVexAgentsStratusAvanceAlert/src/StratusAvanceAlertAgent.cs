/*
 * Polls a server over SNMP and turns its overall state and alert table into one pass or fail
 * result with a text report. action checks the ip parameter, resolves it to an address and
 * confirms the device answers. It then calls getUnhandledAlerts, which reads the name, the status
 * and the alert rows in that order and collects the text and an error flag in an ElementResult.
 * That flag decides whether action fires the success or the failed event, and the event carries
 * the report and the measurement values created at the start of the run.
 */
using System;
using System.Text;
using System.Net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.DataTypes.Events;

namespace QuaneVex.Agents.StratusAvanceAlertAgent
{
    /// <summary>
    /// The numeric values match the severity integers read from the alert table. clear and
    /// information are skipped as non-alerts, and every other defined value is reported and counted
    /// as unhandled.
    /// </summary>
    public enum AlertSeverity
    {
        clear = 0,
        information,
        minor,
        major,
        serious,
        critical
    }

    /// <summary>
    /// The values start at 1 so the integer read from the device can be cast directly. Any value
    /// outside 1 to 4 falls back to Unsupported in getUnhandledAlerts.
    /// </summary>
    public enum OverallState
    {
        Unsupported = 1,
        Healthy = 2,
        SystemFault = 3,
        SystemDown = 4
    }

    [Agent("StratusAvanceAlertAgent", "F882E6A0-F5A3-48d4-973F-52455436CA82", true, Author = "Alex Example", Version = "1.0", CreateDate = "10.11.2011", Category = "Network")]
    public class StratusAvanceAlertAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(StratusAvanceAlertAgent));
        /// <summary>
        /// Recreated on each run in action, and passed only with the final success or failed event
        /// of that run.
        /// </summary>
        private MeasurementValues mValues;
        private const String SYSTEM_NAME = ".1.3.6.1.4.1.458.103.5.0";
        private const String OVERALL_STATUS = ".1.3.6.1.4.1.458.103.4.0";
        private const String ALERT_TABLE = ".1.3.6.1.4.1.458.110.1.10";

        /// <summary>
        /// Column numbers within an alert row, counted from 1. They are reduced by one when
        /// indexing the zero-based table array, so ALERT_MSG 9 reads column index 8.
        /// </summary>
        private const int ALERT_SEVERITY = 2;
        private const int ALERT_TYPE = 3;
        private const int ALERT_SOURCE = 4;
        private const int ALERT_DATE = 5;
        private const int ALERT_MSG = 9;

        /// <summary>
        /// The placeholders take date, source, severity, message and type in that order, which
        /// differs from the column order above.
        /// </summary>
        private const String MSG_FORMAT = "Date {0} on machine {1} , Status is {2}, Alert Message: {3}, Alert Type: {4}";


        /// <summary>
        /// Runs one check. A failure before the alerts are read, including a device that does not
        /// answer, ends with a failed event using ExecuteCode(3) and no measurement values. After
        /// that point the event code is 0 and result.error picks the event.
        /// </summary>
        public override void action()
        {
            // Abort if there no arguments
            if (no_arguments())
            {
                return;
            }

            IPAddress targetIp = null;
            SNMP snmp;
            ElementResult result;
            // The struct fields must be assigned before use, even though result is replaced by the
            // value from getUnhandledAlerts below.
            result.message = new StringBuilder();
            result.error = false;

            try
            {
                this.mValues = new MeasurementValues(MeasurementUnit.none);
                snmp = new SNMP();

                // Determine the target IP
                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out targetIp))
                {
                    targetIp = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }

                if (!snmp.isDeviceOnline(targetIp))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(this.ExecuteCode(3), Guid, "Device seems to be offline."));
                    return;
                }
            }
            catch (Exception ex)
            {
                log4.Error("StratusAvanceAlert IP Block", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(this.ExecuteCode(3), Guid, "Device seems to be offline."));
                return;
            }

            try
            {
                // getUnhandledAlerts catches errors inside each of its sections itself, so this
                // catch only sees exceptions raised outside them.
                result = getUnhandledAlerts(targetIp, snmp);
            }
            catch (Exception ex)
            {
                log4.Error("StratusAvanceAlert main", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(this.ExecuteCode(3), Guid, "Could not read status information."));
                return;
            }

            if (result.error)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), this.mValues));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), this.mValues));
            }
        }

        /// <summary>
        /// Builds the report in three independent sections: name, overall status and alert table. A
        /// failure in one section is logged and noted in the text without stopping the next, so a
        /// partial report is still returned. error is set by an unreadable or non-Healthy status,
        /// an unreadable table, or any row that is not clear or information. A missing name alone
        /// does not set it.
        /// </summary>
        private ElementResult getUnhandledAlerts(IPAddress targetIp, SNMP snmp)
        {
            ElementResult result;
            result.message = new StringBuilder();
            result.error = false;

            Variable[,] table;

            // Get System Name
            try
            {
                // The name only decorates the header line. When it cannot be read, the header is
                // written without it.
                String sn = snmp.getSNMPValue(targetIp, SYSTEM_NAME);

                result.message.AppendLine("Check on Stratus Avance Server ( " + sn + " )");
            }
            catch (Exception ex)
            {
                log4.Error("StratusAvanceAlert model", ex);

                result.message.AppendLine("Check on Stratus Avance Server");
            }

            // Get device status
            try
            {
                OverallState st = OverallState.Unsupported;

                // A non-numeric reply makes int.Parse throw, which is handled as an unreadable
                // status. A reply of 7 is not defined, so st stays Unsupported and the report says
                // no status information is available.
                int retval = int.Parse(snmp.getSNMPValue(targetIp, OVERALL_STATUS));

                if (Enum.IsDefined(typeof(OverallState), retval))
                {
                    st = (OverallState)retval;
                }

                if (st == OverallState.Unsupported)
                {
                    result.error = true;
                    result.message.AppendLine("No status information available");
                }
                else
                {
                    // Only Healthy leaves the flag clear. SystemFault and SystemDown still print
                    // their name, for example "Status is SystemDown".
                    if (st != OverallState.Healthy)
                    {
                        result.error = true;
                    }
                    result.message.AppendLine("Status is " + st.ToString());
                }
            }
            catch (Exception ex)
            {
                result.error = true;
                log4.Error("StratusAvanceAlert status", ex);

                result.message.AppendLine("Status: Could not read value");
            }

            table = null;
            try
            {
                // Get the alert table
                table = snmp.getSNMPTable(targetIp, ALERT_TABLE, "public");

                // get number of rows => number of alerts
                int no_of_alerts = table.GetLength(0);
                if (no_of_alerts == 0)
                {
                    result.message.AppendLine("No alerts available");
                    // Returning here skips the unhandled-count line, but any status error set
                    // earlier stays in the result.
                    return result;
                }

                int unhandled_alerts = 0;
                for (int i = 0; i < no_of_alerts; i++)
                {
                    String alert_type = table[i, ALERT_TYPE - 1].Data.ToString();
                    String alert_source = table[i, ALERT_SOURCE - 1].Data.ToString();
                    String alert_date = table[i, ALERT_DATE - 1].Data.ToString();
                    String alert_message = table[i, ALERT_MSG - 1].Data.ToString();
                    AlertSeverity alert_severity = AlertSeverity.clear;

                    // A non-numeric severity throws out of the loop, so later rows are not
                    // reported and the catch marks the whole table as unreadable.
                    int retval = int.Parse(table[i, ALERT_SEVERITY - 1].Data.ToString());

                    // Severity 4 maps to serious and is reported, 0 and 1 are skipped without
                    // being counted, and 9 is undefined and goes to the else branch.
                    if (Enum.IsDefined(typeof(AlertSeverity), retval))
                    {
                        alert_severity = (AlertSeverity)retval;

                        // Skip ok messages
                        if (alert_severity == AlertSeverity.clear || alert_severity == AlertSeverity.information)
                        {
                            continue;
                        }

                        unhandled_alerts++;

                        result.error = true;
                        result.message.AppendLine(String.Format(MSG_FORMAT, 
                                                                alert_date, 
                                                                alert_source, 
                                                                alert_severity,
                                                                alert_message,
                                                                alert_type));
                    }
                    else
                    {
                        // An undefined severity is reported with its raw number, for example "N/A
                        // (9)". It sets the error flag but is not added to unhandled_alerts.
                        result.error = true;
                        result.message.AppendLine(String.Format(MSG_FORMAT,
                                                                alert_date,
                                                                alert_source, 
                                                                "N/A (" + retval.ToString() + ")", 
                                                                alert_message, 
                                                                alert_type));
                    }
                }

                if (unhandled_alerts == 0) {
                    result.message.AppendLine("No unhandled alerts available");
                }
            }
            catch (Exception ex)
            {
                result.error = true;

                log4.Error("StratusAvanceAlert table", ex);
                result.message.AppendLine("Could not read alerts");
            }

            return result;
        }

        /// <summary>
        /// When the ip parameter is empty, action returns without firing any event.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// Carries the report text and the failure flag from getUnhandledAlerts to action. A true
        /// error selects the failed event.
        /// </summary>
        private struct ElementResult
        {
            public StringBuilder message;
            public bool error;
        }
    }
}
