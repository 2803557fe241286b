namespace QuaneVex.Client.Container.ClientContainerNS.Task
{
    /// <summary>
    /// What the server asks the toolkit to do.
    /// </summary>
    public enum ToolkitTaskCommandType
    {
        TOOLKIT_GET_LOGS,
        TOOLKIT_INSTALL_HOTFIX,
        TOOLKIT_ROLLBACK_HOTFIX,
        TOOLKIT_LIST_ROLLBACKS,
        TOOLKIT_CREATE_TICKET,
        TOOLKIT_CHANGE_PROXY
    }

    /// <summary>
    /// The named arguments a toolkit command may carry.
    /// </summary>
    public enum ToolkitTaskParameters
    {
        HotfixID, RollbackID, TicketUserMail, TicketTitle, TicketDescription,
        ProxyMode, ProxyUrl, ProxyPort, ProxyUser, ProxyDomain, ProxyPassword
    }

    public enum ToolkitResultType
    {
        OK,
        ERROR
    }
}
