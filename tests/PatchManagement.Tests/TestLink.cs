using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.SyslogServer;

namespace PatchManagement.Tests
{
    /// <summary>The container as the patch engine sees it: hands out the job list, records what is posted.</summary>
    internal sealed class TestLink : IContainerLink
    {
        public JArray Jobs = new JArray();
        public string FileDepot;
        public readonly List<string> Gets = new List<string>();
        public readonly ConcurrentQueue<KeyValuePair<string, JToken>> Posts = new ConcurrentQueue<KeyValuePair<string, JToken>>();

        public IRestResult restGet(string url, Dictionary<string, object> data)
        {
            Gets.Add(url + "?" + string.Join("&", data.Keys));
            return new TestResult(Jobs);
        }

        public IRestResult restPost(string url, object data)
        {
            Posts.Enqueue(new KeyValuePair<string, JToken>(url, JToken.FromObject(data)));
            return new TestResult(new JObject());
        }

        public string findFiledepot() => FileDepot;

        private static Exception no() => new NotSupportedException();
        public IRestResult restPost(string url, Dictionary<string, object> data) => throw no();
        public IRestResult restPut(string url, Dictionary<string, object> data) => throw no();
        public IRestResult restPut(string url, object data) => throw no();
        public IRestResult restGet(string url, object data) => throw no();
        public void sendResult(Result result) => throw no();
        public void ackMessageProcessing(string messageId, string senderId, RemoteData remoteData) { }
        public string sendOCCMessage(HttpRequest req) => throw no();
        public string sendHttpMessage(HttpRequest req) => throw no();
        public bool KillPowerShell(PSInitArgs initArgs, ShellType type) => throw no();
        public PSResult DirectPowerShell(string a, byte[] s, Dictionary<string, object> args, PSResult r) => throw no();
        public PSResult DirectPowerShell(string a, byte[] s, Dictionary<string, object> args, bool v2, PSResult r) => throw no();
        public PSResult EnqueuePowerShell(string a, byte[] s, Dictionary<string, object> args, PSInitArgs i, ShellType t, PSResult r) => throw no();
        public List<ISyslogMessage> syslogQuery(string n, string s, TimeSpan p, List<string> k, bool e, List<int> pr, List<int> f, List<int> sv) => throw no();
        public int getSyslogTotalMessageCount() => throw no();
        public List<ISyslogMessage> getLast5SyslogMessages() => throw no();
        public string getProxyData() => throw no();
        public void download(string url, TimeSpan cacheFor, Action<string> done, Action<Exception> fail, Action next) => throw no();
        public void downloadDirect(string url, Action<string> done, Action<Exception> fail, Action next) => throw no();
        public bool executeSignedOnly() => false;
        public bool isSignedAndValidFile(string filepath) => true;
        public void triggerPatchRun() { }
    }

    internal sealed class TestResult : IRestResult
    {
        private readonly JToken body;
        public TestResult(JToken body) { this.body = body; }
        public HttpStatusCode HttpStatus { get; set; } = HttpStatusCode.OK;
        public string Body => body.ToString();
        public JObject Json => body as JObject;
        public JArray JsonArray => body as JArray;
        public bool IsOK => true;
        public string StatusDescription => "OK";
    }
}
