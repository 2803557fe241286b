/*
 * Runs a health check against a network controller and answers remote lookups for the agent's
 * settings. execute first requires host, username and password. A host of exactly TEST fills the
 * result with fixed sample data. Otherwise execute parses the optional parameters over defaults
 * and passes them, with the result object, to the shared funcs instance, and the result that call
 * returns becomes the outcome. Parse failures reach a catch that marks the whole check as an
 * error. getRemoteData reuses the same required-parameter check and connection defaults to list
 * access points, sites or a fixed set of ignorable alert texts.
 */
using System;
using System.Collections.Generic;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Linq;
using log4net;

namespace QuaneVex.Agents.UbiquityControllerAgent
{
	/// <summary>
	/// Registers the class as an agent under this name, identifier and category.
	/// </summary>
	[Agent("UbiquityControllerAgent", "1967B1F6-BD2E-4C8C-99DB-5EAF599E2071", true, Author = "Jane Doe", Version = "6.0.0.0", CreateDate = "26.07.2019", Category = "Network")]
	public class UbiquityControllerAgent : GenericAgent
	{
		static readonly ILog log4 = LogManager.GetLogger(typeof(UbiquityControllerAgent));
		/// <summary>
		/// One helper instance serves both execute and getRemoteData for the lifetime of the agent
		/// object.
		/// </summary>
		private UbiquityControllerFuncs funcs = new UbiquityControllerFuncs();

