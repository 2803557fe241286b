/*
 * Builds an SNMP health report for HP and Aruba routers and switches. getHPRouterHealthInfo first
 * checks ping and SNMP reachability, then reads CPU and memory, then hardware sensors, writing a
 * text report to result.Message and structured values into result. Each reading is tried against
 * several OID sources in a fixed order, moving to the next whenever a request or parse throws, so
 * a MIB the device lacks does not stop the others. getHPEntityData merges the entity-sensor,
 * physical-entity, fan, power-supply and chassis-sensor tables into one HPEntityData, and the
 * caller turns each list into per-item values plus a group state. isSensorStateInError decides
 * pass or fail for every state enum these sources produce.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.HPRouterHealthAgent
{
	#region  HP Router Health classes
	/// <summary>
	/// Has no instance fields; the SNMP session is created inside getHPRouterHealthInfo and passed
	/// to each helper, so calls share no state apart from the static logger.
	/// </summary>
	public class HPRouterFuncs
	{
		/// <summary>
		/// The logger is named after HPRouterHealthAgent, so messages from this class appear under
		/// that agent's logger name.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(HPRouterHealthAgent));

		private const string HP_CPU_OID = ".1.3.6.1.4.1.11.2.14.11.5.1.9.6.1.0";
		private const string HP_SWITCH_OID = ".1.3.6.1.4.1.25506.2.6.1.1.1.1.6.8";

		private const string HP_BLADE_CPU = ".1.3.6.1.4.1.11.2.3.7.11.33.1.2.1.2.2.3";

		// Procurve switches
		private const string HP_MEMORY_PROCURVE_FREE = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.1.1.1.6.1";

		// Mem for other switches
		private const string HP_MEMORY_NETSWITCH_FREE = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.2.1.1.6.1";

		// CPU 3, Memory 4
		private const string HP_ARUBA_SYSTEMINFO = "1.3.6.1.4.1.47196.4.1.1.3.22.1.0.1.1";
		private const int HP_ARUBA_CPU = 3;
		private const int HP_ARUBA_MEMORY = 4;

		// Procurve switches
		private const string HP_MEMORY_PROCURVE_TOTAL = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.1.1.1.5.1";

		// Mem for other switches
		private const string HP_MEMORY_NETSWITCH_TOTAL = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.2.1.1.5.1";

		// Blade Chassis Temp and Power
		private const string HP_TEMP_BLADE = ".1.3.6.1.4.1.11.2.3.7.11.33.1.2.1.3.1.4";

		private const string HP_PS_BLADE = ".\t1.3.6.1.4.1.11.2.3.7.11.33.1.2.1.3.1.3";

		// Generic Chassis Sensor Table
		private const string HP_SENSOR_TABLE = ".1.3.6.1.4.1.11.2.14.11.1.2.6";
		/// <summary>
		/// These are 1-based column numbers; the walk rows are read with literal zero-based indices
		/// one lower (description 6, state 3, failure count 5).
		/// </summary>
		private const int SENS_DESC = 7;
		private const int SENS_STATE = 4;
		private const int SENS_WARN_CNT = 5;
		private const int SENS_BAD_CNT = 6;

		// Entity MIB
		private const string HP_ENTITY_TABLE = ".1.3.6.1.2.1.99.1.1";
		/// <summary>
		/// These are 1-based column numbers; the code subtracts 1 from each when indexing the table
		/// rows.
		/// </summary>
		private const int HP_ENTITY_TYPE = 1;
		private const int HP_ENTITY_VAL = 4;
		private const int HP_ENTITY_STATUS = 5;

		private const string PHYSICAL_TABLE = ".1.3.6.1.2.1.47.1.1.1";
		/// <summary>
		/// Each base ends in a dot so the entity index can be appended directly, e.g. index 17
		/// gives the base followed by 17.
		/// </summary>
		private const string PHY_CLASS_OID_BASE = ".1.3.6.1.2.1.47.1.1.1.1.5.";
		private const string PHY_NAME_OID_BASE = ".1.3.6.1.2.1.47.1.1.1.1.7.";
		private const string PHY_REL_INDEX_OID_BASE = ".1.3.6.1.2.1.47.1.1.1.1.6.";
		private const int PHY_FW_VERS = 9;
		private const int PHY_SW_VERS = 10;
		private const int PHY_SERIAL = 11;

		// HP Intelligent Chassis Manager MIB (ICF)
		// Fan
		private const string HP_ICF_FAN_TABLE = ".1.3.6.1.4.1.11.2.14.11.5.1.54.2.1";

		/// <summary>
		/// These are 1-based columns; rows are read at zero-based 0, 2, 3 and 5 for fans and 0, 1
		/// and 2 for power supplies.
		/// </summary>
		private const int HP_ICF_FAN_INDEX = 1;
		private const int HP_ICF_FAN_TRAY = 2;
		private const int HP_ICF_FAN_TYPE = 3;
		private const int HP_ICF_FAN_STATE = 4;
		private const int HP_ICF_FAN_FAILURES = 6; // cumulative
		private const string HP_ICF_PS_TABLE = ".1.3.6.1.4.1.11.2.14.11.5.1.55.1.1";
		private const int HP_ICF_PS_INDEX = 1;
		private const int HP_ICF_PS_STATE = 2;
		private const int HP_ICF_PS_FAILURES = 3;

		/// <summary>
		/// Fills and returns the same result object passed in. The checks run only if result.State
		/// is OK on entry. A maxCPU or maxRAM of -1 skips that threshold. Thresholds are strict, so
		/// a reading equal to the limit passes.
		/// </summary>
		public Result getHPRouterHealthInfo(string ip, string community, int maxCPU, int maxRAM, Result result)
		{
			StringBuilder output = new StringBuilder();
			output.AppendLine("Aruba/HP Router/Switch Health");
			output.AppendLine("--------------------------------------------------------");

			// Replaces any measurements already on result; CPU, RAM and temperature values are all
			// written into this collection.
			result.MeasurementValues = new MeasurementValues(MeasurementUnit.PERCENTAGE);

			SNMP snmp = new SNMP(2);
			snmp.Timeout = 50000;
			IPAddress address = SNMP.getIPFromHostName(ip);

			#region Advanced Connectivity Checks

			// Ping is retried once after a 5 second pause, so one lost ping does not mark the
			// device as down.
			try
			{
				if (!snmp.isDeviceOnline(ip))
				{
					Thread.Sleep(5000);
					if (!snmp.isDeviceOnline(ip))
					{
						output.AppendLine("Device seems to be offline ( Ping failed twice )");
						result.addValue("pingFail", new ResultValue(ResultState.ERROR));
						result.State = ResultState.ERROR;
					}
				}

				// The SNMP probe runs only when ping passed, or when the state was already OK on
				// entry. It also gets one retry after 5 seconds.
				if (result.State == ResultState.OK)
				{
					if (!snmp.isPossible(ip.ToString(), community))
					{
						Thread.Sleep(5000);
						if (!snmp.isPossible(ip.ToString(), community))
						{
							output.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
							result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
							result.State = ResultState.ERROR;
						}
					}
				}
			}
			catch (Exception e)
			{
				log4.Error("Aruba HP Router init error,", e);
				result.State = ResultState.ERROR;
				// Any exception from the reachability checks sets ERROR, which skips every
				// measurement below.
				output.AppendLine("--ERROR: An unknown error has occured during the initialisation of our HP Router health agent!");
				result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
			}

			#endregion Advanced Connectivity Checks

			// Every later section depends on this check, so a device that is down returns only the
			// connectivity lines in its message.
			if (result.State == ResultState.OK)
			{
				#region Memory and CPU

				try
				{
					ResultValue perfValues = new ResultValue(ResultState.UNKNOWN);
					Boolean foundError = false;

					// The CPU is queried even when maxCPU is -1; in that case the value is
					// discarded and only the skipped markers are recorded.
					int cpu = getHPCPUUsage(snmp, address, community);
					if (maxCPU == -1)
					{
						perfValues.addValue("cpuState", ResultState.UNKNOWN);
						perfValues.addValue("cpuSkipped", "1");
					}
					else if (cpu == -1)
					{
						foundError = true;
						result.State = ResultState.ERROR;
						output.AppendLine("--ERROR: CPU usage is N/A");
						perfValues.addValue("cpuState", ResultState.ERROR);
						perfValues.addValue("noCPU", "1");
					}
					else
					{
						// Example: with maxCPU 80, a reading of 80 is OK and a reading of 81 is
						// ERROR.
						if (cpu > maxCPU)
						{
							foundError = true;
							result.State = ResultState.ERROR;
							perfValues.addValue("cpuState", ResultState.ERROR);
							output.AppendLine("--ERROR: CPU usage is " + cpu + "%");
						}
						else
						{
							perfValues.addValue("cpuState", ResultState.OK);
							output.AppendLine("--OK: CPU usage is " + cpu + "%");
						}

						perfValues.addValue("cpuUsage", cpu);
						result.MeasurementValues.setValue("CPU usage", cpu);
					}

					// HPMemoryData may hold a free/total pair from the ProCurve or NetSwitch
					// sources, or only a percentage from the Aruba table.
					HPMemoryData memData = getHPMemoryUsage(snmp, address, community);

					if (maxRAM == -1)
					{
						perfValues.addValue("ramState", ResultState.UNKNOWN);
						perfValues.addValue("ramSkipped", "1");
					}
					else if (memData.MemoryTotal == -1 || memData.MemoryFree == -1)
					{
						if (memData.MemoryPercent != -1)
						{
							Double mem = memData.MemoryPercent;

							if (mem > maxRAM)
							{
								foundError = true;
								result.State = ResultState.ERROR;
								perfValues.addValue("ramState", ResultState.ERROR);
								output.AppendLine("---ERROR: Memory usage is " + mem + "%");
							}
							else
							{
								perfValues.addValue("ramState", ResultState.OK);
								output.AppendLine("---OK: Memory usage is " + mem + "%");
							}

							perfValues.addValue("ramUsage", mem);
							perfValues.addValue("noRAMDetails", "1");

							// Uses the same key, including its trailing space, as the free/total
							// branch, so both paths write to one measurement.
							result.MeasurementValues.setValue("RAM usage ", mem);
						}
						else
						{
							foundError = true;
							result.State = ResultState.ERROR;
							output.AppendLine("--ERROR: RAM usage is N/A");
							perfValues.addValue("ramState", ResultState.ERROR);
							perfValues.addValue("noRAM", "1");
						}
					}
					else // all ok
					{
						// The percentage comes from HPMemoryData. Free and total are wrapped as
						// byte units only so they can be shown in MB.
						Double ram = memData.MemoryUsagePerc;
						GenericUnit free = new GenericUnit((Int64)memData.MemoryFree, MeasurementUnit.BYTE);
						GenericUnit total = new GenericUnit((Int64)memData.MemoryTotal, MeasurementUnit.BYTE);

						if (ram > maxRAM)
						{
							foundError = true;
							result.State = ResultState.ERROR;
							perfValues.addValue("ramState", ResultState.ERROR);
							output.AppendLine("---ERROR: Memory usage is " + ram + "% ( " + free.getAsMByte() + " free of " + total.getAsMByte() + "MB )");
						}
						else
						{
							perfValues.addValue("ramState", ResultState.OK);
							output.AppendLine("---OK: Memory usage is " + ram + "% ( " + free.getAsMByte() + " free of " + total.getAsMByte() + "MB )");
						}

						perfValues.addValue("ramUsage", ram);
						perfValues.addValue("freeRAM", free.getAsMByte());
						perfValues.addValue("totalRAM", total.getAsMByte());
						result.MeasurementValues.setValue("RAM usage ", ram);
					}

					// foundError repeats the state changes above, and its main job is choosing the
					// summaryState stored in perfInfo.
					if (foundError)
					{
						perfValues.addValue("summaryState", ResultState.ERROR);
						result.State = ResultState.ERROR;
					}
					else
					{
						perfValues.addValue("summaryState", ResultState.OK);
					}

					result.addValue("perfInfo", perfValues);
				}
				catch (Exception e)
				{
					log4.Debug("HP Router / Switch health, no performance information available", e);
				}
				#endregion Memory and CPU

				#region entity status and sensors

				try
				{
					// getHPEntityData catches its own SNMP failures, so this usually returns an
					// object, with empty lists for tables the device lacks.
					HPEntityData entityData = getHPEntityData(snmp, address, community);
					try
					{
						ResultValue generalInfo = new ResultValue(ResultState.UNKNOWN);
						generalInfo.addValue("vers", entityData.firmwareVersion);
						generalInfo.addValue("software", entityData.softwareVersion);
						generalInfo.addValue("serial", entityData.serial);

						result.addValue("versionInfo", generalInfo);
					}
					catch (Exception) { }
					#region powersupply
					if (entityData.powersupplies.Count > 0)
					{
						output.AppendLine();
						output.AppendLine("Power supplies");
						output.AppendLine("------------------------------------------");

						// The group state is ERROR if any item fails. Example: with two supplies
						// and one failed, succCnt is 1 and ps is ERROR.
						int successCount = 0;

						List<ResultValue> psVals = new List<ResultValue>();

						foreach (HPPowerSupply ps in entityData.powersupplies)
						{
							ResultValue singlePsVal = new ResultValue();

							if (isSensorStateInError(ps.State))
							{
								result.State = ResultState.ERROR;
								output.AppendLine("--ERROR: " + ps.Index + ", " + ps.Name + " state is " + ps.State);
								singlePsVal.addValue("psState", ResultState.ERROR);
							}
							else
							{
								successCount++;
								output.AppendLine("--OK: " + ps.Index + ", " + ps.Name + " state is " + ps.State);
								singlePsVal.addValue("psState", ResultState.OK);
							}

							// Total failure count is only available for the old switches, not for blade chassis and not for aruba stuff
							output.AppendLine("------Failure count: " + ps.FailureCnt);

							singlePsVal.addValue("psStateStr", ps.State.ToString());

							// -1 marks an unknown index or failure count, so that field is left
							// out of the item.
							if (ps.Index != -1)
							{
								singlePsVal.addValue("index", ps.Index);
							}

							if (!String.IsNullOrEmpty(ps.Name))
							{
								singlePsVal.addValue("name", ps.Name);
							}

							if (ps.FailureCnt != -1)
							{
								singlePsVal.addValue("failCnt", ps.FailureCnt);
							}

							psVals.Add(singlePsVal);
						}

						if (psVals.Count > 0)
						{
							ResultValue psOVVal = null;

							if (successCount != psVals.Count)
							{
								result.State = ResultState.ERROR;
								psOVVal = new ResultValue(ResultState.ERROR);
							}
							else
							{
								psOVVal = new ResultValue(ResultState.OK);
							}

							psOVVal.addValue("succCnt", successCount);
							// Every item is added under the shared key items, so one group value
							// carries all its members.
							psVals.ForEach(item => psOVVal.addValue("items", item));

							result.addValue("ps", psOVVal);
						}
					}
					#endregion powersupply

					#region fan
					if (entityData.fans.Count > 0)
					{
						output.AppendLine();
						output.AppendLine("Fans");
						output.AppendLine("------------------------------------------");

						int successCount = 0;

						List<ResultValue> fanVals = new List<ResultValue>();

						// Fans come from a dictionary keyed by index, so each index appears once
						// and the output order follows the dictionary.
						foreach (KeyValuePair<int, HPFan> kvp in entityData.fans)
						{
							ResultValue singleFanVal = new ResultValue();

							HPFan fan = kvp.Value;

							// fan.State holds an EntityOperState or an HPFanState, depending on
							// which table supplied the fan; isSensorStateInError handles both.
							if (isSensorStateInError(fan.State))
							{
								result.State = ResultState.ERROR;
								output.AppendLine("--ERROR: " + fan.Index + ", " + fan.Name + " state is " + fan.State);
								singleFanVal.addValue("fanState", ResultState.ERROR);
							}
							else
							{
								successCount++;
								output.AppendLine("--OK: " + fan.Index + ", " + fan.Name + " state is " + fan.State);
								singleFanVal.addValue("fanState", ResultState.OK);
							}

							// Total failure count is only available for the old switches, not for blade chassis and not for aruba stuff
							output.AppendLine("------Failure count: " + fan.FailureCnt);

							singleFanVal.addValue("fanStateStr", fan.State.ToString());

							if (fan.Index != -1)
							{
								singleFanVal.addValue("index", fan.Index);
							}

							if (!String.IsNullOrEmpty(fan.Name))
							{
								singleFanVal.addValue("name", fan.Name);
							}

							if (fan.FailureCnt != -1)
							{
								singleFanVal.addValue("failCnt", fan.FailureCnt);
							}

							fanVals.Add(singleFanVal);
						}

						if (fanVals.Count > 0)
						{
							ResultValue fanOVVal = null;

							if (successCount != fanVals.Count)
							{
								result.State = ResultState.ERROR;
								fanOVVal = new ResultValue(ResultState.ERROR);
							}
							else
							{
								fanOVVal = new ResultValue(ResultState.OK);
							}

							fanOVVal.addValue("succCnt", successCount);
							fanVals.ForEach(item => fanOVVal.addValue("items", item));

							result.addValue("fans", fanOVVal);
						}
					}
					#endregion fan

					#region temp
					if (entityData.temps.Count > 0)
					{
						output.AppendLine();
						output.AppendLine("Temperatures");
						output.AppendLine("------------------------------------------");

						int successCount = 0;

						List<ResultValue> tempVals = new List<ResultValue>();

						foreach (HPTemp temp in entityData.temps)
						{
							ResultValue singleTempVal = new ResultValue();

							if (isSensorStateInError(temp.State))
							{
								result.State = ResultState.ERROR;
								output.AppendLine("--ERROR: " + temp.Index + ", " + temp.Name + " state is " + temp.State);
								singleTempVal.addValue("tempState", ResultState.ERROR);
							}
							else
							{
								successCount++;
								output.AppendLine("--OK: " + temp.Index + ", " + temp.Name + " state is " + temp.State);
								singleTempVal.addValue("tempState", ResultState.OK);
							}

							output.AppendLine("------Value: " + temp.Value + "C");

							singleTempVal.addValue("tempStateStr", temp.State.ToString());

							if (temp.Index != -1)
							{
								singleTempVal.addValue("index", temp.Index);
							}

							if (!String.IsNullOrEmpty(temp.Name))
							{
								singleTempVal.addValue("name", temp.Name);
							}

							// A value of 0 or -1 counts as no reading, so it is not recorded as a
							// measurement, though the item and its state are still listed.
							if (temp.Value != -1 && temp.Value != 0)
							{
								singleTempVal.addValue("temp", temp.Value);
								result.MeasurementValues.setValue("Temp " + temp.Index + ", " + temp.Name, temp.Value);
							}
							tempVals.Add(singleTempVal);
						}

						if (tempVals.Count > 0)
						{
							ResultValue tempOVVal = null;

							if (successCount != tempVals.Count)
							{
								result.State = ResultState.ERROR;
								tempOVVal = new ResultValue(ResultState.ERROR);
							}
							else
							{
								tempOVVal = new ResultValue(ResultState.OK);
							}

							tempOVVal.addValue("succCnt", successCount);
							tempVals.ForEach(item => tempOVVal.addValue("items", item));

							result.addValue("temps", tempOVVal);
						}
					}
					#endregion temp

					#region chassissensor
					// Chassis sensors have no index, so the report lines and items rely only on
					// the sensor name.
					if (entityData.chassisSensors.Count > 0)
					{
						output.AppendLine();
						output.AppendLine("Chassis Sensors");
						output.AppendLine("------------------------------------------");

						int successCount = 0;

						List<ResultValue> chassVals = new List<ResultValue>();

						foreach (HPChassisSensor sens in entityData.chassisSensors)
						{
							ResultValue singleChassVal = new ResultValue();

							if (isSensorStateInError(sens.State))
							{
								result.State = ResultState.ERROR;
								output.AppendLine("--ERROR: " + sens.Name + " state is " + sens.State);
								singleChassVal.addValue("chassisState", ResultState.ERROR);
							}
							else
							{
								successCount++;
								output.AppendLine("--OK: " + sens.Name + " state is " + sens.State);
								singleChassVal.addValue("chassisState", ResultState.OK);
							}

							// Total failure count is only available for the old switches, not for blade chassis and not for aruba stuff
							output.AppendLine("------Failure count: " + sens.FailureCnt);

							singleChassVal.addValue("chassisStateStr", sens.State.ToString());

							if (!String.IsNullOrEmpty(sens.Name))
							{
								singleChassVal.addValue("name", sens.Name);
							}

							if (sens.FailureCnt != -1)
							{
								singleChassVal.addValue("failCnt", sens.FailureCnt);
							}

							chassVals.Add(singleChassVal);
						}

						if (chassVals.Count > 0)
						{
							ResultValue chassOVVal = null;

							if (successCount != chassVals.Count)
							{
								result.State = ResultState.ERROR;
								chassOVVal = new ResultValue(ResultState.ERROR);
							}
							else
							{
								chassOVVal = new ResultValue(ResultState.OK);
							}

							chassOVVal.addValue("succCnt", successCount);
							chassVals.ForEach(item => chassOVVal.addValue("items", item));

							result.addValue("chassis", chassOVVal);
						}
					}
					#endregion chassissensor
				}
				catch (Exception e)
				{
					log4.Debug("HP Router / Switch health, power supply/fan/entity status", e);
				}
				#endregion entity status and sensors
			}

			result.Message = output.ToString();
			return result;
		}

		/// <summary>
		/// Tries three scalar OIDs in order, then the Aruba table, and moves on whenever the get or
		/// the integer parse throws. Returns -1 when every source fails.
		/// </summary>
		private Int32 getHPCPUUsage(SNMP snmp, IPAddress address, String community)
		{
			Int32 cpu = -1;

			try
			{ // procurve
				cpu = Int32.Parse(snmp.getSNMPValue(address, HP_CPU_OID, community));
				log4.Debug("CPU From Procurve: " + cpu + " %");
			}
			catch (Exception)
			{
				try
				{
					cpu = Int32.Parse(snmp.getSNMPValue(address, HP_BLADE_CPU, community));
					log4.Debug("CPU From Procurve: " + cpu + " %");
				}
				catch (Exception)
				{
					try
					{
						cpu = Int32.Parse(snmp.getSNMPValue(address, HP_SWITCH_OID, community));
						log4.Debug("CPU From Procurve: " + cpu + " %");
					}
					catch (Exception )
					{
						try // aruba table
						{
							// Only the third column of the first row is used, because the loop
							// breaks after one row. An empty table, or a row that fails to parse,
							// leaves cpu at -1.
							Variable[,] memoryTable = snmp.getSnmpTableViaWalk(address, HP_ARUBA_SYSTEMINFO, community, 22, 9); // get only essential columns

							for (Int32 i = 0, maxCount = memoryTable.GetLength(0); i < maxCount; i++)
							{
								try
								{
									cpu = Int32.Parse(memoryTable[i, 2].Data.ToString());
								}
								catch (Exception ) { }

								log4.Debug("CPU From Procurve: " + cpu + " %");
								break;
							}
						}
						catch (Exception e)
						{
							log4.Debug("HP memory info failed", e);
						}
					}
				}
			}

			return cpu;
		}

		/// <summary>
		/// Tries ProCurve, then NetSwitch free/total pairs, then the Aruba percentage, and moves to
		/// the next source when any get or parse throws.
		/// </summary>
		private HPMemoryData getHPMemoryUsage(SNMP snmp, IPAddress address, String community)
		{
			HPMemoryData ram = new HPMemoryData();

			try
			{ // procurve
				// Free is set before total, so if total fails, this attempt's free value stays on
				// the object while the next source is tried.
				ram.MemoryFree = Double.Parse(snmp.getSNMPValue(address, HP_MEMORY_PROCURVE_FREE, community));
				ram.MemoryTotal = Double.Parse(snmp.getSNMPValue(address, HP_MEMORY_PROCURVE_TOTAL, community));

				log4.Debug("Memory From Procurve: " + ram.MemoryFree + " / " + ram.MemoryTotal);
			}
			catch (Exception)
			{
				try
				{
					ram.MemoryFree = Double.Parse(snmp.getSNMPValue(address, HP_MEMORY_NETSWITCH_FREE, community));
					ram.MemoryTotal = Double.Parse(snmp.getSNMPValue(address, HP_MEMORY_NETSWITCH_TOTAL, community));

					log4.Debug("Memory From Netswitch: " + ram.MemoryFree + " / " + ram.MemoryTotal);
				}
				catch (Exception )
				{
					try // aruba table
					{
						// The Aruba path sets only MemoryPercent, from the fourth column of the
						// first row. The caller then sees no free/total and takes the percentage
						// branch.
						Variable[,] memoryTable = snmp.getSnmpTableViaWalk(address, HP_ARUBA_SYSTEMINFO, community, 22, 9); // get only essential columns

						for (Int32 i = 0, maxCount = memoryTable.GetLength(0); i < maxCount; i++)
						{
							try
							{
								ram.MemoryPercent = Double.Parse(memoryTable[i, 3].Data.ToString()); // indexRam
							}
							catch (Exception )
							{
							}

							log4.Debug("Memory From Aruba: " + ram.MemoryPercent + " %");
							break;
						}
					}
					catch (Exception e)
					{
						log4.Debug("HP memory info failed", e);
					}
				}
			}

			return ram;
		}

		/// <summary>
		/// Runs five independent SNMP sources in sequence, each in its own try, and accumulates
		/// into one HPEntityData. A table that is missing or malformed leaves that source's entries
		/// out, and earlier entries stay.
		/// </summary>
		private HPEntityData getHPEntityData(SNMP snmp, IPAddress address, String community)
		{
			HPEntityData entityData = new HPEntityData();

			#region entity status

			try
			{
				// First pass: every row of the entity sensor table may become a temperature, fan
				// or power supply. A parse failure on any row ends this whole region, including
				// the physical-table walk below.
				Variable[,] entityTable2 = snmp.getSNMPTable(address, HP_ENTITY_TABLE, community);

				for (Int32 i = 0, maxCount = entityTable2.GetLength(0); i < maxCount; i++)
				{
					// The entity index is the last component of the cell's OID; the same index
					// then keys the per-entity name, class and relative-index lookups.
					Int32 index = getIndexFromOID(entityTable2[i, HP_ENTITY_TYPE - 1].Id.ToString());
					EntityType entityType = (EntityType)Int32.Parse(entityTable2[i, HP_ENTITY_TYPE - 1].Data.ToString());
					String name = "N/A ( " + entityType.ToString() + " )";
					EntityOperState entityOper = (EntityOperState)Int32.Parse(entityTable2[i, HP_ENTITY_STATUS - 1].Data.ToString());

					try
					{
						// The wrapper returns the text NoSuchInstance for an absent entry, so in
						// that case the fallback name built from the sensor type is kept.
						String nameBuff = snmp.getSNMPValue(address, PHY_NAME_OID_BASE + index);

						if (nameBuff != "NoSuchInstance")
						{
							name = nameBuff;
						}
					}
					catch (Exception) { }

					EntityClass entityClass = EntityClass.unknown;

					try
					{
						string entityClassString = snmp.getSNMPValue(address, PHY_CLASS_OID_BASE + index);
						if (entityClassString != "NoSuchInstance")
						{
							entityClass = (EntityClass)Int32.Parse(entityClassString);
						}
					}
					catch (Exception e)
					{
						log4.Debug("---> No class found", e);
					}

					log4.Debug("Index: " + index + " Sensor type: " + entityType.ToString() + ", class:  " + entityClass.ToString() + " ,name: " + name);

					// Parsed before classification, so a non-numeric value aborts the pass even
					// for rows that would match no category.
					Int32 entityVal = Int32.Parse(entityTable2[i, HP_ENTITY_VAL - 1].Data.ToString());

					// The three checks are independent ifs, so one row can produce several
					// entries, e.g. a celsius sensor named with Fan becomes both a temperature and
					// a fan.
					if (entityType == EntityType.celsius)
					{
						HPTemp temp = new HPTemp();
						temp.State = entityOper;
						// The raw value is divided by 1000, e.g. 42500 becomes 42.5 C.
						temp.Value = (Double)entityVal / 1000;
						try
						{
							temp.Index = Int32.Parse(snmp.getSNMPValue(address, PHY_REL_INDEX_OID_BASE + index));
						}
						catch (Exception) { }

						temp.Name = "Generic Temp";
						entityData.temps.Add(temp);
					}

					if (entityType == EntityType.rpm || name.Contains("Fan") || entityClass == EntityClass.fan)
					{
						HPFan fan = new HPFan();
						// -1 marks the failure count as unknown; the ICF fan pass below may fill
						// it in for the same index.
						fan.FailureCnt = -1;

						try
						{
							// Prefers the relative (parent) index so the fan can match the ICF fan
							// table; it falls back to the entity index when that lookup fails.
							fan.Index = Int32.Parse(snmp.getSNMPValue(address, PHY_REL_INDEX_OID_BASE + index));
						}
						catch (Exception)
						{
							fan.Index = index;
						}

						fan.Type = HPFanType.unknown;
						fan.Name = "Fan";
						fan.State = entityOper;

						// When two entities map to the same index, the first one wins and later
						// ones are dropped.
						if (!entityData.fans.ContainsKey(fan.Index))
						{
							entityData.fans.Add(fan.Index, fan);
						}
					}

					if (name.Contains("Power Supply") || entityClass == EntityClass.powerSupply)
					{
						// Power supplies are kept in a list and not deduplicated, so the ICF
						// power-supply pass can add the same physical unit again.
						HPPowerSupply ps = new HPPowerSupply();
						ps.FailureCnt = -1;
						ps.Name = "Power Supply";
						ps.State = entityOper;

						try
						{
							ps.Index = Int32.Parse(snmp.getSNMPValue(address, PHY_REL_INDEX_OID_BASE + index));
						}
						catch (Exception) { }

						entityData.powersupplies.Add(ps);
					}
				}

				// Second pass: walks the physical entity table only to find the chassis row that
				// holds the version and serial fields.
				Variable[,] entityTable = snmp.getSnmpTableViaWalk(address, PHYSICAL_TABLE, community, 1, 18);

				for (Int32 i = 0, maxCount = entityTable.GetLength(0); i < maxCount; i++)
				{
					Int32 index = getIndexFromOID(entityTable[i, 1].Id.ToString());
					log4.Debug("Current Index: " + index);
					EntityClass entityClass = EntityClass.unknown;

					try
					{
						string entityClassString = snmp.getSNMPValue(address, PHY_CLASS_OID_BASE + index);
						log4.Debug("CategoryBuff: " + entityClassString);
						if (entityClassString != "NoSuchInstance")
						{
							entityClass = (EntityClass)Int32.Parse(entityClassString);
						}
					}
					catch (Exception e)
					{
						log4.Debug("---> No class found", e);
					}

					// Reads fixed columns of the first chassis-class row. The break runs even
					// after a failure, so later chassis rows are never tried.
					if (entityClass == EntityClass.chassis)
					{
						try
						{
							entityData.firmwareVersion =  entityTable[i, 8].Data.ToString();
							entityData.softwareVersion = entityTable[i, 9].Data.ToString();
							entityData.serial = entityTable[i, PHY_SW_VERS].Data.ToString();
							break;
						}
						catch (Exception e)
						{
							log4.Debug("HP FW version failed", e);
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				log4.Debug("HP Router Health -->  ENTITY-PHYSICAL-MIB not supported", e);
			}
			#endregion SQM entity status

			#region css fan

			try
			{
				// Fans already found in the entity pass get only their cumulative failure count
				// here. Other rows become new fans with an HPFanState state.
				Variable[,] hpFanTable = snmp.getSnmpTableViaWalk(address, HP_ICF_FAN_TABLE, community, 1, 7);

				for (Int32 i = 0, maxCount = hpFanTable.GetLength(0); i < maxCount; i++)
				{
					HPFan fan = new HPFan();

					try
					{
						fan.Index = Int32.Parse(hpFanTable[i, 0].Data.ToString());
					}
					catch (Exception)
					{
						// The fallback index is 1-based, but the name below uses the zero-based
						// row number, so the first row can be index 1 and named Fan 0.
						fan.Index = i + 1;
					}

					if (entityData.fans.ContainsKey(fan.Index))
					{
						// A non-numeric failure count throws here and ends the whole fan walk, so
						// the remaining rows are not processed.
						entityData.fans[fan.Index].FailureCnt = Int32.Parse(hpFanTable[i, 5].Data.ToString());
					}
					else
					{
						fan.Name = "Fan " + i.ToString();
						fan.Type = (HPFanType)Int32.Parse(hpFanTable[i, 2].Data.ToString());
						fan.State = (HPFanState)Int32.Parse(hpFanTable[i, 3].Data.ToString());
						fan.FailureCnt = Int32.Parse(hpFanTable[i, 5].Data.ToString());

						entityData.fans.Add(fan.Index, fan);
					}
				}
			}
			catch (Exception)
			{
				log4.Debug("HP Router Health --> HP_ICF_FAN not supported");
			}

			#endregion sqm fan

			#region css power supply

			try
			{
				// Each row is appended as a new supply with an HPPSState state. A parse failure in
				// the state or failure columns ends the walk.
				Variable[,] hpPSUTable = snmp.getSnmpTableViaWalk(address, HP_ICF_PS_TABLE, community, 1, 8);

				for (Int32 i = 0, maxCount = hpPSUTable.GetLength(0); i < maxCount; i++)
				{
					HPPowerSupply ps = new HPPowerSupply();

					try
					{
						ps.Index = Int32.Parse(hpPSUTable[i, 0].Data.ToString());
					}
					catch (Exception)
					{
						ps.Index = i + 1;
					}
					ps.Name = "Power Supply " + (i + 1);
					ps.State = (HPPSState)Int32.Parse(hpPSUTable[i, 1].Data.ToString());
					ps.FailureCnt = Int32.Parse(hpPSUTable[i, 2].Data.ToString());

					entityData.powersupplies.Add(ps);
				}
			}

			catch (Exception)
			{
				log4.Debug("HP Router Health -->  POWERSUPPLY-MIB not supported");
			}

			#endregion hp_icf psu

			#region Chassis Sensor

			try
			{
				// Rows whose state is notPresent are skipped, so that error case in
				// isSensorStateInError is never reached from this table.
				Variable[,] sensTable = snmp.getSnmpTableViaWalk(address, HP_SENSOR_TABLE, community, 1, 7);

				for (Int32 i = 0, maxCount = sensTable.GetLength(0); i < maxCount; i++)
				{
					String sensorName = sensTable[i, 6].Data.ToString();
					SensorState sensorState = (SensorState)Int32.Parse(sensTable[i, 3].Data.ToString());
					Int32 sensorFailCount = Int32.Parse(sensTable[i, 5].Data.ToString());

					if (sensorState != SensorState.notPresent)
					{
						HPChassisSensor cs = new HPChassisSensor();

						cs.Name = sensorName;
						cs.State = sensorState;
						cs.FailureCnt = sensorFailCount;

						entityData.chassisSensors.Add(cs);
					}
				}
			}
			catch (Exception)
			{
				log4.Debug("HP Router Health --> HP-ICF-SENSOR-TABLE not supported");
			}
			#endregion Chassis Sensor

			return entityData;
		}

		/// <summary>
		/// Keeps the text after the last dot, e.g. ".1.3.6.1.2.1.99.1.1.1.1.17" gives 17. Throws
		/// when there is no dot or the tail is not numeric.
		/// </summary>
		private Int32 getIndexFromOID(String oid)
		{
			oid = oid.Substring(oid.LastIndexOf(".")).Replace(".", "");
			return Int32.Parse(oid);
		}

		/// <summary>
		/// Dispatches on the runtime type of the state, so one method serves all four sources. An
		/// unrecognised type or null returns false, and any enum value not listed counts as
		/// healthy.
		/// </summary>
		private Boolean isSensorStateInError(Object elementState)
		{
			Boolean error = false;

			if (elementState is HPFanState)
			{
				switch ((HPFanState)elementState)
				{
					case HPFanState.failed:
					case HPFanState.removed:
					case HPFanState.off:
					case HPFanState.underspeed:
					case HPFanState.overspeed:
					case HPFanState.maxstate:
						error = true;
						break;

					default:
						error = false;
						break;
				}
			}

			if (elementState is HPPSState)
			{
				switch ((HPPSState)elementState)
				{
					case HPPSState.psNotPresent:
					case HPPSState.psNotPlugged:
					case HPPSState.psFailed:
					case HPPSState.psPermFailure:
					case HPPSState.psMax:
						error = true;
						break;

					default:
						error = false;
						break;
				}
			}

			// For entity sensors, unknown, disabled and noState all count as failures; only values
			// outside this list pass.
			if (elementState is EntityOperState)
			{
				switch ((EntityOperState)elementState)
				{
					case EntityOperState.unknown:
					case EntityOperState.disabled:
					case EntityOperState.noState:
						error = true;
						break;

					default:
						error = false;
						break;
				}
			}

			if (elementState is SensorState)
			{
				switch ((SensorState)elementState)
				{
					// A warning is treated the same as bad, so any sensor in warning turns the
					// chassis group and the overall result to ERROR.
					case SensorState.unknown:
					case SensorState.bad:
					case SensorState.warning:
					case SensorState.notPresent:
						error = true;
						break;

					default:
						error = false;
						break;
				}
			}

			return error;
		}
	}

	#endregion  HP Router Health classes
}
