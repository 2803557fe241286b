namespace QuaneVex.DataTypes.PowerShell
{
    /// <summary>
    /// PSInitArgs of an Exchange shell; PowerShellManager passes UseRemote and ExchangeVersion to the
    /// deamon script as -useRemote and -exchangeVersion.
    /// </summary>
    public class ExchPSInitArgs : PSInitArgs
    {
        /// <summary>
        /// Exchange version as the agents detect it (2007, 2010, 2013, ...), -1 when unknown.
        /// </summary>
        public int ExchangeVersion { get; set; } = -1;
    }
}
