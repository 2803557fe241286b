/*
 * Appends category, type, source and message records to a log table in its own SQLite file. The
 * shared Instance creates the folder, file and table once. Every log call then opens a fresh
 * connection, inserts one row with the enum names as text, and closes it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using log4net;

namespace QuaneVex.Database.Log
{
    public enum LogCat
    {
        SERVICE,
        PUSH,
        HTTP,
        // used by the OCC connector service (212); stored by name, so a value of its own
        Unknown
    }

    public enum LogType
    {
        START,
        STOP,
        RESTART,
        SHUTDOWN,
        DISCONNECT,
        CONNECT,
        ERROR,
        INFO,
        // Stored by name, so these have values of their own.
        EXCEPTION,
        END,
        // the OCC connector service's (212) names, each a value of its own
        Message,
        Warning,
        Error,
        Exception
    }

    /// <summary>
    /// Reached through Instance. It keeps no open connection and does no locking, so each call
    /// opens, writes and closes on its own.
    /// </summary>
    public class LogDB
    {
        
        // LOG
        readonly ILog log4 = LogManager.GetLogger (typeof(LogDB));

        // VARIABLES
        private string databaseFilePath;
        private string file = "Log.db";
        private string databaseFolderPath = DatabaseSettings.Folder;

        // CONSTRUCTOR
        private LogDB()
        {
            this.databaseFilePath = Path.Combine (databaseFolderPath, file);
            this.createDbFile();
        }

        // create DB and table if not exists
        private void createDbFile() {

            if(!Directory.Exists(this.databaseFolderPath))
                Directory.CreateDirectory (this.databaseFolderPath);
            
            // New is True only when no file exists at the path yet.
            string isNewDBFile = File.Exists(this.databaseFilePath) ? "False" : "True";

            SQLiteConnection conn = null;

            try {
                conn = new SQLiteConnection("Data Source=" + 
                            this.databaseFilePath + ";Version=3;New=" + isNewDBFile + ";Compress=True;");
                conn.Open ();
                SQLiteCommand command = conn.CreateCommand ();
                command.CommandText = @"CREATE TABLE IF NOT EXISTS 'log' ('cat' VARCHAR(100), 'type' VARCHAR(100), 'source' VARCHAR(100), 'message' TEXT, 'stamp' TIMESTAMP NOT NULL default CURRENT_TIMESTAMP);";
                command.ExecuteNonQuery();
            } catch (Exception ex) {
                // Errors are logged at Debug and swallowed, so creating Instance still succeeds.
                log4.Debug ("createDBFile", ex);
            } finally {
                if (conn != null) {
                    conn.Close ();
                }
            }
        }

        // log save
        private bool save(string cat, string type, string source, string message) {
            SQLiteConnection conn = null;
            try {
                conn = new SQLiteConnection("Data Source=" + 
                    this.databaseFilePath + ";Version=3;New=False;Compress=True;");
                conn.Open ();
                SQLiteCommand command = conn.CreateCommand ();
                // Stamp is left out so SQLite fills it with CURRENT_TIMESTAMP.
                command.CommandText = "INSERT INTO log ('cat', 'type', 'source', 'message') VALUES " 
                             +  "(@cat, @type, @source, @message);";
                // Null strings are stored as empty text rather than NULL.
                command.Parameters.AddWithValue("@cat", cat ?? string.Empty);
                command.Parameters.AddWithValue("@type", type ?? string.Empty);
                command.Parameters.AddWithValue("@source", source ?? string.Empty);
                command.Parameters.AddWithValue("@message", message ?? string.Empty);
                command.ExecuteNonQuery();

                return true;
            } catch (Exception ex) {
                // Any failure, including a failed open, is logged and reported as false; both
                // public log methods ignore that result.
                log4.Error(ex);
                return false;
            } finally {
                if (conn != null) {
                    conn.Close ();
                }
            }
        }

        // Save to database
        public void log(LogCat cat, LogType type, string source, string message) {
            // Enum values are stored by name, for example LogCat.PUSH as "PUSH", so LogType.ERROR
            // and LogType.Error end up as different texts.
            this.save(cat.ToString(), type.ToString(), source, message);
        }

        // Save to database
        public void log(LogCat cat, LogType type, Exception e) {
            // Only the exception's Source and Message are kept. A null exception throws here,
            // outside save's catch.
            this.log(cat, type, e.Source, e.Message);
        }

        // SINGLE
        public static LogDB Instance = new LogDB();
    }
}
