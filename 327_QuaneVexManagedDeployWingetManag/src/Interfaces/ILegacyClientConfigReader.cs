using QuaneVex.ManagedDeploy.WingetManagementService.Communication;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

/// <summary>
/// Provides methods for reading legacy client configuration.
/// </summary>
public interface ILegacyClientConfigReader
{
    /// <summary>
    /// Reads the proxy settings from the legacy client if present.
    /// </summary>
    /// <returns>proxy settings if present; otherwise null</returns>
    ProxySettings? GetProxySettings();
}
