namespace QuaneVex.DataTypes.PowerShell
{
    /// <summary>
    /// PSInitArgs of an Exchange shell; PowerShellManager passes both to the deamon script as
    /// -useRemote and -exchangeVersion.
    /// </summary>
    public class ExchPSInitArgs : PSInitArgs
    {
        /// <summary>
        /// 1 for a remote Exchange session, 0 for the local one.
        /// </summary>
        public new int UseRemote { get; set; }

        /// <summary>
        /// Exchange version as the agents detect it (2007, 2010, 2013, ...), -1 when unknown.
        /// </summary>
        public int ExchangeVersion { get; set; } = -1;
    }
}
