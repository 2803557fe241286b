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
        /// <summary>
        /// A plain HTTP server on 127.0.0.1 (or the given address) that answers every request with
        /// 200 and the body that answer gives for the request line.
        /// </summary>
        internal static TcpListener startHttp(Func<string, string> answer, string contentType = "text/plain", IPEndPoint at = null)
        {
            var listener = new TcpListener(at ?? new IPEndPoint(IPAddress.Loopback, 0));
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
                            string first = reader.ReadLine();
                            string line;
                            while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }
                            var body = Encoding.UTF8.GetBytes(answer(first));
                            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Answers every request with 200, the way a forward proxy relays a good page.</summary>
        private static TcpListener startProxy()
        {
            return startHttp(request => "ok");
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
