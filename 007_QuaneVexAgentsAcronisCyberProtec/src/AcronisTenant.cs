/*
 * Holds a tenant's numeric ID, UUID string and name. TenantID starts at -1 and the strings start
 * empty until set.
 */
namespace QuaneVex.Agents.AcronisCyberProtectAgent
{
    public class AcronisTenant
    {
        private int tenantID = -1;
        private string tenantUUID = string.Empty;
        private string name = string.Empty;

		public AcronisTenant()
		{

		}

        public int TenantID { get => tenantID; set => tenantID = value; }
        public string TenantUUID { get => tenantUUID; set => tenantUUID = value; }
        public string Name { get => name; set => name = value; }
    }
}
