/*
 * Exposes the Symantec Cloud AV check as an agent. execute reads an optional day threshold from
 * the parameters and passes it, with a new result, to the helper object, which fills in the state,
 * values and message. getConfigurations offers a single configuration, and only when the helper
 * finds the product's registry key.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuaneVex.Agents.SymantecCloudAVAgent {
	/// <summary>
	/// The main agent: SymantecCloudAVAgent
	/// </summary>
	[DataTypes.Agents.AgentAttribute("SymantecCloudAVAgent", "C840985C-8E10-4919-9964-329F38022DDD", true, Author = "Sam Sample", Version = "1.0.417.0", CreateDate = "05.10.2016", Category = "Operating System")]
	public class SymantecCloudAVAgent : GenericAgent {
		private static readonly ILog log4 = LogManager.GetLogger(typeof(SymantecCloudAVAgent));
		private SymantecCloudAVFuncs funcs = new SymantecCloudAVFuncs();

		/// <summary>
		/// Runs the check.
		/// </summary>
		/// <returns>The result of the Check as Result-Object.</returns>
		public override Result execute() {
			Result result = new Result("main", 100, Guid);
			try {
				int daysServer = 2;
				if (!isParameterEmpty("daysServer")) {
					// A non-numeric value makes int.Parse throw, and the catch below turns that
					// into an unknownInitErr failure. Without the parameter the threshold stays at
					// 2 days.
					daysServer = int.Parse(Parameter["daysServer"]);
				}
				result = funcs.getSymantecCloudAVInfo(daysServer, result);
			} catch (Exception ex) {			
				log4.Debug("Symantec Cloud AV, execute", ex);
				result.Message = "An unknown error occured during the initialisation of our Symantec Cloud AV check!";
				result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
				result.State = ResultState.Failure;
			}
			// Added on the success path and the failure path alike, so summary always mirrors the
			// final state.
			result.addValue("summary", new ResultValue(result.State));
			return result;
		}

		/// <summary>
		/// Should return a list of possible AgentConfigurations for the given box.
		/// </summary>
		/// <returns></returns>
		public override List<AgentConfiguration> getConfigurations() {
			var configs = new List<AgentConfiguration>();
			try {
				if (funcs.isInstalled()) {
					AgentConfiguration config = new AgentConfiguration(this.AgentType, "Symantec Cloud AV Status", 60);
					configs.Add(config);
				}
			} catch (Exception){}
			return configs;
		}

	}
}
