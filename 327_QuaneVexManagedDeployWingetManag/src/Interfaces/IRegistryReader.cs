namespace QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

/// <summary>
/// Provides methods for reading windows system registry information.
/// </summary>
public interface IRegistryReader
{
    /// <summary>
    /// Reads the value of the given registry key of CurrentUser (HK CU).
    /// </summary>
    /// <param name="name">The name of the registry key</param>
    /// <returns>null if Registry key wasn't found, else the value.</returns>
    string? GetValueFromUser(string name);

    /// <summary>
    /// Reads the value of the given registry key of LocalMachine (HK LM).
    /// </summary>
    /// <param name="name">The name of the registry key</param>
    /// <returns>null if Registry key wasn't found, else the value.</returns>
    string? GetValueFromMachine(string name);
}
