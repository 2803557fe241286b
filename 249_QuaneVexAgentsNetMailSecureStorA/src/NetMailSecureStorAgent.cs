/*
 * Runs one health check of an SNMP-managed storage device as a monitoring agent. action reads the
 * "ip" parameter and an optional "community" parameter, hands both to
 * NetmailSecureStorFuncs.getNetmailSecureStorHealth, and then fires a failure or success event
 * carrying the result's message text and measurement values. When the ip parameter is empty, the
 * run ends early and fires no event.
 */
using System;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.NetMailSecureStorAgent
{
    [Agent("NetMailSecureStorAgent", "FC16C3F7-6771-4216-9682-31E02A90819E", true,
       Author = "Alex Sample",
       Version = "1.0",
       CreateDate = "28.05.2012",
        Category = "Network")]
    public class NetMailSecureStorAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetMailSecureStorAgent));

        /// <summary>
        /// Kept for the agent's lifetime, so every action call reuses the same helper, and its json
        /// field is rebuilt on each health call.
        /// </summary>
        NetmailSecureStorFuncs funcs = new NetmailSecureStorFuncs();

        public override void action()
        {
            // re and mess start as empty defaults, so the event fired below has non-null values
            // even when the health call throws.
            AgentResult re = new AgentResult();
            MeasurementValues mess = new MeasurementValues(MeasurementUnit.ehInformation);

            if (no_arguments()) // Parameter could not be loaded, no need to go on here 
            {
                return;
            }
            try
            {
                string ip = base.Parameter["ip"];
                // Stays "public" when the community parameter is empty or when looking it up
                // throws, because that exception is swallowed.
                string community = "public"; // standard community for snmp

                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = base.Parameter["community"];
                    }
                }catch(Exception){}

                re = funcs.getNetmailSecureStorHealth(ip, community);

				// mess is only replaced when the helper returned measurement values; otherwise the
				// empty information set from above is reported.
				if (re.MValues != null)
				{
					mess = re.MValues;
				}
            }
            catch (Exception e)
            {
                log4.Error("NetMailStoreHealth, action", e);
                // After an exception re is still the fresh default, so this line is the only
                // message the event carries.
                re.IsError = true;
                re.Message.AppendLine("NetMail Store device could not be contacted. Please make sure the ip is correct and snmp is activated.");
            }
            // IsError alone picks the event type; both events pass 0, the agent Guid, the
            // accumulated text and mess.
            if (re.IsError)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, re.Message.ToString(), mess));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, re.Message.ToString(), mess));
            }
        }

        /// <summary>
        /// Returns true when ip is empty, and ip is the only parameter checked.
        /// </summary>
        private bool no_arguments()
        {
            bool no_or_empty_ip = isParameterEmpty("ip");
            bool empty = no_or_empty_ip; // Here we can add checks for other arguments 

            return empty;
        }

    }
}
