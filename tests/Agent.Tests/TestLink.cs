using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.SyslogServer;

namespace Agent.Tests
{
    /// <summary>Container side as the agents see it: collects what sendResult receives.</summary>
    internal sealed class TestLink : IContainerLink
    {
        public readonly BlockingCollection<Result> Results = new BlockingCollection<Result>();

        public void sendResult(Result result) => Results.Add(result);

        public Result next(int seconds = 20)
        {
            Results.TryTake(out var r, TimeSpan.FromSeconds(seconds));
            return r;
        }

        private static Exception no() => new NotSupportedException();
        public void ackMessageProcessing(string messageId, string senderId, RemoteData remoteData) { }
        /// <summary>What the OCC, an HTTP request and a REST get answer; without them the calls throw.</summary>
        public string OccAnswer, HttpAnswer;
        public IRestResult RestAnswer;
        public string sendOCCMessage(HttpRequest req) => OccAnswer ?? throw no();
        public string sendHttpMessage(HttpRequest req) => HttpAnswer ?? throw no();
        public bool KillPowerShell(PSInitArgs initArgs, ShellType type) => throw no();
        public PSResult DirectPowerShell(string a, byte[] s, Dictionary<string, object> args, PSResult r) => throw no();
        public PSResult DirectPowerShell(string a, byte[] s, Dictionary<string, object> args, bool v2, PSResult r) => throw no();
        /// <summary>What a queued script prints; without it EnqueuePowerShell throws.</summary>
        public string PowerShellOutput;

        public PSResult EnqueuePowerShell(string a, byte[] s, Dictionary<string, object> args, PSInitArgs i, ShellType t, PSResult r)
        {
            if (PowerShellOutput == null) throw no();
            r.CurrentState = QueueStatus.ADDED_TO_QUEUE;
            r.Result = PowerShellOutput;
            r.WaitEvent.Set();
            return r;
        }
        public List<ISyslogMessage> syslogQuery(string n, string s, TimeSpan p, List<string> k, bool e, List<int> pr, List<int> f, List<int> sv) => throw no();
        public int getSyslogTotalMessageCount() => throw no();
        public List<ISyslogMessage> getLast5SyslogMessages() => throw no();
        public string findFiledepot() => throw no();
        public string getProxyData() => string.Empty;
        public void download(string url, TimeSpan cacheFor, Action<string> done, Action<Exception> fail, Action next) => throw no();
        public void downloadDirect(string url, Action<string> done, Action<Exception> fail, Action next) => throw no();
        public IRestResult restPost(string url, Dictionary<string, object> data) => throw no();
        public IRestResult restPut(string url, Dictionary<string, object> data) => throw no();
        public IRestResult restGet(string url, Dictionary<string, object> data) => RestAnswer ?? throw no();
        public IRestResult restPost(string url, object data) => throw no();
        public IRestResult restPut(string url, object data) => throw no();
        public IRestResult restGet(string url, object data) => throw no();
        public bool executeSignedOnly() => throw no();
        public bool isSignedAndValidFile(string filepath) => throw no();
        public void triggerPatchRun() { }
    }
}
