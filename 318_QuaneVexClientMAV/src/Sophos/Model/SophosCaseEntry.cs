using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>One item of /cases/v1/cases.</summary>
    public class SophosCaseEntry
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;

        /// <summary>"new", "actionRequired", "triage", "investigating", "resolved" ...</summary>
        public string Status { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; } = DateTime.MinValue;
        public int DetectionCount { get; set; }

        public void parseAPIData(JObject json)
        {
            Id = SophosJson.str(json, "id");
            Name = SophosJson.str(json, "name");
            Type = SophosJson.str(json, "type");
            Severity = SophosJson.str(json, "severity");
            Status = SophosJson.str(json, "status");
            UpdatedAt = SophosJson.time(json, "updatedAt");
            DetectionCount = SophosJson.integer(json, "detectionCount");
        }
    }
}
