/*
 * Checks the backup client's local history database and turns the findings into an AgentResult.
 * getMozyBackup first looks for either of two registry keys, then reads the client's data
 * directory from the same keys and opens state.dat there as a SQLite database. A first query scans
 * the history rows that ended within the last day, flagging failures and counting successes. Only
 * when none of those rows counts as a success does a second query fetch the newest successful end
 * time and compare it with the day limit. Failures inside getMozyBackup set IsError and append a
 * message line instead of propagating.
 */
using System;
using System.Linq;
using log4net;
using System.IO;
using System.Data;
using System.Data.SQLite;
using QuaneVex.DataTypes;
using Microsoft.Win32;

namespace QuaneVex.Agents.MozyBackupAgent
{
    public class MozyBackupFuns
    {
        /// <summary>
        /// Logs under the agent's type, so messages from this class and the agent share one logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MozyBackupAgent));

        private const string GET_LAST_X_HOURS = "Select start_date,end_date,result,size from history where end_date > @endDate";
        private const string GET_LATEST_BACKUP = "Select max(end_date) from history where result = 0";
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Seconds from the epoch to DateTime.MaxValue, about 253,402,300,800.
        /// UnixTimeStampToDateTime reads any larger timestamp as milliseconds.
        /// </summary>
        private static readonly double MaxUnixSeconds = (DateTime.MaxValue - UnixEpoch).TotalSeconds;

