// Written for the build: CloudConnectionHelper and DnsResolverHelper read ProxySettings.type (a
// string: logged as "Used Proxy", returned as the proxy that worked), which the first commit's
// ProxySettings names mode. An extension property gives them that name for mode.
namespace ErrorReportV2.Classes
{
    public static class ProxySettingsType
    {
        extension(ProxySettings settings)
        {
            public string type => settings.mode;
        }
    }
}
