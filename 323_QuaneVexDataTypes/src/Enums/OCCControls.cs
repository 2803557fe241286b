namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Numbers are explicit and sequential; a new command needs the next free number so existing
    /// ones keep their meaning.
    /// </summary>
    public enum OCCControls{
            ADD_OR_UPDATE_AGENT = 0,
            DELETE_AGENT = 1,
            REFRESH_AGENT = 2,
            UPDATE_CONTAINER = 3,
            RESTART_CONTAINER = 4,
            REMOTE_DRIVE = 5,
            REMOTE_SERVICE = 6,
            REMOTE_PROCESS = 7,
            REMOTE_INFORMATION = 8,
            REMOTE_ACTION = 9,
            REMOTE_INSTALL = 10,
            SHUTDOWN_CONTAINER = 11,
            REFRESH_ONLINE_PROPERTIES = 12,
            REMOTE_INSTALL2 = 13,
            REMOTE_ACTIVE_DIRECTORY = 14
    }
}
