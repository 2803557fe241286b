/*
 * Polls a mail-security appliance over SNMP and reports its message, connection, traffic and
 * detection counters to the agent framework. The agent's action reads the ip and optional
 * community parameters and hands them to NetMailSecureMessageFuncs. It then turns the returned
 * AgentResult into a success or failure event carrying the text message and the measurement
 * values. The helper first validates the address and checks reachability, then reads two groups of
 * counters. Each counter goes into named measurement values, human-readable lines and a JSON
 * object that is appended to the end of the message text. Any failing step sets IsError, and that
 * flag alone decides which event fires.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System;
using System.Net;

namespace QuaneVex.Agents.NetmailSecureMessageAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("NetmailSecureMessageAgent", "D565F454-248A-493e-8187-921FC3583CDD", true, Author = "Alex Miller", Version = "1.0", CreateDate = "08.08.2013", Category = "Network")]
    public class NetmailSecureMessageAgent : GenericAgent
    {
        /// <summary>
        /// One helper per agent instance, reused on every action call, so its json field lives as
        /// long as the agent.
        /// </summary>
        NetMailSecureMessageFuncs funcs = new NetMailSecureMessageFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailSecureMessageAgent));

        public override void action()
        {
            // Without an ip parameter the agent returns at once and fires no event of either kind.
            if (no_args())
            {
                return;
            }

            AgentResult result = new AgentResult();

            // Default measurements, sent with the event when the helper throws or returns a result
            // whose MValues is null.
            MeasurementValues mValues = new MeasurementValues(MeasurementUnit.BitPerSecond);

            try
            {
                String ip = this.Parameter["ip"];
                // The SNMP community falls back to "public" when no community parameter is set.
                String community = "public";
                // Any exception while reading the optional community parameter is ignored, and the
                // default above stays in place.
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = this.Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                // The helper reports bad addresses, offline devices and unreadable counters
                // through result.IsError rather than by throwing; the outer catch handles only
                // what escapes it.
                result = funcs.getNetmailSecureMessageInfo(ip, community);
                if (result.MValues != null)
                {
                    mValues = result.MValues;
                }

            }
            catch (Exception e)
            {
                // At this point result is still the fresh AgentResult created above, so the
                // failure event carries only this line and the default, empty measurements.
                log4.Error("NetmailSecureMessage main", e);
                result.IsError = true;
                result.Message.AppendLine("No information was available from Netmail Secure device!");
            }

            // Both events carry the whole message and whatever measurements were gathered, so a
            // read that failed halfway still delivers the counters set before the failure.
            if (result.IsError)
            {
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, result.Message.ToString(), mValues));
            }
            else
            {
                this.FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, this.Guid, result.Message.ToString(), mValues));
            }
        }

        public override string getList(string information)
        {
            // This agent offers no list lookup; any caller gets NotSupportedException.
            throw new NotSupportedException();
        }

        private bool no_args()
        {
            // The ip parameter is the only one the agent requires; community is optional.
            return isParameterEmpty("ip");
        }
    }

    /// <summary>
    /// Reads the appliance counters by fixed OIDs and builds the AgentResult that the agent turns
    /// into an event.
    /// </summary>
    class NetMailSecureMessageFuncs
    {
        /// <summary>
        /// Replaced with a new object in each call to getNetmailSecureMessageInfo once the
        /// availability checks finish, and dumped at the end of the message text.
        /// </summary>
        Newtonsoft.Json.Linq.JObject json;
        /// <summary>
        /// Every OID ends in .0, the SNMP suffix for a scalar instance, so each constant names one
        /// value fetched with a single get.
        /// </summary>
        const string ACCEPTED_REMOTE = ".1.3.6.1.4.1.27912.1.2.1.26.0"; // message info
        const string DELIVERED_RELAY = ".1.3.6.1.4.1.27912.1.2.1.22.0"; 
        const string DELIVERED_LOCAL = ".1.3.6.1.4.1.27912.1.2.1.18.0"; 

        const string TOTAL_REMOTE = ".1.3.6.1.4.1.27912.1.2.1.32.0"; // connection into system
        const string TRUSTED_REMOTE_CONN = ".1.3.6.1.4.1.27912.1.2.1.33.0"; 
        const string ACCEPTED_REMOTE_CONN = ".1.3.6.1.4.1.27912.1.2.1.34.0";
        const string REJECTED_REMOTE_CONN = ".1.3.6.1.4.1.27912.1.2.1.35.0";
        const string BLOCKED_REMOTE_CONN = ".1.3.6.1.4.1.27912.1.2.1.36.0";

        /// <summary>
        /// This counter is reported in kilobytes and appears only in the message text and the JSON,
        /// never as a measurement value.
        /// </summary>
        const string TRAFFIC_KBYTES = ".1.3.6.1.4.1.27912.1.2.1.23.0"; // traffic

        const string AV_DETECTED_IN = ".1.3.6.1.4.1.27912.1.2.12.9.0"; //1.3.6.1.4.1.27912.1.2.12.9.0 - antivirus detection
        const string AV_DETECTED_OUT = ".1.3.6.1.4.1.27912.1.2.12.10.0"; 

        const string ATT_DETECTED_IN = ".1.3.6.1.4.1.27912.1.2.13.9.0"; // 1.3.6.1.4.1.27912.1.2.13.9.0 / 1.3.6.1.4.1.27912.1.2.13.10.0 = detection of attachements
        const string ATT_DETECTED_OUT = ".1.3.6.1.4.1.27912.1.2.13.10.0";

        const string ASPAM_DETECTED_IN = ".1.3.6.1.4.1.27912.1.2.14.9.0"; // 1.3.6.1.4.1.27912.1.2.14.9.0 / 1.3.6.1.4.1.27912.1.2.14.10.0 = detected by anti-spam
        const string ASPAM_DETECTED_OUT = ".1.3.6.1.4.1.27912.1.2.14.10.0";

        const string CF_DETECTED_IN = ".1.3.6.1.4.1.27912.1.2.15.9.0"; // 1.3.6.1.4.1.27912.1.2.15.9.0 / 1.3.6.1.4.1.27912.1.2.15.10.0 = detected by content filter
        const string CF_DETECTED_OUT = ".1.3.6.1.4.1.27912.1.2.15.10.0";

        /// <summary>
        /// Uses the agent's type as logger name, so helper errors are logged under the same logger
        /// as the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailSecureMessageAgent));

        public AgentResult getNetmailSecureMessageInfo(String ip, String community)
        {
            AgentResult result = new AgentResult();
            // Starts with an empty measurement set, so this method never hands the agent a null
            // MValues.
            result.MValues = new MeasurementValues(MeasurementUnit.BitPerSecond);
            IPAddress ipadress = null;
            SNMP snmp = new SNMP(1);
            snmp.Timeout = 10000;
            //////////////////////////////////////////////////////////////////////////////////
            // CHECKING VALID AND AVAILABILITY
            //////////////////////////////////////////////////////////////////////////////////
            try
            {
                // The header is written before any check, so it heads the message even when a
                // check fails.
                result.Message.AppendLine("Netmail Secure Messages");
                result.Message.AppendLine("--------------------------------------");
                // CHECK IP ADRESS FORMAT
                bool valid = IPAddress.TryParse(ip, out ipadress);
                // The checks form one else-if chain, so only the first failure is reported; an
                // unparsable address skips the online and SNMP probes entirely.
                if (!valid)
                {
                    result.IsError = true;
                    result.Message.AppendLine("No valid ip address has been entered");
                }

                // CHECK IF ONLINE
                else if (!(snmp.isDeviceOnline(ipadress)))
                {
                    result.Message.AppendLine("Device seems to be offline");
                    result.IsError = true;
                }

                // CHECK IF SNMP IS POSSIBLE
                else if (!(snmp.isPossible(ipadress.ToString(), community)))
                {
                    result.IsError = true;
                    result.Message.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                }
                // Runs after the chain whatever its outcome. With an unparsable ip, ipadress is
                // null, ToString throws inside the Add, and the swallowed exception leaves json as
                // a new empty object.
                try
                {
                    json = new Newtonsoft.Json.Linq.JObject();
                    json.Add("IP", ipadress.ToString());
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown by the online or SNMP probes; the JSON object is then
                // not created in this call.
                log4.Error("NetMailSecureAgent checkAvailability", ex);
                result.Message.AppendLine("NetMail Secure device could not be contacted. Please make sure the ip is correct and snmp is activated.");
                result.IsError = true;
            }
            //////////////////////////////////////////////////////////////////////////////////
            // PULLING INFORMATION
            //////////////////////////////////////////////////////////////////////////////////
            if (!result.IsError)
            {
                try
                {
                    // int.Parse throws on a non-numeric reply or one beyond Int32 range; that
                    // jumps to this block's catch, skipping the remaining message, connection and
                    // traffic counters while keeping those already set.
                    int messages = int.Parse(snmp.getSNMPValue(ipadress, ACCEPTED_REMOTE, community));
                    result.MValues.setValue("Accepted Remote Msg", messages);
                    result.Message.AppendLine("   -Accepted remote messages: " + messages);
                    try
                    {
                        // Each Add is wrapped on its own so a JSON problem never stops the counter
                        // reads; json is new for each call, so every key is added once.
                        json.Add("AcceptedRemoteMessages", messages);
                    }
                    catch (Exception)
                    {
                    }

                    int relay = int.Parse(snmp.getSNMPValue(ipadress, DELIVERED_RELAY, community));
                    result.MValues.setValue("Delivered Relay Msg", relay);
                    result.Message.AppendLine("   -Delivered relay messages: " + relay);
                    try
                    {
                        json.Add("DeliveredRelayMessages", relay);
                    }
                    catch (Exception)
                    {
                    }

                    int local = int.Parse(snmp.getSNMPValue(ipadress, DELIVERED_LOCAL, community));
                    result.MValues.setValue("Delivered Local Msg", local);
                    result.Message.AppendLine("   -Delivered local messages: " + local);
                    try
                    {
                        json.Add("DeliveredLocalMessages", local);
                    }
                    catch (Exception)
                    {
                    }

                    // Connection counters follow the message counters in the same block, so a
                    // failed message read also leaves them unread.
                    int remote = int.Parse(snmp.getSNMPValue(ipadress, TOTAL_REMOTE, community));
                    result.MValues.setValue("Total Remote Conns", remote);
                    result.Message.AppendLine("   -Total remote connections: " + remote);
                    try
                    {
                        json.Add("TotalRemoteConnections", remote);
                    }
                    catch (Exception)
                    {
                    }

                    int trusted = int.Parse(snmp.getSNMPValue(ipadress, TRUSTED_REMOTE_CONN, community));
                    result.MValues.setValue("Trusted Remote Conns", trusted);
                    result.Message.AppendLine("   -Trusted remote connections: " + trusted);
                    try
                    {
                        json.Add("TustedRemoteConnections", trusted);
                    }
                    catch (Exception)
                    {
                    }

                    int accepted = int.Parse(snmp.getSNMPValue(ipadress, ACCEPTED_REMOTE_CONN, community));
                    result.MValues.setValue("Accepted Remote Conns", accepted);
                    result.Message.AppendLine("   -Accepted remote connections: " + accepted);
                    try
                    {
                        json.Add("AcceptedRemoteConnections", accepted);
                    }
                    catch (Exception)
                    {
                    }

                    int rejected = int.Parse(snmp.getSNMPValue(ipadress, REJECTED_REMOTE_CONN, community));
                    result.MValues.setValue("Rejected Remote Conns", rejected);
                    result.Message.AppendLine("   -Rejected remote connections: " + rejected);
                    try
                    {
                        json.Add("RejectedRemoteConnections", rejected);
                    }
                    catch (Exception)
                    {
                    }

                    int blocked = int.Parse(snmp.getSNMPValue(ipadress, BLOCKED_REMOTE_CONN, community));
                    result.MValues.setValue("Blocked Remote Conns", blocked);
                    result.Message.AppendLine("   -Blocked remote connections: " + blocked);
                    try
                    {
                        json.Add("BlockedRemoteConnections", blocked);
                    }
                    catch (Exception)
                    {
                    }

                    // Traffic is the last read of this block; a failure here keeps all message and
                    // connection counters read so far.
                    int traffic = int.Parse(snmp.getSNMPValue(ipadress, TRAFFIC_KBYTES, community));
                    result.Message.AppendLine("   -Delivered relay traffic: " + traffic + " kbytes");
                    try
                    {
                        json.Add("DeliveredRelayTraffic", traffic);
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("NetMailSecureAgent messages", ex);
                    result.Message.AppendLine("No message information available");
                    result.IsError = true;
                }
                //////////////////////////////////////////////////////////////////////////////////
                // PULL detection information
                //////////////////////////////////////////////////////////////////////////////////
                try
                {
                    // This block runs even when the message block above failed, so detection
                    // counters can still be reported; a failure in either block sets IsError.
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Detection Information:");
                    // Antivirus
                    result.Message.AppendLine("   AntiVirus");
                    // Each filter is read as an inbound and outbound pair, with the section title
                    // written before the pair so a failed read leaves the title without values.
                    int avDetectionIn = int.Parse(snmp.getSNMPValue(ipadress, AV_DETECTED_IN, community));
                    result.MValues.setValue("AV Detected IN", avDetectionIn);
                    result.Message.AppendLine("     -detected in: " + avDetectionIn);
                    try
                    {
                        json.Add("AVDetectedIn", avDetectionIn);
                    }
                    catch (Exception)
                    {
                    }

                    int avDetectionOut = int.Parse(snmp.getSNMPValue(ipadress, AV_DETECTED_OUT, community));
                    result.MValues.setValue("AV Detected OUT", avDetectionOut);
                    result.Message.AppendLine("     -detected out: " + avDetectionOut);
                    try
                    {
                        json.Add("AVDetectedOut", avDetectionOut);
                    }
                    catch (Exception)
                    {
                    }

                    // Attachement detection
                    result.Message.AppendLine("   Attachement Blocking");
                    // Attachment counters are read only if both antivirus reads succeeded, since
                    // any parse failure jumps to this block's catch.
                    int attDetectionIn = int.Parse(snmp.getSNMPValue(ipadress, ATT_DETECTED_IN, community));
                    result.MValues.setValue("ATT Detected IN", attDetectionIn);
                    result.Message.AppendLine("     -detected in: " + attDetectionIn);
                    try
                    {
                        json.Add("AttachementDetectedIn", attDetectionIn);
                    }
                    catch (Exception)
                    {
                    }

                    int attDetectionOut = int.Parse(snmp.getSNMPValue(ipadress, ATT_DETECTED_OUT, community));
                    result.MValues.setValue("ATT Detected OUT", attDetectionOut);
                    result.Message.AppendLine("     -detected out: " + attDetectionOut);
                    try
                    {
                        json.Add("AttachementDetectedOut", attDetectionOut);
                    }
                    catch (Exception)
                    {
                    }

                    // anti spam
                    result.Message.AppendLine("   Anti Spam");
                    // As above, anti-spam values are reached only when every earlier detection
                    // read parsed.
                    int spamDetectionIn = int.Parse(snmp.getSNMPValue(ipadress, ASPAM_DETECTED_IN, community));
                    result.MValues.setValue("ASPAM Detected IN", spamDetectionIn);
                    result.Message.AppendLine("     -detected in: " + spamDetectionIn);
                    try
                    {
                        json.Add("AntiSpamDetectedIn", spamDetectionIn);
                    }
                    catch (Exception)
                    {
                    }

                    int spamDetectionOut = int.Parse(snmp.getSNMPValue(ipadress, ASPAM_DETECTED_OUT, community));
                    result.MValues.setValue("ASPAM Detected OUT", spamDetectionOut);
                    result.Message.AppendLine("     -detected out: " + spamDetectionOut);
                    try
                    {
                        json.Add("AntiSpamDetectedOut", spamDetectionOut);
                    }
                    catch (Exception)
                    {
                    }

                    //content filter
                    result.Message.AppendLine("   Content Filter");
                    // Content filter reads come last; a failure here still keeps the antivirus,
                    // attachment and anti-spam values already set.
                    int cfDetectionIn = int.Parse(snmp.getSNMPValue(ipadress, CF_DETECTED_IN, community));
                    result.MValues.setValue("CF Detected IN", cfDetectionIn);
                    result.Message.AppendLine("     -detected in: " + cfDetectionIn);
                    try
                    {
                        json.Add("ContentFilterDetectedIn", cfDetectionIn);
                    }
                    catch (Exception)
                    {
                    }

                    int cfDetectionOut = int.Parse(snmp.getSNMPValue(ipadress, CF_DETECTED_OUT, community));
                    result.MValues.setValue("CF Detected OUT", cfDetectionOut);
                    result.Message.AppendLine("     -detected out: " + cfDetectionOut);
                    try
                    {
                        json.Add("ContentFilterDetectedOut", cfDetectionOut);
                    }
                    catch (Exception)
                    {
                    }


                }
                catch (Exception ex)
                {
                    // The error line is appended after whatever detection lines were already
                    // written, so the text shows where reading stopped.
                    log4.Error("NetMailSecureAgent detectionInfo", ex);
                    result.Message.AppendLine("No detection information available");
                    result.IsError = true;
                }
            }
            try
            {
                // Five newlines set the readable report apart from the JSON dump that closes the
                // message.
                result.Message.AppendLine(Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
                // Wrapped so that rendering the JSON can never turn a finished result into an
                // exception.
                result.Message.AppendLine(json.ToString());
            }
            catch (Exception)
            {
            }

            // Returned in every case; IsError and the accumulated message tell the agent what
            // happened.
            return result;
        }
    }
}
