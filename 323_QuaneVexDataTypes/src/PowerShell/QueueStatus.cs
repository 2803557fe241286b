namespace QuaneVex.DataTypes.PowerShell{
    public enum QueueStatus {
        // The other names callers use are aliases of the value they mean. Within each value the
        // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        // NOSTATE (-1) is declared last: the runtime orders enum values as unsigned numbers.
        Success = SUCCESS, OK = SUCCESS, ok = SUCCESS,
        SUCCESS = 0,
        Timeout = TIMEOUT, timeout = TIMEOUT, TIMEDOUT = TIMEOUT, TIMEOUTERROR = TIMEOUT,
        TIMEOUT = 1,
        TimeoutError = TIMEOUT, LoadTimeout = TIMEOUT, CanceledByTimeout = TIMEOUT,
        TimeoutOccured = TIMEOUT, Timedout = TIMEOUT, Overrun = TIMEOUT,
        ERROR = FAILED, Error = FAILED, Failure = FAILED, RuntimeError = FAILED,
        PERSISTENT_EXEC_FAIL = FAILED, PERMANENT_FAILURE = FAILED, TEMPORARY_EXEC_FAIL = FAILED,
        canceled = FAILED, Canceled = FAILED, CANCELED = FAILED, Cancelled = FAILED,
        Cancled = FAILED, rejected = FAILED, Rejected = FAILED, Lost = FAILED, Terminated = FAILED,
        STOPPED = FAILED, ForceQuit = FAILED, QUEUE_FULL = FAILED, DOWN = FAILED,
        FAILED = 2,
        NOT_FOUND = FAILED, Disabled = FAILED, NoInstanceAvailable = FAILED,
        AGENT_IS_ALREADY_REGISTERED = FAILED, Removed = FAILED, DISPOSED = FAILED,
        UserNotInGroupForEnv = FAILED,
        Running = RUNNING, Executing = RUNNING, InProgress = RUNNING, Queued = RUNNING,
        QUEUED = RUNNING, queued = RUNNING, Enqueued = RUNNING, ENQUEUED = RUNNING,
        ADDED_TO_QUEUE = RUNNING, InQueue = RUNNING,
        RUNNING = 3,
        IN_QUEUE = RUNNING,
        Entered = RUNNING, Waiting = RUNNING, waiting = RUNNING, WAITING = RUNNING,
        recall = RUNNING,
        Finished = COMPLETED, FINISHED = COMPLETED,
        COMPLETED = 4,
        finished = COMPLETED,
        Done = COMPLETED, DONE = COMPLETED, Completed = COMPLETED, Processed = COMPLETED,
        FULLFILLED = COMPLETED, DataAvailable = COMPLETED, Result = COMPLETED,
        /// <summary>
        /// NOSTATE is -1, so the default zero value reads as SUCCESS, not as no state.
        /// </summary>
        NOSTATE = -1,
    }
}
