using log4net;
using QuaneVex.Agent.ContainerLink;

namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// G DATA online version information. No source for it is set (no update server URL or
    /// format), and the check ignores the outcome, so checkForUpdates only records that none was read.
    /// </summary>
    class GDATA_OnlineInfo
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GDATA_OnlineInfo));

        public void checkForUpdates(IContainerLink link)
        {
            log4.Debug("GDATA online info: no online version source configured, nothing compared");
        }
    }
}
