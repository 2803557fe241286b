using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using QuaneVex.Agents.SiemensHipathAgent;
using QuaneVex.Utilities;
using Xunit;

namespace Agent.Tests
{
    public class SiemensHipathAgentTests
    {
        [Fact]
        public void The_configuration_offered_for_a_discovered_HiPath_runs_the_check()
        {
            // The SNMP discovery found a HiPath on a loopback address of its own, which Debian's
            // snmpd plays with system state MAJOR.
            var ip = "127.0.35." + new Random().Next(2, 250);
            var db = Path.Combine(PathTools.getDataFolder(), "SNMPDiscover.db");
            Directory.CreateDirectory(PathTools.getDataFolder());
            using (var conn = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS discoveredResults (ip varchar(100), data varchar(100), date DATETIME, snmpVers SMALLINT);"
                    + "INSERT INTO discoveredResults VALUES ('" + ip + "', 'Siemens HiPath 3800', '2026-01-01', 2);";
                cmd.ExecuteNonQuery();
            }
            string message = null;
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.231.7.2.9.1.1.0 integer 4",
                "override .1.3.6.1.4.1.231.7.2.9.1.7.0 integer 12",
                "override .1.3.6.1.4.1.231.7.2.9.3.1.0 octet_str HiPath",
            }, () =>
            {
                var agent = new SiemensHipathAgent();
                AgentRunTests.setUp(agent, new TestLink(), new Dictionary<string, string>(agent.getConfigurations().Find(c => c.Settings["ip"] == ip).Settings));
                agent.ExecuteFailedFinishEvent += (s, e) => message = e.Message;

                agent.action();
            });
            File.Delete(db);

            Assert.Contains("Bad system status : MAJOR", message);
        }
    }
}
