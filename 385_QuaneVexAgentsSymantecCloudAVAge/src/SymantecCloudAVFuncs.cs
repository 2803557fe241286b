/*
 * Builds the Symantec AV status report for the agent. Presence is judged by a registry key under
 * HKLM, the definition date and the engine and infection flags come from values under that key,
 * and the latest definition load is looked up in the Application event log. getSymantecCloudAVInfo
 * first checks the installation and the event sources. Only if the result is still Success does it
 * read the registry and event log, compare both dates with the day threshold, and fill in one
 * nested status value and a text message. Failures are recorded on the shared result rather than
 * thrown.
 */
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using System;
using System.Diagnostics;
using System.Threading;
using System.Text;
using QuaneVex.Agents.Helpers.EventLog;
using log4net;

namespace QuaneVex.Agents.SymantecCloudAVAgent {
	public class SymantecCloudAVFuncs {
		/// <summary>
		/// Logs under the agent class's logger, so this helper's messages appear with the agent's.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(SymantecCloudAVAgent));
		/// <summary>
		/// Relative to HKLM. Its existence alone decides isInstalled, and getRegistryValues reads
		/// its values.
		/// </summary>
		private const string BASE_KEY = @"SOFTWARE\Symantec\Symantec Endpoint Protection\CurrentVersion\public-opstate";

