using System.Text.Json.Serialization;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// Indicates the status of an Windows Update related operation.
/// </summary>
public enum OSUpdateStatus
{
    /// <summary>
    /// None of these members have explicit values, so their numbers follow declaration order.
    /// Inserting a member changes any stored integer values.
    /// </summary>
    Pending,
    DownloadFailed,
    Downloaded,
    InstallationFailed,
    RestartRequired,
    Installed,
    Available = Pending,
    Failed = DownloadFailed,
    Installed_Reboot = RestartRequired
}

/// <summary>
/// Indicates the status of a Wishlist entry.
/// </summary>
public enum OSUpdateWishlistStatus
{
    /// <summary>
    /// Numeric values follow declaration order, as above.
    /// </summary>
    Pending,
    RestartRequired,
    Succeeded,
    Failed,
    InProgress = Pending,
    RequiresReboot = RestartRequired,
    Successful = Succeeded
}

/// <summary>
/// Indicates the category of an Windows Update.
/// </summary>
public enum OSUpdateType
{
    /// <summary>
    /// Numeric values follow declaration order, as above.
    /// </summary>
    Software,
    Driver
}
