using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ClientLibs.Tests;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Communicator.Message;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container;
using QuaneVex.Client.Container.ContainerNS;
using QuaneVex.Client.Container.PowerShell;
using QuaneVex.Client.Controller.MasterContainerNS;
using QuaneVex.Database;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Utilities;
using Xunit;

namespace Client.Tests {
    public class ClientTests {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private static ClientContainerProperties props(string url) {
            return new ClientContainerProperties { CustomerNr = 12345678, SecretKey = "s3cret", ConnectorUrl = url };
        }

        [Fact]
        public void RegistersWithTheCentralServerAndLoadsItsAgents() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string agents = Path.Combine(folder, "agents.json");
            File.WriteAllText(agents, "[{\"agentTypeName\":\"PingAgent\",\"id\":\"A-2\",\"name\":\"ping\",\"interval\":1,\"settings\":{\"ip\":\"127.0.0.1\"}}]");
            int port = FakeServer.freePort();
            var server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --agents \"{2}\" --customer 12345678 --secret-key s3cret --log \"{3}\"",
                Path.Combine(Root, "stubs/CentralServer/bin/Debug/CentralServer.dll"), port, agents, Path.Combine(folder, "received.log"))) { UseShellExecute = false });
            try {
                string url = "http://127.0.0.1:" + port + "/";
                var p = props(url);
                var client = new MasterContainerRestCommunicator(p, new MasterContainerRestUrls(url), null, true);
                for (int i = 0; i < 100 && !listening(port); i++) Thread.Sleep(100);

                Assert.True(client.checkSecretKey());
                var registration = client.registerClientContainer();
                Assert.True(registration.Success);
                p.ContainerId = registration.ContainerId;
                Assert.True(client.attachClientContainer());

                var loaded = new AgentLoader(new Enigma2(new Enigma("12345678", "s3cret"))).parseContainerSettings(client.loadJsonAgents(p.ContainerId)).Single();
                Assert.Equal("PingAgent", loaded.agentType);
                Assert.Equal(p.ContainerId, loaded.containerId);
                Assert.Equal("127.0.0.1", loaded.agentSettings.Single(s => s.key == "ip").value);
            } finally {
                server.Kill();
            }
        }

        private static bool listening(int port) {
            try {
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true;
            } catch (System.Net.Sockets.SocketException) {
                return false;
            }
        }

        [Fact]
        public void ThePowerShellManagerWritesTheDeamonWithTheInitAndDisposeScriptOfEachKind() {
            string folder = new DeamonInfo(ShellType.Normal, new PSInitArgs()).Location;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);

            Assert.NotNull(PowerShellManager.Instance);

            Assert.Equal(File.ReadAllText(Path.Combine(Root, "315_QuaneVexClientContainer/src/PowerShell/DeamonV3.ps1")), File.ReadAllText(Path.Combine(folder, "Deamon.ps1")));
            foreach (string kind in new[] { "Exchange", "VmWare", "Normal", "Office365" }) {
                Assert.True(File.Exists(Path.Combine(folder, "Init" + kind + ".ps1")), "Init" + kind);
                Assert.True(File.Exists(Path.Combine(folder, "Dispose" + kind + ".ps1")), "Dispose" + kind);
            }
        }

        [Fact]
        public void TheDeamonGetsAnAccountWithASpaceAsOneArgument() {
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(bin);
            string seen = Path.Combine(bin, "args");
            File.WriteAllText(Path.Combine(bin, "Powershell.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + seen + ".tmp; mv " + seen + ".tmp " + seen + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "Powershell.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            var initArgs = new PSInitArgs { Servername = "srv", Username = "John Smith", Password = "pw", Domain = "CORP" };
            try {
                PowerShellManager.Instance.addScriptToQueue("A-space", new byte[0], new Dictionary<string, object>(), initArgs, ShellType.Normal, new PSResult());
                for (int i = 0; i < 100 && !File.Exists(seen); i++) Thread.Sleep(100);

                var args = File.ReadAllLines(seen).ToList();
                Assert.Equal("John Smith", args[args.IndexOf("-username") + 1]);
            } finally {
                Environment.SetEnvironmentVariable("PATH", path);
                PowerShellManager.Instance.killDeamon(initArgs, ShellType.Normal);
            }
        }

        [Fact]
        public void StoppingADeamonReportsEveryWaitingItem() {
            var deamon = new DeamonInfo(ShellType.Normal, new PSInitArgs());
            var items = Enumerable.Range(0, 3).Select(i => new PSQueueItem { Id = "A-" + i, Result = new PSResult() }).ToList();
            foreach (var item in items) deamon.addToQueue(item);

            deamon.Stop(true);

            Assert.All(items, i => Assert.True(i.Result.WaitEvent.WaitOne(0), i.Id));
            Assert.All(items, i => Assert.Equal(QueueStatus.ERROR, i.Result.CurrentState));
        }

        private sealed class WaitingRun : QuaneVex.Interfaces.RemoteExecution.GenericExecutionInformation {
            public override bool IsService => false;
            public override bool AdministratorRequired => false;
            public override bool ValidCredentialsRequired => false;
            public override bool WaitForFinish => true;
            public override bool fullfillRequirements() => true;
            public override bool initResult() {
                Result = new QuaneVex.Client.Container.RemoteExecution.Result(true, "done");
                return true;
            }
        }

        [Fact]
        public void AWaitingRunReportsItsStart() {
            var started = new ManualResetEvent(false);
            var executer = new QuaneVex.Client.Container.RemoteExecution.ProcessExecuter(new WaitingRun { Path = "/bin", Name = "sleep", Args = "1" });

            Assert.True(executer.start(() => started.Set(), e => true));

            Assert.True(started.WaitOne(10000));
        }

        [Fact]
        public void AgentSettingsAreDecryptedAndAgentsWithoutSettingsRejected() {
            Directory.CreateDirectory(PathTools.getDataFolder());
            var enigma2 = new Enigma2(new Enigma("12345678", "s3cret"));
            var agents = new JArray(JObject.Parse("{\"id\":\"A-1\",\"agentTypeName\":\"FileSizeAgent\",\"settings\":{\"password\":\"" + enigma2.encrypt("pw") + "\",\"broken\":\"" + Enigma2.FLAG + "x\"}}"));

            var agent = new AgentLoader(enigma2).parseContainerSettings(agents).Single();

            Assert.Equal(30, agent.repeatInterval);
            Assert.Equal("pw", agent.agentSettings.Single(s => s.key == "password").value);
            Assert.Equal(Enigma2.FLAG + "x", agent.agentSettings.Single(s => s.key == "broken").value);
            Assert.ThrowsAny<Exception>(() => new AgentLoader(enigma2).parseContainerSettings(new JArray(new JObject { ["id"] = "A-2" })));
        }

        [Fact]
        public void ConfigurationIsReadWithTheDefaultsTheClientUses() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "se3_cc.conf"), new[] { "customer=12345678", "secretKey=s3cret", "connectorUrl=http://127.0.0.1:8088/", "deferInventory=0", "proxyType=NO" });
            var p = new ClientContainerPropertiesLoader(new PropertyReader(folder, "se3_cc.conf")).load(new ClientContainerProperties());

            Assert.Equal(12345678, p.CustomerNr);
            Assert.Equal("http://127.0.0.1:8088/", p.ConnectorUrl);
            Assert.Equal(0, p.DeferInventory);
            Assert.Equal(10000, p.DiscoveryTime);
            Assert.False(p.DisableUpdate);
            Assert.Equal(QuaneVex.DataTypes.Enums.ProxyType.NO, p.ProxyConfig.Type);
        }

        [Fact]
        public void AMeasurementIsKeptWhileItsUploadFailsAndSentOnceTheServerAnswers() {
            int port = FakeServer.freePort();
            string url = "http://127.0.0.1:" + port + "/";
            var queue = QueueCommunicator.Instance;
            using (new FakeServer(r => Tuple.Create(200, "{}"), port)) {
                Assert.True(queue.connect(url, "C-1", 12345678, "s3cret", new RestDispatcher(new ContainerSignatureInterceptor(props(url)))));
            }

            queue.send(new QueueMessage("measurement", "first"));
            var server = new FakeServer(r => Tuple.Create(200, "{}"), port);
            using (var listener = (IDisposable)server) {
                queue.send(new QueueMessage("measurement", "second"));
                var sent = server.Requests.Where(r => r.Path == "/3/measurement/C-1").Take(2).Select(r => (string)JObject.Parse(r.Body)["data"]).ToList();

                Assert.Equal(new[] { "first", "second" }, sent);
            }
        }

        [Fact]
        public void AnUnsentMeasurementIsReadOnceForTheGroupsTheTaskSends() {
            var db = MeasurementDB.Instance;
            string agent = Guid.NewGuid().ToString();
            var values = new MeasurementValues(MeasurementUnit.CustomDigits);
            values.setValue("load", 1.2345);
            Assert.True(db.saveMeasurementValues(agent, 0, DateTime.UtcNow, values));

            var groups = new List<MeasurementGroup> { MeasurementGroup.Live, MeasurementGroup.Fast, MeasurementGroup.Minutely, MeasurementGroup.FiveMinutely, MeasurementGroup.Twointervall };

            // Read once, with all its decimals.
            Assert.Equal(1.2345, Assert.Single(db.findUnsent(groups).Where(m => m.AgentId == agent)).MeasurementValue);
        }
    }
}
