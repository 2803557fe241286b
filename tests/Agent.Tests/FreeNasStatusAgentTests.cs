using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuaneVex.Agents.FreeNasStatusAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The FreeNAS check over SSH.</summary>
    public class FreeNasStatusAgentTests
    {
        private const string DF = "Filesystem Size Used Avail Capacity Mounted on\n" +
            "freenas-boot/ROOT/default 14G 1.2G 13G 8% /\n" +
            "tank 3.5T 1.1T 2.4T 31% /mnt/tank\n";

        [Fact]
        public void Without_a_port_the_check_connects_on_the_default_port()
        {
            var agent = AgentRunTests.setUp(new FreeNasStatusAgent(), new TestLink(), new Dictionary<string, string>
                { ["ip"] = "127.0.0.1", ["user"] = "admin", ["password"] = "pw" });

            var result = agent.execute();

            Assert.Equal(ResultState.Error, result.State);
            Assert.NotNull(result.toJson()["data"]["sshConErr"]);
        }

        [Fact]
        public void Each_pool_in_the_ignore_list_is_ignored()
        {
            string zpool =
                "  pool: backup\n state: DEGRADED\nconfig:\n\n\tNAME        STATE     READ WRITE CKSUM\n" +
                "\tbackup      DEGRADED     0     0     0\n\t  ada2p2    FAULTED      0     0     0\n\n" +
                "errors: No known data errors\n\n" +
                "  pool: tank\n state: ONLINE\nconfig:\n\n\tNAME        STATE     READ WRITE CKSUM\n" +
                "\ttank        ONLINE       0     0     0\n\t  ada1p2    ONLINE       0     0     0\n\n" +
                "errors: No known data errors\n";

            Result result = runOnFreeNas(zpool, DF, "", "backup|,|old");

            Assert.True(result.State == ResultState.OK, result.Message);
        }

        [Fact]
        public void A_full_root_mount_is_reported_when_another_mount_is_ignored()
        {
            string zpool = "  pool: tank\n state: ONLINE\nconfig:\n\n\tNAME        STATE     READ WRITE CKSUM\n" +
                "\ttank        ONLINE       0     0     0\n\n" + "errors: No known data errors\n";
            string df = "Filesystem Size Used Avail Capacity Mounted on\n" +
                "freenas-boot/ROOT/default 14G 13.5G 0.5G 96% /\n" +
                "backup 3.5T 3.4T 0.1T 97% /mnt/backup\n";

            Result result = runOnFreeNas(zpool, df, "/mnt/backup", "");

            Assert.True(result.State == ResultState.Error, result.Message);
            Assert.Contains("--Error: disk /, Usage is too high: 96%", result.Message);
        }

        /// <summary>
        /// Runs the agent against Debian's sshd on 127.0.0.1, whose shell answers each line typed
        /// with the next output of a FreeNAS session: zpool status, then df -h.
        /// </summary>
        private static Result runOnFreeNas(string zpool, string df, string ignoreDisks, string ignorePools)
        {
            string dir = Path.Combine(Path.GetTempPath(), "freenastest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "/zpool", zpool);
            File.WriteAllText(dir + "/df", df);
            File.WriteAllText(dir + "/shell", "#!/bin/sh\nprintf '[root@freenas ~]# '\nfor f in " + dir + "/zpool " + dir +
                "/df; do read line || exit 0; cat $f; printf '[root@freenas ~]# '; done\nread line\n");
            // root logs on with the password "pw" from this shadow, mounted for sshd alone.
            File.WriteAllText(dir + "/shadow", "root:$6$freenas$mPBob0kfh41U2P435imPPRX/XXXbDUL/VX1KGFZlP3Fq2D5PgtlUbqVSDtiWN0K5pzBI1KOmRYcQHzpDJX4G1/:20228:0:99999:7:::\n");
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            File.WriteAllText(dir + "/sshd_config", "ListenAddress 127.0.0.1\nPort " + port + "\nHostKey " + dir +
                "/host\nPidFile " + dir + "/sshd.pid\nStrictModes no\nUsePAM no\nPasswordAuthentication yes\n" +
                "PermitRootLogin yes\nForceCommand /bin/sh " + dir + "/shell\n");
            Directory.CreateDirectory("/run/sshd");
            Process.Start("/usr/bin/ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/host").WaitForExit();

            using (Process sshd = Process.Start(new ProcessStartInfo("/usr/bin/unshare", "-m /bin/sh -c \"mount --bind " + dir +
                "/shadow /etc/shadow && exec /usr/sbin/sshd -D -e -f " + dir + "/sshd_config\"") { UseShellExecute = false }))
            {
                try
                {
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            using (new TcpClient("127.0.0.1", port)) break;
                        }
                        catch (SocketException)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    var agent = AgentRunTests.setUp(new FreeNasStatusAgent(), new TestLink(), new Dictionary<string, string>
                    {
                        ["ip"] = "127.0.0.1", ["port"] = port.ToString(), ["user"] = "root", ["password"] = "pw",
                        ["ignoreDisks"] = ignoreDisks, ["ignorePools"] = ignorePools
                    });
                    return agent.execute();
                }
                finally
                {
                    sshd.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
