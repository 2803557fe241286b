using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using System.Text.Json.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// Member names are lowercase because the report's DesiredState is written by name through
/// JsonStringEnumConverter.
/// </summary>
public enum PackageAction
{
    installed,
    removed,
    patched,
    Install = installed,
    Uninstall = removed,
    Patch = patched
}

/// <summary>
/// Indicates the target architecture of an installer.
/// </summary>
public enum Architecture
{
    /// <summary>
    /// No explicit values, so the numbers follow declaration order.
    /// </summary>
    X86,
    X64,
    Arm,
    Arm64,
    Neutral
}

/// <summary>
/// Indicates whether a package should get installed on machine-wide scope or on a per-user basis.
/// </summary>
public enum InstallScope
{
    /// <summary>
    /// Install a package for all users.
    /// </summary>
    Machine,
    /// <summary>
    /// Install a package for the current user.
    /// </summary>
    User,
    System = Machine
}
