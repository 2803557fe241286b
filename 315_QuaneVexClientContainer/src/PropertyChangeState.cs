namespace QuaneVex.Client.Container
{
    /// <summary>
    /// Outcome of applying settings from the server or the remote config file.
    /// </summary>
    public enum PropertyChangeState
    {
        NO_CHANGES,
        CHANGES,
        FAILED
    }
}
