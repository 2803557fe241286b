namespace QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

/// <summary>
/// Abstracts the free-space check so it can be substituted.
/// </summary>
public interface IDiskChecker
{
    /// <summary>
    /// Checks if there is enough free disk space on the C-drive.
    /// </summary>
    /// <returns>True if there is enough free space on the C-drive.</returns>
    bool HasFreeSpace();
}
