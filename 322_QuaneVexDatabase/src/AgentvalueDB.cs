/*
 * Stores string values in a local SQLite file with one table per agent type, where each row is
 * keyed by an instance guid and a key. The constructor creates the data folder, the file and the
 * table, so the other methods can assume the table exists. The Guid property scopes every save,
 * read and delete, and a null guid is written and matched as an empty string. Each call opens its
 * own connection and closes it in a finally block, so no connection outlives a method.
 */
using log4net;
using System;
using System.Data.SQLite;
using System.IO;

namespace QuaneVex.Database
{
    public class AgentvalueDB
    {
        /// <summary>
        /// Used directly as the table name in every statement, so all instances built with the same
        /// value share one table in Agentsvalue.db.
        /// </summary>
        private string agentType;
        private string databaseFilePath;
        /// <summary>
        /// Set only through the Guid property; until then it is null, which every query treats as
        /// the empty string.
        /// </summary>
        private string guid;
        private readonly ILog log4 = LogManager.GetLogger(typeof(AgentvalueDB));
        private string file = "Agentsvalue.db";
        private string databaseFolderPath = DatabaseSettings.Folder;

        public AgentvalueDB(string agentType)
        {
            this.agentType = agentType;
            this.databaseFilePath = Path.Combine(this.databaseFolderPath, this.file);
            // An error while creating the folder propagates out of the constructor, but SQLite
            // errors inside createDbFile are only logged at Debug level and swallowed.
            createDbFile();
        }

        private void createDbFile()
        {
            if (!Directory.Exists(this.databaseFolderPath))
            {
                Directory.CreateDirectory(this.databaseFolderPath);
            }
            // The New flag in the connection string is "True" only when the file does not exist
            // yet.
            string create = File.Exists(this.databaseFilePath) ? "False" : "True";
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=" + create + ";Compress=True;");
                sqlite_conn.Open();
                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                // IF NOT EXISTS lets this run on every construction without touching a table or
                // rows that are already there.
                sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS " + agentType + " (guid_Instanz varchar(100), key vachar(100), value varchar(100));";
                sqlite_cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                log4.Debug("createDBFile", ex);
            }
            finally
            {
                if (sqlite_conn != null)
                    sqlite_conn.Close();
            }
        }
        /// <summary>
        /// Upserts the value for the pair (Guid, key): a SELECT decides between INSERT and UPDATE,
        /// so rows written only through this method keep one row per pair. Example: saveInDB("a",
        /// "1") inserts a row, and a later saveInDB("a", "2") finds it and sets the value to "2".
        /// Returns false and logs at Error level on any exception, otherwise true.
        /// </summary>
        public bool saveInDB(string key, string value)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "SELECT value FROM " + agentType + " WHERE key = @key and guid_Instanz = @guid;";
                sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                if (!sqlite_datareader.Read())
                {
                    sqlite_datareader.Close();
                    sqlite_cmd = sqlite_conn.CreateCommand();
                    sqlite_cmd.CommandText = "INSERT INTO '" + agentType + "' ('guid_Instanz','key', 'value') VALUES (@guid, @key, @value);";
                    sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                    sqlite_cmd.ExecuteNonQuery();
                }
                else
                {
                    sqlite_datareader.Close();
                    sqlite_cmd = sqlite_conn.CreateCommand();
                    // Updates every row matching the pair, not just the first one the reader
                    // found.
                    sqlite_cmd.CommandText = "UPDATE '" + agentType + "' SET value = @value WHERE key = @key and guid_Instanz = @guid;";
                    sqlite_cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                    sqlite_cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                log4.Error(ex);
                return false;
            }
            finally
            {
                if (sqlite_conn != null)
                    sqlite_conn.Close();
            }
        }

        /// <summary>
        /// Returns the stored value for (Guid, key), or an empty string when no row matches or any
        /// exception occurs. The exception is not logged, so a failure, a missing key and a stored
        /// empty value all look the same to callers. If several rows match, the last one read wins.
        /// </summary>
        public string readDbColumn(string key)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                string keyC = string.Empty;
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "SELECT value FROM " + agentType + " WHERE key = @key and guid_Instanz = @guid;";
                sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    keyC = sqlite_datareader["value"].ToString();
                }
                if (keyC == string.Empty) { return string.Empty; }
                return keyC;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                if (sqlite_conn != null)
                    sqlite_conn.Close();
            }
        }

        /// <summary>
        /// Removes all rows for (Guid, key) and returns true even when nothing matched; it returns
        /// false, with an Error log, only if opening or the command throws.
        /// </summary>
        public bool deleteInDB(string key)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "DELETE FROM " + agentType + " WHERE key = @key and guid_Instanz = @guid;";
                sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                sqlite_cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                log4.Error(ex);
                return false;
            }
            finally
            {
                if (sqlite_conn != null)
                    sqlite_conn.Close();
            }
        }

        /// <summary>
        /// Read on every data call, so changing it switches which instance's rows later saves,
        /// reads and deletes see.
        /// </summary>
        public string Guid
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }

    }
}
