using System;

namespace OpenSource.UPnP
{
	///<summary>
	/// A delegate expression for a UPnPDevice searching discovery
	///</summary>
	public delegate void DeviceHandler(Object sender, UPnPDevice device);
}
