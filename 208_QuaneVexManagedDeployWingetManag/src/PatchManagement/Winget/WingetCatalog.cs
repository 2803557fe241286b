using System.Runtime.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;

/// <summary>
/// Enum containing the different type of Winget catalog packages.
/// </summary>
public enum WingetCatalog
{
    /// <summary>
    /// EnumMember applies only to serializers that honour DataContract attributes.
    /// </summary>
    [EnumMember(Value = "winget")]
    winget,
    [EnumMember(Value = "local")]
    local
};
