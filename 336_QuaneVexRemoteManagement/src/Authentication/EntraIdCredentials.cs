/*
 * Holds the client ID, tenant ID and client secret as plain settable strings.
 */
namespace QuaneVex.RemoteManagement.Authentication
{
    public class EntraIdCredentials
    {
        public string ClientId{ get; set; }
        public string TenantId { get; set; }
        public string ClientSecret { get; set; }
    }
}
