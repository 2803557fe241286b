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
    /// The PowerShell a task runs with; Unknown is the zero member, what an unparsable
    /// preference gives.
    /// </summary>
    public enum PowerShellRuntimeKind
    {
        Unknown,
        WINDOWS_POWER_SHELL_5_1,
        POWER_SHELL_7
    }
}
