using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// A licence from /licenses/v1/licenses. ManagedSophos.getLicences hands over the whole reply,
    /// so the entry reads the first item of "licenses" when there is one, else the object itself.
    /// EndDate is the date text, "unlimited" for a perpetual licence, or "N/A" without either.
    /// </summary>
    public class SophosLicenceEntry
    {
        public string Name { get; set; } = string.Empty;
        public string LicType { get; set; } = string.Empty;
        public string EndDate { get; set; } = "N/A";

        /// <summary>For "unlimited" entries agent 365 takes validity from here: true for a perpetual licence.</summary>
        public bool EndDateValid { get; set; }
        public int Quantity { get; set; }
        public int Usage { get; set; }

        /// <summary>More in use than licensed (only when a quantity is given).</summary>
        public bool OverLicencing { get; set; }

        public void parseAPIData(JObject json)
        {
            JToken lic = json;
            if (json["licenses"] is JArray list && list.Count > 0) lic = list[0];

            Name = SophosJson.str(lic, "product.name");
            if (string.IsNullOrEmpty(Name)) Name = SophosJson.str(lic, "licenseIdentifier");
            LicType = SophosJson.str(lic, "type");
            Quantity = SophosJson.integer(lic, "quantity");
            Usage = SophosJson.integer(lic, "usage.current.count");

            bool perpetual = SophosJson.boolean(lic, "perpetual");
            string end = SophosJson.str(lic, "endDate");
            if (perpetual)
            {
                EndDate = "unlimited";
                EndDateValid = true;
            }
            else if (!string.IsNullOrEmpty(end))
            {
                EndDate = end;
                EndDateValid = true;
            }
            else
            {
                EndDate = "N/A";
                EndDateValid = false;
            }
            OverLicencing = Quantity > 0 && Usage > Quantity;
        }
    }
}
