/*
 * Builds a SocketsHttpHandler whose proxy comes from the settings returned by the injected config
 * reader, which are read again on each CreateHandler call. ConfigureProxy chooses by proxy type.
 * DEFAULT takes the system default proxy, and CUSTOM builds a credentialed WebProxy through
 * CreateCustomProxy. Null settings or any other type return null, so the handler's proxy
 * properties stay at their defaults.
 */
using System.Net;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Enums;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Helper;

public class HttpMessageHandlerFactory
{
    private readonly ILegacyClientConfigReader _legacyClientConfigReader;

    public HttpMessageHandlerFactory(ILegacyClientConfigReader legacyClientConfigReader)
    {
        _legacyClientConfigReader = legacyClientConfigReader;
    }

    public SocketsHttpHandler CreateHandler()
    {
        var proxySettings = _legacyClientConfigReader.GetProxySettings();
        
        SocketsHttpHandler handler = new SocketsHttpHandler();
        var proxy = ConfigureProxy(proxySettings);
        // A null proxy, whether from no setting or incomplete custom settings, leaves Proxy and
        // UseProxy untouched.
        if (proxy is not null)
        {
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }

        return handler;
    }

    // Method to configure proxy
    private IWebProxy? ConfigureProxy(ProxySettings proxySettings)
    {
        // The null-conditional sends null settings to the default branch instead of throwing.
        switch (proxySettings?.Type)
        {
            case ProxyType.DEFAULT:
                SELogger.LogInformation("Proxy type: DEFAULT");
                return WebRequest.DefaultWebProxy;
            case ProxyType.CUSTOM:
                SELogger.LogInformation("Proxy type: CUSTOM");
                return CreateCustomProxy(proxySettings);
            default:
                SELogger.LogInformation("No proxy set");
                return null;
        }
    }
    
    // Method for custom proxy, sets credentials
    private IWebProxy? CreateCustomProxy(ProxySettings proxySettings)
    {
        // A missing URL or port gives null, which CreateHandler treats the same as no proxy being
        // configured.
        if (string.IsNullOrEmpty(proxySettings.Url) || proxySettings.Port == null)
        {
            SELogger.LogWarning("Custom proxy settings are incomplete. Falling back to no proxy.");
            return null;
        }
        
        ICredentials credentials = new NetworkCredential(
            proxySettings.User, 
            proxySettings.Password, 
            proxySettings.Domain);
        
        // BypassProxyOnLocal makes requests to local addresses skip the proxy.
        return new WebProxy(proxySettings.Url, proxySettings.Port.Value)
        {
            Credentials = credentials,
            BypassProxyOnLocal = true
        };
    }
}
