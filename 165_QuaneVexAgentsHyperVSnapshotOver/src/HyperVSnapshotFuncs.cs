/*
 * Holds part of the Hyper-V snapshot helper: a logger, two counters and a retry constant, plus an
 * overload of getHyperVSnapshots that fills in a default ignore-types string.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace QuaneVex.Agents.HyperVSnapshotOverviewAgent
{
    public partial class HyperVSnapshotFuncs
    {
        #region Fields
        static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVSnapshotFuncs));

        private int emptyCount;
        private int problemCount;
        private const int RETRIES = 1;
        #endregion

        #region Methods
        public Result getHyperVSnapshots(int minutesMayExist, string ignoreVMBuffer, IContainerLink link, string guid, Result result)
        {
            // Forwards to the six-argument overload with the same ignore-types string the agent
            // falls back to when its ignoreTypes parameter is empty.
            return getHyperVSnapshots(minutesMayExist, ignoreVMBuffer, "Planned|,|Missing", link, guid, result);
        }
        #endregion
    }
}