		public override Result execute()
		{
			Result result = new Result("main", 104, base.Guid);

			// Missing host, username or password ends the run as Unknown before any summary value
			// is added.
			if (no_arguments())
			{
				result.State = ResultState.Unknown;
				return result;
			}

			// Exact, case-sensitive match. The test path never contacts a controller and never
			// sets the state itself, so the summary below copies whatever state the result already
			// holds.
			if (base.Parameter["host"] == "TEST")
			{
				getTestData(result);
			}
			else
			{
				try
				{
					string host = base.Parameter["host"];
					string user = base.Parameter["username"];
					string password = base.Parameter["password"];
					// Defaults used when a parameter is empty: port 8443, health threshold 50,
					// site "default", severity MEDIUM, disconnects ignored for 2 hours and
					// disabled devices ignored.
					string mode = "auto";
					bool ignoreAllAlerts = false;
					string minAlarmSeverity = "MEDIUM";
					string site = String.Empty;
					Int32 port = 8443;
					Int32 minHealth;
					string ignoredAPs = String.Empty;
					bool ignoreWlan = true;
					int minSignalWiFi = 999;
					bool alertTemp = false;
					string ignoredAlerts = String.Empty;
					bool doNotAlertFirmwareUpdates = false;
					bool ignoreWWW = false;
					int ignoreDeviceDisconnectInHours = 2;
					bool ignoreDisabledDevice = true;

					// Any exception while reading detectionMode is swallowed, leaving mode at
					// "auto".
					try { if (!isParameterEmpty("detectionMode")) { mode = base.Parameter["detectionMode"]; } }
					catch (Exception) { }

					if (!isParameterEmpty("minAlarmSeverity"))
					{
						string inputSeverity = base.Parameter["minAlarmSeverity"];
						// An unrecognised severity stops the run here as Unknown, so no summary
						// value is added.
						if (!TryNormalizeMinAlarmSeverity(inputSeverity, out string normalizedSeverity))
						{
							result.State = ResultState.Unknown;
							result.Message = "--Error: Invalid parameter 'minAlarmSeverity'. Allowed values: INFO, LOW, MEDIUM, HIGH, CRITICAL.";
							return result;
						}

						minAlarmSeverity = normalizedSeverity;
					}

					if (!isParameterEmpty("site")) { site = base.Parameter["site"]; }
					else { site = "default"; }

					// Int32.Parse and bool.Parse throw on malformed text such as "84a" or "yes".
					// The exception reaches the outer catch and turns the whole check into an
					// Error.
					if (!isParameterEmpty("port")) { port = Int32.Parse(base.Parameter["port"]); }

					if (!isParameterEmpty("minHealthScore")) { minHealth = Int32.Parse(base.Parameter["minHealthScore"]); }
					else { minHealth = 50; }

					if (!isParameterEmpty("ignoredAPs")) { ignoredAPs = base.Parameter["ignoredAPs"]; }

					if (!isParameterEmpty("ignoreWlan")) { ignoreWlan = bool.Parse(base.Parameter["ignoreWlan"]); }

					if (!isParameterEmpty("minSignalWiFiUplink")) { minSignalWiFi = Int32.Parse(base.Parameter["minSignalWiFiUplink"]); }

					if (!isParameterEmpty("alertTemp")) { alertTemp = bool.Parse(base.Parameter["alertTemp"]); }

					if (!isParameterEmpty("ignoreAlerts")) { ignoredAlerts = base.Parameter["ignoreAlerts"]; }

                    doNotAlertFirmwareUpdates = false;
                    // The text of alertDevUpdate is parsed and passed unchanged as
                    // doNotAlertFirmwareUpdates, so "true" sets that flag to true.
                    if (!isParameterEmpty("alertDevUpdate")) { doNotAlertFirmwareUpdates = bool.Parse(base.Parameter["alertDevUpdate"]); }

					if (!isParameterEmpty("ignoreWWW")) { ignoreWWW = bool.Parse(base.Parameter["ignoreWWW"]); }

					// Unlike the other flags, ignoreAllAlerts and ignoreDisabledDevice swallow
					// parse errors. A value like "yes" keeps the default (false and true
					// respectively) instead of failing the check.
					try { if (!isParameterEmpty("ignoreAllAlerts")) { ignoreAllAlerts = bool.Parse(base.Parameter["ignoreAllAlerts"]); } }
					catch (Exception) { }

					if (!isParameterEmpty("ignoreDeviceDisconnectInHours")) { ignoreDeviceDisconnectInHours = int.Parse(base.Parameter["ignoreDeviceDisconnectInHours"]); }

					try { if (!isParameterEmpty("ignoreDisabledDevice")) { ignoreDisabledDevice = bool.Parse(base.Parameter["ignoreDisabledDevice"]); } }
					catch (Exception) { }

                    // The flag is set on the result that is passed into getUbiHealth. Whatever
                    // object that call returns then replaces result, so the summary below is taken
                    // from it.
                    result.OnlyMainStateRelevant = true;
					result = funcs.getUbiHealth(host, site, port, user, password, mode, minHealth, ignoredAPs, ignoreWlan, minSignalWiFi, alertTemp, ignoredAlerts, doNotAlertFirmwareUpdates, ignoreWWW, ignoreAllAlerts, ignoreDeviceDisconnectInHours, ignoreDisabledDevice, minAlarmSeverity, result);
				}
				catch (Exception ex)
				{
					// The details are logged only at debug level; the caller sees just the generic
					// message and the unknownInitErr value.
					log4.Debug("Ubiquity Health - inititialisation failed" , ex);
					result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
					result.State = ResultState.Error;
					result.Message = "--Error: An unknown error has occured during the initialisation of our Ubiquity Health check!";
				}
			}

			// Reached by the test path, by a completed health check and by a failed
			// initialisation; the summary copies the final state.
			result.addValue("summary", new ResultValue(result.State));
			log4.Debug("JSON: " + result.ToString());

			return result;
		}

		/// <summary>
		/// Trims and upper-cases the input, so " high " becomes HIGH; only CRITICAL, HIGH, MEDIUM
		/// and LOW are accepted. On false, normalized stays MEDIUM, but the caller returns without
		/// using it.
		/// </summary>
		private static bool TryNormalizeMinAlarmSeverity(string value, out string normalized)
		{
			normalized = "MEDIUM";
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			switch (value.Trim().ToUpperInvariant())
			{
				case "CRITICAL":
					normalized = "CRITICAL";
					return true;
				case "HIGH":
					normalized = "HIGH";
					return true;
				case "MEDIUM":
					normalized = "MEDIUM";
					return true;
				case "LOW":
					normalized = "LOW";
					return true;
				default:
					return false;
			}
		}

