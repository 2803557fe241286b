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
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NicTeamingAgent));

		private string OS_VERSION = string.Empty;

		public Result getNicTeaming(List<string> ignoredteams, bool isVirtualSensor, Result result)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("NIC Teaming Overview");
			stringBuilder.AppendLine("--------------------------------------");
			try
			{
				// Read once per instance and cached for later runs.
				if (OS_VERSION == string.Empty)
				{
					OS_VERSION = OsInformation.Instance.OsVersion;
				}
				double num = 6.2;
				log4.Debug("OS Version: " + OS_VERSION);
				// Only the first three characters are parsed, so "6.3.9600" gives 6.3 and
				// "10.0.17763" gives 10. as 10; a comma decimal separator is turned into a point
				// first.
				if (double.Parse(OS_VERSION.Substring(0, 3).Replace(",", "."), CultureInfo.InvariantCulture) < num)
				{
					// An old OS only marks the result Critical; it also skips the LBFO team report
					// below, which runs only while the state is Ok.
					result.addValue("osDeprecated", new ResultValue(ResultState.Critical));
					result.State = ResultState.Critical;
				}
				Dictionary<string, NetAdapter> netAdapter = null;
				netAdapter = getNetAdapter();
				if (!isVirtualSensor)
				{
					List<NicTeam> list = new List<NicTeam>();
					list = getNicTeams();
					// Tested only while still Ok, so an already failed run gets no extra
					// noTeamsFound value.
					if (list.Count == 0 && result.State == ResultState.Ok)
					{
						result.addValue("noTeamsFound", new ResultValue(ResultState.Critical));
						stringBuilder.AppendLine("--ERROR: No NIC Teams found on the system!");
						result.State = ResultState.Critical;
					}
					if (result.State == ResultState.Ok)
					{
						int num2 = 0;
						List<ResultValue> list2 = new List<ResultValue>();
						foreach (NicTeam item in list)
						{
							if (ignoredteams.Contains(item.Name))
							{
								continue;
							}
							ResultValue resultValue = null;
							stringBuilder.AppendLine("Team: " + item.Name + ", teaming mode: " + item.TeamingMode.ToString() + ", balancing: " + item.LoadBalancing);
							if (item.Status == TeamingStatus.Up)
							{
								resultValue = new ResultValue(ResultState.Ok);
								stringBuilder.AppendLine("--OK: Teaming state is " + item.Status);
								// Counts Up teams; compared with the number of reported teams to
								// decide the overview state.
								num2++;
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
							foreach (KeyValuePair<string, NicTeamMember> nicTeamMember in item.NicTeamMembers)
							{
								// Member values carry their verdict in failReasonState and
								// adapterStatus rather than in their own state; member problems do
								// not change the team or overall state.
								ResultValue resultValue2 = new ResultValue(ResultState.Unknown);
								resultValue2.addValue("name", nicTeamMember.Value.Name);
								resultValue2.addValue("failReasonStr", nicTeamMember.Value.FailureReason.ToString());
								if (nicTeamMember.Value.FailureReason == FailureReason.NoFailure)
								{
									resultValue2.addValue("failReasonState", ResultState.Ok);
								}
								else
								{
									resultValue2.addValue("failReasonState", ResultState.Critical);
								}
								stringBuilder.AppendLine("------Member: " + nicTeamMember.Value.Name + ", failure reason: " + nicTeamMember.Value.FailureReason);
								// A fresh adapter stands in when no match exists, so the null
								// branch below never runs and an unmatched member shows the
								// default Down admin state.
								NetAdapter value = new NetAdapter();
								if (netAdapter.ContainsKey(nicTeamMember.Value.InstanceId))
								{
									value = netAdapter[nicTeamMember.Value.InstanceId];
								}
								if (value != null)
								{
									if (value.InterfaceAdminStatus == InterfaceAdminStatus.Up)
									{
										resultValue2.addValue("adapterStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Adapter state is " + value.InterfaceAdminStatus);
									}
									else
									{
										resultValue2.addValue("adapterStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Adapter state is " + value.InterfaceAdminStatus);
									}
									resultValue2.addValue("adapterStatusStr", value.InterfaceAdminStatus.ToString());
								}
								else
								{
									stringBuilder.AppendLine("------ No Adapter found");
									resultValue2.addValue("adapterStatus", ResultState.Critical);
									resultValue2.addValue("adapterStatusStr", "N/A");
								}
								stringBuilder.AppendLine();
								resultValue.addValue("members", resultValue2);
							}
							list2.Add(resultValue);
						}
						// Zero reported teams here means every found team was in the ignore list,
						// which is treated as Critical.
						if (list2.Count > 0)
						{
							ResultValue teamOVVal = null;
							if (num2 == list2.Count)
							{
								teamOVVal = new ResultValue(ResultState.Ok);
							}
							else
							{
								teamOVVal = new ResultValue(ResultState.Critical);
							}
							teamOVVal.addValue("succCnt", num2);
							list2.ForEach(delegate(ResultValue items)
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
					int num3 = 0;
					Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> dictionary = null;
					Dictionary<string, VirtualEthernetSwitch> virtualEthernetSwitch = getVirtualEthernetSwitch();
					dictionary = getVirtualEthernetSwitchNicTeaming();
					Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
					dictionary2 = getVirtualEthernetNicTeamingMember();
					List<ResultValue> list3 = new List<ResultValue>();
					foreach (KeyValuePair<string, VirtualEthernetSwitch> item2 in virtualEthernetSwitch)
					{
						VirtualEthernetSwitch value2 = item2.Value;
						// Dynamic and Lacp are shown when no setting data matches the switch.
						LoadBalancing loadBalancing = LoadBalancing.Dynamic;
						TeamingMode teamingMode = TeamingMode.Lacp;
						if (ignoredteams.Contains(value2.InstanceID))
						{
							continue;
						}
						foreach (KeyValuePair<string, VirtualEthernetSwitchNicTeamingSettingData> item3 in dictionary)
						{
							VirtualEthernetSwitchNicTeamingSettingData value3 = item3.Value;
							// Substring match: a switch name that is contained in another switch's
							// setting InstanceID can pick up the wrong settings; the first match
							// wins.
							if (value3.InstanceID.Contains(value2.InstanceID))
							{
								loadBalancing = value3.LoadBalancingAlg;
								teamingMode = value3.TeamingMode;
								break;
							}
						}
						ResultValue resultValue3 = null;
						stringBuilder.AppendLine("Team: " + value2.InstanceID + ", teaming mode: " + teamingMode.ToString() + ", balancing: " + loadBalancing.ToString());
						resultValue3 = new ResultValue(ResultState.Unknown);
						resultValue3.addValue("name", value2.InstanceID);
						resultValue3.addValue("teamingMode", teamingMode.ToString());
						resultValue3.addValue("balancing", loadBalancing.ToString());
						ResultValue resultValue4 = new ResultValue(ResultState.Unknown);
						string text = string.Empty;
						// Stays true only while every matched member adapter is admin Up and
						// operationally Up; a switch with no matched members still counts as
						// healthy.
						bool flag = true;
						log4.Debug("length of teaming member " + dictionary2.Count);
						foreach (KeyValuePair<string, string> item4 in dictionary2)
						{
							string value4 = item4.Value;
							string key = item4.Key;
							// A member belongs to this switch when its Antecedent path text
							// contains the switch name.
							if (value4.Contains(value2.InstanceID))
							{
								// Takes the first braced GUID from the Dependent path, for example
								// "...{AB12-...}..." gives "{AB12-...}", which is then used as the
								// adapter DeviceId. Without braces IndexOf returns -1 and
								// Substring throws.
								int num4 = key.IndexOf("{");
								int num5 = key.IndexOf("}") + 1;
								string text2 = key.Substring(num4, num5 - num4);
								log4.Debug(" actual tmp " + text2);
								text = text2;
								// As in the LBFO branch, the null check below never fails, so an
								// unmatched DeviceId shows default Down states and fails the
								// switch.
								NetAdapter value5 = new NetAdapter();
								resultValue4 = new ResultValue(ResultState.Unknown);
								log4.Debug("getNetadapter");
								if (netAdapter.ContainsKey(text))
								{
									value5 = netAdapter[text];
								}
								if (value5 != null)
								{
									resultValue4.addValue("name", value5.DeviceId);
									if (value5.InterfaceAdminStatus == InterfaceAdminStatus.Up)
									{
										resultValue4.addValue("adapterStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Adapter state is " + value5.InterfaceAdminStatus);
									}
									else
									{
										resultValue4.addValue("adapterStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Adapter state is " + value5.InterfaceAdminStatus);
										flag = false;
									}
									resultValue4.addValue("adapterStatusStr", value5.InterfaceAdminStatus.ToString());
									if (value5.IntOpState == InterfaceOperationalStatus.Up)
									{
										resultValue4.addValue("intOptStatus", ResultState.Ok);
										stringBuilder.AppendLine("------OK: Interface Operational state is " + value5.IntOpState);
									}
									else
									{
										resultValue4.addValue("intOptStatus", ResultState.Critical);
										stringBuilder.AppendLine("------Error: Interface Operational state is " + value5.IntOpState);
										flag = false;
									}
									resultValue4.addValue("intOptStatusStr", value5.IntOpState.ToString());
								}
								else
								{
									stringBuilder.AppendLine("------ No Adapter found");
									resultValue4.addValue("adapterStatus", ResultState.Critical);
									resultValue4.addValue("adapterStatusStr", "N/A");
									resultValue4.addValue("intOptStatus", ResultState.Critical);
									resultValue4.addValue("intOptStatusStr", "N/A");
									flag = false;
								}
								// Each matched member is added under the same "members" key, one
								// value per adapter.
								resultValue3.addValue("members", resultValue4);
							}
							else
							{
								log4.Debug("------ No Adapter found for " + value4);
							}
						}
						if (flag)
						{
							num3++;
						}
						else
						{
							result.State = ResultState.Critical;
						}
						list3.Add(resultValue3);
					}
					if (list3.Count > 0)
					{
						ResultValue teamOVVal2 = null;
						if (num3 == list3.Count)
						{
							teamOVVal2 = new ResultValue(ResultState.Ok);
						}
						else
						{
							teamOVVal2 = new ResultValue(ResultState.Critical);
						}
						teamOVVal2.addValue("succCnt", num3);
						list3.ForEach(delegate(ResultValue items)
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
				log4.Error("NicTeaming Agent, unknownErr", ex);
				stringBuilder.AppendLine("--ERROR: An unknown error has occured during the execution of our NicTeaming check!");
				result.State = ResultState.Critical;
				result.addValue("unknownErr", new ResultValue(ResultState.Critical));
			}
			// Set after the catch so partial output and the error line are both kept in the
			// message.
			result.Message = stringBuilder.ToString();
			return result;
		}

		private List<NicTeam> getNicTeams()
		{
			List<NicTeam> list = new List<NicTeam>();
			string queryString = "SELECT * FROM MSFT_NetLbfoTeam";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\StandardCimv2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					NicTeam nicTeam = new NicTeam();
					// These properties are required; a missing value throws and the whole check
					// turns Critical. Only LoadBalancingAlgorithm may be absent and then stays at
					// its default.
					nicTeam.TeamingMode = (TeamingMode)int.Parse(item.Properties["TeamingMode"].Value.ToString());
					nicTeam.Status = (TeamingStatus)int.Parse(item.Properties["Status"].Value.ToString());
					try
					{
						nicTeam.LoadBalancing = (LoadBalancing)int.Parse(item.Properties["LoadBalancingAlgorithm"].Value.ToString());
					}
					catch (Exception)
					{
					}
					nicTeam.Name = item.Properties["Name"].Value.ToString();
					nicTeam.NicTeamMembers = getNicTeamMember(nicTeam.Name);
					list.Add(nicTeam);
				}
				return list;
			}
		}

		private Dictionary<string, NicTeamMember> getNicTeamMember(string teamLeader)
		{
			Dictionary<string, NicTeamMember> dictionary = new Dictionary<string, NicTeamMember>();
			// Backslashes and single quotes are escaped so the team name stays inside the WQL
			// string literal.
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
					dictionary.Add(nicTeamMember.Name, nicTeamMember);
				}
				return dictionary;
			}
		}

		private Dictionary<string, NetAdapter> getNetAdapter()
		{
			Dictionary<string, NetAdapter> dictionary = new Dictionary<string, NetAdapter>();
			string queryString = "select * from MSFT_NetAdapter";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\StandardCimv2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					NetAdapter netAdapter = new NetAdapter();
					netAdapter.InterfaceAdminStatus = (InterfaceAdminStatus)int.Parse(item.Properties["InterfaceAdminStatus"].Value.ToString());
					netAdapter.DeviceId = item.Properties["DeviceID"].Value.ToString();
					netAdapter.IntOpState = (InterfaceOperationalStatus)int.Parse(item.Properties["InterfaceOperationalStatus"].Value.ToString());
					// DeviceID is the adapter GUID text that member InstanceId and the braced part
					// of virtual member paths are looked up by.
					dictionary.Add(netAdapter.DeviceId, netAdapter);
				}
				return dictionary;
			}
		}

		private Dictionary<string, string> getVirtualEthernetNicTeamingMember()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			string queryString = "select * from Msvm_VirtualEthernetSwitchNicTeamingMember";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\virtualization\\v2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					string text = item.Properties["Antecedent"].Value.ToString();
					string key = item.Properties["Dependent"].Value.ToString();
					log4.Debug("key " + text);
					log4.Debug("dependent " + key);
					// Keyed by Dependent; a repeated Dependent keeps its first Antecedent.
					if (!dictionary.ContainsKey(key))
					{
						dictionary.Add(key, text);
					}
				}
				return dictionary;
			}
		}

		private Dictionary<string, VirtualEthernetSwitch> getVirtualEthernetSwitch()
		{
			Dictionary<string, VirtualEthernetSwitch> dictionary = new Dictionary<string, VirtualEthernetSwitch>();
			string queryString = "select * from Msvm_VirtualEthernetSwitch";
			using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\virtualization\\v2", queryString))
			{
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					VirtualEthernetSwitch virtualEthernetSwitch = new VirtualEthernetSwitch();
					virtualEthernetSwitch.VesState = item.Properties["Status"].Value.ToString();
					try
					{
						virtualEthernetSwitch.InstanceID = item.Properties["Name"].Value.ToString();
					}
					catch (Exception)
					{
						virtualEthernetSwitch.InstanceID = item.ToString();
					}
					// A repeated switch name throws on Add and fails the whole call.
					dictionary.Add(virtualEthernetSwitch.InstanceID, virtualEthernetSwitch);
				}
				return dictionary;
			}
		}

		private Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> getVirtualEthernetSwitchNicTeaming()
		{
			Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> dictionary = new Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData>();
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
					dictionary.Add(virtualEthernetSwitchNicTeamingSettingData.InstanceID, virtualEthernetSwitchNicTeamingSettingData);
				}
				return dictionary;
			}
		}

		public Dictionary<string, string> getSetTeamNames()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			Dictionary<string, VirtualEthernetSwitchNicTeamingSettingData> dictionary2 = null;
			Dictionary<string, VirtualEthernetSwitch> virtualEthernetSwitch = getVirtualEthernetSwitch();
			dictionary2 = getVirtualEthernetSwitchNicTeaming();
			// Result is discarded; the call only runs the member query.
			getVirtualEthernetNicTeamingMember();
			foreach (KeyValuePair<string, VirtualEthernetSwitch> item in virtualEthernetSwitch)
			{
				VirtualEthernetSwitch value = item.Value;
				TeamingMode teamingMode = TeamingMode.Lacp;
				foreach (KeyValuePair<string, VirtualEthernetSwitchNicTeamingSettingData> item2 in dictionary2)
				{
					VirtualEthernetSwitchNicTeamingSettingData value2 = item2.Value;
					if (value2.InstanceID.Contains(value.InstanceID))
					{
						teamingMode = value2.TeamingMode;
						break;
					}
				}
				// Two switches falling back to the same identifying text make Add throw.
				dictionary.Add(value.InstanceID, teamingMode.ToString());
			}
			return dictionary;
		}

		public Dictionary<string, string> getNicTeamNames()
		{
			List<NicTeam> nicTeams = getNicTeams();
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (NicTeam item in nicTeams)
			{
				// Team names are both key and value; duplicate names throw on Add.
				dictionary.Add(item.Name, item.Name);
			}
			return dictionary;
		}
	}
}
