using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// Severity bands of Sophos detections (0–10), the same bands agent 365's
    /// translateSeverityCVVToString shows: 1–3 low, 4–6 medium, 7–8 high, 9 and up critical.
    /// </summary>
    internal static class DetectionSeverity
    {
        internal static string band(double severity)
        {
            int s = (int)severity;
            if (s >= 9) return "critical";
            if (s >= 7) return "high";
            if (s >= 4) return "medium";
            if (s >= 1) return "low";
            return "none";
        }
    }

    /// <summary>One row of /detections/v1/queries/detections/{id}/results.</summary>
    public class Detection
    {
        public string Id { get; set; } = string.Empty;
        public double Severity { get; set; }

        /// <summary>Host name of the device (device.entity), else its id.</summary>
        public string Endpoint { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;

        /// <summary>sensorGeneratedAt, else time; local time.</summary>
        public DateTime DetectionTime { get; set; } = DateTime.MinValue;

        public void parseAPIData(JObject json)
        {
            Id = SophosJson.str(json, "id");
            Severity = SophosJson.number(json, "severity");
            Endpoint = SophosJson.str(json, "device.entity");
            if (string.IsNullOrEmpty(Endpoint)) Endpoint = SophosJson.str(json, "device.id");
            ProcessName = SophosJson.str(json, "raw.process.name", SophosJson.str(json, "process.name", SophosJson.str(json, "detectionRule")));
            DetectionTime = SophosJson.time(json, "sensorGeneratedAt");
            if (DetectionTime == DateTime.MinValue) DetectionTime = SophosJson.time(json, "time");
        }
    }

    /// <summary>
    /// Detections per severity band from /detections/v1/queries/detections/counts. The counts
    /// are read from "items" ([{severity, count}]) or from an object keyed by severity
    /// ("countsBySeverity"/"bySeverity"/"severity"), keys being the 0–10 score or the band name.
    /// </summary>
    public class DetectionCount
    {
        public int Medium { get; set; }
        public int High { get; set; }
        public int Critical { get; set; }

        public void parseAPIData(JObject json)
        {
            Medium = High = Critical = 0;
            if (json["items"] is JArray items)
            {
                foreach (var item in items)
                {
                    add(SophosJson.str(item, "severity"), SophosJson.integer(item, "count"));
                }
                return;
            }
            foreach (var key in new[] { "countsBySeverity", "bySeverity", "severity" })
            {
                if (json[key] is JObject byKey)
                {
                    foreach (var p in byKey.Properties())
                    {
                        int.TryParse(p.Value.ToString(), out int c);
                        add(p.Name, c);
                    }
                    return;
                }
            }
        }

        private void add(string severity, int count)
        {
            string band = double.TryParse(severity, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double score)
                ? DetectionSeverity.band(score)
                : (severity ?? string.Empty).ToLowerInvariant();
            switch (band)
            {
                case "medium": Medium += count; break;
                case "high": High += count; break;
                case "critical": Critical += count; break;
            }
        }
    }
}
