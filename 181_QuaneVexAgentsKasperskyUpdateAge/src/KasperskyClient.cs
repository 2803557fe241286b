using System;

namespace QuaneVex.Agents.KasperskyUpdateAgent
{
    /// <summary>
    /// One managed host read from the Kaspersky Security Center database. Two clients are equal
    /// when all their fields are, so the same row read twice is added once.
    /// </summary>
    class KasperskyClient
    {
        public string Name { get; set; }
        public DateTime LastVisible { get; set; } = DateTime.MinValue;
        public DateTime LastSuccessfullUpdate { get; set; } = DateTime.MinValue;
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;
        public DateTime InstallTime { get; set; } = DateTime.MinValue;
        public int VirusCount { get; set; }

        public override bool Equals(object obj)
        {
            KasperskyClient other = obj as KasperskyClient;
            return other != null && Name == other.Name && LastVisible == other.LastVisible &&
                   LastSuccessfullUpdate == other.LastSuccessfullUpdate && ExpirationDate == other.ExpirationDate &&
                   InstallTime == other.InstallTime && VirusCount == other.VirusCount;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode() ^ LastSuccessfullUpdate.GetHashCode() ^ InstallTime.GetHashCode();
        }
    }
}
