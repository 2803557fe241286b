using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// NO is zero, so no proxy is the default.
    /// </summary>
    public enum ProxyType{
        // The other names callers use are aliases of the value they mean. Within each value the
        // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        none = NO, DISABLED = NO,
        NO = 0,
        HTTP = DEFAULT, SYSTEM = DEFAULT, IE = DEFAULT,
        DEFAULT = 1,
        IE5 = DEFAULT,
        manuel = CUSTOM,
        CUSTOM = 2,
        Custom = CUSTOM, CustomUrl_Port = CUSTOM, httpAuth = CUSTOM
    }
}
