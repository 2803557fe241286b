/// <summary>
/// Holds one team member's name, failure reason and instance ID. The check looks up the member's
/// adapter by matching the instance ID to DeviceId; the failure reason defaults to UnknownFailure.
/// </summary>
public class NicTeamMember
{
	private string name = string.Empty;

	private string instanceId = string.Empty;

	private FailureReason failureReason = FailureReason.UnknownFailure;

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

	public FailureReason FailureReason
	{
		get
		{
			return failureReason;
		}
		set
		{
			failureReason = value;
		}
	}

	public string InstanceId
	{
		get
		{
			return instanceId;
		}
		set
		{
			instanceId = value;
		}
	}

}
