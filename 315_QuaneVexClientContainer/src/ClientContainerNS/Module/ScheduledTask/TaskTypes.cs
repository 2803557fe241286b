namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    /// <summary>
    /// What has to happen to the local copy of a remote task.
    /// </summary>
    public enum UpdateAction
    {
        NOTHING,
        CREATE,
        UPDATE
    }

    /// <summary>
    /// The PowerShell a task runs with; Windows PowerShell 5.1 is the zero member.
    /// </summary>
    public enum PowerShellRuntimeKind
    {
        WINDOWS_POWER_SHELL_5_1,
        POWER_SHELL_7
    }
}
