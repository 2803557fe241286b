/*
 * Checks a device's free RAM over SNMP against a percentage threshold and reports the result
 * through success or failure events. action first requires the ramUsage and ip parameters via
 * no_arguments, then resolves the host and pings it, and only then queries the device. The value
 * at RAM_USAGE is treated as free memory and divided by the value at RAM_TOTAL to get a free
 * percentage.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using log4net;

namespace QuaneVex.Agents.QnapRAMAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("QnapRAMAgent", "8E80F274-FB20-4e61-A580-EA9094B07D22", true, Author = "Alex Sample", Version = "1.0",
        CreateDate = "21.03.2011", Category = "Network")]
    public class QnapRAMAgent : Agent.Generics.GenericAgent
    {

        private const string MODEL_NAME = ".1.3.6.1.4.1.24681.1.2.12.0";
        private const string RAM_USAGE = ".1.3.6.1.4.1.24681.1.2.3.0";
        private const string RAM_TOTAL = ".1.3.6.1.4.1.24681.1.2.2.0";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QnapRAMAgent));

        public override void action()
        {

            // When either required parameter is empty, the method returns without firing any
            // event.
            if (no_arguments() == true)
            {
                return;
            }
            // The threshold is a percentage of free RAM; a result below it is reported as a
            // failure.
            double ramUsage = 20;
            // If the parameter does not parse, ramUsage keeps its default of 20.
            if (!double.TryParse(this.Parameter["ramUsage"], out ramUsage))
                ramUsage = 20;
            IPAddress queryip = null;
            SNMP snmp;
            DataTypes.Agents.MeasurementValues mv;
            string currentRamUsage;
            try
            {
                mv = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.Percent);

                snmp = new SNMP();
                if (!IPAddress.TryParse(this.Parameter["ip"].ToString(), out queryip))
                {
                    // A non-literal value is resolved through DNS and the first returned address
                    // is used; a lookup error is caught below and reported as offline.
                    queryip = System.Net.Dns.GetHostEntry(this.Parameter["ip"]).AddressList[0];

                }

                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                // A ping must succeed before any SNMP query is sent; otherwise the method reports
                // the device offline with code 3 and stops.
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(queryip);
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                {
                    FireExecuteSuccessEvent(this, new DataTypes.Events.ExecuteEventArgs(this.ExecuteCode(3), this.Guid, "Device seems to be offline."));
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any error while parsing, resolving or pinging lands here, so setup errors and
                // unreachable hosts are both reported with code 3.
                log4.Error("QnapRAM IP Block", ex);
                FireExecuteFailedEvent(this, new DataTypes.Events.ExecuteEventArgs(this.ExecuteCode(3), this.Guid, "Device seems to be offline."));
                return;
            }
            // Set before the try so the catch can log the last raw SNMP string, even if the first
            // query fails.
            currentRamUsage = String.Empty;
            try
            {
                String deviceName = snmp.getSNMPValue(queryip, MODEL_NAME);
                currentRamUsage = snmp.getSNMPValue(queryip, RAM_USAGE);
                if (currentRamUsage.Contains("MB"))
                {
                    // Everything from "MB" onward is cut off and the rest trimmed, so "512 MB"
                    // becomes "512".
                    currentRamUsage = currentRamUsage.Substring(0, currentRamUsage.IndexOf("MB")).Trim();
                }
                // A comma is swapped for a dot and double.Parse reads the value with the invariant
                // culture, so "512.5" and "512,5" both give 512.5 under any culture.
                if (currentRamUsage.Contains(","))
                {
                    currentRamUsage = currentRamUsage.Replace(",", ".");
                }
                log4.Debug("freeMemoryRAW:" + currentRamUsage);
                double freeMemory = double.Parse(currentRamUsage, CultureInfo.InvariantCulture);
                log4.Debug("freeMemory:" + freeMemory.ToString());
                // The same variable is reused for the total, so an error from here on logs the
                // total's raw string.
                currentRamUsage = snmp.getSNMPValue(queryip, RAM_TOTAL);
                if (currentRamUsage.Contains("MB"))
                {
                    currentRamUsage = currentRamUsage.Substring(0, currentRamUsage.IndexOf("MB")).Trim();
                }
                if (currentRamUsage.Contains(","))
                {
                    currentRamUsage = currentRamUsage.Replace(",", ".");
                }
                log4.Debug("totalMemoryRAW:" + currentRamUsage);
                double totalMemory = double.Parse(currentRamUsage, CultureInfo.InvariantCulture);
                log4.Debug("totalMemory:" + totalMemory.ToString());
                // Example: free 300 and total 2048 give 14.648…, rounded to 14.6; with the default
                // threshold of 20 this fails with code 1. Free 512 gives 25.0 and succeeds with
                // code 2. A total of 0 yields infinity or NaN, neither of which compares below the
                // threshold.
                double freePercent = (freeMemory / totalMemory) * 100;
                freePercent = Math.Round(freePercent, 1);
                mv.setValue("Free RAM ", freePercent, 0d);
                if (freePercent < ramUsage)
                {
                    FireExecuteFailedEvent(this, new DataTypes.Events.ExecuteEventArgs(this.ExecuteCode(1), this.Guid, "Free RAM of device(" + deviceName + ")is too low " + freePercent.ToString() + " %", mv));
                    return;
                }
                else
                {
                    FireExecuteSuccessEvent(this, new DataTypes.Events.ExecuteEventArgs(this.ExecuteCode(2), this.Guid, "Free RAM of device(" + deviceName + ")is OK " + freePercent.ToString() + " %", mv));
                    return;
                }

            }
            catch (Exception ex)
            {
                // Parse errors from double.Parse and SNMP errors end here and are reported with
                // code 3.
                log4.Error("QnapRAM SNMP Values " + currentRamUsage, ex);
                FireExecuteFailedEvent(this, new DataTypes.Events.ExecuteEventArgs(this.ExecuteCode(3), this.Guid, "Could not read ram usage."));
            }
        }

        public bool no_arguments()
        {
            // True when either of the two parameters that action needs is empty.
            if (this.isParameterEmpty("ramUsage") || (this.isParameterEmpty("ip")))
            {
                return true;
            }
            return false;
        }
    }
}
