using System.Text.Json.Serialization;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// The OS update wishlist (GET .../os-update-wishlist), as OSUpdateHandler and ComService read it;
/// OSUpdateWishlistResultDTO is the result OSUpdateHandler posts after each stage
/// (POST .../os-update-wishlist/result). Enums are 208's (OSUpdateStatus, OSUpdateWishlistStatus,
/// OSUpdateType in OSUpdateScanResultDTO.cs).
/// </summary>
public class OSUpdateWishlistDTO : GenericDTO
{
    /// <summary>Identifies this request; every stage report carries it back.</summary>
    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    /// <summary>Windows Update category IDs whose updates are to be installed.</summary>
    [JsonPropertyName("categoryIds")]
    public List<string>? CategoryIds { get; set; }
}

public class OSUpdateWishlistResultDTO : GenericDTO
{
    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("containerId")]
    public string ContainerId { get; set; } = string.Empty;

    [JsonPropertyName("desiredCategoryIds")]
    public List<string>? DesiredCategoryIds { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("status")]
    public OSUpdateWishlistStatus Status { get; set; }

    [JsonPropertyName("items")]
    public List<OSUpdateItemDTO> Items { get; set; } = [];

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>One Windows update in a stage report, built by OSUpdateHandler.CreateItemFromUpdate.</summary>
public class OSUpdateItemDTO : GenericDTO
{
    public OSUpdateItemDTO(string updateId, int revisionNumber, string title, List<string> categories, WUApiLib.UpdateType type,
        string description, int attempts, DateTime statusChangedAt, int? hResult, OSUpdateStatus OSUpdateStatus, string? supportUrl,
        List<string> kbArticleIDs, DateTime lastDeploymentChangeTime, long recommendedHardDiskSpace)
    {
        UpdateId = updateId;
        RevisionNumber = revisionNumber;
        Title = title;
        Categories = categories;
        // WUA's UpdateType: utSoftware = 1, utDriver = 2.
        Type = type == WUApiLib.UpdateType.utDriver ? OSUpdateType.Driver : OSUpdateType.Software;
        Description = description;
        Attempts = attempts;
        StatusChangedAt = statusChangedAt;
        HResult = hResult;
        this.OSUpdateStatus = OSUpdateStatus;
        SupportUrl = supportUrl;
        KbArticleIDs = kbArticleIDs;
        LastDeploymentChangeTime = lastDeploymentChangeTime;
        RecommendedHardDiskSpace = recommendedHardDiskSpace;
    }

    [JsonPropertyName("updateId")] public string UpdateId { get; set; }
    [JsonPropertyName("revisionNumber")] public int RevisionNumber { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; }
    [JsonPropertyName("categories")] public List<string> Categories { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")] public OSUpdateType Type { get; set; }
    [JsonPropertyName("description")] public string Description { get; set; }
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    [JsonPropertyName("statusChangedAt")] public DateTime StatusChangedAt { get; set; }
    [JsonPropertyName("hResult")] public int? HResult { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("status")] public OSUpdateStatus OSUpdateStatus { get; set; }
    [JsonPropertyName("supportUrl")] public string? SupportUrl { get; set; }
    [JsonPropertyName("kbArticleIds")] public List<string> KbArticleIDs { get; set; }
    [JsonPropertyName("lastDeploymentChangeTime")] public DateTime LastDeploymentChangeTime { get; set; }
    /// <summary>In MB, as WUA gives it.</summary>
    [JsonPropertyName("recommendedHardDiskSpace")] public long RecommendedHardDiskSpace { get; set; }
}
