using System.Net.Http.Json;
using System.Reflection;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using Microsoft.AspNetCore.SignalR;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication;

/// <summary>
/// Provides functionality for communicating with the frontend and backend int the least amount of cpu time possible.
/// </summary>
/// <remarks>
/// This class is responsible for calling the backend API and the client frontend SignalR hub for configuration and settings.
/// it is the only component that should do that kind of communication.
/// </remarks>
public class ComService : IComService
{
    /// <summary>
    /// Set from the client's init data and appended to every backend URL and to each result DTO; it
    /// stays empty until Initialize runs.
    /// </summary>
    public string ContainerId { get; private set; }

    private string _configURL { get; set; }
    private string _token { get; set; }

    public bool IsInitialized { get; set; }

    private readonly IHubContext<IntercomHub> _mdHub;
    private readonly IHttpClientFactory _httpClientFactory;

    private const int _maxAttempts = 5;
    private const int _retryDelay = 30; // seconds

    private const string BetaConfigUrl = "https://beta-config.example/";

    /// <summary>
    /// Set while a token refresh is in flight so concurrent 401s send only one RefreshToken
    /// request; UpdateToken clears it, or RequestTokenUpdate after 30 seconds without a token.
    /// </summary>
    private bool _isWaitingForNewToken;


    /// <summary>
    /// Initializes a new instance of the <see cref="ComService"/> class with a specified SignalR hub-context.
    /// </summary>
    /// <param name="mdHub"></param>
    /// <param name="httpClientFactory"></param>
    public ComService(IHubContext<IntercomHub> mdHub, IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        _mdHub = mdHub;
        IsInitialized = false;
        ContainerId = string.Empty;
        _configURL = string.Empty;
        _token = string.Empty;
        _isWaitingForNewToken = false;
    }


    /// <summary>
    /// Fetches all important initialized data from the given client.
    /// </summary>
    /// <param name="data"></param>
    public void Initialize(Intercom.InitData data)
    {
        SELogger.LogInformation("Initializing communication service for container " + data.ContainerId);

        // Every request path is built from this value, so calls made before Initialize go to a
        // path with an empty container segment.
        ContainerId = data.ContainerId;

        // the config url is fixed
        _configURL = BetaConfigUrl;

        // Initial token is set by client, so possibly overwritten if it has to retry.
        _token = data.Token;

        IsInitialized = true;
    }

    /// <summary>
    /// Updates the authentication token used for API calls. This method is run by IntercomHub
    /// </summary>
    /// <param name="token">The new token to use for API authentication</param>
    public void UpdateToken(string token)
    {
        SELogger.LogInformation("Updating token.");
        _token = token;
        _isWaitingForNewToken = false;
        SELogger.LogInformation("Authentication token updated successfully");
    }

    /// <summary>
    /// Retrieves an updated package wishlist from the backend.
    /// </summary>
    /// <returns>Updated package wishlist to install</returns>
    public async Task<PackageWishlistDTO> GetPackageWishlist()
    {
        var wishlist = await CallAPI<PackageWishlistDTO>("wishlist", HttpMethod.Get);
        if (wishlist is null)
            throw new Exception("Failed to retrieve wishlist");

        return wishlist;
    }

    /// <summary>
    /// Sends the result of a package wishlist handling call to the backend.
    /// </summary>
    /// <param name="result">The result after handling of a wishlist</param>
    public async Task SendPackageWishlistResult(PackageWishlistResponseDTO result)
    {
        // The container id is stamped onto the result here, overwriting whatever the caller put in
        // it.
        result.ContainerId = ContainerId;

        await CallAPI<Object>("wishlist/result", HttpMethod.Post, result);
    }

    /// <summary>
    /// Sends the result of a scan to the backend.
    /// </summary>
    /// <param name="result">The result after the scan</param>
    public async Task SendScanResult(ScanResultDTO result)
    {
        result.ContainerId = ContainerId;

        await CallAPI<Object>("scanresult", HttpMethod.Post, result);
    }

