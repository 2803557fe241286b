using System;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    /// <summary>Engine and signature database versions with the database's date; MinValue while it is not known.</summary>
    public class LastUpdateAVObject
    {
        public string EngineVersion { get; set; } = string.Empty;
        public string DatabaseVersionAV { get; set; } = string.Empty;
        public DateTime LastUpdateAV { get; set; } = DateTime.MinValue;
    }
}
