namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Only one module is defined, and it is zero, so it is also the default value.
    /// </summary>
    public enum Modules{
        PATCHMANAGEMENT = 0
    }
}
