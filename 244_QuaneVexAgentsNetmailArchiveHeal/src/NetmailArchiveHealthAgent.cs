/*
 * Checks an archive host's health by reading the "ip" parameter and an optional "ignoreSearch"
 * flag, passing both to NetmailArchiveFuncs.getNetmailArchiveHealth, and reporting the returned
 * AgentResult through the base class's success or failure event.
 */
using System;
using System.Timers;
using Newtonsoft.Json;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;

namespace QuaneVex.Agents.NetmailArchiveHealthAgent
{
	[QuaneVex.DataTypes.Agents.Agent("NetmailArchiveHealthAgent", "3BB444CF-DE4C-400d-BD6D-D0C9E5CFEA60", true, Author = "Alex Sample", Version = "1.0", CreateDate = "23.09.2013", Category = "Netmail")]
	public class NetmailArchiveHealthAgent : GenericAgent
	{
		private NetmailArchiveFuncs funcs = new NetmailArchiveFuncs();

		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof (NetmailArchiveHealthAgent));

		public override void action()
		{
			QuaneVex.DataTypes.AgentResult agentResult = new QuaneVex.DataTypes.AgentResult();
			// With no "ip" the method returns without firing any event.
			if (no_arguments())
			{
				return;
			}
			try
			{
				// Stays true when "ignoreSearch" is absent; an unparseable value sets it to false,
				// because bool.TryParse writes false on failure.
				var ignoreDomainsearch = true;
				try
				{
					if(!isParameterEmpty("ignoreSearch")) bool.TryParse(Parameter["ignoreSearch"], out ignoreDomainsearch);
				}
				catch (Exception e) {}

				string Ip_Address = this.Parameter["ip"];
				agentResult = funcs.getNetmailArchiveHealth(Ip_Address, ignoreDomainsearch);
			}
			catch (System.Exception exc)
			{
				NetmailArchiveHealthAgent.log4.Error("NetmailArchiveHealth action", exc);
				// Any exception from the lookup becomes a failed event carrying its message.
				base.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, "" + exc.Message));
				return;
			}
			// If the lookup threw, the failed event has already been fired above, so here
			// agentResult always holds the lookup's own outcome.
			if (agentResult.IsError)
			{
				base.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, "" + agentResult.Message.ToString()));
				return;
			}
			base.FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, "" + agentResult.Message.ToString()));
		}

		private bool no_arguments()
		{
			return isParameterEmpty("ip");
		}
	}
}
