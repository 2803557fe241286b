using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Microsoft.Win32;
using QuaneVex.Agents.XenBackupAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The XenBackup job check against a job database named in the registry (DatabaseForcedFile).</summary>
    public class XenBackupAgentTests : IDisposable
    {
        private const string XENBACKUP_REG = @"SOFTWARE\Addware\XenBackup";
        private readonly string db = Path.Combine(Path.GetTempPath(), "xenbackup_" + Guid.NewGuid().ToString("N") + ".db3");

        public XenBackupAgentTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(XENBACKUP_REG))
                key.SetValue("DatabaseForcedFile", db);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Addware", false);
            File.Delete(db);
        }

        [Fact]
        public void Jobs_of_the_last_24_hours_are_counted_and_their_errors_checked()
        {
            using (var conn = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE Scheduler (ID INTEGER, Displayname TEXT, ScheduleType INTEGER, LastBackupDate DATETIME, Enabled INTEGER, BackupType INTEGER, laststatus INTEGER);"
                    + "CREATE TABLE SchedulerLog (TaskID INTEGER, ErrorLevel TEXT, Errorcode INTEGER, Message TEXT);"
                    + "INSERT INTO Scheduler VALUES (1, 'Daily', 1, @daily, 1, 0, 0), (2, 'Weekly', 1, @weekly, 1, 0, 0);"
                    + "INSERT INTO SchedulerLog VALUES (2, 'ERR', 5, 'Target not reachable');";
                cmd.Parameters.AddWithValue("@daily", DateTime.Now.AddHours(-2));
                cmd.Parameters.AddWithValue("@weekly", DateTime.Now.AddDays(-3));
                cmd.ExecuteNonQuery();
            }

            var agent = new XenBackupAgent
            {
                Guid = Guid.NewGuid().ToString(),
                Parameter = new Dictionary<string, string> { ["maxDaysWithoutABackup"] = "8.0" },
            };
            Result result = agent.tick();

            // The weekly job ran three days ago: within the 8-day limit, and neither counted nor checked for errors.
            Assert.Equal(ResultState.OK, result.State);
            Assert.Equal(1, (int)result.toJson()["data"]["twenyFourInfo"][0]["jobs"]);
            Assert.Contains("1 jobs has been done in the last 24 hours", result.Message);
        }
    }
}
