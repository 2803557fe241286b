/*
 * Polls a device's temperature over SNMP and reports the outcome as a success or failure event.
 * action reads the ip and maxTemp parameters, plus an optional community, and queries one OID,
 * falling back to a second OID if the first read or parse throws. Readings 1–5 are treated as a
 * status code; any other value is treated as a temperature in degrees and compared against
 * maxTemp.
 */
using System;
using System.Collections.Generic;
using System.Net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;

namespace QuaneVex.Agents.CiscoRouterTempAgent
{
    public enum TempStatus
    {
        NORMAL = 1, WARNING = 2, CRITICAL = 3, SHUTDOWN = 4, NOT_PRESENT = 5
    }

    [DataTypes.Agents.Agent("CiscoRouterTempAgent", "1DF40CCA-422B-42fb-8DE1-4CB1BC31A0D0", true, Author = "Alex Example", Version = "1.0", CreateDate = "18.11.2010", Category = "Network")]
    public class CiscoRouterTempAgent : GenericAgent
    {
        private const string TEMP = ".1.3.6.1.4.1.9.9.13.1.3.1.6.1";
        private const string TEMP_ALT = ".1.3.6.1.4.1.9.9.13.1.3.1.3.1";

        public override void action()
        {
            // If ip or maxTemp is empty, the method returns without firing any event.
            if (!noArgs()) return;

            IPAddress ip = IPAddress.Parse(Parameter["ip"]);
            int maxTemp = int.Parse(Parameter["maxTemp"]);
            // This default stays in place when looking up community throws, because the catch is
            // empty.
            string community = "public";
            try
            {
                community = Parameter["community"];
            }
            catch { }
            SNMP snmp = new SNMP();
            int temparature = 0;
            try
            {
                temparature = int.Parse(snmp.getSNMPValue(ip, TEMP, community));
            }
            catch (Exception)
            {
                // If the fallback read or parse also throws, the exception propagates out of
                // action.
                temparature = int.Parse(snmp.getSNMPValue(ip, TEMP_ALT, community));
            }


            // For example, a reading of 2 fires a WARNING failure, while a reading of 45 with
            // maxTemp 40 falls to default and fails. A true temperature of 1 to 5 would be read as
            // a status.
            switch ((TempStatus)temparature)
            {
                case TempStatus.NORMAL: FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, "Temp OK")); break;

                case TempStatus.WARNING:
                case TempStatus.CRITICAL:
                case TempStatus.SHUTDOWN:
                case TempStatus.NOT_PRESENT: FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, "Temp ERROR, Status is : " + ((TempStatus)temparature).ToString())); break;

                default:
                    {
                        MeasurementValues go = new MeasurementValues(maxTemp, MeasurementUnit.DEGREE);
                        go.setValue("Temperature ", temparature);
                        // A reading equal to maxTemp still counts as OK.
                        if (temparature > maxTemp) FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, "Temp too high: " + temparature,go));
                        else FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, "Temp OK : " + temparature, go));
                    }
                    break;
            }
        }

        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new NotSupportedException();
        }

        private bool noArgs()
        {
            return (!(isParameterEmpty("ip") || isParameterEmpty("maxTemp")));
        }
    }
}
