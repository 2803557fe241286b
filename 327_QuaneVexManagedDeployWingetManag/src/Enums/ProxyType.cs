namespace QuaneVex.ManagedDeploy.WingetManagementService.Enums;
/// <summary>
/// The type of a proxy
/// </summary>
public enum ProxyType
{
    /// <summary>
    /// No proxy usage
    /// </summary>
    NO = 0,
    /// <summary>
    /// OS default proxy usage
    /// </summary>
    DEFAULT = 1,
    /// <summary>
    /// Custom proxy usage
    /// </summary>
    CUSTOM = 2,
}
