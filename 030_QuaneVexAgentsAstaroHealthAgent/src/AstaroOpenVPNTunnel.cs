namespace QuaneVex.Agents.AstaroHealthAgent
{
    /// <summary>
    /// One OpenVPN site-to-site tunnel from the UTM's status; Status 0 is down.
    /// </summary>
    public class AstaroOpenVPNTunnel
    {
        public string Name { get; set; } = string.Empty;
        public int Status { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }
}
