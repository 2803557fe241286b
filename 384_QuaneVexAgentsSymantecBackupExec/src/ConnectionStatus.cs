namespace QuaneVex.Agents.SymantecBackupExecAgent
{
	/// <summary>
	/// Values start at 1, so a default(ConnectionStatus) of 0 matches none of the named values.
	/// </summary>
	public enum ConnectionStatus
    {
        /// <summary>
        ///     regulare mode
        /// </summary>
        OK = 1,

        /// <summary>
        ///     wrong credentials
        /// </summary>
        USER_PASS_ERR = 2,

        /// <summary>
        ///     cannot connect via named pipe
        /// </summary>
        PIPE_ERROR = 3,

        /// <summary>
        ///     unknow ret value/error occured
        /// </summary>
        UNKNOWN = 4
    }
}
