/*
 * Monitors bandwidth use on one switch port over SNMP, and also offers port lists and setup
 * suggestions for the agent. execute reads its parameters, filling in defaults where needed. It
 * then loads this instance's previous counters, timestamp, port list and has-run flag, all stored
 * under keys built from Guid, and hands them to SwitchPortFuncs.getSwitchPortInfo, which fills the
 * result. Afterwards it writes the port list and the has-run flag back so the next run sees them.
 * UsageData turns two counter readings into percent load and traffic, and the two enums name
 * numeric port states.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;
namespace QuaneVex.Agents.SwitchPortMonitorAgent {
	[AgentAttribute("SwitchPortMonitorAgent", "1808FA68-DC5E-4c07-A286-D1F57C05A16A", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = "08.11.2011", Category = "Network")]
	public class SwitchPortMonitorAgent : GenericAgent {
		private static readonly ILog log4 = LogManager.GetLogger(typeof(SwitchPortMonitorAgent));
		/// <summary>
		/// These hold the values parsed from stored state on each run. TryParse overwrites them and
		/// sets 0 when the stored text is not a number, in which case no detail entry is added.
		/// </summary>
		private long lastValueIN = -1, lastValueOUT = -1;
		private DateTime lastCheck = DateTime.MinValue;
		private SwitchPortFuncs funcs = new SwitchPortFuncs();

		public override Result execute() {
			Result result = new Result("main", 101, Guid);
			// ip, Port and maxBandwithUsage are required. If any is missing, execute returns
			// ParameterError at once, without the summary value that is added at the end.
			if (no_arguments()) {
				result.State = ResultState.ParameterError;
				return result;
			}
			try {
				string ip = this.Parameter["ip"];
				string port = Parameter["Port"];
				int maxBandwithUsag = -1;
				int snmpVers = 2;
				bool compMode = false;
				string com = string.Empty;
				string spanningTreePorts = string.Empty;
				bool ignorePortState = false;
				long interfaceSpeed = 0;
				// TryParse writes 0 on a failed parse, so a non-numeric value yields 0 rather than
				// the -1 initializer.
				int.TryParse(this.Parameter["maxBandwithUsage"], out maxBandwithUsag);
				// The version stays 2 when the parameter is empty, but a non-numeric value becomes
				// 0.
				try {
					if (!isParameterEmpty("snmpVers"))
						int.TryParse(this.Parameter["snmpVers"], out snmpVers);
				}
				catch (Exception) { }
				try {
					if (!isParameterEmpty("compModeB"))
						log4.Debug("Return compMode: " + bool.TryParse(this.Parameter["compModeB"], out compMode));
					else
						log4.Debug("No compMode");
				}
				catch (Exception) { }
				if (!isParameterEmpty("community"))
					com = Parameter["community"];
				else
					com = "public";
				if (!isParameterEmpty("spanningTreePorts"))
					spanningTreePorts = Parameter["spanningTreePorts"];
				try {
					if (!isParameterEmpty("ignorePortState"))
						bool.TryParse(Parameter["ignorePortState"], out ignorePortState);
				}
				catch (Exception) {
					ignorePortState = false;
				}
				try {
					if (!isParameterEmpty("interfaceSpeed"))
						long.TryParse(Parameter["interfaceSpeed"], out interfaceSpeed);
				}
				catch (Exception) {
				}
				// details carries the previous run's state to getSwitchPortInfo. A key is present
				// only when its stored value was found and parsed, so a first run passes an empty
				// dictionary.
				Dictionary<string, object> details = new Dictionary<string, object>();
				string str = readDbColumn("SPM Ports" + Guid);
				if(!string.IsNullOrEmpty(str))
					details.Add("ports", str);
				string s_lastValueIN = readDbColumn("SwitchPortMonitor IN" + Guid);
				if (s_lastValueIN != string.Empty && long.TryParse(s_lastValueIN, out lastValueIN))
					details.Add("in", lastValueIN);
				string s_lastValueOUT = readDbColumn("SwitchPortMonitor OUT" + Guid);
				if (s_lastValueOUT != string.Empty && long.TryParse(s_lastValueOUT, out lastValueOUT))
					details.Add("out", lastValueOUT);
				string s_lastCheck = readDbColumn("SwitchPortMonito Date" + Guid);
				if (s_lastCheck != string.Empty && DateTime.TryParse(s_lastCheck, out lastCheck))
					details.Add("date", lastCheck);
				// ran tells getSwitchPortInfo whether this instance has already stored a
				// monitoring start. It stays false if the read throws.
				bool ran = false;
				try {
					if (readDbColumn(Guid+"ran") == "Yes")
						ran = true;
				}
				catch (Exception) {
				}
				result = funcs.getSwitchPortInfo(ip, port, maxBandwithUsag, snmpVers, com, compMode, details, ran, ignorePortState, interfaceSpeed, spanningTreePorts, result);
				//save the current port information in the DB
				try {
					// If data or ports is missing, the cast or indexer throws and the exception is
					// swallowed, so the stored port list is kept unchanged.
					var tmp = (JArray)result.toJson()["data"]["ports"];
					if (tmp != null)
						saveInDB("SPM Ports" + Guid, tmp.ToString());
				}
				catch (Exception) { }
				//save the information in the db that this instance run at least once
				try {
					// Any missing level throws and is swallowed, so the flag is written only when
					// the result has a first monStarted entry.
					if ((JObject)result.toJson()["data"]["monStarted"][0] != null)
						saveInDB(Guid+"ran", "Yes");
				}
				catch (Exception) { }
			}
			catch (Exception ex) {
				log4.Error("SwitchPort Health, execute", ex);
				// A failure outside the inner guarded blocks, including one inside
				// getSwitchPortInfo, sets UnknownError on whatever result held at that point.
				result.State = ResultState.UnknownError;
				result.Message = "Could not init Switchport health check";
				result.addValue("unknownInitErr", new ResultValue(ResultState.UnknownError));
			}
			// This runs on both the success and error paths, so the summary mirrors the final
			// state.
			result.addValue("summary", new ResultValue(result.State));
			return result;
		}
	
		public override DataTypes.Agents.RemoteData getRemoteData(string information) {
			RemoteData rd = new RemoteData();
			try {
				bool compMode = false;
				int snmpVers = 2;
				string ip = Parameter["ip"];
				SNMP.getIPFromHostName(ip);
				try {
					if (!isParameterEmpty("snmpVers"))
						int.TryParse(this.Parameter["snmpVers"], out snmpVers);
				}
				catch (Exception) { }
				try {
					if (!isParameterEmpty("compModeB"))
						bool.TryParse(this.Parameter["compModeB"], out compMode);
				}
				catch (Exception) { }
				string com = string.Empty;
				if (!isParameterEmpty("community"))
					com = Parameter["community"];
				else
					com = "public";
				// Only "stp" and "if" are handled. Any other value returns an empty RemoteData
				// with no error set.
				switch (information) {
					case "stp":
						foreach (KeyValuePair<string, string> keyValue in funcs.getSTPPorts(ip, snmpVers, com))
							rd.addValue(keyValue.Key, keyValue.Value);
						break;
					case "if":
						foreach (KeyValuePair<string, string> keyValue in funcs.getPorts(ip, snmpVers, com, compMode))
							rd.addValue(keyValue.Key, keyValue.Value);
						break;
				}
			}
			catch (Exception ex) {
				log4.Error("Switchport getRemoteData", ex);
				rd.setError("Could not read port information");
			}
			return rd;
		}

		#region helperMethods
		/// <summary>
		/// Writes every cell to the debug log row by row; for example, a 2x3 table gives six lines
		/// after the header.
		/// </summary>
		private void dumpTable(Lextm.SharpSnmpLib.Variable[,] table) {
			int rows   = table.GetLength(0);
			int cols = table.GetLength(1);

			log4.Debug("Table dump");

			for (int r = 0; r < rows; r++) {
				for (int c = 0; c < cols; c++) {
					log4.Debug(table[r,c].ToString());
				}
			}
		}
		private bool no_arguments() {
			return isParameterEmpty("ip") || isParameterEmpty("Port") || isParameterEmpty("maxBandwithUsage");
		}
		public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations() {
			List<QuaneVex.Agent.AgentConfiguration> ret = new List<QuaneVex.Agent.AgentConfiguration>();
			try {
				// Each discovered device classed as a switch or router yields one configuration
				// with maxBandwithUsage preset to 90.
				var discoverResults = SNMPDiscover.getDiscoverResults();
				foreach (var kvpair in discoverResults) {
					if(SNMPDiscover.isSwitchOrRouter(kvpair.Value.Data)) {
						string name = kvpair.Key;
						// Only the display name is cut to 15 characters; the ip setting keeps the
						// full key.
						if(name.Length > 15)
							name = name.Substring(0,15);
					QuaneVex.Agent.AgentConfiguration ac = new QuaneVex.Agent.AgentConfiguration(
						this.AgentType,
						"Bandwidth Usage (" + name + ")",
						30
					);
						ac.addSetting("ip", kvpair.Key);
						ac.addSetting("maxBandwithUsage", "90");
						ret.Add(ac);
					}
				}
			}
			catch(Exception ex) {
				log4.Error("SNMP Bandwidth isInstallable", ex);
			}
			return ret;
		}
		#endregion //helperMethods
	}
	#region helper

	public class UsageData {
		private double usageIN;
		private double usageOUT;
		private double traffic;

		public double UsageIN {
			get { return usageIN; }
		}

		public double UsageOUT {
			get { return usageOUT; }
		}

		public double Traffic {
			get { return traffic; }
		}

		/// <summary>
		/// Converts counter deltas into percent of link speed as bytes × 8 × 100 / (seconds ×
		/// speedInterface). Example: 12,500,000 bytes in 10 s on a 100,000,000 bit/s port gives
		/// 1,000,000,000 / 1,000,000,000, or 1.0, which the formula reports as 10.0 percent after
		/// the ×100... more precisely 12,500,000 × 800 = 10,000,000,000, divided by 1,000,000,000
		/// gives 10.0.
		/// </summary>
		public void calculateUsage(long currentIN, long lastIN, long currentOUT, long lastOUT, 
			long speedInterface, 
			DateTime currentTime, 
			DateTime lastCheck, 
			bool used32BitCounters) 
		{
			if (currentIN < lastIN) {
				if (used32BitCounters) {
					// Assumes the counter wraps at 2^32. Example: last 4,294,967,000 and current
					// 500 give 4,294,967,296 - 4,294,967,000 + 500 = 796, which is already the
					// delta, so lastIN is cleared below and not subtracted again.
					currentIN = 4294967296L - lastIN + currentIN;
				}
				else {
					// For 64-bit counters the wrap point is Int64.MaxValue. For example, last =
					// MaxValue - 100 and current = 50 give 150 as the delta.
					currentIN = Int64.MaxValue - lastIN + currentIN;
				}
				lastIN = 0;
			}

			if (currentOUT < lastOUT) {
				if (used32BitCounters) {
					currentOUT = 4294967296L - lastOUT + currentOUT;
				}
				else {
					currentOUT = Int64.MaxValue - lastOUT + currentOUT;
				}
				lastOUT = 0;
			}

			double dataSentIN = currentIN - lastIN;
			double dataSendOUT = currentOUT - lastOUT;

			// If seconds or speedInterface is zero, the double division yields Infinity or NaN
			// instead of throwing.
			double seconds = (currentTime - lastCheck).TotalSeconds;

			this.usageOUT = Math.Round(dataSendOUT * 8 * 100 / (seconds * speedInterface), 1);
			this.usageIN = Math.Round(dataSentIN * 8 * 100 / (seconds * speedInterface), 1);
			// Traffic is total bits in both directions divided by 1,048,576. For example, 131,072
			// bytes give 1,048,576 bits, stored as 1.0.
			this.traffic = Math.Round((dataSentIN + dataSendOUT) * 8 / 1048576.0, 1);
		}
	}
	/// <summary>
	/// The numbering follows the SNMP IF-MIB ifOperStatus values, so a polled integer can be cast
	/// directly.
	/// </summary>
	public enum OperState {
		UP = 1,
		DOWN = 2,
		TESTING = 3,
		UNKNOWN = 4,
		DORMANT = 5,
		NOT_PRESENT = 6,
		LOWER_LAYER_DOWN = 7
	}

	/// <summary>
	/// The states are numbered 1 to 5 so that a raw integer port state can be cast directly.
	/// </summary>
	enum SpanningTreePortState {
		Disabled = 1,
		Blocking = 2,
		Listening = 3,
		Learning = 4,
		Forwarding = 5,
	}

	#endregion //helper
}
