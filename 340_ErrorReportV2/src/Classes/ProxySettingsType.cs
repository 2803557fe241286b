namespace ErrorReportV2.Classes
{
    /// <summary>
    /// CloudConnectionHelper and DnsResolverHelper read ProxySettings.type (a string: logged as
    /// "Used Proxy", returned as the proxy that worked); this extension property gives them the mode
    /// of ProxySettings under that name.
    /// </summary>
    public static class ProxySettingsType
    {
        extension(ProxySettings settings)
        {
            public string type => settings.mode;
        }
    }
}
