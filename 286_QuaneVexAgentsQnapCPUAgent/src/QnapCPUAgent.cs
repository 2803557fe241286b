/*
 * Checks a network device's CPU load over SNMP and reports the result to the server through
 * execute events. action first uses no_arguments to require the "cpuUsage" and "ip" parameters,
 * then resolves and pings the host, reads the model and load values, cleans up the load text and
 * compares it with the threshold. Results use ExecuteCode 1 for load too high, 2 for OK and 3 for
 * unreachable or unreadable. getList and getConfigurations throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;

namespace QuaneVex.Agents.QnapCPUAgent
{

    /// <summary>QnapCPUAgent</summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("QnapCPUAgent", "816FCAFF-1FA9-4085-805A-10FAD48AA54F",
        true, Author = "Alex Sample", Version = "1.0", CreateDate = "21.03.2011",
        Category = "Network")]
    public class QnapCPUAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger (typeof(QnapCPUAgent));
        private const string MODEL_NAME = ".1.3.6.1.4.1.24681.1.2.12.0";
        private const string CPU_USAGE = ".1.3.6.1.4.1.24681.1.2.1.0";

        /// <summary>
        /// Action method of agent. Will be triggered by the server.
        /// </summary>
        public override void action ()
        {
            // If either parameter is empty, the method returns without firing any event.
            if (no_arguments ())
                return;
            
            double threshold = 80;
            // TryParse sets threshold to 0 when it fails, so 80 must be restored; for example
            // "abc" gives 0, then 80.
            if (!Double.TryParse (Parameter ["cpuUsage"], out threshold))
                threshold = 80;
            IPAddress ipadress = null;
            SNMP snmp;
            MeasurementValues val;
            string cpuValue;

            try {
                val = new MeasurementValues(MeasurementUnit.millibytesPerSekundRed);
                snmp = new SNMP ();
                if (!IPAddress.TryParse (Parameter ["ip"].ToString (), out ipadress)) {
                    // A host name that is not an IP literal is resolved through DNS, and only its
                    // first address is used.
                    ipadress = System.Net.Dns.GetHostEntry (Parameter ["ip"]).AddressList [0];
                }

                Ping ping = new Ping ();
                PingReply pingreply = ping.Send (ipadress);

                // A failed ping fires a success event with code 3, while an exception in this
                // block fires a failed event with code 3.
                if (pingreply.Status != IPStatus.Success) {
                    FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                    return;
                }
            } catch (Exception e) {
                log4.Error ("QnapCPU IP Block", e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                return;
            }

            // This is set before the SNMP block so the catch can log the raw value even when a
            // read throws.
            cpuValue = string.Empty;

            try {
                string model = snmp.getSNMPValue (ipadress, MODEL_NAME);

                cpuValue = snmp.getSNMPValue (ipadress, CPU_USAGE);

                //Recognize if the value has tailings like 'percent'
                if(cpuValue.Contains ("%")) {
                    // Keeps only the text before the first "%", so "12 %" becomes "12".
                    cpuValue = cpuValue.Substring (0, cpuValue.IndexOf ("%")).Trim ();
                }
                if (cpuValue.Contains (".")) {
                    // Makes the text parse under the current culture; for example "12.5" becomes
                    // "12,5" where the decimal separator is a comma.
                    cpuValue = cpuValue.Replace (".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                }

                double cpuUsage = Double.Parse (cpuValue, CultureInfo.CurrentCulture); 
                val.setValue("CPU Load", cpuUsage, threshold);
                // The comparison is strict, so a load of exactly 80 against a threshold of 80 is
                // reported as OK with code 2.
                if (cpuUsage > threshold) {
                    FireExecuteFailedEvent (this, new ExecuteEventArgs (ExecuteCode (1), Guid, "CPU Load of device(" + model + ") is too high: " + cpuUsage.ToString () + "%",val));
                } else {
                    FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(2), Guid, "CPU Load of device(" + model + ") is OK",val));
                }
            } catch (Exception e) { 
                // A failed SNMP read or a value that still cannot be parsed ends here with code 3.
                log4.Error ("QnapCPU SNMP Values " + cpuValue, e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Could not read cpu usage."));
            }
        }
        #region implemented abstract members of GenericAgent

        /// <summary>Provides additional information for the gui</summary>
        /// <param name="information">Information.</param>
        public override string getList (string information)
        {
            throw new System.NotImplementedException ();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations ()
        {
            throw new NotImplementedException ();
        }
        #endregion

        #region private helpers

        /// <summary>Check the arguments</summary>
        public bool no_arguments ()
        {
            // Both parameters must be present for action to run.
            if (isParameterEmpty("cpuUsage") || isParameterEmpty("ip"))
                return true;
            return false;
        }
        #endregion
    }
}
