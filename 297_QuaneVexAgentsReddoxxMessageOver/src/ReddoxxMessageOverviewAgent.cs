/*
 * Polls a mail device over SNMP for four message counters (sent inbound and outbound, received
 * inbound and outbound) and reports how far each has grown since the previous run, measured
 * against configurable limits. Each call to action restores the previous readings from the
 * database and resolves and pings the device. It then reads and parses the sent pair and then the
 * received pair, and compares each difference with maxSent or maxReceived. Finally it stores the
 * new readings as the baseline for the next run. Problems at any stage are logged, set the failed
 * flag and add a line to one text report, which a single success or failure event then carries
 * together with the measured differences.
 */
using System;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Enums;
using System.Runtime.InteropServices;
using QuaneVex.Agent.Common;
using log4net;
using System.Net;

namespace QuaneVex.Agents.ReddoxxMessageOverviewAgent
{
    [AgentAttribute("ReddoxxMessageOverviewAgent", "10A41440-FB6F-49cf-A458-E16FCDD79082", true,
        Author = "Jane Doe",
         Version = "1.0",
         CreateDate = "10.10.2010", Category = "Network")]
    public class ReddoxxMessageOverviewAgent : GenericAgent
    {
        /// <summary>
        /// These are the previous counter readings, kept between runs and mirrored to the database
        /// under keys built from Guid. A value of -1 means there is no usable baseline, so the next
        /// run only reports that monitoring started for that pair.
        /// </summary>
        int lastReceivedIn = -1;
        int lastReceivedOut = -1;
        int lastSentIn = -1;
        int lastSentOut = -1;


        /// <summary>
        /// These are the SNMP OIDs passed to getSNMPValue; the sent pair is read first and the
        /// received pair second.
        /// </summary>
        private const string REDDOXX_MSG_SENT_IN = ".1.3.6.1.4.1.31581.2.2.1";
        private const string REDDOXX_MSG_SENT_OUT = ".1.3.6.1.4.1.31581.2.2.2";

        private const string REDDOXX_MSG_RCV_IN = ".1.3.6.1.4.1.31581.1.2.1";
        private const string REDDOXX_MSG_RCV_OUT = ".1.3.6.1.4.1.31581.1.2.2";


