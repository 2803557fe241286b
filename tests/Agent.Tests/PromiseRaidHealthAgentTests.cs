using System;
using System.Collections.Generic;
using System.IO;
using QuaneVex.DataTypes.Events;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Promise RAID check against a stand-in cliib that answers each -C command.</summary>
    public class PromiseRaidHealthAgentTests
    {
        [Fact]
        public void Healthy_controller_reports_every_section_OK()
        {
            // Each table ends with a blank line, as the tool prints it. A command it does not
            // know gets an error on standard error and no output.
            var cli = AgentRunTests.fakeTool("cliib.exe", "#!/bin/sh\ncase \"$2\" in\n"
                + "'ctrl -a list') printf 'CId  Alias   OpStatus  ReadinessStatus\\n=====================================\\n0    Ctrl0   OK        Active\\n\\n' ;;\n"
                + "'array -a list') printf 'DaId  Alias  OpStatus  CfgCapacity  FreeCapacity\\n=====================================\\n0     DA0    OK        499GB        0GB\\n\\n' ;;\n"
                + "'battery -a list') printf 'BId  Status  EstimatedHoldTime\\n=====================================\\n0    OK      72\\n\\n' ;;\n"
                + "'phydrv -a list') printf 'PdId  Model   Type  CfgCapacity  OpStatus\\n=====================================\\n1     ST3500  SATA  499GB        OK\\n\\n' ;;\n"
                + "'logdrv -a list') printf 'LdId  Alias  OpStatus  Capacity  RAID\\n=====================================\\n0     LD0    OK        499GB     RAID1\\n\\n' ;;\n"
                + "'enclosure -a list') printf 'EncId  EnclosureType  Status\\n=====================================\\n1      J630s          OK\\n\\n' ;;\n"
                + "*) echo \"Error (0x4006): Invalid setting parameters\" >&2; exit 1 ;;\nesac\n");
            var agent = AgentRunTests.setUp(new QuaneVex.Agents.PromiseRaidHealthAgent.PromiseRaidHealthAgent(), new TestLink(),
                new Dictionary<string, string> { ["path"] = cli });
            ExecuteEventArgs succeeded = null, failed = null;
            agent.ExecuteSuccessFinishEvent += (s, e) => succeeded = e;
            agent.ExecuteFailedFinishEvent += (s, e) => failed = e;

            agent.action();
            Directory.Delete(Path.GetDirectoryName(cli), true);

            Assert.True(failed == null, failed?.Message);
            Assert.NotNull(succeeded);
            Assert.Contains("Controller Status are OK", succeeded.Message);
            Assert.Contains("Physical devices are OK", succeeded.Message);
            Assert.Contains("Logical devices are OK", succeeded.Message);
        }
    }
}
