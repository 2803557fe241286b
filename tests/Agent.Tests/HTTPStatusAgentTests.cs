using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuaneVex.Agents.HTTPStatusAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The HTTP status check against small HTTP servers on 127.0.0.1.</summary>
    public class HTTPStatusAgentTests
    {
        /// <summary>Answers every request with 200, the way a forward proxy relays a good page.</summary>
        private static TcpListener startProxy()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            string line;
                            while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }
                            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void A_proxy_with_port_and_no_credentials_carries_the_request()
        {
            var proxy = startProxy();
            try
            {
                var agent = AgentRunTests.setUp(new HTTPStatusAgent(), new TestLink(), new Dictionary<string, string>
                {
                    // A documentation address that nothing answers directly; requests to
                    // loopback would bypass any proxy.
                    ["website"] = "http://192.0.2.1/",
                    ["status"] = "200",
                    ["Proxy"] = "127.0.0.1",
                    ["ProxyPort"] = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString(),
                    ["timeout"] = "3000",
                });

                var result = agent.execute();

                Assert.True(result.State == ResultState.OK, result.Message);
                Assert.Contains("--OK: HTTP Status code is OK", result.Message);
            }
            finally
            {
                proxy.Stop();
            }
        }
    }
}
