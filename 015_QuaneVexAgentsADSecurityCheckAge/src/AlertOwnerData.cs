namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    /// <summary>
    /// Fields default to empty strings so that the IsNullOrEmpty checks treat absent XML elements
    /// as missing.
    /// </summary>
    public class AlertOwnerData
    {
        public string hostname = string.Empty;
        public string username = string.Empty;
        public string ipAddress = string.Empty;

        public string shareName = string.Empty;
        public string shareLocalPath = string.Empty;
        public string relativeTargetName = string.Empty;

        // Kerberos event data, TicketEncryptionType 0x17 means the old RC4-HMAC crackable Kerberoasting suite
        public string ticketEncryptionType = string.Empty;

        // Kerberos authentication service status, 0x0 success otherwise the Kerberos error code (0x18 = wrong password)
        public string status = string.Empty;
    }
}
