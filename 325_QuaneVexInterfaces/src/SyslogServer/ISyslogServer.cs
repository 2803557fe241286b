namespace QuaneVex.Interfaces.SyslogServer
{
    /// <summary>
    /// UDP syslog receiver that stores messages in a database of limited size.
    /// </summary>
    public interface ISyslogServer
    {
        /// <summary>
        /// Setter for the port that should be used for the server. If the port difers from 514 it has to be
        /// set manually.
        /// </summary>
        /// <remarks>
        /// Can only be set before startProcess is called.
        /// </remarks>
        int Port { set; }

        /// <summary>
        /// Setter for the size of the database. (e.g. 1 * GB)
        /// </summary>
        /// <remarks>
        /// Can only be set before startProcess is called.
        /// </remarks>
        long DbSize { set; }

        /// <summary>
        /// Setter for the path of the database where the logs should be stored.
        /// </summary>
        /// <remarks>
        /// Can only be set before startProcess is called.
        /// </remarks>
        string DbPath { set; }

        /// <summary>
        /// State of the process.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Starts the server; Port, DbSize and DbPath must be set before this call.
        /// </summary>
        void startProcess();
    }
}
