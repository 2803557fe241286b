using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// NO is zero, so no proxy is the default.
    /// </summary>
    public enum ProxyType{
        // Numbers unchanged; the other names callers use are aliases of the value they mean. Within each
        // value the canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        DISABLED = NO, none = NO, NO = 0,
        SYSTEM = DEFAULT, IE5 = DEFAULT, DEFAULT = 1,
        Custom = CUSTOM, HTTP = CUSTOM, CUSTOM = 2, CustomUrl_Port = CUSTOM, manuel = CUSTOM,
        httpAuth = CUSTOM,
    }
}
