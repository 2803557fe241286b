/*
 * Runs an SNMP v2 health check of a firewall and writes the findings into a caller-supplied
 * Result: a text report in Message, per-section ResultValue entries, and numeric
 * MeasurementValues. getGateProtectHealthV2 first checks reachability (ping, then an SNMP probe,
 * each retried once after five seconds). Only if the result is still OK does it read system info,
 * interfaces, WAN links, selected IPsec tunnels, HA, license, updates, then optional power supply,
 * RAID, temperature and blocked-event data. Result.State is only ever set to Error here, never
 * back to OK, so any failing check marks the whole result. getIPSecS2STunnels and getInterfaces
 * read the same tables and return a simple name-to-"up"/"down" map.
 */
namespace QuaneVex.Agents.GateProtectHealthAgent
{
    using Agent.Common.SnmpWrapper;
    using DataTypes.Agents;
    using Lextm.SharpSnmpLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
	using QuaneVex.Agents.Helpers.OCC;
	using System.Text;
	using System.Threading;
	using log4net;

    /// <summary>
    /// Holds no instance state beyond what each call creates, so every method builds its own SNMP
    /// client and can be called independently.
    /// </summary>
    public class GateProtectFuncs
	{
		#region MEMBER

		/// <summary>
		/// Scalar OIDs end in .0, the SNMP instance suffix for single values; SYS_DESC is the
		/// standard MIB-2 sysDescr object, the others sit under one enterprise subtree.
		/// </summary>
		private const string UPTIME = ".1.3.6.1.4.1.29577.8.6.0";
		private const string SYS_DESC = ".1.3.6.1.2.1.1.1.0";
		private const string CPU_LOAD = ".1.3.6.1.4.1.29577.1.1.0";

		private const string RAM_PERC = ".1.3.6.1.4.1.29577.1.2.0";
		private const string RAM_TOTAL = ".1.3.6.1.4.1.29577.8.1.0";
		private const string RAM_USAGE = ".1.3.6.1.4.1.29577.8.2.0";

		private const string DISK_PERC = ".1.3.6.1.4.1.29577.1.3.0";
		private const string DISK_TOTAL = ".1.3.6.1.4.1.29577.8.3.0";
		private const string DISK_USAGE = ".1.3.6.1.4.1.29577.8.4.0";

		private const string UPDATES_REC = ".1.3.6.1.4.1.29577.7.5.0";
		private const string UPGRADES_CNT = ".1.3.6.1.4.1.29577.7.2.0";
		private const string UPDATES_SEC_CNT = ".1.3.6.1.4.1.29577.7.3.0";
		private const string UPDATES_HOT_CNT = ".1.3.6.1.4.1.29577.7.4.0";

		/// <summary>
		/// Table OIDs have no .0 suffix because they are table roots read row by row; each is
		/// paired with integer column constants.
		/// </summary>
		private const string INTERFACE_TABLE = ".1.3.6.1.4.1.29577.2.1";
		private const int INTERFACE_NAME = 2;
		private const int INTERFACE_STATE = 3;

		private const string WAN_TABLE = ".1.3.6.1.4.1.29577.3.1";
		private const int WAN_NAME = 2;
		private const int WAN_STATE = 3;
		private const int WAN_IFNAME = 4;

		private const string IPSEC_TOTAL = ".1.3.6.1.4.1.29577.5.1.2.0";
		private const string IPSEC_ACTIVE = ".1.3.6.1.4.1.29577.5.1.3.0";
		private const string IPSEC_FAILED = ".1.3.6.1.4.1.29577.5.1.4.0";
		private const string IPSEC_TABLE = ".1.3.6.1.4.1.29577.5.1.1";
		private const int IPSEC_NAME = 2;
		private const int IPSEC_STATE = 3;

		private const string HA_ACTIVE = ".1.3.6.1.4.1.29577.4.1.0";

		private const string LICENSE_DATE = ".1.3.6.1.4.1.29577.6.1.0";
		private const string LICENSE_DAYS_REM = ".1.3.6.1.4.1.29577.6.3.0";
		private const string LICENSE_STATE = ".1.3.6.1.4.1.29577.6.4.0";
		private const string LICENSE_TYPE = ".1.3.6.1.4.1.29577.6.5.0";

		private const string CPU_TEMP_TABLE = ".1.3.6.1.4.1.29577.8.5";
		private const int CPU_TEMP_ID = 1;
		private const int CPU_TEMP_CELC = 2;

		private const string RAID_TABLE = ".1.3.6.1.4.1.29577.8.7";
		private const int RAID_TABLE_ID = 1;
		private const int RAID_TABLE_STATE = 2;
		private const int RAID_TABLE_LOC = 3;

		private const string RED_PS_TABLE = ".1.3.6.1.4.1.29577.8.8";
		private const int RED_PS_ID = 1;
		private const int RED_PS_STATE = 2;
		private const int RED_PS_LOC = 3;

		/// <summary>
		/// These counters are read only in the final optional block and reported as measurements
		/// without thresholds.
		/// </summary>
		private const string blockedWebClientLogins = ".1.3.6.1.4.1.29577.9.1.1.1.0";
		private const string blockedSSHClientLogins = ".1.3.6.1.4.1.29577.9.1.1.2.0";
		private const string blockedWebVirus = ".1.3.6.1.4.1.29577.9.1.3.1.1.0";
		private const string blockedMailVirus = ".1.3.6.1.4.1.29577.9.1.3.1.2.0";
		private const string blockedHttpCalls = ".1.3.6.1.4.1.29577.9.1.3.2.0";

