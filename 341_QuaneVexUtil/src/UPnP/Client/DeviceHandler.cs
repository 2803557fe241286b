namespace QuaneVex.Util.UPnP.Client
{
    /// <summary>
    /// Handles a notification about a UPnP client device.
    /// </summary>
    /// <param name="sender">The sender of the notification.</param>
    /// <param name="device">The device concerned.</param>
    public delegate void DeviceHandler(object sender, UPnPClientDevice device);
}
