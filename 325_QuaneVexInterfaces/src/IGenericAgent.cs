/*
 * Declares settable agent metadata: type, name and version strings.
 */
namespace QuaneVex.Interfaces
{
    public interface IGenericAgent
    {
        string AgentType { get; set; }
        string Name { get; set; }
        string Version { get; set; }

    }
}
