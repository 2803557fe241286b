/*
 * Schedules the container heartbeat. start passes container.sendHeartbeat to the inherited doStart
 * with the ContainerId as callback state, a 30-second first delay and the period from
 * Constants.GetSendHeartbeatPeriod.
 */
using QuaneVex.Interfaces.Task;
using QuaneVex.Interfaces;
using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.ContainerNS.Task
{
    public class HeartbeatTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HeartbeatTask));

        private ClientContainer container;
        private ClientContainerProperties properties;

        public HeartbeatTask(ClientContainer container, ClientContainerProperties properties)
        {
            this.container = container;
            this.properties = properties;
        }

        public override ITask start()
        {
            log.Debug("start heartbeatTask");
            return doStart(container.sendHeartbeat, properties.ContainerId, Constants.GetMsecBySec(30), Constants.GetSendHeartbeatPeriod());
        }
    }
}
