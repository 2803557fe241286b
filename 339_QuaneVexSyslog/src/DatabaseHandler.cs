/*
 * Stores parsed syslog messages in one SQLite table and reads them back as counts, a newest-five
 * list and filtered searches. createDatabase must run first so that the file and syslogTable
 * exist. writeDatabase then inserts a whole batch in one transaction. Before the batch, it prunes
 * rows through deleteOld when the file has reached the caller's size cap. Dates are written as
 * fixed-width yyyy-MM-dd HH:mm:ss text, so pruning, sorting and time-window queries can compare
 * them as plain strings. Every public method opens and closes its own connection from the shared
 * connection string, and only writeDatabase takes the instance lock.
 */
using log4net;
using QuaneVex.DataTypes.SyslogServer;
using QuaneVex.Interfaces.SyslogServer;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace QuaneVex.Syslog
{
    class DatabaseHandler
    {
        /// <summary>
        /// Path of the SQLite file; databaseSize also reads it to measure the file on disk.
        /// </summary>
        private string databaseSaveFile;
        private string connectionString;
        /// <summary>
        /// Size in bytes from the last call to databaseSize, which is the only method that writes
        /// it.
        /// </summary>
        private long dbFileSize;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DatabaseHandler));
        /// <summary>
        /// Per-instance lock held for the whole of writeDatabase, so two batches on the same
        /// handler never interleave their pruning and inserts.
        /// </summary>
        private object writingBlock = new object();

        public DatabaseHandler(string savePath)
        {
            databaseSaveFile = savePath;
            // Built once and reused by every method, so all connections open the same file;
            // Version=3 selects the SQLite 3 format.
            connectionString = "Data Source=" + databaseSaveFile + ";Version=3;";
        }

        /// <summary>
        /// Spreichert eine Liste der übergebenen Einträge in der Datenbank
        /// </summary>
        /// <param name="entryList">Liste mit Einträgen, welche gespreichert werden solle</param>
        /// <param name="cap">Die maximale Dateigröße der Datenbankdatei</param>
        /// <returns>Speichern erfolgreich? Ja/Nein</returns>
        public bool writeDatabase(List<SyslogMessage> entryList, long cap)
        {
            SQLiteCommand SQliteCommand;
            lock (writingBlock)
            {
                List<SyslogMessage> tmpList = entryList;
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {

                    try
                    {
                        connection.Open();

                        // The size is checked before the batch is written. With cap = 10485760 and
                        // a file of exactly 10485760 bytes, the >= test in databaseSize is true
                        // and old rows are pruned first. If the file cannot be measured, the
                        // exception reaches the outer catch and the method returns false.
                        if (databaseSize(cap))
                            deleteOld(connection);

                        using (SQliteCommand = new SQLiteCommand(connection))
                        {
                            // All inserts share one transaction. If any insert throws, Commit is
                            // never reached and disposing the transaction rolls the batch back, so
                            // a batch is stored completely or not at all.
                            using (SQLiteTransaction mytransaction = connection.BeginTransaction())
                            {
                                try
                                {
                                    foreach (SyslogMessage tmpEntry in tmpList)
                                    {
                                        // A fixed-width text form keeps lexical order equal to
                                        // time order, which the string comparisons in deleteOld
                                        // and getMessagesFromDB depend on.
                                        string formattedDate = tmpEntry.Date.ToString("yyyy-MM-dd HH:mm:ss");

                                        try
                                        {
                                            SQliteCommand.CommandText = "INSERT INTO syslogTable (date, priority, severity, facility, source, sourcename, message) VALUES (@date, @priority, @severity, @facility, @source, @sourcename, @message)";
                                            // One command object is reused for every entry, so the
                                            // previous row's parameters must be cleared before the
                                            // next set is added.
                                            SQliteCommand.Parameters.Clear();
                                            SQliteCommand.Parameters.AddWithValue("@date", formattedDate);
                                            SQliteCommand.Parameters.AddWithValue("@priority", tmpEntry.Priority);
                                            SQliteCommand.Parameters.AddWithValue("@severity", tmpEntry.Severity);
                                            SQliteCommand.Parameters.AddWithValue("@facility", tmpEntry.Facility);
                                            // Null strings are stored as empty text rather than
                                            // NULL.
                                            SQliteCommand.Parameters.AddWithValue("@source", tmpEntry.Source ?? string.Empty);
                                            SQliteCommand.Parameters.AddWithValue("@sourcename", tmpEntry.SourceName ?? string.Empty);
                                            SQliteCommand.Parameters.AddWithValue("@message", tmpEntry.Message ?? string.Empty);
                                            SQliteCommand.ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            log4.Debug("Error while writing data: " + ex.Message);
                                            log4.Debug(tmpEntry.ToString());
                                            // Rethrown so that the enclosing catch abandons the
                                            // whole transaction instead of moving on to the next
                                            // entry.
                                            throw new Exception(ex.Message);
                                        }
                                    }

                                    mytransaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    log4.Debug("Error while writing data into database: " + ex.Message);
                                    // Logs every entry of the batch, since none of them was
                                    // committed.
                                    foreach (SyslogMessage tmpEntry in entryList)
                                        log4.Debug(tmpEntry.ToString());
                                    throw new Exception(ex.Message);
                                }
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while opening, pruning or inserting all end here and reach the
                        // caller only as false.
                        log4.Debug("Error while saving data: " + ex.Message);
                        return false;
                    }
                    finally
                    {
                        try
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Could not close Database-Writer: " + ex.Message);
                            // A failure while closing is rethrown, so it propagates out of
                            // writeDatabase even after a successful commit.
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Erstellt die Datenbank an dem festgelegten Speicherort, falls sie noch nicht existiert
        /// </summary>
        public bool createDatabase()
        {
            // SQLiteConnection.CreateFile makes an empty file; the table is added below either
            // way, so on an existing database this call only ensures the table exists.
            if (!File.Exists(databaseSaveFile))
            {
                try
                {
                    SQLiteConnection.CreateFile(databaseSaveFile);
                }
                catch (Exception e)
                {
                    log4.Debug("Error while creating data: " + e.Message);
                    return false;
                }
            }

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    // id grows automatically, and the date column holds the text that
                    // writeDatabase formats.
                    string stm = "CREATE TABLE IF NOT EXISTS syslogTable (id INTEGER PRIMARY KEY AUTOINCREMENT, date DATETIME, priority INT, severity INT, facility INT, source VARCHAR(128), sourcename VARCHAR(30), message VARCHAR(10000))";

                    connection.Open();
                    SQLiteCommand cmd = new SQLiteCommand(stm, connection);
                    cmd.ExecuteNonQuery();

                    try
                    {
                        using (SQLiteCommand cmd_auto_vacuum = new SQLiteCommand(connection))
                        {
                            // Mode 1 is FULL auto-vacuum, in which SQLite shrinks the file as
                            // pages are freed. A failure here is ignored and creation still
                            // reports success.
                            cmd_auto_vacuum.CommandText = "pragma auto_vacuum = 1";
                            cmd_auto_vacuum.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
                catch (Exception e)
                {
                    log4.Debug("Error while creating database: " + e.Message);
                    // Failures in Open or CREATE TABLE return false, but a failure while closing
                    // in the finally block is rethrown instead.
                    return false;
                }
                finally
                {
                    try
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Could not close Database-Creation: " + ex.Message);
                        throw new Exception(ex.Message);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Prüft die Dateigröße der Datenbankdatei
        /// </summary>
        /// <param name="cap">Gibt die maximale Dateigröße an</param>
        /// <returns>False bei "Noch nicht Maximal" und true bei "Speicher voll"</returns>
        private bool databaseSize(long cap)
        {
            bool dbFull = false;

            // FileInfo.Length gives the current size in bytes; a missing file throws here instead
            // of returning a value.
            FileInfo info = new FileInfo(databaseSaveFile);
            dbFileSize = info.Length;

            if (dbFileSize >= cap)
            {
                dbFull = true;
            }
            return dbFull;
        }

        /// <summary>
        /// Löscht die ältesten Einträge in der Datenbank
        /// </summary>
        /// <param name="connection">Die zu reinigende Datenbank</param>
        private void deleteOld(SQLiteConnection connection)
        {
            // The cutoff is now minus seven days, formatted like the stored dates so that the text
            // comparison in the queries below orders correctly.
            DateTime keepThatShit = DateTime.Now;
            keepThatShit = keepThatShit.ToLocalTime();
            keepThatShit = keepThatShit.Subtract(TimeSpan.FromDays(7));
            string keepThatShitMan = keepThatShit.ToString("yyyy-MM-dd HH:mm:ss");
            SQLiteCommand command = new SQLiteCommand("SELECT * FROM syslogTable WHERE syslogTable.date < '" + keepThatShitMan + "'", connection);
            SQLiteDataReader tmpReader = command.ExecuteReader();
            // All rows older than the cutoff are read only to count them; the count decides which
            // delete runs.
            int tmpCount = 0;
            while (tmpReader.Read())
                tmpCount++;
            command.Dispose();
            try
            {
                tmpReader.Close();
            }
            catch (Exception ex)
            {
                log4.Debug("Could not close databasereader: ", ex);
                throw new Exception(ex.Message);
            }
            // When no row is older than seven days, the ten rows with the lowest ids are removed
            // so that a full database still frees space. Otherwise every row older than the cutoff
            // is deleted.
            if (tmpCount <= 0)
            {
                SQLiteCommand cleanCommand = new SQLiteCommand(
                        "DELETE FROM syslogTable WHERE syslogTable.id IN (SELECT id FROM syslogTable ORDER BY id LIMIT 10)",
                        connection);
                cleanCommand.ExecuteNonQuery();
                cleanCommand.Dispose();
            } else
            {
                SQLiteCommand cleanCommand = new SQLiteCommand(
                    "DELETE FROM syslogTable WHERE syslogTable.date < '" + keepThatShitMan + "'",
                    connection);
                cleanCommand.ExecuteNonQuery();
                cleanCommand.Dispose();
            }

            try
            {
                // VACUUM rebuilds the file so that deleted rows actually shrink it for the next
                // size check. It runs before writeDatabase opens its transaction, because SQLite
                // refuses VACUUM inside an open transaction. A failure is only logged.
                using (SQLiteCommand mycommVACUUM = new SQLiteCommand(connection))
                {
                    mycommVACUUM.CommandText = "vacuum";
                    mycommVACUUM.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Syslog Server, vacuum failed", ex);
            }
        }

        /// <summary>
        /// Zählt die Einträge in der Datenbank
        /// </summary>
        public int getMessageCount()
        {
            int count = 0;
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {   
                connection.Open();
                // count(priority) counts the rows whose priority is not null; Convert.ToInt32
                // turns SQLite's 64-bit count into an int.
                SQLiteCommand fmd = new SQLiteCommand("Select count(priority) from syslogTable", connection);
                count = Convert.ToInt32(fmd.ExecuteScalar());
                fmd.Dispose();
                try
                {
                    connection.Close();
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close connection: " + ex.Message);
                    throw new Exception(ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Ruft die letzten 5 Einträge aus der Datenbank.
        /// </summary>
        /// <returns>Liste mit den letzten 5 Einträgen</returns>
        public List<ISyslogMessage> getLast5MessagesFromDB()
        {
            List<ISyslogMessage> list = new List<ISyslogMessage>();
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // Sorting the fixed-width date text in descending order puts the newest rows
                // first, and LIMIT keeps at most five.
                SQLiteCommand fmd = new SQLiteCommand("Select * from syslogTable ORDER BY date DESC LIMIT 5", connection);

                SQLiteDataReader tmpReader = fmd.ExecuteReader();
                while (tmpReader.Read())
                {
                    string message = tmpReader["message"]?.ToString() ?? "";
                    int priority = (int)tmpReader["priority"];
                    DateTime date = DateTime.Parse(tmpReader["date"]?.ToString() ?? "");
                    string source = tmpReader["source"]?.ToString() ?? "";
                    string sourceName = tmpReader["sourcename"]?.ToString() ?? "";
                    // The message column fills both the message and the complete-syslog argument.
                    // Facility and severity are not read back but recomputed from priority by the
                    // SyslogMessage constructor.
                    string completeSyslog = tmpReader["message"]?.ToString() ?? "";

                    list.Add(new SyslogMessage(message, priority, date, source, sourceName, completeSyslog));
                }
                fmd.Dispose();
                try
                {
                    connection.Close();
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close connection: " + ex.Message);
                    throw new Exception(ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Gibt Eintrage aus der Datenbank zurück, welche bestimmten Filterkriterien entsprechen
        /// </summary>
        /// <param name="sourceName">Der gewünschte Hostname/IP</param>
        /// <param name="source">Die geünschte Quelle</param>
        /// <param name="timeSpan">Die maximale Zeitspanne</param>
        /// <param name="MessageKeywords">Liste mit Filterbegriffen, welche gesucht werden sollen</param>
        /// <param name="explicitMessageCompare">Filterbegriffe explitzit prüfen, ja/nein</param>
        /// <param name="priorities">Priorities</param>
        /// <param name="facilities">Facilitys</param>
        /// <param name="severities">Severieties</param>
        /// <returns>Die gefilterten Einträge</returns>
        public List<ISyslogMessage> getMessagesFromDB(string sourceName, string source, TimeSpan timeSpan, List<string> MessageKeywords, bool explicitMessageCompare, List<int> priorities, List<SyslogMessageEnumeration.facility> facilities, List<SyslogMessageEnumeration.severity> severities)
        {
            // The WHERE clause is built from optional parts, each ending in AND. Source,
            // sourceName and keywords go in as parameters, while the cutoff date and the numeric
            // codes are written into the text.
            string query = "SELECT * FROM syslogTable WHERE ";
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();

            if (!string.IsNullOrEmpty(source))
            {
                query += "source LIKE @source AND ";
                parameters.Add(new SQLiteParameter("@source", "%" + source + "%"));
            }

            DateTime keepMeFor = DateTime.Now.ToLocalTime();
            keepMeFor = keepMeFor.Subtract(timeSpan);
            string keepMeForMan = keepMeFor.ToString("yyyy-MM-dd HH:mm:ss");
            // The time window is always added, so the clause is never empty and a trailing AND
            // always exists for the final trim. With a timeSpan of one day, only rows dated at or
            // after now minus 24 hours are kept.
            query += "date >= '" + keepMeForMan + "' AND ";

            if (!string.IsNullOrEmpty(sourceName))
            {
                // SQLite matches column names regardless of case, so sourceName refers to the
                // sourcename column.
                query += "sourceName LIKE @sourceName AND ";
                parameters.Add(new SQLiteParameter("@sourceName", "%" + sourceName + "%"));
            }


            // Each list becomes one OR group. For priorities 3 and 11, the loop writes (priority=3
            // OR priority=11 OR , the trim cuts at the last OR, and the group closes as
            // (priority=3 OR priority=11) AND. An empty list adds no condition for that field.
            if (priorities.Count > 0)
            {
                query += "(";
                foreach (int priority in priorities)
                    query += "priority=" + priority + " OR ";

                if (query.LastIndexOf("OR") > 0)
                    query = query.Remove(query.LastIndexOf("OR")).Trim();

                query += ") AND ";
            }

            if (facilities.Count > 0)
            {
                query += "(";
                foreach (SyslogMessageEnumeration.facility facility in facilities)
                    query += "facility=" + (int)facility + " OR ";

                if (query.LastIndexOf("OR") > 0)
                    query = query.Remove(query.LastIndexOf("OR")).Trim();

                query += ") AND ";
            }


            if (severities.Count > 0)
            {
                query += "(";
                foreach (SyslogMessageEnumeration.severity severity in severities)
                    query += "severity=" + (int)severity + " OR ";

                if (query.LastIndexOf("OR") > 0)
                    query = query.Remove(query.LastIndexOf("OR")).Trim();

                query += ") AND ";
            }

            if (MessageKeywords.Count > 0)
            {
                query += "(";
                int keywordIndex = 0;
                foreach (string keyword in MessageKeywords)
                {
                    // Numbered names keep each keyword's value in its own parameter. Explicit
                    // compare requires the whole message to equal the keyword; otherwise the
                    // keyword may appear anywhere in the message.
                    string parameterName = "@keyword" + keywordIndex;
                    if (explicitMessageCompare)
                    {
                        query += "message = " + parameterName + " OR ";
                        parameters.Add(new SQLiteParameter(parameterName, keyword));
                    }
                    else
                    {
                        query += "message LIKE " + parameterName + " OR ";
                        parameters.Add(new SQLiteParameter(parameterName, "%" + keyword + "%"));
                    }
                    keywordIndex++;
                }

                if (query.LastIndexOf("OR") > 0)
                    query = query.Remove(query.LastIndexOf("OR")).Trim();

                query += ") AND ";
            }
            // Cuts off the last AND and the trailing space, leaving a complete statement.
            if(query.LastIndexOf("AND") > 0)
                query = query.Remove(query.LastIndexOf("AND")).Trim();

            log4.Debug(query + Environment.NewLine);
            List<ISyslogMessage> list = new List<ISyslogMessage>();
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                SQLiteCommand fmd = new SQLiteCommand(query, connection);
                fmd.Parameters.AddRange(parameters.ToArray());

                SQLiteDataReader tmpReader = fmd.ExecuteReader();
                while (tmpReader.Read())
                {
                    string message = tmpReader["message"]?.ToString() ?? "";
                    int priority = (int)tmpReader["priority"];
                    DateTime date = DateTime.Parse(tmpReader["date"]?.ToString() ?? "");
                    string source_ = tmpReader["source"]?.ToString() ?? "";
                    string sourceName_ = tmpReader["sourcename"]?.ToString() ?? "";
                    string completeSyslog = tmpReader["message"]?.ToString() ?? "";

                    list.Add(new SyslogMessage(message, priority, date, source_, sourceName_, completeSyslog));
                }
                fmd.Dispose();
                try
                {
                    // The reader is closed before the connection that it reads from.
                    tmpReader.Close();
                    connection.Close();
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close connection: " + ex.Message);
                    throw new Exception(ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Gibt die Anzahl an gespeicherten Logs zurück.
        /// </summary>
        /// <returns>Anzahl als long</returns>
        public long getCurrentMessageCount()
        {
            long count = 0;

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                SQLiteCommand fmd = new SQLiteCommand("Select Count(*) from syslogTable", connection);
                // Unlike getMessageCount, this counts every row and returns SQLite's 64-bit result
                // directly.
                count = (Int64)fmd.ExecuteScalar();
                fmd.Dispose();
            }
            return count;
        }
    }
}
