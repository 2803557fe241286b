namespace QuaneVex.DataTypes.PowerShell
{
    /// <summary>
    /// How a PowerShell for an agent is opened: on this host or remote, and with which account.
    /// The container uses it to find (or kill) the shell that belongs to an agent.
    /// </summary>
    public class PSInitArgs
    {
        public string Servername { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string AuthenticationMethod { get; set; }
        public int UseRemote { get; set; }
    }
}
