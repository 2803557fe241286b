namespace QuaneVex.DataTypes.PowerShell{
    /// <summary>
    /// Values start at 1, so a default zero value matches no shell.
    /// </summary>
    public enum ShellType{
        Normal = 1,
        NormalRemote = 2,
        Exchange = 3,
        ExchangeRemote = 4,
        VmWare = 5,
        Sharepoint = 6,
        Office365 = 7
    }
}
