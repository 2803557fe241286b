using System.Runtime.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;

/// <summary>
/// Enum containing the different type of Winget pins.
/// </summary>
public enum WingetPinType
{
    /// <summary>
    /// A pinned version is blocked to get updated.
    /// </summary>
    [EnumMember(Value = "pinning")]
    pinning,
    /// <summary>
    /// A blocked version cannot get installed as a result of a force operation.
    /// </summary>
    [EnumMember(Value = "blocking")]
    blocking,
    /// <summary>
    /// A gated version can only get installed when targeted. A update request automatically get blocked.
    /// </summary>
    [EnumMember(Value = "gating")]
    gating
}