		/// <summary>
		///  Checks the Symantec Cloud AV log for errors and create a status info
		/// </summary>
		/// <param name="daysServer"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public Result getSymantecCloudAVInfo(int daysServer, Result result) {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Symantec Cloud AV Overview");
			sb.AppendLine("--------------------------------------------");
			try {
				// A missing install is recorded but does not stop the event-source checks. The
				// Failure state it sets is what skips the detailed section below.
				if (!isInstalled()) {
					result.State = ResultState.Failure;
					result.addValue("notInstalled", new ResultValue(ResultState.Failure));
					sb.AppendLine("--ERROR: Symantec Cloud AV could not be found on this system!");
				}
				bool scanLogExists = false;
				//Check if Symantec logs to EventLog
				if (System.Diagnostics.EventLog.SourceExists(@"Symantec AntiVirus")) {
					scanLogExists = true;
				}
				if (System.Diagnostics.EventLog.SourceExists(@"Symantec Endpoint Protection Client")) {
					scanLogExists = true;
				}
				if (!scanLogExists) {
					result.State = ResultState.Failure;
					result.addValue("notLogging", new ResultValue(ResultState.Failure));
					sb.AppendLine("--ERROR: Symantec Cloud AV does not create Logs in Windows Eventlog!");
				}
			} catch (Exception ex) {
				log4.Debug("Symantec Cloud AV, init", ex);
				sb.AppendLine("An unknown error occured during the initialisation of our Symantec Cloud AV check!");
				result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
				result.State = ResultState.Failure;
			}
			// The detailed checks run only when nothing above has moved the state away from
			// Success.
			if (result.State == ResultState.Success) {
				try {
					DefInfoFromRegistry regInfo = new DefInfoFromRegistry();
					try {
						// Any exception here gets one retry after a 10-second pause. A second
						// failure is logged and rethrown into the outer catch, which records
						// unknownErr.
						regInfo = getRegistryValues();
					} catch (Exception) {
						//retry once after 10 seconds if failure on first run
						log4.Debug("Could not get information from registry, taking a nap for 10 Secs. ");
						Thread.Sleep(10000);
						try {
							regInfo = getRegistryValues();
						} catch (Exception exc) {
							log4.Error("Could not get registry data ", exc);
							throw exc;
						}
					}
					DateTime latestDefDate = regInfo.latestDefDate;
					int isAVRunning = regInfo.isAVRunning;
					int isASRunning = regInfo.isASRunning;
					int isInfected = regInfo.isInfected;

					QuaneVex.Agents.Helpers.EventLog.EventData eventInfo = null;
					DateTime eventDate = DateTime.MinValue;
					try {
						// The second source is tried only when this call throws, so a null return
						// without an exception skips the fallback. If both throw, noEventErr is
						// recorded and the checks go on with the registry date alone.
						eventInfo = QuaneVex.Agents.Helpers.EventLog.EventLog.getSingleEvent("Application", @"Symantec AntiVirus", 7, false);
					} catch {
						try {
							eventInfo = QuaneVex.Agents.Helpers.EventLog.EventLog.getSingleEvent("Application", @"Symantec Endpoint Protection Client", 7, false);
						} catch (Exception ex) {
							log4.Error("Second (Fallback) eventlog access failed...", ex);
							result.State = ResultState.Failure;
							result.addValue("noEventErr", new ResultValue(ResultState.Failure));
							sb.AppendLine("--ERROR: Could not find any events in Windows Eventviewer!");
						}
					}

					// The event date is used only when the event's text reports a newly loaded
					// definition file. Otherwise it stays DateTime.MinValue.
					if (eventInfo != null) {
						if (eventInfo.FullMsg.Contains(@"New virus definition file loaded")) {
							eventDate = eventInfo.EventWritten;
						}
					} else {
						eventDate = DateTime.MinValue;//Value not there
					}

					ResultValue rvAVCollection = new ResultValue(ResultState.Info);
					// With eventDate at MinValue this is hundreds of thousands of days, so the
					// failure test below then depends on the registry date alone.
					double daysSinceLastUpdate = Math.Round((DateTime.Now - eventDate).TotalDays, 1);
					double daysSinceLastDefDate = Math.Round((DateTime.Now - latestDefDate).TotalDays, 1);
					bool atLeastOneFailure = false;
					// Failure needs both dates to be older than the threshold. Example: with
					// daysServer 2, a registry date 3.5 days ago and no matching event, 3.5 > 2
					// and the event age is huge, so updState is Failure and the registry date is
					// reported as 3.5 days.
					if (daysSinceLastUpdate > daysServer && daysSinceLastDefDate > daysServer) {
						result.State = ResultState.Failure;
						rvAVCollection.addValue(@"updState", ResultState.Failure);
						atLeastOneFailure = true;
						// On failure the newer of the two dates is reported. The event date wins
						// only when it is strictly later than the registry date.
						if (eventDate == DateTime.MinValue || eventDate.CompareTo(latestDefDate) <= 0) {
							rvAVCollection.addValue("updDate", latestDefDate.ToString());
							rvAVCollection.addValue("updDateDays", daysSinceLastDefDate);
							sb.AppendLine("--ERROR: Last update is from " + latestDefDate.ToString() + " ( " + daysSinceLastDefDate.ToString() + " days ago )");
						} else {
							rvAVCollection.addValue("updDate", eventDate.ToString());
							rvAVCollection.addValue("updDateDays", daysSinceLastUpdate);
							sb.AppendLine("--ERROR: Last update is from " + eventDate.ToString() + " ( " + daysSinceLastUpdate.ToString() + " days ago )");
						}
					} else {
						rvAVCollection.addValue(@"updState", ResultState.Success);
						// On success the event date is reported whenever one was found, even if
						// the registry date is newer.
						if (eventDate == DateTime.MinValue) {
							rvAVCollection.addValue("updDate", latestDefDate.ToString());
							rvAVCollection.addValue("updDateDays", daysSinceLastDefDate);
							sb.AppendLine("--OK: Last update is from " + latestDefDate.ToString() + " ( " + daysSinceLastDefDate.ToString() + " days ago )");
						} else {
							rvAVCollection.addValue("updDate", eventDate.ToString());
							rvAVCollection.addValue("updDateDays", daysSinceLastUpdate);
							sb.AppendLine("--OK: Last update is from " + eventDate.ToString() + " ( " + daysSinceLastUpdate.ToString() + " days ago )");
						}
					}
					// Only exactly 1 counts as running. A 0, the default when the value is
					// missing, or any other number fails this engine.
					if (isAVRunning == 1) {
						rvAVCollection.addValue("avRun", "1");
						rvAVCollection.addValue("avModState", ResultState.Success);
						sb.AppendLine("--OK: AV Engine is running!");
					} else {
						result.State = ResultState.Failure;
						rvAVCollection.addValue("avModState", ResultState.Failure);
						sb.AppendLine("--ERROR: AV Engine is stopped!");
						atLeastOneFailure = true;
					}
					if (isASRunning == 1) {
						rvAVCollection.addValue("asRun", "1");
						rvAVCollection.addValue("asModState", ResultState.Success);
						sb.AppendLine("--OK: AntiSpam Engine is running!");
					} else {
						result.State = ResultState.Failure;
						rvAVCollection.addValue("asModState", ResultState.Failure);
						sb.AppendLine("--ERROR: AntiSpam Engine is stopped!");
						atLeastOneFailure = true;
					}
					// Only 1 marks the system infected; any other value passes.
					if (isInfected == 1) {
						result.State = ResultState.Failure;
						rvAVCollection.addValue("infected", "1");
						rvAVCollection.addValue(@"infState", ResultState.Failure);
						sb.AppendLine("--ERROR: The system is infected!");
						atLeastOneFailure = true;
					} else {
						rvAVCollection.addValue(@"infState", ResultState.Success);
						sb.AppendLine("--OK: The system is not infected!");
					}
					// summaryState reflects only the three checks in this section, so a noEventErr
					// set above does not change it.
					if (atLeastOneFailure) {
						rvAVCollection.addValue("summaryState", ResultState.Failure);
					} else {
						rvAVCollection.addValue("summaryState", ResultState.Success);
					}
					result.addValue("statusOV", rvAVCollection);
				} catch (Exception ex) {
					log4.Debug("Symantec Cloud AV, exec", ex);
					sb.AppendLine("An unknown error occured during the execution of our Symantec Cloud AV check!");
					result.addValue("unknownErr", new ResultValue(ResultState.Failure));
					result.State = ResultState.Failure;
				}
			}
			result.Message = sb.ToString();
			return result;
		}

