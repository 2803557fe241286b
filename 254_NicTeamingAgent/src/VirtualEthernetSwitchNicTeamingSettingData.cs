/// <summary>
/// Holds one switch's teaming settings. A switch takes the load-balancing algorithm and teaming
/// mode from the first setting whose InstanceID contains the switch identifier.
/// </summary>
public class VirtualEthernetSwitchNicTeamingSettingData
{
	private string instanceID = string.Empty;

	private LoadBalancing loadBalancingAlg;

	private TeamingMode teamingMode;

	public string InstanceID
	{
		get
		{
			return instanceID;
		}
		set
		{
			instanceID = value;
		}
	}

	public LoadBalancing LoadBalancingAlg
	{
		get
		{
			return loadBalancingAlg;
		}
		set
		{
			loadBalancingAlg = value;
		}
	}

	public TeamingMode TeamingMode
	{
		get
		{
			return teamingMode;
		}
		set
		{
			teamingMode = value;
		}
	}

}
