namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Combinations have their own values rather than flag bits, so they cannot be tested bitwise.
    /// </summary>
    public enum OS{
            NONE = 0,
            WINDOWS = 1,
            LINUX = 2,
            OSX = 3,
            WINDOWS_LINUX = 4,
            WINDOWS_OSX = 5,
            WINDOWS_LINUX_OSX = 6,
            OSX_LINUX = 7
        }
}