		/// <summary>
		/// Check if Symantec Cloud AV is installed on the system 
		/// </summary>
		/// <returns></returns>
		public bool isInstalled() {
			bool result = false;
			try {
				// An exception while opening, such as a permission failure, is logged and treated
				// as not installed.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BASE_KEY)) {
					if (key != null) {
						result = true;
					}
				}
			} catch (Exception ex) {
				log4.Debug("isInstalled exception", ex);
			}
			return result;
		}

		/// <summary>
		/// Collects information from the registry
		/// </summary>
		/// <returns></returns>
		public DefInfoFromRegistry getRegistryValues() {
			DefInfoFromRegistry result = new DefInfoFromRegistry();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BASE_KEY)) {
				// A missing key or an unparsable value throws to the caller, which retries once.
				// An absent date becomes an empty string that DateTime.Parse rejects, while absent
				// flags default to 0.
				result.latestDefDate = DateTime.Parse(key.GetValue("LatestVirusDefsDate", string.Empty).ToString());
				result.isAVRunning = int.Parse(key.GetValue("AVRunningStatus", 0).ToString());
				result.isASRunning = int.Parse(key.GetValue("ASRunningStatus", 0).ToString());
				result.isInfected = int.Parse(key.GetValue("Infected", 0).ToString());
			}
			return result;
		}
	}

	/// <summary>
	/// Carries the four values read from the registry. getRegistryValues overwrites every field, so
	/// these defaults remain only on an object that was never filled.
	/// </summary>
	public class DefInfoFromRegistry {
		public DateTime latestDefDate = DateTime.MinValue;
		public int isAVRunning = 0;
		public int isASRunning = 0;
		public int isInfected = 0;
	}
}
