
/*
 * Groups the strings that describe one endpoint: proxy location, resource, agent and tenant IDs
 * and server URL. Each is empty until assigned.
 */
namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class EndpointResourceData
    {
        private string proxyLocation = string.Empty;
        private string resourceID = string.Empty;
        private string agentID = string.Empty;
        private string tenantID = string.Empty;
        private string serverURL = string.Empty;

        public EndpointResourceData()
		{

		}

        public string ProxyLocation { get => proxyLocation; set => proxyLocation = value; }
        public string ResourceID { get => resourceID; set => resourceID = value; }
        public string AgentID { get => agentID; set => agentID = value; }
        /// <summary>
        /// This TenantID is a string, while AcronisTenant.TenantID is an int, so moving a value
        /// between them needs a conversion.
        /// </summary>
        public string TenantID { get => tenantID; set => tenantID = value; }
        public string ServerURL { get => serverURL; set => serverURL = value; }
    }
}
