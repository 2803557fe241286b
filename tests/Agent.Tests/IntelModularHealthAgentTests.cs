using System;
using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.IntelModularHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class IntelModularHealthAgentTests
    {
        /// <summary>
        /// Debian's snmpd config for a chassis with one CMM, one storage pool whose state the given
        /// line serves, one shared drive that is not applicable, one virtual disk, one spare and no
        /// SCM, switch, fan or power supply.
        /// </summary>
        private static string[] chassis(string poolStateLine)
        {
            return new[]
            {
                poolStateLine,
                "override .1.3.6.1.4.1.343.2.19.1.2.10.201.2.1.1.1 integer 1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.201.2.1.5.1 octet_str CMM1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.201.2.1.13.1 integer 2",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.201.2.1.14.1 integer 0",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.2.1 octet_str Pool1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.205.2.1.1.1 integer 1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.205.2.1.8.1 octet_str \"Not Applicable\"",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.205.2.1.9.1 octet_str \"Not Applicable\"",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.204.1.1.2.1 integer 0",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.204.1.1.5.1 octet_str SCM",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.6.1.2.1 octet_str VD1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.6.1.5.1 octet_str OK",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.6.1.6.1 octet_str OK",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.7.1.4.1 integer 0",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.8.1.1.1 integer 1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.8.1.2.1 octet_str OK",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.208.8.1.3.1 integer 1",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.203.1.1.2.1 integer 0",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.203.1.1.5.1 octet_str Switch",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.2.1 integer 0",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.5.1 octet_str Fan",
                "override .1.3.6.1.4.1.343.2.19.1.2.10.27.0 integer 0",
            };
        }

        [Fact]
        public void A_storage_fault_gone_by_the_second_pass_leaves_the_check_OK()
        {
            // The pool reads Degraded for the first 8 s after it is first asked, then OK.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var pool = AgentRunTests.fakeTool("pool.sh", "#!/bin/sh\n"
                + "oid=.1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.3.1\n"
                + "[ -f " + dir + "/first ] || date +%s > " + dir + "/first\n"
                + "state=OK; [ $(( $(date +%s) - $(cat " + dir + "/first) )) -lt 8 ] && state=Degraded\n"
                + "if [ \"$1\" = -g ] && [ \"$2\" = $oid ] || [ \"$1\" = -n ] && [ \"$2\" = .1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.3 ]; then\n"
                + "  printf '%s\\nstring\\n%s\\n' $oid $state\nfi\n");
            var ip = "127.0.172." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", chassis("pass .1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.3 " + pool), () =>
            {
                var agent = AgentRunTests.setUp(new IntelModularHealthAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                var result = agent.execute();

                Assert.True(result.State == ResultState.OK, result.ToString());
                Assert.Single(result.toJson()["data"]["storage"]);
            });
            Directory.Delete(dir, true);
            Directory.Delete(Path.GetDirectoryName(pool), true);
        }

        [Fact]
        public void A_second_run_reports_only_its_own_text()
        {
            var ip = "127.0.172." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", chassis("override .1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.3.1 octet_str OK"), () =>
            {
                var agent = AgentRunTests.setUp(new IntelModularHealthAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                agent.execute();
                var result = agent.execute();

                Assert.Equal(result.Message.IndexOf("*******CMM*******"), result.Message.LastIndexOf("*******CMM*******"));
            });
        }
    }
}