		/// <summary>
		/// log4net names the logger after the given type's full name, so these messages appear
		/// under that type's logger.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(GateProtectHealthAgent));

        #endregion

        #region GATEPROTECT FW CHECK METHODS

        /// <summary>
        /// Limits of 0 disable the CPU, RAM, disk and license-days thresholds, and the usage is
        /// then reported as Info; maxRecommenedUpdates has no such switch. Empty interface and
        /// tunnel lists behave differently: every interface is checked, but the tunnel section is
        /// skipped entirely.
        /// </summary>
        public Result getGateProtectHealthV2(string ip, string community,
                                          bool useHA, int maxCPUUsage, int maxRAMUsage, int maxDiskUsage,
                                          int maxRecommenedUpdates,
                                          string usedInterfacesRaw, string usedVpnTunnelsRaw, bool alertUpgrades,
                                          int minLicRemain, Result result)
		{

			// PING
			// ----
			System.Net.IPAddress device = null;

            // --- OCC PARSING
		    List<string> usedInterfacesList = OCCRemoteListParser.parseRemoteList(usedInterfacesRaw);
		    List<string> usedVpnTunnelsList = OCCRemoteListParser.parseRemoteList(usedVpnTunnelsRaw);
		    // ---

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Lancom Firewall Overview");
			sb.AppendLine("-----------------------------");

			// A MeasurementValues object is created only when the caller has not supplied one, so
			// existing measurements are kept and extended.
			if (result.MeasurementValues == null)
				result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);

			// The same client instance is reused for every read below; device is resolved once and
			// passed to each getSNMPValue and table call.
			SNMP snmp = new SNMP(SnmpVersion.VER2);
			snmp.Timeout = 50000;

