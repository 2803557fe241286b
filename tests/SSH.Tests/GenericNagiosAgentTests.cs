using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuaneVex.Agents.GenericNagiosAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace SSH.Tests
{
    /// <summary>The Nagios agent runs a plugin over ssh on Debian's sshd and reads its perf data.</summary>
    public class GenericNagiosAgentTests
    {
        [Fact]
        public void Decimal_perf_value_with_a_dot_is_read_as_a_decimal()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nagiostest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int port = SSHConnectionAgentTests.freePort();
            SSHConnectionAgentTests.run("/usr/bin/ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/host");
            SSHConnectionAgentTests.run("/usr/bin/ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/user");
            File.Copy(dir + "/user.pub", dir + "/authorized_keys");
            File.WriteAllText(dir + "/sshd_config",
                "ListenAddress 127.0.0.1\nPort " + port + "\nHostKey " + dir + "/host\nAuthorizedKeysFile " + dir +
                "/authorized_keys\nPidFile " + dir + "/sshd.pid\nStrictModes no\nUsePAM no\n");
            Directory.CreateDirectory("/run/sshd");

            using (Process sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + dir + "/sshd_config")
                { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    SSHConnectionAgentTests.waitForPort(port);
                    var agent = new GenericNagiosAgent
                    {
                        Guid = Guid.NewGuid().ToString(),
                        ContainerId = "C-test",
                        Parameter = new Dictionary<string, string>
                        {
                            ["sshServer"] = "127.0.0.1", ["port"] = port.ToString(), ["username"] = Environment.UserName,
                            ["password"] = "unused", ["keyFile"] = dir + "/user",
                            ["nagiosCommand"] = "echo 'DISK OK - 2.5 MB used|used=2.5MB;;;;'"
                        }
                    };

                    Result result = agent.execute();

                    Assert.True(result.State == ResultState.OK, result.Message);
                    Assert.Equal(2.5 * 1024 * 1024, result.MeasurementValues.Values["used"].Value);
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
