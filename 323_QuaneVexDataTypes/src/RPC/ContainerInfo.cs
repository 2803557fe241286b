namespace QuaneVex.DataTypes.RPC
{
    /// <summary>
    /// What a container tells about itself when it registers or attaches.
    /// </summary>
    public class ContainerInfo
    {
        public string guid;
        public string type;
        public string url;
        public string name;
        public string description;
        public int customerNr;
        public string parentGuid;
        public string secretKey;
        public string os;
        public ExtendedContainerInfo extended;
        /// <summary>
        /// What went wrong, when the container reports an error.
        /// </summary>
        public string message;

        public ContainerInfo(string guid, string type, string url, string name, string description, int customerNr,
            string parentGuid, string secretKey, string os, ExtendedContainerInfo extended)
        {
            this.guid = guid;
            this.type = type;
            this.url = url;
            this.name = name;
            this.description = description;
            this.customerNr = customerNr;
            this.parentGuid = parentGuid;
            this.secretKey = secretKey;
            this.os = os;
            this.extended = extended;
        }
    }
}
