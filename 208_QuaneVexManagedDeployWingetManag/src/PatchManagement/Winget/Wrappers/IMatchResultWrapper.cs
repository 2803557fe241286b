using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget package query match result wrapper.
/// </summary>
public interface IMatchResultWrapper
{
    /// <summary>
    /// Gets the catalog package.
    /// </summary>
    IPackageWrapper CatalogPackage { get; }
    /// <summary>
    /// Gets the underlying package match result.
    /// </summary>
    MatchResult UnderlyingMatchResult { get; }
}
