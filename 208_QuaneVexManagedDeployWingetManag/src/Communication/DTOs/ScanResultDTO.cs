using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using System.Text.Json.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// No member is marked Required. Packages starts as an empty list, so a default-constructed scan
/// serializes an empty array rather than omitting the field.
/// </summary>
public class ScanResultDTO : GenericDTO
{
    /// <summary>
    /// The result of the performed scan.
    /// </summary>
    [JsonPropertyName("packages")]
    public List<ScanPackageDTO> Packages { get; set; } = [];
    /// <summary>
    /// The creation timestamp.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The ID of the container, which generated this response.
    /// </summary>
    [JsonPropertyName("containerId")]
    public string ContainerId { get; set; } = string.Empty;
}

/// <summary>
/// The property-level converter writes Type as the enum's C# name. The EnumMember values declared
/// on WingetPinType are attributes for DataContract-style serializers.
/// </summary>
public class ScanPinDTO : GenericDTO
{
    /// <summary>
    /// The type of the pin.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public WingetPinType Type { get; set; }
    /// <summary>
    /// The package version the pin applies to.
    /// </summary>
    [JsonPropertyName("packageVersion")]
    public string PackageVersion { get; set; } = string.Empty;
}
