namespace QuaneVex.DataTypes.PowerShell{
    public enum QueueStatus {
        /// <summary>
        /// NOSTATE is -1, so the default zero value reads as SUCCESS, not as no state.
        /// </summary>
        NOSTATE = -1,
        SUCCESS = 0,
        TIMEOUT = 1,
        FAILED = 2,
        RUNNING = 3,
        COMPLETED = 4
    }
}
