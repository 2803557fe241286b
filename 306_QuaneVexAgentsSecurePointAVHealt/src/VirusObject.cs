using System;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    /// <summary>One entry of the scanner's threat history (COM) or of guardx\status\detection (registry).</summary>
    public class VirusObject
    {
        public DateTime FoundTime { get; set; }
        public EntryStatus Status { get; set; } = EntryStatus.Unknown;
        public string VirusName { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Process { get; set; } = string.Empty;
    }
}
