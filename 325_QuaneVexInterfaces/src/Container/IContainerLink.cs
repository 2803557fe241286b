namespace QuaneVex.Interfaces.Container
{
    /// <summary>
    /// What every container offers its agents, independent of the agent framework. The agent
    /// framework's QuaneVex.Agent.ContainerLink.IContainerLink extends it with the host services
    /// (results, PowerShell, syslog, downloads, REST).
    /// </summary>
    public interface IContainerLink
    {
    }
}
