/*
 * Holds the proxy settings that the CommandLine parser fills from named options. Every option
 * except proxyType is optional and defaults to an empty string or zero.
 */
using CommandLine;

namespace ErrorReportV2.Logic.ConnectionTest
{
    public class Options
    {
        [Option("proxyUrl", Required = false, HelpText = "Sets proxy host.", Default = "")]
        public string ProxyUrl { get; set; }

        [Option("proxyPort", Required = false, HelpText = "Sets proxy port.", Default = 0)]
        public int ProxyPort { get; set; }

        [Option("proxyDomain", Required = false, HelpText = "Sets proxy domain.", Default = "")]
        public string ProxyDomain { get; set; }

        [Option("proxyUser", Required = false, HelpText = "Sets proxy username for authentication.", Default = "")]
        public string ProxyUser { get; set; }

        [Option("proxyPassword", Required = false, HelpText = "Sets proxy password for authentication.", Default = "")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// proxyType is marked required and also carries a default of NO. Its help text names NO,
        /// CUSTOM and DEFAULT as the accepted words.
        /// </summary>
        [Option("proxyType", Required = true, HelpText = "Sets ProxyType. NO, CUSTOM or DEFAULT.", Default = "NO" )]
        public string ProxyType { get; set; }
    }
}
