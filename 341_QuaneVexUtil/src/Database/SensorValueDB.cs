/*
 * Keeps string values per key in the SQLite file Sensorvalue.db, in a table named after the agent
 * type. Rows are separated by the instance Guid, so several instances of one agent type can share
 * a table. The constructors create the folder, the file and the table. save replaces a key's
 * value, read returns it and delete removes it. Errors are logged and returned as false or an
 * empty string instead of being thrown.
 */
using System;
using QuaneVex.Logger;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace QuaneVex.Util.Database
{
    public class SensorValueDB
    {
        private const string DB_NAME = "Sensorvalue.db";
        private string agentType;
        /// <summary>
        /// Stays string.Empty when the single-argument constructor is used. The field is public,
        /// and save, read and delete each filter on its value at the time of the call.
        /// </summary>
        public string Guid = string.Empty;
        /// <summary>
        /// The path is resolved once per object through Paths, and every later connection uses it.
        /// </summary>
        private string databaseFilePath = Path.Combine(Paths.getQuaneVexDataPath(),DB_NAME);

        /// <summary>
        /// Both constructors create the file and the table at once, so an object is ready for save
        /// and read when it is returned.
        /// </summary>
        public SensorValueDB(string agentType,string guid)
        {
            this.agentType = agentType;
            this.Guid = guid;
            createDBFile();
        }

        public SensorValueDB(string agentType)
        {
            this.agentType = agentType;
            createDBFile();
        }

        private void createDBFile()
        {
            // This call sits outside the try block, so a null folder name throws straight out of
            // the constructor. CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(this.databaseFilePath) ?? throw new NullReferenceException("Database Path was Null!"));
            // The value is true when the file is absent. It is passed as New, so a new database
            // file is made only in that case.
            bool fileExists = !File.Exists(this.databaseFilePath);
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection($@"Data Source={this.databaseFilePath};New={fileExists};Compress=True"))
                {
                    connection.Open();

                    SQLiteCommand command = connection.CreateCommand();

                    // The agent type becomes the table name as given. The three text columns have
                    // no key or unique constraint.
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS " +
                        agentType +
                        " (guid_Instanz varchar(100), key vachar(100), value varchar(100));";

                    command.ExecuteNonQuery();
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error while opening sqlite connection or creating table for agent {this.agentType}: {ex}");
            }
        }

        public Boolean save(string key, string value)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection($"Data Source={this.databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    // The delete and the insert run in one transaction, so they commit together.
                    // An exception before Commit leaves neither of them committed.
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    SQLiteCommand command = connection.CreateCommand();
                    command.Transaction = transaction;
                    // The table has no unique key, so existing rows for this key and Guid are
                    // removed before the new row is added, keeping one row per key.
                    command.CommandText = $"DELETE FROM {agentType} WHERE key = @key and guid_Instanz = @guid; INSERT OR REPLACE INTO {agentType} (guid_Instanz, key, value) VALUES (@guid, @key, @value);";
                    command.Parameters.AddWithValue("@guid", this.Guid);
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@value", value);
                    command.ExecuteNonQuery();
                    transaction.Commit();
                    return true;
                }
            }catch(Exception ex)
            {
                SELogger.LogError($"Error while saving {key} and {value} for {agentType}: {ex}");
                return false;
            }
        }
        /// <summary>
        /// Returns the value of the last matching row. If no row matches, or an error occurs, it
        /// returns string.Empty, so a caller cannot tell a missing key from a failure.
        /// </summary>
        public string read(string key)
        {
            string retVal = string.Empty;
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection($"Data Source={databaseFilePath};Compress=True"))
                {
                    connection.Open();
                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = $"SELECT value FROM {this.agentType} WHERE key = @key and guid_Instanz = @guid;";
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@guid", this.Guid);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            retVal = reader["value"].ToString() ?? throw new NullReferenceException("Reader Value was Null!");
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SELogger.LogError($"Error while reading value from key {key} of {this.agentType}: {ex}");
            };
            return retVal;
        }
        /// <summary>
        /// Removes every row for this key and Guid. It returns true even when nothing matched.
        /// </summary>
        public Boolean delete(string key)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection($"Data Source={this.databaseFilePath};Compress=True"))
                {
                    connection.Open();

                    SQLiteCommand command = connection.CreateCommand();

                    command.CommandText = $"DELETE FROM {this.agentType} WHERE key = @key and guid_Instanz = @guid;";
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@guid", this.Guid);

                    command.ExecuteNonQuery();

                    return true;
                }
            }catch (Exception ex)
            {
                SELogger.LogError($"Error while deleting {key} from {this.agentType}: {ex}");
                return false;
            }
        }
    }
}
