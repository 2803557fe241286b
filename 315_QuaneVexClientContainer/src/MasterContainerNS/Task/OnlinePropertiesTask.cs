/*
 * Periodically refreshes properties.OnlineProperties through GenericTask.doStart, using
 * Constants.GetOnlinePropertiesPeriod as both the first delay and the period, so the first refresh
 * comes one period after start. NetworkTools.SelectedProxy is read anew on each tick, so a changed
 * proxy applies from the next refresh.
 */
using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.MasterContainerNS.Task
{
    public class OnlinePropertiesTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(OnlinePropertiesTask));
        private MasterContainerProperties properties;

        public OnlinePropertiesTask(MasterContainerProperties properties)
        {
            this.properties = properties;
        }

        public override ITask start()
        {
            log.Debug("start onlinePropertiesTask");
            return base.doStart(delegate (object a) { properties.OnlineProperties.refresh(NetworkTools.SelectedProxy); }, properties.ContainerId, Constants.GetOnlinePropertiesPeriod(), Constants.GetOnlinePropertiesPeriod());
        }
    }
}
