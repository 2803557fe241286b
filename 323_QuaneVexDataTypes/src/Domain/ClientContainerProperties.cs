namespace QuaneVex.DataTypes.Domain
{
    /// <summary>
    /// Settings of a client container, read from se3_cc.conf by ClientContainerPropertiesLoader.
    /// </summary>
    public class ClientContainerProperties : ContainerProperties
    {
        public string ParentId { get; set; }
        public int DiscoveryTime { get; set; }
        public int DiscoveryTimeout { get; set; }
        public bool DisableDiscovery { get; set; }
        public int DeferShadowUpload { get; set; }
        public int DeferInventory { get; set; }
        public bool DisableNetworkInventory { get; set; }
        public int SyslogPort { get; set; }
        public long SyslogDbSize { get; set; }
        public string SyslogDbPath { get; set; }
        public bool DisableUpdate { get; set; }
        public string ConnectorUrl { get; set; }
        public string ConnectorSslThumbprint { get; set; }
        public bool AllowInsecureNetworkCommunication { get; set; }
        public string FiledepotUrl { get; set; }
        public bool DisableRemoteManagement { get; set; }
        public bool DisableScheduledTasks { get; set; }
        public bool DisableSmartUpdates { get; set; }
        public bool DisableSmartDeploy { get; set; }
    }
}
