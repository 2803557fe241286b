namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// parser commands
    /// </summary>
    public enum TerminalCommands
    {
        /// <summary>
        /// tell the server, the client is executing a command
        /// </summary>
        BUSY = 0,

        /// <summary>
        /// tell the server, the client will wait for input
        /// </summary>
        READY = 1,

        /// <summary>
        /// tell the server, the client has started the shell
        /// </summary>
        START = 2,

        /// <summary>
        /// tell the server, the client will close the shell - always have a payload with a reason
        /// 
        /// payload will look like:
        /// {
        ///     "reason": "..."
        /// }
        /// 
        /// reason can also be null or an empty string
        /// </summary>
        END = 3,

        /// <summary>
        /// tell the server, the client will send the username now
        /// </summary>
        USERNAME = 4,

        /// <summary>
        /// tell the server, that authentication was successful
        /// </summary>
        ACCESS_GRANTED = 5,

        /// <summary>
        /// tell the server, that authentication was not successful. Use this when trying to login the third time.
        /// </summary>
        ACCESS_DENIED = 6,

        /// <summary>
        /// tell the server, that the access was denied and all requests were used (the max_request settings is configured in the se server)
        /// </summary>
        ACCESS_DENIED_MAX_REQUESTS = 7,

        /// <summary>
        /// send a heartbeat to the server so the connection stays alive
        /// </summary>
        HEARTBEAT = 8,

        /// <summary>
        /// tell the server, that file has been uploaded successfully
        /// </summary>
        FILE_UPLOAD_COMPLETE = 9,

        /// <summary>
        /// tell the server, that file upload failed. Sending a payload with an reason field would be good.
        /// 
        /// payload looks like:
        /// {
        ///     "reason": "..."
        /// }
        /// </summary>
        FILE_UPLOAD_FAIL = 10,

        /// <summary>
        /// send the content of a file to the server.
        /// 
        /// the payload will contain {"name": ..., "path": ..., "content": ...} where content is BASE64 encoded
        /// </summary>
        FILE_EDIT = 11,

        /// <summary>
        /// tell the server, that something went wrong when we tried to open a file. The reason should be specified in the
        /// reason field in the payload
        /// </summary>
        FILE_EDIT_FAIL = 12,

        /// <summary>
        /// tell the server, that the command the server send us, could not be executed
        /// </summary>
        COMMAND_ERROR = 13,

        /// <summary>
        /// send the file to the server so the server can send the file to the client
        /// </summary>
        FILE_DOWNLOAD = 14,

        /// <summary>
        /// tell the server, that an error occured while we tried to read the file
        /// </summary>
        FILE_DOWNLOAD_FAIL = 15,

        /// <summary>
        /// send an error to the server, so the user can see the error message - can be used as replacement for the powershell error stream
        /// </summary>
        ERROR_RECORD = 16
    }
}
