using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using QuaneVex.Agents.SSHConnectionAgent;
using QuaneVex.DataTypes.Events;
using Xunit;

namespace SSH.Tests
{
    public class SSHConnectionAgentTests
    {
        [Fact]
        public void SSHConnectionAgent_logs_on_with_key_and_fails_with_wrong_password()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sshtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int port = freePort();
            run("/usr/bin/ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/host");
            run("/usr/bin/ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/user");
            File.Copy(dir + "/user.pub", dir + "/authorized_keys");
            File.WriteAllText(dir + "/sshd_config",
                "ListenAddress 127.0.0.1\nPort " + port + "\nHostKey " + dir + "/host\nAuthorizedKeysFile " + dir +
                "/authorized_keys\nPidFile " + dir + "/sshd.pid\nStrictModes no\nUsePAM no\nPasswordAuthentication yes\n" +
                "PermitRootLogin prohibit-password\n");
            Directory.CreateDirectory("/run/sshd");

            using (Process sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + dir + "/sshd_config")
                { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    waitForPort(port);
                    string user = Environment.UserName;

                    ExecuteEventArgs ok = runAgent(new Dictionary<string, string>
                    {
                        ["sshServer"] = "127.0.0.1", ["port"] = port.ToString(), ["username"] = user,
                        ["password"] = "", ["keyForAuthentication"] = dir + "/user"
                    });
                    Assert.Equal("Successfully connected to the ssh server", ok.Message);
                    // The check leaves no session open behind it.
                    Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                        c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);

                    ExecuteEventArgs denied = runAgent(new Dictionary<string, string>
                    {
                        ["sshServer"] = "127.0.0.1", ["port"] = port.ToString(), ["username"] = user,
                        ["password"] = "not-the-password"
                    });
                    Assert.True(denied.Error, denied.Message);
                    Assert.Contains("denied", denied.Message, StringComparison.OrdinalIgnoreCase);
                }
                finally
                {
                    sshd.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }

        private static ExecuteEventArgs runAgent(Dictionary<string, string> settings)
        {
            SSHConnectionAgent agent = new SSHConnectionAgent();
            agent.Guid = Guid.NewGuid().ToString();
            agent.ContainerId = "C-test";
            agent.Parameter = settings;
            ExecuteEventArgs received = null;
            agent.ExecuteSuccessFinishEvent += (s, e) => received = e;
            agent.ExecuteFailedFinishEvent += (s, e) => received = e;

            agent.action();

            Assert.NotNull(received);
            Assert.Equal(agent.Guid, received.AgentId);
            return received;
        }

        internal static int freePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static void waitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("sshd did not start on port " + port);
        }

        internal static void run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
