/*
 * Works like AgentvalueDB, storing key/value strings per instance guid, but uses one fixed table
 * in its own file and takes the guid as an argument on each call. The constructor creates the
 * folder, the file and the table. Every later call opens a fresh connection, runs its statements
 * and closes it in a finally block. A null key, value or guid is written and matched as an empty
 * string. Failures do not throw to the caller: saves and deletes return false and log, and reads
 * return an empty string.
 */
using log4net;
using System;
using System.Data.SQLite;
using System.IO;

namespace QuaneVex.Database
{
    public class LastProcessDB
    {
        private string databaseFilePath;
        private readonly ILog log4 = LogManager.GetLogger(typeof(LastProcessDB));
        private string file = "ProcessID.db";
        private string databaseFolderPath = DatabaseSettings.Folder;

        public LastProcessDB()
        {
            this.databaseFilePath = Path.Combine(this.databaseFolderPath, this.file);
            // Any exception from creating the folder or the table is swallowed here, so a failure
            // shows up only later, when the data methods hit their own catch blocks.
            try
            {
                createDbFile();
            }
            catch (Exception)
            {
            }
        }

        private void createDbFile()
        {
            if (!Directory.Exists(this.databaseFolderPath))
            {
                Directory.CreateDirectory(this.databaseFolderPath);
            }
            // The New flag in the connection string is "True" only when the file is not there yet.
            string create = File.Exists(this.databaseFilePath) ? "False" : "True";
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=" + create + ";Compress=True;");
                sqlite_conn.Open();
                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                // IF NOT EXISTS makes this step repeatable on every construction without touching
                // stored rows.
                sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS LastProcInfo (guid_Instanz varchar(100), key vachar(100), value varchar(100));";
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
        /// Upserts the value for the pair (guid, key): a SELECT decides between INSERT and UPDATE,
        /// so rows written only here stay one per pair. Example: saveInDB("pid", "42", g) inserts a
        /// row, and saveInDB("pid", "43", g) then updates that row to "43". Returns false and logs
        /// at Error level on any exception.
        /// </summary>
        public bool saveInDB(string key, string value, string guid)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "SELECT value FROM LastProcInfo WHERE key = @key and guid_Instanz = @guid;";
                sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                if (!sqlite_datareader.Read())
                {
                    sqlite_datareader.Close();
                    sqlite_cmd = sqlite_conn.CreateCommand();
                    sqlite_cmd.CommandText = "INSERT INTO 'LastProcInfo' ('guid_Instanz','key', 'value') VALUES (@guid, @key, @value);";
                    sqlite_cmd.Parameters.AddWithValue("@guid", guid ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                    sqlite_cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                    sqlite_cmd.ExecuteNonQuery();
                }
                else
                {
                    sqlite_datareader.Close();
                    sqlite_cmd = sqlite_conn.CreateCommand();
                    // Updates every row matching the pair, in case more than one exists.
                    sqlite_cmd.CommandText = "UPDATE 'LastProcInfo' SET value = @value WHERE key = @key and guid_Instanz = @guid;";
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
        /// Returns the value stored for (guid, key), or an empty string when no row matches or any
        /// exception occurs. Errors are not logged, so callers cannot tell a failure from a missing
        /// key or a stored empty value. If several rows match, the last one read is returned.
        /// </summary>
        public string readDbColumn(string key, string guid)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                string keyC = string.Empty;
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "SELECT value FROM LastProcInfo WHERE key = @key and guid_Instanz = @guid;";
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
        /// Deletes all rows for (guid, key) and returns true even when none matched; it returns
        /// false with an Error log only when opening or the command throws.
        /// </summary>
        public bool deleteInDB(string key, string guid)
        {
            SQLiteConnection sqlite_conn = null;
            try
            {
                sqlite_conn = new SQLiteConnection("Data Source=" + this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                sqlite_conn.Open();

                SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
                sqlite_cmd.CommandText = "DELETE FROM LastProcInfo WHERE key = @key and guid_Instanz = @guid;";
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
    }
}
