namespace QuaneVex.DataTypes.Enums
{
    /// <summary>
    /// This enum specifies REST Authentication modes.
    /// </summary>
    public enum RestAuthMode
    {
        /// <summary>
        /// Implicit value 0, so this is the default when unset.
        /// </summary>
        OFF,

        AUDIT,

        CRITICAL,

        ENFORCE,
        off = OFF,
        critical = CRITICAL,
        enforce = ENFORCE,
        Local = AUDIT
    }
}
