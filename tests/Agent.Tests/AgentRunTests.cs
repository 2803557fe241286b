using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.ArecaRaidStatusAgent;
using QuaneVex.Agents.Antivirus;
using QuaneVex.Agents.FileSizeAgent;
using QuaneVex.Agents.PingAgent;
using QuaneVex.Agents.PopConHealthAgent;
using QuaneVex.Agents.RAMAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>Each agent is set up the way GenericContainer.createAgent does it.</summary>
    public class AgentRunTests
    {
        internal static T setUp<T>(T agent, TestLink link, Dictionary<string, string> settings) where T : GenericAgent
        {
            agent.Guid = Guid.NewGuid().ToString();
            agent.ContainerId = "C-test";
            agent.ContainerLink = link;
            agent.Parameter = settings;
            return agent;
        }

        [Fact]
        public void FileSizeAgent_scheduled_reports_through_container_link()
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[2048]);
            var link = new TestLink();
            var agent = setUp(new FileSizeAgent(), link, new Dictionary<string, string>
                { ["file"] = file, ["filesizeMin"] = "0", ["filesizeMax"] = "1" });

            agent.restart(0, 1);
            var result = link.next();
            agent.stop();

            Assert.NotNull(result);
            Assert.Equal(agent.Guid, result.AgentId);
            Assert.Equal(ResultState.OK, result.State);
            Assert.Equal((int)ResultState.OK, (int)result.toJson()["data"]["fileInf"][0]["state"]);
            Assert.Contains("--OK : File size of", result.Message);
            File.Delete(file);
        }

        [Fact]
        public void PingAgent_pings_localhost()
        {
            var agent = setUp(new PingAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = "127.0.0.1" });

            var result = agent.execute();

            Assert.True(result.State == ResultState.OK, result.Message);
            Assert.NotNull(result.toJson()["data"]["pingSuccess"]);
        }

        [Fact]
        public void RAMAgent_first_run_starts_sampling()
        {
            var agent = setUp(new RAMAgent(), new TestLink(), new Dictionary<string, string>
                { ["freeRAM"] = "10|%", ["disableProcessView"] = "true" });

            var result = agent.execute();

            Assert.True(result.State == ResultState.OK, result.Message);
            Assert.True(result.toJson()["data"]["monstarted"] != null || result.toJson()["data"]["couldnotstartRam"] != null, result.Message);
            Assert.Equal(2018, agent.UniqueNumber);
        }

        [Fact]
        public void PopConHealthAgent_reports_failing_mailbox_of_last_cycles()
        {
            var log = Path.GetTempFileName();
            File.WriteAllLines(log, new[] {
                "2026-12-13 19:00:00 --- Mail Zyklus startet ---",
                "2026-12-13 19:00:01 Hole Mail für Postfach info/pop.example.de [127.0.0.1]",
                "2026-12-13 19:00:02 Keine Verbindung zu pop.example.de",
                "2026-12-13 19:00:03 Hole Mail für Postfach vertrieb/pop.example.de [127.0.0.1]",
                "2026-12-13 19:00:04 --- Mail Zyklus beendet ---" }, System.Text.Encoding.GetEncoding(1252));
            var agent = setUp(new PopConHealthAgent(), new TestLink(), new Dictionary<string, string>
                { ["logfile"] = log, ["cycles"] = "1" });

            var result = agent.execute();

            Assert.Equal(ResultState.ERROR, result.State);
            Assert.Contains("[ERROR]info", result.Message);
            Assert.Contains("[OK]vertrieb", result.Message);
            File.Delete(log);
        }

        /// <summary>Writes a shell script under the tool's file name into a new temporary folder.</summary>
        internal static string fakeTool(string fileName, string script)
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var tool = Path.Combine(dir, fileName);
            File.WriteAllText(tool, script);
            Process.Start("chmod", "+x " + tool).WaitForExit();
            return tool;
        }

        [Theory]
        [InlineData("Normal", ResultState.OK)]
        [InlineData("Degraded", ResultState.Critical)]
        public void ArecaRaidStatusAgent_reads_the_state_column_of_rsf_info(string state, ResultState expected)
        {
            var cli = Path.GetTempFileName();
            File.WriteAllText(cli, "#!/bin/sh\n[ \"$1\" = rsf ] || exit 0\n"
                + "echo ' #  Name             Disks TotalCap  FreeCap MinDiskCap         State'\necho '======'\n"
                + "echo ' 1  Raid Set # 000       3 3000.0GB  500.0GB   1000.0GB         " + state + "'\necho 'GuiErrMsg<0x00>: Success.'\n");
            Process.Start("chmod", "+x " + cli).WaitForExit();
            var agent = setUp(new ArecaRaidStatusAgent(), new TestLink(), new Dictionary<string, string> { ["utilityPath"] = cli });

            var result = agent.execute();
            var row = result.toJson()["data"]["raidInfo"][0]["items"][0];

            Assert.Equal(expected, result.State);
            Assert.Equal((int)expected, (int)row["state"]);
            Assert.Equal(new[] { "3", "3000.0GB", "500.0GB", state }, new[] { "disks", "total", "freecap", "stateStr" }.Select(k => (string)row[k]));
            File.Delete(cli);
        }

        [Fact]
        public void AntivirusAgent_without_Avira_tries_to_install_it()
        {
            var settings = new Dictionary<string, string> { ["ScanStartHour"] = "12", ["licenseCheckInterval"] = "24", ["ScanMode"] = "weekly", ["ScanOnDays"] = "mo" };
            foreach (var key in new[] { "GuardEnabled", "MailGuardEnabled", "WebGuardEnabled", "UpdateInternetPriorityUrl", "iasUrl", "accessToken", "workstationSetupUrl", "serverSetupUrl", "definitionsUpdateUrl", "contextPath", "licenseOwner" })
                settings[key] = key == "iasUrl" ? "http://127.0.0.1:9" : "x";
            var agent = setUp(new AntivirusAgent(), new TestLink(), settings);

            var result = agent.execute();

            Assert.Equal(ResultState.OK, result.State);
            Assert.Contains("OK: Downloading Avira connect setup file.", result.Message);
            Assert.Contains("Error: Obtaining license failed. Aborting installation.", result.Message);
        }
    }
}