			try
			{
				// A resolution failure here is caught below and turns the result into Error with
				// "unknownInitErr", which skips all checks.
				device = SNMP.getIPFromHostName(ip);

				// A single failed ping is not enough; only a second failure after a five-second
				// wait marks the device offline.
				if (!snmp.isDeviceOnline(ip))
				{
					Thread.Sleep(5000);
					if (!snmp.isDeviceOnline(ip))
					{
						sb.AppendLine("Device seems to be offline ( Ping failed twice )");
						result.addValue("pingFail", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
					}
				}

				// If the ping failed, or the caller passed in a result that is not OK, the SNMP
				// probe is skipped.
				if (result.State == QuaneVex.DataTypes.Agents.ResultState.OK)
				{
					if (!snmp.isPossible(ip.ToString(), community))
					{
						Thread.Sleep(5000);

						if (!snmp.isPossible(ip.ToString(), community))
						{
							sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
							result.addValue("snmpFail", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
							result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
						}
					}
				}
			}
			catch (Exception ex)
			{
				log4.Error("LancomFW init error,", ex);
				result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
				sb.AppendLine("--ERROR: An unknown error has occured during the initialisation of our Lancom firewall agent!");
				result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
			}
			// Every check below is guarded by this single state test, so an offline device, a
			// failed SNMP probe or an init exception yields only the report header and the error
			// line.
			if (result.State == QuaneVex.DataTypes.Agents.ResultState.OK)
			{
				try
				{
					// -- SYS INFO
					string desc = snmp.getSNMPValue(device, SYS_DESC, community);

					// The device's missing-object marker is replaced so the description shows
					// "N/A" instead of the raw marker text.
					if (desc == "NoSuchInstance")
						desc = "N/A";

					int systemUptime = 0;
					try
					{
						// Uptime is parsed as whole seconds; a non-numeric reply lands in the
						// catch below.
						systemUptime = int.Parse(snmp.getSNMPValue(device, UPTIME, community));
					}
					catch (Exception ex)
					{
						sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
						result.addValue("snmpFail", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
						// Rethrowing sends control to the outer catch, which also adds
						// "unknownErr", so an uptime failure leaves both "snmpFail" and
						// "unknownErr" on the result.
						throw ex;
					}

					// Seconds become days rounded to two places, e.g. 172800 s gives 2.0 and 90000
					// s gives 1.04.
					double systemUpTimeDays = Math.Round(TimeSpan.FromSeconds(systemUptime).TotalDays, 2);

					double cpuUsage = double.Parse(snmp.getSNMPValue(device, CPU_LOAD, community));
					ResultValue sysInfo = new ResultValue();
					bool anyError = false;

					sysInfo.addValue("desc", desc);
					sysInfo.addValue("uptimeDays", systemUpTimeDays);

					// CPU
					if (maxCPUUsage > 0)
					{
						// The comparison is strict: with maxCPUUsage 80, a load of 80 is OK and 81
						// is Error.
						if (cpuUsage > maxCPUUsage)
						{
							anyError = true;
							result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
							sb.AppendLine("---ERROR: CPU usage is " + cpuUsage.ToString() + "%");
							sysInfo.addValue("cpuState", QuaneVex.DataTypes.Agents.ResultState.Error);
						}
						else
						{
							sb.AppendLine("---OK: CPU usage is " + cpuUsage.ToString() + "%");
							sysInfo.addValue("cpuState", QuaneVex.DataTypes.Agents.ResultState.OK);
						}
					}
					else
					{
						sb.AppendLine("---INFO: CPU usage is " + cpuUsage.ToString() + "%");
						sysInfo.addValue("cpuState", QuaneVex.DataTypes.Agents.ResultState.Info);
					}
					sysInfo.addValue("cpuUsage", cpuUsage);
					result.MeasurementValues.setValue("CPU usage", cpuUsage);

					//RAM
					double ramTotal = Math.Round((double.Parse(snmp.getSNMPValue(device, RAM_TOTAL, community)) / 1024 / 1024 / 1024),1);
					// Byte counts are divided by 1024 three times and rounded to one decimal, e.g.
					// 8589934592 bytes gives 8.0 and 2147483648 gives 2.0.
					double ramUsage = Math.Round((double.Parse(snmp.getSNMPValue(device, RAM_USAGE, community)) / 1024 / 1024 / 1024),1);
					// The percentage comes from the already rounded GB values, so it can differ
					// slightly from the raw byte ratio; with 2.0 of 8.0 it is 25.0.
					double ramUsageProz = Math.Round(ramUsage / ramTotal * 100, 1);
					if (maxRAMUsage > 0)
					{
						if (ramUsageProz > maxRAMUsage)
						{
							anyError = true;
							result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
							sb.AppendLine("---ERROR: RAM usage is " + ramUsageProz.ToString() + "%");
							sysInfo.addValue("ramState", QuaneVex.DataTypes.Agents.ResultState.Error);
						}
						else
						{
							sb.AppendLine("---OK: RAM usage is " + ramUsageProz.ToString() + "%");
							sysInfo.addValue("ramState", QuaneVex.DataTypes.Agents.ResultState.OK);
						}
					}
					else
					{
						sb.AppendLine("---INFO: RAM usage is " + ramUsageProz.ToString() + "%");
						sysInfo.addValue("ramState", QuaneVex.DataTypes.Agents.ResultState.Info);
					}
					sysInfo.addValue("ramUsage", ramUsageProz);
					sysInfo.addValue("ramTotal", ramTotal);
					sysInfo.addValue("ramUsed", ramUsage);
					result.MeasurementValues.setValue("RAM usage", ramUsageProz);

					// DISK
					double diskUsage = double.Parse(snmp.getSNMPValue(device, DISK_PERC, community));
					// Disk total and used are converted to GB only for display; the threshold uses
					// the percentage read directly from DISK_PERC.
					double diskTotal = Math.Round((double.Parse(snmp.getSNMPValue(device, DISK_TOTAL, community)) / 1024 / 1024 / 1024),1);
					double diskUsed = Math.Round((double.Parse(snmp.getSNMPValue(device, DISK_USAGE, community)) / 1024 / 1024 / 1024), 1);
					// As with the CPU and RAM checks, a maxDiskUsage of 0 disables the limit and
					// the usage is only reported as info.
					if (maxDiskUsage > 0 && diskUsage > maxDiskUsage)
					{
						anyError = true;
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
						sb.AppendLine("---ERROR: DISK usage is " + diskUsage.ToString() + "%");
						sysInfo.addValue("diskState", QuaneVex.DataTypes.Agents.ResultState.Error);
					}
					else if (maxDiskUsage > 0)
					{
						sb.AppendLine("---OK: DISK usage is " + diskUsage.ToString() + "%");
						sysInfo.addValue("diskState", QuaneVex.DataTypes.Agents.ResultState.OK);
					}
					else
					{
						sb.AppendLine("---INFO: DISK usage is " + diskUsage.ToString() + "%");
						sysInfo.addValue("diskState", QuaneVex.DataTypes.Agents.ResultState.Info);
					}
					sysInfo.addValue("diskUsage", diskUsage);
					sysInfo.addValue("diskTotal", diskTotal);
					sysInfo.addValue("diskUsed", diskUsed);
					result.MeasurementValues.setValue("Disk usage", diskUsage);

					// The summary is Error if any of CPU, RAM or disk exceeded its enabled limit;
					// Info states count as OK here.
					if (anyError)
					{
						sysInfo.addValue("summaryState",QuaneVex.DataTypes.Agents.ResultState.Error);			
					}
					else
					{
						sysInfo.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.OK);
					}


					// sysInfo is attached only after all three reads succeeded; a parse failure
					// above skips it and goes to the outer catch.
					result.addValue("sysInfo", sysInfo);
					sb.AppendLine("");

					// !---SYS info

					//-- IFC overview
					sb.AppendLine("Interface Overview");
					sb.AppendLine("----------------------------------");

					Variable[,] ifcsTable = null;
					int ifcsCnt = 0;

				    try
				    {
				        // A bulk table read is tried first; if it throws, a walk-based read is
				        // tried, and only if both fail is the table treated as empty.
				        ifcsTable = snmp.getSNMPTable(device, INTERFACE_TABLE, community);
				        ifcsCnt = ifcsTable.GetLength(0);
				    }
				    catch (Exception)
				    {
				        // try walk fallback since it seems that GetBulk is not supported by Lancom firewalls
				        try
				        {
				            log4.Debug("INTERFACE trying WALK-Fallback");
                            ifcsTable = snmp.getSnmpTableViaWalk(device, INTERFACE_TABLE, community, 1, 5);
				            ifcsCnt = ifcsTable.GetLength(0);
				        }
				        catch (Exception)
				        {
				            // if that fails, too, we consider the list to be empty
				            log4.Debug("Both INTERFACE ways failed, not available, setting length = 0");
				            // ifcsTable stays null in this case, which is harmless because the
				            // loop below runs zero times.
				            ifcsCnt = 0;
				        }
				    }
                    
					List<ResultValue> ifcs = new List<ResultValue>();
					var ifcsSuccesful = 0;

					for (int i = 0; i < ifcsCnt; i++)
					{
						// Rows are read by zero-based array position: column 1 holds the name and
						// column 2 the numeric state.
						string ifcName = ifcsTable[i, 1].Data.ToString();
						// check if interface should be used for checkup
						// if list is not supplied every interface gets checked
						if (usedInterfacesList.Count == 0 || usedInterfacesList.Contains(ifcName))
						{
							// Only interfaces that pass the filter have their state parsed, so a
							// bad state value on an excluded interface does not raise.
							int ifcState = int.Parse(ifcsTable[i, 2].Data.ToString());

							ResultValue ifc = null;
							// State 1 counts as up; any other value, including unexpected ones, is
							// reported as down and marks the whole result Error.
							if (ifcState == 1)
							{
								ifcsSuccesful++;

								ifc = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
								sb.AppendLine("---OK: IFC " + ifcName + " is up");
								ifc.addValue("isUp", 1);
							}
							else
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								ifc = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
								sb.AppendLine("---ERROR: IFC " + ifcName + " is down");
							}

							ifc.addValue("name", ifcName);
							ifcs.Add(ifc);
						}
					}

					// If the table is empty or no interface matches the filter, no "ifcs" entry is
					// added and no error is raised.
					if (ifcs.Count > 0)	// only do if there were ifcs present to be checked
					{
					    ResultValue ifcOVVal = null;
					    // Any interface not up makes the overview Error; e.g. 3 checked with 2 up
					    // gives succCnt 2 and an Error overview.
					    if (ifcsSuccesful != ifcs.Count)
					    {
					        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
					        ifcOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);
					    }
					    else
					    {
					        ifcOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
					    }
					    ifcOVVal.addValue("succCnt", ifcsSuccesful);
					    // Each item is added under the same "items" key, so the overview holds one
					    // "items" entry per checked interface.
					    ifcs.ForEach(item =>
						{
						    ifcOVVal.addValue("items", item);
						});

					    result.addValue("ifcs", ifcOVVal);
					}
					//--- !!Ifc
					sb.AppendLine("");

					// -- WAN Overview
					sb.AppendLine("WAN Overview");
					sb.AppendLine("----------------------------------");
					try
					{
					    try
					    {
					        // ifcsTable is reused for the WAN table; WAN rows are not filtered by
					        // any caller list.
					        ifcsTable = snmp.getSNMPTable(device, WAN_TABLE, community);
					        ifcsCnt = ifcsTable.GetLength(0);
					    }
					    catch (Exception)
					    {
					        // try walk fallback since it seems that GetBulk is not supported by Lancom firewalls
					        try
					        {
					            log4.Debug("WAN trying WALK-Fallback");
					            ifcsTable = snmp.getSnmpTableViaWalk(device, WAN_TABLE, community, 1, 4);
					            ifcsCnt = ifcsTable.GetLength(0);
					        }
					        catch (Exception)
					        {
					            // if that fails, too, we consider the list to be empty
					            log4.Debug("Both WAN ways failed, not available, setting length = 0");
					            // Resetting the count matters because ifcsTable still holds the
					            // interface table from the previous section, and the loop must not
					            // read those rows as WAN rows.
					            ifcsCnt = 0;
					        }
					    }

					    List<ResultValue> wans = new List<ResultValue>();
						var wansSuccesful = 0;

						for (int i = 0; i < ifcsCnt; i++)
						{
							// WAN rows use column 1 for the name, 2 for the state and 3 for the
							// underlying interface name.
							var wanName = ifcsTable[i, 1].Data.ToString();
							int wanState = int.Parse(ifcsTable[i, 2].Data.ToString());
							string ifcName = ifcsTable[i, 3].Data.ToString();

							ResultValue wan = null;
							if (wanState == 1)
							{
								wansSuccesful++;

								wan = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
								sb.AppendLine("---OK: WAN  " + wanName + " is up");
								wan.addValue("stateString", "Up");
							}
							else if (wanState == 2)
							{
								// Stand-by (state 2) counts as successful, so a backup link in
								// stand-by does not make the WAN overview Error; only states other
								// than 1 and 2 do.
								wansSuccesful++;
								wan = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
								sb.AppendLine("---INFO: WAN  " + wanName + " is stand-by");
								wan.addValue("stateString", "Stand-By");
							}
							else
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								wan = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
								sb.AppendLine("---ERROR: WAN " + wanName + " is down");
								wan.addValue("stateString", "Down");
							}
							wan.addValue("name", wanName);
							wan.addValue("ifcName", ifcName);
							wans.Add(wan);
						}

						// As with interfaces, an empty WAN table adds no "wans" entry and no
						// error.
						if (wans.Count > 0)	// only do if there were wans present to be checked
						{
							ResultValue wanOVVal = null;
							if (wansSuccesful != wans.Count)
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								wanOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);
							}
							else
							{
								wanOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
							}
							wanOVVal.addValue("succCnt", wansSuccesful);
							wans.ForEach(item =>
							{
								wanOVVal.addValue("items", item);
							});

							result.addValue("wans", wanOVVal);
						}

					}
					catch (Exception)
					{
						// Rethrowing passes any WAN exception, such as a non-numeric state, to the
						// outer catch, which stops all later sections.
						throw;
					}
					//--- !!WAN

