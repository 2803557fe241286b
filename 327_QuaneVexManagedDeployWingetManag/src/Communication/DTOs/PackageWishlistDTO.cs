using System.Text.Json.Serialization;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// The package wishlist that the backend serves at GET managed-deploy/&lt;containerId&gt;/wishlist, as
/// ComService, WishlistHandler and WingetManager read it: Packages, each with PackageId,
/// DesiredVersion ("latest" or null = newest), DesiredState and Parameters. JSON names follow the
/// report DTO the same backend receives (packageIdentifier, desiredState, desiredVersion).
/// </summary>
public class PackageWishlistDTO : GenericDTO
{
    [JsonPropertyName("packages")]
    public List<PackageWishlistPackageDTO> Packages { get; set; } = [];

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}

public class PackageWishlistPackageDTO : GenericDTO
{
    [JsonPropertyName("packageIdentifier")]
    public string PackageId { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("desiredState")]
    public PackageAction DesiredState { get; set; }

    [JsonPropertyName("desiredVersion")]
    public string? DesiredVersion { get; set; }

    [JsonPropertyName("parameters")]
    public PackageWishlistParametersDTO? Parameters { get; set; }
}

/// <summary>Install parameters of one wishlist entry, as WishlistHandler applies them to the winget install options.</summary>
public class PackageWishlistParametersDTO : GenericDTO
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("installScope")]
    public InstallScope? InstallScope { get; set; }

    [JsonPropertyName("installDir")]
    public string? InstallDir { get; set; }

    [JsonPropertyName("customParams")]
    public string? CustomParams { get; set; }

    [JsonPropertyName("overrideUsingCustomParams")]
    public bool OverrideUsingCustomParams { get; set; }
}
