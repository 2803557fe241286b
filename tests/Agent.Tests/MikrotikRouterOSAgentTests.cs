using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuaneVex.Agents.MikrotikRouterOSAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>MikrotikRouterOSAgent against a RouterOS API on 127.0.0.1:8728.</summary>
    public class MikrotikRouterOSAgentTests
    {
        [Theory]
        // A virtual router (CHR) answers /system/routerboard/print with routerboard=false and no
        // firmware fields.
        [InlineData(new[] { "!re", "=routerboard=false" }, "7.12.1 (stable)")]
        // Firmware still at the factory 6.48 while RouterOS runs 6.48.6.
        [InlineData(new[] { "!re", "=routerboard=true", "=current-firmware=6.48", "=factory-firmware=6.48", "=upgrade-firmware=6.48" }, "6.48.6 (long-term)")]
        public void MikrotikRouterOSAgent_still_reports_cpu_and_ram_when_the_firmware_check_cannot_run(string[] routerboard, string version)
        {
            var replies = new Dictionary<string, string[][]>
            {
                ["/system/routerboard/print"] = new[] { routerboard },
                ["/system/resource/print"] = new[] { new[] { "!re", "=free-memory=805306368", "=total-memory=1073741824", "=cpu-load=12", "=version=" + version } }
            };
            using (var router = new RouterOsApi(replies))
            {
                var agent = AgentRunTests.setUp(new MikrotikRouterOSAgent(), new TestLink(),
                    new Dictionary<string, string> { ["ip"] = "127.0.0.1", ["username"] = "admin", ["pwd"] = "secret" });

                var result = agent.execute();

                Assert.NotNull(result.toJson()["data"]["perfInfo"]);
                Assert.Contains("--OK: CPU usage is OK, 12 %", result.Message);
                Assert.Contains("--OK: RAM usage is OK, 25 %", result.Message);
            }
        }

        [Fact]
        public void MikrotikRouterOSAgent_fails_when_cpu_and_ram_cannot_be_read()
        {
            // The user may log in but not read /system/resource.
            var replies = new Dictionary<string, string[][]>
            {
                ["/system/routerboard/print"] = new[] { new[] { "!re", "=routerboard=false" } },
                ["/system/resource/print"] = new[] { new[] { "!trap", "=message=not enough permissions (9)" } }
            };
            using (var router = new RouterOsApi(replies))
            {
                var agent = AgentRunTests.setUp(new MikrotikRouterOSAgent(), new TestLink(),
                    new Dictionary<string, string> { ["ip"] = "127.0.0.1", ["username"] = "admin", ["pwd"] = "secret" });

                var result = agent.execute();

                Assert.Equal(ResultState.Error, result.State);
                Assert.Contains("not enough permissions (9)", result.Message);
            }
        }

        /// <summary>Answers each command sentence with its listed replies and a closing !done.</summary>
        private sealed class RouterOsApi : System.IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 8728);
            private readonly Dictionary<string, string[][]> replies;

            public RouterOsApi(Dictionary<string, string[][]> replies)
            {
                this.replies = replies;
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Talk(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }

            private void Talk(TcpClient client)
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    try
                    {
                        while (true)
                        {
                            List<string> sentence = ReadSentence(stream);
                            string[][] rows;
                            if (sentence.Count > 0 && replies.TryGetValue(sentence[0], out rows))
                            {
                                foreach (string[] row in rows) WriteSentence(stream, row);
                            }
                            WriteSentence(stream, new[] { "!done" });
                        }
                    }
                    catch (System.IO.IOException) { }
                    catch (System.ObjectDisposedException) { }
                }
            }

            private static List<string> ReadSentence(NetworkStream stream)
            {
                var words = new List<string>();
                while (true)
                {
                    int len = ReadByte(stream);
                    if ((len & 0x80) != 0) len = ((len & 0x3F) << 8) | ReadByte(stream);
                    if (len == 0) return words;
                    byte[] data = new byte[len];
                    for (int read = 0; read < len;)
                    {
                        int n = stream.Read(data, read, len - read);
                        if (n <= 0) throw new System.IO.IOException("closed");
                        read += n;
                    }
                    words.Add(Encoding.UTF8.GetString(data));
                }
            }

            private static int ReadByte(NetworkStream stream)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new System.IO.IOException("closed");
                return b;
            }

            private static void WriteSentence(NetworkStream stream, IEnumerable<string> words)
            {
                foreach (string word in words.Concat(new[] { string.Empty }))
                {
                    byte[] data = Encoding.UTF8.GetBytes(word);
                    byte[] prefix = data.Length < 0x80 ? new[] { (byte)data.Length } : new[] { (byte)((data.Length >> 8) | 0x80), (byte)data.Length };
                    stream.Write(prefix, 0, prefix.Length);
                    stream.Write(data, 0, data.Length);
                }
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
