using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// NO is zero, so no proxy is the default.
    /// </summary>
    public enum ProxyType{
        NO = 0,
        DEFAULT = 1,
        CUSTOM = 2
    }
}
