namespace OpenSource.UPnP
{
	///<summary>
	/// An interface to represent the bridge to UPnPService
	///</summary>
	public interface IUPnPService
	{
		/// <summary>
		/// Returns the underlying service for this bridge.
		/// </summary>
		UPnPService GetUPnPService();
	}
}
