using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;

namespace QuaneVex.PatchManagement.Jobs
{
    /// <summary>
    /// Install job run through WelratoJob, reporting with the INSTALL start, progress and finish
    /// types.
    /// </summary>
    class InstallJob : WelratoJob
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InstallJob));

        public InstallJob(JObject json, IPatchManager manager) : base(json, manager, ProgressType.INSTALL_START, ProgressType.INSTALL_PROGRESS, ProgressType.INSTALL_FINISH)
        {
            log4.InfoFormat("This is an install job (id={0})", JobId);
        }
    }
}
