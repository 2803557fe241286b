namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    /// <summary>
    /// Enum with one or zero values representing if the volume is locked mode
    /// </summary>
    public enum LockStatus
    {
        /// <summary>
        /// Numeric values are fixed at 0 and 1; 0 means the volume is not locked.
        /// </summary>
        UNLOCKED = 0,
        LOCKED = 1
    }
}
