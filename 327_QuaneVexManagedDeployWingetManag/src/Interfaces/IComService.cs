using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

/// <summary>
/// Provides mechanisms for communicating with the frontend and backend int the least amount of cpu time possible.
/// </summary>
public interface IComService
{
    /// <summary>
    /// Empty until Initialize has run.
    /// </summary>
    public string ContainerId { get; }
    /// <summary>
    /// False until the client has sent InitData; backend calls before that use an empty URL and
    /// container id.
    /// </summary>
    public bool IsInitialized { get; }

    /// <summary>
    /// Fetches all important initialized data from the given client.
    /// </summary>
    /// <param name="data"></param>
    public void Initialize(Intercom.InitData data);

    /// <summary>
    /// Allows updating the authentication token after initialization (or after it has expired)
    /// </summary>
    /// <param name="token">The new authentication token to use</param>
    public void UpdateToken(string token);

    /// <summary>
    /// Retrieves an updated package wishlist from the backend (OS Updates are handled seperately at the moment).
    /// </summary>
    /// <returns>Updated package wishlist to install</returns>
    public Task<PackageWishlistDTO> GetPackageWishlist();

    /// <summary>
    /// Sends the result of a package wishlist handling call to the backend.
    /// </summary>
    /// <param name="result">The result after handling of a wishlist</param>
    public Task SendPackageWishlistResult(PackageWishlistResponseDTO result);

    /// <summary>
    /// Sends the result of a scan to the backend.
    /// </summary>
    /// <param name="result">The result after the scan</param>
    public Task SendScanResult(ScanResultDTO result);

    /// <summary>
    /// Retrieves an updated OS update  wishlist from the backend.
    /// </summary>
    /// <returns>Updated OS update wishlist to install</returns>
    public Task<OSUpdateWishlistDTO> GetOSUpdateWishlist();

    /// <summary>
    /// Sends the result of an OS update wishlist handling call to the backend.
    /// </summary>
    /// <param name="result">The result after handling of a wishlist</param>
    public Task SendOSUpdateWishlistResult(OSUpdateWishlistResultDTO result);
}
