using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Progress;

namespace QuaneVex.PatchManagement.Jobs
{
    /// <summary>
    /// Download job run through the shared WelratoJob flow, reporting with the DOWNLOAD start,
    /// progress and finish types.
    /// </summary>
    class DownloadWelrato : WelratoJob
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DownloadWelrato));

        public DownloadWelrato(JObject json, IPatchManager manager) : base(json, manager, ProgressType.DOWNLOAD_START, ProgressType.DOWNLOAD_PROGRESS, ProgressType.DOWNLOAD_FINISH)
        {
            log4.InfoFormat("This is a download job (id={0})", JobId);
            // Every download job is recorded in the download history as soon as it is constructed,
            // before it runs.
            Cleanup.PatchDownloadHistoryLog.AddToHistory(json);
        }
    }
}
