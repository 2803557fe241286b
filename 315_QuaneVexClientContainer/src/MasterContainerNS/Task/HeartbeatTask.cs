/*
 * Schedules MasterContainer.sendHeartbeat through GenericTask.doStart, with the container id as
 * state, Constants.GetMSecByMin(0L) as the first delay and Constants.GetSendHeartbeatPeriod as the
 * period. The constructor only stores its arguments, so nothing runs until start is called.
 */
using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.MasterContainerNS.Task
{
    public class HeartbeatTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HeartbeatTask));
        private MasterContainer container;
        private ContainerProperties properties;

        public HeartbeatTask(MasterContainer container, ContainerProperties properties)
        {
            this.container = container;
            this.properties = properties;
        }

        public override ITask start()
        {
            log.Debug("start heartbeatTask");
            return base.doStart(container.sendHeartbeat, properties.ContainerId, Constants.GetMSecByMin(0L), Constants.GetSendHeartbeatPeriod());
        }
    }
}