					// --- IPSEC Overview
					try
					{
						// The parsed total is not stored; a read or parse failure is only logged
						// at debug level and the method goes on.
						int.Parse(snmp.getSNMPValue(device, IPSEC_TOTAL, community));
					}
					catch (Exception)
					{
                        log4.Debug("There is no ipsec ");
					}

					// --- !! IPSEC S2S tunnels
					if (usedVpnTunnelsList.Count > 0)
					{
						sb.AppendLine("");
						sb.AppendLine("IPSEC S2S Overview");
						sb.AppendLine("----------------------------------");

						// Only the walk read is used here, with no bulk attempt; an exception goes
						// to the outer catch and aborts HA, license, update and optional checks.
						ifcsTable = snmp.getSnmpTableViaWalk(device, IPSEC_TABLE, community, 1, 3);
						ifcsCnt = ifcsTable.GetLength(0);

						List<ResultValue> tuns = new List<ResultValue>();
						var tunsSuccesful = 0;

						for (int i = 0; i < ifcsCnt; i++)
						{
							var tunNameTemp = ifcsTable[i, 1].Data.ToString();
							// Only tunnels named in the caller's list are checked; a listed tunnel
							// absent from the table produces no entry and no error.
							if (usedVpnTunnelsList.Count == 0 || usedVpnTunnelsList.Contains(tunNameTemp))
							{
								int tunState = int.Parse(ifcsTable[i, 2].Data.ToString());
							
								ResultValue tun = null;
								// State 1 counts as up; any other state marks the tunnel and the
								// whole result Error.
								if (tunState == 1)
								{
									tunsSuccesful++;

									tun = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
									sb.AppendLine("---OK: Tunnel  " + tunNameTemp + " is up");
									tun.addValue("isUp", 1);
								}
								else
								{
									result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
									tun = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
									sb.AppendLine("---ERROR: Tunnel " + tunNameTemp + " is down");
								}

								tun.addValue("name", tunNameTemp);
								tuns.Add(tun);
							}
						}
						// The "ipSecTunnels" entry appears only if at least one listed tunnel was
						// found in the table.
						if (tuns.Count > 0)	// only do if there were tunnels present to be checked
						{

							ResultValue ipSecOVVal = null;
							if (tunsSuccesful != tuns.Count)
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								ipSecOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);
							}
							else
							{
								ipSecOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
							}
							ipSecOVVal.addValue("succCnt", tunsSuccesful);
							tuns.ForEach(item =>
							{
								ipSecOVVal.addValue("items", item);
							});

