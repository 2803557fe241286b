/// <summary>
/// Holds one Hyper-V switch's Status text and its identifier, taken from the Name property or, if
/// reading that fails, from the object's text.
/// </summary>
public class VirtualEthernetSwitch
{
	private string instanceID = string.Empty;

	private string vesState = string.Empty;

	public string VesState
	{
		get
		{
			return vesState;
		}
		set
		{
			vesState = value;
		}
	}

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

}
