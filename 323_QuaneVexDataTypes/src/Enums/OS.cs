namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Combinations have their own values rather than flag bits, so they cannot be tested bitwise.
    /// </summary>
    public enum OS{
            // The other names callers use are aliases of the value they mean. Within each value the
            // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
            // Not flags: agents' OS.Windows | OS.Linux is 3 (OSX).
            NONE = 0,
            Windows = WINDOWS,
            WINDOWS = 1,
            win = WINDOWS,
            Linux = LINUX,
            LINUX = 2,
            OSX = 3,
            WINDOWS_LINUX = 4,
            WINDOWS_OSX = 5,
            WINDOWS_LINUX_OSX = 6,
            OSX_LINUX = 7
        }
}
