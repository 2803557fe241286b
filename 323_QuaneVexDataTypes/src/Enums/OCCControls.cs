/*
 * Numbers the control commands for containers and agents. Values 0 to 14 have descriptive names,
 * the names below them reuse those values, and 15 to 18 have one name each.
 */
namespace QuaneVex.DataTypes.Enums{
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
            REMOTE_ACTIVE_DIRECTORY = 14,
            // The names the containers and the push channel use.
            AGENT_CREATE = ADD_OR_UPDATE_AGENT,
            SERVERINSTANCE_REMOVED = DELETE_AGENT,
            SERVERINSTANCE_REFRESHED = REFRESH_AGENT,
            SE_CONTAINER_RESTART = RESTART_CONTAINER,
            SERVERINSTANCE_GETDRIVES = REMOTE_DRIVE,
            SERVERINSTANCE_GETSERVICES = REMOTE_SERVICE,
            SERVERINSTANCE_GETPROCESSES = REMOTE_PROCESS,
            SERVERINSTANCE_GETINFORMATION = REMOTE_INFORMATION,
            SE_ACTION = REMOTE_ACTION,
            SE_CONTAINER_SHUTDOWN = SHUTDOWN_CONTAINER,
            refreshOnlineProperties = REFRESH_ONLINE_PROPERTIES,
            /// <summary>
            /// Both this and refreshOnlineProperties equal 12, so parsing either name gives the
            /// same value.
            /// </summary>
            REFRESH_CONTAINER_SETTINGS = REFRESH_ONLINE_PROPERTIES,
            remoteInstall2 = REMOTE_INSTALL2,
            discoverActiveDirectoryHosts = REMOTE_ACTIVE_DIRECTORY,
            /// <summary>
            /// New commands continue after the highest value, 14; reusing a lower number would make
            /// a new name an alias of an existing command.
            /// </summary>
            REFRESH_CONTAINER_TASKS = 15,
            SERVERINSTANCE_EXECUTE = 16,
            SERVERINSTANCE_WAKEONLAN = 17,
            SE_TOOLKIT = 18
    }
}
