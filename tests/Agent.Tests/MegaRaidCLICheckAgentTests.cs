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
    }
}
