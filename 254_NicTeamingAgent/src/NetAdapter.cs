/// <summary>
/// Holds one adapter's device ID and its administrative and operational states as read from
/// MSFT_NetAdapter. The check looks adapters up by DeviceId, and a fresh instance reports Down as
/// its administrative state.
/// </summary>
public class NetAdapter
{
	private string deviceId = string.Empty;

	private InterfaceAdminStatus interfaceAdminStatus = InterfaceAdminStatus.Down;

	private InterfaceOperationalStatus intOpState;

	public InterfaceAdminStatus InterfaceAdminStatus
	{
		get
		{
			return interfaceAdminStatus;
		}
		set
		{
			interfaceAdminStatus = value;
		}
	}

	public string DeviceId
	{
		get
		{
			return deviceId;
		}
		set
		{
			deviceId = value;
		}
	}

	public InterfaceOperationalStatus IntOpState
	{
		get
		{
			return intOpState;
		}
		set
		{
			intOpState = value;
		}
	}

}
