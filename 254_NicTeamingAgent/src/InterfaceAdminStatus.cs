/// <summary>
/// Administrative states of an adapter, numbered from 1; only Up counts as healthy in the check.
/// </summary>
public enum InterfaceAdminStatus
{
	Up = 1,
	Down,
	Testing
}
