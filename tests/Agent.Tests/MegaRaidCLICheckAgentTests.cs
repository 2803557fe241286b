using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.MegaRaidCLICheckAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The MegaRaid check against a stand-in MegaCli that, like the tool, answers only the commands it knows.</summary>
    public class MegaRaidCLICheckAgentTests
    {
        [Fact]
        public void Battery_that_needs_replacing_makes_the_check_fail()
        {
            var cli = AgentRunTests.fakeTool("MegaCli.exe", "#!/bin/sh\ncase \"$*\" in\n"
                + "'-AdpAllInfo -aAll') printf 'Adapter #0\\nProduct Name    : PERC H710\\nDegraded        : 0\\nOffline         : 0\\n"
                + "Critical Disks  : 0\\nFailed Disks    : 0\\nMemory Correctable Errors   : 0\\nMemory Uncorrectable Errors : 0\\nExit Code: 0x00\\n' ;;\n"
                + "'-LDInfo -LALL -aAll'|'-PDList -aAll') echo 'Exit Code: 0x00' ;;\n"
                + "'-AdpBbuCmd -aALL') printf 'BBU status for Adapter: 0\\nTemperature: 30 C\\n  Temperature : OK\\n  Learn Cycle Status : OK\\n"
                + "  Battery Pack Missing : No\\n  Battery Replacement required : Yes\\nRelative State of Charge: 90 %%\\nExit Code: 0x00\\n' ;;\n"
                + "*) echo \"Invalid input at or near token $1\"; echo 'Exit Code: 0x01'; exit 1 ;;\nesac\n");
            var agent = AgentRunTests.setUp(new MegaRaidCLICheckAgent(), new TestLink(),
                new Dictionary<string, string> { ["utilityPath"] = cli });

            var result = agent.execute();

            Assert.Equal(ResultState.UNKNOWN, result.State);
            Assert.Contains("Check on battery on adapter 0", result.Message);
            Directory.Delete(Path.GetDirectoryName(cli), true);
        }

        [Fact]
        public void Drive_over_the_temperature_limit_keeps_the_check_failed_when_batteries_are_ignored()
        {
            var cli = AgentRunTests.fakeTool("MegaCli.exe", "#!/bin/sh\ncase \"$*\" in\n"
                + "'-AdpAllInfo -aAll') printf 'Adapter #0\\nProduct Name    : PERC H710\\nDegraded        : 0\\nOffline         : 0\\n"
                + "Critical Disks  : 0\\nFailed Disks    : 0\\nMemory Correctable Errors   : 0\\nMemory Uncorrectable Errors : 0\\nExit Code: 0x00\\n' ;;\n"
                + "'-LDInfo -LALL -aAll') echo 'Exit Code: 0x00' ;;\n"
                + "'-PDList -aAll') printf 'Adapter #0\\n\\nEnclosure Device ID: 32\\nSlot Number: 0\\nDevice Id: 4\\nMedia Error Count: 0\\n"
                + "Other Error Count: 0\\nFirmware state: Online, Spun Up\\nDrive Temperature :55C (131.00 F)\\n\\nExit Code: 0x00\\n' ;;\n"
                + "'-AdpBbuCmd -aALL') printf 'BBU status for Adapter: 0\\nTemperature: 30 C\\n  Temperature : OK\\n  Learn Cycle Status : OK\\n"
                + "  Battery Pack Missing : No\\n  Battery Replacement required : No\\nRelative State of Charge: 30 %%\\nExit Code: 0x00\\n' ;;\n"
                + "*) echo \"Invalid input at or near token $1\"; echo 'Exit Code: 0x01'; exit 1 ;;\nesac\n");
            var agent = AgentRunTests.setUp(new MegaRaidCLICheckAgent(), new TestLink(), new Dictionary<string, string>
                { ["utilityPath"] = cli, ["ignoreMissingBattery"] = "true", ["maxHDDTemp"] = "40" });

            var result = agent.execute();

            Assert.Equal(ResultState.UNKNOWN, result.State);
            Assert.Equal(0, (int)result.toJson()["data"]["adaptInfo"][0]["succCnt"]);
            Directory.Delete(Path.GetDirectoryName(cli), true);
        }

        [Fact]
        public void Storcli_battery_without_gas_gauge_block_is_still_judged()
        {
            // Every query but the battery one answers with the controller, which has no drives,
            // no virtual disks and no energy pack.
            var ctrl = "{\"Controllers\":[{\"Command Status\":{\"Controller\":0,\"Status\":\"Success\"},\"Response Data\":{"
                + "\"Basics\":{\"Controller\":0,\"Model\":\"PERC H730\"},\"Status\":{\"Controller Status\":\"Optimal\","
                + "\"Memory Correctable Errors\":0,\"Memory Uncorrectable Errors\":0},\"HwCfg\":{\"BBU\":\"Present\"}}}]}";
            var bbu = "{\"Controllers\":[{\"Command Status\":{\"Controller\":0,\"Status\":\"Success\"},\"Response Data\":{"
                + "\"BBU_Info\":[{\"Property\":\"Battery State\",\"Value\":\"Failed\"},{\"Property\":\"Temperature\",\"Value\":\"30C\"}],"
                + "\"BBU_Firmware_Status\":[{\"Property\":\"Temperature\",\"Value\":\"OK\"},{\"Property\":\"Learn Cycle Status\",\"Value\":\"OK\"}]}}]}";
            var cli = AgentRunTests.fakeTool("storcli.exe", "#!/bin/sh\ncase \"$*\" in\n"
                + "'/call/bbu show all J') echo '" + bbu + "' ;;\n"
                + "*) echo '" + ctrl + "' ;;\nesac\n");
            var agent = AgentRunTests.setUp(new MegaRaidCLICheckAgent(), new TestLink(),
                new Dictionary<string, string> { ["utilityPath"] = cli });

            var result = agent.execute();

            Assert.Equal(ResultState.UNKNOWN, result.State);
            Assert.Contains("Battery State error: Failed", result.Message);
            Directory.Delete(Path.GetDirectoryName(cli), true);
        }
    }
}
