using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using OpenSource.UPnP;
using QuaneVex.Client.UPnP.Connector;
using QuaneVex.Interfaces;
using Xunit;

namespace ClientLibs.Tests {
    public class UPnPTests {
        private class Adaptor : IContainerCommunicationController {
            public JObject sendData(string method, string key, string value) { throw new NotSupportedException(); }
            public JObject sendData(string method, Dictionary<string, string> data) { throw new NotSupportedException(); }
            public string handle(string guid, string data) {
                if (data == "fail") throw new InvalidOperationException("refused");
                return guid + ":" + data.ToUpperInvariant();
            }
        }

        [Fact]
        public void DiscoveryFindsAConnectorWithItsRestUrlAndCallsItsSendData() {
            // all SSDP traffic of this test stays on the loopback interface
            Environment.SetEnvironmentVariable("UPNP_MULTICAST_INTERFACE", "127.0.0.1");
            int port = FakeServer.freePort();
            var connector = new OccConnectorDevice(new Adaptor(), port, "C-MASTER", "connector", 3, "https://127.0.0.1:8443/", "AB12");
            connector.Start();
            try {
                var found = new BlockingCollection<UPnPDevice>();
                var discovery = new OcccDiscovery();
                discovery.OnAddedDevice += (sender, dev) => found.Add(dev);
                discovery.Start();
                discovery.UnicastSearch(IPAddress.Loopback);

                UPnPDevice device;
                Assert.True(found.TryTake(out device, 10000));
                Assert.Equal("https://127.0.0.1:8443/", device.GetCustomFieldFromDescription("webserverUrl", "se"));
                Assert.Equal("AB12", device.GetCustomFieldFromDescription("sslThumbprint", "se"));
                Assert.Equal("C-MASTER", device.SerialNumber);
                Assert.Equal("connector", device.FriendlyName);

                var service = new CpOccConnectorService(device.GetServices(CpOccConnectorService.SERVICE_NAME)[0]);
                Assert.True(service.HasAction_sendData);
                Assert.Equal("C-1:<X>&Y", service.Sync_sendData("C-1", "<x>&y"));

                var ex = Assert.Throws<UPnPInvokeException>(() => service.Sync_sendData("C-1", "fail"));
                Assert.NotNull(ex.UPNP);
                Assert.Contains("refused", ex.UPNP.ErrorDescription);
            } finally {
                connector.Stop();
            }
        }
    }
}