	private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxMessageOverviewAgent));

        /// <summary>
        /// Runs one polling cycle. It depends on the last* fields and on the database values
        /// written by the previous cycle, so the first call for a Guid only sets a baseline.
        /// </summary>
        public override void action()
        {
            // Unless ip, maxSent and maxReceived are all set, the cycle returns without firing any
            // event.
            if (!allArgs())
            {
                return;
            }

            // The defaults of 20 are overwritten whenever the parameter is present. int.TryParse
            // writes 0 into its target when the text is not a number, so a non-numeric limit
            // becomes 0 rather than 20.
            int maxReceived = 20;
            int maxSent = 20;

            if (!isParameterEmpty("maxSent"))
            {
                int.TryParse(Parameter["maxSent"], out maxSent);
            }


            if (!isParameterEmpty("maxReceived"))
            {
                int.TryParse(Parameter["maxReceived"], out maxReceived);
            }


            // A database read failure is only logged, and the fields keep whatever values they
            // held when the exception occurred.
            try
            {
                readDatabaseValues();
            }
            catch (Exception ex)
            {
                log4.Error("ReddoxMessage read Database error",ex);
            }
            IPAddress ipadd = null;
            DataTypes.Agents.MeasurementValues values;
            SNMP snmp;
            try
            {
                values = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Amount);
                snmp = new SNMP(2);
                // A literal address is used as it is; otherwise the name is resolved through DNS
                // and the first returned address is used.
                if (!IPAddress.TryParse(Parameter["ip"].ToString(), out ipadd))
                    ipadd = Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                // If the device is unreachable, the cycle ends with a success event carrying
                // ExecuteCode(3). If this block throws, the cycle ends with a failure event
                // carrying the same code and text. Neither path changes the stored baselines.
                if (!snmp.isDeviceOnline(ipadd))
                {
                    FireExecuteSuccessEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                    return;
                }
            }
            catch (Exception e)
            {
                log4.Error("ReddoxxMessage IP Block", e);
                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(ExecuteCode(3), Guid, "Device seems to be offline."));
                return;
            }

            // sb collects every line of the final report, and failed decides whether that report
            // goes out as a success or a failure event.
            StringBuilder sb = new StringBuilder();
            bool failed = false;

            string readValue = string.Empty;
            string sentValue = string.Empty;
            // Both strings start empty, so if this read throws, the later int.Parse calls fail on
            // empty text and the parse block adds its own message as well.
            try
            {

                readValue = snmp.getSNMPValue(ipadd, REDDOXX_MSG_SENT_IN);
                sentValue = snmp.getSNMPValue(ipadd, REDDOXX_MSG_SENT_OUT);
            }
            catch (Exception e)
            {
                failed = true;

                log4.Error("ReddoxxMessage getSent",e);
                sb.AppendLine("Could not read messages sent inbound/outbound. Is snmp activated in config? Please check the snmp configuration chapter at reddox support center http://support.reddoxx.net/manual/index.php?c=admin&l=de&b=2028&s=__RefHeading__4142_2087378751");
            }

            // These two variables hold the sent-counter readings, with -1 marking one that could
            // not be parsed. Both parses share one try, so if only the second fails, the first
            // parsed value is kept and only the outbound one stays at -1.
            int readReceivedIn = -1;
            int readReceivedOut = -1;
            try
            {
                readReceivedIn = int.Parse(readValue);
                readReceivedOut = int.Parse(sentValue);
            }
            catch (Exception e)
            {
                log4.Error("ReddoxxMessage parsingValue sent",e);

                failed = true;
                sb.AppendLine("Could not read messages sent from snmp. RAW values are  : In " + readReceivedIn.ToString() + ", Out " + readReceivedOut.ToString());
            }

            try
            {
                // Differences are computed only when both previous sent readings exist; otherwise
                // this cycle just records the current readings as the starting point.
                if (lastSentIn == -1 || lastSentOut == -1)
                {
                    sb.AppendLine("Monitoring started on messages sent");
                }
                else
                {

                    // A reading of -1 skips that direction entirely, so no value is set and no
                    // threshold line is written for it.
                    if (readReceivedIn != -1)
                    {
                        int valueIn = 0;
                        // The change is the current reading minus the previous one. For example, a
                        // previous value of 90 and a current value of 100 gives 10, which is then
                        // checked against maxSent.
                        valueIn = readReceivedIn - lastSentIn;
                        values.setValue("Messages Sent IN", valueIn);
                        // Only a difference strictly greater than maxSent fails. For example, 20
                        // against a maxSent of 20 is reported OK, while 21 fails.
                        if (valueIn > maxSent)
                        {
                            failed = true;
                            sb.AppendLine("Messages Sent Inbound too high : " + valueIn.ToString() + " Thresshold is " + maxSent.ToString());
                        }
                        else
                        {
                            sb.AppendLine("Messages Sent Inbound OK : " + valueIn.ToString() + " Thresshold is " + maxSent.ToString());
                        }
                    }

                    if (readReceivedOut != -1)
                    {
                        int valueOut = 0;
                        valueOut = readReceivedOut - lastSentOut;
                        values.setValue("Messages Sent OUT", valueOut);
                        if (valueOut > maxSent)
                        {
                            failed = true;
                            sb.AppendLine("Messages Sent Outbound too high : " + valueOut.ToString() + " Thresshold is " + maxSent.ToString());
                        }
                        else
                        {
                            sb.AppendLine("Messages Sent Outbound OK : " + valueOut.ToString() + " Thresshold is " + maxSent.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ReddoxxMessage analyzing values sent",e);
                failed = true;
                sb.AppendLine("Could not analyze messages sent from snmp. Please check the SE-3 logs for more information.");
            }




            try
            {
                readValue = snmp.getSNMPValue(ipadd, REDDOXX_MSG_RCV_IN);
                sentValue = snmp.getSNMPValue(ipadd, REDDOXX_MSG_RCV_OUT);
            }
            catch (Exception e)
            {
                failed = true;
                log4.Error("ReddoxxMessage getMessages rec",e);
                sb.AppendLine("Could not read messages received inbound/outbound.");
            }

            // These hold the received-counter readings and follow the same -1 rule and shared-try
            // behaviour as the sent pair.
            int sentValueIn = -1;
            int sentValueOut = -1;

            try
            {
                sentValueIn = int.Parse(readValue);
                sentValueOut = int.Parse(sentValue);
            }
            catch (Exception e)
            {
                log4.Error("ReddoxxMessage parsingValue rec",e);
                failed = true;
                sb.AppendLine("Could not read messages received from snmp. RAW values are  : In " + sentValueIn.ToString() + ", Out " + sentValueOut.ToString());
            }

            try
            {
                // The same baseline rule as for the sent counters applies here, using
                // lastReceivedIn and lastReceivedOut.
                if (lastReceivedIn == -1 || lastReceivedOut == -1)
                {
                    sb.AppendLine("Monitoring started on messages received");
                }
                else
                {

                    if (sentValueIn != -1)
                    {
                        int valueIn = 0;
                        // The same rule applies here: current minus previous. A previous value of
                        // 50 and a current value of 75 gives 25, which is then checked against
                        // maxReceived.
                        valueIn = sentValueIn - lastReceivedIn;
                        values.setValue("Messages Received IN", valueIn);
                        if (valueIn > maxReceived)
                        {
                            failed = true;
                            sb.AppendLine("Messages Received Inbound too high : " + valueIn.ToString() + " Thresshold is " + maxReceived.ToString());
                        }
                        else
                        {
                            sb.AppendLine("Messages Received Inbound OK : " + valueIn.ToString() + " Thresshold is " + maxReceived.ToString());
                        }
                    }

                    if (sentValueOut != -1)
                    {
                        int valueOut = 0;
                        valueOut = sentValueOut - lastReceivedOut;
                        values.setValue("Messages Received OUT", valueOut);
                        // A negative difference is never above the limit. For example, if the
                        // counter drops from 300 to 10, the result is -290 and is reported as OK.
                        if (valueOut > maxReceived)
                        {
                            failed = true;
                            sb.AppendLine("Messages Received Outbound too high : " + valueOut.ToString() + " Thresshold is " + maxReceived.ToString());
                        }
                        else
                        {
                            sb.AppendLine("Messages Received Outbound OK : " + valueOut.ToString() + " Thresshold is " + maxReceived.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ReddoxxMessage analyzing values received",e);
                failed = true;
                sb.AppendLine("Could not analyze messages received from snmp. Please check the SE-3 logs for more information.");
            }

            // The new readings always become the baseline, including any -1 from a failed parse.
            // That puts the pair back into the monitoring-started state on the next cycle, because
            // one -1 on either side is enough.
            try
            {
                lastReceivedIn = sentValueIn;
                lastReceivedOut = sentValueOut;
                lastSentIn = readReceivedIn;
                lastSentOut = readReceivedOut;

                // Each key joins a fixed prefix to Guid, so every agent instance keeps its own
                // four values. readDatabaseValues reads these same keys.
                saveInDB("RecIn" + Guid, lastReceivedIn.ToString());
                saveInDB("RecOut" + Guid, lastReceivedOut.ToString());
                saveInDB("SentIn" + Guid, lastSentIn.ToString());
                saveInDB("SentOut" + Guid, lastSentOut.ToString());
            }
            catch (Exception e)
            {
                // A save failure is only logged. The fields already hold the new readings, so a
                // later cycle in the same process still uses them.
                log4.Error("ReddoxxMessage save values",e);
            }

            // Both events use code 0 and carry the report and values. values holds only the
            // differences that were actually computed in this cycle.
            if (failed)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, sb.ToString(), values));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, sb.ToString(), values));
            }


        }

	/// <summary>
	/// Restores the four baselines written by the save step of the previous cycle. int.TryParse
	/// leaves 0 in any field whose stored text is not a number, so only a stored "-1" leads to the
	/// monitoring-started branch.
	/// </summary>
	private void readDatabaseValues()
	{
		int.TryParse(readDbColumn("RecIn" + Guid), out lastReceivedIn);
		int.TryParse(readDbColumn("RecOut" + Guid), out lastReceivedOut);
		int.TryParse(readDbColumn("SentIn" + Guid), out lastSentIn);
		int.TryParse(readDbColumn("SentOut" + Guid), out lastSentOut);
	}

        /// <summary>
        /// Requires all three parameters, so once this passes, the later isParameterEmpty checks
        /// for maxSent and maxReceived always find a value.
        /// </summary>
        private bool allArgs()
        {
            return !isParameterEmpty("ip") && !isParameterEmpty("maxSent") && !isParameterEmpty("maxReceived");
        }
    }
}
