using CommandLine;

namespace QuaneVex.RemoteInstall.Installer {
    /// <summary>
    /// Command-line options. jobId and host are required; every other option may be absent and then
    /// stays null or false.
    /// </summary>
    class Options {
        [Option("jobId", Required = true, HelpText = "The id to identify this job.")]
        public string JobId { get; set; }
        [Option("host", Required = true, HelpText = "Install QuaneVex on this host.")]
        public string Host { get; set; }
        [Option("localpath", Required = false, HelpText = "Path to the QuaneVex MSI.")]
        public string LocalPath { get; set; }
        [Option("customer", Required = false, HelpText = "For which customer is this install, please use the customer id.")]
        public string Customer { get; set; }
        [Option("secret", Required = false, HelpText = "The secret from the OCC-Connector.")]
        public string Secret { get; set; }
        [Option("parent", Required = false, HelpText = "The GUID of the OCC-Connector")]
        public string Parent { get; set; }
        [Option('i', "install", Required = false, HelpText = "Install QuaneVex.")]
        public bool Install { get; set; }
        /// <summary>
        /// The flags are independent. With neither set, only the preflight check runs.
        /// </summary>
        [Option('u', "uninstall", Required = false, HelpText = "Uninstall QuaneVex. (Runs before --install)")]
        public bool Uninstall { get; set; }
    }
}
