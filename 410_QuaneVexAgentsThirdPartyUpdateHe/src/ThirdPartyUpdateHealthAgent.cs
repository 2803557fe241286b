using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System;
using System.Reflection;
using System.Resources;

namespace QuaneVex.Agents.ThirdPartyUpdateHealthAgent {
	/// <summary>
	/// This Agent check the health of some third party software updates, like Mozilla Firefox, Adobe Reader, ...
	/// </summary>
	[Agent("ThirdPartyUpdateHealthAgent", "CB0BE208-DEA8-4e1b-8CB7-A773683A88BF", true, 
		Author="Alex Example",
		Version="1.0",
		CreateDate="10.12.2012",
		Category="Operating System"
		)]
	public class ThirdPartyUpdateHealthAgent : GenericAgent {

		// Instantiate logger
		private static readonly ILog log4 = LogManager.GetLogger(typeof(ThirdPartyUpdateHealthAgent));

		// Instantiate or get string table for localization
		ResourceManager stringTable = new ResourceManager("ThirdPartyUpdateHealthAgent.ThirdPartyMessages", System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>
		/// One instance is reused for every run of this agent.
		/// </summary>
		private ThirdPartyUpdateFuncs funcs = new ThirdPartyUpdateFuncs();

		#region public methods

		/// <summary>
		/// Standard Action Method to handle the whole logic within this agent
		/// </summary>
		public override void action() {
			// Instantiate a dummy AgentResult
			AgentResult ar = new AgentResult();
			// getThirdPartyUpdateHealth catches its own errors. This catch covers only failures
			// outside those handlers.
			try {
				// This function performs on some third party updates
				ar = this.funcs.getThirdPartyUpdateHealth();
			}
			catch(Exception e) {
				log4.Error("ThirdPartyUpdate funcs, action", e);
				// The prepared result is reused, so the error text is the only message line.
				ar.Message.AppendLine(stringTable.GetString("GENERIC_ERROR_MAIN"));
				ar.IsError = true;
			}

			// Parse results
			if(ar.IsError) {
				// The event is chosen only by IsError, and the full accumulated message is passed
				// as event text.
				base.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, ar.Message.ToString()));
			}
			else {
				base.FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, ar.Message.ToString()));
			}
		}

		/// <summary>
		/// Method to support autocompletion within thresholds function
		/// </summary>
		/// <param name="information">Which information ('hardware', 'software', 'processes', 'users')</param>
		/// <returns>Actual list of desired information</returns>
		public override string getList(string information) {
			// Thresholds autocompletion is deliberately unavailable for this agent, and callers
			// get NotSupportedException.
			throw new NotSupportedException("The getList mehtod is, by purpose, not implemented");
		}

		#endregion
	}
}
