using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Communicator.Message;
using QuaneVex.Client.Communicator.Push;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.Utilities;
using Xunit;

namespace ClientLibs.Tests {
    public class CommunicatorTests {
        private static ClientContainerProperties props() {
            var p = new ClientContainerProperties();
            p.CustomerNr = 12345678;
            p.SecretKey = "s3cret";
            p.ContainerId = "C-0001";
            return p;
        }

        private static bool signed(FakeServer.Request r) {
            return ContainerSignature.isValid(r.Headers["X-SE-Auth-Customer"], r.Headers["X-SE-Auth-Container"], r.Headers["X-SE-Auth-Time"],
                r.Headers["X-SE-Auth-Nonce"], r.Headers["X-SE-Auth-Signature"], 12345678, "s3cret");
        }

        [Fact]
        public void NotifyReachesTheQueueAsSignedJsonWithDataAsAJsonString() {
            using (var server = new FakeServer(r => Tuple.Create(200, "{}"))) {
                var dispatcher = new RestDispatcher(new ContainerSignatureInterceptor(props()));
                Assert.True(QueueCommunicator.Instance.connect(server.Url, "C-0001", 12345678, "s3cret", dispatcher));
                var connect = server.next(r => r.Path == "/3/connect/C-0001");
                Assert.Equal("POST", connect.Method);
                Assert.True(signed(connect));

                QueueCommunicator.Instance.send(new NotifyMessage(12345678, "A-1", true, false, "disk full", null, "{\"main\":1}", "abc"));

                var notify = server.next(r => r.Path == "/3/notify/C-0001");
                Assert.True(signed(notify));
                Assert.StartsWith("application/json", notify.Headers["Content-Type"]);
                var body = JObject.Parse(notify.Body);
                Assert.Equal("12345678", (string)body["customer"]);
                var data = JObject.Parse((string)body["data"]);
                Assert.Equal("A-1", (string)data["guid"]);
                Assert.True((bool)data["error"]);
                Assert.False((bool)data["forceError"]);
                Assert.Equal("disk full", (string)data["message"]);
                Assert.Equal("abc", (string)data["stateHash"]);
                Assert.True((long)data["utcMs"] > 0);
            }
        }

        [Fact]
        public void OnlyStatus200CountsAsSuccessAndASignatureIsNotAcceptedTwice() {
            using (var server = new FakeServer(r => r.Path == "/created" ? Tuple.Create(201, "{\"id\":1}") : Tuple.Create(200, "{\"id\":2}"))) {
                var dispatcher = new RestDispatcher(new ContainerSignatureInterceptor(props()));
                var created = dispatcher.post(server.Url, "/created", new System.Collections.Generic.Dictionary<string, object> { { "a", 1 } });
                Assert.False(created.IsOK);
                Assert.Equal(System.Net.HttpStatusCode.Created, created.HttpStatus);

                var ok = dispatcher.get(server.Url, "/ok");
                Assert.True(ok.IsOK);
                Assert.Equal(2, (int)JObject.Parse(ok.Body)["id"]);

                var request = server.next(r => r.Path == "/ok");
                Assert.True(signed(request));
                Assert.False(signed(request));
            }
        }

        private sealed class Urls : QuaneVex.Interfaces.ICloudUrls {
            public Urls(string url) { Config = Queue = Push = url; }
            public string Config { get; }
            public string Queue { get; }
            public string Push { get; }
        }

        [Fact]
        public void AgentSettingsLongerThanOneReadKeepTheirUmlauts() {
            string settings = "{\"name\":\"" + new string('\u00e4', 1000) + "\"}";
            using (var server = new FakeServer(r => Tuple.Create(200, settings)))
            using (var occ = new OccCommunicator(new Urls(server.Url), props(), new RestDispatcher(new ContainerSignatureInterceptor(props())))) {
                Assert.Equal(settings, occ.readAgentSettings("A-1"));
                var request = server.next(r => r.Path == "/masterServerController.action");
                Assert.Contains("method=readAgentSettings", request.Query);
            }
        }

        [Fact]
        public void APostToAServerThatRefusesTheConnectionReturnsAnError() {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            var dispatcher = new RestDispatcher(new ContainerSignatureInterceptor(props()));
            var withDictionary = dispatcher.post(url, "/3/notify/C-0001", new System.Collections.Generic.Dictionary<string, object> { { "a", 1 } });
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, withDictionary.HttpStatus);
            var withObject = dispatcher.put(url, "/3/notify/C-0001", new { a = 1 });
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, withObject.HttpStatus);
        }

        [Fact]
        public void ARestPathGoesToTheServerAndAnotherHostIsRejected() {
            RestConfig path = RemoteRestCallPreparator.prepare("/2/agents/C-0001", "https://occ.quanevex.de/", "https://occ.quanevex.de/");
            Assert.Equal("https://occ.quanevex.de/", path.url);
            Assert.Equal("2/agents/C-0001", path.path);
            Assert.True(path.addCredentials);

            Assert.Null(RemoteRestCallPreparator.prepare("//evil.example/2/agents", "https://occ.quanevex.de/", "https://occ.quanevex.de/").url);
        }

        [Fact]
        public void PushTextBecomesAGuiMessageAndIsAcknowledged() {
            int polls = 0;
            using (var server = new FakeServer(r => {
                if (r.Method == "GET" && r.Path == "/2/push/C-0001") {
                    // first poll: a JSON message list; later polls: nothing (after a short hold)
                    if (Interlocked.Increment(ref polls) == 1)
                        return Tuple.Create(200, "{\"data\":[{\"message\":\"A-1|REFRESH_ONLINE_PROPERTIES|{\\\"x\\\":\\\"a|b\\\"}|C-0001|M-7\"}]}");
                    Thread.Sleep(200);
                    return Tuple.Create(200, "");
                }
                return Tuple.Create(200, "{}");
            })) {
                var received = new System.Collections.Concurrent.BlockingCollection<GuiMessageEventArgs>();
                GuiMessageEventHandler<GuiMessageEventArgs> handler = (s, e) => received.Add(e);
                PushCommunicator.Instance.GuiMessageReceiveEvent += handler;
                try {
                    var dispatcher = new RestDispatcher(new ContainerSignatureInterceptor(props()));
                    PushCommunicator.Instance.connect(new PushConnectionInfo(server.Url, 12345678, "s3cret", "C-0001", 5000), dispatcher);

                    GuiMessageEventArgs msg;
                    Assert.True(received.TryTake(out msg, 10000));
                    Assert.Equal("A-1", msg.SenderGuid);
                    Assert.Equal(OCCControls.REFRESH_ONLINE_PROPERTIES, msg.OccControls);
                    Assert.Equal("{\"x\":\"a|b\"}", msg.Information);
                    Assert.Equal("C-0001", msg.ContainerGuid);
                    Assert.Equal("M-7", msg.MessageGuid);

                    var poll = server.next(r => r.Path == "/2/push/C-0001");
                    Assert.Contains("customer=12345678", poll.Query);
                    var ack = server.next(r => r.Path == "/2/push/C-0001/ack/M-7");
                    Assert.Equal("A-1", (string)JObject.Parse(ack.Body)["senderId"]);
                } finally {
                    PushCommunicator.Instance.GuiMessageReceiveEvent -= handler;
                    PushCommunicator.Instance.disconnect();
                }
            }
        }
    }
}
