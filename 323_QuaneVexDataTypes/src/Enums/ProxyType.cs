using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// NO is zero, so no proxy is the default.
    /// </summary>
    public enum ProxyType{
        NO = 0,
        DEFAULT = 1,
        CUSTOM = 2,
        // Other names the code uses for the same three choices.
        none = NO, DISABLED = NO,
        HTTP = DEFAULT, SYSTEM = DEFAULT, IE = DEFAULT,
        manuel = CUSTOM, Custom = CUSTOM, CustomUrl_Port = CUSTOM, httpAuth = CUSTOM
    }
}
