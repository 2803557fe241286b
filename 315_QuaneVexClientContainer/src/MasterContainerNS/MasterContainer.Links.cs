using System;
using System.Collections.Generic;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container.PowerShell;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.SyslogServer;
using QuaneVex.Syslog;

namespace QuaneVex.Client.Container.MasterContainerNS
{
    /// <summary>
    /// The container-link services the master's own agents use: REST calls through the OCC
    /// dispatcher, PowerShell and syslog as on a client container.
    /// </summary>
    public partial class MasterContainer
    {
        public override IRestResult restPost(string url, object data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);
            return ((IRestDispatcher)occ.RequestDispatcher).post(config.url, config.path, data, config.addCredentials);
        }

        public override IRestResult restPut(string url, object data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);
            return ((IRestDispatcher)occ.RequestDispatcher).put(config.url, config.path, data, config.addCredentials);
        }

        public override IRestResult restGet(string url, object data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);
            return ((IRestDispatcher)occ.RequestDispatcher).get(config.url, config.path, data, config.addCredentials);
        }

        public override bool KillPowerShell(PSInitArgs initArgs, ShellType type)
        {
            return PowerShellManager.Instance.killDeamon(initArgs, type);
        }

        public override PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, bool useV2, PSResult result)
        {
            return PowerShellManager.Instance.executeScriptDirectly(agentID, scriptFile, scriptArgs, useV2, result);
        }

        public override PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSResult result)
        {
            return DirectPowerShell(agentID, scriptFile, scriptArgs, false, result);
        }

        public override PSResult EnqueuePowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSInitArgs initArgs, ShellType type, PSResult result)
        {
            lock (PowerShellManager.Instance)
            {
                return PowerShellManager.Instance.addScriptToQueue(agentID, scriptFile, scriptArgs, initArgs, type, result);
            }
        }

        public override List<ISyslogMessage> syslogQuery(string sourceName, string source, TimeSpan timePeriodInDays, List<string> messageKeywords,
            bool explicitMessageCompare, List<int> priorityList, List<int> facilityList, List<int> severityList)
        {
            SyslogServer.Instance.startProcess();
            return SyslogServer.Instance.filteringFunction(sourceName, source, timePeriodInDays, messageKeywords,
                explicitMessageCompare, priorityList, facilityList, severityList);
        }

        public override int getSyslogTotalMessageCount()
        {
            SyslogServer.Instance.startProcess();
            return SyslogServer.Instance.getTotalSyslogMessages();
        }

        public override List<ISyslogMessage> getLast5SyslogMessages()
        {
            SyslogServer.Instance.startProcess();
            return SyslogServer.Instance.getLast5SyslogMessages();
        }

        /// <summary>
        /// Patch runs belong to the client container of a machine; the master has none to start.
        /// </summary>
        public override void triggerPatchRun()
        {
            log4.Info("patch runs are started by the client container, not by the master");
        }
    }
}
