/// <summary>
/// Failure reasons for a team member, cast from the WMI integer; only NoFailure (0) counts as
/// healthy.
/// </summary>
public enum FailureReason
{
	NoFailure,
	AdministrativeDecision,
	PhysicalMediaDisconnected,
	WaitingForStableConnectiity,
	LacpNegotiationIssue,
	NicNotPresent,
	UnknownFailure,
	VirtualSwitchLacksExternalConnectivity
}
