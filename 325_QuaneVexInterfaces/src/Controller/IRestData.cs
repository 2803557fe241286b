/*
 * Declares read-only REST connection data: container id, name, SSL thumbprint and OCC-connector
 * flag.
 */
namespace QuaneVex.Interfaces.Controller
{
    public interface IRestData
    {
        bool IsOccConnector { get; }
        string ContainerId { get; }
        string Name { get; }
        string SslThumbprint { get; }
    }
}
