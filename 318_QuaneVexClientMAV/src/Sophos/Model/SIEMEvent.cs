using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// One item of the SIEM alerts feed (/siem/v1/alerts). Category is the event type
    /// ("Event::Endpoint::..."), which agent 365 filters by substring.
    /// </summary>
    public class SIEMEvent
    {
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;

        /// <summary>"when" (time of the event), else "created_at"; local time.</summary>
        public DateTime RaisedAt { get; set; } = DateTime.MinValue;

        public void parseAPIData(JObject json)
        {
            Category = SophosJson.str(json, "type");
            Description = SophosJson.str(json, "description");
            Location = SophosJson.str(json, "location");
            Severity = SophosJson.str(json, "severity");
            RaisedAt = SophosJson.time(json, "when");
            if (RaisedAt == DateTime.MinValue) RaisedAt = SophosJson.time(json, "created_at");
        }
    }
}
