/*
 * Checks a NAS device's health over SNMP. execute reads the ip, community, storage-usage limit and
 * drive-usage switch from the agent parameters and fills in defaults where they are absent. It
 * then hands them, with a fresh Result, to TerraNasboxV2Funcs, which adds the states, values and
 * report text. getConfigurations turns SNMP discovery results into one ready-made configuration
 * for each matching host.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using log4net;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.TerraNasboxV2Agent {

	[QuaneVex.DataTypes.Agents.AgentAttribute("TerraNasboxV2Agent", "995969CE-3481-4532-9741-F36508BD9409", true,
		Author = "John Doe",
		Version = "1.0.420.0",
		CreateDate = "27.03.2017",
		Category = "Storage"
	)]
	public class TerraNasboxV2Agent : GenericAgent {

		TerraNasboxV2Funcs funcs = new TerraNasboxV2Funcs();
		private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraNasboxV2Agent));

		/// <summary>
		/// A missing ip is the only case that ends in the Error state. Any exception while reading
		/// parameters or running the check ends in Failed, with the generic message replacing the
		/// report.
		/// </summary>
		public override Result execute() {
			Result result = new Result("main", 100, Guid);

			if(no_arguments()) {
				result.State = ResultState.Error;
				return result;
			} else {
				try {
					string hostName = Parameter["ip"];
					string snmpComm = "public";
					int maxUsage = 90;

					if(!isParameterEmpty("community")) {
						snmpComm = Parameter["community"];
					}

					if(!isParameterEmpty("maxStorageUsage")) {
						// Int32.Parse throws on text such as "90%". That sends execution to the
						// catch below and fails the check instead of falling back to 90.
						maxUsage = Int32.Parse(Parameter["maxStorageUsage"]);
					}

					bool ignDriveUsage = false;
					if(!isParameterEmpty("ignoreDriveUsage")) {
						// bool.Parse accepts only "true" or "false", in any letter case, so a
						// value like "1" throws and fails the check.
						ignDriveUsage = bool.Parse(Parameter["ignoreDriveUsage"]);
					}

					result = funcs.getTerraNasboxHealth(hostName, snmpComm, maxUsage, ignDriveUsage, result);
				} catch(Exception ex) {
					log4.Debug("NasboxV2, in execute", ex);
					result.State = ResultState.Failed;
					result.Message = "An unknown error occured during the initalisation of our Nasbox V2 health check";
					result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
				}
			}

			// summary is added on every path, including the missing-ip Error case, and mirrors the
			// final state.
			result.addValue("summary", new ResultValue(result.State));
			return result;
		}

		private bool no_arguments() {
			return isParameterEmpty("ip");
		}

		public override List<AgentConfiguration> getConfigurations() {
			List<AgentConfiguration> lstConfigs = new List<AgentConfiguration>();

			foreach (System.Collections.Generic.KeyValuePair<string, DiscoverInfo> pair in SNMPDiscover.getDiscoverResults())
			{
				// Only hosts whose discovery data contains "Linux NASBOX2" get a configuration. It
				// holds just the ip, so community and thresholds use execute's defaults.
				if(pair.Value.Data.Contains("Linux NASBOX2")) {
					AgentConfiguration asConfig = new AgentConfiguration(AgentType, "Terra NAS V2 Health (" + pair.Key + ")", 30);
					asConfig.addSetting("ip", pair.Key);
					lstConfigs.Add(asConfig);
				}
			}
			return lstConfigs;
		}
	}
}
