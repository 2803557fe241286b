/// <summary>
/// Teaming modes cast from WMI integers 0 to 2; Lacp is the fallback when a switch matches no
/// setting.
/// </summary>
public enum TeamingMode
{
	Static,
	SwitchIndependent,
	Lacp
}
