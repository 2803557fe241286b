/*
 * Runs the Hyper-V cluster health check and the cluster listing for the agent. Both entry points
 * store the credentials in instance fields and decide between local and remote PowerShell before
 * delegating to helpers in other parts of this partial class. The health check builds its report
 * text in oldMessage, retries the PowerShell query once when problemCount is exactly 1, and always
 * copies the report into the result message. Failures in the listing are logged and rethrown as a
 * generic exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using Agents.HyperVClusterStatusAgent;
using Newtonsoft.Json;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVClusterStatusAgent
{
    internal partial class HyperVClusterFuncs
    {
        /// <summary>
        /// Logger is keyed on the agent type, so entries from here share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(
            typeof(HyperVClusterStatusAgent));

        // remote connection data
        private bool useRemotePowerShell;
        private string username;
        private string password;
        private string domain;
        private string server;

        // error counter
        private int emptyCount = 0;
        /// <summary>
        /// Read after the first PowerShell pass; the value 1 triggers exactly one retry.
        /// </summary>
        private int problemCount = 0;

        /// <summary>
        /// Report text for the current health check; replaced at the start of each run and copied
        /// into result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        public Result getClusterHealthV2(double maxUsage, List<string> selectedClusters, string username, string password, string domain, string servername,
            int interval, string guid, IContainerLink link, Result result)
        {
            // The agent keeps one instance of this class across runs, so a fresh builder stops
            // earlier reports from piling up.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Hyper V Cluster Usage");
            oldMessage.AppendLine("------------------------------------");
            try
            {
                this.username = username;
                this.password = password;
                this.domain = domain;
                this.server = servername;
                // Reset on every run so a remote setting from a previous run does not carry over
                // once credentials are removed.
                this.useRemotePowerShell = false;

                // Only created when absent, from maxUsage in percent units.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(maxUsage, MeasurementUnit.Percent);
                }

                // Check if remote PS is configured
                bool usePS = false;
                // Remote mode needs all four values non-empty; for example, username and password
                // set but domain empty selects RegularPS.
                if (username == String.Empty || password == String.Empty || domain == String.Empty || server == String.Empty)
                {
                    usePS = false;
                }
                else
                {
                    usePS = true;
                }
                ShellType type = ShellType.RegularPS;
                if (usePS)
                {
                    this.useRemotePowerShell = true;
                    type = ShellType.RemotePS_V2;
                }

                // call PS function
                result = getHyperVInfoFromPowerShell(maxUsage, selectedClusters, interval, guid, link, type, result);
                // Counts of 0 or 2 and above get no retry; the second call receives the result of
                // the first pass.
                if (this.problemCount == 1)
                {
                    // Try again
                    result = getHyperVInfoFromPowerShell(maxUsage, selectedClusters, interval, guid, link, type, result);
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the result as Error and adds an "unknownErr" value, but the
                // report text is still written to the message below.
                log4.Error("Hyper V Cluster Status funcs v2, main error", ex);

                oldMessage.AppendLine("Unknown error occured while executing our Hyper V cluster check!");

                result.State = ResultState.Error;

                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Runs on both the success and the error path.
            result.Message = oldMessage.ToString();

            return result;
        }

        public Dictionary<string, string> getRemoteData(string guid, string username, string password, string domain, string servername, IContainerLink link)
        {
            Dictionary<string, string> remoteData = new Dictionary<string, string>();

            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;

            // Check if remote PS is configured
            bool usePS = false;
            try
            {
                if (username == String.Empty || password == String.Empty || domain == String.Empty || servername == String.Empty)
                {
                    usePS = false;
                }
                else
                {
                    usePS = true;
                }

                if (usePS)
                {
                    this.useRemotePowerShell = true;
                }

                // Relies on the credential fields set above.
                remoteData = getHyperVClusters(link, guid);
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V Cluster funcs v2, getList", ex);

                // The original exception is only logged; callers see this fixed text.
                throw new Exception("Unknown error occured while receiving your clusters!");
            }

            return remoteData;
        }
    }
}
