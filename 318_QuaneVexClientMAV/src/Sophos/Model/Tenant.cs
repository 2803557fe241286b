using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// A Sophos Central tenant: an item of /partner/v1/tenants, or (for a tenant-level credential)
    /// the caller itself, built by ManagedSophos.getTenants from whoami.
    /// </summary>
    public class Tenant
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>The tenant's regional API host, e.g. https://api-eu01.central.sophos.com.</summary>
        public string ApiURL { get; set; } = string.Empty;

        /// <summary>Reads id, name (showAs when name is empty) and apiHost.</summary>
        public void parseAPIData(JObject json)
        {
            Id = SophosJson.str(json, "id");
            Name = SophosJson.str(json, "name");
            if (string.IsNullOrEmpty(Name)) Name = SophosJson.str(json, "showAs");
            ApiURL = SophosJson.str(json, "apiHost");
        }
    }
}
