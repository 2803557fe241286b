using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using QuaneVex.Agents.XenHostRAMAgent;
using QuaneVex.Agents.XenHostStorageAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Xen.Tests
{
    public class XenHostRAMAgentTests
    {
        /// <summary>
        /// One XenServer host as its API shows it: XML-RPC calls on / and the /rrd_updates page,
        /// answered from the records and memory samples (KiB) it is given.
        /// </summary>
        private sealed class XenHost : IDisposable
        {
            public const string User = "root", Password = "secret", SessionRef = "OpaqueRef:s1";
            public readonly Dictionary<string, object> Records = new Dictionary<string, object>();
            public readonly List<(long t, double total, double free)> Samples = new List<(long, double, double)>();
            public string HostUuid;
            public int Logins, Logouts;
            public readonly int Port;
            private readonly HttpListener listener = new HttpListener();

            public XenHost()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                listener.Start();
                new Thread(() => { try { while (true) answer(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
            }

            private void answer(HttpListenerContext ctx)
            {
                string body;
                if (ctx.Request.Url.AbsolutePath == "/rrd_updates")
                {
                    string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
                    ctx.Response.StatusCode = ctx.Request.Headers["Authorization"] == basic ? 200 : 401;
                    body = rrdUpdates().ToString();
                }
                else
                {
                    var call = XDocument.Load(ctx.Request.InputStream).Root;
                    var args = call.Descendants("param").Select(p => p.Value).ToList();
                    body = response(call.Element("methodName").Value, args).ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "text/xml";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }

            private XElement response(string method, List<string> args)
            {
                object value;
                if (method == "session.login_with_password" && args[0] == User && args[1] == Password)
                    Logins++;
                else if (method == "session.logout" && args[0] == SessionRef)
                    Logouts++;
                if (method == "session.login_with_password")
                    value = args[0] == User && args[1] == Password ? SessionRef : null;
                else if (args[0] != SessionRef)
                    value = null;
                else if (method == "session.get_this_host")
                    value = Records.Keys.First(k => k.StartsWith("OpaqueRef:host"));
                else if (method == "session.logout")
                    value = "";
                else if (method.EndsWith(".get_all"))
                    value = Records.Keys.Where(k => k.StartsWith("OpaqueRef:" + method.Split('.')[0] + "-")).ToArray();
                else if (method == "host_metrics.get_live" || method.EndsWith(".get_record"))
                    value = Records[args[1]];
                else
                    value = null;
                var answer = new Dictionary<string, object> { ["Status"] = value == null ? "Failure" : "Success" };
                if (value == null)
                    answer["ErrorDescription"] = new[] { "SESSION_AUTHENTICATION_FAILED" };
                else
                    answer["Value"] = value;
                return new XElement("methodResponse", new XElement("params", new XElement("param", xml(answer))));
            }

            private static XElement xml(object v)
            {
                if (v is bool b) return new XElement("value", new XElement("boolean", b ? "1" : "0"));
                if (v is string[] a) return new XElement("value", new XElement("array", new XElement("data", a.Select(xml))));
                if (v is Dictionary<string, object> s)
                    return new XElement("value", new XElement("struct", s.Select(m => new XElement("member", new XElement("name", m.Key), xml(m.Value)))));
                return new XElement("value", v.ToString());
            }

            /// <summary>Newest row first, as a host sends them.</summary>
            private XElement rrdUpdates() => new XElement("xport",
                new XElement("meta", new XElement("legend",
                    new XElement("entry", "AVERAGE:host:" + HostUuid + ":memory_total_kib"),
                    new XElement("entry", "AVERAGE:host:" + HostUuid + ":memory_free_kib"))),
                new XElement("data", Samples.OrderByDescending(s => s.t).Select(s =>
                    new XElement("row", new XElement("t", s.t), new XElement("v", s.total), new XElement("v", s.free)))));

            public void Dispose() => listener.Close();
        }

        [Fact]
        public void XenHostRAMAgent_reads_the_hosts_memory_over_XenAPI()
        {
            using (var xen = new XenHost { HostUuid = "5b3c1f0e-host" })
            {
                xen.Records["OpaqueRef:host-1"] = new Dictionary<string, object>
                {
                    ["uuid"] = xen.HostUuid, ["name_label"] = "xen01", ["address"] = "127.0.0.1",
                    ["metrics"] = "OpaqueRef:hm1", ["PBDs"] = new string[0],
                };
                xen.Records["OpaqueRef:hm1"] = true;
                xen.Samples.Add((1700000000, 8388608, 4194304));
                xen.Samples.Add((1700000005, 8388608, 1048576));
                var newest = xen.Samples.OrderBy(s => s.t).Last();
                double usedPercent = Math.Round(100.0 - newest.free / newest.total * 100.0, 0);
                double usedMB = Math.Round((newest.total - newest.free) / 1024, 0);

                var agent = new XenHostRAMAgent
                {
                    Guid = Guid.NewGuid().ToString(),
                    Parameter = new Dictionary<string, string>
                    {
                        ["hostname"] = "127.0.0.1", ["port"] = xen.Port.ToString(), ["username"] = XenHost.User,
                        ["password"] = XenHost.Password, ["host"] = "xen01", ["maxFreeRamUsage"] = "80",
                    },
                };
                Result result = agent.tick();

                // 88 % used is over the limit of 80: the "ram" value fails; the agent leaves the main state as it was.
                Assert.Equal(ResultState.OK, result.State);
                var ram = result.toJson()["data"]["ram"][0];
                Assert.Equal((int)(usedPercent > 80 ? ResultState.Error : ResultState.OK), (int)ram["state"]);
                Assert.Equal(0, (int)ram["succCnt"]);
                Assert.Equal("RAM Usage is too high : " + usedPercent + " %, Used Memory : " + usedMB + " MB", result.Message.Trim());

                agent.Parameter["password"] = "wrong";
                Assert.NotEqual(ResultState.OK, agent.tick().State);
            }
        }

        [Fact]
        public void XenHostRAMAgent_logs_out_when_the_chosen_host_is_not_found()
        {
            using (var xen = new XenHost { HostUuid = "5b3c1f0e-host" })
            {
                xen.Records["OpaqueRef:host-1"] = new Dictionary<string, object>
                {
                    ["uuid"] = xen.HostUuid, ["name_label"] = "xen01", ["address"] = "127.0.0.1",
                    ["metrics"] = "OpaqueRef:hm1", ["PBDs"] = new string[0],
                };
                var parameter = new Dictionary<string, string>
                {
                    ["hostname"] = "127.0.0.1", ["port"] = xen.Port.ToString(), ["username"] = XenHost.User,
                    ["password"] = XenHost.Password, ["host"] = "xen02",
                };

                Result result = new XenHostRAMAgent { Guid = Guid.NewGuid().ToString(), Parameter = parameter }.tick();

                Assert.Equal(ResultState.Error, result.State);
                Assert.Equal(1, xen.Logins);
                Assert.Equal(1, xen.Logouts);
            }
        }

        [Fact]
        public void XenHostStorageAgent_reports_only_lvm_and_nfs_stores_with_their_usage_in_percent()
        {
            using (var xen = new XenHost { HostUuid = "5b3c1f0e-host" })
            {
                xen.Records["OpaqueRef:host-1"] = new Dictionary<string, object>
                {
                    ["uuid"] = xen.HostUuid, ["name_label"] = "xen01", ["address"] = "127.0.0.1",
                    ["metrics"] = "OpaqueRef:hm1", ["PBDs"] = new[] { "OpaqueRef:PBD-1", "OpaqueRef:PBD-2" },
                };
                xen.Records["OpaqueRef:hm1"] = true;
                xen.Records["OpaqueRef:PBD-1"] = new Dictionary<string, object> { ["SR"] = "OpaqueRef:SR-1", ["host"] = "OpaqueRef:host-1" };
                xen.Records["OpaqueRef:PBD-2"] = new Dictionary<string, object> { ["SR"] = "OpaqueRef:SR-2", ["host"] = "OpaqueRef:host-1" };
                xen.Records["OpaqueRef:SR-1"] = new Dictionary<string, object>
                {
                    ["name_label"] = "Local storage", ["type"] = "lvm",
                    ["physical_size"] = "536870912000", ["physical_utilisation"] = "322122547200",
                };
                xen.Records["OpaqueRef:SR-2"] = new Dictionary<string, object>
                {
                    ["name_label"] = "ISO library", ["type"] = "iso",
                    ["physical_size"] = "10737418240", ["physical_utilisation"] = "5368709120",
                };

                Result result = new XenHostStorageAgent
                {
                    Guid = Guid.NewGuid().ToString(),
                    Parameter = new Dictionary<string, string>
                    {
                        ["hostname"] = "127.0.0.1", ["port"] = xen.Port.ToString(), ["username"] = XenHost.User,
                        ["password"] = XenHost.Password, ["host"] = "xen01", ["maxStorageUsage"] = "90",
                    },
                }.tick();

                // 300 GB used of 500 GB is 60 %, under the limit of 90; the ISO library is not measured.
                Assert.Equal(ResultState.OK, result.State);
                var storage = result.toJson()["data"]["xenHost"][0];
                Assert.Equal((int)ResultState.OK, (int)storage["state"]);
                Assert.Equal(1, (int)storage["succCnt"]);
                var item = Assert.Single(storage["items"]);
                Assert.Equal("xen01, Local storage", (string)item["name"]);
                Assert.Equal(60.0, (double)item["usage"]);
            }
        }
    }
}
