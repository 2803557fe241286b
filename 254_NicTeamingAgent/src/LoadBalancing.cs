/// <summary>
/// Load-balancing algorithms cast from WMI integers; TransportPorts is 0 and the others run from 2
/// to 5.
/// </summary>
public enum LoadBalancing
{
	TransportPorts,
	IPAddresse = 2,
	MacAddresses = 3,
	HyperVPort = 4,
	Dynamic = 5
}
