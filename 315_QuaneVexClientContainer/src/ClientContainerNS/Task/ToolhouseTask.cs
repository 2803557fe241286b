/*
 * Schedules a recurring job that builds a new ToolhouseInformation and passes it to perform on the
 * shared Assistant instance. start hands execute to GenericTask.doStart, with DeferInventory as
 * the first delay and Constants.GetMSecByH(24L) as the period. This happens only when that delay
 * is positive.
 */
using log4net;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Client.Container.RemoteExecution.ExecutionInformation;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.ClientContainerNS.Task
{
    public class ToolhouseTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ToolhouseTask));
        private ClientContainerProperties properties;
        private Assistant assi = Assistant.Instance;

        public ToolhouseTask(ClientContainerProperties properties)
        {
            this.properties = properties;
        }

        public override ITask start()
        {
            log.Debug("start toolhouse task");
            // A DeferInventory of zero or less disables the job. Nothing is scheduled, and the
            // task returns itself without starting.
            if (properties.DeferInventory > 0)
            {
                log.InfoFormat("toolhouse will run in {0} ms", properties.DeferInventory);
                return base.doStart(execute, null, properties.DeferInventory, Constants.GetMSecByH(24L));
            }
            else
            {
                log.Info("toolhouse is disabled");
                return this;
            }
        }

        private void execute(object state)
        {
            log.Debug("running toolhouse task");
            ToolhouseInformation tinfo = new ToolhouseInformation();
            assi.perform(tinfo);
        }
    }
}
