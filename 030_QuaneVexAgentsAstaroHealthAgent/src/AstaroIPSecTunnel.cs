namespace QuaneVex.Agents.AstaroHealthAgent
{
    /// <summary>
    /// One IPsec connection from the UTM's IPsec status: Name is its reference ID, WebAdminName
    /// the name shown in WebAdmin once resolved.
    /// </summary>
    public class AstaroIPSecTunnel
    {
        public string Name { get; set; } = string.Empty;
        public string WebAdminName { get; set; } = string.Empty;
        public bool AllEstablished { get; set; }
        public int Expected { get; set; }
        public int Established { get; set; }
    }
}