							result.addValue("ipSecTunnels", ipSecOVVal);
						}
						//--- !!Tun
					}
					//--


					// --- HA Overview
					if (useHA)
					{
						sb.AppendLine("");
						sb.AppendLine("HA Overview");
						sb.AppendLine("----------------------------------");

						// The raw state string is used as-is; only the exact text "DISABLED"
						// counts as Error, and any other reply, including an unexpected one, is
						// treated as OK.
						string state = snmp.getSNMPValue(device, HA_ACTIVE, community);

						ResultValue haVal = null;
						// The comparison is case-sensitive, so a differently cased "disabled"
						// would be reported as OK.
						if (state == "DISABLED")
						{
							result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
							haVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
							sb.AppendLine("---ERROR: HA state is " + state);
						}
						else
						{
							haVal = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
							sb.AppendLine("---OK: HA state is " + state);
						}

						haVal.addValue("stateStr", state);
						result.addValue("haInfo", haVal);
					}
					//-- !!HA

					//--- LIcense overview
					sb.AppendLine("");
					sb.AppendLine("LICENSE Overview");
					sb.AppendLine("----------------------------------");


					ResultValue licInfo = new ResultValue();
					bool licAnyError = false;

					// Date and remaining days are optional and fall back to these defaults if
					// their reads fail; state and type below are mandatory, and their failure
					// reaches the outer catch.
					string licDate = "-no date available-";
					int licDaysRem = -1;
					try
					{
						licDate = snmp.getSNMPValue(device, LICENSE_DATE, community);
					}
                    catch (Exception) { }

					try
					{
						licDaysRem = int.Parse(snmp.getSNMPValue(device, LICENSE_DAYS_REM, community));
					}
                    catch (Exception) { }

					// Only the exact string "licensed" is accepted; every other state text marks
					// the license Error.
					string licState = snmp.getSNMPValue(device, LICENSE_STATE, community);
					string licType = snmp.getSNMPValue(device, LICENSE_TYPE, community);

					if (licState == "licensed")
					{
						licInfo.addValue("licState", QuaneVex.DataTypes.Agents.ResultState.OK);
						sb.AppendLine("----OK: License " + licType + " is licensed!!");
					}
					else
					{
						licAnyError = true;
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
						licInfo.addValue("licState", QuaneVex.DataTypes.Agents.ResultState.Error);
						sb.AppendLine("----ERROR: License " + licType + " is not licensed!!");
					}
					licInfo.addValue("licStateStr", licState);
					licInfo.addValue("licType", licType);

					// A minLicRemain of 0 or less turns off the remaining-days check and reports
					// the days as Info.
					if (minLicRemain > 0)
					{
						// The comparison is strict and unreadable days stay -1: with minLicRemain
						// 30, 31 days is OK, while 30 days or -1 is Error.
						if (licDaysRem > minLicRemain)
						{
							licInfo.addValue("licDateState", QuaneVex.DataTypes.Agents.ResultState.OK);
							sb.AppendLine("-------OK: Remaining days are " + licDaysRem.ToString());
						}
						else
						{
							licAnyError = true;
							result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
							licInfo.addValue("licDateState", QuaneVex.DataTypes.Agents.ResultState.Error);
							sb.AppendLine("-------ERROR: Remaining days are " + licDaysRem.ToString());
						}
					}
					else
					{
						licInfo.addValue("licDateState", QuaneVex.DataTypes.Agents.ResultState.Info);
						sb.AppendLine("-------INFO: Remaining days are " + licDaysRem.ToString());
					}

					licInfo.addValue("licDays", licDaysRem);
					licInfo.addValue("licDate", licDate);

					if (licAnyError)
					{
						licInfo.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.Error);
					}
					else
					{
						licInfo.addValue("summaryState", QuaneVex.DataTypes.Agents.ResultState.OK);
					}
					result.addValue("licInfo", licInfo);
					//-- !License Overview
					sb.AppendLine("");

					//--- UPDate Overvies
					sb.AppendLine("Update Overview");
					sb.AppendLine("----------------------------------");

					ResultValue updInfo = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info);
					// All four update counters are mandatory; a failed read or non-numeric value
					// goes to the outer catch, and no "updInfo" is added.
					int recommUpds = int.Parse(snmp.getSNMPValue(device, UPDATES_REC, community));
					int upgrades = int.Parse(snmp.getSNMPValue(device, UPGRADES_CNT, community));
					int securityUpdates = int.Parse(snmp.getSNMPValue(device, UPDATES_SEC_CNT, community));
					int hotfixes = int.Parse(snmp.getSNMPValue(device, UPDATES_HOT_CNT, community));

					// The flag starts true and each failing update check sets it false; the
					// summary below reads false as Error.
					bool anyUpdateError = true;

					// There is no zero-disables rule here: with maxRecommenedUpdates 0, a single
					// recommended update is already an Error.
					if (recommUpds > maxRecommenedUpdates)
					{
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
						updInfo.addValue("updateState", QuaneVex.DataTypes.Agents.ResultState.Error);
						sb.AppendLine("---ERROR: Recommened updates are  " + recommUpds);
						anyUpdateError = false;
					}
					else
					{
						updInfo.addValue("updateState", QuaneVex.DataTypes.Agents.ResultState.OK);
						sb.AppendLine("---OK: Recommened updates are  " + recommUpds);
					}

					QuaneVex.DataTypes.Agents.ResultState upgradeState = QuaneVex.DataTypes.Agents.ResultState.OK;
					int summaryCount = 0;

					// are we interested in upgrades?
					if (alertUpgrades)
					{
						// An upgrade only clears the flag and does not set result.State directly;
						// the summary step below then marks the result Error.
						if (upgrades > 0)
						{
							sb.AppendLine("---ERROR: Upgrades found ");
							upgradeState = QuaneVex.DataTypes.Agents.ResultState.Error;
							anyUpdateError = false;
						}
						else
						{
							sb.AppendLine("---OK: No Upgrades found ");
							upgradeState = QuaneVex.DataTypes.Agents.ResultState.OK;
						}
						summaryCount = upgrades;

					}
					else
					{
						upgradeState = QuaneVex.DataTypes.Agents.ResultState.Info;
						sb.AppendLine("---INFO: Upgrade Count is " + upgrades);
					}
					// we count upgrades ony if we care 
					summaryCount += recommUpds;

					// summaryCnt includes upgrades only when alertUpgrades is set, e.g. 2 upgrades
					// and 3 recommended give 5 with the alert on and 3 with it off.
					updInfo.addValue("recomm", recommUpds);
					updInfo.addValue("upgrades", upgrades);
					updInfo.addValue("upgradesState", upgradeState.ToString());
					updInfo.addValue("security", securityUpdates);
					updInfo.addValue("hotfix", hotfixes);
					updInfo.addValue("summaryCnt", summaryCount);
					// Security update and hotfix counts are only reported and never affect this
					// summary state.
					if (!anyUpdateError)
					{
						updInfo.addValue("summaryState", DataTypes.Agents.ResultState.Error);
						result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
					}
					else
					{
						updInfo.addValue("summaryState", DataTypes.Agents.ResultState.OK);
					}

					result.addValue("updInfo", updInfo);
					//

					// Redundant PowerSupplies and Temps are optional checks

					try
					{
						// Power supplies, RAID and temperatures share one try block, so a failure
						// in one skips the ones after it; for example, a power supply table error
						// also skips RAID and temperatures.
						ifcsTable = snmp.getSNMPTable(device, RED_PS_TABLE, community);


						ifcsCnt = ifcsTable.GetLength(0);
						// The section header is written only when the table has rows, so devices
						// without these tables add nothing to the report.
						if (ifcsCnt > 0)
						{
							sb.AppendLine("");
							sb.AppendLine("Redundant PowerSupply Overview");
							sb.AppendLine("----------------------------------");
						}
						List<ResultValue> psUnits = new List<ResultValue>();
						var psUnitSuccesfull = 0;

						for (int i = 0; i < ifcsCnt; i++)
						{
							// These optional tables are read at positions 0 for the identifier, 1
							// for the state and 2 for the location, unlike the tables above.
							var psName = ifcsTable[i, 0].Data.ToString();
							var psLoc = ifcsTable[i, 2].Data.ToString();
							int psState = int.Parse(ifcsTable[i, 1].Data.ToString());

							ResultValue psUnit = null;
							if (psState == 1)
							{
								psUnitSuccesfull++;

								psUnit = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
								sb.AppendLine("---OK: Power Supply  " + psLoc + " is OK");
								psUnit.addValue("isOK", 1);
							}
							else
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								psUnit = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
								sb.AppendLine("---Error: Power Supply  " + psLoc + " is Error");
							}

							psUnit.addValue("name", psName);
							psUnit.addValue("loc", psLoc);
							psUnits.Add(psUnit);
						}

						if (psUnits.Count > 0)	// only do if there were power supplies present to be checked
						{

							ResultValue psOVVal = null;
							if (psUnitSuccesfull != psUnits.Count)
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								psOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);
							}
							else
							{
								psOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
							}
							psOVVal.addValue("succCnt", psUnitSuccesfull);
							psUnits.ForEach(item =>
							{
								psOVVal.addValue("items", item);
							});

							result.addValue("redPSs", psOVVal);
						}

						// RAID follows the same pattern as the power supplies: state 1 is OK,
						// anything else marks the result Error.
						ifcsTable = snmp.getSNMPTable(device, RAID_TABLE, community);
						ifcsCnt = ifcsTable.GetLength(0);

						if (ifcsCnt > 0)
						{
							sb.AppendLine("");
							sb.AppendLine("RAID Overview");
							sb.AppendLine("----------------------------------");

						}

						List<ResultValue> raids = new List<ResultValue>();
						var raidSuccesfull = 0;

						for (int i = 0; i < ifcsCnt; i++)
						{
							var raidName = ifcsTable[i, 0].Data.ToString();
							var raidLoc = ifcsTable[i, 2].Data.ToString();
							int raidState = int.Parse(ifcsTable[i, 1].Data.ToString());

							ResultValue raid = null;
							if (raidState == 1)
							{
								raidSuccesfull++;

								raid = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.OK);
								sb.AppendLine("---OK: RAID  " + raidLoc + " is OK");
								raid.addValue("isOK", 1);
							}
							else
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								raid = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
								sb.AppendLine("---ERROR: RAID  " + raidLoc + " is bad");
							}

							raid.addValue("name", raidName);
							raid.addValue("loc", raidLoc);
							raids.Add(raid);
						}

						if (raids.Count > 0)	// only do if there were raids present to be checked
						{
							ResultValue raidOVVal = null;
							if (raidSuccesfull != raids.Count)
							{
								result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
								raidOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);
							}
							else
							{
								raidOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
							}
							raidOVVal.addValue("succCnt", raidSuccesfull);
							raids.ForEach(item =>
							{
								raidOVVal.addValue("items", item);
							});

							result.addValue("raids", raidOVVal);
						}

						// Temperatures are reported only as Info, with no threshold and no effect
						// on the result state.
						ifcsTable = snmp.getSNMPTable(device, CPU_TEMP_TABLE, community);
						ifcsCnt = ifcsTable.GetLength(0);

						if (ifcsCnt > 0)
						{
							sb.AppendLine("");
							sb.AppendLine("CPU Temperature Overview");
							sb.AppendLine("----------------------------------");

						}
						for (int i = 0; i < ifcsCnt; i++)
						{
							string cpuId = ifcsTable[i, 0].Data.ToString();
							// A non-numeric temperature throws and ends this optional block; rows
							// already processed stay in the result.
							int cpuCelc = int.Parse(ifcsTable[i, 1].Data.ToString());

							ResultValue cpuTempState = new ResultValue();

							sb.AppendLine("---INFO: CPU Temp   " + cpuId + " is " + cpuCelc.ToString() + "C");
							cpuTempState.addValue("id", cpuId);
							cpuTempState.addValue("tempC", cpuCelc);
							// Each CPU gets its own measurement named after its identifier, e.g.
							// id "0" gives "CPU 0 Temp".
							result.MeasurementValues.setValue("CPU " + cpuId + " Temp", cpuCelc);

							// One "cpuTemps" entry is added per CPU row under the same key.
							result.addValue("cpuTemps", cpuTempState);
						}

					}
					catch (Exception ex)
					{
						// Failures in the optional block are logged at debug level only and never
						// change the result state.
						log4.Debug("Could not read optional Lancom firewall stuff", ex);
					}

					try
					{
					    // The local variables have the same names as the OID constants, so the
					    // class prefix is needed to reach the constants; all five values are
					    // parsed before any is stored, so one failure records none of them.
					    int blockedWebClientLogins = int.Parse(snmp.getSNMPValue(device, GateProtectFuncs.blockedWebClientLogins, community));
					    int blockedSSHClientLogins = int.Parse(snmp.getSNMPValue(device, GateProtectFuncs.blockedSSHClientLogins, community));
					    int blockedMailVirus = int.Parse(snmp.getSNMPValue(device, GateProtectFuncs.blockedMailVirus, community));
					    int blockedWebVirus = int.Parse(snmp.getSNMPValue(device, GateProtectFuncs.blockedWebVirus, community));
					    int blockedHttpCalls = int.Parse(snmp.getSNMPValue(device, GateProtectFuncs.blockedHttpCalls, community));

					    result.MeasurementValues.setValue("Blocked web client logins", blockedWebClientLogins);
					    result.MeasurementValues.setValue("Blocked ssh logins", blockedSSHClientLogins);
					    result.MeasurementValues.setValue("Blocked mail infections", blockedMailVirus);
					    result.MeasurementValues.setValue("Blocked web infections", blockedWebVirus);
					    result.MeasurementValues.setValue("Blocked http calls", blockedHttpCalls);

					}
					catch (Exception ex) {
					    log4.Debug("Could not read optional Lancom firewall measurements", ex);
				    }

				}
				catch (Exception ex)
				{
					// Any exception from a mandatory read lands here; sections already added to
					// the result stay, and the report ends with this error line.
					log4.Error("LancomFW unknown error,", ex);
					result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
					sb.AppendLine("--ERROR: An unknown error has occured during the execution of our Lancom firewall agent!");
					result.addValue("unknownErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
				}
			}

			// The message is set on every path, including offline and init failures, so the caller
			// always gets the report text.
			result.Message = sb.ToString();
			return result;

		}

		/// <summary>
		/// Reads the tunnel table by walk and maps each tunnel name to "up" for state 1 or "down"
		/// for any other state. On any exception, including name resolution, it logs and returns
		/// whatever was collected before the failure, possibly an empty map.
		/// </summary>
		public Dictionary<string, string> getIPSecS2STunnels(string ip, string community)
		{
			Dictionary<string, string> returnList = new Dictionary<string, string>();
			try
			{
				var snmp = new SNMP(SnmpVersion.VER2);
				snmp.Timeout = 50000;
				System.Net.IPAddress device = SNMP.getIPFromHostName(ip);

				// The same walk parameters are used as in the health check's tunnel section, so
				// both see the same rows.
				Variable[,] ifcsTable = snmp.getSnmpTableViaWalk(device, IPSEC_TABLE, community, 1, 3);
				int ifcsCnt = ifcsTable.GetLength(0);

				for (int i = 0; i < ifcsCnt; i++)
				{
					string ifcName = ifcsTable[i, 1].Data.ToString();
					int ifcState = int.Parse(ifcsTable[i, 2].Data.ToString());
					string state = string.Empty;
					if (ifcState == 1)
					{
						state = "up";
					}
					else
					{
						state = "down";
					}
					// Duplicate names keep the state of the first row seen; later rows with the
					// same name are ignored.
					if (!returnList.ContainsKey(ifcName))
					{
						returnList.Add(ifcName, state);
					}

				}
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so callers cannot tell a failed read from a
				// device with no tunnels.
				log4.Error("Lancom Firewall funcs,vpn tunnel list", ex);
			}

			return returnList;
		}

		/// <summary>
		/// Lists interfaces as name to "up" or "down" using only the bulk table read, without the
		/// walk fallback the health check uses. Client creation and name resolution happen outside
		/// the try block, so an exception there reaches the caller.
		/// </summary>
		public Dictionary<string, string> getInterfaces(string ip, string community)
		{

			Dictionary<string, string> returnList = new Dictionary<string, string>();
			var snmp = new SNMP(SnmpVersion.VER2);
			snmp.Timeout = 50000;
			// Unlike getIPSecS2STunnels, a failure to resolve the host here is not caught by this
			// method.
			System.Net.IPAddress device = SNMP.getIPFromHostName(ip);
			try
			{
				// A table read failure is caught below and yields an empty map, where the health
				// check would try the walk fallback.
				Variable[,] ifcsTable = snmp.getSNMPTable(device, INTERFACE_TABLE, community);
				int ifcsCnt = ifcsTable.GetLength(0);

				for (int i = 0; i < ifcsCnt; i++)
				{
					string ifcName = ifcsTable[i, 1].Data.ToString();
					int ifcState = int.Parse(ifcsTable[i, 2].Data.ToString());
					string state = string.Empty;
					if (ifcState == 1)
					{
						state = "up";
					}
					else
					{
						state = "down";
					}
					// As in the tunnel list, the first row wins when interface names repeat.
					if (!returnList.ContainsKey(ifcName))
					{
						returnList.Add(ifcName, state);
					}

				}


			}
			catch (Exception ex)
			{
				// Rows added before a parse failure are still returned along with this log entry.
				log4.Error("Lancom Firwall funcs,list interfaces", ex);
			}

			return returnList;

		}

		#endregion
	}

}
