/*
 * Maps the command-line flags onto properties through CommandLineParser attributes; every flag
 * except proxyType is optional and falls back to an empty string or port 0.
 */
using CommandLine;

namespace QuaneVex.ProxyConfig.CLI
{
    class Options
    {
        [Option("proxyUrl", Required = false, Default = "", HelpText = "Sets proxy host.")]
        public string ProxyUrl { get; set; }

        [Option("proxyPort", Required = false, Default = 0, HelpText = "Sets proxy port.")]
        public int ProxyPort { get; set; }

        [Option("proxyDomain", Required = false, Default = "", HelpText = "Sets proxy domain.")]
        public string ProxyDomain { get; set; }
    
        [Option("proxyUser", Required = false, Default = "", HelpText = "Sets proxy username for authentication.")]
        public string ProxyUser { get; set; }

        [Option("proxyPassword", Required = false, Default = "", HelpText = "Sets proxy password for authentication.")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// Because this is Required, a run without proxyType fails to parse, the Default is never
        /// used, and Main skips the test and the result file.
        /// </summary>
        [Option("proxyType", Required = true, Default = "NO", HelpText = "Sets ProxyType. NO, CUSTOM or DEFAULT.")]
        public string ProxyType { get; set; }

    }
}
