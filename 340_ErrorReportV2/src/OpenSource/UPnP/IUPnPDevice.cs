namespace OpenSource.UPnP
{
	///<summary>
	/// An interface to represent the bridge to UPnPDevice
	///</summary>
	public interface IUPnPDevice
	{
		/// <summary>
		/// Returns the underlying device for this bridge.
		/// </summary>
		UPnPDevice GetUPnPDevice();
	}
}
