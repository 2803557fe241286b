using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuaneVex.Agents.DomainExpirationAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class DomainExpirationAgentTests
    {
        [Fact]
        public void An_expired_domain_is_critical()
        {
            // A whois server on a loopback address of its own answers with an expiry date in the
            // past.
            var address = new IPAddress(new byte[] { 127, 0, 43, (byte)new Random().Next(2, 250) });
            var listener = new TcpListener(address, 43);
            listener.Start();
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    new StreamReader(stream).ReadLine();
                    var writer = new StreamWriter(stream);
                    writer.WriteLine("Domain Name: localhost");
                    writer.WriteLine("Registry Expiry Date: 2020-01-02T00:00:00Z");
                    writer.Flush();
                }
            });
            var agent = AgentRunTests.setUp(new DomainExpirationAgent(), new TestLink(), new Dictionary<string, string>
                { ["domain"] = "localhost", ["whoisserver"] = address.ToString(), ["customerthreshold"] = "30" });

            var result = agent.execute();
            server.Wait(5000);
            listener.Stop();

            Assert.True(result.State == ResultState.Critical, result.Message);
            Assert.Contains("ERROR: Domain localhost expires in -", result.Message);
        }
    }
}