		public bool no_arguments()
		{
			// Reduces to host empty OR username empty OR password empty. With host and username
			// set but password empty, the first part is false and the second true, giving true.
			return (!(!isParameterEmpty("host") && !isParameterEmpty("username")) || isParameterEmpty("password"));
		}

		/// <summary>
		/// An information key other than aps, sites or ignoreAlerts returns an empty RemoteData
		/// with no error. Credentials are required even for ignoreAlerts, whose list is fixed and
		/// needs no connection.
		/// </summary>
		public override RemoteData getRemoteData(string information)
		{
			RemoteData data = new RemoteData();
			try
			{
				if (no_arguments())
				{
					data.setError("Not all required parameters are set!");
				}
				else
				{
					string host = base.Parameter["host"];
					string user = base.Parameter["username"];
					string password = base.Parameter["password"];
					string site = String.Empty;
					string mode = "auto";

					try { if (!isParameterEmpty("detectionMode")) { mode = base.Parameter["detectionMode"]; } }
					catch (Exception) { }

					if (!isParameterEmpty("site")) { site = base.Parameter["site"]; }
					else { site = "default"; }

					Int32 port = 8443;
					// A malformed port throws here and is reported as "Could not read remote Data"
					// by the catch below.
					if (!isParameterEmpty("port")) { port = Int32.Parse(base.Parameter["port"]); }
					log4.Debug("site setting " + site);

					Dictionary<string, string> ret;
					switch (information)
					{
						case "aps":
							ret = funcs.getAllAPs(host, port, site, user, password, mode);
							foreach (KeyValuePair<string, string> kv in ret)
							{
								data.addValue(kv.Key, kv.Value);
							}
							break;
						case "sites":
							var siteData = funcs.getAllSites(host, port, user, password, mode);
							foreach (KeyValuePair<string, string> kv in siteData)
							{
								data.addValue(kv.Key, kv.Value);
							}
							break;
						case "ignoreAlerts":
							var ignoreableAlerts = new Dictionary<string, string>();
							// Each alert text is offered with itself as both key and value.
							ignoreableAlerts.Add("IPS", "IPS");
							ignoreableAlerts.Add("IDS", "IDS");
							ignoreableAlerts.Add("disconnected", "disconnected");
							ignoreableAlerts.Add("Rogue Access Point", "Rogue Access Point");
							ignoreableAlerts.Add("detected radar on channel", "detected radar on channel");
							ignoreableAlerts.Add("STP protocol", "STP protocol");
							ignoreableAlerts.Add("was restarted", "was restarted");
							ignoreableAlerts.Add("transition to state", "transition to state");
							foreach (KeyValuePair<string, string> kv in ignoreableAlerts)
							{
								data.addValue(kv.Key, kv.Value);
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				log4.Debug("RemoteData, error", ex);
				data.setError("Could not read remote Data");
			}

			return data;
		}

		/// <summary>
		/// Fills result with fixed sample sysinfo, health, device, ignored-device, alarm and event
		/// entries, so the output can be checked without a controller. The empty catch at the end
		/// drops any exception and keeps whatever entries were added before it.
		/// </summary>
		public void getTestData(Result result)
		{
			try
			{
				ResultValue resVal = new ResultValue(ResultState.Information);
				ResultValue resValSub = new ResultValue(ResultState.OK);
				List<ResultValue> listResultValue = new System.Collections.Generic.List<ResultValue>();
				ResultValue resValStruct = new ResultValue(ResultState.OK);

				#region fake sys info
				resVal = new ResultValue(ResultState.OK);
				resValSub = new ResultValue(ResultState.OK);

				resVal.addValue("build", "atag_5.10.25_11682");
				resVal.addValue("version", "5.14556.02");
				resVal.addValue("update", "No");
				resVal.addValue("name", "UniFi");
				resVal.addValue("autoBackup", "false");
				result.addValue("sysinfo", resVal);
				#endregion

				#region fake  fake health info
				resVal = new ResultValue(ResultState.OK);
				resValSub = new ResultValue(ResultState.OK);

				//WWW Status
				resValSub.addValue("speedTestState", "Idle");
				resValSub.addValue("lastRun", "10.10.2018 15,30,10");
				resVal.addValue("www", resValSub);

				//WLAN Status
				resValSub = new ResultValue(ResultState.OK);

				resVal.addValue("wlan", resValSub);

				//Score
				resValSub = new ResultValue(ResultState.Information);

				resValSub.addValue("clientScoreState", "Information");
				resValSub.addValue("clientScore", 100);
				resValSub.addValue("clientsCnt", 5);
				resValSub.addValue("poorClients", 0);
				resValSub.addValue("goodClients", 5);
				resVal.addValue("score", resValSub);
				result.addValue("health", resVal);
				#endregion

				#region fake devices
				resVal = new ResultValue(ResultState.OK);
				resVal.addValue("succCnt", 2);
				listResultValue = new System.Collections.Generic.List<ResultValue>();
				resValStruct = new ResultValue(ResultState.OK);

				resValStruct.addValue("mac", "7C-C4-99-DD-83-2B");
				resValStruct.addValue("adopted", "Yes");
				resValStruct.addValue("adoptedState", "OK");
				resValStruct.addValue("connState", "OK");
				resValStruct.addValue("connStateStr", "OK");
				resValStruct.addValue("upgradable", "false");
				resValStruct.addValue("upgradableState", "OK");
				resValStruct.addValue("licenseState", "Information");
				resValStruct.addValue("licenseStateStr", "OK");
				resValStruct.addValue("version", "5.4.231");
				resValStruct.addValue("essid", "pickle-28f0");
				listResultValue.Add(resValStruct);

				resValStruct = new ResultValue(ResultState.OK);
				resValStruct.addValue("mac", "7C-C4-99-DD-83-3B");
				resValStruct.addValue("adopted", "Yes");
				resValStruct.addValue("adoptedState", "OK");
				resValStruct.addValue("upgradable", "false");
				resValStruct.addValue("upgradableState", "OK");
				resValStruct.addValue("connState", "OK");
				resValStruct.addValue("connStateStr", "OK");
				resValStruct.addValue("licenseStateStr", "OK");
				resValStruct.addValue("licenseState", "Information");
				resValStruct.addValue("version", "5.4.231");
				resValStruct.addValue("essid", "horten hoert ein wlan");
				listResultValue.Add(resValStruct);

				// Adds one "items" value per device to the parent: two here and one for
				// ignoredDevices below.
				listResultValue.ForEach(items => { resVal.addValue("items", items); });
				result.addValue("devices", resVal);
				#endregion

				#region fake ignored devices
				resVal = new ResultValue(ResultState.Information);
				listResultValue = new System.Collections.Generic.List<ResultValue>();
				resValStruct = new ResultValue(ResultState.Information);
				resValStruct.addValue("mac", "7C-C4-99-DD-83-3B");
				resValStruct.addValue("adopted", "Yes");
				resValStruct.addValue("adoptedState", "OK");
				resValStruct.addValue("upgradable", "false");
				resValStruct.addValue("upgradableState", "Information");
				resValStruct.addValue("connState", "OK");
				resValStruct.addValue("connStateStr", "OK");
				resValStruct.addValue("licenseStateStr", "OK");
				resValStruct.addValue("licenseState", "Information");
				resValStruct.addValue("version", "5.4.231");
				resValStruct.addValue("essid", "horten hoert ein wlan");
				listResultValue.Add(resValStruct);

				listResultValue.ForEach(items => { resVal.addValue("items", items); });
				result.addValue("ignoredDevices", resVal);
				#endregion

				#region fake alarm log
				resVal = new ResultValue(ResultState.Information);
				// The alarm section carries only an Information-state noAlarms entry with no
				// fields.
				result.addValue("noAlarms", resVal);
				#endregion

				#region fake event log
				resVal = new ResultValue(ResultState.OK);

				resVal.addValue("subsystem", "wlan");
				resVal.addValue("date", "15:30:11 31.07.2019");
				resVal.addValue("message", "User[44:d9:e7:3a:a5:67] roams from AP[0c:08:10:39:82:94] to AP[74:7e:c5:10:87:b6] from \"channel 36(na)\" to \"channel 52(na)\" on \"admin\"");
				result.addValue("events", resVal);
				#endregion
			}
			catch { }
		}
	}
}
