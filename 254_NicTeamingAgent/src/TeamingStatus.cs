/// <summary>
/// LBFO team states cast from WMI integers; only Up (0) counts as a healthy team.
/// </summary>
public enum TeamingStatus
{
	Up,
	Down,
	Degraded
}
