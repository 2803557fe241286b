/*
 * Holds one LBFO team as read from MSFT_NetLbfoTeam: its name, status, teaming mode,
 * load-balancing algorithm and members. Status starts at Down until it is set, and the member
 * dictionary starts empty.
 */
using System.Collections.Generic;

public class NicTeam
{
	private string name = string.Empty;

	private TeamingStatus status = TeamingStatus.Down;

	private LoadBalancing loadBalancing;

	private TeamingMode teamingMode;

	/// <summary>
	/// Keyed by member name and filled with the dictionary built by getNicTeamMember; the setter
	/// replaces the whole dictionary.
	/// </summary>
	private Dictionary<string, NicTeamMember> nicTeamMembers = new Dictionary<string, NicTeamMember>();

	public TeamingStatus Status
	{
		get
		{
			return status;
		}
		set
		{
			status = value;
		}
	}

	public string Name
	{
		get
		{
			return name;
		}
		set
		{
			name = value;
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

	public LoadBalancing LoadBalancing
	{
		get
		{
			return loadBalancing;
		}
		set
		{
			loadBalancing = value;
		}
	}

	public Dictionary<string, NicTeamMember> NicTeamMembers
	{
		get
		{
			return nicTeamMembers;
		}
		set
		{
			nicTeamMembers = value;
		}
	}

}
