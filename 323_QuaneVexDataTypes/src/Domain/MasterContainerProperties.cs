using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Domain
{
    /// <summary>
    /// Settings of a master container (OCC connector), read by MasterContainerPropertiesLoader.
    /// </summary>
    public class MasterContainerProperties : ContainerProperties
    {
        public bool DisableRestSsl { get; set; }
        public string SnmpCommunity { get; set; }
        public bool DisableNetworkShadows { get; set; }
        public string RestIpWhitelist { get; set; }
        public RestAuthMode RestAuthMode { get; set; }
        public bool DisableFileDepot { get; set; }
        public bool FileDepotUpdateDisable { get; set; }
        public string FileDepotIpWhitelist { get; set; }
        public string FiledepotHost { get; set; }
        public string FiledepotPath { get; set; }
        public int FiledepotPort { get; set; }
        public int FiledepotPortRange { get; set; }
        public OnlineProperties OnlineProperties { get; } = new OnlineProperties();
    }
}
