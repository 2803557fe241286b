using System;
using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.HPAcuCliCheckAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The HP array check against a stand-in ssacli that prints a fixed configuration.</summary>
    public class HPAcuCliCheckAgentTests
    {
        [Fact]
        public void Failed_array_stays_critical_when_its_MultiDomain_status_is_OK()
        {
            var cli = AgentRunTests.fakeTool("ssacli.exe", "#!/bin/sh\ncat <<'END'\n\n"
                + "Smart Array P420i in Slot 0 (Embedded)\n   Bus Interface: PCI\n   Slot: 0\n   Serial Number: 5001438\n"
                + "   Controller Status: OK\n   Cache Status: OK\n   Battery/Capacitor Status: OK\n   SATA NCQ Supported: True\n\n"
                + "   Array: A\n      Interface Type: SAS\n      Status: Failed Drive\n      MultiDomain Status: OK\n      Array Type: Data\n\n"
                + "END\n");
            var agent = AgentRunTests.setUp(new QuaneVex.Agents.HPAcuCliCheckAgent.HPAcuCliCheckAgent(), new TestLink(),
                new Dictionary<string, string> { ["utilityPath"] = cli });

            var result = agent.execute();
            var array = result.toJson()["data"]["arrInfo"][0]["items"][0];

            Assert.Equal(ResultState.Critical, result.State);
            Assert.Equal("Failed Drive", (string)array["arrStateStr"]);
            Assert.Equal((int)ResultState.Critical, (int)array["arrState"]);
            Directory.Delete(Path.GetDirectoryName(cli), true);
        }
    }
}
