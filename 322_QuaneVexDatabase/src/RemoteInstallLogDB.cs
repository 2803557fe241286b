/*
 * Keeps per-job key/value properties and log lines for remote installs in remoteInstall.db inside
 * DatabaseSettings.Folder. Construction creates the folder, the file and two tables, then changes
 * every stored 'WAITING' state to 'ERROR', so no job stays marked as waiting from before this
 * instance existed. Each method opens and closes its own connection. Properties such as state and
 * createdAt live in the stash table under a jobId, JSON log lines live in the logs table, and
 * deleteJob clears both for one job. Errors are logged and reported as false, an empty string, or
 * an empty or partial collection rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;

namespace QuaneVex.Database
{
    public class RemoteInstallLogDB
    {
        private readonly string dbFile;
        private readonly ILog log4 = LogManager.GetLogger(typeof(RemoteInstallLogDB));

        /// <summary>
        /// The order matters: closeAllWaitingJobs updates the stash table, which createDbFile
        /// creates first.
        /// </summary>
        public RemoteInstallLogDB()
        {
            this.dbFile = Path.Combine(DatabaseSettings.Folder, "remoteInstall.db");
            this.createDbFile();
            this.closeAllWaitingJobs();
        }

        /// <summary>
        /// Only rows whose key is 'state' and whose value is exactly 'WAITING' are changed; every
        /// other property and state is left alone.
        /// </summary>
        private void closeAllWaitingJobs()
        {
            SQLiteConnection cnn = null;
            try
            {
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                var command = cnn.CreateCommand();
                command.CommandText = "UPDATE stash SET value =@value WHERE key = @key and value = @oldvalue;";

                command.Parameters.Add(new SQLiteParameter("key", "state"));
                command.Parameters.Add(new SQLiteParameter("value", "ERROR"));
                command.Parameters.Add(new SQLiteParameter("oldvalue", "WAITING"));

                command.ExecuteNonQuery();
                
            }
            catch (Exception exc)
            {
                this.log4.Debug("closing waiting jobs in remoteInstallDB failed", exc);
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Neither table has a key or unique constraint, so a single row per job and key depends
        /// entirely on saveProperty checking for the row before it writes.
        /// </summary>
        private void createDbFile()
        {
            if (!Directory.Exists(DatabaseSettings.Folder))
            {
                Directory.CreateDirectory(DatabaseSettings.Folder);
            }

            // New is passed as True only when the file does not exist yet.
            string createNew = File.Exists(this.dbFile) ? "False" : "True";
            SQLiteConnection cnn = null;
            try
            {
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=" + createNew +
                                           ";Compress=True;");
                cnn.Open();
                var command = cnn.CreateCommand();
                command.CommandText = "CREATE TABLE IF NOT EXISTS stash (jobId text, key text, value text);";
                command.ExecuteNonQuery();

                var command2 = cnn.CreateCommand();
                command2.CommandText = "CREATE TABLE IF NOT EXISTS logs (jobId text, log text, ticks integer);";
                command2.ExecuteNonQuery();
                
            }
            catch (Exception exc)
            {
                this.log4.Debug("create remoteInstallDB failed", exc);
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Works as an upsert in two steps: a SELECT checks whether the key exists for this job,
        /// then either INSERT or UPDATE runs. It returns true whenever both statements run without
        /// an exception, even if the update touched no rows.
        /// </summary>
        public bool saveProperty(string jobId, string key, string value)
        {
            SQLiteConnection cnn = null;
            try
            {
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                var command = cnn.CreateCommand();
                command.CommandText = "SELECT value FROM stash WHERE key =@key and jobId = @jobId;";

              
                    
                    command.Parameters.Add(new SQLiteParameter("key", key));
                    command.Parameters.Add(new SQLiteParameter("jobId", jobId));
                    var result = command.ExecuteReader();
                    // The reader is closed in both branches before the next command runs on the
                    // same connection.
                    if (!result.Read())
                    {
                        result.Close();
                        var command1 = cnn.CreateCommand();

                    command1.CommandText = "INSERT INTO stash ('jobId','key', 'value') VALUES (@jobId, @key, @value);";
                    command1.Parameters.Add(new SQLiteParameter("jobId", jobId));
                    command1.Parameters.Add(new SQLiteParameter("key", key));
                    command1.Parameters.Add(new SQLiteParameter("value", value));
                    command1.ExecuteNonQuery();
                    }
                    else
                    {
                        result.Close();
                        var command1 = cnn.CreateCommand();

                    command1.CommandText = "UPDATE stash SET value =@value WHERE key = @key and jobId = @jobId;";
                    command1.Parameters.Add(new SQLiteParameter("jobId", jobId));
                    command1.Parameters.Add(new SQLiteParameter("key", key));
                    command1.Parameters.Add(new SQLiteParameter("value", value));

                        command1.ExecuteNonQuery();
                    }
                
                return true;
            }
            catch (Exception exc)
            {
                this.log4.Error(exc);
                return false;
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// If several rows match, the loop keeps the value of the last row read. A missing key, a
        /// stored NULL (DBNull renders as an empty string) or any exception all give string.Empty,
        /// and exceptions here are not logged.
        /// </summary>
        public string loadProperty(string jobId, string key)
        {
            SQLiteConnection cnn = null;
            try
            {
                var result = string.Empty;
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                var command =
                    cnn.CreateCommand();
                command.CommandText = "SELECT value FROM stash WHERE key=@key and jobId=@jobId;";

                
                    command.Parameters.Add(new SQLiteParameter("jobId", jobId));
                    command.Parameters.Add(new SQLiteParameter("key", key));
                    var sResult = command.ExecuteReader();
                    while (sResult.Read())
                    {
                        result = sResult["value"].ToString();
                    }

                if (result == string.Empty)
                {
                    return string.Empty;
                }

                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Stash rows are removed before log rows. If the second delete throws, the properties are
        /// already gone and false is returned.
        /// </summary>
        public bool deleteJob(string jobId)
        {
            SQLiteConnection cnn = null;
            try
            {
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                var command =
                    cnn.CreateCommand();
                command.CommandText = "DELETE FROM stash WHERE jobId=@jobId;";


                command.Parameters.Add(new SQLiteParameter("jobId", jobId));
                
                command.ExecuteNonQuery();

                var command1 =
                    cnn.CreateCommand();
                command1.CommandText = "DELETE FROM logs WHERE jobId=@jobId;";


                command1.Parameters.Add(new SQLiteParameter("jobId", jobId));

                command1.ExecuteNonQuery();
                return true;
            }
            catch (Exception exc)
            {
                this.log4.Error(exc);
                return false;
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// The ticks column is not set, so lines written here store NULL in ticks, the column that
        /// readLog sorts by.
        /// </summary>
        public bool addLog(string jobId,string line)
        {
            SQLiteConnection cnn = null;
            try
            {
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                

                var command1 = cnn.CreateCommand();
                command1.CommandText = "INSERT INTO logs ('jobId','log') VALUES (@jobId, @log);";
                command1.Parameters.Add(new SQLiteParameter("jobId", jobId));
                command1.Parameters.Add(new SQLiteParameter("log", line));
                command1.ExecuteNonQuery();
                
                return true;
            }
            catch (Exception exc)
            {
                this.log4.Error(exc);
                return false;
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Collects the ids of jobs whose createdAt property is greater than the number
        /// DateTools.getMilliseconds returns for now minus seven days. The HashSet drops duplicate
        /// ids, and empty ids are skipped.
        /// </summary>
        public HashSet<string> readAllJobs()
        {
            var result = new HashSet<string>();
            long offset = DateTools.getMilliseconds(DateTime.Now.Subtract(new TimeSpan(7,0,0,0)), false);
            SQLiteConnection cnn = null;
            try
            {
                var res = string.Empty;
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                SQLiteDataReader sResult;
                var command = cnn.CreateCommand();
                // offset is a long, so it is written into the SQL text as plain digits.
                command.CommandText = "SELECT jobId FROM stash where key='createdAt' and value > " + offset + ";";

                sResult = command.ExecuteReader();
                while (sResult.Read())
                {
                    res = sResult["jobid"].ToString();
                    if (res != string.Empty)
                    {
                        result.Add(res);
                    }
                }
            }
            catch (Exception exc)
            {
                this.log4.Error("error reading list ob jobs", exc);
            }
            finally
            {
                // Close is wrapped separately, so a failure while closing is logged and the ids
                // collected so far are still returned.
                if (cnn != null)
                {
                    try
                    {
                        cnn.Close();
                    }
                    catch (Exception exc1)
                    {
                        log4.Error("couldn't close sqlite db remoteinstall", exc1);
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Returns the job's log lines newest-first by ticks, each parsed as a JSON object, and
        /// skips null or empty lines. A line that is not a JSON object throws; the error is logged
        /// and the array keeps the lines parsed before it.
        /// </summary>
        public JArray readLog(string jobId)
        {
            SQLiteConnection cnn = null;
            SQLiteDataReader sResult;
            JArray result = new JArray();
           
            try
            {
                var res = string.Empty;
                cnn = new SQLiteConnection("Data Source=" + this.dbFile + ";Version=3;New=False;Compress=True;");
                cnn.Open();
                var command = cnn.CreateCommand();
                command.CommandText = "SELECT log FROM logs WHERE jobId=@jobId order by ticks desc;";

                
                command.Parameters.Add(new SQLiteParameter("jobId", jobId));
               
                sResult = command.ExecuteReader();
                while (sResult.Read())
                {
                    res = sResult["log"].ToString();
                    if (!string.IsNullOrEmpty(res))
                    {
                        var jsonObj = JObject.Parse(res);
                        result.Add(jsonObj);
                    }
                }


            }
            catch (Exception exc)
            {
                this.log4.Error("Could not read remote install logs", exc);
            }
            finally
            {
                cnn?.Close();
            }

            return result;
        }
    }
}
