/// <summary>
/// Operational states of an adapter, numbered 1 to 7; only Up passes the virtual-switch member
/// check.
/// </summary>
public enum InterfaceOperationalStatus
{
	Up = 1,
	Down,
	Testing,
	Unknown,
	Dormant,
	Not_Present,
	Lower_layer_down
}
