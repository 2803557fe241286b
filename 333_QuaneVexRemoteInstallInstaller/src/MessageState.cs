namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Severity of a message sent back to the caller.
    /// </summary>
    public enum MessageState
    {
        OK = 0,
        ERROR = 1,
        INFORMATION = 2,
        WARNING = 3
    }
}
