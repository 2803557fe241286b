/*
 * Plain data holder for one detection as shown in the health report.
 */
using System;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    public class Detection
    {
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime UpdatedTimestamp { get; set; } = DateTime.MinValue;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Severity starts at -1 and MaxSeverityName at "Unknown" until they are filled; the report
        /// prints the name and stores the number as severityID.
        /// </summary>
        public int Severity { get; set; } = -1;
        public string MaxSeverityName { get; set; } = "Unknown";
        public string FileName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public bool IsAIdetection { get; set; } = false;
        public string Type { get; set; } = string.Empty;
    }
}
