namespace QuaneVex.Interfaces.ApplicationState
{
    /// <summary>
    /// This interface declare the offical sate for one client. Every object should acquire the properties and has
    /// to implement the interface.
    /// </summary>
    public interface IApplicationStateProvider
    {
        /// <summary>
        /// Returns the sections shown for this client, each grouping named entries.
        /// </summary>
        IApplicationStateSection[] getState();
    }
}
