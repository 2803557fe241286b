// The client's MasterContainerRestCommunicator (MCRC) against the real OCC connector REST server (316
// MasterContainerHttpServer on the Nancy replacement) on 127.0.0.1, in restAuthMode=enforce: validateSecret,
// register and the push envelope, then RestAccessFilter's signature and source rules.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Container.MasterContainerNS.ClientPush;
using QuaneVex.Client.Controller.MasterContainerNS;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Interfaces.ClientPush;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Container;
using QuaneVex.Utilities;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// The OCC side of the connector, seen from its REST server: the container registers with the OCC
    /// (here an id of its own), push messages come from the real ClientPushManager, and what reaches
    /// it is recorded. Members the tested routes do not call are not needed.
    /// </summary>
    public class OccSideContainer : IMasterContainer
    {
        public readonly ConcurrentQueue<ContainerInfo> Registered = new ConcurrentQueue<ContainerInfo>();
        public readonly ConcurrentQueue<string> Acks = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Heartbeats = new ConcurrentQueue<string>();

        public string checkSecretKey(string name) => name;
        public string registerClientContainer(ContainerInfo containerInfo)
        {
            Registered.Enqueue(containerInfo);
            return "CC-" + Registered.Count;
        }
        public Task<IClientPushMessage> pullClientPushMessage(string containerId) => ClientPushManager.Instance.pull(containerId);
        public bool sendHeartbeat(string containerId) { Heartbeats.Enqueue(containerId); ClientPushManager.Instance.heartbeat(containerId); return true; }
        public void sendKeepRemoteActionAlive(string messageId, string guid, string senderGuid) => Acks.Enqueue($"{messageId} {guid} {senderGuid}");
        public UpdateInfo getUpdateInfo(int currVersion) => new UpdateInfo(5, currVersion < 5);

        public bool attachClientContainer(string clientContainerId, QuaneVex.Interfaces.Remote.IRemoteClientContainer communicator, ContainerInfo containerInfo) => throw new NotSupportedException();
        public bool startUpdate(string containerUrl) => throw new NotSupportedException();
        public string loadSettings(string containerId) => throw new NotSupportedException();
        public string loadSettings(string containerId, string agentId) => throw new NotSupportedException();
        public JArray loadJsonSettings(string containerId) => throw new NotSupportedException();
        public JArray loadJsonSettings(string containerId, string agentId) => throw new NotSupportedException();
        public void sendRemoteInformation(string messageId, string containerId, string agentId, string information) => throw new NotSupportedException();
        public void sendRemoteActionResult(string messageId, string guid, string senderGuid, bool success, string msg) => throw new NotSupportedException();
        public void sendRemoteActionResult(string messageId, string guid, string senderGuid, bool success, string msg, JArray data) => throw new NotSupportedException();
        public bool sendMeasurements(string measurementsJSON) => throw new NotSupportedException();
        public bool uploadAgentShadows(string containerId, string shadows) => throw new NotSupportedException();
        public bool updateInventory(string containerId, JObject data, bool isChangeset) => throw new NotSupportedException();
        public void sendCleanShutdown(string containerId) => throw new NotSupportedException();
        public bool reportAgentError(AgentInfo agent) => throw new NotSupportedException();
        public string sendOCCMessage(HttpRequest req) => throw new NotSupportedException();
        public string sendHttpMessage(HttpRequest req) => throw new NotSupportedException();
        public string findFiledepot() => throw new NotSupportedException();
        public string getProxyData() => throw new NotSupportedException();
        public ProxyConfig getProxyConfig() => throw new NotSupportedException();
        public IRestResult restPost(string url, Dictionary<string, object> data) => throw new NotSupportedException();
        public IRestResult restPut(string url, Dictionary<string, object> data) => throw new NotSupportedException();
        public IRestResult restGet(string url, Dictionary<string, object> data) => throw new NotSupportedException();
    }

    /// <summary>One connector REST server for the class (its settings are static in MasterContainerHttpServer).</summary>
    public sealed class ConnectorServer
    {
        public const int Customer = 12345678;
        public const string Secret = "s3cret";

        public ConnectorServer()
        {
            // outside hosts the client asks on its own (api.ipify.org) go to a closed local port
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            int port = FreePort();
            var props = new MasterContainerProperties {
                CustomerNr = Customer, SecretKey = Secret, ContainerId = "MAC-1",
                PortList = new List<int> { port }, DisableRestSsl = true,
                RestAuthMode = RestAuthMode.enforce, RestIpWhitelist = string.Empty
            };
            Server = new MasterContainerHttpServer(props, Container, new Enigma(Customer.ToString(), Secret));
            Url = $"http://127.0.0.1:{port}/";
        }

        public OccSideContainer Container { get; } = new OccSideContainer();
        public MasterContainerHttpServer Server { get; }
        public string Url { get; }

        public MasterContainerRestCommunicator Client(string containerId, string secret = Secret) =>
            new MasterContainerRestCommunicator(
                new ClientContainerProperties { CustomerNr = Customer, SecretKey = secret, ContainerId = containerId },
                new MasterContainerRestUrls(Url), null, true);

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    public class ConnectorWireTests : IClassFixture<ConnectorServer>
    {
        private readonly ConnectorServer connector;

        public ConnectorWireTests(ConnectorServer connector)
        {
            this.connector = connector;
        }

        [Fact]
        public void ValidateSecretAcceptsTheConnectorOfTheSameCustomerAndKey()
        {
            Assert.True(connector.Client("").checkSecretKey());
            // another key signs and encrypts differently: the connector refuses it
            Assert.False(connector.Client("", "other-key").checkSecretKey());
        }

        [Fact]
        public void RegisterThroughTheConnectorReturnsTheIdTheOccGave()
        {
            var result = connector.Client("").registerClientContainer();

            Assert.True(result.Success);
            Assert.StartsWith("CC-", result.ContainerId);
            ContainerInfo sent = Assert.Single(connector.Container.Registered);
            Assert.Equal(Environment.MachineName, sent.extended.Name);
            Assert.Equal(ConnectorServer.Customer, sent.customerNr);
        }

        [Fact]
        public void PushMessageQueuedOnTheConnectorReachesTheClientAndIsAcked()
        {
            const string id = "CC-push";
            var received = new TaskCompletionSource<GuiMessageEventArgs>();
            GuiMessageEventHandler<GuiMessageEventArgs> handler = (s, e) => received.TrySetResult(e);
            PushCommunicator.Instance.GuiMessageReceiveEvent += handler;
            try
            {
                connector.Client(id).connect();   // POST /3/connect registers the container, then the push poll starts
                Assert.True(ClientPushManager.Instance.isRegistered(id));
                // the poll names the container in ids (its heartbeat), then waits in ClientPushManager.pull,
                // which reads the queue only when an enqueue wakes it
                Assert.True(SpinWait.SpinUntil(() => connector.Container.Heartbeats.Contains(id), TimeSpan.FromSeconds(10)));
                Thread.Sleep(1000);
                Assert.True(ClientPushManager.Instance.enqueue(id,
                    new ClientPushMessage("m-1", "REFRESH_CONTAINER_SETTINGS", "a|b", "sender-7", id)));

                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(20)), "no push message reached the client");
                GuiMessageEventArgs msg = received.Task.Result;
                Assert.Equal(OCCControls.REFRESH_CONTAINER_SETTINGS, msg.OccControls);
                Assert.Equal("a|b", msg.Information);
                Assert.Equal("sender-7", msg.SenderGuid);
                Assert.Equal(id, msg.ContainerGuid);
                Assert.Equal("m-1", msg.MessageGuid);

                // the client acks at once; the connector passes it on (on a pool thread)
                SpinWait.SpinUntil(() => connector.Container.Acks.Contains($"m-1 {id} sender-7"), TimeSpan.FromSeconds(10));
                Assert.Contains($"m-1 {id} sender-7", connector.Container.Acks);
            }
            finally
            {
                PushCommunicator.Instance.GuiMessageReceiveEvent -= handler;
                PushCommunicator.Instance.disconnect();
            }
        }

        [Fact]
        public void APushMessageReachesTheNewPollWhenTheClientPollsAgain()
        {
            const string id = "CC-repoll";
            ClientPushManager.Instance.register(id);
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    var first = ClientPushManager.Instance.pull(id);
                    Thread.Sleep(300);
                    // a second poll of the same container ends the first one
                    var second = ClientPushManager.Instance.pull(id);
                    Assert.True(first.Wait(TimeSpan.FromSeconds(5)));
                    Assert.Null(first.Result);
                    Thread.Sleep(300);

                    Assert.True(ClientPushManager.Instance.enqueue(id,
                        new ClientPushMessage("m-" + i, "REFRESH_CONTAINER_SETTINGS", "x", "sender-8", id)));
                    Assert.True(second.Wait(TimeSpan.FromSeconds(5)), "the message did not reach the new poll");
                    Assert.Equal("m-" + i, second.Result.MessageId);
                }
            }
            finally
            {
                ClientPushManager.Instance.unregister(id);
            }
        }

        [Fact]
        public void UnsignedRequestsAreRefusedInEnforceModeExceptOnThePublicPaths()
        {
            using (var http = new HttpClient())
            {
                var heartbeat = http.PostAsync(connector.Url + "2/container/CC-1/heartbeat",
                    new StringContent("{}", Encoding.UTF8, "application/json")).Result;
                Assert.Equal(HttpStatusCode.Unauthorized, heartbeat.StatusCode);

                // /2/update needs no signature; it answers in the client's names
                var update = http.GetAsync(connector.Url + "2/update/CC-1?installedVersion=1").Result;
                Assert.Equal(HttpStatusCode.OK, update.StatusCode);
                JObject body = JObject.Parse(update.Content.ReadAsStringAsync().Result);
                Assert.Equal(5, (int)body["availableVersion"]);
                Assert.True((bool)body["update"]);
            }
        }

        [Theory]
        [InlineData("127.0.0.1", "", true)]
        [InlineData("192.168.1.20", "", true)]
        [InlineData("::ffff:10.1.2.3", "", true)]
        [InlineData("203.0.113.9", "", false)]
        [InlineData("203.0.113.9", "198.51.100.1,203.0.113.*", true)]
        public void SourceAddressRule(string remote, string whitelist, bool allowed)
        {
            Assert.Equal(allowed, RestAccessFilter.isAllowedSource(whitelist, remote));
        }
    }
}
