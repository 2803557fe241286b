using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;
using System.ComponentModel.DataAnnotations;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// DTO that represents a package found in the Winget catalog.
/// </summary>
public class ScanPackageDTO : GenericDTO
{
    /// <summary>
    /// The package ID.
    /// </summary>
    [Required]
    [JsonPropertyName("id")]
    public string PackageIdentifier { get; set; }
    /// <summary>
    /// The package name.
    /// </summary>
    [Required]
    [JsonPropertyName("name")]
    public string PackageName { get; set; }
    /// <summary>
    /// The detected source.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("source")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.WingetCatalog? Catalog { get; set; }
    /// <summary>
    /// The version that are currently installed. This is <see langword="null"/> is the package is currently not installed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("installedVersion")]
    public string PackageVersion { get; set; }
    /// <summary>
    /// The latest version that are available in the catalog.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("availableVersion")]
    public string AvailableVersion { get; set; }
    /// <summary>
    /// Indicates if the version that would get installed by default is the latest version.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("isLatestVersion")]
    public bool? IsLatestVersion { get; set; }
    /// <summary>
    /// The detected pinning reason.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("pin")]
    public ScanPinDTO? Pin { get; set; }
    /// <summary>
    /// Indicates if the package was installed on machine-wide scope or on a per-user basis. containing the account name of the user that installed the package.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("installationUser")]
    public string InstallationUser { get; set; }
}
