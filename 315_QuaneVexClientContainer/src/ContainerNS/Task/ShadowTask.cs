using log4net;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.ContainerNS.Task
{
    /// <summary>
    /// Uploads the predefined configurations (shadows) of every loaded agent type, first after
    /// DeferShadowUpload and then once a day.
    /// </summary>
    public class ShadowTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ShadowTask));

        private readonly IRemoteMasterContainer communication;
        private readonly ClientContainerProperties properties;

        public ShadowTask(IRemoteMasterContainer communication, ClientContainerProperties properties)
        {
            this.communication = communication;
            this.properties = properties;
        }

        public override ITask start()
        {
            log.InfoFormat("shadows will be uploaded in {0} ms", properties.DeferShadowUpload);
            return doStart(run, null, properties.DeferShadowUpload, Constants.GetMSecByH(24L));
        }

        private void run(object state)
        {
            var shadows = new AgentShadowLoader().getShadows();
            log.InfoFormat("upload {0} agent shadows", shadows.Count);
            communication.uploadAgentShadows(shadows);
        }
    }
}
