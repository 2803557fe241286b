using System;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    /// <summary>
    /// The scanner's licence. DaysLeft -1 means the reader could not tell; a licence nothing was read
    /// for keeps 0 days, so the expiry check reports it.
    /// </summary>
    public class LicenseInformationObject
    {
        public int DaysLeft { get; set; }
        public DateTime EndDate { get; set; } = DateTime.MinValue;
        public string Description { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public bool IsValid { get; set; }
    }
}
