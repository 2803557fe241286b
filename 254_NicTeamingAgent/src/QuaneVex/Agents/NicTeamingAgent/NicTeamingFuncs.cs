/*
 * Reads NIC teaming state through WMI and turns it into a Result with a text report. getNicTeaming
 * first marks hosts below version 6.2 Critical and loads every adapter keyed by DeviceID. It then
 * checks either the LBFO teams from root\StandardCimv2 or, for virtual sensors, the Hyper-V switch
 * teams from root\virtualization\v2, matching members to adapters by ID. Each team or switch
 * becomes an item under an overview value that counts the healthy ones. getNicTeamNames and
 * getSetTeamNames reuse the same queries to supply the agent's remote data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.NicTeamingAgent
{
	internal class NicTeamingFuncs
	{
		/// <summary>
		/// The logger is created with the agent's type, so these entries share the agent's logger
		/// name.
		/// </summary>
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NicTeamingAgent));

		/// <summary>
		/// Cached OS version text; empty means it has not been read yet. It is then fetched once
		/// and kept for the life of this instance.
		/// </summary>
		private string OS_VERSION = string.Empty;

		/// <summary>
		/// Fills the caller's result and returns that same object, replacing its Message with the
		/// report built here. isVirtualSensor chooses LBFO teams (false) or Hyper-V switch teams
		/// (true). ignoredteams holds exact team names or switch identifiers to skip.
		/// </summary>
		public Result getNicTeaming(List<string> ignoredteams, bool isVirtualSensor, Result result)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("NIC Teaming Overview");
			stringBuilder.AppendLine("--------------------------------------");
			try
			{
				if (OS_VERSION == string.Empty)
				{
					OS_VERSION = OsInformation.Instance.OsVersion;
				}
				// Only the first three characters are compared, with commas read as dots. For
				// example, "6.3.9600" gives 6.3, which passes, while "6,1" gives 6.1, which is
				// Critical. Text shorter than three characters makes Substring throw, and the
				// outer catch reports that as unknownErr.
				double minOsVersion = 6.2;
				log4.Debug("OS Version: " + OS_VERSION);
				if (double.Parse(OS_VERSION.Substring(0, 3).Replace(",", "."), CultureInfo.InvariantCulture) < minOsVersion)
				{
					result.addValue("osDeprecated", new ResultValue(ResultState.Critical));
					result.State = ResultState.Critical;
				}
				Dictionary<string, NetAdapter> netAdapter = null;
				// Loaded once before branching. LBFO members are looked up here by InstanceId, and
				// switch members by their braced ID.
				netAdapter = getNetAdapter();
				if (!isVirtualSensor)
				{
					List<NicTeam> nicTeams = new List<NicTeam>();
					nicTeams = getNicTeams();
					// Reported only if nothing earlier has already failed. Setting Critical here
					// also skips the team loop below.
					if (nicTeams.Count == 0 && result.State == ResultState.Ok)
					{
						result.addValue("noTeamsFound", new ResultValue(ResultState.Critical));
						stringBuilder.AppendLine("--ERROR: No NIC Teams found on the system!");
						result.State = ResultState.Critical;
					}
					// The team loop runs only while the state is still Ok, so an old OS or an
					// empty team list adds no nicTeams value at all.
					if (result.State == ResultState.Ok)
					{
						int upTeamCount = 0;
						List<ResultValue> teamValues = new List<ResultValue>();
						foreach (NicTeam item in nicTeams)
						{
							// The match is exact and case-sensitive. A skipped team adds no item
							// and is not counted in the overview.
							if (ignoredteams.Contains(item.Name))
							{
								continue;
							}
							ResultValue resultValue = null;
							stringBuilder.AppendLine("Team: " + item.Name + ", teaming mode: " + item.TeamingMode.ToString() + ", balancing: " + item.LoadBalancing);
							// Only Up is healthy. Down or Degraded makes this team Critical and
							// also turns the whole result Critical.
							if (item.Status == TeamingStatus.Up)
							{
								resultValue = new ResultValue(ResultState.Ok);
								stringBuilder.AppendLine("--OK: Teaming state is " + item.Status);
								upTeamCount++;
							}
							else
							{
								resultValue = new ResultValue(ResultState.Critical);
								stringBuilder.AppendLine("--Error: Teaming state is " + item.Status);
								result.State = ResultState.Critical;
							}
							resultValue.addValue("name", item.Name);
							resultValue.addValue("teamingMode", item.TeamingMode.ToString());
							resultValue.addValue("balancing", item.LoadBalancing.ToString());
							resultValue.addValue("statusStr", item.Status.ToString());
							// Each member becomes its own value whose state stays Unknown. Its
							// failure reason and adapter status appear in its values and in the
							// text, but they do not change the team's state or the overall state.
							foreach (KeyValuePair<string, NicTeamMember> nicTeamMember in item.NicTeamMembers)
							{
								ResultValue memberValue = new ResultValue(ResultState.Unknown);
								memberValue.addValue("name", nicTeamMember.Value.Name);
								memberValue.addValue("failReasonStr", nicTeamMember.Value.FailureReason.ToString());
								if (nicTeamMember.Value.FailureReason == FailureReason.NoFailure)
								{
									memberValue.addValue("failReasonState", ResultState.Ok);
								}
								else
								{
									memberValue.addValue("failReasonState", ResultState.Critical);
								}
								stringBuilder.AppendLine("------Member: " + nicTeamMember.Value.Name + ", failure reason: " + nicTeamMember.Value.FailureReason);
								// A member whose InstanceId matches no DeviceID keeps this fresh
								// adapter, whose administrative state defaults to Down, so it is
								// reported as Critical.
								NetAdapter memberAdapter = new NetAdapter();
								if (netAdapter.ContainsKey(nicTeamMember.Value.InstanceId))
								{
									memberAdapter = netAdapter[nicTeamMember.Value.InstanceId];
								}
								if (memberAdapter != null)
								{
									if (memberAdapter.InterfaceAdminStatus == InterfaceAdminStatus.Up)
									{
										memberValue.addValue("adapterStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Adapter state is " + memberAdapter.InterfaceAdminStatus);
									}
									else
									{
										memberValue.addValue("adapterStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Adapter state is " + memberAdapter.InterfaceAdminStatus);
									}
									memberValue.addValue("adapterStatusStr", memberAdapter.InterfaceAdminStatus.ToString());
								}
								else
								{
									stringBuilder.AppendLine("------ No Adapter found");
									memberValue.addValue("adapterStatus", ResultState.Critical);
									memberValue.addValue("adapterStatusStr", "N/A");
								}
								stringBuilder.AppendLine();
								resultValue.addValue("members", memberValue);
							}
							teamValues.Add(resultValue);
						}
						// The overview is Ok only if every checked team is Up. For example, three
						// checked teams with two Up give Critical with succCnt 2. When teams exist
						// but all are ignored, the result is ignoredAll and Critical.
						if (teamValues.Count > 0)
						{
							ResultValue teamOVVal = null;
							if (upTeamCount == teamValues.Count)
							{
								teamOVVal = new ResultValue(ResultState.Ok);
							}
							else
							{
								teamOVVal = new ResultValue(ResultState.Critical);
							}
							teamOVVal.addValue("succCnt", upTeamCount);
							teamValues.ForEach(delegate(ResultValue items)
							{
								teamOVVal.addValue("items", items);
							});
							result.addValue("nicTeams", teamOVVal);
						}
						else
						{
							result.addValue("ignoredAll", new ResultValue(ResultState.Critical));
							result.State = ResultState.Critical;
						}
					}
				}
				else
				{
					// Unlike the LBFO path, this branch runs even when the OS check has already
					// set Critical.
					int healthySwitchCount = 0;
					Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> teamingSettings = null;
					Dictionary<string, VirtualEthernetSwitch> virtualEthernetSwitch = getVirtualEthernetSwitch();
					teamingSettings = getVirtualEthernetSwitchNicTeaming();
					Dictionary<string, string> teamingMembers = new Dictionary<string, string>();
					teamingMembers = getVirtualEthernetNicTeamingMember();
					List<ResultValue> switchValues = new List<ResultValue>();
					foreach (KeyValuePair<string, VirtualEthernetSwitch> switchEntry in virtualEthernetSwitch)
					{
						VirtualEthernetSwitch vSwitch = switchEntry.Value;
						// These defaults are kept when no teaming setting matches the switch.
						LoadBalancing loadBalancing = LoadBalancing.Dynamic;
						TeamingMode teamingMode = TeamingMode.Lacp;
						if (ignoredteams.Contains(vSwitch.InstanceID))
						{
							continue;
						}
						foreach (KeyValuePair<string, VirtualEthernetSwitchNicTeamingSettingData> settingEntry in teamingSettings)
						{
							VirtualEthernetSwitchNicTeamingSettingData teamingSetting = settingEntry.Value;
							// This is a substring match: the first setting whose InstanceID
							// contains the switch identifier wins, in dictionary enumeration
							// order.
							if (teamingSetting.InstanceID.Contains(vSwitch.InstanceID))
							{
								loadBalancing = teamingSetting.LoadBalancingAlg;
								teamingMode = teamingSetting.TeamingMode;
								break;
							}
						}
						ResultValue switchValue = null;
						stringBuilder.AppendLine("Team: " + vSwitch.InstanceID + ", teaming mode: " + teamingMode.ToString() + ", balancing: " + loadBalancing.ToString());
						// The switch value's own state stays Unknown. Its verdict is expressed
						// through allMembersUp and the overview count.
						switchValue = new ResultValue(ResultState.Unknown);
						switchValue.addValue("name", vSwitch.InstanceID);
						switchValue.addValue("teamingMode", teamingMode.ToString());
						switchValue.addValue("balancing", loadBalancing.ToString());
						ResultValue memberValue = new ResultValue(ResultState.Unknown);
						string deviceId = string.Empty;
						bool allMembersUp = true;
						log4.Debug("length of teaming member " + teamingMembers.Count);
						// Every member pair is scanned. A pair belongs to this switch when its
						// antecedent path contains the switch identifier.
						foreach (KeyValuePair<string, string> memberEntry in teamingMembers)
						{
							string antecedent = memberEntry.Value;
							string key = memberEntry.Key;
							if (antecedent.Contains(vSwitch.InstanceID))
							{
								// Takes the first brace-delimited part of the dependent path,
								// braces included, as the DeviceID. For example, "abc{G}def" gives
								// start 3, end 6 and "{G}". A key without braces makes Substring
								// throw, which ends the check through the outer catch.
								int guidStart = key.IndexOf("{");
								int guidEnd = key.IndexOf("}") + 1;
								string bracedGuid = key.Substring(guidStart, guidEnd - guidStart);
								log4.Debug(" actual tmp " + bracedGuid);
								deviceId = bracedGuid;
								// An unmatched ID keeps this fresh adapter, whose states default
								// to Down and 0. Neither equals Up, so both checks report
								// Critical.
								NetAdapter adapter = new NetAdapter();
								memberValue = new ResultValue(ResultState.Unknown);
								log4.Debug("getNetadapter");
								if (netAdapter.ContainsKey(deviceId))
								{
									adapter = netAdapter[deviceId];
								}
								if (adapter != null)
								{
									memberValue.addValue("name", adapter.DeviceId);
									if (adapter.InterfaceAdminStatus == InterfaceAdminStatus.Up)
									{
										memberValue.addValue("adapterStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Adapter state is " + adapter.InterfaceAdminStatus);
									}
									else
									{
										memberValue.addValue("adapterStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Adapter state is " + adapter.InterfaceAdminStatus);
										allMembersUp = false;
									}
									memberValue.addValue("adapterStatusStr", adapter.InterfaceAdminStatus.ToString());
									// A switch is healthy only if each of its members has both its
									// administrative and its operational state Up.
									if (adapter.IntOpState == InterfaceOperationalStatus.Up)
									{
										memberValue.addValue("intOptStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Interface Operational state is " + adapter.IntOpState);
									}
									else
									{
										memberValue.addValue("intOptStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Interface Operational state is " + adapter.IntOpState);
										allMembersUp = false;
									}
									memberValue.addValue("intOptStatusStr", adapter.IntOpState.ToString());
								}
								else
								{
									stringBuilder.AppendLine("------ No Adapter found");
									memberValue.addValue("adapterStatus", ResultState.Critical);
									memberValue.addValue("adapterStatusStr", "N/A");
									memberValue.addValue("intOptStatus", ResultState.Critical);
									memberValue.addValue("intOptStatusStr", "N/A");
									allMembersUp = false;
								}
								switchValue.addValue("members", memberValue);
							}
							else
							{
								log4.Debug("------ No Adapter found for " + antecedent);
							}
						}
						// A switch with no matched members leaves allMembersUp true and therefore
						// counts as healthy.
						if (allMembersUp)
						{
							healthySwitchCount++;
						}
						else
						{
							result.State = ResultState.Critical;
						}
						switchValues.Add(switchValue);
					}
					// Uses the same overview logic as the LBFO path but stores it under setTeams.
					// No switches, or all of them ignored, gives ignoredAll.
					if (switchValues.Count > 0)
					{
						ResultValue teamOVVal2 = null;
						if (healthySwitchCount == switchValues.Count)
						{
							teamOVVal2 = new ResultValue(ResultState.Ok);
						}
						else
						{
							teamOVVal2 = new ResultValue(ResultState.Critical);
						}
						teamOVVal2.addValue("succCnt", healthySwitchCount);
						switchValues.ForEach(delegate(ResultValue items)
						{
							teamOVVal2.addValue("items", items);
						});
						result.addValue("setTeams", teamOVVal2);
					}
					else
					{
						result.addValue("ignoredAll", new ResultValue(ResultState.Critical));
						result.State = ResultState.Critical;
					}
				}
			}
			catch (Exception ex)
			{
				// Any WMI, parse or lookup failure ends the check here: the result becomes
				// Critical with unknownErr, and lines already written stay in the report.
				log4.Error("NicTeaming Agent, unknownErr", ex);
				stringBuilder.AppendLine("--ERROR: An unknown error has occured during the execution of our NicTeaming check!");
				result.State = ResultState.Critical;
				result.addValue("unknownErr", new ResultValue(ResultState.Critical));
			}
			// Set on every path, including after a failure, so the report always replaces the
			// incoming Message.
			result.Message = stringBuilder.ToString();
			return result;
		}

		/// <summary>
		/// Reads every LBFO team and then runs one member query per team, by name. A failure
		/// reading mode, status or name propagates to the caller.
		/// </summary>
		private List<NicTeam> getNicTeams()
		{
			List<NicTeam> nicTeams = new List<NicTeam>();
			string queryString = "SELECT * FROM MSFT_NetLbfoTeam";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\StandardCimv2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					NicTeam nicTeam = new NicTeam();
					nicTeam.TeamingMode = (TeamingMode)int.Parse(item.Properties["TeamingMode"].Value.ToString());
					nicTeam.Status = (TeamingStatus)int.Parse(item.Properties["Status"].Value.ToString());
					// A missing or non-numeric algorithm is swallowed, and the team keeps the
					// default TransportPorts (0).
					try
					{
						nicTeam.LoadBalancing = (LoadBalancing)int.Parse(item.Properties["LoadBalancingAlgorithm"].Value.ToString());
					}
					catch (Exception)
					{
					}
					nicTeam.Name = item.Properties["Name"].Value.ToString();
					nicTeam.NicTeamMembers = getNicTeamMember(nicTeam.Name);
					nicTeams.Add(nicTeam);
				}
				return nicTeams;
			}
		}

		/// <summary>
		/// Returns the members of one team keyed by member name. A duplicate name makes Add throw.
		/// </summary>
		private Dictionary<string, NicTeamMember> getNicTeamMember(string teamLeader)
		{
			Dictionary<string, NicTeamMember> members = new Dictionary<string, NicTeamMember>();
			// Backslashes are doubled before quotes are escaped; otherwise the backslash added in
			// front of a quote would be doubled as well. For example, A'B becomes A\'B and a\b
			// becomes a\\b. A null team name becomes empty.
			string escapedTeam = (teamLeader ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
			string queryString = "select * from MSFT_NetLbfoTeamMember where Team = '" + escapedTeam + "'";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\StandardCimv2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					NicTeamMember nicTeamMember = new NicTeamMember();
					nicTeamMember.Name = item.Properties["Name"].Value.ToString();
					nicTeamMember.FailureReason = (FailureReason)int.Parse(item.Properties["FailureReason"].Value.ToString());
					nicTeamMember.InstanceId = item.Properties["InstanceID"].Value.ToString();
					members.Add(nicTeamMember.Name, nicTeamMember);
				}
				return members;
			}
		}

		/// <summary>
		/// Returns all adapters keyed by DeviceID. A duplicate ID makes Add throw, and that ends
		/// the check.
		/// </summary>
		private Dictionary<string, NetAdapter> getNetAdapter()
		{
			Dictionary<string, NetAdapter> adapters = new Dictionary<string, NetAdapter>();
			string queryString = "select * from MSFT_NetAdapter";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\StandardCimv2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					NetAdapter netAdapter = new NetAdapter();
					netAdapter.InterfaceAdminStatus = (InterfaceAdminStatus)int.Parse(item.Properties["InterfaceAdminStatus"].Value.ToString());
					netAdapter.DeviceId = item.Properties["DeviceID"].Value.ToString();
					netAdapter.IntOpState = (InterfaceOperationalStatus)int.Parse(item.Properties["InterfaceOperationalStatus"].Value.ToString());
					adapters.Add(netAdapter.DeviceId, netAdapter);
				}
				return adapters;
			}
		}

		/// <summary>
		/// Maps each member's Dependent path to its Antecedent path, which is the switch side that
		/// the check searches for the switch identifier.
		/// </summary>
		private Dictionary<string, string> getVirtualEthernetNicTeamingMember()
		{
			Dictionary<string, string> antecedentByDependent = new Dictionary<string, string>();
			string queryString = "select * from Msvm_VirtualEthernetSwitchNicTeamingMember";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\virtualization\\v2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					string antecedent = item.Properties["Antecedent"].Value.ToString();
					string key = item.Properties["Dependent"].Value.ToString();
					log4.Debug("key " + antecedent);
					log4.Debug("dependent " + key);
					// Only the first pair for a given Dependent is kept; later duplicates are
					// dropped rather than thrown.
					if (!antecedentByDependent.ContainsKey(key))
					{
						antecedentByDependent.Add(key, antecedent);
					}
				}
				return antecedentByDependent;
			}
		}

		/// <summary>
		/// Returns the switches keyed by identifier. Reading Status must succeed, and a duplicate
		/// identifier makes Add throw.
		/// </summary>
		private Dictionary<string, VirtualEthernetSwitch> getVirtualEthernetSwitch()
		{
			Dictionary<string, VirtualEthernetSwitch> switches = new Dictionary<string, VirtualEthernetSwitch>();
			string queryString = "select * from Msvm_VirtualEthernetSwitch";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\virtualization\\v2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					VirtualEthernetSwitch virtualEthernetSwitch = new VirtualEthernetSwitch();
					virtualEthernetSwitch.VesState = item.Properties["Status"].Value.ToString();
					// If reading Name throws, the identifier falls back to the object's text form.
					try
					{
						virtualEthernetSwitch.InstanceID = item.Properties["Name"].Value.ToString();
					}
					catch (Exception)
					{
						virtualEthernetSwitch.InstanceID = item.ToString();
					}
					switches.Add(virtualEthernetSwitch.InstanceID, virtualEthernetSwitch);
				}
				return switches;
			}
		}

		/// <summary>
		/// Returns the switch teaming settings keyed by InstanceID, using the same fallback to the
		/// object text. Failures in the algorithm or mode casts propagate.
		/// </summary>
		private Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> getVirtualEthernetSwitchNicTeaming()
		{
			Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> settings = new Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData>();
			log4.Debug("test");
			string queryString = "select * from Msvm_VirtualEthernetSwitchNicTeamingSettingData";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\virtualization\\v2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					VirtualEthernetSwitchNicTeamingSettingData virtualEthernetSwitchNicTeamingSettingData = new VirtualEthernetSwitchNicTeamingSettingData();
					virtualEthernetSwitchNicTeamingSettingData.LoadBalancingAlg = (LoadBalancing)int.Parse(item.Properties["LoadBalancingAlgorithm"].Value.ToString());
					virtualEthernetSwitchNicTeamingSettingData.TeamingMode = (TeamingMode)int.Parse(item.Properties["TeamingMode"].Value.ToString());
					try
					{
						virtualEthernetSwitchNicTeamingSettingData.InstanceID = item.Properties["InstanceID"].Value.ToString();
					}
					catch (Exception)
					{
						virtualEthernetSwitchNicTeamingSettingData.InstanceID = item.ToString();
					}
					settings.Add(virtualEthernetSwitchNicTeamingSettingData.InstanceID, virtualEthernetSwitchNicTeamingSettingData);
				}
				return settings;
			}
		}

		/// <summary>
		/// Uses the same switch-to-setting matching as the virtual check, with Lacp as the default
		/// mode, and maps each switch identifier to its mode name.
		/// </summary>
		public Dictionary<string, string> getSetTeamNames()
		{
			Dictionary<string, string> teamNames = new Dictionary<string, string>();
			Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> teamingSettings = null;
			Dictionary<string, VirtualEthernetSwitch> virtualEthernetSwitch = getVirtualEthernetSwitch();
			teamingSettings = getVirtualEthernetSwitchNicTeaming();
			getVirtualEthernetNicTeamingMember();
			foreach (KeyValuePair<string, VirtualEthernetSwitch> item in virtualEthernetSwitch)
			{
				VirtualEthernetSwitch vSwitch = item.Value;
				TeamingMode teamingMode = TeamingMode.Lacp;
				foreach (KeyValuePair<string, VirtualEthernetSwitchNicTeamingSettingData> settingEntry in teamingSettings)
				{
					VirtualEthernetSwitchNicTeamingSettingData teamingSetting = settingEntry.Value;
					if (teamingSetting.InstanceID.Contains(vSwitch.InstanceID))
					{
						teamingMode = teamingSetting.TeamingMode;
						break;
					}
				}
				teamNames.Add(vSwitch.InstanceID, teamingMode.ToString());
			}
			return teamNames;
		}

		/// <summary>
		/// Maps each LBFO team name to itself. A duplicate team name makes Add throw.
		/// </summary>
		public Dictionary<string, string> getNicTeamNames()
		{
			List<NicTeam> nicTeams = getNicTeams();
			Dictionary<string, string> teamNames = new Dictionary<string, string>();
			foreach (NicTeam item in nicTeams)
			{
				teamNames.Add(item.Name, item.Name);
			}
			return teamNames;
		}
	}
}
