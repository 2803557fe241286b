using QuaneVex.ManagedDeploy.WingetManagementService.Enums;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication;
/// <summary>
/// Data model class for storing custom proxy information. Does not store the password explicit (will be encrypted)
/// </summary>
/// <remarks>
/// Using this class affords the <see cref="CryptoService"/> at the client side
/// </remarks>
public class ProxySettings
{
    /// <summary>
    /// The proxy type
    /// </summary>
    public ProxyType Type { get; set; }

    /// <summary>
    /// The url <br/>
    /// e. g. proxyurl.lan
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// The proxy port
    /// </summary>
    public int? Port { get; set; }

    /// <summary>
    /// The proxy user
    /// </summary>
    public string User { get; set; }

    /// <summary>
    /// The user domain <br/>
    /// e. g. domain.lan
    /// </summary>
    public string Domain { get; set; }

    /// <summary>
    /// The proxy password
    /// </summary>
    public string Password { get; set; }
}
