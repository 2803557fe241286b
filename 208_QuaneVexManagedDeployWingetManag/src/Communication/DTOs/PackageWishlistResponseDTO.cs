using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.Generics;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

/// <summary>
/// DTO used for report reception. The overall result of wishlist processing.
/// </summary>
public class PackageWishlistResponseDTO : GenericDTO
{
    /// <summary>
    /// Gets or sets the resulting package reports.
    /// </summary>
    [Required]
    [JsonPropertyName("reports")] 
    public List<PackageWishlistResponseReportDTO> Reports {  get; set; }
    /// <summary>
    /// Gets or sets the creation timestamp.
    /// </summary>
    [Required]
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The ID of the container that generated this response.
    /// </summary>
    [Required]
    [JsonPropertyName("containerId")]
    public string ContainerId { get; set; } = string.Empty;

    /// <summary>
    /// Creates a new instance of the <see cref="PackageWishlistResponseDTO"/> class with the given reports.
    /// </summary>
    /// <remarks>The creation timestamp is set to the current local time.</remarks>
    public PackageWishlistResponseDTO(List<PackageWishlistResponseReportDTO> reports)
    {
        // The list is stored as passed rather than copied, so later changes by the caller show up
        // in this response.
        Reports = reports;
        // DateTime.Now gives a local time, and System.Text.Json writes it with the machine's UTC
        // offset. Keep this in mind when comparing it with UTC values from other sources.
        CreatedAt = DateTime.Now;
    }
}
