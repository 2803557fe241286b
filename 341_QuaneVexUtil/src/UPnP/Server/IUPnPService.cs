namespace QuaneVex.Util.UPnP.Server
{
    /// <summary>
    /// Contains the internal logic for a UPnP service.
    /// </summary>
    public interface IUPnPService
    {
        /// <summary>
        /// Gets the <see cref="UPnPService"/> instance.
        /// </summary>
        UPnPService GetUPnPService();
    }
}
