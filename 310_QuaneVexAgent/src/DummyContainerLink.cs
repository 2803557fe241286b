using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.SyslogServer;

namespace QuaneVex.Agent
{
    /// <summary>
    /// Link for agents created without a container (AgentFactory.createAgent without a link, e.g.
    /// to ask an agent for its shadows): results are only logged, host services are not available.
    /// </summary>
    internal sealed class DummyContainerLink : IContainerLink
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DummyContainerLink));

        public static readonly DummyContainerLink Instance = new DummyContainerLink();

        private DummyContainerLink() { }

        private static Exception none() => new NotSupportedException("no container attached to this agent");

        public void sendResult(Result result) => log4.DebugFormat("result without container: {0}", result);
        public void ackMessageProcessing(string messageId, string senderId, RemoteData remoteData) { }
        public string sendOCCMessage(HttpRequest req) => throw none();
        public string sendHttpMessage(HttpRequest req) => throw none();
        public bool KillPowerShell(PSInitArgs initArgs, ShellType type) => false;
        public PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSResult result) => throw none();
        public PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, bool useV2, PSResult result) => throw none();
        public PSResult EnqueuePowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSInitArgs initArgs, ShellType type, PSResult result) => throw none();
        public List<ISyslogMessage> syslogQuery(string sourceName, string source, TimeSpan timePeriodInDays, List<string> messageKeywords, bool explicitMessageCompare, List<int> priorityList, List<int> facilityList, List<int> severityList) => new List<ISyslogMessage>();
        public int getSyslogTotalMessageCount() => 0;
        public List<ISyslogMessage> getLast5SyslogMessages() => new List<ISyslogMessage>();
        public string findFiledepot() => string.Empty;
        public string getProxyData() => string.Empty;
        public void download(string url, TimeSpan cacheFor, Action<string> done, Action<Exception> fail, Action next) => fail?.Invoke(none());
        public void downloadDirect(string url, Action<string> done, Action<Exception> fail, Action next) => fail?.Invoke(none());
        public IRestResult restPost(string url, Dictionary<string, object> data) => throw none();
        public IRestResult restPut(string url, Dictionary<string, object> data) => throw none();
        public IRestResult restGet(string url, Dictionary<string, object> data) => throw none();
        public IRestResult restPost(string url, object data) => throw none();
        public IRestResult restPut(string url, object data) => throw none();
        public IRestResult restGet(string url, object data) => throw none();
        public bool executeSignedOnly() => true;
        public bool isSignedAndValidFile(string filepath) => false;
        public void triggerPatchRun() { }
    }
}
