using System.ComponentModel.DataAnnotations;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;

/// <summary>
/// The explicit numbers keep stored or transmitted integers stable. They do not line up with the
/// order of WingetPinType.
/// </summary>
public enum PinningType
{
    /// <summary>
    /// Pins a version to be updated manually.
    /// </summary>
    Pin = 2,
    /// <summary>
    /// Investigating a version,
    /// </summary>
    Gating = 3,
    /// <summary>
    /// Blocks a package version from being installed.
    /// </summary>
    Blocking = 4
}