    /// <summary>
    /// Retrieves an updated OS update  wishlist from the backend.
    /// </summary>
    /// <returns>Updated OS update wishlist to install</returns>
    public async Task<OSUpdateWishlistDTO> GetOSUpdateWishlist()
    {
        var wishlist = await CallAPI<OSUpdateWishlistDTO>("os-update-wishlist", HttpMethod.Get);
        if (wishlist is null)
            throw new Exception("Failed to retrieve OS update wishlist");

        return wishlist;
    }

    /// <summary>
    /// Sends the result of an OS update wishlist handling call to the backend.
    /// </summary>
    /// <param name="result">The result after handling of a wishlist</param>
    public async Task SendOSUpdateWishlistResult(OSUpdateWishlistResultDTO result)
    {
        result.ContainerId = ContainerId;
        await CallAPI<Object>("os-update-wishlist/result", HttpMethod.Post, result);
    }

    // Helper method for API calls with smart token refresh
    private async Task<T> CallAPI<T>(string endpoint, HttpMethod method, object? data = null, int attempt = 0)
    {
        SELogger.LogInformation($"Calling {method} {endpoint} on backend.");

        T? ret = default(T);
        try
        {
            SELogger.LogDebug($"Requesting {method} {endpoint} from backend");

            var httpClient = _httpClientFactory.CreateClient(nameof(ComService));
            // Each call creates its own client from the factory, so setting the timeout here
            // affects only this request.
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            var requestMessage = new HttpRequestMessage(method, _configURL + "managed-deploy/" + ContainerId + "/" + endpoint)
            {
                Content = data != null ? JsonContent.Create(data) : null,
                Headers = 
                {
                    { "token", _token },
                    { "x-build-version", Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0" }
                }
            };

            var response = await httpClient.SendAsync(requestMessage);

            // Smart token refresh on 401
            if (attempt == 0 && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                SELogger.LogWarning($"Unauthorized access to backend - requesting token update");
                var requestTask = RequestTokenUpdate();
                var delayTask = Task.Delay(TimeSpan.FromSeconds(30)); // Intentionally not waiting for the delay task to finish after retrieving the new token
                // Waits at most 30 seconds for the client to deliver a token. If the client never
                // answers, the request task stops polling after the same 30 seconds.
                await Task.WhenAny(requestTask, delayTask);
            }

            SELogger.LogDebug($"Request status for {method} {endpoint}: {response.StatusCode}");
            response.EnsureSuccessStatusCode();

            switch (method.Method)
            {
                case "GET":
                    // Only GET responses are deserialized. POST calls always return default, which
                    // is why the result callers ignore the return value.
                    ret = await response.Content.ReadFromJsonAsync<T>() ?? default;
                    break;
                case "POST":
                    break;
            }

            SELogger.LogInformation($"Successfully completed {method} {endpoint}");
            return ret;
        }
        catch(Exception ex)
        {
            SELogger.LogError($"Failed to call {method} {endpoint} on backend on attempt {attempt + 1}: {ex.GetType().Name} - {ex.Message}");

            if (attempt < _maxAttempts)
            {
                SELogger.LogWarning($"Retrying {method} {endpoint} request in {_retryDelay} seconds (attempt {attempt + 2}/{_maxAttempts + 1})");
                var retv = await Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(_retryDelay));
                    // Each retry is a recursive call with attempt + 1, so logs count attempts 1
                    // through 6.
                    return await CallAPI<T>(endpoint, method, data, attempt + 1);
                });
                return retv;
            }
            else
            {
                SELogger.LogError($"All retry attempts exhausted - failing {method} {endpoint} request");
                if(ex is Exception exRethrow)
                {
                    // Rethrows the final exception with its original stack trace preserved.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exRethrow).Throw();
                }
                throw;
            }
        }
    }

    private async Task RequestTokenUpdate()
    {
        // A refresh is already pending, so this returns at once without waiting for the new token.
        if (_isWaitingForNewToken)
            return;

        _isWaitingForNewToken = true;

        await _mdHub.Clients.All.SendAsync("RefreshToken");

        SELogger.LogInformation("Token refresh requested from client");

        // Polls once a second until UpdateToken clears the flag, for at most the 30 seconds the
        // caller waits; then the flag is cleared so that a later 401 requests a token again.
        for (int i = 0; i < 30 && _isWaitingForNewToken; i++)
        {
            await Task.Delay(1000);
        }
        _isWaitingForNewToken = false;
    }
}
