/*
 * Stores PowerShell daemon and job records in a SQLite file in the Powershell subfolder of the
 * data folder. createDatabase builds the jobs and deamon tables, and the other methods need it to
 * have run first, since they only open the file and expect the tables to be there. Every method
 * opens its own connection on the same path, runs one or two statements and closes the connection
 * in finally, so no connection is shared between calls. Failures are caught and logged at debug
 * level rather than thrown, so a caller gets no sign that a write did not happen. Dates are stored
 * as text in yyyy-MM-dd HH:mm:ss form, and the date-based deletes compare them as strings.
 */
using System;
using System.Data.SQLite;
using System.IO;
using log4net;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Utilities;

namespace QuaneVex.Database
{
    public class PowerShellDatabaseHandler
    {
        /// <summary>
        /// The path is computed once per instance and no method here creates the directory, so it
        /// must already exist before SQLite can open or create the file in it.
        /// </summary>
        private readonly string databasePath = Path.Combine(PathTools.getDataFolder(), "Powershell");

        //sql lite database file name
        private readonly string databaseFile = "PowerShellManager.db";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(PowerShellDatabaseHandler));


        /// <summary>
        /// When the file already exists it is deleted first, so the tables are rebuilt empty. A
        /// failed delete is swallowed, and CREATE TABLE IF NOT EXISTS then leaves the old tables
        /// and their rows in place.
        /// </summary>
        public void createDatabase()
        {
            string fullPath = Path.Combine(databasePath, databaseFile);
            bool createNew = File.Exists(fullPath);

            SQLiteConnection cnn = null;
            try
            {
                if (createNew)
                {
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception)
                    {

                    }
                }
                cnn = new SQLiteConnection("Data Source=" + fullPath + ";Version=3;New=" + createNew
                                                         + ";Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();


                var command = cnn.CreateCommand();
                // job_id is the primary key, so a second createJob with the same id fails its
                // insert, and that failure is only logged.
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS jobs (job_id varchar(100) PRIMARY KEY,deamonName varchar(200), agent_id varchar(100), cmdline varchar(500),shellType INTEGER, startDate DATETIME,endDate DATETIME, queueStatus INTEGER, result varchar(8000) );";
                command.ExecuteNonQuery();

                var deamoncommand = cnn.CreateCommand();

                // deamonName is the primary key, so createDeamon with an existing name fails and
                // is only logged; updateDeamonStatus and deleteDeamon find rows by this name.
                deamoncommand.CommandText =
                    "CREATE TABLE IF NOT EXISTS deamon (deamonName varchar(200) PRIMARY KEY, shellType INTEGER, cmdline varchar(500),queueDir varchar(500),createTime DATETIME,processID INTEGER, status varchar(500), errorMessage varchar(500) );";
                deamoncommand.ExecuteNonQuery();



            }
            catch (Exception e)
            {
                log4.Debug("Create DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }

        }

        /// <summary>
        /// createTime comes from the local clock at insert time, in the same text format that
        /// deleteDeamons compares against.
        /// </summary>
        public void createDeamon(string deamonName, ShellType shellType, string cmdLine, string queueDir, int processID,string status,string errorMessage)
        {

            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();

                SQLiteCommand command = cnn.CreateCommand();

                command.CommandText =
               "INSERT INTO deamon (deamonName,shellType,cmdline,queueDir,createTime,processID,status,errorMessage) VALUES (@deamonName,@shellType,@cmdline,@queueDir,@createTime,@processID,@status,@errorMessage)";
                command.Parameters.AddWithValue("@deamonName", deamonName);
                command.Parameters.AddWithValue("@shellType", (int)shellType);
                command.Parameters.AddWithValue("@cmdline", cmdLine);
                command.Parameters.AddWithValue("@queueDir", queueDir);
                command.Parameters.AddWithValue("@createTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@processID", processID);
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@errorMessage", errorMessage);

                // Only the statement with its @ placeholders is logged, not the bound values.
                log4.Debug("CMD:" + command.CommandText);

                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                log4.Debug("Create Deamon DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }


        }

      
        /// <summary>
        /// A name that matches no row changes nothing and raises no error.
        /// </summary>
        public void deleteDeamon(string deamonName)
        {
            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {
                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=true;Compress=True;" + "PRAGMA auto_vacuum= FULL;");

                cnn.Open();
                var command = cnn.CreateCommand();

                command.CommandText = "Delete from deamon where deamonName = @deamonName;";
                command.Parameters.AddWithValue("@deamonName", deamonName);

                command.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                log4.Debug("Delete Deamon DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Removes daemons created before startTime unless their status is exactly 'running'. The
        /// comparison is case-sensitive, so any other text, such as 'Running', is deleted. A row
        /// with a null status is kept, because a comparison with NULL is never true.
        /// </summary>
        public void deleteDeamons(DateTime startTime)
        {
            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {
                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=true;Compress=True;" + "PRAGMA auto_vacuum= FULL;");

                cnn.Open();
                var command = cnn.CreateCommand();

                // Both sides are yyyy-MM-dd HH:mm:ss text with zero-padded fields ordered from
                // year down to seconds, so string order matches time order; for example month 09
                // sorts before month 10.
                command.CommandText = "Delete from deamon where createTime < '" + startTime.ToString("yyyy-MM-dd HH:mm:ss") + "' and status != 'running';" ;

                command.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                log4.Debug("Delete Deamons DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }
        }


        /// <summary>
        /// Overwrites processID, status and errorMessage for the named daemon and leaves createTime
        /// unchanged. An unknown name updates no rows without any error.
        /// </summary>
        public void updateDeamonStatus(string deamonName,int processID, string status, string errorMessage)
        {
            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");

                cnn.Open();
                SQLiteCommand command = cnn.CreateCommand();

                string sqlString = "Update deamon SET " +
                   "processID = @param1 , status = @param2, errorMessage = @param3 " +
                   "where deamonName = @param4";


                command.CommandText = sqlString;
                command.Parameters.AddWithValue("@param1", processID);
                command.Parameters.AddWithValue("@param2", status);
                command.Parameters.AddWithValue("@param3", errorMessage);
                command.Parameters.AddWithValue("@param4", deamonName);
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                log4.Debug("Update Deamon DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }


        }




        /// <summary>
        /// queueStatus and result are stored as given. endDate starts as DateTime.MinValue in the
        /// stored format, "0001-01-01 00:00:00", until updateJob writes the real value.
        /// </summary>
        public void createJob(string jobID,string deamonName, string agent_id, string cmdline, ShellType shellType, DateTime startDate,  int queueStatus, string result)
        {

            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            SQLiteCommand command = null;
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();

                command = cnn.CreateCommand();

             command.CommandText =
               "INSERT INTO jobs (job_id,deamonName,agent_id,cmdline,shellType,startDate,endDate,queueStatus,result) VALUES (@jobID,@deamonName,@agentID,@cmdline,@shellType,@startDate,@endDate,@queueStatus,@result)";
                command.Parameters.AddWithValue("@jobID", jobID);
                command.Parameters.AddWithValue("@deamonName", deamonName);
                command.Parameters.AddWithValue("@agentID", agent_id);
                command.Parameters.AddWithValue("@cmdline", cmdline);
                command.Parameters.AddWithValue("@shellType", (int)shellType);
                command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@endDate", DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@queueStatus", queueStatus);
                command.Parameters.AddWithValue("@result", result);

                // Logs the start date in both its default ToString form and the stored format, so
                // the two can be compared in the log.
                log4.Debug("Inserted Job into DB with " + jobID + " , date: " + startDate.ToString() + ", formatted: " + startDate.ToString("yyyy-MM-dd HH:mm:ss"));

                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                log4.Debug("Create Job DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Sets endDate, queueStatus and result for one job. r holds the number of rows changed,
        /// which is 0 when no job has that id.
        /// </summary>
        public void updateJob(string jobID, DateTime endDate, int queueStatus, string result)
        {
            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();

                SQLiteCommand command = cnn.CreateCommand();

               String sqlString = "Update jobs SET " +
                  "endDate = @param1 , queueStatus = @param2 , result = @param3 " +
                  "where job_id = @param4";

                command.CommandText = sqlString;
                command.Parameters.Add(new SQLiteParameter("@param1", endDate.ToString("yyyy-MM-dd HH:mm:ss")));
                command.Parameters.Add(new SQLiteParameter("@param2", queueStatus));
                command.Parameters.Add(new SQLiteParameter("@param3", result));
                command.Parameters.Add(new SQLiteParameter("@param4", jobID));
                int r = command.ExecuteNonQuery();
                // Builds a readable copy of the statement for the log by replacing each
                // placeholder with its value; for example "@param2" becomes the queueStatus
                // number. The database still receives the parameterized command.
                var query = command.CommandText.ToString();
                foreach (SQLiteParameter p in command.Parameters)
                {
                    query = query.Replace(p.ParameterName.ToString(), p.Value.ToString());
                }

                log4.Debug("Update Job command: " + query);
                log4.Debug("Result from nonQuery: " + r.ToString());

            }
            catch (Exception e)
            {
                log4.Debug("Update Job DB PowerShell", e);
                // On failure, logs an equivalent statement built by hand, with quoted values, to
                // show what was attempted.
                log4.Debug("Query: Update jobs SET endDate = '" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "' , queueStatus = " + queueStatus.ToString() + " , result = '" + result + "' where job_id = '" + jobID + "'");
            }
            finally
            {
                cnn?.Close();
            }
        }

        /// <summary>
        /// Deletes one job by id. An unknown id affects no rows and raises no error.
        /// </summary>
        public void deleteJob(string jobID)
        {
            SQLiteConnection cnn = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();

                var command = cnn.CreateCommand();

                command.CommandText = "Delete from jobs where job_id = @jobID";
                command.Parameters.AddWithValue("@jobID", jobID);
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                log4.Debug("delete Job DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }


        }

        /// <summary>
        /// Deletes every job whose startDate text sorts before the given time in yyyy-MM-dd
        /// HH:mm:ss form.
        /// </summary>
        public void deleteJobs( DateTime endDate)
        {
            SQLiteConnection cnn = null;
            SQLiteCommand command = null;
            string fullPath = Path.Combine(databasePath, databaseFile);
            try
            {

                cnn = new SQLiteConnection("Data Source=" + fullPath + "; Version=3;New=false;Compress=True;" + "PRAGMA auto_vacuum= FULL;");
                cnn.Open();

                command = cnn.CreateCommand();
                
                command.CommandText = string.Format(
                    "Delete from jobs where startDate  < '" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "'");

                int result = command.ExecuteNonQuery();

                log4.Debug("Affected rows: " + result.ToString());
                // VACUUM rebuilds the whole file to give back freed pages. It runs only when rows
                // were actually removed, so its cost is not paid when nothing changed.
                if (result > 0)
                {
                    // The earlier command variable is replaced here, and this using block disposes
                    // the new VACUUM command.
                    using (command = cnn.CreateCommand())
                    {
                        //cleans DB but only if there is data affected
                        command.CommandText = "vacuum;";
                        command.ExecuteNonQuery();
                    }
                }


            }
            catch (Exception e)
            {
                log4.Debug("Delte all Jobs DB PowerShell", e);
            }
            finally
            {
                cnn?.Close();
            }

        }
    }
}
