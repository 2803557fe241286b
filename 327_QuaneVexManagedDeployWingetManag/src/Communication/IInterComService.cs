namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication;

/// <summary>
/// Provides mechanisms for communicating with the frontend and backend int the least amount of cpu time possible.
/// </summary>
/// <remarks>
/// It calls the frontend API to retrieve the URI to the backend and the token to authenticate with the backend.<br/>
/// If the token expired, it can call an API to retrieve a new one.
/// </remarks>
public interface IInterComService
{
    /// <summary>
    /// Reads the ApiClientInfo.json in the working directory to determine the address and port for communication with the frontend. This address is cached after the first call.
    /// </summary>
    /// <remarks>
    /// ApiClientInfo.json is placed by the MDC during start and by the UI while running.
    /// </remarks>
    /// <returns>The URI to the frontend. Null if ApiClientInfo.json wasn't found.</returns>
    Task<Uri> GetURI();

    /// <summary>
    /// GETs the token from the frontend and caches it.<br/>
    /// If GetToken has run successfully, it will return the cached token without calling the frontend.
    /// </summary>
    /// <returns>The token to communicate with the backend.</returns>
    Task<string> GetToken();

    /// <summary>
    /// Will call the API to suspend the current token and deliver a new token back. It stores the new token in the cache.
    /// </summary>
    Task RequestNewToken();

    /// <summary>
    /// Contains the container-id the current registry-entry can be found under.
    /// </summary>
    string ContainerId { get; }
}
