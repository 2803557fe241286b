/*
 * Keeps a per-agent history of error/ok states in a SQLite file and trims it back to that agent's
 * newest entries on every write. The shared Instance builds the file path and creates the folder,
 * file and table once. After that it lazily opens one connection that every later query reuses. A
 * call to log first reads the newest row through getCurrentState to decide whether the error flag
 * changed. It then inserts the new row and deletes that agent's rows stamped before the newest
 * one. Reads come back as AgentStateLog values, or null when no row exists or the read fails.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using log4net;
using LogDB = QuaneVex.Database.Log.LogDB;
using LogCat = QuaneVex.Database.Log.LogCat;
using LogType = QuaneVex.Database.Log.LogType;
using QuaneVex.Database.Log;

namespace QuaneVex.Database.AgentStateLog
{
    public class AgentStateLog
    {
        /// <summary>
        /// Holds one row read back from the table. DateTime.Parse throws on text it cannot read;
        /// getCurrentState catches that and returns null for the whole read.
        /// </summary>
        public AgentStateLog(string agentId, bool isError, bool isStateChange, string timestamp)
        {
            this.AgentId = agentId;
            this.IsError = isError;
            this.IsStateChange = isStateChange;
            this.Timestamp = DateTime.Parse(timestamp);
        }

        public string AgentId { get; private set; }
        public bool IsError { get; private set; }
        public bool IsStateChange { get; private set; }
        public DateTime Timestamp { get; private set; }
    }

    /// <summary>
    /// Reached only through Instance because the constructor is private. Both log and getConnection
    /// lock on this instance; C# locks are re-entrant, so getConnection can run inside log on the
    /// same thread.
    /// </summary>
    public class AgentStateLogDB
    {
        // LOG
        readonly ILog log4 = LogManager.GetLogger (typeof(AgentStateLogDB));

        // VARIABLES
        private SQLiteConnection sqlite_conn;
        private string databaseFilePath;
        private string file = "AgentStateLog.db";
        /// <summary>
        /// The folder comes from DatabaseSettings when the object is built, and the constructor
        /// joins the file name to it.
        /// </summary>
        private string databaseFolderPath = DatabaseSettings.Folder;

        /// <summary>
        /// The state column receives the IsError flag passed to log. State and statechange get
        /// bool.ToString text ("True"/"False"), which getCurrentState reads back with GetString and
        /// bool.Parse. SQLite fills stamp with CURRENT_TIMESTAMP as YYYY-MM-DD HH:MM:SS text in
        /// UTC.
        /// </summary>
        private readonly string CREATE_TABLE_SQL = @"CREATE TABLE IF NOT EXISTS 'agent_state_log_1000' ('agent_id' CHAR(32) NOT NULL, 'state' bit NOT NULL, 'statechange' bit NOT NULL, 'stamp' TIMESTAMP NOT NULL default CURRENT_TIMESTAMP);";
        /// <summary>
        /// That stamp text sorts in time order, so ORDER BY stamp DESC with LIMIT 1 picks the
        /// newest row for the agent.
        /// </summary>
        private readonly string GET_RECENT_SQL = @"SELECT agent_id, state, statechange, stamp FROM agent_state_log_1000 WHERE agent_id = @agentId ORDER BY stamp DESC LIMIT 1;";
        /// <summary>
        /// Only rows strictly older than the given stamp go; rows with an equal stamp, including
        /// the newest, stay.
        /// </summary>
        private readonly string DELETE_OLD_SQL = @"DELETE FROM agent_state_log_1000 WHERE agent_id = @agentId AND stamp < @stamp;";
        /// <summary>
        /// Stamp is left out so the column default supplies the time of the insert.
        /// </summary>
        private readonly string INSERT_SQL = "INSERT INTO agent_state_log_1000 ('agent_id', 'state', 'statechange') VALUES (@agentId, @state, @statechange);";

        // CONSTRUCTOR
        private AgentStateLogDB()
        {
            this.databaseFilePath = Path.Combine (databaseFolderPath, file);
            // The table exists before any caller can reach Instance.
            this.createDbFile();
        }

        // create DB and table if not exists
        private void createDbFile() {

            if(!Directory.Exists(this.databaseFolderPath))
                Directory.CreateDirectory (this.databaseFolderPath);

            // New is True only when no file exists at the path yet.
            string isNewDBFile = File.Exists(this.databaseFilePath) ? "False" : "True";

            SQLiteConnection conn = null;
            SQLiteCommand command = null;

            try {
                conn = new SQLiteConnection("Data Source=" +
                                            this.databaseFilePath + ";Version=3;New=" + isNewDBFile + ";Compress=True;");
                conn.Open ();
                command = conn.CreateCommand ();
                command.CommandText = CREATE_TABLE_SQL;
                command.ExecuteNonQuery();
            } catch (Exception ex) {
                // Failures are logged at Debug level and swallowed, so the constructor still
                // completes and Instance exists even without a table.
                log4.Debug ("createDBFile", ex);
            } finally {
                // Only the command is disposed here; closeConnection does not close the connection
                // passed to it.
                closeConnection(conn, command);
            }
        }

        // database connection
        private SQLiteConnection getConnection() {
            // The first call opens the connection and later calls get the same object. If opening
            // fails, the field is reset to null, so the caller gets null and the next call tries
            // again.
            lock (this) {
                if (this.sqlite_conn == null) {
                    try {
                        this.sqlite_conn = new SQLiteConnection("Data Source=" +
                                                                this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                        this.sqlite_conn.Open();
                    } catch(Exception ex) {
                        log4.Error("can not open db connection to sequence", ex);
                        this.closeConnection(sqlite_conn, null);
                        this.sqlite_conn = null;
                    }
                }
                return this.sqlite_conn;
            }
        }

        // close database connection
        private void closeConnection(SQLiteConnection conn, SQLiteCommand sqlite_cmd) {
            // Only the command is disposed; the connection argument is not touched, so the shared
            // connection stays open for later calls.
            if (sqlite_cmd != null) {
                sqlite_cmd.Dispose();
                sqlite_cmd = null;
            }
        }

        // log save
        private bool save(string agentId, bool isError) {
            SQLiteConnection conn = null;
            SQLiteCommand command = null;
            // The newest row must be read before the insert, because afterwards the newest row
            // would be the new one. Example: stored IsError false and now true gives statechange
            // True; no stored row also gives True.
            var currentState = this.getCurrentState (agentId);
            bool isStateChange = currentState == null || !(currentState.IsError == isError);
            try {
                // If getConnection returned null, CreateCommand throws, and the catch logs it and
                // returns false.
                conn = this.getConnection();
                command = conn.CreateCommand();
                command.CommandText = INSERT_SQL;
                command.Parameters.AddWithValue("@agentId", agentId ?? string.Empty);
                command.Parameters.AddWithValue("@state", isError.ToString());
                command.Parameters.AddWithValue("@statechange", isStateChange.ToString());
                command.ExecuteNonQuery();
                return true;
            } catch (Exception ex) {
                log4.Error(ex);
                return false;
            } finally {
                closeConnection(conn, command);
            }
        }

        /// <summary>
        /// Returns true without touching the table when the agent has no row or the read failed.
        /// </summary>
        private bool deleteOldStates(string agentId) {
            SQLiteConnection conn = null;
            SQLiteCommand command = null;
            var currentState = this.getCurrentState (agentId);
            if (currentState == null) {
                return true;
            }
            try {
                conn = this.getConnection();
                command = conn.CreateCommand();
                command.CommandText = DELETE_OLD_SQL;
                command.Parameters.AddWithValue("@agentId", agentId ?? string.Empty);
                // The stamp is formatted to the same text shape as CURRENT_TIMESTAMP so the string
                // comparison in DELETE_OLD_SQL matches. Rows stamped in the same second as the
                // newest one are therefore kept.
                command.Parameters.AddWithValue("@stamp", currentState.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
                command.ExecuteNonQuery();
                return true;
            } catch (Exception ex) {
                log4.Error(ex);
                return false;
            } finally {
                closeConnection(conn, command);
            }
        }

        /// <summary>
        /// Save and trim run under one lock, so two calls cannot interleave between reading the
        /// newest row and deleting older ones. Their results are ignored, so a failed insert still
        /// trims against the previous newest row.
        /// </summary>
        public void log(string agentId, bool isError) {
            lock (this) {
                this.save(agentId, isError);
                this.deleteOldStates(agentId);
            }
        }

        /// <summary>
        /// Returns null both when the agent has no row and when the query or parsing fails, so
        /// callers cannot tell those apart. A null agentId is queried as an empty string.
        /// </summary>
        public AgentStateLog getCurrentState(string agentId) {
            SQLiteConnection conn = null;
            SQLiteCommand command = null;
            try {
                conn = this.getConnection();
                command = conn.CreateCommand();
                command.CommandText = GET_RECENT_SQL;
                command.Parameters.AddWithValue("@agentId", agentId ?? string.Empty);
                SQLiteDataReader r = command.ExecuteReader();
                if (r.HasRows) {
                    r.Read();

                    return new AgentStateLog(r.GetString(0), bool.Parse(r.GetString(1)), bool.Parse(r.GetString(2)), r.GetString(3));
                }
                return null;
            } catch (Exception ex) {
                log4.Error(ex);
                return null;
            } finally {
                closeConnection(conn, command);
            }
        }


        // SINGLE
        public static AgentStateLogDB Instance = new AgentStateLogDB();
    }
}