        /// <summary>
        /// getMozyBackup
        /// </summary>
        /// <param name="maxDaysWithoutABackup">days</param>
        public AgentResult getMozyBackup(double maxDaysWithoutABackup)
        {
            AgentResult cResult = new AgentResult();
            int successfullBackups = 0;

            try
            {
                cResult.MValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Bytes);
                // When neither registry key exists, the database is never opened and the result
                // only reports that the software is missing.
                if (isMozyProInstalled())
                {
                    string mozyBackupPath = getMozyBackupPath();
                    // An empty path means neither key had a readable DataPath value; IsError then
                    // makes the check at 120 skip both queries.
                    if (mozyBackupPath == string.Empty)
                    {
                        cResult.IsError = true;
                        cResult.Message.AppendLine("Mozy database was not found. Could not check for backup status");
                    }
                    else
                        mozyBackupPath = Path.Combine(mozyBackupPath, "state.dat");


                    if (!cResult.IsError)
                    {
                        SQLiteConnection dbConnection = null;
                        try
                        {
                            dbConnection = new SQLiteConnection("Data Source=" + mozyBackupPath + ";Version=3;New=False;Compress=True;");
                            // The cutoff is now minus one day in Unix seconds; the long cast drops
                            // the fractional part. Only rows whose end_date is later than the
                            // cutoff are returned.
                            long unixTimeStamp = (long)DateTimeToUnixTimestamp(DateTime.Now.AddDays(-1));
                            dbConnection.Open();
                            SQLiteCommand sqlite_cmd = dbConnection.CreateCommand();
                            sqlite_cmd.CommandText = GET_LAST_X_HOURS;
                            sqlite_cmd.Parameters.AddWithValue("@endDate", unixTimeStamp);
                            SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                            while (sqlite_datareader.Read())
                            {
                                // Each column is read as text and parsed as int. A non-numeric or
                                // out-of-range value throws, and the catch below marks the whole
                                // result as an error.
                                int start_date = int.Parse(sqlite_datareader["start_date"].ToString());
                                int end_date = int.Parse(sqlite_datareader["end_date"].ToString());
                                int result = int.Parse(sqlite_datareader["result"].ToString());
                                // A nonzero result code marks a failed backup. The failure keeps
                                // IsError set even if other rows in the window succeeded, and -9
                                // adds a note that a user stopped it.
                                if (result != 0)
                                {
                                    cResult.IsError = true;
                                    cResult.Message.AppendLine("Backup finished at " + UnixTimeStampToDateTime(end_date).ToString() + " has failed!");
                                    if (result == -9)
                                        cResult.Message.AppendLine("It was stopped by a user");
                                }
                                else if(start_date != end_date)
                                {
                                    // Rows with result 0 and equal start and end times are neither
                                    // counted nor reported. Each counted row writes "runtime" in
                                    // minutes under the same key. For example, start 1000 and end
                                    // 1750 give 750 s, stored as 12.5.
                                    ++successfullBackups;
                                    TimeSpan tSpan = UnixTimeStampToDateTime(end_date) - UnixTimeStampToDateTime(start_date);
                                    cResult.MValues.setValue("runtime", Math.Round(tSpan.TotalMinutes, 2));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MozyBackup read 24 hours backup", ex);
                            cResult.IsError = true;
                            cResult.Message.AppendLine("No information was available.");
                        }
                        finally
                        {
                            // Errors while closing are swallowed. Setting the field to null lets
                            // the second finally tell whether the second query opened a new
                            // connection.
                            try
                            {
                                if (dbConnection != null)
                                {
                                    dbConnection.Close();
                                    dbConnection = null;
                                }
                            }
                            catch (Exception) { }
                        }
                        //only if there are no backups would have been done during the last 24 hours we checkt the last saved backup.
                        try
                        {
                            DateTime lastBackup = DateTime.MinValue;
                            // The fallback query runs only when no row in the window counted as a
                            // success, even if failures were already recorded. A failure at the
                            // first open also leaves the count at 0, so this query is still tried.
                            if (successfullBackups == 0)
                            {
                                dbConnection = new SQLiteConnection("Data Source=" + mozyBackupPath + ";Version=3;New=False;Compress=True;");
                                dbConnection.Open();
                                SQLiteCommand sqlite_cmd = dbConnection.CreateCommand();
                                sqlite_cmd.CommandText = string.Format(GET_LATEST_BACKUP);
                                using (sqlite_cmd)
                                using (SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader())
                                while (sqlite_datareader.Read())
                                {
                                    // max() over no matching rows yields a single NULL row.
                                    // lastBackup then stays at MinValue and leads to the "No
                                    // successfull backup found" message.
                                    if (!sqlite_datareader.IsDBNull(0))
                                        lastBackup = UnixTimeStampToDateTime(int.Parse(sqlite_datareader[0].ToString()));
                                }
                                if (lastBackup == DateTime.MinValue)
                                {
                                    cResult.IsError = true;
                                    cResult.Message.AppendLine("No successfull backup found");
                                }
                                else if (lastBackup < DateTime.Now.AddDays(-maxDaysWithoutABackup))
                                {
                                    // The limit may be fractional: with 1.5 a last success 40
                                    // hours ago is reported, and with 5 a success 6 days old is
                                    // reported.
                                    cResult.IsError = true;
                                    cResult.Message.AppendLine("Last successfull backup is older than " + maxDaysWithoutABackup.ToString()+ " days. Last successfull backup was at " + lastBackup.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MozyBackup read latest backup", ex);
                            cResult.IsError = true;
                            cResult.Message.AppendLine("No information was available.");
                        }
                        finally
                        {
                            try
                            {
                                if (dbConnection != null)
                                {
                                    dbConnection.Close();
                                    dbConnection = null;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else
                {
                    cResult.IsError = true;
                    cResult.Message.AppendLine("Mozy Pro is not installed on your system");
                }
            }
            catch (Exception ex)
            {
                log4.Error("MozyBackup funcs", ex);
                cResult.IsError = true;
                cResult.Message.AppendLine("No information was available.");
            }
            // The summary line is added only when no step set IsError, so it never appears next to
            // a failure message.
            if(!cResult.IsError)
                cResult.Message.AppendLine(string.Format("No error occured in the last 24 hours, {0} successfull backup were made", successfullBackups));
            return cResult;
        }

        /// <summary>
        /// Values above MaxUnixSeconds are taken as milliseconds. For example, 1,000,000,000 is
        /// added as seconds, while 1,500,000,000,000 exceeds the bound and is added as
        /// milliseconds. The result keeps the UTC kind of UnixEpoch.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
{
    // Unix timestamp is seconds past epoch
    if(unixTimeStamp > MaxUnixSeconds)
    {
        return UnixEpoch.AddMilliseconds(unixTimeStamp);
    }
    else
    {

         return UnixEpoch.AddSeconds(unixTimeStamp);
    }
}

        /// <summary>
        /// The epoch is shifted to local time, so a local DateTime such as DateTime.Now gives
        /// seconds since the epoch. Fractional seconds are kept, and the caller truncates them.
        /// </summary>
        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (dateTime - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds;
        }

        /// <summary>
        /// Tries Software\mozy first, then Software\mozypro, and returns the first key's DataPath
        /// value. If neither key exists, or reading throws (for example when DataPath is absent and
        /// ToString runs on null), the result is an empty string.
        /// </summary>
        private string getMozyBackupPath()
        {
            string mozypath = string.Empty;
            RegistryKey currentMachine = null;
            RegistryKey currentVersion = null;
            try
            {
                currentMachine = Registry.LocalMachine;
                currentVersion = currentMachine.OpenSubKey(@"Software\mozy");
                if (currentVersion != null)
                {
                    mozypath = currentVersion.GetValue("DataPath").ToString();
                    return mozypath;
                }

                currentVersion = currentMachine.OpenSubKey(@"Software\mozypro");
                if (currentVersion != null)
                {
                    mozypath = currentVersion.GetValue("DataPath").ToString();
                    return mozypath;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // Only the opened subkey needs releasing. Registry.LocalMachine is closed here
                    // too, and any error from either close is ignored.
                    if (currentMachine != null)
                        currentMachine.Close();
                    if (currentVersion != null)
                        currentVersion.Close();
                }
                catch (Exception) { }
            }

            return mozypath;
        }

        /// <summary>
        /// Returns true if either key can be opened and false otherwise, including when opening
        /// throws. The second key is checked only when the first is absent.
        /// </summary>
        private bool isMozyProInstalled()
        {
            bool installed = false;
            RegistryKey currentMachine = null;
            RegistryKey currentVersion = null;
            try
            {
                currentMachine = Registry.LocalMachine;
                currentVersion = currentMachine.OpenSubKey(@"Software\mozy");
                if (currentVersion != null)
                    installed = true;
                if (!installed)
                {
                    currentVersion = currentMachine.OpenSubKey(@"Software\mozypro");
                    if (currentVersion != null)
                        installed = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (currentMachine != null)
                        currentMachine.Close();
                    if (currentVersion != null)
                        currentVersion.Close();
                }
                catch (Exception) { }
            }
            return installed;
        }
    }
}
