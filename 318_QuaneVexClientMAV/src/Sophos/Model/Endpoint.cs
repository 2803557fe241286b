using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// One item of /endpoint/v1/endpoints. Health values are Sophos' words ("good", "suspicious",
    /// "bad", "unknown"), which agent 365 compares as they are.
    /// </summary>
    public class Endpoint
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>type "server" (anything else, e.g. "computer", is a client).</summary>
        public bool IsServer { get; set; }

        public string OverallHealth { get; set; } = string.Empty;
        public string ThreatState { get; set; } = string.Empty;
        public string OverallServiceHealth { get; set; } = string.Empty;
        public List<SophosService> Services { get; set; } = new List<SophosService>();

        /// <summary>Missing counts as disabled, so an endpoint without the field is reported.</summary>
        public bool TamperProtectionEnabled { get; set; }

        /// <summary>lastSeenAt in local time; MinValue when never seen.</summary>
        public DateTime LastSeenAt { get; set; } = DateTime.MinValue;

        public void parseAPIData(JObject json)
        {
            Id = SophosJson.str(json, "id");
            Name = SophosJson.str(json, "hostname");
            IsServer = SophosJson.str(json, "type") == "server";
            OverallHealth = SophosJson.str(json, "health.overall");
            ThreatState = SophosJson.str(json, "health.threats.status");
            OverallServiceHealth = SophosJson.str(json, "health.services.status");
            TamperProtectionEnabled = SophosJson.boolean(json, "tamperProtectionEnabled");
            LastSeenAt = SophosJson.time(json, "lastSeenAt");

            Services = new List<SophosService>();
            if (SophosJson.path(json, "health.services.serviceDetails") is JArray details)
            {
                foreach (var d in details)
                {
                    Services.Add(new SophosService { Name = SophosJson.str(d, "name"), Status = SophosJson.str(d, "status") });
                }
            }
        }
    }

    /// <summary>A service of an endpoint (health.services.serviceDetails): status "running", "stopped", "missing" ...</summary>
    public class SophosService
    {
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
