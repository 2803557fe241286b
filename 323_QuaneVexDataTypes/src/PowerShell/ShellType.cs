namespace QuaneVex.DataTypes.PowerShell{
    /// <summary>
    /// Values start at 1, so a default zero value matches no shell.
    /// </summary>
    public enum ShellType{
        // The other names callers use are aliases of the value they mean. Within each value the
        // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        local = Normal, LOCAL = Normal, Local = Normal, Powershell = Normal, PowerShell = Normal,
        RegularPS = Normal, PowerShell4 = Normal, PowerShell32 = Normal,
        Normal = 1,
        PowerShell64 = Normal, CORE_5_1 = Normal, Default = Normal,
        NATIVE_UNCERTIFIED_POWERSHELL = Normal, USER = Normal, ExtendedEnv = Normal,
        Remote = NormalRemote, REMOTE = NormalRemote,
        NormalRemote = 2,
        remoteLocal = NormalRemote,
        RemotePS_V2 = NormalRemote,
        EXCHANGE = Exchange,
        Exchange = 3,
        ExchangeInProc = Exchange, Ex2010Local = Exchange,
        EXCHANGE_LOCAL_SHELL = Exchange,
        RemoteExchange = ExchangeRemote,
        ExchangeRemote = 4,
        Ex2013_2016Remote = ExchangeRemote,
        EXCHANGE_REMOTE_SHELL = ExchangeRemote,
        PowerCLI = VmWare, VMWare = VmWare,
        VmWare = 5,
        VmWarePERFHealth = VmWare,
        PowerCLIShell = VmWare,
        Sharepoint = 6,
        Office365 = 7
    }
}
