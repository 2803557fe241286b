using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>One item of /common/v1/alerts.</summary>
    public class Alert
    {
        public string Id { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public DateTime RaisedAt { get; set; } = DateTime.MinValue;

        /// <summary>managedAgent.id: the endpoint id the alert belongs to (matched against Endpoint.Id).</summary>
        public string AgentID { get; set; } = string.Empty;

        public void parseAPIData(JObject json)
        {
            Id = SophosJson.str(json, "id");
            Category = SophosJson.str(json, "category");
            Description = SophosJson.str(json, "description");
            Product = SophosJson.str(json, "product");
            Severity = SophosJson.str(json, "severity");
            RaisedAt = SophosJson.time(json, "raisedAt");
            AgentID = SophosJson.str(json, "managedAgent.id");
        }
    }
}
