/*
 * Collects a NAS's health over SNMP and writes it into a Result as nested ResultValues, a set of
 * measurements and a readable text report. getTerraNasboxHealth first checks reachability by ping
 * and by an SNMP probe, retrying each once after 10 seconds. Only if the result is still Ok does
 * it read the system, fan and UPS values and the temperature, then walk the RAID and disk tables.
 * Any failing item sets result.State to Failed, while the sysInfo, raidInfo and diskList entries
 * each carry their own Ok or Failed state. The enums at the end map the device's integer codes to
 * names by plain casts, and parseDeviceSizeToGB converts the RAID size column from KB to GB.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using log4net;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using System.Text;
using QuaneVex.DataTypes.Enums;
using System.Threading;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.TerraNasboxV2Agent {

	public class TerraNasboxV2Funcs {

		private const string SYSTEM_STATE = ".1.3.6.1.4.1.38243.1.1.4.0";
		private const string TEMPERATURE = ".1.3.6.1.4.1.38243.1.1.5.0";
		private const string FAN_STATE = ".1.3.6.1.4.1.38243.1.1.6.0";
		private const string MINI_UPS_STATE = ".1.3.6.1.4.1.38243.1.1.7.0";

		/// <summary>
		/// Column constants in both tables are one-based; the code subtracts one from each to index
		/// the walked Variable array.
		/// </summary>
		private const string DISK_Table = ".1.3.6.1.4.1.38243.1.2.1";
		private const int DISK_ID = 3;
		private const int DISK_MODEL = 4;
		private const int DISK_STATUS = 6;
		private const int DISK_SMART = 7;
		private const int DISK_SMART_ATT5 = 8;
		private const int DISK_SMART_Att184 = 10;
		private const int DISK_SMART_Att197 = 12;

		private const string RAID_TABLE = ".1.3.6.1.4.1.38243.1.3.1";
		private const int RAID_ID = 3;
		private const int RAID_STATUS = 5;
		private const int RAID_SIZE = 7;
		private const int RAID_USED_PERCENTAGE = 8;

		/// <summary>
		/// Logs under the agent type's name, so entries from both classes share one logger.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraNasboxV2Agent));

		/// <summary>
		/// The SNMP stages run only if the incoming result's State is Ok. They also stop as soon as
		/// any earlier stage has set it to Failed. An existing MeasurementValues object is reused
		/// rather than replaced.
		/// </summary>
		public Result getTerraNasboxHealth(string host, string community, int maxStorageUsage, bool ignDriveUsage, Result result) {
			StringBuilder sb = new StringBuilder();

			sb.AppendLine(@"Terra Nasbox V2 Overview");
			sb.AppendLine(@"------------------------------------------------");

			SNMP snmp = new SNMP(2);
			snmp.Timeout = 25000;
			// If name resolution throws, address stays null, but the catch below sets Failed, so
			// the reads after the reachability checks never use it.
			IPAddress address = null;
			try {
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Celsius);
                }

				address = SNMP.getIPFromHostName(host);
				// A device counts as offline only after two failed checks 10 seconds apart.
				if(!snmp.isDeviceOnline(address)) {
					System.Threading.Thread.Sleep(10000);
					if(!snmp.isDeviceOnline(address)) {
						sb.AppendLine("Device seems to be offline (ping failed twice)");
						result.addValue("pingFail", new ResultValue(ResultState.Failed));
						result.State = ResultState.Failed;
					}
				}


				// The SNMP probe is skipped once the ping stage has failed, and it is given the
				// host string rather than the resolved address.
				if(result.State == ResultState.Ok && !snmp.isPossible(host, community)) {
					System.Threading.Thread.Sleep(10000);
					if(!snmp.isPossible(host, community)) {
						sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
						result.addValue("snmpFail", new ResultValue(ResultState.Failed));
						result.State = ResultState.Failed;
					}
				}

			} catch(Exception ex) {
				log4.Error("NasboxV2 Health, init funcs", ex);
				result.State = ResultState.Failed;
				sb.AppendLine("An unknown error occured during the initalisation of our Nasbox V2 health check");
				result.addValue("unknownInitErr", new ResultValue(ResultState.Failed) );
			}

			if(result.State == ResultState.Ok) {
				try {
					SystemState state;

					// The first read or parse failure is retried once after a pause. A second
					// failure escapes to the outer catch, which stops all further reads and adds
					// unknownErr.
					try {
						state = (SystemState)Int32.Parse(snmp.getSNMPValue(address, SYSTEM_STATE, community));
					} catch(Exception) {
						System.Threading.Thread.Sleep(10000);
						state = (SystemState)Int32.Parse(snmp.getSNMPValue(address, SYSTEM_STATE, community));
					}

					// Collects system, fan and UPS details; the section's Ok or Failed verdict is
					// put on stateVal below.
					ResultValue overallVal = new ResultValue(ResultState.Undefined);

					// The raw integer is cast without checking, so any value other than 0 or 1,
					// such as 2, lands in default and is reported as Unknown and Failed.
					switch(state) {
						case SystemState.Normal:
							sb.AppendLine("--OK: System Status is Normal");
							overallVal.addValue("sysInfoStr", "Normal");
							overallVal.addValue("sysInfoState", ResultState.Ok);
							break;
						case SystemState.Failed:
							sb.AppendLine("--Error: System Status is Failed!");
							overallVal.addValue("sysInfoStr", "Failed");
							overallVal.addValue("sysInfoState", ResultState.Failed);
							result.State = ResultState.Failed;
							break;
						default:
							sb.AppendLine("--Error: System Status is Unknown!");
							overallVal.addValue("sysInfoStr", "Unknown");
							overallVal.addValue("sysInfoState", ResultState.Failed);
							result.State = ResultState.Failed;
							break;
					}

					SystemState fanState;
					try {
						fanState = (SystemState)Int32.Parse(snmp.getSNMPValue(address, FAN_STATE, community));
					} catch(Exception) {
						Thread.Sleep(5000);
						fanState = (SystemState)Int32.Parse(snmp.getSNMPValue(address, FAN_STATE, community));
					}

					switch(fanState) {
						case SystemState.Normal:
							sb.AppendLine("--OK: System Fan Status is Normal, all internal fans are OK");
							overallVal.addValue("fanSysInfoStr", "Normal, all internal fans are OK");
							overallVal.addValue("fanSysInfoState", ResultState.Ok);
							break;
						case SystemState.Failed:
							sb.AppendLine("--Error: System Fan Status is Failed, One of the internal fans has failed!");
							overallVal.addValue("fanSysInfoStr", "Failed, One of the internal fans has failed");
							overallVal.addValue("fanSysInfoState", ResultState.Failed);
							result.State = ResultState.Failed;
							break;
						default:
							sb.AppendLine("--Error: System Fan Status is Unknown!");
							overallVal.addValue("fanSysInfoStr", "Unknown");
							overallVal.addValue("fanSysInfoState", ResultState.Failed);
							result.State = ResultState.Failed;
							break;
					}

					UPSState upsState;
					try {
						upsState = (UPSState)Int32.Parse(snmp.getSNMPValue(address, MINI_UPS_STATE, community));
					} catch(Exception) {
						Thread.Sleep(5000);
						upsState = (UPSState)Int32.Parse(snmp.getSNMPValue(address, MINI_UPS_STATE, community));
					}

					// NotPlugged, NoMiniUPS and integers outside the enum add no UPS entry and
					// leave the state unchanged.
					switch(upsState) {
						case UPSState.Powered:
						case UPSState.Full:
						case UPSState.Charging:
							sb.AppendLine("--OK: UPS state is " + upsState.ToString());
							overallVal.addValue("upsInfoStr", upsState.ToString());
							overallVal.addValue("upsInfoState", ResultState.Ok);
						break;

						case UPSState.Unknown:
							sb.AppendLine("--Error: UPS state is Unknown!");
							overallVal.addValue("upsInfoStr", "Unknown");
							overallVal.addValue("upsInfoState", ResultState.Failed);
							result.State = ResultState.Failed;
							break;
						case UPSState.NotPlugged:
							break;
						case UPSState.NoMiniUPS:
							break;
					}
                    // Temperature is optional: any failure here is swallowed, so no Temperature
                    // measurement is set and the state does not change.
                    try
                    {
                        int temperature = Int32.Parse(snmp.getSNMPValue(address, TEMPERATURE, community));
                        result.MeasurementValues.setValue("Temperature", temperature);
                    }
                    catch (Exception) { }

                    ResultValue stateVal = null;
					// Only system, fan or UPS problems can be reflected here, because earlier
					// failures skip this whole block.
					if(result.State == ResultState.Failed) {
						stateVal = new ResultValue(ResultState.Failed);
					} else {
						stateVal = new ResultValue(ResultState.Ok);
					}

					stateVal.addValue("overall", overallVal);
					result.addValue("sysInfo", stateVal);

					sb.AppendLine();
					sb.AppendLine(@"RAID Overview");
					sb.AppendLine(@"------------------------------------");

					// The last argument matches the highest RAID column read, RAID_USED_PERCENTAGE
					// (8).
					Lextm.SharpSnmpLib.Variable[,] raidTable = snmp.getSnmpTableViaWalk(address, RAID_TABLE, community, 1, 8);
					int raidRows = raidTable.GetLength(0);
					List<ResultValue> raidInfo = new List<ResultValue>();

					int raidSuccCount = 0;
					for(int x = 0; x < raidRows; x++) {
						bool isOk = true;

						if(x > DISK_SMART_Att184) {
							break;
						}

						// A failure in any cell of a row, such as a non-numeric status, skips only
						// that row. A skipped row counts neither in raidInfo nor in raidSuccCount.
						try {
							string raidName = raidTable[x, RAID_ID - 1].Data.ToString();
							RaidState raidState = (RaidState)(Int32.Parse(raidTable[x, RAID_STATUS - 1].Data.ToString()));
							string raidSizeStr = raidTable[x, RAID_SIZE - 1].Data.ToString();
							double raidSize = parseDeviceSizeToGB(raidSizeStr);
							int raidUsage = Int32.Parse(raidTable[x, RAID_USED_PERCENTAGE - 1].Data.ToString());

							// For example, a size of "2147483648KB" gives 2048.0 GB, and at 45%
							// usage used is 2048.0 * 45 / 100 = 921.6 GB.
							var used = Math.Round(raidSize * raidUsage / 100, 2);
							ResultValue raidValue = new ResultValue();

							switch(raidState) {

								// Only Healthy and Recovering count as Ok; every other RAID state,
								// including Creating or Migrating, fails the check.
								case RaidState.Healthy:
								case RaidState.Recovering:
									sb.AppendLine("--OK: RAID " + raidName + " status is " + raidState);
									raidValue.addValue("raidStateStr", raidState.ToString());
									raidValue.addValue("raidState", ResultState.Ok);
									break;
								default:
									sb.AppendLine("--ERROR: RAID " + raidName + " status is " + raidState);
									raidValue.addValue("raidStateStr", raidState.ToString());
									raidValue.addValue("raidState", ResultState.Failed);
									isOk = false;
									result.State = ResultState.Failed;
									break;
							}

							raidValue.addValue("name", raidName);

							if(!ignDriveUsage) {
								// The comparison is strict: with a limit of 90, usage of 90 passes
								// and 91 fails.
								if(raidUsage > maxStorageUsage) {
									sb.AppendLine("--ERROR: Usage is " + raidUsage + "% ( " + used + " / " + raidSize + " GB)");
									raidValue.addValue("spaceState", ResultState.Failed);
									isOk = false;
									result.State = ResultState.Failed;
								} else {
									sb.AppendLine("--OK: Usage is " + raidUsage + "% ( " + used + " / " + raidSize + " GB)");
									raidValue.addValue("spaceState", ResultState.Ok);
								}
							} else {
								// With ignDriveUsage set, usage is only reported, its spaceState
								// is Undefined, and it never fails the check.
								sb.AppendLine("--Info: Usage is " + raidUsage + "% ( " + used + " / " + raidSize + " GB)");
								raidValue.addValue("spaceState", ResultState.Undefined);
							}

							raidValue.addValue("perc", raidUsage);
							raidValue.addValue("usedGB", used);
							raidValue.addValue("totalGB", raidSize);

							if(isOk) {
								raidSuccCount++;
							}

							raidInfo.Add(raidValue);


						} catch(Exception) {
							continue;
						}

					}

					// The section is added only when at least one row parsed. It is Ok only if
					// every parsed row was ok, so 2 good rows out of 3 give Failed with succCnt 2.
					if(raidInfo.Count > 0) {
						ResultValue raidOVVal = null;
						if(raidSuccCount == raidInfo.Count) {
							raidOVVal = new ResultValue(ResultState.Ok);
						} else {
							raidOVVal = new ResultValue(ResultState.Failed);
						}

						raidOVVal.addValue("succCnt", raidSuccCount);
						// Every row is added under the same key, "items".
						raidInfo.ForEach((ResultValue items) => {
							raidOVVal.addValue("items", items);
						});

						result.addValue("raidInfo", raidOVVal);
					}

					sb.AppendLine();
					sb.AppendLine(@"Disk Overview");
					sb.AppendLine(@"------------------------------------");


                    // These checks only log; the walk below runs regardless.
                    if (address == null)
                    {
                        log4.Debug("Address is null");
                    }
                    if (snmp == null)
                    {
                        log4.Debug("snmp is null");
                    }
                    if (community == null)
                    {
                        log4.Debug("community is null");
                    }
                    // Walks up to DISK_SMART_Att197 (12), the highest disk column read.
                    Variable[,] diskTable = snmp.getSnmpTableViaWalk(address, DISK_Table, community, 1, DISK_SMART_Att197);
					int diskRows = diskTable.GetLength(0);
					List<ResultValue> diskList = new List<ResultValue>();
					HashSet<string> measuredModels = new HashSet<string>();

					int diskSuccCount = 0;
					for(int x = 0; x < diskRows; x++) {
						bool isOk = true;

						string diskId = string.Empty;
						// Only the id read is guarded, so a row without an id is skipped. A parse
						// failure in the later columns escapes to the outer catch, which abandons
						// the remaining disks and the diskList section.
						try {
							diskId = diskTable[x, DISK_ID - 1].Data.ToString();
						} catch(Exception) {
							continue;
						}

						string diskModel = diskTable[x, DISK_MODEL - 1].Data.ToString().Trim();
						DiskState diskState = (DiskState)(Int32.Parse(diskTable[x, DISK_STATUS - 1].Data.ToString()));
						SystemState smartStatus = (SystemState)(Int32.Parse(diskTable[x, DISK_SMART - 1].Data.ToString()));
						int att5 = Int32.Parse(diskTable[x, DISK_SMART_ATT5 - 1].Data.ToString());
						int att184 = Int32.Parse(diskTable[x, DISK_SMART_Att184 - 1].Data.ToString());
						int att197 = Int32.Parse(diskTable[x, DISK_SMART_Att197 - 1].Data.ToString());

						ResultValue diskValue = new ResultValue();
						diskValue.addValue("name", diskId);

						// Error and any code outside the enum both fail the disk and the overall
						// result.
						switch(diskState) {
							case DiskState.Clean:
							case DiskState.Initialized:
							case DiskState.Other:
								sb.AppendLine("--OK: DISK " + diskId + " status is " + diskState);
								diskValue.addValue("diskStateStr", diskState.ToString());
								diskValue.addValue("diskState", ResultState.Ok);
								break;
							case DiskState.Error:
							default:
								sb.AppendLine("--ERROR: DISK " + diskId + " status is " + diskState);
								diskValue.addValue("diskStateStr", diskState.ToString());
								diskValue.addValue("diskState", ResultState.Failed);
								isOk = false;
								result.State = ResultState.Failed;
								break;
						}

						// Any SMART code other than 0 (Normal) fails the disk.
						switch(smartStatus) {
							case SystemState.Normal:
								sb.AppendLine("-----OK: SMART status is " + smartStatus);
								diskValue.addValue("smartStatusStr", smartStatus.ToString());
								diskValue.addValue("smartState", ResultState.Ok);
								break;
							case SystemState.Failed:
							default:
								sb.AppendLine("-----ERROR: SMART status is " + smartStatus);
								diskValue.addValue("smartStatusStr", smartStatus.ToString());
								diskValue.addValue("smartState", ResultState.Failed);
								isOk = false;
								result.State = ResultState.Failed;
								break;
						}

						// Any counter above zero fails both the overall result and the disk's
						// smartValState. For example, att5 = 0, att184 = 0 and att197 = 3 give
						// Failed with pendSect 3.
						bool isFailureOk = false;
						if(att5 > 0) {
							result.State = ResultState.Failed;
							sb.AppendLine("-----ERROR: Reallocated Sector count is " + att5);
							diskValue.addValue("reallCnt", att5);
							isFailureOk = true;
						}
						if(att184 > 0) {
							result.State = ResultState.Failed;
							sb.AppendLine("-----ERROR: End-to-End Error count is " + att184);
							diskValue.addValue("endToEnd", att184);
							isFailureOk = true;
						}
						if(att197 > 0) {
							result.State = ResultState.Failed;
							sb.AppendLine("-----ERROR: Pending sector count is " + att197);
							diskValue.addValue("pendSect", att197);
							isFailureOk = true;
						}

						if(isFailureOk) {
							diskValue.addValue("smartValState", ResultState.Failed);
							isOk = false;
						} else {
							diskValue.addValue("smartValState", ResultState.Ok);
						}

                        // Measurements are keyed by model; further disks of the same model also
                        // carry their disk id in the key.
                        string measureKey = measuredModels.Add(diskModel) ? diskModel : diskModel + " " + diskId;
                        // ATT5 and ATT197 are always recorded, zero included. Two disks of model M
                        // with ids 1 and 2 give the keys "M ATT5" and "M 2 ATT5".
                        result.MeasurementValues.setValue(measureKey + " ATT5", att5);

                        // A value of -1 is neither recorded nor treated as an error, since only
                        // values above zero fail.
                        if (att184 != -1) {
                            result.MeasurementValues.setValue(measureKey + " ATT184", att184);
                        }

                        result.MeasurementValues.setValue(measureKey + " ATT197", att197);

                        if (isOk) {
							diskSuccCount++;
						}

						diskList.Add(diskValue);

					}

					// Aggregated the same way as the RAID section: Ok only if every listed disk
					// passed all its checks.
					if(diskList.Count > 0) {
						ResultValue diskOVVal = null;
						if(diskSuccCount == diskList.Count) {
							diskOVVal = new ResultValue(ResultState.Ok);
						} else {
							diskOVVal = new ResultValue(ResultState.Failed);
						}

						diskOVVal.addValue("succCnt", diskSuccCount);
						diskList.ForEach((ResultValue items) => {
							diskOVVal.addValue("items", items);
						});

						result.addValue("diskList", diskOVVal);
					}

				} catch(Exception ex) {
					log4.Error("NasboxV2 Health snmp process err", ex);
					result.State = ResultState.Failed;
					sb.AppendLine("An unknown error occured during the execution of our Nasbox V2 health check");
					result.addValue("unknownErr", new ResultValue(ResultState.Failed));
				}
			}

			// The report becomes the message on every path, including the offline and SNMP-failure
			// cases.
			result.Message = sb.ToString();
			return result;
		}

		/// <summary>
		/// Strips every "KB", divides by 1024 twice and rounds to one decimal, so "1048576KB" gives
		/// 1.0. Text with any other unit reaches DoubleParser unchanged.
		/// </summary>
		private double parseDeviceSizeToGB(string raw) {
			raw = raw.Replace("KB", "");
			return Math.Round((DoubleParser.parseDouble(raw) / 1024 / 1024), 1);
		}
	}

	/// <summary>
	/// Each enum's members take the device's integers in declaration order starting at 0. The casts
	/// above do not validate values, so reordering members changes how codes are read.
	/// </summary>
	public enum DiskState {
		Clean = 0,
		Initialized,
		Other,
		Error
	}

	/// <summary>
	/// Healthy is 0 and Recovering is 7; these are the only two values the RAID switch treats as
	/// Ok.
	/// </summary>
	public enum RaidState {
		Healthy = 0,
		Degraded,
		Damaged,
		Creating,
		Formatting,
		Buildung,
		Waiting,
		Recovering,
		Migrating,
		Unknown,
		DecryptFail,
		EncryptFail
	}

	public enum SystemState {
		Normal = 0,
		Failed
	}

	/// <summary>
	/// Powered, Full and Charging (1 to 3) count as Ok, Unknown (4) fails, and NotPlugged (0) and
	/// NoMiniUPS (5) are ignored.
	/// </summary>
	public enum UPSState {
		NotPlugged = 0,
		Powered,
		Full,
		Charging,
		Unknown,
		NoMiniUPS
	}
}
